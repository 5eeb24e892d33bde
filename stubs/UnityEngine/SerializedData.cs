// Stand-in-only (no Unity counterpart): the data of the game's scenes and assets (.unity and .asset files), which are not in the source. A file
// Assets/Serialized/<Type>.json beside the program, if there is one, gives each scene object or shared asset of that type the serialized values it
// names (field name to value, as Unity's serializer writes them: enums by name or number, [Serializable] classes and lists as objects and arrays),
// before the fields it leaves null are filled with placeholders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    internal static class SerializedData
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        internal static void Load(object target)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Serialized", target.GetType().Name + ".json");
            if (!File.Exists(path))
                return;
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                Set(target, document.RootElement, path);
        }

        static void Set(object target, JsonElement json, string path)
        {
            foreach (JsonProperty property in json.EnumerateObject())
            {
                FieldInfo field = null;
                foreach (FieldInfo f in SceneFill.GameFields(target.GetType()))
                    if (f.Name == property.Name)
                        field = f;
                if (field == null)
                    Debug.LogWarning(path + ": " + target.GetType().Name + " has no serialized field " + property.Name);
                else
                    field.SetValue(target, Read(field.FieldType, property.Value, path));
            }
        }

        static object Read(Type type, JsonElement json, string path)
        {
            if (json.ValueKind == JsonValueKind.Null)
                return null;
            if (type.IsEnum)
                return json.ValueKind == JsonValueKind.String ? Enum.Parse(type, json.GetString()) : Enum.ToObject(type, json.GetInt64());
            Type element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonElement item in json.EnumerateArray())
                    items.Add(Read(element, item, path));
                if (!type.IsArray)
                    return items;
                Array array = Array.CreateInstance(element, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (SceneFill.IsGameType(type) && (SceneFill.IsPlainSerializable(type) || type.IsValueType && !type.IsPrimitive))
            {
                object instance = Activator.CreateInstance(type, true);
                Set(instance, json, path);
                return instance;
            }
            return json.Deserialize(type, options);
        }
    }
}

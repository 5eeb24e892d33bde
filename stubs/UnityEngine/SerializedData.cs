// Stand-in-only (no Unity counterpart): the data of the game's scenes and assets (.unity and .asset files), which are not in the source. A file
// Assets/Serialized/<Type>.json beside the program, if there is one, gives each scene object or shared asset of that type the serialized values it
// names (field name to value, as Unity's serializer writes them: enums by name or number, [Serializable] classes and lists as objects and arrays,
// serializable dictionaries as objects, an event's saved listeners as an array, see AddListeners), before the fields it leaves null are filled
// with placeholders. A field that holds another scene object may
// name, as a JSON object, what that object held: its "name" (a path of names, "Popup/Text", where it stands deeper under its owner, "../Notice" beside it), its "children"
// (placeholders described the same way) and its values (the serialized fields of a component of the game's, which gets an object of its own; the
// documented public members of the engine's and packages' types, such as a dropdown's "options"; a placeholder's engine component, such as a
// "LineRenderer" with its "positions", under the component's name; "activeSelf": false for an object the scene saved hidden), or null where the scene saved none; an entry of art (a Sprite, a Texture2D...) is a
// blank placeholder of that "name"; a component of the game's that such an object holds beside its own, under the component's type name, with its
// values (a dropdown's "LocalizeDropdown"); "activeSelf" of a component's field is that of its object; an engine component that a member of the engine's holds (a toggle's "group") is named
// by the path of names of its object under the object whose file it is (a placeholder, which adds the component), as is a scene object that a saved
// listener passes. A reference to the scene's object of a type of the game's is the name of that type (such as "PatientsMenu"),
// since a scene holds one of each here; a Transform or GameObject field named so gets that object's own. Where one scene's object of a type holds other values than the rest,
// Assets/Serialized/<SceneName>/<Type>.json, if there is one, is read for an object of that scene instead of <Type>.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class SerializedData
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        // The object whose file is being read: a path of names that the file gives for another of its objects (a toggle's group, a listener's
        // object argument) starts there.
        static GameObject scope;

        // The reference fields that a file names null: the scene saved them empty, and they are not filled.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<string>> empty = new System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<string>>();

        internal static bool IsSavedEmpty(object target, FieldInfo field) => empty.TryGetValue(target, out HashSet<string> names) && names.Contains(field.Name);

        internal static void Load(object target, GameObject owner)
        {
            string directory = Path.Combine(AppContext.BaseDirectory, "Assets", "Serialized");
            string path = Path.Combine(directory, owner == null ? "" : owner.scene.name, target.GetType().Name + ".json");
            if (!File.Exists(path))
                path = Path.Combine(directory, target.GetType().Name + ".json");
            if (!File.Exists(path))
                return;
            GameObject outer = scope;
            scope = owner;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                    Set(target, document.RootElement, path, owner);
            }
            finally
            {
                scope = outer;
            }
        }

        // The object at a path of names under the one whose file named it, or the component of that type that it holds (a placeholder adds it).
        internal static Object Named(GameObject scope, string names, Type type)
        {
            Transform found = scope == null ? null : scope.transform.Find(names);
            if (found == null)
                Debug.LogWarning("No object " + names + " under " + (scope == null ? "an asset" : scope.name) + " for a " + type.Name);
            return found == null ? null : type == typeof(GameObject) ? found.gameObject : found.GetComponent(type);
        }

        static void Set(object target, JsonElement json, string path, GameObject owner)
        {
            foreach (JsonProperty property in json.EnumerateObject())
                SetField(target, property, path, owner);
        }

        static void SetField(object target, JsonProperty property, string path, GameObject owner)
        {
            FieldInfo field = null;
            foreach (FieldInfo f in SceneFill.GameFields(target.GetType()))
                if (f.Name == property.Name)
                    field = f;
            if (field == null)
                Debug.LogWarning(path + ": " + target.GetType().Name + " has no serialized field " + property.Name);
            else
            {
                if (property.Value.ValueKind == JsonValueKind.Null && typeof(Object).IsAssignableFrom(field.FieldType))
                    empty.GetOrCreateValue(target).Add(field.Name);
                field.SetValue(target, Read(field.FieldType, property.Value, path, owner, field.Name));
            }
        }

        static object Read(Type type, JsonElement json, string path, GameObject owner, string name)
        {
            if (json.ValueKind == JsonValueKind.Null)
                return null;
            if (typeof(UnityEventBase).IsAssignableFrom(type))
            {
                var unityEvent = (UnityEventBase)Activator.CreateInstance(type, true);
                AddListeners(unityEvent, json, owner);
                return unityEvent;
            }
            if (typeof(Object).IsAssignableFrom(type) && json.ValueKind == JsonValueKind.Object)
                return Describe(type, owner, name, json, path);
            if (typeof(Object).IsAssignableFrom(type) && json.ValueKind == JsonValueKind.String)
                return Reference(type, json.GetString(), path);
            if (type.IsEnum)
                return json.ValueKind == JsonValueKind.String ? Enum.Parse(type, json.GetString()) : Enum.ToObject(type, json.GetInt64());
            Type element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (JsonElement item in json.EnumerateArray())
                    items.Add(Read(element, item, path, owner, name));
                if (!type.IsArray)
                    return items;
                Array array = Array.CreateInstance(element, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            Type[] entry = DictionaryTypes(type);
            if (entry != null && SceneFill.IsGameType(type))
            {
                // A serializable dictionary of the game's: its key (a string, an enum or a number) to its value.
                var dictionary = (IDictionary)Activator.CreateInstance(type, true);
                foreach (JsonProperty property in json.EnumerateObject())
                    dictionary[entry[0] == typeof(string) ? property.Name : entry[0].IsEnum ? Enum.Parse(entry[0], property.Name)
                        : Convert.ChangeType(property.Name, entry[0], System.Globalization.CultureInfo.InvariantCulture)] = Read(entry[1], property.Value, path, owner, property.Name);
                return dictionary;
            }
            if (SceneFill.IsGameType(type) && (SceneFill.IsPlainSerializable(type) || type.IsValueType && !type.IsPrimitive))
            {
                object instance = SceneFill.NewPlain(type);
                Set(instance, json, path, owner);
                return instance;
            }
            return json.Deserialize(type, options);
        }

        static Type[] DictionaryTypes(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    return t.GetGenericArguments();
            return null;
        }

        // The scene's object (or the shared asset) of the game's type of that name, as a scene holds one of each of those here; for a Transform or
        // GameObject field, that object's transform or GameObject.
        static Object Reference(Type type, string typeName, string path)
        {
            bool holder = type == typeof(Transform) || type == typeof(GameObject);
            foreach (Object o in EngineLoop.FindAll(holder ? typeof(Component) : type, true))
                if (o.GetType().Name == typeName)
                    return !holder ? o : type == typeof(Transform) ? ((Component)o).transform : ((Component)o).gameObject;
            Debug.LogWarning(path + ": no " + typeName + " for a reference to a " + type.Name);
            return null;
        }

        // A scene object or piece of art made as a placeholder (see SceneFill), given the name, children and values that the JSON names: the serialized
        // fields of the game's classes, the public members of the engine's and packages' ones. A component of the game's gets an object of its own (one
        // of several of its type, such as a map's nodes), woken once its values are set.
        static Object Describe(Type type, GameObject owner, string name, JsonElement json, string path)
        {
            bool game = SceneFill.IsGameType(type);
            GameObject holder = null;
            Object made;
            if (game && typeof(Component).IsAssignableFrom(type))
            {
                holder = SceneFill.NewObject(name, owner);
                holder.SetActive(false);
                made = Lifecycle.AddComponent(holder, type, true);
            }
            else
            {
                made = SceneFill.Make(type, owner, name) as Object;
            }
            if (made == null)
                return null;
            GameObject go = made is Component component ? component.gameObject : made as GameObject;
            bool saveActive = true;
            foreach (JsonProperty property in json.EnumerateObject())
            {
                if (property.Name == "activeSelf" && holder != null)
                    saveActive = property.Value.GetBoolean();
                else if (property.Name == "name")
                {
                    // A path of names ("Popup/Panel/Text"): the object stands that deep under the owner, below the owner's children of those names
                    // (placeholders, added when missing); each leading "../" starts one level above the owner, beside it.
                    string names = property.Value.GetString();
                    Transform under = owner?.transform;
                    for (; names.StartsWith("../", StringComparison.Ordinal) && under?.parent != null; names = names.Substring(3))
                        under = under.parent;
                    int slash = names.LastIndexOf('/');
                    if (go != null && under != null && (slash >= 0 || under != owner.transform))
                        go.transform.SetParent(slash >= 0 ? under.Find(names.Substring(0, slash)) : under, false);
                    (go ?? made).name = names.Substring(slash + 1);
                }
                else if (property.Name == "children" && go != null)
                {
                    foreach (JsonElement child in property.Value.EnumerateArray())
                        Describe(typeof(GameObject), go, "GameObject", child, path);
                }
                else if (game)
                {
                    SetField(made, property, path, go ?? owner);
                }
                else if (made is GameObject child && typeof(Object).Assembly.GetType("UnityEngine." + property.Name) is Type engineType
                    && typeof(Component).IsAssignableFrom(engineType) && !engineType.IsAbstract)
                {
                    // An engine component the object holds (such as a "LineRenderer"), with its values.
                    Component held = child.GetComponent(engineType) ?? child.AddComponent(engineType);
                    foreach (JsonProperty value in property.Value.EnumerateObject())
                        SetMember(held, value, path);
                }
                else if (go != null && property.Value.ValueKind == JsonValueKind.Object && GameComponentType(property.Name) is Type gameType)
                {
                    // A component of the game's that the object holds beside its own (such as a dropdown's "LocalizeDropdown"), with its values.
                    Component held = go.FindComponent(gameType) ?? Lifecycle.AddComponent(go, gameType, true);
                    Set(held, property.Value, path, go);
                }
                else
                {
                    SetMember(made, property, path);
                }
            }
            if (holder != null)
                holder.SetActive(saveActive);
            return made;
        }

        // The game's component type of that name, if any.
        static Type GameComponentType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly != typeof(Object).Assembly && !assembly.IsDynamic)
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        types = e.Types;
                    }
                    foreach (Type type in types)
                        if (type != null && type.Name == name && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
                            return type;
                }
            return null;
        }

        // An event's listeners as the scene saved them (persistent calls): [{ "target": the type of the scene's object, "method": its public method's
        // name, "argument": the value passed, where the scene set one in place of the event's own arguments (a scene object by its path, see Named) }].
        static void AddListeners(UnityEventBase unityEvent, JsonElement json, GameObject owner)
        {
            foreach (JsonElement call in json.EnumerateArray())
                unityEvent.persistentCalls.Add(new PersistentCall
                {
                    targetType = call.GetProperty("target").GetString(),
                    methodName = call.GetProperty("method").GetString(),
                    argument = call.TryGetProperty("argument", out JsonElement argument) ? argument.GetRawText() : null,
                    owner = owner,
                    scope = scope
                });
        }

        // A documented public member of an engine's or package's object; a line's "positions" as SetPositions takes them.
        static void SetMember(Object made, JsonProperty property, string path)
        {
            if (made is LineRenderer line && property.Name == "positions")
            {
                Vector3[] positions = property.Value.Deserialize<Vector3[]>(options);
                line.positionCount = positions.Length;
                line.SetPositions(positions);
                return;
            }
            if ((made as GameObject ?? (made as Component)?.gameObject) is GameObject saved && property.Name == "activeSelf")
            {
                // The state the scene saved the object in (a menu's panel hidden until the code shows it), also that of a component's object.
                saved.SetActive(property.Value.GetBoolean());
                return;
            }
            if (made is GameObject layered && property.Name == "layer" && property.Value.ValueKind == JsonValueKind.String)
            {
                // A layer by its name, as the project's settings (not in the source) would number it.
                layered.layer = LayerMask.NameToLayer(property.Value.GetString());
                return;
            }
            PropertyInfo member = made.GetType().GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public);
            FieldInfo field = made.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
            if ((member != null ? member.GetValue(made) : field?.GetValue(made)) is UnityEventBase unityEvent)
                AddListeners(unityEvent, property.Value, made is Component component ? component.gameObject : made as GameObject);
            else if (member != null && member.CanWrite && typeof(Component).IsAssignableFrom(member.PropertyType) && property.Value.ValueKind == JsonValueKind.String)
                member.SetValue(made, Named(scope, property.Value.GetString(), member.PropertyType));
            else if (member != null && member.CanWrite)
                member.SetValue(made, property.Value.Deserialize(member.PropertyType, options));
            else if (field != null)
                field.SetValue(made, property.Value.Deserialize(field.FieldType, options));
            else
                Debug.LogWarning(path + ": " + made.GetType().Name + " has no public member " + property.Name);
        }
    }
}

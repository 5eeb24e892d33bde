// Stand-in-only (no Unity counterpart): fills a new component's null serialized fields (public or [SerializeField]) as a scene or asset would have set them,
// since the game's scenes and assets are not in the source. See Fill for the rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SceneFill
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, ScriptableObject> shared = new Dictionary<Type, ScriptableObject>();
        static int depth;

        internal static void Reset()
        {
            shared.Clear();
            depth = 0;
        }

        internal static bool IsGameType(Type type)
        {
            return type.Assembly != typeof(Object).Assembly;
        }

        // A field Unity's serializer keeps: public or [SerializeField], not [NonSerialized], readonly, const or a delegate.
        internal static bool IsSerialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(field.FieldType))
                return false;
            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        // The serialized fields the game's own classes declare (the stand-ins' classes set up their own state).
        internal static IEnumerable<FieldInfo> GameFields(Type type)
        {
            for (Type t = type; t != null && IsGameType(t); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (IsSerialized(field))
                        yield return field;
        }

        // A class Unity serializes by value: [Serializable], concrete, not one of .NET's own collections.
        internal static bool IsPlainSerializable(Type type)
        {
            return type.IsClass && !type.IsAbstract && !typeof(Object).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false)
                && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        // A component's null field (not a reference hidden from the inspector) gets: for a component type of the game, the existing object of that type (in its own hierarchy first, then anywhere),
        // else a new child GameObject named after the field holding a new one (always so for the engine's and packages' component types, such as
        // Transform or Image, which a scene gives each object its own of); for a GameObject, a blank child (these new objects are placeholders, which
        // add a component or a child they are asked for and lack); for a ScriptableObject type, one instance
        // shared by all; for art, a blank placeholder; for a string, list or array, an empty one; for a [Serializable] class, a new instance filled the same way
        // (and a [Serializable] struct's fields too).
        internal static void Fill(Component component)
        {
            if (!IsGameType(component.GetType()))
                return;
            depth++;
            try
            {
                SerializedData.Load(component, component.gameObject);
                FillFields(component, component.gameObject);
            }
            finally
            {
                depth--;
            }
        }

        // A ScriptableObject's own fields: data, art, other assets; prefabs are blank objects outside any scene.
        internal static void FillAsset(ScriptableObject asset)
        {
            if (!IsGameType(asset.GetType()))
                return;
            depth++;
            try
            {
                FillFields(asset, null);
            }
            finally
            {
                depth--;
            }
        }

        static void FillFields(object target, GameObject owner)
        {
            if (depth > MaxDepth)
                return;
            foreach (FieldInfo field in GameFields(target.GetType()))
            {
                object value = field.GetValue(target);
                if (value == null)
                {
                    // A reference hidden from the inspector was never set in a scene; one that the scene's data names null was saved empty.
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && (field.IsDefined(typeof(HideInInspector), false) || SerializedData.IsSavedEmpty(target, field)))
                        continue;
                    value = Make(field.FieldType, owner, field.Name);
                    if (value != null)
                        field.SetValue(target, value);
                }
                else if (IsPlainSerializable(value.GetType()) || IsPlainStruct(value.GetType()))
                {
                    depth++;
                    FillFields(value, owner);
                    depth--;
                    if (value.GetType().IsValueType)
                        field.SetValue(target, value);
                }
                else if (value is IList items && !(value is string))
                {
                    depth++;
                    for (int i = 0; i < items.Count; i++)
                    {
                        object item = items[i];
                        if (item != null && (IsPlainSerializable(item.GetType()) || IsPlainStruct(item.GetType())))
                        {
                            FillFields(item, owner);
                            if (item.GetType().IsValueType)
                                items[i] = item;
                        }
                    }
                    depth--;
                }
            }
        }

        // A [Serializable] struct of the game's, whose fields are filled the same way (on a copy, put back).
        static bool IsPlainStruct(Type type)
        {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum && IsGameType(type) && type.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static object Make(Type type, GameObject owner, string name)
        {
            if (type.IsValueType || typeof(Delegate).IsAssignableFrom(type))
                return null;
            if (type == typeof(string))
                return "";
            if (type.IsArray)
                return type.GetArrayRank() == 1 ? Array.CreateInstance(type.GetElementType(), 0) : null; // Unity serializes no multidimensional array
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return Activator.CreateInstance(type);
            if (type == typeof(GameObject))
                return NewObject(name, owner);
            if (typeof(Component).IsAssignableFrom(type))
                return MakeComponent(type, owner, name);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return Shared(type);
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (type.IsAbstract || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    return null;
                var placeholder = (Object)Activator.CreateInstance(type, true);
                placeholder.name = name;
                return placeholder;
            }
            if (IsPlainSerializable(type))
            {
                object instance;
                try
                {
                    instance = NewPlain(type);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                    return null;
                }
                depth++;
                FillFields(instance, owner);
                depth--;
                return instance;
            }
            return null;
        }

        // As Unity's serializer makes a [Serializable] class or struct: through its parameterless constructor if it has one, else through none.
        internal static object NewPlain(Type type)
        {
            return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // A blank placeholder GameObject: a child of the owner, or (for an asset) a prefab outside any scene.
        internal static GameObject NewObject(string name, GameObject owner)
        {
            var go = new GameObject(name);
            go.enginePlaceholder = true;
            if (owner == null)
            {
                go.engineAsset = true;
                go.engineScene = SceneManagement.SceneManager.AssetHandle;
            }
            else
            {
                go.transform.SetParent(owner.transform, false);
            }
            return go;
        }

        static Component MakeComponent(Type type, GameObject owner, string name)
        {
            if (owner != null && IsGameType(type))
            {
                Component existing = owner.transform.root.gameObject.FindInChildren(type, true);
                if (existing == null)
                    foreach (Object o in EngineLoop.FindAll(type, true))
                    {
                        existing = (Component)o;
                        break;
                    }
                if (existing != null)
                    return existing;
            }
            if (type.IsAbstract || type.IsInterface || depth > MaxDepth)
                return null;
            GameObject go = NewObject(name, owner);
            return typeof(Transform).IsAssignableFrom(type) ? go.transform : Lifecycle.AddComponent(go, type, true);
        }

        static ScriptableObject Shared(Type type)
        {
            if (shared.TryGetValue(type, out ScriptableObject asset))
                return asset;
            if (type.IsAbstract)
                return null;
            asset = (ScriptableObject)Activator.CreateInstance(type, true);
            asset.name = type.Name;
            shared[type] = asset;
            EngineLoop.scriptableObjects.Add(asset);
            SerializedData.Load(asset, null);
            FillAsset(asset);
            Lifecycle.Send(asset, "Awake");
            Lifecycle.Send(asset, "OnEnable");
            return asset;
        }
    }
}

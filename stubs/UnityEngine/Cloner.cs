// Stand-in-only (no Unity counterpart): Instantiate's copy. A GameObject hierarchy is copied with its components; their serialized fields are copied as
// Unity's serializer does (lists, arrays and [Serializable] classes by value), and references to objects inside the copied hierarchy point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Keep = new object();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.Alive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            var activeStates = new List<KeyValuePair<GameObject, bool>>();
            GameObject copy = CopyTree(source, map, activeStates);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform))
                    CopyFields(pair.Key, pair.Value, map);

            Transform t = copy.transform;
            if (parent != null)
            {
                t.engineParent = parent;
                parent.engineChildren.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldSpace)
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }

            foreach (KeyValuePair<GameObject, bool> state in activeStates)
                state.Key.engineActiveSelf = state.Value;
            Lifecycle.RefreshHierarchy(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<GameObject, bool>> activeStates)
        {
            var go = new GameObject(source.name);
            go.engineActiveSelf = false;
            activeStates.Add(new KeyValuePair<GameObject, bool>(go, source.engineActiveSelf));
            go.tag = source.tag;
            go.layer = source.layer;
            go.isStatic = source.isStatic;
            go.enginePlaceholder = source.enginePlaceholder;
            map[source] = go;

            var from = (RectTransform)source.transform;
            var to = (RectTransform)go.transform;
            map[from] = to;
            to.CopyRectFrom(from);
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;

            foreach (Component c in source.engineComponents.ToArray())
            {
                if (c.engineDestroyed || c is Transform)
                    continue;
                Component copy;
                try
                {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                    continue;
                }
                if (c is Behaviour behaviour)
                    ((Behaviour)copy).engineEnabled = behaviour.engineEnabled;
                if (c is MonoBehaviour script)
                    ((MonoBehaviour)copy).engineNeedsFill = script.engineNeedsFill;
                Lifecycle.Attach(go, copy);
                map[c] = copy;
            }

            foreach (Transform child in from.engineChildren.ToArray())
            {
                GameObject childCopy = CopyTree(child.gameObject, map, activeStates);
                childCopy.transform.engineParent = to;
                to.engineChildren.Add(childCopy.transform);
            }
            return go;
        }

        // The game's classes: their serialized fields; the stand-ins' classes: all their own state but delegates.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool game = SceneFill.IsGameType(t);
                foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (game ? !SceneFill.IsSerialized(field) : field.IsLiteral || typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    object value = CopyValue(field.GetValue(from), map, 0, game);
                    if (value != Keep)
                        field.SetValue(to, value);
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth, bool strict)
        {
            switch (value)
            {
                // A null stays null here. Unity's serializer gives a serialized list, array or
                // [Serializable] class field of the clone an empty or new value instead.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case string _:
                    return value;
                case Delegate _:
                    return Keep;
            }
            Type type = value.GetType();
            if (type.IsValueType)
                return value;
            if (depth > 10)
                return Keep;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element = CopyValue(array.GetValue(i), map, depth + 1, strict);
                    copy.SetValue(element == Keep ? array.GetValue(i) : element, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                {
                    object e = CopyValue(element, map, depth + 1, strict);
                    copy.Add(e == Keep ? element : e);
                }
                return copy;
            }
            if (SceneFill.IsPlainSerializable(type))
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (SceneFill.IsSerialized(field))
                        {
                            object v = CopyValue(field.GetValue(value), map, depth + 1, true);
                            if (v != Keep)
                                field.SetValue(copy, v);
                        }
                return copy;
            }
            if (!strict && value is IDictionary dictionary && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry entry in dictionary)
                    copy[entry.Key] = entry.Value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : entry.Value;
                return copy;
            }
            // Unity's serializer keeps no other kind of value: the copy keeps what its constructor gave it (a stand-in's own state is shared).
            return strict ? Keep : value;
        }

        static Object CloneAsset(Object original)
        {
            if (original is Material material)
                return new Material(material) { name = material.name + "(Clone)" };
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                CopyFields(asset, copy, new Dictionary<Object, Object>());
                copy.name = asset.name + "(Clone)";
                EngineLoop.scriptableObjects.Add(copy);
                Lifecycle.Send(copy, "Awake");
                Lifecycle.Send(copy, "OnEnable");
                return copy;
            }
            // Any other asset gets a shallow copy whose reference fields are shared with the
            // original, where Unity copies the asset's serialized data.
            var clone = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            clone.name = original.name + "(Clone)";
            return clone;
        }
    }
}

// Stand-in for Unity's UnityEngine.Object: the base of every engine object, with Unity's null rules (a destroyed object equals null and is false as a bool), Instantiate, Destroy, DontDestroyOnLoad and the finders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextInstanceId;
        readonly int instanceId = ++nextInstanceId;
        string objectName;
        internal bool engineDestroyed;
        internal bool engineDestroying;

        public virtual string name
        {
            get { return objectName ?? ""; }
            set { objectName = value; }
        }

        public override string ToString()
        {
            return Alive(this) ? name + " (" + GetType().FullName + ")" : "null";
        }

        public override bool Equals(object other)
        {
            if (other == null)
                return !Alive(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        internal static bool Alive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.engineDestroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool liveX = Alive(x), liveY = Alive(y);
            if (!liveX || !liveY)
                return liveX == liveY;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return Alive(exists);
        }

        // Destruction: Destroy takes effect at the end of the frame (or after t seconds), DestroyImmediate at once.
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj))
                return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, and this stub has no notion of assets, whereas Unity
        /// refuses to destroy an asset unless the argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go))
                return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.engineScene = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // Instantiate: a deep copy of the object (of a component's whole GameObject hierarchy).
        public static Object Instantiate(Object original)
        {
            return Cloner.Clone(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return Cloner.Clone(original, parent, false, null, null);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Cloner.Clone(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, position, rotation);
        }

        // Finders: objects on active GameObjects (or, with includeInactive, on every GameObject of a loaded scene), and live ScriptableObjects.
        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T), false);
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            return (T)FindObjectOfType(typeof(T), includeInactive);
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectOfType(type, false);
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in EngineLoop.FindAll(type, includeInactive))
                return o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in EngineLoop.FindAll(typeof(T), includeInactive))
                found.Add((T)o);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return FindObjectsOfType(type, false);
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return new List<Object>(EngineLoop.FindAll(type, includeInactive)).ToArray();
        }
    }
}

// Stand-in for Unity's UnityEngine.GameObject: a named object in a scene holding components and, through its Transform, children; active or inactive.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> engineComponents = new List<Component>();
        internal int engineScene;
        // A placeholder prefab referenced by an asset: in no scene, never active, found by no finder; its copies are ordinary objects.
        internal bool engineAsset;
        // A blank object standing for one a scene or prefab held (see SceneFill): asked for a component or a child (Transform.Find, GetChild) it lacks, it adds
        // one, as the real one had it.
        internal bool enginePlaceholder;
        internal bool engineActiveSelf = true;
        readonly RectTransform engineTransform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object carries a RectTransform (a Transform), since the UI objects a scene would hold can't be told apart.
            engineTransform = new RectTransform();
            engineTransform.engineGameObject = this;
            engineComponents.Add(engineTransform);
            engineScene = SceneManager.ActiveHandle;
            EngineLoop.Register(this);
            if (components != null)
                foreach (Type type in components)
                    AddComponent(type);
        }

        public Transform transform
        {
            get { return engineTransform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any string is kept as the tag here, and CompareTag only compares strings. Unity instead
        /// reports an error for a tag the project has not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is kept as the layer here, unlike Unity, which accepts only 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool isStatic { get; set; }

        public Scene scene
        {
            get { return SceneManager.SceneOf(this); }
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public bool activeSelf
        {
            get { return engineActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (engineAsset || engineDestroyed)
                    return false;
                for (Transform t = engineTransform; t != null; t = t.parent)
                    if (!t.gameObject.engineActiveSelf || t.gameObject.engineAsset)
                        return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (engineActiveSelf == value || engineDestroyed)
                return;
            engineActiveSelf = value;
            Lifecycle.RefreshHierarchy(this);
        }

        // Components
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            return Lifecycle.AddComponent(this, componentType, true);
        }

        public T GetComponent<T>()
        {
            Component c = GetComponent(typeof(T));
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponent(Type type)
        {
            return FindComponent(type) ?? Supply(type);
        }

        internal Component FindComponent(Type type)
        {
            foreach (Component c in engineComponents)
                if (!c.engineDestroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        Component Supply(Type type)
        {
            if (!enginePlaceholder || engineDestroyed || engineDestroying || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || typeof(Transform).IsAssignableFrom(type))
                return null;
            return Lifecycle.AddComponent(this, type, true);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in engineComponents)
                if (!c.engineDestroyed && c is T t)
                    found.Add(t);
            return found.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var found = new List<Component>();
            foreach (Component c in engineComponents)
                if (!c.engineDestroyed && type.IsInstanceOfType(c))
                    found.Add(c);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = GetComponentInChildren(typeof(T), includeInactive);
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return FindInChildren(type, includeInactive) ?? Supply(type);
        }

        // The object's own component whatever its state (Unity always searches the object it is called on), else its children's, depth first, the
        // inactive ones' only when asked.
        internal Component FindInChildren(Type type, bool includeInactive)
        {
            Component own = FindComponent(type);
            if (own != null)
                return own;
            for (int i = 0; i < engineTransform.childCount; i++)
            {
                GameObject child = engineTransform.GetChild(i).gameObject;
                Component found = includeInactive || child.activeInHierarchy ? child.FindInChildren(type, includeInactive) : null;
                if (found != null)
                    return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(includeInactive, result);
        }

        // The object's own components whatever its state, then its children's, the inactive ones' only when asked.
        void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            foreach (Component c in engineComponents)
                if (!c.engineDestroyed && c is T t)
                    result.Add(t);
            for (int i = 0; i < engineTransform.childCount; i++)
                if (includeInactive || engineTransform.GetChild(i).gameObject.activeInHierarchy)
                    engineTransform.GetChild(i).gameObject.CollectInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = engineTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                Component c = t.gameObject.FindComponent(type);
                if (c != null)
                    return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = engineTransform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        // Finders over the active objects of the loaded scenes.
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in EngineLoop.LiveObjects())
                {
                    if (go.transform.parent != null || go.name != rootName || !go.activeInHierarchy)
                        continue;
                    if (slash < 0)
                        return go;
                    Transform child = go.transform.Find(path.Substring(slash + 1));
                    if (child != null && child.gameObject.activeInHierarchy)
                        return child.gameObject;
                }
                return null;
            }
            foreach (GameObject go in EngineLoop.LiveObjects())
                if (go.name == name && go.activeInHierarchy)
                    return go;
            return null;
        }

    }
}

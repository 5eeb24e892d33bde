// Stand-in for Unity's UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode). Scenes are not written: a scene of the table that the start fills
// (EngineLoop.RegisterScene) is loaded, on the next frame as in Unity, by creating one GameObject named after it (a screen-sized canvas), holding one child object for
// each of its root components.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public string name { get { return SceneManager.NameOf(m_Handle); } }
        public int buildIndex { get { return SceneManager.BuildIndexOf(m_Handle); } }

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && Equals(s); }
        public override int GetHashCode() { return m_Handle; }
    }

    public static class SceneManager
    {
        sealed class Entry
        {
            public string name;
            public int buildIndex;
            public Type[] roots;
            public Type[] hidden;
        }

        sealed class Pending
        {
            public Entry entry;
            public LoadSceneMode mode;
            public AsyncOperation operation;
        }

        internal const int DontDestroyOnLoadHandle = -1;
        internal const int AssetHandle = -2;

        static readonly List<Entry> table = new List<Entry>();
        static readonly Dictionary<int, Entry> instances = new Dictionary<int, Entry>();
        static readonly List<int> loaded = new List<int>();
        static readonly List<Pending> pending = new List<Pending>();
        static int activeHandle;
        static int nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static void Register(string name, int buildIndex, Type[] roots, Type[] hidden)
        {
            table.RemoveAll(e => e.name == name || e.buildIndex == buildIndex);
            table.Add(new Entry { name = name, buildIndex = buildIndex, roots = roots ?? new Type[0], hidden = hidden ?? new Type[0] });
        }

        // The scene the program starts in: the table's scene 0 (its objects are the start's to make).
        internal static int ActiveHandle
        {
            get
            {
                if (activeHandle == 0)
                {
                    activeHandle = nextHandle++;
                    instances[activeHandle] = null;
                    loaded.Add(activeHandle);
                }
                return activeHandle;
            }
        }

        internal static void Reset()
        {
            instances.Clear();
            loaded.Clear();
            pending.Clear();
            activeHandle = 0;
            sceneLoaded = null;
        }

        static Entry EntryOf(int handle)
        {
            if (!instances.TryGetValue(handle, out Entry entry))
                return null;
            return entry ?? table.Find(e => e.buildIndex == 0);
        }

        internal static string NameOf(int handle)
        {
            if (handle == DontDestroyOnLoadHandle)
                return "DontDestroyOnLoad";
            return EntryOf(handle)?.name ?? "";
        }

        internal static int BuildIndexOf(int handle)
        {
            if (!instances.ContainsKey(handle))
                return -1;
            Entry entry = EntryOf(handle);
            return entry == null ? 0 : entry.buildIndex;
        }

        internal static Scene SceneOf(GameObject go)
        {
            return new Scene(go.transform.root.gameObject.engineScene);
        }

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject other in EngineLoop.LiveObjects())
            {
                if (other == go)
                    return index;
                if (other.transform.parent == null && other.engineScene == go.engineScene)
                    index++;
            }
            return index;
        }

        public static Scene GetActiveScene()
        {
            return new Scene(ActiveHandle);
        }

        // A loaded scene of that name; an invalid scene when none is loaded.
        public static Scene GetSceneByName(string name)
        {
            int unused = ActiveHandle;
            foreach (int handle in loaded)
                if (NameOf(handle) == name)
                    return new Scene(handle);
            return new Scene(0);
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Queue(table.Find(e => e.name == sceneName), sceneName, mode);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            Queue(table.Find(e => e.buildIndex == sceneBuildIndex), "#" + sceneBuildIndex, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return LoadSceneAsync(sceneName, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return Queue(table.Find(e => e.name == sceneName), sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            return Queue(table.Find(e => e.buildIndex == sceneBuildIndex), "#" + sceneBuildIndex, mode);
        }

        static AsyncOperation Queue(Entry entry, string asked, LoadSceneMode mode)
        {
            if (entry == null)
            {
                Debug.LogError("Scene '" + asked + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var operation = new AsyncOperation { progress = 0.9f };
            pending.Add(new Pending { entry = entry, mode = mode, operation = operation });
            return operation;
        }

        // At the start of a frame: the loads asked for before it (those whose activation is allowed), in order.
        internal static void ProcessPendingLoads()
        {
            while (pending.Count > 0 && pending[0].operation.allowSceneActivation)
            {
                Pending load = pending[0];
                pending.RemoveAt(0);
                Load(load);
            }
        }

        static void Unload(int handle)
        {
            foreach (GameObject go in EngineLoop.LiveObjects())
                if (!go.engineDestroyed && go.transform.parent == null && go.engineScene == handle)
                    Lifecycle.Destroy(go);
            loaded.Remove(handle);
        }

        static void Load(Pending load)
        {
            int unused = ActiveHandle;
            if (load.mode == LoadSceneMode.Single)
                foreach (int old in loaded.ToArray())
                    Unload(old);

            int handle = nextHandle++;
            instances[handle] = load.entry;
            loaded.Add(handle);
            var scene = new Scene(handle);
            if (load.mode == LoadSceneMode.Single)
                activeHandle = handle;

            // Like a scene's objects: all made first, then filled and woken when the object becomes active.
            var root = new GameObject(load.entry.name);
            root.engineScene = handle;
            root.engineActiveSelf = false;
            // A screen-sized canvas, since the UI objects that a scene holds stand under one and can't be told apart (each object carries a RectTransform for that reason).
            root.AddComponent<Canvas>();
            ((RectTransform)root.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            // Each root component on an object of its own (a menu hides its own object), under the scene's; a hidden one's object inactive. The object
            // stands for the scene's (a placeholder, see SceneFill): asked for a component or a named child it lacks, it adds one, as the scene's had it.
            foreach (Type type in load.entry.roots)
            {
                var holder = new GameObject(type.Name);
                holder.transform.SetParent(root.transform, false);
                Lifecycle.AddComponent(holder, type, true);
                holder.enginePlaceholder = true;
                if (Array.IndexOf(load.entry.hidden, type) >= 0)
                    holder.engineActiveSelf = false;
            }
            // As Unity deserializes a scene: every object's fields are set, the inactive ones' too, before the active ones wake.
            Lifecycle.FillHierarchy(root);
            root.SetActive(true);

            try
            {
                sceneLoaded?.Invoke(scene, load.mode);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            load.operation.Finish();
        }
    }
}

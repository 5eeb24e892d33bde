// Stand-in for Unity's UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode). Scenes are not written: a scene of the table that the start fills
// (EngineLoop.RegisterScene) is loaded, on the next frame as in Unity, by creating one GameObject named after it holding its root components.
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

        public int handle { get { return m_Handle; } }
        public string name { get { return SceneManager.NameOf(m_Handle); } }
        public int buildIndex { get { return SceneManager.BuildIndexOf(m_Handle); } }
        public string path { get { return "Assets/Scenes/" + name + ".unity"; } }
        public bool isLoaded { get { return SceneManager.IsLoaded(m_Handle); } }
        public int rootCount { get { return GetRootGameObjects().Length; } }

        public bool IsValid()
        {
            return m_Handle != 0 && SceneManager.Exists(m_Handle);
        }

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in EngineLoop.LiveObjects())
                if (go.transform.parent == null && go.engineScene == m_Handle)
                    roots.Add(go);
            return roots.ToArray();
        }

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
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void Register(string name, int buildIndex, Type[] roots)
        {
            table.RemoveAll(e => e.name == name || e.buildIndex == buildIndex);
            table.Add(new Entry { name = name, buildIndex = buildIndex, roots = roots ?? new Type[0] });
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
            sceneUnloaded = null;
            activeSceneChanged = null;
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

        internal static bool Exists(int handle)
        {
            return handle == DontDestroyOnLoadHandle || instances.ContainsKey(handle);
        }

        internal static bool IsLoaded(int handle)
        {
            return handle == DontDestroyOnLoadHandle || loaded.Contains(handle);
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

        public static int sceneCount
        {
            get
            {
                int unused = ActiveHandle;
                return loaded.Count;
            }
        }

        public static int sceneCountInBuildSettings
        {
            get { return table.Count; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(ActiveHandle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!loaded.Contains(scene.handle))
                return false;
            Scene previous = GetActiveScene();
            activeHandle = scene.handle;
            if (previous != scene)
                activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            int unused = ActiveHandle;
            return new Scene(loaded[index]);
        }

        public static Scene GetSceneByName(string name)
        {
            int unused = ActiveHandle;
            foreach (int handle in loaded)
                if (NameOf(handle) == name)
                    return new Scene(handle);
            return new Scene(0);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            int unused = ActiveHandle;
            foreach (int handle in loaded)
                if (BuildIndexOf(handle) == buildIndex)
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

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var operation = new AsyncOperation();
            if (loaded.Contains(scene.handle))
                Unload(scene.handle);
            operation.Finish();
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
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
            try
            {
                sceneUnloaded?.Invoke(new Scene(handle));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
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
            {
                Scene previous = new Scene(activeHandle);
                activeHandle = handle;
                Time.engineLevelLoadTime = Time.engineTime;
                try
                {
                    activeSceneChanged?.Invoke(previous, scene);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // Like a scene's objects: all made first, filled, then woken.
            var root = new GameObject(load.entry.name);
            root.engineScene = handle;
            root.engineActiveSelf = false;
            foreach (Type type in load.entry.roots)
                Lifecycle.AddComponent(root, type, true);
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

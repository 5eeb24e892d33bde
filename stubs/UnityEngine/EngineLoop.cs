// Stand-in-only (Unity has no such class): the engine's frame loop, driven by the start, the tests and the other stand-ins.
// One frame: pending scene loads, Start, FixedUpdate, Update, coroutines, LateUpdate, FrameEnded, WaitForEndOfFrame, then Destroy takes effect.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<ScriptableObject> scriptableObjects = new List<ScriptableObject>();
        static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static bool destroyedSinceCompaction;
        internal static bool quitRequested;

        // Raised at the end of every frame, after LateUpdate: stand-ins that advance with time hook here.
        public static event Action FrameEnded;

        // Raised by Clear once every object is gone, so that stand-ins drop their static state.
        public static event Action Cleared;

        // The scene table: LoadScene(name or buildIndex) creates one GameObject named after the scene holding these components.
        public static void RegisterScene(string name, int buildIndex, params Type[] rootComponents)
        {
            SceneManager.Register(name, buildIndex, rootComponents, null);
        }

        // The same, where the objects of hiddenRootComponents (also among rootComponents) are inactive when the scene loads, as a scene holds a panel hidden until the code shows it.
        public static void RegisterScene(string name, int buildIndex, Type[] rootComponents, Type[] hiddenRootComponents)
        {
            SceneManager.Register(name, buildIndex, rootComponents, hiddenRootComponents);
        }

        // One frame of 1/60 s of game time.
        public static void Step()
        {
            Time.Advance();
            SceneManager.ProcessPendingLoads();
            RunStarts();
            CallOnStarted("FixedUpdate");
            RunStarts();
            CallOnStarted("Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutine.Due && Object.Alive(coroutine.engineOwner))
                    coroutine.Advance();
            CallOnStarted("LateUpdate");
            if (FrameEnded != null)
                foreach (Action handler in FrameEnded.GetInvocationList())
                {
                    try
                    {
                        handler();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutine.WaitsForEndOfFrame && Object.Alive(coroutine.engineOwner))
                    coroutine.Advance();
            ProcessDestroys();
            Compact();
        }

        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step();
        }

        // Steps until done() is true (checked before each frame) or maxFrames have run; returns done().
        public static bool RunUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done())
                    return true;
                Step();
            }
            return done();
        }

        // Steps until Application.Quit() is called or maxFrames have run.
        public static void Run(int maxFrames)
        {
            quitRequested = false;
            for (int i = 0; i < maxFrames && !quitRequested; i++)
                Step();
        }

        // Destroys every object, forgets the scenes' state, resets Time, then raises Cleared.
        public static void Clear()
        {
            // Objects made by OnDisable/OnDestroy while others go (a singleton looked up again) go in a later pass. As quitting
            // a game unloads its scene first, the loaded scenes' objects go before the persistent (DontDestroyOnLoad) ones.
            for (int pass = 0; pass < 8 && (objects.Exists(go => !go.engineDestroyed) || scriptableObjects.Count > 0); pass++)
            {
                foreach (bool persistent in new[] { false, true })
                    foreach (GameObject go in objects.ToArray())
                        if (!go.engineDestroyed && go.transform.parent == null && (go.engineScene == SceneManager.DontDestroyOnLoadHandle) == persistent)
                            Lifecycle.Destroy(go);
                foreach (ScriptableObject asset in scriptableObjects.ToArray())
                    Lifecycle.Destroy(asset);
            }
            objects.Clear();
            behaviours.Clear();
            pendingStart.Clear();
            coroutines.Clear();
            scriptableObjects.Clear();
            pendingDestroy.Clear();
            destroyedSinceCompaction = false;
            quitRequested = false;
            SceneFill.Reset();
            SceneManager.Reset();
            Time.Reset();
            QualitySettings.Reset();
            Screen.Reset();
            try
            {
                Cleared?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour[] starting = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (MonoBehaviour behaviour in starting)
                {
                    if (behaviour.engineStarted || !behaviour.engineOnEnableCalled || !Object.Alive(behaviour))
                        continue;
                    behaviour.engineStarted = true;
                    Lifecycle.Send(behaviour, "Start");
                }
            }
        }

        static void CallOnStarted(string message)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour.engineStarted && behaviour.engineOnEnableCalled && !behaviour.engineDestroyed && Lifecycle.Has(behaviour, message))
                    Lifecycle.Send(behaviour, message);
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        internal static void QueueDestroy(Object target, float delay)
        {
            pendingDestroy.Add(new KeyValuePair<Object, double>(target, Time.engineTime + delay));
        }

        internal static void DestroyNow(Object target)
        {
            Lifecycle.Destroy(target);
        }

        static void ProcessDestroys()
        {
            if (pendingDestroy.Count == 0)
                return;
            var due = new List<Object>();
            for (int i = pendingDestroy.Count - 1; i >= 0; i--)
                if (pendingDestroy[i].Value <= Time.engineTime + 1e-6)
                {
                    due.Add(pendingDestroy[i].Key);
                    pendingDestroy.RemoveAt(i);
                }
            due.Reverse();
            foreach (Object target in due)
                Lifecycle.Destroy(target);
        }

        static void Compact()
        {
            if (!destroyedSinceCompaction)
                return;
            destroyedSinceCompaction = false;
            objects.RemoveAll(go => go.engineDestroyed);
            behaviours.RemoveAll(b => b.engineDestroyed);
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.engineDestroyed && !go.engineAsset)
                    yield return go;
        }

        // The objects of a type, in the order they were made: components, GameObjects or ScriptableObjects.
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (GameObject go in LiveObjects())
                    if (includeInactive || go.activeInHierarchy)
                        yield return go;
                yield break;
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                foreach (GameObject go in LiveObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy)
                        continue;
                    foreach (Component c in go.engineComponents.ToArray())
                        if (!c.engineDestroyed && type.IsInstanceOfType(c))
                            yield return c;
                }
            }
            if (!typeof(Component).IsAssignableFrom(type))
                foreach (ScriptableObject asset in scriptableObjects.ToArray())
                    if (!asset.engineDestroyed && type.IsInstanceOfType(asset))
                        yield return asset;
        }
    }
}

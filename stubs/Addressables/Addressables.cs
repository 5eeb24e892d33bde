// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets): AssetReference by key, and loads that finish at the end of the next frame of the engine stand-in.
// An asset is looked up under Assets/Resources by its key (less the file extension); a prefab that isn't there is a blank placeholder prefab, which
// (as the engine stand-in's placeholders do) adds a component it is asked for and lacks, so that its instances have the renderer the game reads.
// A scene is loaded through SceneManager with the key as the scene's name. No catalog is here, so no asset carries a label.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid;
        }

        public virtual object RuntimeKey => m_AssetGUID;
    }

    public static class Addressables
    {
        public enum MergeMode
        {
            None = 0,
            UseFirst = 0,
            Union = 1,
            Intersection = 2
        }

        static readonly List<Action> dueAtFrameEnd = new List<Action>();

        static Addressables()
        {
            EngineLoop.FrameEnded += () =>
            {
                Action[] due = dueAtFrameEnd.ToArray();
                dueAtFrameEnd.Clear();
                foreach (Action finish in due)
                {
                    try
                    {
                        finish();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            };
            EngineLoop.Cleared += dueAtFrameEnd.Clear;
        }

        static string KeyOf(object key) => (key is AssetReference reference ? reference.RuntimeKey : key)?.ToString() ?? "";

        static TObject Find<TObject>(string key)
        {
            string path = Path.ChangeExtension(key, null);
            if (Resources.Load(path, typeof(TObject)) is TObject asset)
                return asset;
            if (typeof(TObject) == typeof(GameObject))
            {
                var prefab = new GameObject(Path.GetFileName(path)) { engineAsset = true, engineScene = SceneManager.AssetHandle, enginePlaceholder = true };
                return (TObject)(object)prefab;
            }
            Debug.LogError("Addressables: no asset of key '" + key + "'.");
            return default;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var operation = new AsyncOperationHandle<TObject>.Operation();
            string k = KeyOf(key);
            dueAtFrameEnd.Add(() => operation.Finish(Find<TObject>(k)));
            return new AsyncOperationHandle<TObject>(operation);
        }

        // Loads the assets the labels or keys name; with no catalog, no label names any, so the list comes back empty.
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IEnumerable keys, Action<TObject> callback, MergeMode mode, bool releaseDependenciesOnFailure)
        {
            var operation = new AsyncOperationHandle<IList<TObject>>.Operation();
            dueAtFrameEnd.Add(() => operation.Finish(new List<TObject>()));
            return new AsyncOperationHandle<IList<TObject>>(operation);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            var operation = new AsyncOperationHandle<SceneInstance>.Operation();
            AsyncOperation load = SceneManager.LoadSceneAsync(KeyOf(key), loadMode);
            if (load == null)
            {
                dueAtFrameEnd.Add(() => operation.Finish(default));
            }
            else
            {
                load.allowSceneActivation = activateOnLoad;
                load.priority = priority;
                load.completed += _ => operation.Finish(new SceneInstance(SceneManager.GetSceneByName(KeyOf(key))));
            }
            return new AsyncOperationHandle<SceneInstance>(operation);
        }

        // Releasing only lets go of the handle: the stand-in's loaded assets hold nothing to unload.
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
        }
    }
}

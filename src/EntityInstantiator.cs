/*
 * Loads entity prefabs through Addressables and then places instances of them in the isometric
 * world. LoadEntities and InstantiateEntities share a cache of load handles keyed by a path built
 * from the asset and skin ids. The LoadEntities coroutine must finish for an entity's prefab
 * before InstantiateEntities or GetSkinPrefab can use it. An entity whose prefab was not loaded is
 * logged and skipped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Mitevel.Audio;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntityInstantiator : MonoBehaviour
{
    /// <summary>
    /// Keys look like "Prefabs/Entities/" + AssetId + "_" + SkinId + ".prefab".
    /// </summary>
    private const string entityPrefabPath = "Prefabs/Entities/";
    /// <summary>
    /// Handles are kept and never released here, so each prefab is loaded once and reused.
    /// </summary>
    private Dictionary<string, AsyncOperationHandle<GameObject>> _loadedEntities = new Dictionary<string, AsyncOperationHandle<GameObject>>();
    
    public IEnumerator LoadEntities(List<TranspositionEntity> entities)
    {
        //Load entities that were not loaded yet
        for (int i = 0; i < entities.Count; i++)
        {
            TranspositionEntity entity = entities[i];
            string fullAssetName = entityPrefabPath + entity.GraphicsComponent.AssetId + "_" + entity.GraphicsComponent.SkinId + ".prefab";
            AsyncOperationHandle<GameObject> loadHandle;
            // The handle is cached before waiting. A duplicate in the list, or another coroutine
            // asking for the same key, then waits on that same load instead of starting a new one.
            if (!_loadedEntities.ContainsKey(fullAssetName))
            {
                loadHandle = Addressables.LoadAssetAsync<GameObject>(fullAssetName);
                _loadedEntities.Add(fullAssetName, loadHandle);
                // Loads are awaited one after another, one frame check per yield.
                while (!loadHandle.IsDone)
                {
                    yield return null;
                }
            }
            else
            {
                loadHandle = _loadedEntities[fullAssetName];
                while (!loadHandle.IsDone)
                {
                    yield return null;
                }
            }
        }
        
        yield return null;
    }
    
    public Dictionary<EntityID, Transform> InstantiateEntities(List<TranspositionEntity> entities)
    {
        Dictionary<EntityID, Transform> entitiesDictionary = new Dictionary<EntityID, Transform>();

        for (int i=0; i<entities.Count; i++)
        {
            TranspositionEntity entity = entities[i];
            // The grid position is converted to isometric space, and a depth offset is added to z
            // so overlapping entities sort correctly.
            Vector3 isoPos = (Vector3)Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(entity.Position.x, entity.Position.y);
            isoPos += new Vector3(0, 0, Singleton<IsometricWorldManager>.Instance.GetDynamicZSorting(isoPos));
            string fullAssetName = entityPrefabPath + entity.GraphicsComponent.AssetId + "_" + entity.GraphicsComponent.SkinId + ".prefab";
            if (!_loadedEntities.ContainsKey(fullAssetName))
            {
                WLog.LogError("Couldn't instantiate entity " + entity.Id + ": entity resources has not been loaded before instantiation.");
                continue;
            }

            // Uses the handle's Result, which assumes the load succeeded.
            Transform transform = Instantiate(_loadedEntities[fullAssetName].Result, isoPos, Quaternion.Euler(0, 0, 0)).transform;
            transform.gameObject.name = entity.Id + "_" + entity.EID.Value;
            transform.SetParent(Singleton<IsometricWorldManager>.Instance.entityParent);
            
            // Two entities sharing one EID would make Add throw.
            entitiesDictionary.Add(entity.EID, transform);
        }

        return entitiesDictionary;
    }

    /// <summary>
    /// Only finds skins already loaded under this entity's AssetId, and returns null otherwise.
    /// </summary>
    public GameObject GetSkinPrefab(TranspositionEntity entity, string skinId)
    {
        string fullAssetName = entityPrefabPath + entity.GraphicsComponent.AssetId + "_" + skinId + ".prefab";
        if (!_loadedEntities.ContainsKey(fullAssetName))
        {
            WLog.LogError("Couldn't find skin " + entity.GraphicsComponent.AssetId + "_" + skinId + ": entity resources has not been loaded before instantiation.");
            return null;
        }

        return _loadedEntities[fullAssetName].Result;
    }
}

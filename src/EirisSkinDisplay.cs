/*
 * Shows a character prefab picked by skin name under a spawn point, rendered by a dedicated camera
 * that Display and Hide switch on and off. Initialize must run first, because it creates the
 * request queue and starts loading the skin stored in the game state. Each change runs as a
 * coroutine on the CoroutineManager singleton. The coroutine dissolves the current instance
 * through a material property block tween, destroys it, releases its Addressables handle, loads
 * the new prefab asynchronously, sets it up inactive, and then fades it in. A flag keeps changes
 * one at a time. Requests that arrive during a change wait in a queue and start in order as each
 * change ends.
 */
using System.Collections;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using DG.Tweening;
using UnityEngine.ResourceManagement.AsyncOperations;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Utility;

public class EirisSkinDisplay : MonoBehaviour
{
    [SerializeField] private Transform _eirisSpawnPoint;
    /// <summary>
    /// Serialized values for the skeleton and renderer are replaced by the ones found on each newly
    /// spawned instance.
    /// </summary>
    [SerializeField] private SkeletonAnimation _skeletonAnimation;
    [SerializeField] private MeshRenderer _meshRenderer;
    [SerializeField] private Camera _eirisSkinCamera;
    /// <summary>
    /// Both durations are in real seconds, because the tweens ignore time scale and the waits use
    /// WaitForSecondsRealtime.
    /// </summary>
    [SerializeField] private float _dissolveDur;
    [SerializeField] private float _fadeInDur;
    [SerializeField] private float _dissolveScale;
    
    private GameState _gameState;
    private GameObject _eirisSpawnedPrefab;
    /// <summary>
    /// Handle of the currently loaded prefab; it is released after the instance is destroyed, or
    /// straight away if the load failed.
    /// </summary>
    private AsyncOperationHandle<GameObject> _eirisPrefabHandle;

    private MaterialPropertyBlock _block;

    /// <summary>
    /// Set at the start of a change and cleared when the fade-in finishes or the load fails; while
    /// it is set, requests only enqueue.
    /// </summary>
    private bool _changeInProgress;
    /// <summary>
    /// Pending skin names, run first in, first out, one at a time after the current change.
    /// </summary>
    private Queue<string> _skinQueue;

    public void Initialize(GameState gameState)
    {
        _gameState = gameState;
        // The queue must exist before the first SetSkin call, because SetSkinRoutine enqueues into
        // it whenever a change is already running.
        _skinQueue = new Queue<string>();
        SetSkin(_gameState.characterState.currentSkin);
    }

    public void SetSkin(string skinName)
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(SetSkinRoutine(skinName));
    }

    public IEnumerator SetSkinRoutine(string skinName)
    {
        if (_changeInProgress)
        {
            // A queued request is not started here; the running change dequeues it when it
            // completes.
            _skinQueue.Enqueue(skinName);
            yield break;
        }
        _changeInProgress = true;
        if (_eirisSpawnedPrefab != null)
        {
            // Without a renderer there is nothing to dissolve, so the old instance is destroyed
            // immediately.
            if (_meshRenderer != null)
            {
                _block = new MaterialPropertyBlock();
                _block.SetFloat("_Dissolve", 1f);
                _block.SetFloat("_DissolveScale", _dissolveScale);
                float dissolveValue = 1f;
                // Drives _Dissolve from 1 to 0 and pushes the block to the renderer on every
                // update; SetUpdate(true) keeps it running while time scale is zero.
                Tween dissolveTween = DOTween.To(() => dissolveValue, x => dissolveValue = x, 0f, _dissolveDur)
                    .OnUpdate(
                        () =>
                        {
                            _block.SetFloat("_Dissolve", dissolveValue);
                            _meshRenderer.SetPropertyBlock(_block);
                        }
                        )
                    .SetUpdate(true);
                yield return new WaitForSecondsRealtime(_dissolveDur);
                // The tween is killed after the real-time wait in case it has not quite reached 0.
                dissolveTween.TryKillTween();
            }
            Destroy(_eirisSpawnedPrefab);
            Addressables.Release(_eirisPrefabHandle);
        }

        // Every path through the Completed callback sets this flag, so the WaitUntil below always
        // ends once loading finishes.
        bool loaded = false;

        // The address is built from the skin name, so the skin "Default" loads
        // "Prefabs/Entities/Eiris_Default.prefab".
        Addressables.LoadAssetAsync<GameObject>($"Prefabs/Entities/Eiris_{skinName}.prefab").Completed += (loadedAssetInMemory) =>
        {
            // The handle is stored before any check, so the next change can release it.
            _eirisPrefabHandle = loadedAssetInMemory;
            if (_eirisSpawnPoint == null)
            {
                loaded = true;
                return;
            }

            if (loadedAssetInMemory.Status != AsyncOperationStatus.Succeeded)
            {
                // On failure the handle is released here and the instance is cleared, so the next
                // change skips its dissolve and destroy step.
                _eirisSpawnedPrefab = null;
                Addressables.Release(loadedAssetInMemory);
                loaded = true;
                return;
            }

            _eirisSpawnedPrefab = Instantiate(loadedAssetInMemory.Result, _eirisSpawnPoint.position, Quaternion.Euler(0f, 0f, 0f), _eirisSpawnPoint);
            // The instance stays inactive until the fade-in below starts, so it never shows at
            // full opacity first.
            _eirisSpawnedPrefab.gameObject.SetActive(false);

            _skeletonAnimation = _eirisSpawnedPrefab.GetComponentInChildren<SkeletonAnimation>();
            // If no SkeletonAnimation is found, _meshRenderer keeps its previous value and the
            // fade-in below writes to that renderer.
            if (_skeletonAnimation != null)
            {
                _meshRenderer = _skeletonAnimation.GetComponent<MeshRenderer>();
                _skeletonAnimation.AnimationState.SetAnimation(0, AnimationManager.ANIMATION_IDLE, true);
                _skeletonAnimation.GetComponent<MeshRenderer>().sortingLayerName = "UI";

                // Only the direct children of the skeleton's first child whose names contain
                // "vfx_" are turned off; deeper objects are left alone.
                if (_skeletonAnimation.transform.childCount > 0)
                {
                    Transform child = _skeletonAnimation.transform.GetChild(0);
                    for (int i = 0; i < child.childCount; ++i)
                    {
                        if (child.GetChild(i).gameObject.name.Contains("vfx_"))
                            child.GetChild(i).gameObject.SetActive(false);
                    }
                }
            }

            loaded = true;
        };
        
        yield return new WaitUntil(() => loaded);

        if(_eirisSpawnPoint == null)
        {
            yield break;
        }

        if (_eirisSpawnedPrefab == null)
        {
            // A failed load ends the change early and starts the next queued skin, if any.
            _changeInProgress = false;
            if (_skinQueue.Count > 0)
                Singleton<CoroutineManager>.Instance.CallCoroutine(SetSkinRoutine(_skinQueue.Dequeue()));
            yield break;
        }

        _block = new MaterialPropertyBlock();
        _block.SetFloat("_Dissolve", 0f);
        _block.SetFloat("_DissolveScale", _dissolveScale);
        float fadeInValue = 0f;

        _eirisSpawnedPrefab.gameObject.SetActive(true);
        // The fade-in mirrors the dissolve, driving _Dissolve from 0 up to 1 over _fadeInDur in
        // real time.
        Tween fadeInTween = DOTween.To(() => fadeInValue, x => fadeInValue = x, 1f, _fadeInDur)
            .OnUpdate(
                        () =>
                        {
                            _block.SetFloat("_Dissolve", fadeInValue);
                            _meshRenderer.SetPropertyBlock(_block);
                        }
                        )
                    .SetUpdate(true);
        
        yield return new WaitForSecondsRealtime(_fadeInDur);
        fadeInTween.TryKillTween();
        // The flag is cleared before the next request is started, so that request runs instead of
        // being enqueued again.
        _changeInProgress = false;
        if(_skinQueue.Count > 0)
        {
            string newSkin = _skinQueue.Dequeue();
            Singleton<CoroutineManager>.Instance.CallCoroutine(SetSkinRoutine(newSkin));
        }
    }

    public void Display()
    {
        // Only the camera object is toggled; the spawned instance and any change in progress are
        // left as they are.
        _eirisSkinCamera.gameObject.SetActive(true);
    }

    public void Hide()
    {
        _eirisSkinCamera.gameObject.SetActive(false);
    }
}

/*
 * Loads the game's scenes through Addressables behind a loading screen and tracks which scene is
 * loaded. Each LoadScene or RestartScene call records the scene being left and clears
 * IsSceneLoaded. It then cleans up tweens, coroutines and audio and starts LoadSceneRoutine on
 * this component. The routine takes a LOADING input lock, shows the loading screen and loads the
 * addressable scene for the build index. It waits for both the load and a minimum screen time,
 * hides the screen, then sets IsSceneLoaded and releases the lock. Other scenes, such as the main
 * menu, poll IsSceneLoaded to know when to become interactive.
 */
using System;
using System.Collections;
using DG.Tweening;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Mitevel.Coroutines;
using Mitevel.Patterns;

/// <summary>
/// Scene loader mediator
/// </summary>
public class SceneLoader : Singleton<SceneLoader>
{
    [SerializeField] private AssetReference _initializationSceneReference;
    [SerializeField] private AssetReference _mainMenuSceneReference;
    [SerializeField] private AssetReference _hubSceneReference;
    [SerializeField] private AssetReference _transpositionSceneReference;
    /// <summary>
    /// In milliseconds, since it is compared with a stopwatch's ElapsedMilliseconds.
    /// </summary>
    [SerializeField] private float _loadingScreenMinDelay = 1500; // Minimum delay so the loading screen doesn't just vanish instantly

    // Buffer time between showing long load start and long load finish. By definition long load start is 8s
    [SerializeField] private float _longLoadingScreenMinDelay = 6000;
    
    // Cached cross scene dependencies
    private AudioManager _audioManager;
    private LoadingScreen _loadingScreen;
    private FTUEObserver _ftueObserver;
    private DebugPanel _debugPanel;
    
    /// <summary>
    /// Handle of the last requested scene load; polled for IsDone in LoadSceneRoutine.
    /// </summary>
    private AsyncOperationHandle<SceneInstance> currentSceneHandle;
    
    public bool IsSceneLoaded { get; private set; }
    public eScene LoadedScene { get; private set; }
    /// <summary>
    /// The scene being left, read by CleanScene to reset the time flow multiplier after
    /// Transposition.
    /// </summary>
    private eScene _previouslyLoadedScene;
    /// <summary>
    /// -1 means no lock is held; set by SetLockLevel and cleared once the lock is released.
    /// </summary>
    private int _lockId = -1; // the lock level number

    /// <summary>
    /// Values are cast to int and matched in LoadSceneRoutine's switch, where any value other than
    /// 0, 2 or 3 loads the main menu.
    /// </summary>
    public enum eScene
    {
        Initialization = 0,
        // These scene indexes are based on the order of sown in the build script.
        // if anything ever changes in the order of scenes as shown in the build script
        // it will need to be reflected here.
        MainMenu = 1,
        Hub = 2,
        Transposition = 3
    }

    protected SceneLoader()
    {
    }
    
    #region Monobehaviour

    [UsedImplicitly]
    private void Awake()
    {
        _audioManager = FindObjectOfType<AudioManager>();
        _loadingScreen = FindObjectOfType<LoadingScreen>();
        _ftueObserver = FindObjectOfType<FTUEObserver>();
        _debugPanel = FindObjectOfType<DebugPanel>();
    }

    #endregion
    #region Public API

    /// <summary>
    /// Initializes a load from a scene index
    /// </summary>
    /// <param name="scene">The scene to load</param>
    public void LoadScene(eScene scene, bool useLongLoading = false)
    { 
        // LoadedScene changes right away, before the load finishes; IsSceneLoaded tells when the
        // scene is ready.
        _previouslyLoadedScene = LoadedScene;
        LoadedScene = scene;
        IsSceneLoaded = false;
        CleanScene();
        StartCoroutine(LoadSceneRoutine((int)scene, useLongLoading));
    }

    public void LoadScene(string sceneName, bool useLongLoading = false)
    {
        // Matching is exact and case sensitive, and any other name maps to MainMenu.
        eScene scene = sceneName switch
        {
            "Transposition" => eScene.Transposition,
            "HUB" => eScene.Hub,
            "Initialization" => eScene.Initialization,
            _ => eScene.MainMenu
        };
        _previouslyLoadedScene = LoadedScene;
        LoadedScene = scene;
        IsSceneLoaded = false;
        CleanScene();
        StartCoroutine(LoadSceneRoutine((int)scene, useLongLoading));
    }

    public void RestartScene()
    {
        _previouslyLoadedScene = LoadedScene;
        IsSceneLoaded = false;
        CleanScene();
        // Reloads by the active scene's build index and leaves LoadedScene unchanged.
        StartCoroutine(LoadSceneRoutine(SceneManager.GetActiveScene().buildIndex, false));
    }
    
    #endregion
    #region Loading coroutine
    
    private IEnumerator LoadSceneRoutine(int buildIndex, bool useLongLoading)
    {
        WLog.Log("About to load scene with index " + buildIndex, WLog.LogLevel.fundamental);
        _ftueObserver.HideTooltip();
        _loadingScreen.BlockRaycast();
        _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.LOADING);
        _debugPanel.TogglePanel();
        GameFlowManager.Instance.Detach();
        // A realtime wait, so it is not slowed by the time scale.
        yield return new WaitForSecondsRealtime(0.1f);
        
        // Cleans a second time to stop tweens and coroutines started during the wait.
        CleanScene();
        
        bool isLoadingScreenUp = false;
        
        _loadingScreen.DisplayLoadingScreen(() => isLoadingScreenUp = true, useLongLoading);

        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        // Started before the loading screen finishes appearing, so its fade-in counts toward the
        // minimum delay.
        sw.Start();
        yield return new WaitUntil(() => isLoadingScreenUp);
        _loadingScreen.PlayLoadingScreenAnimation();
        
        switch (buildIndex)
        {
            case 0:
                currentSceneHandle = Addressables.LoadSceneAsync(_initializationSceneReference, priority: 100);
                break;
            case 2:
                _ftueObserver.GetComponent<CanvasScalerSettings>().SetScale(0);
                currentSceneHandle = Addressables.LoadSceneAsync(_hubSceneReference, priority: 100);
                break;
            case 3:
                _ftueObserver.GetComponent<CanvasScalerSettings>().SetScale();
                currentSceneHandle = Addressables.LoadSceneAsync(_transpositionSceneReference, priority: 100);
                break;
            default:
                currentSceneHandle = Addressables.LoadSceneAsync(_mainMenuSceneReference, priority: 100);
                break;
        }

        // E.g. a load done at 400 ms still waits until 1500 ms, or until 6000 ms with long
        // loading; a load that takes 2000 ms ends at 2000 ms.
        yield return new WaitUntil(() => currentSceneHandle.IsDone && sw.ElapsedMilliseconds >= (useLongLoading ? _longLoadingScreenMinDelay : _loadingScreenMinDelay));
        _loadingScreen.HideLoadingScreen(() => isLoadingScreenUp = false);
        yield return new WaitUntil(() => !isLoadingScreenUp);
        sw.Stop();
        // Set only after the loading screen is fully hidden.
        IsSceneLoaded = true;
        
        if (_lockId != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }
    
    #endregion
    #region Utility

    /// <summary>
    /// Cleans current scene of any if any active coroutines and resets all audio
    /// </summary>
    private void CleanScene()
    {
        DOTween.KillAll();
        Singleton<CoroutineManager>.Instance.StopAll();
        _audioManager?.ReleaseAll(false);
        // Callers set _previouslyLoadedScene before this runs, so leaving or restarting
        // Transposition resets the multiplier to 1.
        if (_previouslyLoadedScene == eScene.Transposition)
            GameFlowManager.Instance.SetTimeFlowMultiplier(1f);
    }

    #endregion
}

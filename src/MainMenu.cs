/*
 * Drives the main menu scene. Start finds the shared objects from other scenes, builds one
 * MainMenuSaveSlot per child of the slot parent and fills in the version label. It also keeps
 * raycasts blocked until SceneLoader reports the scene loaded. UI buttons then call the public
 * methods, which show or hide the slot picker, the delete and restore popups, settings, credits
 * and the external link popup. Delete and restore remember the slot index chosen when their popup
 * opened, then point GameState at that slot before acting on it. Picking a slot that loaded
 * cleanly reads its data into GameState and asks SceneLoader to load the Hub.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Mitevel.Coroutines;
using Mitevel.InputManaging;
using Mitevel.Patterns;

/// <summary>
/// Manages the behaviour of the main menu scene
/// </summary>
public class MainMenu : MonoBehaviour
{
    [SerializeField] private PatientsScriptableObject _patientsSo;
    [SerializeField] private IconsScriptableObject _iconsSo;
    
    // First number of Mitevel version. Is always at least 1.
    [SerializeField] private string _currentMacroVersion;
    
    [SerializeField] private CanvasGroup _mainMenuCg;

    // Parent transform for this scene's MainMenuSaveSlots
    [SerializeField] private Transform _saveSlotParent;
    
    // Contains save slots and back button
    [SerializeField] private CanvasGroup _slotPickerCg;
    
    [SerializeField] private Transform _deleteSavePopup;
    [SerializeField] private Transform _restoreSavePopup;

    [SerializeField] private TextMeshProUGUI _versionTm;
    
    // Contains both confirm and cancel buttons
    [SerializeField] private GameObject _externalLinkPopup;

    // Cross-scene dependencies
    private GameState _gameState;
    private SaveStateValidator _stateValidator;
    private DebugPanel _debugPanel;
    private AudioManager _audioManager;
    private GameDataDatabase _gameDataDatabase;
    private AffixInterpreter _affixInterpreter;
    private SceneLoader _sceneLoader;
    private PostProcessManager _postProcessManager;
    private CreditsMenu _creditsMenu;
    
    // Keyboard controls
    private Mitevel.InputManaging.InputManager _inputManager;
    private MainMenuInputInterpreter _mainMenuInputInterpreter;
    
    // Other menus
    private SettingsMenu _settingsMenu;
    
    // List of all save slots in this scene
    private List<MainMenuSaveSlot> _saveSlots;
    /// <summary>
    /// Read from Version.json in InitializeSaveSlots and reused when RestoreSave re-initializes a
    /// slot.
    /// </summary>
    private MitevelVersion _clientVersion;
    /// <summary>
    /// Set only after the fade-in tween finishes and cleared at the start of HidePlayPanel, so
    /// during the 0.2 s fade-in ParseEscInput does not close the panel.
    /// </summary>
    private bool _isSlotPanelUp;
    /// <summary>
    /// -1 means no delete is pending; set when the delete popup opens and read by DeleteSave.
    /// </summary>
    private int _deleteSaveIndex;
    /// <summary>
    /// Index of the slot whose restore popup was last opened; read by RestoreSave.
    /// </summary>
    private int _restoreSaveIndex;
    
    // Cached external link URL for confirmation popup
    private string _cachedExternalLinkUrl;

    #region Public API

    #region Monobehaviour Callbacks

    /// <summary>
    /// Initializes dependencies on other scenes
    /// </summary>
    private void Start()
    {
        // Block input since main menu is only interactable after scene loaded
        _mainMenuCg.blocksRaycasts = false;
        
        // Find cross-scene dependencies
        _gameState = FindObjectOfType<GameState>();
        _stateValidator = FindObjectOfType<SaveStateValidator>();
        _debugPanel = FindObjectOfType<DebugPanel>();
        _audioManager = FindObjectOfType<AudioManager>();
        _gameDataDatabase = FindObjectOfType<GameDataDatabase>();
        _affixInterpreter = FindObjectOfType<AffixInterpreter>();
        _inputManager = FindObjectOfType<Mitevel.InputManaging.InputManager>();
        _settingsMenu = FindObjectOfType<SettingsMenu>();
        _sceneLoader = FindObjectOfType<SceneLoader>();
        _postProcessManager = FindObjectOfType<PostProcessManager>();
        _creditsMenu = FindObjectOfType<CreditsMenu>();

        _postProcessManager.EnablePostProcess("Main menu");

        // Initialize input interpreter
        _mainMenuInputInterpreter =
            new MainMenuInputInterpreter(_inputManager, this, _debugPanel, _creditsMenu, _settingsMenu);
        _mainMenuInputInterpreter.Initialize();
        
        _audioManager.FadeToMixerSnapshotData("Hub");
        _audioManager.PlaySound(AudioManager.SFXType.music, "Hub music");
        FindObjectOfType<TransposerLogManager>().Reset();
        
        // The slot picker starts fully hidden and non-interactive until ShowPlayPanel brings it
        // up.
        _slotPickerCg.alpha = 0;
        _slotPickerCg.blocksRaycasts = false;
        _slotPickerCg.interactable = false;
        _deleteSaveIndex = -1;

        _gameState.isInitialized = false; // this may be stupid
        _gameState.gameStateErrorPopup.SetCloseButtonEvent(ParseEscInput);
        // InitializeSlot calls GameState.SetSaveSlot for each slot, so afterwards GameState points
        // at the last slot; later actions set the slot again before using it.
        InitializeSaveSlots();
        JsonSerializer jsonSerializer = new JsonSerializer();
        MitevelVersion mitevelVersion = jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", false);
        // Joins the inspector macro version and the build number, e.g. "1" and 250 give "1.250".
        _versionTm.text = _currentMacroVersion + "." + mitevelVersion.buildNumber;
        _versionTm.gameObject.SetActive(true);
        // Raycasts stay blocked until SceneLoader.IsSceneLoaded turns true, which happens only
        // after the loading screen has been hidden.
        Singleton<CoroutineManager>.Instance.CallCoroutine(WaitToMakeMenuInteractible());
    }

    private IEnumerator WaitToMakeMenuInteractible()
    {
        yield return new WaitUntil(() => _sceneLoader.IsSceneLoaded);
        
        _mainMenuCg.blocksRaycasts = true;
    }

    #endregion
    
    #region Start helper

    /// <summary>
    /// Instantiates MainMenuSaveSlot objects and initializes them
    /// </summary>
    private void InitializeSaveSlots()
    {
        _saveSlots = new List<MainMenuSaveSlot>();

        JsonSerializer jsonSerializer = new JsonSerializer();
        MitevelVersion mitevelVersion = jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", false);
        _clientVersion = mitevelVersion;

        for (int i = 0; i < _saveSlotParent.childCount; i++)
        {
            // Each child of the slot parent becomes one slot, and its child index is the save
            // index passed on to GameState.
            MainMenuSaveSlot slot = new(_saveSlotParent.GetChild(i));
            slot.InitializeSlot(_gameState, i, mitevelVersion, _iconsSo);
            _saveSlots.Add(slot);
        }
    }
    #endregion

    public void ChooseSaveSlotButton(int index)
    {
        // A slot whose display data failed to read offers the restore popup instead of loading.
        if (_saveSlots[index].SuccessfullyLoaded)
        {
            // Stops further picks while the save is read; it is not turned back on here because
            // the scene change follows.
            _slotPickerCg.interactable = false;
            Singleton<CoroutineManager>.Instance.CallCoroutine(ChooseSaveSlotRoutine(index));
        }
        else
        {
            DisplayRestoreSavePopup(index);
        }
    }
    
    #region Coroutines

    private IEnumerator ChooseSaveSlotRoutine(int index)
    {
        bool isStateInitialized = false;
        // GetDataFromFile reports completion through the callback, so the routine polls a local
        // flag until it fires.
        _gameState.GetDataFromFile(_gameDataDatabase, _affixInterpreter, index, () => isStateInitialized = true);

        yield return new WaitUntil(() => isStateInitialized);

        // Cleared so that the Hub scene is loaded with no transposition data set.
        _gameState.progressionState.currentTranspositionData = null;
        
        Singleton<SceneLoader>.Instance.LoadScene(SceneLoader.eScene.Hub);
    }
    
    #endregion

    /// <summary>
    /// Handles BACK button functionality in main menu
    /// </summary>
    public void ParseEscInput()
    {
        // Each press closes only the first open item in this order: the delete popup, the restore
        // popup, the state error popup, settings, then the slot panel. Start also wires this
        // method to the error popup's close button, so that button goes through the same order.
        if (_deleteSavePopup.gameObject.activeInHierarchy)
        {
            _deleteSavePopup.gameObject.SetActive(false);
            return;
        }
        if (_restoreSavePopup.gameObject.activeInHierarchy)
        {
            _restoreSavePopup.gameObject.SetActive(false);
            return;
        }
        if (_gameState.gameStateErrorPopup.IsGameStateErrorPopupUp)
        {
            // Re-enables slot picking, which ChooseSaveSlotButton turns off.
            _slotPickerCg.interactable = true;
            _gameState.PopupClose();
            return;
        }
        if (_settingsMenu.IsUp)
        {
            _settingsMenu.Hide();
            return;
        }
        if (_isSlotPanelUp)
        {
            HidePlayPanel();
        }
    }
    
    #region Show/Hide
    
    public void ShowPlayPanel()
    {
        // Raycasts are caught at once so clicks don't fall through during the fade, while
        // interactable waits for PlayPanelUpCallback.
        _slotPickerCg.blocksRaycasts = true;
        _slotPickerCg.DOFade(1, 0.2f).OnComplete(PlayPanelUpCallback);
    }

    private void PlayPanelUpCallback()
    {
        _slotPickerCg.interactable = true;
        _isSlotPanelUp = true;
    }

    public void HidePlayPanel()
    {
        // Everything is switched off before the fade-out starts, so the picker can't be used while
        // it fades.
        _isSlotPanelUp = false;
        _slotPickerCg.blocksRaycasts = false;
        _slotPickerCg.interactable = false;
        _slotPickerCg.DOFade(0, 0.2f);
    }

    #endregion
    
    public void DisplayRestoreSavePopup(int index)
    {
        // -1 is ignored, leaving any earlier index in place.
        if (index == -1) return;
        _restoreSavePopup.gameObject.SetActive(true);
        _restoreSaveIndex = index;
    }

    public void RestoreSave()
    {
        if (_restoreSaveIndex == -1) return;
        // GameState acts on its selected slot, which may be another slot after
        // InitializeSaveSlots, so it is set first.
        _gameState.SetSaveSlot(_restoreSaveIndex);
        try
        {
            _gameState.RestoreFromQuickSave();
        }
        finally
        {
            // Runs even if the restore throws, so the slot's display and SuccessfullyLoaded are
            // re-read from the save data as it now stands. Any exception still propagates after
            // the popup is hidden.
            _saveSlots[_restoreSaveIndex].InitializeSlot(_gameState, _restoreSaveIndex, _clientVersion, _iconsSo);
            _restoreSavePopup.gameObject.SetActive(false);
        }
    }

    public void CancelRestoreSave()
    {
        _restoreSavePopup.gameObject.SetActive(false);
    }

    #region Delete save

    public void DisplayDeleteSavePopup(int index)
    {
        if (index == -1) return;
        _deleteSavePopup.gameObject.SetActive(true);
        _deleteSaveIndex = index;
    }

    // this function is assigned to the "Confirm" button on the delete popup
    public void DeleteSave()
    {
        if (_deleteSaveIndex == -1) return;
        // Same reason as in RestoreSave: GameState must point at the chosen slot before deleting.
        _gameState.SetSaveSlot(_deleteSaveIndex);
        _gameState.DeleteSave();
        // Resets the slot's UI to the empty look without reading the save again.
        _saveSlots[_deleteSaveIndex].Clear();
        _deleteSavePopup.gameObject.SetActive(false);
    }

    public void CancelDeleteSave()
    {
        _deleteSavePopup.gameObject.SetActive(false);
    }

    #endregion

    public void SettingsButton()
    {
        _settingsMenu.Display();
    }

    public void CreditsButton()
    {
        _creditsMenu.Display();
    }

    public void QuitToDesktopButton()
    {
        Application.Quit();
    }

    /// <summary>
    /// Accumulation of functionality to follow an external link
    /// </summary>
    /// <param name="url">The URL to navigate to</param>
    public void ExternalLinkButton(string url)
    {
        // Kept until ExternalLinkPopupConfirmButton runs from the popup's confirm button.
        _cachedExternalLinkUrl = url;
        _externalLinkPopup.SetActive(true);
    }

    /// <summary>
    /// Confirms the request to leave the game and navigate to at a different url.
    /// </summary>
    public void ExternalLinkPopupConfirmButton()
    {
        // A null or empty cached URL only closes the popup.
        if (!string.IsNullOrEmpty(_cachedExternalLinkUrl))
        {
            Application.OpenURL(_cachedExternalLinkUrl);
        }

        _externalLinkPopup.SetActive(false);
    }

    #endregion
}

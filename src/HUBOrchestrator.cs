/*
 * Sets up the hub scene when it starts. A coroutine, run through CoroutineManager, finds scene
 * components with FindObjectOfType, creates the helpers that are not MonoBehaviours, initializes
 * systems with their dependencies, and attaches observers. Most menus and managers report to one
 * HubAudioVisualEventOrchestrator and to the FTUE observer. If GameState is not initialized, the
 * coroutine loads the main menu and stops. Otherwise it waits for the scene loader, releases flow
 * locks, shows any pending reputation popup, then picks one of three entry paths: back from
 * transposition, passing scheduled days, or a plain fade-in. The class is also a callback subject
 * with a single observer.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Coroutines;
using Mitevel.InputManaging;

public class HUBOrchestrator : MonoBehaviour, ICallbackSubject
{
    /// <summary>
    /// Only a few consumers use these assets: _procGenSo goes only to SkillSubMenu, _entityAnimSo
    /// only to AnimationManager, and _overlayCanvas only to HubAudioVisualEventOrchestrator.
    /// </summary>
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] private EntityAnimationScriptableObject _entityAnimSo;
    [SerializeField] private Canvas _overlayCanvas;

    /// <summary>
    /// Found in the scene, not created here; the setup coroutine only continues past its
    /// isInitialized check.
    /// </summary>
    private GameState _gameState;

    private GameStateChangePopup _gameStateChangePopup;

    private GameDataSaveManager _saveManager;
    private GameDataDatabase _gameDataDatabase;
    private InputManager _inputManager;
    private UICameraMovementManager _cameraMovementManager;
    private HubInputInterpreter _inputInterpreter;
    private TimeManager _timeManager;
    private AreaEventManager _areaEventManager;
    private DebugPanel _debugPanel;
    private CurrencyDisplay _currencyDisplay;
    private KnowledgeShardsDisplay _knowledgeShardsDisplay;
    private ReputationDisplay _reputationDisplay;
    private PatientsMenu _patientsMenu;
    private ForgeAndSkillMenu _forgeAndSkillMenu;
    private NeuralShapingSubMenu _neuralShapingMenu;
    private NeuralFusionSubMenu _neuralFusionMenu;
    private SkillSubMenu _skillSubMenu;
    private GearMenu _gearMenu;
    private GearAlterationSubMenu _gearAlterationMenu;
    private ProgressionTreeMenu _progressionTreeMenu;
    private ShopMenu _shopMenu;
    private MapMainMenu _mapMainMenu;
    private AreaMapMenu _areaMapMenu;
    private BroadcastSubMenu _broadcastSubMenu;
    private StatsMenuDisplay _statsMenuDisplay;
    private TransposerLogsMenu _transposerLogsMenu;
    private CursorManager _cursorManager;
    private TransposerLogManager _transposerLogManager;
    private DescriptionParser _descriptionParser;
    private AffixInterpreter _affixInterpreter;
    private ObjectivesManager _objectivesManager;
    private AnimationManager _animationManager;
    private HubAudioVisualEventOrchestrator _hubAVEO;
    private OnScreenEventManager _onScreenEventManager;
    private ParticleManager _particleManager;
    private FTUEActionManager _ftueActionManager;
    private HubRoomManager _hubRoomManager;
    private PostProcessManager _postProcessManager;
    private HubBarManager _hubBarManager;
    private InitialBuildPickerPanel _initialBuildPickerPanel;
    private HubBarEventHandlerActivator _barEventHandlerActivator;
    private PauseMenu _pauseMenu;
    private GlossaryMenu _glossaryMenu;
    private AudioManager _audioManager;
    private FTUETooltip _ftueTooltip;
    private FTUEObserver _ftueObserver;
    private MenuHeader _menuHeader;
    private MenuMark _menuMark;
    private LineRenderingManager _lrManager;
    private OutOfFocusMarksManager _outOfFocusMarksManager;
    private ReputationUpPopup _reputationUpPopup;
    private FTUESkipper _ftueSkipper;

    /// <summary>
    /// Holds at most one observer: Attach replaces it and Detach clears it whatever argument is
    /// given.
    /// </summary>
    private ICallbackObserver callbackObserver;

    private void Start()
    {
        // The argument-less StartCoroutine() call resolves to the private iterator below, because
        // Unity's MonoBehaviour.StartCoroutine needs an argument. CoroutineManager then runs the
        // returned enumerator.
        CoroutineManager.Instance.CallCoroutine(StartCoroutine());
    }

    private IEnumerator StartCoroutine()
    {
        // These lookups run before the GameState check, so they happen even when the scene is
        // about to be left for the main menu.
        _saveManager = FindObjectOfType<GameDataSaveManager>();
        _gameDataDatabase = FindObjectOfType<GameDataDatabase>();
        _inputManager = FindObjectOfType<InputManager>();
        _cameraMovementManager = FindObjectOfType<UICameraMovementManager>();
        _timeManager = FindObjectOfType<TimeManager>();
        _areaEventManager = FindObjectOfType<AreaEventManager>();
        _affixInterpreter = FindObjectOfType<AffixInterpreter>();
        _hubRoomManager = FindObjectOfType<HubRoomManager>();
        _hubBarManager = FindObjectOfType<HubBarManager>();
        _onScreenEventManager = FindObjectOfType<OnScreenEventManager>();
        _initialBuildPickerPanel = FindObjectOfType<InitialBuildPickerPanel>();
        _barEventHandlerActivator = FindObjectOfType<HubBarEventHandlerActivator>();
        _pauseMenu = FindObjectOfType<PauseMenu>();
        _particleManager = FindObjectOfType<ParticleManager>();
        _audioManager = FindObjectOfType<AudioManager>();
        _ftueTooltip = FindObjectOfType<FTUETooltip>();
        _ftueObserver = FindObjectOfType<FTUEObserver>();
        _menuMark = FindObjectOfType<MenuMark>();
        _menuHeader = FindObjectOfType<MenuHeader>();
        _transposerLogManager = FindObjectOfType<TransposerLogManager>();
        _objectivesManager = FindObjectOfType<ObjectivesManager>();

        _lrManager = FindObjectOfType<LineRenderingManager>();
        // Initialized straight after lookup; the lookup result is used without a null check, so
        // the component must exist in the scene.
        _lrManager.Initialize();

        _reputationUpPopup = FindObjectOfType<ReputationUpPopup>();
        // The reputation popup listens to the objectives manager; the popup is shown later through
        // Display once the scene has loaded.
        _reputationUpPopup.Attach(_objectivesManager);

        // Second lookup of MenuHeader into a local variable. Later calls use a mix of this local
        // and the _menuHeader field from the earlier lookup of the same type.
        MenuHeader menuHeader = FindObjectOfType<MenuHeader>();
        menuHeader.Attach(_ftueObserver);

        _areaMapMenu = FindObjectOfType<AreaMapMenu>();

        // Passing true includes inactive objects in the search, for components that may sit on
        // disabled GameObjects.
        _broadcastSubMenu = FindObjectOfType<BroadcastSubMenu>(true);

        _debugPanel = FindObjectOfType<DebugPanel>();

        EndgameAnnouncementPopup endgamePopup = FindObjectOfType<EndgameAnnouncementPopup>();

        _gameStateChangePopup = FindObjectOfType<GameStateChangePopup>();

        _outOfFocusMarksManager = FindObjectOfType<OutOfFocusMarksManager>(true);

        // Built with the particle manager before that manager's own Initialize call further down.
        _animationManager = new AnimationManager(_particleManager, _audioManager, _entityAnimSo);

        _ftueActionManager = FindObjectOfType<FTUEActionManager>(true);
        _ftueSkipper = FindObjectOfType<FTUESkipper>(true);

        _cursorManager = FindObjectOfType<CursorManager>(true);

        _mapMainMenu = FindObjectOfType<MapMainMenu>(true);

        CreditsMenu creditsMenu = FindObjectOfType<CreditsMenu>(true);

        GameFlowManager.Instance.Initialize(_animationManager);
        // Detach runs here, before the hub orchestrator is attached to GameFlowManager further
        // down in this coroutine.
        GameFlowManager.Instance.Detach();

        _postProcessManager = FindObjectOfType<PostProcessManager>();
        _postProcessManager.EnablePostProcess("Hub", 0);

        _particleManager.Initialize();

        // In the plain-entry branch at the end, the matching FadeIn(2, null) call follows this
        // FadeOut(0, null).
        _onScreenEventManager.FadeOut(0, null);

        _gameState = FindObjectOfType<GameState>();
        // Without an initialized GameState there is no save data to build menus from. The
        // coroutine requests the main menu scene and ends, leaving every later field unset.
        if (!_gameState.isInitialized)
        {
            SceneLoader.Instance.LoadScene(SceneLoader.eScene.MainMenu,false);
            yield break;
        }

        // Static flag shared with DescriptionParser, reset to false on every hub entry.
        DescriptionParser.ShowAltInfos = false;

        DialogueManager dialogueManager = FindObjectOfType<DialogueManager>();
        ThoughtTextManager thoughtTextManager = FindObjectOfType<ThoughtTextManager>();
        // The nulls fill dependencies this constructor accepts but the hub does not supply. Only
        // the arguments shown are available to storytelling events here.
        StorytellingEventManager storytellingEventManager = new StorytellingEventManager(
            _gameDataDatabase,
            _gameState,
            dialogueManager,
            _hubRoomManager,
            null,
            null,
            _audioManager,
            _ftueTooltip,
            null,
            null,
            _postProcessManager,
            null,
            null,
            null,
            null,
            null,
            _timeManager,
            _objectivesManager,
            null,
            creditsMenu);

        // The FTUE skipper and observer are initialized before the transposer log manager, even
        // though the observer receives that manager as an argument.
        _ftueSkipper.Initialize(_gameState, null, _ftueTooltip, _gameDataDatabase);

        _ftueObserver.Initialize(_timeManager, _gameState, storytellingEventManager, null, _transposerLogManager);

        _transposerLogManager.Initialize(_gameState, _affixInterpreter);

        _currencyDisplay = FindObjectOfType<CurrencyDisplay>();
        _knowledgeShardsDisplay = FindObjectOfType<KnowledgeShardsDisplay>();
        _reputationDisplay = FindObjectOfType<ReputationDisplay>();

        _areaEventManager.Initialize(_gameState, _gameDataDatabase, _menuMark, _timeManager);

        _hubAVEO = new HubAudioVisualEventOrchestrator(
            dialogueManager,
            thoughtTextManager,
            storytellingEventManager,
            _onScreenEventManager,
            _postProcessManager,
            _barEventHandlerActivator,
            _audioManager,
            _uiGraphicsSo,
            _overlayCanvas,
            _cameraMovementManager,
            _gameState,
            _gameDataDatabase,
            endgamePopup);

        // Makes the hub orchestrator this class's callback observer, so the "Start hub sound"
        // notification below reaches it.
        Attach(_hubAVEO);

        // These sources report to the single hub orchestrator, which was created just above with
        // the dialogue, thought, storytelling and fade systems it drives.
        _ftueActionManager.Attach(_hubAVEO);
        dialogueManager.Attach(_hubAVEO);
        _timeManager.Attach(_hubAVEO);
        GameFlowManager.Instance.Attach(_hubAVEO);
        storytellingEventManager.Attach(_hubAVEO);

        _menuMark.Initialize(_gameState);

        // Bar state is set through the Debug-named method on each hub entry.
        _hubBarManager.DebugInitializeBarState(_gameState);

        _descriptionParser = FindObjectOfType<DescriptionParser>();

        _patientsMenu = FindObjectOfType<PatientsMenu>();
        _shopMenu = FindObjectOfType<ShopMenu>();
        _forgeAndSkillMenu = FindObjectOfType<ForgeAndSkillMenu>(true);
        _neuralShapingMenu = FindObjectOfType<NeuralShapingSubMenu>(true);
        _neuralFusionMenu = FindObjectOfType<NeuralFusionSubMenu>(true);
        _skillSubMenu = FindObjectOfType<SkillSubMenu>(true);
        _gearMenu = FindObjectOfType<GearMenu>(true);
        _gearAlterationMenu = FindObjectOfType<GearAlterationSubMenu>(true);
        _progressionTreeMenu = FindObjectOfType<ProgressionTreeMenu>();
        _statsMenuDisplay = FindObjectOfType<StatsMenuDisplay>();
        _transposerLogsMenu = FindObjectOfType<TransposerLogsMenu>();
        _glossaryMenu = FindObjectOfType<GlossaryMenu>(true);

        // The interpreter gets references to menus whose Initialize calls come later in this
        // coroutine. Its Initialize call runs before theirs.
        _inputInterpreter = new HubInputInterpreter(
            _inputManager,
            _cameraMovementManager,
            dialogueManager,
            _pauseMenu,
            menuHeader,
            _areaMapMenu,
            _debugPanel,
            _shopMenu,
            _gearMenu,
            _patientsMenu,
            _neuralShapingMenu,
            _skillSubMenu,
            _ftueTooltip,
            thoughtTextManager,
            _gameState,
            _neuralFusionMenu,
            _timeManager,
            _glossaryMenu,
            creditsMenu);

        _inputInterpreter.Initialize();

        // Any pending day pass clears isShopUp before ShopMenu.Initialize reads the game state two
        // steps later. Example: scheduledTimePass = 3 sets the flag to false.
        if (_gameState.hubState.scheduledTimePass > 0) 
        {
            _gameState.hubState.isShopUp = false;
        }

        _objectivesManager.Attach(_ftueObserver);

        menuHeader.Initialize(_gameState);

        menuHeader.Attach(_hubAVEO);

        _timeManager.Initialize(_gameState, _patientsMenu, _shopMenu, _hubRoomManager, _gameDataDatabase, menuHeader, _audioManager, _ftueTooltip, _menuMark, _objectivesManager, _areaMapMenu, _areaEventManager, _progressionTreeMenu);
        _timeManager.Attach(_ftueObserver);

        _statsMenuDisplay.Initialize(_gameState, _uiGraphicsSo);

        _shopMenu.Initialize(_gameState, _descriptionParser, _gameDataDatabase, _currencyDisplay, _knowledgeShardsDisplay, _neuralShapingMenu, _gearMenu, menuHeader, _affixInterpreter, _iconsSo, _audioManager);
        
        _shopMenu.Attach(_hubAVEO);
        _shopMenu.Attach(_ftueObserver);
        
        // The null-conditional chain makes the condition false when there is no validator result.
        // New items are generated only after the shop has been initialized.
        if (_gameState?.SaveStateValidatorResult?.ItemPersistenceResult.ShopResetRequired == true)
        {
            _shopMenu.GenerateNewItems();
        }
        
        _areaMapMenu.Initialize(_gameState, _gameDataDatabase, _saveManager, _timeManager, menuHeader, _reputationDisplay, _affixInterpreter, _postProcessManager, _objectivesManager, _audioManager, _patientsMenu, _shopMenu, _areaEventManager, _outOfFocusMarksManager, _menuMark, _progressionTreeMenu, _mapMainMenu);
        _areaMapMenu.Attach(_objectivesManager);
        _areaMapMenu.Attach(_hubAVEO);
        _areaMapMenu.Attach(_ftueObserver);

        _broadcastSubMenu.Initialize(_gameState, _gameDataDatabase, _audioManager, _areaEventManager, _areaMapMenu);

        _reputationDisplay.Initialize(_gameState, menuHeader);

        // Both patient fixes run before PatientsMenu.Initialize, so initialization sees the
        // regenerated patients and names.
        if (_gameState?.SaveStateValidatorResult?.ItemPersistenceResult.PatientResetRequired == true)
        {
            _patientsMenu.ForceRegenerateAllPatients();
        }

        if (_gameState?.SaveStateValidatorResult?.RegeneratePatientsName == true)
        {
            _patientsMenu.GenerateNewPatientsName();
        }

        _patientsMenu.Initialize(_gameState,_gameDataDatabase, _descriptionParser, _timeManager, _affixInterpreter, _audioManager, _initialBuildPickerPanel, menuHeader, _transposerLogsMenu, _cursorManager, _neuralShapingMenu);
        _patientsMenu.Attach(_hubAVEO);
        _patientsMenu.Attach(_ftueObserver);

        _gearMenu.Initialize(_gameState, _descriptionParser, _gameDataDatabase, _iconsSo, _uiGraphicsSo, _audioManager, _shopMenu, _statsMenuDisplay, _neuralShapingMenu, menuHeader, _skillSubMenu, _gearAlterationMenu);
        _gearMenu.Attach(_hubAVEO);
        _gearMenu.Attach(_ftueObserver);

        _gearAlterationMenu.Initialize(_gameState, _gameDataDatabase, _descriptionParser, _particleManager, _audioManager, _lrManager, _menuHeader);
        _gearAlterationMenu.Attach(_ftueObserver);

        // Either validator flag triggers the reforge. Like the later reset-triggered reforge, it
        // is requested before NeuralShapingSubMenu.Initialize runs.
        if (_gameState?.SaveStateValidatorResult?.AffixPersistenceResult.SkillReforgeRequired == true ||
            _gameState?.SaveStateValidatorResult?.ReforgeSkills == true)
        {
            _neuralShapingMenu.ForceAllSkillsReforge();
        }

        _progressionTreeMenu.Initialize(_gameState, _gameDataDatabase, _descriptionParser, _saveManager, _postProcessManager, _statsMenuDisplay, _gearMenu, _neuralShapingMenu, _audioManager, menuHeader, _menuMark);

        // Copies the tree-reset flag from ProgressionTreeMenu into the validator result. The
        // result's HasChangedState check at the end can then include it in the change popup.
        if (_gameState?.SaveStateValidatorResult != null)
        {
            _gameState.SaveStateValidatorResult.MindTreeHasBeenReset = _progressionTreeMenu.HasTreeBeenReset;
        }

        _progressionTreeMenu.Attach(_ftueObserver);

        // A reset tree also forces a skill reforge. This can request a second reforge when the
        // validator flags above were already set.
        if (_progressionTreeMenu.HasTreeBeenReset)
        {
            _neuralShapingMenu.ForceAllSkillsReforge();
        }

        _skillSubMenu.Initialize(_gameState, _descriptionParser, _gameDataDatabase, _iconsSo, _uiGraphicsSo, _audioManager, _shopMenu, _statsMenuDisplay, _neuralShapingMenu, _patientsMenu, menuHeader, _affixInterpreter, _procGenSo, _inputManager);
        _skillSubMenu.Attach(_hubAVEO);
        _skillSubMenu.Attach(_ftueObserver);

        _neuralShapingMenu.Initialize(_gameState, _descriptionParser, _gameDataDatabase, _shopMenu, menuHeader, _gearMenu, _affixInterpreter, _iconsSo, _audioManager, _particleManager, _inputManager);
        _neuralShapingMenu.Attach(_hubAVEO);
        _neuralShapingMenu.Attach(_ftueObserver);

        _forgeAndSkillMenu.Attach(_hubAVEO);

        _neuralFusionMenu.Initialize(_gameState, _gameDataDatabase, _descriptionParser, _particleManager, _audioManager, _lrManager, _menuHeader, _affixInterpreter);
        _neuralFusionMenu.Attach(_ftueObserver);

        _transposerLogsMenu.Initialize(_transposerLogManager, _audioManager, _gameDataDatabase, _menuMark, _descriptionParser, menuHeader, _gameState);

        // Currency and knowledge-shard displays start from the saved character state; reputation
        // recomputes through its own update.
        _currencyDisplay.SetCurrencyTo(_gameState.characterState.currency);
        _knowledgeShardsDisplay.SetKnowledgeShardsTo(_gameState.characterState.knowledgeShards);
        _reputationDisplay.UpdateReputation();

        _initialBuildPickerPanel.Initialize(_onScreenEventManager, _gameState,_saveManager,_gameDataDatabase,_affixInterpreter,_descriptionParser, _iconsSo, _uiGraphicsSo, _audioManager);

        // Everything above runs before this wait; the audio snapshot, flow locks and entry path
        // below wait for the scene loader's IsSceneLoaded flag.
        yield return new WaitUntil(() => SceneLoader.Instance.IsSceneLoaded);

        _audioManager.FadeToMixerSnapshotData("Hub", 0);

        // Lock levels are released only after the scene has finished loading.
        GameFlowManager.Instance.ReleaseAllLockLevels();

        // ReputationLevel.unwelcome serves as "nothing scheduled". Any other level shows the
        // popup, waits for its callback, and then resets the value, so the popup shows only once.
        if (_gameState.hubState.scheduledReputationThresholdReach != ReputationLevel.unwelcome)
        {
            bool hasReputationPopupBeenHandled = false;

            _reputationUpPopup.Display(() =>
            {
                hasReputationPopupBeenHandled = true;
            });

            yield return new WaitUntil(() => hasReputationPopupBeenHandled);

            _gameState.hubState.scheduledReputationThresholdReach = ReputationLevel.unwelcome;
        }

        // The three entry paths are exclusive and checked in order: returning from transposition
        // wins over a day pass, and only when neither applies does the plain fade-in run.
        if (_gameState.hubState.scheduledBackFromTranspoEvents)
        {
            _timeManager.BackFromTransposition();
        }
        else if (_gameState.hubState.scheduledTimePass > 0)
        {
            _timeManager.PassDays(_gameState.hubState.scheduledTimePass);
        }
        else
        {
            _hubRoomManager.ForceFadeOut();
            
            _onScreenEventManager.FadeIn(2, null);

            _objectivesManager.UpdateObjectivesDisplay();

            // Reaches the hub orchestrator through CallbackNotify, which does nothing when no
            // observer is attached.
            CallbackNotify("Start hub sound", null, null);

            // A simulator flag on the transposition data resets that data, then opens the neural
            // shaping menu on sub-tab 0. A missing transpositionData counts as false.
            if (_gameState.transpositionData?.simulator ?? false)
            {
                _gameState.transpositionData = new TranspositionData();
                _menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.NEURAL_SHAPING);
                _forgeAndSkillMenu.ClickSubMenuTab(0);
            }
        }

        // Runs after whichever entry branch was taken.
        _areaEventManager.DisplayCurrentAreaEvent();
        // The change popup shows at most once: the validator result is cleared after display, so
        // later checks see null and skip it.
        if(_gameState?.SaveStateValidatorResult?.HasChangedState() == true)
        {
            _gameStateChangePopup.Display(_gameState.SaveStateValidatorResult);
            _gameState.SaveStateValidatorResult = null;
        }
    }

    public void DisplayPauseMenu()
    {
        _pauseMenu.Toggle();
    }

    public void DisplayGlossary()
    {
        _glossaryMenu.Display();
    }

    /// <summary>
    /// Deletes the save through GameState, then restarts the scene. With the save gone, GameState
    /// may come back uninitialized and send the player to the main menu.
    /// </summary>
    public void DebugDeleteSave()
    {
        _gameState.DeleteSave();
        SceneLoader.Instance.RestartScene();
    }

    /// <summary>
    /// Replaces any previous observer instead of adding to a list.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    /// <summary>
    /// The argument is ignored: whichever observer is attached is cleared.
    /// </summary>
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    /// <summary>
    /// Forwards tag, subject and callback unchanged to the single observer; with none attached the
    /// call is dropped and the callback is never invoked.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
            return;

        callbackObserver.Update(tag, subject, callback);
    }
}

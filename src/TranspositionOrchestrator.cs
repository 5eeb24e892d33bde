/*
 * Brings up a transposition scene in one pass that spans several frames. Start hands
 * StartCoroutine to the shared coroutine manager. The coroutine looks up the scene objects, picks
 * or builds the player and the map, constructs the plain managers so that each takes only ones
 * already made, initializes them together, attaches observers, waits for the world initialization
 * feedback and enters the start room. The map manager later calls FinalUiInitialization to build
 * the room-dependent HUD. The player and patient entities are shared with other code through
 * singleton accessors.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.InputManaging;
using Mitevel.Pathfinding;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.TurnBasedEncounter;
using Assets._Project.Scripts.MonoBehaviours.Managers;

/// <summary>
/// Transposition scene bootstrapper. It finds the scene's managers and menus, builds the run's map
/// and player from the saved transposition data, builds the encounter's managers and wires them
/// together in dependency order, then enters the map's start room, whose encounter starts once the
/// room is in place. It is also a callback subject with a single observer slot.
/// </summary>
public class TranspositionOrchestrator : MonoBehaviour, ICallbackSubject
{
    /// <summary>
    /// Data assets set in the inspector and handed to the managers built below.
    /// </summary>
    [SerializeField] private AVEOScriptableObject _aveoSo;
    [SerializeField] private BiomeScriptableObject _biomeSo;
    [SerializeField] private VFXScriptableObject _vfxSo;
    [SerializeField] private SFXScriptableObject _sfxSo;
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private TranspoRaycastScriptableObject _raycastSo;
    [SerializeField] private HUDWidgetsSO _hudWidgetsSo;
    [SerializeField] private TranspositionRewardSO _transpositionRewardSo;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] private EntityAnimationScriptableObject _entityAnimSo;

    /// <summary>
    /// True for a run started without a loaded game, from the prototype menu: it has no patient,
    /// so nothing is rewarded at its end.
    /// </summary>
    public static bool IsDebugRun { get; private set; }

    /// <summary>
    /// Null until StartCoroutine builds it; the private setter means it is assigned only here.
    /// </summary>
    public TurnBasedEncounterManager TBEManager { get; private set; }

    /// <summary>
    /// The scene objects below are found once in StartCoroutine.
    /// </summary>
    private GameState _gameState;
    private GameDataSaveManager _saveManager;
    private GameDataDatabase _gameDataDatabase;
    private AffixInterpreter _affixInterpreter;
    private InputManager _inputManager;
    private AudioManager _audioManager;
    private DebugPanel _debugPanel;
    private FTUEObserver _ftueObserver;
    private FTUETooltip _ftueTooltip;
    private FTUESkipper _ftueSkipper;
    private TransposerLogManager _transposerLogManager;
    private DescriptionParser _descriptionParser;
    private ObjectivesManager _objectivesManager;

    private UIManager _uiManager;
    private MapGenerationManager _mapGenerationManager;
    private EntityInstantiator _entityInstantiator;
    private LineRenderingManager _lineRenderingManager;
    private LightManager _lightManager;
    private RoomReinforcementManager _reinforcementManager;
    private TranspositionMerchantManager _merchantManager;
    private PatientStabilityManager _patientStabilityManager;
    private PatientMemoryManager _patientMemoryManager;
    private TileRaisingManager _tileRaisingManager;
    private CameraMovementManager _cameraMovementManager;
    private TileVisualEffectManager _tileVisualEffectManager;
    private OnScreenEventManager _onScreenEventManager;
    private EntityHighlightManager _entityHighlightManager;
    private ParticleManager _particleManager;
    private DialogueManager _dialogueManager;
    private ThoughtTextManager _thoughtTextManager;
    private PostProcessManager _postProcessManager;
    private PlayerTranspositionDialogueManager _playerTranspositionDialogueManager;
    private CombatLog _combatLog;
    private PathLineRenderer _pathLineRenderer;
    private TranspositionIconDisplayManager _iconDisplayManager;
    private EffectFeedbackManager _effectFeedbackManager;
    private GhostEntityManager _ghostEntityManager;
    private CursorManager _cursorManager;
    private PauseMenu _pauseMenu;
    private GlossaryMenu _glossaryMenu;
    private TranspositionEntityTextManager _entityTextManager;
    private OutOfFocusMarksManager _outOfFocusMarksManager;
    private TranspositionCursorRaycaster _cursorRaycaster;
    private HallucinationManager _hallucinationManager;
    private GlitchManager _glitchManager;
    private PatientThoughtTextManager _patientThoughtTextManager;
    private TranspositionDecorMaterialManager _decorMatManager;
    private TranspositionSkinSwapper _skinSwapper;
    private BiomeGraphicsManager _biomeGraphicsManager;
    private UnlockConditionManagerWidget _unlockConditionManagerWidget;
    private TextObjectPool _textObjectPool;
    private TranspositionAudioAmbientManager _audioAmbientManager;
    private StuntPopup _stuntPopup;
    private SimulatorControlPanel _simulatorControlPanel;
    private PrototypeMenu _prototypeMenu;

    /// <summary>
    /// Built in StartCoroutine with new, in the order their constructors need.
    /// </summary>
    private MindMap _mindMap;
    private GridManager _gridManager;
    private PathfindingManager _pathfindingManager;
    private GridFunctions _gridFunctions;
    private MapManager _mapManager;
    private DeathManager _deathManager;
    private TranspositionObjectivesManager _transpositionObjectivesManager;
    private AnimationManager _animationManager;
    private EffectInterpreter _effectInterpreter;
    private EntityPositioningManager _positioningManager;
    private TileEffectManager _tileEffectManager;
    private EntityMovementManager _movementManager;
    private ActionBuilder _actionBuilder;
    private AIDecisionManager _aiDecisionManager;
    private ActionInterpreter _actionInterpreter;
    private EntitySpawner _entitySpawner;
    private UnlockConditionManager _unlockConditionManager;
    private InteractionInterpreter _interactionInterpreter;
    private StorytellingEventManager _storytellingEventManager;
    private SkillVFXManager _skillVFXManager;
    private AudioVisualEventOrchestrator _aveo;
    private PlayerEntityController _playerController;
    private TranspositionInputInterpreter _inputInterpreter;
    private TranspositionActor _playerEntity;

    /// <summary>
    /// Single observer slot: Attach replaces it and Detach empties it.
    /// </summary>
    private ICallbackObserver callbackObserver;

    private void Start()
    {
        // The setup runs through the shared coroutine manager, not MonoBehaviour.StartCoroutine.
        // This lets it wait on the prototype menu and on feedback callbacks across frames.
        CoroutineManager.Instance.CallCoroutine(StartCoroutine());
    }

    /// <summary>
    /// Runs the encounter's frame: the controller in turn reads its input here.
    /// </summary>
    private void Update()
    {
        // Until the coroutine builds the manager, including the frames spent on the prototype
        // menu, the null check skips the call.
        TBEManager?.Update();
    }

    /// <summary>
    /// Order matters throughout: a manager is built before the ones that take it, the plain
    /// managers that need each other are initialized once all of them exist, and the start room is
    /// entered last.
    /// </summary>
    private IEnumerator StartCoroutine()
    {
        // Every type looked up here is expected in the scene, because the references are used
        // below without a check.
        _gameState = FindObjectOfType<GameState>();
        _saveManager = FindObjectOfType<GameDataSaveManager>();
        _gameDataDatabase = FindObjectOfType<GameDataDatabase>();
        _affixInterpreter = FindObjectOfType<AffixInterpreter>();
        _inputManager = FindObjectOfType<InputManager>();
        _audioManager = FindObjectOfType<AudioManager>();
        _debugPanel = FindObjectOfType<DebugPanel>();
        _ftueObserver = FindObjectOfType<FTUEObserver>();
        // The overload taking true also returns objects whose game objects are inactive, which
        // these menus and widgets may be at this point.
        _ftueTooltip = FindObjectOfType<FTUETooltip>(true);
        _ftueSkipper = FindObjectOfType<FTUESkipper>(true);
        _transposerLogManager = FindObjectOfType<TransposerLogManager>();
        _descriptionParser = FindObjectOfType<DescriptionParser>();
        _objectivesManager = FindObjectOfType<ObjectivesManager>();

        _uiManager = FindObjectOfType<UIManager>(true);
        _mapGenerationManager = FindObjectOfType<MapGenerationManager>();
        _entityInstantiator = FindObjectOfType<EntityInstantiator>();
        _lineRenderingManager = FindObjectOfType<LineRenderingManager>();
        _lightManager = FindObjectOfType<LightManager>();
        _reinforcementManager = FindObjectOfType<RoomReinforcementManager>();
        _merchantManager = FindObjectOfType<TranspositionMerchantManager>();
        _patientStabilityManager = FindObjectOfType<PatientStabilityManager>();
        _patientMemoryManager = FindObjectOfType<PatientMemoryManager>();
        _tileRaisingManager = FindObjectOfType<TileRaisingManager>();
        _cameraMovementManager = FindObjectOfType<CameraMovementManager>();
        _tileVisualEffectManager = FindObjectOfType<TileVisualEffectManager>();
        _onScreenEventManager = FindObjectOfType<OnScreenEventManager>();
        _entityHighlightManager = FindObjectOfType<EntityHighlightManager>();
        _particleManager = FindObjectOfType<ParticleManager>();
        _dialogueManager = FindObjectOfType<DialogueManager>();
        _thoughtTextManager = FindObjectOfType<ThoughtTextManager>();
        _postProcessManager = FindObjectOfType<PostProcessManager>();
        _playerTranspositionDialogueManager = FindObjectOfType<PlayerTranspositionDialogueManager>(true);
        _combatLog = FindObjectOfType<CombatLog>(true);
        _pathLineRenderer = FindObjectOfType<PathLineRenderer>();
        _iconDisplayManager = FindObjectOfType<TranspositionIconDisplayManager>();
        _effectFeedbackManager = FindObjectOfType<EffectFeedbackManager>();
        _ghostEntityManager = FindObjectOfType<GhostEntityManager>();
        _cursorManager = FindObjectOfType<CursorManager>(true);
        _pauseMenu = FindObjectOfType<PauseMenu>(true);
        _glossaryMenu = FindObjectOfType<GlossaryMenu>(true);
        _entityTextManager = FindObjectOfType<TranspositionEntityTextManager>();
        _outOfFocusMarksManager = FindObjectOfType<OutOfFocusMarksManager>(true);
        _cursorRaycaster = FindObjectOfType<TranspositionCursorRaycaster>();
        _hallucinationManager = FindObjectOfType<HallucinationManager>();
        _glitchManager = FindObjectOfType<GlitchManager>();
        _patientThoughtTextManager = FindObjectOfType<PatientThoughtTextManager>();
        _decorMatManager = FindObjectOfType<TranspositionDecorMaterialManager>();
        _skinSwapper = FindObjectOfType<TranspositionSkinSwapper>();
        _biomeGraphicsManager = FindObjectOfType<BiomeGraphicsManager>();
        _unlockConditionManagerWidget = FindObjectOfType<UnlockConditionManagerWidget>(true);
        _textObjectPool = FindObjectOfType<TextObjectPool>();
        _audioAmbientManager = FindObjectOfType<TranspositionAudioAmbientManager>();
        _stuntPopup = FindObjectOfType<StuntPopup>(true);
        _simulatorControlPanel = FindObjectOfType<SimulatorControlPanel>(true);
        _prototypeMenu = FindObjectOfType<PrototypeMenu>(true);

        // These pools are set up before any manager that draws particles, lines or text is handed
        // them.
        _particleManager.Initialize();
        _lineRenderingManager.Initialize();
        _textObjectPool.Initialize();

        // The screen stays black until the start room fades in.
        _onScreenEventManager.FadeOut(0, null);
        _postProcessManager.EnablePostProcess("Transposition", 0);

        // Every manager below reads the run's objective, so the objectives manager exists before
        // the map is generated.
        _transpositionObjectivesManager = new TranspositionObjectivesManager();
        // Created empty; its dependencies are given in InitializeManagers once they all exist.
        _deathManager = new DeathManager();
        _mapGenerationManager.Initialize(_saveManager, _gameDataDatabase, _transpositionObjectivesManager, _gameState, _affixInterpreter);

        // Without a loaded game there is no patient: the prototype menu picks the player's build
        // and a premade map instead.
        IsDebugRun = !_gameState.isInitialized || _gameState.transpositionData?.patient == null;
        if (IsDebugRun)
        {
            // The menu's validation callback sets this flag and WaitUntil polls it every frame, so
            // setup pauses until the player confirms a prototype.
            bool hasPrototypeBeenValidated = false;
            _prototypeMenu.Initialize(_gameDataDatabase, _saveManager, _descriptionParser, () => hasPrototypeBeenValidated = true);
            yield return new WaitUntil(() => hasPrototypeBeenValidated);

            // The prototype menu's choice is read back through the accessor rather than built from
            // the character state.
            _playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();
            string map = _mapGenerationManager.mapToInstantiate;
            // A map name containing the procedural marker is generated from prototype information;
            // any other name is loaded as a premade map.
            _mindMap = map.Contains(PrototypeMenu.PROCEDURAL)
                ? _mapGenerationManager.GenerateProceduralMap(GeneratePrototypeMapInformation(map))
                : _mapGenerationManager.GeneratePremadeMap();
        }
        else
        {
            _playerEntity = CreatePlayerEntity();
            // The procedural map's floor count reads the player's added max instability through
            // the accessor.
            PlayerEntityAccessor.Instance.SetPlayerEntity(_playerEntity);
            _mindMap = GenerateMap();
        }

        // The start room's grid is the first one the encounter plays on; later rooms replace it
        // as the player leaves.
        _gridManager = new GridManager(_mindMap.GetStartRoom().GetGrid());
        // Both are built on the start room's grid manager, and the grid functions combine the two.
        _pathfindingManager = new PathfindingManager(_gridManager);
        _gridFunctions = new GridFunctions(_gridManager, _pathfindingManager);

        _mapManager = new MapManager(_mindMap);
        // The turn-based manager takes the map manager and the death manager, so both exist before
        // it.
        TBEManager = new TurnBasedEncounterManager(_mapManager, _reinforcementManager, _deathManager, _gameState, _gridFunctions);

        _animationManager = new AnimationManager(_particleManager, _audioManager, _entityAnimSo, _patientStabilityManager);
        // The animation manager is initialized with the turn-based manager as soon as both exist,
        // before the flow manager and the other managers are handed it.
        _animationManager.Initialize(TBEManager);
        GameFlowManager.Instance.Initialize(_animationManager);

        // Each constructor from here takes only objects already made above; a manager that needs
        // one built later gets it through Initialize instead.
        _effectInterpreter = new EffectInterpreter(_gameDataDatabase, _gameState, _procGenSo);
        _positioningManager = new EntityPositioningManager(_gridManager, TBEManager, _mapManager, _gameState);
        _tileEffectManager = new TileEffectManager(_effectInterpreter, _gridFunctions, TBEManager, _gameDataDatabase);
        _movementManager = new EntityMovementManager(_animationManager, TBEManager, _gridFunctions, _tileEffectManager, _aveoSo, _positioningManager,
            _gameDataDatabase, _effectInterpreter, _audioManager, _sfxSo, _particleManager);
        _actionBuilder = new ActionBuilder(_gridManager, _pathfindingManager, TBEManager, _aveoSo, _gridFunctions, _movementManager, _gameDataDatabase,
            _gameState, _patientStabilityManager);
        _aiDecisionManager = new AIDecisionManager(TBEManager, _actionBuilder, _gridFunctions, _movementManager, _patientStabilityManager, _gameState);
        _actionInterpreter = new ActionInterpreter(TBEManager, _effectInterpreter, _gridFunctions, _patientStabilityManager, _combatLog);
        // Built with no arguments and filled in InitializeManagers, since it needs the
        // audio-visual orchestrator built at the end.
        _entitySpawner = new EntitySpawner();
        _unlockConditionManager = new UnlockConditionManager(_uiManager, _audioManager, _unlockConditionManagerWidget, TBEManager, _mapManager,
            _gridFunctions, _deathManager, _entitySpawner);
        _interactionInterpreter = new InteractionInterpreter(_effectInterpreter, _actionBuilder, _actionInterpreter, _mapManager, _uiManager,
            _deathManager, _patientStabilityManager, _gameState, _unlockConditionManager, _gameDataDatabase, TBEManager, _entitySpawner, _gridFunctions);
        // The action and interaction interpreters need each other: the action interpreter is
        // constructed first and receives the interaction interpreter here.
        _actionInterpreter.Initialize(_interactionInterpreter);

        // The player acts through its controller; the entity's effects are interpreted through
        // the run's interpreter.
        _playerEntity.SetActorDependencies(_effectInterpreter, _gameDataDatabase);
        // In both paths this is the entity the accessor already holds; it is set again once its
        // dependencies are in place.
        PlayerEntityAccessor.Instance.SetPlayerEntity(_playerEntity);
        _playerController = new PlayerEntityController(_cursorRaycaster, TBEManager, _actionBuilder, _actionInterpreter, _playerEntity, _deathManager,
            _reinforcementManager, _gameState, _gameDataDatabase, _gridManager, _combatLog, _gridFunctions, _effectInterpreter);
        // From here on the entity and its controller each hold the other.
        _playerEntity.SetController(_playerController);

        // The manifestation is read from the transposition data's patient, so this step needs a
        // run that has one.
        if (DebugParameters.Instance.PatientManifestationEnabled)
        {
            TranspositionActor patientEntity = _gameDataDatabase.GetActorInstance(_gameState.transpositionData.patient.PatientManifestationId);
            PatientEntityManager.Instance.SetPatientEntity(patientEntity);
            patientEntity.SetActorDependencies(_effectInterpreter, _gameDataDatabase);
            // The manifestation is driven by an AI controller that shares the player's action
            // builder and interpreters.
            patientEntity.SetController(new AIEntityController(TBEManager, _actionBuilder, _actionInterpreter, patientEntity, _aiDecisionManager,
                _deathManager, _reinforcementManager, _aveoSo));
        }

        // Built after the player controller and UI manager, which it takes; its Initialize runs at
        // once.
        _inputInterpreter = new TranspositionInputInterpreter(_inputManager, _playerController, TBEManager, _mapManager, _cameraMovementManager,
            _uiManager, _dialogueManager, _thoughtTextManager, _ftueTooltip, _glossaryMenu, _debugPanel);
        _inputInterpreter.Initialize();

        // The UI manager gets its dependencies before the storytelling manager and the
        // audio-visual orchestrator, which both take it.
        _uiManager.PlugDependencies(_uiGraphicsSo, _postProcessManager, _hudWidgetsSo, _iconsSo, _transposerLogManager, _ftueObserver,
            _cameraMovementManager, _transpositionObjectivesManager, _mapManager, _gameState, _inputInterpreter);

        // Four arguments are passed null; this scene builds the storytelling manager without those
        // dependencies.
        _storytellingEventManager = new StorytellingEventManager(
            _gameDataDatabase,
            _gameState,
            _dialogueManager,
            null,
            _uiManager,
            TBEManager,
            _audioManager,
            _ftueTooltip,
            _patientStabilityManager,
            _animationManager,
            _postProcessManager,
            _biomeGraphicsManager,
            _mapManager,
            _biomeSo,
            _transpositionObjectivesManager,
            _entitySpawner,
            null,
            _objectivesManager,
            _tileEffectManager,
            null);

        // Built just before the audio-visual orchestrator, which takes it.
        _skillVFXManager = new SkillVFXManager(_particleManager, _vfxSo, _audioManager);

        // Built last because it takes almost every manager above; the map manager and entity
        // spawner receive it in InitializeManagers.
        _aveo = new AudioVisualEventOrchestrator(_aveoSo, _cameraMovementManager, _movementManager, _uiManager, _tileVisualEffectManager,
            TBEManager, _gridFunctions, _onScreenEventManager, _mapManager, _animationManager, _entityHighlightManager, _skillVFXManager,
            _particleManager, _dialogueManager, _thoughtTextManager, _storytellingEventManager, _postProcessManager,
            _playerTranspositionDialogueManager, _entitySpawner, _deathManager, _combatLog, _uiGraphicsSo, _gameState, _pathLineRenderer,
            _iconDisplayManager, _effectFeedbackManager, _lineRenderingManager, _ghostEntityManager, _vfxSo, _audioManager, _cursorManager,
            _pauseMenu, _entityTextManager, _biomeSo, _sfxSo, _iconsSo, _raycastSo, _outOfFocusMarksManager, _actionBuilder, _cursorRaycaster,
            _hallucinationManager, _glitchManager, _patientThoughtTextManager, _transpositionObjectivesManager, _patientStabilityManager,
            _positioningManager, _decorMatManager, _unlockConditionManager, _gameDataDatabase, _skinSwapper, _biomeGraphicsManager, _ftueObserver);

        // Initialization runs before observers are attached, and both run before the first notify
        // below.
        InitializeManagers();
        AttachObservers();

        // These widgets need only the UI manager's own dependencies; the ones that read the
        // player, turn order and map wait for FinalUiInitialization.
        _uiManager.CreateTextSpawningManager(_textObjectPool);
        _uiManager.CreateActionTextWidget();
        _uiManager.CreateButtonWidgets(_inputInterpreter);
        _uiManager.CreateWaitingWidget();

        // Without patient map data the sub-biomes default to 0 and the graphic override to null; a
        // missing simulator flag counts as false.
        _biomeGraphicsManager.InitializeBiomeGraphics(_mindMap.MapBiome, _gameState.transpositionData?.patient?.MapData?.subBiomes ?? 0,
            _mindMap.CorruptionLevel, _gameState.transpositionData?.patient?.MapData?.graphicParametersOverride, _gameState.transpositionData?.simulator ?? false);

        if (_gameState.transpositionData?.simulator ?? false)
        {
            // Only a simulator run gets the control panel, which sends its events to the
            // audio-visual orchestrator.
            _simulatorControlPanel.Initialize(TBEManager, _patientStabilityManager, _effectInterpreter, _gameDataDatabase, _gameState, _postProcessManager);
            _simulatorControlPanel.Attach(_aveo);
            _simulatorControlPanel.Display();
        }

        if (!IsDebugRun)
        {
            // Only a run with a patient times the transposition.
            _gameState.transpositionData.StartTranspositionTimer();
        }

        bool isWorldInitializationFeedbackDone = false;
        // This notify reaches the audio-visual orchestrator only because AttachObservers attached
        // it. With no observer the notify is dropped, the callback never runs and the wait below
        // never ends.
        CallbackNotify(AudioVisualEventOrchestrator.WORLD_INITIALIZATION, null, () => isWorldInitializationFeedbackDone = true);
        yield return new WaitUntil(() => isWorldInitializationFeedbackDone);

        // The callback is null, so nothing waits on the corruption feedback.
        CallbackNotify(AudioVisualEventOrchestrator.SET_MAP_CORRUPTION, _mindMap.CorruptionLevel, null);

        // Entering the start room places its entities, calls FinalUiInitialization back once they
        // stand on the grid, and starts the room's encounter.
        _mapManager.SwapToStartRoom(null);
    }

    /// <summary>
    /// The player is a copy of the saved character, so what happens during the run does not
    /// change the saved one; it carries the equipped skills, and the awakened ones are kept aside
    /// in the same order (an empty slot has neither) for the awakening toggle and the simulator.
    /// </summary>
    private TranspositionActor CreatePlayerEntity()
    {
        CharacterState characterState = _gameState.characterState;
        // The clone, not the saved entity, becomes the run's player, and its skills are then
        // replaced by the character's entity skills.
        TranspositionActor playerEntity = characterState.characterData.ActualEntity.Clone(false, false);
        playerEntity.OverrideSkills(characterState.GetEntitySkills());
        // Example: awakened slots [A, null, B] are stored as [A, B].
        characterState.awakenedSkillsInTransposition = characterState.GetEntityAugmentedSkills().FindAll(x => x != null);
        return playerEntity;
    }

    /// <summary>
    /// A patient with a premade map override plays that map (a simulation always does); any other
    /// patient plays a map generated from its map data.
    /// </summary>
    private MindMap GenerateMap()
    {
        Patient patient = _gameState.transpositionData.patient;

        // A non-empty override selects a premade map, passed through mapToInstantiate as in the
        // debug path, together with the patient's map data and affixes.
        if (!string.IsNullOrEmpty(_gameState.transpositionData.mapIdOverride))
        {
            _mapGenerationManager.mapToInstantiate = _gameState.transpositionData.mapIdOverride;
            return _mapGenerationManager.GeneratePremadeMap(-1, patient.MapData, patient.Affixes);
        }

        // Without an override the map is generated procedurally from the patient's map data and
        // affixes.
        return _mapGenerationManager.GenerateProceduralMap(patient.MapData, patient.Affixes);
    }

    /// <summary>
    /// The prototype menu's generated maps: easy, medium and hard take the first three tiers'
    /// difficulty and, as the generation's debug maps do, a random objective of the tier (described
    /// by its type), whose target's sub-biomes the map holds.
    /// </summary>
    private MapInformationData GeneratePrototypeMapInformation(string map)
    {
        // Hard maps to T2 and medium to T1; any other procedural name falls to T0.
        Tier tier = map == PrototypeMenu.PROCEDURAL_HARD ? Tier.T2 : map == PrototypeMenu.PROCEDURAL_MEDIUM ? Tier.T1 : Tier.T0;
        MapInformationData information = new MapInformationData();
        information.averageDifficultyScore = _procGenSo.GetRandomTierDifficulty(tier);
        // The hidden difficulty and the reward score both equal the drawn difficulty.
        information.hiddenDifficultyScore = information.averageDifficultyScore;
        information.averageRewardScore = information.averageDifficultyScore;
        // Every listed faction flag is combined, so any of these factions is compatible.
        information.factionCompatibility = Faction.other | Faction.scavengers | Faction.faceless | Faction.remnants | Faction.mushrooms | Faction.chimaera | Faction.constructs;
        information.mapReward = new Reward();
        information.mapName = map;
        information.mapObjective = _mapGenerationManager.DebugGenerateRandomMapObjective(tier, information.biome);
        // The description's localization key is the prefix followed by the objective type's enum
        // name.
        information.mapObjective.objectiveDesc = LocUtility.Instance.GetLocStringText("objectiveDesc_" + information.mapObjective.objectiveType);
        // A kill objective names its target by the first key of targetEntities, which is null for
        // an empty set; any other objective names its boss.
        string target = information.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillEntities
            ? System.Linq.Enumerable.FirstOrDefault(information.mapObjective.targetEntities.Keys) : information.mapObjective.bossId;
        // With no target the sub-biomes are drawn at random for the biome; otherwise they are the
        // target entity's signature sub-biomes.
        information.subBiomes = string.IsNullOrEmpty(target) ? _biomeSo.GetRandomCompatibleSubBiomes(information.biome)
            : _gameDataDatabase.GetEntityOrActorInstance(target).SignatureSubBiomes;
        return information;
    }

    /// <summary>
    /// The plain managers take each other, so they are all initialized once all of them exist.
    /// </summary>
    private void InitializeManagers()
    {
        // The effect interpreter receives the entity spawner through a separate call after its
        // main initialization.
        _effectInterpreter.Initialize(_positioningManager, _deathManager, _gridFunctions, TBEManager, _actionInterpreter, _actionBuilder,
            _pathfindingManager, _tileEffectManager, _transpositionObjectivesManager, _patientStabilityManager, _patientMemoryManager,
            _movementManager, _tileRaisingManager, _mapManager, _combatLog);
        _effectInterpreter.CacheEntitySpawner(_entitySpawner);

        _deathManager.Initialize(TBEManager, _positioningManager, _entityHighlightManager, _gameState, _uiManager, _interactionInterpreter,
            _effectInterpreter, _gameDataDatabase, _actionBuilder, _actionInterpreter, _transpositionObjectivesManager, _combatLog,
            _patientStabilityManager, _patientMemoryManager, _procGenSo, _affixInterpreter, _movementManager, _mapGenerationManager, _mapManager);

        // The spawner gets the audio-visual orchestrator here, since it did not exist when the
        // spawner was constructed.
        _entitySpawner.Initialize(_positioningManager, _aveo, _entityInstantiator, _animationManager, TBEManager, _actionBuilder, _actionInterpreter,
            _aiDecisionManager, _deathManager, _movementManager, _uiManager, _gameState, _procGenSo, _gameDataDatabase, _reinforcementManager,
            _effectInterpreter, _mapManager, _aveoSo, _patientStabilityManager, _transposerLogManager, _gridFunctions);

        // The objectives manager, built empty before map generation, gets its dependencies only
        // now.
        _transpositionObjectivesManager.Initialize(_deathManager, TBEManager, _gameState, _mapManager, _uiManager, _cameraMovementManager,
            _patientStabilityManager);

        // The map manager receives this orchestrator so it can call FinalUiInitialization back
        // when the start room is entered.
        _mapManager.Initialize(this, _gridManager, _pathfindingManager, TBEManager, _entityInstantiator, _deathManager, _positioningManager,
            _movementManager, _actionInterpreter, _actionBuilder, _gridFunctions, _uiManager, _aiDecisionManager, _animationManager,
            _lineRenderingManager, _transpositionObjectivesManager, _aveo, _lightManager, _gameDataDatabase, _gameState, _effectInterpreter,
            _reinforcementManager, _tileEffectManager, _aveoSo, _merchantManager, _patientStabilityManager, _patientMemoryManager, _biomeSo, _aveo,
            _unlockConditionManager, _mapGenerationManager, _entitySpawner);

        _reinforcementManager.Initialize(_gameState, _gameDataDatabase, _gridFunctions, _entitySpawner, TBEManager, _mapManager, _uiManager,
            _deathManager);
        _merchantManager.Initialize(_gameState, _gameDataDatabase, _gridFunctions, _entitySpawner, _effectInterpreter, _uiManager, _mapManager,
            _deathManager);
        // Takes the patient state widget as the UI manager holds it at this call.
        _patientStabilityManager.Initialize(_gameDataDatabase, _patientThoughtTextManager, _entityTextManager, _onScreenEventManager,
            _postProcessManager, _audioManager, _animationManager, TBEManager, _mapManager, _effectInterpreter, _tileRaisingManager,
            _uiManager.PatientStateWidget, _uiManager, _decorMatManager, _transpositionObjectivesManager, _gameState, _combatLog);
        _patientMemoryManager.Initialize(_deathManager, TBEManager, _effectInterpreter, _gameDataDatabase, _mapManager, _entitySpawner,
            _gridFunctions, _gameState, _audioManager);
        _tileRaisingManager.Initialize(_gridFunctions, _patientStabilityManager, TBEManager, _actionBuilder, _mapManager);
        // The patient state singleton is initialized on every setup with this scene's managers.
        TranspositionPatientState.Instance.Initialize(TBEManager, _patientStabilityManager, _gameState, _gameDataDatabase, _effectInterpreter,
            _gridManager);

        _combatLog.Initialize(_uiGraphicsSo, TBEManager);
        _entityHighlightManager.Initialize(_animationManager, _uiGraphicsSo);
        _tileVisualEffectManager.Initialize(_raycastSo);
        _iconDisplayManager.Initialize(_raycastSo, _uiGraphicsSo, _iconsSo);
        _effectFeedbackManager.Initialize(_uiManager, _entityHighlightManager, _onScreenEventManager, _animationManager, _aveoSo,
            _particleManager, _audioManager, _iconsSo, _gameState);
        _ghostEntityManager.Initialize(_animationManager);
        _entityTextManager.Initialize(_gameDataDatabase, _gameState, _uiManager, TBEManager, _deathManager);
        _cursorRaycaster.Initialize(_gridManager);
        _patientThoughtTextManager.Initialize(_gameDataDatabase);
        _skinSwapper.Initialize(_entityInstantiator, _animationManager);
        _playerTranspositionDialogueManager.Initialize(_gameDataDatabase, _uiManager);
        _unlockConditionManagerWidget.Initialize(_uiManager, TBEManager, _mapManager);
        _audioAmbientManager.Initialize(_audioManager, _mapManager, _gameDataDatabase, _transpositionObjectivesManager);
        // The stunt popup takes the insight gauge widget, whose own initialization comes on the
        // next line.
        _stuntPopup.Initialize(_gameState, _deathManager, TBEManager, _mapManager, _uiManager.InsightGaugeWidget, _transpositionObjectivesManager);
        _uiManager.InsightGaugeWidget.Initialize(_mapManager);
        // The logs menu lists the manager's entries, which a run started without the Hub has yet to make.
        _transposerLogManager.Initialize(_gameState, _affixInterpreter);
        // Two dependencies are passed null in this scene.
        _uiManager.transposerLogsMenu.Initialize(_transposerLogManager, _audioManager, _gameDataDatabase, null, _descriptionParser, null,
            _gameState, _mapManager);

        _descriptionParser.InitializeTranspositionManagers(TBEManager);
        // The debug components are looked up here rather than stored, and each must be present in
        // the scene.
        FindObjectOfType<DebugTranspositionGameplay>().Initialize(_effectInterpreter);
        FindObjectOfType<DebugTranspositionEditMode>().Initialize(_gridFunctions, _entitySpawner, _deathManager, TBEManager);
        _ftueObserver.Initialize(null, _gameState, _storytellingEventManager, _mapManager, _transposerLogManager);
        _ftueSkipper.Initialize(_gameState, _transpositionObjectivesManager, _ftueTooltip, _gameDataDatabase);
    }

    /// <summary>
    /// The audio-visual orchestrator plays what every manager asks for. Events reach their
    /// observers through relays: the map manager passes on the deaths, interactions and room
    /// completions it hears of, so the others listen to it rather than to the death manager.
    /// </summary>
    private void AttachObservers()
    {
        // The orchestrator's own callbacks, such as the world initialization, go to the
        // audio-visual orchestrator.
        Attach(_aveo);

        // Every event source below reports to the audio-visual orchestrator, singletons included.
        TBEManager.Attach(_aveo);
        _mapManager.Attach(_aveo);
        _deathManager.Attach(_aveo);
        _effectInterpreter.Attach(_aveo);
        _movementManager.Attach(_aveo);
        _actionInterpreter.Attach(_aveo);
        _playerController.Attach(_aveo);
        _entitySpawner.Attach(_aveo);
        _interactionInterpreter.Attach(_aveo);
        _transpositionObjectivesManager.Attach(_aveo);
        _patientStabilityManager.Attach(_aveo);
        _tileRaisingManager.Attach(_aveo);
        _reinforcementManager.Attach(_aveo);
        _merchantManager.Attach(_aveo);
        _unlockConditionManager.Attach(_aveo);
        _unlockConditionManagerWidget.Attach(_aveo);
        _cameraMovementManager.Attach(_aveo);
        _dialogueManager.Attach(_aveo);
        _storytellingEventManager.Attach(_aveo);
        TranspositionPatientState.Instance.Attach(_aveo);
        DetailsModeSingleton.Instance.Attach(_aveo);
        FTUEActionManager.Instance.Attach(_aveo);
        GameFlowManager.Instance.Attach(_aveo);

        // The orchestrator in turn passes its events on to these four observers.
        _aveo.Attach(_mapManager);
        _aveo.Attach(_patientThoughtTextManager);
        _aveo.Attach(_unlockConditionManager);
        _aveo.Attach(_ftueObserver);

        // These listen to the map manager, which is itself attached to the interaction interpreter
        // below.
        _mapManager.Attach(_transpositionObjectivesManager);
        _mapManager.Attach(_playerController);
        _mapManager.Attach(_stuntPopup);
        _mapManager.Attach(_patientMemoryManager);
        _mapManager.Attach(_tileRaisingManager);
        _mapManager.Attach(_unlockConditionManager);
        _mapManager.Attach(_ftueObserver);

        // These observers react to the turn-based manager's events.
        TBEManager.Attach(_tileEffectManager);
        TBEManager.Attach(TranspositionPatientState.Instance);
        TBEManager.Attach(_patientMemoryManager);
        TBEManager.Attach(_tileRaisingManager);
        TBEManager.Attach(_unlockConditionManager);
        TBEManager.Attach(_ftueObserver);

        // The interaction interpreter reports to the map manager, which passes events on to the
        // observers attached to it above.
        _interactionInterpreter.Attach(_mapManager);
        _interactionInterpreter.Attach(_unlockConditionManager);
        _playerController.Attach(_unlockConditionManager);
        _effectInterpreter.Attach(_unlockConditionManager);
        _movementManager.Attach(_unlockConditionManager);
        // The objectives manager hears from the memory and stability managers directly.
        _patientMemoryManager.Attach(_transpositionObjectivesManager);
        _patientStabilityManager.Attach(_transpositionObjectivesManager);
        _merchantManager.Attach(_ftueObserver);
    }

    /// <summary>
    /// Called back by the map manager the first time the player enters the map, once the start
    /// room's entities stand on the grid: the HUD is built around the turn order (the player's
    /// health widget shows its hp there as soon as it is made), the player and the map, then the
    /// menus that read those widgets.
    /// </summary>
    public void FinalUiInitialization()
    {
        // The turn widgets are made before the player widgets built next.
        _uiManager.CreateTurnWidgets(TBEManager, _aveo);
        _uiManager.CreatePlayerAndTooltipWidgets(_gameDataDatabase, _playerEntity, _inputInterpreter, _descriptionParser, _aveo, _iconDisplayManager,
            _audioManager, _outOfFocusMarksManager, _gameState, _ftueObserver);
        _uiManager.CreateMiniMapWidget(_mapManager);
        _uiManager.CreatePatientWidgets(TBEManager, _aveo, _reinforcementManager, _gameState, _gameDataDatabase, _audioManager);
        _uiManager.InitializeObjectiveWidget(_transpositionObjectivesManager, _gameState);
        _uiManager.InitializeMenus(TBEManager, _gameState, _descriptionParser, _gameDataDatabase, _effectInterpreter, _transpositionRewardSo,
            _procGenSo, _aveo, _mapManager, _audioManager, _patientStabilityManager, _objectivesManager, _deathManager);
        // Initialize runs only after every widget and menu above has been made.
        _uiManager.Initialize();
    }

    public void Attach(ICallbackObserver observer)
    {
        // Replaces any observer already attached, so only the last one receives notifications.
        callbackObserver = observer;
    }

    /// <summary>
    /// Clears the single observer slot whatever observer is passed in.
    /// </summary>
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        // With no observer attached, notifications are dropped and the callback is never invoked.
        if (callbackObserver == null)
            return;

        // The observer receives the callback and decides when to invoke it; the wait in
        // StartCoroutine depends on that call.
        callbackObserver.Update(tag, subject, callback);
    }
}

/*
 * Builds, positions, shows and tears down the encounter HUD: player widgets, tooltips, turn and
 * patient widgets, menus, and one set of floating widgets per entity. Setup calls must come in
 * order: PlugDependencies supplies shared assets and managers, the Create methods build widgets,
 * CreateEntityWidgets registers per-entity widget objects, and InstantiateDynamicWidgets then
 * creates their RectTransforms under a per-entity CanvasGroup container. Once Initialize sets the
 * ready flag, every frame repositions and rescales the containers around their entities and counts
 * down each container's activity timers. Those timers control container opacity through
 * ToggleEntityWidgetCg. Objective entities share the single boss CanvasGroup for their health,
 * instants and effect widgets instead of getting floating copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Serialization;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Debugging;
using Mitevel.Events;
using Action = Mitevel.Transposition.Action;

/// <summary>
/// The UIManager manages the game UI. It is a singleton object and can be accessed globally.
/// </summary>
public class UIManager : Singleton<UIManager> {
    #region Private Fields
    /// <summary>
    /// Set only by Initialize; until it is true the per-frame Update does nothing, so the widget
    /// dictionaries and injected references are not touched before setup finishes.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Anchor passed to the entity tooltip each time UpdateEntityTooltipWidget shows it.
    /// </summary>
    private readonly Vector2 ENTITY_TOOLTIP_POS = new Vector2(700, 55f); 
    
    // References
    private TurnBasedEncounterManager tbeManager;
    private UIGraphicsScriptableObject uiGraphicsSo;
    private IconsScriptableObject iconsSo;
    private HUDWidgetsSO hudWidgetsSo;
    /// <summary>
    /// Upper bound of the zoom-driven scale for entity containers and the action validity widget;
    /// Update lerps from Vector3.one toward this by the camera zoom ratio.
    /// </summary>
    private readonly Vector3 MAX_ENTTIY_WIDGET_SCALE = new Vector3(1.5f, 1.5f, 1f);
    private PostProcessManager postProcessManager;
    private TransposerLogManager transposerLogManager;
    private FTUEObserver ftueObserver;
    private CameraMovementManager cameraMovementManager;
    private TranspositionObjectivesManager objectivesManager;
    private MapManager mapManager;
    private GameState gameState;
    private TranspositionInputInterpreter inputInterpreter;
    
    /// <summary>
    /// The world-space canvas and text parent are only handed to the TextSpawningManager built in
    /// CreateTextSpawningManager.
    /// </summary>
    [SerializeField] private RectTransform worldSpaceCanvas;
    /// <summary>
    /// Used by WorldToOverlayCanvasPos; its sizeDelta sets the range of the returned coordinates.
    /// </summary>
    [SerializeField] private RectTransform overlayCanvas;
    [SerializeField] private RectTransform textCanvasParent;
    /// <summary>
    /// Every non-objective dynamic widget and every per-entity container is created under this
    /// transform, and widgets are then re-parented into their container.
    /// </summary>
    [SerializeField] private Transform dynamicWidgetParent;
    [SerializeField] private GameObject hpWidgetPrefab;
    /// <summary>
    /// Prefab cloned once per entity to make the CanvasGroup that groups that entity's floating
    /// widgets.
    /// </summary>
    [SerializeField] private GameObject dynamicWidgetContainer;
    [SerializeField] private GameObject instantsWidgetPrefab;
    [SerializeField] private GameObject instantsObjectTemplatePrefab;
    [SerializeField] private GameObject instantsObjectTemplatePrefabObjective;
    [SerializeField] private GameObject effectsWidgetPrefab;
    [SerializeField] private GameObject aiEffectPrefab;
    [SerializeField] private GameObject aiEffectPrefabObjective;
    [SerializeField] private GameObject dialogueWidgetPrefab;
    [SerializeField] private GameObject unlockConditionWidgetPrefab;
    
    [SerializeField] private GameObject playerInstantsObjectTemplatePrefab;
    [SerializeField] private GameObject playerSkillObjectTemplatePrefab;
    [SerializeField] private GameObject roomExitTooltipInstancePrefab;

    /// <summary>
    /// Boss HUD group. Objective entities register it as their container in widgetContainers, and
    /// their health, instants and effect widgets reuse the RectTransforms below instead of
    /// instantiating prefabs.
    /// </summary>
    [SerializeField] private CanvasGroup bossCg;
    [SerializeField] private TextMeshProUGUI bossNameTextMesh;
    [SerializeField] private RectTransform bossHealthRt;
    [SerializeField] private RectTransform bossInstantsRt;
    [SerializeField] private RectTransform bossEffectsRt;
    
    [SerializeField] private RectTransform turnInfoGraphicTransform;
    [SerializeField] private RectTransform reinforcementWidgetRt;
    
    [SerializeField] private RectTransform actionTextRt;
    [SerializeField] private GameObject portraitPrefab;
    [SerializeField] private GameObject actionTextPrefab;
    [SerializeField] private RectTransform effectTooltipWidgetRt;
    [SerializeField] private RectTransform skillTooltipWidgetRt;
    [SerializeField] private RectTransform tileTooltipWidgetRt;
    [SerializeField] private RectTransform endTurnWidgetTransform;
    [SerializeField] private GameObject playerEffectPrefab;
    [SerializeField] private RectTransform errorWidgetRt;
    [SerializeField] private RectTransform waitIconWidgetRt;
    [SerializeField] private RectTransform roomExitTooltipWidgetRt;
    [SerializeField] private RectTransform miniMapTransform;
    [SerializeField] private GameObject miniMapRoomPrefab;
    [SerializeField] private GameObject miniMapRoomRightLinkPrefab;
    [SerializeField] private GameObject miniMapRoomTopLinkPrefab;
    [SerializeField] private GameObject miniMapPlayerIndicatorPrefab;
    [SerializeField] private Sprite discoveredRoomSprite;
    [SerializeField] private Sprite[] miniMapRoomIcons;
    [SerializeField] private RectTransform playerHealthTransform;
    [SerializeField] private RectTransform playerInstantsTransform;
    [SerializeField] private RectTransform playerSkillTransform;
    [SerializeField] private RectTransform playerAugmentedSkillTransform;
    [SerializeField] private RectTransform playerEffectsTransform;
    [SerializeField] private RectTransform awarenessTransform;
    [SerializeField] private Image awakeningIconPupil;
    [SerializeField] private GameObject awakeningTooltip;
    [SerializeField] private TextMeshProUGUI awarenessCountTm;
    [SerializeField] private Image awarenessIcon;
    [SerializeField] private Pulse awarenessIconPulse;
    [SerializeField] private GameObject awakenVfx;
    [SerializeField] private ExitRoomConfirmationPopup exitRoomConfirmationPopup;
    [SerializeField] private EndTurnConfirmationPopup endTurnConfirmationPopup;
    [SerializeField] private GameObject simulationResultWidgetPrefab;
    /// <summary>
    /// Passed to each SimulationResultWidget, which renders the previewed skill outcome above an
    /// entity.
    /// </summary>
    [SerializeField] private TextTemplateFactory combatSimulationTextTemplate;
    
    [SerializeField] private InspectEntityWidget inspectEntityWidget;
    public CanvasGroup skillCastingVignette;
    public PlayerTranspositionDialogueManager playerTranspositionDialogueManager;
    public VictoryMenu victoryMenu;
    private PauseMenu pauseMenu;
    public TranspositionInventoryUI transpositionInventoryUi;
    public CombatLog combatLog;
    public TransposerLogsMenu transposerLogsMenu;
    public DeathPanel deathPanel;
    public EnemyIntroPanel enemyIntroPanel;
    public RoomCompletionRewardPanel roomCompletionRewardPanel;
    public TranspositionMerchantMenu merchantMenu;
    public GameplayUIOverlayManager gameplayUiOverlayManager;
    public ObjectiveClosureMenu objectiveClosureMenu;
    
    // Entity widgets
    private Dictionary<IsometricTransform, EntityWidgetContainer> widgetContainers;
    /// <summary>
    /// Each per-entity dictionary below is keyed by the entity's IsometricTransform. Every lookup
    /// first resolves the EntityID through IsometricWorldManager, so an entity without a registered
    /// transform finds no widget.
    /// </summary>
    private Dictionary<IsometricTransform, HealthWidget> healthWidgets;
    private Dictionary<IsometricTransform, APWidget> apWidgets;
    private Dictionary<IsometricTransform, ActionTextWidget> actionTextWidgets;
    private Dictionary<IsometricTransform, AIPersistentEffectWidget> aiEffectWidgets;
    private Dictionary<IsometricTransform, TranspositionDialogueWidget> dialogueWidgets;
    private Dictionary<IsometricTransform, UnlockConditionWidget> unlockConditionWidgets;
    private Dictionary<IsometricTransform, SimulationResultWidget> simulationResultWidgets;
    
    // Objective Entity widgets
    private Dictionary<IsometricTransform, EntityWidgetContainer> objectiveEntitiesWidgetContainers;
    
    /// <summary>
    /// Reverse map from a non-objective container to its entity, used in Update to read sprite
    /// height, x offset and elite status. Objective containers never enter this map.
    /// </summary>
    private Dictionary<EntityWidgetContainer, TranspositionEntity> widgetContainerToEntity;
    
    #endregion
    
    [SerializeField] private EntityTooltip _entityTooltip;
    
    #region Public Fields
    public TextSpawningManager textSpawningManager;
    public Animator hudAnimator;
    #endregion

    [SerializeField] private Gradient2 combatGradientTop;
    [SerializeField] private Gradient2 combatGradientBot;
    
    /// <summary>
    /// Protected so that instances come from the Singleton base or from Unity, not from outside
    /// code.
    /// </summary>
    protected UIManager() {
    }
    
    #region Properties
    /// <summary>
    /// Scale the tile tooltip had when it was created; Update zoom-scales from this value so
    /// repeated frames do not compound the scale.
    /// </summary>
    private Vector3 tileTooltipWidgetBaseScale = Vector3.one;

    public InspectEntityWidget InspectEntityWidget => inspectEntityWidget;
    
    public TurnInformationWidget TurnInfoWidget { get; private set; }
    public RoomReinforcementWidget ReinforcementWidget { get; private set; }
    public ActionValidityWidget ActionValidityWidget { get; private set; }
    public MiniMapWidget MiniMapWidget { get; private set; }
    public EffectTooltipWidget EffectTooltipWidget { get; private set; }
    public SkillTooltipWidget SkillTooltipWidget { get; private set; }
    public TileTooltipWidget TileTooltipWidget { get; private set; }
    public TranspositionObjectivesWidget ObjectivesWidget { get; private set; }
    public EndTurnExitRoomWidget EndTurnExitRoomWidget { get; private set; }
    public TranspositionErrorWidget TranspoErrorWidget { get; private set; }
    public WaitIconWidget WaitIconWidget { get; private set; }
    public RoomExitTooltipWidget RoomExitTooltipWidget { get; private set; }
    public InsightGaugeWidget InsightGaugeWidget { get; private set; }
    public PatientStateWidget PatientStateWidget { get; private set; }
    public MapAnnouncementWidget MapAnnouncementWidget { get; private set; }
    public PlayerHealthWidget PlayerHealthWidget { get; private set; }
    public PlayerAPWidget PlayerAPWidget { get; private set; }
    public PlayerSkillWidget PlayerSkillWidget { get; private set; }
    public PlayerPersistentEffectWidget PlayerEffectWidget { get; private set; }
    public AwarenessWidget AwarenessWidget { get; private set; }
    public OldCommitmentGaugeWidget CommitmentGaugeWidget { get; private set; }

    public ExitRoomConfirmationPopup ExitRoomConfirmationPopup => exitRoomConfirmationPopup;

    #endregion

    #region MonoBehaviour Methods
    /// <summary>
    /// Opens the per-frame loop. Call it only after the player and tooltip widgets exist, because
    /// Update dereferences SkillTooltipWidget without a null check.
    /// </summary>
    public void Initialize() {
        initialized = true;
    }

    /// <summary>
    /// FindObjectOfType with true also finds inactive objects, so these widgets resolve even when
    /// their GameObjects start disabled.
    /// </summary>
    void Awake() {
        InsightGaugeWidget = FindObjectOfType<InsightGaugeWidget>(true);
        PatientStateWidget = FindObjectOfType<PatientStateWidget>(true);
        MapAnnouncementWidget = FindObjectOfType<MapAnnouncementWidget>(true);
        ObjectivesWidget = FindObjectOfType<TranspositionObjectivesWidget>(true);

        // Keeps the HUD animator's state when its GameObject is deactivated, so re-enabling it
        // resumes instead of restarting the controller.
        hudAnimator.keepAnimatorControllerStateOnDisable = true;
    }

    /// <summary>
    /// Initializes variables and dependencies
    /// </summary>
    public void PlugDependencies(UIGraphicsScriptableObject uiGraphicsSo, PostProcessManager postProcessManager, HUDWidgetsSO hudWidgetsSo, IconsScriptableObject iconsSo, TransposerLogManager transposerLogManager, FTUEObserver ftueObserver, CameraMovementManager cameraMovementManager, TranspositionObjectivesManager objectivesManager, MapManager mapManager, GameState gameState, TranspositionInputInterpreter transpositionInputInterpreter) {
        // These references are read by Update and by most Create methods, so this call has to come
        // before them.
        this.uiGraphicsSo = uiGraphicsSo;
        this.postProcessManager = postProcessManager;
        this.hudWidgetsSo = hudWidgetsSo;
        this.iconsSo = iconsSo;
        this.transposerLogManager = transposerLogManager;
        this.ftueObserver = ftueObserver;
        this.cameraMovementManager = cameraMovementManager;
        this.objectivesManager = objectivesManager;
        this.mapManager = mapManager;
        this.gameState = gameState;
        this.inputInterpreter = transpositionInputInterpreter;
        
        // Assumes a GameSpeedWidget exists in the scene, inactive or not; if none is found the
        // returned null is dereferenced.
        FindObjectOfType<GameSpeedWidget>(true).Initialize(gameState);
    }

    void Update() {
        if (!initialized) return;

        // Null until CreateEntityWidgets runs, so before any encounter is set up the container
        // pass is skipped.
        if (widgetContainers != null) {
            
            // Only values are changed inside this loop, never keys, so enumerating Keys while
            // indexing the dictionary is allowed.
            foreach (var isometricTransform in widgetContainers.Keys) {
                EntityWidgetContainer container = widgetContainers[isometricTransform];
                
                // Set position
                var yOffset = 0f;
                var xOffset = 0f;

                // Entities without a mapped entity, which here means objective entries that point
                // at the boss container, keep zero offsets.
                if (widgetContainerToEntity.ContainsKey(container)) {
                    yOffset = widgetContainerToEntity[container].GraphicsComponent.ConvertedSpriteHeight;
                    xOffset = widgetContainerToEntity[container].GraphicsComponent.WidgetXOffset;
                }
                
                // Objective entries are skipped so the boss CanvasGroup keeps its fixed HUD
                // placement and is never moved to world coordinates.
                if (!objectiveEntitiesWidgetContainers.ContainsKey(isometricTransform)) {
                    // The container sits at the entity position, raised by the converted sprite
                    // height, shifted left by WidgetXOffset and then moved by the global
                    // widgetContainerOffset. For example, sprite height 2, x offset 0.5 and a
                    // global offset of (0.25, 0.3) give position + (-0.25, 2.3).
                    container.cg.transform.position = isometricTransform.Position + Vector3.up * yOffset + Vector3.left * xOffset + Vector3.up * uiGraphicsSo.widgetContainerOffset.y + Vector3.right * uiGraphicsSo.widgetContainerOffset.x;
                    
                    // Set scale
                    container.cg.transform.localScale = Vector3.Lerp(Vector3.one, MAX_ENTTIY_WIDGET_SCALE, cameraMovementManager.GetZoomRatioBasedOnOriginalZoom());
                    
                    // Safe to index because this branch only runs for non-objective containers,
                    // and each of those was added to widgetContainerToEntity in
                    // CreateEntityWidgetInternal.
                    if (widgetContainerToEntity[container].IsElite) {
                        container.cg.transform.localScale *= uiGraphicsSo.eliteEnemyWidgetScaling;
                    }
                }
                
                // Decrease timers and free widget if necessary
                foreach (var entityActivity in container.activityDict.Keys.ToArray()) {
                    var timer = container.activityDict[entityActivity];
                    
                    // A timer of -1 marks an activity that stays until it is explicitly toggled
                    // off.
                    if (timer == -1f) continue;

                    // An expired timer removes the activity and resets the container opacity. With
                    // a 2-second timer at 60 fps, about 120 frames subtract deltaTime before the
                    // value reaches 0 and the removal happens on the next frame.
                    if (timer <= 0f) {
                        ToggleEntityWidgetCg(container, entityActivity, false);
                    } else {
                        container.activityDict[entityActivity] -= Time.deltaTime;
                    }
                }
            }
        }

        // Each entity-bound widget repositions itself each frame. The flag passed in is true for
        // ordinary entities and false for objective ones, whose widgets live in fixed HUD slots.
        if (healthWidgets != null) {
            foreach (var habWidget in healthWidgets.Values) {
                habWidget.UpdatePosition(!habWidget.IsObjectiveEntity);
            }
        }

        if (simulationResultWidgets != null) {
            foreach (var simulationResultWidget in simulationResultWidgets.Values) {
                simulationResultWidget.UpdatePosition(!simulationResultWidget.IsObjectiveEntity);
            }
        }

        if (apWidgets != null) {
            foreach (var aPwidget in apWidgets.Values) {
                aPwidget.UpdatePosition(!aPwidget.IsObjectiveEntity);
            }
        }

        if (actionTextWidgets != null) {
            foreach (var actionTextWidget in actionTextWidgets.Values) {
                actionTextWidget.UpdatePosition(!actionTextWidget.IsObjectiveEntity);
            }
        }

        if (aiEffectWidgets != null) {
            foreach (var effectWidget in aiEffectWidgets.Values) {
                effectWidget.UpdatePosition(!effectWidget.IsObjectiveEntity);
            }
        }
        
        if (dialogueWidgets != null) {
            foreach (var dialogueWidget in dialogueWidgets.Values) {
                dialogueWidget.UpdatePosition(!dialogueWidget.IsObjectiveEntity);
            }
        }

        if (unlockConditionWidgets != null) {
            foreach (var unlockWidget in unlockConditionWidgets.Values) {
                // Unlock condition widgets always get false here, whatever entity they belong to.
                unlockWidget.UpdatePosition(false);
            }
        }

        // Uses the same zoom lerp as the entity containers so the validity text matches their
        // size.
        ActionValidityWidget?.SetScale(Vector3.Lerp(Vector3.one, MAX_ENTTIY_WIDGET_SCALE, cameraMovementManager.GetZoomRatioBasedOnOriginalZoom()));
        
        if (TileTooltipWidget != null) {
            // Scales from the stored base scale to base times 1.5 on every axis by the same
            // clamped zoom ratio.
            tileTooltipWidgetRt.localScale = Vector3.Lerp(tileTooltipWidgetBaseScale , tileTooltipWidgetBaseScale * MAX_ENTTIY_WIDGET_SCALE.x, cameraMovementManager.GetZoomRatioBasedOnOriginalZoom());
        }

        // Mouse-wheel input is forwarded only while the skill tooltip is visible and has
        // overflowing content.
        if (SkillTooltipWidget.RectTransform.gameObject.activeSelf && SkillTooltipWidget.IsScrollable() && inputInterpreter.GetMouseWheelInput() != 0f) {
            SkillTooltipWidget.Scroll(inputInterpreter.GetMouseWheelInput());
        }
    }
    #endregion
    
    #region Widget Instantiation
    
    public void CreateTextSpawningManager(TextObjectPool textObjectPool) {
        // Replaces any previous TextSpawningManager; Initialize must follow before it spawns text.
        textSpawningManager = new TextSpawningManager(textObjectPool, worldSpaceCanvas, textCanvasParent, uiGraphicsSo);
        textSpawningManager.Initialize();
    }
    
    // Create widgets never visible on the screen at once
    public void CreatePlayerAndTooltipWidgets(GameDataDatabase gameDataDb, TranspositionActor playerEntity, TranspositionInputInterpreter inputInterpreter, DescriptionParser descriptionParser, AudioVisualEventOrchestrator aveOrchestrator, TranspositionIconDisplayManager iconDisplayManager, AudioManager audioManager, OutOfFocusMarksManager outOfFocusMarksManager, GameState gameState, FTUEObserver ftueObserver) {
        // The entity tooltip is optional in the scene, hence the null-conditional call.
        _entityTooltip?.Initialize(gameDataDb, gameState, descriptionParser, uiGraphicsSo, iconsSo, transposerLogManager, Vector2.zero, Vector2.zero);
        
        EffectTooltipWidget = new EffectTooltipWidget(effectTooltipWidgetRt, descriptionParser, uiGraphicsSo, Vector2.zero, new Vector2(-999f, 999999));
        SkillTooltipWidget = new SkillTooltipWidget(skillTooltipWidgetRt, descriptionParser, gameDataDb, Vector2.zero, new Vector2(-9999, 999999));
        // Turns on auto vertical sizing for the skill tooltip with the given sizing values.
        SkillTooltipWidget.TurnAutoVerticalScalingOn(100, 35);

        // Captured before the widget is built so Update has an unscaled reference for its zoom
        // lerp.
        tileTooltipWidgetBaseScale = tileTooltipWidgetRt.localScale;
        TileTooltipWidget = new TileTooltipWidget(tileTooltipWidgetRt, descriptionParser, uiGraphicsSo, Vector2.zero, Vector2.zero);
        
        PlayerHealthWidget = new PlayerHealthWidget(uiGraphicsSo, postProcessManager, hudWidgetsSo, this);
        PlayerHealthWidget.Initialize(playerHealthTransform);
        // Draws the player's current health right away instead of waiting for the first health
        // change.
        PlayerHealthWidget.Update(playerEntity);
        
        PlayerAPWidget = new PlayerAPWidget(playerEntity, playerInstantsObjectTemplatePrefab, uiGraphicsSo);
        PlayerAPWidget.Initialize(playerInstantsTransform);
        
        // Receives TranspoErrorWidget as it is now, so CreateActionTextWidget must already have
        // run or this widget gets null.
        PlayerSkillWidget = new PlayerSkillWidget(playerEntity ,inputInterpreter, SkillTooltipWidget, playerSkillObjectTemplatePrefab, TranspoErrorWidget, uiGraphicsSo, audioManager, gameState);
        PlayerSkillWidget.Initialize(playerSkillTransform, playerAugmentedSkillTransform);
        
        PlayerEffectWidget = new PlayerPersistentEffectWidget(playerEffectPrefab, aveOrchestrator, iconsSo, EffectTooltipWidget, uiGraphicsSo);
        PlayerEffectWidget.Initialize(playerEffectsTransform);

        // Registers the FTUE observer with the player effects widget through Attach.
        PlayerEffectWidget.Attach(ftueObserver);

        AwarenessWidget = new AwarenessWidget(postProcessManager, iconDisplayManager, gameState, uiGraphicsSo);
        AwarenessWidget.Initialize(awarenessTransform);

        RoomExitTooltipWidget = new RoomExitTooltipWidget(roomExitTooltipWidgetRt, uiGraphicsSo, iconsSo, roomExitTooltipInstancePrefab, outOfFocusMarksManager, Vector2.zero, Vector2.zero);
    }

    /// <summary>
    /// Creates the validity and error widgets. Call it before CreatePlayerAndTooltipWidgets, which
    /// passes the error widget to the player skill widget.
    /// </summary>
    public void CreateActionTextWidget() {
        ActionValidityWidget = new ActionValidityWidget(actionTextRt, uiGraphicsSo);
        ActionValidityWidget.Initialize(actionTextRt);

        TranspoErrorWidget = new TranspositionErrorWidget();
        TranspoErrorWidget.Initialize(errorWidgetRt);
    }
    
    public void CreateMiniMapWidget(MapManager mapManager) {
        MiniMapWidget = new MiniMapWidget(mapManager, miniMapTransform, miniMapRoomPrefab, miniMapRoomRightLinkPrefab, miniMapRoomTopLinkPrefab, miniMapPlayerIndicatorPrefab, discoveredRoomSprite, uiGraphicsSo, miniMapRoomIcons);
        MiniMapWidget.Initialize(miniMapTransform);
    }

    /// <summary>
    /// Stores the encounter manager that the out-of-combat checks across this class read. Call
    /// CreateButtonWidgets first, since EndTurnExitRoomWidget is passed in here.
    /// </summary>
    public void CreateTurnWidgets(TurnBasedEncounterManager tbe, AudioVisualEventOrchestrator aveOrchestrator) {
        tbeManager = tbe;
        TurnInfoWidget = new TurnInformationWidget(tbe, portraitPrefab, aveOrchestrator, uiGraphicsSo, iconsSo, combatGradientTop, combatGradientBot, EndTurnExitRoomWidget);
        TurnInfoWidget.Initialize(turnInfoGraphicTransform);
    }
    
    public void CreatePatientWidgets(TurnBasedEncounterManager tbe, AudioVisualEventOrchestrator aveOrchestrator, RoomReinforcementManager reinforcementManager, GameState gameState, GameDataDatabase gameDataDb, AudioManager audioManager) {
        ReinforcementWidget = new RoomReinforcementWidget(reinforcementManager);
        ReinforcementWidget.Initialize(reinforcementWidgetRt);
        
        // The patient can be absent; the null-conditional passes null when there is no
        // transposition data.
        PatientStateWidget.Initialize(tbe, uiGraphicsSo, iconsSo, audioManager, gameDataDb, gameState, gameState.transpositionData?.patient);
    }
    
    public void InitializeObjectiveWidget(TranspositionObjectivesManager objectiveManager, GameState gameState) {
        // Unlike most widgets here, this one is found in Awake and only initialized here, not
        // constructed.
        ObjectivesWidget.Initialize(objectiveManager, gameState, uiGraphicsSo, iconsSo, this);
    }

    public void CreateButtonWidgets(TranspositionInputInterpreter inputInterpreter) {
        EndTurnExitRoomWidget = new EndTurnExitRoomWidget(inputInterpreter, uiGraphicsSo);
        EndTurnExitRoomWidget.Initialize(endTurnWidgetTransform);
    }

    public void CreateWaitingWidget() {
        WaitIconWidget = new WaitIconWidget();
        WaitIconWidget.Initialize(waitIconWidgetRt);
    }
    
    // Create the widget fpr each entity in the encounter
    public void CreateEntityWidgets(List<TranspositionEntity> entities) {
        // Replaces every per-entity dictionary with an empty one, so widgets registered before
        // this call are no longer tracked here. Run it before any other entity widget call in an
        // encounter.
        widgetContainers = new Dictionary<IsometricTransform, EntityWidgetContainer>();
        objectiveEntitiesWidgetContainers = new Dictionary<IsometricTransform, EntityWidgetContainer>();
        healthWidgets = new Dictionary<IsometricTransform, HealthWidget>();
        apWidgets = new Dictionary<IsometricTransform, APWidget>();
        actionTextWidgets = new Dictionary<IsometricTransform, ActionTextWidget>();
        aiEffectWidgets = new Dictionary<IsometricTransform, AIPersistentEffectWidget>();
        dialogueWidgets = new Dictionary<IsometricTransform, TranspositionDialogueWidget>();
        unlockConditionWidgets = new Dictionary<IsometricTransform, UnlockConditionWidget>();
        simulationResultWidgets = new Dictionary<IsometricTransform, SimulationResultWidget>();

        widgetContainerToEntity = new Dictionary<EntityWidgetContainer, TranspositionEntity>();

        // Widgets are not instantiated at this step, they are instantiated when the container is displayed on screen
        for (int i = 0; i < entities.Count; i++) {
            var entity = entities[i];
            var entityTransfrom = IsometricWorldManager.Instance.GetEntityTransform(entities[i].EID);
            
            CreateEntityWidgetInternal(entity, entityTransfrom);
        }
    }
    
    /// <summary>
    /// Adds one entity after setup and instantiates its RectTransforms at once, since the bulk
    /// InstantiateDynamicWidgets pass has already run.
    /// </summary>
    public void CreateEntityWidget(TranspositionEntity entity) {
        var entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        
        CreateEntityWidgetInternal(entity, entityTransform);
        
        InstantiateSelectedDynamicWidgets(entity, entityTransform);
    }

    /// <summary>
    /// Builds the container and widget objects for one entity. Dictionary.Add throws if the same
    /// transform is registered twice, so each transform may pass through here only once per
    /// encounter.
    /// </summary>
    private void CreateEntityWidgetInternal(TranspositionEntity entity, IsometricTransform entityTransform) {
        // Uncontrolled entities get no widgets, and team 1 entities get none while out of combat.
        // Every entity that passes this guard is controlled.
        if (!entity.IsControlled || (tbeManager.IsOutOfCombat && entity.Team == 1)) {
            return;
        }
        
        // An objective gets two containers: its own floating one for action text, dialogue and
        // simulation widgets, and the shared boss container for health, instants and effects.
        if (entity.IsObjective) {
            // Instantiate widget container
            var cgGo = Instantiate(dynamicWidgetContainer, dynamicWidgetParent);
            // Names the container after the entity Id and numeric EID so it can be found in the
            // hierarchy.
            cgGo.name = entity.Id + "_" + entity.EID.Value;
            var cg = cgGo.GetComponent<CanvasGroup>();

            // Add to objective mapping
            var widgetCntr = new EntityWidgetContainer(cg);
            objectiveEntitiesWidgetContainers.Add(entityTransform, widgetCntr);
            
            // Prepare widget container for the boss health widget to stay on screen
            EntityWidgetContainer bossWidgetCntr = new EntityWidgetContainer(bossCg);
            // Starts the boss group at the settings' inactive opacity, the same value
            // ToggleEntityWidgetCg restores when no activity is left.
            bossWidgetCntr.cg.alpha = gameState.settingsState.inactiveEntityWidgetOpacity;
            
            // Add to mapping
            widgetContainers.Add(entityTransform, bossWidgetCntr);
        } else {
            // Instantiate widget container
            var cgGo = Instantiate(dynamicWidgetContainer, dynamicWidgetParent);
            cgGo.name = entity.Id + "_" + entity.EID.Value;
            var cg = cgGo.GetComponent<CanvasGroup>();

            // Add to mapping
            var widgetCntr = new EntityWidgetContainer(cg);
            widgetCntr.cg.alpha = gameState.settingsState.inactiveEntityWidgetOpacity;
            widgetContainers.Add(entityTransform, widgetCntr);
            widgetContainerToEntity.Add(widgetCntr, entity);
        }
        
        // The player is excluded here because its health, AP and effects live in the dedicated
        // Player widgets; the Update methods below fall back to those when a lookup misses.
        if (entity.EID != PlayerEntityAccessor.Instance.GetPlayerEid()) {
            // Let the player know about friendlies and hostiles, no need to know about neutrals
            if (entity.Team == 0 || !tbeManager.IsOutOfCombat) {
                var healthWidget = new HealthWidget(entity, entityTransform, entity.IsObjective, entity.EID == PatientEntityManager.Instance.GetPatientId(), uiGraphicsSo, this);
                healthWidgets.Add(entityTransform, healthWidget);
                
                var effectWidget = new AIPersistentEffectWidget(entity.IsObjective ? aiEffectPrefabObjective : aiEffectPrefab, entityTransform, entity, iconsSo, uiGraphicsSo, this, EffectTooltipWidget, entity.IsObjective);
                aiEffectWidgets.Add(entityTransform, effectWidget);

                if (entity.IsControlled) {
                    // The objective flag picks which instants template the AP widget uses.
                    var apWidget = new APWidget((TranspositionActor) entity, entityTransform, entity.IsObjective ? instantsObjectTemplatePrefabObjective : instantsObjectTemplatePrefab, uiGraphicsSo, iconsSo, entity.IsObjective, this, objectivesManager);
                    apWidgets.Add(entityTransform, apWidget);
                }
            }
        }

        // The player reaches this block too, so it also gets action text, dialogue and simulation
        // widgets.
        if (entity.IsControlled) {
            var actionTextWidget = new ActionTextWidget((TranspositionActor) entity, entityTransform, uiGraphicsSo);
            actionTextWidgets.Add(entityTransform, actionTextWidget);
            
            var dialogueWidget = new TranspositionDialogueWidget(entity, entityTransform, uiGraphicsSo, this);
            dialogueWidgets.Add(entityTransform, dialogueWidget);
            
            var simulationResultWidget = new SimulationResultWidget(entity, entityTransform, uiGraphicsSo, iconsSo, combatSimulationTextTemplate);
            simulationResultWidgets.Add(entityTransform, simulationResultWidget);
        }
    }

    /// <summary>
    /// Creates and parents the RectTransform of every registered widget. Call it once after
    /// CreateEntityWidgets.
    /// </summary>
    public void InstantiateDynamicWidgets() {
        // Widgets that only need elite scaling are parented by their respective entity widget container 
        foreach (var entityTransform in apWidgets.Keys) {
            var widget = apWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);
            // For objectives this container is the boss group, so the boss RectTransform returned
            // by InstantiateDynamicWidget is reparented under bossCg.
            widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            widget.Initialize(widgetRt);
            // AP widgets get an extra entity initialization after their RectTransform is assigned.
            widget.InitializeEntity();
        }
        WLog.Log("Instantiating dynamic widgets", WLog.LogLevel.fundamental);
        foreach (var entityTransform in healthWidgets.Keys) {
            HealthWidget widget = healthWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);
            widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            widget.Initialize(widgetRt);
        }
        foreach (var entityTransform in aiEffectWidgets.Keys) {
            var widget = aiEffectWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);
            widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            widget.Initialize(widgetRt);
        }

        foreach (var entityTransform in actionTextWidgets.Keys) {
            var widget = actionTextWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);

            // Floating widgets of objectives go into the objective's own container rather than the
            // boss group.
            if (!widget.IsObjectiveEntity) {
                widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            }
            else {
                widgetRt.SetParent(objectiveEntitiesWidgetContainers[entityTransform].cg.transform);
            }
            
            widget.Initialize(widgetRt);
        }

        foreach (var entityTransform in dialogueWidgets.Keys) {
            var widget = dialogueWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);
            
            if (!widget.IsObjectiveEntity) {
                widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            }
            else {
                widgetRt.SetParent(objectiveEntitiesWidgetContainers[entityTransform].cg.transform);
            }
            
            widget.Initialize(widgetRt);
        }

        foreach (var entityTransform in unlockConditionWidgets.Keys) {
            var widget = unlockConditionWidgets[entityTransform];
            // Unlock condition widgets are not re-parented, so they stay wherever
            // InstantiateDynamicWidget put them.
            var widgetRt = InstantiateDynamicWidget(widget);
            widget.Initialize(widgetRt);
        }
        
        foreach (var entityTransform in simulationResultWidgets.Keys) {
            var widget = simulationResultWidgets[entityTransform];
            var widgetRt = InstantiateDynamicWidget(widget);

            if (!widget.IsObjectiveEntity) {
                widgetRt.SetParent(widgetContainers[entityTransform].cg.transform);
            }
            else {
                widgetRt.SetParent(objectiveEntitiesWidgetContainers[entityTransform].cg.transform);
            }
            
            widget.Initialize(widgetRt);
        }
    }
    
    /// <summary>
    /// Per-entity version of InstantiateDynamicWidgets. Each step is guarded by ContainsKey because
    /// CreateEntityWidgetInternal may have skipped any widget type for this entity.
    /// </summary>
    public void InstantiateSelectedDynamicWidgets(TranspositionEntity e, IsometricTransform t) {
        if (e.IsControlled) {
            if (apWidgets.ContainsKey(t)) {
                var widget = apWidgets[t];
                var widgetRt = InstantiateDynamicWidget(widget);
                widgetRt.SetParent(widgetContainers[t].cg.transform);
                widget.Initialize(widgetRt);
                widget.InitializeEntity();
            }
        }
        
        if (healthWidgets.ContainsKey(t)) {
            var widget = healthWidgets[t];
            var widgetRt = InstantiateDynamicWidget(widget);
            widgetRt.SetParent(widgetContainers[t].cg.transform);
            widget.Initialize(widgetRt);
        }

        if (simulationResultWidgets.ContainsKey(t)) {
            var widget = simulationResultWidgets[t];
            var widgetRt = InstantiateDynamicWidget(widget);
            
            // This branch reads the entity's IsObjective, whereas the bulk pass reads the widget's
            // IsObjectiveEntity flag.
            if (!e.IsObjective) {
                widgetRt.SetParent(widgetContainers[t].cg.transform);
            }
            else {
                widgetRt.SetParent(objectiveEntitiesWidgetContainers[t].cg.transform);
            }
            
            widget.Initialize(widgetRt);
        }
        
        if (aiEffectWidgets.ContainsKey(t)) {
            var widget = aiEffectWidgets[t];
            var widgetRt = InstantiateDynamicWidget(widget);
            widgetRt.SetParent(widgetContainers[t].cg.transform);
            widget.Initialize(widgetRt);
        }

        if (e.IsControlled) {
            if (actionTextWidgets.ContainsKey(t)) {
                var widget = actionTextWidgets[t];
                var widgetRt = InstantiateDynamicWidget(widget);
            
                if (!e.IsObjective) {
                    widgetRt.SetParent(widgetContainers[t].cg.transform);
                }
                else {
                    widgetRt.SetParent(objectiveEntitiesWidgetContainers[t].cg.transform);
                }
                
                widget.Initialize(widgetRt);
            }

            if (dialogueWidgets.ContainsKey(t)) {
                var widget = dialogueWidgets[t];
                var widgetRt = InstantiateDynamicWidget(widget);
            
                if (!e.IsObjective) {
                    widgetRt.SetParent(widgetContainers[t].cg.transform);
                }
                else {
                    widgetRt.SetParent(objectiveEntitiesWidgetContainers[t].cg.transform);
                }
                
                widget.Initialize(widgetRt);
            }
        }

        if (unlockConditionWidgets.ContainsKey(t)) {
            var widget = unlockConditionWidgets[t];
            var widgetRt = InstantiateDynamicWidget(widget);
            // The unlock widget object is named after the entity Id and EID so it can be found in
            // the hierarchy.
            widgetRt.gameObject.name = e.Id + "_" + e.EID.Value + "_UnlockConditionWidget";
            widget.Initialize(widgetRt);
        }
    }
    
    public void UpdateInstantsWidget(TranspositionActor entity) {
        // AP display is frozen for dead entities and while out of combat.
        if (entity.IsDead || tbeManager.IsOutOfCombat) return;
        
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        
        // A lookup miss falls through to the player widget. The IDs are compared by their Value
        // fields, and any other entity without a widget is ignored.
        if (apWidgets != null && apWidgets.ContainsKey(et)) {
            apWidgets[et].Update(entity);
        } else {
            if (entity.EID.Value == PlayerEntityAccessor.Instance.GetPlayerEid().Value) {
                PlayerAPWidget.Update();
            }
        }
    }

    /// <summary>
    /// The optional flag is passed through to the entity widget only; the player effects widget
    /// gets just the entity.
    /// </summary>
    public void UpdateEffectsWidget(TranspositionEntity entity, bool discrete = false) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);

        if (aiEffectWidgets != null && aiEffectWidgets.ContainsKey(et)) {
            aiEffectWidgets[et].UpdateEffects(entity, discrete);
        } else {
            // This path compares EntityIDs directly rather than their Value fields.
            if (entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid()) {
                PlayerEffectWidget.UpdateEffects(entity);
            }
        }
    }

    /// <summary>
    /// Previews an action's AP cost on both the player AP widget and the patient state widget.
    /// </summary>
    public void UpdatePlayerAPRaycast(Action action) {
        if (tbeManager.IsOutOfCombat) return;
            
        PlayerAPWidget.UpdateRaycast(action);
        TranspositionPatientState.Instance.UpdateWidgetApRaycast(action.APCost);
    }

    public void HidePlayerAPRaycast() {
        PlayerAPWidget?.HideRaycast();
        // Passing 0 clears the patient widget's AP preview.
        TranspositionPatientState.Instance.UpdateWidgetApRaycast(0);
    }
    
    /// <summary>
    /// Ignored while out of combat, where the player skill widget is not updated.
    /// </summary>
    public void UpdatePlayerSkillWidget(Skill skill, bool isPing = false, bool limitedFeedback = false) {
        if (tbeManager.IsOutOfCombat) return;
        
        PlayerSkillWidget.Update(skill, isPing, limitedFeedback);
    }
    
    public void UpdatePlayerSkillWidget() {
        PlayerSkillWidget.UpdateAll();
    }

    /// <summary>
    /// Scrambled entities are skipped so their hidden widgets, see SetWidgetsScrambled, are not
    /// shown again.
    /// </summary>
    public void ToggleEntityBaseWidgets(TranspositionEntity entity, bool state) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (et == null || entity.StatusComponent.ScrambledValue) return;
        
        if (healthWidgets != null && healthWidgets.ContainsKey(et)) {
            healthWidgets[et].ToggleDisplay(state);
        }
        
        if (apWidgets != null && apWidgets.ContainsKey(et)) {
            apWidgets[et].ToggleDisplay(state);
        }
        
        if (aiEffectWidgets != null && aiEffectWidgets.ContainsKey(et)) {
            aiEffectWidgets[et].ToggleDisplay(state);
        }
    }
    
    /// <summary>
    /// Out of combat, or when no floating widget exists, only the player's health is refreshed,
    /// through PlayerHealthWidget; other entities' changes are not shown.
    /// </summary>
    public void UpdateHealthWidget(TranspositionEntity entity, bool discrete = false) {
        if (!entity.IsControlled) return;
        
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        
        if (!tbeManager.IsOutOfCombat && healthWidgets != null && healthWidgets.ContainsKey(et)) {
            healthWidgets[et].Update(entity, discrete);
        }
        else {
            if (entity.EID.Value == PlayerEntityAccessor.Instance.GetPlayerEid().Value) {
                PlayerHealthWidget.Update(entity);
            }
        }
    }
    
    /// <summary>
    /// This overload skips out-of-combat calls, while the InteractionAction overload below has no
    /// such guard.
    /// </summary>
    public void ShowActionTextWidget(TranspositionActor entity, SkillAction action, bool isDelayed) {
        if (tbeManager.IsOutOfCombat) return;

        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (actionTextWidgets != null && actionTextWidgets.ContainsKey(et)) {
            actionTextWidgets[et].DisplayActionText(action, isDelayed);
        }
    }
    
    /// <summary>
    /// Dead casters are skipped as well as out-of-combat calls.
    /// </summary>
    public void HideActionTextWidgetOnCast(TranspositionActor entity) {
        if (tbeManager.IsOutOfCombat || entity.IsDead) return;

        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (actionTextWidgets != null && actionTextWidgets.ContainsKey(et)) {
            actionTextWidgets[et].HideOnCast();
        }
    }
    
    public void ShowActionTextWidget(TranspositionActor entity, InteractionAction action) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (actionTextWidgets != null && actionTextWidgets.ContainsKey(et)) {
            actionTextWidgets[et].DisplayActionText(action);
        }
    }

    public void HideActionTextWidget(TranspositionActor entity) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (actionTextWidgets != null && actionTextWidgets.ContainsKey(et)) {
            actionTextWidgets[et].HideActionText();
        }
    }
    
    /// <summary>
    /// The callback goes to the dialogue widget; when the entity has no dialogue widget a warning
    /// is logged and the callback is not invoked here.
    /// </summary>
    public void ShowDialogueWidget(TranspositionEntity entity, TranspositionDialogue dialogue, System.Action callback = null) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (dialogueWidgets != null && dialogueWidgets.ContainsKey(et)) {
            dialogueWidgets[et].Display(dialogue, callback);
        } else {
            WLog.LogWarning("Trying to access widget for an entity that doesn't have one", WLog.LogLevel.fundamental);
        }
    }

    public void HideDialogueWidget(TranspositionEntity entity) {
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (dialogueWidgets != null && dialogueWidgets.ContainsKey(et)) {
            dialogueWidgets[et].Hide();
        }
    }

    public void HideAllDialogueWidgets() {
        if (dialogueWidgets == null) return;
        
        foreach (var dialogueWidget in dialogueWidgets.Values) {
            dialogueWidget.Hide();
        }
    }

    /// <summary>
    /// Elite targets have the validity widget scaled by the elite factor, others by 1. With no
    /// target the previous factor stays.
    /// </summary>
    public void DisplayActionValidityWidget(Action action, TranspositionEntity targetEntity, bool isOutOfCombat, bool isConfirmation, float heightOffset = 0f) {
        ActionValidityWidget.Update(action, targetEntity, isOutOfCombat, isConfirmation, heightOffset);
        if (targetEntity != null) {
            ActionValidityWidget?.SetScaleFactor(targetEntity.IsElite ? uiGraphicsSo.eliteEnemyWidgetScaling : 1f);
        }
    }

    /// <summary>
    /// Both flags are passed straight to the widget's Hide.
    /// </summary>
    public void HideActionValidityWidget(bool animateOut = false, bool overrideHideRoutine = false) {
        ActionValidityWidget.Hide(animateOut, overrideHideRoutine);
    }

    public void HideEntityTooltipWidget() {
        _entityTooltip?.Hide();
    }

    public void HideTileTooltipWidget() {
        if (TileTooltipWidget != null) {
            TileTooltipWidget.ToggleTooltip(false);
        }
    }
    
    public void UpdatePortraits() {
        TurnInfoWidget.UpdatePortraits();
    }
    
    public void PortraitDeathFeedback(EntityID id) {
        TurnInfoWidget.DeathFeedback(id);
    }

    public void UpdateTurnDisplay() {
        TurnInfoWidget.UpdateTurn();
    }
    
    public void UpdateTurnInfoRoom() {
        TurnInfoWidget.UpdateRoom();
    }

    public void UpdateReinforcementWidgetRoom() {
        ReinforcementWidget.UpdateRoom();
    }

    public void UpdateEntityTooltipWidget(TranspositionEntity entity) {
        if (DebugParameters.Instance.HideEntityTooltip) return;

        // The final true is passed to DisplayTooltip along with the fixed anchor position.
        _entityTooltip?.DisplayTooltip(entity, ENTITY_TOOLTIP_POS, true);
    }

    public void OnToggleMenuButtonClick() {
        // Each button handler goes through the input interpreter with a named command rather than
        // acting directly, so these buttons follow the same path as the matching input.
        inputInterpreter.InterpretInput("Pause");
    }

    public void OnToggleCombatLogButtonClick() {
        inputInterpreter.InterpretInput("Combat log");
    }

    public void AwakeningButtonOnPointerEnter() {
        // The awakening button does nothing on hover, exit or click until the named progression
        // unlock is completed.
        if (!gameState.progressionState.progressionUnlocks.HasCompleted("Awareness skill enhance")) return;
        awakeningTooltip.SetActive(true);
        // Resets the icon scale before the pulse starts so the pulse begins from a known size.
        awarenessIcon.transform.localScale = Vector3.one;
        awarenessIconPulse.enabled = true;
    }
    
    public void AwakeningButtonOnPointerExit() {
        if (!gameState.progressionState.progressionUnlocks.HasCompleted("Awareness skill enhance")) return;
        awakeningTooltip.SetActive(false);
        awarenessIconPulse.enabled = false;
        // Resets scale after disabling the pulse so the icon does not stay at a mid-pulse size.
        awarenessIcon.transform.localScale = Vector3.one;
    }
    
    public void AwakeningButtonOnClick() {
        if (!gameState.progressionState.progressionUnlocks.HasCompleted("Awareness skill enhance")) return;
        inputInterpreter.InterpretInput("Awake skill");
    }

    public void OnToggleTransposerLogButtonClick() {
        inputInterpreter.InterpretInput("Transposer log");
    }

    public void OnToggleGlossaryButtonClick() {
        inputInterpreter.InterpretInput("Glossary");
    }

    public void OnToggleInventoryButtonClick() {
        inputInterpreter.InterpretInput("Inventory");
    }

    public void OnToggleCenterCameraButtonClick() {
        inputInterpreter.InterpretInput("Center camera");
    }
    
    public void OnToggleDetailsButtonClick() {
        inputInterpreter.InterpretInput("Details toggle");
    }

    /// <summary>
    /// Turns details on or off in every details-aware widget, and does nothing at all when the
    /// entity tooltip is hidden by the debug flag.
    /// </summary>
    public void ToggleDetailsMode(bool on) {
        if (DebugParameters.Instance.HideEntityTooltip) return;

        _entityTooltip?.SetDisplayDetails(on);
        AwarenessWidget.ToggleDetails(on);
        TurnInfoWidget.ToggleAllPortraitDetails(on);
        PlayerSkillWidget.ToggleDetails(on);
        
        // Uses the default duration -1, so the details activity keeps each container fully opaque
        // until details are turned off.
        foreach (TranspositionActor actor in tbeManager.EntitiesInTurnOrder) {
            ToggleEntityWidgetCg(actor, EntityWidgetContainer.EntityActivity.detailsOn, on);
        }
    }

    /// <summary>
    /// Switches the awakening look: pupil icon and VFX on, awareness count hidden, or the reverse.
    /// </summary>
    public void ToggleAwakeningMode(bool isOn) {
        // Tooltip style
        PlayerSkillWidget.ToggleAwakening(isOn);

        // Icon
        awakeningIconPupil.gameObject.SetActive(isOn);

        // VFX
        awakenVfx.SetActive(isOn);

        // Text
        awarenessCountTm.gameObject.SetActive(!isOn);
    }
    
    #endregion
    
    #region Widget Destructors

    /// <summary>
    /// Destroys and unregisters every widget bound to a transform. Each dictionary is checked for
    /// null because this may be called before CreateEntityWidgets.
    /// </summary>
    public void DestroyDynamicWidgets(IsometricTransform transform, bool isEntityDestruction = true) {
        if (transform == null) {
            WLog.LogError("Trying to destroy dynamic widgets for a null transform", WLog.LogLevel.fundamental);
            return;
        }
        
        if (healthWidgets != null && healthWidgets.ContainsKey(transform)) {
            healthWidgets[transform].DestroyWidget();
            healthWidgets.Remove(transform);
        }

        if (apWidgets != null && apWidgets.ContainsKey(transform)) {
            apWidgets[transform].DestroyWidget();
            apWidgets.Remove(transform);
        }

        if (simulationResultWidgets != null && simulationResultWidgets.ContainsKey(transform)) {
            simulationResultWidgets[transform].DestroyWidget();
            simulationResultWidgets.Remove(transform);
        }

        if (actionTextWidgets != null && actionTextWidgets.ContainsKey(transform)) {
            actionTextWidgets[transform].DestroyWidget();
            actionTextWidgets.Remove(transform);
        }

        if (aiEffectWidgets != null && aiEffectWidgets.ContainsKey(transform)) {
            aiEffectWidgets[transform].DestroyWidget();
            aiEffectWidgets.Remove(transform);
        }

        if (dialogueWidgets != null && dialogueWidgets.ContainsKey(transform)) {
            dialogueWidgets[transform].DestroyWidget();
            dialogueWidgets.Remove(transform);
        }

        // For an objective this entry wraps bossCg, so this destroys the boss canvas group's
        // GameObject.
        if (widgetContainers != null && widgetContainers.ContainsKey(transform)) {
            Destroy(widgetContainers[transform].cg.gameObject);
            widgetContainers.Remove(transform);
        }

        if (objectiveEntitiesWidgetContainers != null && objectiveEntitiesWidgetContainers.ContainsKey(transform)) {
            Destroy(objectiveEntitiesWidgetContainers[transform].cg.gameObject);
            objectiveEntitiesWidgetContainers.Remove(transform);
        }

        // When isEntityDestruction is false the unlock condition widget is kept while the entity's
        // other widgets go.
        if (isEntityDestruction && unlockConditionWidgets != null && unlockConditionWidgets.ContainsKey(transform)) {
            unlockConditionWidgets[transform].DestroyWidget();
            unlockConditionWidgets.Remove(transform);
        }
    }
    /// <summary>
    /// Fades only the entry in widgetContainers. For objectives that is the boss group, not the
    /// floating objective container.
    /// </summary>
    public void FadeDynamicWidgets(IsometricTransform transform, float targetValue, float dur) {
        if (widgetContainers != null && widgetContainers.ContainsKey(transform)) {
            var cg = widgetContainers[transform].cg;
            // A positive duration tweens alpha with DOTween; zero or negative sets it immediately.
            // Later ToggleEntityWidgetCg calls can still overwrite this alpha.
            if (dur > 0) {
                cg.DOFade(targetValue, dur);
            }
            else {
                cg.alpha = targetValue;
            }
        } else {
            WLog.Log("Trying to fade widget container for an entity that doesn't have one", WLog.LogLevel.fundamental);
        }
    }
    
    #endregion

    #region Private Methods
    /// <summary>
    /// Chooses the RectTransform for a widget by its Type string. Objectives reuse the fixed boss
    /// RectTransforms for health, instants and effects; every other case clones a prefab. An
    /// unknown type is logged and null is returned.
    /// </summary>
    private RectTransform InstantiateDynamicWidget(EntityBoundWidget widget) {
        RectTransform rt = null;
        
        switch (widget.Type) {
            case "Health widget":
                rt = widget.IsObjectiveEntity ? bossHealthRt : Instantiate(hpWidgetPrefab).GetComponent<RectTransform>();
                break;
            case "Instants widget":
                rt = widget.IsObjectiveEntity ? bossInstantsRt : Instantiate(instantsWidgetPrefab).GetComponent<RectTransform>();
                break;
            case "Action text widget":
                rt = Instantiate(actionTextPrefab).GetComponent<RectTransform>();
                break;
            case "Simulation widget":
                rt = Instantiate(simulationResultWidgetPrefab).GetComponent<RectTransform>();
                break;
            case "Effect widget":
                rt = widget.IsObjectiveEntity ? bossEffectsRt : Instantiate(effectsWidgetPrefab).GetComponent<RectTransform>();
                break;
            case "Dialogue widget":
                rt = Instantiate(dialogueWidgetPrefab).GetComponent<RectTransform>();
                break;
            case "Unlock condition widget":
                rt = Instantiate(unlockConditionWidgetPrefab).GetComponent<RectTransform>();
                break;
            default:
                WLog.LogError("Unknown widget type cannot be instantiated", WLog.LogLevel.fundamental);
                break;
        }
        
        // Widgets that only need to scale according to the level elite or not are parented via the world to screen pos to a new GO
        // This allows them to scale and disappear as a batch with the entity widget container in the world overlay depending on the camera
        if (rt != null && !widget.IsObjectiveEntity) {
            // Non-objective widgets start under the shared dynamic parent; callers then move most
            // of them into their entity container.
            rt.SetParent(dynamicWidgetParent);
        }

        return rt;
    }

    public CanvasGroup GetBossCg()
    {
        return bossCg;
    }

    public TextMeshProUGUI GetBossNameTextMesh()
    {
        return bossNameTextMesh;
    }

    /// <summary>
    /// Returns null when the entity has no unlock condition widget. The dictionary must already
    /// exist, which CreateEntityWidgets ensures.
    /// </summary>
    public UnlockConditionWidget GetEntityUnlockConditionWidget(EntityID eid) {
        var t = IsometricWorldManager.Instance.GetEntityTransform(eid);

        if (!unlockConditionWidgets.ContainsKey(t)) {
            return null;
        }
        
        return unlockConditionWidgets[t];
    }

    public void ToggleIsWaiting(bool isWaiting)
    {
        // Returns early when the state does not change, so the wait icon and skill widget refresh
        // only on a real transition; also ignored before the wait widget and encounter manager
        // exist.
        if (WaitIconWidget == null || tbeManager == null || _isWaiting == isWaiting) return;
        
        _isWaiting = isWaiting;

        if (isWaiting) {
            WaitIconWidget.ToggleDisplay(true);
            // Skill availability is refreshed on both entering and leaving the waiting state, but
            // only in combat.
            if (!tbeManager.IsOutOfCombat) {
                PlayerSkillWidget.UpdateAll();
            }
        }
        else {
            WaitIconWidget.ToggleDisplay(false);
            if (!tbeManager.IsOutOfCombat) {
                PlayerSkillWidget.UpdateAll();
            }
        }
    }
    
    /// <summary>
    /// Last state applied by ToggleIsWaiting, used to drop repeated calls with the same value.
    /// </summary>
    private bool _isWaiting;
    
    /// <summary>
    /// Scrambling hides the AP and effect widgets, and the health widget too except for objectives,
    /// whose health stays in the boss HUD; state false shows them again.
    /// </summary>
    public void SetWidgetsScrambled(TranspositionEntity entity, bool state)
    {
        var entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        
        if (apWidgets.ContainsKey(entityTransform)) {
            apWidgets[entityTransform].ToggleDisplay(!state);
        }
        
        if (aiEffectWidgets.ContainsKey(entityTransform)) {
            aiEffectWidgets[entityTransform].ToggleDisplay(!state);
        }
        
        if (!entity.IsObjective && healthWidgets.ContainsKey(entityTransform) ) {
            healthWidgets[entityTransform].ToggleDisplay(!state);
        }
    }
    
    /// <summary>
    /// For each affected, living, visible entity, passes the worst and best predicted outcomes to
    /// its widgets, using null for any side with no entry.
    /// </summary>
    public void DisplaySkillResult(SkillSimulationResult skillResult) {
        foreach (EntityID eid in skillResult.GetAffectedEntities()) {
            TranspositionEntity e = tbeManager.GetEntity(eid);
            
            if (e == null || e.IsDead || e.StatusComponent.InvisibleValue) continue;
            
            IsometricTransform t = IsometricWorldManager.Instance.GetEntityTransform(eid);
            
            if (healthWidgets.ContainsKey(t)) {
                // The health widget shows the preview whether or not the skill preview setting is
                // on.
                healthWidgets[t].DisplaySimulationResult(skillResult.WorstResult.ContainsKey(eid) ? skillResult.WorstResult[eid] : null, skillResult.BestResult.ContainsKey(eid) ? skillResult.BestResult[eid] : null);
            }
            
            // With previews enabled the container gains the skillResult activity with duration -1,
            // so it stays opaque until HideSkillResult or HideAllSkillResults removes it.
            if (gameState.settingsState.skillPreviewEnabled) {
                ToggleEntityWidgetCg(e, EntityWidgetContainer.EntityActivity.skillResult, true);
                if (simulationResultWidgets.ContainsKey(t)) {
                    simulationResultWidgets[t].DisplaySimulationResult(skillResult.WorstResult.ContainsKey(eid) ? skillResult.WorstResult[eid] : null, skillResult.BestResult.ContainsKey(eid) ? skillResult.BestResult[eid] : null);
                }
            }
        }
    }

    /// <summary>
    /// Reverses DisplaySkillResult for the same entities. Dead or invisible ones are skipped, so
    /// their skillResult activity is not cleared here.
    /// </summary>
    public void HideSkillResult(SkillSimulationResult skillSimulationResult) {
        foreach (EntityID eid in skillSimulationResult.GetAffectedEntities()) {
            TranspositionEntity e = tbeManager.GetEntity(eid);
            if (e == null || e.IsDead || e.StatusComponent.InvisibleValue) continue;
            
            ToggleEntityWidgetCg(e, EntityWidgetContainer.EntityActivity.skillResult, false);
            
            IsometricTransform t = IsometricWorldManager.Instance.GetEntityTransform(eid);
            if (simulationResultWidgets.ContainsKey(t)) {
                simulationResultWidgets[t].HideSimulationResult();
            }

            if (healthWidgets.ContainsKey(t)) {
                healthWidgets[t].HideSimulationResult();
            }
        }
    }

    /// <summary>
    /// Clears previews for every entity in turn order, not only those in one simulation result.
    /// </summary>
    public void HideAllSkillResults() {
        foreach (TranspositionEntity e in tbeManager.EntitiesInTurnOrder) {
            if (e == null || e.IsDead || e.StatusComponent.InvisibleValue) continue;
            
            ToggleEntityWidgetCg(e, EntityWidgetContainer.EntityActivity.skillResult, false);
            
            IsometricTransform t = IsometricWorldManager.Instance.GetEntityTransform(e.EID);
            if (simulationResultWidgets.ContainsKey(t)) {
                simulationResultWidgets[t].HideSimulationResult();
            }

            if (healthWidgets.ContainsKey(t)) {
                healthWidgets[t].HideSimulationResult();
            }
        }
    }

    /// <summary>
    /// Applies the same activity toggle to each entity in the list; duration -1 means no timeout.
    /// </summary>
    public void ToggleEntitiesWidgetCg(List<TranspositionEntity> entities, EntityWidgetContainer.EntityActivity activityType, bool state, float duration = -1f) {
        foreach (TranspositionEntity e in entities) {
            ToggleEntityWidgetCg(e, activityType, state, duration);
        }
    }

    /// <summary>
    /// Routes to the right container. The widgetContainers check also covers objectives, because
    /// both of their containers are added together in CreateEntityWidgetInternal.
    /// </summary>
    public void ToggleEntityWidgetCg(TranspositionEntity entity, EntityWidgetContainer.EntityActivity activityType, bool state, float duration = -1f) {
        if (entity == null || entity.IsNoTransformEntity) return;
        
        var et = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        if (et == null) return; 
        
        if (!widgetContainers.ContainsKey(et)) return;

        if (!entity.IsObjective) {
            var cnt = widgetContainers[et];
            ToggleEntityWidgetCg(cnt, activityType, state, duration);
        }
        // If it is a widget container for an objective
        else {
            var cnt = objectiveEntitiesWidgetContainers[et];
            ToggleEntityWidgetCg(cnt, activityType, state, duration);
        }
    }
    
    /// <summary>
    /// Tracks why a container is shown through activityDict, where each activity maps to a
    /// remaining time or -1. Opacity follows from that set: 1 while any activity is present, the
    /// inactive opacity when none is, and 0 while invisible is among them.
    /// </summary>
    private void ToggleEntityWidgetCg(EntityWidgetContainer container, EntityWidgetContainer.EntityActivity activityType, bool state, float duration = -1f) {
        CanvasGroup cg = container.cg;
        bool containsActivity = container.activityDict.ContainsKey(activityType);
        // Computed before the dictionary changes: true when invisible is being switched on, or
        // when another activity changes while invisible is already present.
        bool invisActivityToggled = (activityType == EntityWidgetContainer.EntityActivity.invisible & state) || (activityType != EntityWidgetContainer.EntityActivity.invisible && container.activityDict.ContainsKey(EntityWidgetContainer.EntityActivity.invisible));
    
        if (!state & containsActivity) {
            container.activityDict.Remove(activityType);
            if (activityType == EntityWidgetContainer.EntityActivity.invisible) {
                // Removing invisible restores full alpha; the checks below then lower it to the
                // inactive opacity if nothing else is active.
                cg.alpha = 1f;
            }
        } else if (state) {
            // Moves the container last among its siblings so it draws above other entity
            // containers.
            cg.transform.SetAsLastSibling();
            if (containsActivity) {
                var curDur = container.activityDict[activityType];
                // Any duration other than -1 replaces the stored timer, and -1 never does. For
                // example stored 5 with new 2 becomes 2, stored -1 with new 3 becomes 3, and
                // stored 3 with new -1 stays 3.
                if (curDur != -1f && curDur < duration || duration != -1f) {
                    container.activityDict[activityType] = duration;
                }
            } else {
                // The first activity lifts the container from inactive opacity to full alpha.
                if (container.activityDict.Count == 0) {
                    cg.alpha = 1f;
                }

                container.activityDict.Add(activityType, duration);
            }
        }

        // No activity left means the container is idle, so it returns to the configured inactive
        // opacity.
        if (container.activityDict.Count == 0) {
            cg.alpha = gameState.settingsState.inactiveEntityWidgetOpacity;
        }
        
        // If the entity was invisible, keep the container invisible, but don't remove from the dictionary, when another activityType is changed
        if (invisActivityToggled) {
            cg.alpha = 0;
        }
    }

    public void DisplayEntityInspectionWidget(TranspositionEntity entity) {
        // Inspection is suppressed while a turn-order portrait is hovered, and for scrambled
        // entities just below.
        if (TurnInfoWidget.IsAPortraitHovered()) return; 
        
        // case 5273 : scrambled for confused enemies
        if (entity.StatusComponent.ScrambledValue) return; 
        
        inspectEntityWidget.Display(entity);
    }
    
    /// <summary>
    /// Wires every menu to its dependencies and registers observers through Attach. It uses
    /// EffectTooltipWidget and iconsSo, so it must run after CreatePlayerAndTooltipWidgets and
    /// PlugDependencies.
    /// </summary>
    public void InitializeMenus(TurnBasedEncounterManager tbeManager, GameState gameState, DescriptionParser descriptionParser, GameDataDatabase gameDataDb, EffectInterpreter effectInterpreter, TranspositionRewardSO transpositionRewardSo, ProceduralGenerationScriptableObject proceduralGenerationSo, AudioVisualEventOrchestrator aveo, MapManager mapManager, AudioManager audioManager, PatientStabilityManager patientStabilityManager, ObjectivesManager objectivesManager, DeathManager deathManager) {
        transpositionInventoryUi.Initialize(gameState, descriptionParser, gameDataDb, victoryMenu, iconsSo, audioManager);
        transpositionInventoryUi.Attach(aveo);
        transpositionInventoryUi.Attach(ftueObserver);
        transpositionInventoryUi.Attach(objectivesManager);
        
        victoryMenu.Initialize(tbeManager, transpositionInventoryUi, gameState, gameDataDb, iconsSo, audioManager, roomCompletionRewardPanel);
        victoryMenu.Attach(objectivesManager);
        victoryMenu.Attach(ftueObserver);
        
        deathPanel.Initialize(gameState, gameDataDb, effectInterpreter, tbeManager, transpositionInventoryUi.simpleItemTooltip, iconsSo, uiGraphicsSo, transpositionInventoryUi, this, audioManager, deathManager, mapManager);
        deathPanel.Attach(aveo);
        roomCompletionRewardPanel.Initialize(gameState, gameDataDb, transpositionInventoryUi, effectInterpreter, uiGraphicsSo, transpositionRewardSo, proceduralGenerationSo, mapManager, patientStabilityManager);
        roomCompletionRewardPanel.Attach(aveo);
        inspectEntityWidget.Initialize(transposerLogManager, uiGraphicsSo, aveo, EffectTooltipWidget, iconsSo, cameraMovementManager, gameDataDb, proceduralGenerationSo, gameState);
        merchantMenu.Initialize();
        objectiveClosureMenu.Initialize(gameState, postProcessManager, audioManager);
        objectiveClosureMenu.Attach(aveo);
    }

    public void DisplayFailure() {
        victoryMenu.DisplayFailure();
    }

    public void DisplayVictoryMenu() {
        victoryMenu.Display();
    }
    
    public VictoryMenu GetVictoryMenu() {
        return victoryMenu;
    }

    public void TogglePauseMenu() {
        // Pausing is blocked while input is locked at HARD_LOCKED or higher.
        if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED) return;
        
        // The pause menu is looked up on first use and cached; the Unity null check also triggers
        // a new lookup if the cached object was destroyed.
        if (!pauseMenu) {
            pauseMenu = FindObjectOfType<PauseMenu>();
        }
        
        pauseMenu.Toggle();
    }
    
    public EndTurnConfirmationPopup GetEndTurnConfirmationPopup() {
        return endTurnConfirmationPopup;
    }
    
    // Used for rooms transition but could be extendible
    public Vector2 WorldToOverlayCanvasPos(Vector2 worldPos) {
        // Converts a world point to overlay-canvas coordinates measured from the canvas centre.
        // With a 1920x1080 canvas, viewport (0.75, 0.5) maps to (0.75*1920 - 960, 0.5*1080 - 540)
        // = (480, 0).
        var p = (Vector2) Camera.main.WorldToViewportPoint(worldPos);
        return new Vector2(p.x * overlayCanvas.sizeDelta.x - overlayCanvas.sizeDelta.x * 0.5f,
            p.y * overlayCanvas.sizeDelta.y - overlayCanvas.sizeDelta.y * 0.5f);
    }
    
    private Vector2 FromWorldToUI(Vector3 worldPosition)
    {
        // Returns the viewport point; the implicit Vector3-to-Vector2 conversion drops the depth
        // component.
        return Camera.main.WorldToViewportPoint(worldPosition);
    }
    #endregion
}

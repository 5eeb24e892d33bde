/*
 * Shows the visual, audio and UI feedback for whatever the player's cursor is over on the grid:
 * tile effects, path lines, ghost sprites, icons, cursor shapes, entity highlights, tile
 * desaturation outside a range, and tooltips. The On…Raycast handlers first tear down the previous
 * feedback through ReleaseAllRaycastedActionFeedback or a narrower release. They then draw new
 * feedback and keep each handle (tile effect id, line id, icon, ghost) in a field so a later
 * release can take it down. In those fields -1 means "no id held" and EntityID.fake means "no
 * entity". Entity hover is tracked separately by OnEntityRaycastUpdate, which also notifies
 * attached observers, and per-entity visuals go through EntityAudioVisualState objects fetched
 * from the orchestrator.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Utility;

// Contains the audio visual responses to player raycast-driven game events.
// For instance, includes audio visual responses to Eiris raycasts over skills, movements, etc.
public class PlayerRaycastAudioVisualState : ISubject {
    #region Fields & Properties
    #region Const fields
    /// <summary>
    /// Flag mask joining the three skill-target highlight kinds, so all of them can be tested or
    /// cleared in one value.
    /// </summary>
    public const EntityHighlightManager.HighlightType SKILL_ENTITY_HIGHLIGHT_TYPES =
            EntityHighlightManager.HighlightType.OffenseSkillTarget |
            EntityHighlightManager.HighlightType.DefenseSkillTarget |
            EntityHighlightManager.HighlightType.MixedSkillTarget;
    /// <summary>
    /// Flag mask of both hover highlights; ReleaseEntityHoverFeedback builds the same mask inline
    /// when it clears hover highlights.
    /// </summary>
    public const EntityHighlightManager.HighlightType ENTITY_HOVER_HIGHLIGHT_TYPES =
            EntityHighlightManager.HighlightType.AiHover |
            EntityHighlightManager.HighlightType.PlayerHover;
    #endregion

    #region Class references
    /// <summary>
    /// Source of tuning data used here: ghost alphas, line widths, colors, gradients, texture modes
    /// and materials for dash and push/pull lines.
    /// </summary>
    private AVEOScriptableObject _aveoSo;
    private EirisAudioVisualState _eirisAVState;
    /// <summary>
    /// Resolved lazily on first read from the player's entity id, then cached for the life of this
    /// object. The cast requires the orchestrator to return an EirisAudioVisualState for the player
    /// id.
    /// </summary>
    private EirisAudioVisualState EirisAudioVisualState {
        get {
            if (_eirisAVState == null) {
                _eirisAVState = (EirisAudioVisualState)_audioVisualEventOrchestrator
                    .GetEntityAVStatePublic(PlayerEntityAccessor.Instance.GetPlayerEid());
            }
            return _eirisAVState;
        }
    }
    private AudioManager _audioManager;
    private TileVisualEffectManager _tileVfxManager;
    private TranspositionIconDisplayManager _iconManager;
    private TranspositionDecorMaterialManager _decorMaterialManager;
    private EntityHighlightManager _entityHighlightManager;
    private PathLineRenderer _movementPathLineRenderer;
    private LineRenderingManager _lineRenderingManager;
    private GhostEntityManager _ghostEntityManager;
    private UIManager _uiManager;
    private CursorManager _cursorManager;
    private ActionBuilder _actionBuilder;
    private TranspositionCursorRaycaster _cursorRaycaster;
    private MapManager _mapManager;
    private GameState _gameState;

    /// <summary>
    /// Supplies the per-entity audio-visual states and the DetailsModeOn flag, which decides
    /// whether restored saturation is 0 or 1.
    /// </summary>
    private AudioVisualEventOrchestrator _audioVisualEventOrchestrator;
    private GridFunctions _gridFunctions;
    private TurnBasedEncounterManager _tbeManager;
    #endregion

    #region Visual effect IDs
    // Tile hovering
    private int _tileVfxId_RaycastedTileBase = -1;
    /// <summary>
    /// Each tile-effect id below holds -1 when nothing is displayed; TryReleaseTileVfx releases a
    /// held id and puts -1 back.
    /// </summary>
    private int _tileVfxId_RaycastedTileActionTypeIndicator = -1;
    private int _tileVfxId_RaycastedPreviewTileActionTypeIndicator = -1;
    private int _tileVfxId_RaycastedSkillRangeIndicators = -1;
    private int _tileVfxId_RaycastedActionAffectedTiles = -1;
    private int _tileVfxId_RaycastedDashTiles = -1;
    private int _tileVfxId_RaycastedTileEntityHover = -1;
    // Lines
    private int _movementPathRendererId = -1;
    /// <summary>
    /// Line for the locked movement preview drawn by OnPreviewMovementRaycast, released by
    /// ReleasePreviewMovementActionRaycastFeedback.
    /// </summary>
    private int _movementPathPreviewRendererId = -1;
    /// <summary>
    /// Lines from the player to each open chest, drawn in OnRoomStateUpdate and hidden by
    /// ReleaseChestLineRenderers.
    /// </summary>
    private List<int> _chestPathRendererIds = new List<int>();
    /// <summary>
    /// Lines from the player to each reachable room exit, drawn in OnRoomStateUpdate and hidden by
    /// ReleaseRoomRaycast.
    /// </summary>
    private List<int> _roomExitPaths = new List<int>();
    #endregion

    #region Action feedback state etc.
    /// <summary>
    /// Interaction target whose feedback is released by ReleaseInteractionActionRaycastFeedback,
    /// which resets it to EntityID.fake afterwards.
    /// </summary>
    private EntityID _raycastedInteractionTarget = EntityID.fake;
    /// <summary>
    /// Entities whose state holds a movement projection (push/pull or dash line, ghosts, icon).
    /// ReleaseAllRaycastedActionFeedback releases each of them and empties the list.
    /// </summary>
    private List<EntityID> _raycastedSkillMovementProjectionFeedback;
    /// <summary>
    /// Tiles currently shown at full saturation inside a skill or interaction range. Release code
    /// reads this list to restore the tiles, so it must be released before a new range replaces it.
    /// </summary>
    private List<Position2D> _skillTilesInRange = new List<Position2D>();
    /// <summary>
    /// Border outline drawn around _skillTilesInRange through the line rendering manager.
    /// </summary>
    private TileRaycastBorders _skillRaycastBorders;
    private TileRaycastBorders _interactionRaycastBorders;
    /// <summary>
    /// Icon at the target tile of the hovered action; null when none is shown.
    /// </summary>
    private TranspoIcon _iconObj_RaycastedActionIcon;
    /// <summary>
    /// Entities given a skill-target icon and highlight. OnEntityRaycastUpdate skips the hover
    /// highlight on these, so the skill highlight is not overwritten.
    /// </summary>
    private List<EntityID> _raycastedSkillTargetEntities;
    #endregion

    #region Entity hover feedback state etc.
    /// <summary>
    /// Currently hovered entity, or EntityID.fake when none; set only at the end of
    /// OnEntityRaycastUpdate.
    /// </summary>
    private EntityID _hoveredEntityId;
    public EntityID HoveredEntityId => _hoveredEntityId;
    #endregion

    #region Color matrix feedback
    /// <summary>
    /// Preview result currently shown by the UI. It is kept so that HideSkillResult receives the
    /// same object that DisplaySkillResult was given.
    /// </summary>
    private SkillSimulationResult _skillSimulationResult;
    #endregion

    #region Raycasted action-related fields
    /// <summary>
    /// Action currently under the cursor. ReleaseRaycastedActionAndHideUIWidgets does nothing while
    /// this is null.
    /// </summary>
    private Mitevel.Transposition.Action _raycastedAction;
    /// <summary>
    /// Ghost of the player at the end of a valid preview movement path; handed back to the ghost
    /// manager on release.
    /// </summary>
    private GhostEntity _eirisMovementEntityObj;
    #endregion
    #endregion

    #region Constructor
    /// <summary>
    /// Only stores references and creates the working lists and the range-border helper; nothing is
    /// drawn until a handler runs.
    /// </summary>
    public PlayerRaycastAudioVisualState(
            AVEOScriptableObject aveoSo,
            AudioManager audioManager,
            TileVisualEffectManager tileVfxManager,
            TranspositionIconDisplayManager iconManager,
            PathLineRenderer pathLineRenderer,
            LineRenderingManager lineRenderingManager,
            GhostEntityManager ghostEntityManager,
            UIManager uiManager,
            CursorManager cursorManager,
            AudioVisualEventOrchestrator audioVisualEventOrchestrator,
            GridFunctions gridFunctions,
            TurnBasedEncounterManager tbeManager,
            EntityHighlightManager highlightManager,
            ActionBuilder actionBuilder,
            TranspositionCursorRaycaster cursorRaycaster,
            MapManager mapManager,
            GameState gameState,
            TranspositionDecorMaterialManager decorMatManager
    ) {
        _aveoSo = aveoSo;
        _audioManager = audioManager;
        _tileVfxManager = tileVfxManager;
        _audioManager = audioManager;
        _iconManager = iconManager;
        _movementPathLineRenderer = pathLineRenderer;
        _lineRenderingManager = lineRenderingManager;
        _ghostEntityManager = ghostEntityManager;
        _uiManager = uiManager;
        _cursorManager = cursorManager;
        _entityHighlightManager = highlightManager;
        _cursorRaycaster = cursorRaycaster;
        _mapManager = mapManager;
        _gameState = gameState;
        _decorMaterialManager = decorMatManager;
        _audioVisualEventOrchestrator = audioVisualEventOrchestrator;
        _gridFunctions = gridFunctions;
        _tbeManager = tbeManager;
        _actionBuilder = actionBuilder;
        // on hover
        _raycastedSkillMovementProjectionFeedback = new List<EntityID>();
        // on action hover
        _raycastedSkillTargetEntities = new List<EntityID>();
        // Bound to the line rendering manager, so Display and Release on the borders go through
        // that manager's lines.
        _skillRaycastBorders = new TileRaycastBorders(_lineRenderingManager);
    }
    #endregion

    #region Public class functions
    #region Release raycasts
    /// <summary>
    /// Full teardown. Range, entity hover and line of sight are all forced off, then the pieces
    /// ReleaseAllRaycastedActionFeedback leaves alone are cleared: preview movement, the hidden
    /// obstacle, the tile tooltip and the skill preview. The later hover release returns at once
    /// because the first one already set _hoveredEntityId to fake.
    /// </summary>
    public void ReleaseAllRaycast() {
        ReleaseAllRaycastedActionFeedback(true, true, true);
        // Tile-relevant feedback
        TryReleaseTileVfx(ref _tileVfxId_RaycastedTileBase);
        // The preview indicator is not touched by ReleaseAllRaycastedActionFeedback, so it is
        // released here.
        TryReleaseTileVfx(ref _tileVfxId_RaycastedPreviewTileActionTypeIndicator);
        // Directional FX
        ReleasePreviewMovementActionRaycastFeedback();
        // Entity hover feedback
        ReleaseEntityHoverFeedback();
        // Shows again any obstacle that HideObstaclesForVisibility hid behind the cursor.
        RestoreAllObstaclesVisibility();
        // Tooltips (action & entity tooltips are handled separately)
        ReleaseWorldRaycastTooltips();
        // Feedback showcasing movement validity
        ReleaseSkillSimulationFeedback();

    }

    // Behind the scene: calls ReleaseNonPreviewMovementActionRaycastFeedback and ReleaseTileRaycastedActionFeedback.
    // Calls releaseRangeToo.
    // Don't call entity tooltip releasing inside of this function nor directly modify the entity tooltip !
    // Overrides EirisAudioVisualState behavior.
    public void ReleaseAllRaycastedActionFeedback(
            bool releaseRangeToo,
            bool releaseEntityRaycastToo,
            bool forceHideLoS = false
    ) {
        // Runs first and also resets range borders, saturation and _skillTilesInRange. Those are
        // therefore cleared on every call, whatever releaseRangeToo says; it also drops the action
        // icon, the current action with its widgets, and the interaction target.
        ReleaseInteractionActionRaycastFeedback();
        TryReleaseTileVfx(ref _tileVfxId_RaycastedTileBase);
        // Hides the hovered path line and marks the slot empty, so OnMovementRaycast can draw a
        // fresh one.
        if (_movementPathRendererId != -1) {
            _lineRenderingManager.HideLine(_movementPathRendererId);
            _movementPathRendererId = -1;
        }
        TryReleaseTileVfx(ref _tileVfxId_RaycastedDashTiles);
        // With forceHideLoS the player's line of sight is always hidden. Otherwise it stays
        // visible while the player entity itself is hovered.
        if (forceHideLoS) {
            EirisAudioVisualState?.ToggleLineOfSight(false);
        } else {
            HideLineOfSightUnlessRaycastingEiris();
        }
        // Each projected entity's state drops its line, ghost and icon; the flag passed tells it
        // whether that entity is the one now hovered.
        foreach (EntityID eid in _raycastedSkillMovementProjectionFeedback) {
            _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid).
                    TryReleaseMovementFeedback(eid == _hoveredEntityId);
        }

        // Cleared after the loop so stale ids are not released twice on the next call.
        _raycastedSkillMovementProjectionFeedback.Clear();
        foreach (EntityID eid in _raycastedSkillTargetEntities) {
            _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid).
                    ReleaseRaycastedSkillTargetFeedback();
        }
        _raycastedSkillTargetEntities.Clear();
        TryReleaseTileVfx(ref _tileVfxId_RaycastedActionAffectedTiles);
        // Restores the whole map after a range display. Example with details mode off: every tile,
        // range tile, prop and obstacle goes back to _Saturation 1 and every tile to
        // _ColorMultiplier 1. With details mode on, saturation goes to 0 instead.
        if (releaseRangeToo) {
            TryReleaseTileVfx(ref _tileVfxId_RaycastedSkillRangeIndicators);
            _skillRaycastBorders.Release();
            _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
            _decorMaterialManager.SetPropsFloat(_skillTilesInRange, "_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
            _decorMaterialManager.SetAllTileFloat("_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
            _decorMaterialManager.SetAllTileFloat("_ColorMultiplier", 1f);
            _decorMaterialManager.SetObstacleFloat("_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
            // Emptied only after the restore calls above, which need the old tile list.
            _skillTilesInRange.Clear();
        }
        // Skill, movement, interaction and null raycasts pass false, so the hovered entity keeps
        // its feedback while the cursor moves across tiles.
        if (releaseEntityRaycastToo) {
            ReleaseEntityHoverFeedback();
        }
        // AP cost preview and detection warning are always hidden, whichever flags were passed.
        _uiManager.HidePlayerAPRaycast();
        _uiManager.PatientStateWidget.ToggleDetectionRaycastFeedback(false);
    }

    // Behind the scene: calls ReleaseEntityHoverFeedbackIfItMatches,
    // ReleaseTargetEntitySkillRaycastFeedbackIfItMatches and
    // ReleaseInteractionActionRaycastFeedbackIfItMatches
    public void ReleaseRaycastedEntityFeedback(EntityID eid) {
        ReleaseEntityHoverFeedbackIfItMatches(eid);
        ReleaseTargetEntitySkillRaycastFeedbackIfItMatches(eid, true);
        ReleaseInteractionActionRaycastFeedbackIfItMatches(eid);
    }

    /// <summary>
    /// Clears the range display in the same way as the releaseRangeToo branch, and also resets
    /// _ColorMultiplier on the range tiles. It then drops the icon and the current action before
    /// touching the interaction target.
    /// </summary>
    public void ReleaseInteractionActionRaycastFeedback() {
        TryReleaseTileVfx(ref _tileVfxId_RaycastedTileActionTypeIndicator);
        _skillRaycastBorders.Release();
        _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
        _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_ColorMultiplier", 1f);
        _decorMaterialManager.SetPropsFloat(_skillTilesInRange, "_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
        _decorMaterialManager.SetAllTileFloat("_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
        _decorMaterialManager.SetAllTileFloat("_ColorMultiplier", 1f);
        _decorMaterialManager.SetObstacleFloat("_Saturation", _audioVisualEventOrchestrator.DetailsModeOn ? 0f : 1f);
        _skillTilesInRange.Clear();
        TryReleaseIcon(ref _iconObj_RaycastedActionIcon, true);
        ReleaseRaycastedActionAndHideUIWidgets();
        // With no real interaction target, the remaining steps have nothing to release.
        if (_raycastedInteractionTarget == null || !_raycastedInteractionTarget.IsReal()) {
            return;
        }
        // The target's own state clears its highlight; the field then goes back to fake so a
        // second call returns early.
        _audioVisualEventOrchestrator.GetEntityAVStatePublic(_raycastedInteractionTarget).ReleaseRaycastedInteractionTargetFeedback();
        _raycastedInteractionTarget = EntityID.fake;
    }

    /// <summary>
    /// Leaves the path lines in place, so OnMovementAction can validate them after this call.
    /// </summary>
    public void ReleaseMovementActionRaycastFeedback() {
        TryReleaseTileVfx(ref _tileVfxId_RaycastedTileActionTypeIndicator);
        TryReleaseIcon(ref _iconObj_RaycastedActionIcon, true);
        ReleaseRaycastedActionAndHideUIWidgets();
    }

    /// <summary>
    /// Releases only preview pieces: the locked-movement indicator, the preview line and the ghost.
    /// The ghost reference is cleared so it is not released twice.
    /// </summary>
    public void ReleasePreviewMovementActionRaycastFeedback() {
        TryReleaseTileVfx(ref _tileVfxId_RaycastedPreviewTileActionTypeIndicator);
        TryReleaseLineRenderer(ref _movementPathPreviewRendererId);
        if (_eirisMovementEntityObj != null) {
            _ghostEntityManager?.ReleaseObject(_eirisMovementEntityObj);
            _eirisMovementEntityObj = null;
        }
    }

    /// <summary>
    /// Undoes what OnEntityRaycastUpdate turned on for the hovered entity. Returns at once when
    /// nothing real is hovered, so repeated calls are cheap.
    /// </summary>
    public void ReleaseEntityHoverFeedback() {
        if (_hoveredEntityId == null || !_hoveredEntityId.IsReal()) {
            return;
        }
        EntityAudioVisualState eavs = _audioVisualEventOrchestrator.GetEntityAVStatePublic(_hoveredEntityId);
        eavs.ToggleDelayedSkillHighlight(false);
        eavs.ToggleDetectionZoneHighlight(false);
        eavs.ToggleLineOfSight(false);
        // Position2D.invalid is passed with false, matching the call that turned this feedback on.
        eavs.ToggleOnDeathFeedback(false, Position2D.invalid);
        // Clears both hover highlight kinds; skill-target highlights set by
        // SkillRaycastSetEntityRaycastFeedback are not in this mask.
        TryReleaseEntityHighlight(_hoveredEntityId, EntityHighlightManager.HighlightType.AiHover | EntityHighlightManager.HighlightType.PlayerHover);
        TryReleaseTileVfx(ref _tileVfxId_RaycastedTileEntityHover);
        _uiManager.TurnInfoWidget.CancelPortraitHighlights();
        _uiManager.HideEntityTooltipWidget();
        // Looked up before the id is reset. GetEntity may return null here, so the widget toggle
        // below is guarded.
        TranspositionEntity e = _tbeManager.GetEntity(_hoveredEntityId);
        _hoveredEntityId = EntityID.fake;
        if (e != null) {
            _uiManager.ToggleEntityWidgetCg(e, EntityWidgetContainer.EntityActivity.hovered, false);
        }
    }

    public void ReleaseWorldRaycastTooltips() {
        _uiManager.HideTileTooltipWidget();
    }
    #region Targeted action-layer feedback releasing methods
    /// <summary>
    /// Gated on _raycastedAction, so widgets and preview are hidden only when an action was
    /// recorded, and the field is cleared at the end.
    /// </summary>
    public void ReleaseRaycastedActionAndHideUIWidgets() {
        if (_raycastedAction == null) {
            return;
        }
        ReleaseSkillSimulationFeedback();
        EirisAudioVisualState.TryHideActionTextWidget();
        _uiManager.HideActionValidityWidget(false, true);
        _raycastedAction = null;
    }

    /// <summary>
    /// Fake ids and ids other than the hovered one are ignored.
    /// </summary>
    public void ReleaseEntityHoverFeedbackIfItMatches(EntityID eid) {
        if (!eid.IsReal() || eid != _hoveredEntityId) {
            return;
        }
        ReleaseEntityHoverFeedback();
    }

    /// <summary>
    /// With removeEntityFromList false the id stays in the list, so a later
    /// ReleaseAllRaycastedActionFeedback releases its feedback again.
    /// </summary>
    public void ReleaseTargetEntitySkillRaycastFeedbackIfItMatches(EntityID eid, bool removeEntityFromList) {
        if (!eid.IsReal() || !_raycastedSkillTargetEntities.Contains(eid)) {
            return;
        }
        _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid).ReleaseRaycastedSkillTargetFeedback();
        if (removeEntityFromList) {
            _raycastedSkillTargetEntities.Remove(eid);
        }
    }

    /// <summary>
    /// Membership is tested on the skill-target list. When eid is found, the whole interaction
    /// feedback is released, not just the part tied to eid.
    /// </summary>
    public void ReleaseInteractionActionRaycastFeedbackIfItMatches(EntityID eid) {
        if (!eid.IsReal() || !_raycastedSkillTargetEntities.Contains(eid)) {
            return;
        }
        ReleaseInteractionActionRaycastFeedback();
    }
    #endregion
    #endregion

    #region Room specific state raycast handling
    /// <summary>
    /// Hides every exit path line before the chest lines; both lists end empty, so
    /// OnRoomStateUpdate can redraw from scratch.
    /// </summary>
    public void ReleaseRoomRaycast() {
        foreach (int id in _roomExitPaths) {
            _lineRenderingManager.HideLine(id);
        }
        _roomExitPaths.Clear();

        ReleaseChestLineRenderers();
    }

    /// <summary>
    /// Hides each chest path line and empties the id list.
    /// </summary>
    public void ReleaseChestLineRenderers() {
        foreach (int id in _chestPathRendererIds) {
            _lineRenderingManager.HideLine(id);
        }
        _chestPathRendererIds.Clear();
    }
    #endregion

    // Tooltip relevant release methods
    // -------------------------

    public void ReleaseAllHoverTooltips() {
        // Hides all four tooltip kinds. ReleaseAllRaycast only hides the tile tooltip.
        _uiManager.HideEntityTooltipWidget();
        _uiManager.HideTileTooltipWidget();
        _uiManager.EffectTooltipWidget.ToggleTooltip(false);
        _uiManager.transpositionInventoryUi.HideAllTooltips();
    }

    /// <summary>
    /// Safe to call with nothing shown; the field always ends null.
    /// </summary>
    public void ReleaseSkillSimulationFeedback() {
        if (_skillSimulationResult != null) {
            _uiManager.HideSkillResult(_skillSimulationResult);
        }
        _skillSimulationResult = null;
    }
    #endregion

    #region Action UI feedback methods
    // ******************
    // Action-related feedback
    // ******************

    #region Action-related effects
    public void OnMovementAction() {
        // On a confirmed move: drop the target indicator, icon and action, remove room exit and
        // chest lines, and confirm with a widget hide and a sound. The path lines still shown are
        // then passed to ValidatePath instead of being hidden.
        ReleaseMovementActionRaycastFeedback();
        ReleaseRoomRaycast();
        ConfirmAction();
        if (_movementPathRendererId != -1) {
            _lineRenderingManager.ValidatePath(_movementPathRendererId);
        }
        if (_movementPathPreviewRendererId != -1) {
            _lineRenderingManager.ValidatePath(_movementPathPreviewRendererId);
        }
    }

    // Skills
    // Inform the player of skill raycast data, avoid directly doing things inside this method.
    // Setting cursors & tile highlight is fine.
    public void OnSkillRaycast(SkillAction action) {
        // Keeps entity hover while replacing all action feedback and any locked movement preview.
        ReleaseAllRaycastedActionFeedback(true, false);
        ReleasePreviewMovementActionRaycastFeedback();
        // The release above hides the preview only when an action was recorded, so a leftover
        // preview is cleared here as well.
        if (_skillSimulationResult != null) {
            ReleaseSkillSimulationFeedback();
        }
        _uiManager.PatientStateWidget.ToggleDetectionRaycastFeedback(action.TriggersDetection);
        // The original action is stored and later sent to RequestSkillActionPreview; only the
        // displayed data comes from the rebuilt copy below.
        _raycastedAction = action;
        // if this action is affected by "On the watch" status effect, then we overwrite the raycast data
        // with an updated version of this action that matches the state of Eiris during "On the watch".
        SkillAction raycastedAction = action;
        // Under On the watch, the skill is rebuilt through ActionBuilder from the player's current
        // "Available instants", position and cursor position. Range, validity, targets and tiles
        // then reflect that state. The casts assume the caster is a TranspositionActor and the
        // result a SkillAction.
        if (action.Caster.StatusComponent.OnTheWatchValue == true) {
            var player = (TranspositionActor)action.Caster;
            raycastedAction = (SkillAction)_actionBuilder.ReturnAction(player, (int)player.GetAttribute("Available instants").CurrentValue,
                player.Position, _cursorRaycaster.RaycastedPosition, action.Skill, action.OnDeath, true, false);
        }

        // raycast feedback for affected tiles
        Effect dashEffect = action.Skill.Effects.Find(x => x.MethodName == "Dash");
        // Dash is detected by an effect whose MethodName is "Dash"; moving through entities also
        // needs that effect to carry the "Dash goes through entities" attribute.
        bool skillHasDash = dashEffect != null;
        bool goesThroughEntities = skillHasDash && dashEffect.HasAttribute("Dash goes through entities");
        // Range is taken from the possibly rebuilt action's caster and SkillRange. A dash skill is
        // treated as needing line of sight even if the skill itself does not require it.
        List<Position2D> tilesInRange = _gridFunctions.ReturnTilesInRange(raycastedAction.Caster.Position,
            raycastedAction.SkillRange, true, 1, false, true, false,
            action.Skill.RequiredCenterTargetType.HasFlag(SkillTargetType.EMPTY_TILE),
            action.Skill.RequiresLineOfSight || skillHasDash, false, skillHasDash, true, goesThroughEntities);
        // The old list was already restored and cleared by the release at the top, so replacing it
        // here loses nothing.
        _skillTilesInRange = tilesInRange;
        // Dims the whole map, then brings the range back. Example: a tile outside range ends at
        // _Saturation 0 and _ColorMultiplier 0.6; a tile inside ends at 1 and 1, and its props at
        // saturation 1.
        _decorMaterialManager.SetAllTileFloat("_Saturation", 0f);
        _decorMaterialManager.SetAllTileFloat("_ColorMultiplier", 0.6f);
        _decorMaterialManager.SetObstacleFloat("_Saturation", 0f);
        _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_Saturation", 1f, 0f, true);
        _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_ColorMultiplier", 1f, 0f, true);
        _decorMaterialManager.SetPropsFloat(_skillTilesInRange, "_Saturation", 1f, 0f, true);
        // Outlines the range tiles; release happens through _skillRaycastBorders.Release.
        _skillRaycastBorders.Display(_skillTilesInRange, "");

        // The cursor should represent what type the skill is. It can be harmful, it can be defensive, it can be mixed.
        var alignment = raycastedAction.Skill.GetSkillAlignment();

        // Only Offense gets the offense cursor; defense, mixed and any other alignment all show
        // MixedSkill.
        if (alignment == EffectAlignment.Offense) {
            _cursorManager.SwapToCursor(CursorManager.CursorType.OffenseSkill);
        } else {
            _cursorManager.SwapToCursor(CursorManager.CursorType.MixedSkill);
        }

        // AP preview uses the displayed, possibly rebuilt, action.
        _uiManager.UpdatePlayerAPRaycast(raycastedAction);

        // Target Entity Action Widget

        // Fetch the hovered entity's entity data
        EntityID targetEid = raycastedAction.TargetPosition == Position2D.invalid ?
            EntityID.fake : _gridFunctions.GetTileHeldEntity(raycastedAction.TargetPosition);
        // An invalid target position gives a fake id and so a null entity; the widget then gets a
        // sprite height of 0.
        TranspositionEntity targetEntity = targetEid != null && targetEid.IsReal() ?
            _tbeManager.GetEntity(targetEid) : null;
        // Invisible team 1 entities are hidden from the widget; the same test skips them in
        // SkillRaycastSetEntityRaycastFeedback and OnEntityRaycastUpdate.
        if (targetEntity != null && targetEntity.StatusComponent.InvisibleValue == true && targetEntity.Team == 1) {
            targetEntity = null;
        }
        _uiManager.DisplayActionValidityWidget(raycastedAction, targetEntity, false, false,
            targetEntity?.GraphicsComponent.ConvertedSpriteHeight ?? 0f);

        // Only VALID draws entity feedback, icons and the preview. Each failure shows just enough
        // to explain why the skill cannot be used.
        switch (raycastedAction.Validity) {
            case ActionValidity.VALID:
                // When the caster is affected, its feedback is first set from its current
                // position. The loop below then sets it again from its own list entry.
                if (raycastedAction.AffectedEntities.Find(x => x.entity.EID == raycastedAction.Caster.EID) != null) {
                    SkillRaycastSetEntityRaycastFeedback(raycastedAction, new EntityAndPosition(raycastedAction.Caster, raycastedAction.Caster.Position));
                }
                // set raycasted entity-specific feedback
                foreach (var entityAndPos in raycastedAction.AffectedEntities) {
                    // Each affected entity gets its icon, highlight and any push/pull projection;
                    // entities with no affecting effect are skipped inside the helper.
                    SkillRaycastSetEntityRaycastFeedback(raycastedAction, entityAndPos);
                }
                // Skills with an awareness cost above 0 show the awareness variant of the action
                // icon.
                _iconObj_RaycastedActionIcon = _iconManager.DisplayIcon(raycastedAction.TargetPosition,
                    raycastedAction.Skill.AwarenessCost > 0f ?
                        TranspositionIconDisplayManager.TranspoIconType.skillActionAwareness :
                        TranspositionIconDisplayManager.TranspoIconType.skillAction);
                // Marks the target tile; released through
                // _tileVfxId_RaycastedTileActionTypeIndicator by
                // ReleaseInteractionActionRaycastFeedback.
                _tileVfxId_RaycastedTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>() { raycastedAction.TargetPosition },
                    TileVisualEffectManager.TileEffectType.ACTION_TILE_RAYCAST);
                // set player raycast-specific feedback, including visibility
                TileVisualEffectManager.TileEffectType tileVfxType =
                    _tileVfxManager.GetTileEffectTypeFromEffectAligment(alignment);
                // Affected tiles take the tile effect type that matches the skill alignment; dash
                // lines and ghosts are added here too.
                SkillRaycastSetEirisRaycastFeedback(raycastedAction, tileVfxType);
                // The cast assumes the player's controller is a PlayerEntityController; the
                // returned result is kept so it can be hidden later.
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestSkillActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            // invalid due to failing to meet conditions (AP, Awareness, HP)
            case ActionValidity.INSUFFICIENT_AP:
            case ActionValidity.INSUFFICIENT_AWARENESS:
            case ActionValidity.INSUFFICIENT_HP:
            case ActionValidity.TOO_UNSTABLE:
            case ActionValidity.TOO_MANY_IMPULSES:
                // Resource-type failures show the affected tiles as invalid, plus the dash path if
                // any, without icons, highlights or a preview.
                SkillRaycastSetEirisRaycastFeedback(raycastedAction, TileVisualEffectManager.TileEffectType.INVALID_SKILL_RAYCAST);
                break;
            case ActionValidity.INVALID_TARGET:
                // For an invalid target only the affected tiles are shown as invalid; no dash
                // feedback is drawn.
                _tileVfxId_RaycastedActionAffectedTiles = _tileVfxManager.DisplayTileEffects(
                    raycastedAction.AffectedTiles, TileVisualEffectManager.TileEffectType.INVALID_SKILL_RAYCAST);
                break;
            case ActionValidity.LOS:
                // Shows the player's line of sight; the next release hides it unless the player is
                // the hovered entity.
                EirisAudioVisualState.ToggleLineOfSight(true);
                break;
            // Any other validity leaves only the range, cursor, AP preview and validity widget.
            default:
                break;
        }
    }

    // Called at the beginning of a MovementState.
    // Only calls when the player is NOT hovering a tile, i.e. when the retrieved ActionValidity status from
    // the MovementAction object is TargetOutOfRange.
    // Only this type of movement has its own method called by MovementState, to ensure proper feedback order
    // in our ON_ENTER_STATE animation sequence.
    public void OnPreviewMovementRaycast(MovementAction action) {
        // Replaces only the previous preview; hovered-action feedback is left alone. The validity
        // widget is refreshed after the switch for every validity except a null path.
        ReleasePreviewMovementActionRaycastFeedback();
        // A null path list means nothing can be drawn. The cursor turns passive unless it already
        // shows ExitRoom.
        if (action.Path.GetPositions() == null) {
            _uiManager.HidePlayerAPRaycast();
            if (_cursorManager.CurrentCursorType != CursorManager.CursorType.ExitRoom) {
                ChangeToPassiveCursor();
            }
            return;
        }
        List<Position2D> pathPositions = action.Path.GetPositions();
        int pathLength = pathPositions.Count;
        // Converts grid tiles to isometric world points, one per tile. Example: a 3-tile path
        // gives 3 Vector3 points in the same order.
        Vector3[] path = new Vector3[pathLength];
        for (int i = 0; i < pathLength; ++i) {
            Position2D pos = pathPositions[i];
            path[i] = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
        }
        if (action.Validity == ActionValidity.VALID) {
            // The ghost stands on the last path point, with z set by dynamic sorting so it layers
            // correctly with the scene.
            Vector3 ghostPos = path[pathLength - 1];
            ghostPos.z = IsometricWorldManager.Instance.GetDynamicZSorting(ghostPos);
            _eirisMovementEntityObj = _ghostEntityManager.DisplayGhost(ghostPos, PlayerEntityAccessor.Instance.GetPlayerEid(), _aveoSo.dashGhostAlpha);
            // IMPORTANT: if it's close to Eiris, then the direction faced must be Eiris turning towards it, rather than
            // Eiris backstepping and looking towards it. This is why we must anticipate on a looking direction flip compared to
            // base, recorded sprite
            if (pathLength > 1) {
                // Index 1 is the first tile after index 0. If the player is not facing it, the
                // player is flipped toward it and the ghost mirrored by negating x scale (1
                // becomes -1); otherwise the ghost's x scale is forced positive.
                if (!EirisAudioVisualState.IsEntityFacingTarget(pathPositions[1])) {
                    EirisAudioVisualState.TryFlipEntityTowardTarget(pathPositions[1]);
                    _eirisMovementEntityObj.transform.localScale = new Vector3(-_eirisMovementEntityObj.transform.localScale.x,
                        _eirisMovementEntityObj.transform.localScale.y, _eirisMovementEntityObj.transform.localScale.z);
                } else {
                    _eirisMovementEntityObj.transform.localScale = new Vector3(Mathf.Abs(_eirisMovementEntityObj.transform.localScale.x),
                        _eirisMovementEntityObj.transform.localScale.y, _eirisMovementEntityObj.transform.localScale.z);
                }
            }
        }

        // VALID, OUT_OF_RANGE, INSUFFICIENT_AP and ROOTED all draw the locked indicator, a preview
        // line and a preview result. Only VALID passes true as the line's validity argument.
        switch (action.Validity) {
            case ActionValidity.VALID:
                _tileVfxId_RaycastedPreviewTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition },
                    TileVisualEffectManager.TileEffectType.LOCKED_MOVEMENT);
                TryReleaseLineRenderer(ref _movementPathPreviewRendererId);
                _movementPathPreviewRendererId = _lineRenderingManager.DisplayPath(path, action.Validity == ActionValidity.VALID, action.TriggersDetection, 0.6f, LineRenderingManager.LOCKED_MOVEMENT_PATH_EFFECT, true);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            case ActionValidity.OUT_OF_RANGE:
                _tileVfxId_RaycastedPreviewTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition },
                    TileVisualEffectManager.TileEffectType.LOCKED_MOVEMENT);
                TryReleaseLineRenderer(ref _movementPathPreviewRendererId);
                _movementPathPreviewRendererId = _lineRenderingManager.DisplayPath(path, false, action.TriggersDetection, 0.6f, LineRenderingManager.LOCKED_MOVEMENT_PATH_EFFECT, true);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            case ActionValidity.INSUFFICIENT_AP:
                _tileVfxId_RaycastedPreviewTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition },
                    TileVisualEffectManager.TileEffectType.LOCKED_MOVEMENT);
                TryReleaseLineRenderer(ref _movementPathPreviewRendererId);
                _movementPathPreviewRendererId = _lineRenderingManager.DisplayPath(path, false, action.TriggersDetection, 0.6f, LineRenderingManager.LOCKED_MOVEMENT_PATH_EFFECT, true);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            // Movement is not expected to cost awareness, so this case only logs an error and
            // draws nothing.
            case ActionValidity.INSUFFICIENT_AWARENESS:
                WLog.LogError("Error: movement shouldn't ever cost Awareness");
                break;
            case ActionValidity.INVALID_TARGET:
                // An invalid target draws nothing and falls back to the passive cursor.
                ChangeToPassiveCursor();
                break;
            case ActionValidity.ROOTED:
                _tileVfxId_RaycastedPreviewTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition },
                    TileVisualEffectManager.TileEffectType.LOCKED_MOVEMENT);
                TryReleaseLineRenderer(ref _movementPathPreviewRendererId);
                _movementPathPreviewRendererId = _lineRenderingManager.DisplayPath(path, false, action.TriggersDetection, 0.6f, LineRenderingManager.LOCKED_MOVEMENT_PATH_EFFECT, true);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            case ActionValidity.INVALID_TILE:
            case ActionValidity.INVALID_PATH:
                // Unusable tiles or paths show the default cursor and no preview.
                _cursorManager.SwapToCursor(CursorManager.CursorType.Default);
                break;
        }
        // Target Entity Action Widget
        _uiManager.DisplayActionValidityWidget(action, null,
            _tbeManager.IsOutOfCombat,
            action.TargetPosition != Position2D.invalid &&
                action.TargetPosition == ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RaycastedMovementTile,
            0f);
    }

    /// <summary>
    /// Replaces all action feedback, range included, but keeps entity hover. The detection warning
    /// is set before the null-path check, so it shows even when no path exists.
    /// </summary>
    public void OnMovementRaycast(MovementAction action) {
        ReleaseAllRaycastedActionFeedback(true, false);
        _uiManager.PatientStateWidget.ToggleDetectionRaycastFeedback(action.TriggersDetection);
        // No path: the AP preview is hidden and the action is not recorded, since the release
        // above already cleared _raycastedAction.
        if (action.Path.GetPositions() == null) {
            _uiManager.HidePlayerAPRaycast();
            if (_cursorManager.CurrentCursorType != CursorManager.CursorType.ExitRoom) {
                ChangeToPassiveCursor();
            }
            return;
        }
        List<Position2D> pathPositions = action.Path.GetPositions();
        int pathLength = pathPositions.Count;
        Vector3[] path = new Vector3[pathLength];
        // Same grid-to-isometric conversion as the preview, one point per path tile.
        for (int i = 0; i < pathLength; ++i) {
            Position2D pos = pathPositions[i];
            path[i] = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
        }
        // Base cursor, overridden by the first matching branch below. Example: a path through a
        // detection range while the caster bleeds, out of combat, ends as MoveBleed; a rooted or
        // truncated path always ends as MoveRoot.
        CursorManager.CursorType cursorType = DoesPathGoThroughDetectionRange(action.Path) ?
            CursorManager.CursorType.MoveDetection : CursorManager.CursorType.Move;
        // A target that differs from the path's destination means the path stops short, which
        // shares the rooted cursor.
        if (action.Validity == ActionValidity.ROOTED || action.TargetPosition != action.Path.GetDestination()) {
            cursorType = CursorManager.CursorType.MoveRoot;
        } else if (DoesPathGoThroughHarmfulTiles(action.Path)) {
            cursorType = CursorManager.CursorType.MoveHarmful;
        } else if (!_tbeManager.IsOutOfCombat &&
            TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Unaware &&
            action.APCost > TranspositionPatientState.Instance.RemainingApUntilDetection) {
            cursorType = CursorManager.CursorType.MoveDetection;
        } else if (action.Caster.StatusComponent.BleedValue > 0) {
            cursorType = CursorManager.CursorType.MoveBleed;
        } else if (action.Caster.GetAttribute("Move speed").CurrentValue > 1) {
            cursorType = CursorManager.CursorType.MoveHaste;
        } else if (action.Path.GetPositions().Count <= action.APCost) {
            cursorType = CursorManager.CursorType.MoveSlow;
        }

        // Only a valid move shows the movement icon and the stronger ACTION_TILE_RAYCAST marker;
        // every other case uses the plain tile marker.
        TileVisualEffectManager.TileEffectType tileVfxType = TileVisualEffectManager.TileEffectType.TILE_RAYCAST;
        if (action.Validity == ActionValidity.VALID) {
            _iconObj_RaycastedActionIcon = _iconManager.DisplayIcon(action.TargetPosition,
                TranspositionIconDisplayManager.TranspoIconType.movement);
            tileVfxType = TileVisualEffectManager.TileEffectType.ACTION_TILE_RAYCAST;
        }
        switch (action.Validity) {
            case ActionValidity.VALID:
                _tileVfxId_RaycastedTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition }, tileVfxType);
                if (_movementPathRendererId != -1) {
                    _lineRenderingManager.HideLine(_movementPathRendererId);
                }
                // True is passed as the line's validity argument only when the move is valid.
                _movementPathRendererId = _lineRenderingManager.DisplayPath(path, action.Validity == ActionValidity.VALID,
                    action.TriggersDetection, 0.6f, LineRenderingManager.MOVEMENT_PATH_EFFECT);
                _cursorManager.SwapToCursor(cursorType);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            case ActionValidity.OUT_OF_RANGE:
            // Out of range, short on AP or rooted: the tile and path are drawn the same way, but
            // the line is not flagged valid.
            case ActionValidity.INSUFFICIENT_AP:
            case ActionValidity.ROOTED:
                _tileVfxId_RaycastedTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition }, tileVfxType);
                if (_movementPathRendererId != -1) {
                    _lineRenderingManager.HideLine(_movementPathRendererId);
                }
                _movementPathRendererId = _lineRenderingManager.DisplayPath(path, action.Validity == ActionValidity.VALID,
                    action.TriggersDetection, 0.6f, LineRenderingManager.MOVEMENT_PATH_EFFECT);
                _cursorManager.SwapToCursor(cursorType);
                _skillSimulationResult = ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RequestMovementActionPreview(action);
                _uiManager.DisplaySkillResult(_skillSimulationResult);
                break;
            case ActionValidity.INSUFFICIENT_AWARENESS:
                // Movement is not expected to cost awareness; only an error is logged.
                WLog.LogError("Error: movement shouldn't ever cost Awareness");
                break;
            case ActionValidity.INVALID_TARGET:
                ChangeToPassiveCursor();
                break;
            case ActionValidity.INVALID_TILE:
            case ActionValidity.INVALID_PATH:
                _cursorManager.SwapToCursor(CursorManager.CursorType.Default);
                break;
        }
        // Recorded for every validity that reaches here, so the next release hides the widget and
        // preview.
        _raycastedAction = action;
        // AP cost preview exists only in combat.
        if (!_tbeManager.IsOutOfCombat) {
            _uiManager.UpdatePlayerAPRaycast(action);
        }
        _uiManager.DisplayActionValidityWidget(action, null,
            _tbeManager.IsOutOfCombat,
            action.TargetPosition != Position2D.invalid &&
                action.TargetPosition == ((PlayerEntityController)PlayerEntityAccessor.Instance.GetPlayerEntity()
                    .Controller).RaycastedMovementTile,
            0f);
    }

    /// <summary>
    /// Index 0 is skipped and the loop stops at the first hit. Despite the variable's name, the
    /// result is true when any later tile has an effect flagged avoidedByPlayerPathfinding.
    /// Example: tiles [start, A, B] where only B has such an effect gives true.
    /// </summary>
    private bool DoesPathGoThroughHarmfulTiles(Path path) {
        bool positiveTileEffectFound = false;
        List<Position2D> positions = path.GetPositions();
        for (int i = 1; i < positions.Count && !positiveTileEffectFound; ++i) {
            foreach (TileEffect effect in _gridFunctions.GetTilePublic(positions[i]).AppliedEffects) {
                if (effect.avoidedByPlayerPathfinding) {
                    positiveTileEffectFound = true;
                    break;
                }
            }
        }
        return positiveTileEffectFound;
    }
    #endregion

    #region Non-action-related raycast feedback methods
    // *********************
    // Non action related feedback
    // *********************

    public void OnInteractionRaycast(InteractionAction action) {
        // Keeps hover; in combat the skill-range dimming and borders are reused to show the
        // interaction range.
        ReleaseAllRaycastedActionFeedback(true, false, false);
        if (!_tbeManager.IsOutOfCombat) {
            // hijacking raycast borders feedback to display interaction action range.
            List<Position2D> tilesInInteractionRange = _gridFunctions.ReturnTilesInRange(action.Caster.Position,
                (int)(action.Caster.TryGetAttribute("Interaction range")?.CurrentValue ?? 1L), true, 1,
                false, true, false, false, true, false, false, true);
            // Stored in the shared range list, so ordinary releases restore these tiles the same
            // way as a skill range.
            _skillTilesInRange = tilesInInteractionRange;
            _decorMaterialManager.SetAllTileFloat("_Saturation", 0f);
            _decorMaterialManager.SetAllTileFloat("_ColorMultiplier", 0.6f);
            _decorMaterialManager.SetObstacleFloat("_Saturation", 0f);
            _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_Saturation", 1f, 0f, true);
            _decorMaterialManager.SetTilesFloat(_skillTilesInRange, "_ColorMultiplier", 1f, 0f, true);
            _decorMaterialManager.SetPropsFloat(_skillTilesInRange, "_Saturation", 1f, 0f, true);
            _skillRaycastBorders.Display(_skillTilesInRange, "");
        }
        _uiManager.PatientStateWidget.ToggleDetectionRaycastFeedback(action.TriggersDetection);
        // Only the target tile counts as affected by an interaction.
        var affectedTiles = new List<Position2D>() { action.TargetPosition };
        switch (action.Validity) {
            case ActionValidity.VALID:
                _tileVfxId_RaycastedTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition }, TileVisualEffectManager.TileEffectType.ACTION_TILE_RAYCAST);
                _iconObj_RaycastedActionIcon = _iconManager.DisplayIcon(action.TargetPosition,
                    TranspositionIconDisplayManager.TranspoIconType.interactionAction);
                _tileVfxId_RaycastedActionAffectedTiles = _tileVfxManager.DisplayTileEffects(
                    affectedTiles, TileVisualEffectManager.TileEffectType.NEUTRAL_SKILL_RAYCAST);
                _cursorManager.SwapToCursor(CursorManager.CursorType.Interact);
                break;
            // All these failures keep the interact cursor but mark the target tile as invalid.
            case ActionValidity.OUT_OF_RANGE:
            case ActionValidity.INSUFFICIENT_AP:
            case ActionValidity.LOCKED:
            case ActionValidity.INSUFFICIENT_HP:
            case ActionValidity.TOO_UNSTABLE:
            case ActionValidity.TOO_MANY_IMPULSES:
                _tileVfxId_RaycastedTileActionTypeIndicator = _tileVfxManager.DisplayTileEffects(
                    new List<Position2D>(1) { action.TargetPosition }, TileVisualEffectManager.TileEffectType.TILE_RAYCAST);
                _tileVfxId_RaycastedActionAffectedTiles = _tileVfxManager.DisplayTileEffects(
                    affectedTiles, TileVisualEffectManager.TileEffectType.INVALID_SKILL_RAYCAST);
                _cursorManager.SwapToCursor(CursorManager.CursorType.Interact);
                break;
            case ActionValidity.INVALID_TARGET:
                ChangeToPassiveCursor();
                break;
            case ActionValidity.INVALID_TILE:
                _cursorManager.SwapToCursor(CursorManager.CursorType.Default);
                break;
            // Any other validity, such as LOS or ROOTED, is not expected here and is logged as an
            // error.
            default:
                WLog.LogError("Error: invalid action validity type on interaction action " + action.Validity);
                break;
        }
        // Recorded only when an interaction exists and can still trigger; otherwise
        // _raycastedAction stays null from the release at the top.
        if (action?.Interaction != null && !action.Interaction.HasReachedTriggerLimit) {
            _raycastedAction = action;
        }

        // Target Entity Action Widget

        // Fetch the hovered entity's entity data
        EntityID targetEid = action.TargetPosition == Position2D.invalid ?
            EntityID.fake : _gridFunctions.GetTileHeldEntity(action.TargetPosition);
        // An invalid target position yields a fake id and a null entity for the widget.
        TranspositionEntity targetEntity = targetEid != null && targetEid.IsReal() ?
            _tbeManager.GetEntity(targetEid) : null;
        _uiManager.DisplayActionValidityWidget(action, targetEntity,
            _tbeManager.IsOutOfCombat, false, targetEntity?.GraphicsComponent.ConvertedSpriteHeight ?? 0f);
        // AP preview is updated only in combat.
        if (!_tbeManager.IsOutOfCombat) {
            _uiManager.UpdatePlayerAPRaycast(action);
        }
    }

    public void OnNullRaycast() {
        // Clears all action feedback and range but keeps hover, so the passive cursor below can
        // still pick Examine.
        ReleaseAllRaycastedActionFeedback(true, false, false);
        if (!_tbeManager.IsOutOfCombat) {
            _uiManager.HidePlayerAPRaycast();
        }
        // Decides the cursor from the hovered entity alone.
        ChangeToPassiveCursor();
    }

    private void ChangeToPassiveCursor() {
        // Examine needs all of these: a real hovered entity not on team 2 that is controlled and
        // not scrambled, no turn-order portrait hovered, and either the Inspect left-click setting
        // or details mode. Anything else gives Default.
        if (_hoveredEntityId != null && _hoveredEntityId.IsReal() &&
                _tbeManager.GetEntity(_hoveredEntityId).Team != 2 &&
                _tbeManager.GetEntity(_hoveredEntityId).IsControlled &&
                !(_uiManager.TurnInfoWidget.IsAPortraitHovered()) &&
                !_tbeManager.GetEntity(_hoveredEntityId).StatusComponent.ScrambledValue &&
                (_gameState.settingsState.leftClickBehavior == SettingsState.LeftClickBehavior.Inspect || DetailsModeSingleton.Instance.DetailsOn)) {
            _cursorManager.SwapToCursor(CursorManager.CursorType.Examine);
        } else {
            _cursorManager.SwapToCursor(CursorManager.CursorType.Default);
        }
    }

    public void UpdatePassiveCursorIfCurrentlyPassive() {
        // Only passive cursors are refreshed, so an action cursor set by a raycast handler is left
        // alone.
        if (_cursorManager.CurrentCursorType == CursorManager.CursorType.Examine ||
                _cursorManager.CurrentCursorType == CursorManager.CursorType.Default) {
            ChangeToPassiveCursor();
        }
    }

    public void OnEntityRaycastUpdate(EntityID eid) {
        bool eidIsReal = eid != null && eid.IsReal();
        // No entity while a portrait is hovered keeps the portrait-driven hover; the same id as
        // before needs no change.
        if ((!eidIsReal && _uiManager.TurnInfoWidget.IsAPortraitHovered()) || _hoveredEntityId == eid) {
            return;
        }
        TranspositionEntity entity = eidIsReal ? _tbeManager.GetEntity(eid) : null;
        // After the check above the ids always differ here, so the current hover is always
        // released before a new one is set.
        if (_hoveredEntityId != eid || entity.StatusComponent.InvisibleValue && entity.Team == 1) {
            ReleaseEntityHoverFeedback();
        }
        // The old hover is cleared even when input is locked, but a new one is set only while
        // input is unlocked.
        if (!eidIsReal || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED) {
            return;
        }

        // Invisible team 1 entities never get hover feedback, matching the checks in the skill
        // code.
        if (entity == null || (entity.StatusComponent.InvisibleValue == true && entity.Team == 1)) {
            return;
        }
        _uiManager.UpdateEntityTooltipWidget(entity);
        // Portrait highlight only for controlled entities that are alive and not pacified.
        if (entity.IsControlled && !entity.IsDead && !entity.StatusComponent.Pacified) {
            _uiManager.TurnInfoWidget.HighlightPortrait(eid);
        }
        _uiManager.ToggleEntityWidgetCg(entity, EntityWidgetContainer.EntityActivity.hovered, true);
        // Marks the entity's tile; this id is released by ReleaseEntityHoverFeedback.
        _tileVfxId_RaycastedTileEntityHover = _tileVfxManager.DisplayTileEffects(new List<Position2D>(1) {
            entity.Position
        }, TileVisualEffectManager.TileEffectType.ENTITY_RAYCAST);
        EntityAudioVisualState eavs = _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid);
        // Hides any obstacle diagonally in front of the entity so it stays visible.
        HideObstaclesForVisibility(entity.Position);
        eavs.ToggleDelayedSkillHighlight(true);
        eavs.ToggleDetectionZoneHighlight(true);
        eavs.ToggleLineOfSight(true);
        eavs.ToggleOnDeathFeedback(true, Position2D.invalid);
        // Observers are told synchronously, with the tag "Hovered entity" and the entity's Id.
        Notify("Hovered entity", entity.Id);
        // An entity already marked as a skill target keeps that highlight; otherwise the player
        // gets PlayerHover and others AiHover.
        if (!_raycastedSkillTargetEntities.Contains(eid)) {
            eavs.SetEntityHighlight(eid == PlayerEntityAccessor.Instance.GetPlayerEid() ?
                EntityHighlightManager.HighlightType.PlayerHover : EntityHighlightManager.HighlightType.AiHover);
        }
        // Set last, so the release methods find it only once every piece above is in place.
        _hoveredEntityId = eid;
    }

    public void OnTileRaycastUpdate(Tile tile, Position2D pos) {
        // Runs for every tile update, so the obstacle hidden for the previous tile is shown again
        // first.
        HideObstaclesForVisibility(pos);
        // Tooltip only for traversable tiles that carry at least one effect; any other tile closes
        // the tooltip.
        if (tile.AppliedEffects != null && tile.AppliedEffects.Count > 0 && tile.Traversable) {
            // Converted to a Vector2, so the isometric depth value is dropped for the tooltip.
            Vector2 pixelPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
            _uiManager.TileTooltipWidget.DisplayTooltipOverride(tile, pixelPos);

            HideObstaclesForVisibility(pos);
        } else {
            _uiManager.TileTooltipWidget.ToggleTooltip(false);
        }
    }
    #endregion
    #region Map UI feedback methods
    public void OnRoomStateUpdate(MapRoom room) {
        // Exit and chest lines are rebuilt from scratch on each room update.
        ReleaseRoomRaycast();
        foreach (Position2D pos in room.GetActiveExitTiles()) {
            // Path from the player's current position to each active exit tile.
            Path path = _gridFunctions.ReturnPath(PlayerEntityAccessor.Instance.GetPlayerEntity().Position, pos);
            // A path of length 1 or less draws no line.
            if (path.Length > 1) {
                List<Position2D> pathPositions = path.GetPositions();
                int pathLength = pathPositions.Count;
                Vector3[] pathToExit = new Vector3[pathLength];
                for (int i = 0; i < pathLength; ++i) {
                    Position2D pathPos = pathPositions[i];
                    pathToExit[i] = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pathPos.x, pathPos.y);
                }
                int roomId = room.GetRoomIdFromExit(pos);
                // A negative room id from the exit means there is no destination, so no line is
                // drawn.
                if (roomId >= 0) {
                    MapRoom destinationRoom = _mapManager.GetRoom(roomId);
                    // if this is greater, it means we know we can traverse this room without fighting Dreams
                    int transpositionDepth = _gameState.progressionState?.unlockedTranspositionDepth ?? 3;
                    if (transpositionDepth >= destinationRoom.RoomDepth) {
                        _roomExitPaths.Add(_lineRenderingManager.DisplayPath(pathToExit, true, false, 0.6f,
                                LineRenderingManager.GetExitLineRendererId(destinationRoom)));
                    }
                }
            }
        }

        // chest outlines
        foreach (TranspositionEntity chest in _tbeManager.GetAllEntities().Where(x => x != null && (x.StatusComponent?.UnlockCondition?.unlocked ?? true) &&
                x.Tags.HasFlag(TranspositionEntity.EntityTags.chest) && !x.Tags.HasFlag(TranspositionEntity.EntityTags.mimic) &&
                !x.Interaction.HasReachedTriggerLimit).ToList()) {
            // Chests qualify when they are non-null, unlocked or without a condition, tagged chest
            // but not mimic, and their interaction can still trigger. ToList takes a snapshot
            // before paths are computed.
            Path path = _gridFunctions.ReturnPath(PlayerEntityAccessor.Instance.GetPlayerEntity().Position, chest.Position);
            if (path.Length > 1) {
                List<Position2D> pathPositions = path.GetPositions();
                int pathLength = pathPositions.Count;
                Vector3[] pathToExit = new Vector3[pathLength];
                for (int i = 0; i < pathLength; ++i) {
                    Position2D pathPos = pathPositions[i];
                    pathToExit[i] = IsometricWorldManager.Instance.CoordinatesToIsometricPos(pathPos.x, pathPos.y);
                }
                // Each chest gets its own line id so ReleaseChestLineRenderers can hide them one
                // by one.
                _chestPathRendererIds.Add(_lineRenderingManager.DisplayPath(pathToExit, true, false, 0.6f, LineRenderingManager.CHEST));
            }
        }
    }
    #endregion
    #region UI methods
    #region Action validity widget
    public void ConfirmAction() {
        // Hides the validity widget with the flag pair opposite to HideActionValidityWidget, then
        // plays the "Confirm action" sound.
        _uiManager.HideActionValidityWidget(true, false);
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Confirm action");
    }

    public void HideActionValidityWidget() {
        // Same call as the one used when an action stops being hovered.
        _uiManager.HideActionValidityWidget(false, true);
    }
    #endregion
    #endregion
    #endregion

    #region Private class methods
    #region TryRelease wrappers
    // Wrappers to manage effect/fx releasing. Avoids because we can release some invalid ids sometimes in the
    // code if we have an unanticipated behavior, which then bounces errors.
    private void TryReleaseTileVfx(ref int id) {
        // -1 means nothing is held; resetting the field makes a second release a no-op.
        if (id == -1) {
            return;
        }
        _tileVfxManager.ReleaseTileEffects(id);
        id = -1;
    }

    private void TryReleaseLineRenderer(ref int id) {
        // Same -1 convention for line ids.
        if (id == -1) {
            return;
        }
        _lineRenderingManager.HideLine(id);
        id = -1;
    }

    private void TryReleaseIcon(ref TranspoIcon iconObj, bool setToNull) {
        // A null icon is a no-op. With setToNull false the caller keeps a reference to an icon
        // already handed back; every call in this class passes true.
        if (iconObj == null) {
            return;
        }
        _iconManager.ReleaseObject(iconObj);
        if (setToNull) {
            iconObj = null;
        }
    }

    private void TryReleaseEntityHighlight(EntityID id, EntityHighlightManager.HighlightType highlightType) {
        // No sentinel check: the given flags are disabled on the entity whatever its current
        // highlight.
        _entityHighlightManager.DisableEntityHighlight(id, highlightType);
    }

    private void SkillRaycastSetEntityRaycastFeedback(SkillAction action, EntityAndPosition entityAndPos) {
        var entity = entityAndPos.entity;
        // Invisible team 1 entities get no target feedback at all, including push/pull lines.
        if (entity.StatusComponent.InvisibleValue == true && entity.Team == 1) {
            return;
        }
        EntityAudioVisualState eavs = _audioVisualEventOrchestrator.GetEntityAVStatePublic(entity.EID);

        // if there's at least one valid effect in this entity's skill raycast, set the entity highlight and the icon
        EffectAlignment actionAlignment = EffectAlignment.NONE;
        // Bool that determines if the resistant icon (shield) should appear.
        bool isEntityResistant = entity.StatusComponent.ImperviousValue || entity.StatusComponent.InvulnerableValue;
        // Alignments of every effect that reaches this entity are OR-ed together. Example: one
        // offense and one defense effect give both flags, and the icon and highlight come from
        // that combined value.
        foreach (var effect in action.Skill.Effects) {
            if (ActionInterpreter.IsEntityAffected(effect, entity, action.Caster)) {
                actionAlignment |= effect.EffectAlignment;
                // Unyielding and Alert count only for entities not on team 0, and only for effects
                // that those statuses resist; impervious or invulnerable always count.
                if (!isEntityResistant) {
                    isEntityResistant = entity.Team != 0 && ((entity.StatusComponent.UnyieldingValue && effect.ResistedByUnyielding()) ||
                        (entity.StatusComponent.AlertValue && effect.ResistedByAlert()));
                }
                // Push/Pull pos movement trajectory drawing.
                if (effect.MethodName == "Push pull" && entityAndPos.pos != entityAndPos.entity.Position && !action.HasSwap) {
                    // DisplayLine takes Vector2 points, so z is dropped for the line, while the
                    // ghost keeps the sorted z.
                    Vector3 entityPixelPos = (Vector3)eavs.ReturnEntityWorldPosition(false);
                    Vector3 pushPullPos = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(
                        entityAndPos.pos.x, entityAndPos.pos.y);
                    pushPullPos.z = IsometricWorldManager.Instance.GetDynamicZSorting(pushPullPos);
                    int renderId = _lineRenderingManager.DisplayLine(new List<Vector2>() { entityPixelPos, pushPullPos },
                        _aveoSo.pushPullLineRendererWidth, _aveoSo.pushPullLineRendererValidColor,
                        _aveoSo.pushPullDashLineRendererGradient, _aveoSo.dashLineRendererChunkUnit,
                        _aveoSo.pushPullDashLineTextureMode, _aveoSo.pushPullDashLineRendererMat,
                        3);
                    GhostEntity ghost = _ghostEntityManager.DisplayGhost(pushPullPos,
                        entityAndPos.entity.EID, _aveoSo.pushPullGhostAlpha);
                    // A positive PushPullValue labels the icon "Pull"; zero or negative labels it
                    // "Push".
                    string value = action.PushPullValue > 0 ? "Pull" : "Push";
                    TranspoIcon icon = _iconManager.DisplayIcon(pushPullPos,
                        TranspositionIconDisplayManager.TranspoIconType.effectOnTile, 0f, null, value);
                    // The line, ghost and icon belong to the entity's state from here on; listing
                    // the entity lets ReleaseAllRaycastedActionFeedback release them.
                    eavs.SetMovementFeedback(renderId, ghost, icon, entityAndPos.pos);
                    _raycastedSkillMovementProjectionFeedback.Add(entity.EID);
                }
            }
        }
        // An entity that no effect actually reaches keeps no icon or highlight and is not listed
        // as a target.
        if (actionAlignment == EffectAlignment.NONE) {
            return;
        }

        // The resistant shield replaces the alignment icon whenever any resistance applies.
        var iconType = isEntityResistant ?
            TranspositionIconDisplayManager.TranspoIconType.resistant :
            _iconManager.GetIconTypeFromEffectAligment(actionAlignment);

        // An alignment with no matching icon type leaves the entity without target feedback.
        if (iconType == TranspositionIconDisplayManager.TranspoIconType.None) {
            return;
        }

        eavs.SetRaycastedSkillTargetIcon(iconType);
        eavs.SetEntityHighlight(_entityHighlightManager.GetHighlightTypeFromEffectAlignment(actionAlignment));
        // Listed so the release code and the hover logic know this entity carries a skill-target
        // highlight.
        _raycastedSkillTargetEntities.Add(entity.EID);
    }

    private void SkillRaycastSetEirisRaycastFeedback(SkillAction action, TileVisualEffectManager.TileEffectType tileVfxType) {
        // Affected tiles use the caller's effect type, so failed skills show them as invalid.
        _tileVfxId_RaycastedActionAffectedTiles = _tileVfxManager.DisplayTileEffects(action.AffectedTiles, tileVfxType);

        // Dash adds: tiles passed through, a line from the player to the target (invalid color
        // when the tile type is INVALID_SKILL_RAYCAST), a "Dash" icon, and one player ghost per
        // tile passed.
        if (action.HasDash) {
            var targetPixelPos = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(
                action.TargetPosition.x, action.TargetPosition.y);
            _tileVfxId_RaycastedDashTiles = _tileVfxManager.DisplayTileEffects(action.TilesMovedThrough,
                TileVisualEffectManager.TileEffectType.DASH_PASSAGE);
            int renderId = _lineRenderingManager.DisplayLine(new List<Vector2>() {
                    EirisAudioVisualState.ReturnEntityWorldPosition(false), targetPixelPos },
                _aveoSo.playerDashLineRendererWidth, tileVfxType == TileVisualEffectManager.TileEffectType.INVALID_SKILL_RAYCAST ?
                _aveoSo.playerDashLineRendererInvalidColor : _aveoSo.playerDashLineRendererValidColor,
                _aveoSo.pushPullDashLineRendererGradient, _aveoSo.dashLineRendererChunkUnit,
                _aveoSo.pushPullDashLineTextureMode, _aveoSo.pushPullDashLineRendererMat,
                3);
            TranspoIcon icon = _iconManager.DisplayIcon(targetPixelPos,
                TranspositionIconDisplayManager.TranspoIconType.effectOnTile, 0f, null, "Dash");
            var ghosts = new List<GhostEntity>();
            // Example: three tiles moved through give three ghosts, each z-sorted at its own tile.
            foreach (Position2D pos in action.TilesMovedThrough) {
                var transparentPos = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
                transparentPos.z = IsometricWorldManager.Instance.GetDynamicZSorting(transparentPos);
                ghosts.Add(_ghostEntityManager.DisplayGhost(transparentPos,
                    PlayerEntityAccessor.Instance.GetPlayerEid(), _aveoSo.dashGhostAlpha));
            }
            // Line, ghosts and icon are held by the player's state; adding the caster to the list
            // lets the next full release clear them.
            EirisAudioVisualState.SetMovementFeedback(renderId, ghosts, icon, action.TargetPosition);
            _raycastedSkillMovementProjectionFeedback.Add(action.Caster.EID);
        }
    }

    private bool DoesPathGoThroughDetectionRange(Path path) {
        // An aware patient has no detection ranges to warn about.
        if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware) {
            return false;
        }
        // Path checking
        if (path.IsValid()) {
            List<Position2D> positions = path.GetPositions();
            // Returns on the first position inside any range; an invalid path counts as not
            // crossing one.
            foreach (Position2D pos in positions) {
                if (IsPositionInsideADetectionRange(pos)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Checks a single tile against every team 1 entity in turn order.
    /// </summary>
    private bool IsPositionInsideADetectionRange(Position2D pos) {
        if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware) {
            return false;
        }
        // Entity checking
        foreach (TranspositionActor entity in _tbeManager.EntitiesInTurnOrder) {
            // Manhattan distance example: entity at (2,3) and tile (4,4) give 3, so the tile is
            // inside when BaseDetectionRange is 3 or more.
            if (entity.Team == 1 &&
                GridUtility.GetManhattanDistance(entity.Position, pos) <=
                TranspositionPatientState.Instance.BaseDetectionRange) {
                return true;
            }
        }
        return false;
    }

    // Called as a last clean-up measure at Release Raycast() and ReleaseAllRaycastedActionFeedback().
    // The idea behind this is simple: show the line of sight ONLY when we have Eiris as the currently targeted
    // entity.
    private void HideLineOfSightUnlessRaycastingEiris() {
        // Hides the line of sight whenever the hovered entity is not the player, including when
        // nothing is hovered.
        if (_hoveredEntityId != PlayerEntityAccessor.Instance.GetPlayerEid()) {
            EirisAudioVisualState?.ToggleLineOfSight(false);
        }
    }

    // Highly optimized (lightweight) method to toggle hiding/unhiding the obstacle behind the current raycast tile.
    // If the current raycast tile isn't holding a wall, it should be invalid and call everything.
    // The first time we raycast a wall, and then afterwards we simply unhide the previous obstacle if it changed.
    private Position2D _previousHiddenObstaclePosition = Position2D.invalid;
    /// <summary>
    /// The obstacle checked is diagonal to the cursor: (5,7) checks (4,6). The previous obstacle is
    /// shown again whenever the position changes. A new one is recorded only when the cursor tile
    /// is in bounds and holds an effect or a real entity.
    /// </summary>
    private void HideObstaclesForVisibility(Position2D raycastedPos) {
        Position2D hiddenObstaclePos = raycastedPos != Position2D.invalid ?
            new Position2D(raycastedPos.x - 1, raycastedPos.y - 1) : Position2D.invalid;
        // unhide previous hidden obstacle
        if (_previousHiddenObstaclePosition != hiddenObstaclePos &&
                _previousHiddenObstaclePosition != Position2D.invalid) {
            EntityID eid = _gridFunctions.GetTileHeldEntity(_previousHiddenObstaclePosition);
            if (eid != null && eid.IsReal() && eid.invisible == false) {
                _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid).ToggleHiddenForVisibility(false);
            }
            _previousHiddenObstaclePosition = Position2D.invalid;
        }
        // stop here if out of bounds
        if (raycastedPos == Position2D.invalid || !_gridFunctions.IsTileWithinBoundariesPublic(raycastedPos)) {
            return;
        }
        // setup raycastTile
        // dont process hide if nothing is here...
        Tile raycastedTile = _gridFunctions.GetTilePublic(raycastedPos);
        // A tile with no effects and no real entity hides nothing; any earlier obstacle was
        // already restored above.
        if (raycastedTile.AppliedEffects.NullOrEmpty() && !raycastedTile.HeldEntity.IsReal()) {
            return;
        }
        // stop here if out of bounds
        if (!_gridFunctions.IsTileWithinBoundariesPublic(hiddenObstaclePos)) {
            return;
        }
        // Recorded before the entity check, so an empty or dead-entity tile is still the position
        // restored next time.
        _previousHiddenObstaclePosition = hiddenObstaclePos;
        EntityID hiddenEid = _gridFunctions.GetTileHeldEntity(hiddenObstaclePos);
        if (hiddenEid != null && hiddenEid.IsReal() && hiddenEid.invisible == false) {
            var entity = _tbeManager.GetEntity(hiddenEid);
            // Dead or missing entities are not hidden.
            if (entity == null || entity.IsDead == true) {
                return;
            }
            // The entity's own state hides it; RestoreAllObstaclesVisibility or the next cursor
            // move reverses it.
            _audioVisualEventOrchestrator.GetEntityAVStatePublic(hiddenEid).ToggleHiddenForVisibility(true);
        }
    }

    public void RestoreAllObstaclesVisibility() {
        // Does nothing when no obstacle is recorded. Otherwise it shows the obstacle again and
        // also makes the player entity visible.
        if (_previousHiddenObstaclePosition != Position2D.invalid) {
            EntityID eid = _gridFunctions.GetTileHeldEntity(_previousHiddenObstaclePosition);
            if (eid != null && eid.IsReal() && eid.invisible == false) {
                _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid).ToggleHiddenForVisibility(false);
            }
            _previousHiddenObstaclePosition = Position2D.invalid;
            EntityID playerEid = PlayerEntityAccessor.Instance.GetPlayerEid();
            _audioVisualEventOrchestrator.GetEntityAVStatePublic(playerEid).ToggleHiddenForVisibility(false);
        }
    }
    #endregion
    #region Observer pattern
    /// <summary>
    /// Created by the first Attach; stays null until then, so Notify before any Attach does
    /// nothing.
    /// </summary>
    List<IObserver> observers;

    // Should be attached first
    public void Attach(IObserver observer) {
        // Duplicates are not checked, so attaching twice delivers each notification twice.
        if (observers == null)
            observers = new List<IObserver>();

        observers.Add(observer);
    }

    public void Detach(IObserver observer) {

        // Removes the first matching entry only.
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj) {

        if (observers == null)
            return;

        // Observers are called in attach order. Attaching or detaching from inside
        // ReceiveNotification changes the list while it is being enumerated, which the List
        // enumerator rejects with an exception.
        foreach (IObserver o in observers) {
            o.ReceiveNotification(tag, obj);
        }
    }
    #endregion
    #endregion
}

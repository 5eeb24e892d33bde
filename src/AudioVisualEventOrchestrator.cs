/*
 * Turns game and encounter events into sound, camera, UI, post-process and particle feedback. A
 * sender passes a string tag, a payload and an optional callback to Update, which casts the
 * payload to the type that tag carries. Update then runs a handler, either directly or as a
 * coroutine started on the CoroutineManager singleton, and most handlers invoke the callback once
 * their feedback is over so the sender can go on. Feedback for each entity goes through an
 * EntityAudioVisualState that is built on first use and cached by EntityID; the player's entity
 * gets an EirisAudioVisualState, which is also kept in its own field. The constructor builds three
 * shared helper states for player raycasts, tile effects and room exits. The class is also a
 * subject: Notify forwards milestone tags such as "Player start turn" to every attached observer.
 */
#define ENABLE_LOGS

using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.TurnBasedEncounter;
using Assets._Project.Scripts.MonoBehaviours.Managers;

public class AudioVisualEventOrchestrator : ICallbackObserver, ISubject
{
    /// <summary>
    /// Configuration assets. _aveoSo supplies the durations, delays and camera sizes read
    /// throughout the routines below. _biomeSo picks the room environment in OnRoomEnter, and
    /// _vfxSo gives the trail duration used when an AI entity dies. The others are only handed on
    /// to the per-entity states and helper states.
    /// </summary>
    private AVEOScriptableObject _aveoSo;
    private VFXScriptableObject _vfxSo;
    private SFXScriptableObject _sfxSo;
    private BiomeScriptableObject _biomeSo;
    private IconsScriptableObject _iconsSo;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private TranspoRaycastScriptableObject _raycastSo;
    /// <summary>
    /// Services the handlers delegate to, all injected through the constructor. The exceptions are
    /// _specialEntitySpawningManager and the three helper states, which the constructor creates
    /// itself, and _eirisAudioVisualState, which is filled on first use.
    /// </summary>
    private TurnBasedEncounterManager _tbeManager;
    private EntitySpawner _entitySpawner;
    private DeathManager _deathManager;
    private GameState _gameState;
    private GridFunctions _gridFunctions;
    private MapManager _mapManager;
    private CameraMovementManager _cameraMovementManager;
    private UIManager _uiManager;
    private TileVisualEffectManager _tileVisualEffectManager;
    private OnScreenEventManager _onScreenEventManager;
    private EntityMovementManager _movementManager;
    private AnimationManager _animationManager;
    private EntityHighlightManager _entityHighlightManager;
    private SkillVFXManager _skillVFXManager;
    private ParticleManager _particleManager;
    private DialogueManager _dialogueManager;
    private ThoughtTextManager _thoughtTextManager;
    private StorytellingEventManager _storytellingEventManager;
    private PostProcessManager _postProcessManager;
    private CombatLog _combatLog;
    private TranspositionIconDisplayManager _iconDisplayManager;
    private EffectFeedbackManager _effectFeedbackManager;
    private LineRenderingManager _lineRenderingManager;
    private GhostEntityManager _ghostEntityManager;
    private AudioManager _audioManager;
    private CursorManager _cursorManager;
    private PauseMenu _pauseMenu;
    private TranspositionEntityTextManager _entityTextManager;
    private RoomExitAudioVisualState _roomExitAudioVisualState;
    private SpecialEntitySpawningManager _specialEntitySpawningManager;
    private PlayerTranspositionDialogueManager _playerTranspositionDialogueManager;
    private OutOfFocusMarksManager _outOfFocusMarksManager;
    private HallucinationManager _hallucinationManager;
    private GlitchManager _glitchManager;
    private PatientThoughtTextManager _patientThoughtTextManager;
    private TranspositionObjectivesManager _objectiveManager;
    private PatientStabilityManager _patientStabilityManager;
    private EntityPositioningManager _positioningManager;
    private TranspositionDecorMaterialManager _decorMatManager;
    private UnlockConditionManager _unlockConditionManager;
    private GameDataDatabase _gameDataDb;
    private TranspositionSkinSwapper _skinSwapper;
    private BiomeGraphicsManager _biomeGraphicsManager;
    private FTUEObserver _ftueObserver;
    private PlayerRaycastAudioVisualState _playerRaycastAudioVisualState;
    private EirisAudioVisualState _eirisAudioVisualState;
    private TileEffectsAudioVisualState _tileEffectAudioVisualState;
    /// <summary>
    /// Handles of the looping ambient and music sounds. _musicSoundObject is null whenever no music
    /// is playing, and VictoryEvent, RoomCompletionUiClose and StopMusic check for that before
    /// releasing it. _ambientSoundObject is assigned only when the start room is entered out of
    /// combat.
    /// </summary>
    private SoundObject _ambientSoundObject;
    private SoundObject _musicSoundObject;
    /// <summary>
    /// Music ids used by PlayPreviousMusic. PlayMusic copies the current id into _previousMusicId
    /// before it stops the old track, because StopMusic clears _currentMusicId.
    /// </summary>
    private string _previousMusicId;
    private string _currentMusicId;
    /// <summary>
    /// Reset to false at each player turn start and set to true by the first AI turn start whose
    /// actor still has Available instants above 0. The "Enemy turn" sound therefore plays at most
    /// once between two player turns instead of once for every AI actor.
    /// </summary>
    private bool showedMindTurnText;
    /// <summary>
    /// Observers reached by Notify. The list is created by the first Attach, so Notify before any
    /// Attach returns without doing anything.
    /// </summary>
    private List<IObserver> observers;
    /// <summary>
    /// The one active FTUE highlight. Each new tile or door highlight first releases the previous
    /// one through FtueObjectiveReleaseFeedback, which also sets this back to null.
    /// </summary>
    private FTUEObjectiveFeedbackData _ftueFeedbackData;

    /// <summary>
    /// Cache of per-entity feedback states keyed by EntityID. GetEntityAVState adds entries on
    /// first request. An AI entity's entry is removed when its death routine ends, and on room exit
    /// every non-player entity that the encounter manager lists loses its entry, so the player's
    /// state is kept across rooms.
    /// </summary>
    private Dictionary<EntityID, EntityAudioVisualState> _entityAudioVisualStates = new Dictionary<EntityID, EntityAudioVisualState>();
    /// <summary>
    /// Pending first-encounter panels, in arrival order. Only the entry at the head is being shown.
    /// EntityFirstTimeEncounterRoutine dequeues that entry when it finishes and starts the next one
    /// from Peek, so panels play one at a time. A null callback in an entry means nothing waits on
    /// that panel.
    /// </summary>
    private Queue<(TranspositionEntity entity, System.Action callback)> _firstEncountersQueuing = new Queue<(TranspositionEntity entity, System.Action callback)>();

    /// <summary>
    /// Resolves the player's state lazily through GetEntityAVState. That call also stores the
    /// instance in _eirisAudioVisualState and in the dictionary. The cast holds because
    /// GetEntityAVState always builds the player's entry as an EirisAudioVisualState.
    /// </summary>
    private EirisAudioVisualState EirisAudioVisualState
    {
        get
        {
            if (_eirisAudioVisualState == null)
            {
                _eirisAudioVisualState = (EirisAudioVisualState)GetEntityAVState(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
            }
            return _eirisAudioVisualState;
        }
    }

    /// <summary>
    /// True while details mode is on; only ToggleDetailsMode changes it. While it is on,
    /// SetIsWaitingRoutine keeps entity outlines on and EntityFirstTimeEncounterRoutine skips its
    /// own desaturation fade.
    /// </summary>
    public bool DetailsModeOn { get; private set; }

    /// <summary>
    /// Stores every injected service and then builds the helper states. Each helper state receives
    /// the services it drives, and some also receive this instance, through which they can reach
    /// RequestNotify and the rest of the public API.
    /// </summary>
    public AudioVisualEventOrchestrator(AVEOScriptableObject aveoSo, CameraMovementManager cameraMovementManager,
        EntityMovementManager movementManager, UIManager uiManager, TileVisualEffectManager tileVisualEffectManager,
        TurnBasedEncounterManager tbeManager, GridFunctions gridFunctions, OnScreenEventManager onScreenEventManager,
        MapManager mapManager, AnimationManager animationManager, EntityHighlightManager entityHighlightManager,
        SkillVFXManager skillVFXManager, ParticleManager particleManager, DialogueManager dialogueManager,
        ThoughtTextManager thoughtTextManager, StorytellingEventManager storytellingEventManager,
        PostProcessManager postProcessManager, PlayerTranspositionDialogueManager playerTranspositionDialogueManager,
        EntitySpawner entitySpawner, DeathManager deathManager, CombatLog combatLog,
        UIGraphicsScriptableObject uiGraphicsSo, GameState gameState, PathLineRenderer pathLineRenderer,
        TranspositionIconDisplayManager iconDisplayManager, EffectFeedbackManager effectFeedbackManager,
        LineRenderingManager lineRenderingManager, GhostEntityManager ghostEntityManager, VFXScriptableObject vfxSo,
        AudioManager audioManager, CursorManager cursorManager, PauseMenu pauseMenu,
        TranspositionEntityTextManager entityTextManager, BiomeScriptableObject biomeSo, SFXScriptableObject sfxSo,
        IconsScriptableObject iconsSo, TranspoRaycastScriptableObject raycastSo,
        OutOfFocusMarksManager outOfFocusMarksManager, ActionBuilder actionBuilder,
        TranspositionCursorRaycaster cursorRaycaster, HallucinationManager hallucinationManager,
        GlitchManager glitchManager, PatientThoughtTextManager patientThoughtTextManager,
        TranspositionObjectivesManager objectiveManager, PatientStabilityManager patientStabilityManager,
        EntityPositioningManager positioningManager, TranspositionDecorMaterialManager decorMatManager,
        UnlockConditionManager unlockConditionManager, GameDataDatabase gameDataDb,
        TranspositionSkinSwapper skinSwapper, BiomeGraphicsManager biomeGraphicsManager, FTUEObserver ftueObserver)
    {
        _aveoSo = aveoSo;
        _biomeSo = biomeSo;
        _vfxSo = vfxSo;
        _sfxSo = sfxSo;
        _iconsSo = iconsSo;
        _uiGraphicsSo = uiGraphicsSo;
        _raycastSo = raycastSo;
        _cameraMovementManager = cameraMovementManager;
        _movementManager = movementManager;
        _uiManager = uiManager;
        _tileVisualEffectManager = tileVisualEffectManager;
        _tbeManager = tbeManager;
        _gridFunctions = gridFunctions;
        _onScreenEventManager = onScreenEventManager;
        _mapManager = mapManager;
        _animationManager = animationManager;
        _entityHighlightManager = entityHighlightManager;
        _skillVFXManager = skillVFXManager;
        _particleManager = particleManager;
        _dialogueManager = dialogueManager;
        _thoughtTextManager = thoughtTextManager;
        _storytellingEventManager = storytellingEventManager;
        _postProcessManager = postProcessManager;
        _entitySpawner = entitySpawner;
        _deathManager = deathManager;
        _combatLog = combatLog;
        _gameState = gameState;
        _iconDisplayManager = iconDisplayManager;
        _effectFeedbackManager = effectFeedbackManager;
        _lineRenderingManager = lineRenderingManager;
        _ghostEntityManager = ghostEntityManager;
        _audioManager = audioManager;
        _cursorManager = cursorManager;
        _pauseMenu = pauseMenu;
        _entityTextManager = entityTextManager;
        _playerTranspositionDialogueManager = playerTranspositionDialogueManager;
        _outOfFocusMarksManager = outOfFocusMarksManager;
        _hallucinationManager = hallucinationManager;
        _glitchManager = glitchManager;
        _patientThoughtTextManager = patientThoughtTextManager;
        _objectiveManager = objectiveManager;
        _patientStabilityManager = patientStabilityManager;
        _positioningManager = positioningManager;
        _decorMatManager = decorMatManager;
        _unlockConditionManager = unlockConditionManager;
        _gameDataDb = gameDataDb;
        _skinSwapper = skinSwapper;
        _biomeGraphicsManager = biomeGraphicsManager;
        _ftueObserver = ftueObserver;
        // Created here rather than injected. It caches entities summoned by SpawnSpecialEntity so
        // that DespawnSpecialEntity and TeleportSpecialEntity can later find them by string id.
        _specialEntitySpawningManager = new SpecialEntitySpawningManager();
        _playerRaycastAudioVisualState = new PlayerRaycastAudioVisualState(aveoSo, audioManager, tileVisualEffectManager,
            iconDisplayManager, pathLineRenderer, lineRenderingManager, ghostEntityManager, uiManager, cursorManager, this,
            gridFunctions, tbeManager, entityHighlightManager, actionBuilder, cursorRaycaster, _mapManager, _gameState,
            _decorMatManager);
        // Registers _ftueObserver as an observer of the raycast state as well as being available
        // to this class.
        _playerRaycastAudioVisualState.Attach(_ftueObserver);
        _tileEffectAudioVisualState = new TileEffectsAudioVisualState(particleManager, audioManager,
            tileVisualEffectManager, iconDisplayManager, _gameDataDb);
        _roomExitAudioVisualState = new RoomExitAudioVisualState(uiManager, _mapManager, _tbeManager, _animationManager,
            _uiGraphicsSo, _tileVisualEffectManager, _iconDisplayManager, cursorManager, this, _objectiveManager,
            _gameState, _gameDataDb);
    }

    /// <summary>
    /// Common setup before a player skill or a player-driven move plays. It clears the raycast
    /// preview feedback, restores obstacle visibility, confirms the action in the raycast state,
    /// and refreshes every actor's AP widget so that the spent points show while the animation
    /// runs.
    /// </summary>
    private void PlayerSkillCastSetupAndAnnouncement()
    {
        _playerRaycastAudioVisualState.ReleaseAllRaycastedActionFeedback(true, true, false);
        _playerRaycastAudioVisualState.RestoreAllObstaclesVisibility();
        _playerRaycastAudioVisualState.ConfirmAction();
        TryUpdateAllEntityAPWidgets();
    }

    /// <summary>
    /// Public lookup by id. A cached state is returned directly. Otherwise the entity is fetched
    /// from the encounter manager and a state is built for it, and null is returned when the
    /// manager knows no such entity.
    /// </summary>
    public EntityAudioVisualState GetEntityAVStatePublic(EntityID eid)
    {
        if (!_entityAudioVisualStates.ContainsKey(eid))
        {
            TranspositionEntity entity = _tbeManager.GetEntity(eid);
            if (entity == null)
            {
                return null;
            }
            return GetEntityAVState(entity);
        }
        return _entityAudioVisualStates[eid];
    }

    /// <summary>
    /// Returns the cached state, creating it on first request. The entity must be non-null, since
    /// its EID is read first. The player's entity gets an EirisAudioVisualState, which also takes
    /// the player dialogue manager, while every other entity gets a plain EntityAudioVisualState
    /// with the same shared services.
    /// </summary>
    private EntityAudioVisualState GetEntityAVState(TranspositionEntity entity)
    {
        if (!_entityAudioVisualStates.ContainsKey(entity.EID))
        {
            if (entity.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
            {
                _entityAudioVisualStates.Add(entity.EID, new EntityAudioVisualState(entity, _aveoSo, _vfxSo, _sfxSo,
                    _iconsSo, _uiGraphicsSo, _raycastSo, _particleManager, _uiManager, _animationManager, _audioManager,
                    _tbeManager, _tileVisualEffectManager, _cameraMovementManager, _entityTextManager, _movementManager,
                    _skillVFXManager, _lineRenderingManager, _ghostEntityManager, _iconDisplayManager,
                    _entityHighlightManager, _outOfFocusMarksManager, _gridFunctions, _patientStabilityManager,
                    _skinSwapper, _gameDataDb, this));
            }
            else
            {
                _eirisAudioVisualState = new EirisAudioVisualState(entity, _aveoSo, _vfxSo, _sfxSo, _iconsSo,
                    _uiGraphicsSo, _raycastSo, _particleManager, _uiManager, _animationManager, _audioManager,
                    _tbeManager, _tileVisualEffectManager, _cameraMovementManager, _entityTextManager, _movementManager,
                    _skillVFXManager, _lineRenderingManager, _ghostEntityManager, _iconDisplayManager,
                    _entityHighlightManager, _outOfFocusMarksManager, _playerTranspositionDialogueManager,
                    _gridFunctions, _patientStabilityManager, _skinSwapper, _gameDataDb, this);
                // Also stored in the dictionary, so that id lookups, AP refreshes and the outline
                // loops treat the player like any other entity.
                _entityAudioVisualStates.Add(entity.EID, _eirisAudioVisualState);
            }
        }
        return _entityAudioVisualStates[entity.EID];
    }

    /// <summary>
    /// Only removes the dictionary entry. Any feedback the state still shows is not released here.
    /// </summary>
    private void RemoveEntityAVState(EntityID entityId)
    {
        _entityAudioVisualStates.Remove(entityId);
    }

    /// <summary>
    /// Clears the entry of every entity the encounter manager currently lists, except the player's,
    /// so the player's state survives room changes. Entries for entities that are no longer in that
    /// list are left in place.
    /// </summary>
    private void RemoveAllEntityAVStatesButPlayer()
    {
        List<TranspositionEntity> entities = _tbeManager.GetAllEntities();
        EntityID playerEid = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid();
        foreach (TranspositionEntity entity in entities)
        {
            if (entity.EID != playerEid)
            {
                RemoveEntityAVState(entity.EID);
            }
        }
    }

    /// <summary>
    /// Compares the isometric x of the two tiles. The result is true only when the start lies
    /// strictly to the right of the end. For example, start x 5 and end x 3 gives true, while 3 and
    /// 5, or two equal values, give false.
    /// </summary>
    public bool IsEntityAxisReversed(Position2D start, Position2D end)
    {
        Vector2 startIsoPos = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(start.x, start.y, 1);
        Vector2 endIsoPos = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(end.x, end.y, 1);
        if (startIsoPos.x < endIsoPos.x)
        {
            return false;
        }
        if (startIsoPos.x == endIsoPos.x)
        {
            return false;
        }
        return true;
    }

    private void TryUpdateAPWidget(TranspositionActor actor)
    {
        GetEntityAVState(actor).TryUpdateAPWidget();
    }

    /// <summary>
    /// Walks the actors by index from 0 until GetActor returns null. With three actors it updates
    /// indices 0, 1 and 2 and stops when index 3 returns null.
    /// </summary>
    private void TryUpdateAllEntityAPWidgets()
    {
        int actorIndex = 0;
        TranspositionActor actor = _tbeManager.GetActor(actorIndex);
        while (actor != null)
        {
            TryUpdateAPWidget(actor);
            actorIndex++;
            actor = _tbeManager.GetActor(actorIndex);
        }
    }

    /// <summary>
    /// Wraps a camera move as a coroutine. The completion callback sets a local flag, and WaitUntil
    /// resumes the caller on the first frame after that. The caller therefore waits exactly as long
    /// as the camera manager takes to report completion.
    /// </summary>
    private System.Collections.IEnumerator YieldForCameraMovement(Vector2 targetPos, float duration, bool doesLockControl, Ease ease = Ease.InOutExpo)
    {
        bool isMovementFinished = false;
        _cameraMovementManager.MoveToTargetPosition(targetPos, duration, doesLockControl, () => isMovementFinished = true, false, ease);
        yield return new WaitUntil(() => isMovementFinished);
    }

    /// <summary>
    /// Same pattern as YieldForCameraMovement, for a zoom. The target size is passed straight to
    /// AdjustZoomLevel, including the -1 used by RoomEnter_StartRoomIntroduction.
    /// </summary>
    private System.Collections.IEnumerator YieldForCameraZoom(float targetOrthoSize, float duration, Ease ease = Ease.Linear)
    {
        bool isZoomDone = false;
        _cameraMovementManager.AdjustZoomLevel(targetOrthoSize, duration, () => isZoomDone = true, 0f, 0f, ease, false);
        yield return new WaitUntil(() => isZoomDone);
    }

    /// <summary>
    /// Zooms without waiting; the optional callback is passed straight through, and the caller
    /// carries on at once.
    /// </summary>
    private void CameraZoom(float targetOrthoSize, float duration, System.Action callback, Ease ease = Ease.Linear)
    {
        _cameraMovementManager.AdjustZoomLevel(targetOrthoSize, duration, callback, 0f, 0f, ease, false);
    }

    /// <summary>
    /// Public entry for objects holding this instance, such as the raycast and room-exit states, to
    /// send a tag to this class's observers.
    /// </summary>
    public void RequestNotify(string tag, object obj = null)
    {
        Notify(tag, obj);
    }

    /// <summary>
    /// Out of combat in a non-combat room, it only gives camera control back. Otherwise it
    /// refreshes portraits and the turn display and plays the player state's turn-start coroutine.
    /// It then refreshes the AP widget, restores camera control and notifies "Player start turn"
    /// before invoking the callback.
    /// </summary>
    private System.Collections.IEnumerator PlayerStartTurnRoutine(TranspositionActor playerEntity, System.Action callback)
    {
        if (_tbeManager.IsOutOfCombat && _mapManager.GetCurrentRoom().RoomCombatType == MapRoom.CombatType.NON_COMBAT)
        {
            _cameraMovementManager.RecoverFreeControl();
            callback?.Invoke();
            yield break;
        }
        WLog.Log("AVEO.NextTurnEventRoutine() at time " + Time.time, WLog.LogLevel.fundamental);
        // Reset here so that the next AI turn start can play the enemy turn sound again.
        showedMindTurnText = false;
        _uiManager.UpdatePortraits();
        _uiManager.UpdateTurnDisplay();
        EntityAudioVisualState playerAVState = GetEntityAVState(playerEntity);
        yield return playerAVState.OnTurnStart();
        // The "Your turn" text, its sound and the playerTurnStartDelay pause are shown only during
        // combat, when the victory menu isn't up and the player is alive. This keeps the banner
        // from appearing over an ending encounter.
        if (!_tbeManager.IsOutOfCombat && !_uiManager.GetVictoryMenu().IsVictoryMenuUp &&
            !Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().IsDead)
        {
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Eiris turn", 0f, 1f);
            _uiManager.textSpawningManager.DisplayText("Your turn", TextSpawningManager.TextType.NEW_TURN, new Vector2(0f, 300f), false, -1f);
            yield return new WaitForSeconds(_aveoSo.playerTurnStartDelay);
        }
        TryUpdateAPWidget(playerEntity);
        _cameraMovementManager.RecoverFreeControl();
        Notify("Player start turn", null);
        callback?.Invoke();
    }

    /// <summary>
    /// Does nothing but invoke the callback when out of combat in a non-combat room. Otherwise it
    /// refreshes portraits and the turn display, may play the enemy turn sound, and waits for the
    /// actor state's turn-start coroutine before invoking the callback.
    /// </summary>
    private System.Collections.IEnumerator AIStartTurnRoutine(TranspositionActor entity, System.Action callback)
    {
        if (_tbeManager.IsOutOfCombat && _mapManager.GetCurrentRoom().RoomCombatType == MapRoom.CombatType.NON_COMBAT)
        {
            callback?.Invoke();
            yield break;
        }
        _uiManager.UpdatePortraits();
        _uiManager.UpdateTurnDisplay();
        // Checking Available instants means an actor with no instants left neither plays the sound
        // nor uses up the once-between-player-turns flag for the actors after it.
        if (!showedMindTurnText && entity.GetAttribute("Available instants").CurrentValue > 0)
        {
            showedMindTurnText = true;
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Enemy turn", 0f, 1f);
        }
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        yield return entityAVState.OnTurnStart();
        callback?.Invoke();
    }

    /// <summary>
    /// Skipped out of combat, with the callback invoked at once. In combat it waits for the entity
    /// state's turn-start lasting-effect feedback before the callback.
    /// </summary>
    private System.Collections.IEnumerator LastingEffectFeedback(TranspositionActor entity, System.Action callback)
    {
        if (_tbeManager.IsOutOfCombat)
        {
            callback?.Invoke();
            yield break;
        }
        WLog.Log("AVEO: LastingEffectFeedback on entity " + entity.Id + " at time " + Time.time, WLog.LogLevel.verbose);
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        yield return entityAVState.OnTurnStartLastingEffectFeedback();
        callback?.Invoke();
    }

    /// <summary>
    /// End-of-turn counterpart of LastingEffectFeedback. It runs synchronously, with no wait, and
    /// is also skipped out of combat.
    /// </summary>
    private void EndTurnLastingEffectFeedback(TranspositionActor entity, System.Action callback)
    {
        if (_tbeManager.IsOutOfCombat)
        {
            callback?.Invoke();
            return;
        }
        GetEntityAVState(entity).OnTurnEndLastingEffectFeedback();
        callback?.Invoke();
    }

    /// <summary>
    /// AI moves only wait for the caster state's movement coroutine; there is no input lock, no AP
    /// refresh and no notification.
    /// </summary>
    private System.Collections.IEnumerator CastAIMovementActionEventRoutine(MovementAction action, System.Action callback)
    {
        EntityAudioVisualState casterAVState = GetEntityAVState(action.Caster);
        yield return casterAVState.OnMovementAction(action);
        callback?.Invoke();
    }

    /// <summary>
    /// Locks input to camera-only while the player's move plays and releases the lock before the
    /// callback. The raycast state is told about the move and AP widgets refresh before the
    /// animation. When out of combat, the raycast state is refreshed from the current room after
    /// the move ends.
    /// </summary>
    private System.Collections.IEnumerator CastPlayerMovementActionEventRoutine(MovementAction action, System.Action callback)
    {
        int lockLevelId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.CAMERA_ONLY);
        _playerRaycastAudioVisualState.OnMovementAction();
        TryUpdateAllEntityAPWidgets();
        EntityAudioVisualState casterAVState = GetEntityAVState(action.Caster);
        yield return casterAVState.OnMovementAction(action);
        if (_tbeManager.IsOutOfCombat)
        {
            _playerRaycastAudioVisualState.OnRoomStateUpdate(_mapManager.GetCurrentRoom());
        }
        Notify("Player cast movement", action);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockLevelId);
        callback?.Invoke();
    }

    /// <summary>
    /// Not a coroutine. A normal skill starts the caster's OnSkillAction coroutine, and an
    /// auto-cast skill calls OnAutoCastSkillAction. Both receive the callback, and this method
    /// never invokes it itself.
    /// </summary>
    private void CastAISkillActionEventRoutine(SkillAction action, System.Action callback)
    {
        EntityAudioVisualState casterAVState = GetEntityAVState(action.Caster);
        if (!action.AutoCast)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(casterAVState.OnSkillAction(action, callback));
            return;
        }
        casterAVState.OnAutoCastSkillAction(action, callback);
    }

    /// <summary>
    /// After the delayed-cast feedback ends, a retargeting skill notifies "Delayed single target".
    /// An enemy's offensive skill notifies "Delayed aoe" with the skill id, and any other skill
    /// notifies nothing.
    /// </summary>
    private System.Collections.IEnumerator CastAIDelayedSkillActionEventRoutine(SkillAction action, System.Action callback)
    {
        EntityAudioVisualState casterAVState = GetEntityAVState(action.Caster);
        yield return casterAVState.OnDelayedSkillAction(action);
        if (action.RetargetsOnCast)
        {
            Notify("Delayed single target", null);
        }
        else if (action.Caster.Team == EntityTeams.ENEMY && action.Skill.GetSkillAlignment() == EffectAlignment.Offense)
        {
            Notify("Delayed aoe", action.Skill.Id);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Moves the caster's placed delayed-skill feedback to the action's current position. Skills
    /// that retarget on cast are left untouched.
    /// </summary>
    private void UpdateAIDelayedSkillActionPositioning(SkillAction action, System.Action callback)
    {
        if (action.RetargetsOnCast)
        {
            return;
        }
        GetEntityAVState(action.Caster).UpdateDelayedActionPositioning(action);
        callback?.Invoke();
    }

    /// <summary>
    /// Auto-cast skills play without locking input. Other skills lock input to camera-only for the
    /// length of the player state's skill coroutine and then restore free camera control. Dash,
    /// teleport and swap skills skip the cast setup here. For the player,
    /// InstantMoveEffectApplication and StraightMovementEffectApplication run that setup when they
    /// receive a non-death skill action. "Player cast skill" is notified in both branches.
    /// </summary>
    private System.Collections.IEnumerator CastPlayerSkillActionEventRoutine(SkillAction action, System.Action callback)
    {
        if (!action.AutoCast)
        {
            int lockLevelId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.CAMERA_ONLY);
            if (!action.HasDash && !action.HasTeleport && !action.HasSwap)
            {
                PlayerSkillCastSetupAndAnnouncement();
            }
            else
            {
                TryUpdateAllEntityAPWidgets();
            }
            yield return EirisAudioVisualState.OnSkillAction(action, callback);
            _cameraMovementManager.RecoverFreeControl();
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockLevelId);
        }
        else
        {
            EirisAudioVisualState.OnAutoCastSkillAction(action, callback);
        }
        Notify("Player cast skill", action);
        callback?.Invoke();
    }

    /// <summary>
    /// Builds a localized error text from the action's validity and shows it in the error widget
    /// when it isn't empty. The "Action fail" sound plays for every invalid action, even when no
    /// text is shown, for example an INVALID_TILE on a movement action.
    /// </summary>
    private void InvalidActionRoutine(Mitevel.Transposition.Action action, System.Action callback)
    {
        string errorText = "";
        switch (action.Validity)
        {
            case ActionValidity.INVALID_TILE:
                // GetType() == typeof(...) matches only the exact class, so an action whose
                // runtime type derives from SkillAction falls through these branches and gets no
                // text.
                if (action.GetType() == typeof(SkillAction))
                {
                    errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTile");
                }
                break;
            case ActionValidity.INVALID_TARGET:
                if (action.GetType() == typeof(SkillAction))
                {
                    SkillAction skillAction = (SkillAction)action;
                    errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTarget");
                    // The localized template holds a {targetType} placeholder, which is replaced
                    // with the name of the skill's required center target type. Types not listed
                    // get the generic ally-or-enemy wording.
                    switch (skillAction.Skill.RequiredCenterTargetType)
                    {
                        case SkillTargetType.EMPTY_TILE:
                            errorText = errorText.Replace("{targetType}", Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTargetType_EmptyTile"));
                            break;
                        case SkillTargetType.FOE:
                            errorText = errorText.Replace("{targetType}", Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTargetType_Enemy"));
                            break;
                        case SkillTargetType.ALLY:
                            errorText = errorText.Replace("{targetType}", Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTargetType_Ally"));
                            break;
                        case SkillTargetType.SELF:
                            errorText = errorText.Replace("{targetType}", Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTargetType_Self"));
                            break;
                        default:
                            errorText = errorText.Replace("{targetType}", Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidTargetType_AllyOrEnemy"));
                            break;
                    }
                }
                break;
            case ActionValidity.INVALID_PATH:
                if (action.GetType() == typeof(SkillAction))
                {
                    errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidPath_Skill");
                }
                else if (action.GetType() == typeof(MovementAction))
                {
                    errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InvalidPath_Movement");
                }
                break;
            case ActionValidity.OUT_OF_RANGE:
                if (action.GetType() == typeof(SkillAction))
                {
                    // A skill whose SkillRange is 0 gets a dedicated message, while any other
                    // range, or any non-skill action, gets the generic out-of-range text.
                    if (((SkillAction)action).SkillRange == 0)
                    {
                        errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_OutOfRangeZeroRange");
                    }
                    else
                    {
                        errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_OutOfRange");
                    }
                }
                else
                {
                    errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_OutOfRange");
                }
                break;
            case ActionValidity.INSUFFICIENT_AP:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InsufficientAp");
                // Replaces {cost} with the caster's available instants over the action's AP cost.
                // For example, 2 instants left against a cost of 3 gives "- 2/3".
                // TryGetAttribute's result is dereferenced directly.
                errorText = errorText.Replace("{cost}", "- " + action.Caster.TryGetAttribute("Available instants").CurrentValue + "/" + action.APCost);
                break;
            case ActionValidity.INSUFFICIENT_AWARENESS:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InsufficientAwareness");
                // Same pattern with awareness. A caster at 1 awareness trying an action that costs
                // 4 gets "- 1/4".
                errorText = errorText.Replace("{cost}", "- " + action.Caster.Awareness + "/" + action.AwarenessCost);
                break;
            case ActionValidity.INSUFFICIENT_HP:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_InsufficientHp");
                break;
            case ActionValidity.TOO_MANY_IMPULSES:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_TooManyImpulses");
                break;
            case ActionValidity.TOO_UNSTABLE:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_TooUnstable");
                break;
            case ActionValidity.ROOTED:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_Rooted");
                break;
            case ActionValidity.GROUNDED:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_Grounded");
                break;
            case ActionValidity.IN_COOLDOWN:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_Cooldown");
                break;
            case ActionValidity.LOCKED:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_Locked");
                break;
            case ActionValidity.LOS:
                errorText = Singleton<LocUtility>.Instance.GetLocStringText("invalidActionError_LineOfSight");
                break;
        }
        if (!string.IsNullOrEmpty(errorText))
        {
            _uiManager.TranspoErrorWidget.DisplayError(errorText);
        }
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Action fail", 0f, 1f);
    }

    /// <summary>
    /// Clears every visible trace of an entity's pending delayed skill: its skill feedback, its
    /// action text widget, and its animation, which returns to idle.
    /// </summary>
    private void HideDelayedAction(TranspositionEntity entity)
    {
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        entityAVState.TryReleaseAllDelayedSkillFeedback();
        entityAVState.TryHideActionTextWidget();
        entityAVState.ResetToIdleAnim();
    }

    /// <summary>
    /// Locks input to camera-only and clears the interaction raycast feedback before the player's
    /// interaction animation. When the interaction triggers before the animation and does not kill
    /// on interact, the callback fires first, so the interaction resolves while the animation
    /// plays. Otherwise it fires at the end. The two conditions are exact complements, so the
    /// callback runs exactly once.
    /// </summary>
    private System.Collections.IEnumerator CastPlayerInteractionActionEventRoutine(InteractionAction action, System.Action callback)
    {
        int lockLevelId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.CAMERA_ONLY);
        _playerRaycastAudioVisualState.ReleaseInteractionActionRaycastFeedback();
        _playerRaycastAudioVisualState.ConfirmAction();
        TryUpdateAllEntityAPWidgets();
        if (action.Interaction.TriggerInteractionBeforeAnimation && !action.Interaction.KillOnInteract)
        {
            callback?.Invoke();
        }
        yield return EirisAudioVisualState.OnInteractionAction(action);
        _playerRaycastAudioVisualState.HideActionValidityWidget();
        Notify("Player cast interaction", action);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockLevelId);
        if (!action.Interaction.TriggerInteractionBeforeAnimation || action.Interaction.KillOnInteract)
        {
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Once a reward interaction on a chest has reached its trigger limit, the raycast state's
    /// chest line renderers are released. Other interactions need nothing after interpretation.
    /// </summary>
    private void CastedPlayerInteractionActionEvent(InteractionAction action, System.Action callback)
    {
        if (action.Interaction.Type == InteractionType.REWARD &&
            (action.Interaction.ReferenceEntity.Tags & TranspositionEntity.EntityTags.chest) != 0 &&
            action.Interaction.HasReachedTriggerLimit)
        {
            _playerRaycastAudioVisualState.ReleaseChestLineRenderers();
        }
    }

    private void ReleaseEntityOutOfFocusMark(TranspositionEntity entity)
    {
        GetEntityAVState(entity).TryReleaseOutOfFocusMark();
    }

    /// <summary>
    /// Overload for effects that come from a skill. The target is the action's target position, and
    /// the action is passed on so that a player cast can run the skill setup.
    /// </summary>
    private void GenericInstantMoveEffectApplication(EffectParameterWrapper parameterWrapper, bool isJump, System.Action callback)
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(InstantMoveEffectApplication(parameterWrapper.caster,
            parameterWrapper.action.TargetPosition, parameterWrapper.action, isJump, callback));
    }

    /// <summary>
    /// Overload for bare entity-and-position payloads. With no skill action passed, the player
    /// skill setup is never run on this path.
    /// </summary>
    private void GenericInstantMoveEffectApplication(EntityAndPosition entityAndPos, bool isJump, System.Action callback)
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(InstantMoveEffectApplication(entityAndPos.entity,
            entityAndPos.pos, null, isJump, callback));
    }

    /// <summary>
    /// Runs the player cast setup only for a player move caused by a skill that isn't an on-death
    /// skill, and then waits for the entity's instant-move feedback (a jump when isJump is set).
    /// When out of combat, the raycast room state is refreshed afterwards because the entity's tile
    /// has changed.
    /// </summary>
    private System.Collections.IEnumerator InstantMoveEffectApplication(TranspositionEntity entity, Position2D targetPos, SkillAction action, bool isJump, System.Action callback)
    {
        bool isPlayer = entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid();
        if (isPlayer && action != null && !action.OnDeath)
        {
            PlayerSkillCastSetupAndAnnouncement();
        }
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        yield return entityAVState.OnInstantMovementEffect(targetPos, action, isJump);
        if (_tbeManager.IsOutOfCombat)
        {
            _playerRaycastAudioVisualState.OnRoomStateUpdate(_mapManager.GetCurrentRoom());
        }
        // Camera control returns only when the moved player is also the actor in turn. A move on
        // the player during another actor's turn leaves the camera where that turn put it.
        if (isPlayer && _tbeManager.IsEntityInTurn((TranspositionActor)entity))
        {
            _cameraMovementManager.RecoverFreeControl();
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Straight-line counterpart of InstantMoveEffectApplication. It keys on the effect's target
    /// rather than the caster and has no out-of-combat raycast refresh.
    /// </summary>
    private System.Collections.IEnumerator StraightMovementEffectApplication(MoveEffectParameterWrapper parameterWrapper, System.Action callback)
    {
        bool isPlayer = parameterWrapper.param.Target.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid();
        if (isPlayer && parameterWrapper.param.action != null && !parameterWrapper.param.action.OnDeath)
        {
            PlayerSkillCastSetupAndAnnouncement();
        }
        EntityAudioVisualState targetAVState = GetEntityAVState(parameterWrapper.param.Target);
        yield return targetAVState.OnStraightMovementEffect(parameterWrapper);
        if (isPlayer && _tbeManager.IsEntityInTurn((TranspositionActor)parameterWrapper.param.Target))
        {
            _cameraMovementManager.RecoverFreeControl();
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Soft-locks input for the full effect. With a fade-in of 0.5 s, a duration of 2 s and a
    /// fade-out of 1 s, the overlay fades out at 2.5 s and the lock and callback come at 3.5 s. The
    /// post-process overlay receives the same timings, so it fades in step with the hallucination.
    /// </summary>
    private System.Collections.IEnumerator Hallucination(float duration, System.Action callback)
    {
        int inputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Hallucination", 0f, 1f);
        _hallucinationManager.FadeInHallucination(_aveoSo.hallucinationFadeInDuration);
        _postProcessManager.OverlayPostProcess("Hallucination", 1f, _aveoSo.hallucinationFadeInDuration, _aveoSo.hallucinationFadeOutDuration, duration);
        yield return new WaitForSeconds(_aveoSo.hallucinationFadeInDuration + duration);
        _hallucinationManager.FadeOutHallucination(_aveoSo.hallucinationFadeOutDuration);
        yield return new WaitForSeconds(_aveoSo.hallucinationFadeOutDuration);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(inputLockId);
        callback?.Invoke();
    }

    /// <summary>
    /// The feedback manager registers every effect, even when debug settings exclude the effect's
    /// VFX. Before the entity state plays the VFX, the routine waits until the target has a world
    /// transform, which covers effects landing on an entity whose transform has not been set up
    /// yet.
    /// </summary>
    private System.Collections.IEnumerator EffectApplication(EffectParameterWrapper parameterWrapper, System.Action callback)
    {
        _effectFeedbackManager.RegisterFeedback(parameterWrapper);
        if (!Singleton<Mitevel.Debugging.DebugParameters>.Instance.ShouldExcludeVFX(parameterWrapper.Effect.MethodName))
        {
            if (Singleton<IsometricWorldManager>.Instance.GetEntityTransform(parameterWrapper.Target.EID) == null)
            {
                yield return new WaitUntil(() => Singleton<IsometricWorldManager>.Instance.GetEntityTransform(parameterWrapper.Target.EID) != null);
            }
            GetEntityAVState(parameterWrapper.Target).OnEffectApplication(parameterWrapper);
        }
        string methodName = parameterWrapper.Effect.MethodName;
        // For these two effect names, after half a second "Disabled enemy" is notified, but only
        // if the target is still alive with more than 1 HP.
        if (methodName == "Unyielding" || methodName == "Alert")
        {
            yield return new WaitForSeconds(0.5f);
            if (!parameterWrapper.Target.IsDead && parameterWrapper.Target.GetAttribute("Hp").CurrentValue > 1)
            {
                Notify("Disabled enemy", null);
            }
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Damage and healing only register with the feedback manager. No callback is taken or invoked.
    /// </summary>
    private void DamageApplicationEvent(DamageParameterWrapper damageParams)
    {
        _effectFeedbackManager.RegisterFeedback(damageParams);
    }

    private void HealingApplicationEvent(GenericEffectParameterWrapper healParams)
    {
        _effectFeedbackManager.RegisterFeedback(healParams);
    }

    /// <summary>
    /// Ignores a null or dead actor, so no AP-restore feedback plays on a corpse.
    /// </summary>
    private void APRestoreApplicationEvent(TranspositionActor entity)
    {
        if (entity == null || entity.IsDead)
        {
            return;
        }
        GetEntityAVState(entity).OnApRestoreEffect();
    }

    /// <summary>
    /// A burn on the player refreshes every actor's AP widget, while a burn on anyone else
    /// refreshes only that actor's widget, before the burn feedback plays.
    /// </summary>
    private void APBurnApplicationEvent(TranspositionActor entity)
    {
        if (entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            TryUpdateAllEntityAPWidgets();
        }
        else
        {
            TryUpdateAPWidget(entity);
        }
        GetEntityAVState(entity).OnApBurnEffect();
    }

    /// <summary>
    /// Starts the awareness feedback coroutine and returns without waiting. The tag passes no
    /// callback here.
    /// </summary>
    private void AwarenessAdditionEvent(TranspositionActor actor, bool waitForTrail)
    {
        EntityAudioVisualState actorAVState = GetEntityAVState(actor);
        Singleton<CoroutineManager>.Instance.CallCoroutine(actorAVState.OnAddAwarenessEffect(waitForTrail));
    }

    private void EffectTurnDecreasedEvent(TranspositionEntity entity)
    {
        GetEntityAVState(entity).OnEffectTurnDecreased();
    }

    /// <summary>
    /// Plays tick feedback unless debug settings exclude this effect's VFX. The callback runs
    /// either way.
    /// </summary>
    private void EffectTickEvent(EffectParameterWrapper wrapper, System.Action callback)
    {
        if (!Singleton<Mitevel.Debugging.DebugParameters>.Instance.ShouldExcludeVFX(wrapper.Effect.MethodName))
        {
            GetEntityAVState(wrapper.Target).OnEffectTicked(wrapper);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// The miss feedback receives whether the miss was a resist. A player miss refreshes all AP
    /// widgets and the skill widget. A controlled non-player entity refreshes only its own AP
    /// widget, which relies on such entities being TranspositionActors.
    /// </summary>
    private void EffectMissEvent(FailedEffectInformation failInformation, System.Action callback)
    {
        GetEntityAVState(failInformation.entity).OnEffectMissed(failInformation.missType == FailedEffectInformation.MissType.RESISTED);
        if (failInformation.entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            TryUpdateAllEntityAPWidgets();
            _uiManager.UpdatePlayerSkillWidget();
        }
        else if (failInformation.entity.IsControlled)
        {
            TryUpdateAPWidget((TranspositionActor)failInformation.entity);
        }
        callback?.Invoke();
    }

    private void EffectReflectEvent(EntityAndEffectMethod entityAndEffectMethod, System.Action callback)
    {
        GetEntityAVState(entityAndEffectMethod.entity).OnEffectReflected(entityAndEffectMethod.effectMethod);
        callback?.Invoke();
    }

    private void EffectRemovedEvent(EntityEffectPair entityEffectPair)
    {
        GetEntityAVState(entityEffectPair.Entity).OnRemoveLastingEffect(entityEffectPair.Effect);
    }

    private System.Collections.IEnumerator InterruptDelayedCast(TranspositionActor actor, System.Action callback)
    {
        EntityAudioVisualState actorAVState = GetEntityAVState(actor);
        yield return actorAVState.OnDelayedSkillCastInterruption();
        callback?.Invoke();
    }

    /// <summary>
    /// Shows the tile-effect feedback, optionally with its move VFX, and notifies "Saw tile effect"
    /// with the effect id.
    /// </summary>
    private void AddTileEffectRoutine(TileEffectParameterWrapper tEffectParamsWrapper, System.Action callback)
    {
        _tileEffectAudioVisualState.TryDisplayTileEffectAudioVisualFeedback(tEffectParamsWrapper.tilePos, tEffectParamsWrapper.tEffect.id, tEffectParamsWrapper.useMoveVfx);
        Notify("Saw tile effect", tEffectParamsWrapper.tEffect.id);
        callback?.Invoke();
    }

    /// <summary>
    /// Releases the feedback at that tile for that effect id only, leaving any other effects on the
    /// tile in place.
    /// </summary>
    private void RemoveTileEffectRoutine(TileEffectParameterWrapper tEffectParamsWrapper, System.Action callback)
    {
        _tileEffectAudioVisualState.TryReleaseTileEffectAudioVisualFeedback(tEffectParamsWrapper.tilePos, tEffectParamsWrapper.tEffect.id);
        callback?.Invoke();
    }

    private void ToggleTileEffectVisual(TileEffectVisualToggleParams parameters, System.Action callback)
    {
        _tileEffectAudioVisualState.ToggleTileEffectAudioVisualFeedback(parameters.pos, parameters.state);
        callback?.Invoke();
    }

    private void ToggleTileLosFeedback(TileEffectVisualToggleParams parameters, System.Action callback)
    {
        callback?.Invoke();
    }

    private void UpdateAp(TranspositionActor actor)
    {
        TryUpdateAPWidget(actor);
    }

    /// <summary>
    /// Converts the grid position to an isometric world position before spawning the particle. Only
    /// effect-application VFX also play a sound, which uses the VFX id as its sound id.
    /// </summary>
    private void TriggerVfx(VfxInstanceData vfxInstanceData, System.Action callback)
    {
        Vector3 worldPos = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(vfxInstanceData.targetPos.x, vfxInstanceData.targetPos.y, 1);
        _particleManager.DisplayParticleObject(vfxInstanceData.vfxType, vfxInstanceData.vfxId, worldPos, Vector3.zero, null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
        if (vfxInstanceData.vfxType == ParticleManager.VFXType.effectApplication)
        {
            _audioManager.PlaySound(AudioManager.SFXType.effectSFX, vfxInstanceData.vfxId, 0f, 1f);
        }
    }

    /// <summary>
    /// Plays a sound and the effect's localized label over the interrupting entity. One second
    /// later it hands camera control back; nothing is returned to the caller.
    /// </summary>
    private System.Collections.IEnumerator EnraptListenerInterrupt(TranspositionEntity interruptingEntity)
    {
        _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Annihilate", 0f, 1f);
        EffectInfo effectInfo = DescriptionParser.GetEffectInfo("Enrapt listener");
        _uiManager.textSpawningManager.DisplayText(Singleton<LocUtility>.Instance.GetLocStringText(effectInfo.effectLabel), effectInfo.textType, interruptingEntity, Vector2.zero, true, -1f);
        yield return new WaitForSeconds(1f);
        _cameraMovementManager.RecoverFreeControl();
    }

    private void UpdateEffectsWidget(TranspositionEntity entity)
    {
        _uiManager.UpdateEffectsWidget(entity, false);
    }

    private void LootItemInTranspoRoutine(Quality quality, System.Action callback)
    {
        EirisAudioVisualState.OnLootItemInTranspo(quality);
        callback?.Invoke();
    }

    /// <summary>
    /// Notifies "End turn post tutorial" only during combat. It then refreshes AP widgets, drops
    /// every raycast, ends the player state's turn and hides skill results before notifying "Player
    /// end turn".
    /// </summary>
    private void PlayerEndTurnEventRoutine(TranspositionActor entity, System.Action callback)
    {
        if (!_tbeManager.IsOutOfCombat)
        {
            Notify("End turn post tutorial", null);
        }
        TryUpdateAllEntityAPWidgets();
        _playerRaycastAudioVisualState.ReleaseAllRaycast();
        EirisAudioVisualState.OnTurnEnd();
        _uiManager.HideAllSkillResults();
        Notify("Player end turn", null);
        callback?.Invoke();
    }

    /// <summary>
    /// Skips the end-turn feedback for a null or dead actor, but still invokes the callback.
    /// </summary>
    private void AIEndTurnEventRoutine(TranspositionActor entity, System.Action callback)
    {
        if (entity != null && !entity.IsDead)
        {
            GetEntityAVState(entity).OnTurnEnd();
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Used for disabled actors: they show no feedback of their own and only hold the turn for
    /// entityDisableStartTurnDelay seconds.
    /// </summary>
    private System.Collections.IEnumerator DisabledEntityEndTurnRoutine(TranspositionActor entity, System.Action callback)
    {
        yield return new WaitForSeconds(_aveoSo.entityDisableStartTurnDelay);
        callback?.Invoke();
    }

    /// <summary>
    /// Waits until the room reward panel is closed and instability is no longer beyond its maximum,
    /// so that disconnection feedback doesn't play over them. It then hard-locks input and runs the
    /// 3-second post-process and audio fades alongside the player's death coroutine.
    /// </summary>
    private System.Collections.IEnumerator PlayerDisconnectionEventRoutine(TranspositionEntity entity, System.Action callback)
    {
        yield return new WaitUntil(() => !_uiManager.roomCompletionRewardPanel.IsUp && !_patientStabilityManager.IsBeyondMaxInstabilityLevel);
        int lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _playerRaycastAudioVisualState.ReleaseAllRaycast();
        _uiManager.textSpawningManager.HideAllText();
        _postProcessManager.FadeFromTo("Transposition", "Transposition disconnection", 3f, Ease.Linear, false);
        _onScreenEventManager.ShakeScreen(ShakeEvent.playerDown);
        _audioManager.FadeToMixerSnapshotData("Transposition down", 3f);
        yield return EirisAudioVisualState.OnEntityDeath();
        _uiManager.deathPanel.Display();
        // The callback runs as soon as the death panel shows. Re-parenting the combat log, a 0.1 s
        // pause, the "Eiris disconnection" notification and the lock release all come after it.
        callback?.Invoke();
        _combatLog.SetDeathParenting();
        yield return new WaitForSeconds(0.1f);
        Notify("Eiris disconnection", null);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
    }

    /// <summary>
    /// Undoes the disconnection fades over eirisResurrectionScreenEventFadeDuration while the
    /// player's resurrection coroutine plays, then resets the combat log parenting and notifies
    /// before the callback.
    /// </summary>
    private System.Collections.IEnumerator PlayerResurrectionEventRoutine(EffectParameterWrapper param, System.Action callback)
    {
        TryUpdateAllEntityAPWidgets();
        _audioManager.FadeToPreviousMixerSnapshotData(_aveoSo.eirisResurrectionScreenEventFadeDuration);
        _postProcessManager.FadeFromTo("Transposition disconnection", "Transposition", _aveoSo.eirisResurrectionScreenEventFadeDuration, Ease.Linear, false);
        _onScreenEventManager.ShakeScreen(ShakeEvent.playerRes);
        yield return EirisAudioVisualState.OnEirisResurrection(param);
        _combatLog.ResetParenting();
        Notify("Eiris resurrected", null);
        callback?.Invoke();
    }

    /// <summary>
    /// Waits for the reward panel to close, then hard-locks input and plays the final-death sound,
    /// fades and animation. If the main objective is a boss kill and that boss is still in the turn
    /// order, "Died against entity" is notified with its id first.
    /// </summary>
    private System.Collections.IEnumerator PlayerFinalDeathEventRoutine(TranspositionEntity entity, System.Action callback)
    {
        yield return new WaitUntil(() => !_uiManager.roomCompletionRewardPanel.IsUp);
        _combatLog.ResetParenting();
        if (_objectiveManager.MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity &&
            _tbeManager.EntitiesInTurnOrder.Find(x => x.Id == _objectiveManager.MainObjective.GetTargetId()) != null)
        {
            Notify("Died against entity", _objectiveManager.MainObjective.GetTargetId());
        }
        Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _playerRaycastAudioVisualState.ReleaseAllRaycast();
        _uiManager.textSpawningManager.HideAllText();
        _onScreenEventManager.ShakeScreen(ShakeEvent.playerDown);
        _postProcessManager.EnablePostProcess("Transposition start", _aveoSo.eirisFinalDeathFeedbackDuration);
        FadeOut(_aveoSo.eirisFinalDeathFeedbackDuration, null);
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Give up", 0f, 1f);
        _audioManager.FadeToMixerSnapshotData("Transposition menu", _aveoSo.victoryEventSnapshotFadeDuration);
        yield return EirisAudioVisualState.OnEirisFinalDeath(_aveoSo.eirisFinalDeathFeedbackDuration);
        StopMusic(_aveoSo.displayFailureMenuFadeDuration);
        if (_gameState.isInitialized && _gameState.transpositionData.patient != null &&
            _gameState.transpositionData.patient.InTranspoEvents != null && !_gameState.transpositionData.abandoned)
        {
            bool isEventComplete = false;
            foreach (InTranspoEvent inTranspoEvent in _gameState.transpositionData.patient.InTranspoEvents)
            {
                // An event runs only when its condition is onFinalDeath and its dependency is null
                // or already completed. Each one is sent through Update's storytelling branch, and
                // the loop waits for its completion before checking the next, so the events play
                // one after another in list order.
                if ((inTranspoEvent.dependencyEvent == null || _gameState.progressionState.completedEventIds.Contains(inTranspoEvent.dependencyEvent)) &&
                    inTranspoEvent.eventCondition == InTranspoEvent.eCondition.onFinalDeath)
                {
                    isEventComplete = false;
                    Update(TRIGGER_STORYTELLING_EVENT, inTranspoEvent.eventId, () => isEventComplete = true);
                    yield return new WaitUntil(() => isEventComplete);
                }
            }
        }
        _uiManager.DisplayFailure();
        _postProcessManager.DisablePostProcess(_aveoSo.displayFailureMenuFadeDuration);
        // The null-conditional chain gives null when any part is missing, and null is not equal to
        // false. The fade-in therefore runs only when MapData exists and skipVictoryMenu is false.
        if (_gameState?.transpositionData?.patient?.MapData?.skipVictoryMenu == false)
        {
            FadeIn(_aveoSo.displayFailureMenuFadeDuration * 0.5f, null);
        }
        Notify("Eiris final death", null);
    }

    /// <summary>
    /// Drops the raycast hover on the dying entity, then plays death part one. An objective entity
    /// shakes the screen. An entity carrying awareness sends a trail particle from its position to
    /// the player's position, lasting 1.5 times the trail VFX's own duration. After portraits
    /// refresh, death part two plays and the cached state is removed.
    /// </summary>
    private System.Collections.IEnumerator AIDeathEventRoutine(TranspositionEntity entity, System.Action callback)
    {
        _playerRaycastAudioVisualState.ReleaseRaycastedEntityFeedback(entity.EID);
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        yield return entityAVState.OnEntityDeath();
        if (entity.IsObjective)
        {
            _onScreenEventManager.ShakeScreen(ShakeEvent.bossDead);
        }
        if (entity.AwarenessValue > 0)
        {
            Vector3 eirisWorldPos = EirisAudioVisualState.ReturnEntityWorldPosition(true);
            Vector3 entityWorldPos = entityAVState.ReturnEntityWorldPosition(true);
            VFXData trailVfx = _vfxSo.GetVFX(ParticleManager.VFXType.misc, "Awareness gain trail");
            _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Awareness gain trail", entityWorldPos, eirisWorldPos, Vector3.zero, null, null, null, null, trailVfx.duration * 1.5f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
        }
        _uiManager.UpdatePortraits();
        callback?.Invoke();
        yield return entityAVState.OnEntityDeathPart2();
        callback?.Invoke();
        RemoveEntityAVState(entity.EID);
    }

    /// <summary>
    /// Cancels the skill icon's hover feedback, shows the chosen skill, clears raycasted actions
    /// and tells the player state about the input. The &amp;&amp; short-circuit leaves skill.Id
    /// unread when the input is -1, so the confirm sound only plays for a real skill other than
    /// Auto-attack.
    /// </summary>
    private void PlayerSkillInputEvent(int playerSkillInput, System.Action callback)
    {
        _uiManager.PlayerSkillWidget?.CancelSkillIconRaycastFeedback();
        Skill skill = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().GetSkill(playerSkillInput);
        _uiManager.UpdatePlayerSkillWidget(skill, true, false);
        _playerRaycastAudioVisualState.ReleaseRaycastedActionAndHideUIWidgets();
        EirisAudioVisualState.OnPlayerSkillInput(playerSkillInput);
        if (playerSkillInput != -1 && skill.Id != "Auto-attack")
        {
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Confirm action", 0f, 1f);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Refreshes the skill widget for the rejected slot, without the sound or the raycast clearing
    /// of a valid input.
    /// </summary>
    private void InvalidPlayerSkillInputEventRoutine(int playerSkillInput, System.Action callback)
    {
        _uiManager.UpdatePlayerSkillWidget(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().GetSkill(playerSkillInput), true, false);
        callback?.Invoke();
    }

    /// <summary>
    /// Clears the movement tile the player controller had raycasted before the skill preview is
    /// shown, so the two previews don't overlap. The cast requires the player's controller to be a
    /// PlayerEntityController.
    /// </summary>
    private void PlayerSkillRaycastEventRoutine(SkillAction action, System.Action callback)
    {
        ((PlayerEntityController)Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Controller).ReleaseRaycastedMovementTile();
        EirisAudioVisualState.OnSkillRaycast(action);
        _playerRaycastAudioVisualState.OnSkillRaycast(action);
        callback?.Invoke();
    }

    /// <summary>
    /// Confirmed movement raycast; the selection preview below differs only in calling
    /// OnPreviewMovementRaycast on the raycast state.
    /// </summary>
    private void PlayerMovementRaycastConfirmationEventRoutine(MovementAction action, System.Action callback)
    {
        EirisAudioVisualState.OnMovementRaycast();
        _playerRaycastAudioVisualState.OnMovementRaycast(action);
        callback?.Invoke();
    }

    private void PlayerMovementRaycastSelectionEventRoutine(MovementAction action, System.Action callback)
    {
        EirisAudioVisualState.OnMovementRaycast();
        _playerRaycastAudioVisualState.OnPreviewMovementRaycast(action);
        callback?.Invoke();
    }

    private void PlayerInteractionRaycastEventRoutine(InteractionAction action, System.Action callback)
    {
        EirisAudioVisualState.OnInteractionRaycast(action);
        _playerRaycastAudioVisualState.OnInteractionRaycast(action);
        callback?.Invoke();
    }

    private void PlayerNullActionRaycast(System.Action callback)
    {
        _playerRaycastAudioVisualState.OnNullRaycast();
        callback?.Invoke();
    }

    private void EntityRaycast(EntityID eid, System.Action callback)
    {
        _playerRaycastAudioVisualState.OnEntityRaycastUpdate(eid);
        callback?.Invoke();
    }

    /// <summary>
    /// Exit tooltips are hidden everywhere except the hovered tile. A position without a tile hides
    /// the tile tooltip and stops there. Exit tooltips are only offered out of combat, and then the
    /// raycast state updates for the tile.
    /// </summary>
    private void TileRaycast(Position2D pos, System.Action callback)
    {
        _roomExitAudioVisualState.HideExitTooltipsExceptPos(pos, true);
        Mitevel.Tiles.Tile tile = _gridFunctions.GetTilePublic(pos);
        if (tile == null)
        {
            _uiManager.HideTileTooltipWidget();
            callback?.Invoke();
            return;
        }
        if (_tbeManager.IsOutOfCombat)
        {
            _roomExitAudioVisualState.TryDisplayExitTooltip(pos, false);
        }
        _playerRaycastAudioVisualState.OnTileRaycastUpdate(tile, pos);
        callback?.Invoke();
    }

    /// <summary>
    /// Turning off is refused while the details-mode singleton reports IsOn, and a request for the
    /// current state is a no-op. Otherwise the singleton's HoldingAlt flag follows the request.
    /// Live entities not mid-spawn get their outline set to match. Saturation goes to 0 when on and
    /// -1 when off, and obstacle alpha goes to 0.5 when on and 1 when off, all instantly.
    /// </summary>
    private void ToggleDetailsMode(bool isOn)
    {
        if (!isOn && Singleton<DetailsModeSingleton>.Instance.IsOn)
        {
            return;
        }
        if (DetailsModeOn == isOn)
        {
            return;
        }
        Singleton<DetailsModeSingleton>.Instance.HoldingAlt = isOn;
        DetailsModeOn = isOn;
        _playerRaycastAudioVisualState.UpdatePassiveCursorIfCurrentlyPassive();
        _uiManager.ToggleDetailsMode(isOn);
        bool outlineOn = DetailsModeOn;
        foreach (TranspositionEntity entity in _tbeManager.GetAllEntities())
        {
            if (!entity.IsDead && !entity.StatusComponent.IsSpawnInProgress)
            {
                GetEntityAVState(entity).ToggleHighlightOutline(outlineOn);
            }
        }
        _decorMatManager.SetAllTileFloat("_Saturation", isOn ? 0f : -1f, 0f);
        _decorMatManager.SetObstacleFloat("_Saturation", isOn ? 0f : -1f, 0f);
        _decorMatManager.SetObstacleFloat("_AlphaMultiplier", isOn ? 0.5f : 1f, 0f);
    }

    private void CameraZoomCallback(float zoom)
    {
    }

    private void CenterCameraOnEntityEvent(TranspositionEntity entity, System.Action callback)
    {
        _cameraMovementManager.CenterCameraOnEntity(entity, false);
        callback?.Invoke();
    }

    /// <summary>
    /// Centers the camera on the entity, opens its inspection widget and notifies the FTUE examine
    /// tag.
    /// </summary>
    private void InspectEntity(TranspositionEntity hoveredEntity)
    {
        _cameraMovementManager.CenterCameraOnEntity(hoveredEntity, false);
        _uiManager.DisplayEntityInspectionWidget(hoveredEntity);
        Notify("FTUE Examine entity", null);
    }

    /// <summary>
    /// Locks the camera, hides exit tooltips, plays the player's exit feedback and releases
    /// feedback on controlled non-player entities. It then fades out over roomFadeOutDuration.
    /// Raycast and exit-tile feedback are released only once the screen is dark, and
    /// roomFadeOutYieldDuration passes before the callback.
    /// </summary>
    private System.Collections.IEnumerator OnRoomExit(MapRoom.Exits exitDirection, System.Action callback)
    {
        _cameraMovementManager.LockControl();
        _roomExitAudioVisualState.HideAllExitTooltips();
        EirisAudioVisualState.OnExitRoom(exitDirection);
        foreach (TranspositionEntity entity in _tbeManager.GetAllEntities()
                     .Where(x => x.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid() && x.IsControlled)
                     .ToList())
        {
            GetEntityAVState(entity).ReleaseAllEntityFeedback();
        }
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Exit room", 0f, 1f);
        _onScreenEventManager.FadeOut(_aveoSo.roomFadeOutDuration, null, default(Color));
        yield return new WaitForSeconds(_aveoSo.roomFadeOutDuration);
        _playerRaycastAudioVisualState.ReleaseAllRaycast();
        _roomExitAudioVisualState.ReleaseExitTileFeedback();
        yield return new WaitForSeconds(_aveoSo.roomFadeOutYieldDuration);
        // The non-player states are dropped after the callback returns, and
        // RemoveAllEntityAVStatesButPlayer reads GetAllEntities at that moment. It therefore
        // clears whatever entities the manager lists once the callback has run.
        callback?.Invoke();
        RemoveAllEntityAVStatesButPlayer();
    }

    private System.Collections.IEnumerator OnRoomEnter(RoomFadeInParameters parameters, System.Action callback)
    {
        MapRoom.Exits exitDirection = parameters.exitDir;
        MapRoom room = _mapManager.GetCurrentRoom();
        TranspositionEntity playerEntity = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
        BiomeData biomeData = _biomeSo.GetBiomeData(_mapManager.GetMap().MapBiome);
        // A map with any corruption uses the biome asset's corruption environment, whatever the
        // biome. Otherwise the room's compatible sub-biomes choose the environment, with the biome
        // default as fallback.
        BiomeEnvironmentData environmentData = _mapManager.GetMap().CorruptionLevel > 0
            ? _biomeSo.corruptionEnvironmentData
            : biomeData.GetSubBiomeOrDefaultEnvironmentData(room.CompatibleSubBiomes);
        List<TranspositionEntity> entities = _tbeManager.GetAllEntities();
        // Every entity, player included, runs its universal spawn setup before anything is shown,
        // which also creates each cached state.
        foreach (TranspositionEntity entity in entities)
        {
            GetEntityAVState(entity).OnEntitySpawnUniversal();
        }
        if (_gameState?.transpositionData?.simulator == true)
        {
            PlayMusic("Simulator music", _aveoSo.combatRoomMusicFadeInDuration);
        }
        _roomExitAudioVisualState.SetExitTileRooms(room);
        _roomExitAudioVisualState.ToggleDoors();
        _combatLog.Clear();
        _uiManager.InsightGaugeWidget.UpdateDepth(room.RoomDepth);
        _cameraMovementManager.LockControl();
        // The camera is placed instantly beside the player, on the side the player came from, and
        // then the screen fades in.
        RoomEnter_SetInitialCameraPositionOnRoomEnter(playerEntity.Position, exitDirection);
        _onScreenEventManager.FadeIn(_aveoSo.roomFadeInDuration, null, default(Color));
        // Cached before any intro zoom so that the zoom can later be restored by the combat
        // branch, which also raises it to at least combatRoomIntroBaseCameraOrthoSize.
        float cachedOrthoSize = _cameraMovementManager.mainCamera.orthographicSize;
        UpdatePatientStateWidgetAttentionLevel();
        if (_tbeManager.IsOutOfCombat)
        {
            switch (room.RoomType)
            {
                // The start room plays a random ambient loop, and the unaware post-process is
                // applied unless the map disables patient state, where a missing MapData counts as
                // enabled. The player's start-room coroutine runs alongside the map-name
                // introduction, and only the introduction is waited on before the objectives
                // widget pulses.
                case RoomType.START:
                    _ambientSoundObject = _audioManager.PlaySound(AudioManager.SFXType.ambient, environmentData.GetRandomAmbientSoundId(), 1f, 1f);
                    if (_gameState.transpositionData?.patient?.MapData == null || !_gameState.transpositionData.patient.MapData.disablePatientState)
                    {
                        _postProcessManager.FadeFromTo("", "Transposition patient unaware", 0f, Ease.InSine, false);
                    }
                    Singleton<CoroutineManager>.Instance.CallCoroutine(EirisAudioVisualState.OnEnterStartRoom());
                    yield return RoomEnter_StartRoomIntroduction();
                    _uiManager.ObjectivesWidget.PunchScaleDisplay();
                    Notify("Entered transposition", null);
                    break;
                // Pans to the average position of uncontrolled chest entities and holds there for
                // roomFadeIntroStayOnPointOfInterestDuration.
                case RoomType.CHEST:
                    _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Chest room discovery", 0f, 1f);
                    Vector2 chestsCenter = _gridFunctions.GetAverageWorldPosBetweenEntities(entities
                        .Where(e => !e.IsControlled && (e.Tags & TranspositionEntity.EntityTags.chest) != 0)
                        .ToList());
                    yield return YieldForCameraMovement(chestsCenter, _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
                    yield return new WaitForSeconds(_aveoSo.roomFadeIntroStayOnPointOfInterestDuration);
                    break;
                // Arena rooms first pan to any chests, refreshing their unlock widgets. They then
                // focus on the first entity whose interaction skill is Interaction_arenaUnpacify,
                // playing one of its dialogue lines, or on the grid center when there is none.
                case RoomType.ARENA:
                    _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Instability", 0f, 1f);
                    List<TranspositionEntity> arenaChests = entities
                        .Where(e => !e.IsControlled && (e.Tags & TranspositionEntity.EntityTags.chest) != 0)
                        .ToList();
                    if (!CollectionsUtility.NullOrEmpty(arenaChests))
                    {
                        foreach (TranspositionEntity chest in arenaChests)
                        {
                            _unlockConditionManager.Widget.UpdateEntity(chest);
                        }
                        Vector2 arenaChestsCenter = _gridFunctions.GetAverageWorldPosBetweenEntities(arenaChests);
                        yield return YieldForCameraMovement(arenaChestsCenter, _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
                        yield return new WaitForSeconds(_aveoSo.roomFadeIntroStayOnPointOfInterestDuration);
                    }
                    List<TranspositionEntity> unpacifyEntities = entities
                        .Where(e => e.Interaction?.Skill?.Id == "Interaction_arenaUnpacify")
                        .ToList();
                    TranspositionEntity unpacifyEntity = unpacifyEntities.Count > 0 ? unpacifyEntities[0] : null;
                    if (unpacifyEntity != null)
                    {
                        EntityAudioVisualState unpacifyAVState = GetEntityAVState(unpacifyEntity);
                        unpacifyAVState.PlayRandomDialogueLine(_aveoSo.aiTurnStartDialogueDisplayDuration);
                        yield return unpacifyAVState.YieldForMoveCameraToEntity(_aveoSo.roomFadeInDuration, true, true);
                    }
                    else
                    {
                        yield return YieldForCameraMovement(_gridFunctions.ReturnCenterPos(), _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
                    }
                    yield return new WaitForSeconds(_aveoSo.roomFadeIntroStayOnPointOfInterestDuration);
                    // Each first-time entity is enqueued and its panel coroutine is then yielded
                    // directly. The routine dequeues its own entry at the end, so the queue is
                    // back to its previous content before the next entity. Because the routine is
                    // yielded here, it does not wait for the head of the queue.
                    if (parameters != null && parameters.firstTimeEncounterEntities.Count > 0)
                    {
                        foreach (TranspositionEntity firstEncounterEntity in parameters.firstTimeEncounterEntities)
                        {
                            _firstEncountersQueuing.Enqueue((firstEncounterEntity, null));
                            yield return EntityFirstTimeEncounterRoutine(firstEncounterEntity, null);
                            yield return new WaitForSeconds(_aveoSo.delayBetweenEntityFirstTimeEncounterFeedback);
                        }
                    }
                    break;
                // Other out-of-combat rooms just pan to the player.
                default:
                    yield return YieldForCameraMovement(EirisAudioVisualState.ReturnEntityWorldPosition(true), _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
                    break;
            }
        }
        else
        {
            // Zooms out instantly to the combat intro size when the camera is closer than that,
            // but never zooms in.
            if (cachedOrthoSize < _aveoSo.combatRoomIntroBaseCameraOrthoSize)
            {
                CameraZoom(_aveoSo.combatRoomIntroBaseCameraOrthoSize, 0f, null, Ease.Linear);
            }
            // The first objective entity is treated as the boss; its cast assumes that entity is
            // an actor. With no boss, bossAVState stays null and the intro takes the non-boss
            // path.
            TranspositionActor bossEntity = (TranspositionActor)entities.Find(x => x.IsObjective);
            EntityAudioVisualState bossAVState = bossEntity == null ? null : GetEntityAVState(bossEntity);
            // When storytelling events are pending, spawning skips its own camera pan and
            // post-spawn delay, and the pre-room storytelling events are resolved right after.
            yield return RoomEnter_SpawnEntities(entities, bossAVState, parameters.HasStorytellingEvents);
            if (parameters.HasStorytellingEvents)
            {
                yield return _mapManager.ResolvePatientStorytellingEvent(parameters.preRoomEnterStorytellingEvents, null);
            }
            List<TranspositionEntity> chests = entities
                .Where(e => !e.IsControlled && (e.Tags & TranspositionEntity.EntityTags.chest) != 0)
                .ToList();
            if (!CollectionsUtility.NullOrEmpty(chests))
            {
                foreach (TranspositionEntity chest in chests)
                {
                    _unlockConditionManager.Widget.UpdateEntity(chest);
                }
                Vector2 chestsCenter = _gridFunctions.GetAverageWorldPosBetweenEntities(chests);
                yield return YieldForCameraMovement(chestsCenter, _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
                yield return new WaitForSeconds(_aveoSo.roomFadeIntroStayOnPointOfInterestDuration);
            }
            yield return RoomEnter_CombatIntroduction(bossEntity, bossAVState, parameters);
            Notify("Enter combat room", null);
        }
        // Combat rooms and chest rooms end with a pan back to the player. The zoom returns to the
        // size cached before the intro only when the camera is not already at the player's saved
        // zoom setting.
        if (!_tbeManager.IsOutOfCombat || room.RoomType == RoomType.CHEST)
        {
            if (_cameraMovementManager.mainCamera.orthographicSize != _gameState.settingsState.currentCameraZoom)
            {
                CameraZoom(cachedOrthoSize, _aveoSo.roomFadeInCameraToPlayerDuration, null, Ease.InOutExpo);
            }
            yield return EirisAudioVisualState.YieldForMoveCameraToEntity(_aveoSo.roomFadeInCameraToPlayerDuration, true, true);
        }
        // Any extra notification tags carried by the parameters are forwarded in order just before
        // the callback.
        foreach (string notifyEvent in parameters.notifyEvents)
        {
            Notify(notifyEvent, null);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Places the camera cameraDistanceFromEirisAtRoomStart tiles from the player, on the side of
    /// the exit used. For example, a player at (10, 4) with a distance of 3 entering through
    /// RIGHT_EXIT gets the iso position of (7, 4). NONE centers on the player's world position and
    /// sets the start-room zoom instantly. Any other value leaves the target at Vector3.zero.
    /// </summary>
    private void RoomEnter_SetInitialCameraPositionOnRoomEnter(Position2D eirisPos, MapRoom.Exits exitDirection)
    {
        Vector3 cameraTarget = Vector3.zero;
        if (exitDirection == MapRoom.Exits.RIGHT_EXIT)
        {
            cameraTarget = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(eirisPos.x - _aveoSo.cameraDistanceFromEirisAtRoomStart, eirisPos.y, 1);
        }
        else if (exitDirection == MapRoom.Exits.TOP_EXIT)
        {
            cameraTarget = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(eirisPos.x, eirisPos.y - _aveoSo.cameraDistanceFromEirisAtRoomStart, 1);
        }
        else if (exitDirection == MapRoom.Exits.LEFT_EXIT)
        {
            cameraTarget = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(eirisPos.x + _aveoSo.cameraDistanceFromEirisAtRoomStart, eirisPos.y, 1);
        }
        else if (exitDirection == MapRoom.Exits.BOT_EXIT)
        {
            cameraTarget = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(eirisPos.x, eirisPos.y + _aveoSo.cameraDistanceFromEirisAtRoomStart, 1);
        }
        else if (exitDirection == MapRoom.Exits.NONE)
        {
            cameraTarget = _eirisAudioVisualState.ReturnEntityWorldPosition(true);
            _cameraMovementManager.AdjustZoomLevel(_aveoSo.startRoomInitialCameraOrthoSize, 0f, null, 0f, 0f, Ease.Linear, false);
        }
        _cameraMovementManager.MoveToTargetPosition(cameraTarget, 0f, false, null, false, Ease.InOutExpo);
    }

    /// <summary>
    /// With a boss state, pans to the boss over the longer boss duration; otherwise pans to the
    /// average position of controlled non-player entities.
    /// </summary>
    private System.Collections.IEnumerator RoomEnter_MoveCameraToCombatRoomCenter(List<TranspositionEntity> entities, EntityAudioVisualState bossAVState)
    {
        if (bossAVState != null)
        {
            yield return YieldForCameraMovement(bossAVState.ReturnEntityWorldPosition(true), _aveoSo.bossRoomFadeInCameraMovementDuration, true, Ease.InOutExpo);
        }
        else
        {
            Vector2 enemiesCenter = _gridFunctions.GetAverageWorldPosBetweenEntities(entities
                .Where(e => e.Team != EntityTeams.PLAYER && e.IsControlled)
                .ToList());
            yield return YieldForCameraMovement(enemiesCenter, _aveoSo.roomFadeInDuration, true, Ease.InOutExpo);
        }
    }

    /// <summary>
    /// Two passes: every controlled non-player entity is set up before any spawn animation starts,
    /// and then the spawns play one after another, each awaited. Player-team and uncontrolled
    /// entities still get their cached state built in the first pass.
    /// </summary>
    private System.Collections.IEnumerator RoomEnter_SpawnEntities(List<TranspositionEntity> entities, EntityAudioVisualState bossAVState, bool storytellingEventOverride)
    {
        foreach (TranspositionEntity entity in entities)
        {
            EntityAudioVisualState entityAVState = GetEntityAVState(entity);
            if (entity.Team != EntityTeams.PLAYER && entity.IsControlled)
            {
                entityAVState.OnActorSetupBeforeSpawn();
            }
        }
        foreach (TranspositionEntity entity in entities)
        {
            if (entity.Team != EntityTeams.PLAYER && entity.IsControlled)
            {
                EntityAudioVisualState entityAVState = GetEntityAVState(entity);
                yield return entityAVState.OnActorSpawn(true);
            }
        }
        if (!storytellingEventOverride)
        {
            yield return RoomEnter_MoveCameraToCombatRoomCenter(entities, bossAVState);
        }
        if (!storytellingEventOverride)
        {
            yield return new WaitForSeconds(_aveoSo.postRoomEntitySpawnDelay);
        }
    }

    /// <summary>
    /// A boss starts its music, which uses the boss's music override or "Boss music", then fades to
    /// the combat snapshot for the current attention level. The routine zooms in, shows the boss
    /// name and starts a second zoom that runs alongside the boss introduction. First-time panels
    /// follow in both branches, and the end-turn button is shown last.
    /// </summary>
    private System.Collections.IEnumerator RoomEnter_CombatIntroduction(TranspositionActor bossEntity, EntityAudioVisualState bossAVState, RoomFadeInParameters parameters)
    {
        if (bossEntity != null && bossAVState != null)
        {
            string bossMusicId = string.IsNullOrEmpty(bossEntity.GraphicsComponent.BossMusicOverrideId) ? "Boss music" : bossEntity.GraphicsComponent.BossMusicOverrideId;
            PlayMusic(bossMusicId, _aveoSo.combatRoomMusicFadeInDuration);
            // The unaware snapshot is chosen only while the patient's attention level is Unaware,
            // matching the choice in UpdatePatientAttentionLevelRoutine.
            _audioManager.FadeToMixerSnapshotData(Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware ? "Transposition combat - Unaware" : "Transposition combat", _aveoSo.combatRoomSfxSnapshotFadeInDuration);
            yield return YieldForCameraZoom(_aveoSo.bossRoomIntroductionZoomOrthoSize, _aveoSo.combatRoomIntroInitialZoomDuration, Ease.Linear);
            _uiManager.textSpawningManager.DisplayText(bossEntity.Name, TextSpawningManager.TextType.BOSS_NAME, Vector2.zero, false, -1f);
            CameraZoom(_aveoSo.bossRoomIntroductionSecondZoomOrthoSize, _aveoSo.bossRoomIntroductionSecondZoomDuration, null, Ease.Linear);
            yield return bossAVState.OnBossIntroduction();
            if (parameters != null && parameters.firstTimeEncounterEntities.Count > 0)
            {
                foreach (TranspositionEntity firstEncounterEntity in parameters.firstTimeEncounterEntities)
                {
                    _firstEncountersQueuing.Enqueue((firstEncounterEntity, null));
                    yield return EntityFirstTimeEncounterRoutine(firstEncounterEntity, null);
                    yield return new WaitForSeconds(_aveoSo.delayBetweenEntityFirstTimeEncounterFeedback);
                }
            }
        }
        else
        {
            _audioManager.FadeToMixerSnapshotData(Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware ? "Transposition combat - Unaware" : "Transposition combat", _aveoSo.combatRoomSfxSnapshotFadeInDuration);
            if (parameters != null && parameters.firstTimeEncounterEntities.Count > 0)
            {
                foreach (TranspositionEntity firstEncounterEntity in parameters.firstTimeEncounterEntities)
                {
                    _firstEncountersQueuing.Enqueue((firstEncounterEntity, null));
                    yield return EntityFirstTimeEncounterRoutine(firstEncounterEntity, null);
                    yield return new WaitForSeconds(_aveoSo.delayBetweenEntityFirstTimeEncounterFeedback);
                }
            }
        }
        _uiManager.EndTurnExitRoomWidget.SwitchMode(EndTurnExitRoomWidget.ButtonMode.endTurn);
    }

    /// <summary>
    /// An uninitialized game state or a missing patient falls back to the localized TwistedDream
    /// biome name. A unique patient's map name is treated as a localization key, and any other
    /// patient's map name is shown as written. The two zooms run one after the other, the second
    /// using its own configured ease.
    /// </summary>
    private System.Collections.IEnumerator RoomEnter_StartRoomIntroduction()
    {
        string mapName;
        if (!_gameState.isInitialized || _gameState.transpositionData?.patient == null)
        {
            mapName = Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetBiomeLocKey(Biome.TwistedDream));
        }
        else
        {
            mapName = _gameState.transpositionData.patient.IsUnique
                ? Singleton<LocUtility>.Instance.GetLocStringText(_gameState.transpositionData.patient.MapData.mapName)
                : _gameState.transpositionData.patient.MapData.mapName;
        }
        string objectiveDescription = _objectiveManager.MainObjective.GetUnmodifiedDesc();
        if (!Singleton<DebugTranspositionUI>.Instance.DisableIntroductionMapName)
        {
            _uiManager.MapAnnouncementWidget.Display(mapName, objectiveDescription, _objectiveManager.MainObjective.Obfuscated);
        }
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Transposition enter", 0f, 1f);
        yield return YieldForCameraZoom(_aveoSo.startRoomIntroductionZoomOrthoSize, _aveoSo.startRoomIntroductionZoomDuration, Ease.Linear);
        yield return YieldForCameraZoom(-1f, _aveoSo.startRoomIntroductionZoomBackDuration, _aveoSo.startRoomIntroductionZoomBackEase);
    }

    private System.Collections.IEnumerator EntityFirstTimeEncounterRoutine(TranspositionEntity entity, System.Action callback)
    {
        // A dead entity shows no panel. Its entry is dequeued and the next queued entry is
        // started.
        if (entity.IsDead)
        {
            callback?.Invoke();
            _firstEncountersQueuing.Dequeue();
            if (_firstEncountersQueuing.Count > 0)
            {
                (TranspositionEntity entity, System.Action callback) nextQueued = _firstEncountersQueuing.Peek();
                Singleton<CoroutineManager>.Instance.CallCoroutine(EntityFirstTimeEncounterRoutine(nextQueued.entity, nextQueued.callback));
            }
            yield break;
        }
        // Soft-locks input, then zooms and pans together to the entity plus the panel's camera
        // offset. The original size and position are saved so they can be restored after the panel
        // closes.
        int lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        Vector2 cameraTarget = GetEntityAVState(entity).ReturnEntityWorldPosition(true) + _uiManager.enemyIntroPanel.cameraEntityOffset;
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Enemy intro panel", 0f, 1f);
        // Details mode already applies these exact saturation and alpha values, so the fade is
        // skipped while it's on, and likewise on the way out.
        if (!DetailsModeOn)
        {
            _decorMatManager.SetAllTileFloat("_Saturation", 0f, _uiManager.enemyIntroPanel.fadeInDur);
            _decorMatManager.SetObstacleFloat("_Saturation", 0f, _uiManager.enemyIntroPanel.fadeInDur);
            _decorMatManager.SetObstacleFloat("_AlphaMultiplier", 0.5f, _uiManager.enemyIntroPanel.fadeInDur);
        }
        float originalOrthoSize = _cameraMovementManager.mainCamera.orthographicSize;
        Vector2 originalCameraPos = _cameraMovementManager.transform.position;
        CameraZoom(_uiManager.enemyIntroPanel.entityIntroCameraZoom, _uiManager.enemyIntroPanel.fadeInDur, null, Ease.Linear);
        yield return YieldForCameraMovement(cameraTarget, _uiManager.enemyIntroPanel.fadeInDur, true, Ease.Linear);
        // Plays the entity's death sound id as a cue on the panel, except for objective entities
        // or entities without one.
        if (!string.IsNullOrEmpty(entity.GraphicsComponent.DeathSfxId) && !entity.IsObjective)
        {
            _audioManager.PlaySound(AudioManager.SFXType.entitySFX, entity.GraphicsComponent.DeathSfxId, 0f, 1f);
        }
        bool entityIntroPanelClosed = false;
        _uiManager.enemyIntroPanel.Display(entity, () => entityIntroPanelClosed = true);
        yield return new WaitUntil(() => entityIntroPanelClosed);
        if (!DetailsModeOn)
        {
            _decorMatManager.SetAllTileFloat("_Saturation", -1f, _uiManager.enemyIntroPanel.fadeOutDur);
            _decorMatManager.SetObstacleFloat("_Saturation", -1f, _uiManager.enemyIntroPanel.fadeOutDur);
            _decorMatManager.SetObstacleFloat("_AlphaMultiplier", 1f, _uiManager.enemyIntroPanel.fadeOutDur);
        }
        CameraZoom(originalOrthoSize, _uiManager.enemyIntroPanel.fadeOutDur, null, Ease.Linear);
        yield return YieldForCameraMovement(originalCameraPos, _uiManager.enemyIntroPanel.fadeOutDur, true, Ease.Linear);
        _cameraMovementManager.RecoverFreeControl();
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
        // This entry leaves the queue only after camera and input are restored. If another entry
        // waits, it is started from Peek. When the queue is empty, the callback passed to this run
        // is invoked.
        _firstEncountersQueuing.Dequeue();
        if (_firstEncountersQueuing.Count > 0)
        {
            (TranspositionEntity entity, System.Action callback) nextEncounter = _firstEncountersQueuing.Peek();
            Singleton<CoroutineManager>.Instance.CallCoroutine(EntityFirstTimeEncounterRoutine(nextEncounter.entity, nextEncounter.callback));
        }
        else
        {
            callback?.Invoke();
        }
    }

    /// <summary>
    /// Always passes the level to the thought text manager. The corruption glitch is only switched
    /// on for a level above 0, and this method never switches it off.
    /// </summary>
    private void InitializeMapCorruption(int corruptionLevel)
    {
        _patientThoughtTextManager.SetCorruptionLevel(corruptionLevel);
        if (corruptionLevel > 0)
        {
            _glitchManager.ToggleCorruptionGlitch(true);
        }
    }

    /// <summary>
    /// Sets the audio snapshot for the current attention level, locks the camera and blacks the
    /// screen out instantly, so that the first room fade-in starts from black.
    /// </summary>
    private void WorldInitializationFeedback(System.Action callback)
    {
        _audioManager.FadeToMixerSnapshotData(Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware ? "Transposition - Unaware" : "Transposition", 0f);
        _cameraMovementManager.LockControl();
        _onScreenEventManager.FadeOut(0f, null, default(Color));
        callback?.Invoke();
    }

    /// <summary>
    /// Waits for the reward panel and instability screen to clear, then hard-locks input, drops
    /// raycasts and zooms to the pre-victory size. The callback runs before the lock is released.
    /// </summary>
    private System.Collections.IEnumerator PreVictoryEvent(System.Action callback)
    {
        yield return new WaitUntil(() => !_uiManager.roomCompletionRewardPanel.IsUp && !_patientStabilityManager.IsBeyondMaxInstabilityLevel);
        int lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _playerRaycastAudioVisualState.ReleaseAllRaycast();
        yield return YieldForCameraZoom(_aveoSo.preVictoryEventZoomTargetOrthoSize, _aveoSo.preVictoryEventZoomDuration, Ease.Linear);
        callback?.Invoke();
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
    }

    /// <summary>
    /// Releases music over 5 s and ambient over 0.5 s, and clears the glitches. The screen fade
    /// starts with a half-length post-process fade. With victoryEventFadeDuration at 2 s, the menu
    /// snapshot starts at 1.32 s, and the victory menu appears once the fade reports it is done.
    /// The input lock is held for victoryEventMenuFadeInDuration after the callback.
    /// </summary>
    private System.Collections.IEnumerator VictoryEvent(System.Action callback)
    {
        yield return new WaitUntil(() => !_uiManager.roomCompletionRewardPanel.IsUp && !_patientStabilityManager.IsBeyondMaxInstabilityLevel);
        int lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        if (_musicSoundObject != null)
        {
            _audioManager.ReleaseSoundObject(_musicSoundObject, 5f);
        }
        if (_ambientSoundObject != null)
        {
            _audioManager.ReleaseSoundObject(_ambientSoundObject, 0.5f);
        }
        _postProcessManager.FadeFromTo("", "Transposition start", _aveoSo.victoryEventFadeDuration * 0.5f, Ease.Linear, true);
        _glitchManager.ToggleCorruptionGlitch(false);
        _glitchManager.ToggleCameraGlitch(false, 0f);
        bool fadeDone = false;
        FadeOut(_aveoSo.victoryEventFadeDuration, () => fadeDone = true);
        yield return new WaitForSeconds(_aveoSo.victoryEventFadeDuration * 0.66f);
        _audioManager.FadeToMixerSnapshotData("Transposition menu", _aveoSo.victoryEventSnapshotFadeDuration);
        yield return new WaitUntil(() => fadeDone);
        FadeIn(_aveoSo.victoryEventMenuFadeInDuration, null);
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Transposition success", 0f, 1f);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Victory menu display", 0f, 1f);
        _uiManager.textSpawningManager.HideAllText();
        _uiManager.TurnInfoWidget.KillActiveRoutines();
        _uiManager.ObjectivesWidget.SetObjectiveComplete();
        _postProcessManager.FadeFromTo("", "Transposition", _aveoSo.victoryEventSnapshotFadeDuration, Ease.Linear, true);
        _postProcessManager.DisablePostProcess(1f);
        _uiManager.DisplayVictoryMenu();
        callback?.Invoke();
        yield return new WaitForSeconds(_aveoSo.victoryEventMenuFadeInDuration);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
    }

    /// <summary>
    /// Rebuilds the room-exit feedback in place: old exit feedback and tooltips are cleared before
    /// the doors toggle and the exit tiles are shown again. The raycast state is then refreshed for
    /// the room.
    /// </summary>
    private void CompleteObjectiveOutOfCombat()
    {
        MapRoom currentRoom = _mapManager.GetCurrentRoom();
        _roomExitAudioVisualState.ReleaseExitTileFeedback();
        _roomExitAudioVisualState.HideAllExitTooltips();
        _roomExitAudioVisualState.ToggleDoors();
        _roomExitAudioVisualState.DisplayExitTilesFeedback(currentRoom);
        _playerRaycastAudioVisualState.OnRoomStateUpdate(currentRoom);
    }

    /// <summary>
    /// Toggles all combat HUD and room feedback together. On leaving combat in a completed combat
    /// room, it waits until the player is alive, not resurrecting, not at max
    /// instability and the transposition isn't complete before the clear feedback plays.
    /// </summary>
    private System.Collections.IEnumerator RoomCombatToggleEvent(bool combatState, System.Action callback)
    {
        MapRoom room = _mapManager.GetCurrentRoom();
        // The HUD animator is enabled before its inCombat flag is set, so the parameter change is
        // applied even if the animator was disabled.
        TryUpdateAPWidget(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity());
        _uiManager.PlayerAPWidget.Toggle(combatState);
        _uiManager.hudAnimator.enabled = true;
        _uiManager.hudAnimator.SetBool("inCombat", combatState);
        _uiManager.PlayerSkillWidget.UpdateAll();
        _uiManager.PlayerSkillWidget.SetIsOutOfCombat(!combatState);
        _uiManager.ReinforcementWidget.ToggleWithFade(combatState);
        _uiManager.UpdatePortraits();
        _roomExitAudioVisualState.ReleaseExitTileFeedback();
        _roomExitAudioVisualState.HideAllExitTooltips();
        _unlockConditionManager.Widget.ToggleCombat(combatState);
        _outOfFocusMarksManager.SetOutOfCombat(!combatState);
        _playerRaycastAudioVisualState.ReleaseRoomRaycast();
        _uiManager.ObjectivesWidget.ToggleCombat(combatState);
        // Entering combat shows the end-turn button, starts the player's combat feedback and
        // toggles the doors. Only rooms of type COMBAT start "Combat music"; other room types keep
        // their current track.
        if (combatState)
        {
            _uiManager.EndTurnExitRoomWidget.SwitchMode(EndTurnExitRoomWidget.ButtonMode.endTurn);
            EirisAudioVisualState.OnCombatStart();
            _roomExitAudioVisualState.ToggleDoors();
            if (room.RoomType == RoomType.COMBAT)
            {
                PlayMusic("Combat music", _aveoSo.combatRoomMusicFadeInDuration);
            }
        }
        else
        {
            _uiManager.EndTurnExitRoomWidget.SwitchMode(EndTurnExitRoomWidget.ButtonMode.hidden);
            EirisAudioVisualState.ReleaseInTurnFeedback();
            _playerRaycastAudioVisualState.ReleaseAllHoverTooltips();
            // The clear feedback plays only when a combat-type room is complete. After a 0.1 s
            // pause it waits until the player is alive, not resurrecting and not beyond maximum
            // instability, and until the transposition is not complete.
            if (room.RoomCombatType == MapRoom.CombatType.COMBAT && room.IsRoomComplete)
            {
                yield return new WaitForSeconds(0.1f);
                TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
                yield return new WaitUntil(() => !player.IsDead &&
                                                 !Singleton<PlayerEntityAccessor>.Instance.isPlayerResurrecting &&
                                                 !_patientStabilityManager.IsBeyondMaxInstabilityLevel &&
                                                 !_objectiveManager.IsTranspositionComplete);
                _audioManager.FadeToMixerSnapshotData("Transposition menu", _aveoSo.roomClearSfxSnapshotFadeDuration);
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Combat victory", 0f, 1f);
                EirisAudioVisualState.OnCombatRoomClear();
                // The reward panel opens only on a room's first completion, and the room is marked
                // completed at the same time. A unique patient's boss room is the exception and
                // gets neither; a missing patient counts as not unique.
                if (!room.WasRoomCompletedBefore)
                {
                    if (_gameState.transpositionData?.patient?.IsUnique != true || room.RoomType != RoomType.BOSS)
                    {
                        room.SetWasRoomCompletedBefore(true);
                        _uiManager.roomCompletionRewardPanel.Display();
                    }
                }
            }
            // Doors and exit tiles are restored on every exit from combat, whether or not the room
            // was cleared.
            _roomExitAudioVisualState.ToggleDoors();
            _roomExitAudioVisualState.DisplayExitTilesFeedback(room);
            _playerRaycastAudioVisualState.OnRoomStateUpdate(room);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Hard-locks input, closes the reward panel if it's up and releases the music over 1 s. It
    /// then plays the neural pulse sound, resets the snapshot for the attention level, and places a
    /// shockwave particle at the world position of the screen center together with a screen shake.
    /// After that it notifies "Room completed post pulse".
    /// </summary>
    private System.Collections.IEnumerator RoomCompletionUiClose(System.Action callback)
    {
        int lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        MapRoom room = _mapManager.GetCurrentRoom();
        if (_uiManager.roomCompletionRewardPanel.IsUp)
        {
            _uiManager.roomCompletionRewardPanel.Hide();
        }
        if (_musicSoundObject != null)
        {
            _audioManager.ReleaseSoundObject(_musicSoundObject, 1f);
            _musicSoundObject = null;
        }
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Neural pulse", 0f, 1f);
        _audioManager.FadeToMixerSnapshotData(Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware ? "Transposition - Unaware" : "Transposition", 0f);
        Vector2 screenCenter = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, 0f));
        _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Room completion shockwave", screenCenter, Vector3.zero, null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
        _onScreenEventManager.ShakeScreen(ShakeEvent.roomCompletion);
        Notify("Room completed post pulse", null);
        bool isWayOfTheResoluteFeedbackDone = true;
        if (_gameState.isInitialized)
        {
            // Insight feedback runs only for an initialized game whose map doesn't hide prowess,
            // and only for rooms deeper than depth 0. It adds the room's insight and counts the
            // "Way of the resolute" stunt.
            if (_gameState.transpositionData?.patient?.MapData != null && !_gameState.transpositionData.patient.MapData.hideProwess && room.RoomDepth > 0)
            {
                isWayOfTheResoluteFeedbackDone = false;
                _uiManager.InsightGaugeWidget.AddToInsight(room.InsightValue);
                // A missing stunt counter starts at 0, so the first qualifying room leaves it at 1
                // and each later one adds 1.
                if (!_gameState.transpositionData.accomplishedStunts.ContainsKey("Way of the resolute"))
                {
                    _gameState.transpositionData.accomplishedStunts.Add("Way of the resolute", 0);
                }
                _gameState.transpositionData.accomplishedStunts["Way of the resolute"]++;
                _uiManager.InsightGaugeWidget.DisplayWayOfTheResolute(() => isWayOfTheResoluteFeedbackDone = true);
            }
        }
        if (!CollectionsUtility.NullOrEmpty(room.GetPostCombatEntities()))
        {
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Chest room discovery", 0f, 1f);
        }
        // When the insight feedback is playing, the routine waits for its completion callback;
        // otherwise it waits the fixed roomClearPostPulseYieldDuration. Either way the lock is
        // released before the callback.
        if (!isWayOfTheResoluteFeedbackDone)
        {
            yield return new WaitUntil(() => isWayOfTheResoluteFeedbackDone);
        }
        else
        {
            yield return new WaitForSeconds(_aveoSo.roomClearPostPulseYieldDuration);
        }
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(lockId);
        callback?.Invoke();
    }

    /// <summary>
    /// For a valid exit state, the exit button is hidden first. The routine then waits until the
    /// player's transform has left its starting tile and stands on one of the room's active exit
    /// tiles. A destroyed transform compares equal to null under Unity's rules and ends the wait.
    /// An INVALID state hides the button at once.
    /// </summary>
    private System.Collections.IEnumerator RoomExitToggleEvent(PlayerRoomExitState state, System.Action callback)
    {
        if (state != PlayerRoomExitState.INVALID)
        {
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            Transform playerTransform = Singleton<IsometricWorldManager>.Instance.GetEntityTransform(player.EID).GetTransform();
            Position2D initialCoordinates = Singleton<IsometricWorldManager>.Instance.IsometricPosToCoordinates(playerTransform.position, 1);
            if (_uiManager.EndTurnExitRoomWidget.mode != EndTurnExitRoomWidget.ButtonMode.hidden)
            {
                _uiManager.EndTurnExitRoomWidget.SwitchMode(EndTurnExitRoomWidget.ButtonMode.hidden);
            }
            MapRoom room = _mapManager.GetCurrentRoom();
            List<Position2D> exits = room.GetActiveExitTiles(false);
            yield return new WaitUntil(() =>
            {
                if (playerTransform == null)
                {
                    return true;
                }
                Position2D currentCoordinates = Singleton<IsometricWorldManager>.Instance.IsometricPosToCoordinates(playerTransform.position, 1);
                return currentCoordinates != initialCoordinates && exits.Contains(currentCoordinates);
            });
        }
        _uiManager.EndTurnExitRoomWidget.SwitchMode(state != PlayerRoomExitState.INVALID ? EndTurnExitRoomWidget.ButtonMode.exitRoom : EndTurnExitRoomWidget.ButtonMode.hidden);
        callback?.Invoke();
    }

    /// <summary>
    /// Only refreshes the minimap and returns; the position argument is not read.
    /// </summary>
    private System.Collections.IEnumerator RevealHiddenRoom(Position2D roomPos, System.Action callback)
    {
        _uiManager.MiniMapWidget.UpdateMap(false);
        callback?.Invoke();
        yield break;
    }

    /// <summary>
    /// Plays the unpacify feedback and then runs the combat introduction with no boss and null
    /// parameters. That takes its non-boss branch: a snapshot fade followed by the end-turn button.
    /// </summary>
    private System.Collections.IEnumerator ArenaUnpacifyEvent(TranspositionEntity entity, System.Action callback)
    {
        GetEntityAVState(entity).OnUnpacify();
        yield return RoomEnter_CombatIntroduction(null, null, null);
    }

    /// <summary>
    /// Unreachable depth and maximum instability each show their localized error and a 0.3 s camera
    /// glitch. Every state plays the fail sound and invokes the callback.
    /// </summary>
    private void InvalidExitRoom(PlayerRoomExitState exitRoomState, System.Action callback)
    {
        switch (exitRoomState)
        {
            case PlayerRoomExitState.UNREACHABLE_DEPTH:
                _uiManager.TranspoErrorWidget.DisplayError(Singleton<LocUtility>.Instance.GetLocStringText("exitRoom_error_unreachableDepths"));
                _glitchManager.ToggleCameraGlitch(true, 0.3f);
                break;
            case PlayerRoomExitState.MAX_INSTABILITY:
                _uiManager.TranspoErrorWidget.DisplayError(Singleton<LocUtility>.Instance.GetLocStringText("exitRoom_error_maxInstability"));
                _glitchManager.ToggleCameraGlitch(true, 0.3f);
                break;
        }
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Action fail", 0f, 1f);
        callback?.Invoke();
    }

    private void DialogueTriggerEvent(string dialogueId, System.Action callback)
    {
        _dialogueManager.DisplayDialogue(dialogueId, true, callback);
    }

    private void ThoughtTriggerEvent(string thoughtId, System.Action callback)
    {
        _thoughtTextManager.DisplayThought(thoughtId, true, callback);
    }

    private void StorytellingTriggerEvent(string thoughtId, System.Action callback)
    {
        _storytellingEventManager.TriggerEvent(thoughtId, callback);
    }

    /// <summary>
    /// Both fades pass default(Color) to the screen event manager.
    /// </summary>
    private void FadeIn(float duration, System.Action callback)
    {
        _onScreenEventManager.FadeIn(duration, callback, default(Color));
    }

    private void FadeOut(float duration, System.Action callback)
    {
        _onScreenEventManager.FadeOut(duration, callback, default(Color));
    }

    /// <summary>
    /// Waits for the spawner's summon callback before caching the entity, so that
    /// DespawnSpecialEntity and TeleportSpecialEntity can find it by id only after it exists.
    /// </summary>
    private System.Collections.IEnumerator SpawnSpecialEntity(SpawnSpecialEntityParameters parameters, System.Action callback)
    {
        bool isEntitySummoned = false;
        TranspositionEntity specialEntity = _entitySpawner.SummonSpecialEntity(parameters.id, parameters.team,
            parameters.isActor, parameters.pos, parameters.silentSpawn, () => isEntitySummoned = true);
        yield return new WaitUntil(() => isEntitySummoned);
        _specialEntitySpawningManager.CacheSpecialEntity(specialEntity);
        callback?.Invoke();
    }

    /// <summary>
    /// An id that was never cached returns at once. With a positive duration, dissolve takes
    /// precedence over fade. The routine waits the full duration even when neither flag is set, and
    /// the kill follows. A duration of 0 kills the entity immediately.
    /// </summary>
    private System.Collections.IEnumerator DespawnSpecialEntity(DespawnSpecialEntityParameters parameters, System.Action callback)
    {
        TranspositionEntity specialEntity = _specialEntitySpawningManager.GetSpecialEntity(parameters.id);
        if (specialEntity == null)
        {
            yield break;
        }
        if (parameters.duration > 0f)
        {
            EntityAudioVisualState specialEntityAVState = GetEntityAVState(specialEntity);
            if (parameters.dissolveOut)
            {
                specialEntityAVState.DissolveEntityOut(parameters.duration);
            }
            else if (parameters.fadeOut)
            {
                specialEntityAVState.FadeOutEntity(parameters.duration);
            }
            yield return new WaitForSeconds(parameters.duration);
        }
        _deathManager.KillEntity(specialEntity, true, 1f, false);
        callback?.Invoke();
    }

    /// <summary>
    /// Looks in the special-entity cache first and falls back to the encounter manager's string
    /// ids. A missing entity, or one already on the requested tile, completes at once.
    /// </summary>
    private void TeleportSpecialEntity(TeleportSpecialEntityParameters parameters, System.Action callback)
    {
        TranspositionEntity entity = _specialEntitySpawningManager.GetSpecialEntity(parameters.id);
        if (entity == null)
        {
            entity = _tbeManager.GetEntityByStringId(parameters.id);
            if (entity == null)
            {
                callback?.Invoke();
                return;
            }
        }
        if (entity.Position == parameters.pos)
        {
            callback?.Invoke();
            return;
        }
        Position2D targetPos = parameters.pos;
        int range = 1;
        // Re-rolls a random tile within range until a walkable one is found. The range grows
        // when no tile is returned.
        while (!_gridFunctions.GetTilePublic(targetPos).IsWalkable(false, false, true))
        {
            // Each pass searches around the current candidate rather than the original target, so
            // repeated failures can drift the search away from the requested tile.
            List<Position2D> tilesInRange = _gridFunctions.ReturnTilesInRange(targetPos, range, false, range, false, false, false, true, false, false, false, false, false);
            if (tilesInRange.Count > 0)
            {
                targetPos = CollectionsUtility.GetRandom(tilesInRange);
            }
            else
            {
                range++;
            }
        }
        // The entity's logical position is set first, and the visual teleport then reads the
        // updated entity.Position and receives the callback. The in-turn feedback follows without
        // waiting.
        _positioningManager.MoveEntity(entity, targetPos, false);
        _movementManager.TeleportEntity(entity, entity.Position, true, callback);
        GetEntityAVState(entity).MoveInTurnFeedback();
    }

    /// <summary>
    /// A target entity id that resolves takes precedence over the fixed target position.
    /// Position2D.invalid means there is nothing to face, and an unknown entity id ends the method
    /// silently.
    /// </summary>
    private void FlipEntityToward(StorytellingTargetParameters flipParams)
    {
        TranspositionEntity entity = _tbeManager.GetEntityByStringId(flipParams.id);
        if (entity == null)
        {
            return;
        }
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        TranspositionEntity targetEntity = !string.IsNullOrEmpty(flipParams.targetEntityId) ? _tbeManager.GetEntityByStringId(flipParams.targetEntityId) : null;
        Position2D targetPos = targetEntity != null ? targetEntity.Position : flipParams.targetPos;
        if (targetPos != Position2D.invalid)
        {
            entityAVState.TryFlipEntityTowardTarget(targetPos);
        }
    }

    private void ScreenShake(ShakeEvent shakeEvent)
    {
        _onScreenEventManager.ShakeScreen(shakeEvent);
    }

    private void DialogueShake(ShakeEvent shakeEvent)
    {
        _onScreenEventManager.ShakeDialoguePanel(shakeEvent);
    }

    private void CameraGlitch(float duration)
    {
        _glitchManager.ToggleCameraGlitch(true, duration);
    }

    /// <summary>
    /// Pans to the target entity when its id resolves, otherwise to the target tile when it is
    /// valid. In every case, including when nothing resolves, the callback runs after the pan.
    /// </summary>
    private System.Collections.IEnumerator MoveCameraTo(StorytellingTargetParameters flipParams, System.Action callback)
    {
        TranspositionEntity targetEntity = _tbeManager.GetEntityByStringId(flipParams.targetEntityId);
        if (targetEntity != null)
        {
            EntityAudioVisualState targetAVState = GetEntityAVState(targetEntity);
            yield return targetAVState.YieldForMoveCameraToEntity(flipParams.duration, true, true);
        }
        else if (flipParams.targetPos != Position2D.invalid)
        {
            Vector2 targetWorldPos = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(flipParams.targetPos.x, flipParams.targetPos.y, 1);
            yield return YieldForCameraMovement(targetWorldPos, flipParams.duration, true, Ease.InOutExpo);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// With yield false, the callback runs before any zoom starts; with yield true, it runs after
    /// the whole sequence. A positive comesBackAfter holds the new size for that long and then
    /// zooms back to the starting size over the same duration and ease. For example, a 1 s zoom to
    /// 3 with comesBackAfter 2 ends after 4 s.
    /// </summary>
    private System.Collections.IEnumerator AdjustCameraZoom(StorytellingZoomParameters zoomParams, System.Action callback)
    {
        if (!zoomParams.@yield)
        {
            callback?.Invoke();
        }
        float initialZoom = _cameraMovementManager.mainCamera.orthographicSize;
        yield return YieldForCameraZoom(zoomParams.target, zoomParams.duration, zoomParams.ease);
        if (zoomParams.comesBackAfter > 0f)
        {
            yield return new WaitForSeconds(zoomParams.comesBackAfter);
            yield return YieldForCameraZoom(initialZoom, zoomParams.duration, zoomParams.ease);
        }
        if (zoomParams.@yield)
        {
            callback?.Invoke();
        }
    }

    /// <summary>
    /// The widget always updates. Only an Unaware-to-Aware change and the state of being Unaware
    /// get further feedback; any other combination stops after the widget update and the log line.
    /// </summary>
    private System.Collections.IEnumerator UpdatePatientAttentionLevelRoutine(PatientAttention previousAttentionLevel, System.Action callback)
    {
        _uiManager.PatientStateWidget.UpdateAttentionLevel();
        Debug.Log("UpdatePatientAttentionLevelRoutine previousAttentionLevel = " + previousAttentionLevel + "; AttentionLevel = " + Singleton<TranspositionPatientState>.Instance.AttentionLevel);
        if (previousAttentionLevel == PatientAttention.Unaware && Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Aware)
        {
            // While the player is invisible, the attention overlay is left as it is.
            if (!Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent.InvisibleValue)
            {
                _uiManager.gameplayUiOverlayManager.HideOverlay(GameplayUIOverlayManager.GameplayUiOverlayType.PatientAttention, 0.3f);
            }
            _audioManager.FadeToMixerSnapshotData(_tbeManager.IsOutOfCombat ? "Transposition" : "Transposition combat", 0.3f);
            foreach (TranspositionActor actor in _tbeManager.EntitiesInTurnOrder.Where(x => x.IsControlled).ToList())
            {
                GetEntityAVState(actor).OnBecomeAware();
            }
            _postProcessManager.FadeFromTo("", "Transposition", 0.3f, Ease.Linear, false);
            // The shake, the thought frenzy and the sound are skipped when the map disables
            // patient state. A missing MapData counts as enabled.
            if (_gameState?.transpositionData?.patient?.MapData == null || !_gameState.transpositionData.patient.MapData.disablePatientState)
            {
                _onScreenEventManager.ShakeScreen(ShakeEvent.patientAttentionAware);
                _patientThoughtTextManager.StartThoughtFrenzy("", 2f, new Vector2(0.2f, 0.4f));
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Attention turn aware", 0f, 1f);
            }
            _biomeGraphicsManager.RestoreBackgroundColor();
        }
        else if (Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware)
        {
            if (!Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().StatusComponent.InvisibleValue)
            {
                _uiManager.gameplayUiOverlayManager.DisplayOverlay(GameplayUIOverlayManager.GameplayUiOverlayType.PatientAttention, 1f, 0.5f, 0.75f, 2f);
            }
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Attention turn unaware", 0f, 1f);
            _audioManager.FadeToMixerSnapshotData(_tbeManager.IsOutOfCombat ? "Transposition - Unaware" : "Transposition combat - Unaware", 0.5f);
            // Each controlled actor in turn order switches to unaware feedback, the background
            // color is overridden, and a 0.25 s transition post-process plays before the lasting
            // unaware profile fades in over 1 s.
            foreach (TranspositionActor actor in _tbeManager.EntitiesInTurnOrder.Where(x => x.IsControlled).ToList())
            {
                GetEntityAVState(actor).OnBecomeUnaware();
            }
            _biomeGraphicsManager.OverrideBackgroundColor(new Color(0.145f, 0.145f, 0.145f, 1f));
            _postProcessManager.FadeFromTo("", "Transposition patient unaware transition", 0.25f, Ease.Linear, false);
            yield return new WaitForSeconds(0.25f);
            _postProcessManager.FadeFromTo("", "Transposition patient unaware", 1f, Ease.Linear, false);
        }
    }

    private void UpdatePatientStateWidgetAttentionLevel()
    {
        _uiManager.PatientStateWidget.UpdateAttentionLevel();
    }

    private void UpdatePatientStateWidgetApRaycast(int raycastValue)
    {
        _uiManager.PatientStateWidget.UpdateAPThresholdRaycast(raycastValue);
    }

    private void UpdatePatientStateWidgetDetectionRaycast(Mitevel.Transposition.Action action)
    {
        _uiManager.PatientStateWidget.ToggleDetectionRaycastFeedback(action.TriggersDetection);
    }

    /// <summary>
    /// A dead entity keeps whatever detection zone it last showed.
    /// </summary>
    private void UpdateEntityDetectionZone(TranspositionEntity entity)
    {
        if (entity.IsDead)
        {
            return;
        }
        GetEntityAVState(entity).UpdateDetectionZone();
    }

    /// <summary>
    /// Public so other code can refresh every actor's line of sight after the board changes. Only
    /// actors in turn order are updated.
    /// </summary>
    public void UpdateAllLineOfSight()
    {
        foreach (TranspositionActor actor in _tbeManager.EntitiesInTurnOrder)
        {
            GetEntityAVState(actor).UpdateEntityLineOfSight(false);
        }
    }

    /// <summary>
    /// Uncontrolled entities without the memory tag only get their basic spawn and return at once,
    /// without invoking the callback. Others are set up, optionally framed by the camera, and play
    /// their spawn animation. Controlled entities also get their widget shown, and the routine
    /// waits delayAfterEntitySpawn.
    /// </summary>
    private System.Collections.IEnumerator SpawnEntity(EntitySpawnParameters spawnParameters, System.Action callback)
    {
        TranspositionEntity entity = spawnParameters.entity;
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        entityAVState.OnEntitySpawnUniversal();
        if (!entity.IsControlled && (entity.Tags & TranspositionEntity.EntityTags.memory) == 0)
        {
            entityAVState.OnEntitySpawn();
            yield break;
        }
        entityAVState.OnActorSetupBeforeSpawn();
        if (spawnParameters.triggerCameraMovement)
        {
            // The camera moves to the entity before it spawns. The later RecoverFreeControl
            // restores control.
            yield return YieldForCameraMovement(entityAVState.ReturnEntityWorldPosition(true), _aveoSo.entitySpawnCameraMovementDuration, true, Ease.InOutExpo);
        }
        yield return entityAVState.OnActorSpawn(spawnParameters.silentSpawn);
        if (entity.IsControlled)
        {
            _uiManager.ToggleEntityWidgetCg(entity, EntityWidgetContainer.EntityActivity.spawn, false, -1f);
        }
        yield return new WaitForSeconds(_aveoSo.delayAfterEntitySpawn);
        if (spawnParameters.triggerCameraMovement)
        {
            _cameraMovementManager.RecoverFreeControl();
        }
        // Out of combat, a newly spawned chest that isn't a mimic refreshes the raycast room
        // state.
        if (_tbeManager.IsOutOfCombat && spawnParameters.entity.Tags.HasFlag(TranspositionEntity.EntityTags.chest) &&
            !spawnParameters.entity.Tags.HasFlag(TranspositionEntity.EntityTags.mimic))
        {
            _playerRaycastAudioVisualState.OnRoomStateUpdate(_mapManager.GetCurrentRoom());
        }
        // Notifies "Summoned ally" for player-team entities spawned in combat, other than the
        // player.
        if (entity.Team == EntityTeams.PLAYER && !_tbeManager.IsOutOfCombat && entity.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            Notify("Summoned ally", null);
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Hard-locks input for the dissolve and drops the hover feedback if the cursor is on this
    /// entity. The callback runs before the lock is released.
    /// </summary>
    private System.Collections.IEnumerator DissolveEntity(TranspositionEntity entity, System.Action callback)
    {
        int inputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _playerRaycastAudioVisualState.ReleaseEntityHoverFeedbackIfItMatches(entity.EID);
        EntityAudioVisualState entityAVState = GetEntityAVState(entity);
        yield return entityAVState.OnEntityDissolve();
        callback?.Invoke();
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(inputLockId);
    }

    private void SpawnMerchant(TranspositionActor merchantActor, System.Action callback)
    {
        _audioManager.PlaySound(AudioManager.SFXType.entitySFX, "Merchant_spawn", 0f, 1f);
        callback?.Invoke();
    }

    /// <summary>
    /// A locked state swaps to the default cursor and drops raycasts, but only while the
    /// Transposition scene is loaded. Unlocking turns outlines on for every live entity not
    /// mid-spawn when details mode is on or the camera size is at least automaticOutlineOrthoSize.
    /// For example, with a threshold of 8, a camera at size 9 shows outlines and one at size 6 does
    /// not.
    /// </summary>
    private void SetIsWaitingRoutine(InputLockLevel lockLevel, System.Action callback)
    {
        WLog.Log("Set lock is waiting " + lockLevel + " at time " + Time.time, WLog.LogLevel.fundamental);
        bool isLocked = lockLevel != InputLockLevel.UNLOCKED;
        if (isLocked)
        {
            _cursorManager.SwapToCursor(CursorManager.CursorType.Default, false);
            if (Singleton<SceneLoader>.Instance.LoadedScene == SceneLoader.eScene.Transposition)
            {
                _playerRaycastAudioVisualState.ReleaseAllRaycast();
            }
        }
        else
        {
            bool outlineOn = DetailsModeOn || _cameraMovementManager.mainCamera.orthographicSize >= _aveoSo.automaticOutlineOrthoSize;
            List<TranspositionEntity> entities = _tbeManager.GetAllEntities();
            if (entities != null)
            {
                foreach (TranspositionEntity entity in entities)
                {
                    if (!entity.IsDead && !entity.StatusComponent.IsSpawnInProgress)
                    {
                        GetEntityAVState(entity).ToggleHighlightOutline(outlineOn);
                    }
                }
            }
        }
        _uiManager.ObjectivesWidget.ToggleInputLock(isLocked);
        _uiManager.ToggleIsWaiting(isLocked);
        callback?.Invoke();
    }

    /// <summary>
    /// Records the current id as the previous one before StopMusic clears it, stops the old track
    /// instantly and starts the new one with the given fade-in.
    /// </summary>
    private void PlayMusic(string musicId, float fadeDuration)
    {
        _previousMusicId = _currentMusicId;
        StopMusic(0f);
        _currentMusicId = musicId;
        _musicSoundObject = _audioManager.PlaySound(AudioManager.SFXType.music, musicId, fadeDuration, 1f);
    }

    /// <summary>
    /// Stops the current track, then replays _previousMusicId. PlayMusic then records the now-empty
    /// current id as the previous one.
    /// </summary>
    private void PlayPreviousMusic(float fadeDuration)
    {
        StopMusic(0f);
        PlayMusic(_previousMusicId, fadeDuration);
    }

    /// <summary>
    /// Always clears the current id, even when no music object exists to release.
    /// </summary>
    private void StopMusic(float fadeDuration)
    {
        _currentMusicId = "";
        if (_musicSoundObject == null)
        {
            return;
        }
        _audioManager.ReleaseSoundObject(_musicSoundObject, fadeDuration);
        _musicSoundObject = null;
    }

    /// <summary>
    /// Truncates the vector's x and y to whole tiles, so (3.7, 2.2) highlights tile (3, 2). The
    /// previous highlight is released first, so only one stays visible.
    /// </summary>
    private void FtueObjectiveHighlightTile(Vector3 position, System.Action callback)
    {
        FtueObjectiveReleaseFeedback(null);
        Position2D tilePos = new Position2D((int)position.x, (int)position.y);
        int vfxId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Ftue objective tile highlight",
            Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(tilePos.x, tilePos.y, 1), Vector3.zero,
            null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
        _ftueFeedbackData = new FTUEObjectiveFeedbackData();
        _ftueFeedbackData.tileVfxId = vfxId;
        callback?.Invoke();
    }

    private void FtueObjectiveHighlightDoor(Vector3 position, System.Action callback)
    {
        FtueObjectiveReleaseFeedback(null);
        Position2D doorPos = new Position2D((int)position.x, (int)position.y);
        int vfxId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Ftue objective door highlight",
            Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(doorPos.x, doorPos.y, 1), Vector3.zero,
            null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
        _ftueFeedbackData = new FTUEObjectiveFeedbackData();
        _ftueFeedbackData.tileVfxId = vfxId;
        callback?.Invoke();
    }

    /// <summary>
    /// Picks the first outgoing exit whose destination matches the type. Type 1 means depth 0, type
    /// 2 means the current depth, and type 3 means a deeper room; any other type highlights
    /// nothing. The door VFX is placed one tile beyond the first exit tile on that side; for
    /// example, a right exit at (9, 4) is highlighted at (10, 4).
    /// </summary>
    private void FtueObjectiveHighlightDoor(int type, System.Action callback)
    {
        MapRoom currentRoom = _mapManager.GetCurrentRoom();
        foreach (KeyValuePair<MapRoom.Exits, int> exit in currentRoom.OutgoingExits)
        {
            MapRoom nextRoom = _mapManager.GetRoom(exit.Value);
            switch (type)
            {
                case 1:
                    if (nextRoom.RoomDepth != 0)
                    {
                        continue;
                    }
                    break;
                case 2:
                    if (nextRoom.RoomDepth != currentRoom.RoomDepth)
                    {
                        continue;
                    }
                    break;
                case 3:
                    if (nextRoom.RoomDepth <= currentRoom.RoomDepth)
                    {
                        continue;
                    }
                    break;
                default:
                    continue;
            }
            switch (exit.Key)
            {
                case MapRoom.Exits.RIGHT_EXIT:
                    FtueObjectiveHighlightDoor((Vector3)(currentRoom.RightExits[0] + new Position2D(1, 0)), callback);
                    break;
                case MapRoom.Exits.TOP_EXIT:
                    FtueObjectiveHighlightDoor((Vector3)(currentRoom.TopExits[0] + new Position2D(0, 1)), callback);
                    break;
                case MapRoom.Exits.LEFT_EXIT:
                    FtueObjectiveHighlightDoor((Vector3)(currentRoom.LeftExits[0] + new Position2D(-1, 0)), callback);
                    break;
                case MapRoom.Exits.BOT_EXIT:
                    FtueObjectiveHighlightDoor((Vector3)(currentRoom.BotExits[0] + new Position2D(0, -1)), callback);
                    break;
            }
            return;
        }
    }

    /// <summary>
    /// Does nothing when there is no highlight, so the callback is then not invoked.
    /// </summary>
    private void FtueObjectiveReleaseFeedback(System.Action callback)
    {
        if (_ftueFeedbackData == null)
        {
            return;
        }
        _ftueFeedbackData.ReleaseFeedback(_particleManager);
        _ftueFeedbackData = null;
        callback?.Invoke();
    }

    /// <summary>
    /// Dispatches on the tag string, compared with == against the constants below or a few
    /// literals. The subject is cast to the type each tag carries, so a wrong payload type throws
    /// an InvalidCastException. Handlers marked as coroutines run on the CoroutineManager
    /// singleton, and Update returns before they finish.
    /// </summary>
    public void Update(string tag, object subject, System.Action callback = null)
    {
        if (tag == START_TURN)
        {
            TurnBasedEncounterManager tbeManager = (TurnBasedEncounterManager)subject;
            int inTurnIndex = tbeManager.InTurnIndex;
            // The actor is chosen by the encounter manager's current turn index; the player index
            // takes the player routine.
            if (inTurnIndex == tbeManager.PLAYER_TURN_INDEX)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(PlayerStartTurnRoutine(tbeManager.GetActor(inTurnIndex), callback));
            }
            else
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(AIStartTurnRoutine(tbeManager.GetActor(tbeManager.InTurnIndex), callback));
            }
        }
        else if (tag == LASTING_EFFECT_FEEDBACK)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(LastingEffectFeedback((TranspositionActor)subject, callback));
        }
        else if (tag == END_TURN_LASTING_EFFECT_FEEDBACK)
        {
            EndTurnLastingEffectFeedback((TranspositionActor)subject, callback);
        }
        else if (tag == MOVEMENT_ACTION)
        {
            MovementAction movementAction = (MovementAction)subject;
            // Player-or-AI routing here and in the following action branches compares the raw EID
            // values of the caster and the player.
            if (movementAction.Caster.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(CastPlayerMovementActionEventRoutine(movementAction, callback));
            }
            else
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(CastAIMovementActionEventRoutine(movementAction, callback));
            }
        }
        else if (tag == SKILL_ACTION)
        {
            SkillAction skillAction = (SkillAction)subject;
            if (skillAction.Caster.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(CastPlayerSkillActionEventRoutine(skillAction, callback));
            }
            else
            {
                CastAISkillActionEventRoutine(skillAction, callback);
            }
        }
        else if (tag == INTERACTION_ACTION)
        {
            InteractionAction interactionAction = (InteractionAction)subject;
            if (interactionAction.Caster.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(CastPlayerInteractionActionEventRoutine(interactionAction, callback));
            }
            else
            {
                WLog.LogError("Error: AI interaction not implemented", WLog.LogLevel.fundamental);
            }
        }
        else if (tag == INTERACTION_ACTION_INTERPRETED)
        {
            Debug.Log("Interaction action interpreted");
            InteractionAction interactionAction = (InteractionAction)subject;
            if (interactionAction.Caster.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                CastedPlayerInteractionActionEvent(interactionAction, callback);
            }
            else
            {
                WLog.LogError("Error: AI interaction not implemented", WLog.LogLevel.fundamental);
            }
        }
        else if (tag == DELAYED_SKILL_ACTION)
        {
            SkillAction skillAction = (SkillAction)subject;
            if (skillAction.Caster.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                WLog.LogError("Player cannot use delayed skills and thus cannot trigger delayed skill feedback", WLog.LogLevel.fundamental);
            }
            else
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(CastAIDelayedSkillActionEventRoutine(skillAction, callback));
            }
        }
        else if (tag == UPDATE_SKILl_ACTION_POS)
        {
            UpdateAIDelayedSkillActionPositioning((SkillAction)subject, callback);
        }
        else if (tag == END_TURN)
        {
            TurnBasedEncounterManager tbeManager = (TurnBasedEncounterManager)subject;
            if (tbeManager.InTurnIndex == tbeManager.PLAYER_TURN_INDEX)
            {
                PlayerEndTurnEventRoutine(tbeManager.GetActor(tbeManager.InTurnIndex), callback);
            }
            else
            {
                AIEndTurnEventRoutine(tbeManager.GetActor(tbeManager.InTurnIndex), callback);
            }
        }
        else if (tag == STUNNED_END_TURN)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(DisabledEntityEndTurnRoutine((TranspositionActor)subject, callback));
        }
        else if (tag == DEATH)
        {
            TranspositionEntity deadEntity = (TranspositionEntity)subject;
            if (deadEntity.EID.Value == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid().Value)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(PlayerFinalDeathEventRoutine(deadEntity, callback));
            }
            else
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(AIDeathEventRoutine(deadEntity, callback));
            }
        }
        else if (tag == DISCONNECT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(PlayerDisconnectionEventRoutine((TranspositionEntity)subject, callback));
        }
        else if (tag == RESURRECT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(PlayerResurrectionEventRoutine((EffectParameterWrapper)subject, callback));
        }
        else if (tag == "Teleport")
        {
            if (subject.GetType() == typeof(EffectParameterWrapper))
            {
                GenericInstantMoveEffectApplication((EffectParameterWrapper)subject, false, callback);
            }
            else if (subject.GetType() == typeof(EntityAndPosition))
            {
                GenericInstantMoveEffectApplication((EntityAndPosition)subject, false, callback);
            }
        }
        else if (tag == JUMP)
        {
            if (subject.GetType() == typeof(EffectParameterWrapper))
            {
                GenericInstantMoveEffectApplication((EffectParameterWrapper)subject, true, callback);
            }
            else if (subject.GetType() == typeof(EntityAndPosition))
            {
                GenericInstantMoveEffectApplication((EntityAndPosition)subject, true, callback);
            }
        }
        else if (tag == MOVE_EFFECT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(StraightMovementEffectApplication((MoveEffectParameterWrapper)subject, callback));
        }
        else if (tag == APPLY_EFFECT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(EffectApplication((EffectParameterWrapper)subject, callback));
        }
        else if (tag == EFFECT_TICK)
        {
            EffectTickEvent((EffectParameterWrapper)subject, callback);
        }
        else if (tag == EFFECT_MISS)
        {
            EffectMissEvent((FailedEffectInformation)subject, callback);
        }
        else if (tag == EFFECT_REFLECT)
        {
            EffectReflectEvent((EntityAndEffectMethod)subject, callback);
        }
        else if (tag == REMOVE_EFFECT)
        {
            EffectRemovedEvent((EntityEffectPair)subject);
        }
        else if (tag == APPLY_DAMAGE)
        {
            DamageApplicationEvent((DamageParameterWrapper)subject);
        }
        else if (tag == APPLY_HEAL)
        {
            HealingApplicationEvent((GenericEffectParameterWrapper)subject);
        }
        else if (tag == AP_RESTORE)
        {
            APRestoreApplicationEvent((TranspositionActor)subject);
        }
        else if (tag == AP_BURN)
        {
            APBurnApplicationEvent((TranspositionActor)subject);
        }
        else if (tag == EFFECT_TURN_DECREASED)
        {
            EffectTurnDecreasedEvent((TranspositionEntity)subject);
        }
        else if (tag == AWARENESS_CHANGE)
        {
            AwarenessAdditionEvent((TranspositionActor)subject, true);
        }
        else if (tag == PLAYER_SKILL_INPUT)
        {
            PlayerSkillInputEvent((int)subject, callback);
        }
        else if (tag == INVALID_PLAYER_SKILL_INPUT)
        {
            InvalidPlayerSkillInputEventRoutine((int)subject, callback);
        }
        else if (tag == PLAYER_ACTION_RAYCAST)
        {
            if (subject == null)
            {
                PlayerNullActionRaycast(callback);
            }
            else if (subject.GetType() == typeof(SkillAction))
            {
                PlayerSkillRaycastEventRoutine((SkillAction)subject, callback);
            }
            else if (subject.GetType() == typeof(MovementAction))
            {
                PlayerMovementRaycastConfirmationEventRoutine((MovementAction)subject, callback);
            }
            else if (subject.GetType() == typeof(InteractionAction))
            {
                PlayerInteractionRaycastEventRoutine((InteractionAction)subject, callback);
            }
            else
            {
                WLog.LogError("Wrong data type sent to raycast feedback", WLog.LogLevel.fundamental);
            }
        }
        else if (tag == ENTITY_RAYCAST)
        {
            EntityRaycast((EntityID)subject, callback);
        }
        else if (tag == TILE_RAYCAST)
        {
            TileRaycast((Position2D)subject, callback);
        }
        else if (tag == CENTER_CAMERA_ON_ENTITY)
        {
            CenterCameraOnEntityEvent((TranspositionEntity)subject, callback);
        }
        else if (tag == ROOM_SWAP_FADEOUT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(OnRoomExit((MapRoom.Exits)subject, callback));
        }
        else if (tag == ROOM_SWAP_FADEIN)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(OnRoomEnter((RoomFadeInParameters)subject, callback));
        }
        else if (tag == WORLD_INITIALIZATION)
        {
            WorldInitializationFeedback(callback);
        }
        else if (tag == PRE_VICTORY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(PreVictoryEvent(callback));
        }
        else if (tag == VICTORY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(VictoryEvent(callback));
        }
        else if (tag == ROOM_COMBAT_TOGGLE)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(RoomCombatToggleEvent((bool)subject, callback));
        }
        else if (tag == ARENA_UNPACIFY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(ArenaUnpacifyEvent((TranspositionEntity)subject, callback));
        }
        else if (tag == ROOM_COMPLETION_UI_CLOSE)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(RoomCompletionUiClose(callback));
        }
        else if (tag == ROOM_EXIT_TOGGLE)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(RoomExitToggleEvent((PlayerRoomExitState)subject, callback));
        }
        else if (tag == REVEAL_HIDDEN_ROOM)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(RevealHiddenRoom((Position2D)subject, callback));
        }
        else if (tag == INVALID_EXIT_ROOM)
        {
            InvalidExitRoom((PlayerRoomExitState)subject, callback);
        }
        else if (tag == ENTITY_FIRST_ENCOUNTER)
        {
            // Each encounter is queued, but a routine starts only when the queue was empty before
            // this entry, so the running routine chains to the later entries itself.
            _firstEncountersQueuing.Enqueue(((TranspositionEntity)subject, callback));
            if (_firstEncountersQueuing.Count == 1)
            {
                (TranspositionEntity entity, System.Action callback) firstEncounter = _firstEncountersQueuing.Peek();
                Singleton<CoroutineManager>.Instance.StartCoroutine(EntityFirstTimeEncounterRoutine(firstEncounter.entity, firstEncounter.callback));
            }
        }
        else if (tag == TRIGGER_DIALOGUE)
        {
            DialogueTriggerEvent((string)subject, callback);
        }
        else if (tag == TRIGGER_THOUGHT)
        {
            ThoughtTriggerEvent((string)subject, callback);
        }
        else if (tag == TRIGGER_STORYTELLING_EVENT)
        {
            StorytellingTriggerEvent((string)subject, callback);
        }
        else if (tag == FADE_IN)
        {
            FadeIn((float)subject, callback);
        }
        else if (tag == FADE_OUT)
        {
            FadeOut((float)subject, callback);
        }
        else if (tag == SPAWN_SPECIAL_ENTITY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(SpawnSpecialEntity((SpawnSpecialEntityParameters)subject, callback));
        }
        else if (tag == DESPAWN_SPECIAL_ENTITY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(DespawnSpecialEntity((DespawnSpecialEntityParameters)subject, callback));
        }
        else if (tag == TELEPORT_SPECIAL_ENTITY)
        {
            TeleportSpecialEntity((TeleportSpecialEntityParameters)subject, callback);
        }
        else if (tag == SCREEN_SHAKE)
        {
            ScreenShake((ShakeEvent)subject);
        }
        else if (tag == DIALOGUE_SHAKE)
        {
            DialogueShake((ShakeEvent)subject);
        }
        else if (tag == CAMERA_GLITCH)
        {
            CameraGlitch((float)subject);
        }
        else if (tag == FLIP_ENTITY)
        {
            FlipEntityToward((StorytellingTargetParameters)subject);
        }
        else if (tag == MOVE_CAMERA_TO)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(MoveCameraTo((StorytellingTargetParameters)subject, callback));
        }
        else if (tag == ADJUST_CAMERA_ZOOM)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(AdjustCameraZoom((StorytellingZoomParameters)subject, callback));
        }
        else if (tag == SPAWN_ENTITY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(SpawnEntity((EntitySpawnParameters)subject, callback));
        }
        else if (tag == DISSOLVE_ENTITY)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(DissolveEntity((TranspositionEntity)subject, callback));
        }
        else if (tag == LOCK_LEVEL_PROCESSING)
        {
            SetIsWaitingRoutine((InputLockLevel)subject, callback);
        }
        else if (tag == INTERRUPT_DELAYED_CAST)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(InterruptDelayedCast((TranspositionActor)subject, callback));
        }
        else if (tag == ADD_TILE_EFFECT)
        {
            AddTileEffectRoutine((TileEffectParameterWrapper)subject, callback);
        }
        else if (tag == REMOVE_TILE_EFFECT)
        {
            RemoveTileEffectRoutine((TileEffectParameterWrapper)subject, callback);
        }
        else if (tag == TOGGLE_TILE_EFFECT_VISUAL)
        {
            ToggleTileEffectVisual((TileEffectVisualToggleParams)subject, callback);
        }
        else if (tag == TOGGLE_TILE_LOS_FEEDBACK)
        {
            ToggleTileLosFeedback((TileEffectVisualToggleParams)subject, callback);
        }
        else if (tag == LOOT_ITEM_IN_TRANSPO)
        {
            LootItemInTranspoRoutine((Quality)subject, callback);
        }
        else if (tag == INVALID_ACTION)
        {
            InvalidActionRoutine((Mitevel.Transposition.Action)subject, callback);
        }
        else if (tag == SPAWN_MERCHANT)
        {
            SpawnMerchant((TranspositionActor)subject, callback);
        }
        else if (tag == PLAY_MUSIC)
        {
            KeyValuePair<string, float> musicAndFade = (KeyValuePair<string, float>)subject;
            PlayMusic(musicAndFade.Key, musicAndFade.Value);
        }
        else if (tag == PLAY_PREVIOUS_MUSIC)
        {
            PlayPreviousMusic((float)subject);
        }
        else if (tag == STOP_MUSIC)
        {
            StopMusic((float)subject);
        }
        else if (tag == UPDATE_AP)
        {
            UpdateAp((TranspositionActor)subject);
        }
        else if (tag == HALLUCINATION)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(Hallucination((float)subject, callback));
        }
        else if (tag == SET_MAP_CORRUPTION)
        {
            InitializeMapCorruption((int)subject);
        }
        else if (tag == UPDATE_ATTENTION_LEVEL)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(UpdatePatientAttentionLevelRoutine((PatientAttention)subject, callback));
        }
        else if (tag == UPDATE_ATTENTION_LEVEL_WIDGET)
        {
            UpdatePatientStateWidgetAttentionLevel();
        }
        else if (tag == UPDATE_ENTITY_DETECTION_ZONE)
        {
            UpdateEntityDetectionZone((TranspositionEntity)subject);
        }
        else if (tag == UPDATE_ALL_LINE_OF_SIGHT)
        {
            UpdateAllLineOfSight();
        }
        else if (tag == UPDATE_ATTENTION_LEVEL_AP_THRESHOLD_RAYCAST)
        {
            UpdatePatientStateWidgetApRaycast((int)subject);
        }
        else if (tag == UPDATE_ATTENTION_LEVEL_DETECTION_RAYCAST)
        {
            UpdatePatientStateWidgetDetectionRaycast((Mitevel.Transposition.Action)subject);
        }
        else if (tag == UPDATE_PLAYER_SKILL)
        {
            _uiManager.UpdatePlayerSkillWidget();
        }
        else if (tag == RELEASE_OUT_OF_FOCUS_MARK)
        {
            ReleaseEntityOutOfFocusMark((TranspositionEntity)subject);
        }
        else if (tag == TOGGLE_DETAILS_MODE)
        {
            ToggleDetailsMode((bool)subject);
        }
        else if (tag == CAMERA_ZOOM_CALLBACK)
        {
            CameraZoomCallback((float)subject);
        }
        else if (tag == COMPLETE_OBJECTIVE_OUT_OF_COMBAT)
        {
            CompleteObjectiveOutOfCombat();
        }
        else if (tag == TRIGGER_VFX)
        {
            TriggerVfx((VfxInstanceData)subject, callback);
        }
        else if (tag == PLAYER_PRECAST_MOVE)
        {
            PlayerMovementRaycastSelectionEventRoutine((MovementAction)subject, callback);
        }
        else if (tag == PLAYER_CAST_MOVE || tag == PLAYER_CANCEL_MOVE)
        {
            _playerRaycastAudioVisualState.ReleasePreviewMovementActionRaycastFeedback();
        }
        else if (tag == RELEASE_MOVEMENT_PREVIEW)
        {
            ((PlayerEntityController)Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Controller).ReleaseRaycastedMovementTile();
            _playerRaycastAudioVisualState.ReleasePreviewMovementActionRaycastFeedback();
        }
        else if (tag == "FTUE Move to position")
        {
            FTUEAction ftueAction = (FTUEAction)subject;
            FtueObjectiveHighlightTile(ftueAction.Vector3Parameter, null);
        }
        else if (tag == "FTUE Cast specific skill on position")
        {
            FTUEAction ftueAction = (FTUEAction)subject;
            FtueObjectiveHighlightTile(ftueAction.Vector3Parameter, null);
        }
        else if (tag == "FTUE Interact with entity")
        {
            FTUEAction ftueAction = (FTUEAction)subject;
            FtueObjectiveHighlightTile(ftueAction.Vector3Parameter, null);
        }
        else if (tag == "FTUE Examine entity")
        {
            FTUEAction ftueAction = (FTUEAction)subject;
            FtueObjectiveHighlightTile(ftueAction.Vector3Parameter, null);
        }
        else if (tag == "FTUE Move camera" || tag == "FTUE End turn" || tag == "Hovered entity")
        {
        }
        else if (tag == "FTUE Exit room")
        {
            // A nonzero vector highlights that exact door position; a zero vector falls back to
            // choosing a door by the integer depth rule.
            FTUEAction ftueAction = (FTUEAction)subject;
            if (ftueAction.Vector3Parameter != Vector3.zero)
            {
                FtueObjectiveHighlightDoor(ftueAction.Vector3Parameter, null);
            }
            else
            {
                FtueObjectiveHighlightDoor(ftueAction.IntParameter, null);
            }
        }
        else if (tag == UPDATE_EFFECTS_WIDGET)
        {
            UpdateEffectsWidget((TranspositionEntity)subject);
        }
        else if (tag == RELEASE_FTUE_OBJECTIVE_FEEDBACK)
        {
            FtueObjectiveReleaseFeedback(null);
        }
        else if (tag == PLAYER_CONFIRM_MOVEMENT_ACTION || tag == INSPECT_ENTITY)
        {
            // Inspection needs a hovered entity id that still resolves to a controlled entity. The
            // left-click setting must be Inspect, or details must be on.
            if (_playerRaycastAudioVisualState.HoveredEntityId != null)
            {
                TranspositionEntity hoveredEntity = _tbeManager.GetEntity(_playerRaycastAudioVisualState.HoveredEntityId);
                if ((_gameState.settingsState.leftClickBehavior == SettingsState.LeftClickBehavior.Inspect ||
                     Singleton<DetailsModeSingleton>.Instance.DetailsOn) &&
                    hoveredEntity != null && hoveredEntity.IsControlled)
                {
                    InspectEntity(hoveredEntity);
                }
            }
        }
        else if (tag == TOGGLE_SKILL_AWAKENING)
        {
            _eirisAudioVisualState.ToggleAwakenedLoop((bool)subject);
            _uiManager.ToggleAwakeningMode((bool)subject);
            if ((bool)subject)
            {
                _uiManager.gameplayUiOverlayManager.DisplayOverlay(GameplayUIOverlayManager.GameplayUiOverlayType.Awareness, 1f, 0.5f, 0.5f, 1f);
            }
            else
            {
                _uiManager.gameplayUiOverlayManager.HideOverlay(GameplayUIOverlayManager.GameplayUiOverlayType.Awareness, 0.5f);
            }
        }
        else if (tag == HIDE_DELAYED_ACTION)
        {
            HideDelayedAction((TranspositionEntity)subject);
        }
        else if (tag == ENRAPT_LISTENER_INTERRUPT)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(EnraptListenerInterrupt((TranspositionEntity)subject));
        }
        else
        {
            // Unknown tags are only logged; the callback is not invoked.
            WLog.LogError("Feedback not yet implemented - " + tag, WLog.LogLevel.fundamental);
        }
    }

    /// <summary>
    /// Creates the observer list on the first Attach. Adding the same observer twice makes Notify
    /// call it twice.
    /// </summary>
    public void Attach(IObserver observer)
    {
        if (observers == null)
            observers = new List<IObserver>();

        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    /// <summary>
    /// Calls every attached observer in attach order with the tag and payload.
    /// </summary>
    public void Notify(string tag, object obj)
    {
        if (observers == null)
            return;
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    /// <summary>
    /// Tag strings matched by Update with ==. Senders must use these exact values, since a spelling
    /// difference falls through to the error log.
    /// </summary>
    public static readonly string START_TURN = "Start turn";
    public static readonly string CASTING_ACTION = "Casting action";
    public static readonly string MOVEMENT_ACTION = "Movement action";
    public static readonly string SKILL_ACTION = "Skill action";
    public static readonly string UPDATE_SKILl_ACTION_POS = "Update skill action pos";
    public static readonly string INTERACTION_ACTION = "Interaction action";
    public static readonly string INTERACTION_ACTION_INTERPRETED = "Interaction action interpreted";
    public static readonly string DELAYED_SKILL_ACTION = "Delayed skill action";
    public static readonly string END_TURN = "End turn";
    public static readonly string DISCONNECT = "Disconnect";
    public static readonly string DEATH = "Death";
    public static readonly string PLAYER_DEATH = "Player death";
    public static readonly string PLAYER_SKILL_INPUT = "Player skill input";
    public static readonly string INVALID_PLAYER_SKILL_INPUT = "Invalid skill input";
    public static readonly string RELEASE_MOVEMENT_PREVIEW = "Release movement preview";
    public static readonly string PLAYER_ACTION_RAYCAST = "Player action raycast";
    public static readonly string ENTITY_RAYCAST = "Player entity raycast";
    public static readonly string TILE_RAYCAST = "Player tile raycast";
    public static readonly string RAYCAST_CANCEL = "Player raycast cancel";
    public static readonly string ROOM_SWAP_FADEOUT = "Room swap fade out";
    public static readonly string ROOM_SWAP_FADEIN = "Room swap fade in";
    public static readonly string WORLD_INITIALIZATION = "World initialization";
    public static readonly string PRE_VICTORY = "Pre victory";
    public static readonly string VICTORY = "Victory";
    public const string ROOM_COMBAT_TOGGLE = "Room combat toggle";
    public static readonly string ROOM_EXIT_TOGGLE = "Room exit toggle";
    public static readonly string CENTER_CAMERA_ON_ENTITY = "Center camera";
    public static readonly string EFFECT_TURN_DECREASED = "Effect turn decreased";
    public static readonly string APPLY_EFFECT = "Apply effect";
    public static readonly string APPLY_DAMAGE = "Apply damage";
    public static readonly string APPLY_HEAL = "Apply heal";
    public static readonly string REMOVE_EFFECT = "Remove effect";
    public static readonly string EFFECT_HOVER_TOGGLE = "Toggle effect hover";
    public static readonly string STUNNED_END_TURN = "Stunned end turn";
    public static readonly string LASTING_EFFECT_FEEDBACK = "Lasting effect feedback";
    public static readonly string END_TURN_LASTING_EFFECT_FEEDBACK = "End turn lasting effect feedback";
    public static readonly string AWARENESS_CHANGE = "Awareness change";
    public static readonly string UPDATE_PLAYER_SKILL = "Update player skill";
    public static readonly string CONTINUE_AFTER_VICTORY = "Continue after victory";
    public static readonly string ENTITY_FIRST_ENCOUNTER = "Entity first encounter";
    public static readonly string TRIGGER_DIALOGUE = "Trigger dialogue";
    public static readonly string TRIGGER_THOUGHT = "Trigger thought";
    public static readonly string TRIGGER_STORYTELLING_EVENT = "Storytelling event";
    public static readonly string FADE_IN = "Fade in";
    public static readonly string FADE_OUT = "Fade out";
    public static readonly string SPAWN_SPECIAL_ENTITY = "Spawn special";
    public static readonly string DESPAWN_SPECIAL_ENTITY = "Despawn special";
    public static readonly string REVEAL_HIDDEN_ROOM = "Reveal hidden room";
    public static readonly string UNLOCK_NEW_DOOR = "Unlock new door";
    public static readonly string UPDATE_COMMITMENT_GAUGE = "Update commitment gauge";
    public static readonly string UPDATE_ROOM_COMMITMENT = "Update room commitment";
    public static readonly string CANCEL_SKILL_CASTING = "Cancel skill casting";
    public static readonly string SPAWN_ENTITY = "Spawn entity";
    public static readonly string LOCK_LEVEL_PROCESSING = "Lock level process";
    public static readonly string INTERRUPT_DELAYED_CAST = "Interrupt";
    public static readonly string ADD_TILE_EFFECT = "Add tile effect";
    public static readonly string REMOVE_TILE_EFFECT = "Remove tile effect";
    public static readonly string RESURRECT = "Res";
    public static readonly string MOVE_EFFECT = "Move effect";
    public static readonly string ROOM_COMPLETION_UI_CLOSE = "Room completion UI close";
    public static readonly string LOOT_ITEM_IN_TRANSPO = "Loot item in transpo";
    public static readonly string EFFECT_TICK = "Effect tick";
    public static readonly string EFFECT_MISS = "Effect miss";
    public static readonly string EFFECT_REFLECT = "Effect reflect";
    public static readonly string AP_RESTORE = "AP restore";
    public static readonly string AP_BURN = "AP burn";
    public static readonly string INVALID_ACTION = "Invalid action";
    public static readonly string PLAY_MUSIC = "Play music";
    public static readonly string PLAY_PREVIOUS_MUSIC = "Play previous music";
    public static readonly string STOP_MUSIC = "Stop music";
    public static readonly string UPDATE_AP = "Update ap";
    public static readonly string SPAWN_MERCHANT = "Spawn merchant";
    public static readonly string TOGGLE_TILE_EFFECT_VISUAL = "Toggle tile effect visual";
    public static readonly string TOGGLE_TILE_LOS_FEEDBACK = "Toggle tile los feedback";
    public static readonly string JUMP = "Jump";
    public static readonly string DISSOLVE_ENTITY = "Dissolve entity";
    public static readonly string HALLUCINATION = "Hallucination";
    public static readonly string ARENA_UNPACIFY = "Arena unpacify";
    public static readonly string SCREEN_SHAKE = "Screen shake";
    public static readonly string DIALOGUE_SHAKE = "Dialogue shake";
    public static readonly string CAMERA_GLITCH = "Camera glitch";
    public static readonly string FLIP_ENTITY = "Flip entity";
    public static readonly string MOVE_CAMERA_TO = "Move camera to";
    public static readonly string ADJUST_CAMERA_ZOOM = "Adjust camera zoom";
    public static readonly string TELEPORT_SPECIAL_ENTITY = "Tp special entity";
    public static readonly string SET_MAP_CORRUPTION = "Set map corruption";
    public static readonly string UPDATE_ATTENTION_LEVEL = "Updt attention lvl";
    public static readonly string UPDATE_ATTENTION_LEVEL_WIDGET = "Updt attention lvl widget";
    public static readonly string UPDATE_ENTITY_DETECTION_ZONE = "Updt entity detection zone";
    public static readonly string UPDATE_ALL_LINE_OF_SIGHT = "Updt LoS";
    public static readonly string UPDATE_ATTENTION_LEVEL_AP_THRESHOLD_RAYCAST = "Updt attention lvl ap raycast";
    public static readonly string UPDATE_ATTENTION_LEVEL_DETECTION_RAYCAST = "Updt attention lvl detection raycast";
    public static readonly string RELEASE_OUT_OF_FOCUS_MARK = "Release oof mark";
    public static readonly string TOGGLE_DETAILS_MODE = "Details mode";
    public static readonly string CAMERA_ZOOM_CALLBACK = "Camera zoom callback";
    public static readonly string INVALID_EXIT_ROOM = "Invalid exit room";
    public static readonly string TRIGGER_VFX = "Trigger vfx";
    public static readonly string PLAYER_PRECAST_MOVE = "Player precast move";
    public static readonly string PLAYER_CAST_MOVE = "Player cast move";
    public static readonly string PLAYER_CANCEL_MOVE = "Player cancel move";
    public static readonly string RELEASE_FTUE_OBJECTIVE_FEEDBACK = "Release ftue objective feedback";
    public static readonly string PLAYER_CONFIRM_MOVEMENT_ACTION = "Player confirm movement action";
    public static readonly string TOGGLE_SKILL_AWAKENING = "Toggle skill awakening";
    public static readonly string INSPECT_ENTITY = "Inspect entity";
    public static readonly string COMPLETE_OBJECTIVE_OUT_OF_COMBAT = "Complete objective out of combat";
    public static readonly string HIDE_DELAYED_ACTION = "Hide delayed action";
    public static readonly string ENRAPT_LISTENER_INTERRUPT = "Enrapt listener interrupt";
    public static readonly string UPDATE_EFFECTS_WIDGET = "Update effects widget";
}

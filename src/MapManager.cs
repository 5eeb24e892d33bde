/*
 * Moves the player between the rooms of a mind map and keeps the current room, its doors and its
 * exits in step with the encounter. Exit input is checked against depth, instability and exit
 * flags, then handed to SwapToRoom, which takes a hard input lock and runs SwapToRoomRoutine as a
 * coroutine. That routine tears down the old room and builds the new one: its grid, entities,
 * doors, effects, UI and storyline events. It waits on the callback observer for fade and
 * storytelling feedback, so the callback observer must invoke each callback it receives.
 * ReceiveNotificationRoutine reacts to deaths, interactions and post-pulse completion, and decides
 * when a room is complete and which exits stay usable. The constructor, then Initialize, then the
 * Attach calls must run before any swap, because Notify and the storyline filter use state that
 * those calls create.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Spine;
using Spine.Unity;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.TurnBasedEncounter;
using Mitevel.Transposition;
using Mitevel.Utility;
using Assets._Project.Scripts.MonoBehaviours.Managers;

/// <summary>
/// Takes part in three observer roles: it sends tagged events to one callback observer, it receives
/// tagged notifications through ReceiveNotification, and it publishes its own tagged events to a
/// list of plain observers.
/// </summary>
public class MapManager : ICallbackSubject, IObserver, ISubject
{
    /// <summary>
    /// The single observer that gets fade, storytelling and invalid-exit events. While it is null,
    /// CallbackNotify drops the event without calling its callback, so any WaitUntil in the swap
    /// routine that depends on that callback cannot finish.
    /// </summary>
    private ICallbackObserver callbackObserver;

    /// <summary>
    /// Stays -1 until the first swap completes its setup. SwapToRoomRoutine reads -1 as first entry
    /// into the map: it then skips the exit, fade-out and door reassignment steps and uses the
    /// room's player spawn point.
    /// </summary>
    public int CurrentRoomIndex { get; private set; } = -1;
    /// <summary>
    /// Created on the first Attach(IObserver) call. Notify walks this list directly.
    /// </summary>
    private List<IObserver> observers;
    /// <summary>
    /// Copied from the new room during each swap and sent with the "Entered new room" event.
    /// </summary>
    public int CurrentFloor { get; private set; }

    /// <summary>
    /// Collaborators supplied by Initialize; every one is null until Initialize runs.
    /// </summary>
    private AVEOScriptableObject _aveoSo;
    private BiomeScriptableObject _biomeSo;
    private TranspositionOrchestrator _transpositionOrchestrator;
    private GridManager _gridManager;
    private PathfindingManager _pathfindingManager;
    private TurnBasedEncounterManager _turnBasedEncounterManager;
    private EntityInstantiator _entityInstantiator;
    private DeathManager _deathManager;
    private EntityPositioningManager _positioningManager;
    private EntityMovementManager _movementManager;
    private AIDecisionManager _aiDecisionManager;
    private TranspositionObjectivesManager _transpositionObjectivesManager;
    /// <summary>
    /// This orchestrator is attached to each new room entity's status component and to each AI
    /// controller. The separate _aveo field below is only used to reach the player's audio-visual
    /// state when a room is entered.
    /// </summary>
    private AudioVisualEventOrchestrator _aveOrchestrator;
    private LightManager _lightManager;
    private GameDataDatabase _gameDataDatabase;
    private GameState _gameState;
    private EffectInterpreter _effectInterpreter;
    private RoomReinforcementManager _roomReinforcementManager;
    private TileEffectManager _tileEffectManager;
    private TranspositionMerchantManager _merchantManager;
    private PatientStabilityManager _patientStabilityManager;
    private PatientMemoryManager _patientMemoryManager;
    private AudioVisualEventOrchestrator _aveo;
    private UnlockConditionManager _unlockConditionManager;
    private MapGenerationManager _mapGenerationManager;
    private EntitySpawner _entitySpawner;
    private IActionInterpreter _actionInterpreter;
    private ActionBuilder _actionBuilder;
    private GridFunctions _gridFunctions;
    private UIManager _uiManager;
    private AnimationManager _animationManager;
    private LineRenderingManager _lineRenderingManager;
    private MindMap _mindMap;

    /// <summary>
    /// Four door slots in a fixed order: right = 0, top = 1, left = 2, bottom = 3.
    /// CreateDoorEntities replaces the whole array on every swap, and a slot holds null when that
    /// side gets no door.
    /// </summary>
    public TranspositionEntity[] DoorEntities { get; private set; }

    /// <summary>
    /// Set to true once the scene is loaded inside the swap routine, and set back to false right
    /// after the fade-in callback. The setter is public, so other code can also change it.
    /// </summary>
    public bool IsSwappingRooms { get; set; } = false;
    /// <summary>
    /// Indices of rooms whose swap ran to the end. A room is added after its storyline events are
    /// evaluated, so on a first visit the "visited" clauses in ReturnPatientStorylineEvents are
    /// false.
    /// </summary>
    private List<int> _visitedRooms;
    /// <summary>
    /// Token returned by GameFlowManager.SetLockLevel in SwapToRoom. The same token is handed back
    /// to ReleaseLockLevel near the end of SwapToRoomRoutine.
    /// </summary>
    private int _lockLevelId = -1;

    /// <summary>
    /// Only stores the map. Initialize must run before any room query or swap.
    /// </summary>
    public MapManager(MindMap mindMap)
    {
        _mindMap = mindMap;
    }

    /// <summary>
    /// Stores every collaborator, registers this instance as an observer of the death manager (its
    /// notifications arrive in ReceiveNotification), and creates the visited-room list that the
    /// storyline filter needs.
    /// </summary>
    public void Initialize(TranspositionOrchestrator transpositionOrchestrator, GridManager gridManager, PathfindingManager pathfindingManager, TurnBasedEncounterManager turnBasedEncounterManager,
        EntityInstantiator entityInstantiator, DeathManager deathManager, EntityPositioningManager positioningManager, EntityMovementManager movementManager,
        IActionInterpreter actionInterpreter, ActionBuilder actionBuilder, GridFunctions gridFunctions, UIManager uiManager, AIDecisionManager aiDecisionManager,
        AnimationManager animationManager, LineRenderingManager lineRenderingManager, TranspositionObjectivesManager objectiveManager, AudioVisualEventOrchestrator aveOrchestrator,
        LightManager lightManager, GameDataDatabase gameDataDatabase, GameState gameState, EffectInterpreter effectInterpreter, RoomReinforcementManager roomReinforcementManager,
        TileEffectManager tileEffectManager, AVEOScriptableObject aveoSo, TranspositionMerchantManager merchantManager, PatientStabilityManager patientStabilityManager,
        PatientMemoryManager patientMemoryManager, BiomeScriptableObject biomeSo, AudioVisualEventOrchestrator aveo, UnlockConditionManager unlockConditionManager, MapGenerationManager mapGenerationManager, EntitySpawner entitySpawner)
    {
        _transpositionOrchestrator = transpositionOrchestrator;
        _gridManager = gridManager;
        _pathfindingManager = pathfindingManager;
        _turnBasedEncounterManager = turnBasedEncounterManager;
        _entityInstantiator = entityInstantiator;
        _deathManager = deathManager;
        _positioningManager = positioningManager;
        _movementManager = movementManager;
        _actionInterpreter = actionInterpreter;
        _actionBuilder = actionBuilder;
        _gridFunctions = gridFunctions;
        _uiManager = uiManager;
        _aiDecisionManager = aiDecisionManager;
        _animationManager = animationManager;
        _lineRenderingManager = lineRenderingManager;
        _transpositionObjectivesManager = objectiveManager;
        _aveOrchestrator = aveOrchestrator;
        _lightManager = lightManager;
        _gameDataDatabase = gameDataDatabase;
        _gameState = gameState;
        _effectInterpreter = effectInterpreter;
        _roomReinforcementManager = roomReinforcementManager;
        _tileEffectManager = tileEffectManager;
        _aveoSo = aveoSo;
        _merchantManager = merchantManager;
        _patientStabilityManager = patientStabilityManager;
        _patientMemoryManager = patientMemoryManager;
        _biomeSo = biomeSo;
        _aveo = aveo;
        _unlockConditionManager = unlockConditionManager;
        _mapGenerationManager = mapGenerationManager;
        _entitySpawner = entitySpawner;

        deathManager.Attach(this);
        _visitedRooms = new List<int>();
    }
    
    public MindMap GetMap()
    {
        return _mindMap;
    }

    public MapRoom GetRoom(int index)
    {
        return _mindMap.GetRoom(index);
    }

    /// <summary>
    /// Until the first swap, CurrentRoomIndex is -1 and that value is passed straight to the map.
    /// </summary>
    public MapRoom GetCurrentRoom()
    {
        return _mindMap.GetRoom(CurrentRoomIndex);
    }

    public MapRoom GetStartRoom()
    {
        return _mindMap.GetStartRoom();
    }

    /// <summary>
    /// Checks in a fixed order and returns the first failure. The first two checks index
    /// OutgoingExits[direction] before any exit flags are read, so direction must be a key of that
    /// dictionary or the indexer throws. When progressionState is null, the depth limit defaults to
    /// 3; a target room of depth 4 then yields UNREACHABLE_DEPTH.
    /// </summary>
    public PlayerRoomExitState CanExitState(MapRoom.Exits direction)
    {
        MapRoom curRoom = GetCurrentRoom();
        if (GetRoom(curRoom.OutgoingExits[direction]).RoomDepth > (_gameState.progressionState?.unlockedTranspositionDepth ?? 3))
        {
            return PlayerRoomExitState.UNREACHABLE_DEPTH;
        }
        // The instability cap is 3 plus the player's added maximum. With an added maximum of 1,
        // the cap is 4 and only a level equal to 4 blocks the exit. Rooms at depth 0 stay
        // reachable at the cap.
        if (GetRoom(curRoom.OutgoingExits[direction]).RoomDepth > 0 &&
            _patientStabilityManager.CurrentInstabilitylevel == 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability())
        {
            return PlayerRoomExitState.MAX_INSTABILITY;
        }
        // INVALID covers three cases: the side is not among RoomExits, the neighbour on that side
        // is hidden, or the side is in DisabledExits, which DisableUnusableExits fills.
        if ((curRoom.RoomExits & direction) == 0 || (curRoom.AdjacentHidden & direction) > 0 || (curRoom.DisabledExits & direction) > 0)
        {
            return PlayerRoomExitState.INVALID;
        }

        return PlayerRoomExitState.VALID;
    }
    /// <summary>
    /// Uses the exit state already cached by the turn-based encounter manager instead of
    /// recomputing it. INVALID is only logged. Any other non-valid state goes to the callback
    /// observer as feedback. If the room still holds a memory or chest entity, the swap waits
    /// behind a confirmation popup; otherwise it starts immediately.
    /// </summary>
    public void ProcessPlayerRoomExitInput()
    {
        // The player's current tile supplies the direction: its Exit value is cast to
        // MapRoom.Exits for both the adjacent room lookup and the swap.
        Tile playerTile = _gridManager.GetTile(PlayerEntityAccessor.Instance.GetPlayerEntity().Position);
        if (_turnBasedEncounterManager.ExitRoomState == PlayerRoomExitState.INVALID)
        {
            WLog.Log("Not currently on an exit tile", WLog.LogLevel.fundamental);
            return;
        }
        if (_turnBasedEncounterManager.ExitRoomState != PlayerRoomExitState.VALID)
        {
            CallbackNotify(AudioVisualEventOrchestrator.INVALID_EXIT_ROOM, _turnBasedEncounterManager.ExitRoomState, null);
            return;
        }
        List<TranspositionEntity> allEntities = _turnBasedEncounterManager.GetAllEntities();
        if (!allEntities.NullOrEmpty())
        {
            // Both flags scan every entity in the encounter, dead or alive, by tag bits.
            bool hasMemory = allEntities.Count(x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0) > 0;
            bool hasChest = allEntities.Count(x => (x.Tags & TranspositionEntity.EntityTags.chest) != 0) > 0;
            if (hasMemory || hasChest)
            {
                // The popup gets the swap as its confirm action. playerTile is captured, so the
                // exit is read from that tile object when the player confirms.
                ExitRoomConfirmationPopup.Instance.Display(() => SwapToRoom(GetAdjacentRoom((MapRoom.Exits)playerTile.Exit), (MapRoom.Exits)playerTile.Exit));
                return;
            }
        }

        SwapToRoom(GetAdjacentRoom((MapRoom.Exits)playerTile.Exit), (MapRoom.Exits)playerTile.Exit);
    }
    /// <summary>
    /// Door-click path. It applies the tutorial input constraint and then the depth and instability
    /// checks itself. Unlike the overload above, it does not read ExitRoomState, check exit flags,
    /// or ask for confirmation.
    /// </summary>
    public void ProcessPlayerRoomExitInput(Position2D doorTilePosition)
    {
        Tile doorTile = _gridManager.GetTile(doorTilePosition);
        // While any tutorial constraint other than the exit-room one is active, door input is
        // ignored completely.
        if (FTUEActionManager.CurrentInputConstraint != null && FTUEActionManager.CurrentInputConstraint.ID != "FTUE Exit room")
        {
            return;
        }
        // The exit-room constraint narrows which doors work. IntParameter 1 allows only depth-0
        // targets. IntParameter 2 allows targets deeper than 0 but not deeper than the current
        // room: from depth 2, a depth-1 target passes, while depth 0 or depth 3 is ignored.
        // IntParameter 3 allows only targets deeper than the current room.
        if (FTUEActionManager.CurrentInputConstraint != null && FTUEActionManager.CurrentInputConstraint.ID == "FTUE Exit room")
        {
            if (FTUEActionManager.CurrentInputConstraint.IntParameter == 1 &&
                _mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth != 0)
            {
                return;
            }
            if (FTUEActionManager.CurrentInputConstraint.IntParameter == 2 && (
            _mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth == 0
            ||
            GetCurrentRoom().RoomDepth < _mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth
            ))
            {
                return;
            }
            if (FTUEActionManager.CurrentInputConstraint.IntParameter == 3 &&
                GetCurrentRoom().RoomDepth >= _mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth)
            {
                return;
            }
        }
        // The depth limit again defaults to 3 without a progression state. A failure is reported
        // to the callback observer instead of being returned.
        if ((_gameState.progressionState?.unlockedTranspositionDepth ?? 3) <
            _mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth)
        {
            CallbackNotify(AudioVisualEventOrchestrator.INVALID_EXIT_ROOM, PlayerRoomExitState.UNREACHABLE_DEPTH, null);
            return;
        }
        // The same cap rule as CanExitState: 3 plus the player's added maximum, checked by
        // equality, and applied only to rooms deeper than 0.
        if (_mindMap.GetRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit)).RoomDepth > 0 &&
            _patientStabilityManager.CurrentInstabilitylevel == 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability())
        {
            CallbackNotify(AudioVisualEventOrchestrator.INVALID_EXIT_ROOM, PlayerRoomExitState.MAX_INSTABILITY, null);
            return;
        }
        SwapToRoom(GetAdjacentRoom((MapRoom.Exits)doorTile.Exit), (MapRoom.Exits)doorTile.Exit);
    }

    public void SwapToStartRoom(System.Action callback)
    {
        // Exits.NONE matches none of the incoming-exit cases in the routine. On a first entry the
        // player goes to PlayerSpawnPoint instead.
        SwapToRoom(_mindMap.StartRoomIndex, MapRoom.Exits.NONE, callback);
    }

    public void SwapToRoom(int newRoomIndex, MapRoom.Exits exitDirection, System.Action callback = null)
    {
        // Each call overwrites _lockLevelId. The routine releases the lock with this stored id
        // after the fade-in and storyline steps.
        _lockLevelId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        CoroutineManager.Instance.CallCoroutine(SwapToRoomRoutine(newRoomIndex, exitDirection, callback));
    }

    /// <summary>
    /// Runs in stages, and several of them wait: scene load, fade-out callback, world
    /// instantiation, entity loading, the doppel summon, the fade-in callback and storytelling
    /// callbacks. Order matters: the grid is replaced before the new world is built, entities are
    /// placed before they are loaded and instantiated, and the encounter manager gets the room
    /// before the UI widgets are created.
    /// </summary>
    private IEnumerator SwapToRoomRoutine(int newRoomIndex, MapRoom.Exits exitDirection, System.Action callback = null)
    {
        yield return new WaitUntil(() => SceneLoader.Instance.IsSceneLoaded);

        IsSwappingRooms = true;

        // Tile effects from the previous room are cleared before anything else in the room
        // changes.
        _tileEffectManager.RemoveAllTileEffects();

        MapRoom newRoom = GetRoom(newRoomIndex);
        // oldRoom is null on the first entry, so the lasting-effect handoff below is skipped.
        MapRoom oldRoom = CurrentRoomIndex == -1 ? null : GetCurrentRoom();
        TranspositionActor playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();
        // The patient is only used when the debug flag is on. Every later use of patientEntity is
        // guarded by the same flag.
        TranspositionActor patientEntity = DebugParameters.Instance.PatientManifestationEnabled ? PatientEntityManager.Instance.GetPatientEntity() : null;

        if (oldRoom != null)
        {
            // Observers hear about the exit before the old room's lasting effects are stripped
            // from the player.
            Notify("Exited room", oldRoom);
            if (oldRoom.RoomLastingEffects != null)
            {
                // A room lasting effect stays on the player only if the new room lists the same
                // effect id. Otherwise it is removed under the key "perma_" plus the effect's
                // MethodName; an effect whose MethodName is M is removed as "perma_M".
                foreach (string effect in oldRoom.RoomLastingEffects)
                {
                    if (newRoom.RoomLastingEffects == null || !newRoom.RoomLastingEffects.Contains(effect))
                    {
                        Effect ef = _gameDataDatabase.GetEffectInstance(effect);
                        playerEntity.StatusComponent.RemoveLastingEffect("perma_" + ef.MethodName, false, false, false);
                    }
                }
            }
        }
        // This block runs on every swap except the first entry into the map.
        if (CurrentRoomIndex != -1)
        {
            // Collects the keys of the player's lasting effects that come from an aura whose
            // caster is another entity. Those effects are removed when leaving the room, while
            // auras the player cast on itself stay.
            List<string> healthFractionLastingEffects = playerEntity.StatusComponent.ActiveLastingEffects.Where(lastingEffect => lastingEffect.Value.Parameters.Effect.IsFromAura && lastingEffect.Value.Parameters.caster != null && lastingEffect.Value.Parameters.caster.EID != playerEntity.EID).Select(lastingEffect => lastingEffect.Key)?.ToList();
            if (healthFractionLastingEffects != null)
            {
                foreach (string effect in healthFractionLastingEffects)
                {
                    playerEntity.StatusComponent.RemoveLastingEffect(effect, true, true, false);
                }
            }

            // Entering a deeper room counts toward exploredDepths, using depth minus one as the
            // index (depth 1 uses slot 0). It can unlock a depth achievement once the matching
            // tutorial event is recorded, and it raises instability by 1. If that pushes
            // instability past the maximum, fails the objective, or the victory menu is already
            // showing, the routine ends here.
            if (newRoom.RoomDepth > 0)
            {
                _gameState.transpositionData.exploredDepths[newRoom.RoomDepth - 1]++;
                if (_gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with depth 2") && newRoom.RoomDepth == 2)
                {
                    // Achievement unlocks go through the platform achievement manager.
                    SteamManager.UnlockAchievement("SUBCONSCIOUS_EXPLORER");
                }
                if (_gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with depth 3") && newRoom.RoomDepth == 3)
                {
                    SteamManager.UnlockAchievement("SPIRIT_ARCHEOLOGIST");
                }
                _patientStabilityManager.RaiseInstabilityBy(1, true);
                if (_patientStabilityManager.IsBeyondMaxInstabilityLevel || _transpositionObjectivesManager.HasObjectiveFailed || _uiManager.victoryMenu.IsVictoryMenuUp)
                {
                    yield break;
                }
            }

            // The old room is not torn down until the callback observer reports that the fade-out
            // feedback has finished.
            bool isFadeOutFeedbackDone = false;
            CallbackNotify(AudioVisualEventOrchestrator.ROOM_SWAP_FADEOUT, exitDirection, () =>
            {
                isFadeOutFeedbackDone = true;
            });

            yield return new WaitUntil (()=> isFadeOutFeedbackDone);

            // Kills every entity in the current encounter and swaps the grid and pathfinding data
            // to the new room's grid.
            ExitRoom(newRoomIndex, exitDirection);
        }

        // The per-room damage and skill counters start from zero in every room entered.
        if (_gameState.transpositionData != null)
        {
            _gameState.transpositionData.damageTakenSinceRoomStart = 0;
            _gameState.transpositionData.skillUsedSinceRoomStart = 0;
        }
        
        playerEntity.StatusComponent.ResetSkillUsageCount();

        // The loop count is fixed from FrenzyValue when the loop starts, so one stack is removed
        // per pass until that many have been removed.
        if (playerEntity.StatusComponent.FrenzyValue > 0)
        {
            for (int i = playerEntity.StatusComponent.FrenzyValue; i > 0; i--)
            {
                playerEntity.StatusComponent.RemoveFrenzyStack();
            }
        }

        // The previous index is kept so the rest of the routine can still tell a first entry (-1)
        // from a move between rooms.
        int oldRoomIndex = CurrentRoomIndex;
        CurrentRoomIndex = newRoomIndex;
        CurrentFloor = newRoom.Floor;

        // The player enters the new room through the side opposite the exit taken, as given by
        // GridUtility.OppositeExit. The XOR clears that incoming bit from RoomExits when it is
        // set, but it would set the bit if it were absent.
        if (oldRoomIndex != -1)
        {
            MapRoom.Exits newRoomExit = GridUtility.OppositeExit(exitDirection);
            newRoom.SetIncomingExit(newRoomExit);

            MapRoom.Exits newRoomExits = newRoom.RoomExits ^ newRoomExit;
            if (newRoom.OutgoingExits.ContainsKey(newRoomExit))
            {
                // If the new room's link on the incoming side points back somewhere, that link is
                // moved to the first free exit flag among the values 2, 4, 8 and 16. For example,
                // with the incoming side holding a link to room 5 and flag 2 free, flag 2 now
                // leads to room 5 and the exit bits are rebuilt. If no flag is free, the link is
                // removed and RoomExits is left as it was.
                int oldRoomIndexFromNewRoom = newRoom.OutgoingExits[newRoomExit];
                newRoom.OutgoingExits.Remove(newRoomExit);

                //reassign to another door, whatever which one, if the only one is the one we're losing
                for (int i = 2; i <= 16; i *= 2)
                {
                    MapRoom.Exits exit = (MapRoom.Exits)i;
                    if (!newRoom.OutgoingExits.ContainsKey(exit) && newRoomExit != exit)
                    {
                        newRoom.OutgoingExits.Add(exit, oldRoomIndexFromNewRoom);
                        newRoomExits |= exit;
                        newRoom.ClearAllRoomExits();
                        newRoom.SetRoomExits(newRoomExits);
                        break;
                    }
                }
            }
        }

        // The encounter stays paused while the room is rebuilt. It is unpaused near the end of the
        // routine.
        _turnBasedEncounterManager.SetPaused(true);
        // The isometric world for the room is fully instantiated before any entity is placed.
        yield return CoroutineManager.Instance.StartCoroutine(IsometricWorldManager.Instance.InstantiateIsometricWorld(newRoom, _lineRenderingManager, _lightManager, _mindMap.MapBiome));

        List<TranspositionEntity> newRoomEntities = new List<TranspositionEntity>();

        // A copy of the room's entity list is used, so memories are not appended to the room's own
        // list.
        List<TranspositionEntity> entities = new List<TranspositionEntity>(newRoom.GetEntities());
        // Memories are appended after the room's own entities, so they are placed after them in
        // the placement loop.
        if (newRoom.GetMemories() != null)
        {
            entities.AddRange(newRoom.GetMemories());
        }

        // Controlled entities go to team 1 and are cloned as actors; everything else goes to team
        // 2 and is cloned as a prop. SetTeam is called on the room's stored entity before cloning,
        // so the stored entity keeps that team as well.
        foreach (TranspositionEntity entity in entities)
        {
            if (entity.IsControlled)
            {
                entity.SetTeam(1);
                TranspositionActor newEnemyEntity = (TranspositionActor)entity;
                newEnemyEntity = newEnemyEntity.Clone(true, false);

                //scaling of enemy quantity after player quality increase
                newEnemyEntity.SetAttribute("Initiative", newEnemyEntity.GetAttribute("Initiative").CurrentValue * ((int)newEnemyEntity.Quality + 1), false, false, false);

                // The initiative line above multiplies by the quality's integer value plus one. A
                // quality value of 2 triples the initiative, so 10 becomes 30.
                newRoomEntities.Add(newEnemyEntity);
            }
            else
            {
                entity.SetTeam(2);
                TranspositionEntity propEntity = entity.Clone(true);
                newRoomEntities.Add(propEntity);
            }
        }

        // The player and the patient are added as they are, not cloned, so they carry their state
        // from room to room.
        newRoomEntities.Add(playerEntity);

        if (DebugParameters.Instance.PatientManifestationEnabled)
        {
            newRoomEntities.Add(patientEntity);
        }

        // Holds the indices of memory spawn points already taken. busyTiles is seeded with chest
        // spawns, memory spawns and every exit tile, so random placement keeps those tiles free.
        List<int> spawnedMemoryPositions = new List<int>();
        List<Position2D> busyTiles = new List<Position2D>();
        busyTiles.AddRange(newRoom.LockedChestSpawnPoints);
        busyTiles.AddRange(newRoom.MemorySpawnPoints);
        busyTiles.AddRange(newRoom.RightExits);
        busyTiles.AddRange(newRoom.LeftExits);
        busyTiles.AddRange(newRoom.TopExits);
        busyTiles.AddRange(newRoom.BotExits);

        // Logs every id in the new room. Remove drops the trailing comma; the list always holds at
        // least the player, so there is always one to drop.
        string newEntitiesString = "New room entities in mapManager: ";

        foreach (TranspositionEntity entity in newRoomEntities)
        {
            newEntitiesString += entity.Id + ",";
        }
        newEntitiesString = newEntitiesString.Remove(newEntitiesString.Length - 1);
        WLog.Log(newEntitiesString, WLog.LogLevel.fundamental);

        for (int i = 0; i < newRoomEntities.Count; i++)
        {
            TranspositionEntity entity = newRoomEntities[i];
            
            // Attachment happens before the skip below, so the player and the patient are attached
            // to the orchestrator again on every swap.
            entity.StatusComponent.Attach(_aveOrchestrator);
            if (entity.EID == playerEntity.EID ||
                (DebugParameters.Instance.PatientManifestationEnabled && entity.EID == patientEntity.EID))
            {
                continue;
            }


            // A memory without a position takes a random unused memory spawn point. Once every
            // spawn point is used, it takes a random empty tile outside busyTiles instead. With no
            // spawn points at all, the count check (0 >= 0) sends it straight to the random empty
            // tile.
            if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0 && entity.Position == Position2D.invalid)
            {
                if (spawnedMemoryPositions.Count >= newRoom.MemorySpawnPoints.Length)
                {
                    Position2D randomMemoryPosition = _gridFunctions.ReturnRandomEmptyPos(false, false, busyTiles);
                    entity.SetPosition(randomMemoryPosition);
                    _positioningManager.MoveEntity(entity, entity.Position, true);
                }
                else
                {
                    //get unique spot
                    int randomPosIndex = Random.Range(0, newRoom.MemorySpawnPoints.Length);
                    // Rejection sampling: with 3 spawn points and 2 already used, the index is
                    // drawn again until the remaining one comes up. This loop only runs while a
                    // free index exists, because of the count check above.
                    while(spawnedMemoryPositions.Contains(randomPosIndex))
                    {
                        randomPosIndex = Random.Range(0, newRoom.MemorySpawnPoints.Length);
                    }
                    spawnedMemoryPositions.Add(randomPosIndex);
                    Position2D memoryPosition = newRoom.MemorySpawnPoints[randomPosIndex];
                    entity.SetPosition(memoryPosition);
                    _positioningManager.MoveEntity(entity, entity.Position, true);
                }
            }
            else
            {
                // Other entities keep a preset position. Only those still at Position2D.invalid
                // get a random empty tile.
                if (entity.Position == Position2D.invalid)
                {
                    entity.SetPosition(_gridFunctions.ReturnRandomEmptyPos(true, false, busyTiles));
                }
                _positioningManager.MoveEntity(entity, entity.Position, true);
            }

            // Each placed position becomes busy, so later random picks in this loop avoid it.
            busyTiles.Add(entity.Position);

            // Each controlled entity gets a fresh AI controller wired to the encounter, action,
            // AI, death and reinforcement managers. The controller also reports to the
            // audio-visual orchestrator.
            if (entity.IsControlled)
            {
                TranspositionActor newEntity = (TranspositionActor)newRoomEntities[i];
                AIEntityController crawlerEntity = new AIEntityController(_turnBasedEncounterManager, _actionBuilder, _actionInterpreter, (TranspositionActor)newRoomEntities[i], _aiDecisionManager, _deathManager, _roomReinforcementManager, _aveoSo);
                crawlerEntity.Attach(_aveOrchestrator);
                newEntity.SetController(crawlerEntity);
                newEntity.SetActorDependencies(_effectInterpreter, _gameDataDatabase);
            }

            // For kill-boss and slumber objectives, the entity whose id matches the objective
            // target is flagged as the objective. It is renamed when the map data supplies a
            // non-empty boss name override.
            if ((_transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity || _transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber) &&
                entity.Id == _transpositionObjectivesManager.MainObjective.GetTargetId())
            {
                entity.SetAsObjective();
                if (!string.IsNullOrEmpty(_gameState?.transpositionData?.patient?.MapData?.mapObjective?.bossNameOverride))
                {
                    entity.OverrideName(_gameState.transpositionData.patient.MapData.mapObjective.bossNameOverride, true);
                }
            }
        }

        // Doors are created after the other entities are placed. The door loop below skips empty
        // slots.
        CreateDoorEntities(newRoom);

        // entitiesAndDoors is the list that gets loaded, instantiated, animated and teleported.
        // newRoomEntities, which has no doors, is what the encounter manager, the memory manager
        // and the UI receive.
        List<TranspositionEntity> entitiesAndDoors = new List<TranspositionEntity>();
        entitiesAndDoors.AddRange(newRoomEntities);

        foreach (TranspositionEntity doorEntity in DoorEntities)
        {
            if (doorEntity != null)
            {
                entitiesAndDoors.Add(doorEntity);
            }
        }

        // A first entry uses the room's player spawn point. Later entries use the first tile of
        // the incoming side's exit list, and Exits.NONE matches no case, so the position is left
        // unchanged.
        if (oldRoomIndex == -1)
        {
            _positioningManager.MoveEntity(playerEntity, newRoom.PlayerSpawnPoint, true);
        }
        else
        {
            switch (newRoom.IncomingExit)
            {
                case MapRoom.Exits.RIGHT_EXIT:
                    _positioningManager.MoveEntity(playerEntity, newRoom.RightExits[0], true);
                    break;
                case MapRoom.Exits.TOP_EXIT:
                    _positioningManager.MoveEntity(playerEntity, newRoom.TopExits[0], true);
                    break;
                case MapRoom.Exits.LEFT_EXIT:
                    _positioningManager.MoveEntity(playerEntity, newRoom.LeftExits[0], true);
                    break;
                case MapRoom.Exits.BOT_EXIT:
                    _positioningManager.MoveEntity(playerEntity, newRoom.BotExits[0], true);
                    break;
            }
        }

        // moved up before instantiating entities to give analyse a chance to be instantiated too.
        ExploreRoomEvent mapRoomAddsThoughtEvent = newRoom.ExploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddBadThoughts);

        // Only rooms with an AddBadThoughts event spawn bad thoughts. The event's intParam is
        // passed on to the map generation manager.
        if (mapRoomAddsThoughtEvent != null)
        {
            List<TranspositionEntity> randomBadThoughts = _mapGenerationManager.SpawnBadThoughts(newRoom, _gameState.transpositionData?.patient?.MapData, _mindMap, mapRoomAddsThoughtEvent.intParam);
            if (randomBadThoughts != null)
            {
                //safety net. If we don't find a valid location with the initial search distance scale it down a bit and search again
                int initialSearchDistance = Random.Range(7, 15);
                List<Position2D> tilesForBadThoughts = null;
                // The search radius starts between 7 and 14 (the upper bound of Random.Range is
                // exclusive for integers) and shrinks by one until enough tiles are found or the
                // radius reaches 0. At that point the last, possibly smaller, result is kept.
                while ((tilesForBadThoughts == null || tilesForBadThoughts.Count < randomBadThoughts.Count) && initialSearchDistance > 0)
                {
                    tilesForBadThoughts = _gridFunctions.ReturnTilesInRange(playerEntity.Position, initialSearchDistance, false, 1, false, false, false, true, false, false, false, false, false);
                    initialSearchDistance--;
                }
                List<string> badThoughtIds = new List<string>();
                // Each bad thought is a team-2 clone placed on a distinct random tile. Placement
                // stops when tiles run out, so only the ids of placed thoughts are stored on the
                // room.
                for (int i = 0; i < randomBadThoughts.Count; i++)
                {
                    if (tilesForBadThoughts.Count == 0)
                    {
                        break;
                    }
                    TranspositionEntity badThought = randomBadThoughts[i].Clone(true);
                    badThought.SetTeam(2);
                    Position2D tile = tilesForBadThoughts.GetRandom();
                    badThought.SetPosition(tile);
                    _positioningManager.MoveEntity(badThought, tile, true);
                    tilesForBadThoughts.Remove(tile);
                    newRoomEntities.Add(badThought);
                    entitiesAndDoors.Add(badThought);
                    badThoughtIds.Add(randomBadThoughts[i].Id);
                }
                newRoom.SetBadThoughts(badThoughtIds);
            }
        }

        // Entity assets must finish loading before instantiation. The instantiated objects then
        // populate the world and the animation manager.
        yield return CoroutineManager.Instance.StartCoroutine(_entityInstantiator.LoadEntities(entitiesAndDoors));

        IsometricWorldManager.Instance.PopulateEntities(_entityInstantiator.InstantiateEntities(entitiesAndDoors));
        _animationManager.Populate(entitiesAndDoors);

        // The player is teleported first. It is also in entitiesAndDoors, so the loop teleports it
        // again.
        _movementManager.TeleportEntity(playerEntity, playerEntity.Position, true);
        for (int i = 0; i < entitiesAndDoors.Count; i++)
        {
            TranspositionEntity entity = entitiesAndDoors[i];
            // Non-controlled entities whose interaction has reached its trigger limit start in
            // their interact animation.
            if (!entity.IsControlled && entity.Interaction.HasInteraction && entity.Interaction.HasReachedTriggerLimit)
            {
                _animationManager.PlayAnimation(entity.EID, AnimationManager.ANIMATION_INTERACT);
            }
            _movementManager.TeleportEntity(entity, entity.Position, true);
        }

        if (DebugParameters.Instance.PatientManifestationEnabled)
        {
            // The patient goes to the empty tile nearest the player, after the player has been
            // placed.
            _positioningManager.MoveEntity(patientEntity, _gridFunctions.ReturnEmptyTileClosestToPos(playerEntity.Position, false), true);
            _movementManager.TeleportEntity(patientEntity, patientEntity.Position, true);
        }

        // Only memory-tagged entities reach the memory manager, bad thoughts and doors excluded.
        _patientMemoryManager.PopulateMemories(newRoomEntities.Where(x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0).ToList());

        //must happen before ui init
        _turnBasedEncounterManager.UpdateRoom(newRoomEntities);

        // In combat rooms or the simulator, the starting shield equals max HP times the attribute
        // value as a percent, rounded. For example, 200 max HP with a value of 15 gives 30. Both
        // duration modifiers of the shield effect are set to that same value.
        Mitevel.Attribute shieldAttr = playerEntity.TryGetAttribute("Max hp starting shield");

        if (newRoom.RoomCombatType == MapRoom.CombatType.COMBAT || _gameState.transpositionData.simulator)
        {
            if (shieldAttr != null && shieldAttr.CurrentValue > 0)
            {
                long shieldStarter = Mathf.RoundToInt(playerEntity.GetAttribute("Hp").MaxValue * shieldAttr.CurrentValue * 0.01f);
                Effect shield = _gameDataDatabase.GetEffectInstance("Shield");
                Modifier shieldMod = new Modifier("Shield", shieldStarter);
                shield.OverrideDurationModifiers(new[] {shieldMod, shieldMod});
                _effectInterpreter.InterpretEffect(shield, playerEntity, playerEntity);
            }
        }


        // Runs once per map: final UI setup, a save of the run data, awareness override, undying
        // status, the patient's and the player's passive effects, and starting instability.
        if (oldRoomIndex == -1) //first time entering the map
        {
            _transpositionOrchestrator.FinalUiInitialization();

            // The current run data is stored in progression and saved only after the first map has
            // been finished, and never in the simulator.
            if(_gameState.transpositionData != null && _gameState.progressionState.hasFinishedFirstMap && !_gameState.transpositionData.simulator)
            {
                _gameState.progressionState.currentTranspositionData = _gameState.transpositionData;
                _gameState.SaveProgressionData(false);
            }

            //Check for overrides
            if (_gameState.isInitialized && _gameState.transpositionData != null)
            {
                // An override of -1 means no override. The health widget is refreshed either way.
                if (_gameState.transpositionData.patient.MapData.startingAwarenessOverride != -1)
                {
                    playerEntity.SetAwareness(_gameState.transpositionData.patient.MapData.startingAwarenessOverride);
                }
                // Update awareness UI after setting the intended value.
                _uiManager.UpdateHealthWidget(playerEntity, false);

                // When completedEventIds is null, the left test is false, so only the simulator
                // flag can turn on undying.
                if ((_gameState.progressionState.completedEventIds != null && !_gameState.progressionState.completedEventIds.Contains("First patient complete")) || (_gameState?.transpositionData?.simulator ?? false))
                {
                    playerEntity.StatusComponent.Undying = true;
                }
            }

            if (DebugParameters.Instance.PatientManifestationEnabled)
            {
                // Passive effects are applied here only on the first entry, so they are not
                // stacked again on later swaps.
                if (patientEntity.PassiveEffects != null)
                {
                    foreach (string passiveEffect in patientEntity.PassiveEffects)
                    {
                        Effect effectInstance = _gameDataDatabase.GetEffectInstance(passiveEffect);
                        effectInstance.SetIsPassive(true);
                        _effectInterpreter.InterpretEffect(effectInstance, patientEntity, patientEntity);
                    }
                }
            }

            if (playerEntity.PassiveEffects != null)
            {
                foreach (string passiveEffect in playerEntity.PassiveEffects)
                {
                    Effect effectInstance = _gameDataDatabase.GetEffectInstance(passiveEffect);
                    effectInstance.SetIsPassive(true);
                    _effectInterpreter.InterpretEffect(effectInstance, playerEntity, playerEntity);
                }
            }

            // A null anywhere in the chain makes the comparison false, so no starting instability
            // is applied. If the applied amount passes the maximum, the routine ends here.
            if (_gameState?.transpositionData?.patient?.MapData?.mapObjective?.startingInstability > 0)
            {
                _patientStabilityManager.RaiseInstabilityBy(_gameState.transpositionData.patient.MapData.mapObjective.startingInstability, false);
                if (_patientStabilityManager.IsBeyondMaxInstabilityLevel)
                {
                    yield break;
                }
            }

            if (_gameState?.transpositionData?.simulator ?? false)
            {
                _uiManager.ObjectivesWidget.EnableExtract(true);
            }
        }

        if (_gameState.isInitialized && _gameState.transpositionData != null)
        {
            // Runs on every entry, not only the first: each room reachable from here that carries
            // an AddSecondaryObjectives event gets extra content generated.
            IEnumerable<int> reachableRooms = newRoom.OutgoingExits.Values;
            foreach(int roomIndex in reachableRooms)
            {
                MapRoom reachableRoom = GetRoom(roomIndex);
                if (reachableRoom.ExploreRoomEvents.Find(x => x.subType == ExploreRoomEvent.EventSubtype.AddSecondaryObjectives) != null)
                {
                    _mapGenerationManager.GenerateExtraRoomContent(reachableRoom, _gameState.transpositionData?.patient?.MapData, _mindMap, _gameState.transpositionData?.patient?.Affixes);
                }
            }
        }

        _unlockConditionManager.PopulateUnlockables(newRoom.GetSecondaryObjectiveChests());

        // Exits are disabled after the encounter manager holds the new entities, because the
        // instability rule checks for live memories there.
        DisableUnusableExits(newRoom);
        
        // With no run data, the ?? true treats the room as simulator and forces combat. Otherwise
        // the room is out of combat when it is complete, is not a combat room, or has no living,
        // non-pacified controlled team-1 entity.
        if (!(_gameState?.transpositionData?.simulator ?? true))
        {
            _turnBasedEncounterManager.SetIsOutOfCombat(newRoom.IsRoomComplete || newRoom.RoomCombatType != MapRoom.CombatType.COMBAT
            || entitiesAndDoors.Find(x => x.Team == 1 && x.IsControlled && !x.IsDead && !x.StatusComponent.Pacified) == null);
        }
        else
        {
            _turnBasedEncounterManager.SetIsOutOfCombat(false);
        }

        // Exit status is updated after doors and disabled exits are set for the new room.
        _positioningManager.UpdatePlayerEntityExitStatus();

        _roomReinforcementManager.DetermineReinforcements();
        _uiManager.CreateEntityWidgets(newRoomEntities);
        _uiManager.InstantiateDynamicWidgets();

        if (DebugParameters.Instance.PatientManifestationEnabled)
        {
            _uiManager.UpdateHealthWidget(patientEntity, false);
            _uiManager.UpdateEffectsWidget(patientEntity, false);
        }

        ((EirisAudioVisualState)_aveo.GetEntityAVStatePublic(playerEntity.EID)).OnEnterNewRoom(exitDirection);

        // Room lasting effects go on the player unless the player already has the same id as a
        // passive effect. The duration becomes -1 except for Stun, names containing "Fleeting",
        // and effects with ending modifiers. The default enemy-team caster applies them, and the
        // exit step above removes them again under the "perma_" key.
        if (newRoom.RoomLastingEffects != null)
        {
            foreach (string effect in newRoom.RoomLastingEffects)
            {
                if (playerEntity.PassiveEffects == null || !playerEntity.PassiveEffects.Contains(effect))
                {
                    Effect effectInstance = _gameDataDatabase.GetEffectInstance(effect);
                    effectInstance.SetIsPassive(true);

                    if (effectInstance.MethodName != "Stun" && !effectInstance.MethodName.Contains("Fleeting") && effectInstance.OnEndingModifiers.NullOrEmpty())
                    {
                        effectInstance.SetDuration(-1);
                    }

                    _effectInterpreter.InterpretEffect(effectInstance, _effectInterpreter.defaultEffectCasterEnemyTeam, playerEntity);
                }
            }
        }

        _movementManager.CheckWhetherAlliesAreIsolated(playerEntity);
        // These flags are gathered in one pass over every non-player entity, doors and bad
        // thoughts included. They become the notifyEvents passed to the fade-in feedback.
        bool hasPassiveEffects = false;
        bool hasMemories = false;
        bool hasMemoryWarden = false;
        bool hasMemoryToInhabit = false;
        bool hasBadThoughts = false;
        bool hasRareEnemy = false;
        // Secondary objective chests already count as a locked reward before the pass; an entity
        // with an unlock condition also sets the flag.
        bool hasLockedReward = (newRoom.GetSecondaryObjectiveChests()?.Count ?? 0) > 0;
        bool hasMimic = entitiesAndDoors.Find(x => (x.Tags & TranspositionEntity.EntityTags.mimic) != 0 ) != null;

        // One passive instability instance is reused for every enemy and applied once per current
        // instability level. At level 2 with three enemies, it is interpreted six times.
        Effect instabilityEffect = _gameDataDatabase.GetEffectInstance("Instability stack up");
        instabilityEffect.SetIsPassive(true);

        foreach (TranspositionEntity entity in entitiesAndDoors)
        {
            if (entity.EID == playerEntity.EID ||
                (DebugParameters.Instance.PatientManifestationEnabled && entity.EID == patientEntity.EID))
            {
                continue;
            }
            
            if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0)
            {
                hasMemories = true;
                // A memory counts as one to inhabit when its id contains "Memory_Unstable".
                // Because of the else-if, only non-memory entities are checked for the bad-thought
                // tag.
                if (!hasMemoryToInhabit && entity.Id.Contains("Memory_Unstable"))
                {
                    hasMemoryToInhabit = true;
                }
            }
            else if(!hasBadThoughts && (entity.Tags & TranspositionEntity.EntityTags.badThought) != 0){
                hasBadThoughts = true;
            }
            if (!hasLockedReward && entity.StatusComponent.UnlockCondition != null)
            {
                hasLockedReward = true;
            }

            // Entity passives become permanent passives unless their name contains "Fleeting" or
            // they have ending modifiers. "Memory holder" and "Instability" do not count as enemy
            // passives; "Memory holder" marks a memory warden instead.
            if (entity.PassiveEffects != null)
            {
                foreach (string passiveEffect in entity.PassiveEffects)
                {
                    Effect effectInstance = _gameDataDatabase.GetEffectInstance(passiveEffect);
                    if (!passiveEffect.Contains("Fleeting") && effectInstance.OnEndingModifiers.NullOrEmpty())
                    {
                        effectInstance.SetDuration(-1);
                        effectInstance.SetIsPassive(true);
                    }

                    _effectInterpreter.InterpretEffect(effectInstance, _effectInterpreter.defaultEffectCasterEnemyTeam, entity, false, true);
                    
                    if (passiveEffect != "Memory holder" && passiveEffect != "Instability")
                    {
                        hasPassiveEffects = true; 
                    }

                    if (!hasMemoryWarden && passiveEffect == "Memory holder")
                    {
                        hasMemoryWarden = true;
                    }
                }
            }            
            
            // Only controlled team-1 entities count as enemies here. Rarity means a quality above
            // NORMAL.
            if (entity.IsControlled && entity.Team == 1)
            {
                if (!hasRareEnemy && entity.Quality > Quality.NORMAL) 
                {
                    hasRareEnemy = true;
                }

                for (int i = 0; i < _patientStabilityManager.CurrentInstabilitylevel; i++)
                {
                    _effectInterpreter.InterpretEffect(instabilityEffect, _effectInterpreter.defaultEffectCasterEnemyTeam, entity);
                }
            }
        }

        // Event names are sent in the fixed order below; the list is empty when no flag is set.
        List<string> notifyEvents = new List<string>();
        if (hasPassiveEffects)
        {
            notifyEvents.Add("Enemy passive effect");
        }
        if (hasMemories)
        {
            notifyEvents.Add("Found memory");
        }
        if (hasMemoryToInhabit)
        {
            notifyEvents.Add("Found unstable memory");
        }

        if (newRoom.RoomType == RoomType.ARENA)
        {
            notifyEvents.Add("Found arena room");
        }
        if (hasMemoryWarden)
        {
            notifyEvents.Add("Found memory warden");
        }
        if (hasLockedReward)
        {
            notifyEvents.Add("Found locked chest");
        }
        if (hasRareEnemy)
        {
            notifyEvents.Add("Rare enemy");
        }
        if (hasMimic)
        {
            notifyEvents.Add("Mimic");
        }

        // Room tile effects, scaled by the map tier, only spawn in combat rooms that are not
        // complete yet.
        if(newRoom.RoomCombatType == MapRoom.CombatType.COMBAT && !newRoom.IsRoomComplete)
        {
            _tileEffectManager.SpawnRoomEffects(newRoom, _mindMap.MapTier);
        }

        _merchantManager.EnteredRoom(newRoom.RoomType, newRoom.RoomQuality);
        Notify("Entered new room", CurrentFloor);

        // Events flagged for before the fade-in are gathered now and shown by the fade-in
        // feedback.
        List<InTranspoEvent> preRoomEnterStorytellingEvents = ReturnPatientStorylineEvents(newRoom, newRoomIndex, entitiesAndDoors, true);

        List<TranspositionEntity> firstTimeEncounterEntities = new List<TranspositionEntity>();

        //Collection Codex
        if (_gameState.isInitialized && _gameState.progressionState != null)
        {
            // Every entity compatible with encounters is recorded. Only the first encounter of an
            // id raises "Entity first encounter", and only intro-compatible entities are queued
            // for the fade-in intro.
            for (int i = 0; i < newRoomEntities.Count; i++)
            {
                TranspositionEntity entity = newRoomEntities[i];

                if (_gameState.progressionState.IsEntityEncounterCompatible(entity))
                {
                    //Grouping by shared id is for specific case eris (there are several different templates for her that share a name so adding them in would create duplicate entires)
                    string idToUse = string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId;

                    if (_gameState.progressionState.IsFirstTimeEncounteringCreature(idToUse))
                    {
                        Notify("Entity first encounter", entity);
                        _gameState.progressionState.AddCreatureEncounter(idToUse);

                        if (_gameState.progressionState.IsEntityIntroCompatible(entity))
                        {
                            firstTimeEncounterEntities.Add(entity);
                        }
                    }
                    else
                    {
                        _gameState.progressionState.AddCreatureEncounter(idToUse);
                    }
                }
            }
        }

        // With no non-pacified enemy left, the encounter's pacified status is refreshed right
        // away.
        if (!_turnBasedEncounterManager.IsThereANonPacifiedEnemy())
        {
            _turnBasedEncounterManager.UpdatePacifiedStatus();
        }
        // Boss, arena and simulator rooms make the patient Aware; other combat rooms make it
        // Unaware; non-combat rooms leave it unchanged.
        if ((newRoom.RoomType == RoomType.BOSS || newRoom.RoomType == RoomType.ARENA)  ||
            (_gameState?.transpositionData?.simulator ?? false))
        {
            TranspositionPatientState.Instance.SetAttentionLevel(PatientAttention.Aware, false, true);
        }
        else if (newRoom.RoomCombatType == MapRoom.CombatType.COMBAT)
        {
            TranspositionPatientState.Instance.SetAttentionLevel(PatientAttention.Unaware, false, false);
        }

        _uiManager.UpdateTurnInfoRoom();
        // Used action points are cleared and then refilled to the maximum for the new room.
        playerEntity.UpdateAP(TranspositionActor.APUpdateType.CLEAR_USED);
        playerEntity.UpdateAP(TranspositionActor.APUpdateType.MAX_AVAILABLE);

        if (newRoom.RoomCombatType == MapRoom.CombatType.COMBAT)
        {
            //Eiris doppel
            long doppelAttrValue = playerEntity.TryGetAttribute("Permanent doppel")?.CurrentValue ?? 0;
            // The doppel is only summoned in combat rooms when the attribute is above 0. If a
            // team-0 entity with the player's id but another EID already exists, the routine ends
            // here.
            if (doppelAttrValue > 0)
            {
                if (_turnBasedEncounterManager.GetAllEntities()
                    .Find(x => x.Id == playerEntity.Id && x.Team == 0 && x.EID != playerEntity.EID) != null)
                {
                    yield break;
                }
                
                //more safety net
                List<Position2D> tilesForDoppel = new List<Position2D>();
                // The search radius starts at 3 and grows by one until at least one tile is found;
                // the same value is also passed as the fourth argument.
                int initialSearchDistance = 3;
                while (tilesForDoppel.NullOrEmpty())
                {
                    tilesForDoppel =  _gridFunctions.ReturnTilesInRange(playerEntity.Position, initialSearchDistance, false, initialSearchDistance, false, false, false, true, false, false, false, false, false);
                    initialSearchDistance++;
                }
                // The summon effect is retargeted to a tile and replaces the effects of the
                // generic auto-summon skill, cast by the player on a random found tile.
                Effect summonEffect = _gameDataDatabase.GetEffectInstance("SummonDoppel_100_Allies");
                summonEffect.SetTargetType(EffectTargetType.TILE);
                Position2D summonPos = tilesForDoppel.GetRandom();
                Skill autoSummon = _gameDataDatabase.GetSkillInstance("GenericAutoSummon_Eiris");
                autoSummon.OverrideEffects(new List<Effect> { summonEffect });
                SkillAction summonAction = (SkillAction)_actionBuilder.ReturnAction(playerEntity, 0, summonPos, summonPos, autoSummon, false, false, true);
                _actionInterpreter.ExecuteAction(summonAction, 0);
                
                // Waits half a second and then until the spawner is idle, so the bond skill below
                // targets a doppel that exists on summonPos.
                yield return new WaitForSeconds(0.5f);
                yield return new WaitUntil(() => !_entitySpawner.IsSpawningEntity);
                
                Skill autoDoppelBond = _gameDataDatabase.GetSkillInstance("EirisAutoCast_DoppelFleshBond");

                SkillAction bondAction = (SkillAction)_actionBuilder.ReturnAction(playerEntity, 0, playerEntity.Position, summonPos, autoDoppelBond, false, false, true);
                _actionInterpreter.ExecuteAction(bondAction, 0);
            }
        }

        bool isFadeInFeedbackDone = false;

        // The fade-in carries the direction, the pre-fade storyline events, the first-encounter
        // entities and the notify events. The routine continues only when the observer calls back.
        CallbackNotify(AudioVisualEventOrchestrator.ROOM_SWAP_FADEIN, new RoomFadeInParameters(exitDirection, preRoomEnterStorytellingEvents, firstTimeEncounterEntities, notifyEvents), () =>
        {
            isFadeInFeedbackDone = true;
        });

        yield return new WaitUntil(() => isFadeInFeedbackDone);

        IsSwappingRooms = false;

        if (firstTimeEncounterEntities.Count > 0) //it checks for compatibility before choosing to add them to firstTimeEncounterEntities
        {
            // Encounters were added to progression above, so they are saved once the new room has
            // faded in.
            _gameState.SaveProgressionData(false);
        }

        // Post-fade events are shown one at a time, each waiting on its own callback.
        List<InTranspoEvent> storytellingEvents = ReturnPatientStorylineEvents(newRoom, newRoomIndex, entitiesAndDoors, false);

        yield return ResolvePatientStorytellingEvent(storytellingEvents, null);

        // "Entered combat while concealed" is raised only when the attention level is still
        // Unaware in a combat room.
        if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Unaware && newRoom.RoomCombatType == MapRoom.CombatType.COMBAT)
        {
            Notify("Entered combat while concealed", null);
        }
        if (newRoom.RoomDepth > 0)
        {
            Notify("Entered explore room", null);
        }

        if (newRoom.RoomType == RoomType.START && _transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.PreserveMemories)
        {
            Notify("Preserve memories objective", null);
        }

        // Non-combat rooms check their neighbours for rarity right away; combat rooms only notify
        // observers here, and the rare-room check for them runs on the post-pulse completion
        // event.
        if(newRoom.RoomCombatType == MapRoom.CombatType.NON_COMBAT)
        {
            CheckForAdjacentRareRooms(newRoom);
        }
        else
        {
            Notify("Entered combat room post fade in", null);
        }

        // Input and turns resume only after every feedback and storyline step above has finished.
        _turnBasedEncounterManager.SetPaused(false);
        GameFlowManager.Instance.ReleaseLockLevel(_lockLevelId);

        if (_gameState?.transpositionData?.simulator ?? false)
        {
            _turnBasedEncounterManager.SetSimulationStartTurn();
        }
        
        _turnBasedEncounterManager.Initialize();

        // Marks the room as visited at the end, so the storyline filter sees it as visited only
        // from the next entry on.
        if (!_visitedRooms.Contains(newRoomIndex))
        {
            _visitedRooms.Add(newRoomIndex);
        }

        callback?.Invoke();
    }

    /// <summary>
    /// Picks the patient's events whose dependency event is empty or already completed, whose
    /// before-fade flag matches, and whose condition matches conditionConstraint when that is 0 or
    /// above. Needs transpositionData to be non-null whenever the game state is initialized.
    /// </summary>
    private List<InTranspoEvent> ReturnPatientStorylineEvents(MapRoom newRoom, int newRoomIndex, List<TranspositionEntity> entities, bool beforeRoomFadeIn, int conditionConstraint = -1)
    {
        List<InTranspoEvent> storytellingEvents = new List<InTranspoEvent>();

        if (_gameState.isInitialized && _gameState.transpositionData.patient != null)
        {
            if (_gameState.transpositionData.patient.InTranspoEvents != null)
            {
                foreach (InTranspoEvent transpoEvent in _gameState.transpositionData.patient.InTranspoEvents)
                {
                    if (transpoEvent.dependencyEvent == null || _gameState.progressionState.completedEventIds.Contains(transpoEvent.dependencyEvent))
                    {
                        if (transpoEvent.beforeRoomFadeIn == beforeRoomFadeIn)
                        {
                            if (conditionConstraint < 0 || transpoEvent.eventCondition == (InTranspoEvent.eCondition)conditionConstraint)
                            {
                                // Turn-based and after-boss conditions are never chosen here.
                                // onStartRoom, onEndRoom, onRoom and roomType pass when their room
                                // test holds or the room was already visited. For example, an
                                // onRoom event with conditionRoomIndex 4 is skipped on the first
                                // entry into a room whose OriginalPremadeIntId is 7, and kept on
                                // later entries.
                                switch (transpoEvent.eventCondition)
                                {
                                    case InTranspoEvent.eCondition.afterBoss:
                                        continue;
                                    case InTranspoEvent.eCondition.onTurnStartInRoom:
                                        continue;
                                    case InTranspoEvent.eCondition.onEnemyTurnInRoom:
                                        continue;
                                    case InTranspoEvent.eCondition.onTurnEnd:
                                        continue;
                                    case InTranspoEvent.eCondition.onStartRoom:
                                        if (newRoomIndex != _mindMap.StartRoomIndex && !_visitedRooms.Contains(newRoomIndex))
                                        {
                                            continue;
                                        }
                                        break;
                                    case InTranspoEvent.eCondition.onEndRoom:
                                        if (newRoom.RoomType != RoomType.BOSS && !_visitedRooms.Contains(newRoomIndex))
                                        {
                                            continue;
                                        }
                                        break;
                                    case InTranspoEvent.eCondition.onRoom:
                                        if (newRoom.OriginalPremadeIntId != transpoEvent.conditionRoomIndex && !_visitedRooms.Contains(newRoomIndex))
                                        {
                                            continue;
                                        }
                                        break;
                                    // Post-pulse events need both the matching constraint and the
                                    // matching premade room id. Room entry passes no constraint,
                                    // so they are only chosen from the death and post-pulse
                                    // handlers.
                                    case InTranspoEvent.eCondition.postNeuralPulseInRoom:
                                        if (conditionConstraint != (int)InTranspoEvent.eCondition.postNeuralPulseInRoom)
                                        {
                                            continue;
                                        }
                                        if (newRoom.OriginalPremadeIntId != transpoEvent.conditionRoomIndex)
                                        {
                                            continue;
                                        }
                                        break;
                                    // Passes when any given entity has the event's condition
                                    // entity id. Other conditions not listed fall to the default
                                    // case and are kept.
                                    case InTranspoEvent.eCondition.facingEntity:
                                        bool contains = false;
                                        foreach (TranspositionEntity entity in entities)
                                        {
                                            if (entity.Id == transpoEvent.conditionEntityId)
                                            {
                                                contains = true;
                                                break;
                                            }
                                        }
                                        if(!contains)
                                        {
                                            continue;
                                        }
                                        break;
                                    case InTranspoEvent.eCondition.roomType:
                                        if(newRoom.RoomType != transpoEvent.conditionRoomType && !_visitedRooms.Contains(newRoomIndex))
                                        {
                                            continue;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                storytellingEvents.Add(transpoEvent);
                            }
                        }
                    }
                }
            }
        }

        return storytellingEvents;
    }

    /// <summary>
    /// Sends the events one at a time and waits for each callback before sending the next; the
    /// callback runs after the last one. An empty list invokes the callback at once.
    /// </summary>
    public IEnumerator ResolvePatientStorytellingEvent(List<InTranspoEvent> storytellingEvents, System.Action callback)
    {
        bool isEventComplete = false;
        foreach (InTranspoEvent transpoEvent in storytellingEvents)
        {
            isEventComplete = false;
            CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, transpoEvent.eventId, () =>
            {
                isEventComplete = true;
            });
            yield return new WaitUntil(() => isEventComplete);
        }
        callback?.Invoke();
    }

    private void ExitRoom(int roomIndex, MapRoom.Exits exitDirection)
    {
        // The count is taken before the loop, so KillEntity is called once per entity present when
        // the loop starts, always on the first entry of the list.
        List<TranspositionEntity> allEntities = _turnBasedEncounterManager.GetAllEntities();
        int count = allEntities.Count;

        for (int i = 0; i < count; i++)
        {
            _deathManager.KillEntity(allEntities[0], true, 1f, false);
        }
       

        // The new room's grid replaces the current one, and pathfinding is rebuilt from it before
        // the new world is instantiated.
        _gridManager.UpdateGrid(GetRoom(roomIndex).GetGrid());
        _pathfindingManager.UpdateTileGrid();
    }

    private int GetAdjacentRoom(MapRoom.Exits exitDirection)
    {
        // Throws KeyNotFoundException when the current room has no outgoing link for that
        // direction.
        return GetCurrentRoom().OutgoingExits[exitDirection];
    }

    /// <summary>
    /// Builds a fresh four-slot array. A side gets a door only when its exit bit is set, its exit
    /// tile list is non-empty, and the adjacent room is not hidden; every other slot stays null.
    /// </summary>
    private void CreateDoorEntities(MapRoom room)
    {
        DoorEntities = new TranspositionEntity[4];
        if ((room.RoomExits & MapRoom.Exits.RIGHT_EXIT) != 0 && room.RightExits is not null && room.RightExits.Length != 0 && (room.AdjacentHidden & MapRoom.Exits.RIGHT_EXIT) == 0)
        {
            CreateDoorEntity(room, MapRoom.Exits.RIGHT_EXIT, _mindMap.MapBiome);
        }
        else
        {
            DoorEntities[0] = null;
        }
        if ((room.RoomExits & MapRoom.Exits.TOP_EXIT) != 0 && room.TopExits is not null && room.TopExits.Length != 0 && (room.AdjacentHidden & MapRoom.Exits.TOP_EXIT) == 0)
        {
            CreateDoorEntity(room, MapRoom.Exits.TOP_EXIT, _mindMap.MapBiome);
        }
        else
        {
            DoorEntities[1] = null;
        }
        if ((room.RoomExits & MapRoom.Exits.LEFT_EXIT) != 0 && room.LeftExits is not null && room.LeftExits.Length != 0 && (room.AdjacentHidden & MapRoom.Exits.LEFT_EXIT) == 0)
        {
            CreateDoorEntity(room, MapRoom.Exits.LEFT_EXIT, _mindMap.MapBiome);
        }
        else
        {
            DoorEntities[2] = null;
        }
        if ((room.RoomExits & MapRoom.Exits.BOT_EXIT) != 0 && room.BotExits is not null && room.BotExits.Length != 0 && (room.AdjacentHidden & MapRoom.Exits.BOT_EXIT) == 0)
        {
            CreateDoorEntity(room, MapRoom.Exits.BOT_EXIT, _mindMap.MapBiome);
        }
        else
        {
            DoorEntities[3] = null;
        }
    }

    private TranspositionEntity CreateDoorEntity(MapRoom room, MapRoom.Exits direction, Biome biome)
    {
        // The door id comes from the biome data for the room's compatible sub-biomes. When that is
        // empty, the map data's sub-biomes are used, or the biome's own list when no map data is
        // present.
        string doorEntityId = _biomeSo.GetBiomeData(biome).GetSubBiomeDoorEntityId(room.CompatibleSubBiomes);
        if(string.IsNullOrEmpty(doorEntityId))
        {
            //backup plan
            doorEntityId = _biomeSo.GetBiomeData(biome).GetSubBiomeDoorEntityId(_gameState?.transpositionData?.patient?.MapData?.subBiomes ??_biomeSo.GetBiomeData(biome).compatibleSubBiomes);
        }

        TranspositionEntity doorEntity = _gameDataDatabase.GetEntityInstance(doorEntityId);

        Position2D basePosition = Position2D.invalid;
        Position2D offset = Position2D.invalid;
        int arrayIndex = 0;

        // The door sits one tile outward from the first exit tile of its side. A right exit at
        // (10, 4) puts the door at (11, 4); a bottom exit at (3, 0) puts it at (3, -1).
        switch (direction)
        {
            case MapRoom.Exits.RIGHT_EXIT:
                basePosition = room.RightExits[0];
                offset = new Position2D(1, 0);
                break;
            case MapRoom.Exits.TOP_EXIT:
                basePosition = room.TopExits[0];
                offset = new Position2D(0, 1);
                arrayIndex = 1;
                break;
            case MapRoom.Exits.LEFT_EXIT:
                basePosition = room.LeftExits[0];
                offset = new Position2D(-1, 0);
                arrayIndex = 2;
                break;
            case MapRoom.Exits.BOT_EXIT:
                basePosition = room.BotExits[0];
                offset = new Position2D(0, -1);
                arrayIndex = 3;
                break;
        }

        doorEntity.SetPosition(basePosition + offset);
        // The door is stored in the slot matching its side, in the same order as DoorEntities.
        DoorEntities[arrayIndex] = doorEntity;

        return doorEntity;
    }

    //Observer methods
    public void Attach(ICallbackObserver observer) 
    { 
        // Only one callback observer is kept; attaching another replaces the previous one.
        callbackObserver = observer; 
    }

    public void Detach(ICallbackObserver observer) 
    { 
        // Clears whichever observer is set, whatever argument is passed.
        callbackObserver = null; 
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        // Without an observer, the event is dropped and its callback is not called.
        if(callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }

    public void ReceiveNotification(string tag, object subject)
    {
        // Returns immediately. The handling runs as a coroutine so it can wait on deaths, summons
        // and storytelling.
        CoroutineManager.Instance.CallCoroutine(ReceiveNotificationRoutine(tag, subject));
    }
    private IEnumerator ReceiveNotificationRoutine(string tag, object subject)
    {
        // The room is read once, when the notification arrives, and used for the whole handler.
        MapRoom curRoom = _mindMap.GetRoom(CurrentRoomIndex);
        if (tag == "Entity died")
        {
            // Observers hear about every death before any of the room-completion checks below.
            Notify("Entity died", subject);
            if (curRoom.RoomCombatType != MapRoom.CombatType.COMBAT || curRoom.IsRoomComplete)
            {
                yield break;
            }

            // Deaths only matter for a combat room that is not yet complete. They are ignored for
            // entities that mimic another entity, for non-controlled entities, and for rooms with
            // no stored entities.
            TranspositionEntity subjectEntity = (TranspositionEntity)subject;
            //Pale imitation case where enemy is still alive tho
            if (!string.IsNullOrEmpty(subjectEntity.StatusComponent.MimickedEntity))
            {
                yield break;
            }

            if (!subjectEntity.IsControlled)
            {
                yield break;
            }
            if (curRoom.GetEntities().Count == 0)
            {
                yield break;
            }
            // The room counts as complete once no controlled team-1 entity remains in the
            // encounter.
            bool isRoomComplete = true;
            foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
            {
                if (entity.Team == 1 && entity.IsControlled)
                {
                    isRoomComplete = false;
                    break;
                }
            }

            if (isRoomComplete)
            {
                if (_turnBasedEncounterManager.GetAllEntities().Find(x => (x.Tags & TranspositionEntity.EntityTags.mimic) != 0 || x.Id.Contains("Mimic")) != null)
                {
                    //mimic get up goes seperate from the other entities so we'll do this (strange enough, every other entitiy has already been removed from the queue when we get to this point and no enemies are on the ground, but the last kill the preceeds
                    //this was for the mimic or mimic egg, so it all happens right after the 0.05 of the last kill, then mimic and the others go down and back up, but mimic stayed down for some reason which bugged the room)
                    yield return new WaitForSeconds(0.5f);
                    // After the half-second wait, completion is checked again against the entities
                    // present at that point.
                    foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
                    {
                        if (entity.Team == 1 && entity.IsControlled)
                        {
                            isRoomComplete = false;
                            break;
                        }
                    }
                }

            }

            // In a slumber objective, the objective's death completes the room. The actors are
            // copied first, and each remaining non-team-0, non-objective actor is killed with 0.8
            // seconds between kills and 0.8 seconds after the last.
            if (_transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber
                && subjectEntity.IsObjective)
            {
                isRoomComplete = true;

                List<TranspositionActor> actors = new List<TranspositionActor>();
                for (int i = 0; i < _turnBasedEncounterManager.NumberOfActors; i++)
                {
                    actors.Add(_turnBasedEncounterManager.GetActor(i));
                }

                for (int i = 0; i < actors.Count; i++)
                {
                    TranspositionActor enemy = actors[i];
                    if (enemy.Team != 0 && !enemy.IsObjective)
                    {
                        _deathManager.KillEntity(enemy, false, 1, false);
                        yield return new WaitForSeconds(0.8f);
                    }
                }
                yield return new WaitForSeconds(0.8f);
            }

            if (!isRoomComplete)
            {
                yield break;
            }

            // If a death is still summoning, turns pause until it finishes. A newly summoned
            // controlled team-1 entity resumes turns and stops the completion.
            if (_deathManager.IsEntitySummoningOnDeath)
            {
                _turnBasedEncounterManager.SetPaused(true);
                yield return new WaitUntil(() => !_deathManager.IsEntitySummoningOnDeath);
                foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
                {
                    if (entity.Team == 1 && entity.IsControlled)
                    {
                        isRoomComplete = false;
                        _turnBasedEncounterManager.SetPaused(false);
                        yield break;
                    }
                }
            }

            EntityID playerEid = PlayerEntityAccessor.Instance.GetPlayerEid();

            // The room keeps only stored entities that are not on team 1 and are still in the
            // encounter, so a later visit rebuilds only what survived. The i-- after RemoveAt
            // keeps the index on the next entry.
            List<TranspositionEntity> entities = curRoom.GetEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                TranspositionEntity entity = entities[i];
                if (entity.Team == 1 || _turnBasedEncounterManager.GetEntity(entity.EID) == null)
                {
                    entities.RemoveAt(i);
                    i--;
                }
            }

            // Every non-player entity loses its dynamic widgets. Controlled ones, cast to the
            // AIEntityController set up during the swap, drop their pending action, and living
            // team-0 allies are killed.
            List<TranspositionEntity> transpositionEntities = _turnBasedEncounterManager.GetAllEntities();
            for (int i = 0; i < transpositionEntities.Count; i++)
            {
                TranspositionEntity entity = transpositionEntities[i];
                if (entity.EID != playerEid)
                {
                    IsometricTransform isoTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
                    UIManager.Instance.DestroyDynamicWidgets(isoTransform);

                    if (entity.IsControlled)
                    {
                        TranspositionActor actor = (TranspositionActor)entity;
                        ((AIEntityController)actor.Controller).CancelPendingAction();
                        if (actor.Team == 0 && !actor.IsDead)
                        {
                            _deathManager.KillEntity(actor, false, 1, true);
                        }
                    }
                }
            }

            // Completion is set before the wait. The wait lasts for as long as the objectives
            // manager reports the transposition complete.
            curRoom.SetRoomCompletion(true);

            yield return new WaitUntil(() => !_transpositionObjectivesManager.IsTranspositionComplete);

            // Revert awareness to non-complete state since there exist enemies with the mimic status
            if (_turnBasedEncounterManager.GetAllEntities().Find(x => !string.IsNullOrEmpty(x.StatusComponent.MimickedEntity) && !x.IsDead) != null)
            {
                // The root, stun and dormant effects are cleared in both their temp and perma
                // forms.
                curRoom.SetRoomCompletion(false);

                TranspositionActor playerActor = PlayerEntityAccessor.Instance.GetPlayerEntity();
                playerActor.StatusComponent.RemoveLastingEffect("temp_Root", false, false, false);
                playerActor.StatusComponent.RemoveLastingEffect("perma_Root", false, false, false);
                playerActor.StatusComponent.RemoveLastingEffect("temp_Stun", false, false, false);
                playerActor.StatusComponent.RemoveLastingEffect("perma_Stun", false, false, false);
                playerActor.StatusComponent.RemoveLastingEffect("temp_Dormant", false, false, false);
                playerActor.StatusComponent.RemoveLastingEffect("perma_Dormant", false, false, false);
            }

            //probably end of combat
            DisableUnusableExits(curRoom);

            // Exits are recomputed for the finished fight. Then cooldowns and lasting-effect
            // durations drop by one, per-turn skill uses reset, and the encounter leaves combat
            // and unpauses.
            TranspositionActor playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();
            playerEntity.DecreaseSkillCooldownsBy(1);
            playerEntity.ResetNumberOfSkillUsesPerTurn();
            playerEntity.StatusComponent.DecreaseLastingEffectDurBy(1);
            _turnBasedEncounterManager.SetIsOutOfCombat(true);
            _turnBasedEncounterManager.SetPaused(false);

            Notify("Room completed pre pulse", null);
            _positioningManager.UpdatePlayerEntityExitStatus();

            // Checked again because the mimic case above can reset completion.
            if (curRoom.IsRoomComplete)
            {
                _merchantManager.CompletedRoom(curRoom.RoomType, curRoom.RoomQuality);
            }

            if (subjectEntity.IsObjective)
            {
                // For a unique patient's boss room, a slumber objective spawns the portal, and
                // post-pulse storyline events for this room are shown afterward.
                if (_gameState?.transpositionData?.patient != null && _gameState.transpositionData.patient.IsUnique && curRoom.RoomType == RoomType.BOSS)
                {
                    if (_transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber)
                    {
                        _tileEffectManager.RemoveAllTileEffects();

                        TranspositionEntity wantsDoorPortal = _gameDataDatabase.GetEntityInstance("PatientWants");
                        Position2D wantsDoorPosition = Position2D.invalid;
                        // The override point is used unless it is invalid or zero; either way, the
                        // nearest empty tile is chosen.
                        if (_gameState.transpositionData.patient.MapData.wantsSpawnPointOverride != Position2D.invalid && _gameState.transpositionData.patient.MapData.wantsSpawnPointOverride != Position2D.zero)
                        {
                            wantsDoorPosition = _gridFunctions.ReturnEmptyTileClosestToPos(_gameState.transpositionData.patient.MapData.wantsSpawnPointOverride, false);
                        }
                        else 
                        {
                            wantsDoorPosition = _gridFunctions.ReturnEmptyTileClosestToCenter(false);
                        }
                        wantsDoorPortal.SetPosition(wantsDoorPosition);

                        // The portal gets a new interaction component and is summoned on team 2.
                        EntityInteractionComponent exitPortalInteractionComponent = new EntityInteractionComponent("interactionAction_patientWants", InteractionTriggerConditions.interaction, true, true, 1, 0, true, new List<Effect>(), null, InteractionType.EFFECT, "");
                        wantsDoorPortal.SetNewInteraction(exitPortalInteractionComponent);
                        exitPortalInteractionComponent?.SetEntity(wantsDoorPortal);

                        _entitySpawner.SummonEntities(new List<TranspositionEntity> { wantsDoorPortal }, 2);
                    }

                    List<InTranspoEvent> storytellingEvents = ReturnPatientStorylineEvents(curRoom, curRoom.Index, new List<TranspositionEntity>(), false, (int)InTranspoEvent.eCondition.postNeuralPulseInRoom);
                    yield return ResolvePatientStorytellingEvent(storytellingEvents, null);
                }
            }
        }
        else if (tag == "Interacted with entity")
        {
            Notify("Interacted with entity", subject);
            // Interactions only matter in non-combat rooms while out of combat.
            if (curRoom.RoomCombatType != MapRoom.CombatType.NON_COMBAT || !_turnBasedEncounterManager.IsOutOfCombat)
            {
                yield break;
            }

            if (curRoom.RoomType == RoomType.CHEST)
            {
                // A chest room completes once every entity with an interaction has reached its
                // trigger limit; then the minimap is refreshed.
                bool atLeastTillEnd = true;
                foreach (TranspositionEntity entity in _turnBasedEncounterManager.GetAllEntities())
                {
                    if (entity.Interaction.HasInteraction && !entity.Interaction.HasReachedTriggerLimit)
                    {
                        atLeastTillEnd = false;
                        break;
                    }
                }

                if (atLeastTillEnd)
                {
                        curRoom.SetRoomCompletion(true);
                        //Update the UI Map
                        _uiManager.MiniMapWidget.UpdateMap();
                }
            }
        }
        else if (tag == "Room completed post pulse")
        {
            // Sends this instance as the subject, sets the patient Unaware, strips control and
            // trail effects from the player, and resets violence stacks.
            Notify("Room completed post pulse", this);

            TranspositionPatientState.Instance.SetAttentionLevel(PatientAttention.Unaware, false, false);

            TranspositionActor playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();

            playerEntity.StatusComponent.RemoveLastingEffect("temp_Root", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("perma_Root", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("temp_Stun", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("perma_Stun", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("temp_Dormant", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("perma_Dormant", false, false, false);

            playerEntity.StatusComponent.RemoveLastingEffect("temp_Trail fiery ground", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("perma_Trail fiery ground", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("temp_Trail foul ground", false, false, false);
            playerEntity.StatusComponent.RemoveLastingEffect("perma_Trail foul ground", false, false, false);

            Effect violenceDeath = _gameDataDatabase.GetEffectInstance("Violence stack reset");
            _effectInterpreter.InterpretEffect(violenceDeath, playerEntity, playerEntity);

            // Tile effects are removed before the living summoned allies are dismissed.
            _tileEffectManager.RemoveAllTileEffects();
            
            List<TranspositionEntity> entities = _turnBasedEncounterManager.GetAllEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                TranspositionEntity entity = entities[i];
                // Only living, controlled, summoned team-0 entities other than the player are
                // dismissed; their widgets and pending actions go first.
                if (entity.EID != playerEntity.EID && entity.Team == 0 && entity.IsControlled && entity.StatusComponent.SummonedValue && !entity.IsDead)
                {
                    IsometricTransform isoTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
                    UIManager.Instance.DestroyDynamicWidgets(isoTransform);
                    TranspositionActor actor = (TranspositionActor)entity;
                    ((AIEntityController)actor.Controller).CancelPendingAction();
                    _deathManager.KillEntity(actor, false, 1, false);
                }
            }
            
            // In a slumber boss room, the portal spawns on the empty tile nearest the center, with
            // no override point.
            if (_transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber && curRoom.RoomType == RoomType.BOSS)
            {
                TranspositionEntity wantsDoorPortal = _gameDataDatabase.GetEntityInstance("PatientWants");
                Position2D wantsDoorPosition = _gridFunctions.ReturnEmptyTileClosestToCenter(false);
                wantsDoorPortal.SetPosition(wantsDoorPosition);

                EntityInteractionComponent exitPortalInteractionComponent = new EntityInteractionComponent("interactionAction_patientWants", InteractionTriggerConditions.interaction, true, true, 1, 0, true, new List<Effect>(), null, InteractionType.EFFECT, "");
                wantsDoorPortal.SetNewInteraction(exitPortalInteractionComponent);
                exitPortalInteractionComponent?.SetEntity(wantsDoorPortal);

                _entitySpawner.SummonEntities(new List<TranspositionEntity> { wantsDoorPortal }, 2);
            }
            
            if (!curRoom.GetPostCombatEntities().NullOrEmpty())
            {
                // Each post-combat entity gets the empty tile nearest the center before any of
                // them is summoned, and all are then summoned together on team 2.
                foreach (TranspositionEntity entity in curRoom.GetPostCombatEntities())
                {
                    Position2D postCombatEntityDoorPosition = _gridFunctions.ReturnEmptyTileClosestToCenter(false);
                    entity.SetPosition(postCombatEntityDoorPosition);
                }
                _entitySpawner.SummonEntities(curRoom.GetPostCombatEntities(), 2);
            }

            CheckForAdjacentRareRooms(curRoom);

            List<InTranspoEvent> storytellingEvents = ReturnPatientStorylineEvents(curRoom, curRoom.Index, new List<TranspositionEntity>(), false, (int)InTranspoEvent.eCondition.postNeuralPulseInRoom);
            yield return ResolvePatientStorytellingEvent(storytellingEvents, null);
        }
    }

    /// <summary>
    /// Raises "Found rare room" at most once, when any room linked from here has a quality other
    /// than NORMAL.
    /// </summary>
    private void CheckForAdjacentRareRooms(MapRoom currentRoom)
    {
        //if any of the exits of our neighbouring rooms are rare, then we want to keep things majestic
        foreach (int roomExit in currentRoom.OutgoingExits.Values)
        {
            if (_mindMap.GetRoom(roomExit).RoomQuality != Quality.NORMAL)
            {
                Notify("Found rare room", null);
                return;
            }
        }
    }

    /// <summary>
    /// Rebuilds DisabledExits from scratch each call. A slumber boss room disables all four sides
    /// and stops there.
    /// </summary>
    public void DisableUnusableExits(MapRoom curRoom)
    {
        curRoom.DisabledExits = (MapRoom.Exits)0;

        if (_transpositionObjectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber && curRoom.RoomType == RoomType.BOSS)
        {
            curRoom.DisabledExits |= MapRoom.Exits.RIGHT_EXIT | MapRoom.Exits.TOP_EXIT | MapRoom.Exits.LEFT_EXIT | MapRoom.Exits.BOT_EXIT;

            return;
        }

        if (_gameState.transpositionData?.isMainObjectiveComplete ?? false)
        {
            // Once the main objective is done, the exit leading to a depth-0 room is disabled.
            // With no such exit, FirstOrDefault yields the default key, whose value is 0, so
            // nothing changes.
            MapRoom.Exits toDestroyExit = curRoom.OutgoingExits.FirstOrDefault(x => _mindMap.GetRoom(x.Value).RoomDepth == 0).Key;
            curRoom.DisabledExits |= toDestroyExit;
        }

        //too much instability exits
        if (_patientStabilityManager.CurrentInstabilitylevel == 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability())
        {
            // At the instability cap (3 plus the added maximum), exits to deeper rooms close when
            // permanent instability is also at the cap or when no live, unused memory is left in
            // the encounter.
            if (_patientStabilityManager.CurrentPermanentInstabilitylevel == 3 + PlayerEntityAccessor.Instance.GetAddedMaxInstability() ||
                _turnBasedEncounterManager.GetAllEntities().FirstOrDefault(x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0 && !x.IsDead && !x.Interaction.HasReachedTriggerLimit) == null)
            {
                List<MapRoom.Exits> floorDeeperExits = curRoom.OutgoingExits.Where(roomExit => _mindMap.GetRoom(roomExit.Value).RoomDepth > 0).Select(roomExit => roomExit.Key).ToList();
                foreach (MapRoom.Exits exit in floorDeeperExits)
                {
                    curRoom.DisabledExits |= exit;
                }
            }
        }
    }

    //Publisher Subject methods
    public void Attach(IObserver observer)
    {
        // The list is created on first use. Duplicates are kept, and Notify calls observers in the
        // order they were attached.
        if (observers == null)
        {
            observers = new List<IObserver>();
        }
        observers.Add(observer);
    }
    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }
    public void Notify(string tag, object obj)
    {
        // Each observer receives the tag and object synchronously, in attach order.
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
}

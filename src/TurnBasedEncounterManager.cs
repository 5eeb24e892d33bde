/*
 * Runs the turn cycle of an encounter. CalculateTurnOrder builds the actor list with the player
 * first and the rest by descending initiative, ProceedToNextTurn starts a round, and the
 * NextController coroutine hands the turn to each actor in order, waiting on pause, dying
 * entities, feedback callbacks and storytelling events before calling the controller's StartTurn.
 * When the index passes the list end, NextController calls ProceedToNextTurn, which starts the
 * coroutine again, so the cycle keeps itself going. AddEntity, RemoveEntity and pacification
 * changes set a flag that makes the next round rebuild the order, and they shift InTurnIndex so it
 * keeps pointing at the same actor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Patterns.Observer;
using Mitevel.Transposition;
using Mitevel.TurnBasedEncounter;
using Action = System.Action;

public class TurnBasedEncounterManager : ITurnBasedEncounterManager, ITurnBasedEncounterManageable, ICallbackSubject, ISubject
{
    public const string NEW_TURN_EVENT = "New turn";
    
    /// <summary>
    /// Index into EntitiesInTurnOrder of the actor whose turn it is. It is -1 between rounds, so
    /// the first increment in NextController lands on the first slot.
    /// </summary>
    public int InTurnIndex { get; private set; }
    public TranspositionActor EntityInTurn { get; private set; }
    public List<TranspositionActor> EntitiesInTurnOrder { get; private set; }
    public int TurnAp { get; private set; }
    public int CurrentTurn { get; private set; }
    public int CurrentTurnSinceRoomStarted { get; private set; }

    public int NumberOfActors => EntitiesInTurnOrder.Count;
    /// <summary>
    /// Starts true. While it is true, NextController sends every turn back to the player index.
    /// </summary>
    public bool IsOutOfCombat { get; private set; } = true;
    public PlayerRoomExitState ExitRoomState { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Id of the input lock taken by Initialize or UpdatePacifiedStatus, with -1 meaning none is
    /// held. NextController releases it after the next actor's StartTurn.
    /// </summary>
    private int _lockId = -1;
    
    #region Fields

    private MapManager _mapManager;
    private GameState _gameState;
    private DeathManager _deathManager;
    private GridFunctions _gridFunctions;
    private RoomReinforcementManager _roomReinforcementManager;

    private IEntityController _inTurnController;
    /// <summary>
    /// Set whenever actors join, leave or change pacification. The next ProceedToNextTurn rebuilds
    /// the turn order and clears it.
    /// </summary>
    private bool _hasModifiedTeamCompositions;
    private List<TranspositionEntity> _entities;
    /// <summary>
    /// Set when the actor at InTurnIndex leaves the turn order. NextController then steps the index
    /// back once instead of running that actor's end-of-turn steps.
    /// </summary>
    private bool _inTurnEntityDied;
    /// <summary>
    /// Set by UpdateRoom. The next ProceedToNextTurn then skips lowering skill cooldowns and, after
    /// the first turn, skips advancing the turn counters, and clears the flag.
    /// </summary>
    private bool _swappedRoom;

    /// <summary>
    /// Only one callback observer is kept: Attach replaces it and Detach clears it.
    /// </summary>
    private ICallbackObserver _callbackObserver;
    private List<IObserver> observers;
    
    /// <summary>
    /// Compared with InTurnIndex to pick out the player's AP refill, reinforcement spawning and
    /// player-only events.
    /// </summary>
    public readonly int PLAYER_TURN_INDEX;

    #endregion
    
    
    #region Constructor
    
    
    public TurnBasedEncounterManager()
    {
        
    }
    
    public TurnBasedEncounterManager(MapManager mapManager, RoomReinforcementManager roomReinforcementManager, 
        DeathManager deathManager, GameState gameState, GridFunctions gridFunctions)
    {
        _mapManager = mapManager;
        _deathManager = deathManager;
        _roomReinforcementManager = roomReinforcementManager;
        _gameState = gameState;
        _gridFunctions = gridFunctions;
    }

    #endregion

    
    #region Main flow
    
    /// <summary>
    /// Resets the per-turn AP restore mark on the shared game state and runs NextController as a
    /// coroutine, so the handover happens over later frames rather than within this call.
    /// </summary>
    public void ProceedToNextController()
    {
        WLog.Log("Proceed to next controller at time " + Time.time, WLog.LogLevel.fundamental);
        _gameState.transpositionData.markRestoredAPThisTurn = false;
        Singleton<CoroutineManager>.Instance.CallCoroutine(NextController());
    }

    public TranspositionEntity GetEntity(EntityID eid)
    {
        // Returns null for an EID that is not real, or before UpdateEntities has supplied a list.
        if (!eid.IsReal() || _entities == null)
            return null;
        
        return _entities.Find(entity => entity.EID == eid);
    }

    public TranspositionEntity GetEntityByStringId(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        
        return _entities.Find(entity => entity.Id == id);
    }

    public TranspositionActor GetActor(int index)
    {
        if (index < 0 || index >= EntitiesInTurnOrder.Count)
            return null;
        return EntitiesInTurnOrder[index];
    }
    
    public TranspositionActor GetActor(string name)
    {
        return EntitiesInTurnOrder.Find(x => x.Id == name);
    }
    
    public TranspositionActor GetActor(EntityID id)
    {
        return EntitiesInTurnOrder.Find(x => x.EID == id);
    }

    public List<TranspositionEntity> GetAllEntities()
    {
        return _entities;
    }
    
    public List<TranspositionActor> GetEnemyActors()
    {
        return EntitiesInTurnOrder.Where(x => x.Team == EntityTeams.ENEMY).ToList();
    }
    
    public List<TranspositionActor> GetAllyActors()
    {
        return EntitiesInTurnOrder.Where(x => x.Team == EntityTeams.PLAYER).ToList();
    }
    
    /// <summary>
    /// True for any EID missing from the turn order. After a recalculation this also covers
    /// pacified actors and actors taken out by RemoveFromTurnBasedCombat, not only dead ones.
    /// </summary>
    public bool IsActorDead(EntityID eid)
    {
        return EntitiesInTurnOrder.Find(x => x.EID == eid) == null;
    }

    public void SetSimulationStartTurn()
    {
        InTurnIndex = PLAYER_TURN_INDEX;
        CurrentTurnSinceRoomStarted = -1;
    }
    
    /// <summary>
    /// Clears the removal flag and starts the first round. The lock taken next stays held until
    /// NextController releases it after an actor's StartTurn.
    /// </summary>
    public void Initialize()
    {
        _inTurnEntityDied = false;
        // Locking is happening here, to remove all actual inputs for the player, until no other feedbacks have been triggered to originate from here            
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        ProceedToNextTurn();
    }
    
    /// <summary>
    /// Forwards the frame update only to the controller whose turn it is. Nothing runs until
    /// NextController has picked one.
    /// </summary>
    public void Update()
    {
        if (_inTurnController == null)
            return;

        _inTurnController.Update();
    }

    /// <summary>
    /// Controlled entities are appended at the end of the turn order, not at their initiative slot,
    /// and the flag makes the next ProceedToNextTurn re-sort them. The cast assumes every
    /// controlled entity is a TranspositionActor.
    /// </summary>
    public void AddEntity(TranspositionEntity entity)
    {
        if(entity.IsControlled)
            EntitiesInTurnOrder.Add((TranspositionActor)entity);
        _entities.Add(entity);

        _hasModifiedTeamCompositions = true;
    }

    public void RemoveEntity(EntityID id)
    {
        var entity = _entities.Find(x => x.EID == id);
        if (entity == null)
            return;
        
        _entities.Remove(entity);
        var actorIndex = EntitiesInTurnOrder.FindIndex(x => x.EID == id);
        if (actorIndex != -1)
        {
            // Keeps InTurnIndex on the same actor. Removing an earlier actor shifts the rest left,
            // so with InTurnIndex 3 and actor 1 removed it becomes 2. Removing the in-turn actor
            // instead raises the flag, and NextController steps back once so the actor that slid
            // into its slot plays next.
            if (actorIndex == InTurnIndex)
            {
                _inTurnEntityDied = true;
            }
            else if (actorIndex < InTurnIndex)
            {
                InTurnIndex--;
            }
            
            EntitiesInTurnOrder.RemoveAt(actorIndex);
            _hasModifiedTeamCompositions = true;

            // May end or resume combat, since the removed actor could have been the last
            // non-pacified enemy.
            UpdatePacifiedStatus();
        }
    }

    // This is the same as RemoveEntity() above except it doesn't remove the entity from the general entity list. 
    // It only removes the entity from the in-turn order list so the entity will not get an action. 
    // This is specifically used when you start a transition to a new room
    public void RemoveFromTurnBasedCombat(EntityID id)
    {
        // Uses the same index bookkeeping as RemoveEntity. The entity stays in GetAllEntities, so
        // IsThereAnEnemy and IsThereANonPacifiedEnemy still count it.
        var actorIndex = EntitiesInTurnOrder.FindIndex(x => x.EID == id);
        if (actorIndex != -1)
        {
            var actor = EntitiesInTurnOrder[actorIndex];
            if (actorIndex == InTurnIndex)
            {
                _inTurnEntityDied = true;
            }
            else if (actorIndex < InTurnIndex)
            {
                InTurnIndex--;
            }
            
            EntitiesInTurnOrder.RemoveAt(actorIndex);
            _hasModifiedTeamCompositions = true;

            UpdatePacifiedStatus();
        }
    }

    /// <summary>
    /// Compares controllers, so it reports true only once NextController has assigned this actor's
    /// controller, and it stays true until the next actor is picked.
    /// </summary>
    public bool IsEntityInTurn(TranspositionActor actor)
    {
        return _inTurnController == actor.Controller;
    }

    /// <summary>
    /// Replaces the entity list and rebuilds the turn order straight away.
    /// </summary>
    public void UpdateEntities(List<TranspositionEntity> entities)
    {
        _entities = entities;
        CalculateTurnOrder();
    }

    /// <summary>
    /// The room turn counter is zeroed after the recalculation. The flag makes the next
    /// ProceedToNextTurn leave it at zero instead of incrementing, unless CurrentTurn is still
    /// zero.
    /// </summary>
    public void UpdateRoom(List<TranspositionEntity> entities)
    {
        _swappedRoom = true;
        UpdateEntities(entities);
        CurrentTurnSinceRoomStarted = 0;
    }

    public void ProceedToNextTurn()
    {
        // Counters advance on the very first turn and on any turn not following a room swap. After
        // a swap, the room counter stays at the zero set by UpdateRoom.
        if (CurrentTurn == 0 || !_swappedRoom)
        {
            CurrentTurn++;
            CurrentTurnSinceRoomStarted++;
        }
        
        // Starting at -1 makes NextController skip end-of-turn handling and step straight to index
        // 0, the player's slot.
        InTurnIndex = -1;
        _deathManager.EntitiesKilledThisTurn = 0;
        
        if (_hasModifiedTeamCompositions)
        {
            CalculateTurnOrder();
            _hasModifiedTeamCompositions = false;
        }

        // Newly spawned entities on a new level should not reduce their skill cooldown on the first turn after spawning
        if (CurrentTurn != 1 && !_swappedRoom)
        {
            foreach (var entity in EntitiesInTurnOrder)
            {
                entity.DecreaseSkillCooldownsBy(1);
            }
        }

        if (_swappedRoom)
        {
            _swappedRoom = false;
        }

        // Zero leaves TurnAp unchanged but still runs the UNAV_TO_AVAILABLE update on every
        // non-player actor.
        AddToTurnAp(0);
        
        //tick reinforcement frequency only at the start of the patient's turn
        _roomReinforcementManager.TickReinforcementFrequency();

        // Observers get the room turn number, then ProceedToNextController starts the first
        // handover of the round.
        Notify(NEW_TURN_EVENT, CurrentTurnSinceRoomStarted);
        ProceedToNextController();
    }

    /// <summary>
    /// Rebuilds the order from scratch: the player goes first, then each living, non-pacified
    /// controlled entity is inserted before the first actor with lower initiative. Ties keep list
    /// order, since only a strictly greater value moves ahead. Example: with the player, A at 5 and
    /// B at 3, C at 4 fails against A, passes against B and is inserted at index 2. A later D at 3
    /// beats no one and is appended.
    /// </summary>
    public void CalculateTurnOrder()
    {
        WLog.Log("Recalculating turn order", WLog.LogLevel.verbose);
        
        if (EntitiesInTurnOrder == null)
            EntitiesInTurnOrder = new List<TranspositionActor>();
        else
            EntitiesInTurnOrder.Clear();
        
        
        // add player to list
        TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
        if(!EntitiesInTurnOrder.Contains(player))
            EntitiesInTurnOrder.Add(player);

        // sort through list of controlled (not immobile or inanimate) entities
        for (int i = 0; i < _entities.Count; i++)
        {
            if (_entities[i].IsControlled)
            {
                // get the entity
                TranspositionActor actor =(TranspositionActor) _entities[i];

                // if it is not dead and not pacified
                if (!actor.IsDead && !actor.StatusComponent.Pacified)
                {
                    // if it is not already on the turn order list
                    if (!EntitiesInTurnOrder.Contains(actor))
                    {
                        // get the entity initiative
                        int initiative = (int)actor.GetAttribute("Initiative").CurrentValue;

                        // loop through all the other entities on the list
                        for (int j = 1; j < EntitiesInTurnOrder.Count; j++)
                        {
                            // if the initiative is greater than the one on the list then insert the entity right before
                            if (initiative > EntitiesInTurnOrder[j].GetAttribute("Initiative").CurrentValue)
                            {
                                EntitiesInTurnOrder.Insert(j, actor);
                                break;
                            }
                        }

                        // if we have gone through the list and the entity is still not on there then add it to the end of the list
                        if (!EntitiesInTurnOrder.Contains(actor))
                        {
                            EntitiesInTurnOrder.Add(actor);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Drives one handover: it finishes the current actor's turn, advances the index, prepares the
    /// next actor and starts its turn. Each CallbackNotify wait depends on the callback observer
    /// invoking the callback. With none attached, CallbackNotify returns without calling it and the
    /// wait does not end.
    /// </summary>
    private IEnumerator NextController()
    {
        // wait for other systems to be ready
        yield return new WaitUntil(() => !IsPaused);
        yield return new WaitUntil(() => !_deathManager.IsEntityDying);

        bool isStartTurnFeedbackDone;
        // A negative index means a new round has just begun, so there is no current actor to
        // finish.
        if (InTurnIndex >= 0)
        {
            if (_inTurnEntityDied)
            {
                // The next actor has already shifted into this slot, so stepping back once lets
                // the increment below land on it.
                InTurnIndex--;
                
                _inTurnEntityDied = false;
                
                WLog.Log("NextController _inTurnEntityDied = true, InTurnIndex from " + InTurnIndex + " to " + (InTurnIndex - 1), WLog.LogLevel.fundamental);
            }
            else
            {
                if (InTurnIndex >= EntitiesInTurnOrder.Count)
                {
                    WLog.LogWarning("Wrong in turn index was = " + InTurnIndex + " with entity count " 
                                    + EntitiesInTurnOrder.Count + ". Combat might be broken this turn.", WLog.LogLevel.fundamental);
                }
                
                // Storytelling events bound to the end of the player's turn
                if (_gameState.isInitialized && _gameState.transpositionData.patient != null &&
                    _gameState.transpositionData.patient.InTranspoEvents != null)
                {
                    bool isEventComplete = false;
                    foreach (var inTranspoEvent in _gameState.transpositionData.patient.InTranspoEvents)
                    {
                        if(inTranspoEvent.dependencyEvent != null && !_gameState.progressionState.completedEventIds.Contains(inTranspoEvent.dependencyEvent))
                            continue;

                        // Only onTurnEnd events for the current room, the player's slot and this
                        // room turn fire here. The continue moves on to the next event.
                        if (inTranspoEvent.eventCondition != InTranspoEvent.eCondition.onTurnEnd ||
                            _mapManager.GetCurrentRoom().OriginalPremadeIntId != inTranspoEvent.conditionRoomIndex ||
                            InTurnIndex != PLAYER_TURN_INDEX ||
                            CurrentTurnSinceRoomStarted != inTranspoEvent.turnNumber)
                            continue;

                        // Events run one at a time: each one waits for its callback before the
                        // next is checked.
                        isEventComplete = false;
                        CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, inTranspoEvent.eventId, () =>
                        {
                            isEventComplete = true;
                        });
                        yield return new WaitUntil(() => isEventComplete);
                    }
                }
                
                // Wait until done with current Enities feedbacks
                bool isEndTurnFeedbackDone = false;
                CallbackNotify(AudioVisualEventOrchestrator.END_TURN, this, () =>
                {
                    isEndTurnFeedbackDone = true;
                });

                yield return new WaitUntil(() => isEndTurnFeedbackDone);
                
                WLog.Log("In turn index = " + InTurnIndex + " with entity count " + EntitiesInTurnOrder.Count, WLog.LogLevel.verbose);
                // The bounds check covers an index left out of range by removals. Only a valid
                // index has its actor's used AP cleared.
                if (InTurnIndex < EntitiesInTurnOrder.Count && InTurnIndex >= 0)
                {
                    EntitiesInTurnOrder[InTurnIndex].UpdateAP(TranspositionActor.APUpdateType.CLEAR_USED, 0);
                }
            }
        }

        InTurnIndex++;

        // Outside combat every handover goes back to the player, so other actors get no turn.
        if (IsOutOfCombat)
            InTurnIndex = PLAYER_TURN_INDEX;
        
        // Passing the last actor ends the round. ProceedToNextTurn starts a new coroutine, so this
        // one stops here.
        if (InTurnIndex >= EntitiesInTurnOrder.Count)
        {
            WLog.Log("About to proceed to next turn", WLog.LogLevel.verbose);
            ProceedToNextTurn();
            yield break;
        }

        EntityInTurn = EntitiesInTurnOrder[InTurnIndex];
        _inTurnController = EntityInTurn.Controller;
        WLog.Log("In turn index = " + InTurnIndex + " Entity = " + EntityInTurn.Id + "; actor count = " + EntitiesInTurnOrder.Count, WLog.LogLevel.verbose);
        
        
        // Other actors convert charged AP. The player is refilled to its maximum and may trigger a
        // reinforcement spawn first.
        if (InTurnIndex != PLAYER_TURN_INDEX)
        {
            EntityInTurn.UpdateAP(TranspositionActor.APUpdateType.CONVERT_CHARGED, 0);
        }
        else
        {
            EntityInTurn.UpdateAP(TranspositionActor.APUpdateType.MAX_AVAILABLE, 0);
            
            // A frequency at or below zero, ticked by ProceedToNextTurn each round, spawns the
            // next reinforcement and waits for its feedback before the player's turn starts.
            if (_roomReinforcementManager.currentReinforcementFrequency <= 0)
            {
                var isReinforcementSpawningFeedbackDone = false;
                _roomReinforcementManager.SpawnNextReinforcement(
                    callback: () =>
                    {
                        isReinforcementSpawningFeedbackDone = true;
                    });
                yield return new WaitUntil(() => isReinforcementSpawningFeedbackDone);
            }
        }
        
        // Callback from this to trigger every feedbacks which are related to the turn based system
        isStartTurnFeedbackDone = false;
        CallbackNotify(AudioVisualEventOrchestrator.START_TURN, this, () =>
        {
            isStartTurnFeedbackDone = true;
        });

        yield return new WaitUntil(() => isStartTurnFeedbackDone);
        
        // CUTSCENE TRIGGER MOMENT
        if (_gameState.isInitialized &&  _gameState.transpositionData.patient != null)
        {
            if (_gameState.transpositionData.patient.InTranspoEvents != null)
            {
                bool isEventComplete = false;
                foreach (var inTranspoEvent in _gameState.transpositionData.patient.InTranspoEvents)
                {
                    if(inTranspoEvent.dependencyEvent != null && !_gameState.progressionState.completedEventIds.Contains(inTranspoEvent.dependencyEvent))
                        continue;
                    
                    // A continue inside this switch skips to the next event, while break lets the
                    // event fire. onTurnStartInRoom fires on the player's slot and
                    // onEnemyTurnInRoom on the slot after it. Any other condition is skipped here.
                    switch (inTranspoEvent.eventCondition)
                    {
                        case InTranspoEvent.eCondition.onTurnStartInRoom:
                            if (_mapManager.GetCurrentRoom().OriginalPremadeIntId != inTranspoEvent.conditionRoomIndex ||
                                InTurnIndex != PLAYER_TURN_INDEX || 
                                CurrentTurnSinceRoomStarted != inTranspoEvent.turnNumber)
                                continue;
                            break;
                        case InTranspoEvent.eCondition.onEnemyTurnInRoom:
                            if (_mapManager.GetCurrentRoom().OriginalPremadeIntId != inTranspoEvent.conditionRoomIndex ||
                                InTurnIndex != PLAYER_TURN_INDEX + 1 || 
                                CurrentTurnSinceRoomStarted != inTranspoEvent.turnNumber)
                                continue;
                            break;
                        default:
                            continue;
                    }

                    //trigger event
                    isEventComplete = false;
                    CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, inTranspoEvent.eventId, () =>
                    {
                        isEventComplete = true;
                    });
                    yield return new WaitUntil(() => isEventComplete);
                }
            }
        }

        if (InTurnIndex == PLAYER_TURN_INDEX)
        {
            // Each first-time hint is sent at the start of the player's turn while its name is
            // missing from the completed list. One hint covers entities tagged as bad thoughts,
            // and the one below covers invisible enemies in the turn order.
            if (_gameState?.progressionState?.completedFTUEEvents != null && !_gameState.progressionState.completedFTUEEvents.Contains("Found bad thought"))
            {
                if (_entities.Find((x => (x.Tags & TranspositionEntity.EntityTags.badThought) != 0)) != null)
                {
                    Notify("Found bad thought", null);
                }
            }
        }

        if (InTurnIndex == PLAYER_TURN_INDEX)
        {
            if (_gameState?.progressionState?.completedFTUEEvents != null && !_gameState.progressionState.completedFTUEEvents.Contains("Found invisible enemy"))
            {
                if (EntitiesInTurnOrder.Find(x => x.Team == EntityTeams.ENEMY && x.StatusComponent.InvisibleValue) != null)
                {
                    Notify("Found invisible enemy", null);
                }
            }
        }
        
        // Runs before StartTurn so the actor begins without tile statuses whose tile effect is
        // gone.
        SafeguardRemoveTileEffectLastings(EntityInTurn);
        
        _inTurnController.StartTurn();
        
        // Releases the lock only after StartTurn, so input stays locked through all the feedback
        // waits above.
        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }
    }
    
    #endregion
    
    // Some tile effect damages would not be removed because the entity does not destroy the tile effect when it is dead
    // Possible inlfuenced cases: Thick fog, Glitch region, Silent melody
    private void SafeguardRemoveTileEffectLastings(TranspositionEntity entity)
    {
        // Skips missing, dead or off-grid entities. Each status below that is active is removed
        // when the tile under the entity has no matching applied effect. A missing grid or tile
        // counts as no effects, so every active status listed is removed.
        if(entity?.StatusComponent == null || 
           entity.IsDead || 
           entity.Position == Position2D.invalid)
            return;
         
        var appliedTileEffects = _gridFunctions?.GetTilePublic(entity.Position)?.AppliedEffects;

        //careful with fiery ground implementation
        if (entity.StatusComponent.FieryGroundValue > 0)
        {
            // The Fiery ground status stays if the tile has either Fiery ground or Molten ground.
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Fiery ground" || x.id == "Molten ground") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Fiery ground", false, false, false);
            }
        }
        if (entity.StatusComponent.HazeValue)
        {
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Haze") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Haze", false, false, false);
            }
        }
        if (entity.StatusComponent.ThickHazeValue)
        {
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Thick haze") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Thick haze", false, false, false);
            }
        }
        if (entity.StatusComponent.ForcefieldValue)
        {
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Force field") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Force field", false, false, false);
            }
        }
        if (entity.StatusComponent.GlitchValue)
        {
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Glitch") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Glitch", false, false, false);
            }
        }
        if (entity.StatusComponent.SilentMelodyValue)
        {
            if (appliedTileEffects == null ||
                appliedTileEffects.Find(x => x.id == "Silent melody") == null)
            {
                entity.StatusComponent.RemoveAnyEffect("Silent melody", false, false, false);
            }
        }
        
        
    }
    
    /// <summary>
    /// Adds to TurnAp and passes the same amount to every actor after the first slot as an
    /// UNAV_TO_AVAILABLE update, skipping the player.
    /// </summary>
    public void AddToTurnAp(int value)
    {
        TurnAp += value;
        for (int i = 1; i < EntitiesInTurnOrder.Count; ++i) // start at one because the first list element is always the player. This can be changed to 0 in the future and the player can be processed in this list as well. 
        {
            EntitiesInTurnOrder[i].UpdateAP(TranspositionActor.APUpdateType.UNAV_TO_AVAILABLE, value);
        }
    }

    // This is only used in the shop as a result of buying the juice. Add as many charges to all enemies as you have. 
    public void ResurrectPlayer()
    {
        // Each non-player actor gets REMOVE_ALL, with its own current Available instants value as
        // the amount.
        for (int i = 1; i < EntitiesInTurnOrder.Count; ++i) // start at one because the first list element is always the player. This can be changed to 0 in the future and the player can be processed in this list as well. 
        {
            var entity = EntitiesInTurnOrder[i];
            int turnAp = (int)entity.GetAttribute("Available instants").CurrentValue;
            EntitiesInTurnOrder[i].UpdateAP(TranspositionActor.APUpdateType.REMOVE_ALL, turnAp);
        }
    }
    
    /// <summary>
    /// Notifies the negated value, that is, whether combat is on. Entering out-of-combat clears the
    /// player's skill awakening flag, starts a new round if the player is not in turn so the turn
    /// comes back to it, and resets the player's emanations and moved-tile count. The casts assume
    /// the player uses a PlayerEntityController.
    /// </summary>
    public void SetIsOutOfCombat(bool state)
    {
        WLog.Log("SetIsOutOfCombat to " + state, WLog.LogLevel.verbose);
        IsOutOfCombat = state;
        CallbackNotify(AudioVisualEventOrchestrator.ROOM_COMBAT_TOGGLE, !IsOutOfCombat, null);
        
        // reset any bools from previous combat
        if (state)
        {
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            
            if (((PlayerEntityController)player.Controller).UseSkillAwakening)
            {
                ((PlayerEntityController)player.Controller).UseSkillAwakening = !((PlayerEntityController)player.Controller).UseSkillAwakening;
            }
            
            // different behaviour if leaving room. Check out OnExitRoom() in TranspositionManager to see how this is handled for room exits instead of combat
            if (!player.Controller.isInTurn)
            {
                ProceedToNextTurn();
            }
            
            player.StatusComponent.StopAllEmanations();
            player.StatusComponent.ResetTileMovedToCount();
        }
    }
    #region QUESTIONNABLE
    /// <summary>
    /// Returns early when no living controlled enemy exists. Otherwise it forces a reorder and
    /// marks the room combat type 0 while a non-pacified enemy exists, 1 otherwise. If combat
    /// resumes while out of combat, it locks input and starts a new round. The last check flips
    /// IsOutOfCombat whenever it equals the enemy flag, so out of combat with an active enemy
    /// becomes in combat.
    /// </summary>
    public void UpdatePacifiedStatus()
    {
        if(!IsThereAnEnemy())
            return;
        
        _hasModifiedTeamCompositions = true;
        bool isThereANonPacifiedEnemy = IsThereANonPacifiedEnemy();
        _mapManager.GetCurrentRoom().SetRoomCombatType((MapRoom.CombatType)(isThereANonPacifiedEnemy ? 0 : 1)); // if no more battles in the room then by definition this is a peaceful encounter.
        if (isThereANonPacifiedEnemy && IsOutOfCombat)
        {
            // Locking is happening here, to remove all actions the player can do if they ended the turn just befor the creep became pacified.            
            _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
            ProceedToNextTurn();
        }
        
        // Safeguard status & turnbasedsystem should always be aligned on whether there are battles going on, regardless of pacifying
        if (IsOutOfCombat == isThereANonPacifiedEnemy)
            SetIsOutOfCombat(!isThereANonPacifiedEnemy);
    }
    
    /// <summary>
    /// Scans the full entity list, so it also counts entities removed only from the turn order.
    /// </summary>
    public bool IsThereANonPacifiedEnemy()
    {
         return _entities.Find(x => x.Team == EntityTeams.ENEMY && x.IsControlled && !x.IsDead && !x.StatusComponent.Pacified) != null; 
    }

    public bool IsThereAnEnemy()
    {
        return _entities.Find(x => x.Team == EntityTeams.ENEMY && x.IsControlled && !x.IsDead) != null; 
    }
    #endregion

    public void SetCanExitRoom(PlayerRoomExitState state)
    {
        // Any exit state other than INVALID is refused during combat, and the state stays unchanged.
        if (state != PlayerRoomExitState.INVALID && !IsOutOfCombat)
        {
            WLog.LogError("Trying to enable room exit while still in combat", WLog.LogLevel.fundamental);
            return;
        }
        // Once past the check, the new state is broadcast, and INVALID passes even during combat.
        ExitRoomState = state;
        CallbackNotify(AudioVisualEventOrchestrator.ROOM_EXIT_TOGGLE, ExitRoomState, null);
    }

    public void DebugKillAll()
    {
        // Kills every actor in the turn order except the player, going through DeathManager.
        for (int i = 0; i < EntitiesInTurnOrder.Count; ++i)
        {
            if (EntitiesInTurnOrder[i].EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
            {
                _deathManager.KillEntity(EntitiesInTurnOrder[i], false, 1f, false);
            }
        }
    }
    
    public void SetPaused(bool state)
    {
        IsPaused = state;
    }

    #region Observer

    public void Attach(ICallbackObserver observer)
    {
        _callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        _callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (_callbackObserver == null)
            return;

        _callbackObserver.Update(tag, subject, callback);
    }

    /// <summary>
    /// Plain observers are kept in a list created on the first Attach. Notify returns at once while
    /// none have attached.
    /// </summary>
    public void Attach(IObserver observer)
    {
        if (observers == null)
            observers = new List<IObserver>();

        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers?.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        if (observers == null)
            return;

        foreach (var observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    #endregion
}

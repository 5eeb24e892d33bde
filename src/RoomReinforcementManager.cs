/*
 * Deploys a combat room's queued reinforcements in batches. Initialize must supply the
 * collaborators first. DetermineReinforcements then reads the current room's queue, turn frequency
 * and batch size into public fields that the reinforcement widget displays. Each
 * SpawnNextReinforcement runs a coroutine that waits for any earlier run to finish and soft-locks
 * input. It pops entities from the front of the room queue onto random empty tiles, one summon at
 * a time, then centers the camera on the player. The turn countdown is decremented from outside
 * and reset by spawns that come from the turn-based flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.CustomAttributes;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Coroutines;
using Mitevel.Transposition;
using static Mitevel.Transposition.EntityGroupData;
using Action = System.Action;

public class RoomReinforcementManager : MonoBehaviour, ICallbackSubject
{
    [SerializeField] private ProceduralGenerationScriptableObject _proceduralGenerationSo;

    private ICallbackObserver callbackObserver;

    GameState _gameState;
    GameDataDatabase _gameDataDb;
    GridFunctions _gridFunctions;
    EntitySpawner _entitySpawner;
    TurnBasedEncounterManager _tbeManager;
    MapManager _mapManager;
    UIManager _uiManager;
    DeathManager _deathManager;
    MapRoom _room;
    public List<TranspositionEntity> currentRoomReinforcements;
    public int currentReinforcementFrequency;
    public int reinforcementRate;

    /// <summary>
    /// Number of turns between reinforcement waves, copied from the room;
    /// currentReinforcementFrequency counts down from it.
    /// </summary>
    private int _reinforcementFrequency = 2;
    private int _lockId = -1;

    /// <summary>
    /// Reads the room stored by DetermineReinforcements, so that method must have run first.
    /// </summary>
    public bool AreAllReinforcementsDeployed => _room.GetReinforcementCount() <= 0;

    public bool IsSpawningReinforcements { get; private set; }

    public void Initialize(GameState gameState, GameDataDatabase gameDataDb, GridFunctions gridFunctions, EntitySpawner entitySpawner, TurnBasedEncounterManager tbeManager, MapManager mapManager, UIManager uiManager, DeathManager deathManager)
    {
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _gridFunctions = gridFunctions;
        _entitySpawner = entitySpawner;
        _tbeManager = tbeManager;
        _mapManager = mapManager;
        _uiManager = uiManager;
        _deathManager = deathManager;
    }

    public void DetermineReinforcements()
    {
        // With the debug flag on, the room is still recorded and shown with an empty list;
        // spawning returns early under the same flag.
        if (DebugParameters.Instance.DisableReinforcements)
        {
            _room = _mapManager.GetCurrentRoom();
            // Non-combat or completed rooms leave every field as it was from the previous room.
            if (_room.RoomCombatType == MapRoom.CombatType.NON_COMBAT || _room.IsRoomComplete) return;
            currentRoomReinforcements = new List<TranspositionEntity>();
            _uiManager.ReinforcementWidget.UpdateRoom();
            return;
        }

        _room = _mapManager.GetCurrentRoom();
        if (_room.RoomCombatType == MapRoom.CombatType.NON_COMBAT || _room.IsRoomComplete) return;

        currentRoomReinforcements = _room.GetReinforcementEntities();
        _reinforcementFrequency = _room.ReinforcementTurnFrequency;
        currentReinforcementFrequency = _reinforcementFrequency;
        reinforcementRate = _room.ReinforcementEntityQtyRate;

        _uiManager.ReinforcementWidget.UpdateRoom();
    }

    public void SpawnNextReinforcement(bool fromTbe = true, bool forceSpawnAll = false, Action callback = null)
    {
        if (DebugParameters.Instance.DisableReinforcements || _tbeManager.IsOutOfCombat || _room == null)
        {
            callback?.Invoke();
            return;
        }

        // A rate of -1 or a forced spawn becomes 99999, which acts as "all" because the loop stops
        // when the queue empties; with 5 queued, rate 2 spawns 2, while rate -1 spawns all 5.
        int actualReinforcementRate = reinforcementRate == -1 || forceSpawnAll ? 99999 : reinforcementRate;
        CoroutineManager.Instance.CallCoroutine(SpawnNextReinforcementRoutine(fromTbe, actualReinforcementRate, callback));
    }

    private IEnumerator SpawnNextReinforcementRoutine(bool fromTbe, int actualReinforcementRate, Action callback)
    {
        // Waiting on the flag keeps overlapping calls one after another rather than spawning at
        // the same time.
        yield return new WaitUntil(() => !IsSpawningReinforcements);
        _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        IsSpawningReinforcements = true;

        // Spawning waits for any entity destruction to finish and for the player to be alive.
        yield return new WaitUntil(() => !_deathManager.IsEntityBeingDestroyed);
        TranspositionEntity playerEntity = PlayerEntityAccessor.Instance.GetPlayerEntity();
        yield return new WaitUntil(() => !playerEntity.IsDead);

        WLog.Log("Starting spawn reinforcements at time " + Time.time, WLog.LogLevel.fundamental);
        _uiManager.ReinforcementWidget.UpdatePortraits(actualReinforcementRate);

        for (int i = 0; i < actualReinforcementRate; i++)
        {
            if (_room.GetReinforcementCount() <= 0) break;

            TranspositionEntity reinforcementEntity = _room.PopReinforcementEntity(0);
            reinforcementEntity.StatusComponent.SetIsSpawnInProgress(true);

            // With no empty tile the whole run stops, releasing the lock, clearing the flag and
            // invoking the callback so callers waiting on it still continue.
            Position2D randomPos = _gridFunctions.ReturnRandomEmptyPos();
            if (randomPos == null)
            {
                WLog.LogError("Couldn't spawn reinforcement entity, there was no viable position", WLog.LogLevel.fundamental);
                if (_lockId != -1)
                {
                    GameFlowManager.Instance.ReleaseLockLevel(_lockId);
                }
                IsSpawningReinforcements = false;
                callback?.Invoke();
                yield break;
            }
            reinforcementEntity.SetPosition(randomPos);

            // Only spawns from the turn-based flow reset the countdown;
            // SpawnAllRemainingReinforcements passes false and leaves it untouched.
            if (fromTbe)
            {
                currentReinforcementFrequency = _reinforcementFrequency; // reset counter
                _uiManager.ReinforcementWidget.UpdateTurns();
            }

            List<TranspositionEntity> entityForSpawn = new()
            {
                reinforcementEntity
            };

            // The summon's completion callback sets the flag, and the wait after it keeps each
            // entity's spawn feedback sequential.
            bool isFeedbackDone = false;
            _entitySpawner.SummonEntities(entityForSpawn, 1, true, false, null, () => 
            {
                isFeedbackDone = true;
            });
            yield return new WaitUntil(() => isFeedbackDone);
        }
        CallbackNotify(AudioVisualEventOrchestrator.CENTER_CAMERA_ON_ENTITY, PlayerEntityAccessor.Instance.GetPlayerEntity(), null);

        if (_lockId != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_lockId);
        }
        IsSpawningReinforcements = false;
        callback?.Invoke();
    }

    public void SpawnAllRemainingReinforcements()
    {
        SpawnNextReinforcement(false, true, null);
    }

    /// <summary>
    /// Counts one turn down and refreshes the widget; the reset to the room's frequency happens
    /// when a turn-based spawn runs.
    /// </summary>
    public void TickReinforcementFrequency()
    {
        currentReinforcementFrequency--;
        _uiManager.ReinforcementWidget.UpdateTurns();
    }

    /// <summary>
    /// Buckets entity groups by tier for one biome and group type. All twelve tiers are added up
    /// front, so every key exists even when empty. A group qualifies when its biome flags share any
    /// bit with the biome. Each bucket is then sorted by ascending difficultyValue, so index 0 is
    /// the easiest.
    /// </summary>
    private Dictionary<Tier, List<EntityGroupData>> ReturnGroupsPerTier(Biome biome, GroupType type)
    {
        Dictionary<Tier, List<EntityGroupData>> groupsPerTier = new();
        groupsPerTier.Add(Tier.T0, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T0_BOSS, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T1, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T1_BOSS, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T2, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T2_BOSS, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T3, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T3_BOSS, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T4, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T4_BOSS, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T5, new List<EntityGroupData>());
        groupsPerTier.Add(Tier.T5_BOSS, new List<EntityGroupData>());

        // Populate possible groups
        foreach (var group in _gameDataDb.GetEntityGroups())
        {
            if ((group.compatibleBiomes & biome) != 0 && group.groupType == type)
            {
                foreach (var tier in groupsPerTier.Keys)
                {
                    if (group.tier == tier)
                    {
                        groupsPerTier[tier].Add(group);
                    }
                }
            }
        }

        // Sort per difficulty
        Tier[] keys = groupsPerTier.Keys.ToArray();
        foreach (var key in keys)
        {
            groupsPerTier[key] = groupsPerTier[key].OrderBy(x => x.difficultyValue).ToList();
        }

        return groupsPerTier;
    }
    
    // Callback observer pattern
    // -------------------------

    public void Attach(ICallbackObserver observer)
    {
        // Holds one observer; attaching replaces it, and Detach clears it whatever is passed.
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }
}

/*
 * Runs the death pipeline for encounter entities. It decides whether a dying entity will summon
 * something and locks input. It then drives a coroutine that hands out awareness, xp, loot,
 * instability and attribute bonuses, casts on-death skills, undoes bonds tied to the entity,
 * removes it from turns and finally destroys its world transform. KillEntity is the only entry
 * point: system removals go to an instant teardown, and the player entity takes a separate
 * pause-and-disconnect path. Three ID lists feed flags that say whether any entity is still dying,
 * being destroyed or summoning, and a list of input lock IDs pairs each started death with one
 * later release. Initialize must run before any kill, because it creates those lists and caches
 * the tier awareness multiplier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Transposition.Attributes;
using Mitevel.TurnBasedEncounter;
using Random = UnityEngine.Random;
using Action = System.Action;

/// <summary>
/// Acts both as a callback subject with a single observer slot, whose callbacks gate the death
/// teardown, and as a plain subject with a list of observers that receive the "Entity died"
/// notification.
/// </summary>
public class DeathManager : ICallbackSubject, ISubject
{
    /// <summary>
    /// Seconds waited before a death-triggered interaction is interpreted, counted from when the
    /// entity has already left turn-based combat.
    /// </summary>
    private const float DEATH_CAST_DELAY = 0.05f;

    private TurnBasedEncounterManager _tbeManager;
    private EntityPositioningManager _positioningManager;
    private EntityHighlightManager _highlightManager;
    private GameState _gameState;
    private TranspositionInventoryUI _transpositionInventory;
    private InteractionInterpreter _interactionInterpreter;
    private EffectInterpreter _effectInterpreter;
    private AffixInterpreter _affixInterpreter;
    private GameDataDatabase _gameDataDb;
    private ActionBuilder _actionBuilder;
    private ActionInterpreter _actionInterpreter;
    private TranspositionObjectivesManager _objectivesManager;
    private CombatLog _combatLog;
    private PatientStabilityManager _patientStabilityManager;
    private PatientMemoryManager _patientMemoryManager;
    private EntityMovementManager _movementManager;
    private MapGenerationManager _mapGenerationManager;
    private MapManager _mapManager;
        
    // Feeds data to audio manager in order to play sound
    private ICallbackObserver callbackObserver;
    /// <summary>
    /// Created on the first Attach(IObserver) call; Notify walks it without a null check, so an
    /// observer must be attached before any non-instant death completes.
    /// </summary>
    private List<IObserver> observers;
    
    /// <summary>
    /// True while _entitiesToDie holds any ID; it drops before IsEntityBeingDestroyed, because the
    /// routine takes the ID off the die list before waiting for the closing death visuals.
    /// </summary>
    public bool IsEntityDying { get; private set; }
    /// <summary>
    /// True while _entitiesToDestroy is non-empty; it is cleared at the very end of
    /// KillEntityRoutine, after the world transform is gone.
    /// </summary>
    public bool IsEntityBeingDestroyed { get; private set; }
    /// <summary>
    /// True while at least one pending death was judged in KillEntity to lead to a summon; it is
    /// cleared with the last such ID in RemoveEntityToDestroy.
    /// </summary>
    public bool IsEntitySummoningOnDeath { get; private set; }
    /// <summary>
    /// Incremented for each controlled non-player-team death, other than the player, that happens
    /// while the transposition is incomplete or that is an objective; this class never resets it.
    /// </summary>
    public int EntitiesKilledThisTurn { get; set; }
    /// <summary>
    /// Counts the same deaths, of any team, that happen while a player-team entity holds the turn;
    /// the list below gets one position per increment, and this class only ever adds to both.
    /// </summary>
    public int EntitiesKilledByLastSkill { get; set; }
    public List<Position2D> EntitiesKilledByLastSkillPositions { get; set; }

    public bool DisabledAnkhs { get; set; }

    // Track how the player died
    public bool PlayerDeathByCorruption { get; set; }
    
    /// <summary>
    /// IDs of entities inside the death pipeline; an ID in this list or in _entitiesToDestroy turns
    /// a repeated KillEntity call for it into a no-op.
    /// </summary>
    private List<EntityID> _entitiesToDie;
    private List<EntityID> _entitiesToDestroy;
    /// <summary>
    /// Subset of pending deaths that KillEntity judged to end in a summon, through a mimic, the
    /// on-death skill or a cast-on-death skill.
    /// </summary>
    private List<EntityID> _entitiesToSummonOnDeath;
    /// <summary>
    /// One lock ID is appended per started non-instant, non-player death, and KillEntityRoutine
    /// always releases index 0, so releases go oldest first rather than to the lock each call took.
    /// Example: deaths A then B lock L1 and L2; if B's routine reaches its release first, it
    /// releases L1.
    /// </summary>
    private List<int> _inputLockIds = new List<int>();

    /// <summary>
    /// Awareness multiplier for the loaded map's tier, read once in Initialize and applied to every
    /// awareness gain afterwards.
    /// </summary>
    private float _cachedTierAwarenessMultiplier;

    /// <summary>
    /// Wires the collaborators and creates the tracking lists; the transposition inventory is taken
    /// from the UI manager instead of being passed in. Call this before KillEntity, since the lists
    /// and the cached multiplier are only set here.
    /// </summary>
    public void Initialize(TurnBasedEncounterManager tbeManager, EntityPositioningManager positioningManager,
        EntityHighlightManager highlightManager, GameState gameState, UIManager uiManager,
        InteractionInterpreter interactionInterpreter, EffectInterpreter effectInterpreter, GameDataDatabase gameDataDb, 
        ActionBuilder actionBuilder, ActionInterpreter actionInterpreter, TranspositionObjectivesManager objectivesManager, 
        CombatLog combatLog, PatientStabilityManager patientStabilityManager, 
        PatientMemoryManager patientMemoryManager, ProceduralGenerationScriptableObject procGenSo, AffixInterpreter affixInterpreter, 
        EntityMovementManager movementManager, MapGenerationManager mapGenerationManager, MapManager mapManager)
    {
        _tbeManager = tbeManager;
        _positioningManager = positioningManager;
        _highlightManager = highlightManager;
        _gameState = gameState;
        _transpositionInventory = uiManager.transpositionInventoryUi;
        _interactionInterpreter = interactionInterpreter;
        _effectInterpreter = effectInterpreter;
        _gameDataDb = gameDataDb;
        _actionBuilder = actionBuilder;
        _actionInterpreter = actionInterpreter;
        _objectivesManager = objectivesManager;
        _combatLog = combatLog;
        _patientStabilityManager = patientStabilityManager;
        _patientMemoryManager = patientMemoryManager;
        _affixInterpreter = affixInterpreter;
        _movementManager = movementManager;
        _mapGenerationManager = mapGenerationManager;
        _mapManager = mapManager;
        _entitiesToDie = new List<EntityID>();
        _entitiesToDestroy = new List<EntityID>();
        _entitiesToSummonOnDeath = new List<EntityID>();
        EntitiesKilledByLastSkillPositions = new List<Position2D>();

        // Cache tier score awareness on enctounter load
        if (_gameState.isInitialized && _gameState.transpositionData?.patient?.MapData != null)
        {
            // The tier comes from the map's average difficulty score, and its integer value halved
            // (integer division) picks the tierRanges entry, so two adjacent tier values share one
            // entry: tier values 4 and 5 both read tierRanges[2].
            var tier = procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore);
            _cachedTierAwarenessMultiplier = procGenSo.tierRanges[((int)tier) / 2].awarenessGainMultiplier;
        }
        else
        {
            // Without an initialized game state or map data the tier factor is neutral, so
            // awareness gains are scaled only by the per-call multiplier.
            _cachedTierAwarenessMultiplier = 1;
        }
    }

    /// <summary>
    /// Entry point for every death. Null is ignored, isSystemRemoval skips all rewards and on-death
    /// logic, and the player takes its own branch and never enters the tracked pipeline. Every
    /// other entity is deduplicated, registered, given a hard input lock and handed to
    /// KillEntityRoutine. awarenessMultiplier scales the awareness gain, and ignoreOnDeathSkill
    /// suppresses on-death skills and the ally burst.
    /// </summary>
    public void KillEntity(TranspositionEntity entity, bool isSystemRemoval = false, float awarenessMultiplier = 1f, bool ignoreOnDeathSkill = false)
    {
        if (entity == null)
            return;
        
        if (isSystemRemoval)
        {
            // Instant removal bypasses the tracking lists and the input lock, so the IsEntity*
            // flags never reflect it.
            KillEntityInstant(entity);
            return;
        }

        #region Kill Player
        // KILL PLAYER
        if (entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
        {
            // Don't kill player if already dead
            if (_objectivesManager.HasObjectiveFailed)
                return;
            
            // Debuffs are removed
            var effect = _gameDataDb.GetEffectInstance("Cleanse");
            _effectInterpreter.InterpretEffect(effect, entity, entity, true, false, null, null);
            
            // Apply ally death attributes
            CoroutineManager.Instance.CallCoroutine(CastAllyBurstOnDeath(entity as TranspositionActor, entity));
            
            // Gain instability on ally death attribute on player
            if (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Instability on ally death")?.CurrentValue > 0)
                AddInstabilityOnAllyDeath();

            // Disable player input
            _tbeManager.SetPaused(true);

            // With input paused, the DISCONNECT event carries no completion callback; the player
            // is not removed, destroyed or added to the tracking lists here.
            CallbackNotify(AudioVisualEventOrchestrator.DISCONNECT, entity, null);
            
            return;
        }
        #endregion

        // Check to see if entity is already in death pipeline
        if (_entitiesToDie.Contains(entity.EID) || _entitiesToDestroy.Contains(entity.EID))
            return;
        
        // Check whether the entity's death will result in a summoning
        var summonsOnDeath = !string.IsNullOrEmpty(entity.StatusComponent.MimickedEntity); // Clock symbol
        
        // Nested if statement so that we don't get the skill instance if we already know summoning is true.
        if (!summonsOnDeath && !string.IsNullOrEmpty(entity.OnDeathSkillId)) // on death skill summmoning
        {
            // Summoning is detected by scanning the skill's effect method names for the two summon
            // methods; a mimic already found above skips this lookup.
            var deathSkill = _gameDataDb.GetSkillInstance(entity.OnDeathSkillId);
            if (deathSkill.Effects.Find(x => x.MethodName == "Summoning" || x.MethodName == "Summon random") != null)
                summonsOnDeath = true;
        }

        // CastSkillOnDeathValue may be null, meaning there are no extra death skills; the scan
        // stops at the first skill with a summoning effect.
        var deathSkills = entity.StatusComponent.CastSkillOnDeathValue;
        if (!summonsOnDeath && deathSkills != null) // cast skill on death skill summmoning
        {
            foreach (var deathSkillId in deathSkills)
            {
                var deathSkill = _gameDataDb.GetSkillInstance(deathSkillId);
                if (deathSkill.Effects.Find(x => x.MethodName == "Summoning" || x.MethodName == "Summon random") != null)
                {
                    summonsOnDeath = true;
                    break;
                }
            }
        }
        
        // Registering before the coroutine starts means the duplicate check above already rejects
        // a second KillEntity for this entity in the same frame.
        AddEntityToDieAndDestroy(entity.EID, summonsOnDeath);
        // The returned ID joins the list in order; KillEntityRoutine releases one entry, the
        // oldest, per death it finishes.
        _inputLockIds.Add(Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED));

        WLog.Log("Killing entity " + entity.Id + "_" + entity.EID.Value + " at " + Time.time, WLog.LogLevel.fundamental);

        // The routine runs on the coroutine manager and its handle is discarded, so KillEntity
        // returns while the death is still unfolding.
        _ = CoroutineManager.Instance.CallCoroutine(KillEntityRoutine(entity, summonsOnDeath, awarenessMultiplier, ignoreOnDeathSkill));
    }

    /// <summary>
    /// Removes the entity from turn tracking and the grid when clearFromGameplay is true, then
    /// destroys its UI widgets, highlight and world transform. KillEntityRoutine passes false
    /// because it has already cleared the position and removed the entity from the turn manager.
    /// </summary>
    private void DestroyEntityTransform(TranspositionEntity entity, bool clearFromGameplay = true)
    {
        // The universal approach for now is to delegate every type of entity to the turnBasedEncounterManager for removing itself from gameplay
        if (clearFromGameplay)
        {
            _tbeManager.RemoveEntity(entity.EID);
            _positioningManager.ClearEntityPosition(entity);
        }

        // Destroy entity transform
        var entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        // Widgets are found through the transform, so they are destroyed while the transform still
        // exists.
        UIManager.Instance.DestroyDynamicWidgets(entityTransform);
        _highlightManager.DestroyEntityHighlight(entity.EID);
        IsometricWorldManager.Instance.DestroyEntityTransform(entity.EID);
    }

    /// <summary>
    /// Carries one entity from the death flag to teardown. Gains and bookkeeping come first. The
    /// routine then waits for the entity to stop moving, raises DEATH and clears its tile. Player
    /// attribute effects, the on-death skill, the mimic summon and the cast-on-death skills follow,
    /// each waited on. Last come combat removal, loot, the input lock release and, only after the
    /// DEATH callbacks finish, destruction of the transform.
    /// </summary>
    private IEnumerator KillEntityRoutine(TranspositionEntity entity, bool summonsOnDeath, float awarenessMultiplier, bool ignoreOnDeathSkill)
    {
        // Marking the entity dead first means later IsDead filters, such as the isBossDefeated
        // scan and AddInstabilityOnAllyDeath, already exclude it.
        entity.SetIsDead();

        // Both movement checks run with the entity already flagged dead, from its current
        // position.
        _movementManager.CheckWhetherAlliesAreIsolated(entity);
        _movementManager.CheckWhetherAllyHasEnteredADetectionRange(entity, entity.Position);

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 1 at time " + Time.time, WLog.LogLevel.verbose);
        // Wait until whatever logic executed prior is done executing (i.e. stat modifications riding on death)
        if (entity.StatusComponent.IsSpawnInProgress)
        {
            WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 1.1 at time " + Time.time, WLog.LogLevel.verbose);
            // While a spawn is still running, the ID leaves both lists, so the IsEntity* flags may
            // read false during the wait if this was the only pending death; it is re-added
            // afterwards with the same summon flag.
            RemoveEntityToDie(entity.EID);
            RemoveEntityToDestroy(entity.EID);
            yield return new WaitUntil(() => !entity.StatusComponent.IsSpawnInProgress);
            AddEntityToDieAndDestroy(entity.EID, summonsOnDeath);

            WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 1.2 at time " + Time.time, WLog.LogLevel.verbose);
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2 at time " + Time.time, WLog.LogLevel.verbose);
        // Give player awareness points
        if (entity.AwarenessValue > 0)
        {
            // If player hasn't researched enemy behaviors, then don't increase awareness
            if (_gameState.progressionState == null || _gameState.progressionState.progressionUnlocks.HasCompleted("Awareness"))
            {
                // Replicas give no awareness. The progression check above grants awareness when
                // there is no progression state at all, and skips it when there is one without the
                // completed unlock.
                if (!entity.StatusComponent.ReplicaValue)
                {
                    // Disable awareness gains for when using challenge titration
                    if (!_gameState.isInitialized || _gameState.transpositionData == null ||
                    !_gameState.transpositionData.patient.MapData.disableAwarenessGain)
                    {
                        // Rounded to the nearest integer: AwarenessValue 10, tier multiplier 1.5
                        // and call multiplier 1 give 15. Mathf.RoundToInt sends a .5 result to the
                        // even integer, so 12.5 becomes 12.
                        var awarenessGain = Mathf.RoundToInt(entity.AwarenessValue * _cachedTierAwarenessMultiplier * awarenessMultiplier);
                        Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().AddToAwarenessGauge(awarenessGain);
                        CallbackNotify(AudioVisualEventOrchestrator.AWARENESS_CHANGE, Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity(), null);
                    }
                }
            }
        }
        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.1 at time " + Time.time, WLog.LogLevel.verbose);

        // Update progression state to record kill of this entity
        if (_gameState?.progressionState != null && entity.IsControlled && entity.Team == EntityTeams.ENEMY)
            _gameState.progressionState.AddCreatureKill(string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId);

        // Remove invisibility
        entity.StatusComponent.TryRemoveInvisible();

        // Give player xp
        if (!entity.StatusComponent.SummonedValue)
        {
            // Xp is recorded against the entity's Id and is skipped when there is no transposition
            // data.
            if (entity.XpValue > 0)
                _gameState.transpositionData?.AddEntityXp(entity.Id, entity.XpValue); // update TranspositionData so that xp changes are painted when unit is redisplayed	
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.2 at time " + Time.time, WLog.LogLevel.verbose);
        // Patient's attention level changes if cookie or memory has been killed by patient
        if (entity.IsControlled || (entity.Tags & TranspositionEntity.EntityTags.badThought) != 0)
            Singleton<TranspositionPatientState>.Instance.SetAttentionLevel(PatientAttention.Aware);

        // Instability applies if a memory has been killed by the player
        if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0 && entity.Interaction != null 
                && entity.Interaction.HasInteraction && entity.Interaction.HasReachedTriggerLimit == false && _patientMemoryManager.isInstabilityActive)
        {
            WLog.Log("Killing memory " + entity.Id + "_" + entity.EID.Value + "_" + entity.EID.Value + " at position " + entity.Position, WLog.LogLevel.fundamental);
            // A memory raises instability by one only while its interaction has not reached its
            // trigger limit and the memory manager's instability is active.
            _patientStabilityManager.RaiseInstabilityBy(1, false);
        }

        // The next two checks read attributes on the player entity. Instability on ally death
        // fires only when the dead entity is on the player team, while the frenzy attribute gives
        // every ally actor a stack on any death, whatever the team.
        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.3 at time " + Time.time, WLog.LogLevel.verbose);
        // Gain instability on ally death attribute
        if (entity.Team == EntityTeams.PLAYER)
        {
            if (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Instability on ally death")?.CurrentValue > 0)
                AddInstabilityOnAllyDeath();
        }

        // Gain frenzy stacks on objective death attribute
        if (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Has frenzy")?.CurrentValue > 0)
            _tbeManager.GetAllyActors().ForEach(x => x.StatusComponent.AddFrenzyStack());

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.4 at time " + Time.time, WLog.LogLevel.verbose);
        // Bonds, auras, taunts and similar links tied to this entity are undone here, before the
        // tile is cleared and before any on-death skill is cast.
        ClearEntityBindingEffects(entity);

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.5 at time " + Time.time, WLog.LogLevel.verbose);
        // Each controlled entity that dies while the map still queues guaranteed rewards consumes
        // the head of that queue. The entry becomes the entity's only reward data, a reward is
        // generated from it at tier T0, and GuaranteedReward forces a drop below.
        if (!Mitevel.Collections.CollectionsUtility.NullOrEmpty(_gameState.transpositionData?.patient?.MapData?.guaranteedEnemyRewards) && entity.IsControlled)
        {
            var reward= _gameState.transpositionData.patient.MapData.guaranteedEnemyRewards[0];
            entity.RewardData = new List<EntityRewardData>() { reward };
            var rewardEntity = _mapGenerationManager.GenerateSpecificEntityReward(entity, 1, Tier.T0,
                        _gameState.transpositionData.patient.MapData, _gameState.transpositionData.patient.MapData.averageRewardScore, 0);
            
            entity.SetReward(rewardEntity);
            entity.GuaranteedReward = true;
            _gameState.transpositionData.patient.MapData.guaranteedEnemyRewards.RemoveAt(0);
        }
        
        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.6 at time " + Time.time, WLog.LogLevel.verbose);
        // Loot needs a reward and a non-replica entity. Guaranteed rewards always drop; otherwise
        // one random roll in [0,1] is compared with bossDropRate for odd tier values and with
        // enemyDropRate for even ones, and missing transposition data counts as rate 0. Example:
        // tier value 3 with bossDropRate 0.3 drops on a roll of 0.25 but not on 0.4.
        entity.StatusComponent.LootItem = entity.Reward != null && !entity.StatusComponent.ReplicaValue && (entity.GuaranteedReward ||
        (((int)entity.Tier % 2 != 0 && (_gameState.transpositionData?.bossDropRate ?? 0) >= Random.value) || 
        ((int)entity.Tier % 2 == 0 && (_gameState.transpositionData?.enemyDropRate ?? 0) >= Random.value)));

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 2.7 at time " + Time.time, WLog.LogLevel.verbose);
        var isoTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        // Death visuals start only once the world transform has finished moving, so they play at
        // its final spot.
        yield return new WaitUntil(() => !isoTransform.IsMoving);

        // No animations, unlike interactions
        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 3 at time " + Time.time, WLog.LogLevel.verbose);
        // The checker is created with 2, and only its Check method is handed out, through the
        // DEATH callback; the waits further down depend on those checks arriving.
        var multiBoolCheck = new MultiBoolCheck(2);
        // Play VFX and SFX
        CallbackNotify(AudioVisualEventOrchestrator.DEATH, entity, multiBoolCheck.Check);
        
        // The tile is cleared before the on-death skills and summons below are cast at
        // entity.Position.
        _positioningManager.ClearEntityPosition(entity);
        
        // Some attributes are buffed/debuffed on death
        yield return CoroutineManager.Instance.CallCoroutine(ApplyOnDeathPlayerAttributes(entity, ignoreOnDeathSkill));

        WLog.Log("KillEntityRoutine on " + entity.Id + "_" + entity.EID.Value + " 4 at time " + Time.time, WLog.LogLevel.verbose);
        // Boss detection is only attempted for the two objective types checked here; for any other
        // objective, isBossRoom and isBossDefeated stay false.
        var triggerObjectiveEvent = _objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity ||
            _objectivesManager.MainObjective.Type == TranspositionObjective.ObjectiveType.TransposeIntoSlumber;
        var isBossRoom = triggerObjectiveEvent && _mapManager.GetCurrentRoom().RoomType == RoomType.BOSS;
        // The boss counts as defeated when no objective entity in turn order is still alive, which
        // already includes this one. Both on-death casting blocks below run when the transposition
        // is neither complete nor the boss defeated, or when the entity lacks
        // DontCastOnDeathPostVictory; ignoreOnDeathSkill vetoes both.
        var isBossDefeated = triggerObjectiveEvent && isBossRoom && _tbeManager.EntitiesInTurnOrder.Find(x => x.IsObjective && !x.IsDead) == null;

        // Apply on death skills if there is and if the objective is not complete
        // Start on death skill coroutine
        if (!string.IsNullOrEmpty(entity.OnDeathSkillId) && 
            (!_objectivesManager.IsTranspositionComplete && !isBossDefeated || !entity.DontCastOnDeathPostVictory) && !ignoreOnDeathSkill)
        {
            // This skill must have random summon in the effect in order to use this
            var deathSkill = _gameDataDb.GetSkillInstance(entity.OnDeathSkillId);

            // An override list on the entity replaces the effects of this fetched skill instance
            // before it is cast.
            if (!Mitevel.Collections.CollectionsUtility.NullOrEmpty(entity.OnDeathSkillDataSerializableEffectOverride))
            {
                var effects = Skill.EffectsFromEffectData(entity.OnDeathSkillDataSerializableEffectOverride, _gameDataDb);
                deathSkill.OverrideEffects(effects);
            }
            
            // Only non-player-team entities execute their on-death skill; for player-team entities
            // the instance is fetched and possibly overridden, but nothing is cast.
            if (entity.Team != EntityTeams.PLAYER)
            {
                // Exception for TranspositionImpulse if triggered by an elite modifier
                if ((entity.Tags & TranspositionEntity.EntityTags.impulse) != 0) 
                {
                    // An impulse with no interaction skill gets its on-death power multiplier on
                    // this death skill; one with an interaction skill gets the multiplier on that
                    // skill later, when the death interaction fires.
                    if (entity.Interaction?.Skill == null)
                        ApplySkillOnDeathMultiplier(deathSkill, entity);
                }

                // The action is built from the dead entity toward its own position, and the
                // routine waits on the completion callback, so death skills resolve one at a time.
                var deathSkillAction = _actionBuilder.ReturnAction(entity, 99, entity.Position, entity.Position,
                    deathSkill, true) as SkillAction;

                var interpretedAction = false;

                _actionInterpreter.ExecuteAction(deathSkillAction, 0, () => { interpretedAction = true; }, false);

                yield return new WaitUntil(() => interpretedAction);
            }
        }

        // If unit had a mimickedEntity then use the clock skill to summon that entity in its place
        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 5 at time " + Time.time, WLog.LogLevel.verbose);
        if (!string.IsNullOrEmpty(entity.StatusComponent.MimickedEntity))
        {
            var deathSkill = _gameDataDb.GetSkillInstance("OnDeathSummon_Mimic");
            // The mimic skill's first effect has a Summon actor modifier, and its value is
            // overwritten with the mimicked entity id before casting; this is why KillEntity
            // counted a mimic as a summoner.
            deathSkill.Effects[0].GetOnApplicationModifiers("Summon actor")[0].SetValue(entity.StatusComponent.MimickedEntity);

            var deathSkillAction = _actionBuilder.ReturnAction(entity, 99, entity.Position, entity.Position,
                deathSkill, true) as SkillAction;

            var interpretedAction = false;

            _actionInterpreter.ExecuteAction(deathSkillAction, 0, () => { interpretedAction = true; }, false);

            yield return new WaitUntil(() => interpretedAction);
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 6 at time " + Time.time, WLog.LogLevel.verbose);
        // Unit casts its skill on death
        if (!(_objectivesManager.IsTranspositionComplete || isBossDefeated) || !entity.DontCastOnDeathPostVictory)
        {
            // Cast-on-death skills run in list order, each finishing before the next starts, and
            // again only for non-player-team entities.
            if (!ignoreOnDeathSkill)
            {
                var skillOnDeath = entity.StatusComponent.CastSkillOnDeathValue;
                if (skillOnDeath != null)
                {
                    foreach (var skillId in skillOnDeath)
                    {
                        var deathSkill = _gameDataDb.GetSkillInstance(skillId);

                        if (entity.Team != EntityTeams.PLAYER)
                        {
                            var deathSkillAction = _actionBuilder.ReturnAction(entity, 99, entity.Position, entity.Position,
                                deathSkill, true) as SkillAction;

                            var interpretedAction = false;

                            _actionInterpreter.ExecuteAction(deathSkillAction, 0, () => { interpretedAction = true; }, false);

                            yield return new WaitUntil(() => interpretedAction);
                        }
                    }
                }
            }
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 7 at time " + Time.time, WLog.LogLevel.verbose);
        // If the actor was involved in combat, remove it from combat
        _tbeManager.RemoveFromTurnBasedCombat(entity.EID);

        // A death-triggered interaction is interpreted only after the entity has been removed from
        // turn-based combat and the short delay has passed.
        if (entity.Interaction != null && entity.Interaction.HasInteraction && (entity.Interaction.TriggerConditions & InteractionTriggerConditions.death) != 0)
        {
            // Delay will give time for the player to breathe after an encounter ends
            yield return new WaitForSeconds(DEATH_CAST_DELAY);

            // Walnuts are exploded upon being killed
            if (entity.Interaction.Skill != null)
              ApplySkillOnDeathMultiplier(entity.Interaction.Skill, entity);

            _interactionInterpreter.InterpretInteraction(entity.Interaction);
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 8 at time " + Time.time, WLog.LogLevel.verbose);
        // Check whether transposition is completed only if it's a boss kill. The boss kill then also triggers the completed phases of transposition
        if (!entity.IsObjective)
        {
            // Non-objective deaths continue once at least one DEATH check has been counted.
            // Objectives first record the boss fight length as the current turn, then wait for
            // every check.
            yield return new WaitUntil(() => multiBoolCheck.CheckCount() >= 1);
        }
        else
        {
            if (_gameState.transpositionData != null)
            {
                _gameState.transpositionData.bossCombatDurationInTurns = _tbeManager.CurrentTurn;
            }

            yield return new WaitUntil(() => multiBoolCheck.IsFullyChecked());
        }

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 9 at time " + Time.time, WLog.LogLevel.verbose);

        // Add item drop to inventory
        if (entity.Reward != null && entity.StatusComponent.LootItem)
        {
            // Each item is restored from its saved data with the database and the affix
            // interpreter before it enters the inventory.
            foreach (var item in entity.Reward.items)
            {
                item.RestoreSavedData(_gameDataDb, _affixInterpreter);
                _transpositionInventory.AddItem(item);
            }
        }

        // Remove entity from turn for now
        var player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();

        // A controlled entity other than the player is cast to TranspositionActor here.
        if (entity.IsControlled && entity.EID != player.EID)
        {
            var actor = (TranspositionActor)entity;
            // Kill counters ignore deaths after the transposition is complete unless the dead
            // entity is an objective.
            if (!_objectivesManager.IsTranspositionComplete || entity.IsObjective)
            {
                if (entity.Team != EntityTeams.PLAYER)
                    EntitiesKilledThisTurn++;

                if (_tbeManager.EntityInTurn.Team == EntityTeams.PLAYER)
                {
                    EntitiesKilledByLastSkill++;
                    EntitiesKilledByLastSkillPositions.Add(entity.Position);
                }
            }

            // If the dying non-objective actor holds the turn and its controller is still in turn,
            // the turn passes to the next controller.
            if (_tbeManager.IsEntityInTurn(actor) && !entity.IsObjective && actor.Controller.isInTurn)
                _tbeManager.ProceedToNextController();
        }

        // The turn manager removal happens here, which is why DestroyEntityTransform is later
        // called without clearing gameplay.
        _tbeManager.RemoveEntity(entity.EID);

        if (entity.IsControlled)
        {
            _combatLog.AddActionLineDeath(entity);
        }

        // Plain observers hear of the death before the die flag is cleared and before any memory
        // spawn.
        Notify("Entity died", entity);

        // Clear flags

        RemoveEntityToDie(entity.EID);

        // Create a memory
        if (!summonsOnDeath && entity.StatusComponent.MemoryHolderValue && !_tbeManager.IsOutOfCombat 
            && _patientMemoryManager.isInstabilityActive && _tbeManager.NumberOfActors > 1)
            yield return _patientMemoryManager.SpawnRandomMemoryFromEntity(entity.Position, entity);

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 10 at time " + Time.time, WLog.LogLevel.verbose);
        // Manage input and input lock and release only if the boss isn't yet defeated
        var playerIsAlive = !_objectivesManager.IsTranspositionComplete && _tbeManager.EntitiesInTurnOrder.Where(x => x.Team == EntityTeams.ENEMY && x.IsControlled).ToList()?.Count > 0;
        // playerIsAlive is true while the transposition is incomplete and a controlled enemy
        // remains in turn order. In that case the oldest input lock is released at once; otherwise
        // the release waits until every DEATH check is done, keeping input locked through the
        // closing visuals.
        if (playerIsAlive)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_inputLockIds[0]);
            _inputLockIds.RemoveAt(0);
        }

        // All coroutines involving this entity have finished, only afterwards can the entity tranform be destroyed
        yield return new WaitUntil(() => multiBoolCheck.IsFullyChecked());

        WLog.Log("KillEntityRoutine on " + entity.DebugCredentials + " 11 at time " + Time.time, WLog.LogLevel.verbose);
        if (!playerIsAlive)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_inputLockIds[0]);
            _inputLockIds.RemoveAt(0);
        }

        // The ID leaves the destroy list only after the transform is gone, so
        // IsEntityBeingDestroyed stays true until then.
        DestroyEntityTransform(entity, false);
        RemoveEntityToDestroy(entity.EID);
    }

    /// <summary>
    /// System removal: only the links tied to the entity are undone and the transform is destroyed
    /// with full gameplay clearing. No rewards, locks, tracking flags, notifications or on-death
    /// casts occur.
    /// </summary>
    private void KillEntityInstant(TranspositionEntity entity)
    {
        // Some effects need to be cleared because of some special logic that aren't present as a lasting condition to be simply removed
        ClearEntityBindingEffects(entity);

        // for now, this will effectively ignore any on death skills
        // NOTE: Enemy on death skills shouldn't be able to target remains

        DestroyEntityTransform(entity);
    }

    /// <summary>
    /// Adds the ID to both pipeline lists and raises the matching flags, and also lists summoners
    /// separately. KillEntity's guard and the routine's remove-then-re-add keep one entry per
    /// death.
    /// </summary>
    private void AddEntityToDieAndDestroy(EntityID id, bool summonsOnDeath)
    {
        _entitiesToDie.Add(id);
        _entitiesToDestroy.Add(id);

        if (summonsOnDeath)
        {
            _entitiesToSummonOnDeath.Add(id);
            IsEntitySummoningOnDeath = true;
        }

        IsEntityDying = true;
        IsEntityBeingDestroyed = true;
    }

    /// <summary>
    /// List.Remove drops only the first occurrence; the flag clears once the list is empty.
    /// </summary>
    private void RemoveEntityToDie(EntityID id)
    {
        _entitiesToDie.Remove(id);

        if (_entitiesToDie.Count == 0)
            IsEntityDying = false;
    }

    /// <summary>
    /// Also drops the summon entry; the destroy and summon flags are recomputed independently from
    /// their own lists.
    /// </summary>
    private void RemoveEntityToDestroy(EntityID id)
    {
        _entitiesToDestroy.Remove(id);
        if (_entitiesToSummonOnDeath.Contains(id))
            _entitiesToSummonOnDeath.Remove(id);

        if (_entitiesToDestroy.Count == 0)
            IsEntityBeingDestroyed = false;

        if (_entitiesToSummonOnDeath.Count == 0)
            IsEntitySummoningOnDeath = false;
    }

    /// <summary>
    /// Undoes status relations that point at or come from the dying entity. These are doom on the
    /// player, flesh bonds, soul effects, silent choir, delayed actions aimed at it, its auras, its
    /// pending target mark, fleeting summons, oppress and hyper-empathy chains, and taunts.
    /// Patience stacks are refreshed last. Both the full routine and instant removal call it.
    /// </summary>
    private void ClearEntityBindingEffects(TranspositionEntity entity)
    {
        var player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
        
        // Doom is removed
        if (player.StatusComponent.DoomValue)
        {
            // Doom is removed from the player only when the dying entity's ID string is among the
            // Doom sources.
            if(((BoolEffectAttribute)player.StatusComponent.EffectAttributes["Doom"]).Sources.Contains(entity.EID.Value.ToString()))
                player.StatusComponent.RemoveLastingEffect("temp_Doom");
        }
        
        // Flesh bond link is removed
        if (entity.StatusComponent.FleshBondProtectedValue > 0)
        {
            // Only the first source key of the protected attribute is read to find the linked
            // entity, which then loses all four flesh bond effects, temporary and permanent.
            var entityLink = EntityID.FromString(((IntEffectAttribute)entity.StatusComponent.EffectAttributes[
                "Flesh bond protected"]).Sources.Keys.ToArray()[0]);

            var entityLinked = _tbeManager.GetEntity(entityLink);
            
            entityLinked.StatusComponent.RemoveLastingEffect("temp_Flesh bond protector");
            entityLinked.StatusComponent.RemoveLastingEffect("temp_Flesh bond");
            
            entityLinked.StatusComponent.RemoveLastingEffect("perma_Flesh bond protector");
            entityLinked.StatusComponent.RemoveLastingEffect("perma_Flesh bond");
        }
        // Flesh bond protector is removed
        if (entity.StatusComponent.FleshBondProtectorValue.Length > 0)
        {
            // For a protector, the first stored value names the protected entity, which loses the
            // same four effects.
            var entityProtector = EntityID.FromString(((StringEffectAttribute)entity.StatusComponent.EffectAttributes[
                "Flesh bond protector"]).GetValues()[0]);

            var entityProtected = _tbeManager.GetEntity(entityProtector);
            
            entityProtected.StatusComponent.RemoveLastingEffect("temp_Flesh bond protector");
            entityProtected.StatusComponent.RemoveLastingEffect("temp_Flesh bond");
            
            entityProtected.StatusComponent.RemoveLastingEffect("perma_Flesh bond protector");
            entityProtected.StatusComponent.RemoveLastingEffect("perma_Flesh bond");
        }
        
        // Soul bound is removed
        if (entity.StatusComponent.SoulBoundValue.Length > 0)
        {
            entity.StatusComponent.RemoveLastingEffect("temp_Soul bound");
            entity.StatusComponent.RemoveLastingEffect("perma_Soul bound");
        }        
        // Soul screened is removed
        if (entity.StatusComponent.SoulBoundValue.Length > 0)
        {
            entity.StatusComponent.RemoveLastingEffect("temp_Soul screened");
            entity.StatusComponent.RemoveLastingEffect("perma_Soul screened");
        }

        // Silent choir is removed
        if (entity.StatusComponent.SilentChoirValue > 0)
        {
            entity.StatusComponent.RemoveLastingEffect("temp_Silent choir");
            entity.StatusComponent.RemoveLastingEffect("perma_Silent choir");
        }
        
        // Remove delayed lasting effects from being triggered after a death
        // Note: Anchor is excluded from this because it's a dependent relationship
        foreach (var actor in _tbeManager.EntitiesInTurnOrder)
        {
            // Skips the dying entity and the player; any other actor whose pending delayed action
            // targets the dying entity is interrupted.
            if (actor.EID == entity.EID) 
                continue;
            
            if (actor.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()) 
                continue;
            
            var delayedAction = actor.Controller.PendingDelayedAction;
            if(delayedAction != null && delayedAction.DelayedSkillTargetEntity == entity)
                actor.Controller.TryInterrupt();
        }

        // Each source key of the aura attribute is removed as a lasting effect; the keys are
        // copied to an array first, so the removals don't enumerate a collection they may change.
        if (entity.StatusComponent.EffectAuraValue != null && entity.StatusComponent.EffectAuraValue.Length > 0)
        {
            var entryKeys = ((StringEffectAttribute)entity.StatusComponent.EffectAttributes[
            "Effect aura"]).Sources.Keys.ToArray();

            foreach (var sourceKey in entryKeys)
                entity.StatusComponent.RemoveLastingEffect(sourceKey);
        }

        // Remove entity from target list of any or more entities as an owner
        if (entity.IsControlled)
        {
            // The pending action is cast to SkillAction, and if it targets an entity, that entity
            // drops this one from its targeted list.
            var pendingAction = (SkillAction) ((TranspositionActor)entity).Controller.GetPendingAction();
            if (pendingAction != null)
                if (pendingAction.DelayedSkillTargetEntity != null)
                    pendingAction.DelayedSkillTargetEntity.StatusComponent.RemoveTargeted(entity);
        }

        // Turning off a technique makes the player summons fleeting
        if (entity.Team == EntityTeams.PLAYER)
        {
            // A fleeting summon of the player team, or a summoned impulse on the selectable-ally
            // team, makes the player interpret a fixed effect, with the player as both
            // participants.
            if (entity.StatusComponent.FleetingValue && entity.StatusComponent.SummonedValue)
            {
                var disableFleetingEffect = _gameDataDb.GetEffectInstance("Summoner_-1");
                _effectInterpreter.InterpretEffect(disableFleetingEffect, player, player, true, false, null, null);
            }
        }
        // Turning off a ward makes the enemy summons fleeting
        else if (entity.Team == EntityTeams.SELECTABLE_ALLY)
        {
            if (entity.StatusComponent.SummonedValue && (entity.Tags & TranspositionEntity.EntityTags.impulse) != 0)
            {
                var disableFleetingEffect = _gameDataDb.GetEffectInstance("Demolitionist_-1");
                _effectInterpreter.InterpretEffect(disableFleetingEffect, player, player, true, false, null, null);
            }
        }

        if (entity.StatusComponent.OppressValue > 0)
        {
            // Every path through this loop breaks, so only the first Oppress source is examined;
            // if it resolves to a living entity, this entity leaves that entity's OppressTargets.
            foreach (var sourceKey in ((IntEffectAttribute)entity.StatusComponent.EffectAttributes[
                "Oppress"]).Sources.Keys)
            {
                var chainer = _tbeManager.GetEntity(EntityID.FromString(sourceKey));
                if (chainer == null)
                {
                    break;
                }

                if (chainer.IsDead)
                {
                    break;
                }

                chainer.StatusComponent.OppressTargets.Remove(entity.EID);
                break;
            }
        }

        if (entity.StatusComponent.OppressTargets.Count > 0)
        {
            // Targets are copied because removing Oppress from a target may change this list; the
            // loop stops at the first missing or dead target and leaves the later ones untouched.
            List<EntityID> newOppressTargets = new List<EntityID>();
            foreach (var victim in entity.StatusComponent.OppressTargets)
            {
                newOppressTargets.Add(victim);
            }

            foreach (var victim in newOppressTargets)
            {
                var target = _tbeManager.GetEntity(victim);
                if (target == null)
                {
                    break;
                }

                if (target.IsDead)
                {
                    break;
                }
                
                target.StatusComponent.RemoveAnyEffect("Oppress");
            }
        }

        if (entity.StatusComponent.HyperEmpathyValue > 0)
        {
            // Same first-source-only handling as for Oppress, applied to Hyper-empathy chains.
            foreach (var sourceKey in ((IntEffectAttribute)entity.StatusComponent.EffectAttributes[
                "Hyper-empathy"]).Sources.Keys)
            {
                var chainer = _tbeManager.GetEntity(EntityID.FromString(sourceKey));
                if (chainer == null)
                {
                    break;
                }

                if (chainer.IsDead)
                {
                    break;
                }

                chainer.StatusComponent.HyperEmpathyTargets.Remove(entity.EID);
                break;
            }
        }

        if (entity.StatusComponent.HyperEmpathyTargets.Count > 0)
        {
            // Same snapshot and early stop as for Oppress targets, removing Hyper-empathy instead.
            List<EntityID> newOppressTargets = new List<EntityID>();
            foreach (var victim in entity.StatusComponent.HyperEmpathyTargets)
            {
                newOppressTargets.Add(victim);
            }

            foreach (var victim in newOppressTargets)
            {
                var target = _tbeManager.GetEntity(victim);
                if (target == null)
                {
                    break;
                }

                if (target.IsDead)
                {
                    break;
                }
                
                target.StatusComponent.RemoveAnyEffect("Hyper-empathy");
            }
        }   
        
        // Remove Provoke from all enemies who were taunted by entity
        if (entity.StatusComponent.ProvokeValue)
        {
            // Every taunted entity in turn order whose Taunted sources contain this entity's ID
            // loses its Taunt effect.
            var taunteds = _tbeManager.EntitiesInTurnOrder.Where(x => x.StatusComponent.TauntedValue).ToList();
            foreach (var provoker in taunteds)
            {
                if (provoker == null) continue;
                if (provoker.IsDead) continue;
                if (((BoolEffectAttribute)provoker.StatusComponent.EffectAttributes[
                    "Taunted"]).Sources.Contains(entity.EID.Value.ToString()))
                {
                    provoker.StatusComponent.RemoveAnyEffect("Taunt");
                }
            }
        }
    
        // Update current adrenaline stacks of player
        if (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().TryGetAttribute("Has patience")?.CurrentValue > 0)
        {
            // Runs last, after every removal above has been applied.
            _effectInterpreter.UpdatePatienceStacks();
        }    
    }

    /// <summary>
    /// Calls MultiplyModifierBy on the skill's effects with the entity's OnDeathEffectPowerMult.
    /// Damage-style effects have two modifier positions multiplied, afflictions two other
    /// positions, and Shriek one; all other effects are left unchanged. A null skill is ignored.
    /// </summary>
    private void ApplySkillOnDeathMultiplier(Skill skill, TranspositionEntity entity)
    {
        if (skill == null)
            return;
        
        // On death lasting effect 1 turn duration attributes are applied on skills
        foreach (var effect in skill.Effects)
        {
            // Deal damage attributes
            if (effect.MethodName == "Instant damage" ||
                effect.MethodName == "Blood burst" ||
                effect.MethodName == "Instant lifesteal" ||
                effect.MethodName == "Shield bash")
            {
                effect.MultiplyModifierBy(entity.StatusComponent.OnDeathEffectPowerMult, new Vector2Int(0, 0));
                effect.MultiplyModifierBy(entity.StatusComponent.OnDeathEffectPowerMult, new Vector2Int(0, 1));
            }
            // Afflictions attributes
            else if (Effect.IsAffliction(effect.MethodName))
            {
                effect.MultiplyModifierBy(entity.StatusComponent.OnDeathEffectPowerMult, new Vector2Int(3, 0));
                effect.MultiplyModifierBy(entity.StatusComponent.OnDeathEffectPowerMult, new Vector2Int(3, 1));
            }
            // Shriek attributes
            else if (effect.MethodName == "Shriek")
            {
                effect.MultiplyModifierBy(entity.StatusComponent.OnDeathEffectPowerMult, new Vector2Int(2, 0));
            }
        }
    }

    /// <summary>
    /// Applies player-side attributes set off by a death, in this order: effects carried by lasting
    /// effects on a dying controlled enemy, a mark AP restore, the spreading of player afflictions,
    /// totem HP loss and ally burst for player-team deaths, and AP restore for ally actors. Each
    /// spread or burst is cast and waited on before the next step.
    /// </summary>
    private IEnumerator ApplyOnDeathPlayerAttributes(TranspositionEntity entity, bool ignoreOnDeathSkill)
    {
        var playerActor = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();

        if (entity.Team == EntityTeams.ENEMY && entity.IsControlled)
        {
            // refresh player status, enemies with lasting effects are capable of applying methods on death that target remains
            var keys = entity.StatusComponent.ActiveLastingEffects.Keys.ToArray();
            // Keys are snapshotted and rechecked on each pass because the loop yields while a
            // spread action runs, and the lasting effects may change meanwhile.
            foreach (var key in keys)
            {
                if (entity.StatusComponent.ActiveLastingEffects.ContainsKey(key))
                {
                    var package = entity.StatusComponent.ActiveLastingEffects[key];
                    
                    var spreadEffects = new List<Effect>();
                    bool reduceCds = false;
                    // Only negative lasting effects qualify. One with the spread attribute is
                    // cloned and retargeted to FOE, and one with the reduce attribute flags a
                    // cooldown cut.
                    if (Effect.IsNegativeEffect(package.Parameters.Effect.MethodName))
                    {
                        // Negative lasting effect spread on death attribute
                        if (package.Parameters.Effect.HasAttribute("Negative lasting effect spread on death"))
                        {
                            var clonedEffect = package.Parameters.Effect.Clone();
                            clonedEffect.SetTargetType(EffectTargetType.FOE);
                            spreadEffects.Add(clonedEffect);
                        }
                        
                        // Negative lasting effect reduce cd on death attribute
                        if (package.Parameters.Effect.HasAttribute("Negative lasting effect reduce cd on death"))
                        {
                            reduceCds = true;
                        }
                    }

                    if (!Mitevel.Collections.CollectionsUtility.NullOrEmpty(spreadEffects))
                    {
                        // The spread is cast by the player at the dead entity's position, as one
                        // action per qualifying lasting effect.
                        var spreadSkill = _gameDataDb.GetSkillInstance("SpreadAfflictions_Explode");
                        spreadSkill.OverrideEffects(spreadEffects); // This overrides the effect in the skill
                        var spreadAction = _actionBuilder.ReturnAction(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity(), 99, entity.Position, entity.Position, spreadSkill, false, false, true) as SkillAction;

                        var interpretedAction = false;

                        _actionInterpreter.ExecuteAction(spreadAction, 0, () => { interpretedAction = true; });

                        yield return new WaitUntil(() => interpretedAction);                        
                    }

                    // Reduce random skill cooldowns on death
                    if (reduceCds)
                    {
                        // Each player skill's cooldown drops by 1, once per lasting effect that
                        // carries the reduce attribute.
                        playerActor.GetSkills().ForEach(x => x.DecreaseCooldownBy(1));
                    }
                }
            }
            // Mark restore ap on death
            if (!_tbeManager.IsOutOfCombat && _tbeManager.IsEntityInTurn(playerActor) && entity.StatusComponent.MarkValue)
            {
                // Requires combat, the player's turn and a Mark whose applied effect has the
                // restore attribute; the AP restored is that attribute value minus 100, so 102
                // restores 2.
                if (entity.StatusComponent.GetAppliedLastingEffect("Mark")?.HasAttribute("Restore x ap on marked kill") == true)
                {
                    _effectInterpreter.RestoreApGeneric(entity.StatusComponent.GetAppliedLastingEffect("Mark").EffectApplicationAttributes.GetEffectAttribute("Restore x ap on marked kill") - 100, playerActor);
                }
            }
        }
        
        // Apply player affliction attributes
        if (entity.Team == EntityTeams.ENEMY && entity.IsControlled)
        {
            // Enemies spread player afflictions on death attribute
            if (playerActor.TryGetAttribute("Enemies spread afflictions on death")?.CurrentValue > 0)
            {
                // Unlike the pass above, this one keeps only a fixed set of affliction method
                // names, clones them with FOE targeting and casts them together as a single spread
                // action.
                var afflictionEffects = new List<Effect>();
                foreach (var package in entity.StatusComponent.ActiveLastingEffects.Values)
                {
                    switch (package.Parameters.Effect.MethodName)
                    {
                        case "Poison":
                        case "Toxic":
                        case "Bleed":
                        case "Fracture":
                        case "Oppress":
                        case "Hyper-empathy":
                            var clonedEffect = package.Parameters.Effect.Clone();
                            clonedEffect.SetTargetType(EffectTargetType.FOE);
                            afflictionEffects.Add(clonedEffect);
                            break;
                    }
                }

                if (!Mitevel.Collections.CollectionsUtility.NullOrEmpty(afflictionEffects))
                {
                    var spreadSkill = _gameDataDb.GetSkillInstance("SpreadAfflictions_Explode");
                    spreadSkill.OverrideEffects(afflictionEffects); // This overrides the effect in the skill
                    var spreadAction = _actionBuilder.ReturnAction(Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity(), 99, entity.Position, entity.Position, spreadSkill, false, false, true) as SkillAction;

                    var interpretedAction = false;

                    _actionInterpreter.ExecuteAction(spreadAction, 0, () => { interpretedAction = true; });

                    yield return new WaitUntil(() => interpretedAction);     
                }
            }
        }
        // Apply ally attributes
        if (entity.Team == EntityTeams.PLAYER)
        {
            // Growth totem hp damage to owner on death attribute
            if (entity.IsControlled && (entity.Tags & TranspositionEntity.EntityTags.immobile) != 0)
            {
                // A missing attribute counts as 0, which skips the damage.
                var hpLossPct = playerActor.TryGetAttribute("Totem hp % lost on death")?.CurrentValue ?? 0;
                if (hpLossPct > 0)
                {
                    // The damage is a percentage of the totem's own max HP: max HP 80 at 25 gives
                    // RoundToInt(20) = 20.
                    var effectHpDamage = new Modifier("Hp", (long)Mathf.RoundToInt(entity.GetAttribute("Hp").MaxValue * hpLossPct * 0.01f));
                    var effectDmgTypeHpDamage = new Modifier("Dmg type", (long)DamageType.pure); // true damage type so that sv cant lscc
                    var damageEffectType = new Effect(EffectType.Instant, EffectAlignment.Offense, "Damage",
                        "Instant damage", EffectTargetType.ALLY, new Modifier[] { effectHpDamage, effectDmgTypeHpDamage },
                        0, false, false, new Modifier[0], new Modifier[0], new Modifier[0], new EffectApplicationAttributes(), "", false, false, false, false);

                    _effectInterpreter.InterpretEffect(damageEffectType, entity, playerActor);
                }
            }

            // Ally burst on death attributes
            if (!ignoreOnDeathSkill)
                yield return CoroutineManager.Instance.CallCoroutine(CastAllyBurstOnDeath(playerActor, entity));
        }

        // Restored ap on any kill attribute
        if (entity.EID != playerActor.EID && (entity.Tags & TranspositionEntity.EntityTags.memory) == 0 &&
        (entity.Tags & TranspositionEntity.EntityTags.chest) == 0 && (entity.Tags & TranspositionEntity.EntityTags.impulse) == 0)
        {
            // Player, memory, chest and impulse deaths are excluded; the value is truncated to
            // int, and each ally actor gets that much AP.
            var apRestore = (int)(playerActor.TryGetAttribute("Restored ap on any kill")?.CurrentValue ?? 0);
            if (apRestore > 0)
            {
                var allyActors = _tbeManager.GetAllyActors();
                for (var i = 0; i < allyActors.Count; i++)
                {
                    _effectInterpreter.RestoreApGeneric(apRestore, allyActors[i]);
                }
            }
        }
    }

    /// <summary>
    /// Casts an explosion from the dying entity's tile whose damage is a percentage of that
    /// entity's max HP, set by the given actor's burst attribute. The player branch of KillEntity
    /// passes the player as both arguments. Without the attribute it only yields once.
    /// </summary>
    private IEnumerator CastAllyBurstOnDeath(TranspositionActor playerActor, TranspositionEntity entity)
    {
        // Ally burst on death attribute
        var allyBurst = (int)(playerActor.TryGetAttribute("Ally max hp burst on death")?.CurrentValue ?? 0);
        if (allyBurst > 0)
        {
            var onDeathBurstEffectParent = _gameDataDb.GetSkillInstance("AlliesBurstOnDeath_Explode");
            // Example: a dying ally with max HP 200 and a burst value of 25 deals 50 damage.
            var effectBurstHpDamage = new Modifier("Hp", (long)Mathf.RoundToInt(entity.GetAttribute("Hp").MaxValue * allyBurst * 0.01f));
            var effectDmgTypeHpDamage = new Modifier("Dmg type", (long)DamageType.pure); // true damage type so that sv cant lscc
            var effectCustomHpDamage = new Modifier("Custom", (long)CustomDamageType.ally_burst_on_death); // Mark as burst of ally death
            // Friendly fire widens the target type from FOE to ALLY | FOE.
            var allyFF = (playerActor.TryGetAttribute("Friendly fire")?.CurrentValue ?? 0) > 0;
            var onDeathBurstEffectType = new Effect(EffectType.Instant, EffectAlignment.Offense, "Damage", 
            "Instant damage", allyFF ? EffectTargetType.ALLY | EffectTargetType.FOE : EffectTargetType.FOE, 
            new Modifier[] { effectBurstHpDamage, effectDmgTypeHpDamage, effectCustomHpDamage},
            0, false, false, new Modifier[0], new Modifier[0], new Modifier[0], new EffectApplicationAttributes(), "", false, false, false, false);

            // The template skill's effects are replaced by this single damage effect before the
            // action is built.
            onDeathBurstEffectParent.OverrideEffects(new List<Effect> { onDeathBurstEffectType });

            var burstAction = _actionBuilder.ReturnAction(entity, 99, entity.Position, entity.Position, onDeathBurstEffectParent, true, false, true) as SkillAction;

            var interpretedAction = false;

            _actionInterpreter.ExecuteAction(burstAction, 0, () =>
            {
                interpretedAction = true;
            });

            yield return new WaitUntil(() => interpretedAction);
        }
        else
        {
            // Yielding null keeps the coroutine shape, so a caller waiting on it resumes on the
            // next frame.
            yield return null;
        }
    }

    /// <summary>
    /// Each living ally actor interprets the instability effect on itself; the effect is fetched
    /// once and shared across the loop.
    /// </summary>
    private void AddInstabilityOnAllyDeath()
    {
        var allies = _tbeManager.GetAllyActors().Where(x => !x.IsDead).ToList();
        var instabilityEffect = _gameDataDb.GetEffectInstance("Instability stack up");
        foreach (var ally in allies)
        {
            WLog.Log("Adding instability to ally entity " + ally.Id + "_" + ally.EID.Value, WLog.LogLevel.fundamental);
            _effectInterpreter.InterpretEffect(instabilityEffect, ally, ally);
        }
    }

    /// <summary>
    /// Single callback slot: a later Attach replaces the earlier observer.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        this.callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        // Clears the slot whichever observer is passed.
        this.callbackObserver = null;
    }

    /// <summary>
    /// With no observer attached, the callback is never invoked, so callers that wait on it, such
    /// as the DEATH checks in KillEntityRoutine, rely on an observer being attached.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
            return;
        callbackObserver.Update(tag, subject, callback);
    }
    
    public void Attach(IObserver observer)
    {
        if (observers == null)
        {
            observers = new List<IObserver>();
        }
        
        // The same observer can be added more than once and is then notified once per entry.
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    /// <summary>
    /// Observers are notified in attach order; the only tag this class sends is "Entity died".
    /// </summary>
    public void Notify(string tag, object obj)
    {
        foreach (var observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
}

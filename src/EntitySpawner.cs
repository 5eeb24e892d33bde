/*
 * Spawns entities into an encounter. Both public summon methods set IsSpawningEntity and start
 * SummonEntitiesRoutine. The routine places each entity on the grid, assigns its team and
 * controller, scales its power, loads and instantiates the visuals, and registers the entity with
 * the animation, encounter and UI systems. It then applies passives, auras, instability stacks and
 * copied status, plays spawn feedback through the single attached callback observer, and runs
 * first-encounter intros. Entities are handled one at a time in list order, and the routine can
 * pause the encounter while waiting on dying entities and observer callbacks. Initialize must run
 * before any summon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

public class EntitySpawner : ICallbackSubject
{
    /// <summary>
    /// Set by both summon methods. Cleared at the end of SummonEntitiesRoutine, after every entity
    /// in its list is processed and just before the caller's callback runs.
    /// </summary>
    public bool IsSpawningEntity { get; private set; }

    //---------------------------------OBSERVER/OBSERVED-------------------------------------//
    private ICallbackObserver callbackObserver;
    /// <summary>
    /// Passed to each AI controller built for controlled entities.
    /// </summary>
    private AVEOScriptableObject _aveoSo;

    //---------------------------------DEPENDENCIES------------------------------------------//
    private EntityPositioningManager _positioningManager;
    private AudioVisualEventOrchestrator _aveOrchestrator;
    private EntityInstantiator _entityInstantiator;

    private AnimationManager _animationManager;
    private TurnBasedEncounterManager _tbeManager;
    private ActionBuilder _actionBuilder;
    private ActionInterpreter _actionInterpreter;
    private AIDecisionManager _aiDecisionManager;
    private DeathManager _deathManager;
    private EntityMovementManager _movementManager;
    private UIManager _uiManager;
    private GameState _gameState;
    private ProceduralGenerationScriptableObject _proceduralGenerationSO;
    private GameDataDatabase _gameDataDb;
    private RoomReinforcementManager _reinforcementManager;
    private EffectInterpreter _effectInterpreter;
    private MapManager _mapManager;
    private PatientStabilityManager _patientStabilityManager;
    private TransposerLogManager _transposerLogManager;
    private GridFunctions _gridFunctions;

    //---------------------------------VARIABLES------------------------------------------//
    private List<string> nonReplicatableEffects;

    public void Initialize(EntityPositioningManager positioningManager,
        AudioVisualEventOrchestrator aveOrchestrator, EntityInstantiator entityInstantiator,
        AnimationManager animationManager, TurnBasedEncounterManager tbeManager,
        ActionBuilder actionBuilder, ActionInterpreter actionInterpreter,
        AIDecisionManager aiDecisionManager, DeathManager deathManager, EntityMovementManager movementManager,
        UIManager uiManager, GameState gameState, ProceduralGenerationScriptableObject proceduralGenerationSO,
        GameDataDatabase gameDataDb, RoomReinforcementManager reinforcementManager, EffectInterpreter effectInterpreter,
        MapManager mapManager, AVEOScriptableObject aveoSo, PatientStabilityManager patientStabilityManager,
        TransposerLogManager transposerLogManager, GridFunctions gridFunctions)
    {
        _positioningManager = positioningManager;
        _aveOrchestrator = aveOrchestrator;
        _entityInstantiator = entityInstantiator;
        _animationManager = animationManager;
        _tbeManager = tbeManager;
        _actionBuilder = actionBuilder;
        _actionInterpreter = actionInterpreter;
        _aiDecisionManager = aiDecisionManager;
        _deathManager = deathManager;
        _movementManager = movementManager;
        _uiManager = uiManager;
        _gameState = gameState;
        _proceduralGenerationSO = proceduralGenerationSO;
        _gameDataDb = gameDataDb;
        _reinforcementManager = reinforcementManager;
        _effectInterpreter = effectInterpreter;
        _mapManager = mapManager;
        _aveoSo = aveoSo;
        _patientStabilityManager = patientStabilityManager;
        _transposerLogManager = transposerLogManager;
        _gridFunctions = gridFunctions;
        
        // Effect method names that are never copied when replicating an entity's status. They are
        // matched against Effect.MethodName in the replication step.
        nonReplicatableEffects = new List<string>()
        {
            "Flesh bond",
            "Flesh bond protector",
            "Doom",
            "Doomcaster",
            "Soul screened",
            "Force field",
            "Fiery ground",
            "Molten ground",
            "Haze",
            "Thick haze",
            "Instability stack up",
            "Instability"
        };
    }

    //---------------------------------ENTITY SPAWNING AND DESTRUCTION-----------------------//

    public void SummonEntities(List<TranspositionEntity> entities,
        int team, bool waitForFeedback = false, bool isSummoned = false, TranspositionEntity replicatedEntity = null, Action callback = null)
    {
        IsSpawningEntity = true;
        // Spawn feedback is never silent on this path, and the optional replicatedEntity marks the
        // list as copies of that entity.
        CoroutineManager.Instance.CallCoroutine(SummonEntitiesRoutine(entities, team, waitForFeedback,
            isSummoned, replicatedEntity, false, callback));
    }

    /// <summary>
    /// Builds an actor or a plain entity from the database by id, then spawns it as a summon that
    /// is never replicated and does not wait for feedback. The entity is returned at once, while
    /// the coroutine is still placing it, so its spawn-in-progress flag stays true until the
    /// routine finishes that entity.
    /// </summary>
    public TranspositionEntity SummonSpecialEntity(string id, int team, bool isActor, Position2D pos, bool silentSpawn = false,
        Action callback = null)
    {
        IsSpawningEntity = true;
        TranspositionEntity summonedEntity = isActor
            ? _gameDataDb.GetActorInstance(id)
            : _gameDataDb.GetEntityInstance(id);

        summonedEntity.StatusComponent.SetIsSpawnInProgress(true);
        summonedEntity.SetPosition(pos);
        WLog.Log("SummonSpecialEntity " + id, WLog.LogLevel.fundamental);

        CoroutineManager.Instance.CallCoroutine(SummonEntitiesRoutine(new List<TranspositionEntity>() {summonedEntity},
            team, false, true, null, silentSpawn, callback));
        return summonedEntity;
    }

    private IEnumerator SummonEntitiesRoutine(List<TranspositionEntity> entities,
        int team, bool waitForFeedback, bool isSummoned, TranspositionEntity replicatedEntity,
        bool silentSpawn, Action callback)
    {
        // Nothing is placed until no entity is dying.
        yield return new WaitUntil(()=> !_deathManager.IsEntityDying);
        
        // Without an initialized game state there is no map difficulty, so tier T0 is used.
        Tier scale = _gameState.isInitialized
            ? _proceduralGenerationSO.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore)
            : Tier.T0;

        for (int i = 0; i < entities.Count; i++)
        {
            TranspositionEntity entity = entities[i];
            // If the requested tile already holds a real entity, the newcomer moves to the closest
            // empty tile before being registered on the grid.
            if (_gridFunctions.GetTileHeldEntity(entity.Position).IsReal())
                entity.SetPosition(_gridFunctions.ReturnEmptyTileClosestToPos(entity.Position));

            _positioningManager.MoveEntity(entity, entity.Position, true);
            entity.StatusComponent.Attach(_aveOrchestrator);

            if (entity.IsControlled)
            {
                entity.SetTeam(team);
                TranspositionActor transpositionActor = (TranspositionActor)entity;
                AIEntityController aiEntityController =
                    new AIEntityController(_tbeManager, _actionBuilder, _actionInterpreter,
                        transpositionActor, _aiDecisionManager, _deathManager, _reinforcementManager, _aveoSo);
                aiEntityController.Attach(_aveOrchestrator);
                transpositionActor.SetController(aiEntityController);
                transpositionActor.SetActorDependencies(_effectInterpreter, _gameDataDb);
                // Initiative is scaled by quality plus one. For example, a current initiative of
                // 10 with a quality cast to 2 becomes 10 × 3 = 30.
                transpositionActor.SetAttribute("Initiative",
                    (int)transpositionActor.GetAttribute("Initiative").CurrentValue * ((int)transpositionActor.Quality + 1),
                    false);
            }
            else if (entity.Tags.HasFlag(TranspositionEntity.EntityTags.memory) ||
                     entity.Tags.HasFlag(TranspositionEntity.EntityTags.impulse))
            {
                // Uncontrolled entities tagged memory or impulse always get team 2, whatever team
                // was requested.
                entity.SetTeam(2);
            }
            else
            {
                entity.SetTeam(team);
            }

            // Room passives are added only to controlled team-1 summons that are not replicated.
            // Replicated summons copy the source's status further down instead.
            if (isSummoned && team == 1 && entity.IsControlled)
            {
                MapRoom currentRoom = _mapManager.GetCurrentRoom();
                if (entity.PassiveEffects == null)
                    entity.PassiveEffects = new List<string>();

                if (replicatedEntity == null)
                { //If entity is a summon and is not replicated, abide by room passive policy
                    foreach (string roomPassive in currentRoom.RoomEntityPassives)
                    {
                        entity.PassiveEffects.Add(roomPassive);
                    }
                }
            }

            // Power scaling applies only to non-replicated summons and only when the game state is
            // initialized, so copies keep the source's level.
            if (_gameState.isInitialized & isSummoned && replicatedEntity == null)
            {
                _proceduralGenerationSO.ApplyPowerLevelToEntity(entity, scale, _gameState.transpositionData.patient.IsUnique,
                    _gameState, _gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel);
            }
        }

        // Every entity in the list is loaded and instantiated before any of them is registered or
        // gets feedback, and their transforms are handed to the isometric world.
        yield return CoroutineManager.Instance.StartCoroutine(_entityInstantiator.LoadEntities(entities));
        Dictionary<EntityID, Transform> entitiesAndTransforms = _entityInstantiator.InstantiateEntities(entities);

        foreach (EntityID eid in entitiesAndTransforms.Keys)
        {
            IsometricWorldManager.Instance.AddEntity(eid, entitiesAndTransforms[eid]);
        }
        
        // This single effect instance is reused for every instability stack on every entity below.
        Effect instabilityStacksUp = _gameDataDb.GetEffectInstance("Instability stack up");
        List<TranspositionEntity> allEntities = _tbeManager.GetAllEntities();
        bool outOfCombatMimic = false;

        foreach (TranspositionEntity entity in entities)
        {
            // A controlled team-1 entity spawned outside combat starts combat. The encounter
            // leaves its out-of-combat state, pauses and raises patient attention. waitForFeedback
            // stays true for this entity and every later one in the list, and outOfCombatMimic
            // makes this entity unpause and advance the turn at the end of its iteration.
            if (entity.Team == 1 && entity.IsControlled && _tbeManager.IsOutOfCombat)
            {
                waitForFeedback = true;
                _tbeManager.SetIsOutOfCombat(false);
                _tbeManager.SetPaused(true);
                TranspositionPatientState.Instance.SetAttentionLevel(PatientAttention.Aware);

                outOfCombatMimic = true;
            }
            
            if (entity.IsControlled)
                _uiManager.CreateEntityWidget(entity);
            
            _animationManager.AddEntity(entity);
            _tbeManager.AddEntity(entity);
            
            //Simulate Passives for summons
            if (entity.PassiveEffects != null)
            {
                foreach (string effectName in entity.PassiveEffects)
                {
                    Effect effect = _gameDataDb.GetEffectInstance(effectName);
                    // Passives whose name lacks "Fleeting" and that have no on-ending modifiers
                    // become permanent passives with a duration of -1. Others keep their own
                    // duration. All of them are cast by the default enemy-team caster.
                    if (!effectName.Contains("Fleeting") && effect.OnEndingModifiers.NullOrEmpty())
                    {
                        effect.SetDuration(-1);
                        effect.SetIsPassive(true);
                    }
                    _effectInterpreter.InterpretEffect(effect, _effectInterpreter.defaultEffectCasterEnemyTeam,
                        entity);
                }
            }
            
            _movementManager.TeleportEntity(entity, entity.Position);

            if (entity.IsControlled && entity.Team == 1)
            {
                // Applies one instability stack per current instability level to controlled team-1
                // entities. For example, level 3 applies the effect three times.
                for (int i = 0; i < _patientStabilityManager.CurrentInstabilitylevel; i++)
                {
                    _effectInterpreter.InterpretEffect(instabilityStacksUp,
                        _effectInterpreter.defaultEffectCasterEnemyTeam, entity, false, false);
                }
            }
            
            
            // Handle if entity has effect aura and is near any other entity
            foreach (TranspositionEntity otherEntity in allEntities)
            {
                if (!otherEntity.StatusComponent.EffectAuraValue.NullOrEmpty())
                {
                    foreach (string auraEffect in otherEntity.StatusComponent.EffectAuraValue)
                    {
                        // Aura entries are read as "effectName;range". Entries with fewer than two
                        // parts, or with a range that is not an integer, are skipped. For example,
                        // "Haze;2" applies Haze when the aura check passes for range 2.
                        string[] splitValues = auraEffect.Split(';');
                        if (splitValues.Length >= 2 && int.TryParse(splitValues[1], out int range))
                        {
                            if (_effectInterpreter.IsEntityAuraAffected(range, otherEntity, entity))
                            {
                                Effect effect = _gameDataDb.GetEffectInstance(splitValues[0]);
                                effect.SetIsAura(true);
                                effect.SetDuration(-1);
                                // The aura's holder is the caster, so the effect leaves the
                                // entity when the holder's aura ends.
                                _effectInterpreter.InterpretEffect(effect, otherEntity, entity, false, false);
                            }
                        }
                    }
                }
            }
            
            
            // Copies the source's lasting effects onto the new entity, with the new entity as its
            // own caster. Effects tagged with "tile_" and names in the exclusion list are skipped.
            if (replicatedEntity != null)
            {
                // Rehash (replicate) its status
                foreach (EffectPackage effectPackage in replicatedEntity.StatusComponent.ActiveLastingEffects.Values)
                {
                    Effect effect = effectPackage.Parameters.Effect;
                    // Skip if is floor effect, or on exception list
                    if (!effect.Tag.Contains("tile_") && !nonReplicatableEffects.Contains(effect.MethodName))
                        _effectInterpreter.InterpretEffect(effect, entity, entity, false, true);
                }
                //Specific replications
                //Replicate shield --> Only shield hard set as of now
                Mitevel.Attribute shieldAttribute = replicatedEntity.GetAttribute("Shield");
                // Shield is the only attribute copied by hand. It is set to the source's max twice
                // (flag true, then false), the health widget is refreshed, and then the source's
                // current value is applied. For example, a source with 5 of 8 shield goes to 8, 8,
                // refresh, then 5.
                if (shieldAttribute.CurrentValue > 0)
                {
                    // This way UI is not thrown off I think
                    entity.SetAttribute("Shield", shieldAttribute.MaxValue, true, false, false);
                    entity.SetAttribute("Shield", shieldAttribute.MaxValue, false, false, false);
                    _uiManager.UpdateHealthWidget(entity, false);
                    entity.SetAttribute("Shield", shieldAttribute.CurrentValue, false, false, false);
                    
                }

                _uiManager.UpdateEffectsWidget(entity, true);
            }

            if (entity.StatusComponent.ScrambledValue)
            {
                _uiManager.SetWidgetsScrambled(entity, true);
            }

            // Team-0 entities run the detection-range check. Controlled team-1 entities also run
            // the isolation check.
            if (entity.Team == 0) // Detecting enemy coming in
                _movementManager.CheckWhetherAllyHasEnteredADetectionRange(entity, entity.Position);

            else if (entity.Team == 1 && entity.IsControlled) // Detecting ally coming in
            {
                _movementManager.CheckWhetherAllyHasEnteredADetectionRange(entity, entity.Position);
                _movementManager.CheckWhetherAlliesAreIsolated(entity);
            }

            bool isFeedbackDone = false;
            // triggerCameraMovement mirrors waitForFeedback. The blocking wait depends on an
            // attached observer invoking the callback, because CallbackNotify returns without
            // calling back when none is attached.
            if (waitForFeedback)
            {
                CallbackNotify(AudioVisualEventOrchestrator.SPAWN_ENTITY,
                    new EntitySpawnParameters(entity, true, silentSpawn),
                    () => isFeedbackDone = true);
                yield return new WaitUntil(() => isFeedbackDone && !_deathManager.IsEntityDying);
            }
            else
            {
                CallbackNotify(AudioVisualEventOrchestrator.SPAWN_ENTITY,
                    new EntitySpawnParameters(entity, false, silentSpawn), null);
            }

            // Auto-casts run right after spawn feedback. Each one is built from the entity's
            // position toward the stored target position and executed at once.
            if (entity.StatusComponent.AutoCastsOnSpawn != null)
            {
                foreach (SkillPositionPair skillPositionPair in entity.StatusComponent.AutoCastsOnSpawn)
                {
                    Skill autoCastSkill = _gameDataDb.GetSkillInstance(skillPositionPair.skillId);
                    SkillAction autoCast = (SkillAction)_actionBuilder.ReturnAction(entity, 0, entity.Position,
                        skillPositionPair.targetPos, autoCastSkill);
                    _actionInterpreter.ExecuteAction(autoCast);
                }
            }

            // A non-empty SharedId is used in place of Id, so entities sharing it count as one
            // creature in encounter tracking.
            string finalEntityId = string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId;
            if (_gameState.isInitialized && _gameState.progressionState != null)
            {
                // On a first compatible encounter, the creature is recorded and logged. The
                // encounter pauses until no entity is dying or being destroyed, and unpauses only
                // after the observer reports the intro finished.
                if (_gameState.progressionState.IsEntityIntroCompatible(entity) &&
                    _gameState.progressionState.IsFirstTimeEncounteringCreature(finalEntityId))
                {
                    _gameState.progressionState.AddCreatureEncounter(finalEntityId);
                    
                    _transposerLogManager.Notify("Entity first encounter", entity);
                    
                    _tbeManager.SetPaused(true);
                    yield return new WaitUntil(() => !_deathManager.IsEntityDying &&
                                                     !_deathManager.IsEntityBeingDestroyed);
                    bool isEntityIntroDone = false;

                    CallbackNotify(AudioVisualEventOrchestrator.ENTITY_FIRST_ENCOUNTER, entity,
                        () => isEntityIntroDone = true);
                    yield return new WaitUntil(() => isEntityIntroDone);

                    _tbeManager.SetPaused(false);
                }
                else if (entity.IsControlled)
                {
                    //Log attacking instance
                    if (_gameState.progressionState.IsFirstTimeEncounteringCreature(finalEntityId))
                    {
                        _transposerLogManager.Notify("Entity first encounter", entity);
                    }
                    _gameState.progressionState.AddCreatureEncounter(finalEntityId);
                }
            }
            
            // The spawn flag clears only after feedback, auto-casts and any intro have completed
            // for this entity.
            entity.StatusComponent.SetIsSpawnInProgress(false);

            // outOfCombatMimic is reset once used, so only the entity that started combat
            // unpauses and advances the turn.
            if (outOfCombatMimic)
            {
                outOfCombatMimic = false;
                _tbeManager.SetPaused(false);
                // The turn advances only after this entity's feedback, auto-casts and intro are
                // done.
                _tbeManager.ProceedToNextTurn();
            }

            WLog.Log("Finished spawning entity " + entity.Name + "_" + entity.EID.Value +
                     " at time " + Time.time, WLog.LogLevel.verbose);
        }

        // Runs once the whole list is processed, then refreshes portraits and invokes the optional
        // callback.
        IsSpawningEntity = false;
        _uiManager.UpdatePortraits();
        callback?.Invoke();
    }

    //---------------------------------NOTIFY COUNTERPART BUT WITH CALLBACKS-----------------//
    public void Attach(ICallbackObserver observer)
    {
        // Only one observer is held, so attaching replaces any previous one.
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        // The argument is not compared, so any attached observer is removed.
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
            return;
        callbackObserver.Update(tag, subject, callback);
    }
}

/// <summary>
/// Payload sent with SPAWN_ENTITY notifications. It carries the spawned entity, the camera flag
/// taken from waitForFeedback, and the silent-spawn flag.
/// </summary>
public class EntitySpawnParameters
{
    public TranspositionEntity entity;
    public bool triggerCameraMovement;
    public bool silentSpawn;

    public EntitySpawnParameters(TranspositionEntity entity, bool triggerCameraMovement, bool silentSpawn)
    {
        this.entity = entity;
        this.triggerCameraMovement = triggerCameraMovement;
        this.silentSpawn = silentSpawn;
    }

    /// <summary>
    /// Leaves entity null and both flags false.
    /// </summary>
    public EntitySpawnParameters()
    {
    }
}

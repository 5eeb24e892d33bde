using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.TurnBasedEncounter;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Executes the actions that the controllers, interactions, deaths and effects hand it: a move
    /// spends its AP and is walked by the audio-visual layer through the movement manager, a skill
    /// is paid for and its effects are interpreted when the cast lands, an interaction is resolved
    /// by the interaction interpreter. The callback runs once the action is over. It is also a
    /// callback subject with a single observer slot, the audio-visual orchestrator, which plays
    /// each action and calls back.
    /// </summary>
    public class ActionInterpreter : IActionInterpreter
    {
        private ICallbackObserver callbackObserver;

        private TurnBasedEncounterManager _tbeManager;
        private EffectInterpreter _effectInterpreter;
        private InteractionInterpreter _interactionInterpreter;
        private GridFunctions _gridFunctions;
        private PatientStabilityManager _patientStabilityManager;
        private CombatLog _combatLog;

        public ActionInterpreter(TurnBasedEncounterManager tbeManager, EffectInterpreter effectInterpreter, GridFunctions gridFunctions,
            PatientStabilityManager patientStabilityManager, CombatLog combatLog)
        {
            _tbeManager = tbeManager;
            _effectInterpreter = effectInterpreter;
            _gridFunctions = gridFunctions;
            _patientStabilityManager = patientStabilityManager;
            _combatLog = combatLog;
        }

        /// <summary>
        /// The interaction interpreter is built with this interpreter, so it is handed over
        /// afterwards.
        /// </summary>
        public void Initialize(InteractionInterpreter interactionInterpreter)
        {
            _interactionInterpreter = interactionInterpreter;
        }

        #region Targeting
        /// <summary>
        /// Whether an effect cast by the caster takes on the entity, by the effect's target type:
        /// SELF or CASTER for the caster itself, ALLY for its own team, FOE for any other team.
        /// </summary>
        public static bool IsEntityAffected(Effect effect, TranspositionEntity entity, TranspositionEntity caster)
        {
            if (effect == null || entity == null)
            {
                return false;
            }

            EffectTargetType targetType = effect.TargetType;

            if (caster == null)
            {
                return (targetType & (EffectTargetType.ALLY | EffectTargetType.FOE)) != 0;
            }

            if (entity.EID == caster.EID)
            {
                return (targetType & (EffectTargetType.SELF | EffectTargetType.CASTER)) != 0;
            }

            return entity.Team == caster.Team ? (targetType & EffectTargetType.ALLY) != 0 : (targetType & EffectTargetType.FOE) != 0;
        }
        #endregion

        #region Execution
        /// <summary>
        /// apSpent is what the action costs its caster: a move's AP are spent here, while the
        /// controllers pay a skill's or an interaction's AP before asking for it. -1 (out of
        /// combat) and 0 spend nothing. isDelayed announces a skill that goes off on a later turn
        /// instead of casting it.
        /// </summary>
        public void ExecuteAction(Action action, int apSpent = 0, System.Action callback = null, bool isDelayed = false)
        {
            if (action == null)
            {
                callback?.Invoke();
                return;
            }

            if (action.GetType() == typeof(MovementAction))
            {
                ExecuteMovementAction((MovementAction)action, apSpent, callback);
            }
            else if (action.GetType() == typeof(SkillAction))
            {
                ExecuteSkillAction((SkillAction)action, callback, isDelayed);
            }
            else if (action.GetType() == typeof(InteractionAction))
            {
                ExecuteInteractionAction((InteractionAction)action, callback);
            }
            else
            {
                WLog.LogError("ActionInterpreter cannot execute an action of type " + action.GetType().Name, WLog.LogLevel.fundamental);
                callback?.Invoke();
            }
        }

        private void ExecuteMovementAction(MovementAction action, int apSpent, System.Action callback)
        {
            TranspositionActor caster = (TranspositionActor)action.Caster;

            if (apSpent > 0 && caster.Controller != null)
            {
                caster.Controller.UseAp(apSpent);
            }

            TriggerDetection(action);
            _combatLog.AddActionLine(action, null);

            // The entity is walked along the path by the audio-visual layer, through the movement
            // manager, which calls back once it stands on its last tile.
            CallbackNotify(AudioVisualEventOrchestrator.MOVEMENT_ACTION, action, callback);
        }

        /// <summary>
        /// A skill announced as delayed pays its costs now and goes off later, when its caster
        /// executes it again without isDelayed; it is not paid for a second time then. The effects
        /// are interpreted on the first call back of the cast's feedback, when it lands; the next
        /// call back ends the action.
        /// </summary>
        private void ExecuteSkillAction(SkillAction action, System.Action callback, bool isDelayed)
        {
            TranspositionEntity caster = action.Caster;

            if (isDelayed)
            {
                PayCastCosts(action);
                _combatLog.AddActionLine(action, GetTargetEntity(action));
                CallbackNotify(AudioVisualEventOrchestrator.DELAYED_SKILL_ACTION, action, callback);
                return;
            }

            // A caster that died before its cast resolves casts nothing, unless it is its death's
            // own skill.
            if (caster.IsDead && !action.OnDeath)
            {
                callback?.Invoke();
                return;
            }

            if (!action.IsDelayed)
            {
                PayCastCosts(action);
                _combatLog.AddActionLine(action, GetTargetEntity(action));
            }

            int callbackCount = 0;
            CallbackNotify(AudioVisualEventOrchestrator.SKILL_ACTION, action, () =>
            {
                callbackCount++;
                if (callbackCount == 1)
                {
                    InterpretSkillEffects(action, null);
                }
                else if (callbackCount == 2)
                {
                    callback?.Invoke();
                }
            });
        }

        private void ExecuteInteractionAction(InteractionAction action, System.Action callback)
        {
            TriggerDetection(action);
            _combatLog.AddActionLine(action, action.Interaction?.ReferenceEntity);

            CallbackNotify(AudioVisualEventOrchestrator.INTERACTION_ACTION, action, () =>
            {
                _interactionInterpreter.InterpretInteraction(action, () =>
                {
                    CallbackNotify(AudioVisualEventOrchestrator.INTERACTION_ACTION_INTERPRETED, action, null);
                    callback?.Invoke();
                });
            });
        }

        /// <summary>
        /// Cooldowns and uses: the skill's own cooldown (a caster with Swiftness skips it for its
        /// moving skills), its shared cooldown group, and the counts of its uses. Then the max Hp
        /// (a percentage) and instability the action costs. On-death casts and auto casts cost
        /// nothing.
        /// </summary>
        private void PayCastCosts(SkillAction action)
        {
            if (action.OnDeath || action.AutoCast)
            {
                return;
            }

            TranspositionEntity caster = action.Caster;
            Skill skill = action.Skill;

            if (!caster.StatusComponent.SwiftnessValue || (!action.HasDash && !action.HasTeleport && !action.HasSwap))
            {
                skill.SetCooldown();
            }

            if (skill.SharedCooldownGroup > 0 && caster.IsControlled)
            {
                foreach (Skill sharedSkill in ((TranspositionActor)caster).GetSkills())
                {
                    if (sharedSkill.Id != skill.Id && sharedSkill.SharedCooldownGroup == skill.SharedCooldownGroup)
                    {
                        sharedSkill.SetCooldown();
                    }
                }
            }

            skill.IncreaseNumberOfUsesThisTurnBy(1);
            caster.StatusComponent.AddSkillUsageCount(skill.UniqueId, skill.Id);

            if (action.MaxHpCost > 0)
            {
                long maxHp = caster.GetAttribute("Hp").MaxValue;
                _effectInterpreter.DealUnalteredDamage(maxHp * action.MaxHpCost / 100, caster);
            }

            if (action.InstabilityCost > 0)
            {
                _patientStabilityManager.RaiseInstabilityBy(action.InstabilityCost);
            }

            TriggerDetection(action);
        }

        /// <summary>
        /// Each effect takes on the entities the skill reaches that it affects; one that affects
        /// the caster takes on it even when the area misses it. An effect aimed at tiles is
        /// interpreted once, from the caster, and reaches the cast's tiles through the action.
        /// With a simulation nothing changes and the preview is written into it.
        /// </summary>
        private void InterpretSkillEffects(SkillAction action, SkillSimulationResult simulation)
        {
            TranspositionEntity caster = action.Caster;
            List<EntityAndPosition> affectedEntities = new List<EntityAndPosition>(action.AffectedEntities);

            foreach (Effect effect in action.Effects)
            {
                if ((effect.TargetType & EffectTargetType.TILE) != 0)
                {
                    _effectInterpreter.InterpretEffect(effect.Clone(), caster, caster, action.OnDeath, false, action, simulation);
                    continue;
                }

                bool hasCasterBeenAffected = false;
                foreach (EntityAndPosition entityAndPos in affectedEntities)
                {
                    TranspositionEntity entity = entityAndPos.entity;
                    if (!IsEntityAffected(effect, entity, caster))
                    {
                        continue;
                    }

                    if (entity.EID == caster.EID)
                    {
                        hasCasterBeenAffected = true;
                    }
                    _effectInterpreter.InterpretEffect(effect.Clone(), caster, entity, action.OnDeath, false, action, simulation);
                }

                if ((effect.TargetType & EffectTargetType.CASTER) != 0 && !hasCasterBeenAffected)
                {
                    _effectInterpreter.InterpretEffect(effect.Clone(), caster, caster, action.OnDeath, false, action, simulation);
                }
            }
        }

        private void TriggerDetection(Action action)
        {
            if (action.TriggersDetection)
            {
                Singleton<TranspositionPatientState>.Instance.SetAttentionLevel(PatientAttention.Aware);
            }
        }

        private TranspositionEntity GetTargetEntity(SkillAction action)
        {
            if (action.DelayedSkillTargetEntity != null)
            {
                return action.DelayedSkillTargetEntity;
            }

            EntityID targetId = _gridFunctions.GetTileHeldEntity(action.TargetPosition);
            return targetId != null && targetId.IsReal() ? _tbeManager.GetEntity(targetId) : null;
        }
        #endregion

        #region Simulation
        /// <summary>
        /// A skill's effects are previewed on what it reaches; a move previews the tile effects
        /// its caster would step on along the path. Nothing changes.
        /// </summary>
        public SkillSimulationResult SimulateAction(Action action, int apSpent)
        {
            SkillSimulationResult simulation = new SkillSimulationResult();
            simulation.SkillApCost = apSpent;

            if (action == null)
            {
                return simulation;
            }

            if (action.GetType() == typeof(SkillAction))
            {
                InterpretSkillEffects((SkillAction)action, simulation);
            }
            else if (action.GetType() == typeof(MovementAction))
            {
                SimulateMovementTileEffects((MovementAction)action, simulation);
            }

            return simulation;
        }

        /// <summary>
        /// The path's first position is where the caster stands, so only the ones after it count.
        /// Effects that only take on an entity stopping on their tile count on the last one; a
        /// flying caster is above them all.
        /// </summary>
        private void SimulateMovementTileEffects(MovementAction action, SkillSimulationResult simulation)
        {
            TranspositionEntity caster = action.Caster;
            if (action.Path == null || !action.Path.IsValid() || caster.StatusComponent.FlightValue)
            {
                return;
            }

            List<Position2D> positions = action.Path.GetPositions();
            for (int i = 1; i < positions.Count; i++)
            {
                Tile tile = _gridFunctions.GetTilePublic(positions[i]);
                if (tile?.AppliedEffects == null)
                {
                    continue;
                }

                bool isMidMovement = i < positions.Count - 1;
                foreach (TileEffect tileEffect in tile.AppliedEffects)
                {
                    if (!tileEffect.appliesOnEntities || tileEffect.effect == null || (tileEffect.onlyAppliesWhenStoppingOnTile && isMidMovement)
                        || (tileEffect.excludedFactions & caster.Faction) != 0)
                    {
                        continue;
                    }

                    if (tileEffect.caster != null && !IsEntityAffected(tileEffect.effect, caster, tileEffect.caster))
                    {
                        continue;
                    }

                    _effectInterpreter.InterpretEffect(tileEffect.effect.Clone(), tileEffect.caster, caster, false, false, null, simulation);
                }
            }
        }
        #endregion

        #region Callback subject
        public void Attach(ICallbackObserver observer)
        {
            callbackObserver = observer;
        }

        /// <summary>
        /// A single observer is held, so detaching clears it whatever observer is passed.
        /// </summary>
        public void Detach(ICallbackObserver observer)
        {
            callbackObserver = null;
        }

        public void CallbackNotify(string tag, object subject, System.Action callback)
        {
            if (callbackObserver == null)
            {
                return;
            }
            callbackObserver.Update(tag, subject, callback);
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.TurnBasedEncounter;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.Utility;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// The interpreter's set-up, its entry points (InterpretEffect and the calls other managers make
    /// on it), its subject members and the helpers every effect family shares.
    /// </summary>
    public partial class EffectInterpreter
    {
        /// <summary>
        /// Effects whose routines write a preview into the skill simulation instead of changing the
        /// entities. Any other effect is only recorded as applied while previewing.
        /// </summary>
        private static readonly HashSet<string> SIMULATED_METHODS = new HashSet<string>
        {
            INSTANT_DAMAGE, INSTANT_HEAL, INSTANT_LIFESTEAL, BLOOD_BURST, SHIELD_BASH, EXPLODE_POISON,
            SHIELD, BARRIER, POISON, TOXIC, BLEED, FRACTURE, OPPRESS, HYPEREMPATHY, REGEN, CLEANSE
        };

        /// <summary>
        /// The status component keys of the flags whose source is the caster's EID rather than the
        /// effect's tag, as the death and AI logic read them back.
        /// </summary>
        private static readonly Dictionary<string, string> CASTER_SOURCED_FLAGS = new Dictionary<string, string>
        {
            { DOOM, "Doom" },
            { TAUNT, "Taunted" }
        };

        /// <summary>
        /// The action whose hits are doubled by the caster's "Double next move"; the flag is spent on
        /// the first hit and every other target of the same action is doubled too.
        /// </summary>
        private SkillAction _superchargedAction;

        /// <summary>
        /// Builds the interpreter with the data it needs from the start: the effect table, the
        /// templates and the default casters. The managers that need the interpreter themselves are
        /// handed over afterwards through Initialize, and the spawner through CacheEntitySpawner.
        /// </summary>
        public EffectInterpreter(GameDataDatabase gameDb, GameState gameState, ProceduralGenerationScriptableObject procGenSo, bool enableDebugLogs = false)
        {
            _gameDb = gameDb;
            _gameState = gameState;
            _procGenSo = procGenSo;
            _enableDebugLogs = enableDebugLogs;
            observers = new List<IObserver>();
            _randomSummonEntities = new Dictionary<string, TranspositionEntityData.EntityType>();

            InitializeEffectMethods();

            _genericDamageEffect = BuildTemplateEffect(INSTANT_DAMAGE, EffectAlignment.Offense,
                new[] { new Modifier("Hp", 0L), new Modifier("Dmg type", (long)DamageType.pure) }, new Modifier[0]);
            _genericHealEffect = BuildTemplateEffect(INSTANT_HEAL, EffectAlignment.Defense, new[] { new Modifier("Hp", 0L) }, new Modifier[0]);
            _genericShieldEffect = BuildTemplateEffect(SHIELD, EffectAlignment.Defense, new Modifier[0], new[] { new Modifier("Shield", 0L) });

            // A buff the player casts on herself under "Buffs are auras" also reaches the allies
            // around her, as the aura of the same kind would.
            _eirisBuffsAreAurasCompatibleMethods = new Dictionary<string, string>
            {
                { DAMAGE_UP, AURA_DAMAGE_UP }, { DAMAGE_REDUCTION_UP, AURA_HIT_RES_UP }, { DOT_UP, AURA_DOT_UP },
                { DOT_RES_UP, AURA_DOT_RES_UP }, { MOVESPEED_UP, AURA_HASTE }, { REGEN, AURA_REGEN },
                { BERZERK, AURA_BERSERK }, { TRANCE, AURA_TRANCE }, { APOTHEOSIS, AURA_APOTHEOSIS },
                { THORNED, AURA_THORNS }, { TENACIOUS, AURA_TENACIOUS }, { CAMOUFLAGE, AURA_CAMOUFLAGE },
                { RHYTMIC, AURA_RHYTMIC }, { SHADOWED, AURA_SHADOW }, { NEXT_MOVE_DEALS_DOUBLE, AURA_SUPERCHARGE },
                { REFLECTIVE, AURA_DMG_REFLECT_REFLECTIVE }, { UNDEATH, AURA_UNDEATH }
            };

            defaultEffectCasterPlayerTeam = CreateDefaultCaster("Default effect caster", EntityTeams.PLAYER);
            defaultEffectCasterEnemyTeam = CreateDefaultCaster("Default effect caster", EntityTeams.ENEMY);
            defaultEffectCasterNeutralTeam = CreateDefaultCaster("Default effect caster", EntityTeams.SELECTABLE_ALLY);
            defaultTileEffectCasterPlayerTeam = CreateDefaultCaster("Default tile effect caster", EntityTeams.PLAYER);
            defaultTileEffectCasterEnemyTeam = CreateDefaultCaster("Default tile effect caster", EntityTeams.ENEMY);
            defaultTileEffectCasterNeutralTeam = CreateDefaultCaster("Default tile effect caster", EntityTeams.SELECTABLE_ALLY);
        }

        /// <summary>
        /// Hands over the combat managers once they exist. The attribute interpreters are built here,
        /// since they read the grid and the patient's instability.
        /// </summary>
        public void Initialize(EntityPositioningManager positioningManager, DeathManager deathManager, GridFunctions gridFunctions,
            TurnBasedEncounterManager turnBasedEncounterManager, ActionInterpreter actionInterpreter, ActionBuilder actionBuilder,
            PathfindingManager pathfindingManager, TileEffectManager tileEffectManager, TranspositionObjectivesManager objectivesManager,
            PatientStabilityManager patientStabilityManager, PatientMemoryManager patientMemoryManager, EntityMovementManager movementManager,
            TileRaisingManager tileRaisingManager, MapManager mapManager, CombatLog combatLog)
        {
            _positioningManager = positioningManager;
            _deathManager = deathManager;
            _gridFunctions = gridFunctions;
            _turnBasedEncounterManager = turnBasedEncounterManager;
            _actionInterpreter = actionInterpreter;
            _actionBuilder = actionBuilder;
            _pathfindingManager = pathfindingManager;
            _tileEffectManager = tileEffectManager;
            _objectivesManager = objectivesManager;
            _patientStabilityManager = patientStabilityManager;
            _patientMemoryManager = patientMemoryManager;
            _movementManager = movementManager;
            _tileRaisingManager = tileRaisingManager;
            _mapManager = mapManager;
            _combatLog = combatLog;

            _effectAttributeInterpreter = new EffectAttributeInterpreter(gridFunctions, patientStabilityManager, _enableDebugLogs);
            _entityAttributeInterpreter = new EntityAttributeInterpreter(gridFunctions, patientStabilityManager, _enableDebugLogs);
            _skillAttributeInterpreter = new SkillAttributeInterpreter(gridFunctions, patientStabilityManager, _enableDebugLogs);
        }

        private TranspositionActor CreateDefaultCaster(string name, int team)
        {
            TranspositionEntityData data = new TranspositionEntityData();
            data.Id = name;
            data.name = name;
            data.entityType = TranspositionEntityData.EntityType.Actor;
            TranspositionActor caster = new TranspositionActor(data, new List<Skill>(), null, false, null);
            caster.SetTeam(team);
            caster.SetActorDependencies(this, _gameDb);
            return caster;
        }

        private static Effect BuildTemplateEffect(string methodName, EffectAlignment alignment, Modifier[] onApplication, Modifier[] duration)
        {
            return new Effect(EffectType.Instant, alignment, methodName, methodName, EffectTargetType.SELF | EffectTargetType.ALLY | EffectTargetType.FOE,
                onApplication, 0, false, false, new Modifier[0], duration, new Modifier[0], new EffectApplicationAttributes(), "", false);
        }

        #region Interpreting
        /// <summary>
        /// Applies an effect from a caster to a target: its registered routine runs, a lasting
        /// effect (any duration but 0) is then kept by the target's status component, which ticks
        /// and removes it, and the application is shown unless silent. isOnDeath marks an effect
        /// that a death resolves: it is neither reflected nor resisted. With a skill simulation the
        /// entities are left as they are and the preview is written into it. Returns whether the
        /// effect took.
        /// </summary>
        public bool InterpretEffect(Effect effect, TranspositionEntity caster, TranspositionEntity target, bool isOnDeath = false,
            bool silent = false, SkillAction action = null, SkillSimulationResult skillSimulationResult = null)
        {
            if (effect == null || target == null)
            {
                WLog.LogError("Effect interpretation without an effect or a target", WLog.LogLevel.fundamental);
                return false;
            }

            if (EffectMethods == null || !EffectMethods.TryGetValue(effect.MethodName, out EffectMethodWrapper methods))
            {
                WLog.LogError("No effect method is registered under \"" + effect.MethodName + "\" (" + effect.Name + ")", WLog.LogLevel.fundamental);
                NotifyFailedEffect(target, effect, FailedEffectInformation.MissType.FAILED, skillSimulationResult);
                return false;
            }

            caster ??= DefaultCasterFor(target);
            // What a summoned impulse casts counts as the player's, as the status component records
            // its lasting effects: the routines then hold them under the same caster.
            if (caster.Tags.HasFlag(TranspositionEntity.EntityTags.impulse) && caster.StatusComponent.SummonedValue)
                caster = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity() ?? caster;

            if (target.IsDead && !isOnDeath)
                return false;

            if (!isOnDeath && IsReflected(effect, caster, target))
            {
                if (skillSimulationResult != null)
                    skillSimulationResult.SetReflected(target.EID, true);
                else
                    CallbackNotify(AudioVisualEventOrchestrator.EFFECT_REFLECT, new EntityAndEffectMethod(target, REFLECTIVE), null);
                TranspositionEntity reflector = target;
                target = caster;
                caster = reflector;
            }

            if (!isOnDeath && IsResisted(effect, caster, target))
            {
                NotifyFailedEffect(target, effect, FailedEffectInformation.MissType.RESISTED, skillSimulationResult);
                return false;
            }

            EffectParameterWrapper param = new EffectParameterWrapper(effect, caster, target, action, skillSimulationResult);
            // Hits and heals show their numbers through their own feedback.
            param.DisplayText = !Effect.DealsHitDamage(effect.MethodName) && effect.MethodName != INSTANT_HEAL;

            if (skillSimulationResult != null)
            {
                SimulateEffect(param, methods);
                return true;
            }

            if (_enableDebugLogs)
                WLog.Log("Interpreting " + effect.MethodName + " from " + caster.DebugCredentials + " on " + target.DebugCredentials, WLog.LogLevel.verbose);

            methods.onApplication(param);

            if (effect.Duration != 0 && !target.IsDead)
                target.StatusComponent.AddLastingEffect(new EffectPackage(param, methods, GetEffectAttributeId(target, effect.MethodName)));

            if (!silent)
                CallbackNotify(AudioVisualEventOrchestrator.APPLY_EFFECT, param, null);

            SpreadBuffAsAura(effect, caster, target, silent);
            return true;
        }

        /// <summary>
        /// A tile effect lying on a tile, applied to an entity that enters or stands on it: the tile
        /// effect's caster casts it, and the effect is tagged as a tile's so that leaving the tile
        /// removes it.
        /// </summary>
        private bool InterpretEffect(TileEffect tileEffect, TranspositionEntity target)
        {
            Effect effect = tileEffect.effect.Clone();
            effect.SetTagToTile();
            return InterpretEffect(effect, tileEffect.caster ?? DefaultTileCasterFor(target), target, false, false);
        }

        /// <summary>
        /// Applies the effect to every entity its target type allows around the given entity: a FOE
        /// spread reaches the entity's own allies within one tile (its foes' foes), as a negative
        /// effect that spreads from a victim to its neighbours.
        /// </summary>
        public void SpreadEffect(Effect effect, EffectTargetType targetType, TranspositionEntity origin)
        {
            if (effect == null || origin == null)
                return;

            effect.SetTargetType(targetType);
            TranspositionEntity spreader = targetType.HasFlag(EffectTargetType.FOE) ? DefaultCasterForOpponentsOf(origin) : origin;
            foreach (TranspositionEntity neighbour in GetEntitiesInRange(origin.Position, 1, false))
            {
                if (neighbour == origin || neighbour.IsDead)
                    continue;
                if (ActionInterpreter.IsEntityAffected(effect, neighbour, spreader))
                    InterpretEffect(effect.Clone(), spreader, neighbour);
            }
        }

        /// <summary>
        /// True when an effect aura of the given range held by the holder, another living entity,
        /// reaches the entity.
        /// </summary>
        public bool IsEntityAuraAffected(int range, TranspositionEntity holder, TranspositionEntity entity)
        {
            if (entity == null || holder == entity || holder.IsDead)
                return false;
            return GridUtility.GetManhattanDistance(holder.Position, entity.Position) <= range;
        }

        /// <summary>
        /// Gives an actor back AP outside of an effect: unavailable AP become available again, or with
        /// "Restored ap can overflow" the AP are added even beyond the max.
        /// </summary>
        public void RestoreApGeneric(int value, TranspositionEntity entity)
        {
            if (value <= 0 || !(entity is TranspositionActor actor) || actor.IsDead)
                return;

            bool canOverflow = (actor.TryGetAttribute(EffectApplicationAttributes.RESTORED_AP_CAN_OVERFLOW)?.CurrentValue ?? 0) > 0;
            if (canOverflow)
                actor.SetAttribute(TranspositionActor.AVAILABLE_INSTANTS, actor.GetAttribute(TranspositionActor.AVAILABLE_INSTANTS).CurrentValue + value, false, true);
            else
                actor.UpdateAP(TranspositionActor.APUpdateType.UNAV_TO_AVAILABLE, value);

            CallbackNotify(AudioVisualEventOrchestrator.AP_RESTORE, actor, null);
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_AP, actor, null);
        }

        /// <summary>
        /// Keeps every ally's Patience stacks equal to the number of foes the player faces: Patience
        /// hp stacks while the allies outnumber nobody, Patience power as foes remain.
        /// </summary>
        public void UpdatePatienceStacks()
        {
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            if (player == null || (player.TryGetAttribute("Has patience")?.CurrentValue ?? 0) <= 0)
                return;

            int livingFoes = _turnBasedEncounterManager.GetEnemyActors().Count(x => !x.IsDead);
            int lastingEffects = player.StatusComponent.ActiveLastingEffects.Count;
            foreach (TranspositionActor ally in _turnBasedEncounterManager.GetAllyActors())
            {
                if (ally.IsDead)
                    continue;
                ally.StatusComponent.SetPatienceHPStacks(livingFoes);
                ally.StatusComponent.SetPatiencePowerStacks(lastingEffects);
            }
        }

        /// <summary>
        /// Takes Hp straight off an entity: no resistance, shield or modifier touches it. The entity
        /// dies when it reaches 0, unless it cannot die.
        /// </summary>
        public void DealUnalteredDamage(long damage, TranspositionEntity target)
        {
            if (target == null || target.IsDead || damage <= 0 || target.GetAttribute("Hp").CurrentValue <= 0)
                return;

            Effect damageEffect = GenericClonedDamageEffect;
            Attribute hp = target.GetAttribute("Hp");
            hp.CurrentValue -= damage;
            CallbackNotify(AudioVisualEventOrchestrator.APPLY_DAMAGE, new DamageParameterWrapper(damageEffect, target, damage, DamageType.pure), null);
            ResolveLethalDamage(target, DefaultCasterForOpponentsOf(target));
        }
        #endregion

        #region Subject
        public void Attach(IObserver observer)
        {
            if (observers == null)
                observers = new List<IObserver>();
            if (!observers.Contains(observer))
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
            // A copy, as an observer may detach itself while it is notified.
            foreach (IObserver observer in observers.ToArray())
                observer.ReceiveNotification(tag, obj);
        }

        /// <summary>
        /// Only one callback observer is kept (the audio-visual orchestrator): attaching replaces it.
        /// </summary>
        public void Attach(ICallbackObserver observer)
        {
            callbackObserver = observer;
        }

        public void Detach(ICallbackObserver observer)
        {
            callbackObserver = null;
        }

        /// <summary>
        /// As with the other subjects, a notification without an observer is dropped, callback
        /// included.
        /// </summary>
        public void CallbackNotify(string tag, object subject, System.Action callback)
        {
            if (callbackObserver == null)
                return;
            callbackObserver.Update(tag, subject, callback);
        }
        #endregion

        #region Application checks
        private TranspositionEntity DefaultCasterFor(TranspositionEntity target)
        {
            return target.Team == EntityTeams.PLAYER ? defaultEffectCasterPlayerTeam
                : target.Team == EntityTeams.ENEMY ? defaultEffectCasterEnemyTeam : defaultEffectCasterNeutralTeam;
        }

        private TranspositionEntity DefaultTileCasterFor(TranspositionEntity target)
        {
            return target.Team == EntityTeams.PLAYER ? defaultTileEffectCasterPlayerTeam
                : target.Team == EntityTeams.ENEMY ? defaultTileEffectCasterEnemyTeam : defaultTileEffectCasterNeutralTeam;
        }

        private TranspositionEntity DefaultCasterForOpponentsOf(TranspositionEntity entity)
        {
            return entity.Team == EntityTeams.PLAYER ? defaultEffectCasterEnemyTeam
                : entity.Team == EntityTeams.ENEMY ? defaultEffectCasterPlayerTeam : defaultEffectCasterNeutralTeam;
        }

        /// <summary>
        /// An offensive effect that another entity casts counts as hostile; its own effects and an
        /// ally's never do.
        /// </summary>
        private static bool IsHostile(Effect effect, TranspositionEntity caster, TranspositionEntity target)
        {
            if (caster == null || caster == target || caster.Team == target.Team)
                return false;
            return effect.EffectAlignment.HasFlag(EffectAlignment.Offense) || Effect.IsNegativeEffect(effect.MethodName)
                || Effect.DealsHitDamage(effect.MethodName);
        }

        /// <summary>
        /// A reflective target sends a hostile effect back to its caster, unless the effect pierces
        /// reflection or the caster is reflective too.
        /// </summary>
        private bool IsReflected(Effect effect, TranspositionEntity caster, TranspositionEntity target)
        {
            if (!target.StatusComponent.ReflectiveValue || caster.IsNoTransformEntity || caster.StatusComponent.ReflectiveValue)
                return false;
            if (effect.PierceReflection || effect.HasAttribute(EffectApplicationAttributes.IGNORES_REFLECTION) || effect.IsFromAura)
                return false;
            return IsHostile(effect, caster, target);
        }

        /// <summary>
        /// Unyielding withstands push, stun and root, Alert the lighter disables, Vocal silence, Deft
        /// disarm and Swift root, and an invulnerable or soul-screened target every hostile effect.
        /// </summary>
        private static bool IsResisted(Effect effect, TranspositionEntity caster, TranspositionEntity target)
        {
            if (!IsHostile(effect, caster, target))
                return false;
            EntityStatusComponent status = target.StatusComponent;
            if (effect.ResistedByUnyielding() && status.UnyieldingValue)
                return true;
            if (effect.ResistedByAlert() && status.AlertValue)
                return true;
            if ((effect.MethodName == SILENCE && status.VocalValue) || (effect.MethodName == DISARM && status.DeftValue)
                || (effect.MethodName == ROOT && status.SwiftValue))
                return true;
            if (status.InvulnerableValue && !Effect.DealsHitDamage(effect.MethodName))
                return true;
            return status.SoulScreenedValue.Length > 0;
        }

        /// <summary>
        /// A failed application is shown (or written into the preview) and counted as resisted.
        /// </summary>
        private void NotifyFailedEffect(TranspositionEntity target, Effect effect, FailedEffectInformation.MissType missType, SkillSimulationResult simulation)
        {
            if (simulation != null)
            {
                simulation.ResistEffect(target.EID, effect.MethodName);
                return;
            }
            CallbackNotify(AudioVisualEventOrchestrator.EFFECT_MISS, new FailedEffectInformation(target, missType), null);
        }

        /// <summary>
        /// While previewing, the simulated routines write their own numbers; any other effect is
        /// listed as applied, and a lasting one is kept in the preview so that its ticks can be
        /// previewed too (with the early tick a refresh would set off).
        /// </summary>
        private void SimulateEffect(EffectParameterWrapper param, EffectMethodWrapper methods)
        {
            SkillSimulationResult simulation = param.skillSimulationResult;
            EntityID eid = param.Target.EID;
            if (SIMULATED_METHODS.Contains(param.Effect.MethodName))
                methods.onApplication(param);
            else
                simulation.ApplyEffect(eid, param.Effect.MethodName);

            if (param.Effect.Duration != 0)
            {
                EffectPackage package = new EffectPackage(param, methods, GetEffectAttributeId(param.Target, param.Effect.MethodName));
                param.Target.StatusComponent.SimulateAddLastingEffect(package);
                simulation.WorstResult.GetOrCreateEID(eid).AppliedLastingEffect[param.Effect.MethodName] = package;
                simulation.BestResult.GetOrCreateEID(eid).AppliedLastingEffect[param.Effect.MethodName] = package;
            }
        }

        private static string GetEffectAttributeId(TranspositionEntity target, string methodName)
        {
            return target.StatusComponent.EffectAttributes.ContainsKey(methodName) ? methodName : null;
        }

        /// <summary>
        /// Under the player's "Buffs are auras", a compatible buff she casts on herself reaches every
        /// ally within that many tiles as an aura effect of the same duration.
        /// </summary>
        private void SpreadBuffAsAura(Effect effect, TranspositionEntity caster, TranspositionEntity target, bool silent)
        {
            if (effect.IsFromAura || caster != target || !_eirisBuffsAreAurasCompatibleMethods.ContainsKey(effect.MethodName))
                return;
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            if (player == null || target.EID != player.EID)
                return;
            int range = (int)(player.TryGetAttribute("Buffs are auras")?.CurrentValue ?? 0);
            if (range <= 0)
                return;

            if (_enableDebugLogs)
                WLog.Log(effect.MethodName + " spreads as " + _eirisBuffsAreAurasCompatibleMethods[effect.MethodName], WLog.LogLevel.verbose);
            foreach (TranspositionEntity ally in GetEntitiesInRange(player.Position, range, false))
            {
                if (ally == player || ally.IsDead || ally.Team != player.Team)
                    continue;
                Effect auraEffect = effect.Clone();
                auraEffect.SetIsAura(true);
                InterpretEffect(auraEffect, player, ally, false, silent);
            }
        }
        #endregion

        #region Shared helpers
        /// <summary>
        /// The living entities within range of a position, found through the grid.
        /// </summary>
        private List<TranspositionEntity> GetEntitiesInRange(Position2D center, int range, bool useLineOfSight)
        {
            List<TranspositionEntity> entities = new List<TranspositionEntity>();
            foreach (EntityID eid in _gridFunctions.ReturnEntitiesInRange(center, range, useLineOfSight))
            {
                TranspositionEntity entity = _turnBasedEncounterManager.GetEntity(eid);
                if (entity != null && !entity.IsDead && !entities.Contains(entity))
                    entities.Add(entity);
            }
            return entities;
        }

        /// <summary>
        /// The effect the data holds under this id, or null (logged) when there is none, as for an id
        /// an effect derives from its keyword.
        /// </summary>
        private Effect TryGetEffectInstance(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            try
            {
                return _gameDb.GetEffectInstance(id);
            }
            catch (KeyNotFoundException)
            {
                WLog.LogError("No effect " + id + " in the effect data", WLog.LogLevel.fundamental);
                return null;
            }
        }

        private TranspositionEntity GetEntity(string eidString)
        {
            if (string.IsNullOrEmpty(eidString))
                return null;
            return _turnBasedEncounterManager.GetEntity(EntityID.FromString(eidString));
        }

        /// <summary>
        /// A modifier's value as a plain object, so that reading it binds statically.
        /// </summary>
        private static object ValueOf(Modifier modifier)
        {
            return modifier.Value;
        }

        private static long ToLong(object value)
        {
            return value is string text ? (long.TryParse(text, out long parsed) ? parsed : 0L) : Convert.ToInt64(value);
        }

        private static float ToFloat(object value)
        {
            return value is string text ? (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f) : Convert.ToSingle(value);
        }

        /// <summary>
        /// The value a pair of modifiers gives: a [min, max] range is rolled, or with a preview the
        /// worst (min) or best (max) end is taken; a single modifier is its own value.
        /// </summary>
        private static long RollValue(List<Modifier> modifiers, bool? best = null)
        {
            if (modifiers == null || modifiers.Count == 0)
                return 0;
            long min = ToLong(ValueOf(modifiers[0]));
            long max = modifiers.Count > 1 ? ToLong(ValueOf(modifiers[1])) : min;
            if (max < min)
            {
                long swap = min;
                min = max;
                max = swap;
            }
            if (best.HasValue)
                return best.Value ? max : min;
            return min == max ? min : UnityEngine.Random.Range((int)min, (int)max + 1);
        }

        private static long SumLong(List<Modifier> modifiers)
        {
            long sum = 0;
            foreach (Modifier modifier in modifiers)
                sum += ToLong(ValueOf(modifier));
            return sum;
        }

        private static string FirstString(List<Modifier> modifiers)
        {
            return modifiers == null || modifiers.Count == 0 ? null : ValueOf(modifiers[0]) as string ?? ValueOf(modifiers[0])?.ToString();
        }

        /// <summary>
        /// The first modifier named attribute in the application, then the duration, then the tick
        /// modifiers; null when the effect has none.
        /// </summary>
        private static Modifier FindModifier(Effect effect, string attribute)
        {
            List<Modifier> found = effect.GetOnApplicationModifiers(attribute);
            if (found.Count == 0)
                found = effect.GetDurationModifiers(attribute);
            if (found.Count == 0)
                found = effect.GetOnTickModifiers(attribute);
            return found.Count == 0 ? null : found[0];
        }

        private static long FindLong(Effect effect, string attribute, long defaultValue)
        {
            Modifier modifier = FindModifier(effect, attribute);
            return modifier == null ? defaultValue : ToLong(ValueOf(modifier));
        }

        private static DamageType GetDamageType(Effect effect)
        {
            Modifier modifier = FindModifier(effect, "Dmg type");
            return modifier == null ? DamageType.pure : (DamageType)ToLong(ValueOf(modifier));
        }

        /// <summary>
        /// An attribute read as a ratio of its neutral 100; an entity without it reads neutral.
        /// </summary>
        private static float Ratio(TranspositionEntity entity, string attribute)
        {
            Attribute found = entity?.TryGetAttribute(attribute);
            return found == null ? 1f : found.CurrentValue * 0.01f;
        }

        /// <summary>
        /// Hp, shield and AP keep what they hold when their max moves; the percentage stats follow
        /// their max.
        /// </summary>
        private static Attribute.RatioHandling RatioFor(string attribute)
        {
            return attribute == "Hp" || attribute == "Shield" || attribute == TranspositionActor.AVAILABLE_INSTANTS
                ? Attribute.RatioHandling.Traditional : Attribute.RatioHandling.Reset;
        }

        /// <summary>
        /// Sets (not adds) an additive modifier, so that applying the same effect again never counts
        /// it twice. An entity without the attribute gets it at its neutral value first.
        /// </summary>
        private static void SetAdditiveModifier(TranspositionEntity entity, string attribute, string id, long value)
        {
            Attribute target = GetOrAddAttribute(entity, attribute);
            target.RemoveAdditiveModifier(id, Attribute.RatioHandling.keepCurrentValue);
            if (value != 0)
                target.AddAdditiveModifier(id, value, RatioFor(attribute), Attribute.AttributeMethod.STACK);
            else if (RatioFor(attribute) == Attribute.RatioHandling.Reset)
                target.CurrentValue = target.MaxValue;
        }

        private static void SetMultiplicativeModifier(TranspositionEntity entity, string attribute, string id, float value)
        {
            Attribute target = GetOrAddAttribute(entity, attribute);
            target.RemoveMultiplicativeModifier(id, Attribute.RatioHandling.keepCurrentValue);
            if (Math.Abs(value - 1f) > 0.0001f)
                target.AddMultiplicativeModifier(id, value, RatioFor(attribute), Attribute.AttributeMethod.STACK);
            else if (RatioFor(attribute) == Attribute.RatioHandling.Reset)
                target.CurrentValue = target.MaxValue;
        }

        /// <summary>
        /// Takes off whatever modifier the id holds on the attribute, additive or multiplicative.
        /// </summary>
        private static void RemoveModifiers(TranspositionEntity entity, string attribute, string id)
        {
            Attribute target = entity.TryGetAttribute(attribute);
            if (target == null)
                return;
            Attribute.RatioHandling ratio = RatioFor(attribute) == Attribute.RatioHandling.Reset ? Attribute.RatioHandling.Reset : Attribute.RatioHandling.keepCurrentValue;
            target.RemoveAdditiveModifier(id, ratio);
            target.RemoveMultiplicativeModifier(id, ratio);
        }

        private static Attribute GetOrAddAttribute(TranspositionEntity entity, string attribute)
        {
            Attribute found = entity.TryGetAttribute(attribute);
            if (found != null)
                return found;
            // Percentage stats are neutral at 100; counts and pools start empty.
            long neutral = attribute == "Hp" || attribute == "Shield" || attribute == "Move speed" || attribute == "Range"
                || attribute.StartsWith("Available") || attribute.StartsWith("Has ") ? 0 : 100;
            found = new Attribute(neutral);
            entity.StatusComponent.Attributes.Add(attribute, found);
            return found;
        }

        private static BoolEffectAttribute Flag(TranspositionEntity entity, string key)
        {
            return (BoolEffectAttribute)entity.StatusComponent.EffectAttributes[key];
        }

        private static IntEffectAttribute Counter(TranspositionEntity entity, string key)
        {
            if (!entity.StatusComponent.EffectAttributes.ContainsKey(key))
                entity.StatusComponent.EffectAttributes.Add(key, new IntEffectAttribute());
            return (IntEffectAttribute)entity.StatusComponent.EffectAttributes[key];
        }

        private static StringEffectAttribute Strings(TranspositionEntity entity, string key)
        {
            return (StringEffectAttribute)entity.StatusComponent.EffectAttributes[key];
        }

        /// <summary>
        /// The source a flag is held under: the effect's tag, or the caster's EID for the flags
        /// whose readers look the caster up.
        /// </summary>
        private static string FlagSource(EffectParameterWrapper param)
        {
            return CASTER_SOURCED_FLAGS.ContainsKey(param.Effect.MethodName) && param.caster != null
                ? param.caster.EID.ToString() : param.Effect.Tag;
        }

        /// <summary>
        /// The lasting effect with this method name that an entity holds, under any tag prefix.
        /// </summary>
        private static bool HasLastingEffect(TranspositionEntity entity, string methodName)
        {
            return entity.StatusComponent.GetAppliedLastingEffect(methodName) != null;
        }

        private static int StackLimit(TranspositionEntity entity, string methodName, int defaultLimit)
        {
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            long extra = player?.TryGetAttribute("Effect stacks " + methodName)?.CurrentValue ?? 0;
            return defaultLimit + (int)Math.Max(0, extra);
        }
        #endregion
    }
}

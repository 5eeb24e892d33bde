using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Runtime form of a SkillData: its costs, targeting and effects, plus the state that changes
    /// in a run (cooldown, uses this turn, overrides). Every instance gets its own UniqueId, so two
    /// copies of one skill are counted apart.
    /// </summary>
    public class Skill
    {
        public enum SkillAnim
        {
            Attack,
            Cast,
            SlowAttack,
            SlowCast,
            Special_1,
            Special_2,
            Special_3,
            Special_4,
            Special_5,
            BossIntro,
            None
        }

        /// <summary>
        /// Why a skill can or cannot be cast right now; available is the only success value.
        /// </summary>
        public enum SkillAvailability
        {
            available,
            inCooldown,
            alreadyUsedThisTurn,
            notEnoughAp,
            notEnoughAwareness,
            silenced,
            disarmed,
            rooted,
            numb,
            demolitionistStackReached
        }

        private readonly SkillData _data;
        private readonly GameDataDatabase _gameDataDb;
        private Sprite _icon;
        /// <summary>
        /// A name given by OverrideName that clones keep.
        /// </summary>
        private string _nameOverride;

        #region Definition
        public string Id { get; private set; }
        public string UniqueId { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool DebugIsPlayerAccessible { get; private set; }
        public int InstantCost { get; private set; }
        public int AwarenessCost { get; private set; }
        public int MaxHpCost { get; private set; }
        public int InstabilityCost { get; private set; }
        public int DisciplineCost { get; private set; }
        public int Cooldown { get; private set; }
        public int SharedCooldownGroup { get; private set; }
        /// <summary>
        /// -1 means no limit.
        /// </summary>
        public int MaxNumberOfUsesPerTurn { get; private set; }
        public int Range { get; private set; }
        public int CastingDelay { get; private set; }
        public int ShadowChance { get; private set; }
        public AreaOfEffect AreaOfEffect { get; private set; }
        public AoeTargetingType AoeTargetingType { get; private set; }
        public SkillTargetType RequiredCenterTargetType { get; private set; }
        public bool DoesRequireUnobstructed { get; private set; }
        public bool DoesAoeFollowOrientation { get; private set; }
        public bool LineOfSightAoe { get; private set; }
        public bool DoesRetargetOnCast { get; private set; }
        public bool DoesSpendAllInstants { get; private set; }
        public bool RequiresLineOfSight { get; private set; }
        /// <summary>
        /// The combat log leaves this skill out.
        /// </summary>
        public bool NoCombatLog { get; private set; }
        public SkillAnim SkillAnimation { get; private set; }
        public List<Effect> Effects { get; private set; }
        public SkillAIInformation SkillAIInformation { get; private set; }
        public SkillCustomSummonParameters SkillCustomSummonParameters { get; private set; }
        public List<SkillAudioVisualEvent> SkillAudioVisualEvents { get; private set; }
        public SkillApplicationAttributes SkillApplicationAttributes { get; private set; }

        /// <summary>
        /// Looked up the first time it is read: the overridden icon id if any, else the icon id.
        /// </summary>
        public Sprite Icon
        {
            get
            {
                if (_icon == null && _gameDataDb != null && _gameDataDb.iconsSo != null)
                    _icon = _gameDataDb.iconsSo.GetSkillIcon(string.IsNullOrEmpty(_data.OverridenIconId) ? _data.IconId : _data.OverridenIconId);
                return _icon;
            }
            set { _icon = value; }
        }
        #endregion

        #region Run state
        public int CurrentCooldown { get; private set; }
        /// <summary>
        /// Set by SetCooldown and cleared by the next decrease, so the turn the skill was cast in
        /// does not count toward its cooldown.
        /// </summary>
        public bool HasCooldownJustBeenSet { get; private set; }
        public int CurrentCastingDelay { get; private set; }
        public int NumberOfTimesUsedThisTurn { get; private set; }
        #endregion

        #region Cooldown and uses
        public void SetCooldown()
        {
            CurrentCooldown = Cooldown;
            HasCooldownJustBeenSet = Cooldown > 0;
        }

        /// <summary>
        /// Each step first spends the just-set turn, then one turn of the cooldown, never going
        /// below 0. Cooldown 2 just set needs three steps to reach 0.
        /// </summary>
        public void DecreaseCooldownBy(int turns)
        {
            for (int i = 0; i < turns; i++)
            {
                if (HasCooldownJustBeenSet)
                    HasCooldownJustBeenSet = false;
                else if (CurrentCooldown > 0)
                    CurrentCooldown--;
            }
        }

        /// <summary>
        /// Lowers the cooldown to at most the given value; it never raises it.
        /// </summary>
        public void DecreaseCooldownTo(int value)
        {
            if (CurrentCooldown > value)
                CurrentCooldown = Mathf.Max(value, 0);
            if (CurrentCooldown == 0)
                HasCooldownJustBeenSet = false;
        }

        public void IncreaseNumberOfUsesThisTurnBy(int value)
        {
            NumberOfTimesUsedThisTurn += value;
        }

        public void ResetNumberOfUsesThisTurn()
        {
            NumberOfTimesUsedThisTurn = 0;
        }

        /// <summary>
        /// True once the per-turn use limit is reached; a limit of -1 never is.
        /// </summary>
        public bool HasReachedMaxUsesThisTurn => MaxNumberOfUsesPerTurn != -1 && NumberOfTimesUsedThisTurn >= MaxNumberOfUsesPerTurn;
        #endregion

        #region Queries
        public bool HasAttribute(string attribute)
        {
            return SkillApplicationAttributes.skillAttributes != null && SkillApplicationAttributes.skillAttributes.ContainsKey(attribute);
        }

        /// <summary>
        /// True when one of the effects gives action points back.
        /// </summary>
        public bool HasRestoreApEffect()
        {
            return Effects.Exists(x => x.MethodName == EffectInterpreter.RESTORE_AP || x.MethodName == EffectInterpreter.RESTORE_AP_COST_PLUS
                || x.HasAttribute(EffectApplicationAttributes.RESTORE_AP));
        }

        public bool HasHealEffect()
        {
            return Effects.Exists(x => x.MethodName == EffectInterpreter.INSTANT_HEAL || x.MethodName == EffectInterpreter.REGEN);
        }

        public bool HasShieldEffect()
        {
            return Effects.Exists(x => x.MethodName == EffectInterpreter.SHIELD);
        }

        /// <summary>
        /// The data's visual override when it has one; otherwise the alignments of all effects
        /// combined, so a skill with both kinds of effect is Offense | Defense.
        /// </summary>
        public EffectAlignment GetSkillAlignment()
        {
            if (_data.effectAlignmentVisualOverride != EffectAlignment.NONE)
                return _data.effectAlignmentVisualOverride;
            EffectAlignment alignment = EffectAlignment.NONE;
            foreach (Effect effect in Effects)
            {
                alignment |= effect.EffectAlignment;
            }
            return alignment;
        }
        #endregion

        #region Overrides
        public void OverrideEffects(List<Effect> effects)
        {
            Effects = effects;
        }

        public void OverrideRange(int range)
        {
            Range = range;
        }

        /// <summary>
        /// Only the sprite is kept; callers store the icon id in the skill's data themselves.
        /// </summary>
        public void OverrideIcon(Sprite icon, string iconId = null)
        {
            Icon = icon;
        }

        /// <summary>
        /// With keepOnClone, clones of this skill keep the new name.
        /// </summary>
        public void OverrideName(string newName, bool keepOnClone = true)
        {
            Name = newName;
            if (keepOnClone)
                _nameOverride = newName;
        }

        public void SetSkillAnimation(SkillAnim skillAnimation)
        {
            SkillAnimation = skillAnimation;
        }
        #endregion

        /// <summary>
        /// Builds the effects a list of serialized effect entries describes: each one fetched from
        /// the database by id, with its target type, attributes, modified modifiers, duration and
        /// vfx overrides applied.
        /// </summary>
        public static List<Effect> EffectsFromEffectData(List<SkillDataSerializableEffect> effectData, GameDataDatabase gameDataDb)
        {
            List<Effect> effects = new List<Effect>();
            if (effectData == null)
                return effects;

            foreach (SkillDataSerializableEffect serializedEffect in effectData)
            {
                Effect effect = gameDataDb.GetEffectInstance(serializedEffect.effectId);
                effect.SetTargetType(serializedEffect.effectTargetType);

                if (serializedEffect.effectAttributes != null)
                {
                    Dictionary<string, int> attributes = effect.EffectApplicationAttributes.effectAttributes ?? new Dictionary<string, int>();
                    foreach (KeyValuePair<string, int> attribute in serializedEffect.effectAttributes)
                    {
                        attributes[attribute.Key] = attribute.Value;
                    }
                    effect.EffectApplicationAttributes.PopulateAttributes(attributes);
                }

                if (serializedEffect.modifiedModifiers != null)
                {
                    foreach (SerializableModifiedEffectMod modifiedMod in serializedEffect.modifiedModifiers)
                    {
                        Modifier modifier = effect.GetModifier(new Vector2Int(modifiedMod.bucket, modifiedMod.index));
                        if (modifier != null)
                        {
                            modifier.SetValue(Modifier.ReadDataValue(modifiedMod.value));
                            modifier.SetValueModified();
                        }
                    }
                }

                // -1 keeps the effect's own duration.
                if (serializedEffect.modifiedDuration != -1)
                    effect.SetDuration(serializedEffect.modifiedDuration);

                if (!string.IsNullOrEmpty(serializedEffect.vfxOverride))
                    effect.SetVfxOverride(serializedEffect.vfxOverride);

                effects.Add(effect);
            }
            return effects;
        }

        /// <summary>
        /// A copy with a new UniqueId and its own effects and AI information, keeping the run
        /// state and overrides.
        /// </summary>
        public Skill Clone()
        {
            return new Skill(this);
        }

        private Skill(Skill source)
        {
            _data = source._data;
            _gameDataDb = source._gameDataDb;
            _icon = source._icon;
            _nameOverride = source._nameOverride;
            UniqueId = Guid.NewGuid().ToString();

            Id = source.Id;
            Name = source._nameOverride ?? NameFromData(source._data);
            Description = source.Description;
            DebugIsPlayerAccessible = source.DebugIsPlayerAccessible;
            InstantCost = source.InstantCost;
            AwarenessCost = source.AwarenessCost;
            MaxHpCost = source.MaxHpCost;
            InstabilityCost = source.InstabilityCost;
            DisciplineCost = source.DisciplineCost;
            Cooldown = source.Cooldown;
            SharedCooldownGroup = source.SharedCooldownGroup;
            MaxNumberOfUsesPerTurn = source.MaxNumberOfUsesPerTurn;
            Range = source.Range;
            CastingDelay = source.CastingDelay;
            ShadowChance = source.ShadowChance;
            AreaOfEffect = source.AreaOfEffect?.Clone();
            AoeTargetingType = source.AoeTargetingType;
            RequiredCenterTargetType = source.RequiredCenterTargetType;
            DoesRequireUnobstructed = source.DoesRequireUnobstructed;
            DoesAoeFollowOrientation = source.DoesAoeFollowOrientation;
            LineOfSightAoe = source.LineOfSightAoe;
            DoesRetargetOnCast = source.DoesRetargetOnCast;
            DoesSpendAllInstants = source.DoesSpendAllInstants;
            RequiresLineOfSight = source.RequiresLineOfSight;
            NoCombatLog = source.NoCombatLog;
            SkillAnimation = source.SkillAnimation;
            Effects = new List<Effect>();
            foreach (Effect effect in source.Effects)
            {
                Effects.Add(effect.Clone());
            }
            SkillAIInformation = source.SkillAIInformation?.Clone();
            SkillCustomSummonParameters = source.SkillCustomSummonParameters?.Clone();
            SkillAudioVisualEvents = source.SkillAudioVisualEvents;
            SkillApplicationAttributes = source.SkillApplicationAttributes.Clone();

            CurrentCooldown = source.CurrentCooldown;
            HasCooldownJustBeenSet = source.HasCooldownJustBeenSet;
            CurrentCastingDelay = source.CurrentCastingDelay;
            NumberOfTimesUsedThisTurn = source.NumberOfTimesUsedThisTurn;
        }

        private static string NameFromData(SkillData data)
        {
            return string.IsNullOrEmpty(data.overridenName) ? data.name : data.overridenName;
        }

        /// <summary>
        /// A skill of the default definition, for the tooltips' generic constraint.
        /// </summary>
        public Skill() : this(new SkillData(), null)
        {
        }

        /// <summary>
        /// The data's movement effect is moved first (SkillData.SpecialCaseEffectReorder) before the
        /// effects are built, so the caster moves before the other effects resolve. The database
        /// is kept for the icon and for building effects.
        /// </summary>
        public Skill(SkillData data, GameDataDatabase gameDataDb)
        {
            _data = data;
            _gameDataDb = gameDataDb;
            UniqueId = Guid.NewGuid().ToString();

            Id = data.Id;
            Name = NameFromData(data);
            Description = data.description;
            DebugIsPlayerAccessible = data.debugIsPlayerAccessible;
            InstantCost = data.instantCost;
            AwarenessCost = data.awarenessCost;
            MaxHpCost = data.maxHpCost;
            InstabilityCost = data.instabilityCost;
            DisciplineCost = data.disciplineCost;
            Cooldown = data.cooldown;
            SharedCooldownGroup = data.sharedCooldownGroup;
            MaxNumberOfUsesPerTurn = data.maxNumberOfUsesPerTurn;
            Range = data.range;
            CastingDelay = data.castingDelay;
            ShadowChance = data.shadowChance;
            AoeTargetingType = data.aoeTargetingType;
            RequiredCenterTargetType = data.requiredCenterTargetType;
            DoesRequireUnobstructed = data.doesRequireUnobstructed;
            DoesAoeFollowOrientation = data.doesAoeFollowOrientation;
            LineOfSightAoe = data.lineOfSightAoe;
            DoesRetargetOnCast = data.doesRetargetOnCast;
            DoesSpendAllInstants = data.doesSpendAllInstants;
            RequiresLineOfSight = data.requiresLineOfSight;
            NoCombatLog = data.noCombatLog;
            SkillAnimation = data.skillAnimation;
            SkillAIInformation = new SkillAIInformation(data.skillAIInformationData ?? new SkillAIInformationData(), AIPriority.Highest);
            SkillCustomSummonParameters = data.skillCustomSummonParameters;
            SkillAudioVisualEvents = data.skillAudioVisualEvents;
            SkillApplicationAttributes = new SkillApplicationAttributes(data.skillAttributes == null ? new Dictionary<string, int>() : new Dictionary<string, int>(data.skillAttributes));

            if (gameDataDb != null)
            {
                if (!string.IsNullOrEmpty(data.areaOfEffect))
                    AreaOfEffect = gameDataDb.GetAoeInstance(data.areaOfEffect);
                if (data.effectData != null)
                    data.SpecialCaseEffectReorder(gameDataDb);
                Effects = EffectsFromEffectData(data.effectData, gameDataDb);
            }
            else
            {
                Effects = new List<Effect>();
            }

            CurrentCooldown = 0;
            CurrentCastingDelay = CastingDelay;
            NumberOfTimesUsedThisTurn = 0;
        }
    }
}

/*
 * Holds one synapse item instance in two parts: a small persisted part (id, quality, affixes,
 * composing skill, unique id, enhance level, cost multiplier and target-type overrides) and a
 * larger set of JsonIgnore stats taken from a SynapseData definition. New instances come from the
 * SynapseData constructor, and uniques then go through ApplyUniqueItemStats. Saved instances come
 * back from JSON holding only the persisted part and must go through RestoreSavedData. It asks the
 * database for a definition-built instance and replays quality, affix modifiers, overrides and
 * unique stats onto it. Affix modifiers act on the instance's current stats through
 * AffixInterpreter, so the order of these steps decides the final values.
 */
using System;
using System.Collections.Generic;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class Synapse : IItemizable
{
    /// <summary>
    /// Keys into the definition database: RestoreSavedData fetches the base instance by it, and
    /// Name uses it for non-unique synapses.
    /// </summary>
    public string Id { get; private set; }
    public Quality Quality { get; private set; }
    /// <summary>
    /// Persisted and may be null, as the SynapseData constructor leaves it; each use in this class
    /// checks for null first.
    /// </summary>
    public List<AffixData> AffixData { get; set; }


    /// <summary>
    /// ComposingSkill and ComposingSkillId are persisted, copied onto the rebuilt instance by
    /// RestoreSavedData, and read and written through SynapseItem.
    /// </summary>
    public string ComposingSkill { get; set; }
    public string ComposingSkillId { get; set; }
    /// <summary>
    /// Null or empty for a non-unique synapse; RestoreSavedData uses it to fetch the unique data
    /// again.
    /// </summary>
    public string UniqueItemId { get; private set; }
    public int EnhanceLevel { get; private set; }
    /// <summary>
    /// Persisted and copied onto the restored instance; GradeFromMultiplier grades Cost, not this
    /// value.
    /// </summary>
    public float CostMultiplier { get; set; }

    /// <summary>
    /// Non-null only after an Override call or a load from JSON. RestoreSavedData replays it after
    /// the affix modifiers, so it replaces what they set and also blocks the unique item's own
    /// target type.
    /// </summary>
    public EffectTargetType? OverridedEffectTargetType { get; set; }
    public SkillTargetType? OverridedSkillTargetType { get; set; }

    /// <summary>
    /// True for any non-empty UniqueItemId, which also switches Name to the gear localization key.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsUnique => !string.IsNullOrEmpty(UniqueItemId);
    /// <summary>
    /// A unique synapse looks up "gearName_" plus UniqueItemId, any other "synapseName_" plus Id,
    /// so two uniques built on the same definition can show different names.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string Name => IsUnique ? Singleton<LocUtility>.Instance.GetLocStringText("gearName_" + UniqueItemId) : Singleton<LocUtility>.Instance.GetLocStringText("synapseName_" + Id);
    /// <summary>
    /// Picks which group of stats the SynapseData constructor fills and which ladder
    /// GradeFromMultiplier uses.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public SynapseType Type { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public Tier Tier { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public string TierFusionResultSynapse { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public Quality MaximumQuality { get; set; }
    /// <summary>
    /// Starts as the definition's costFactor and is the only input to GradeFromMultiplier.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public float Cost { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public float Rarity { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public string IconId { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public bool OnlyDropsInItsOwnTier { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public bool CanDrop { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public ItemAffix.SynapseTags SynapseTags { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public ItemAffix.SkillIconTags SkillIconTags { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public int EffectSlotNumber { get; set; }
    /// <summary>
    /// Null for FORM synapses whose definition has no aoeId, and for every non-FORM synapse built
    /// from SynapseData.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public AreaOfEffect AoE { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public int Range { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public bool DoesRequireUnobstructed { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public bool DoesFollowAoeOrientation { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public AoeTargetingType FormSynapseType { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public string SummonedEntityId { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public int SummonedEntityBaseDuration { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public int MinimumAwarenessCost { get; private set; }
    /// <summary>
    /// Comes from the definition, is replaced by the unique data's minCooldown for uniques, and can
    /// be reset through UpdateMinCooldownIfNoAwareness.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public int MinimumCooldownIfNoAwareness { get; private set; }
    /// <summary>
    /// The SynapseData constructor sets this only for EFFECT synapses; FORM and EFFICIENCY synapses
    /// keep it null.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public Effect Effect { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public SkillTargetType CompatibleTargetTypes { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public EffectTargetType EffectSynapseTargetType { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public int EffectNamePriority { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public List<string> AwarenessBoostAffixes { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public string EffectPowerBoostAffix { get; private set; }
    /// <summary>
    /// InstantCost through EffectPowerMultiplier are filled by the SynapseData constructor only for
    /// EFFICIENCY synapses; other types keep zeros.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public int InstantCost { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public int Cooldown { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public int MaxHpCost { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public int InstabilityCost { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public float EffectPowerMultiplier { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public int Value { get; private set; }
    [Newtonsoft.Json.JsonIgnore]
    public string NameGeneration { get; set; }

    /// <summary>
    /// Sets the live target type and records it in the persisted nullable, so RestoreSavedData can
    /// replay it onto a rebuilt instance.
    /// </summary>
    public void OverrideEffectTargetType(EffectTargetType effectTargetType)
    {
        EffectSynapseTargetType = effectTargetType;
        OverridedEffectTargetType = effectTargetType;
    }

    /// <summary>
    /// Same pairing as OverrideEffectTargetType: the live value changes now, and the persisted copy
    /// lets the override survive a save and restore.
    /// </summary>
    public void OverrideSkillTargetType(SkillTargetType skillTargetType)
    {
        CompatibleTargetTypes = skillTargetType;
        OverridedSkillTargetType = skillTargetType;
    }

    /// <summary>
    /// Maps Cost to a grade with a descending ladder of inclusive upper bounds, one ladder per
    /// Type. The same Cost grades differently by type. A Cost of 1.2 is above 1.0 and at most 1.5,
    /// which gives B_plus for FORM but A_plus for EFFECT. A Cost of 9.0 gives A for EFFICIENCY
    /// because it is above 8 and at most 9.3.
    /// </summary>
    public SynapseDiscCostGrade GradeFromMultiplier()
    {
        switch (Type)
        {
            // The FORM ladder steps by 0.5 from 1.0 to 5.0, and anything at or under 0.9 gets
            // A_plus.
            case SynapseType.FORM:
                // GRADING SYSTEM BASED ON THE 'FORM SYSTEM' tab in the 'gear cost calculator' 

                if (Cost <= 0.9f) return SynapseDiscCostGrade.A_plus;
                else if (Cost <= 1.0f) return SynapseDiscCostGrade.A;
                else if (Cost <= 1.5f) return SynapseDiscCostGrade.B_plus;
                else if (Cost <= 2.0f) return SynapseDiscCostGrade.B;
                else if (Cost <= 2.5f) return SynapseDiscCostGrade.C_plus;
                else if (Cost <= 3.0f) return SynapseDiscCostGrade.C;
                else if (Cost <= 3.5f) return SynapseDiscCostGrade.D_plus;
                else if (Cost <= 4.0f) return SynapseDiscCostGrade.D;
                else if (Cost <= 4.5f) return SynapseDiscCostGrade.E_plus;
                else if (Cost <= 5.0f) return SynapseDiscCostGrade.E;
                else return SynapseDiscCostGrade.F; //(no F+)

            // Here a Cost of 1.0 or less gives Special, the top of this ladder, and anything above
            // 8.5 falls to F.
            case SynapseType.EFFECT:
                // GRADING SYSTEM BASED ON THE 'EFFECT SYSTEM' tab in the 'gear cost calculator'
 
                if (Cost <= 1.0f) return SynapseDiscCostGrade.Special;
                else if (Cost <= 1.5f) return SynapseDiscCostGrade.A_plus;
                else if (Cost <= 2.0f) return SynapseDiscCostGrade.A;
                else if (Cost <= 2.5f) return SynapseDiscCostGrade.B_plus;
                else if (Cost <= 3.0f) return SynapseDiscCostGrade.B;
                else if (Cost <= 3.5f) return SynapseDiscCostGrade.C_plus;
                else if (Cost <= 4.0f) return SynapseDiscCostGrade.C;
                else if (Cost <= 4.5f) return SynapseDiscCostGrade.D_plus;
                else if (Cost <= 5.0f) return SynapseDiscCostGrade.D;
                else if (Cost <= 6.0f) return SynapseDiscCostGrade.E_plus;
                else if (Cost <= 7.5f) return SynapseDiscCostGrade.E;
                else if (Cost <= 8.5f) return SynapseDiscCostGrade.F_plus;
                else return SynapseDiscCostGrade.F;

            // This ladder runs on a much wider scale, from S_plusPlus at 5 or less up through 100.
            case SynapseType.EFFICIENCY:
                // GRADING SYSTEM BASED ON THE 'EFFICIENCY SYSTEM' tab in the 'gear cost calculator'

                if (Cost <= 5f) return SynapseDiscCostGrade.S_plusPlus;
                else if (Cost <= 6f) return SynapseDiscCostGrade.S_plus;
                else if (Cost <= 7f) return SynapseDiscCostGrade.S;
                else if (Cost <= 8f) return SynapseDiscCostGrade.A_plus;
                else if (Cost <= 9.3f) return SynapseDiscCostGrade.A;
                else if (Cost <= 10.5f) return SynapseDiscCostGrade.B_plus;
                else if (Cost <= 12.9f) return SynapseDiscCostGrade.B;
                else if (Cost <= 16.5f) return SynapseDiscCostGrade.C_plus;
                else if (Cost <= 21) return SynapseDiscCostGrade.C;
                else if (Cost <= 25) return SynapseDiscCostGrade.D_plus;
                else if (Cost <= 28) return SynapseDiscCostGrade.D;
                else if (Cost <= 33) return SynapseDiscCostGrade.E_plus;
                else if (Cost <= 40) return SynapseDiscCostGrade.E;
                else if (Cost <= 50) return SynapseDiscCostGrade.F_plus;
                else if (Cost <= 66) return SynapseDiscCostGrade.F;
                else if (Cost <= 100) return SynapseDiscCostGrade.F_minus;
                else return SynapseDiscCostGrade.F;

            // Any other SynapseType gets Special without looking at Cost.
            default:
                return SynapseDiscCostGrade.Special;
        }
    }

    /// <summary>
    /// Json.NET calls this when loading a save, matching parameters to keys by name. It sets only
    /// the persisted properties, so Type, Cost, IconId, Effect and every other JsonIgnore stat stay
    /// at their defaults until RestoreSavedData rebuilds the instance.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public Synapse(string id, Quality quality, List<AffixData> affixData,
        string composingSkill, string composingSkillId, string uniqueItemId, int enhanceLevel, float costMultiplier, EffectTargetType? OverridedEffectTargetType, SkillTargetType? OverridedSkillTargetType)
    {
        Id = id;
        Quality = quality;
        AffixData = affixData;
        ComposingSkill = composingSkill;
        ComposingSkillId = composingSkillId;
        UniqueItemId = uniqueItemId;
        EnhanceLevel = enhanceLevel;
        CostMultiplier = costMultiplier;
        this.OverridedEffectTargetType = OverridedEffectTargetType;
        this.OverridedSkillTargetType = OverridedSkillTargetType;
    }

    /// <summary>
    /// Sets every stat directly, with no database involved. ComposingSkill, ComposingSkillId,
    /// UniqueItemId and both target-type overrides are not parameters, so they stay null.
    /// </summary>
    public Synapse(
        string Id,
        Quality Quality,
        List<AffixData> AffixData,
        SynapseType Type,
        Tier Tier,
        string TierFusionResultSynapse,
        Quality MaximumQuality,
        float Cost,
        float Rarity,
        string IconId,
        bool OnlyDropsInItsOwnTier,
        bool CanDrop,
        ItemAffix.SynapseTags SynapseTags,
        ItemAffix.SkillIconTags SkillIconTags,
        int EffectSlotNumber,
        AreaOfEffect AoE,
        int Range,
        bool DoesRequireUnobstructed,
        bool DoesFollowAoeOrientation,
        AoeTargetingType FormSynapseType,
        string SummonedEntityId,
        int SummonedEntityBaseDuration,
        int MinimumAwarenessCost,
        int MinimumCooldownIfNoAwareness,
        Effect Effect,
        SkillTargetType CompatibleTargetTypes,
        EffectTargetType EffectSynapseTargetType,
        int InstantCost,
        int Cooldown,
        int MaxHpCost,
        int InstabilityCost,
        float EffectPowerMultiplier,
        int Value,
        string NameGeneration,
        int EffectNamePriority,
        List<string> AwarenessBoostAffixes,
        string EffectPowerBoostAffix,
        int EnhanceLevel,
        float CostMultiplier
    )
    {
        this.Id = Id;
        this.Quality = Quality;
        this.AffixData = AffixData;
        this.Type = Type;
        this.Tier = Tier;
        this.TierFusionResultSynapse = TierFusionResultSynapse;
        this.MaximumQuality = MaximumQuality;
        this.Cost = Cost;
        this.Rarity = Rarity;
        this.IconId = IconId;
        this.OnlyDropsInItsOwnTier = OnlyDropsInItsOwnTier;
        this.CanDrop = CanDrop;
        this.SynapseTags = SynapseTags;
        this.SkillIconTags = SkillIconTags;
        this.EffectSlotNumber = EffectSlotNumber;
        this.AoE = AoE;
        this.Range = Range;
        this.DoesRequireUnobstructed = DoesRequireUnobstructed;
        this.DoesFollowAoeOrientation = DoesFollowAoeOrientation;
        this.FormSynapseType = FormSynapseType;
        this.SummonedEntityId = SummonedEntityId;
        this.SummonedEntityBaseDuration = SummonedEntityBaseDuration;
        this.MinimumAwarenessCost = MinimumAwarenessCost;
        this.MinimumCooldownIfNoAwareness = MinimumCooldownIfNoAwareness;
        this.Effect = Effect;
        this.CompatibleTargetTypes = CompatibleTargetTypes;
        this.EffectSynapseTargetType = EffectSynapseTargetType;
        this.InstantCost = InstantCost;
        this.Cooldown = Cooldown;
        this.MaxHpCost = MaxHpCost;
        this.InstabilityCost = InstabilityCost;
        this.EffectPowerMultiplier = EffectPowerMultiplier;
        this.Value = Value;
        this.NameGeneration = NameGeneration;
        this.EffectNamePriority = EffectNamePriority;
        this.AwarenessBoostAffixes = AwarenessBoostAffixes;
        this.EffectPowerBoostAffix = EffectPowerBoostAffix;
        this.EnhanceLevel = EnhanceLevel;
        this.CostMultiplier = CostMultiplier;
    }

    /// <summary>
    /// Builds a non-unique instance at NORMAL quality from a definition. It copies the common
    /// fields first, then only the group matching Type, so a FORM synapse keeps default effect and
    /// efficiency stats.
    /// </summary>
    public Synapse(SynapseData data, GameDataDatabase gameDataDatabase)
    {
        Id = data.Id;
        Type = data.type;
        Tier = data.Tier;
        Quality = Quality.NORMAL;
        Value = data.Value;
        TierFusionResultSynapse = data.tierFusionResultSynapse;
        MaximumQuality = data.maximumQuality;
        Cost = data.costFactor;
        Rarity = data.Rarity;
        IconId = data.IconId;
        OnlyDropsInItsOwnTier = data.onlyDropsInItsOwnTier;
        CanDrop = data.canDrop;
        SynapseTags = data.synapseTags;
        SkillIconTags = data.skillIconTags;

        MinimumAwarenessCost = data.minimumAwarenessCost;
        MinimumCooldownIfNoAwareness = data.minimumCooldownIfNoAwareness;

        //type specific data
        switch (Type)
        {
            case SynapseType.FORM:
                EffectSlotNumber = data.effectSlotNumber;

                // A FORM definition with a null or empty aoeId only logs a warning and keeps AoE
                // null; the database is not queried.
                if (string.IsNullOrEmpty(data.aoeId))
                {
                    WLog.LogWarning("Synapse " + data.Id + " has no aoe id", WLog.LogLevel.fundamental);
                    AoE = null;
                }
                else
                {
                    AoE = gameDataDatabase.GetAoeInstance(data.aoeId);
                }

                Range = data.range;
                DoesRequireUnobstructed = data.doesRequireUnobstructed;
                DoesFollowAoeOrientation = data.doesFollowAoeOrientation;

                FormSynapseType = data.formSynapseType;
                SummonedEntityId = data.summonedEntityId;
                SummonedEntityBaseDuration = data.summonedEntityBaseDuration;
                break;

            case SynapseType.EFFECT:
                // Effect is resolved through the database by effectId.
                Effect = gameDataDatabase.GetEffectInstance(data.effectId);
                CompatibleTargetTypes = data.compatibleTargetTypes;
                EffectSynapseTargetType = data.effectTargetType;
                EffectNamePriority = data.effectNamePriority;

                // The list is assigned by reference, so this synapse and its definition share the
                // same affix-name list.
                AwarenessBoostAffixes = data.awarenessBoostAffixes;
                EffectPowerBoostAffix = data.effectPowerBoostAffix;
                break;

            case SynapseType.EFFICIENCY:
                InstantCost = data.instantCost;
                Cooldown = data.cooldown;
                MaxHpCost = data.maxHpCost;
                InstabilityCost = data.instabilityCost;
                EffectPowerMultiplier = data.effectPowerMultiplier;

                break;
        }

        NameGeneration = data.nameGeneration;

        // A plain instance starts with no affix list and a CostMultiplier of 1;
        // ApplyUniqueItemStats or RestoreSavedData supply affixes later.
        AffixData = null;
        CostMultiplier = 1;
    }

    public Synapse() { }

    /// <summary>
    /// Turns a definition-built instance into a unique one. It first sets the unique id, quality,
    /// tier, value and base minimum cooldown, then replaces the affix list with clones of the
    /// unique's affixes. Last, it applies each modifier through the interpreter. The base values
    /// must be in place first because the modifiers work on this instance's current stats.
    /// </summary>
    internal void ApplyUniqueItemStats(UniqueSynapseData uniqueSynapseData, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        UniqueItemId = uniqueSynapseData.Id;
        Quality = uniqueSynapseData.Quality;
        Tier = uniqueSynapseData.Tier;
        Value = uniqueSynapseData.Value;
        MinimumCooldownIfNoAwareness = uniqueSynapseData.minCooldown;

        EffectTargetType effectSynapseTargetType = uniqueSynapseData.effectTargetType;
        // An effectTargetType whose underlying value is 0 or below keeps the definition's target
        // type; only positive values replace it.
        if ((int)effectSynapseTargetType > 0)
        {
            EffectSynapseTargetType = effectSynapseTargetType;
        }


        // An existing list is cleared and reused, so earlier affixes are dropped rather than
        // stacked with the unique's.
        if (AffixData != null)
        {
            AffixData.Clear();
        }
        else
        {
            AffixData = new List<AffixData>();
        }

        foreach (AffixData affix in uniqueSynapseData.AffixData)
        {
            // Cloning keeps the unique definition's affix objects out of this instance's list.
            AffixData newAffix = affix.Clone();
            AffixData.Add(newAffix);

            foreach (AffixModifierAndChosenValue affixModifierAndChosenValue in newAffix.affixModifiers)
            {
                affixInterpreter.ApplyAffixModToSynapse(this, affixModifierAndChosenValue.aMod, affixModifierAndChosenValue.chosenValue);
            }
        }
    }

    /// <summary>
    /// Value is recomputed from the current Value only when a database is passed; with null, only
    /// Quality changes.
    /// </summary>
    public void UpdateQuality(Quality quality, GameDataDatabase gameDataDb)
    {
        Quality = quality;
        if (gameDataDb != null)
        {
            Value = ProceduralGenerationScriptableObject.GetQualityValue(Value, quality);
        }
    }

    public void UpdateEnhanceLevel(int enhanceLevel)
    {
        EnhanceLevel = enhanceLevel;
    }

    public void UpdateMinCooldownIfNoAwareness(int minCooldown)
    {
        MinimumCooldownIfNoAwareness = minCooldown;
    }

    /// <summary>
    /// Deep-copies the affix list item by item and keeps a null list as null. It builds the copy
    /// through the JSON constructor, so only persisted fields carry over, and RestoreSavedData on
    /// the copy yields a full instance.
    /// </summary>
    public Synapse Clone()
    {
        List<AffixData> affixData = AffixData != null ? new List<AffixData>() : null;
        if (affixData != null)
        {
            foreach (AffixData affix in AffixData)
            {
                affixData.Add(affix.Clone());
            }
        }

        return new Synapse(Id, Quality, affixData, ComposingSkill, ComposingSkillId, UniqueItemId,
            EnhanceLevel, CostMultiplier, OverridedEffectTargetType, OverridedSkillTargetType);
    }

    /// <summary>
    /// Returns a rebuilt instance instead of changing this one's stats. It starts from the
    /// database's instance for Id and applies, in order: saved quality, the unique's base cooldown,
    /// affix modifiers, composing skill, cost multiplier, overrides, the unique's tier and value,
    /// and enhance level.
    /// </summary>
    public Synapse RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
    {
        Synapse copyFromStaticDB = gameDatabase.GetSynapseInstance(Id);
        copyFromStaticDB.UpdateQuality(Quality, gameDatabase);
        // The database entry for UniqueItemId must be a UniqueSynapseData, or this cast throws;
        // with no unique id this stays null.
        UniqueSynapseData uniqueSynapseData = string.IsNullOrEmpty(UniqueItemId) ? null : (UniqueSynapseData)(object)gameDatabase.GetUniqueItemDataInstance(UniqueItemId);
        // A unique synapse's minimum cooldown is set before the affix mods add to it, as in
        // ApplyUniqueItemStats.
        if (uniqueSynapseData != null)
        {
            copyFromStaticDB.MinimumCooldownIfNoAwareness = uniqueSynapseData.minCooldown;
        }
        // The saved list is assigned, not copied, so this object and the rebuilt one share it.
        copyFromStaticDB.AffixData = AffixData;

        if (copyFromStaticDB.AffixData != null)
        {
            foreach (AffixData affix in copyFromStaticDB.AffixData)
            {
                foreach (AffixModifierAndChosenValue affixModifierAndChosenValue in affix.affixModifiers)
                {
                    affixInterpreter.ApplyAffixModToSynapse(copyFromStaticDB, affixModifierAndChosenValue.aMod, affixModifierAndChosenValue.chosenValue);
                }
            }
        }

        copyFromStaticDB.ComposingSkill = ComposingSkill;
        copyFromStaticDB.ComposingSkillId = ComposingSkillId;
        copyFromStaticDB.CostMultiplier = CostMultiplier;


        // Overrides run after the affix modifiers, so a saved override replaces whatever target
        // type the modifiers left.
        if (OverridedEffectTargetType != null) { copyFromStaticDB.OverrideEffectTargetType((EffectTargetType)OverridedEffectTargetType); }
        if (OverridedSkillTargetType != null) { copyFromStaticDB.OverrideSkillTargetType((SkillTargetType)OverridedSkillTargetType); }


        copyFromStaticDB.UniqueItemId = UniqueItemId;

        // The unique's tier and value are set after UpdateQuality, so they replace the
        // quality-adjusted Value rather than being adjusted themselves.
        if (!string.IsNullOrEmpty(UniqueItemId))
        {
            if (uniqueSynapseData != null)
            {
                copyFromStaticDB.Tier = uniqueSynapseData.Tier;
                copyFromStaticDB.Value = uniqueSynapseData.Value;

                EffectTargetType effectSynapseTargetType = uniqueSynapseData.effectTargetType;
                // The unique's target type applies only when it is positive and no override was
                // saved, so an override still wins.
                if ((int)effectSynapseTargetType > 0 && OverridedEffectTargetType == null)
                {
                    copyFromStaticDB.EffectSynapseTargetType = effectSynapseTargetType;
                }
            }

        }

        copyFromStaticDB.EnhanceLevel = EnhanceLevel;

        return copyFromStaticDB;
    }
}

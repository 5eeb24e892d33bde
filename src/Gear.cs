/*
 * Represents one equippable gear instance, built from its GearData template, from saved JSON, or
 * from a unique item definition. Only the fields set by the JSON constructor are saved. Every
 * [JsonIgnore] property is rebuilt by RestoreSavedData, which fetches a fresh instance from
 * GameDataDatabase, copies the saved state onto it, and replays each saved affix modifier through
 * AffixInterpreter. ApplyUniqueItemStats replaces template stats with a unique item's stats and
 * affixes, and resolves glove values for the current EnhanceLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Mitevel.Patterns;
using Transposition = Mitevel.Transposition;

/// <summary>
/// Physical gear that can be equipped by the player.
/// </summary>
public class Gear : IItemizable
{
    /// <summary>
    /// id of the required level up game item for gloves
    /// </summary>
    public const string BASE_GLOVES_ID = "Simple gloves";

    /// <summary>
    /// Id selects the template in GameDataDatabase when restoring, and forms the localization key
    /// for non-unique gear.
    /// </summary>
    public string Id { get; private set; }
    public string BaseId { get; private set; }
    public Quality Quality { get; private set; }
    public List<AffixData> AffixData { get; set; }
    public List<AffixData> MainAffixData { get; set; }
    /// <summary>
    /// A null or empty value means the gear is not unique, as IsUnique checks.
    /// </summary>
    public string UniqueItemId { get; private set; }
    public int EnhanceLevel { get; private set; }
    public bool NeedSkillReforging { get; private set; }

    [JsonIgnore] public bool IsUnique => !String.IsNullOrEmpty(UniqueItemId);
    /// <summary>
    /// Properties from here down are left out of JSON and come back from game data through
    /// RestoreSavedData.
    /// </summary>
    [JsonIgnore] public string IconId { get; private set; }
    [JsonIgnore] public GearType Type { get; private set; }
    [JsonIgnore] public Tier Tier { get; private set; }
    [JsonIgnore] public float Rarity { get; private set; }
    [JsonIgnore] public int Value { get; private set; }
    /// <summary>
    /// Builds the key from "gearName_" plus UniqueItemId for unique gear, or plus Id otherwise; for
    /// example, Id "Ring" gives "gearName_Ring".
    /// </summary>
    [JsonIgnore] public string Name => IsUnique
        ? Singleton<LocUtility>.Instance.GetLocStringText("gearName_" + UniqueItemId)
        : Singleton<LocUtility>.Instance.GetLocStringText("gearName_" + Id);
    [JsonIgnore] public bool CanDrop { get; private set; }
    [JsonIgnore] public GearTags Tags { get; private set; }
    [JsonIgnore] public Quality MaximumQuality { get; private set; }
    [JsonIgnore] public bool OnlyDropsInItsOwnTier { get; private set; }
    [JsonIgnore] public string GloveAreaOfEffect { get; private set; }
    [JsonIgnore] public Transposition.Effect GloveAutoAttackEffect { get; private set; }
    [JsonIgnore] public int GloveAutoAttackApCost { get; private set; }
    /// <summary>
    /// After either full constructor this is never below 1, because they turn zero or negative
    /// ranges into 1.
    /// </summary>
    [JsonIgnore] public int GloveAutoAttackRange { get; private set; }
    [JsonIgnore] public Transposition.SkillTargetType GloveAutoAttackTargetType { get; private set; }
    [JsonIgnore] public string GloveAutoAttackIconID { get; private set; }
    [JsonIgnore] public string CloakSkinId { get; private set; }

    /// Applies the unique item properties, called when the gear is generated from a unique item
    public void ApplyUniqueItemStats(UniqueGearData uniqueGearData, GameDataDatabase gameDataDatabase,
        AffixInterpreter affixInterpreter)
    {
        // The unique item's icon, tier, value and skin replace the template's, and its Quality
        // replaces the current one.
        UniqueItemId = uniqueGearData.Id;
        Quality = uniqueGearData.Quality;

        IconId = uniqueGearData.IconId;
        Tier = uniqueGearData.Tier;
        Value = uniqueGearData.Value;
        CloakSkinId = uniqueGearData.cloakSkinId;

        // Glove values are read for the current EnhanceLevel, so raising the level afterwards
        // leaves them at the old level until stats are applied again. Gloves never have their main
        // affixes replaced here.
        if (Type == GearType.Gloves)
        {
            GloveAreaOfEffect = uniqueGearData.GetGlovesAreaOfEffect(EnhanceLevel);
            GloveAutoAttackApCost = uniqueGearData.GetGlovesApCost(EnhanceLevel);
            GloveAutoAttackRange = uniqueGearData.GetGlovesRange(EnhanceLevel);
            GloveAutoAttackEffect = gameDataDatabase.GetEffectInstance(uniqueGearData.GetGlovesEffect(EnhanceLevel));
            // Maps the skill target type to effect targets: FOE and SELF both give FOE, ALLY gives
            // ALLY, and any other value gives ALLY | FOE.
            switch (GloveAutoAttackTargetType)
            {
                case Transposition.SkillTargetType.FOE:
                case Transposition.SkillTargetType.SELF:
                    GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.FOE);
                    break;
                case Transposition.SkillTargetType.ALLY:
                    GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.ALLY);
                    break;
                default:
                    GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.ALLY |
                                                        Transposition.EffectTargetType.FOE);
                    break;
            }
        }
        else
        {
            CloakSkinId = uniqueGearData.cloakSkinId;

            // If the unique item keeps its main affixes, the existing MainAffixData and the mods
            // already applied from it stay as they are.
            if (!uniqueGearData.KeepMainAffixes)
            {
                // The existing list is cleared rather than replaced, so any other holder of the
                // same list sees the new contents.
                if (MainAffixData != null)
                {
                    MainAffixData.Clear();
                }
                else
                {
                    MainAffixData = new List<AffixData>();
                }

                foreach (var mainAffix in uniqueGearData.GetMainAffixData(EnhanceLevel))
                {
                    // Each main affix is stored as a clone rather than the entry GetMainAffixData
                    // returned. Each of its modifiers is applied to this gear right away with its
                    // chosenValue.
                    var mainAffixDataInstance = mainAffix.Clone();
                    MainAffixData.Add(mainAffixDataInstance);

                    foreach (var currentAffixModifier in mainAffixDataInstance.affixModifiers)
                    {
                        affixInterpreter.ApplyAffixModToGear(this, currentAffixModifier.aMod,
                            currentAffixModifier.chosenValue);
                    }
                }
            }
        }

        // Regular affixes are replaced for every gear type, gloves included. They use the same
        // clear-or-create step and apply their modifiers immediately, after the main affixes.
        if (AffixData != null)
        {
            AffixData.Clear();
        }
        else
        {
            AffixData = new List<AffixData>();
        }

        foreach (var affix in uniqueGearData.GetAffixData(EnhanceLevel))
        {
            var affixDataInstance = affix.Clone();
            AffixData.Add(affixDataInstance);

            foreach (var currentAffixModifier in affixDataInstance.affixModifiers)
            {
                affixInterpreter.ApplyAffixModToGear(this, currentAffixModifier.aMod, currentAffixModifier.chosenValue);
            }
        }
    }

    /// Updates gear's quality and value.
    public void UpdateQuality(Quality quality, GameDataDatabase gameDataDb)
    {
        Quality = quality;
        // Passes in the current Value rather than the template's, and GetQualityValue derives the
        // new value from it.
        Value = ProceduralGenerationScriptableObject.GetQualityValue(Value, quality);
    }

    public void UpdateEnhanceLevel(int enhanceLevel)
    {
        // Only stores the level. Level-dependent glove stats and affixes are read for it the next
        // time ApplyUniqueItemStats or RestoreSavedData runs.
        EnhanceLevel = enhanceLevel;
    }

    public Gear Clone()
    {
        // Each affix is cloned so the copy's lists are separate from this gear's, and a null list
        // stays null. Only the saved fields go through the JSON constructor, so the copy lacks
        // Type, Tier, glove stats and other template data until it is restored.
        var mainAffixClone = MainAffixData == null ? null : new List<AffixData>();
        mainAffixClone?.AddRange(MainAffixData.Select(ad => ad.Clone()));
        var affixClone = AffixData == null ? null : new List<AffixData>();
        affixClone?.AddRange(AffixData.Select(ad => ad.Clone()));
        return new Gear(Id, Quality, mainAffixClone, affixClone, UniqueItemId, EnhanceLevel, NeedSkillReforging);
    }

    /// <summary>
    /// Restores a saved gear. Keeps its quality, affixes, enhance level and main affixes.
    /// Reloads game datas.
    /// </summary>
    public Gear RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
    {
        // Starts from a fresh template instance, so every [JsonIgnore] property comes from current
        // game data rather than from the save.
        var restoredGear = gameDatabase.GetGearInstance(Id);

        // Quality is applied before the unique branch runs. For unique gear, the Value computed
        // here is then overwritten by the unique item's Value.
        restoredGear.UpdateQuality(Quality, gameDatabase);

        // Restore main affixes data to generated gear
        restoredGear.MainAffixData = MainAffixData;
        // The main affix list assigned just above is this gear's own list, not a copy, so both
        // gears share it.
        restoredGear.UniqueItemId = UniqueItemId;

        if (!String.IsNullOrEmpty(UniqueItemId))
        {
            // Item is unique, set its stats before setting affixes
            var uniqueItemData = (UniqueGearData)gameDatabase.GetUniqueItemDataInstance(UniqueItemId);

            restoredGear.IconId = uniqueItemData.IconId;
            restoredGear.Tier = uniqueItemData.Tier;
            restoredGear.Value = uniqueItemData.Value;
            restoredGear.CloakSkinId = uniqueItemData.cloakSkinId;
            if (restoredGear.Type == GearType.Gloves)
            {
                // Glove values use this gear's saved EnhanceLevel, because the restored gear's own
                // level is only assigned at the end.
                restoredGear.GloveAutoAttackRange = uniqueItemData.GetGlovesRange(EnhanceLevel);
                restoredGear.GloveAutoAttackApCost = uniqueItemData.GetGlovesApCost(EnhanceLevel);
                restoredGear.GloveAreaOfEffect = uniqueItemData.GetGlovesAreaOfEffect(EnhanceLevel);
                restoredGear.GloveAutoAttackEffect =
                    gameDatabase.GetEffectInstance(uniqueItemData.GetGlovesEffect(EnhanceLevel));
                switch (restoredGear.GloveAutoAttackTargetType)
                {
                    case Transposition.SkillTargetType.FOE:
                    case Transposition.SkillTargetType.SELF:
                        restoredGear.GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.FOE);
                        break;
                    case Transposition.SkillTargetType.ALLY:
                        restoredGear.GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.ALLY);
                        break;
                    default:
                        restoredGear.GloveAutoAttackEffect.SetTargetType(Transposition.EffectTargetType.ALLY |
                                                                         Transposition.EffectTargetType.FOE);
                        break;
                }
            }
        }

        // Set main affix mods
        if (restoredGear.MainAffixData != null)
        {
            // Main affix modifiers are replayed before regular ones, the same order
            // ApplyUniqueItemStats uses.
            foreach (var modifier in restoredGear.MainAffixData.SelectMany(aData => aData.affixModifiers))
            {
                affixInterpreter.ApplyAffixModToGear(restoredGear, modifier.aMod, modifier.chosenValue);
            }
        }

        // Apply saved gear state
        restoredGear.AffixData = AffixData;

        // A null saved list leaves the restored gear with null AffixData and applies no further
        // modifiers. A non-null list is shared with this gear, not copied.
        if (restoredGear.AffixData is not null)
        {
            foreach (var modifier in restoredGear.AffixData.SelectMany(aData => aData.affixModifiers))
            {
                affixInterpreter.ApplyAffixModToGear(restoredGear, modifier.aMod, modifier.chosenValue);
            }
        }

        restoredGear.EnhanceLevel = EnhanceLevel;

        return restoredGear;
    }

    /// <summary>
    /// Used for deserialization and by Clone. It sets only the saved state and leaves every
    /// [JsonIgnore] property at its default until RestoreSavedData builds a complete gear.
    /// </summary>
    [JsonConstructor]
    public Gear(string id, Quality quality, List<AffixData> mainAffixData, List<AffixData> affixData,
        string uniqueItemId, int enhanceLevel, bool needSkillReforging)
    {
        Id = id;
        Quality = quality;
        MainAffixData = mainAffixData;
        AffixData = affixData;
        UniqueItemId = uniqueItemId;
        EnhanceLevel = enhanceLevel;

        NeedSkillReforging = needSkillReforging;
    }

    /// <summary>
    /// Copies every value as given, except that a glove range of zero or below becomes 1 (0 or -3
    /// gives 1, 2 stays 2). The glove effect is stored without setting its target type.
    /// </summary>
    public Gear(string id, string baseId, bool canDrop, Quality quality, List<AffixData> affixData,
        GearType type, Tier tier, GearTags tags, Quality maximumQuality, float rarity, string iconId,
        bool onlyDropsInItsOwnTier, int value, List<AffixData> mainAffixData, string gloveAreaOfEffect,
        Transposition.Effect gloveAutoAttackEffect, int gloveAutoAttackApCost, int gloveAutoAttackRange,
        Transposition.SkillTargetType gloveAutoAttackTargetType, string gloveAutoAttackIconId, string cloakSkinId,
        int enhanceLevel, bool needSkillReforging)
    {
        Id = id;
        BaseId = baseId;
        CanDrop = canDrop;
        Quality = quality;
        AffixData = affixData;
        Type = type;
        Tier = tier;
        Tags = tags;
        MaximumQuality = maximumQuality;
        Rarity = rarity;
        IconId = iconId;
        OnlyDropsInItsOwnTier = onlyDropsInItsOwnTier;
        Value = value;
        MainAffixData = mainAffixData;
        GloveAreaOfEffect = gloveAreaOfEffect;
        GloveAutoAttackEffect = gloveAutoAttackEffect;
        GloveAutoAttackApCost = gloveAutoAttackApCost;
        GloveAutoAttackRange = gloveAutoAttackRange > 0 ? gloveAutoAttackRange : 1;
        GloveAutoAttackTargetType = gloveAutoAttackTargetType;
        GloveAutoAttackIconID = gloveAutoAttackIconId;
        CloakSkinId = cloakSkinId;
        EnhanceLevel = enhanceLevel;

        NeedSkillReforging = needSkillReforging;
    }

    /// <summary>
    /// Builds a gear of NORMAL quality with no affixes from its template. Both affix lists start
    /// null, and BaseId, tags and drop rules are copied straight from the data.
    /// </summary>
    public Gear(GearData data, GameDataDatabase gameDataDatabase)
    {
        Id = data.Id;
        BaseId = data.BaseId;
        CanDrop = data.canDrop;
        Type = data.type;
        Tier = data.Tier;
        Quality = Quality.NORMAL;
        Value = data.Value;
        IconId = data.IconId;
        Tags = data.tags;
        MaximumQuality = data.maximumQuality;
        Rarity = data.Rarity;
        OnlyDropsInItsOwnTier = data.onlyDropsInItsOwnTier;

        NeedSkillReforging = data.needSkillReforging;

        // Glove fields are filled only for gloves. Other gear leaves them at their defaults, with
        // GloveAutoAttackEffect null.
        if (Type == GearType.Gloves)
        {
            GloveAreaOfEffect = data.gloveAreaOfEffect;
            GloveAutoAttackApCost = data.gloveAutoAttackApCost;
            GloveAutoAttackTargetType = data.glovesAutoAttackTargetType;
            GloveAutoAttackRange = data.gloveAutoAttackRange > 0 ? data.gloveAutoAttackRange : 1;
            var gloveAutoAttack = gameDataDatabase.GetEffectInstance(data.gloveAutoAttackEffect);
            // FOE and SELF give FOE, ALLY gives ALLY, and any other value gives ALLY | FOE, the
            // same mapping as the switch in ApplyUniqueItemStats.
            gloveAutoAttack.SetTargetType(GloveAutoAttackTargetType == Transposition.SkillTargetType.FOE
                ? Transposition.EffectTargetType.FOE
                : GloveAutoAttackTargetType == Transposition.SkillTargetType.ALLY
                    ? Transposition.EffectTargetType.ALLY
                    : GloveAutoAttackTargetType == Transposition.SkillTargetType.SELF
                        ? Transposition.EffectTargetType.FOE
                        : Transposition.EffectTargetType.ALLY | Transposition.EffectTargetType.FOE);
            GloveAutoAttackEffect = gloveAutoAttack;
            GloveAutoAttackIconID = data.gloveAutoAttackIconId;
        }

        CloakSkinId = data.cloakSkinId;
        MainAffixData = null;
        AffixData = null;
    }

    /// <summary>
    /// Leaves every property at its default, with null strings and lists.
    /// </summary>
    public Gear()
    {
    }
}

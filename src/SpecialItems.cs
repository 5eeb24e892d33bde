/*
 * Defines unique item data for gear and synapses. Both extend a base that holds shared identity
 * and value fields and is serialized with a known-types converter, so the concrete subclass comes
 * back from JSON. Each subclass keeps base stats plus a list of per-enhancement overrides. Every
 * level-dependent getter returns the base value at level 0 or when no overrides exist. Otherwise
 * it returns the override at index level minus one, clamped to the last entry. ApplyUniqueData
 * stores the generic item and hands this data to the stored data of the gear or synapse item it
 * wraps. Clone builds deep copies of every affix list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Enums;
using Mitevel.GenericMechanics.Effects;
using Mitevel.Localization;
using Mitevel.Transposition;

/// <summary>
/// The JsonKnownTypes converter writes a type discriminator, so a UniqueGearData or
/// UniqueSynapseData is read back as that subclass rather than as the base.
/// </summary>
[JsonConverter(typeof(JsonKnownTypes.JsonKnownTypesConverter<UniqueItemData>))]
public class UniqueItemData : IGameData, IItemizable
{
    public enum EBaseItemType
    {
        NONE,
        GEAR,
        SYNAPSE
    }

    /// <summary>
    /// Virtual so each subclass can set its own default, which JSON or constructor values can still
    /// replace.
    /// </summary>
    public virtual EBaseItemType BaseItemType { get; set; }
    public string Id { get; set; }
    public string BaseItemId { get; set; }
    public string Name { get; set; }
    public string IconId { get; set; }
    public float Rarity { get; set; }
    public int MaxEnhance { get; set; }
    public Tier Tier { get; set; }
    public Quality Quality { get; set; }
    public int Value { get; set; }

    /// <summary>
    /// Not serialized; it is set only when ApplyUniqueData is called.
    /// </summary>
    [JsonIgnore] public GenericItem Item { get; protected set; }

    public virtual IGameData Clone()
    {
        // The base class gives no implementation, so each subclass has to override Clone and
        // ApplyUniqueData.
        throw new NotImplementedException();
    }

    public virtual void ApplyUniqueData(GenericItem item, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        throw new NotImplementedException();
    }

    public UniqueItemData(){}
}

public class UniqueGearData : UniqueItemData
{
    public override EBaseItemType BaseItemType { get; set; } = EBaseItemType.GEAR;
    public GearType gearType;
    public int gloveApCost;
    public int gloveRange;
    public string gloveAreaOfEffect;
    public string gloveEffect;
    public string cloakSkinId;

    /// <summary>
    /// MainAffixData and AffixData are the base lists used at enhancement level 0; the overrides
    /// replace them at higher levels.
    /// </summary>
    public List<AffixData> MainAffixData;
    public List<AffixData> AffixData;
    public bool KeepMainAffixes { get; set; }
    public List<AffixOverride> EnhanceAffixDataOverride;

    public override void ApplyUniqueData(GenericItem item, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        // The cast throws InvalidCastException if the generic item does not wrap a GearItem.
        Item = item;
        ((GearItem)Item.GetData()).StoredData.ApplyUniqueItemStats(this, gameDataDb, affixInterpreter);
    }

    public List<AffixData> GetMainAffixData(int enhanceLvl)
    {
        // The level must be 0 or more, since a negative level gives a negative index; with 3
        // overrides, level 1 reads index 0 and level 5 reads index min(4, 2) = 2.
        if(enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return MainAffixData;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].MainAffixData;
    }
    public List<AffixData> GetAffixData(int enhanceLvl)
    {
        if (enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return AffixData;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].AffixData;
    }
    public AffixData GetAffixPerId(string id, int enhanceLvl)
    {
        // The lookup order is: main affixes for this level, base main affixes, other affixes for
        // this level, base other affixes; the first match wins and null means no list has the id.
        AffixData baseData = GetMainAffixData(enhanceLvl).Find(x => x.affixId == id);
        if(baseData == null)
        {
            baseData = MainAffixData.Find(x => x.affixId == id);
        }
        if (baseData == null)
        {
            baseData = GetAffixData(enhanceLvl).Find(x => x.affixId == id);
        }
        if(baseData == null)
        {
            baseData = AffixData.Find(x => x.affixId == id);
        }
        return baseData;
    }

    /// <summary>
    /// The glove getters follow the same rule as the affix getters, so an override entry replaces
    /// all glove values at that level, even ones it leaves at their default.
    /// </summary>
    public int GetGlovesApCost(int enhanceLvl)
    {
        if (enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return gloveApCost;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].gloveApCost;
    }
    public int GetGlovesRange(int enhanceLvl)
    {
        if (enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return gloveRange;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].gloveRange;
    }
    public string GetGlovesAreaOfEffect(int enhanceLvl)
    {
        if (enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return gloveAreaOfEffect;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].gloveAreaOfEffect;
    }
    public string GetGlovesEffect(int enhanceLvl)
    {
        if (enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return gloveEffect;
        }
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1,EnhanceAffixDataOverride.Count - 1)].gloveEffect;
    }

    public override IGameData Clone()
    {
        // Item is not copied, so a clone needs its own ApplyUniqueData call.
        UniqueGearData clone = new UniqueGearData();
        clone.Id = Id;
        clone.BaseItemId = BaseItemId;
        clone.BaseItemType = BaseItemType;
        clone.Name = Name;
        clone.Rarity = Rarity;
        clone.Tier = Tier;
        clone.Quality = Quality;
        clone.Value = Value;
        clone.IconId = IconId;
        clone.MaxEnhance = MaxEnhance;
        clone.gearType = gearType;
        clone.gloveApCost = gloveApCost;
        clone.gloveRange = gloveRange;
        clone.gloveAreaOfEffect = gloveAreaOfEffect;
        clone.gloveEffect = gloveEffect;
        clone.cloakSkinId = cloakSkinId;
        clone.KeepMainAffixes = KeepMainAffixes;

        // Each affix is cloned into a new list; a null list on the source becomes an empty list on
        // the copy.
        clone.MainAffixData = new();
        if (MainAffixData != null)
        {
            foreach (AffixData data in MainAffixData)
            {
                clone.MainAffixData.Add(data.Clone());
            }
        }
        clone.AffixData = new();
        if (AffixData != null)
        {
            foreach (AffixData data in AffixData)
            {
                clone.AffixData.Add(data.Clone());
            }
        }
        clone.EnhanceAffixDataOverride = new();
        if (EnhanceAffixDataOverride != null)
        {
            foreach (AffixOverride data in EnhanceAffixDataOverride)
            {
                clone.EnhanceAffixDataOverride.Add(data.Clone());
            }
        }

        return clone;
    }

    #region Constructors
    /// <summary>
    /// The short parameter names apCost, range, areaOfEffect and effect fill the glove fields; the
    /// lists are stored as given, not copied, and may be null.
    /// </summary>
    [JsonConstructor]
    public UniqueGearData(string Id, string BaseItemId, string IconId, EBaseItemType baseItemType, string name, float rarity, Tier tier, Quality quality, int value, GearType gearType, int apCost, string areaOfEffect, string effect, int range, List<AffixData> mainAffixData, List<AffixData> affixData, string cloakSkinId, bool keepMainAffixes, List<AffixOverride> enhanceAffixDataOverride, int maxEnhance)
    {
        this.Id = Id;
        this.BaseItemId = BaseItemId;
        BaseItemType = baseItemType;
        Name = name;
        Rarity = rarity;
        Tier = tier;
        Quality = quality;
        Value = value;
        this.IconId = IconId;
        MaxEnhance = maxEnhance;
        this.gearType = gearType;
        gloveAreaOfEffect = areaOfEffect;
        gloveApCost = apCost;
        gloveRange = range;
        gloveEffect = effect;
        this.cloakSkinId = cloakSkinId;
        MainAffixData = mainAffixData;
        AffixData = affixData;
        KeepMainAffixes = keepMainAffixes;
        EnhanceAffixDataOverride = enhanceAffixDataOverride;
    }
    public UniqueGearData() { }
    #endregion
}

public class UniqueSynapseData : UniqueItemData
{
    public override EBaseItemType BaseItemType { get; set; } = EBaseItemType.SYNAPSE;

    /// <summary>
    /// The synapse variant has only one affix list, with no separate main affixes.
    /// </summary>
    public SynapseType synapseType;
    public int minCooldown;
    public List<AffixData> AffixData;
    public EffectTargetType effectTargetType;

    public List<AffixOverride> EnhanceAffixDataOverride;

    public override void ApplyUniqueData(GenericItem item, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        // The cast throws InvalidCastException if the generic item does not wrap a SynapseItem.
        Item = item;
        ((SynapseItem)Item.GetData()).StoredData.ApplyUniqueItemStats(this, gameDataDb, affixInterpreter);
    }

    public List<AffixData> GetAffixData(int enhanceLvl)
    {
        if(enhanceLvl == 0 || EnhanceAffixDataOverride.NullOrEmpty())
        {
            return AffixData;
        }
        // Uses the same level-to-index rule as the gear getters: level 1 reads the first override,
        // and levels past the end reuse the last one.
        return EnhanceAffixDataOverride[Mathf.Min(enhanceLvl - 1, EnhanceAffixDataOverride.Count - 1)].AffixData;
    }
    public AffixData GetAffixPerId(string id, int enhanceLvl)
    {
        // When the override list for the level lacks the id, the search falls back to the base
        // affix list.
        AffixData baseData = GetAffixData(enhanceLvl).Find(x => x.affixId == id);
        if(baseData == null)
        {
            baseData = AffixData.Find(x => x.affixId == id);
        }
        return baseData;
    }

    /// <summary>
    /// MaxEnhance is copied along with the other values.
    /// </summary>
    public override IGameData Clone()
    {
        // Item is not copied, and each affix list is rebuilt from clones of its entries, with null
        // source lists becoming empty ones.
        UniqueSynapseData clone = new UniqueSynapseData();
        clone.Id = Id;
        clone.BaseItemId = BaseItemId;
        clone.BaseItemType = BaseItemType;
        clone.Name = Name;
        clone.Rarity = Rarity;
        clone.Tier = Tier;
        clone.Quality = Quality;
        clone.Value = Value;
        clone.IconId = IconId;
        clone.MaxEnhance = MaxEnhance;
        clone.synapseType = synapseType;
        clone.minCooldown = minCooldown;
        clone.effectTargetType = effectTargetType;

        clone.AffixData = new();
        if (AffixData != null)
        {
            foreach (AffixData data in AffixData)
            {
                clone.AffixData.Add(data.Clone());
            }
        }
        clone.EnhanceAffixDataOverride = new();
        if(EnhanceAffixDataOverride != null)
        {
            foreach (AffixOverride data in EnhanceAffixDataOverride)
            {
                clone.EnhanceAffixDataOverride.Add(data.Clone());
            }
        }

        return clone;
    }

    #region Constructors
    [JsonConstructor]
    public UniqueSynapseData(string Id, string BaseItemId, string IconId, EBaseItemType baseItemType, string name, float rarity, Tier tier, Quality quality, int value, SynapseType synapseType, int minCooldown, List<AffixData> affixData, bool keepMainAffixes, List<AffixOverride> enhanceAffixDataOverride, EffectTargetType effectTargetType)
    {
        // The lists are stored by reference and may be null.
        this.Id = Id;
        this.BaseItemId = BaseItemId;
        BaseItemType = baseItemType;
        Name = name;
        Rarity = rarity;
        Tier = tier;
        Quality = quality;
        Value = value;
        this.IconId = IconId;
        this.synapseType = synapseType;
        this.minCooldown = minCooldown;
        AffixData = affixData;
        EnhanceAffixDataOverride = enhanceAffixDataOverride;
        this.effectTargetType = effectTargetType;
    }
    public UniqueSynapseData() { }
    #endregion
}

/// <summary>
/// Holds the values that replace the base ones at a single enhancement level; entry 0 applies at
/// level 1.
/// </summary>
public class AffixOverride
{
    public List<AffixData> MainAffixData;
    public List<AffixData> AffixData;
    public int gloveApCost;
    public int gloveRange;
    public string gloveAreaOfEffect;
    public string gloveEffect;

    public AffixOverride Clone()
    {
        // This is a deep copy: each affix entry is cloned, null lists become empty lists, and the
        // glove values are copied across.
        AffixOverride clone = new AffixOverride();
        clone.MainAffixData = new();
        if (MainAffixData != null)
        {
            foreach (AffixData data in MainAffixData)
            {
                clone.MainAffixData.Add(data.Clone());
            }
        }
        clone.AffixData = new();
        if (AffixData != null)
        {
            foreach (AffixData data in AffixData)
            {
                clone.AffixData.Add(data.Clone());
            }
        }
        clone.gloveApCost = gloveApCost;
        clone.gloveRange = gloveRange;
        clone.gloveAreaOfEffect = gloveAreaOfEffect;
        clone.gloveEffect = gloveEffect;
        return clone;
    }
    #region Constructors
    [JsonConstructor]
    public AffixOverride(List<AffixData> mainAffixData, List<AffixData> affixData, int gloveApCost, int gloveRange, string gloveAreaOfEffect, string gloveEffect)
    {
        MainAffixData = mainAffixData;
        AffixData = affixData;
        this.gloveApCost = gloveApCost;
        this.gloveRange = gloveRange;
        this.gloveAreaOfEffect = gloveAreaOfEffect;
        this.gloveEffect = gloveEffect;
    }
    public AffixOverride()
    {
        // The parameterless form starts with empty lists, while the JSON constructor keeps
        // whatever lists it is given.
        MainAffixData = new();
        AffixData = new();
    }
    #endregion
}

/*
 * Describes an affix that can be rolled onto an entity: an effect id and added difficulty per
 * tier, quality minimums, rarity and tag filters. Both types have a JSON constructor for
 * Newtonsoft deserialization and a Clone whose copy has its own per-tier entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Mitevel.Transposition;

[Serializable]
public class EntityAffixData : IGameData
{
    public string name;
    public Dictionary<Tier, EffectAndDifficulty> effectsPerTier;
    public Quality minimumMonsterQuality;
    public Quality minimumRoomQuality;
    public int rarity;
    public bool canBeRolledFor;
    public bool allTiers;
    public TranspositionEntity.EntityTags incompatibleTags;
    public TranspositionEntity.EntityTags requiredTags;

    public string Id { get; set; }

    public IGameData Clone()
    {
        // Builds a new dictionary of cloned entries, so changing a tier's effect on the copy
        // leaves the original untouched; the remaining fields are strings, enums or primitives and
        // carry over by value or as immutable references.
        Dictionary<Tier, EffectAndDifficulty> wantedEffectsPerTier = new();
        foreach (var tier in effectsPerTier.Keys)
        {
            wantedEffectsPerTier.Add(tier, effectsPerTier[tier].Clone());
        }
        return new EntityAffixData(Id, name, wantedEffectsPerTier, minimumMonsterQuality, minimumRoomQuality, rarity, canBeRolledFor, allTiers, incompatibleTags, requiredTags);
    }

    public EntityAffixData()
    {
        Id = "";
        name = "";
        // Starts with an empty entry (blank effect id, zero difficulty) for each of the six tiers
        // T0 to T5.
        effectsPerTier = new(){
            {Tier.T0, new()}, {Tier.T1, new()}, {Tier.T2, new()}, {Tier.T3, new()}, {Tier.T4, new()}, {Tier.T5, new()}
        };
        minimumMonsterQuality = Quality.NORMAL;
        minimumRoomQuality = Quality.NORMAL;
        rarity = 0;
        canBeRolledFor = true;
        allTiers = false;
        incompatibleTags = 0;
        requiredTags = 0;
    }

    /// <summary>
    /// Newtonsoft matches these parameters to JSON properties by name, so renaming a parameter
    /// without its property can leave that value at its default when loading.
    /// </summary>
    [JsonConstructor]
    public EntityAffixData(string Id, string name, Dictionary<Tier, EffectAndDifficulty> effectsPerTier, Quality minimumMonsterQuality, Quality minimumRoomQuality, int rarity, bool canBeRolledFor, bool allTiers, TranspositionEntity.EntityTags incompatibleTags, TranspositionEntity.EntityTags requiredTags)
    {
        this.Id = Id;
        this.name = name;
        this.effectsPerTier = effectsPerTier;
        this.minimumMonsterQuality = minimumMonsterQuality;
        this.minimumRoomQuality = minimumRoomQuality;
        this.rarity = rarity;
        this.canBeRolledFor = canBeRolledFor;
        this.allTiers = allTiers;
        this.incompatibleTags = incompatibleTags;
        this.requiredTags = requiredTags;
    }
}

[Serializable]
public class EffectAndDifficulty
{
    public string effectId;
    public int addedDifficulty;

    public EffectAndDifficulty Clone()
    {
        // The fields are a string and an int, so a plain field copy is a full copy.
        return new(effectId, addedDifficulty);
    }

    public EffectAndDifficulty()
    {
        effectId = "";
        addedDifficulty = 0;
    }

    [JsonConstructor]
    public EffectAndDifficulty(string effectId, int addedDifficulty)
    {
        this.effectId = effectId;
        this.addedDifficulty = addedDifficulty;
    }
}

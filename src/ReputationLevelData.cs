/*
 * Per-reputation-level settings for patient generation and the shop, read from JSON through the
 * [JsonConstructor] and defaulted by the parameterless constructor. Clone builds new tier and
 * quality dictionaries and a new excluded-quality list, turning nulls into empty collections, and
 * copies shopData through its own Clone. All other values are passed to the new instance
 * unchanged.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using Range = Mitevel.Basics.Position2D;

[System.Serializable]
public class ReputationLevelData
{
    public int reputationThreshold;
    public Tier minTier;
    public Tier maxTier;
    public Dictionary<Tier, int> minimumPatientCountPerTier;
    public Dictionary<Quality, int> minimumPatientCountPerQuality;
    public float patientQualityProbabiltyFactor;
    public List<Quality> excludedPatientQualityLevels;
    public float patientItemRarityBonus;
    public Range patientCountRange;
    public ShopData shopData;

    /// <summary>
    /// shopData must be non-null, because its Clone is called without a null check; the
    /// parameterless constructor always creates one.
    /// </summary>
    public ReputationLevelData Clone()
    {
        Dictionary<Tier, int> minimumPatientCountPerTierClone = new Dictionary<Tier, int>();
        if (minimumPatientCountPerTier != null)
        {
            // Entries are re-added one at a time. Keys cannot collide, since they come from a
            // dictionary.
            foreach (Tier tier in minimumPatientCountPerTier.Keys)
            {
                minimumPatientCountPerTierClone.Add(tier, minimumPatientCountPerTier[tier]);
            }
        }
        Dictionary<Quality, int> minimumPatientCountPerQualityClone = new Dictionary<Quality, int>();
        if (minimumPatientCountPerQuality != null)
        {
            foreach (Quality quality in minimumPatientCountPerQuality.Keys)
            {
                minimumPatientCountPerQualityClone.Add(quality, minimumPatientCountPerQuality[quality]);
            }
        }
        List<Quality> excludedPatientQualityLevelsClone = new List<Quality>();
        if (excludedPatientQualityLevels != null)
        {
            foreach (Quality quality in excludedPatientQualityLevels)
            {
                excludedPatientQualityLevelsClone.Add(quality);
            }
        }
        // Tiers, thresholds, factors and patientCountRange are passed as they are; only the
        // collections and shopData are newly built.
        return new ReputationLevelData(
            reputationThreshold,
            minTier,
            maxTier,
            minimumPatientCountPerTierClone,
            minimumPatientCountPerQualityClone,
            patientQualityProbabiltyFactor,
            excludedPatientQualityLevelsClone,
            patientItemRarityBonus,
            patientCountRange,
            shopData.Clone());
    }

    [JsonConstructor]
    public ReputationLevelData(
        int reputationThreshold,
        Tier minTier,
        Tier maxTier,
        Dictionary<Tier, int> minimumPatientCountPerTier,
        Dictionary<Quality, int> minimumPatientCountPerQuality,
        float patientQualityProbabiltyFactor,
        List<Quality> excludedPatientQualityLevels,
        float patientItemRarityBonus,
        Range patientCountRange,
        ShopData shopData)
    {
        this.reputationThreshold = reputationThreshold;
        this.minTier = minTier;
        this.maxTier = maxTier;
        this.minimumPatientCountPerTier = minimumPatientCountPerTier;
        this.minimumPatientCountPerQuality = minimumPatientCountPerQuality;
        this.patientQualityProbabiltyFactor = patientQualityProbabiltyFactor;
        this.excludedPatientQualityLevels = excludedPatientQualityLevels;
        this.patientItemRarityBonus = patientItemRarityBonus;
        this.patientCountRange = patientCountRange;
        this.shopData = shopData;
    }

    /// <summary>
    /// Defaults: threshold 0, both tiers T0, quality probability factor 5, rarity bonus 0, count
    /// range Range.zero, empty collections and a new ShopData.
    /// </summary>
    public ReputationLevelData()
    {
        this.reputationThreshold = 0;
        this.minTier = Tier.T0;
        this.maxTier = Tier.T0;
        this.minimumPatientCountPerTier = new Dictionary<Tier, int>();
        this.minimumPatientCountPerQuality = new Dictionary<Quality, int>();
        this.patientQualityProbabiltyFactor = 5.0f;
        this.excludedPatientQualityLevels = new List<Quality>();
        this.patientItemRarityBonus = 0;
        this.patientCountRange = Range.zero;
        this.shopData = new ShopData();
    }
}

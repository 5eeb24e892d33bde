/*
 * Serializable game-data record for a procedurally generated reward: a tier, a reward type with an
 * integer subtype, a minimum and maximum quantity, and an items-only flag, keyed by a string Id.
 * The parameterless constructor describes one currency reward at T0.
 */
using UnityEngine;

[System.Serializable]
public class ProceduralRewardData : IGameData
{
    public Tier tier;

    public ePotentialRewardType rewardType;

    public int rewardSubtype;

    public int minRewardQuantity;
    public int maxRewardQuantity;

    public bool itemsOnly;

    public string Id { get; set; }

    /// <summary>
    /// Builds a new record with the same values. String Clone returns the same string instance, and
    /// a null Id makes this call throw.
    /// </summary>
    public IGameData Clone()
    {
        return new ProceduralRewardData(
            (string) Id.Clone(), tier, rewardType, 
            rewardSubtype, minRewardQuantity, maxRewardQuantity, itemsOnly);
    }

    public ProceduralRewardData()
    {
        Id = "";
        rewardType = ePotentialRewardType.CURRENCY;
        rewardSubtype = 0;
        tier = Tier.T0;
        minRewardQuantity = 1;
        maxRewardQuantity = 1;
        itemsOnly = false;
    }

    public ProceduralRewardData(string Id, Tier tier, ePotentialRewardType rewardType, int rewardSubtype,
        int minRewardQuantity, int maxRewardQuantity, bool itemsOnly)
    {
        this.Id = Id;
        this.tier = tier;
        this.rewardType = rewardType;
        this.rewardSubtype = rewardSubtype;
        this.minRewardQuantity = minRewardQuantity;
        this.maxRewardQuantity = maxRewardQuantity;
        this.itemsOnly = itemsOnly;
    }
}

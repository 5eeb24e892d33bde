/*
 * Serializable reward data for one insight threshold; which fields matter depends on type, as
 * InsightThresholdDisplay reads them.
 */
using System;

[Serializable]
public class InsightThresholdReward
{
    /// <summary>
    /// Explicit values fix the integers Unity serializes for each member, so reordering the members
    /// keeps saved data pointing at the same types.
    /// </summary>
    public enum ProwessRewardType
    {
        plusOneItemReward = 0,
        reputationMult = 1,
        currencyMult = 2,
        xpMult = 3,
        knowledgeShardsMult = 4,
        item = 5
    }

    public ProwessRewardType type;
    public float multiplier;
    public GenericItem.eItemType itemType;
    public string itemId;
    public int itemQty;

    public InsightThresholdReward Clone()
    {
        // Every field is a value type or a string, so the copy shares no mutable state with the
        // source.
        return new InsightThresholdReward(type, multiplier, itemType, itemId, itemQty);
    }

    public InsightThresholdReward(ProwessRewardType type, float multiplier, GenericItem.eItemType itemType, string itemId, int itemQty)
    {
        this.type = type;
        this.multiplier = multiplier;
        this.itemType = itemType;
        this.itemId = itemId;
        this.itemQty = itemQty;
    }

    public InsightThresholdReward()
    {
        type = ProwessRewardType.plusOneItemReward;
        multiplier = 1f;
        itemType = GenericItem.eItemType.ponderShard;
        itemId = "";
        itemQty = 0;
    }
}

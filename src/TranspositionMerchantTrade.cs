/*
 * Describes one merchant offer as loaded from game data: display data, rarity weight and tier
 * gate, a cost in awareness or a percentage of health, and what it grants. The manager keeps the
 * database instances as roll weights and offers only clones. Clone builds these, copying the
 * generated item through its own Clone.
 */
using Newtonsoft.Json;

public class TranspositionMerchantTrade : IGameData
{
    public string name;
    public string description;
    public string iconId;
    public Quality quality;
    public Tier minTier;
    public Quality minRoomQuality;
    /// <summary>
    /// Relative weight in the manager's weighted rolls; the default is 1.
    /// </summary>
    public float rarityWeight;
    
    public MerchantTradeType tradeType;
    
    public TradeCostUnit costUnit;
    /// <summary>
    /// Read as awareness points or as a percentage of max Hp, depending on costUnit.
    /// </summary>
    public int cost;
    
    /// <summary>
    /// Effect id looked up for EffectOnEiris trades.
    /// </summary>
    public string dataId;

    /// <summary>
    /// Shard count for KnowledgeShards trades; for Awareness trades it is multiplied by 100 before
    /// being added to the gauge.
    /// </summary>
    public int rewardCount;
    public GenericItem.eItemType itemType;
    public Quality itemQuality;

    /// <summary>
    /// Set by the manager when a SpecificItem offer is rolled.
    /// </summary>
    public GenericItem specificItem;
    
    public string Id { get; set; }

    /// <summary>
    /// Copies every field. specificItem is cloned rather than shared, and a null item stays null.
    /// </summary>
    public IGameData Clone()
    {
        return new TranspositionMerchantTrade
        {
            Id = Id,
            name = name,
            description = description,
            iconId = iconId,
            quality = quality,
            rarityWeight = rarityWeight,
            minTier = minTier,
            minRoomQuality = minRoomQuality,
            
            tradeType = tradeType,
            
            costUnit = costUnit,
            cost = cost,
            
            dataId = dataId,
            rewardCount = rewardCount,
            itemType = itemType,
            itemQuality = itemQuality,
            specificItem = (GenericItem)specificItem?.Clone()
        };
    }
    
    /// <summary>
    /// Used by Newtonsoft.Json to build trades from data, matching constructor parameters to JSON
    /// properties by name.
    /// </summary>
    [JsonConstructor]
    public TranspositionMerchantTrade(string id, string name, string description, string iconId, Quality quality, Tier minTier, Quality minRoomQuality, float rarityWeight, MerchantTradeType tradeType, TradeCostUnit costUnit, int cost, string dataId, int rewardCount, GenericItem.eItemType itemType, Quality itemQuality, GenericItem specificItem)
    {
        Id = id;
        this.name = name;
        this.description = description;
        this.iconId = iconId;
        this.quality = quality;
        this.minTier = minTier;
        this.minRoomQuality = minRoomQuality;
        this.rarityWeight = rarityWeight;
        this.tradeType = tradeType;
        this.costUnit = costUnit;
        this.cost = cost;
        this.dataId = dataId;
        this.rewardCount = rewardCount;
        this.itemType = itemType;
        this.itemQuality = itemQuality;
        this.specificItem = specificItem;
    }

    /// <summary>
    /// Defaults give an Awareness-cost EffectOnEiris trade costing 1, with weight 1 and no tier
    /// gate above T0.
    /// </summary>
    public TranspositionMerchantTrade()
    {
        Id = "";
        name = "";
        description = "";
        iconId = "";
        quality = Quality.NORMAL;
        minTier = Tier.T0;
        minRoomQuality = Quality.NORMAL;
        rarityWeight = 1;
        tradeType = MerchantTradeType.EffectOnEiris;
        costUnit = TradeCostUnit.Awareness;
        cost = 1;
        dataId = "";

        rewardCount = 0;
        itemType = GenericItem.eItemType.synapse;
        itemQuality = Quality.NORMAL;
        specificItem = null;
    }
    
    public enum MerchantTradeType
    {
        EffectOnEiris,
        AffixToTransposition,
        AffixToNextRoom,
        RandomItem,
        SpecificItem,
        KnowledgeShards,
        Awareness,
        TriggerCombat
    }
    
    public enum TradeCostUnit
    {
        Awareness,
        HealthPercentage
    }
}

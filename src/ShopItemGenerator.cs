/*
 * Restocks the shop by reading the current area, its saved state and its reputation level from the
 * game state. It empties the currency and shards tabs, then adds each of the area's default items,
 * then the rolled items for each tab. The override params are looked up once and passed to both
 * AddRolledItems calls, so both tabs follow the same area event. Each tab is a dictionary keyed by
 * item id, so an id must not repeat within a tab.
 */
using System.Collections.Generic;
using System.Linq;
using Mitevel.Transposition;

/// <summary>
/// Restocks the hub shop: the current area's default items, then as many rolled items as the
/// area's reputation level gives each tab (ShopData), priced in currency or in shards. An area
/// event's shop override params force the quality and enhancement of the rolled items, or
/// replace them by catalysts.
/// </summary>
public class ShopItemGenerator
{
    /// <summary>
    /// Rolled items are drawn from these two types together, unless an override replaces them by
    /// catalysts.
    /// </summary>
    private const GenericItem.eItemType SHOP_ITEM_TYPES = GenericItem.eItemType.synapse | GenericItem.eItemType.gear;

    private ProceduralGenerationScriptableObject _procGenSo;
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private AffixInterpreter _affixInterpreter;

    public ShopItemGenerator(ProceduralGenerationScriptableObject procGenSo, GameState gameState, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        _procGenSo = procGenSo;
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _affixInterpreter = affixInterpreter;
    }

    /// <summary>
    /// Replaces the stock of the currency and shards tabs; the buyback tab is kept.
    /// </summary>
    public void GenerateNewItems()
    {
        HubState hubState = _gameState.hubState;
        Area area = hubState.currentArea;
        AreaState areaState = hubState.areaStates[area.Id];
        ReputationLevelData repData = area.GetReputationLevelData(areaState.reputationLevel);
        // A reputation level without shop data uses the defaults: 6 currency items, 3 shard items
        // and no rarity bonus.
        ShopData shopData = repData.shopData ?? new ShopData();

        // Clearing first keeps the Add calls below from hitting an id left over from the previous
        // stock.
        hubState.currencyShopItems.Clear();
        hubState.shardShopItems.Clear();

        if (area.ShopDefaultItems != null)
        {
            foreach (ShopItemGenerationData defaultItem in area.ShopDefaultItems)
            {
                // Default items always use the reputation level's min tier and are never rolled at
                // a random tier.
                Tier tier = repData.minTier;
                // The constraint asks for exactly this type and data id, so the default item is
                // fixed rather than random.
                List<GenericItem> items = _procGenSo.GenerateItemRewards(tier, _procGenSo.GetRandomTierDifficulty(tier), 1, defaultItem.type, -1, 0, 0f, null, null,
                    new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(defaultItem.type, defaultItem.itemId, -1) });
                foreach (GenericItem item in items)
                {
                    ShopItem shopItem = new ShopItem(defaultItem.count, item);
                    shopItem.isDefault = true;
                    (defaultItem.inShards ? hubState.shardShopItems : hubState.currencyShopItems).Add(shopItem.ItemId, shopItem);
                }
            }
        }

        ShopGenerationOverrideParams overrideParams = GetShopOverrideParams(areaState);
        AddRolledItems(hubState.currencyShopItems, shopData.baseItemNumber, repData, shopData, overrideParams);
        AddRolledItems(hubState.shardShopItems, shopData.baseItemNumberShards, repData, shopData, overrideParams);
    }

    /// <summary>
    /// Each item is rolled at a tier between the reputation level's min and max tier.
    /// </summary>
    private void AddRolledItems(Dictionary<string, ShopItem> tab, int count, ReputationLevelData repData, ShopData shopData, ShopGenerationOverrideParams overrideParams)
    {
        GenericItem.eItemType types = overrideParams != null && overrideParams.replaceByCatalysts ? GenericItem.eItemType.fusionCatalyst : SHOP_ITEM_TYPES;
        // A negative forcedEnhancement means no forcing, so the level falls back to 0.
        int enhanceLevel = overrideParams != null && overrideParams.forcedEnhancement >= 0 ? overrideParams.forcedEnhancement : 0;
        // -1 is passed when there is no override; otherwise forcedQuality goes through unchanged.
        int quality = overrideParams != null ? overrideParams.forcedQuality : -1;

        for (int i = 0; i < count; i++)
        {
            // Integer Random.Range excludes its upper bound, hence the +1: with min 1 and max 3,
            // the tier is 1, 2 or 3.
            Tier tier = (Tier)UnityEngine.Random.Range((int)repData.minTier, (int)repData.maxTier + 1);
            List<GenericItem> items = _procGenSo.GenerateItemRewards(tier, _procGenSo.GetRandomTierDifficulty(tier), 1, types, -1, enhanceLevel,
                shopData.rarityBonus, null, null, null, false, enhanceLevel > 0, quality);
            foreach (GenericItem item in items)
            {
                // Rolled items keep the count they were generated with, while default items use
                // the count set in their data.
                ShopItem shopItem = new ShopItem(item.Count, item);
                tab.Add(shopItem.ItemId, shopItem);
            }
        }
    }

    private ShopGenerationOverrideParams GetShopOverrideParams(AreaState areaState)
    {
        // With no current events, there is no override.
        if (areaState.currentAreaEvents == null) return null;

        // The first event in the dictionary's enumeration order that carries override params wins.
        // Events missing from the database, or without actions, are passed over by the
        // null-conditional chain.
        foreach (string eventId in areaState.currentAreaEvents.Keys)
        {
            AreaEvent areaEvent = _gameDataDb.GetAreaEvent(eventId);
            ShopGenerationOverrideParams overrideParams = areaEvent?.eventActions?.FirstOrDefault(x => x.shopGenerationOverrideParams != null)?.shopGenerationOverrideParams;
            if (overrideParams != null) return overrideParams;
        }
        return null;
    }
}

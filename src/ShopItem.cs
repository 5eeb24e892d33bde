/*
 * Shop inventory entry that wraps a GenericItem with a stack count, its own ItemId and unit prices
 * in two currencies. Every IItem query is forwarded to the wrapped item. The JSON constructor
 * restores all fields as saved. The other constructor builds a fresh entry, takes both prices from
 * the item's value and generates a new GUID.
 */
using Newtonsoft.Json;
using System;

[Serializable]
public class ShopItem : IItem
{
    public GenericItem item;
    /// <summary>
    /// Lets Newtonsoft serialize ItemId even though its setter is private.
    /// </summary>
    [JsonProperty]
    public string ItemId { get; private set; }
    public int unitValue;
    public int unitValueShards;
    public bool isDefault;

    public int Count { get; set; }

    public bool GetIsUnsellable()
    {
        return item.GetIsUnsellable();
    }

    public string GetDataId()
    {
        return item.GetDataId();
    }

    public string GetDataName()
    {
        return item.GetDataName();
    }

    public IItemizable GetItemizable()
    {
        return item.GetItemizable();
    }

    public bool GetIsUsed()
    {
        return item.GetIsUsed();
    }

    public string GetIconId()
    {
        return item.GetIconId();
    }

    public Quality GetQuality()
    {
        return item.GetQuality();
    }

    public bool IsUnique()
    {
        return item.IsUnique();
    }

    public int GetValue()
    {
        return item.GetValue();
    }

    public void SetNew(bool isNew)
    {

    }

    public void OverrideId()
    {
        // Clone keeps the same ItemId, so calling this afterwards is what gives a copy an id
        // distinct from its source.
        ItemId = Guid.NewGuid().ToString();
    }

    public IItem Clone()
    {
        // The wrapped item is cloned too, and its result is cast back to GenericItem, which throws
        // if Clone returns another IItem type.
        return new ShopItem(Count, ItemId, (GenericItem)item.Clone(), unitValue, unitValueShards, isDefault);
    }

    public void RestoreSavedData(GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        item.RestoreSavedData(gameDataDb, affixInterpreter);
    }

    /// <summary>
    /// The parameter names match the serialized member names, which is how Newtonsoft maps saved
    /// values onto them.
    /// </summary>
    [JsonConstructor]
    public ShopItem(int Count, string ItemId, GenericItem item, int unitValue, int unitValueShards, bool isDefault)
    {
        this.Count = Count;
        this.item = item;
        this.unitValue = unitValue;
        this.unitValueShards = unitValueShards;
        this.ItemId = ItemId;
        this.isDefault = isDefault;
    }

    public ShopItem(int Count, GenericItem item)
    {
        this.Count = Count;
        this.item = item;
        unitValue = item.GetValue();
        // The shard price is derived from the same base value that unitValue holds, through
        // ShopMenu's conversion.
        unitValueShards = ShopMenu.GetShardsPriceFromCurrency(item.GetValue());
        ItemId = Guid.NewGuid().ToString();
        isDefault = false;
    }
}

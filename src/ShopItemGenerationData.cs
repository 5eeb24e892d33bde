using System;

/// <summary>
/// An item an area's shop always stocks: its type, its data id, how many, and whether it is
/// sold for knowledge shards rather than currency.
/// </summary>
[Serializable]
public class ShopItemGenerationData
{
    public GenericItem.eItemType type;
    public string itemId;
    public int count;
    public bool inShards;

    public ShopItemGenerationData()
    {
        itemId = "";
        count = 1;
    }

    public ShopItemGenerationData Clone()
    {
        return (ShopItemGenerationData)MemberwiseClone();
    }
}

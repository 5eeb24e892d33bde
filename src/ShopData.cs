using System;

/// <summary>
/// The shop's stock at one reputation level: how many items the currency tab and the shards tab
/// roll, and the rarity bonus they are rolled with.
/// </summary>
[Serializable]
public class ShopData
{
    public int baseItemNumber;
    public int baseItemNumberShards;
    public float rarityBonus;

    public ShopData()
    {
        baseItemNumber = 6;
        baseItemNumberShards = 3;
        rarityBonus = 0f;
    }

    public ShopData Clone()
    {
        return (ShopData)MemberwiseClone();
    }
}

/// <summary>
/// Read-only id, rarity, tier, quality and value, as returned by IItem.GetItemizable.
/// </summary>
public interface IItemizable
{
    string Id { get; }
    float Rarity { get; }
    Tier Tier { get; }
    Quality Quality { get; }
    int Value { get; }
}

/// <summary>
/// Names the four kinds of gear: Gloves, Coat, Trinket and SOULSHARD.
/// </summary>
[System.Flags]
public enum GearType
{
    Gloves,
    Coat,
    Trinket,
    SOULSHARD
}

/*
 * Holds tunable meta-progression values: how many items the transposition merchant offers (minimum
 * and maximum), the cap on simultaneous area events, and their spawn chance. The JSON constructor
 * takes all four values.
 */
using Newtonsoft.Json;
using System;

[Serializable]
public class MetaProgressionStats
{
    public int transpositionMerchantMinItemCount;
    public int transpositionMerchantMaxItemCount;

    public int maximumSimultaneousAreaEvents;
    public float areaEventSpawnChance;

    [JsonConstructor]
    public MetaProgressionStats(int transpositionMerchantMinItemCount, int transpositionMerchantMaxItemCount, int maximumSimultaneousAreaEvents, float areaEventSpawnChance)
    {
        this.transpositionMerchantMinItemCount = transpositionMerchantMinItemCount;
        this.transpositionMerchantMaxItemCount = transpositionMerchantMaxItemCount;

        this.maximumSimultaneousAreaEvents = maximumSimultaneousAreaEvents;
        this.areaEventSpawnChance = areaEventSpawnChance;
    }

    /// <summary>
    /// Defaults are 4 to 5 merchant items, at most 4 area events, and a spawn chance of 0.5.
    /// </summary>
    public MetaProgressionStats()
    {

        transpositionMerchantMinItemCount = 4;
        transpositionMerchantMaxItemCount = 5;

        maximumSimultaneousAreaEvents = 4;
        areaEventSpawnChance = 0.5f;
    }
}

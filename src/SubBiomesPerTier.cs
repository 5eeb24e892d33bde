using System;

//Used to assign a SubBiome to a DifficultyTier through SubBiomeCollection.
[Serializable]
public struct SubBiomesPerTier
{
    public Tier tier;
    /// <summary>
    /// This is a flags set, so several sub-biomes can share a tier.
    /// </summary>
    public SubBiome subBiomes; //Possible SubBiomes on this Tier
}

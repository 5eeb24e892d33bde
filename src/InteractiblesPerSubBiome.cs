using System;
using System.Collections.Generic;

//Interactibles are destructible objects on the gameboard. They usually contain improvements/rewards.
[Serializable]
public struct InteractiblesPerSubBiome
{
    /// <summary>
    /// subBiomes is a flags value. destructiblesDict is nested by tier and then by string key,
    /// holding float values.
    /// </summary>
    public SubBiome subBiomes;
    public List<InteractibleData> destructibles;
    public Dictionary<Tier, Dictionary<string, float>> destructiblesDict;
}

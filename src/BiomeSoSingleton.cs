/*
 * Gathers every interactible definition across all biomes into one list. It walks each Biome enum
 * value, reads that biome's data from the assigned asset, and appends its destructibles,
 * interactibles, memories and explosives in that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

public class BiomeSoSingleton : Singleton<BiomeSoSingleton>
{
    public BiomeScriptableObject biomeSo;


    public List<InteractibleData> GetAllInteractibleData()
    {
        Biome[] biomes = Enum.GetValues(typeof(Biome)) as Biome[];
        List<InteractibleData> interactibleDataList = new List<InteractibleData>();

        foreach (var biome in biomes)
        {
            // Every biome needs data with all four lists set, since AddRange throws on a null
            // list. Entries that appear in several biomes are kept once per biome.
            BiomeData biomeData = biomeSo.GetBiomeData(biome);

            interactibleDataList.AddRange(biomeData.destructibles);
            interactibleDataList.AddRange(biomeData.interactibles);
            interactibleDataList.AddRange(biomeData.memories);
            interactibleDataList.AddRange(biomeData.explosives);
        }

        return interactibleDataList;
    }
}

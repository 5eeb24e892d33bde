/*
 * Maps each Biome to its configured BiomeData and relates the SubBiome flags to their parent
 * biomes. The lookup dictionary is built lazily on the first GetBiomeData call and is kept
 * afterwards. Compatible sub-biomes are fixed per biome in a switch. The random pickers filter
 * every defined SubBiome value against a bitmask before handing the result to GetRandom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

[CreateAssetMenu(menuName = "Scriptable objects/Biome SO")]
public class BiomeScriptableObject : ScriptableObject
{
    [Header("Corruption overrides")]
    public BiomeEnvironmentData corruptionEnvironmentData;
    
    [Header("Simulation overrides")]
    public BiomeEnvironmentData simulationEnvironmentData;

    [Header("Biome data")]
    public List<BiomeData> biomeData;

    /// <summary>
    /// Private and not serialized, so it is rebuilt at runtime. Because it is cached, edits to
    /// biomeData after the first lookup are not seen.
    /// </summary>
    private Dictionary<Biome, BiomeData> _biomeDataDict;

    public BiomeData GetBiomeData(Biome biome)
    {
        if (_biomeDataDict == null)
            PopulateBiomeDataDict();
        // A biome with no entry in biomeData makes the indexer throw KeyNotFoundException.
        return _biomeDataDict[biome];
    }
    private void PopulateBiomeDataDict()
    {
        // When two entries share a biome, the first in list order is kept and later ones are
        // skipped, so Add never sees a duplicate key.
        _biomeDataDict = new(); 
        foreach (var data in biomeData)
        {
            if (!_biomeDataDict.ContainsKey(data.biome))
                _biomeDataDict.Add(data.biome, data);
        }
    }
    public SubBiome GetAllCompatibleSubBiomes(Biome biome)
    {
        switch (biome)
        {
            case Biome.DesolateNightmares:
                return SubBiome.DeadSlums | SubBiome.ToxicSewers | SubBiome.GhostTown;
            case Biome.TwistedDream:
                return SubBiome.DerangedForest | SubBiome.ScorchedLandscape | SubBiome.HollowRuins;
            default:
                WLog.LogError("No compatible SubBiomes for biome " + biome.ToString(), WLog.LogLevel.fundamental);
                return SubBiome.None;
        }
    }
    public SubBiome GetRandomCompatibleSubBiomes(Biome biome, SubBiome availableSubBiomes = SubBiome.None)
    {
        var compatibleSubBiomes = GetAllCompatibleSubBiomes(biome);
        // Keeps every defined enum value, single or combined, that shares at least one bit with
        // the compatible mask.
        var compatibleSubBiomesList = ((SubBiome[])Enum.GetValues(typeof(SubBiome)))
            .Where(x => (x & compatibleSubBiomes) != 0)
            .ToList();
        if (availableSubBiomes != SubBiome.None)
        {
            // Narrows the list only when a restriction is given. For example, DesolateNightmares
            // with ToxicSewers available leaves only values overlapping ToxicSewers.
            compatibleSubBiomesList.RemoveAll(x => (x & availableSubBiomes) == 0);
        }
        return compatibleSubBiomesList.GetRandom();
    }

    public SubBiome GetRandomSingleSubBiome(SubBiome subBiome)
    {
        return ((SubBiome[])Enum.GetValues(typeof(SubBiome)))
            .Where(x => (x & subBiome) != 0)
            .ToArray()
            .GetRandom();
    }
    public Biome GetBiomeFromSubBiome(SubBiome subBiome)
    {
        // The DesolateNightmares group is tested first, so a mask mixing both groups resolves to
        // it. A mask matching neither group also falls back to DesolateNightmares.
        if ((subBiome & SubBiome.DeadSlums) != 0 || (subBiome & SubBiome.ToxicSewers) != 0 || (subBiome & SubBiome.GhostTown) != 0)
        {
            return Biome.DesolateNightmares;
        }
        else if ((subBiome & SubBiome.DerangedForest) != 0 || (subBiome & SubBiome.ScorchedLandscape) != 0 || (subBiome & SubBiome.HollowRuins) != 0)
        {
            return Biome.TwistedDream;
        }
        else
        {
            return Biome.DesolateNightmares;
        }
    }
}

/*
 * Accumulates a save's lifetime player statistics: play time, forged skill and currency totals,
 * per-id ankh and catalyst tallies, and transposition results overall and per sub-biome. The
 * collect methods add to the keyed tallies. The JSON-string methods read those tallies back under
 * fixed ids into text fragments. The per-sub-biome concluded counts drive the achievement check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

[Serializable]
public class PlayerStateMetadata
{
    public DateTime savedDateTime;
    public int totalSecondsPlayed;
    public int totalForgedSkillCount;
    public int totalCurrencyCollected;
    public int totalKnowledgeShardsCollected;
    public int totalPonderShardsCollected;
    public Dictionary<string, int> totalAnkhsCollected;
    public Dictionary<string, int> totalCatalystsCollected;
    public int concludedTranspositions;
    public int wonTranspositions;

    /// <summary>
    /// The default constructor seeds six sub-biome entries at zero, and CheckAchievementCompletion
    /// relies on those entries being present.
    /// </summary>
    public Dictionary<SubBiome, int> concludedTranspositionsBySubBiomes;
    public Dictionary<SubBiome, int> wonTranspositionsBySubBiomes;

    #region AnkhCurrency

    /// <summary>
    /// Adds count to the running total for the id and creates the entry on its first collect. The
    /// dictionary must not be null: the default constructor creates an empty one, and the other
    /// constructor stores whatever it is given.
    /// </summary>
    public void CollectAnkhs(string ankhId, int count)
    {
        if (totalAnkhsCollected.ContainsKey(ankhId))
        {
            totalAnkhsCollected[ankhId] += count;
        }
        else
        {
            totalAnkhsCollected.Add(ankhId, count);
        }
    }

    /// <summary>
    /// Ids that were never collected return 0 instead of throwing a KeyNotFoundException.
    /// </summary>
    public int GetCollectedAnkhsCount(string catalystId)
    {
        if (totalAnkhsCollected.ContainsKey(catalystId))
        {
            return totalAnkhsCollected[catalystId];
        }

        return 0;
    }

    #endregion

    /// <summary>
    /// Uses the same add-or-create pattern as the ankh tally, on the catalyst dictionary.
    /// </summary>
    public void CollectCatalysts(string catalystId, int count)
    {
        if (totalCatalystsCollected.ContainsKey(catalystId))
        {
            totalCatalystsCollected[catalystId] += count;
        }
        else
        {
            totalCatalystsCollected.Add(catalystId, count);
        }
    }

    public int GetCollectedCatalystsCount(string catalystId)
    {
        if (totalCatalystsCollected.ContainsKey(catalystId))
        {
            return totalCatalystsCollected[catalystId];
        }

        return 0;
    }

    
    /// <summary>
    /// Produces a "key":{...} fragment rather than a complete JSON document, so it must be embedded
    /// in an enclosing object to parse. For example, with only "Dull Ankh" at 3 it yields
    /// "total_ankhs":{"ankh_1":3,"ankh_2":0,"ankh_3":0,"ankh_4":0}. Ids outside these four are not
    /// emitted.
    /// </summary>
    public string GetCollectedAnkhsJsonString()
    {
        StringBuilder sb = new StringBuilder();
        
        sb.Append($"\"total_ankhs\":{{");
        
        sb.Append($"\"ankh_1\":{GetCollectedAnkhsCount("Dull Ankh")},");
        sb.Append($"\"ankh_2\":{GetCollectedAnkhsCount("Refined Ankh")},");
        sb.Append($"\"ankh_3\":{GetCollectedAnkhsCount("Shifting Ankh")},");
        // In the interpolated string, "}}}" closes the expression and then emits one literal
        // closing brace for the inner object.
        sb.Append($"\"ankh_4\":{GetCollectedAnkhsCount("H-Ankh")}}}");

        return sb.ToString();
    }

    /// <summary>
    /// Maps the six fixed catalyst ids, in order, to catalyst_1 through catalyst_6. Missing ids
    /// read as 0, and any other ids are left out.
    /// </summary>
    public string GetCollectedCatalystsJsonString()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append($"\"total_catalysts\":{{");
        
        sb.Append($"\"catalyst_1\":{GetCollectedCatalystsCount("Still catalyst")},");
        sb.Append($"\"catalyst_2\":{GetCollectedCatalystsCount("Silent catalyst")},");
        sb.Append($"\"catalyst_3\":{GetCollectedCatalystsCount("Whispering catalyst")},");
        sb.Append($"\"catalyst_4\":{GetCollectedCatalystsCount("Echoing catalyst")},");
        sb.Append($"\"catalyst_5\":{GetCollectedCatalystsCount("Roaring catalyst")},");
        sb.Append($"\"catalyst_6\":{GetCollectedCatalystsCount("Deafening catalyst")}}}");

        return sb.ToString();
    }

    /// <summary>
    /// The dictionaries are stored by reference, so later collects change the caller's instances.
    /// Three totals take shorter parameter names than their fields.
    /// </summary>
    public PlayerStateMetadata(DateTime savedDateTime, int totalSecondsPlayed, int totalForgedSkillCount, int totalCurrency, int totalKnowledgeShards, int totalPonderShards, int concludedTranspositions, int wonTranspositions,
        Dictionary<SubBiome, int> concludedTranspositionsBySubBiomes, 
        Dictionary<SubBiome, int> wonTranspositionsBySubBiomes,
        Dictionary<string, int> totalAnkhsCollected,
        Dictionary<string, int> totalCatalystsCollected)
    {
        this.savedDateTime = savedDateTime;
        this.totalSecondsPlayed = totalSecondsPlayed;
        this.concludedTranspositions = concludedTranspositions;
        this.wonTranspositions = wonTranspositions;
        this.concludedTranspositionsBySubBiomes = concludedTranspositionsBySubBiomes;
        this.wonTranspositionsBySubBiomes = wonTranspositionsBySubBiomes;
        this.totalForgedSkillCount = totalForgedSkillCount;
        totalCurrencyCollected = totalCurrency;
        totalKnowledgeShardsCollected = totalKnowledgeShards;
        totalPonderShardsCollected = totalPonderShards;
        this.totalAnkhsCollected = totalAnkhsCollected;
        this.totalCatalystsCollected = totalCatalystsCollected;
    }

    /// <summary>
    /// All counters start at zero and savedDateTime at the default DateTime value. The ankh and
    /// catalyst tallies start empty and fill as ids are collected.
    /// </summary>
    public PlayerStateMetadata()
    {
        savedDateTime = new DateTime();
        totalSecondsPlayed = 0;
        totalForgedSkillCount = 0;
        totalCurrencyCollected = 0;
        totalKnowledgeShardsCollected = 0;
        totalPonderShardsCollected = 0;

        concludedTranspositions = 0;
        wonTranspositions = 0;
        concludedTranspositionsBySubBiomes = new Dictionary<SubBiome, int>
        {
            {SubBiome.DerangedForest, 0},
            {SubBiome.ScorchedLandscape, 0},
            {SubBiome.ToxicSewers, 0},
            {SubBiome.DeadSlums, 0},
            {SubBiome.GhostTown, 0},
            {SubBiome.HollowRuins, 0}
        };
        
        wonTranspositionsBySubBiomes = new Dictionary<SubBiome, int>
        {
            {SubBiome.DerangedForest, 0},
            {SubBiome.ScorchedLandscape, 0},
            {SubBiome.ToxicSewers, 0},
            {SubBiome.DeadSlums, 0},
            {SubBiome.GhostTown, 0},
            {SubBiome.HollowRuins, 0}
        };
        
        totalAnkhsCollected = new Dictionary<string, int>();
        totalCatalystsCollected = new Dictionary<string, int>();
    }

    /// <summary>
    /// Converts seconds to hours with two decimals: 5400 gives 1.5, which formats as "1.50", and 30
    /// gives about 0.0083, which rounds to "0.01". The invariant culture keeps "." as the separator
    /// in every locale.
    /// </summary>
    public string GetFormattedTimePlayed()
    {
        float playedTimeInHours = totalSecondsPlayed / 60f / 60f;
        return playedTimeInHours.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only keys present in the dictionary are checked. The zero entries seeded by the default
    /// constructor are what require each of the six sub-biomes to have at least one concluded
    /// transposition before the achievement is unlocked.
    /// </summary>
    public void CheckAchievementCompletion()
    {
        bool allSubBiomesConcluded = true;

        // The loop stops at the first sub-biome with no concluded run, since one zero is enough to
        // withhold the achievement.
        foreach (KeyValuePair<SubBiome, int> entry in concludedTranspositionsBySubBiomes)
        {
            if (entry.Value == 0)
            {
                allSubBiomesConcluded = false;
                break;
            }
        }

        if (allSubBiomesConcluded)
        {
            SteamManager.UnlockAchievement("MINDWALKER");
        }
    }
}

/*
 * Describes an objective template held as game data: the tier and biomes it fits, the objectives
 * it cannot be combined with, and the values a MapObjective takes when built from it. Clone
 * returns a copy whose target dictionary and incompatible list are new collections. The JSON
 * constructor instead keeps whatever collections it is given.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

[Serializable]
public class MapObjectiveData : IGameData {
    public Tier tier;
    public Biome compatibleBiomes;
    public SubBiome compatibleSubBiomes;
    public List<string> incompatibleObjectives;

    public TranspositionObjective.ObjectiveType objectiveType;
    public string bossId;
    public Dictionary<string, int> targetEntities;
    public int startingInstability;
    public float currencyMultiplier;
    public float xpMultiplier;
    public float reputationMultiplier;
    
    /// <summary>
    /// Unlike the other members, Id is a property. It is the value MapObjective stores as
    /// objectiveDataId.
    /// </summary>
    public string Id { get; set;}

    public IGameData Clone() {
        // Entries are added one by one into fresh collections. A null collection in the source
        // stays null in the copy rather than becoming empty.
        Dictionary<string, int> newTargetEntities = null;
        if (targetEntities != null) {
            newTargetEntities = new Dictionary<string, int>();
            foreach (string entityId in targetEntities.Keys) {
                newTargetEntities.Add(entityId, targetEntities[entityId]);
            }
        }

        List<string> newIncompatibleObjectives = null;
        if (incompatibleObjectives != null) {
            newIncompatibleObjectives = new List<string>();
            foreach (string incompatibleObjectiveId in incompatibleObjectives) {
                newIncompatibleObjectives.Add(incompatibleObjectiveId);
            }
        }

        // Enum, numeric and string values are passed as they are; only the two collections are
        // new.
        return new MapObjectiveData(Id, tier, compatibleBiomes, compatibleSubBiomes, newIncompatibleObjectives, objectiveType, bossId, newTargetEntities, startingInstability,
            currencyMultiplier, xpMultiplier, reputationMultiplier);
    }

    /// <summary>
    /// The given collections are stored by reference, so a caller that keeps and changes them also
    /// changes this object.
    /// </summary>
    [JsonConstructor]
    public MapObjectiveData(string id, Tier tier, Biome compatibleBiomes, SubBiome compatibleSubBiomes, List<string> incompatibleObjectives,
        TranspositionObjective.ObjectiveType objectiveType, string bossId, Dictionary<string, int> targetEntities, int startingInstability,
        float currencyMultiplier, float xpMultiplier, float reputationMultiplier) {
        Id = id;
        this.tier = tier;
        this.compatibleBiomes = compatibleBiomes;
        this.compatibleSubBiomes = compatibleSubBiomes;
        this.incompatibleObjectives = incompatibleObjectives;

        this.objectiveType = objectiveType;
        this.bossId = bossId;
        this.targetEntities = targetEntities;
        this.startingInstability = startingInstability;
        this.currencyMultiplier = currencyMultiplier;
        this.xpMultiplier = xpMultiplier;
        this.reputationMultiplier = reputationMultiplier;
    }

    // Needed for deserializing.
    public MapObjectiveData() {
        // Every field gets a non-null value, with empty collections and multipliers of 1, so an
        // object made this way has no null strings or collections.
        Id = "";
        tier = Tier.T0;
        compatibleBiomes = Biome.DesolateNightmares;
        compatibleSubBiomes = SubBiome.DeadSlums;
        incompatibleObjectives = new List<string>();

        objectiveType = TranspositionObjective.ObjectiveType.KillBossEntity;
        bossId = "";
        targetEntities = new Dictionary<string, int>();
        startingInstability = 0;
        currencyMultiplier = 1f;
        xpMultiplier = 1f;
        reputationMultiplier = 1f;
    }
}

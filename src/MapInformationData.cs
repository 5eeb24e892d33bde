/*
 * Holds the per-map settings that shape a run: size, biome, faction, difficulty and reward scores,
 * objective, multipliers, feature toggles, overrides and reward lists, plus an optional set of
 * light, color and particle overrides. Instances are built either by Newtonsoft.Json through the
 * annotated constructors, whose parameter names bind JSON properties, or by the parameterless
 * constructors with fixed defaults. Clone rebuilds through the JSON constructor after cloning the
 * reward, objective, list entries and graphics override, so those parts of a copy can be changed
 * without touching the source.
 */
using System;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Transposition.MapEditor;
using static Mitevel.Transposition.MapEditor.MapLayoutDataOld;

[Serializable]
public class MapInformationData
{
    public MapSize mapSize;
    public Biome biome;
    public SubBiome subBiomes;
    public Faction factionCompatibility;                      //eg: OPPORTUNIST
    public int averageDifficultyScore;                       //eg: 150
    public int hiddenDifficultyScore;
    public int averageRewardScore;                             //defaults to 0
    public Reward mapReward;
    public string mapName;                                      //custom rule map display name
    public int corruptionLevel;                                 //eg: 5
    public MapObjective mapObjective;
    public float roomQualityProbabilityFactor;                  //eg: 1.0f
    public float powerLevelMultiplier;                          //eg: 1.0f
    public float bonusItemRarity;                               //eg: 0.1f
    public float reputationLossOverride;
    public bool hideProwess;                                    //prowess is hidden by default. Set to false to make it show up
    public bool disablePatientState;
    public bool disableAwarenessGain;
    public bool disabledAnkhs;                                  //if true, all ankhs are hidden and disabled
    public bool disableXpGain;                                  //if true, all XP gain is disabled
    public bool rewardsLostOnFailure;                           //if true, all rewards obtained on this map will be lost on death/failure
    public int startingAwarenessOverride;                       //if >= 0, the starting awareness will be set to this value
    public bool noMerchantSpawn;                                //if true, merchants can't spawn on this map
    public bool glitchVictoryMenu;                              //if true, the victory screen will look corrupted
    public bool skipVictoryMenu;                                //if true, the run will end and show the victory menu. RewardsLostOnFailure will be ignored in this scenario.
    public bool applyTierPowerLevel;
    public int neuralActivityEnhanceLevel;                      //defaults to 0
    public bool canBeEnhanced;                                  //eg: true
    public Position2D wantsSpawnPointOverride;         //used for ensuring Wants always spawns at a specific position
    public List<EntityRewardData> guaranteedEnemyRewards;
    public MapGraphicParametersOverride graphicParametersOverride;  //used to change the light source color, light intensity, etc.
    public List<InsightThreshold> insightThresholdRewards;

    public MapInformationData Clone()
    {
        // Copies element by element, cloning each entry. A null source list yields an empty list
        // in the copy rather than null.
        var insightsClone = new List<InsightThreshold>();
        if (insightThresholdRewards != null)
        {
            for (int i = 0; i < insightThresholdRewards.Count; i++)
            {
                insightsClone.Add(insightThresholdRewards[i].Clone());
            }
        }

        // As with the insight list, a null guaranteedEnemyRewards becomes an empty list in the
        // clone, so a clone of a default-constructed instance differs from it here.
        var rewardsClone = new List<EntityRewardData>();
        if (guaranteedEnemyRewards != null)
        {
            for (int i = 0; i < guaranteedEnemyRewards.Count; i++)
            {
                rewardsClone.Add(guaranteedEnemyRewards[i].Clone());
            }
        }

        // Arguments are positional and follow the constructor's parameter order, not the field
        // declaration order, so adding a field means updating both in step. mapReward and the
        // graphics override may be null and are cloned null-safely. mapObjective is cloned
        // directly, so it must be non-null here. wantsSpawnPointOverride, the enums and the
        // numeric fields are passed as they are.
        return new MapInformationData(mapSize, biome, subBiomes, factionCompatibility, averageDifficultyScore, hiddenDifficultyScore, averageRewardScore, mapReward?.Clone(), 
                                        mapName, corruptionLevel, mapObjective.Clone(), roomQualityProbabilityFactor, powerLevelMultiplier, bonusItemRarity, 
                                        hideProwess, disablePatientState, insightsClone, startingAwarenessOverride, 
                                        disableAwarenessGain, noMerchantSpawn, disabledAnkhs, disableXpGain, rewardsLostOnFailure, glitchVictoryMenu, skipVictoryMenu,
                                        graphicParametersOverride?.Clone(), neuralActivityEnhanceLevel, canBeEnhanced, rewardsClone, reputationLossOverride, applyTierPowerLevel,
                                        wantsSpawnPointOverride);
    }

    /// <summary>
    /// Newtonsoft.Json calls this when deserializing and matches each parameter to a JSON property
    /// by name, ignoring case, so renaming a parameter or field stops existing JSON from filling
    /// it. Properties absent from the JSON arrive as the type's default (0, false, null), not the
    /// values the parameterless constructor sets. For example, a missing startingAwarenessOverride
    /// becomes 0 rather than -1, which counts as an override.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public MapInformationData(MapSize mapSize, Biome biome, SubBiome subBiomes, Faction factionCompatibility, int averageDifficultyScore, int hiddenDifficultyScore, 
                              int averageRewardScore, Reward mapReward, string mapName, int corruptionLevel, MapObjective mapObjective, 
                              float roomQualityProbabilityFactor, float powerLevelMultiplier, float bonusItemRarity, 
                              bool hideProwess, bool disablePatientState, List<InsightThreshold> insightThresholdRewards, int startingAwarenessOverride,
                              bool disableAwarenessGain, bool noMerchantSpawn, bool disabledAnkhs, bool disableXpGain, bool rewardsLostOnFailure,
                              bool glitchVictoryMenu, bool skipVictoryMenu, MapGraphicParametersOverride graphicParametersOverride, int neuralActivityEnhanceLevel, bool canBeEnhanced,
                              List<EntityRewardData> guaranteedEnemyRewards, float reputationLossOverride, 
                              bool applyTierPowerLevel,
                              Position2D wantsSpawnPointOverride)
    {
        // Stores list and object references as passed, without copying; Clone is what supplies
        // fresh ones.
        this.mapSize = mapSize;
        this.biome = biome;
        this.subBiomes = subBiomes;
        this.factionCompatibility = factionCompatibility;
        this.averageDifficultyScore = averageDifficultyScore;
        this.hiddenDifficultyScore = hiddenDifficultyScore;
        this.averageRewardScore = averageRewardScore;
        this.mapReward = mapReward;
        this.mapName = mapName;
        this.corruptionLevel = corruptionLevel;
        this.mapObjective = mapObjective;
        this.roomQualityProbabilityFactor = roomQualityProbabilityFactor;
        this.powerLevelMultiplier = powerLevelMultiplier;
        this.bonusItemRarity = bonusItemRarity;
        this.insightThresholdRewards = insightThresholdRewards;
        this.hideProwess = hideProwess;
        this.disablePatientState = disablePatientState;
        this.disableAwarenessGain = disableAwarenessGain;
        this.startingAwarenessOverride = startingAwarenessOverride;
        this.noMerchantSpawn = noMerchantSpawn;
        this.disabledAnkhs = disabledAnkhs;
        this.disableXpGain = disableXpGain;
        this.rewardsLostOnFailure = rewardsLostOnFailure;
        this.glitchVictoryMenu = glitchVictoryMenu;
        this.skipVictoryMenu = skipVictoryMenu;
        this.graphicParametersOverride = graphicParametersOverride;
        this.neuralActivityEnhanceLevel = neuralActivityEnhanceLevel;
        this.canBeEnhanced = canBeEnhanced;
        this.guaranteedEnemyRewards = guaranteedEnemyRewards;
        this.reputationLossOverride = reputationLossOverride;
        this.applyTierPowerLevel = applyTierPowerLevel;
        this.wantsSpawnPointOverride = wantsSpawnPointOverride;
    }

    /// <summary>
    /// Defaults used when no data is supplied: multipliers of 1.0, zero scores, prowess hidden, and
    /// the other flags false.
    /// </summary>
    public MapInformationData()
    {
        this.mapSize = MapSize.SMALL;
        this.biome = Biome.DesolateNightmares;
        this.subBiomes = SubBiome.None;
        this.factionCompatibility = Faction.none;
        this.averageDifficultyScore = 0;
        this.hiddenDifficultyScore = 0;
        this.averageRewardScore = 0;
        this.mapReward = null;
        // The literal name ERROR stays as the display name unless one is assigned.
        this.mapName = "ERROR";
        this.corruptionLevel = 0;
        this.mapObjective = new MapObjective();
        this.roomQualityProbabilityFactor = 1.0f;
        this.powerLevelMultiplier = 1.0f;
        this.bonusItemRarity = 0f;
        this.hideProwess = true;
        this.disablePatientState = false;
        this.disableAwarenessGain = false;
        this.insightThresholdRewards = new();
        // -1 leaves starting awareness untouched, since only values of 0 or more override it.
        this.startingAwarenessOverride = -1;
        this.noMerchantSpawn = false;
        this.disabledAnkhs = false;
        this.rewardsLostOnFailure = false;
        this.glitchVictoryMenu = false;
        this.skipVictoryMenu = false;
        this.graphicParametersOverride = null;
        this.neuralActivityEnhanceLevel = 0;
        this.canBeEnhanced = false;
        // Left null, unlike insightThresholdRewards, which starts empty. Code reading it on a
        // default instance has to allow for null.
        this.guaranteedEnemyRewards = null;
        this.reputationLossOverride = 0;
        this.applyTierPowerLevel = false;
        // Position2D.invalid serves as the no-override value for the Wants spawn point.
        this.wantsSpawnPointOverride = Position2D.invalid;
    }
}

[Serializable]
public class MapGraphicParametersOverride
{
    public SerializableColor lightColorOverride;
    public float lightIntensityOverride;
    public SerializableColor backgroundColorOveride;
    public SerializableColor fogColorOverride;
    public MapAmbientParticles particlesOverride;

    /// <summary>
    /// Colors are cloned if present and kept null if absent. The float and the enum are value types
    /// and copy directly.
    /// </summary>
    public MapGraphicParametersOverride Clone()
    {
        return new MapGraphicParametersOverride(lightColorOverride?.Clone(), lightIntensityOverride, backgroundColorOveride?.Clone(), fogColorOverride?.Clone(), particlesOverride);
    }

    /// <summary>
    /// Bound by Newtonsoft.Json by parameter name, so the spelling backgroundColorOveride must
    /// match the field and any stored JSON.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public MapGraphicParametersOverride(SerializableColor lightColorOverride, float lightIntensityOverride, SerializableColor backgroundColorOveride, 
                                        SerializableColor fogColorOverride, MapAmbientParticles particlesOverride)
    {
        this.lightColorOverride = lightColorOverride;
        this.lightIntensityOverride = lightIntensityOverride;
        this.backgroundColorOveride = backgroundColorOveride;
        this.fogColorOverride = fogColorOverride;
        this.particlesOverride = particlesOverride;
    }

    /// <summary>
    /// Each color is a separate new instance, so editing one does not affect the others.
    /// </summary>
    public MapGraphicParametersOverride()
    {
        this.lightColorOverride = new SerializableColor();
        this.lightIntensityOverride = 0;
        this.backgroundColorOveride = new SerializableColor();
        this.fogColorOverride = new SerializableColor();
        this.particlesOverride = MapAmbientParticles.None;
    }

    /// <summary>
    /// Values are numbered explicitly. Newtonsoft.Json writes enums as these integers unless
    /// configured otherwise, so renumbering changes what saved data decodes to.
    /// </summary>
    public enum MapAmbientParticles
    {
        None = 0,
        Nightmare = 1,
        Dream = 2,
        Corruption = 3,
        Haunted = 4
    }
}

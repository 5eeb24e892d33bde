/*
 * Serializable record of a player's long-term progress: completed events and objectives, met
 * patients, creature counts, recent bosses, unlocked content flags, locked menus and entities,
 * recipes and one-time rewards. The parameterless constructor sets up a new player's starting
 * unlocks and empty lists. The JSON constructor restores a save and fills in defaults for some
 * fields that arrive null or unset. The helper methods keep their lists free of duplicates, and
 * several create their collection on first use because a loaded save can leave it null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Mitevel.Transposition;

[Serializable]
public class ProgressionState
{
    public int version;
    public bool isEarlyAccess;
    public bool hasChosenBuild;

    public bool hasFinishedFirstMap;
    public bool disableFtueTooltipsAndStorytelling;

    public List<Objective> objectivesInProgress;
    public List<string> completedObjectives;
    public List<string> uniquePatientsDone;
    public List<string> uniquePatientsMadeAvailable;
    public List<string> uniquePatientsMet;
    public List<string> proceduralPatientMet;

    public List<string> completedEventIds;
    public List<string> completedFTUEEvents;
    
    public List<string> unlockedAreas;
    public List<string> unlockedFusionRecipes;
    public List<string> unlockedAlterationRecipes;
    public List<string> unlockedBroadcastMessages;

    /// <summary>
    /// Read and changed only through IsEntityLocked, which creates the set when it is null.
    /// </summary>
    public HashSet<string> lockedEntities;
    /// <summary>
    /// Counts per creature id, where each recorded encounter or kill adds one.
    /// </summary>
    public Dictionary<string, int> creaturesEncountered;
    public Dictionary<string, int> creaturesKilled;
    /// <summary>
    /// When filled through AddPreviousBossEncounter, holds at most the two latest boss ids, oldest
    /// first.
    /// </summary>
    public List<string> previousBosses;

    public List<string> oneTimeOnlyRewards;

    //Unlock stuff
    public Faction unlockedFactions;
    public Biome unlockedBiomes;
    public SubBiome unlockedSubBiomes;

    public RoomType unlockedRooms;
    public TranspositionObjective.ObjectiveType unlockedObjectiveTypes;
    /// <summary>
    /// A loaded value of 0 or less becomes 3 in the JSON constructor.
    /// </summary>
    public int unlockedTranspositionDepth;

    public int neuralActivityEnhancerLevel;
    public int lastEnhancedLevelPlayed;
    public int maximumEnhanceLevelDone;
    public Tier maximumCompletedTranspoTier;

    public List<MenuHeader.eMenu> lockedMenus;
    public List<MenuHeader.eMenu> markedMenus;
    public List<string> lockedSubMenus;

    public PlayerStateMetadata playerStateMetadata;

    public MetaProgressionStats metaProgressionStats;

    public ProgressionUnlocks progressionUnlocks;

    public List<PatientCharacteristicsOverride> nextPatientRewardOverrides;
    public Biome nextPatientBatchBiomeConstraint;
    public bool forceSpawnInnar;

    public List<string> guaranteedAreaEvents;  // Area events this player should get
    public TransposerLogProgressionState transposerLogProgressionState;

    public TranspositionData currentTranspositionData;

    /// <summary>
    /// Reports whether the id is already completed and logs it as a replay. It does not add the id.
    /// </summary>
    public bool IsEventSavedAlready(string eventId)
    {
        if (completedEventIds.Contains(eventId))
        {
            WLog.Log("Event " + eventId + " is already saved but is being played again", WLog.LogLevel.fundamental);
            return true;
        }

        return false;
    }

    #region Story stuff
    /// <summary>
    /// Adds the id only once, so repeated completions keep a single entry.
    /// </summary>
    public void CompleteEvent(string eventId)
    {
        if (completedEventIds.Contains(eventId))
        {
            return;
        }

        completedEventIds.Add(eventId);
    }

    public void CompleteFTUEEvent(string eventId)
    {
        if (completedFTUEEvents.Contains(eventId))
        {
            return;
        }

        completedFTUEEvents.Add(eventId);
    }

    public void CompleteObjective(string objectiveId)
    {
        if (completedObjectives.Contains(objectiveId))
        {
            return;
        }

        completedObjectives.Add(objectiveId);
    }

    /// <summary>
    /// Null-safe, because the JSON constructor keeps a null list as it is.
    /// </summary>
    public bool HasAlterationRecipe(string id)
    {
        if (unlockedAlterationRecipes == null)
        {
            return false;
        }

        return unlockedAlterationRecipes.Contains(id);
    }

    /// <summary>
    /// Both lists null means there are no requirements, and empty lists also pass. An event
    /// dependency is met only when its id is in completedEventIds. An objective dependency is met
    /// when its id is in completedObjectives, or when an in-progress objective with that id has
    /// isComplete set. For example, objective "A" in progress with isComplete true passes even
    /// before it reaches completedObjectives.
    /// </summary>
    public bool AreDependenciesComplete(List<string> eventDependencies, List<string> objectiveDependencies)
    {
        if (eventDependencies == null && objectiveDependencies == null)
        {
            return true;
        }

        if (completedEventIds == null)
        {
            // Just being safe, this is a load stuff thing
            completedEventIds = new List<string>();
        }
        if (completedObjectives == null)
        {
            completedObjectives = new List<string>();
        }

        if (eventDependencies != null)
        {
            foreach (var id in eventDependencies)
            {
                if (!completedEventIds.Contains(id))
                {
                    return false;
                }
            }
        }

        if (objectiveDependencies != null)
        {
            foreach (var id in objectiveDependencies)
            {
                if (!completedObjectives.Contains(id) && objectivesInProgress.Find(x => x.id == id && x.isComplete) == null)
                {
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Keeps a rolling window of two. With [A, B], adding C drops A and gives [B, C]. The same id
    /// can appear twice, as in [A, A].
    /// </summary>
    public void AddPreviousBossEncounter(string bossId)
    {
        if (previousBosses.Count == 2)
        {
            previousBosses.RemoveAt(0);
        }

        previousBosses.Add(bossId);
    }

    public bool IsInPreviousBossEncounters(string bossId)
    {
        return previousBosses.Contains(bossId);
    }

    /// <summary>
    /// Compares only against the most recent entry. An empty history returns false.
    /// </summary>
    public bool IsLastEncounteredBoss(string bossId)
    {
        if (previousBosses.Count == 0)
        {
            return false;
        }
        return bossId == previousBosses[previousBosses.Count - 1];
    }
    #endregion

    /// <summary>
    /// Locking and unlocking are idempotent, and the Contains checks keep each menu in the list at
    /// most once.
    /// </summary>
    public void UnlockMenu(MenuHeader.eMenu menu)
    {
        if (lockedMenus.Contains(menu))
        {
            lockedMenus.Remove(menu);
        }
    }

    public void LockMenu(MenuHeader.eMenu menu)
    {
        if (!lockedMenus.Contains(menu))
        {
            lockedMenus.Add(menu);
        }
    }

    public void UnlockSubMenu(string id)
    {
        if (lockedSubMenus.Contains(id))
        {
            lockedSubMenus.Remove(id);
        }
    }

    public void LockSubMenu(string id)
    {
        if (!lockedSubMenus.Contains(id))
        {
            lockedSubMenus.Add(id);
        }
    }

    #region Unique entity encounters
    /// <summary>
    /// Creates the dictionary on first use, then increments the count. The first call records 1,
    /// and the second raises it to 2.
    /// </summary>
    public void AddCreatureEncounter(string creatureId)
    {
        if (creaturesEncountered == null)
        {
            creaturesEncountered = new Dictionary<string, int>();
        }

        if (creaturesEncountered.ContainsKey(creatureId))
        {
            creaturesEncountered[creatureId]++;
        }
        else
        {
            creaturesEncountered.Add(creatureId, 1);
        }
    }

    public void AddCreatureKill(string creatureId)
    {
        if (creaturesKilled == null)
        {
            creaturesKilled = new Dictionary<string, int>();
        }

        if (creaturesKilled.ContainsKey(creatureId))
        {
            creaturesKilled[creatureId]++;
        }
        else
        {
            creaturesKilled.Add(creatureId, 1);
        }
    }

    /// <summary>
    /// Both checks require a controlled entity on team 1. The intro check also requires a visible
    /// entity with non-empty Tips text.
    /// </summary>
    public bool IsEntityEncounterCompatible(TranspositionEntity entity)
    {
        return entity.IsControlled && entity.Team == 1;
    }

    public bool IsEntityIntroCompatible(TranspositionEntity entity)
    {
        return entity.IsControlled && entity.Team == 1 && !entity.StatusComponent.InvisibleValue && !String.IsNullOrEmpty(entity.Tips);
    }

    /// <summary>
    /// Only reads the dictionary, so the caller must still call AddCreatureEncounter to record the
    /// encounter.
    /// </summary>
    public bool IsFirstTimeEncounteringCreature(string creatureId)
    {
        if (creaturesEncountered == null)
        {
            creaturesEncountered = new Dictionary<string, int>();
        }

        return !creaturesEncountered.ContainsKey(creatureId);
    }
    #endregion

    #region Entity locking

    public bool IsEntityLocked(string id)
    {
        if (lockedEntities == null)
        {
            lockedEntities = new HashSet<string>();
        }

        return lockedEntities.Contains(id);
    }

    /// <summary>
    /// Both methods call IsEntityLocked first, which also makes sure lockedEntities exists before
    /// Remove or Add runs.
    /// </summary>
    public void UnlockEntity(string id)
    {
        if (!IsEntityLocked(id))
        {
            return;
        }

        lockedEntities.Remove(id);
    }

    public void LockEntity(string id)
    {
        if (IsEntityLocked(id))
        {
            return;
        }

        lockedEntities.Add(id);
    }
    #endregion

    /// <summary>
    /// The default constructor leaves this list null, so it is created on the first add. Duplicates
    /// are ignored.
    /// </summary>
    public void AddGuaranteedAreaEvent(string id)
    {
        if (guaranteedAreaEvents == null)
        {
            guaranteedAreaEvents = new List<string>();
        }

        if (!guaranteedAreaEvents.Contains(id))
        {
            guaranteedAreaEvents.Add(id);
        }
    }

    public void RemoveGuaranteedAreaEvent(string id)
    {
        if (guaranteedAreaEvents == null || !guaranteedAreaEvents.Contains(id))
        {
            return;
        }
        guaranteedAreaEvents.Remove(id);
    }


    /// <summary>
    /// Also creates the list when it is null, so a later AddOneTimeOnlyReward can use it.
    /// </summary>
    public bool HasAcquiredOneTimeOnlyReward(string itemId)
    {
        if (oneTimeOnlyRewards == null)
        {
            oneTimeOnlyRewards = new List<string>();
        }
        if (!oneTimeOnlyRewards.Contains(itemId))
        {
            return false;
        }
        return true;
    }

    public void AddOneTimeOnlyReward(string itemId)
    {
        if (oneTimeOnlyRewards == null)
        {
            oneTimeOnlyRewards = new List<string>();
        }
        if (!oneTimeOnlyRewards.Contains(itemId))
        {
            oneTimeOnlyRewards.Add(itemId);
        }
    }

    /// <summary>
    /// Json.NET matches these parameters to fields by name. Some fields get defaults when the save
    /// holds nothing usable. The rest, including most lists, are kept as given, possibly null.
    /// </summary>
    [JsonConstructor]
    public ProgressionState(int version, bool isEarlyAccess, bool hasChosenBuild, bool hasFinishedFirstMap, 
        bool disableFtueTooltipsAndStorytelling, List<Objective> objectivesInProgress, 
        List<string> completedObjectives, List<string> uniquePatientsDone, List<string> uniquePatientsMet, List<string> uniquePatientsMadeAvailable,
        List<string> completedEventIds, List<string> completedFTUEEvents, List<string> previousBosses, List<string> unlockedAreas, 
        HashSet<string> lockedEntities, Dictionary<string, int> creaturesEncountered, List<string> oneTimeOnlyRewards,
        Faction unlockedFactions, Biome unlockedBiomes, SubBiome unlockedSubBiomes, RoomType unlockedRooms, 
        TranspositionObjective.ObjectiveType unlockedObjectiveTypes, List<MenuHeader.eMenu> lockedMenus, List<MenuHeader.eMenu> markedMenus,
        List<string> lockedSubMenus, PlayerStateMetadata playerStateMetadata, MetaProgressionStats metaProgressionStats, ProgressionUnlocks progressionUnlocks, 
        List<PatientCharacteristicsOverride> nextPatientRewardOverrides, Biome nextPatientBatchBiomeConstraint, TransposerLogProgressionState transposerLogProgressionState, TranspositionData currentTranspositionData, int unlockedTranspositionDepth,
        int neuralActivityEnhancerLevel, int maximumEnhanceLevelDone, Tier maximumCompletedTranspoTier,
        List<string> guaranteedAreaEvents, List<string> unlockedFusionRecipes, List<string> unlockedAlterationRecipes, List<string> unlockedBroadcastMessages, bool forceSpawnInnar,
        List<string> proceduralPatientMet, Dictionary<string, int> creaturesKilled, int lastEnhancedLevelPlayed)
    {
        this.version = version;
        this.isEarlyAccess = isEarlyAccess;
        this.hasChosenBuild = hasChosenBuild;

        this.hasFinishedFirstMap = hasFinishedFirstMap;
        this.disableFtueTooltipsAndStorytelling = disableFtueTooltipsAndStorytelling;

        this.objectivesInProgress = objectivesInProgress;
        this.completedObjectives = completedObjectives;
        this.uniquePatientsDone = uniquePatientsDone;
        this.uniquePatientsMet = uniquePatientsMet;
        this.uniquePatientsMadeAvailable = uniquePatientsMadeAvailable;

        this.completedEventIds = completedEventIds;
        this.completedFTUEEvents = completedFTUEEvents;
        
        this.unlockedAreas = unlockedAreas;
        this.creaturesEncountered = creaturesEncountered;
        this.creaturesKilled = creaturesKilled;
        this.previousBosses = previousBosses;

        this.oneTimeOnlyRewards = oneTimeOnlyRewards;

        this.lockedEntities = lockedEntities;

        this.unlockedFactions = unlockedFactions;
        this.unlockedBiomes = unlockedBiomes;
        this.unlockedSubBiomes = unlockedSubBiomes;

        this.unlockedRooms = unlockedRooms;
        // NONE, which the default constructor stores, is replaced by the starting set: boss kill,
        // entity kill and corpse harvest. A state saved with NONE therefore loads with these three
        // types.
        if (unlockedObjectiveTypes != TranspositionObjective.ObjectiveType.NONE)
        {
            this.unlockedObjectiveTypes = unlockedObjectiveTypes;
        }
        else
        {
            this.unlockedObjectiveTypes = TranspositionObjective.ObjectiveType.KillBossEntity | TranspositionObjective.ObjectiveType.KillEntities | TranspositionObjective.ObjectiveType.HARVEST_CORPSE;
        }

        this.lockedMenus = lockedMenus;
        this.markedMenus = markedMenus;
        this.lockedSubMenus = lockedSubMenus;
        if (this.lockedSubMenus == null)
        {
            this.lockedSubMenus = new List<string>();
        }

        this.nextPatientRewardOverrides = nextPatientRewardOverrides;
        this.nextPatientBatchBiomeConstraint = nextPatientBatchBiomeConstraint;
        this.playerStateMetadata = playerStateMetadata;
        // Missing nested objects are rebuilt with their parameterless constructors. For example,
        // MetaProgressionStats gets its default merchant and area event values.
        if (this.playerStateMetadata == null)
        {
            this.playerStateMetadata = new PlayerStateMetadata();
        }
        this.metaProgressionStats = metaProgressionStats;
        if (this.metaProgressionStats == null)
        {
            this.metaProgressionStats = new MetaProgressionStats();
        }
        this.progressionUnlocks = progressionUnlocks;
        if (this.progressionUnlocks == null)
        {
            this.progressionUnlocks = new ProgressionUnlocks();
        }

        this.transposerLogProgressionState = transposerLogProgressionState;
        this.currentTranspositionData = currentTranspositionData;

        this.unlockedTranspositionDepth = unlockedTranspositionDepth;
        // A new state leaves the depth at 0, so loading it gives 3.
        if (this.unlockedTranspositionDepth <= 0)
        {
            this.unlockedTranspositionDepth = 3;
        }

        this.neuralActivityEnhancerLevel = neuralActivityEnhancerLevel;
        this.maximumEnhanceLevelDone = maximumEnhanceLevelDone;
        this.maximumCompletedTranspoTier = maximumCompletedTranspoTier;

        this.guaranteedAreaEvents = guaranteedAreaEvents;
        this.unlockedFusionRecipes = unlockedFusionRecipes;
        this.unlockedAlterationRecipes = unlockedAlterationRecipes;

        this.unlockedBroadcastMessages = unlockedBroadcastMessages;
        if (this.unlockedBroadcastMessages == null)
        {
            this.unlockedBroadcastMessages = new List<string>();
        }

        this.forceSpawnInnar = forceSpawnInnar;

        this.proceduralPatientMet = proceduralPatientMet;

        this.lastEnhancedLevelPlayed = lastEnhancedLevelPlayed;
    }

    /// <summary>
    /// Builds a new player's starting state: empty progress lists, a fixed set of unlocked
    /// factions, biomes, sub-biomes and room types, five locked menus, and the starting fusion and
    /// alteration recipes.
    /// </summary>
    public ProgressionState()
    {
        version = 0;
        isEarlyAccess = false;
        hasChosenBuild = false;

        hasFinishedFirstMap = false;
        disableFtueTooltipsAndStorytelling = false;

        objectivesInProgress = new List<Objective>();
        completedObjectives = new List<string>();
        uniquePatientsDone = new List<string>();
        uniquePatientsMet = new List<string>();
        proceduralPatientMet = new List<string>();
        uniquePatientsMadeAvailable = new List<string>();

        completedEventIds = new List<string>();
        completedFTUEEvents = new List<string>();

        lockedEntities = new HashSet<string>();

        previousBosses = new List<string>();

        unlockedAreas = new List<string>();

        creaturesEncountered = new Dictionary<string, int>();
        creaturesKilled = new Dictionary<string, int>();

        oneTimeOnlyRewards = new List<string>();

        unlockedFactions = Faction.other | Faction.scavengers | Faction.faceless | Faction.remnants | Faction.mushrooms | Faction.chimaera | Faction.constructs;

        unlockedBiomes = Biome.DesolateNightmares | Biome.TwistedDream;

        unlockedSubBiomes = SubBiome.DeadSlums | SubBiome.ToxicSewers | SubBiome.GhostTown | SubBiome.DerangedForest;

        unlockedRooms = RoomType.COMBAT | RoomType.BOSS | RoomType.CHEST | RoomType.START;

        // The JSON constructor turns this NONE into the starting objective types when the state is
        // loaded.
        unlockedObjectiveTypes = TranspositionObjective.ObjectiveType.NONE;

        lockedMenus = new List<MenuHeader.eMenu>()
        {
            MenuHeader.eMenu.NEURAL_SHAPING,
            MenuHeader.eMenu.GEAR,
            MenuHeader.eMenu.SHOP,
            MenuHeader.eMenu.PROGRESSION_TREE,
            MenuHeader.eMenu.MAP,
        };

        lockedSubMenus = new List<string>();
        markedMenus = new List<MenuHeader.eMenu>();

        playerStateMetadata = new PlayerStateMetadata();
        metaProgressionStats = new MetaProgressionStats();
        progressionUnlocks = new ProgressionUnlocks();

        nextPatientRewardOverrides = new List<PatientCharacteristicsOverride>();
        nextPatientBatchBiomeConstraint = 0;

        // unlockedTranspositionDepth, neuralActivityEnhancerLevel and maximumEnhanceLevelDone are
        // not assigned here, so they start at 0.
        maximumCompletedTranspoTier = Tier.T0;

        transposerLogProgressionState = new TransposerLogProgressionState();
        currentTranspositionData = null;

        // Left null. AddGuaranteedAreaEvent and RemoveGuaranteedAreaEvent both handle a null list.
        guaranteedAreaEvents = null;
        unlockedFusionRecipes = new List<string> { "Purify", "Electrobind", "Synthesize", "Recycle", "Transmute", "QuantumShift", "Dislocate" };
        unlockedAlterationRecipes = new List<string> { "Reforge", "Enhance", "Refine" };
        unlockedBroadcastMessages = new List<string>();

        forceSpawnInnar = false;
        lastEnhancedLevelPlayed = 0;
    }
}

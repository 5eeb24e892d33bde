/*
 * Game-data definition of an unlock condition. It holds a condition type with one numeric
 * parameter x, a difficulty, a minimum tier, compatible room types and biomes, and lists of
 * incompatible affix ids and unlock-objective ids. Newtonsoft.Json builds instances through the
 * attributed constructor, and the parameterless constructor supplies defaults. Clone returns a
 * copy whose lists are new, so the copy and the original do not share list instances.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class UnlockConditionData : IGameData
{
    /// <summary>
    /// Several type names refer to X, the value held in the x field.
    /// </summary>
    public enum UnlockConditionType
    {
        clearRoomInXTurns,
        preserveXMemories,
        clearRoomWithoutDying,
        clearRoomWithoutTakingDamage,
        clearRoomMovingLessThanX,
        clearRoomWithoutTakingDamageXTimes,
        moveEachTurn,
        spendAtLeastXAPEachTurn,
        doNotUseAwareness,
        doNotUseHealOrShield,
        useXSkillInOneTurn,
        spendAtLeastXAPInSingleTurn,
        neverSpendMoreThanXAP,
        clearRoomWithoutTakingXPercentMaxHPDamage,
        doNotUseAutoAttacks,
        endXTimesYourTurnOutOfLineOfSight,
        killXEnemiesWithSingleSkill,
        killXEnemiesInSingleTurn,
        doNotDamageDestructibles,
        doNotStepOnTileEffect,
        haveEnemiesStepXTimesOnTileEffect,
        killAnEnemyWhileConcealed,
    }

    public UnlockConditionType type;
    public int x;

    public int unlockDifficulty;
    public Tier minTier;
    public RoomType compatibleRoomTypes;
    public Biome compatibleBiomes;

    public List<string> incompatibleAffixes;
    public List<string> incompatibleUnlockObjectives;

    public string Id { get; set; }

    /// <summary>
    /// Strings are copied into new lists, so adding to or removing from the clone's lists leaves
    /// the original's lists unchanged. A null list on the original becomes an empty list on the
    /// clone.
    /// </summary>
    public IGameData Clone()
    {
        List<string> newIncompatibleAffixes = new List<string>();
        if (incompatibleAffixes != null)
        {
            foreach (string ia in incompatibleAffixes)
            {
                newIncompatibleAffixes.Add(ia);
            }
        }

        List<string> newIncompatibleUnlockObjectives = new List<string>();
        if (incompatibleUnlockObjectives != null)
        {
            foreach (string ia in incompatibleUnlockObjectives)
            {
                newIncompatibleUnlockObjectives.Add(ia);
            }
        }

        return new UnlockConditionData(Id, type, x, unlockDifficulty, minTier, compatibleRoomTypes, compatibleBiomes, newIncompatibleAffixes, newIncompatibleUnlockObjectives);
    }

    /// <summary>
    /// Json.NET uses this constructor, matching JSON properties to parameter names. The lists are
    /// stored as passed, so they may be null, which Clone tolerates.
    /// </summary>
    [JsonConstructor]
    public UnlockConditionData(string id, UnlockConditionType type, int x, int unlockDifficulty, Tier minTier, RoomType compatibleRoomTypes, Biome compatibleBiomes, List<string> incompatibleAffixes, List<string> incompatibleUnlockObjectives)
    {
        Id = id;
        this.type = type;
        this.x = x;
        this.unlockDifficulty = unlockDifficulty;
        this.minTier = minTier;
        this.compatibleRoomTypes = compatibleRoomTypes;
        this.compatibleBiomes = compatibleBiomes;
        this.incompatibleAffixes = incompatibleAffixes;
        this.incompatibleUnlockObjectives = incompatibleUnlockObjectives;
    }

    /// <summary>
    /// unlockDifficulty is not assigned here and keeps its default of 0. The lists start empty
    /// rather than null.
    /// </summary>
    public UnlockConditionData()
    {
        Id = "";
        type = UnlockConditionType.clearRoomInXTurns;
        x = 0;
        minTier = Tier.T0;
        compatibleRoomTypes = RoomType.none;
        compatibleBiomes = 0;
        incompatibleAffixes = new List<string>();
        incompatibleUnlockObjectives = new List<string>();
    }
}

/*
 * Describes one AI condition as plain data: a type from a large enum plus one string and three
 * integer parameters. Only the type determines which parameters are meaningful, and nothing here
 * evaluates a condition. ConditionBucket groups these, and Clone copies all five fields into a new
 * instance.
 */
using System;
using UnityEngine;
using Mitevel.Basics;
using static ConditionBucket;
using Newtonsoft.Json;

[Serializable]
public class Condition
{
    /// <summary>
    /// The values are powers of two, so teams combine with bitwise OR; for example allies | enemies
    /// gives 6.
    /// </summary>
    [Flags]
    public enum eTeam
    {
        self = 1,
        allies = 2,
        enemies = 4,
        player = 8
    }

    /// <summary>
    /// Members are numbered by position from zero. Inserting or reordering one shifts the integer
    /// value of every later member, so anything stored as an integer would map to a different
    /// condition type.
    /// </summary>
    public enum eConditionType
    {
        attributePercentThreshold,
        attributeValueThreshold,
        attributeIsBuffed,
        attributeIsDebuffed,
        highestAttribute,
        lowestAttribute,
        entityId,
        team,
        effectId,
        distance,
        isActor,
        isSummoned,
        availableActionPoints,
        elapsedTurns,
        tendencyThrehsold,
        randomRoll,
        apAtTurnStart,
        turnsSinceSpawn,
        hasUsedSkillThisTurn,
        numberOfActorsInTheRoomIs,
        standingOnTileEffect,
        hasLineOfSight,
        hasLineOfSightToAdjacent,
        isFirstSkillThisTurn,
        hasAClearPathToAdjacent,
        hasAdjacentTileEffect,
        isInline,
        isThereAnEntityWithId,
        hasUsedSpecificSkillThisTurn,
        hasUnblockedTrajectory,
        hasUnblockedTrajectoryToAdjacent,
        noEntitiesWithinXRange,
        isAtPosition,
        numberOfAllyActorsInTheRoomIs,
        hasTags,
        effectAttributeValue,
        adjacentTileEffectCount,
        allyEntityWithinXRange,
        enemyEntityWithinXRange,
        hasAura,
        isSkillInCooldown,
        pathingDistanceToAdjacentIs,
        maxAttributeValueThreshold,
        hasUsedSkillCount,
        repositionedThisTurn,
        EmanateRange,
        hasTrail,
        hasFreeAdjacentTile
    }

    public eConditionType type;
    public string stringValue;
    public int intValue;
    public int intValue2;
    public int intValue3;

    /// <summary>
    /// Offers five comparisons, from strict less up to equality, and has no not-equal member.
    /// </summary>
    public enum eOperator
    {
        less,
        lessOrEqual,
        more,
        moreOrEqual,
        equal
    }

    /// <summary>
    /// Every field is a value type or an immutable string, so copying them produces a fully
    /// independent condition.
    /// </summary>
    public Condition Clone()
    {
        return new Condition(type, stringValue, intValue, intValue2, intValue3);
    }

    /// <summary>
    /// The default is an attributePercentThreshold condition with an empty string and all three
    /// integers at zero.
    /// </summary>
    public Condition()
    {
        this.type = eConditionType.attributePercentThreshold;
        this.stringValue = "";
        this.intValue = 0;
        this.intValue2 = 0;
        this.intValue3 = 0;
    }

    [JsonConstructor]
    public Condition(eConditionType type, string stringValue, int intValue, int intValue2, int intValue3)
    {
        this.type = type;
        this.stringValue = stringValue;
        this.intValue = intValue;
        this.intValue2 = intValue2;
        this.intValue3 = intValue3;
    }
}

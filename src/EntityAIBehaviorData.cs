/*
 * The serializable, editable form of an entity's AI behaviour, with public fields that include the
 * per-skill casting conditions EntityAIBehavior leaves out. Clone deep-copies that list through
 * AISkillCastingConditions.Clone and copies the remaining fields by value. The parameterless
 * constructor supplies defaults, and the JSON constructor takes every field as given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EntityAIBehaviorData
{
    public AIGoal aiMainGoal;
    public Vector2Int desiredDistToPlayer;
    public bool seeksLineOfSight;
    public List<AISkillCastingConditions> aiSkillCastingConditions;
    public string destructibleHandlingSkill;
    public bool qualityCompatible;

    /// <summary>
    /// A null condition list becomes an empty list in the copy, so a clone always has a non-null
    /// list. A null entry inside the list would still fail at e.Clone().
    /// </summary>
    public EntityAIBehaviorData Clone()
    {
        List<AISkillCastingConditions> clonedConditions = new List<AISkillCastingConditions>();
        if (this.aiSkillCastingConditions != null)
        {
            foreach (var e in this.aiSkillCastingConditions)
            {
                clonedConditions.Add(e.Clone());
            }
        }

        return new EntityAIBehaviorData(aiMainGoal, desiredDistToPlayer, seeksLineOfSight, clonedConditions, destructibleHandlingSkill, qualityCompatible);
    }

    /// <summary>
    /// seeksLineOfSight is not assigned, so it keeps its default of false. The goal defaults to
    /// KILL_ENEMY, the distance to zero, the skill id to empty and qualityCompatible to true.
    /// </summary>
    public EntityAIBehaviorData()
    {
        this.aiMainGoal = AIGoal.KILL_ENEMY;
        this.desiredDistToPlayer = Vector2Int.zero;
        this.aiSkillCastingConditions = new List<AISkillCastingConditions>();
        this.destructibleHandlingSkill = "";
        this.qualityCompatible = true;
    }

    /// <summary>
    /// The condition list is stored by reference and may be null, which Clone tolerates.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public EntityAIBehaviorData(AIGoal aiMainGoal, Vector2Int desiredDistToPlayer, bool seeksLineOfSight, List<AISkillCastingConditions> aiSkillCastingConditions, string destructibleHandlingSkill, bool qualityCompatible)
    {
        this.aiMainGoal = aiMainGoal;
        this.desiredDistToPlayer = desiredDistToPlayer;
        this.seeksLineOfSight = seeksLineOfSight;
        this.aiSkillCastingConditions = aiSkillCastingConditions;
        this.destructibleHandlingSkill = destructibleHandlingSkill;
        this.qualityCompatible = qualityCompatible;
    }
}

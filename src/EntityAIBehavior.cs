/*
 * A read-only runtime view of an entity's AI behaviour, covering its main goal, desired distance
 * to the player, a line-of-sight flag, a skill id string and a compatibility flag. It is built
 * either from explicit values or from an EntityAIBehaviorData. The data's casting-condition list
 * is not carried over, and the private setters mean nothing here changes a property after
 * construction.
 */
using UnityEngine;

public class EntityAIBehavior
{
    public AIGoal AiMainGoal { get; private set; }
    public Vector2Int DesiredDistToPlayer { get; private set; }
    public bool SeeksLineOfSight { get; private set; }
    public string DestructibleHandlingSkill { get; private set; }
    public bool QualityCompatible { get; private set; }

    /// <summary>
    /// Vector2Int is a struct and the string is immutable, so copying the five properties yields an
    /// independent object.
    /// </summary>
    public EntityAIBehavior Clone()
    {
        return new EntityAIBehavior(this.AiMainGoal, this.DesiredDistToPlayer, this.SeeksLineOfSight, this.DestructibleHandlingSkill, this.QualityCompatible);
    }

    public EntityAIBehavior(AIGoal aiMainGoal, Vector2Int desiredDistToPlayer, bool seeksLineOfSight, string destructibleHandlingSkill, bool qualityCompatible)
    {
        this.AiMainGoal = aiMainGoal;
        this.DesiredDistToPlayer = desiredDistToPlayer;
        this.SeeksLineOfSight = seeksLineOfSight;
        this.DestructibleHandlingSkill = destructibleHandlingSkill;
        this.QualityCompatible = qualityCompatible;
    }

    /// <summary>
    /// Reads five of the data's fields and ignores its casting-condition list; data must be
    /// non-null.
    /// </summary>
    public EntityAIBehavior(EntityAIBehaviorData data)
    {
        this.AiMainGoal = data.aiMainGoal;
        this.SeeksLineOfSight = data.seeksLineOfSight;
        this.DesiredDistToPlayer = data.desiredDistToPlayer;
        this.DestructibleHandlingSkill = data.destructibleHandlingSkill;
        this.QualityCompatible = data.qualityCompatible;
    }

}

/*
 * Completes the main objective when the boss whose id was given at construction dies.
 * OnEntityDeath ignores the death unless isFinalFloor is set, then requires the entity to match
 * BossId, be flagged as an objective, have a false ReplicaValue and not be on team 0. Only then
 * does it ask the manager to complete the objective and strike the description through.
 */
using UnityEngine;
using Mitevel.Transposition;

public class BossKillObjective : TranspositionObjective
{
    public string BossId { get; private set; }

    override public string GetTargetId()
    {
        return BossId;
    }

    override public void OnEntityDeath(TranspositionEntity entity, bool isFinalFloor)
    {
        // The manager sets this flag only when the main objective is the boss type and an entity
        // with the boss id is still among the current room's entities.
        if (!isFinalFloor)
            return;

        if (entity.Id == BossId && entity.IsObjective && entity.StatusComponent.ReplicaValue == false)
        {
            if (entity.Team != 0)
            {
                CompleteObjective();
                UpdateDescription(true);
            }
        }
    }

    protected override void UpdateDescription(bool isComplete)
    {
        if (isComplete)
        {
            // ObjectiveDesc is wrapped in place rather than rebuilt from the template, so each
            // further call with true would add another pair of strike-through tags.
            ObjectiveDesc = ObjectiveDesc.Insert(0, "<s>");
            ObjectiveDesc += "</s>";
        }

        _transpositionObjectivesManager.UpdateMainObjectiveWidget();
    }

    public BossKillObjective(string bossId, string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        Type = ObjectiveType.KillBossEntity;
        BossId = bossId;
    }
}

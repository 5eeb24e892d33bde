/*
 * Holds a boss id, returned by GetTargetId, and completes the objective on the first interaction
 * whose reference entity carries the wants tag flag. Interactions without that flag are ignored.
 */
using System;

public class TransposeIntoSlumberObjective : TranspositionObjective
{
    public string BossId { get; private set; }
    public override string GetTargetId()
    {
        return BossId;
    }


    public override void OnEntityInteraction(EntityInteractionComponent interactionComponent)
    {
        if ( ( interactionComponent.ReferenceEntity.Tags & Mitevel.Transposition.TranspositionEntity.EntityTags.wants ) == 0 )
        {
            return;
        }

        // The description is refreshed before completion.
        UpdateDescription();
        CompleteObjective();
    }

    public TransposeIntoSlumberObjective(string bossId, string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        BossId = bossId;
        Type = ObjectiveType.TransposeIntoSlumber;
    }
}

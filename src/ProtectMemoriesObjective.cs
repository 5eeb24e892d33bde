/*
 * Tracks an objective that completes once each listed memory entity, or any memory at all when the
 * wildcard key is present, has been interacted with its target number of times. The constructor
 * turns the id-to-count map into per-entry state objects. OnEntityInteraction then filters for
 * memory-tagged entities, picks the key to count against, increments that entry, refreshes the
 * description, and completes the objective only once no entry is still below its count.
 */
using System.Collections.Generic;
using System.Linq;

public class ProtectMemoriesObjective : TranspositionObjective
{
    public Dictionary<string, TranspositionObjectiveTargetEntityState> EntitiesToPreserve { get; private set; }


    public override void OnEntityInteraction(EntityInteractionComponent interactionComponent)
    {
        // Tags is tested as a bit flag, so entities without the memory bit are ignored whatever
        // other tags they carry.
        if ( ( interactionComponent.ReferenceEntity.Tags & Mitevel.Transposition.TranspositionEntity.EntityTags.memory ) == 0 )
        {
            return;
        }

        // When the wildcard key exists it takes every memory interaction, even if specific ids are
        // also listed; with keys {"*", "a"}, an interaction with "a" increments "*" and leaves "a"
        // untouched.
        string targetEntityWildcardId = EntitiesToPreserve.ContainsKey(TranspositionObjectiveTargetEntityState.WILDCARD_IDENTIFIER) ? 
            TranspositionObjectiveTargetEntityState.WILDCARD_IDENTIFIER : 
            interactionComponent.ReferenceEntity.Id;

        // NOTE : interactions with different memories types are not tracked since they are abundant and it only matter for predefined entities.
        if (EntitiesToPreserve.ContainsKey(targetEntityWildcardId))
        {
            TranspositionObjectiveTargetEntityState entityState = EntitiesToPreserve[targetEntityWildcardId];
            entityState.killCount++;

            ObjectiveDesc = "...";
            UpdateDescription();

            // Both checks are needed: with targets {a:2, b:1}, reaching 2 on a does not complete
            // while b is still at 0.
            if (entityState.HasReachedTargetCount() && EntitiesToPreserve.Values.FirstOrDefault(x => !x.HasReachedTargetCount()) == null)
            {
                CompleteObjective();
            }
        }
        
    }

    public ProtectMemoriesObjective(Dictionary<string, int> entitiesToPreserve, string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        Type = ObjectiveType.ProtectMemories;

        EntitiesToPreserve = new Dictionary<string, TranspositionObjectiveTargetEntityState>();

        // A null map leaves an empty dictionary, so no interaction is ever counted.
        if (entitiesToPreserve == null) 
        {
            return;
        }

        foreach (string entityId in entitiesToPreserve.Keys)
        {
            EntitiesToPreserve.Add(entityId, new TranspositionObjectiveTargetEntityState(entitiesToPreserve[entityId]));
        }
    }
}

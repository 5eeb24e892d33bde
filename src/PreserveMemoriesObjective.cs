/*
 * Tracks a shared pool of remaining memories against how many memories still need to be preserved.
 * Interacting with a memory-tagged entity counts toward its entry and also takes one from the
 * pool. Memory deaths, entering combat rooms, leaving memories behind and fade-outs shrink the
 * pool, and spawns grow it. Every pool change goes through ReduceRemainingMemoriesBy. That method
 * skips rooms with RoomDepth above 0, redraws the description and fails the objective with
 * MEMORY_LOSS once the pool is smaller than what the first entry still needs.
 */
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;
using System.Collections.Generic;
using System.Linq;   

public class PreserveMemoriesObjective : TranspositionObjective
{
    public Dictionary<string, TranspositionObjectiveTargetEntityState> EntitiesToPreserve { get; private set; }
    public int RemainingMemoryNumber { get; private set; }

    override public void OnEntityDeath(TranspositionEntity entity, bool isFinalFloor)
    {
        // When EntitiesToPreserve holds the empty-string key, that single entry stands for every
        // entity, so lookups use it instead of the entity's own id.
        string entityId = EntitiesToPreserve.ContainsKey("") ? "" : entity.Id;
        // A memory that has already reached its interaction trigger limit is not counted as lost
        // when it dies.
        if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0 && EntitiesToPreserve.ContainsKey(entityId) && !entity.Interaction.HasReachedTriggerLimit)
        {
            ReduceRemainingMemoriesBy(1);
        }
    }

    override public void OnEntityInteraction(EntityInteractionComponent interactionComponent)
    {
        if ((interactionComponent.ReferenceEntity.Tags & TranspositionEntity.EntityTags.memory) == 0)
            return;

        string entityId = EntitiesToPreserve.ContainsKey("") ? "" : interactionComponent.ReferenceEntity.Id;
        if (EntitiesToPreserve.ContainsKey(entityId))
        {
            TranspositionObjectiveTargetEntityState state = EntitiesToPreserve[entityId];
            // Same rule as for kill targets: an interaction on an already met entry still counts
            // while any other entry is unmet, and is dropped otherwise.
            if (state.HasReachedTargetCount())
            {
                TranspositionObjectiveTargetEntityState targetEntity = EntitiesToPreserve.Values.FirstOrDefault(x => !x.HasReachedTargetCount());
                if (targetEntity == null)
                    return;
            }

            state.killCount++;
            // Preserving a memory raises the count and shrinks the pool by one together, so the
            // gap between pool and need stays the same. With pool 5 and entry 0/3, one interaction
            // gives pool 4 and 1/3, and 4 is not below 2.
            ReduceRemainingMemoriesBy(1);
            bool isObjectiveComplete = false;
            if (state.HasReachedTargetCount())
            {
                TranspositionObjectiveTargetEntityState targetEntity = EntitiesToPreserve.Values.FirstOrDefault(x => !x.HasReachedTargetCount());
                if (targetEntity == null)
                {
                    isObjectiveComplete = true;
                    CompleteObjective();
                }
            }
            // Called after ReduceRemainingMemoriesBy has already redrawn the text with false, so
            // this call applies the strike-through when the objective is complete.
            UpdateDescription(isObjectiveComplete);
        }
    }

    override public void OnRoomEnter(MapRoom newRoom, int currentFloor, int totalFloors)
    {
        // Non-combat rooms and the start room cost nothing, and every other room entered takes two
        // memories from the pool.
        if (newRoom.RoomCombatType == MapRoom.CombatType.NON_COMBAT || newRoom.RoomType == RoomType.START)
            return;

        ReduceRemainingMemoriesBy(2);
    }

    override public void OnRoomExit(MapRoom room)
    {
        //NOTE: this doesnt check that there are enemies alive
        var memories = _transpositionObjectivesManager.TbeManager.GetAllEntities().Where(x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0 && !(x.Interaction?.HasReachedTriggerLimit ?? false) && !x.IsDead).ToList();

        Debug.LogWarning("PreserveMemoriesObjective OnRoomExit has " + memories.Count + " memories lost");

        if (memories.Count > 0)
        {
            ReduceRemainingMemoriesBy(memories.Count);
        }
    }

    override public void OnMemoriesFadeOut(int count)
    {
        ReduceRemainingMemoriesBy(count);
    }

    override public void OnMemoriesSpawn(int count)
    {
        // Spawns grow the pool by passing a negative count to the same path, so they also run the
        // failure check.
        ReduceRemainingMemoriesBy(-count);
    }

    protected override void UpdateDescription(bool isComplete)
    {
        string newDesc = _originalDesc;
        //NOTE: only supports 1 type of memory for now
        foreach (string id in EntitiesToPreserve.Keys)
        {
            var state = EntitiesToPreserve[id];
            newDesc = newDesc.Replace("{0}", DescriptionParser.ColoredText(" ("+ state.killCount + "/" + state.targetCount + ")", DescColorType.Gameplay));
            break;
        }
        
        newDesc = newDesc.Replace("{1}", " - " + RemainingMemoryNumber + " remain");
        
        if (isComplete)
        {
            newDesc = newDesc.Insert(0, "<s>");
            newDesc += "</s>";
        }

        ObjectiveDesc = newDesc;

        _transpositionObjectivesManager.UpdateMainObjectiveWidget();
    }

    private void ReduceRemainingMemoriesBy(int count)
    {
        // While the current room's RoomDepth is above 0, pool changes, redraws and failure checks
        // are all skipped.
        if (_transpositionObjectivesManager.MapManager.GetCurrentRoom().RoomDepth > 0)
        {
            return;
        }

        RemainingMemoryNumber -= count;
        UpdateDescription(false);

        // The check uses only the first dictionary entry, and an empty dictionary skips it
        // entirely.
        var state = EntitiesToPreserve.FirstOrDefault().Value;
        if (state == null)
            return;
        Debug.Log("RemainingMemoryNumber = " + RemainingMemoryNumber + "; state.targetCount - state.killCount = " + (state.targetCount - state.killCount));
        // Fails when the pool cannot cover the memories still needed. With target 4 and 2
        // preserved, a pool of 2 is enough, but losing one more leaves 1, which is below 2 and
        // fails.
        if (RemainingMemoryNumber < state.targetCount - state.killCount)
        {
            _transpositionObjectivesManager.FailObjective(TranspositionObjectivesManager.ObjectiveFailureMotive.MEMORY_LOSS);
        }
    }

    public PreserveMemoriesObjective(Dictionary<string, int> entitiesToPreserve, int remainingMemoryNumber, string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        Type = ObjectiveType.PreserveMemories;
        if (entitiesToPreserve != null)
        {
            EntitiesToPreserve = new Dictionary<string, TranspositionObjectiveTargetEntityState>();
            foreach (string id in entitiesToPreserve.Keys)
            {
                EntitiesToPreserve.Add(id, new TranspositionObjectiveTargetEntityState(entitiesToPreserve[id]));
            }
        }
        else
        {
            EntitiesToPreserve = new Dictionary<string, TranspositionObjectiveTargetEntityState>();
        }

        // Must be set before the first UpdateDescription so that {1} shows the starting pool.
        RemainingMemoryNumber = remainingMemoryNumber;
        UpdateDescription(false);
    }
}

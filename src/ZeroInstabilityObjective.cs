/*
 * Completes the main objective when instability drops to 0 and fails it when instability exceeds
 * the pool of remaining memories. The pool shrinks on any memory-tagged death, on each combat room
 * entered, on memories left behind when leaving an arena, and on fade-outs, and it grows when
 * memories spawn. Every pool change goes through ReduceRemainingMemoriesBy. That method skips
 * rooms with RoomDepth above 0, redraws the description and fails once the pool drops below the
 * last known instability.
 */
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;
using System.Linq;

public class ZeroInstabilityObjective : TranspositionObjective
{
    /// <summary>
    /// Holds 0 until the first instability notification, so before then only a negative pool
    /// triggers failure.
    /// </summary>
    private int _currentInstability = 0;
    public int RemainingMemoryNumber { get; private set; }
    
    override public void OnEntityDeath(TranspositionEntity entity, bool isFinalFloor)
    {
        // Unlike the preservation objective, every memory-tagged death counts, whatever its
        // trigger state.
        if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0)
        {
            ReduceRemainingMemoriesBy(1);
        }
    }

    override public void OnInstabilityChange(int newInstability)
    {
        _currentInstability = newInstability;
        // Reaching 0 completes the objective only if the main objective is not already recorded
        // complete; otherwise the failure check below still runs.
        if (newInstability == 0 && !_transpositionObjectivesManager.GameState.transpositionData.isMainObjectiveComplete)
        {
            CompleteObjective();
            UpdateDescription(true);
            return;
        }

        // An instability equal to the pool is allowed: with 3 memories left, instability 3 passes
        // and 4 fails.
        if (newInstability > RemainingMemoryNumber)
            _transpositionObjectivesManager.FailObjective(TranspositionObjectivesManager.ObjectiveFailureMotive.MEMORY_LOSS);
    }

    override public void OnRoomEnter(MapRoom newRoom, int currentFloor, int totalFloors)
    {
        if (newRoom.RoomCombatType == MapRoom.CombatType.NON_COMBAT || newRoom.RoomType == RoomType.START)
            return;

        ReduceRemainingMemoriesBy(1);
    }

    override public void OnRoomExit(MapRoom room)
    {
        if (room.RoomType != RoomType.ARENA)
            return;

        // Counts every memory-tagged entity the encounter manager returns, whether alive or dead.
        var memories = _transpositionObjectivesManager.TbeManager.GetAllEntities().Where(x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0).ToList();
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
        // Spawns grow the pool by passing a negative count to the same path.
        ReduceRemainingMemoriesBy(-count);
    }

    override protected void UpdateDescription(bool isComplete)
    {
        string tmpDesc = _originalDesc;
        // Rebuilt from the template each time, with {0} replaced by the coloured pool count.
        tmpDesc = tmpDesc.Replace("{0}", " - " + DescriptionParser.ColoredText(RemainingMemoryNumber.ToString() + " Memories", DescColorType.Gameplay) + " remain");
        if (isComplete)
        {
            tmpDesc = tmpDesc.Insert(0, "<s>");
            tmpDesc += "</s>";
        }
        ObjectiveDesc = tmpDesc;

        _transpositionObjectivesManager.UpdateMainObjectiveWidget();
    }

    private void ReduceRemainingMemoriesBy(int count)
    {
        // While the current room's RoomDepth is above 0, pool changes and failure checks are
        // skipped.
        if (_transpositionObjectivesManager.MapManager.GetCurrentRoom().RoomDepth > 0)
        {
            return;
        }

        Debug.Log("ReduceRemainingMemoriesBy " + count);
        RemainingMemoryNumber -= count;
        UpdateDescription(false);
        if (RemainingMemoryNumber < _currentInstability)
        {
            _transpositionObjectivesManager.FailObjective(TranspositionObjectivesManager.ObjectiveFailureMotive.MEMORY_LOSS);
        }
    }

    public ZeroInstabilityObjective(string objectiveDesc, int remainingMemoryNumber, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        Type = ObjectiveType.ZeroInstability;
        RemainingMemoryNumber = remainingMemoryNumber;
        UpdateDescription(false);
    }
}

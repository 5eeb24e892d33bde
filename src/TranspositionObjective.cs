/*
 * Base type for main objectives. It keeps the untouched description template alongside the current
 * text and a reference to the objectives manager. The manager forwards game events to the virtual
 * On… hooks, which do nothing here. Subclasses override the hooks they need, redraw ObjectiveDesc
 * in UpdateDescription and call CompleteObjective to hand completion back to the manager.
 */
using UnityEngine;
using Mitevel.Transposition;

public class TranspositionObjective
{
    /// <summary>
    /// Each member has its own bit, though the shown code only compares values for equality.
    /// </summary>
    public enum ObjectiveType
    {
        NONE = 0,
        KillBossEntity = 1 << 0,
        KillEntities = 1 << 1,
        ZeroInstability = 1 << 2,
        PreserveMemories = 1 << 3,
        ProtectMemories = 1 << 4,
        TransposeIntoSlumber = 1 << 5,
        HARVEST_CORPSE = 1 << 6,
        objective_rankup = 1 << 7
    }

    /// <summary>
    /// Left unchanged after construction so subclasses can rebuild ObjectiveDesc from it instead of
    /// editing text that has already been filled.
    /// </summary>
    protected string _originalDesc;
    protected TranspositionObjectivesManager _transpositionObjectivesManager;

    public ObjectiveType Type { get; protected set; }

    public string ObjectiveDesc { get; protected set; }

    public bool Obfuscated { get; protected set; }

    public TranspositionObjective(string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager)
    {
        ObjectiveDesc = objectiveDesc;
        _originalDesc = objectiveDesc;
        Obfuscated = obfuscated;
        _transpositionObjectivesManager = transpositionObjectivesManager;
    }

    public string GetUnmodifiedDesc()
    {
        string unmodifiedDesc = _originalDesc;
        // Removes {0}, {1} and so on in order, up to {9}, and stops at the first index the
        // template lacks. A template with {0} and {2} but no {1} keeps its {2}.
        for (int i = 0; i < 10; i++)
        {
            string modif = "{" + i + "}";
            if (!_originalDesc.Contains(modif))
                break;
            unmodifiedDesc = unmodifiedDesc.Replace(modif, "");
        }
        return unmodifiedDesc;
    }

    public virtual string GetTargetId()
    {
        return "";
    }

    public virtual void OnEntityDeath(TranspositionEntity entity, bool isFinalFloor)
    {
    }

    public virtual void OnEntityInteraction(EntityInteractionComponent interactionComponent)
    {
    }

    public virtual void OnInstabilityChange(int newInstability)
    {
    }

    public virtual void OnRoomEnter(MapRoom newRoom, int currentFloor, int totalFloors)
    {
    }

    public virtual void OnRoomExit(MapRoom newRoom)
    {
    }

    public virtual void OnMemoriesFadeOut(int count)
    {
    }

    public virtual void OnMemoriesSpawn(int count)
    {
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to redraw ObjectiveDesc and refresh the
    /// widget.
    /// </summary>
    protected virtual void UpdateDescription(bool isComplete = false)
    {
        
    }

    protected void CompleteObjective()
    {
        _transpositionObjectivesManager.CompleteMainObjective();
    }
}

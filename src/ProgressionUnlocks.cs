/*
 * Tracks which progression unlock ids a player has completed, and Newtonsoft.Json serializes them
 * through the private set field. Unlock names are string constants used as ids. Complete and
 * AddUnlock add an id at most once, RemoveUnlock drops one, and HasCompleted answers membership,
 * creating the set first when it is null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class ProgressionUnlocks
{
    /// <summary>
    /// These values are the ids stored in the saved set, so changing one makes entries saved under
    /// the old string stop matching.
    /// </summary>
    public const string ROOM_SECONDARY_OBJECTIVES = "Room secondary objectives";
    public const string INNAR = "Innar";
    public const string RARE_ROOMS = "Rare rooms";
    public const string BAD_THOUGHTS = "Bad thoughts";
    public const string UNSTABLE_MEMORIES = "Unstable memories";
    public const string MEMORY_WARDENS = "Memory wardens";
    public const string AREA_EVENTS = "Area events";
    public const string RARE_ITEMS = "Rare items";
    public const string SUMMON_FORMS = "Summon forms";
    public const string MIMICS = "Mimics";
    public const string RARE_ENEMIES = "Rare enemies";
    public const string RARE_PATIENTS = "Rare patients";
    public const string TRANSPOSER_LOG = "Transposer log";
    public const string AWARENESS = "Awareness";
    public const string AWARENESS_SKILL_ENHANCE = "Awareness skill enhance";
    public const string PATIENT_STATE = "Patient state";
    public const string INSIGHT = "Insight";
    public const string NEURAL_FORGE_SKILLS_DISPLAY = "Forge skill display";
    public const string NEURAL_FORGE_SHOW_SKILLS_FROM_FORGED = "Show skills from forged";
    public const string NEURAL_FORGE_EQUIP_FORGED = "Equip forged skill";
    public const string NEURAL_FORGE_RENAME_SKILL = "Rename skill";
    public const string FORGE_WITH_USED_SYNAPSES = "Forge with used";
    public const string FORGE_UNSLOT = "Forge unslot";
    public const string UNEQUIP_SKILLS = "Unequipping";
    public const string ENEMIES_WANDER_WHILE_CONCEALED = "Enemies wander while concealed";
    public const string GIVE_UP = "Give up";
    public const string ENABLE_FREQUENT_SAVES = "Enable frequent saves";
    public const string SIMULATOR = "Simulator";
    public const string EA_ENDGAME_PAUSE = "EA endgame pause";
    public const string TRANSPO_OBJECTIVE_TYPE_BOSS = "Objective type boss";
    public const string TRANSPO_OBJECTIVE_TYPE_PROTECT_MEMORIES = "Objective type protect memories";
    public const string TRANSPO_OBJECTIVE_TYPE_SLUMBER = "Objective type slumber";
    
    /// <summary>
    /// JsonProperty lets Newtonsoft serialize this private field. It can be null after loading,
    /// because the JSON constructor stores its argument as given.
    /// </summary>
    [JsonProperty] private HashSet<string> _completedUnlocks;

    /// <summary>
    /// Creates the set if it is null. An id that is already present returns early, leaving the set
    /// unchanged.
    /// </summary>
    public void Complete(string id)
    {
        if (_completedUnlocks == null)
        {
            _completedUnlocks = new HashSet<string>();
        }

        if (HasCompleted(id))
        {
            return;
        }

        _completedUnlocks.Add(id);
    }

    /// <summary>
    /// The lazy creation here is what AddUnlock and RemoveUnlock depend on before they touch the
    /// set.
    /// </summary>
    public bool HasCompleted(string id)
    {
        if (_completedUnlocks == null)
        {
            _completedUnlocks = new HashSet<string>();
        }
        
        return _completedUnlocks.Contains(id);
    }

    /// <summary>
    /// Has no null check of its own; calling HasCompleted first guarantees the set exists before
    /// Add.
    /// </summary>
    public void AddUnlock(string id)
    {
        if (HasCompleted(id))
        {
            return;
        }

        _completedUnlocks.Add(id);
    }

    /// <summary>
    /// An absent id returns without change, and HasCompleted has already ensured the set is not
    /// null.
    /// </summary>
    public void RemoveUnlock(string id)
    {
        if (!HasCompleted(id))
        {
            return;
        }

        _completedUnlocks.Remove(id);
    }
    
    /// <summary>
    /// The parameter name matches the serialized field name, so Newtonsoft binds the saved set to
    /// it.
    /// </summary>
    [JsonConstructor]
    public ProgressionUnlocks(HashSet<string> _completedUnlocks)
    {
        this._completedUnlocks = _completedUnlocks;
    }

    public ProgressionUnlocks()
    {
        this._completedUnlocks = new HashSet<string>();
    }
}

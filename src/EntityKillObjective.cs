/*
 * Tracks a kill count for each listed entity id and completes the main objective once every id has
 * reached its target count. OnEntityDeath counts deaths of listed ids that are not on team 0.
 * After each counted death, UpdateDescription rebuilds the text from the untouched template. It
 * fills each numbered placeholder with a kill/target counter, strikes the text through on
 * completion, then refreshes the manager's widget.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Transposition;

public class EntityKillObjective : TranspositionObjective
{
    public Dictionary<string, TranspositionObjectiveTargetEntityState> EntitiesToKill { get; private set; }

    override public void OnEntityDeath(TranspositionEntity entity, bool isFinalFloor)
    {
        if (EntitiesToKill.ContainsKey(entity.Id) && entity.Team != 0)
        {
            TranspositionObjectiveTargetEntityState state = EntitiesToKill[entity.Id];
            // A death of an id whose count is already met still counts toward that id, but only
            // while some other id is unmet. With targets A 2 and B 1 at A 2/2 and B 0/1, another A
            // death makes A 3/2. If B were already 1/1, that death would be dropped.
            if (state.HasReachedTargetCount())
            {
                TranspositionObjectiveTargetEntityState targetEntity = EntitiesToKill.Values.FirstOrDefault(x => !x.HasReachedTargetCount());
                if (targetEntity == null)
                    return;
            }

            state.killCount++;

            bool isObjectiveComplete = false;
            // Completion is checked only when this death brings its own id to its target, and it
            // needs every entry to have reached its target.
            if (state.HasReachedTargetCount())
            {
                TranspositionObjectiveTargetEntityState targetEntity = EntitiesToKill.Values.FirstOrDefault(x => !x.HasReachedTargetCount());
                if (targetEntity == null)
                {
                    isObjectiveComplete = true;
                    CompleteObjective();
                }
            }

            UpdateDescription(isObjectiveComplete);
        }
    }

    protected override void UpdateDescription(bool isComplete)
    {
        int i = 0;
        string newDesc = _originalDesc;
        // Placeholder {i} is filled from the i-th key in the dictionary's enumeration order, and
        // filling stops at the first index missing from the template.
        foreach(string key in EntitiesToKill.Keys)
        {
            string modif = "{" + i + "}";
            if (!_originalDesc.Contains(modif))
                break;
            TranspositionObjectiveTargetEntityState state = EntitiesToKill[key];
            newDesc = newDesc.Replace(modif, " <color=#FFD700>(" + state.killCount + "/" + state.targetCount + ")</color>");
            i++;
        }

        if (isComplete)
        {
            newDesc = newDesc.Insert(0, "<s>");
            newDesc += "</s>";
        }

        ObjectiveDesc = newDesc;

        _transpositionObjectivesManager.UpdateMainObjectiveWidget();
    }

    public EntityKillObjective(Dictionary<string, int> entitiesToKill, string objectiveDesc, bool obfuscated, TranspositionObjectivesManager transpositionObjectivesManager) : base(objectiveDesc, obfuscated, transpositionObjectivesManager)
    {
        Type = ObjectiveType.KillEntities;
        if (entitiesToKill != null)
        {
            EntitiesToKill = new Dictionary<string, TranspositionObjectiveTargetEntityState>();
            foreach (string id in entitiesToKill.Keys)
            {
                EntitiesToKill.Add(id, new TranspositionObjectiveTargetEntityState(entitiesToKill[id]));
            }
        }
        else
        {
            EntitiesToKill = new Dictionary<string, TranspositionObjectiveTargetEntityState>();
        }

        // Renders the template once at start so every counter shows 0 against its target.
        UpdateDescription(false);
    }
}

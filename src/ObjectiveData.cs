/*
 * Describes one objective as loaded game data: which kind of event completes it, its numeric or
 * text target, its areas, and the objective it unlocks when finished. The meaning of intTarget and
 * stringTarget depends on completionConditionType. Examples are a count for transposeXPatients, an
 * area id for reachAreaX, an item id for obtainAnItem, and an enhance level written as text for
 * transposeXPatientsWithEnhanceLvl.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class ObjectiveData : IGameData
{
    public enum CompletionConditionType { transposeXPatients, transposeSpecificPatientX, reachAreaX, reachReputationXInArea, completesThroughEvent, transposeXPatientsWithTrait, transposeXPatientsWithEnhanceLvl, obtainAnItem }
    public enum ObjectiveType { main, secondary }
    public string Id { get; set; }
    
    public string description;
    public CompletionConditionType completionConditionType;
    public ObjectiveType objectiveType;
    /// <summary>
    /// Id of the objective started when this one completes; null or empty starts none.
    /// </summary>
    public string unlocksObjective;
    public List<string> associatedAreas;
    /// <summary>
    /// Count target; zero or less means a counting objective never completes by count.
    /// </summary>
    public int intTarget;
    public string stringTarget;
    public bool isEndgame;

    /// <summary>
    /// Builds a new list, so edits to the copy's areas leave the source untouched; a null list
    /// becomes an empty one.
    /// </summary>
    public IGameData Clone()
    {
        var clonedAreas = new List<string>();
        if (associatedAreas != null)
        {
            foreach (var associatedArea in associatedAreas)
            {
                clonedAreas.Add(associatedArea);
            }
        }
        return new ObjectiveData(Id, description, completionConditionType, objectiveType, unlocksObjective, clonedAreas,
            intTarget, stringTarget, isEndgame);
    }

    [JsonConstructor]
    public ObjectiveData(string id, string description, CompletionConditionType completionConditionType, ObjectiveType objectiveType, string unlocksObjective, List<string> associatedAreas, int intTarget, string stringTarget, bool isEndgame)
    {
        Id = id;
        this.description = description;
        this.completionConditionType = completionConditionType;
        this.objectiveType = objectiveType;
        this.unlocksObjective = unlocksObjective;
        this.associatedAreas = associatedAreas;
        this.intTarget = intTarget;
        this.stringTarget = stringTarget;
        this.isEndgame = isEndgame;
    }

    public ObjectiveData()
    {
        Id = "";
        description = "";
        completionConditionType = CompletionConditionType.transposeXPatients;
        objectiveType = ObjectiveType.main;
        unlocksObjective = "";
        associatedAreas = new List<string>();
        intTarget = 0;
        stringTarget = "";
        isEndgame = false;
    }
}

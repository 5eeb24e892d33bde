/*
 * Tracks objectives in progress and moves them to completed. Game events arrive through
 * ReceiveNotification, which only bumps counters and sets isComplete or scheduledUpdate on
 * objectives in the shared progression state. The actual completion happens later in
 * UpdateObjectivesDisplay, and only while an ObjectiveHubDisplay exists in the scene. That step
 * covers unlocking follow-ups, notifying observers and saving. Each completed objective is
 * announced to this manager's own observers with its id as the tag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

public class ObjectivesManager : MonoBehaviour, IObserver, ISubject
{
    [SerializeField] private GameState _gameState;
    [SerializeField] private GameDataDatabase _gameDataDb;
    
    private ObjectiveHubDisplay _objectiveHubDisplay;

    /// <summary>
    /// Items already held count at once, so an item objective with intTarget 3 started while
    /// holding 2 begins at currentX 2.
    /// </summary>
    public void UnlockObjective(string objectiveId)
    {
        Debug.LogWarning($"objectiveId = {objectiveId}");
        var objective = new Objective(_gameDataDb.GetObjectiveData(objectiveId));
        _gameState.progressionState.objectivesInProgress.Add(objective);
        if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.obtainAnItem)
        {
            var itemCount = _gameState.characterState.GetPossessedItemCount(objective.data.stringTarget);
            if (itemCount > 0)
            {
                AddToObjectiveX(objective, itemCount);
            }
        }
    }

    /// <summary>
    /// Sends a copy of each in-progress objective to the hub display, completes finished ones, and
    /// clears the one-shot flags so each new or changed state is shown once, then saves
    /// progression.
    /// </summary>
    public void UpdateObjectivesDisplay()
    {
        // Without a display nothing happens, so completions stay pending until a display is found.
        if (GetDisplay() == null)
        {
            return;
        }
        for (var index = 0; index < _gameState.progressionState.objectivesInProgress.Count; index++)
        {
            var objective = _gameState.progressionState.objectivesInProgress[index];
            GetDisplay()?.UpdateObjective(objective.Clone());
            if (objective.isComplete)
            {
                // A finished objective is held back only when it is an endgame objective and the
                // "EA endgame pause" unlock has been completed; it then stays in the list, shown
                // as complete.
                if (!_gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause") ||
                    !objective.data.isEndgame)
                {
                    CompleteObjective(objective, false);
                    // CompleteObjective removed the entry at this index, so stepping back keeps
                    // the next objective from being skipped.
                    index--;
                    continue;
                }
            }
            // isNew wins: a new objective that also got progress keeps scheduledUpdate until the
            // next pass.
            if (objective.isNew)
            {
                objective.isNew = false;
            }
            else if (objective.scheduledUpdate)
            {
                objective.scheduledUpdate = false;
            }
        }
        _gameState.SaveProgressionData(false);
    }

    /// <summary>
    /// Marks the objective complete and runs a display pass, which does the removal; an unknown id
    /// is ignored.
    /// </summary>
    public void CompleteObjective(string id)
    {
        var target = _gameState.progressionState.objectivesInProgress.Find(x => x.id == id);
        if (target == null)
        {
            return;
        }
        target.isComplete = true;
        UpdateObjectivesDisplay();
    }

    /// <summary>
    /// Moves the objective's id to the completed list, starts its follow-up if any, then notifies
    /// observers with the id as tag and no subject.
    /// </summary>
    private void CompleteObjective(Objective objective, bool saveState)
    {
        _gameState.progressionState.objectivesInProgress.Remove(objective);
        _gameState.progressionState.completedObjectives.Add(objective.id);

        if (!string.IsNullOrEmpty(objective.data.unlocksObjective))
        {
            UnlockObjective(objective.data.unlocksObjective);
            // A nested pass shows and handles the newly unlocked objective at once; it is appended
            // at the end of the list.
            UpdateObjectivesDisplay();
        }

        Notify(objective.id, null);

        // The display pass passes false because it saves once at its own end.
        if (saveState)
        {
            _gameState.SaveProgressionData(false);
        }
    }

    /// <summary>
    /// Events without a subject are ignored; otherwise each in-progress objective whose condition
    /// fits the tag is checked against the subject.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        if (subject == null)
        {
            return;
        }

        switch (tag)
        {
            case "Successfully transposed patient":
                foreach (var objective in _gameState.progressionState.objectivesInProgress)
                {
                    // The subject must be a Patient for this tag, or the cast throws
                    // InvalidCastException.
                    var patient = (Patient)subject;
                    if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeXPatients)
                    {
                        AddToObjectiveX(objective, 1);
                    }
                    else if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeSpecificPatientX &&
                        objective.data.stringTarget == patient?.Id)
                    {
                        objective.isComplete = true;
                    }
                    else if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeXPatientsWithTrait &&
                        patient != null && patient.Affixes.ContainsKey(objective.data.stringTarget))
                    {
                        AddToObjectiveX(objective, 1);
                    }
                    else if(objective.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeXPatientsWithEnhanceLvl &&
                        patient != null && patient.MapData.neuralActivityEnhanceLevel == int.Parse(objective.data.stringTarget))
                    {
                        AddToObjectiveX(objective, 1);
                    }
                }
                break;
            case "Reached area":
                foreach (var objective in _gameState.progressionState.objectivesInProgress)
                {
                    if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.reachAreaX &&
                        objective.data.stringTarget == (string)subject)
                    {
                        objective.isComplete = true;
                    }
                }
                break;
            case "Reached reputation in area":
                var reputationData = (AreaReputation)subject;
                foreach (var objective in _gameState.progressionState.objectivesInProgress)
                {
                    // Matches the exact level only: intTarget 2 completes when the area reaches
                    // the level whose integer value is 2.
                    if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.reachReputationXInArea &&
                        objective.data.stringTarget == reputationData.areaId && 
                        objective.data.intTarget == (int)reputationData.reputationLevel)
                    {
                        objective.isComplete = true;
                    }
                }
                break;
            case "Obtained item":
                var item = (GenericItem) subject;
                foreach (var objective in _gameState.progressionState.objectivesInProgress)
                {
                    if (objective.data.completionConditionType == ObjectiveData.CompletionConditionType.obtainAnItem &&
                        objective.data.stringTarget == item.GetDataId())
                    {
                        AddToObjectiveX(objective, 1);
                    }
                }
                break;
        }
    }
    
    /// <summary>
    /// Caches the scene's ObjectiveHubDisplay; Unity's null check treats a destroyed component as
    /// null, so a replaced display is searched for again.
    /// </summary>
    private ObjectiveHubDisplay GetDisplay()
    {
        if (_objectiveHubDisplay == null)
        {
            _objectiveHubDisplay = FindObjectOfType<ObjectiveHubDisplay>();
        }

        return _objectiveHubDisplay;
    }

    /// <summary>
    /// Adds progress and completes once currentX reaches intTarget, e.g. target 5 at 4 plus 1 gives
    /// 5 and completes; with intTarget 0 or less it only flags an update.
    /// </summary>
    private void AddToObjectiveX(Objective objective, int add)
    {
        objective.currentX += add;
        if (objective.data.intTarget > 0 && objective.currentX >= objective.data.intTarget)
        {
            objective.isComplete = true;
        }
        else
        {
            objective.scheduledUpdate = true;
        }
    }

    /// <summary>
    /// Uses the cached display directly, so GetDisplay must have found it beforehand.
    /// </summary>
    public void ReparentHubDisplay(Transform parent)
    {
        _objectiveHubDisplay.Reparent(parent);
    }

    public void ResetHubDisplayParent()
    {
        _objectiveHubDisplay.ResetParent();
    }

    #region ISubject
    /// <summary>
    /// Created on first Attach.
    /// </summary>
    private List<IObserver> observers;
    public void Attach(IObserver observer)
    {
        observers ??= new List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
    #endregion ISubject
}

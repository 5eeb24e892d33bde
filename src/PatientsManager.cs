/*
 * Builds the hub's patient batch for the current area and tracks unique patients per area over
 * time. UpdatePatientAvailability sorts unique patient definitions into each area's available and
 * unavailable sets, using CheckUnlockCondition. SpawnNewUniquePatients rolls available ones into
 * an area's current unique set. PassTimeForUniquePatients counts down their stay and a respawn
 * cooldown. GenerateNewPatients then turns the current area's unique set into locked patients
 * through PatientGenerator, adds random patients up to a reputation-based target, applies
 * area-event overrides, and saves progression.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Collections;

public class PatientsManager
{
    /// <summary>
    /// Caps how many unique patients one area may hold at once when SpawnNewUniquePatients rolls
    /// new ones.
    /// </summary>
    private const int MAX_UNIQUE_PATIENTS = 3;

    private GameState _gameState;
    private GameDataDatabase _gameDataDatabase;
    private PatientGenerator _patientGenerator;

    /// <summary>
    /// The generated batch; it stays null until the first GenerateNewPatients call creates it.
    /// </summary>
    public List<Patient> currentPatients;

    /// <summary>
    /// Without forceResetAll, locked and still-tracked patients survive the call; with it, the list
    /// is emptied and rebuilt from the area's state.
    /// </summary>
    public void GenerateNewPatients(bool forceResetAll)
    {
        AreaState currentAreaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];

        if (currentPatients == null)
        {
            currentPatients = new List<Patient>();
        }

        if (forceResetAll)
        {
            // Before the list is dropped, each unique patient with a SpawnRate of 0 or less is
            // recorded as a current unique patient if it is not yet there, so the regeneration
            // below brings it back. Its stay is drawn inclusively from StaysForRange, hence the +1
            // on the exclusive int max.
            if (currentPatients != null)
            {
                foreach (Patient patient in currentPatients.FindAll(x => x.IsUnique && x.SpawnRate <= 0f))
                {
                    if (!currentAreaState.currentUniquePatients.ContainsKey(patient.Id))
                    {
                        currentAreaState.currentUniquePatients.Add(patient.Id, new CurrentPatientState(UnityEngine.Random.Range(patient.StaysForRange.x, patient.StaysForRange.y + 1), false, null));
                    }
                }
            }

            currentPatients = new List<Patient>();
        }

        // Until the first map is finished, the batch is just the generator's first patient, and
        // nothing is saved on this path.
        if (!_gameState.progressionState.hasFinishedFirstMap)
        {
            GenerateFirstPatient();
            return;
        }

        ReputationLevelData reputationData = _gameState.hubState.currentArea.GetReputationLevelData(currentAreaState.reputationLevel);
        Attribute patientMaxCountAttribute = _gameState.hubState.alterthoughtState.GetAttribute("Max patient capacity");
        // Draws inclusively from the reputation level's range, then clamps to at least 1 and at
        // most the max capacity attribute, or 1 if that attribute is missing. For example, range 2
        // to 4 drawing 4 with capacity 3 gives 3.
        int targetPatientCount = (int)Mathf.Clamp(UnityEngine.Random.Range(reputationData.patientCountRange.x, reputationData.patientCountRange.y + 1), 1, patientMaxCountAttribute != null ? patientMaxCountAttribute.CurrentValue : 1);

        if (!currentAreaState.currentUniquePatients.NullOrEmpty())
        {
            // FirstOrDefault returns the default pair when no unique patient must be alone, which
            // the check below tests for. When one must be alone, every unique patient that need
            // not be alone is dropped from the area.
            var mustBeAloneKeyValuePair = currentAreaState.currentUniquePatients.FirstOrDefault(x => _gameDataDatabase.GetPatientInstance(x.Key).MustBeAlone);

            if (!mustBeAloneKeyValuePair.Equals(default(KeyValuePair<string, CurrentPatientState>)))
            {
                List<string> toRemove = new List<string>();

                foreach (string uniquePatientId in currentAreaState.currentUniquePatients.Keys)
                {
                    if (!_gameDataDatabase.GetPatientInstance(uniquePatientId).MustBeAlone)
                    {
                        toRemove.Add(uniquePatientId);
                    }
                }

                foreach (string el in toRemove)
                {
                    currentAreaState.currentUniquePatients.Remove(el);
                }
            }
        }

        // Drops unlocked generic patients and unique patients the area no longer tracks. && binds
        // tighter than ||, and i-- rereads the same index after RemoveAt shifts the list.
        for (int i = 0; i < currentPatients.Count; i++)
        {
            Patient patient = currentPatients[i];
            if (patient.Locked == false && patient.IsUnique == false
                || patient.IsUnique && !currentAreaState.currentUniquePatients.ContainsKey(patient.Id))
            {
                currentPatients.RemoveAt(i);
                i--;
            }
        }

        bool forceAlone = false;
        // Adds a locked patient for every tracked unique id missing from the batch. Once a
        // must-be-alone patient has been seen, the loop stops at the next one that need not be
        // alone.
        foreach (var patientId in currentAreaState.currentUniquePatients.Keys)
        {
            Patient patient = _gameDataDatabase.GetPatientInstance(patientId);

            if (forceAlone && !patient.MustBeAlone)
            {
                break;
            }
            if (patient.MustBeAlone)
            {
                forceAlone = true;
            }

            if (currentPatients.Find(x => x.Id == patientId) == null)
            {
                // This is only logged; the forced patient is still added past the target.
                if (currentPatients.Count > targetPatientCount)
                {
                    WLog.LogError("Exceeding max patient count due to forced patient generation, this isn't properly handled", WLog.LogLevel.fundamental);
                }
                GenerateSpecificPatient(patientId);
            }
        }

        // A must-be-alone patient skips random filling, the biome constraint reset, and the
        // shuffle and ordering below.
        if(forceAlone)
        {
            _gameState.SaveProgressionData(false);
            return;
        }

        // This can be zero or negative when forced patients already fill the target; then no
        // random patient is generated unless event addCounts lift it above zero.
        int missingPatientCount = targetPatientCount - currentPatients.Count;

        Dictionary<PatientGenerationOverrideParams, int> replacePatientParamsDict = new Dictionary<PatientGenerationOverrideParams, int>();
        Dictionary<PatientGenerationOverrideParams, int> addPatientParamsDict = new Dictionary<PatientGenerationOverrideParams, int>();

        // Only the first entry of the area's current events is read. For each override,
        // replaceCount above 0 reserves that many generated slots, and -1 reserves all slots
        // missing at that point, including adds from earlier actions. addCount both adds slots
        // beyond the target and reserves them.
        if (!currentAreaState.currentAreaEvents.NullOrEmpty())
        {
            foreach (AreaEventAction areaEventAction in _gameDataDatabase.GetAreaEvent(currentAreaState.currentAreaEvents.First().Key).eventActions)
            {
                if (areaEventAction.patientGenerationOverrideParams != null)
                {
                    if (areaEventAction.patientGenerationOverrideParams.replaceCount > 0)
                    {
                        replacePatientParamsDict.Add(areaEventAction.patientGenerationOverrideParams, areaEventAction.patientGenerationOverrideParams.replaceCount);
                    }
                    else if (areaEventAction.patientGenerationOverrideParams.replaceCount == -1)
                    {
                        replacePatientParamsDict.Add(areaEventAction.patientGenerationOverrideParams, missingPatientCount);
                    }

                    if (areaEventAction.patientGenerationOverrideParams.addCount > 0)
                    {
                        addPatientParamsDict.Add(areaEventAction.patientGenerationOverrideParams, areaEventAction.patientGenerationOverrideParams.addCount);
                        missingPatientCount += areaEventAction.patientGenerationOverrideParams.addCount;
                    }
                }
            }
        }

        // Replace reservations are used before add reservations; each is decremented and removed
        // at zero, and the remaining slots get no override. For example, 2 missing and one
        // override with replaceCount 1 and addCount 1 gives 3 slots: the first uses it as a
        // replace, the second as an add, and the third is plain.
        for (int i = 0; i < missingPatientCount; i++)
        {
            PatientGenerationOverrideParams overrideParams = null;
            if (replacePatientParamsDict.Count > 0)
            {
                var kvp = replacePatientParamsDict.First();
                overrideParams = kvp.Key;
                replacePatientParamsDict[overrideParams]--;
                if (replacePatientParamsDict[overrideParams] <= 0)
                {
                    replacePatientParamsDict.Remove(overrideParams);
                }
            }
            else if (addPatientParamsDict.Count > 0)
            {
                var kvp = addPatientParamsDict.First();
                overrideParams = kvp.Key;
                addPatientParamsDict[overrideParams]--;
                if (addPatientParamsDict[overrideParams] <= 0)
                {
                    addPatientParamsDict.Remove(overrideParams);
                }
            }

            Patient newGeneratedPatient = _patientGenerator.GeneratePatient(currentPatients, targetPatientCount, "", overrideParams);

            currentPatients.Add(newGeneratedPatient);

            // An override naming a unique patient with replaceCount -1 ends generation and leaves
            // only unique patients in the batch.
            if (overrideParams != null &&
                !string.IsNullOrEmpty(overrideParams.uniquePatientId) &&
                overrideParams.replaceCount == -1)
            {
                currentPatients.RemoveAll(x => !x.IsUnique);
                break;
            }
        }

        // The biome constraint is cleared only on this path; the first-patient and must-be-alone
        // returns above leave it unchanged.
        _gameState.progressionState.nextPatientBatchBiomeConstraint = 0;
        _gameState.SaveProgressionData(false);

        // OrderBy is stable, so the second sort puts main-storyline patients first, since false
        // sorts before true. Within each group it keeps unique patients before generic ones, and
        // patients that tie stay in shuffled order.
        currentPatients.Shuffle();
        currentPatients = currentPatients.OrderBy(x => !x.IsUnique).OrderBy(x => !x.IsMainStoryline).ToList();
    }

    /// <summary>
    /// Rerolls the subject and adjective of every non-unique patient in the game state's current
    /// patient list, which is not this manager's currentPatients; names and other fields stay.
    /// </summary>
    public void GenerateNewPatientsName()
    {
        foreach (Patient patient in _gameState.hubState.currentPatients)
        {
            if (!patient.IsUnique)
            {
                patient.GenNameSubject = _patientGenerator.EditorialGenerationData.GetRandomSubject(patient.IsMale, patient.IsOld);
                patient.GenNameAdjective = _patientGenerator.EditorialGenerationData.GetRandomAdjective(patient.IsMale);
            }
        }
    }

    /// <summary>
    /// Replaces the whole batch with the generator's first patient.
    /// </summary>
    private void GenerateFirstPatient()
    {
        currentPatients.Clear();

        Patient firstGeneratedPatient = _patientGenerator.GenerateFirstPatient();
        currentPatients.Add(firstGeneratedPatient);
    }

    /// <summary>
    /// Passes the id and a count of 1 to the generator. Locked keeps a non-unique result through
    /// the removal step in GenerateNewPatients.
    /// </summary>
    private void GenerateSpecificPatient(string patientId)
    {
        Patient generatedPatient = _patientGenerator.GeneratePatient(currentPatients, 1, patientId, null);
        generatedPatient.Locked = true;

        currentPatients.Add(generatedPatient);
    }

    /// <summary>
    /// Rebuilds each area's unique-patient availability from every patient definition that has a
    /// positive SpawnRate and is not in uniquePatientsDone. A patient is available only if all its
    /// unlock conditions pass; checking stops at the first failure.
    /// </summary>
    public void UpdatePatientAvailability()
    {
        Dictionary<string, AreaPatientState> areaToPatientListDict = new Dictionary<string, AreaPatientState>();
        List<string> unconditionalPatientIdList = new List<string>();

        foreach (Patient patient in _gameDataDatabase.GetPatients())
        {
            if (_gameState.progressionState.uniquePatientsDone.Contains(patient.Id))
            {
                continue;
            }
            if (patient.SpawnRate > 0f)
            {
                bool available = true;
                foreach (PatientUnlockCondition patientUnlockCondition in patient.UnlockConditions)
                {
                    if (!CheckUnlockCondition(patientUnlockCondition))
                    {
                        available = false;
                        break;
                    }
                }
                // An available patient with no compatible areas goes to the unconditional list
                // instead of any area. An unavailable one with an empty array reaches the area
                // loop, which adds nothing, and one with a null array is skipped.
                if ((patient.CompatibleAreas == null || patient.CompatibleAreas.Length == 0) && available)
                {
                    unconditionalPatientIdList.Add(patient.Id);
                    continue;
                }
                if (patient.CompatibleAreas == null)
                {
                    continue;
                }
                foreach (string areaId in patient.CompatibleAreas)
                {
                    if (!areaToPatientListDict.ContainsKey(areaId))
                    {
                        areaToPatientListDict.Add(areaId, new AreaPatientState());
                    }

                    areaToPatientListDict[areaId].AddPatient(patient.Id, available);
                }
            }
        }

        // Every area in the hub state gets an entry, so an area with no compatible patients ends
        // with both sets empty.
        foreach (string areaId in _gameState.hubState.areaStates.Keys)
        {
            AreaState areaState = _gameState.hubState.areaStates[areaId];

            if (!areaToPatientListDict.ContainsKey(areaId))
            {
                areaToPatientListDict.Add(areaId, new AreaPatientState());
            }

            AreaPatientState areaPatientState = areaToPatientListDict[areaId];

            // New availability entries start with a fresh state; existing ones keep their state,
            // and with it their respawn cooldown.
            foreach (string patientId in areaPatientState.availablePatients)
            {
                if (!areaState.availableUniquePatients.ContainsKey(patientId))
                {
                    areaState.availableUniquePatients.Add(patientId, new AvailablePatientState());
                }
            }

            // ToList copies the keys first, because removing from the dictionary while enumerating
            // it would throw.
            foreach (string key in areaState.currentUniquePatients.Keys.Where(x => _gameState.progressionState.uniquePatientsDone.Contains(x)).ToList())
            {
                areaState.currentUniquePatients.Remove(key);
            }

            // Keeps only still-available entries, with their existing state objects, then replaces
            // the unavailable list with the list built in this call.
            areaState.availableUniquePatients = areaState.availableUniquePatients
                .Where(pair => areaPatientState.availablePatients.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            areaState.unavailableUniquePatients = areaPatientState.unavailablePatients;
        }
    }

    /// <summary>
    /// Unknown and unsupported condition types return false, so a patient that has one stays
    /// unavailable.
    /// </summary>
    public bool CheckUnlockCondition(PatientUnlockCondition unlockCondition)
    {
        switch (unlockCondition.type)
        {
            case PatientUnlockCondition.PatientUnlockConditionType.patientComplete:
                return _gameState.progressionState.uniquePatientsDone.Contains(unlockCondition.stringValue);
            case PatientUnlockCondition.PatientUnlockConditionType.eventComplete:
                return _gameState.progressionState.completedEventIds.Contains(unlockCondition.stringValue);
            case PatientUnlockCondition.PatientUnlockConditionType.areaReputation:
                if (!_gameState.hubState.areaStates.ContainsKey(unlockCondition.stringValue)) { return false; }
                // The reputation level is compared as its int value, so a level whose value is 2
                // meets an intValue of 2; an unknown area id fails.
                return (int)_gameState.hubState.areaStates[unlockCondition.stringValue].reputationLevel >= unlockCondition.intValue;
            case PatientUnlockCondition.PatientUnlockConditionType.areaEventInProgress:
                {
                    WLog.LogError("Patient unlock condition type areaEventInProgress is not implemented", WLog.LogLevel.fundamental);
                    return false;
                }
            case PatientUnlockCondition.PatientUnlockConditionType.engineeringPerkUnlocked:
                {
                    WLog.LogError("Patient unlock condition type engineeringPerkUnlocked is not implemented", WLog.LogLevel.fundamental);
                    return false;
                }
            default:
                {
                    return false;
                }
        }
    }

    /// <summary>
    /// Areas that already hold a must-be-alone patient or MAX_UNIQUE_PATIENTS unique patients get
    /// none. Candidates must be available, not current and off cooldown, and are tried from the
    /// highest SpawnRate down. Each spawns if Random.value, drawn from 0 to 1 inclusive, is at most
    /// its SpawnRate, so a rate of 1 or more always spawns.
    /// </summary>
    public void SpawnNewUniquePatients()
    {
        foreach (string areaId in _gameState.progressionState.unlockedAreas)
        {
            AreaState areaState = _gameState.hubState.areaStates[areaId];

            bool mustBeAloneFlag = false;
            foreach (string uniquePatientId in areaState.currentUniquePatients.Keys)
            {
                if (_gameDataDatabase.GetPatientInstance(uniquePatientId).MustBeAlone)
                {
                    mustBeAloneFlag = true;
                    break;
                }
            }

            if (!mustBeAloneFlag && areaState.currentUniquePatients.Count < MAX_UNIQUE_PATIENTS)
            {
                List<Patient> availablePatientList = new List<Patient>();

                foreach (string patientId in areaState.availableUniquePatients.Keys)
                {
                    if (!areaState.currentUniquePatients.ContainsKey(patientId)
                        && areaState.availableUniquePatients[patientId].minTimeBeforeNextSpawn <= 0)
                    {
                        availablePatientList.Add(_gameDataDatabase.GetPatientInstance(patientId));
                    }
                }

                availablePatientList = availablePatientList.OrderByDescending(x => x.SpawnRate).ToList();

                foreach (Patient availablePatient in availablePatientList)
                {
                    if (areaState.currentUniquePatients.Count >= MAX_UNIQUE_PATIENTS) { break; }

                    if (UnityEngine.Random.value <= availablePatient.SpawnRate)
                    {
                        areaState.haveUniquePatientsChanged = true;
                        // A must-be-alone patient replaces all current unique patients in the area
                        // and ends spawning there.
                        if (availablePatient.MustBeAlone)
                        {
                            areaState.currentUniquePatients.Clear();
                            areaState.currentUniquePatients.Add(availablePatient.Id, new CurrentPatientState(UnityEngine.Random.Range(availablePatient.StaysForRange.x, availablePatient.StaysForRange.y + 1), false, null));
                            break;
                        }
                        // The stay length is drawn inclusively from StaysForRange.
                        areaState.currentUniquePatients.Add(availablePatient.Id, new CurrentPatientState(UnityEngine.Random.Range(availablePatient.StaysForRange.x, availablePatient.StaysForRange.y + 1), false, null));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Advances stays and cooldowns by days in every unlocked area, and only stays above zero count
    /// down. A locked stay stops at 1 and so never expires, while any other that reaches zero or
    /// less is removed. For example, 3 remaining with days 2 leaves 1, and the next 2-day step
    /// gives -1 and removes it.
    /// </summary>
    public void PassTimeForUniquePatients(int days)
    {
        List<string> idsToRemove = new List<string>();

        foreach (string areaId in _gameState.progressionState.unlockedAreas)
        {
            idsToRemove.Clear();
            AreaState areaState = _gameState.hubState.areaStates[areaId];

            foreach (string patientId in areaState.currentUniquePatients.Keys)
            {
                CurrentPatientState currentPatientState = areaState.currentUniquePatients[patientId];
                if (currentPatientState.remainingDays > 0)
                {
                    currentPatientState.remainingDays -= days;
                    if (currentPatientState.locked && currentPatientState.remainingDays < 1)
                    {
                        currentPatientState.remainingDays = 1;
                    }
                    if (currentPatientState.remainingDays <= 0)
                    {
                        idsToRemove.Add(patientId);
                    }
                }
            }

            foreach (string patientId in areaState.availableUniquePatients.Keys)
            {
                AvailablePatientState availablePatientState = areaState.availableUniquePatients[patientId];
                if (availablePatientState.minTimeBeforeNextSpawn > 0)
                {
                    availablePatientState.minTimeBeforeNextSpawn -= days;
                }
            }

            // Removal waits until the key enumeration ends. A removed patient that is still
            // available gets a 2-day cooldown, set after this call's decrement so it is not
            // shortened at once.
            foreach (string idToRemove in idsToRemove)
            {
                areaState.currentUniquePatients.Remove(idToRemove);
                if (areaState.availableUniquePatients.ContainsKey(idToRemove))
                {
                    areaState.availableUniquePatients[idToRemove].minTimeBeforeNextSpawn = 2;
                }
            }
        }
    }

    /// <summary>
    /// Only the PatientGenerator receives the procedural, affix, patients and biome dependencies,
    /// and currentPatients is left null here.
    /// </summary>
    public PatientsManager(GameState gameState, GameDataDatabase gameDataDatabase, ProceduralGenerationScriptableObject proceduralGenerationSO, AffixInterpreter affixInterpreter, PatientsScriptableObject patientsScriptableObject, BiomeScriptableObject biomeSo)
    {
        _patientGenerator = new PatientGenerator(gameState, gameDataDatabase, proceduralGenerationSO, affixInterpreter, patientsScriptableObject, biomeSo);

        _gameState = gameState;
        _gameDataDatabase = gameDataDatabase;
    }
}

/*
 * Defines the editorial text used for patients in two parts. One is a per-patient record of chosen
 * text and graphic indices. The other is a generation dataset that Newtonsoft.Json builds through
 * its JsonConstructor, and it draws random names, adjectives, subjects, trivia and objective
 * lines. Objective lines come from a PatientEditorialListWrapper chosen by objective type, boss id
 * or first target entity. A missing wrapper or an empty list falls back to the generic wrapper.
 * Every pick uses UnityEngine.Random, so results follow Unity's global random state.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Collections;

/// <summary>
/// Plain per-patient record of the texts and graphic indices picked for one patient; it has no
/// logic of its own.
/// </summary>
public class PatientEditorial
{
    public string name;
    public string subject;
    public string adjective;
    public string trivia;
    public bool isMale;
    public bool isOld;
    public PatientStory story;
    public int portraitIndex;
    public int portraitVariantIndex;
    public int silhouetteSpotIndex;
    public PatientGraphics.eType Type;
    public int silhouetteIndex;
}

[System.Serializable]
public class PatientGenerationEditorialData
{
    /// <summary>
    /// Pools are split by sex, and subjects also by age. Every pick indexes with Random.Range(0,
    /// Count), whose int overload excludes the upper bound, so an empty pool yields index 0 and the
    /// list indexer throws.
    /// </summary>
    public List<string> adjectivesMale;
    public List<string> adjectivesFemale;
    public List<string> subjectsYoungMale;
    public List<string> subjectsYoungFemale;
    public List<string> subjectsOldMale;
    public List<string> subjectsOldFemale;
    public List<string> triviaMale;
    public List<string> triviaFemale;

    /// <summary>
    /// Per-boss and per-entity wrappers, keyed by a map objective's boss id or target entity key;
    /// other objective types use the single wrappers below.
    /// </summary>
    public Dictionary<string, PatientEditorialListWrapper> objectiveBossKillEditorialData;
    public Dictionary<string, PatientEditorialListWrapper> objectiveEntityKillEditorialData;
    public PatientEditorialListWrapper objectivePreserveMemoryEditorialData;
    public PatientEditorialListWrapper objectiveReduceInstabilityEditorialData;
    public PatientEditorialListWrapper objectiveTransposeIntoSlumberEditorialData;

    /// <summary>
    /// The last resort for the success, failure and dialogue line methods whenever no
    /// objective-specific list is usable.
    /// </summary>
    public PatientEditorialListWrapper genericFallbackEditorialData;

    public List<string> lastname;
    public List<string> firstnameMale;
    public List<string> firstnameFemale;

    /// <summary>
    /// Draws first and last names until the combination is free, then returns it. A combination is
    /// free when it is not in the exclusion list and no patient in generatedPatients has it as
    /// Name. alreadyTaken is set true once a free name is drawn, which ends the loop.
    /// </summary>
    public string GetRandomName(bool isMale, List<Patient> generatedPatients, List<string> exclusionList)
    {
        bool alreadyTaken = false;
        string name = "";
        do
        {
            // The int Random.Range excludes the max, so indices cover every entry: with 5 male
            // first names it yields 0 to 4.
            int firstnameIndex = UnityEngine.Random.Range(0, isMale ? firstnameMale.Count : firstnameFemale.Count);
            int lastnameIndex = UnityEngine.Random.Range(0, lastname.Count);
            var firstName = isMale ? firstnameMale[firstnameIndex] : firstnameFemale[firstnameIndex];
            name = firstName + " " + lastname[lastnameIndex];

            // A name that passes this exclusion check is accepted at once when generatedPatients
            // passes NullOrEmpty. Otherwise it is accepted only if no generated patient already
            // has it.
            if (CollectionsUtility.NullOrEmpty(exclusionList) || (exclusionList != null && !exclusionList.Contains(name)))
            {
                if (CollectionsUtility.NullOrEmpty(generatedPatients))
                {
                    alreadyTaken = true;
                }
                else if (generatedPatients.Find(x => x.Name == name) == null)
                {
                    alreadyTaken = true;
                }
            }
        } while (!alreadyTaken);

        return name;
    }

    public string GetRandomAdjective(bool isMale)
    {
        int adjectiveIndex = UnityEngine.Random.Range(0, isMale ? adjectivesMale.Count : adjectivesFemale.Count);

        return isMale ? adjectivesMale[adjectiveIndex] : adjectivesFemale[adjectiveIndex];
    }

    /// <summary>
    /// Picks one of four pools from the two flags; for example, isMale false and isOld true reads
    /// subjectsOldFemale.
    /// </summary>
    public string GetRandomSubject(bool isMale, bool isOld)
    {
        if (isMale && !isOld)
        {
            int subjectIndex = UnityEngine.Random.Range(0, subjectsYoungMale.Count);
            return subjectsYoungMale[subjectIndex];
        }
        else if (!isMale && !isOld)
        {
            int subjectIndex = UnityEngine.Random.Range(0, subjectsYoungFemale.Count);
            return subjectsYoungFemale[subjectIndex];
        }
        else if (isMale && isOld)
        {
            int subjectIndex = UnityEngine.Random.Range(0, subjectsOldMale.Count);
            return subjectsOldMale[subjectIndex];
        }
        else if (!isMale && isOld)
        {
            int subjectIndex = UnityEngine.Random.Range(0, subjectsOldFemale.Count);
            return subjectsOldFemale[subjectIndex];
        }
        else
        {
            return "ERROR";
        }
    }

    public string GetRandomTrivia(bool isMale)
    {
        int triviaIndex = UnityEngine.Random.Range(0, isMale ? triviaMale.Count : triviaFemale.Count);

        return isMale ? triviaMale[triviaIndex] : triviaFemale[triviaIndex];
    }

    /// <summary>
    /// All three line methods share one rule. They use the objective's wrapper list when the
    /// wrapper exists and the list passes the NullOrEmpty check. Otherwise they use the generic
    /// fallback's list.
    /// </summary>
    public string GetRandomSuccess(MapObjective mapObjective)
    {
        PatientEditorialListWrapper editorialObjectiveData = GetEditorialListWrapper(mapObjective);

        if (editorialObjectiveData == null || editorialObjectiveData.successLineOptions.NullOrEmpty())
        {
            return genericFallbackEditorialData.successLineOptions.GetRandom();
        }
        else
        {
            return editorialObjectiveData.successLineOptions.GetRandom();
        }
    }

    public string GetRandomFailure(MapObjective mapObjective)
    {
        PatientEditorialListWrapper editorialObjectiveData = GetEditorialListWrapper(mapObjective);

        if (editorialObjectiveData == null || editorialObjectiveData.failureLineOptions.NullOrEmpty())
        {
            return genericFallbackEditorialData.failureLineOptions.GetRandom();
        }
        else
        {
            return editorialObjectiveData.failureLineOptions.GetRandom();
        }
    }

    public string GetRandomDialogueLine(MapObjective mapObjective)
    {
        PatientEditorialListWrapper editorialObjectiveData = GetEditorialListWrapper(mapObjective);

        if (editorialObjectiveData == null || editorialObjectiveData.genericDialogueOptions.NullOrEmpty())
        {
            return genericFallbackEditorialData.genericDialogueOptions.GetRandom();
        }
        else
        {
            return editorialObjectiveData.genericDialogueOptions.GetRandom();
        }
    }

    /// <summary>
    /// Returns null when a boss or entity has no entry, and for any objective type not listed,
    /// which sends callers to the generic fallback. Kill-entities objectives are matched on the
    /// first key of targetEntities only.
    /// </summary>
    private PatientEditorialListWrapper GetEditorialListWrapper(MapObjective mapObjective)
    {
        switch (mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
                {
                    string bossString = mapObjective.bossId;
                    if (objectiveBossKillEditorialData.ContainsKey(bossString))
                    {
                        return objectiveBossKillEditorialData[bossString];
                    }
                }
                break;
            case TranspositionObjective.ObjectiveType.KillEntities:
                {
                    string entityString = mapObjective.targetEntities.Keys.FirstOrDefault();
                    if (objectiveEntityKillEditorialData.ContainsKey(entityString))
                    {
                        return objectiveEntityKillEditorialData[entityString];
                    }
                }
                break;
            case TranspositionObjective.ObjectiveType.ZeroInstability:
                {
                    return objectiveReduceInstabilityEditorialData;
                }
            // Both memory objective types share the preserve-memory lines.
            case TranspositionObjective.ObjectiveType.PreserveMemories:
            case TranspositionObjective.ObjectiveType.ProtectMemories:
                {
                    return objectivePreserveMemoryEditorialData;
                }
            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                {
                    return objectiveTransposeIntoSlumberEditorialData;
                }
        }
        return null;
    }

    /// <summary>
    /// Newtonsoft.Json calls this constructor and matches JSON properties to parameters by name.
    /// Values are stored as given, so a list absent from the JSON stays null.
    /// </summary>
    [JsonConstructor]
    public PatientGenerationEditorialData(
        List<string> adjectivesMale,
        List<string> adjectivesFemale,
        List<string> subjectsYoungMale,
        List<string> subjectsYoungFemale,
        List<string> subjectsOldMale,
        List<string> subjectsOldFemale,
        List<string> triviaMale,
        List<string> triviaFemale,
        Dictionary<string, PatientEditorialListWrapper> objectiveBossKillEditorialData,
        Dictionary<string, PatientEditorialListWrapper> objectiveEntityKillEditorialData,
        PatientEditorialListWrapper objectivePreserveMemoryEditorialData,
        PatientEditorialListWrapper objectiveReduceInstabilityEditorialData,
        PatientEditorialListWrapper objectiveTransposeIntoSlumberEditorialData,
        PatientEditorialListWrapper genericFallbackEditorialData,
         List<string> lastname,
         List<string> firstnameMale,
         List<string> firstnameFemale)
    {
        this.adjectivesMale = adjectivesMale;
        this.adjectivesFemale = adjectivesFemale;
        this.subjectsYoungMale = subjectsYoungMale;
        this.subjectsYoungFemale = subjectsYoungFemale;
        this.subjectsOldMale = subjectsOldMale;
        this.subjectsOldFemale = subjectsOldFemale;
        this.triviaMale = triviaMale;
        this.triviaFemale = triviaFemale;
        this.lastname = lastname;
        this.firstnameMale = firstnameMale;
        this.firstnameFemale = firstnameFemale;

        this.objectiveBossKillEditorialData = objectiveBossKillEditorialData;
        this.objectiveEntityKillEditorialData = objectiveEntityKillEditorialData;
        this.objectivePreserveMemoryEditorialData = objectivePreserveMemoryEditorialData;
        this.objectiveReduceInstabilityEditorialData = objectiveReduceInstabilityEditorialData;
        this.objectiveTransposeIntoSlumberEditorialData = objectiveTransposeIntoSlumberEditorialData;

        this.genericFallbackEditorialData = genericFallbackEditorialData;
    }
}

/// <summary>
/// Three line pools, for one objective or for the generic fallback. The line methods fall back
/// whenever the pool they need is null or empty.
/// </summary>
public class PatientEditorialListWrapper
{
    public List<string> genericDialogueOptions;
    public List<string> successLineOptions;
    public List<string> failureLineOptions;

    [JsonConstructor]
    public PatientEditorialListWrapper(List<string> genericDialogueOptions, List<string> successLineOptions, List<string> failureLineOptions)
    {
        this.genericDialogueOptions = genericDialogueOptions;
        this.successLineOptions = successLineOptions;
        this.failureLineOptions = failureLineOptions;
    }

    /// <summary>
    /// This parameterless constructor leaves all three lists null.
    /// </summary>
    public PatientEditorialListWrapper()
    {
    }
}

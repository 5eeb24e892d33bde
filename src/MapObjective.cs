/*
 * Holds one objective chosen for a map: its type, boss, target entity counts, starting
 * instability, description and reward multipliers. It is built from a MapObjectiveData template,
 * from JSON through the attributed constructor, or empty. While the game is playing, the two
 * filled constructors replace a description that matches a localization key with its text. Clone
 * gives a copy with its own target dictionary, and GetBaseDesc returns the description without
 * numbered placeholders.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

[Serializable]
public class MapObjective {
    public string objectiveDataId;
    public TranspositionObjective.ObjectiveType objectiveType;
    public string bossId;
    public Dictionary<string, int> targetEntities;
    public int startingInstability;
    public string bossNameOverride;
    public string objectiveDesc;
    public float currencyMultiplier;
    public float xpMultiplier;
    public float reputationMultiplier;
    public int totalMemoryCountForAnyPath; // Total number of "memory storytelling" events that can occur on any path.

    public string GetBaseDesc(bool localize = false) {
        string desc = objectiveDesc ?? "";
        // Strips the placeholders {0} through {9}, so "Kill {0} of {1}" becomes "Kill  of ".
        // Indices of 10 and above are left in place, and a null objectiveDesc gives an empty string.
        for (int i = 0; i < 10; i++) {
            desc = desc.Replace("{" + i + "}", "");
        }

        return desc;
    }

    public MapObjective Clone() {
        // A null target dictionary stays null in the clone instead of becoming empty.
        Dictionary<string, int> newDesc = null;
        if (targetEntities != null) {
            newDesc = new Dictionary<string, int>();
            foreach (string key in targetEntities.Keys) {
                newDesc.Add(key, targetEntities[key]);
            }
        }

        // The description goes back through the constructor with an empty override. While playing,
        // text that matches a localization key is looked up again, and an empty description gives
        // an empty string.
        return new MapObjective(objectiveDataId, objectiveType, bossId, newDesc, startingInstability, bossNameOverride, objectiveDesc, "", totalMemoryCountForAnyPath,
            currencyMultiplier, xpMultiplier, reputationMultiplier);
    }

    /// <summary>
    /// Newtonsoft.Json builds instances through this constructor by matching JSON property names to
    /// parameter names. patientUiObjectiveOverride is not kept as a field; it only fills
    /// objectiveDesc when objectiveDesc is null or empty.
    /// </summary>
    [JsonConstructor]
    public MapObjective(string objectiveDataId, TranspositionObjective.ObjectiveType objectiveType, string bossId, Dictionary<string, int> targetEntities, int startingInstability,
        string bossNameOverride, string objectiveDesc, string patientUiObjectiveOverride, int totalMemoryCountForAnyPath,
        float currencyMultiplier, float xpMultiplier, float reputationMultiplier) {
        this.objectiveDataId = objectiveDataId;
        this.objectiveType = objectiveType;
        this.bossId = bossId;
        this.bossNameOverride = bossNameOverride;
        this.targetEntities = targetEntities;
        this.startingInstability = startingInstability;

        if (!string.IsNullOrEmpty(objectiveDesc)) {
            // Outside play mode, or when no key matches, the string is stored unchanged, so
            // objects made in the editor hold the raw key.
            if (Application.isPlaying && LocUtility.Instance.HasKey(objectiveDesc)) {
                this.objectiveDesc = LocUtility.Instance.GetLocStringText(objectiveDesc);
            } else {
                this.objectiveDesc = objectiveDesc;
            }
        } else if (!string.IsNullOrEmpty(patientUiObjectiveOverride)) {
            this.objectiveDesc = patientUiObjectiveOverride;
        } else {
            this.objectiveDesc = "";
        }

        this.totalMemoryCountForAnyPath = totalMemoryCountForAnyPath;
        this.currencyMultiplier = currencyMultiplier;
        this.xpMultiplier = xpMultiplier;
        this.reputationMultiplier = reputationMultiplier;
    }

    public MapObjective(MapObjectiveData objectiveData, string bossNameOverride, string objectiveDesc) {
        objectiveDataId = objectiveData.Id;
        objectiveType = objectiveData.objectiveType;
        bossId = objectiveData.bossId;
        // The template's dictionary is shared, not copied, so changing counts here also changes
        // objectiveData.
        targetEntities = objectiveData.targetEntities;
        startingInstability = objectiveData.startingInstability;
        this.bossNameOverride = bossNameOverride;

        // With an empty description, objectiveDesc stays null here, and GetBaseDesc reads that as
        // an empty string. totalMemoryCountForAnyPath is never set by this constructor and stays
        // 0.
        if (!string.IsNullOrEmpty(objectiveDesc)) {
            if (Application.isPlaying && LocUtility.Instance.HasKey(objectiveDesc)) {
                this.objectiveDesc = LocUtility.Instance.GetLocStringText(objectiveDesc);
            } else {
                this.objectiveDesc = objectiveDesc;
            }
        }

        currencyMultiplier = objectiveData.currencyMultiplier;
        xpMultiplier = objectiveData.xpMultiplier;
        reputationMultiplier = objectiveData.reputationMultiplier;
    }

    // Putting this here because the deserializer seems to need it.
    public MapObjective() {
        objectiveDataId = "";
        objectiveType = TranspositionObjective.ObjectiveType.KillBossEntity;
        bossId = "";
        targetEntities = new Dictionary<string, int>();
        startingInstability = 0;
        bossNameOverride = "";
        objectiveDesc = "";
        // Multipliers start at 1, and totalMemoryCountForAnyPath keeps its default of 0.
        currencyMultiplier = 1;
        xpMultiplier = 1;
        reputationMultiplier = 1;
    }
}

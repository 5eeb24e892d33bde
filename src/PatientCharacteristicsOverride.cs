/*
 * Holds per-patient override values (reward, map id, map information, objective and summary
 * dialogue line), each copied from the marked constructor's arguments into the matching public
 * field.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class PatientCharacteristicsOverride
{
    public Reward reward;
    public string mapIdOverride;
    public MapInformationData mapInformationData;
    public MapObjective mapObjectiveOverride;
    
    public string sumUpDialogueLineOverride;

    /// <summary>
    /// Newtonsoft.Json builds instances through this constructor, binding JSON properties to
    /// parameters by name.
    /// </summary>
    [JsonConstructor]
    public PatientCharacteristicsOverride(Reward reward, string mapIdOverride, MapInformationData mapInformationData, MapObjective mapObjectiveOverride, string sumUpDialogueLineOverride)
    {
        this.reward = reward;
        this.mapIdOverride = mapIdOverride;
        this.mapInformationData = mapInformationData;
        this.mapObjectiveOverride = mapObjectiveOverride;
        this.sumUpDialogueLineOverride = sumUpDialogueLineOverride;
    }
}

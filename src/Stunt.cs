/*
 * Describes one stunt as data: localization keys for its title and description, a prowess value
 * shown in the popup, and a trigger condition with a support value that the popup compares against
 * game counters. Clone rebuilds the stunt through the JSON constructor with the same values.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

[Serializable]
public class Stunt : IGameData
{
    [field: SerializeField] public string Id { get; set; }
    
    public string title;
    public string desc;
    public int prowessValue;
    public StuntTriggerCondition stuntTriggerCondition;
    public int triggerConditionSupportValue;

    public IGameData Clone() => new Stunt(Id, title, desc, stuntTriggerCondition,
        prowessValue, triggerConditionSupportValue);

    [JsonConstructor]
    public Stunt(string Id, string title, string desc, StuntTriggerCondition stuntTriggerCondition,
        int prowessValue, int triggerConditionSupportValue)
    {
        this.Id = Id;
        this.title = title;
        this.desc = desc;
        this.stuntTriggerCondition = stuntTriggerCondition;
        this.prowessValue = prowessValue;
        this.triggerConditionSupportValue = triggerConditionSupportValue;
    }
    
    public Stunt()
    {
        Id = "";
        desc = "";
        stuntTriggerCondition = StuntTriggerCondition.killsWithOneSkill;
        prowessValue = 0;
        triggerConditionSupportValue = 0;
    }

    /// <summary>
    /// The two kill conditions compare kill counts, the noDmg ones need zero damage taken, and the
    /// turn ones compare the room's turn counter.
    /// </summary>
    public enum StuntTriggerCondition
    {
        killsWithOneSkill,
        killsInOneTurn,
        noDmgRoom,
        noDmgBossRoom,
        noDmgTranspo,
        roomCompletedTurns,
        bossRoomCompletedTurns
    }
}

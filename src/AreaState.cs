/*
 * Per-save runtime state for one area: whether travel is unlocked, the reputation score and level,
 * unlocked outgoing links, pending new unlocks, unique patient bookkeeping split into unavailable,
 * available and current sets, current area events, and an optional music override. These are plain
 * data classes. Their JSON constructors store each argument as given, with no copying and no null
 * replacement. CurrentPatientState records days left, a lock flag and a reward for an active
 * patient. AvailablePatientState records a minimum delay before the next spawn.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class AreaState
{
    public string id;
    public string areaName;
    public bool travelUnlocked;
    public int reputation;
    /// <summary>
    /// Stored apart from the reputation score, and nothing here keeps the two in step;
    /// Area.GetReputationLevel is the shown way to work out a level from a score.
    /// </summary>
    public ReputationLevel reputationLevel;
    public List<string> unlockedOutgoingLinks;
    public List<string> newUnlocks;
    public List<string> unavailableUniquePatients;
    public Dictionary<string, AvailablePatientState> availableUniquePatients;
    public Dictionary<string, CurrentPatientState> currentUniquePatients;
    public bool haveUniquePatientsChanged;
    public Dictionary<string, CurrentAreaEventState> currentAreaEvents;
    public string musicOverride;

	[JsonConstructor]
	public AreaState(
        string id, string areaName, bool travelUnlocked, int reputation, ReputationLevel reputationLevel, List<string> unlockedOutgoingLinks, List<string> newUnlocks,
        List<string> unavailableUniquePatients, Dictionary<string, AvailablePatientState> availableUniquePatients,
        Dictionary<string, CurrentPatientState> currentUniquePatients, bool haveUniquePatientsChanged,
        Dictionary<string, CurrentAreaEventState> currentAreaEvents,
        string musicOverride
    )
	{
        this.id = id;
        this.areaName = areaName;
        this.travelUnlocked = travelUnlocked;
        this.reputation = reputation;
        this.reputationLevel = reputationLevel;
        this.unlockedOutgoingLinks = unlockedOutgoingLinks;
        this.newUnlocks = newUnlocks;
        
        this.unavailableUniquePatients = unavailableUniquePatients;
        this.availableUniquePatients = availableUniquePatients;
        this.currentUniquePatients = currentUniquePatients;
        this.haveUniquePatientsChanged = haveUniquePatientsChanged;
        this.currentAreaEvents = currentAreaEvents;
        this.musicOverride = musicOverride;
	}
}


#region AreaState Helpers

[Serializable]
public class CurrentPatientState
{
	public int remainingDays;
    public bool locked;
	public Reward patientReward;

    [JsonConstructor]
    public CurrentPatientState(int remainingDays, bool locked, Reward patientReward)
    {
        this.remainingDays = remainingDays;
        this.locked = locked;
        this.patientReward = patientReward;
    }

    /// <summary>
    /// By default there are zero days left, the patient is not locked, and there is no reward.
    /// </summary>
    public CurrentPatientState()
    {
        this.remainingDays = 0;
        this.locked = false;
        this.patientReward = null;
    }
}

[Serializable]
public class AvailablePatientState
{
    public const int MIN_TIME_BEFORE_PATIENT_RESPAWN = 2;

    public int minTimeBeforeNextSpawn;

    [JsonConstructor]
    public AvailablePatientState(int minTimeBeforeNextSpawn)
    {
        this.minTimeBeforeNextSpawn = minTimeBeforeNextSpawn;
    }

    /// <summary>
    /// By default the spawn delay is zero.
    /// </summary>
    public AvailablePatientState()
    {
        this.minTimeBeforeNextSpawn = 0;
    }
}
#endregion

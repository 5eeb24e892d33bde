/*
 * Shows a day-passage popup and defines the serializable data for timed game events, their
 * actions, the saved time state and room-exploration events. TimePassagePopup locates its widgets
 * once by child path, then Display fills them from a GameState, hard-locks input and runs a
 * delayed callback, and Hide releases the lock. TimeEvent extends GameEvent with a countdown and
 * display updates, and each data class offers a Clone that copies its lists so the copies can be
 * changed apart from the source. TimeState keeps the current day and the live event list, and it
 * merges database events into that list without resetting their countdowns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using FMODUnity;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Attribute = Mitevel.Attribute;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Wraps a popup hierarchy found under a RectTransform. The constructor must run first because
/// every field is resolved there by child path, and a renamed child makes Find return null so that
/// constructor call fails.
/// </summary>
public class TimePassagePopup
{
	private RectTransform _rt;
	private TMPro.TextMeshProUGUI _dayText;
	private TMPro.TextMeshProUGUI _eventsText;
	private TMPro.TextMeshProUGUI _noEventsText;
	private TMPro.TextMeshProUGUI _itemsCountTm;
	private TMPro.TextMeshProUGUI _learningPointsTm;
	private TMPro.TextMeshProUGUI _disciplineTm;
	private Image _disciplinePool;
	private Image _disciplineOverflowPool;
	private Button _closeBtn;
	private Animator _animator;
	/// <summary>
	/// Holds the id returned by the input lock, or -1 while no lock is held.
	/// </summary>
	private int _lockId;

	public void Display(string day, string events, GameState gameState, Action callback)
	{
		// Input stays hard-locked from here until Hide releases this id.
		_lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		_dayText.text = day;
		
		//Events
		if (!string.IsNullOrEmpty(events))
		{
			_eventsText.text = events;
			_eventsText.gameObject.SetActive(true);
			_noEventsText.gameObject.SetActive(false);
		}
		else
		{
			_eventsText.gameObject.SetActive(false);
			_noEventsText.gameObject.SetActive(true);
		}

		//Stock items
		int itemCountToDisplay = gameState.characterState.synapseInventory.ItemList.Where(x => x.IsNew).ToList()?.Count ?? 0;
		itemCountToDisplay += gameState.characterState.gearInventory.ItemList.Where(x => x.IsNew).ToList()?.Count ?? 0;
		_itemsCountTm.text = itemCountToDisplay.ToString();
		
		//Points to Spend
		_learningPointsTm.text = gameState.characterState.CurrentTreeState.availablePoints.ToString();

		//Discipline display
		Attribute disciplineAttr = gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");
		// The text shows current over max, so a current of 7 and a max of 10 give "7/10" and a
		// fill of 0.7. With 12 over 10 the text reads "12/10" and the overflow image is turned on.
		_disciplineTm.text = disciplineAttr.CurrentValue + "/" + disciplineAttr.MaxValue;
		_disciplinePool.fillAmount = (float)disciplineAttr.CurrentValue / disciplineAttr.MaxValue;
		_disciplineOverflowPool.gameObject.SetActive(disciplineAttr.CurrentValue > disciplineAttr.MaxValue);
		
		// The object is activated before the trigger is set, so the Animator is active when it
		// receives "show".
		_rt.gameObject.SetActive(true);
		_animator.SetTrigger("show");
		// The callback does not run right away; the coroutine first waits for the show animation.
		CoroutineManager.Instance.CallCoroutine(CallbackWhenAnimIsDone(callback));
	}

	/// <summary>
	/// Waits for the show animation, then enables the close button, then runs the callback if there
	/// is one.
	/// </summary>
	private IEnumerator CallbackWhenAnimIsDone(Action callback)
	{
		int timeToWait = 150; // Animation appear - waiting time 
		// 150 divided by 60 gives a wait of 2.5 seconds.
		yield return new WaitForSeconds(timeToWait / 60f);
		if (!_closeBtn.interactable) _closeBtn.interactable = true;
		callback?.Invoke();
	}

	public void Hide()
	{
		// Resetting to -1 makes a second Hide, or a Hide with no prior Display, skip the release,
		// so a lock id is released at most once.
		if(_lockId != -1)
		{
			GameFlowManager.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}
		_rt.gameObject.SetActive(false);
	}

	public TimePassagePopup(RectTransform rt)
	{
		_rt = rt;
		_animator = rt.GetComponent<Animator>();
		_dayText = rt.Find("Day block/Day number").GetComponent<TMPro.TextMeshProUGUI>();
		_eventsText = rt.Find("Information/Event text").GetComponent<TMPro.TextMeshProUGUI>();
		_noEventsText = rt.Find("Information/No event text").GetComponent<TMPro.TextMeshProUGUI>();
        _itemsCountTm = rt.Find("Information/Recap/New items/TVAL_NewItemsCount").GetComponent<TMPro.TextMeshProUGUI>();
		_learningPointsTm = rt.Find("Information/Recap/Learning points/Points").GetComponent<TMPro.TextMeshProUGUI>();
        _disciplineTm = rt.Find("Information/Recap/Discipline pool/Discipline tm").GetComponent<TMPro.TextMeshProUGUI>();
        _disciplinePool = rt.Find("Information/Recap/Discipline pool/Discipline pool").GetComponent<Image>();
        _disciplineOverflowPool = rt.Find("Information/Recap/Discipline pool/Discipline pool error").GetComponent<Image>();
        _closeBtn = rt.Find("Information/OK button").GetComponent<Button>();
        // Starts with no lock held so that Hide is safe before any Display.
        _lockId = -1;
	}
}

[Serializable]
public class TimeEvent : GameEvent, IGameData
{
	/// <summary>
	/// Sets when in the day flow the event is handled: on return from transport, or before or after
	/// the new-day popup.
	/// </summary>
	public enum eEventTime
	{
		backFromTranspo, beforeNewDayPopup, afterNewDayPopup
	}

	public eEventTime time;
	public int daysBeforeTrigger;
	/// <summary>
	/// Countdown that GetTimeEventUpdateText compares against each update's triggerRemainingDays.
	/// </summary>
	public int remainingDaysBeforeTrigger;
	public bool isRecurrent;
	[JsonIgnore] public string overridenTriggerDisplayText;
	public List<TimeEventUpdate> timeEventUpdates;
	public List<string> dependencyEvents;
	public List<string> dependencyObjectives;
	public List<string> compatibleAreas;
	public bool mustBeSoleStorytellingEvent;
	public ReputationLevel minimumReputation;
	public bool resolveLast;
	public bool isEndgame;

	/// <summary>
	/// Builds one "- text" line, ending in a newline, for each update whose triggerRemainingDays
	/// equals the current countdown. For example, with remainingDaysBeforeTrigger at 3 and updates
	/// set for 3 and 1, only the update for 3 is listed. The method returns an empty string if the
	/// list is null or no update matches.
	/// </summary>
	public string GetTimeEventUpdateText()
	{
		if(timeEventUpdates == null)
		{
			return "";
		}

		string result = "";
		foreach(TimeEventUpdate timeEventUpdate in timeEventUpdates)
		{
			if(timeEventUpdate.triggerRemainingDays == remainingDaysBeforeTrigger)
			{
				result += ("- " + timeEventUpdate.triggerDisplayText + "\n");
			}
		}
		return result;
	}

	/// <summary>
	/// Returns true if any action triggers a storytelling event, a thought, a dialogue or an FTUE
	/// tooltip. A null or empty action list gives false.
	/// </summary>
	public bool IsStorytellingType()
	{
		if(EventActions.NullOrEmpty()) return false;
		return EventActions.Find(x => x.type == TimeManager.eEventType.TriggerStorytellingEvent || x.type == TimeManager.eEventType.DisplayThought || x.type == TimeManager.eEventType.DisplayDialogue || x.type == TimeManager.eEventType.FtueTooltip) != null;
	}

	/// <summary>
	/// Builds a deep copy: updates and actions are cloned one by one, and the string lists are
	/// copied into new lists. Any null list becomes an empty list in the copy. The copy is built
	/// through the full constructor, so fields that constructor does not take are not carried over.
	/// </summary>
	public IGameData Clone()
	{
		var timeEventUpdatesClone = new List<TimeEventUpdate>();
		if(timeEventUpdates != null)
		{
			foreach(var timeEventUpdate in timeEventUpdates)
			{
				timeEventUpdatesClone.Add(timeEventUpdate.Clone());	
			}
		}
		
		var dependencyEventsClone = new List<string>();
		if(dependencyEvents != null)
		{
			foreach(var dependencyEvent in dependencyEvents)
			{
				dependencyEventsClone.Add(dependencyEvent);
			}
		}
		
		var dependencyObjectivesClone = new List<string>();
		if(dependencyObjectives != null)
		{
			foreach(var dependencyObjective in dependencyObjectives)
			{
				dependencyObjectivesClone.Add(dependencyObjective);
			}
		}
		
		var compatibleAreasClone = new List<string>();
		if(compatibleAreas != null)
		{
			foreach(var compatibleArea in compatibleAreas)
			{
				compatibleAreasClone.Add(compatibleArea);
			}
		}

		var eventActionsClone = new List<EventAction>();
		if(EventActions != null)
		{
			foreach(var item in EventActions)
			{
				eventActionsClone.Add(item.Clone());
			}
		}
		
		return new TimeEvent(Id, time, daysBeforeTrigger, remainingDaysBeforeTrigger, isRecurrent, timeEventUpdatesClone, dependencyEventsClone, dependencyObjectivesClone, compatibleAreasClone, minimumReputation, eventActionsClone, resolveLast, IsFtue, ForceProgressionSave, mustBeSoleStorytellingEvent, isEndgame);
	}

	/// <summary>
	/// Newtonsoft.Json matches these parameters to JSON property names. This includes EventActions,
	/// which is passed to the base constructor with the id and the two flags.
	/// </summary>
	[JsonConstructor]
	public TimeEvent(string Id, eEventTime time, int daysBeforeTrigger, int remainingDaysBeforeTrigger, bool isRecurrent, List<TimeEventUpdate> timeEventUpdates, List<string> dependencyEvents, List<string> dependencyObjectives, List<string> compatibleAreas, ReputationLevel minimumReputation, List<EventAction> EventActions, bool resolveLast, bool isFtue, bool forceProgressionSave, bool mustBeSoleStorytellingEvent, bool isEndgame) : base(Id, EventActions, isFtue, forceProgressionSave)
	{
		this.time = time;
		this.daysBeforeTrigger = daysBeforeTrigger;
		this.remainingDaysBeforeTrigger = remainingDaysBeforeTrigger;
		this.isRecurrent = isRecurrent;
		this.timeEventUpdates = timeEventUpdates;
		this.dependencyEvents = dependencyEvents;
		this.dependencyObjectives = dependencyObjectives;
		this.minimumReputation = minimumReputation;
		this.compatibleAreas = compatibleAreas;
		this.resolveLast = resolveLast;
		this.mustBeSoleStorytellingEvent = mustBeSoleStorytellingEvent;
		this.isEndgame = isEndgame;
	}

	public TimeEvent()
	{
	}
}
[Serializable]
public class GameEvent : IGameData
{
	public string Id { get; set; }
	public List<EventAction> EventActions { get; set; }
	public bool IsFtue { get; set; }
	public bool ForceProgressionSave { get; set; }

	/// <summary>
	/// Returns a new GameEvent whose actions are cloned one by one. A null action list becomes an
	/// empty one.
	/// </summary>
	public IGameData Clone()
    {
        var result = new List<EventAction>();
        if (EventActions != null)
        {
            foreach (var item in EventActions)
            {
                result.Add(item.Clone());
            }
        }
        return new GameEvent(Id, result, IsFtue, ForceProgressionSave);
    }

    [JsonConstructor]
    public GameEvent(string id, List<EventAction> eventActions, bool isFtue, bool forceProgressionSave)
    {
        Id = id;
        EventActions = eventActions;
        IsFtue = isFtue;
        ForceProgressionSave = forceProgressionSave;
    }

    /// <summary>
    /// Starts with an empty id and an empty, non-null action list.
    /// </summary>
    public GameEvent()
    {
        Id = "";
        EventActions = new List<EventAction>();
        IsFtue = false;
        ForceProgressionSave = false;
    }
}

[Serializable]
public class EventAction
{
	public TimeManager.eEventType type;
	/// <summary>
	/// Actions store their parameters in the string list, int and float fields; how these are read
	/// depends on type.
	/// </summary>
	public List<string> stringParams;
	public int intParam;
	public float floatParam;

	public EventAction Clone()
	{
		var stringParamsClone = new List<string>();
		if(stringParams != null)
		{
			foreach(var param in stringParams)
			{
				stringParamsClone.Add(param);
			}
		}

		// The string list is rebuilt, so changing the copy's parameters leaves this action
		// unchanged. A null list becomes empty.
		return new EventAction(type, stringParamsClone, intParam, floatParam);
	}

	[JsonConstructor]
	public EventAction(TimeManager.eEventType type, List<string> stringParams, int intParam, float floatParam = 0f)
	{
		this.type = type;
		this.stringParams = stringParams;
		this.intParam = intParam;
		this.floatParam = floatParam;
	}

	/// <summary>
	/// Sets only the type; stringParams stays null here, unlike in the parameterless constructor.
	/// </summary>
	public EventAction(TimeManager.eEventType type)
	{
		this.type = type;
	}

	public EventAction()
	{
		// Without arguments, an action is a GeneratePatients action with an empty parameter list.
		type = TimeManager.eEventType.GeneratePatients;
		stringParams = new List<string>();
		intParam = default;
		floatParam = default;
	}
}
/// <summary>
/// One step of a TimeEvent's countdown display: the text is shown when the event's remaining days
/// equal triggerRemainingDays.
/// </summary>
[Serializable]
public class TimeEventUpdate
{
	public string triggerDisplayText;
	public int triggerRemainingDays;

	public TimeEventUpdate Clone()
	{
		return new TimeEventUpdate(triggerDisplayText, triggerRemainingDays);
	}
	
	[JsonConstructor]
	public TimeEventUpdate(string triggerDisplayText, int triggerRemainingDays)
	{
		this.triggerDisplayText = triggerDisplayText;
		this.triggerRemainingDays = triggerRemainingDays;
	}
	
	public TimeEventUpdate()
	{

	}
}

[System.Serializable]
public class TimeState
{
	public int currentDay;
	public List<TimeEvent> timeEvents;
	/// <summary>
	/// Maps an area event id to its cooldown value; SetAreaEventCooldown fills it.
	/// </summary>
	public Dictionary<string, int> areaEventsInCooldown;


    /// <summary>
    /// Check if there is nex TimeEvent available and add them (if not existing) and replace existing ones overriding the previous design
    /// </summary>
    /// <param name="timeEventsDb"></param>
    /// <param name="completedEvents"></param>
    public void CheckForNewTimeEvents(List<TimeEvent> timeEventsDb, List<string> completedEvents)
	{
		if (timeEventsDb == null) // Out of Thought can generate this case
		{
			return;
		}
		
		if(timeEvents == null) // Out of Thought can generate this case
		{
			return;
		}
		
		// A null completed list counts as nothing completed.
		if (completedEvents == null)
		{
			completedEvents = new List<string>();
		}
		
		foreach (var tEvent in timeEventsDb)
		{
			// Recurrent events and events already completed are never added or refreshed here.
			if (tEvent.isRecurrent || completedEvents.Contains(tEvent.Id)) continue;
			int actualEventIndex = timeEvents.FindIndex(x=>x.Id == tEvent.Id);
			if (actualEventIndex == -1)
			{
				// The list passed in holds copies (GetTimeEvents clones each database entry), so
				// the instance itself is added; later countdown changes on it leave the database
				// entry untouched.
				timeEvents.Add(tEvent);
			}
			else
			{
				// An event already in the state keeps its countdown and other fields; only its
				// action list is replaced, and it shares the list object from the incoming entry.
				timeEvents[actualEventIndex].EventActions = tEvent.EventActions;
			}
		}
	}
	
	/// <summary>
	/// Replaces the day and the list reference outright; nothing is merged here.
	/// </summary>
	public void UpdateTimeState(int currentDay, List<TimeEvent> timeEvents)
	{
		WLog.Log("Updating time state to day " + currentDay, WLog.LogLevel.fundamental);
		this.currentDay = currentDay;
		this.timeEvents = timeEvents;

		// Reaching day 100 or later requests the "OLD_TIMER" Steam achievement.
		if(currentDay >= 100)
		{
			SteamManager.UnlockAchievement("OLD_TIMER");
		}
	}

	public void SetAreaEventCooldown(AreaEvent areaEvent)
	{
		if (areaEventsInCooldown == null) areaEventsInCooldown = new Dictionary<string, int>();
        // The first registered cooldown wins. If id "X" is stored with 3, a later call with a
        // cooldown of 5 leaves 3.
        if (areaEventsInCooldown.ContainsKey(areaEvent.Id)) return; // Did not override the Cooldown
        areaEventsInCooldown.Add(areaEvent.Id, areaEvent.cooldown);
	}

	[JsonConstructor]
	public TimeState(int currentDay, List<TimeEvent> timeEvents, Dictionary<string, int> areaEventsInCooldown)
	{
		this.currentDay = currentDay;
		this.timeEvents = timeEvents;
		this.areaEventsInCooldown = areaEventsInCooldown;
	}

	public TimeState()
	{
		currentDay = 1;
		timeEvents = new List<TimeEvent>();
		areaEventsInCooldown = new Dictionary<string, int>();
	}
}
/// <summary>
/// A room-exploration event definition: the event's type and subtype, weight, tier and depth
/// limits, compatible biomes and free-form parameters. The three constants hold the ids of the
/// unstable-memory special encounters.
/// </summary>
public class ExploreRoomEvent : IGameData
{
	public const string MEMORY_ENCOUNTER_1 = "Main_SpecialEncounter_UnstableMemories_1";
	public const string MEMORY_ENCOUNTER_2 = "Main_SpecialEncounter_UnstableMemories_2";
	public const string MEMORY_ENCOUNTER_3 = "Main_SpecialEncounter_UnstableMemories_3";
	
    public enum EventType
	{
      Main, Generic, Bonus
	}
	
	public enum EventSubtype
	{
      AddSpecialEncounter,
      AddForeignEntities,
      AddBadThoughts,
      AddQualityEntity,
      AddChestsOrMimics,
      ReplaceGroupWithBoss,
      ChangeGroupTier,
      DuplicateRandomEntity,
      AddRoomAffix,
      AddSecondaryObjectives
	}
	
	public string Id { get; set; }
	public EventType type;
	public EventSubtype subType;
	public float rarityWeight;
	public Tier minTier;
	public int minDepth;
	public int maxDepth;
	public int minEnhanceLevel;
	public Biome compatibleBiomes;
	public bool canRepeat;
	public List<string> incompatibleWith;
	public int intParam;
	public string stringParam;
	public List<string> stringListParam;

	/// <summary>
	/// Copies every field. The two string lists are rebuilt as new lists, and a null or empty
	/// source gives an empty list, so a default instance's null stringListParam comes back as an
	/// empty list.
	/// </summary>
	public IGameData Clone()
	{
		var exploreRoomEvent = new ExploreRoomEvent();
		exploreRoomEvent.Id = Id;
		exploreRoomEvent.type = type;
		exploreRoomEvent.subType = subType;
		exploreRoomEvent.rarityWeight = rarityWeight;
		exploreRoomEvent.minTier = minTier;
		exploreRoomEvent.minDepth = minDepth;
		exploreRoomEvent.maxDepth = maxDepth;
		exploreRoomEvent.minEnhanceLevel = minEnhanceLevel;
		exploreRoomEvent.compatibleBiomes = compatibleBiomes;
		exploreRoomEvent.canRepeat = canRepeat;
		exploreRoomEvent.incompatibleWith = new List<string>();
		if(!incompatibleWith.NullOrEmpty())
		{
			foreach(var incompatibleWithStr in this.incompatibleWith)
			{
				exploreRoomEvent.incompatibleWith.Add(incompatibleWithStr);
			}
		}
		exploreRoomEvent.intParam = intParam;
		exploreRoomEvent.stringParam = stringParam;
		exploreRoomEvent.stringListParam = new List<string>();
		if(!stringListParam.NullOrEmpty())
		{
			foreach(var stringListParamStr in this.stringListParam)
			{
				exploreRoomEvent.stringListParam.Add(stringListParamStr);
			}
		}
		
		return exploreRoomEvent;
	}

	[JsonConstructor]
	public ExploreRoomEvent(string id, EventType type, EventSubtype subType, float rarityWeight, Tier minTier, int minDepth, int maxDepth, int minEnhanceLevel, Biome compatibleBiomes, bool canRepeat, List<string> incompatibleWith, int intParam, string stringParam, List<string> stringListParam)
	{
		Id = id;
		this.type = type;
		this.subType = subType;
		this.rarityWeight = rarityWeight;
		this.minTier = minTier;
		this.minDepth = minDepth;
		this.maxDepth = maxDepth;
		this.minEnhanceLevel = minEnhanceLevel;
		this.compatibleBiomes = compatibleBiomes;
		this.canRepeat = canRepeat;
		this.incompatibleWith = incompatibleWith;
		this.intParam = intParam;
		this.stringParam = stringParam;
		this.stringListParam = stringListParam;
	}

	public ExploreRoomEvent()
	{
		Id = "";
		type = EventType.Main;
		subType = EventSubtype.AddSpecialEncounter;
		rarityWeight = 1;
		minTier = Tier.T0;
		minDepth = 1;
		maxDepth = 1;
		minEnhanceLevel = 0;
		// Biome is combined with a bitwise OR, so by default the event fits both of these biomes.
		compatibleBiomes = Biome.DesolateNightmares | Biome.TwistedDream;
		canRepeat = false;
		incompatibleWith = new List<string>();
		intParam = 0;
		stringParam = "";
		// This field is left null by default, while incompatibleWith starts as an empty list.
		stringListParam = null;
	}
}

/*
 * Keeps the hub's day counter and runs the queue of time-triggered events held in the saved time
 * state. PassDays locks input, updates area events, then starts a coroutine that adds the days,
 * counts down each TimeEvent and builds the new-day popup text. Due events then resolve in three
 * phases: beforeNewDayPopup, the popup itself, and afterNewDayPopup once the popup is hidden.
 * BackFromTransposition first resolves backFromTranspo events, then saves and either passes any
 * scheduled days or fades back to the hub. Each event's actions run one at a time, each waiting on
 * a completion callback, and game events looked up by id go through the same action interpreter.
 * Plain observers get tagged notifications, while a single callback observer runs the dialogue,
 * fade and storytelling steps that report back when they finish.
 */
using System.Collections;
using FMODUnity;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class TimeManager : MonoBehaviour, ICallbackSubject, ISubject
{
	#region DATA MEMBERS
	/// <summary>
	/// True only after the popup's display callback has fired; HideTimePassagePopup sets it back to
	/// false before the afterNewDayPopup events run.
	/// </summary>
	public bool TimePassagePopupUp { get; private set; }
	/// <summary>
	/// Id of the hard input lock taken in PassDays, or -1 when none is held; resetting it after
	/// release means PassDaysRoutine releases each lock at most once.
	/// </summary>
	private int _lockId = -1;

	#region INJECTIONS
	private GameState _gameState;
	private GameDataDatabase _gameDataDb;
	/// <summary>
	/// Seeded from the saved time state in Initialize, advanced in PassDaysRoutine, and written
	/// back through UpdateTimeState whenever the hub state is saved.
	/// </summary>
	private int _currentDay;
	/// <summary>
	/// Pending time events, read from the saved time state in Initialize and handed back through
	/// UpdateTimeState on save; they are counted down, resolved and removed here.
	/// </summary>
	private List<TimeEvent> _timeEvents;
	private PatientsMenu _patientsMenu;
	private ShopMenu _shopMenu;
	private ProgressionTreeMenu _progressionTreeMenu;
	private HubRoomManager _hubRoomManager;
	private MenuHeader _menuHeader;
	private AudioManager _audioManager;
	private FTUETooltip _ftueTooltip;
	private MenuMark _menuMark;
	private ObjectivesManager _objectivesManager;
	private AreaMapMenu _areaMapMenu;
	private AreaEventManager _areaEventManager;

	#endregion INJECTIONS

	#region INSPECTOR MEMBERS
	[SerializeField]
	private RectTransform _timePassagePopupRT;

	[SerializeField]
	private LocalizeStringEvent _daysLs;
	#endregion

	// time passage popup (after new day begins)
	private TimePassagePopup _timePassagePopup;

	// All things callback observer
	private ICallbackObserver callbackObserver;

	// All things observer
	private List<IObserver> observers;
	#endregion

	#region PUBLIC METHODS

	/// <summary>
	/// Must run before any other member is used: it reads the saved day, shows it in the day label
	/// through the "day" localization variable, and wraps the inspector RectTransform in the popup
	/// helper.
	/// </summary>
	public void Initialize(GameState gameState, PatientsMenu patientsMenu, ShopMenu shopMenu, HubRoomManager hubRoomManager, GameDataDatabase gameDataDb, MenuHeader menuHeader, AudioManager audioManager, FTUETooltip ftueTooltip, MenuMark menuMark, ObjectivesManager objectivesManager, AreaMapMenu areaMapMenu, AreaEventManager areaEventManager, ProgressionTreeMenu progressionTreeMenu)
	{
		_gameState = gameState;
		_currentDay = _gameState.hubState.timeState.currentDay;
		LocUtility.Instance.UpdateLocVar(_daysLs, "day", _currentDay.ToString());
		_timeEvents = _gameState.hubState.timeState.timeEvents;
		_patientsMenu = patientsMenu;
		_shopMenu = shopMenu;
		_hubRoomManager = hubRoomManager;
		_gameDataDb = gameDataDb;
		_menuHeader = menuHeader;
		_audioManager = audioManager;
		_ftueTooltip = ftueTooltip;
		_menuMark = menuMark;
		_objectivesManager = objectivesManager;
		_areaMapMenu = areaMapMenu;
		_areaEventManager = areaEventManager;
		_progressionTreeMenu = progressionTreeMenu;

		_timePassagePopup = new TimePassagePopup(_timePassagePopupRT);
	}

	// Called after transition room passage has finished
	public void BackFromTransposition()
	{
		// Replaces the finished transposition's data with a fresh instance before any
		// post-transposition event runs.
		_gameState.transpositionData = new TranspositionData();

		// check if there is a post-transpo event to resolve -- this needs to be done before the event get executed (i.e. in case level up moves level) so valid path is not lost
		bool isThereValidPostTranspoEvent = false;
		// Only flags whether a backFromTranspo event is ready: dependencies must be met and the
		// area list must be null, empty or contain the current area. The countdown, reputation and
		// endgame tests are left to IsEventCompatible inside ResolveEvents.
		for (int i = _timeEvents.Count - 1; i >= 0; i--)
		{
			TimeEvent tEvent = _timeEvents[i];
			if (tEvent.time == TimeEvent.eEventTime.backFromTranspo && _gameState.progressionState.AreDependenciesComplete(tEvent.dependencyEvents, tEvent.dependencyObjectives))
			{
				if (tEvent.compatibleAreas == null || tEvent.compatibleAreas.Count <= 0 || tEvent.compatibleAreas.Contains(_gameState.hubState.currentArea.Id))
				{
					isThereValidPostTranspoEvent = true;
				}
			}
		}
		// When such an event exists, the transition room stays up, instantly black, so the events
		// play over it; it is hidden only after they resolve.
		if (isThereValidPostTranspoEvent)
		{
			// leave transition room up
			_hubRoomManager.DisplayRoom("transpo_room", instantBlack: true);
		}
		// The rest runs as a coroutine because event resolution waits across frames for callbacks.
		CoroutineManager.Instance.CallCoroutine(BackFromTranspositionRoutine(isThereValidPostTranspoEvent));
	}

	private IEnumerator BackFromTranspositionRoutine(bool isThereValidPostTranspoEvent)
	{
		if (isThereValidPostTranspoEvent)
		{
			// resolve event
			bool eventsResolved = false;
			// ResolveEvents runs as its own coroutine and only sets the flag when it is done;
			// WaitUntil checks the flag every frame until then.
			CoroutineManager.Instance.CallCoroutine(ResolveEvents(TimeEvent.eEventTime.backFromTranspo, () =>
			{
				eventsResolved = true;
			}));

			yield return new WaitUntil(() => eventsResolved);

			// remove transition room
			_hubRoomManager.HideRoom();
		}

		// Observers hear this after post-transposition events finish and before any day passes.
		Notify("Back from transpo");

		// Pass time after back from transpo (i.e. opened a certain progression log)
		if (_gameState.hubState.scheduledTimePass > 0)
		{
			_gameState.SaveHubData(true);
			_gameState.SaveCharacterData(true);
			_gameState.SaveProgressionData(true);
			_gameState.SaveSettings();
			_gameState.QuickSave();

			PassDays(_gameState.hubState.scheduledTimePass);
		}
		else
		{
			//  Fade to regular hub
			_hubRoomManager.ForceFadeOut();

			_gameState.hubState.scheduledBackFromTranspoEvents = false;
			_gameState.hubState.timeState.UpdateTimeState(_currentDay, _timeEvents);
			_gameState.SaveHubData(true);
			_gameState.SaveCharacterData(true);
			_gameState.SaveProgressionData(true);
			_gameState.SaveSettings();
			_gameState.QuickSave();
		}
	}

	/// <summary>
	/// Runs the synchronous part of passing count days (lock, travel unlock check, area event
	/// update) before the coroutine handles the day counter, patients and time events.
	/// </summary>
	public void PassDays(int count)
	{
		// hard lock until time pass sequence is resolved
		_lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

		// Check timegated unlocks
		AreaState areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
		// Travel unlocks are checked against the current area's reputation level before any event
		// of the new day runs.
		_areaMapMenu.CheckUnlockAreaTravel(areaState.reputationLevel);

		// Update area events (i.e. lower life)
		_areaEventManager.UpdateAreaEvents(count);

		// Pass days for patients or do transpose if needed
		CoroutineManager.Instance.CallCoroutine(PassDaysRoutine(count));
	}

	private IEnumerator PassDaysRoutine(int count)
	{
		Debug.LogWarning("PassDaysRoutine start at time " + Time.time);
		// For example, day 9 with count 1 gives day 10, which also triggers the every_10_days
		// report below.
		_currentDay += count;

		// Only exact day numbers match, so a multi-day pass can skip a milestone: day 1 plus 3
		// gives day 4, and no event is sent for days 2 or 3. Day 2 sends no payload; days 3 to 5
		// send skill counts as a JSON fragment.
		if (_currentDay == 2 || _currentDay == 3 || _currentDay == 4 || _currentDay == 5)
		{
			AnalyticsManager.Instance.SendEvent($"day{_currentDay}_reached",
				_currentDay == 2 ? null : $"\"equipped_skills_count\":{_gameState.characterState.skillInventory.EquippedSkillCount}," + $"\"forged_skills_count\":{_gameState.progressionState.playerStateMetadata.totalForgedSkillCount}");
		}

		// Exact multiples only: day 9 plus 2 gives day 11, and nothing is sent.
		if (_currentDay % 10 == 0)
		{
			// Builds the body of a JSON object without its outer braces: a mind_tree_section
			// object with six completion values, then currency and collection totals, then four
			// fragments from the state helpers. Every entry but the last ends with a comma.
			StringBuilder statsBuilder = new StringBuilder();
			statsBuilder.Append("\"mind_tree_section\":{");
			// Invariant culture with four decimals keeps a dot separator on every locale, e.g. 0.5
			// becomes "0.5000".
			statsBuilder.Append($"\"melee\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Melee).ToString("0.0000", CultureInfo.InvariantCulture)},");
			statsBuilder.Append($"\"ranged\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Ranged).ToString("0.0000", CultureInfo.InvariantCulture)},");
			statsBuilder.Append($"\"discipline\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Discipline).ToString("0.0000", CultureInfo.InvariantCulture)},");
			statsBuilder.Append($"\"dot\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Dot).ToString("0.0000", CultureInfo.InvariantCulture)},");
			statsBuilder.Append($"\"masochism\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Masochism).ToString("0.0000", CultureInfo.InvariantCulture)},");
			statsBuilder.Append($"\"summons\":{_progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Summons).ToString("0.0000", CultureInfo.InvariantCulture)}");
			statsBuilder.Append("},");

			statsBuilder.Append($"\"current_tokens\":{_gameState.characterState.currency},");
			statsBuilder.Append($"\"current_knowledge_shards\":{_gameState.characterState.knowledgeShards},");
			statsBuilder.Append($"\"total_tokens\":{_gameState.progressionState.playerStateMetadata.totalCurrencyCollected},");
			statsBuilder.Append($"\"total_knowledge_shards\":{_gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected},");
			statsBuilder.Append($"\"forged_skills_count\":{_gameState.progressionState.playerStateMetadata.totalForgedSkillCount},");
			statsBuilder.Append($"\"equipped_skills_count\":{_gameState.characterState.skillInventory.EquippedSkillCount},");
			statsBuilder.Append($"\"current_ponder_shards\":{_gameState.characterState.ponderShardCount},");
			statsBuilder.Append($"\"total_ponder_shards\":{_gameState.progressionState.playerStateMetadata.totalPonderShardsCollected},");
			statsBuilder.Append($"{_gameState.characterState.GetPossessedAnkhsJsonString()},");
			statsBuilder.Append($"{_gameState.progressionState.playerStateMetadata.GetCollectedAnkhsJsonString()},");
			statsBuilder.Append($"{_gameState.characterState.GetPossessedCatalystsJsonString()},");
			statsBuilder.Append($"{_gameState.progressionState.playerStateMetadata.GetCollectedCatalystsJsonString()}");

			AnalyticsManager.Instance.SendEvent($"every_10_days", statsBuilder.ToString());
		}

		LocUtility.Instance.UpdateLocVar(_daysLs, "day", _currentDay.ToString());

		WLog.Log("Pass days routine: " + _timeEvents.Count + " days", WLog.LogLevel.fundamental);

		// Collects two kinds of entries: milestone updates prefixed with ". " and triggered events
		// prefixed with a diamond sprite tag, each followed by a blank line.
		string timePassagePopupText = "";
		// Patients advance before the time events are counted down.
		_patientsMenu.PassTimeForPatients(count);
		// Nothing is removed in this loop, so walking backward only decides the order of entries
		// in the popup: last-added events are listed first.
		for (int i = _timeEvents.Count - 1; i >= 0; i--)
		{
			TimeEvent tEvent = _timeEvents[i];

			// Only positive countdowns decrease, so an event that is already due stays at or below
			// zero. A countdown can go negative, e.g. 1 with count 3 becomes -2.
			if (tEvent.remainingDaysBeforeTrigger > 0)
			{
				tEvent.remainingDaysBeforeTrigger -= count;
			}

			// Add time event update display text if any
			if (tEvent.timeEventUpdates != null)
			{
				foreach (TimeEventUpdate teUpdate in tEvent.timeEventUpdates)
				{
					// Matches only on exact equality: countdown 5 with count 1 becomes 4 and shows
					// an update whose triggerRemainingDays is 4, but a two-day pass from 5 to 3
					// skips it.
					if (teUpdate.triggerRemainingDays == tEvent.remainingDaysBeforeTrigger)
					{
						timePassagePopupText += ". " + teUpdate.triggerDisplayText + "\n\n";
					}
				}
			}

			// Time events
			if (_gameState.progressionState.AreDependenciesComplete(tEvent.dependencyEvents, tEvent.dependencyObjectives))
			{
				if (tEvent.compatibleAreas == null || tEvent.compatibleAreas.Count <= 0 || tEvent.compatibleAreas.Contains(_gameState.hubState.currentArea.Id))
				{
					if (tEvent.minimumReputation <= _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel)
					{
						// Uses the override text when it is non-empty, otherwise the localized
						// string "timeEventTriggerDisplay_" plus the event id; events whose text
						// comes out empty are left out of the popup.
						string eventDisplayText = !CollectionsUtility.NullOrEmpty(tEvent.overridenTriggerDisplayText) ? tEvent.overridenTriggerDisplayText : LocUtility.Instance.GetLocStringText("timeEventTriggerDisplay_" + tEvent.Id);

						if (tEvent.remainingDaysBeforeTrigger <= 0 && !string.IsNullOrEmpty(eventDisplayText))
						{
							timePassagePopupText += "<sprite name=\"Diamond\"> " + eventDisplayText + "\n\n";
						}
					}
				}
			}
		}

		WLog.Log($"About to handle time events for day {_currentDay}", WLog.LogLevel.fundamental);
		// Debug dump of every pending event id before resolution.
		string timeEvents = "";
		foreach (TimeEvent te in _timeEvents)
		{
			timeEvents += $"Time event: {te.Id}\n";
		}
		WLog.Log(timeEvents, WLog.LogLevel.fundamental);

		bool eventsResolved = false;

		// release input lock taken when passing days
		if (_lockId != -1)
		{
			GameFlowManager.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		// Resolve time events that are beforeNewDayPopup
		CoroutineManager.Instance.CallCoroutine(ResolveEvents(TimeEvent.eEventTime.beforeNewDayPopup, () =>
		{
			eventsResolved = true;
		}));

		yield return new WaitUntil(() => eventsResolved);

		_hubRoomManager.ForceFadeOut();

		// Once events are resolved, display new day popup
		if (_gameState.progressionState != null && _gameState.progressionState.completedEventIds.Contains("First patient complete"))
		{
			DisplayTimePassagePopup(_currentDay.ToString(), timePassagePopupText);
			CallbackNotify("Start hub sound");
			//Hides from within the popup window
		}
		else
		{
			HideTimePassagePopup();
		}
	}

	// FTUE
	public void AddTimeEvent(string Id, TimeEvent.eEventTime time, int daysBeforeTrigger, bool isRecurrent, string overrideTriggerDisplayText, List<TimeEventUpdate> timeEventUpdates = null, List<string> dependencyEvents = null, List<string> dependencyObjectives = null, List<string> compatibleAreas = null, ReputationLevel minimumReputation = ReputationLevel.unwelcome, List<EventAction> eventActions = null, bool saveStateRightAfter = false)
	{
		// The new event is not FTUE, endgame, resolve-last or sole-storytelling. It is appended at
		// the end of the list; since ResolveEvents walks downward from the end, an event added
		// during a resolution pass is not reached until the next pass.
		TimeEvent tEvent = new TimeEvent(Id, time, daysBeforeTrigger, daysBeforeTrigger, isRecurrent, timeEventUpdates, dependencyEvents, dependencyObjectives, compatibleAreas, minimumReputation, eventActions, isFtue: false, isEndgame: false, forceProgressionSave: false, resolveLast: false, mustBeSoleStorytellingEvent: false);
		tEvent.overridenTriggerDisplayText = overrideTriggerDisplayText;
		_timeEvents.Add(tEvent);

		// Optional immediate hub save, called with false instead of the true used by the day-end
		// saves.
		if (saveStateRightAfter)
		{
			_gameState.SaveHubData(false);
		}
	}
	#region EVENT RESOLUTION
	/// <summary>
	/// Action kinds read by ResolveEvent's switch; textOnly has no case there and falls to default,
	/// finishing at once.
	/// </summary>
	public enum eEventType
	{
		GeneratePatients,
		RegenerateShop,
		ForcePatientsArrival,
		EnableSpecificPatientAvailable,
		ToggleTravel,
		textOnly,
		UnlockFaction,
		DisplayDialogue,
		DisplayThought,
		TriggerStorytellingEvent,
		LockMenu,
		UnlockMenu,
		FtueTooltip,
		TransposePatient,
		FadeOut,
		FadeIn,
		DisplayMenuMark,
		HideMenuMark,
		UnlockObjective,
		UnlockBiome,
		UnlockRoomType,
		ProgressionUnlock,
		EntityUnlock,
		CompleteObjective,
		SetPatientBiomeOverride,
		UnlockObjectiveType,
		LockSubMenu,
		UnlockSubMenu,
		CompletePatient,
		ChangeScheduledTimePassBy,
		OverrideAreaMusic,
		UnlockNeuralActivityEnhanceLevel,
		AddGuaranteedAreaEvents,
		RemoveGuaranteedAreaEvents,
		EndgamePopup,
		UnlockDepth,
		ForceSpawnInnar,
		UnlockSubBiome,
		UnlockFusionRecipes,
		KillAreaEventsInArea,
		AddSpecificAreaEvent,
		UnlockBroadcastMessage,
		UnlockAlterationRecipes,
	}

	#region TimeEvents
	/// <summary>
	/// Resolves due events of one time slot one after another, then the resolveLast ones, then
	/// removes the non-recurrent ones and invokes callback. Removal is held until the end so the
	/// index loop never sees the list shift under it.
	/// </summary>
	private IEnumerator ResolveEvents(TimeEvent.eEventTime eventTime, System.Action callback)
	{
		List<TimeEvent> resolveLastEvents = new List<TimeEvent>();
		List<TimeEvent> eventsToRemove = new List<TimeEvent>();

		for (int i = _timeEvents.Count - 1; i >= 0; i--)
		{
			TimeEvent tEvent = _timeEvents[i];
			if (tEvent.remainingDaysBeforeTrigger <= 0 && IsEventCompatible(eventTime, tEvent))
			{
				// A mustBeSoleStorytellingEvent event runs only if the list holds no other
				// compatible storytelling event without that flag (countdown not checked) and no
				// storytelling event is already queued for removal or for resolving last in this
				// pass.
				bool validOnlyStorytellingEvent = !tEvent.mustBeSoleStorytellingEvent || (_timeEvents.Find(x => x.IsStorytellingType() && IsEventCompatible(eventTime, x) && !x.mustBeSoleStorytellingEvent) == null && eventsToRemove.Find(x => x.IsStorytellingType()) == null && resolveLastEvents.Find(x => x.IsStorytellingType()) == null);
				if (validOnlyStorytellingEvent)
				{
					// Held back and run after every other due event of this slot.
					if (tEvent.resolveLast)
					{
						resolveLastEvents.Add(tEvent);
					}
					else
					{
						WLog.Log($"{eventTime} event - {tEvent.Id}", WLog.LogLevel.fundamental);
						bool eventResolved = false;
						ResolveTimeEvent(tEvent, () => { eventResolved = true; });
						yield return new WaitUntil(() => eventResolved);
						// Non-recurrent events are queued for removal; recurrent ones stay and had
						// their countdown reset in ResolveTimeEvent.
						if (!tEvent.isRecurrent)
						{
							eventsToRemove.Add(tEvent);
						}
						WLog.Log("Done displaying event " + tEvent.Id, WLog.LogLevel.verbose);
					}
				}
			}
		}

		// The first loop collected these from the end of the list backward, so walking this list
		// in reverse restores list order: with [A, B] both resolveLast, collection gives [B, A]
		// and this loop resolves A then B.
		for (int i = resolveLastEvents.Count - 1; i >= 0; i--)
		{
			TimeEvent tEvent = resolveLastEvents[i];
			bool eventResolved = false;
			ResolveTimeEvent(tEvent, () => { eventResolved = true; });
			yield return new WaitUntil(() => eventResolved);

			WLog.Log("Finished resolving event " + tEvent.Id, WLog.LogLevel.verbose);
			if (!tEvent.isRecurrent)
			{
				eventsToRemove.Add(tEvent);
			}
		}

		foreach (TimeEvent tEvent in eventsToRemove)
		{
			WLog.Log("Removing non-reccurring time event " + tEvent.Id, WLog.LogLevel.verbose);
			_timeEvents.Remove(tEvent);
		}

		callback?.Invoke();
	}

	/// <summary>
	/// All five tests must pass: same time slot, dependencies complete, area list null, empty or
	/// containing the current area, current area reputation at or above the minimum, and for
	/// endgame events the "EA endgame pause" unlock not yet completed. The countdown is checked by
	/// the caller.
	/// </summary>
	private bool IsEventCompatible(TimeEvent.eEventTime eventTime, TimeEvent tEvent)
	{
		if (eventTime != tEvent.time)
		{
			return false;
		}
		if (!_gameState.progressionState.AreDependenciesComplete(tEvent.dependencyEvents, tEvent.dependencyObjectives))
		{
			return false;
		}
		if (tEvent.compatibleAreas != null && tEvent.compatibleAreas.Count > 0 && !tEvent.compatibleAreas.Contains(_gameState.hubState.currentArea.Id))
		{
			return false;
		}
		if (tEvent.minimumReputation > _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel)
		{
			return false;
		}
		if (tEvent.isEndgame && _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"))
		{
			return false;
		}
		return true;
	}

	private void ResolveTimeEvent(TimeEvent tEvent, System.Action callback)
	{
		// Recurrent events restart their countdown before their actions run, so with
		// daysBeforeTrigger 3 the event is due again after three more days.
		if (tEvent.isRecurrent)
		{
			tEvent.remainingDaysBeforeTrigger = tEvent.daysBeforeTrigger;
		}

		// Resolve events
		CoroutineManager.Instance.CallCoroutine(ResolveEvent(tEvent, true, callback));
	}

	// Called for time based events and game events
	private IEnumerator ResolveEvent(GameEvent gEvent, bool isTimeEvent, System.Action callback)
	{
		// Runs each action in order and waits for it. The shared flag is cleared per action and
		// set by EventActionCallback, either right away in the switch or later by the observer,
		// tooltip or patients menu. An event with no actions goes straight to the save step.
		WLog.Log("Resolving event " + gEvent.Id + " at time " + Time.time, WLog.LogLevel.verbose);

		bool isEventActionFinished = false;

		System.Action EventActionCallback = () =>
		{
			isEventActionFinished = true;
		};

		foreach (EventAction eventAction in gEvent.EventActions)
		{
			WLog.Log("Resolving event: step " + eventAction.type + " at time " + Time.time, WLog.LogLevel.verbose);
			isEventActionFinished = false;
			switch (eventAction.type)
			{
				case eEventType.GeneratePatients:
					_patientsMenu.GenerateNewPatients();
					EventActionCallback?.Invoke();
					break;

				// Each RegenerateShop queues a new one-day, non-recurrent RegenerateShop event for
				// beforeNewDayPopup, so once started the shop refreshes every day in a chain.
				case eEventType.RegenerateShop:
					// Re-enable shop tab
					_menuHeader.SetMenuLock(MenuHeader.eMenu.SHOP, false);
					_menuMark.DisplayMenuMarks(MenuHeader.eMenu.SHOP);

					// Generates new shop items
					_shopMenu.GenerateNewItems();

					// A new item might only become available through crafting, in which case the shop needs to be regenerated next day
					_gameState.hubState.isShopUp = true;

					// Re-regenerate
					AddTimeEvent("Regenerate shop", TimeEvent.eEventTime.beforeNewDayPopup, 1, false, "", null, new List<string>(), new List<string>(), null, ReputationLevel.unwelcome, new List<EventAction>() { new EventAction(eEventType.RegenerateShop) }, false);

					EventActionCallback?.Invoke();
					break;

				case eEventType.ForcePatientsArrival:
					// Each id in stringParams gets a stay length from Unity's integer
					// Random.Range, whose maximum is exclusive; adding 1 makes the range
					// inclusive, e.g. StaysForRange (2, 4) gives 2, 3 or 4.
					foreach (string patientInstanceId in eventAction.stringParams)
					{
						// string[0] = Patient Instance Id (can be a SO instance referenced in GameDataDatabase file)
						AreaState areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
						if (!areaState.currentUniquePatients.ContainsKey(patientInstanceId))
						// do not add/overwrite in case it has been added earlier. Might be needed for instance if a unique patient has been generated as part of a loot crate and arrived early
						{
							Patient patient = _gameDataDb.GetPatientInstance(patientInstanceId);
							areaState.currentUniquePatients.Add(patientInstanceId, new CurrentPatientState(UnityEngine.Random.Range(patient.StaysForRange.x, patient.StaysForRange.y + 1), false, null)); // NOTE: no loot released (let it play out as arranged)
						}
					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.EnableSpecificPatientAvailable:
					foreach (string patientInstanceId in eventAction.stringParams)
					{
						// Duplicate ids are skipped, so each unique patient is recorded once.
						if (!_gameState.progressionState.uniquePatientsMadeAvailable.Contains(patientInstanceId))
						{
							_gameState.progressionState.uniquePatientsMadeAvailable.Add(patientInstanceId);
						}

					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.ToggleTravel:
					// Any positive intParam enables travel; zero or negative disables it.
					_gameState.hubState.travelEnabled = eventAction.intParam > 0;
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockFaction:
					// Bitwise OR adds the flags in intParam without clearing factions already
					// unlocked; biomes, rooms, objective types and sub-biomes below work the same
					// way.
					_gameState.progressionState.unlockedFactions |= (Faction)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.DisplayDialogue:
					// This step and the thought, storytelling and fade steps finish only when the
					// callback observer invokes EventActionCallback, so one must be attached
					// through Attach(ICallbackObserver).
					CallbackNotify("Trigger dialogue", eventAction.stringParams[0], EventActionCallback);
					break;

				case eEventType.DisplayThought:
					CallbackNotify("Trigger thought", eventAction.stringParams[0], EventActionCallback);
					break;

				case eEventType.TriggerStorytellingEvent:
					CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, eventAction.stringParams[0], EventActionCallback);
					break;

				case eEventType.LockMenu:
					_menuHeader.SetMenuLock((MenuHeader.eMenu)eventAction.intParam, true);
					_gameState.progressionState.LockMenu((MenuHeader.eMenu)eventAction.intParam);
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockMenu:
					// Defer changing logs menu status
					if (eventAction.intParam == (int)MenuHeader.eMenu.TRANSPOSER_LOGS && !_gameState.progressionState.completedEventIds.Contains("Ready to unlock log"))
					{
						EventActionCallback?.Invoke();
					}
					else
					{
						_menuHeader.SetMenuLock((MenuHeader.eMenu)eventAction.intParam, false);
						_gameState.progressionState.UnlockMenu((MenuHeader.eMenu)eventAction.intParam);
						EventActionCallback?.Invoke();
					}
					break;

				case eEventType.FtueTooltip:
					_ftueTooltip.DisplayTooltip(eventAction.stringParams[0], EventActionCallback); // first param is tooltip text (i.e. this is a small subset of all menu ftue messages)
					break;

				case eEventType.TransposePatient:
					// Selects the patient at intParam first, because Transpose acts on the
					// selected patient and finishes the step through its callback.
					_patientsMenu.TogglePatientIndex(eventAction.intParam);
					_patientsMenu.Transpose(EventActionCallback);
					break;

				case eEventType.FadeOut:
					// floatParam is passed as the fade's parameter to the observer.
					CallbackNotify(AudioVisualEventOrchestrator.FADE_OUT, eventAction.floatParam, EventActionCallback);
					break;

				case eEventType.FadeIn:
					CallbackNotify(AudioVisualEventOrchestrator.FADE_IN, eventAction.floatParam, EventActionCallback);
					break;

				case eEventType.DisplayMenuMark:
					_menuMark.DisplayMenuMarks((MenuHeader.eMenu)eventAction.intParam);
					EventActionCallback?.Invoke();
					break;

				case eEventType.HideMenuMark:
					_menuMark.HideMenuMarks((MenuHeader.eMenu)eventAction.intParam);
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockObjective:
					// eventAction.stringParams[0] is Objective Id
					if (_gameState.progressionState.objectivesInProgress.Find(x => x.id == eventAction.stringParams[0]) == null && !_gameState.progressionState.completedObjectives.Contains(eventAction.stringParams[0]))
					{
						_objectivesManager.UnlockObjective(eventAction.stringParams[0]);
					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockBiome:
					_gameState.progressionState.unlockedBiomes |= (Biome)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockRoomType:
					_gameState.progressionState.unlockedRooms |= (RoomType)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.ProgressionUnlock:
					foreach (string progUnlockId in eventAction.stringParams)
					{
						_gameState.progressionState.progressionUnlocks.Complete(progUnlockId);
					}

					EventActionCallback?.Invoke();
					break;

				case eEventType.EntityUnlock:
					foreach (string entId in eventAction.stringParams)
					{
						_gameState.progressionState.UnlockEntity(entId);
					}

					EventActionCallback?.Invoke();
					break;

				case eEventType.CompleteObjective:
					_objectivesManager.CompleteObjective(eventAction.stringParams[0]);
					EventActionCallback?.Invoke();
					break;

				case eEventType.SetPatientBiomeOverride:
					// Sets the biome constraint for the next patient batch; the value is replaced,
					// not combined.
					_gameState.progressionState.nextPatientBatchBiomeConstraint = (Biome)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockObjectiveType:
					_gameState.progressionState.unlockedObjectiveTypes |= (TranspositionObjective.ObjectiveType)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.LockSubMenu:
					_menuHeader.SetSubMenuLock(eventAction.stringParams[0], true);
					_gameState.progressionState.LockSubMenu(eventAction.stringParams[0]);
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockSubMenu:
					_menuHeader.SetSubMenuLock(eventAction.stringParams[0], false);

					// Checked before UnlockSubMenu runs, so the "Unlocked submenu" notification
					// reflects the state prior to this step.
					if(_gameState.progressionState.lockedSubMenus.Contains(eventAction.stringParams[0]))
					{
						//Unlocking new submenu, display New in corresponding menu marks
						Notify("Unlocked submenu", eventAction.stringParams[0]);
					}

					_gameState.progressionState.UnlockSubMenu(eventAction.stringParams[0]);
					EventActionCallback?.Invoke();
					break;

				case eEventType.CompletePatient:
					foreach (string uniquePatientId in eventAction.stringParams)
					{
						// Achievements unlock only the first time an id is added to
						// uniquePatientsDone; ids with no matching case are just recorded.
						if (!_gameState.progressionState.uniquePatientsDone.Contains(uniquePatientId))
						{
							switch (uniquePatientId)
							{
								case "MainStory_Maurel":
									SteamManager.UnlockAchievement("NEVER_GIVE_UP");
									break;
								case "MainStory_SuspiciousOldMan":
									SteamManager.UnlockAchievement("TRUE_TRANSPOSER");
									break;
								case "MainStory_Kerig":
									SteamManager.UnlockAchievement("PEER_PRESSURE");
									break;
								case "MainStory_Leo":
									SteamManager.UnlockAchievement("KIDS_THESE_DAYS");
									break;
								case "BeorgEndgameHaunted":
									SteamManager.UnlockAchievement("DARKNESS_ITSELF");
									break;
								case "StellaII":
									SteamManager.UnlockAchievement("DREAM_BIG");
									break;
								case "SicarIII":
									SteamManager.UnlockAchievement("MERCY_AND_DENIAL");
									break;
							}

							_gameState.progressionState.uniquePatientsDone.Add(uniquePatientId);
						}

					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.ChangeScheduledTimePassBy:
					// Adds intParam, which can be negative, to the days
					// BackFromTranspositionRoutine will pass.
					_gameState.hubState.scheduledTimePass += eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.OverrideAreaMusic:
					// stringParams[0] is the area id and stringParams[1] the music override set on
					// that area's state.
					_gameState.hubState.areaStates[eventAction.stringParams[0]].musicOverride = eventAction.stringParams[1];
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockNeuralActivityEnhanceLevel:
					// Assigned directly rather than raised, so a lower intParam replaces a higher
					// level; UnlockDepth below works the same way.
					_gameState.progressionState.neuralActivityEnhancerLevel = eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.AddGuaranteedAreaEvents:
					// eventAction string params are the GameEvent Ids we wish to favor in the pool of guaranteed events
					foreach (string gEventId in eventAction.stringParams)
					{
						_gameState.progressionState.AddGuaranteedAreaEvent(gEventId);
					}

					EventActionCallback?.Invoke();
					break;

				case eEventType.RemoveGuaranteedAreaEvents:
					// eventAction string params are the GameEvent Ids we no longer wish to favor in the pool of guaranteed events
					foreach (string gEventId in eventAction.stringParams)
					{
						_gameState.progressionState.RemoveGuaranteedAreaEvent(gEventId);
					}

					EventActionCallback?.Invoke();
					break;

				case eEventType.EndgamePopup:
					// The popup request is sent without a callback, so this step finishes at once
					// instead of waiting for the popup.
					CallbackNotify("Endgame announcement popup");
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockDepth:
					_gameState.progressionState.unlockedTranspositionDepth = eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.ForceSpawnInnar:
					_gameState.progressionState.forceSpawnInnar = true;
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockSubBiome:
					_gameState.progressionState.unlockedSubBiomes |= (SubBiome)eventAction.intParam;
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockFusionRecipes:
					foreach (string recipeName in eventAction.stringParams)
					{
						if (!_gameState.progressionState.unlockedFusionRecipes.Contains(recipeName))
						{
							_gameState.progressionState.unlockedFusionRecipes.Add(recipeName);
						}
					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.KillAreaEventsInArea:
					foreach (string areaId in eventAction.stringParams)
					{
						// Clears the current area events of each listed area.
						_gameState.hubState.areaStates[areaId].currentAreaEvents.Clear();
					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.AddSpecificAreaEvent:
					// eventAction.stringParams[0] -> AreaId; eventAction.stringParams[1] -> Event Id
					_areaEventManager.AddAreaEventToSpecificArea(eventAction.stringParams[0], eventAction.stringParams[1]);
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockBroadcastMessage:
					// The list is created on first use when the saved state has none.
					_gameState.progressionState.unlockedBroadcastMessages ??= new List<string>();
					foreach (string message in eventAction.stringParams)
					{
						if (!_gameState.progressionState.unlockedBroadcastMessages.Contains(message))
						{
							_gameState.progressionState.unlockedBroadcastMessages.Add(message);
						}
					}
					EventActionCallback?.Invoke();
					break;

				case eEventType.UnlockAlterationRecipes:
					foreach (string recipeName in eventAction.stringParams)
					{
						if (!_gameState.progressionState.unlockedAlterationRecipes.Contains(recipeName))
						{
							_gameState.progressionState.unlockedAlterationRecipes.Add(recipeName);
						}
					}
					EventActionCallback?.Invoke();
					break;

				// Unhandled action kinds complete immediately so the sequence never stalls on
				// them.
				default:
					EventActionCallback?.Invoke();
					break;
			}

			// Wait for each event action to be resolved before moving on
			yield return new WaitUntil(() => isEventActionFinished);
		}

		// Save resolved event that are not one day events (note that regular time events with "days passed" as their time will not reach this point since they need to be deleted)
		if (!_gameState.progressionState.IsEventSavedAlready(gEvent.Id))
		{
			// Runs only while the event id is not yet saved. Game events are always marked
			// complete, so they notify once; recurrent time events are never marked, so they
			// notify "Game event" each time they resolve.
			Notify("Game event", gEvent.Id);
			if (!isTimeEvent) // game event
			{
				_gameState.progressionState.CompleteEvent(gEvent.Id);
			}
			else if (!((TimeEvent)gEvent).isRecurrent) // this is a periodic time event, do not save if it is recurrent
			{
				_gameState.progressionState.CompleteEvent(gEvent.Id);
			}
		}

		callback?.Invoke();
	}
	#endregion EVENT RESOLUTION

	// Time passage popup
	private void DisplayTimePassagePopup(string day, string events)
	{
		day = day.ToString();

		// TimePassagePopupUp turns true only when Display invokes its callback; the sound plays
		// right away.
		_timePassagePopup.Display(day, events, _gameState, () =>
		{
			TimePassagePopupUp = true;
		});

		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "New day popup", 0, 1);
	}

	public void HideTimePassagePopup()
	{
		// The flag and the popup are cleared first, then the afterNewDayPopup events resolve in a
		// coroutine.
		TimePassagePopupUp = false;
		_timePassagePopup.Hide();
		CoroutineManager.Instance.CallCoroutine(HideTimePassagePopupRoutine());
	}

	private IEnumerator HideTimePassagePopupRoutine()
	{
		bool postTimePassEventsDone = false;
		CoroutineManager.Instance.CallCoroutine(ResolveEvents(TimeEvent.eEventTime.afterNewDayPopup, () =>
		{
			postTimePassEventsDone = true;
		}));

		yield return new WaitUntil(() => postTimePassEventsDone);

		//Last first to avoid instant fadework update check
		if (_gameState.progressionState != null && _gameState.progressionState.hasFinishedFirstMap)
		{
			CallbackNotify(AudioVisualEventOrchestrator.FADE_IN, 0.2f);
		}

		// Update state and save
		_gameState.hubState.scheduledBackFromTranspoEvents = false;
		_gameState.hubState.scheduledTimePass = 0; // reset non persistent -- could be smarter but will do for now
		_gameState.hubState.timeState.UpdateTimeState(_currentDay, _timeEvents);
		_gameState.SaveHubData(true);
		_gameState.SaveCharacterData(true);

		//Save progression data is also called in _gameState.SaveHubData()
		//This ensure that the statistics of the completed event are not saved behind.
		if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Enable frequent saves"))
		{
			_gameState.SaveProgressionData(true);
		}

		// Update objectives
		_objectivesManager.UpdateObjectivesDisplay();
	}

	public int GetDay()
	{
		return _currentDay;
	}

	/// <summary>
	/// Looks up the game event by id. FTUE events that are already completed skip resolution and
	/// invoke callback at once; others run through ResolveEvent as non-time events, so they are
	/// marked complete.
	/// </summary>
	public void ResolveGameEvent(string id, System.Action callback)
	{
		GameEvent gEvent = _gameDataDb.GetGameEventInstance(id);
		if (gEvent.IsFtue && _gameState.progressionState.completedEventIds.Contains(id))
		{
			callback?.Invoke();
			return;
		}

		CoroutineManager.Instance.CallCoroutine(ResolveEvent(gEvent, false, () => ResolveGameEventCallback(callback, gEvent.ForceProgressionSave))); // wait till it is done
	}

	private void ResolveGameEventCallback(System.Action callback, bool forceProgressionSave)
	{
		callback?.Invoke();
		_gameState.SaveProgressionData(forceProgressionSave);
	}
	#endregion EVENT RESOLUTION

	
	#region ICALLBACKSUBJECT
	/// <summary>
	/// Holds a single callback observer; a new Attach replaces the previous one.
	/// </summary>
	public void Attach(ICallbackObserver observer)
	{
		callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer)
	{
		// Clears the observer whatever argument is passed.
		callbackObserver = null;
	}

	/// <summary>
	/// With no observer attached, the request is dropped and callback is not invoked.
	/// </summary>
	public void CallbackNotify(string tag, object subject = null, System.Action callback = null)
	{
		if (callbackObserver == null)
			return;

		callbackObserver.Update(tag, subject, callback);
	}
	#endregion

	#region ISUBJECT
	// observer pattern methods -- uses a function for notification
	public void Attach(IObserver observer)
	{
		//Make sure observer list has been instantiated
		if (observers == null)
			observers = new List<IObserver>();

		// The list is created on first Attach; duplicates are allowed, so an observer attached
		// twice is notified twice.
		observers.Add(observer);
	}

	public void Detach(IObserver observer)
	{
		observers.Remove(observer);
	}

	public void Notify(string tag, object obj = null)
	{
		//Make sure observer list has been instantiated
		if (observers == null)
			return;

		// Observers are notified in the order they were attached.
		foreach (IObserver observer in observers)
		{
			observer.ReceiveNotification(tag, obj);
		}
	}
	#endregion ISUBJECT
	#endregion PUBLIC METHODS
}

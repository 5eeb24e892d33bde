/*
 * Advances area events by a number of passed days: cooldowns count down and lapse, running events
 * lose days and expire onto cooldown, and then, once progression allows, free slots are filled
 * with guaranteed or weight-rolled events. All state lives in the injected GameState: cooldowns in
 * hubState.timeState.areaEventsInCooldown keyed by event id, and running events in each area's
 * currentAreaEvents. Initialize must run before any other method, since all of them read the
 * references it stores. New placements are announced through TimeManager time events and a map
 * menu mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Patterns;

public class AreaEventManager : MonoBehaviour
{
    [SerializeField] private AreaEventWidget _areaEventWidget;
    
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private MenuMark _menuMark;
    private TimeManager _timeManager;
    
    public void Initialize(GameState gameState, GameDataDatabase gameDataDb, MenuMark menuMark, 
        TimeManager timeManager)
    {
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _menuMark = menuMark;
        _timeManager = timeManager;
    }
    
    public void UpdateAreaEvents(int passedDays)
    {
        List<string> eventsToRemove = new();
        
        //Manage cooldowns
        if(!_gameState.hubState.timeState.areaEventsInCooldown.NullOrEmpty())
        {
            // The keys are copied to an array first, so the loop is not enumerating the dictionary
            // it writes to.
            foreach (string eventId in _gameState.hubState.timeState.areaEventsInCooldown.Keys.ToArray())
            {
                // Example: a cooldown of 3 with passedDays 5 becomes -2, so the id is queued and
                // removed after the loop.
                _gameState.hubState.timeState.areaEventsInCooldown[eventId] -= passedDays;
                if (_gameState.hubState.timeState.areaEventsInCooldown[eventId] <= 0)
                    eventsToRemove.Add(eventId);
            }
            foreach (string eventId in eventsToRemove)
            {
                _gameState.hubState.timeState.areaEventsInCooldown.Remove(eventId);
            }
            // The list is cleared so it can be reused for the current events below.
            eventsToRemove.Clear();
        }
        
        //Manage current events
        List<string> currentAreaEvents = new();
        foreach (var areaState in _gameState.hubState.areaStates.Values)
        {
            if (!areaState.currentAreaEvents.NullOrEmpty())
            {
                // Expired ids are only collected here and removed after the loop, so this
                // dictionary is not changed while it is being enumerated.
                foreach (string eventId in areaState.currentAreaEvents.Keys)
                {
                    var eventState = areaState.currentAreaEvents[eventId];
                    eventState.remainingDays -= passedDays;
                    if (eventState.remainingDays <= 0)
                    {
                        // When an event expires it goes on cooldown. Events that are still running
                        // are gathered across all areas into currentAreaEvents, which later sets
                        // the free-slot count and blocks duplicate rolls.
                        eventsToRemove.Add(eventId);
                        
                        // Put on cooldown
                        _gameState.hubState.timeState.SetAreaEventCooldown(_gameDataDb.GetAreaEvent(eventId));
                    }
                    else
                        currentAreaEvents.Add(eventId);
                }
                foreach (string eventId in eventsToRemove)
                {
                    areaState.currentAreaEvents.Remove(eventId);
                }
                eventsToRemove.Clear();
            }
        }
        
        // If tutorial not completed, don't spawn new ones
        if(!_gameState.progressionState.progressionUnlocks.HasCompleted("Area events") ||
            _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"))
            return;
        
        //Generate new ones
        int maximumNewEvents = _gameState.progressionState.metaProgressionStats.maximumSimultaneousAreaEvents - currentAreaEvents.Count;
        // Example: with maximumSimultaneousAreaEvents 3 and one event still running, there are 2
        // attempts.
        if (maximumNewEvents <= 0)
            return;
        
        var areaEvents = _gameDataDb.GetAreaEvents();
        int newEventsOnAreas = 0;
        // Each iteration is one attempt. A failed spawn chance, an empty pool or a missing area
        // still uses up that attempt.
        for (int i = 0; i < maximumNewEvents; i++)
        {
            string rollEventId = "";
            
            //Guaranteed events
            if (!_gameState.progressionState.guaranteedAreaEvents.NullOrEmpty())
            {
                // The first guaranteed id that is not already running is chosen. This path skips
                // the spawn chance, the cooldown and the other availability checks.
                foreach (string guaranteedEventId in _gameState.progressionState.guaranteedAreaEvents)
                {
                    if (!currentAreaEvents.Contains(guaranteedEventId))
                    {
                        rollEventId = guaranteedEventId;
                        break;
                    }
                }
            }
            
            // Area event spawn chance
            if (string.IsNullOrEmpty(rollEventId) && 
                UnityEngine.Random.value <= _gameState.progressionState.metaProgressionStats.areaEventSpawnChance)
            {
                //Available ones
                var availableEvents = areaEvents
                    .Where(areaEvent => IsEventAvailable(areaEvent, currentAreaEvents))
                    .ToDictionary(x => x, x => x.rarityWeight);
                // The pool holds only events that pass IsEventAvailable. When it is empty, this
                // attempt is spent.
                if(availableEvents.NullOrEmpty())
                    continue;
                
                //Roll to see which one will spawns
                var rolledEventId = new RollWeights<AreaEvent>(availableEvents);
                rollEventId = rolledEventId.GetRoll().Id;
            }
            
            if(!string.IsNullOrEmpty(rollEventId))
            {
                // The id is recorded before an area is looked for, so the same event cannot be
                // chosen again in a later attempt even if it finds no area.
                currentAreaEvents.Add(rollEventId);
                AreaEvent areaEvent = _gameDataDb.GetAreaEvent(rollEventId);
                string newAreaId = GetRandomCompatibleArea(areaEvent);

                if (!string.IsNullOrEmpty(newAreaId))
                {
                    newEventsOnAreas++;
                    if(_gameState.hubState.areaStates[newAreaId].currentAreaEvents == null)
                        _gameState.hubState.areaStates[newAreaId].currentAreaEvents = new();
                    // With integer bounds Random.Range excludes its maximum, so the +1 makes
                    // durationRange.y reachable. Example: x=2, y=4 gives 2, 3 or 4 days.
                    _gameState.hubState.areaStates[newAreaId].currentAreaEvents.Add(rollEventId,
                        new(UnityEngine.Random.Range(areaEvent.durationRange.x, areaEvent.durationRange.y + 1)));
                    
                    //Display on time passage menu
                    var area = _gameState.areaMap.Areas[newAreaId];
                    string eventText = Singleton<LocUtility>.Instance.GetLocStringText("timePassagePopup_areaEvent")
                        .Replace("{areaName}", Singleton<LocUtility>.Instance.GetLocStringText(
                                           DescriptionParser.GetNameLocKeyFromArea(area.Name))) + ": " +
                                       Singleton<LocUtility>.Instance.GetLocStringText(areaEvent.name);
                    // The key is built from the area id, so each area gets its own popup entry.
                    _timeManager.AddTimeEvent($"areaEvent_{newAreaId}",
                        TimeEvent.eEventTime.beforeNewDayPopup, 0, false,
                        eventText, null, null, null, null,
                        ReputationLevel.unwelcome, new List<EventAction>(), false);
                }
            }
        }
        
        // The map mark is set only when at least one event was actually placed on an area.
        if (newEventsOnAreas > 0)
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.MAP, true);
    }
    
    public void AddAreaEventToSpecificArea(string eventId, string areaId)
    {
        var areaEvent = _gameDataDb.GetAreaEvent(eventId);
        // Unlike the placement in UpdateAreaEvents, this expects currentAreaEvents to exist
        // already and not to hold eventId. It also skips the cooldown, availability and
        // area-compatibility checks.
        _gameState.hubState.areaStates[areaId].currentAreaEvents.Add(eventId,
            new(UnityEngine.Random.Range(areaEvent.durationRange.x, areaEvent.durationRange.y + 1)));
    }
    
    public void DisplayCurrentAreaEvent()
    {
        AreaState areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        if (areaState.currentAreaEvents.NullOrEmpty())
            _areaEventWidget.Hide();
        else
        {
            // Only the first entry is shown, with its remaining days.
            var firstEvent = areaState.currentAreaEvents.First();
            _areaEventWidget.Display(_gameDataDb.GetAreaEvent(firstEvent.Key), firstEvent.Value.remainingDays);
        }
        
    }
    
    private string GetRandomCompatibleArea(AreaEvent areaEvent)
    {
        // An area is a candidate when it is unlocked and has no running event. If the event
        // restricts areas, the area must also be in its compatibleAreas. No dependencyParams, or a
        // null or empty compatibleAreas list, means every such area qualifies.
        var areaStates = _gameState.hubState.areaStates
            .Where(x =>
            {
                if (_gameState.progressionState.unlockedAreas.Contains(x.Key) &&
                    x.Value.currentAreaEvents.NullOrEmpty())
                {
                    if(areaEvent.dependencyParams != null)
                    {
                        var dependencyParams = areaEvent.dependencyParams;
                        if(dependencyParams != null)
                        {
                            if (dependencyParams.compatibleAreas.NullOrEmpty())
                                return true;
                        }
                        return areaEvent.dependencyParams?.compatibleAreas?.Contains(x.Key) ?? true;
                    }
                    return true;
                }
                return false;
            }).ToList();
        if(areaStates.NullOrEmpty())
            return null;
        // One candidate is picked by GetRandom. An empty candidate list returns null, which
        // callers treat as no area.
        return areaStates.GetRandom().Key;
    }
    
    /// <summary>
    /// Returns false if any required event or objective is not completed, if the event is on
    /// cooldown or already running, if no area currently fits, or if its weight is zero or
    /// negative.
    /// </summary>
    private bool IsEventAvailable(AreaEvent areaEvent, List<string> existingEvents)
    {
        if (areaEvent.dependencyParams != null)
        {
            //Dependency events
            if (!areaEvent.dependencyParams.dependencyEvents.NullOrEmpty())
                foreach (string dependencyEvent in areaEvent.dependencyParams.dependencyEvents)
                {
                    if (!_gameState.progressionState.completedEventIds.Contains(dependencyEvent))
                        return false;
                }
            
            //Dependency objectives
            if (!areaEvent.dependencyParams.dependencyObjectives.NullOrEmpty())
                foreach (string dependencyObjective in areaEvent.dependencyParams.dependencyObjectives)
                {
                    if (!_gameState.progressionState.completedObjectives.Contains(dependencyObjective))
                        return false;
                }
        }
        
        // Event in cooldown
        if (!_gameState.hubState.timeState.areaEventsInCooldown.NullOrEmpty() && _gameState.hubState.timeState.areaEventsInCooldown.ContainsKey(areaEvent.Id))
            return false;
        
        // Event already exists
        if (!existingEvents.NullOrEmpty() && existingEvents.Contains(areaEvent.Id))
            return false;
        
        // Compatible areas not available
        if (string.IsNullOrEmpty(GetRandomCompatibleArea(areaEvent)))
            return false;
        
        //No rarity weight
        if(areaEvent.rarityWeight <= 0)
            return false;
        
        // The area found by GetRandomCompatibleArea above is thrown away here. The actual
        // placement rolls again in UpdateAreaEvents.
        return true;
    }
}

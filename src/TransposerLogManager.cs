/*
 * Holds the runtime tree of transposer log entries: it builds them from the game data database or
 * from saved progression state, links parents and children, and exposes the roots. Entries
 * register research triggers here by type and id, and Notify tells the matching entries that a
 * goal was triggered. The roots' new-info flags are combined into one value that is broadcast only
 * when it changes. Entries with unclaimed research levels are queued, and ClaimRewards grants
 * their goal rewards, which can raise further Notify calls, and then saves. Initialize must run
 * first; Reset undoes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;

public class TransposerLogManager : MonoBehaviour
{
    [SerializeField] private GameDataDatabase _gameDataDatabase;
    
    private GameState _gameState;
    private AffixInterpreter _affixInterpreter;
    private Dictionary<string,TransposerLogEntry> _logEntries;
    public List<TransposerLogEntry> RootEntries { get; private set;} = new List<TransposerLogEntry>();
    /// <summary>
    /// Maps trigger type to trigger id to the entries waiting on that trigger; GetTrigger and
    /// GetTriggerTypeCollection create both levels on demand.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<TransposerLogEntry>>> _unlockTriggersObservers;

    public Action<bool> OnNewInfoAvailableChange;

    /// <summary>
    /// Reused scratch reference; after a lookup it points at a live observer list, not a copy.
    /// </summary>
    private List<TransposerLogEntry> _tmpEntryList = new List<TransposerLogEntry>();
    /// <summary>
    /// Snapshot of the observers being notified, so the loop in Notify is unaffected by changes to
    /// the observer list itself.
    /// </summary>
    private List<TransposerLogEntry> _tmpEntryListToNotify = new List<TransposerLogEntry>();

    private bool _newInfo;
    /// <summary>
    /// Entries whose research levels are not yet claimed; AddNewResearchUnlock keeps duplicates
    /// out.
    /// </summary>
    private List<TransposerLogEntry> _newEntryResearchUnlock = new List<TransposerLogEntry>();
    
    public void Initialize(GameState gameState, AffixInterpreter affixInterpreter)
    {
        // A non-null _logEntries means setup already ran, so repeated calls do nothing until
        // Reset.
        if (_logEntries != null)
        {
            return;
        }
        _unlockTriggersObservers = new Dictionary<string, Dictionary<string, List<TransposerLogEntry>>>();
        _gameState = gameState;
        _affixInterpreter = affixInterpreter;
        // Saved entries take priority, and the saved dictionary itself is used, so the manager and
        // the progression state share one collection.
        if (_gameState.progressionState.transposerLogProgressionState?.tranposerLogEntries != null)
        {
            _logEntries = _gameState.progressionState.transposerLogProgressionState.tranposerLogEntries;
            InitializeLogEntries(false);
            return;
        }
        // With no saved entries, fresh ones are built from the database and stored in a new
        // progression state.
        InitializeLogEntries(true);
    }

    public void Reset()
    {
        if (RootEntries != null && RootEntries.Count > 0)
        {
            foreach (var logEntry in RootEntries)
            {
                // Handlers are detached before RootEntries is cleared, because afterwards the
                // roots can no longer be reached to unsubscribe.
                logEntry.OnNewInfoAvailableChange -= OnRootEntryNewInfoChanged;
            }
        }
        _logEntries?.Clear();
        // Nulling _logEntries lets Initialize run its setup again.
        _logEntries = null;
        _unlockTriggersObservers?.Clear();
        _unlockTriggersObservers = null;
        _newEntryResearchUnlock.Clear();
        _tmpEntryList.Clear();
        RootEntries.Clear();
        _gameState = null;
    }
    
    private void InitializeLogEntries(bool generateDefaultLogs)
    {
        if (generateDefaultLogs)
        {
           _logEntries = new Dictionary<string, TransposerLogEntry>();
           foreach (var logData in _gameDataDatabase.GetAllTransposerLogs().Values)
           {
               TransposerLogEntry entry = new TransposerLogEntry((TransposerLogData)logData.Clone());
               entry.Initialize(this, _gameDataDatabase, _affixInterpreter);
               _logEntries.Add(logData.Id, entry);
           }
           
           _gameState.progressionState.transposerLogProgressionState = new TransposerLogProgressionState();
           // The same dictionary goes into the progression state, so both refer to one set of
           // entries.
           _gameState.progressionState.transposerLogProgressionState.tranposerLogEntries = _logEntries;
        }
        else
        {
            // Saved entries are reconciled with the current database: ids the save lacks are added
            // as fresh entries, and saved ids no longer in the database are dropped.
            Dictionary<string,TransposerLogData> entryData = _gameDataDatabase.GetAllTransposerLogs();
            foreach (var key in entryData.Keys)
            {
                if (!_logEntries.ContainsKey(key))
                {
                    TransposerLogEntry entry = new TransposerLogEntry((TransposerLogData)entryData[key].Clone());
                    _logEntries.Add(entryData[key].Id, entry);
                }
            }

            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            List<string> entriesMarkedForDelete = new List<string>();
            foreach (var key in _logEntries.Keys)
            {
                if (!entryData.ContainsKey(key))
                {
                    entriesMarkedForDelete.Add(key);
                }
            }

            foreach (var key in entriesMarkedForDelete)
            {
                _logEntries.Remove(key);
            }
            
            // Every remaining entry, loaded or new, is initialized once the set is final.
            foreach (var entry in _logEntries)
            {
                entry.Value.Initialize(this, _gameDataDatabase, _affixInterpreter);
            }
        }

        foreach (var entry in _logEntries.Values)
        {
            // An entry with a null or empty parentLogId becomes a root; a parent or child id with
            // no entry resolves to null through GetLogEntryById.
            if (!string.IsNullOrEmpty(entry.Data.parentLogId))
            {
                entry.SetParentEntry(GetLogEntryById(entry.Data.parentLogId));
            }
            else
            {
                RootEntries.Add(entry);
            }
            
            if (entry.Data.childLogId != null && entry.Data.childLogId.Count > 0)
            {
                foreach (string childLogId in entry.Data.childLogId)
                {
                    entry.AddChildEntry(GetLogEntryById(childLogId));
                }
            }
        }

        foreach (var entry in RootEntries)
        {
            // Only roots are observed, because the combined flag is computed from roots alone.
            entry.OnNewInfoAvailableChange += OnRootEntryNewInfoChanged;
        }

        foreach (var entry in _logEntries.Values)
        {
            // Queues unlocked ENTITY entries whose last researched level differs from the current
            // level and that have research data or an initial main reward, so rewards still
            // pending from the save can be claimed.
            if (entry.Data.logType == TransposerLogData.LogType.ENTITY && entry.Unlocked && entry.LastResearchedLevel != entry.CurrentResearchLevel && (entry.Data.researchData != null || (entry.Data.initialUnlock!=null && entry.Data.initialUnlock.mainReward != null)))
            {
                AddNewResearchUnlock(entry);
            }
        }

        // Cached so that OnRootEntryNewInfoChanged can tell when the value changes.
        _newInfo = HasAnyNewInfo();
    }

    public TransposerLogData GetLogDataById(string logId)
    {
        return _gameDataDatabase.GetTransposerLogData(logId);
    }

    public TransposerLogEntry GetLogEntryById(string logId)
    {
        // An unknown id is logged and yields null instead of throwing.
        if (!_logEntries.ContainsKey(logId))
        {
            WLog.Log("TransposerLogManager: no entry found for " + logId, WLog.LogLevel.fundamental);
            return null;
        }
        
        return _logEntries[logId];
    }

    public void OnRootEntryNewInfoChanged(bool newInfoAvailable)
    {
        // The argument is ignored and all roots are checked again; with two roots, the first
        // turning on goes from false to true and raises the event, while the second turning on
        // leaves the value true and raises nothing.
        bool previousNewInfo = _newInfo;
        _newInfo = HasAnyNewInfo();
        if (previousNewInfo != _newInfo)
        {
            OnNewInfoAvailableChange?.Invoke(_newInfo);
        }
    }

    public bool HasAnyNewInfo()
    {
        // True if any root has new info; with no roots the result is false.
        bool newInfo = false;
        foreach (var entry in RootEntries)
        {
            newInfo = newInfo || entry.NewInfoAvailable;
        }

        return newInfo;
    }

    public bool HasNewResearchUnlock()
    {
        return _newEntryResearchUnlock.Count > 0;
    }

    public void AddNewResearchUnlock(TransposerLogEntry entryToUpdate)
    {
        if (!_newEntryResearchUnlock.Contains(entryToUpdate))
        {
            _newEntryResearchUnlock.Add(entryToUpdate);
        }
    }

    public List<TransposerLogEntry> GetEntryWithNewResearchUnlock()
    {
        // The live queue is returned, so callers see it and can change it directly.
        return _newEntryResearchUnlock;
    }

    public void ClaimRewards()
    {
        foreach (var entryWithReward in _newEntryResearchUnlock)
        {
            // Only entries still unlocked with differing levels are paid; the queue is cleared
            // afterwards in every case.
            if (entryWithReward.LastResearchedLevel != entryWithReward.CurrentResearchLevel && entryWithReward.Unlocked)
            {
                if (entryWithReward.LastResearchedLevel == -1 && entryWithReward.CurrentResearchLevel != -1)
                {
                    // Moving away from level -1 pays the initial unlock goal once.
                    ClaimGoalRewards(entryWithReward.Data.initialUnlock);
                }

                if (entryWithReward.Data.researchData != null)
                {
                    // Pays goals from the last researched level up to, but not including, the
                    // current one: last -1 and current 2 pays the initial unlock, then goals[0]
                    // and goals[1]; last 1 and current 3 pays goals[1] and goals[2].
                    for (int i = Mathf.Max(0, entryWithReward.LastResearchedLevel); i < entryWithReward.CurrentResearchLevel; i++)
                    {
                        ClaimGoalRewards(entryWithReward.Data.researchData.goals[i]);
                    }
                }

                entryWithReward.NotifyRewardsClaimed();
            }
        }
       
        _newEntryResearchUnlock.Clear();
        
        // Character and progression data are saved once, after all rewards.
        _gameState.SaveCharacterData(false);
        _gameState.SaveProgressionData(false);
    }

    private void ClaimGoalRewards(ResearchGoalData goalToClaim)
    {
        // A null goal or a null reward list grants nothing.
        if (goalToClaim?.claimableRewards == null)
        {
            return;
        }
        foreach (var reward in goalToClaim.claimableRewards)
        {
            // Only generic item rewards are granted; other reward types are logged as warnings and
            // skipped.
            if (reward.rewardType == ResearchGoalRewardData.RewardType.GENERIC_ITEM)
            {
                switch (reward.rewardItem.ItemType)
                {
                    case GenericItem.eItemType.synapse:
                        ((SynapseItem)reward.rewardItem.GetData()).OverrideId();
                        _gameState.characterState.AddItem((SynapseItem)reward.rewardItem.GetData(), GenericItem.eItemType.synapse);
                        break;
                    case GenericItem.eItemType.skill:
                        _gameState.characterState.AddItem((SkillItem)reward.rewardItem.GetData(), GenericItem.eItemType.skill);
                        break;
                    case GenericItem.eItemType.ankh:
                        _gameState.characterState.AddItem((SimpleItem)reward.rewardItem.GetData(), GenericItem.eItemType.ankh);
                        _gameState.progressionState.playerStateMetadata.CollectAnkhs(reward.rewardItem.GetDataId(), reward.rewardItem.Count);
                        break;
                    case GenericItem.eItemType.gear:
                        ((GearItem)reward.rewardItem.GetData()).OverrideId();
                        _gameState.characterState.AddItem((GearItem)reward.rewardItem.GetData(), GenericItem.eItemType.gear);
                        break;
                    case GenericItem.eItemType.misc:
                        _gameState.characterState.AddItem(reward.rewardItem, GenericItem.eItemType.misc);
                        if (reward.rewardItem.ItemId == "Knowledge shard")
                        {
                            _gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected+= reward.rewardItem.Count;
                        }
                        // The knowledge shard display, if one exists in the scene, is refreshed
                        // from the character state.
                        FindObjectOfType<KnowledgeShardsDisplay>()?.SetKnowledgeShardsTo(_gameState.characterState.knowledgeShards);
                        break;
                    case GenericItem.eItemType.fusionCatalyst:
                        _gameState.characterState.AddItem((SimpleItem)reward.rewardItem.GetData(), GenericItem.eItemType.fusionCatalyst);
                        _gameState.progressionState.playerStateMetadata.CollectCatalysts(reward.rewardItem.GetDataId(), reward.rewardItem.Count);
                        break;
                }
                
                // Each granted item is reported as an obtained item, so it can count toward other
                // entries' research goals.
                Notify("Obtained item", reward.rewardItem);
            }
            else
            {
                WLog.LogWarning("TransposerLog: Claimable reward type not supported", WLog.LogLevel.fundamental);
            }
        }

        
    }

    public void Notify(string triggerType, object subject)
    {
        // Reduces the subject to a trigger id: an item's data id, an entity's shared id when set
        // or else its id, the subject string itself, a patient's id, or an empty string for any
        // other trigger type.
        switch (triggerType)
        {
            case "Obtained item":
                GenericItem item = (GenericItem)subject;
                WLog.Log("TransposerLog: triggering " + triggerType + " / " + item.GetDataId(), WLog.LogLevel.verbose);
                _tmpEntryList = GetTriggerTypeCollection(GetTrigger((triggerType)), item.GetDataId());
                break;
            case "Entity first encounter":
            case "Entity died":
                TranspositionEntity entity = (TranspositionEntity)subject;
                // Replica entities are ignored and notify nothing.
                if (entity.StatusComponent.ReplicaValue)
                {
                    return;
                }

                
                WLog.Log("TransposerLog: triggering " + triggerType + " / " + entity.Id, WLog.LogLevel.verbose);
                _tmpEntryList = GetTriggerTypeCollection(GetTrigger((triggerType)), string.IsNullOrEmpty(entity.SharedId)? entity.Id : entity.SharedId);
                break;
            case "Died against entity":
            case "Encountered patient":
            case "Game event":
                WLog.Log("TransposerLog: triggering " + triggerType + " / " + (string)subject, WLog.LogLevel.verbose);
                _tmpEntryList = GetTriggerTypeCollection(GetTrigger((triggerType)), (string)subject);
                break;
            case "Successfully transposed patient":
                Patient patient = (Patient)subject;
                
                WLog.Log("TransposerLog: triggering " + triggerType + " / " + patient?.Id, WLog.LogLevel.verbose);
                _tmpEntryList = GetTriggerTypeCollection(GetTrigger(triggerType), patient?.Id);
                break;
            default:
                WLog.Log("TransposerLog: triggering " + triggerType, WLog.LogLevel.verbose);
                _tmpEntryList = GetTriggerTypeCollection(GetTrigger(triggerType), string.Empty);
                break;
        }
        
        // The observers are copied before the loop, so entries that unregister while handling the
        // trigger do not shift the list being walked.
        _tmpEntryListToNotify.AddRange(_tmpEntryList);
        for (int i = 0; i<_tmpEntryListToNotify.Count; i++)
        {
            WLog.Log("Notified entry: "+_tmpEntryListToNotify[i].dataId, WLog.LogLevel.verbose);
            _tmpEntryListToNotify[i].NotifyResearchGoalTriggered(triggerType);
        }
        
        _tmpEntryListToNotify.Clear();
    }

    public void RegisterLogEntryResearchTrigger(TransposerLogEntry entry, ResearchGoalTriggerData trigger)
    {
        WLog.Log("TransposerLog: registering trigger "+trigger.unlockTriggerType+" "+trigger.triggerId+" for "+entry.Data.Id, WLog.LogLevel.verbose);
        // There is no duplicate check, so registering the same entry twice for one trigger makes
        // it notified twice.
        GetTriggerTypeCollection(GetTrigger(trigger.unlockTriggerType), trigger.triggerId).Add(entry);
    }

    public void UnregisterLogEntryResearchTrigger(TransposerLogEntry entry, ResearchGoalTriggerData trigger)
    {
        WLog.Log("TransposerLog: unregistering trigger "+trigger.unlockTriggerType+" for "+entry.Data.Id, WLog.LogLevel.verbose);
        _tmpEntryList = GetTriggerTypeCollection(GetTrigger(trigger.unlockTriggerType), trigger.triggerId);
        if (_tmpEntryList.Contains(entry))
        {
            // List.Remove takes out only the first matching occurrence.
            _tmpEntryList.Remove(entry);
        }
    }

    private Dictionary<string, List<TransposerLogEntry>> GetTrigger(string triggerType)
    {
        // Missing keys are created, so lookups never return null, and even a Notify for an
        // unregistered type leaves an empty entry behind.
        if (!_unlockTriggersObservers.ContainsKey(triggerType))
        {
            _unlockTriggersObservers.Add(triggerType, new Dictionary<string, List<TransposerLogEntry>>());
        }

        return _unlockTriggersObservers[triggerType];
    }

    private List<TransposerLogEntry> GetTriggerTypeCollection(Dictionary<string, List<TransposerLogEntry>> triggerTypeCollection, string triggerId)
    {
        if (!triggerTypeCollection.ContainsKey(triggerId))
        {
            triggerTypeCollection.Add(triggerId, new List<TransposerLogEntry>());
        }

        return triggerTypeCollection[triggerId];
    }
    
    public void Debug_UnlockEverything()
    {
        foreach (var logEntry in _logEntries.Values)
        {
            // Unlocks all research goals of every entry.
            logEntry.UnlockAllResearchGoals();
        }
    }

    public void ReadAll()
    {
        foreach (var logEntry in _logEntries.Values)
        {
            // Clears the new-info flag on every entry.
            logEntry.SetNewInfoAvailable(false);
        }
    }
}

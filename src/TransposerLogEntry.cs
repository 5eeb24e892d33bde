/*
 * Holds one node of the transposer log tree, which can be a category, a subcategory or a leaf
 * entry, and tracks its unlock and research progress. Only the id, the flags and the level
 * counters go to JSON; Initialize rebuilds everything else from the log data and registers with
 * the manager the triggers that can still move the entry forward. The manager then reports trigger
 * events through NotifyResearchGoalTriggered, which counts matches, unlocks the entry or advances
 * its level, swaps the registered triggers, rebuilds the researched ability and tip lists, and
 * raises OnLevelUp. New-info flags bubble up the tree, because AddChildEntry subscribes each
 * parent to its children's flag changes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class TransposerLogEntry
{
    /// <summary>
    /// Set in Initialize from the data's child and parent ids.
    /// </summary>
    public enum TransposerLogEntryType { CATEGORY, SUBCATEGORY, ENTRY }

    /// <summary>
    /// Key for looking up Data when an entry is rebuilt from JSON. Initialize rewrites it from
    /// Data.Id.
    /// </summary>
    public string dataId = string.Empty;
    [JsonIgnore] public TransposerLogEntryType EntryType;
    [JsonIgnore] public TransposerLogData Data {get; private set;}
    [JsonIgnore][field: NonSerialized] public TransposerLogEntry ParentEntry {get; private set;}
    [JsonIgnore][field: NonSerialized] public List<TransposerLogEntry> ChildEntries {get; private set;} = new List<TransposerLogEntry>();
    [JsonIgnore] public System.Collections.Generic.List<ResearchGoalRewardData> ResearchedAbilities;
    [JsonIgnore] public System.Collections.Generic.List<ResearchGoalRewardData> ResearchedTips;
    public bool Unlocked {get; set;}
    public bool NewInfoAvailable {get; set;}
    /// <summary>
    /// A value of -1 marks an entry built from data that has no research level yet. Initialize
    /// raises CurrentResearchLevel to 0 once the entry is unlocked and has research data.
    /// </summary>
    public int LastResearchedLevel {get; private set;} = -1;
    public int CurrentResearchLevel {get; private set;} = -1;
    /// <summary>
    /// While locked, this counts matching events toward the initial unlock; afterwards it counts
    /// them toward the current goal. It is reset to 0 at each step.
    /// </summary>
    public int NextResearchLevelTriggerCount {get; private set;}
    /// <summary>
    /// Raised with the flag on every SetNewInfoAvailable call, even when the value does not change.
    /// </summary>
    [JsonIgnore] public Action<bool> OnNewInfoAvailableChange;
    [JsonIgnore] public Action<TransposerLogEntry> OnLevelUp;

    private TransposerLogManager _transposerLogManager;
    private GameDataDatabase _gameDataDb;
    private AffixInterpreter _affixInterpreter;

    /// <summary>
    /// Builds an entry straight from data, so Initialize skips the id lookup.
    /// </summary>
    public TransposerLogEntry(TransposerLogData data)
    {
        Data = data;
    }

    /// <summary>
    /// Newtonsoft.Json uses this when loading. The parameter names match the property names so
    /// saved values bind to them, and values left out by the ShouldSerialize methods load as these
    /// defaults, for example 0 rather than -1.
    /// </summary>
    [JsonConstructor]
    public TransposerLogEntry(string dataId, bool Unlocked, bool NewInfoAvailable = false, int LastResearchedLevel = 0, int CurrentResearchLevel = 0, int NextResearchLevelTriggerCount = 0)
    {
        this.dataId = dataId;
        this.Unlocked = Unlocked;
        this.NewInfoAvailable = NewInfoAvailable;
        this.CurrentResearchLevel = CurrentResearchLevel;
        this.NextResearchLevelTriggerCount = NextResearchLevelTriggerCount;
        this.LastResearchedLevel = LastResearchedLevel;
    }

    /// <summary>
    /// Must run before any member that reads Data, the manager or the database. It resolves Data,
    /// classifies the node, fixes the level, registers the triggers that can still fire and
    /// rebuilds the reward lists.
    /// </summary>
    public void Initialize(TransposerLogManager transposerLogManager, GameDataDatabase gameDatabaseDb, AffixInterpreter affixInterpreter)
    {
        if(Data == null)
        {
            Data = transposerLogManager.GetLogDataById(dataId);
        }
        dataId = Data.Id;

        _transposerLogManager = transposerLogManager;
        _gameDataDb = gameDatabaseDb;
        _affixInterpreter = affixInterpreter;

        
        // No children makes a leaf; children plus a parent id make a subcategory; otherwise the
        // node is a root category.
        if(Data.childLogId == null || Data.childLogId.Count == 0)
        {
            EntryType = TransposerLogEntryType.ENTRY;
        }
        else if(!string.IsNullOrEmpty(Data.parentLogId))
        {
            EntryType = TransposerLogEntryType.SUBCATEGORY;
        }
        else
        {
            EntryType = TransposerLogEntryType.CATEGORY;
        }

        // With no initial unlock condition the entry is unlocked at once, so after Initialize a
        // locked entry always has initialUnlock set.
        if(Data.initialUnlock == null)
        {
            Unlocked = true;
        }
        else if(!Unlocked)
        {
            _transposerLogManager.RegisterLogEntryResearchTrigger(this, Data.initialUnlock.trigger);
        }
        
        // Clamps a saved level that exceeds the current goal count, and starts an unlocked entry
        // at level 0 at least, so the goal index below stays in range.
        if(Data.researchData != null && CurrentResearchLevel > Data.researchData.goals.Count)
        {
            CurrentResearchLevel = Data.researchData.goals.Count;
        }
        else if(Data.researchData != null && Unlocked && CurrentResearchLevel < 0)
        {
            CurrentResearchLevel = 0;
        }

        // Nothing is registered once every goal is done. The full-unlock trigger is registered
        // even while the entry is locked, so it can finish the log before the initial unlock; the
        // current goal's trigger is registered only once the entry is unlocked.
        if(Data.researchData != null && CurrentResearchLevel != Data.researchData.goals.Count)
        {
            if(Data.researchData.fullUnlockTrigger != null)
            {
                _transposerLogManager.RegisterLogEntryResearchTrigger(this, Data.researchData.fullUnlockTrigger);
            }

            if(Unlocked)
            {
                _transposerLogManager.RegisterLogEntryResearchTrigger(this, Data.researchData.goals[CurrentResearchLevel].trigger);
            }
        }

        FindResearchedAbilities();
        FindResearchedTips();
        InitializeRewardsData();
    }

    /// <summary>
    /// Rebuilds the list from scratch with the initial main reward and the main rewards of goals
    /// below CurrentResearchLevel, keeping those of type SKILL or PASSIVE_EFFECT. Level 2 scans
    /// goals 0 and 1; levels 0 and -1 scan none.
    /// </summary>
    private void FindResearchedAbilities()
    {
        ResearchedAbilities = new List<ResearchGoalRewardData>();

        if(Data.initialUnlock != null && Data.initialUnlock.mainReward != null)
        {
            if(Data.initialUnlock.mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL ||
                Data.initialUnlock.mainReward.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT)
            {
                ResearchedAbilities.Add(Data.initialUnlock.mainReward);
            }
        }

        if(Data.researchData == null)
        {
            return;
        }

        for(int i=0; i<CurrentResearchLevel; i++)
        {
            if(Data.researchData.goals[i].mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL ||
                Data.researchData.goals[i].mainReward.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT)
            {
                ResearchedAbilities.Add(Data.researchData.goals[i].mainReward);
            }
        }
    }

    /// <summary>
    /// Runs the same scan as FindResearchedAbilities but keeps TEXT rewards, leaving out the
    /// generic text reward key.
    /// </summary>
    private void FindResearchedTips()
    {
        ResearchedTips = new List<ResearchGoalRewardData>();

        if(Data.initialUnlock != null && Data.initialUnlock.mainReward != null)
        {
            if(Data.initialUnlock.mainReward.rewardType == ResearchGoalRewardData.RewardType.TEXT && Data.initialUnlock.mainReward.rewardContent != "log_GoalTextRewardGeneric_Reward")
            {
                ResearchedTips.Add(Data.initialUnlock.mainReward);
            }
        }

        if(Data.researchData == null)
        {
            return;
        }

        for(int i=0; i<CurrentResearchLevel; i++)
        {
            if(Data.researchData.goals[i].mainReward.rewardType == ResearchGoalRewardData.RewardType.TEXT && Data.researchData.goals[i].mainReward.rewardContent != "log_GoalTextRewardGeneric_Reward")
            {
                ResearchedTips.Add(Data.researchData.goals[i].mainReward);
            }
        }
    }

    /// <summary>
    /// Prepares the claimable rewards of every goal, including goals not yet reached.
    /// </summary>
    private void InitializeRewardsData()
    {
        if(Data.researchData == null)
        {
            return;
        }

        for(int i=0; i<Data.researchData.goals.Count; i++)
        {
            if(Data.researchData.goals[i].claimableRewards != null)
            {
                foreach(ResearchGoalRewardData rewardData in Data.researchData.goals[i].claimableRewards)
                {
                    rewardData.InitializeData(_gameDataDb, _affixInterpreter);
                }
            }
        }
    }

    /// <summary>
    /// Newtonsoft.Json finds this by its ShouldSerialize prefix plus the property name. A locked
    /// entry saves no flag, and the flag loads as false.
    /// </summary>
    public bool ShouldSerializeNewInfoAvailable()
    {
        ///Always serialize if the log is unlocked
        return Unlocked; 
    }

    /// <summary>
    /// Reads Data, so it works only after Initialize. When the value is skipped, it loads as 0.
    /// </summary>
    public bool ShouldSerializeCurrentResearchLevel()
    {
        ///Always serialize if the log has research goals
        return Unlocked && (Data.researchData != null || (Data.initialUnlock != null && Data.initialUnlock.mainReward != null)); 
    }

    public bool ShouldSerializeNextResearchLevelTriggerCount()
    {
        ///Always serialize if the log has research goals
        return Unlocked && Data.researchData != null; 
    }

    /// <summary>
    /// A null parent is ignored, so an assigned parent can't be cleared through this method.
    /// </summary>
    public void SetParentEntry(TransposerLogEntry parent)
    {
        if(parent != null)
        {
            ParentEntry = parent;
        }
    }


    /// <summary>
    /// Subscribes this parent to the child's flag changes. Adding the same child twice lists and
    /// subscribes it twice.
    /// </summary>
    public void AddChildEntry(TransposerLogEntry child)
    {
        if(child != null)
        {
            ChildEntries.Add(child);
            child.OnNewInfoAvailableChange += OnChildEntryInfoAvailableChanged;
        }
    }

    /// <summary>
    /// Returns true when parentEntry is any ancestor, walking ParentEntry upward without checking
    /// the entry itself. Null returns true, because the walk stops at the root, whose parent is
    /// null.
    /// </summary>
    public bool HasEntryAsParent(TransposerLogEntry parentEntry)
    {
        if(ParentEntry == parentEntry)
        {
            return true;
        }
        else if(ParentEntry == null && parentEntry != null)
        {
            return false;
        }

        return ParentEntry.HasEntryAsParent(parentEntry);
    }



    /// <summary>
    /// Follows ParentEntry up to the top-level entry, or returns itself if it has no parent.
    /// </summary>
    public TransposerLogEntry Root()
    {
        if(ParentEntry == null)
        {
            return this;
        }

        return ParentEntry.Root();
    }
    

    /// <summary>
    /// Jumps straight to full research. It first unregisters whichever triggers are live: the
    /// initial unlock trigger if the entry is locked, otherwise the current goal's trigger, plus
    /// the full-unlock trigger while goals remain. It does not set NewInfoAvailable.
    /// </summary>
    public void UnlockAllResearchGoals()
    {
        if(!Unlocked)
        {
            if(Data.initialUnlock != null)
            {
                _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.initialUnlock.trigger);
            }
            else
            {
                WLog.LogWarning("A locked transposer log entry (" + Data.titleName + ") has no unlock trigger", WLog.LogLevel.fundamental);
            }

            Unlocked = true;
        }
        else if(Data.researchData != null && CurrentResearchLevel < Data.researchData.goals.Count)
        {
            _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.researchData.goals[CurrentResearchLevel].trigger);
        }


        if(Data.researchData != null && Data.researchData.fullUnlockTrigger != null && CurrentResearchLevel < Data.researchData.goals.Count)
        {
            _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.researchData.fullUnlockTrigger);
        }

        if(Data.researchData != null)
        {
            CurrentResearchLevel = Data.researchData.goals.Count;
        }

        FindResearchedAbilities();
        FindResearchedTips();
        OnLevelUp?.Invoke(this);
    }


    /// <summary>
    /// Checks the full-unlock trigger first, then the initial unlock while the entry is locked,
    /// then the current research goal. The first two checks return early when they apply.
    /// </summary>
    public void NotifyResearchGoalTriggered(string unlockTriggerType)
    {
        WLog.Log("TransposerLog: goal " + unlockTriggerType + " triggering for " + Data.Id, WLog.LogLevel.fundamental);

        if(Data.researchData != null && CurrentResearchLevel != Data.researchData.goals.Count)
        {
            if(Data.researchData.fullUnlockTrigger != null && Data.researchData.fullUnlockTrigger.unlockTriggerType == unlockTriggerType)
            {
                UnlockAllResearchGoals();

                if(Data.logType == TransposerLogData.LogType.ENTITY)
                {
                    _transposerLogManager.AddNewResearchUnlock(this);
                }

                return;
            }
        }

        if(!Unlocked)
        {
            WLog.Log(string.Format("Unlock: {0}",Unlocked), WLog.LogLevel.fundamental);
            // Counts only exact type matches. The unlock fires when the count equals
            // triggeredTimeToComplete, for example on the third match when the value is 3.
            if(Data.initialUnlock.trigger.unlockTriggerType == unlockTriggerType)
            {
                WLog.Log(string.Format("Data.initialUnlock.trigger.unlockTriggerType == unlockTriggerType: {0}",Data.initialUnlock.trigger.unlockTriggerType == unlockTriggerType), WLog.LogLevel.fundamental);
                NextResearchLevelTriggerCount++;

                if(Data.initialUnlock.trigger.triggeredTimeToComplete == NextResearchLevelTriggerCount)
                {
                    WLog.Log("TransposerLog: unlocking log " + Data.Id, WLog.LogLevel.fundamental);
                    Unlocked = true;
                    SetNewInfoAvailable(true);

                    if(Data.logType == TransposerLogData.LogType.ENTITY && Data.initialUnlock.mainReward != null || (Data.initialUnlock.claimableRewards != null && Data.initialUnlock.claimableRewards.Count > 0))
                    {
                        _transposerLogManager.AddNewResearchUnlock(this);
                    }

                    _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.initialUnlock.trigger);
                    // Research starts at level 0 with a fresh count, so the initial unlock's count
                    // does not carry into the first goal.
                    CurrentResearchLevel = 0;
                    NextResearchLevelTriggerCount = 0;

                    FindResearchedAbilities();
                    FindResearchedTips();
                    OnLevelUp?.Invoke(this);

                    if(Data.researchData != null) //Newly registering next research goal here (if this has research goals) because they won't be re-registered during initialization since they are locked at first
                    {
                        _transposerLogManager.RegisterLogEntryResearchTrigger(this, Data.researchData.goals[CurrentResearchLevel].trigger);
                    }
                }

                return;
            }
        }

        if(Data.researchData == null)
        {
            return;
        }

        // A matching event advances the current goal's counter.
        if(Data.researchData.goals[CurrentResearchLevel].trigger.unlockTriggerType == unlockTriggerType)
        {
            NextResearchLevelTriggerCount++;
        }

        // Completing goal i unregisters its trigger, moves to i+1 and registers that goal's
        // trigger; past the last goal, the full-unlock trigger is dropped instead. With 3 goals,
        // completing index 2 leaves the level at 3, the fully researched value.
        if(NextResearchLevelTriggerCount == Data.researchData.goals[CurrentResearchLevel].trigger.triggeredTimeToComplete)
        {
            SetNewInfoAvailable(true);

            if(Data.logType == TransposerLogData.LogType.ENTITY)
            {
                _transposerLogManager.AddNewResearchUnlock(this);
            }

            _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.researchData.goals[CurrentResearchLevel].trigger);
            NextResearchLevelTriggerCount = 0;
            CurrentResearchLevel++;

            FindResearchedAbilities();
            FindResearchedTips();
            OnLevelUp?.Invoke(this);


            if(CurrentResearchLevel < Data.researchData.goals.Count)
            {
                _transposerLogManager.RegisterLogEntryResearchTrigger(this, Data.researchData.goals[CurrentResearchLevel].trigger);
            }
            else // Fully unlocked log
            {
                if(Data.researchData.fullUnlockTrigger != null)
                {
                    _transposerLogManager.UnregisterLogEntryResearchTrigger(this, Data.researchData.fullUnlockTrigger);
                }
            }
        }
    }

    /// <summary>
    /// Records the current level as the last one whose rewards were claimed.
    /// </summary>
    public void NotifyRewardsClaimed()
    {
        LastResearchedLevel = CurrentResearchLevel;
    }

    public void SetNewInfoAvailable(bool active)
    {
        NewInfoAvailable = active;
        OnNewInfoAvailableChange?.Invoke(active);
    }


    /// <summary>
    /// Ignores its argument and recomputes the OR over all children, so the parent stays flagged
    /// while any child is flagged. It raises its own event only when its flag changes.
    /// </summary>
    public void OnChildEntryInfoAvailableChanged(bool active)
    {
        bool parentActive = false;

        foreach(TransposerLogEntry child in ChildEntries)
        {
            parentActive = parentActive || child.NewInfoAvailable;
        }

        if(parentActive != NewInfoAvailable)
        {
            SetNewInfoAvailable(parentActive);
        }
    }
}

/*
 * Serializable data model for transposer log entries. A log links to a parent and children by Id,
 * and entity logs can carry an initial unlock plus research goals. Each goal has a trigger, a main
 * reward and claimable rewards. Newtonsoft.Json builds each type through the constructor marked
 * JsonConstructor, matching parameter names to JSON properties.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Utility;

[System.Serializable]
public class TransposerLogData : IGameData
{
    /// <summary>
    /// New logs default to BASE; the bulk operations only handle ENTITY logs.
    /// </summary>
    public LogType logType = LogType.BASE;
    public string titleName = string.Empty;
    public List<string> childLogId;
    public string parentLogId = string.Empty;
    public SpriteReference mosaicIcon = null;
    public SpriteReference backgroundSprite = null;
    public string baseTextLog = string.Empty;
    public ResearchData researchData;
    public ResearchGoalData initialUnlock;

    public string Id { get; set; }

    /// <summary>
    /// Parameterless constructor used by Clone, which fills in the fields itself.
    /// </summary>
    public TransposerLogData() { }

    [Newtonsoft.Json.JsonConstructor]
    public TransposerLogData(string id, LogType logType, string titleName, string parentLogId, List<string> childLogId, SpriteReference mosaicIcon, SpriteReference backgroundSprite, string baseTextLog,
        ResearchData researchData, ResearchGoalData initialUnlock)
    {
        this.Id = id;
        this.logType = logType;
        this.titleName = titleName;
        this.childLogId = childLogId;
        this.parentLogId = parentLogId;
        this.mosaicIcon = mosaicIcon;
        this.backgroundSprite = backgroundSprite;
        this.baseTextLog = baseTextLog;
        this.researchData = researchData;
        this.initialUnlock = initialUnlock;
    }

    public enum LogType
    {
        BASE,
        ENTITY,
        TOOLTIP
    }

    /// <summary>
    /// Sprite placement data. The vectors are stored as SerializableVector2, converted by explicit
    /// cast both in the field defaults and in the constructor, and all three default to zero.
    /// </summary>
    [System.Serializable]
    public class SpriteReference
    {
        public SpriteType type;
        public string id = string.Empty;
        public SerializableVector2 offset = (SerializableVector2)Vector2.zero;
        public SerializableVector2 size = (SerializableVector2)Vector2.zero;
        public SerializableVector2 scale = (SerializableVector2)Vector2.zero;

        public SpriteReference() { }

        [Newtonsoft.Json.JsonConstructor]
        public SpriteReference(string id, SpriteType type, Vector2 offset, Vector2 size, Vector2 scale)
        {
            this.id = id;
            this.type = type;
            this.offset = (SerializableVector2)offset;
            this.size = (SerializableVector2)size;
            this.scale = (SerializableVector2)scale;
        }
    }
    public enum SpriteType
    {
        NONE,
        ENTITY_PORTRAIT,
        UNIQUE_PATIENT_PORTRAIT,
        AREA,
        CHARACTER_SPRITE
    }

    /// <summary>
    /// Copies the scalar fields and gives the clone its own childLogId list. mosaicIcon,
    /// backgroundSprite, researchData and initialUnlock are shared references, so editing goals
    /// through the clone also changes the original.
    /// </summary>
    public virtual IGameData Clone()
    {
        var clone = new TransposerLogData();

        clone.Id = this.Id;
        clone.logType = this.logType;
        clone.titleName = this.titleName;
        clone.parentLogId = this.parentLogId;

        // A null child list stays null in the clone rather than becoming empty.
        if (this.childLogId == null)
        {
            clone.childLogId = null;
        }
        else
        {
            clone.childLogId = new List<string>();
            clone.childLogId.AddRange(this.childLogId);
        }

        clone.mosaicIcon = this.mosaicIcon;
        clone.backgroundSprite = this.backgroundSprite;
        clone.baseTextLog = this.baseTextLog;
        clone.researchData = this.researchData;
        clone.initialUnlock = this.initialUnlock;

        return clone;
    }
}

[System.Serializable]
public class ResearchData
{
    /// <summary>
    /// Order matters: the bulk operations pick the midpoint and the final goal by their position in
    /// this list.
    /// </summary>
    public List<ResearchGoalData> goals;
    public ResearchGoalTriggerData fullUnlockTrigger;

    [Newtonsoft.Json.JsonConstructor]
    public ResearchData(List<ResearchGoalData> goals, ResearchGoalTriggerData fullUnlockTrigger)
    {
        this.goals = goals;
        this.fullUnlockTrigger = fullUnlockTrigger;
    }
}

[System.Serializable]
public class ResearchGoalData
{
    public string goalName = string.Empty;
    public ResearchGoalTriggerData trigger;
    /// <summary>
    /// The bulk operations check mainReward for SKILL and set it to TEXT on the last goal; item
    /// rewards are appended to claimableRewards.
    /// </summary>
    public ResearchGoalRewardData mainReward;
    public List<ResearchGoalRewardData> claimableRewards;


    [Newtonsoft.Json.JsonConstructor]
    public ResearchGoalData(string goalName, ResearchGoalTriggerData trigger, ResearchGoalRewardData mainReward, List<ResearchGoalRewardData> claimableRewards)
    {
        this.goalName = goalName;
        this.trigger = trigger;
        this.claimableRewards = claimableRewards;
        this.mainReward = mainReward;
    }
}

[System.Serializable]
public class ResearchGoalTriggerData
{
    public string unlockTriggerType = string.Empty;
    public string triggerId = string.Empty;
    /// <summary>
    /// BulkUpdateResearchGoals overwrites this with its computed trigger count.
    /// </summary>
    public int triggeredTimeToComplete = 1;

    [Newtonsoft.Json.JsonConstructor]
    public ResearchGoalTriggerData(string unlockTriggerType, int triggeredTimeToComplete, string triggerId)
    {
        this.unlockTriggerType = unlockTriggerType;
        this.triggeredTimeToComplete = triggeredTimeToComplete;
        this.triggerId = triggerId;
    }
}

[System.Serializable]
public class ResearchGoalRewardData
{
    public enum RewardType
    {
        TEXT,
        SKILL,
        GENERIC_ITEM,
        GOLD,
        PASSIVE_EFFECT,
    }

    public RewardType rewardType;
    public string rewardContent = string.Empty;
    public GenericItem rewardItem = null;

    [Newtonsoft.Json.JsonConstructor]
    public ResearchGoalRewardData(RewardType rewardType, string rewardContent, GenericItem rewardItem)
    {
        this.rewardType = rewardType;
        this.rewardContent = rewardContent;
        this.rewardItem = rewardItem;
    }

    /// <summary>
    /// Only GENERIC_ITEM rewards restore their item's saved data, and other types return early, so
    /// a GENERIC_ITEM reward needs a non-null rewardItem when this runs.
    /// </summary>
    public void InitializeData(GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        if (rewardType != RewardType.GENERIC_ITEM)
        {
            return;
        }

        rewardItem.RestoreSavedData(gameDataDb, affixInterpreter);
    }
}

/*
 * Bulk maintenance operations that load the transposer log database through GameDataSaveManager,
 * then check or rewrite entity log entries and write the results back. BulkUpdateResearchGoals
 * sorts each entity log into one of the type strings and asks GetResearchData for that type and
 * tier's tuning values. GetResearchGoalData expands those values into per-goal settings, which are
 * applied to the goals in matching order: trigger counts are overwritten and item rewards
 * appended. The skill check and the two rewriting operations need a GameDataDatabase and a
 * GameDataSaveManager in the scene and stop with an error otherwise. The CSV export instead reads
 * its JSON file through JsonSerializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Transposition;

public class TransposerLogBulkOperationManager : MonoBehaviour
{
    /// <summary>
    /// Classification keys set in BulkUpdateResearchGoals and compared in GetResearchData and
    /// GetResearchGoalData; they are only compared with each other and never written into data.
    /// </summary>
    private const string TYPE_BOSS = "Boss";
    private const string TYPE_ELITE = "Elite";
    private const string TYPE_ENEMY_LAME = "Lame";
    private const string TYPE_ENEMY_SMALL = "Small";
    private const string TYPE_ENEMY_MEDIUM = "Medium";
    private const string TYPE_ENEMY_LARGE = "Large";
    private const string TYPE_SPECIAL = "Special";

    /// <summary>
    /// Only applicable if the GenericItems reward we want to add is different from the format already on the entity's log
    /// </summary>
    public bool overrideExistingItemRewards = false;

    /// <summary>
    /// Writes one CSV row per ENTITY log: the Id, then the main reward type name of each research
    /// goal in order, so a log with two goals gives a row like "Id,SKILL,TEXT". Logs without
    /// researchData get a row holding only the Id. It needs no objects in the scene, and
    /// FileMode.Create replaces any earlier export.
    /// </summary>
    public void ExportEntityResearchCsv()
    {
        JsonSerializer jsonSerializer = new JsonSerializer();

        Database<TransposerLogData> originalEntityData = jsonSerializer.DeserializeFromJson<Database<TransposerLogData>>("TransposerLogEntry_database.json", false);

        string data = "";
        foreach (TransposerLogData logData in originalEntityData.GetValues())
        {
            if (logData.logType != TransposerLogData.LogType.ENTITY)
            {
                continue;
            }
            
            data += logData.Id;
            if (logData.researchData != null)
            {
                foreach (var goal in logData.researchData.goals)
                {
                    data += "," + goal.mainReward.rewardType;
                }
            }

            data += "\n";
        }

        StreamWriter writer = new StreamWriter(new FileStream($"Assets/Resources/Data/EntityResearchExport.csv", FileMode.Create, FileAccess.Write));
        writer.Write(data);
        writer.Close();

        Debug.Log("ExportEntityResearchCsv finished");
    }

    /// <summary>
    /// Checks every ENTITY log against the TranspositionEntityData stored under the same key. Each
    /// SKILL main reward, in the initial unlock and in every research goal, must name a skill in
    /// the entity's skills list or its onDeathSkillId. Problems are only logged as warnings;
    /// nothing is changed or saved.
    /// </summary>
    public void BulkRemoveNonExistentSkills()
    {
        GameDataDatabase gameDataDb = FindObjectOfType<GameDataDatabase>();
        GameDataSaveManager gameDataSaveManager = FindObjectOfType<GameDataSaveManager>();
        if (gameDataDb == null || gameDataSaveManager == null)
        {
            Debug.LogError("You must be in playmode to perform this bulk operation, as an initialized GameDataDatabase & GameDataSaveManager is required to create GenericItems");
            return;
        }

        JsonSerializer jsonSerializer = new JsonSerializer();

        Database<TranspositionEntityData> transpoEntityData = gameDataSaveManager.GetDataFromFile<TranspositionEntityData>();
        Database<EntityGroupData> groupedEntityData = gameDataSaveManager.GetDataFromFile<EntityGroupData>();

        Database<TransposerLogData> transposerLogData = gameDataSaveManager.GetDataFromFile<TransposerLogData>();
        foreach (string logId in transposerLogData.DatabaseKeys.value)
        {
            TransposerLogData data = transposerLogData.GetData(logId);
            if (data.logType != TransposerLogData.LogType.ENTITY)
            {
                continue;
            }
            
            TranspositionEntityData entityData = transpoEntityData.GetData(logId);

            // The null-conditional chain sends a missing initialUnlock or mainReward to the next
            // branch instead of throwing, and that branch then warns about it.
            if (data?.initialUnlock?.mainReward?.rewardType == ResearchGoalRewardData.RewardType.SKILL)
            {
                if (!entityData.skills.Contains(data.initialUnlock.mainReward.rewardContent) && entityData.onDeathSkillId != data.initialUnlock.mainReward.rewardContent)
                {
                    Debug.LogWarning($"Missing skill for initial log entry for skill {data.initialUnlock.mainReward.rewardContent} from entity {logId}");
                }
            }
            else if (data?.initialUnlock?.mainReward == null)
            {
                Debug.LogWarning($"Entry {logId} has no intial unlock");
            }

            // Logs without goals are reported and skipped so that the loop below can index the
            // list.
            if (data?.researchData?.goals == null)
            {
                Debug.LogWarning($"Entry {logId} has null research goals");
                continue;
            }

            for (int i = 0; i < data.researchData.goals.Count; i++)
            {
                var goal = data.researchData.goals[i];
                if (goal.mainReward.rewardType == ResearchGoalRewardData.RewardType.SKILL && !entityData.skills.Contains(goal.mainReward.rewardContent) && entityData.onDeathSkillId != goal.mainReward.rewardContent)
                {
                    // i is the goal's position in the list, the same order the CSV export prints.
                    Debug.LogWarning($"Missing skill for log entry {i} for skill {goal.mainReward.rewardContent} from entity {logId}");
                }
            }
        }
    }

    /// <summary>
    /// Rebalances every eligible ENTITY log. Trigger counts are overwritten on each goal and item
    /// rewards from GetResearchGoalData are appended. Once its items are added, the last goal's
    /// main reward type is set to TEXT. The whole log database is saved at the end in a single
    /// write.
    /// </summary>
    public void BulkUpdateResearchGoals()
    {
        GameDataDatabase gameDataDb = FindObjectOfType<GameDataDatabase>();
        GameDataSaveManager gameDataSaveManager = FindObjectOfType<GameDataSaveManager>();
        if (gameDataDb == null || gameDataSaveManager == null)
        {
            Debug.LogError("You must be in playmode to perform this bulk operation, as an initialized GameDataDatabase & GameDataSaveManager is required to create GenericItems");
            return;
        }

        JsonSerializer jsonSerializer = new JsonSerializer();

        Database<TranspositionEntityData> transpoEntityData = gameDataSaveManager.GetDataFromFile<TranspositionEntityData>();
        Database<EntityGroupData> groupedEntityData = gameDataSaveManager.GetDataFromFile<EntityGroupData>();

        Database<TransposerLogData> transposerLogData = gameDataSaveManager.GetDataFromFile<TransposerLogData>();
        foreach (string logId in transposerLogData.DatabaseKeys.value)
        {
            // These InnerGaze checks only log which filter that one entry got past; they change
            // nothing.
            if (logId == "InnerGaze")
            {
                Debug.LogWarning($"{logId} before checks");
            }
            TransposerLogData data = transposerLogData.GetData(logId);
            if (data.logType != TransposerLogData.LogType.ENTITY)
            {
                continue;
            }



            if (logId == "InnerGaze")
            {
                Debug.LogWarning($"{logId} after check 1");
            }

            // Logs with no goals have nothing to tune. This check also means goals is non-empty
            // when the Lame test below runs.
            if (data.researchData == null || data.researchData.goals.NullOrEmpty())
            {
                continue;
            }

            if (logId == "InnerGaze")
            {
                Debug.LogWarning($"{logId} after check 2");
            }
            // Entries under these two parent logs are left untouched.
            if (data.parentLogId == "UniqueEntities" || data.parentLogId == "AllyEntities")
            {
                continue;
            }

            if (logId == "InnerGaze")
            {
                Debug.LogWarning($"{logId} after check 3");
            }

            // The entity record is looked up by the log's Id, so log and entity tables share keys.
            var entityData = transpoEntityData.GetData(data.Id);

            // The first match wins: Boss for an odd tier value, then Elite, Special and Lame, and
            // finally Small, Medium or Large by awareness. Example: a non-elite, ungrouped entity
            // with an even tier, 5 goals and awarenessValue 15 fails the Lame test (5 > 2) and the
            // Small test (15 > 13), so it becomes Medium.
            string entityType;
            if ((int)entityData.tier % 2 != 0)
            {
                entityType = TYPE_BOSS;
            }
            else if (!entityData.isElitePerTier.Values.Where(x => x == true).ToList().NullOrEmpty() ||
                        data.parentLogId == "CrossBiomeEntities")
            {
                // Elite when any per-tier elite flag is true, or when the log sits under
                // CrossBiomeEntities.
                entityType = TYPE_ELITE;
            }
            else if (!groupedEntityData.GetValues().Where(x => x.entityIds.Contains(entityData.Id) && (int)entityData.tier % 2 == 0).ToList().NullOrEmpty())
            {
                // Special when any entity group's entityIds contains this entity's Id.
                entityType = TYPE_SPECIAL;
            }
            else if (data.researchData.goals?.Count <= 2)
            {
                // Reached only with 1 or 2 goals, since logs with empty goal lists were skipped
                // earlier.
                entityType = TYPE_ENEMY_LAME;
            }
            else if (entityData.awarenessValue <= 13)
            {
                // Awareness 13 is still Small and 20 is still Medium; 21 and above falls through
                // to Large.
                entityType = TYPE_ENEMY_SMALL;
            }
            else if (entityData.awarenessValue <= 20)
            {
                entityType = TYPE_ENEMY_MEDIUM;
            }
            else
            {
                entityType = TYPE_ENEMY_LARGE;
            }

            // Null means no tuning row exists for this type and tier. That covers every Special
            // entity, because GetResearchData has no Special branch, and such logs keep their
            // goals unchanged.
            TransposerLogBulkOpEntityResearchData bulkResearchData = GetResearchData(entityData, data.researchData, entityType, gameDataDb);
            if (bulkResearchData == null)
            {
                continue;
            }

            // Returns one entry per goal in the same order, so goalData[i] pairs with goals[i]
            // below.
            List<TransposerLogBulkOpEntityResearchGoalData> goalData = GetResearchGoalData(bulkResearchData, gameDataDb, data.researchData.goals.Count, entityType);


            for (int i = 0; i < data.researchData.goals.Count; i++)
            {
                var goal = data.researchData.goals[i];
                TransposerLogBulkOpEntityResearchGoalData bulkGoalData = goalData[i];

                // Set before the item check, so every goal gets its new count even when it
                // receives no items.
                goal.trigger.triggeredTimeToComplete = bulkGoalData.triggerCount;

                if (bulkGoalData.itemRewards.NullOrEmpty())
                {
                    continue;
                }

                // With the override on, existing claimable rewards are dropped unless their item
                // is of synapse type, and rewards with no item are dropped too. With it off, new
                // items are appended beside the old ones, so running the operation twice adds them
                // twice.
                if (overrideExistingItemRewards && !goal.claimableRewards.NullOrEmpty())
                {
                    for (int j = 0; j < goal.claimableRewards.Count; j++)
                    {
                        if (goal.claimableRewards[j].rewardItem?.ItemType != GenericItem.eItemType.synapse)
                        {
                            goal.claimableRewards.RemoveAt(j);
                            // Steps back after RemoveAt so that the element shifted into slot j is
                            // checked next. Without it, the second of two adjacent removable
                            // entries would be skipped.
                            j -= 1;
                        }
                    }
                }

                // Goals loaded without a claimable list get an empty one here so the appends below
                // have a list to add to.
                if (goal.claimableRewards == null)
                {
                    goal.claimableRewards = new List<ResearchGoalRewardData>();
                }

                foreach (var item in bulkGoalData.itemRewards)
                {
                    // Each item becomes its own GENERIC_ITEM reward with empty rewardContent.
                    goal.claimableRewards.Add(new ResearchGoalRewardData(ResearchGoalRewardData.RewardType.GENERIC_ITEM, "", item));
                }

                // Only the last goal's main reward type changes; its rewardContent is left as it
                // was.
                if (i == data.researchData.goals.Count - 1)
                {
                    goal.mainReward.rewardType = ResearchGoalRewardData.RewardType.TEXT;
                }
            }
        }

        // Saves the full log database, including the entries that were skipped.
        gameDataSaveManager.SaveDataToFile<TransposerLogData>(transposerLogData);
    }

    /// <summary>
    /// For summon logs, those whose Id contains Automaton_ or Totem_, adds a SKILL main reward to
    /// the initial unlock when it has none. The skill id comes from swapping the role suffix for
    /// Cast, so Totem_offense becomes TotemCast. An Id with none of the three suffixes gets an
    /// empty skill id. Existing initial unlock rewards are never replaced.
    /// </summary>
    public void BulkAddInitialUnlockToSummons()
    {
        GameDataDatabase gameDataDb = FindObjectOfType<GameDataDatabase>();
        GameDataSaveManager gameDataSaveManager = FindObjectOfType<GameDataSaveManager>();
        if (gameDataDb == null || gameDataSaveManager == null)
        {
            Debug.LogError("You must be in playmode to perform this bulk operation, as an initialized GameDataDatabase & GameDataSaveManager is required to create GenericItems");
            return;
        }

        JsonSerializer jsonSerializer = new JsonSerializer();

        Database<TranspositionEntityData> transpoEntityData = gameDataSaveManager.GetDataFromFile<TranspositionEntityData>();
        Database<EntityGroupData> groupedEntityData = gameDataSaveManager.GetDataFromFile<EntityGroupData>();

        Database<TransposerLogData> transposerLogData = gameDataSaveManager.GetDataFromFile<TransposerLogData>();
        foreach (string logId in transposerLogData.DatabaseKeys.value)
        {
            if (!logId.Contains("Automaton_") && !logId.Contains("Totem_"))
            {
                continue;
            }

            TransposerLogData data = transposerLogData.GetData(logId);
            if (data.logType != TransposerLogData.LogType.ENTITY)
            {
                continue;
            }

            var entityData = transpoEntityData.GetData(logId);

            if (data.initialUnlock?.mainReward == null)
            {
                string skillId = string.Empty;
                // Suffixes are tested in this order, and Replace swaps every occurrence of the one
                // matched.
                if (logId.Contains("_offense"))
                {
                    skillId = logId.Replace("_offense", "Cast");
                }
                else if (logId.Contains("_mixed"))
                {
                    skillId = logId.Replace("_mixed", "Cast");
                }
                else if (logId.Contains("_defense"))
                {
                    skillId = logId.Replace("_defense", "Cast");
                }

                data.initialUnlock.mainReward = new ResearchGoalRewardData(ResearchGoalRewardData.RewardType.SKILL, skillId, null);
                Debug.LogWarning($"Added initial unlock reward to {logId} - skill {skillId}");
            }
        }

        gameDataSaveManager.SaveDataToFile<TransposerLogData>(transposerLogData);
    }

    #region Auxilliary functions

    /// <summary>
    /// Maps a type string and tier to fixed tuning values, passed by position as shardsCount,
    /// firstGoalShardsCount, triggerCount, firstGoalTriggerCount and countPerTier. For example,
    /// Small at T0 passes triggerCount 80 and firstGoalTriggerCount 10 to the distribution, with
    /// countPerTier 2. Any other combination returns null, including Special and a Boss whose tier
    /// is none of the four listed. Neither item list is supplied, so both stay null.
    /// </summary>
    private TransposerLogBulkOpEntityResearchData GetResearchData(TranspositionEntityData entityData, ResearchData researchData, string entityType, GameDataDatabase gameDataDb)
    {
        // Bosses
        if (entityType == TYPE_BOSS)
        {
            if (entityData.tier == Tier.T0_BOSS)
            {
                // Bosses pass the goal count as triggerCount, but GetResearchGoalData sets every
                // boss goal to 1 trigger regardless.
                return new TransposerLogBulkOpEntityResearchData(100, 10, researchData.goals.Count, 1, 10);
            }
            else if (entityData.tier == Tier.T1_BOSS)
            {
                return new TransposerLogBulkOpEntityResearchData(200, 20, researchData.goals.Count, 1, 20);
            }
            else if (entityData.tier == Tier.T2_BOSS)
            {
                return new TransposerLogBulkOpEntityResearchData(500, 50, researchData.goals.Count, 1, 40);
            }
            else if (entityData.tier == Tier.T3_BOSS)
            {
                return new TransposerLogBulkOpEntityResearchData(1000, 100, researchData.goals.Count, 1, 80);
            }
        }

        // Elites
        if (entityType == TYPE_ELITE)
        {
            if (entityData.tier == Tier.T0)
            {
                // Elites also end up with 1 trigger per goal, so of these rows only countPerTier
                // changes the result.
                return new TransposerLogBulkOpEntityResearchData(50, 5, 20, 2, 8);
            }
            else if (entityData.tier == Tier.T1)
            {
                return new TransposerLogBulkOpEntityResearchData(120, 12, 20, 2, 16);
            }
            else if (entityData.tier == Tier.T2)
            {
                return new TransposerLogBulkOpEntityResearchData(250, 25, 20, 2, 32);
            }
            else if (entityData.tier == Tier.T3)
            {
                return new TransposerLogBulkOpEntityResearchData(500, 50, 20, 2, 50);
            }
        }

        // Enemy - Lame
        if (entityType == TYPE_ENEMY_LAME)
        {
            if (entityData.tier == Tier.T0)
            {
                return new TransposerLogBulkOpEntityResearchData(10, 1, 20, 5, 1);
            }
            else if (entityData.tier == Tier.T1)
            {
                return new TransposerLogBulkOpEntityResearchData(30, 3, 20, 5, 2);
            }
            else if (entityData.tier == Tier.T2)
            {
                return new TransposerLogBulkOpEntityResearchData(70, 7, 20, 5, 4);
            }
            else if (entityData.tier == Tier.T3)
            {
                return new TransposerLogBulkOpEntityResearchData(130, 13, 20, 5, 8);
            }
        }

        // Enemy - Small
        if (entityType == TYPE_ENEMY_SMALL)
        {
            if (entityData.tier == Tier.T0)
            {
                return new TransposerLogBulkOpEntityResearchData(20, 2, 80, 10, 2);
            }
            else if (entityData.tier == Tier.T1)
            {
                return new TransposerLogBulkOpEntityResearchData(50, 5, 80, 10, 4);
            }
            else if (entityData.tier == Tier.T2)
            {
                return new TransposerLogBulkOpEntityResearchData(100, 10, 80, 10, 8);
            }
            else if (entityData.tier == Tier.T3)
            {
                return new TransposerLogBulkOpEntityResearchData(200, 20, 80, 10, 12);
            }
        }

        // Enemy - Medium
        if (entityType == TYPE_ENEMY_MEDIUM)
        {
            if (entityData.tier == Tier.T0)
            {
                return new TransposerLogBulkOpEntityResearchData(30, 3, 50, 5, 3);
            }
            else if (entityData.tier == Tier.T1)
            {
                return new TransposerLogBulkOpEntityResearchData(70, 7, 50, 5, 6);
            }
            else if (entityData.tier == Tier.T2)
            {
                return new TransposerLogBulkOpEntityResearchData(130, 13, 50, 5, 12);
            }
            else if (entityData.tier == Tier.T3)
            {
                return new TransposerLogBulkOpEntityResearchData(300, 30, 50, 5, 18);
            }
        }

        // Enemy - Large
        if (entityType == TYPE_ENEMY_LARGE)
        {
            if (entityData.tier == Tier.T0)
            {
                return new TransposerLogBulkOpEntityResearchData(40, 4, 30, 3, 4);
            }
            else if (entityData.tier == Tier.T1)
            {
                return new TransposerLogBulkOpEntityResearchData(90, 9, 30, 3, 8);
            }
            else if (entityData.tier == Tier.T2)
            {
                return new TransposerLogBulkOpEntityResearchData(160, 16, 30, 3, 12);
            }
            else if (entityData.tier == Tier.T3)
            {
                return new TransposerLogBulkOpEntityResearchData(400, 40, 30, 3, 20);
            }
        }


        return null;
    }

    /// <summary>
    /// Builds the per-goal settings: optional mid and final item lists, trigger counts, and a
    /// Knowledge shard item on every goal. The result has exactly goalCount entries in goal order.
    /// </summary>
    private List<TransposerLogBulkOpEntityResearchGoalData> GetResearchGoalData(TransposerLogBulkOpEntityResearchData bulkResearchData, GameDataDatabase gameDataDb, int goalCount, string entityType)
    {
        var goalData = new List<TransposerLogBulkOpEntityResearchGoalData>();

        // Calculate midway point to add rewards
        int midwayPointIndex = Mathf.CeilToInt((float)goalCount / 2) - 1;

        for (int i = 0; i < goalCount; i++)
        {
            // The default constructor starts with empty lists, which the shard loop below relies
            // on for goals that got no mid or final items.
            TransposerLogBulkOpEntityResearchGoalData data = new TransposerLogBulkOpEntityResearchGoalData();

            if (i == midwayPointIndex && !bulkResearchData.midProgressionItems.NullOrEmpty())
            {
                data.itemRewards = bulkResearchData.midProgressionItems;
            }
            else if (i == goalCount - 1 && !bulkResearchData.finalProgressionItems.NullOrEmpty())
            {
                data.itemRewards = bulkResearchData.finalProgressionItems;
            }

            goalData.Add(data);
        }

        if (entityType == TYPE_BOSS)
        {
            foreach (var item in goalData)
            {
                item.triggerCount = 1;
            }
        }
        else if (entityType == TYPE_ELITE)
        {
            foreach (var item in goalData)
            {
                item.triggerCount = 1;
            }
        }
        else
        {
            // triggerCounts is indexed per goal, so the distribution must return at least
            // goalCount values.
            var triggerCounts = Mitevel.Utility.Utility.IncreasingDistribution(goalCount, bulkResearchData.triggerCount, bulkResearchData.firstGoalTriggerCount);

            for (int i = 0; i < goalCount; i++)
            {
                goalData[i].triggerCount = triggerCounts[i];
            }
        }

        // Add in consistent rewards
        for (int i = 0; i < goalCount; i++)
        {
            // Every goal gets a Knowledge shard item built with countPerTier, placed after any mid
            // or final items already in its list.
            goalData[i].itemRewards.Add(new GenericItem(gameDataDb.GetItemInstance("Knowledge shard"), gameDataDb, bulkResearchData.countPerTier));
        }

        return goalData;

    }


    #endregion
}

/// <summary>
/// Holds one tuning row from GetResearchData. GetResearchGoalData reads its triggerCount,
/// firstGoalTriggerCount, countPerTier and the two item lists.
/// </summary>
public class TransposerLogBulkOpEntityResearchData
{
    public int shardsCount;
    public int firstGoalShardsCount;
    public int triggerCount;
    public int firstGoalTriggerCount;
    public int countPerTier;

    public List<GenericItem> midProgressionItems;
    public List<GenericItem> finalProgressionItems;

    /// <summary>
    /// The parameter order differs from the field order: countPerTier comes fifth, before the
    /// optional item lists, which default to null.
    /// </summary>
    public TransposerLogBulkOpEntityResearchData(int shardsCount, int firstGoalShardsCount, int triggerCount, int firstGoalTriggerCount, int countPerTier, List<GenericItem> midProgressionItems = null, List<GenericItem> finalProgressionItems = null)
    {
        this.shardsCount = shardsCount;
        this.firstGoalShardsCount = firstGoalShardsCount;
        this.triggerCount = triggerCount;
        this.firstGoalTriggerCount = firstGoalTriggerCount;
        this.midProgressionItems = midProgressionItems;
        this.finalProgressionItems = finalProgressionItems;
        this.countPerTier = countPerTier;
    }
}

/// <summary>
/// Per-goal result of GetResearchGoalData, read by index in BulkUpdateResearchGoals.
/// </summary>
public class TransposerLogBulkOpEntityResearchGoalData
{
    // This is directly passed to goal.trigger.triggeredTimeToComplete
    public int triggerCount;

    public List<GenericItem> itemRewards;
    public List<string> uniqueItemRewards;

    public TransposerLogBulkOpEntityResearchGoalData(int triggerCount, List<GenericItem> itemRewards, List<string> uniqueItemRewards)
    {
        this.triggerCount = triggerCount;
        this.itemRewards = itemRewards;
        this.uniqueItemRewards = uniqueItemRewards;
    }

    /// <summary>
    /// The lists start empty rather than null so that rewards can be added without checks.
    /// </summary>
    public TransposerLogBulkOpEntityResearchGoalData()
    {
        triggerCount = 0;
        itemRewards = new List<GenericItem>();
        uniqueItemRewards = new List<string>();
    }
}

/*
 * Holds one reward's contents: concrete items, unique item ids with optional per-position enhance
 * values, one-time-only ids, plain currency, experience and reputation amounts, and a choice
 * count. The player picks items by index into items, and ApplyRewardSelection narrows items to
 * those picks while recording one-time-only ones in the progression state. InitializeData restores
 * saved item data and drops one-time-only items already acquired. InitializeUniqueItemData does
 * the same filtering for unique ids and generates an item for each id that has none in items.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Mitevel.Collections;

[System.Serializable]
public class Reward
{
    /// <summary>
    /// uniqueItemEnhance is read by position against uniqueItemIds, and only when both lists have
    /// the same length.
    /// </summary>
    public List<string> uniqueItemIds;
    public List<int> uniqueItemEnhance;
    
    public List<GenericItem> items;
    /// <summary>
    /// Ids matched against item data ids and unique ids. A match that progState reports as acquired
    /// is dropped during initialization.
    /// </summary>
    public List<string> oneTimeOnlyIds;
    
    public int currency;
    public int experience;
    public int reputation;

    /// <summary>
    /// Lowered during initialization so it never exceeds the number of items plus unique ids that
    /// remain.
    /// </summary>
    public int choiceCount;
    
    public Reward( List<GenericItemData> itemIds, int currency, int experience, int reputation, int choiceCount )
    {
        this.currency = currency;
        this.experience = experience;
        this.reputation = reputation;
        this.choiceCount = choiceCount;

        items = null;
    }

    public Reward( List<GenericItem> items, List<GenericItemData> itemIds, int currency, int experience, int reputation, int choiceCount )
    {
        this.items = items;
        this.currency = currency;
        this.experience = experience;
        this.reputation = reputation;
        this.choiceCount = choiceCount;

        items = null;
    }
    
    /// <summary>
    /// Json.NET uses this overload. It is also the one Clone calls, so every field it sets survives
    /// a clone.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public Reward( List<GenericItem> items, List<string> uniqueItemIds, List<int> uniqueItemEnhance, List<string> oneTimeOnlyIds = null, int currency = 0, int experience = 0, int reputation = 0, int choiceCount = 0 )
    {
        this.items = items;
        this.uniqueItemIds = uniqueItemIds;
        this.uniqueItemEnhance = uniqueItemEnhance;
        this.oneTimeOnlyIds = oneTimeOnlyIds;
        this.currency = currency;
        this.experience = experience;
        this.reputation = reputation;
        this.choiceCount = choiceCount;
    }
    
    public Reward( List<GenericItem> items, int currency = 0, int experience = 0, int reputation = 0, int choiceCount = 0 )
    {
        this.items = items;
        this.currency = currency;
        this.experience = experience;
        this.reputation = reputation;
        this.choiceCount = choiceCount;
    }
    
    /// <summary>
    /// The only constructor that guarantees a non-null items list. InitializeData returns early
    /// when items is null.
    /// </summary>
    public Reward()
    {
        items = new List<GenericItem>();
        currency = 0;
        experience = 0;
        reputation = 0;
        choiceCount = 0;
    }

    /// <summary>
    /// Not serialized, so selections exist only in memory. The entries are positions in items, and
    /// a clone does not receive them.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public List<int> selectedRewardIndexes = null;

    /// <summary>
    /// A repeated index is logged as an error and ignored, so each position appears at most once.
    /// </summary>
    public void SelectRewardIndex(int index)
    {
        if( selectedRewardIndexes == null ) selectedRewardIndexes = new List<int>();
        if( selectedRewardIndexes.Contains(index) )
        {
            WLog.LogError("Assert: reward selection already contains item index " + index, WLog.LogLevel.fundamental );
            return;
        }
        
        selectedRewardIndexes.Add(index);
    }

    public void DeselectRewardIndex(int index)
    {
        if( selectedRewardIndexes == null ) selectedRewardIndexes = new List<int>();
        if( selectedRewardIndexes == null || !selectedRewardIndexes.Contains(index) ) return;    
        
        selectedRewardIndexes.Remove(index);
    }
    
    /// <summary>
    /// Returns null rather than an empty list when nothing is selected. Each index must be a valid
    /// position in items, or the lookup throws.
    /// </summary>
    public List<GenericItem> GetSelectedRewards()
    {
        if( selectedRewardIndexes == null || selectedRewardIndexes.Count == 0 ) return null;
        
        List<GenericItem> selectedItems = new List<GenericItem>();
        foreach( int i in selectedRewardIndexes )
        {
            GenericItem item = items[i];
            selectedItems.Add(item);
        }

        return selectedItems;
    }

    /// <summary>
    /// Replaces items with the selected entries in the order they were picked. Each one whose data
    /// id is listed in oneTimeOnlyIds is recorded in progState, so later initialization of a reward
    /// with the same ids drops it. With no selection, items is left untouched.
    /// </summary>
    public void ApplyRewardSelection(ProgressionState progState)
    {
        if( selectedRewardIndexes == null || selectedRewardIndexes.Count == 0 ) return;
     
        List<GenericItem> selectedItems = new List<GenericItem>();
        foreach( int i in selectedRewardIndexes )
        {
            GenericItem item = items[i];
            if (!oneTimeOnlyIds.NullOrEmpty() && oneTimeOnlyIds.Contains(item.GetDataId()))
            {
                progState.AddOneTimeOnlyReward(item.GetDataId());
            }
            
            selectedItems.Add(item);
        }

        items = selectedItems;
    }

    /// <summary>
    /// Items are copied through their own Clone. The id and enhance lists are copied element by
    /// element into new lists, and null lists stay null.
    /// </summary>
    public Reward Clone()
    {
        List<GenericItem> itemsClone = null;
        if (items != null)
        {
            itemsClone = new List<GenericItem>();
            foreach (GenericItem itemizable in items)
            {
                itemsClone.Add((GenericItem) itemizable.Clone());
            }
        }

        List<string> uniquesIdsClone = null;
        if (uniqueItemIds != null)
        {
            uniquesIdsClone = new List<string>();
            foreach (string uniqueItemId in uniqueItemIds)
            {
                uniquesIdsClone.Add(uniqueItemId);
            }
        }  
        List<int> uniqueEnhancesClone = null;
        if (uniqueItemEnhance != null)
        {
            uniqueEnhancesClone = new List<int>();
            foreach (int uniqueEnhance in uniqueItemEnhance)
            {
                uniqueEnhancesClone.Add(uniqueEnhance);
            }
        }      
        
        List<string> oneTimeOnlyIdsClone = null;
        if (oneTimeOnlyIds != null)
        {
            oneTimeOnlyIdsClone = new List<string>();
            foreach (string oneTimeOnlyId in oneTimeOnlyIds)
            {
                oneTimeOnlyIdsClone.Add(oneTimeOnlyId);
            }
        }      

        return new Reward(
            itemsClone,
            uniquesIdsClone, 
            uniqueEnhancesClone, 
            oneTimeOnlyIdsClone, 
            currency, 
            experience, 
            reputation, 
            choiceCount);
    }

    /// <summary>
    /// Calls RestoreSavedData on every item before the one-time check, so GetDataId is read from
    /// restored items.
    /// </summary>
    public void InitializeData(ProgressionState progState, GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        if (items == null) return;

        foreach (GenericItem item in items)
        {
            item.RestoreSavedData(gameDataDb, affixInterpreter);
        }

        if (!oneTimeOnlyIds.NullOrEmpty())
        {
            List<GenericItem> itemsToRemove = items
                .Where(x => oneTimeOnlyIds.Contains(x.GetDataId()) && progState.HasAcquiredOneTimeOnlyReward(x.GetDataId()))
                .ToList();
            if (!itemsToRemove.NullOrEmpty())
            {
                foreach (GenericItem itemToRemove in itemsToRemove)
                {
                    items.Remove(itemToRemove);
                }

                // Example: 3 items and 2 unique ids with choiceCount 5; removing one acquired item
                // gives a maximum of 4, so choiceCount becomes 4.
                int maxUniqueChoices = items.Count + (uniqueItemIds?.Count ?? 0);
                if (choiceCount > maxUniqueChoices)
                {
                    choiceCount = maxUniqueChoices;
                }
            }
        }
    }

    /// <summary>
    /// Mutates uniqueItemIds and items in place. Acquired one-time ids are removed first, then each
    /// remaining id gets a generated item unless items already holds one with that unique id, so
    /// repeated calls do not add duplicates.
    /// </summary>
    public void InitializeUniqueItemData(ProgressionState progState, GameDataDatabase gameDataDatabase, AffixInterpreter affixInterpreter, ProceduralGenerationScriptableObject procGenSo)
    {
        if (uniqueItemIds == null) return;

        if (items == null)
        {
            items = new List<GenericItem>();
        }
        
        // remove unique already acquired
        if (!oneTimeOnlyIds.NullOrEmpty())
        {
            List<string> uniqueItemIdsToRemove = uniqueItemIds
                .Where(x => oneTimeOnlyIds.Contains(x) && progState.HasAcquiredOneTimeOnlyReward(x))
                .ToList();
            if (!uniqueItemIdsToRemove.NullOrEmpty())
            {
                foreach (string uniqueItemIdToRemove in uniqueItemIdsToRemove)
                {
                    uniqueItemIds.Remove(uniqueItemIdToRemove);
                }

                int maxChoices = items.Count + uniqueItemIds.Count;
                if (choiceCount > maxChoices)
                {
                    choiceCount = maxChoices;
                }
            }
        }
        
        for (int i = 0; i < uniqueItemIds.Count; i++)
        {
            string uniqueItemId = uniqueItemIds[i];
            // Matches on GetUniqueItemId, so an item generated by an earlier call, or restored
            // from a save, counts as present.
            if (items.Find(x => x.GetUniqueItemId() == uniqueItemId) == null)
            {
                UniqueItemData uniqueItemData = gameDataDatabase.GetUniqueItemDataInstance(uniqueItemId);
                // Each missing unique item gets its own random tier difficulty from the T4
                // reference.
                int tierDifficulty = procGenSo.GetRandomTierDifficulty(Tier.T4);
                
                List<GenericItem> uniqueItem = null;
                if (uniqueItemData.BaseItemType == UniqueItemData.EBaseItemType.GEAR)
                {
                    // The enhance value comes from the same position only when the two lists have
                    // equal length. Example: 3 ids with 2 enhance values gives 0 for every item.
                    int uniqueItemEnhanceAmount = uniqueItemEnhance?.Count != uniqueItemIds.Count ? 0 : uniqueItemEnhance[i];
                    uniqueItem = procGenSo.GenerateItemRewards(
                        procGenSo.GetTier(tierDifficulty), tierDifficulty, 1, 
                        GenericItem.eItemType.gear, 
                        -1, 
                        uniqueItemEnhanceAmount, 0, null, 
                        null,
                        new List<ConstrainedItemGenerationParams>{new ConstrainedItemGenerationParams(GenericItem.eItemType.gear, uniqueItemData.BaseItemId, 0, uniqueItemEnhanceAmount)},
                        false, false, -1,
                        uniqueItemId);
                    var gear = (Gear) uniqueItem[0].GetItemizable();
                }
                else if (uniqueItemData.BaseItemType == UniqueItemData.EBaseItemType.SYNAPSE)
                {
                    uniqueItem = procGenSo.GenerateItemRewards(procGenSo.GetTier(tierDifficulty), tierDifficulty, 1, 
                        GenericItem.eItemType.synapse, -1, 0, 0, null, 
                        null,
                        new List<ConstrainedItemGenerationParams>{new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, uniqueItemData.BaseItemId, 0, -1)},
                        false, false, -1,
                        uniqueItemId);
                }
                else
                {
                    // Unsupported base types are logged and skipped, so that id gets no item.
                    WLog.LogError("Assert: unique item type not supported: " + uniqueItemData.BaseItemType, WLog.LogLevel.fundamental);
                    continue;
                }
                
                // The generated item is restored first and then has the unique data applied,
                // before it joins items.
                uniqueItem[0].RestoreSavedData(gameDataDatabase, affixInterpreter);
                uniqueItemData.ApplyUniqueData(uniqueItem[0], gameDataDatabase, affixInterpreter);
                items.Add(uniqueItem[0]);
            }
        }
    }
}

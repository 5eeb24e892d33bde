/*
 * Sorts synapse items by one of several inventory modes, either reordering a list the caller
 * passes in or replacing the state's own ItemList. Each mode builds a new list with LINQ ordering.
 * LINQ OrderBy is stable, so items with equal keys keep their earlier relative order. After the
 * instance sort replaces ItemList, it rebuilds the item dictionary and records the chosen mode,
 * which keeps both in step with the list. Json.NET uses one constructor when loading saved state,
 * and the other creates a fresh empty inventory.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

/// <summary>
/// Backing data structure for SynapseInventory
/// </summary>
[Serializable]
public class SynapseInventoryState : InventoryState<SynapseItem>
{

    /// <summary>
    /// Hides the base static sort and rewrites the contents of the given list rather than returning
    /// a new one, so every holder of that list sees the new order.
    /// </summary>
    public static new void SortBy(InventorySortingMode sortMode, List<SynapseItem> synapseItems)
    {
        List<SynapseItem> originalItems = synapseItems;

        switch (sortMode)
        {
            case InventorySortingMode.Default:
            case InventorySortingMode.Tags:
                synapseItems = synapseItems
                    .OrderBy(x => x.StoredData.SynapseTags)
                    .ToList();
                break;
            case InventorySortingMode.Name:
                synapseItems = synapseItems
                    .OrderBy(x => x.GetDataName())
                    .ToList();
                break;
            // A descending sort on a bool puts unique items (true) ahead of the rest, and higher
            // quality comes first within each group.
            case InventorySortingMode.Quality:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.IsUnique())
                    .ThenByDescending(x => x.GetQuality())
                    .ToList();
                break;
            case InventorySortingMode.Value:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.GetValue())
                    .ToList();
                break;
            case InventorySortingMode.InUse:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.GetIsUsed())
                    .ToList();
                break;
            case InventorySortingMode.Tier:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.StoredData.Tier)
                    .ToList();
                break;
            case InventorySortingMode.EffectSlotNumber:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.StoredData.EffectSlotNumber)
                    .ToList();
                break;
            case InventorySortingMode.SynapseRange:
                synapseItems = synapseItems
                    .OrderByDescending(x => x.StoredData.Range)
                    .ToList();
                break;
            // Cooldown and both costs sort ascending so the cheapest or fastest synapse comes
            // first, unlike the descending numeric modes above.
            case InventorySortingMode.SynapseCD:
                synapseItems = synapseItems
                    .OrderBy(x => x.StoredData.Cooldown)
                    .ToList();
                break;
            case InventorySortingMode.SynapseAPCost:
                synapseItems = synapseItems
                    .OrderBy(x => x.StoredData.InstantCost)
                    .ToList();
                break;
            case InventorySortingMode.SynapseDisciplineCost:
                synapseItems = synapseItems
                    .OrderBy(x => x.StoredData.Cost)
                    .ToList();
                break;
        }

        // The local parameter now points to a sorted copy, so copying it back into the original
        // instance is what makes the sort visible to the caller. When no case matched, such as for
        // ItemType, the references are still equal and the list is left as it was.
        if (!ReferenceEquals(originalItems, synapseItems))
        {
            originalItems.Clear();
            originalItems.AddRange(synapseItems);
        }
    }

    /// <summary>
    /// Reorders this state's ItemList, rebuilds the dictionary from it and stores the mode as an
    /// int in SortMode.
    /// </summary>
    public override void SortBy(InventorySortingMode sortMode)
    {
        switch (sortMode)
        {
            case InventorySortingMode.Default:
            case InventorySortingMode.Tags:
                ItemList = ItemList
                    .OrderBy(x => x.StoredData.SynapseTags)
                    .ToList();
                break;
            case InventorySortingMode.Name:
                ItemList = ItemList
                    .OrderBy(x => x.GetDataName())
                    .ToList();
                break;
            case InventorySortingMode.Quality:
                ItemList = ItemList
                    .OrderByDescending(x => x.IsUnique())
                    .ThenByDescending(x => x.GetQuality())
                    .ToList();
                break;
            case InventorySortingMode.Value:
                ItemList = ItemList
                    .OrderByDescending(x => x.GetValue())
                    .ToList();
                break;
            case InventorySortingMode.ItemType:
                // Returning here skips both the dictionary rebuild and the SortMode update, so the
                // previously recorded mode stays.
                return; //Do Nothing
            case InventorySortingMode.InUse:
                ItemList = ItemList
                    .OrderByDescending(x => x.GetIsUsed())
                    .ToList();
                break;
            case InventorySortingMode.Tier:
                // Unlike the static sort, Tier is read through GetItemizable and falls back to 0
                // for a null item or itemizable, so those items sort after any item with a
                // positive tier.
                ItemList = ItemList
                    .OrderByDescending(x => x?.GetItemizable()?.Tier ?? 0)
                    .ToList();
                break;
            case InventorySortingMode.EffectSlotNumber:
                ItemList = ItemList
                    .OrderByDescending(x => x.StoredData.EffectSlotNumber)
                    .ToList();
                break;
            case InventorySortingMode.SynapseRange:
                ItemList = ItemList
                    .OrderByDescending(x => x.StoredData.Range)
                    .ToList();
                break;
            case InventorySortingMode.SynapseCD:
                ItemList = ItemList
                    .OrderBy(x => x.StoredData.Cooldown)
                    .ToList();
                break;
            case InventorySortingMode.SynapseAPCost:
                ItemList = ItemList
                    .OrderBy(x => x.StoredData.InstantCost)
                    .ToList();
                break;
            case InventorySortingMode.SynapseDisciplineCost:
                ItemList = ItemList
                    .OrderBy(x => x.StoredData.Cost)
                    .ToList();
                break;
        }

        // Must run after ItemList is replaced, so the dictionary is rebuilt from the sorted list
        // rather than the one it replaced.
        UpdateItemDictionary();
        SortMode = (int)sortMode;
    }

    /// <summary>
    /// Json.NET calls this when deserializing and matches parameters to JSON properties by name,
    /// and the list and filter value are handed to the base constructor.
    /// </summary>
    [JsonConstructor]
    public SynapseInventoryState(int nextId, List<SynapseItem> ItemList, int FilterParameter)
        : base(ItemList, FilterParameter)
    {
    }

    public SynapseInventoryState()
    {

    }
}

/*
 * Generic inventory that keeps a serialized, ordered item list plus a lookup by ItemId rebuilt
 * from that list. Adding an id already present grows the stored entry's Count, and removing takes
 * one unit or the whole entry. Sorting replaces the list and rebuilds the lookup. Subclasses hook
 * into every add through InternalAddItemLogic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Transposition;
using Newtonsoft.Json;
using UnityEngine;
using FMODUnity;

[Serializable]
public class InventoryState<T> where T : IItem, new()
{
  public List<T> ItemList { get; protected set; } = new List<T>();

  [JsonIgnore] public Dictionary<string, T> ItemsPerItemId { get; protected set; } = new Dictionary<string, T>();

  public virtual void SortBy(InventorySortingMode sortMode)
  {

    // Default, Tags and ItemType return before the rebuild, leaving the order and SortMode
    // unchanged. The other modes sort ascending with OrderBy, which is stable, so equal keys keep
    // their previous order.
    switch (sortMode)
    {
      case InventorySortingMode.Default:
        return;

      case InventorySortingMode.Name:
        ItemList = ItemList.OrderBy(x => x.GetDataName()).ToList();
        break;

      case InventorySortingMode.Quality:
        ItemList = ItemList.OrderBy(x => x.GetQuality()).ToList();
        break;

      case InventorySortingMode.Value:
        ItemList = ItemList.OrderBy(x => x.GetValue()).ToList();
        break;

      case InventorySortingMode.Tags:
        return;

      case InventorySortingMode.ItemType:
        return;

      case InventorySortingMode.InUse:
        ItemList = ItemList.OrderBy(x => x.GetIsUsed()).ToList();
        break;

      case InventorySortingMode.Tier:
        // Null items, or items without an itemizable, sort as default(Tier) rather than throwing.
        ItemList = ItemList.OrderBy(x => x?.GetItemizable()?.Tier ?? default(Tier)).ToList();
        break;
    }

    UpdateItemDictionary();
    SortMode = (int)sortMode;
  }
  
  
  public void AddItem(T item)
  {
    // A count mismatch shows the list was changed outside these methods; rebuilding first keeps
    // the id check below accurate.
    if (ItemList.Count != ItemsPerItemId.Count)
    {
      WLog.LogWarning("Items dict for inventory have " + ItemsPerItemId.Count + " items while list has " +
          ItemList.Count + ", force updating dict", WLog.LogLevel.fundamental);
      UpdateItemDictionary();
    }

    if (ItemsPerItemId.ContainsKey(item.ItemId))
    {
      WLog.Log("Adding " + item.Count + " to item " + item.ItemId, WLog.LogLevel.verbose);
      // Stacking: only the stored entry's Count grows, e.g. stored 3 plus incoming 2 gives 5. The
      // passed instance isn't stored and isn't marked new.
      ItemsPerItemId[item.ItemId].Count += item.Count;
    }
    else
    {
      WLog.Log("Adding item " + item.ItemId + " for the first time with count " + item.Count, WLog.LogLevel.verbose);
      ItemList.Add(item);
      ItemsPerItemId.Add(item.ItemId, item);
      item.SetNew(true);
    }

    InternalAddItemLogic(item);
  }

  public void RemoveItem(T item, bool removeAll = false)
  {
    if (ItemsPerItemId.ContainsKey(item.ItemId))
    {
      if (removeAll)
      {
        ItemList.Remove(item);
        ItemsPerItemId.Remove(item.ItemId);
      }
      else
      {
        // One unit is taken per call. At Count 0 or below the entry leaves both collections, e.g.
        // Count 1 drops to 0 and is removed.
        ItemsPerItemId[item.ItemId].Count--;
        if (ItemsPerItemId[item.ItemId].Count <= 0)
        {
          ItemList.Remove(item);
          ItemsPerItemId.Remove(item.ItemId);
        }
      }
    }
    else
    {
      WLog.LogWarning("Trying to remove item " + item.ItemId + " from inventory. It doesn't exist.", WLog.LogLevel.fundamental);
    }
  }

  /// <summary>
  /// Duplicate ids in the list are merged into the first entry's Count and removed from the list,
  /// so the list and the dictionary hold the same entries afterward.
  /// </summary>
  public void UpdateItemDictionary()
  {
    ItemsPerItemId = new Dictionary<string, T>();
    // The i-- after RemoveAt re-checks the item that shifted into slot i, so no entry is skipped.
    for (int i = 0; i < ItemList.Count; i++)
    {
      var item = ItemList[i];
      if (ItemsPerItemId.ContainsKey(item.ItemId))
      {
        WLog.LogWarning("InventoryState:UpdateItemDictionary() - ItemList had a duplicate for item id " + item.ItemId + ", merging it", WLog.LogLevel.fundamental);
        ItemsPerItemId[item.ItemId].Count += item.Count;
        ItemList.RemoveAt(i);
        i--;
      }
      else
      {
        ItemsPerItemId.Add(item.ItemId, item);
      }
    }
  }

  public int GetItemIdCount(string itemId)
  {
    if (ItemsPerItemId.ContainsKey(itemId))
      return ItemsPerItemId[itemId].Count;
    else
      return 0;
  }

  [JsonConstructor()]
  public InventoryState(List<T> ItemList, int SortMode)
  {
    this.ItemList = ItemList;
    this.SortMode = SortMode;
    // ItemsPerItemId is JsonIgnore'd, so it is rebuilt here from the loaded list, merging any
    // duplicate ids.
    UpdateItemDictionary();
  }

  public InventoryState()
  {
      ItemList = new List<T>();
      ItemsPerItemId = new Dictionary<string, T>();
  }

  public int SortMode { get; protected set; } = 0;

  /// <summary>
  /// Runs after every AddItem, on both the stacking path and the new-entry path.
  /// </summary>
  protected virtual void InternalAddItemLogic(T item)
  {
  }
}

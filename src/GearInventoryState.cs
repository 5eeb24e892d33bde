/*
 * Serializable gear inventory that records which item id occupies each equipment slot in
 * equippedItems, with "" marking an empty slot. EquipItem and UnequipItem keep that list, the
 * item's EquippedSlot and its used flag in step. DestroyGearItem removes the item from the list
 * and frees any slot it held. SortBy replaces ItemList with a reordered copy, then rebuilds the
 * item lookup and records the mode. The parameterless constructor creates the slot list, while the
 * JSON constructor takes it as saved.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Collections;

[Serializable]
public class GearInventoryState : InventoryState<GearItem>
{
    public List<string> equippedItems;

    public int trinketUnlocked = 2;

    public void EquipItem(int slotIndex, GearItem item)
    {
        // Only writes the id into the slot. Any item already there keeps its own EquippedSlot and
        // used flag unless the caller unequips it first. slotIndex must be within the list.
        equippedItems[slotIndex] = item.ItemId;
        item.EquippedSlot = slotIndex;
        item.SetIsUsed(true);
    }

    public void UnequipItem(GearItem item)
    {
        item.EquippedSlot = -1;

        // Frees only the first slot holding this id. If none holds it, the slots are untouched,
        // but the item is still reset to slot -1 and unused.
        int index = equippedItems.FindIndex(x => x == item.ItemId);

        if (index != -1)
        {
            equippedItems[index] = "";
        }
        
        item.SetIsUsed(false);
    }

    [JsonConstructor]
    public GearInventoryState(List<GearItem> itemList, int filterParameter, List<string> equippedItems, bool hasObtainedFirstGearItem)
        : base(itemList, filterParameter)
    {
        // The slot list is taken as saved, so its length comes from the save data rather than from
        // the default constructor.
        this.equippedItems = equippedItems;
    }

    public void DestroyGearItem(GearItem skillItem)
    {
        if (ItemList.Contains(skillItem))
        {
            RemoveItem(skillItem, false);
        }
        else
        {
            // After logging, execution continues, so a listed slot is still cleared below.
            WLog.LogError("SkillInventoryState:DestroySkillItem() - trying to destroy a skill item that doesn't exist - " + skillItem?.ItemId, WLog.LogLevel.fundamental);
        }

        // The slot is cleared whether or not the item was in ItemList. UnequipItem then resets the
        // item's own slot and used flag; its own search no longer finds the id.
        int index = equippedItems.FindIndex(s => s == skillItem.ItemId);

        if (index != -1)
        {
            equippedItems[index] = "";
            
            UnequipItem(skillItem);
        }
    }

    public GearInventoryState()
    {
        equippedItems = new List<string>();

        const int equipmentSlots = 10;

        // The loop uses <=, so it creates 11 empty entries, indices 0 to 10.
        for (int i = 0; i <= equipmentSlots; i++)
        {
            equippedItems.Add("");
        }
    }

    public override void SortBy(InventorySortingMode sortMode)
    {
        switch (sortMode)
        {
            case InventorySortingMode.Default:
                // Default returns early, so neither the dictionary rebuild nor the SortMode update
                // happens.
                return;
            case InventorySortingMode.Name:
                // LINQ OrderBy is stable, so items with equal keys keep their previous relative
                // order.
                ItemList = ItemList.OrderBy(x => x.GetDataName()).ToList();
                break;
            case InventorySortingMode.Quality:
                // Unique items come first, and within each group higher quality comes first.
                ItemList = ItemList.OrderByDescending(x => x.IsUnique()).ThenByDescending(x => x.GetQuality()).ToList();
                break;
            case InventorySortingMode.Value:
                ItemList = ItemList.OrderByDescending(x => x.GetValue()).ToList();
                break;
            case InventorySortingMode.ItemType:
                ItemList = ItemList.OrderBy(x => x.StoredData.Type).ToList();
                break;
            case InventorySortingMode.InUse:
                // Used items come first; GetIsUsed writes a log line for each item it reads.
                ItemList = ItemList.OrderByDescending(x => x.GetIsUsed()).ToList();
                break;
            case InventorySortingMode.Tier:
                ItemList = ItemList.OrderByDescending(x => x.StoredData.Tier).ToList();
                break;
            default:
                // An unrecognised mode leaves the order unchanged but still rebuilds the
                // dictionary and stores the mode.
                break;
        }

        // ItemList now refers to a new list, so the lookup built from it must be rebuilt.
        UpdateItemDictionary();
        SortMode = (int)sortMode;
    }
}

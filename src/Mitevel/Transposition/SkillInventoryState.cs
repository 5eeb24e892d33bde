/*
 * Stores the saved state of the player's skill items: the base InventoryState<SkillItem> keeps the
 * item list and an id-to-item dictionary, and this class adds equippedSkillItemIds, a slot list
 * where an empty string marks an empty slot. The parameterless constructor and Clear both create
 * 11 empty slots. Equipping writes the item id into a slot and the slot index into the item.
 * Destroying removes the item, blanks its slot and sets the item's slot to -1. Clone copies every
 * item and rebuilds the dictionary so the copy owns separate objects.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

#pragma warning disable 0649

namespace Mitevel.Transposition
{
    /// <summary>
    /// This class is used for saving the inventory gear. Has nothing to do with the actual inventory itself
    /// </summary>
    [System.Serializable]
    public class SkillInventoryState : InventoryState<SkillItem>
    {
        public List<string> equippedSkillItemIds;
        /// <summary>
        /// Clone carries skillsetId across; other instances start with "Default".
        /// </summary>
        public string skillsetId = "Default";

        /// <summary>
        /// Null entries count as empty, just as empty strings do.
        /// </summary>
        public int EquippedSkillCount
        {
            get
            {
                int count = 0;
                foreach (string id in equippedSkillItemIds)
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Returns true if none of the currently equipped skills are invalid.
        /// This accounts for skill items that have been destroyed but are still contained in the save data
        /// </summary>
        public bool AreEquippedSkillsAllValid()
        {
            foreach (string goodId in equippedSkillItemIds)
            {
                if (!string.IsNullOrEmpty(goodId))
                {
                    // An id left in a slot after its item left ItemsPerItemId makes the result
                    // false, as does an entry that is null or flagged IsInvalid.
                    if (!ItemsPerItemId.ContainsKey(goodId))
                    {
                        return false;
                    }

                    SkillItem skill = ItemsPerItemId[goodId];
                    if (skill == null || skill.IsInvalid)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Equips the skill item to the designated equip slot
        /// </summary>
        public void EquipItem(int slotIndex, SkillItem item)
        {
            // Only this slot and the item are updated; another slot that still holds the same id,
            // and the equippedSlot of the item previously in this slot, keep their old values. An
            // index outside the slot list makes the indexer throw.
            equippedSkillItemIds[slotIndex] = item.ItemId;
            item.equippedSlot = slotIndex;
            item.SetNew(false);

            // The achievement unlocks only once no slot is empty; with the default 11 slots,
            // filling the eleventh triggers it.
            if (equippedSkillItemIds.Count((x) => string.IsNullOrEmpty(x)) == 0)
            {
                SteamManager.UnlockAchievement("ARMED_TO_THE_TEETH");
            }
        }

        /// <summary>
        /// Only the item's own field is reset; blanking its entry in equippedSkillItemIds is left
        /// to the caller, as both destroy methods do.
        /// </summary>
        public void UnequipItem(SkillItem item)
        {
            item.equippedSlot = -1;
        }

        /// <summary>
        /// List.Find returns the first item whose synapse list contains the id, or null when none
        /// does.
        /// </summary>
        public SkillItem GetSkillItemFromSynapse(string synapseItemId)
        {
            return ItemList.Find(sI => sI.composingSynapseItemIds.Contains(synapseItemId));
        }

        public void DestroySkillItem(SkillItem skillItem)
        {
            if (ItemList.Contains(skillItem))
            {
                RemoveItem(skillItem, false);
            }
            else
            {
                // Even after this error, the method still goes on to blank any slot that holds the
                // item's id.
                WLog.LogError("SkillInventoryState:DestroySkillItem() - trying to destroy a skill item that doesn't exist - " + skillItem?.ItemId, WLog.LogLevel.fundamental);
            }

            // Matching is by ItemId, and only the first slot holding that id is blanked.
            int equippedSlot = equippedSkillItemIds.FindIndex(s => s == skillItem.ItemId);
            if (equippedSlot != -1)
            {
                equippedSkillItemIds[equippedSlot] = "";
                UnequipItem(skillItem);
            }
            WLog.Log($"Destroy skill item {skillItem.ItemId}", WLog.LogLevel.fundamental);
        }

        /// <summary>
        /// Unlike DestroySkillItem, an item missing from ItemList ends the call silently, with no
        /// slot change and no log.
        /// </summary>
        public void TryDestroySkillItem(SkillItem skillItem)
        {
            if (ItemList.Contains(skillItem))
            {
                RemoveItem(skillItem, false);
            }
            else
            {
                return; // Item has already been removed from the inventory.
            }

            int equippedSlot = equippedSkillItemIds.FindIndex(s => s == skillItem.ItemId);
            if (equippedSlot != -1)
            {
                equippedSkillItemIds[equippedSlot] = "";
                UnequipItem(skillItem);
            }
            WLog.Log($"Destroy skill item {skillItem.ItemId}", WLog.LogLevel.fundamental);
        }

        public void Clear()
        {
            equippedSkillItemIds.Clear();
            // Restores the same 11-slot layout that the parameterless constructor builds.
            for (int i = 0; i < 11; i++)
            {
                equippedSkillItemIds.Add("");
            }
            ItemList.Clear();
            ItemsPerItemId.Clear();
        }

        public SkillInventoryState Clone()
        {
            SkillInventoryState newInventoryState = new SkillInventoryState();
            newInventoryState.SortMode = SortMode;
            newInventoryState.skillsetId = skillsetId;
            foreach (SkillItem skill in ItemList)
            {
                newInventoryState.ItemList.Add((SkillItem)skill.Clone());
            }
            // The dictionary is rebuilt from the new ItemList, so lookups in the copy return the
            // cloned items, not the originals.
            newInventoryState.UpdateItemDictionary();

            // The new instance starts with 11 empty slots; clearing and copying makes the slot
            // count match the source, whatever its length.
            newInventoryState.equippedSkillItemIds.Clear();
            newInventoryState.equippedSkillItemIds.AddRange(equippedSkillItemIds);

            return newInventoryState;
        }

        /// <summary>
        /// The slot list is kept as loaded, so its length is whatever the save holds rather than a
        /// fixed 11.
        /// </summary>
        [JsonConstructor]
        public SkillInventoryState(int nextId, List<SkillItem> ItemList, int FilterParameter, List<string> equippedSkillItemIds) : base(ItemList, FilterParameter)
        {
            this.equippedSkillItemIds = equippedSkillItemIds;
        }

        public SkillInventoryState()
        {
            equippedSkillItemIds = new List<string>();
            for (int i = 0; i < 11; i++)
            {
                equippedSkillItemIds.Add("");
            }
        }
    }
}

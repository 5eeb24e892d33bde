/*
 * Brings loaded save data into line with the current game database and the current shape of the
 * state objects, editing the passed states in place. ValidateSaveState works through the character
 * and hub states in a fixed order: defaults and structure migrations, clearing equipped ids and
 * synapse links that point nowhere, the item and affix persistence checks, the skin list, then
 * version-gated one-off fixes. It does not reset shops, patients or skills itself. Instead it
 * returns a SaveStateValidatorResultInfo whose flags tell the caller which of those to do.
 * ValidateProgressionState and ValidateSettings are separate entry points for progression and
 * settings data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Data;
using Mitevel.Transposition;

/// <summary>
/// Holds no save data of its own: each public method takes the state objects to repair as arguments
/// and changes them directly, so callers see the fixes in the same instances they passed in.
/// </summary>
public class SaveStateValidator : DontDestroyOnLoad<SaveStateValidator>
{
    /// <summary>
    /// Passed through to the affix interpreter when gear main affixes are rebuilt; nothing else in
    /// this class reads it.
    /// </summary>
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    /// <summary>
    /// Source for every existence check and for fresh data instances (gear, affixes, patients,
    /// objectives, areas). Anything in the save that this database does not know about is pruned or
    /// flagged by the checks below.
    /// </summary>
    [SerializeField] GameDataDatabase _gameDataDatabase = default;
    /// <summary>
    /// Used to regenerate gear main affixes and to restore saved data on rebuilt neural key
    /// rewards.
    /// </summary>
    [SerializeField] AffixInterpreter _affixInterpreter = default;

    /// <summary>
    /// Maps an item type to a predicate that asks the database whether an id of that type exists.
    /// Only synapse and gear are registered, so the patient-reward and shop checks that consult it
    /// skip every other item type rather than flagging it.
    /// </summary>
    private Dictionary<GenericItem.eItemType, Func<string, bool>> _dbExistsByType;

    /// <summary>
    /// Builds the existence map. It has to run before ValidateSaveState, because
    /// CheckItemPersistence calls ContainsKey on this map and a null map would throw.
    /// </summary>
    private void Awake()
    {
        _dbExistsByType = new();
        // The lambdas read _gameDataDatabase when invoked, not when added, so the serialized
        // reference only has to be assigned by the time a check runs.
        _dbExistsByType.Add(GenericItem.eItemType.synapse, (s) => { return _gameDataDatabase.ExistsSynapse(s); });
        _dbExistsByType.Add(GenericItem.eItemType.gear, (s) => { return _gameDataDatabase.ExistsGear(s); });
    }

    /// <summary>
    /// Returns a fresh result object whose flags record what the caller still has to do (reforge
    /// skills, regenerate patient names, reset shop or patients). Character and hub states are
    /// modified directly along the way. Steps depend on earlier ones: structure defaults come first
    /// so the later loops can iterate skillSets, and item deletion happens before the skin list is
    /// extended.
    /// </summary>
    public SaveStateValidatorResultInfo ValidateSaveState(CharacterState characterState, HubState hubState)
    {
        SaveStateValidatorResultInfo result = new SaveStateValidatorResultInfo();

        //add save id if doesn't exist
        if (characterState.saveId.NullOrEmpty()) characterState.saveId = DateTime.Now.ToString("yyyyMMddHHmmss");

        // Migrates the older single-tree layout. When no tree list exists, an existing single tree
        // becomes the list's only entry under the name "Default"; otherwise a new default tree is
        // created. Either way ReforgeSkills is set so the caller reforges skills against the new
        // tree list.
        if (characterState.progressionTreeStates == null || characterState.progressionTreeStates.Count == 0)
        {
            if (characterState.progressionTreeState != null)
            {
                Debug.Log("Transitioning progression tree state to progression tree states list");
                characterState.progressionTreeState.treeName = "Default";
                characterState.progressionTreeStates = new List<ProgressionTreeState>() { characterState.progressionTreeState };
                characterState.progressionTreeState = null;
                result.ReforgeSkills = true;
            }
            else
            {
                Debug.Log("Creating default progression tree state list");
                // The fourth constructor argument is derived from the character's level minus one,
                // so a level 10 character passes 9. The remaining arguments are empty defaults.
                characterState.progressionTreeStates = new List<ProgressionTreeState> { new ProgressionTreeState("Default", new(), "", characterState.characterData.LevelData.Level - 1, 0, new()) };
                result.ReforgeSkills = true;
            }            
        }

        // An empty skillset id gets "Default" before the next line may make this inventory the
        // first entry of skillSets, so that entry never carries an empty id.
        if (string.IsNullOrEmpty(characterState.skillInventory.skillsetId)) characterState.skillInventory.skillsetId = "Default";
        // When no skill sets exist, the main skill inventory is placed in the list as its only
        // set.
        if (characterState.skillSets == null || characterState.skillSets.Count == 0) characterState.skillSets = new List<SkillInventoryState> { characterState.skillInventory };

        //fix trinket unlock value
        if(characterState.gearInventory.trinketUnlocked < 2) characterState.gearInventory.trinketUnlocked = 2;

        //iterate through equipped items, remove the ones that are not valid in the character gear inventory
        for (int i = 0; i < characterState.gearInventory.equippedItems.Count; i++)
        {
            // Walks equipped slots by index so an invalid slot can be blanked in place. An id
            // counts as invalid when it is non-empty but missing from the gear inventory's id
            // lookup; empty slots are skipped.
            string itemId = characterState.gearInventory.equippedItems[i];
            if (!string.IsNullOrEmpty(itemId) && !characterState.gearInventory.ItemsPerItemId.ContainsKey(itemId))
            {
                //clean attribute modifiers linked to the item
                foreach (string attKey in characterState.characterData.ActualEntity.StatusComponent.Attributes.Keys)
                {
                    // Every attribute on the live entity is scanned, because the item's modifiers
                    // may sit on any of them. A modifier belongs to the item when its key contains
                    // the item id anywhere in the string, not only as an exact match.
                    Mitevel.Attribute att = characterState.characterData.ActualEntity.StatusComponent.Attributes[attKey];
                    // Matching keys are gathered into these lists first and removed afterwards, so
                    // the enumeration of each modifier dictionary finishes before any removal call
                    // runs.
                    List<string> additiveModifiersToRemove = new();
                    List<string> multiplicativeModifiersToRemove = new();

                    foreach (string additiveModifierKey in att.AdditiveModifiers.Keys)
                    {
                        if (additiveModifierKey.Contains(itemId))
                        {
                            additiveModifiersToRemove.Add(additiveModifierKey);
                        }
                    }

                    foreach (string multiplicativeModifierKey in att.MultiplicativeModifiers.Keys)
                    {
                        if (multiplicativeModifierKey.Contains(itemId))
                        {
                            multiplicativeModifiersToRemove.Add(multiplicativeModifierKey);
                        }
                    }

                    foreach (string additiveModifierKey in additiveModifiersToRemove)
                    {
                        att.RemoveAdditiveModifier(additiveModifierKey, Mitevel.Attribute.RatioHandling.keepRatio);
                    }

                    foreach (string multiplicativeModifierKey in multiplicativeModifiersToRemove)
                    {
                        att.RemoveMultiplicativeModifier(multiplicativeModifierKey, Mitevel.Attribute.RatioHandling.keepRatio);
                    }

                }

                // The slot is blanked with an empty string rather than removed, so the list keeps
                // its length and every other slot keeps its index.
                characterState.gearInventory.equippedItems[i] = string.Empty;
            }
        }

        //iterate through skill inventory on character, remove invalid skills
        List<SkillInventoryState> allSkillSets = new List<SkillInventoryState> { characterState.skillInventory };
        // The main inventory is checked first and then every entry of skillSets. If the same
        // instance appears again in skillSets, its second pass finds nothing, because its invalid
        // ids were already blanked to empty strings and empty ids are skipped.
        allSkillSets.AddRange(characterState.skillSets);
        // Shared across all sets and cleared after each one, so ids collected for one set are
        // never blanked in another.
        List<string> idsToRemove = new List<string>();
        foreach (SkillInventoryState skillSet in allSkillSets)
        {
            foreach (string skillId in skillSet.equippedSkillItemIds)
            {
                // An equipped skill id is invalid when it is set but the set's own item lookup
                // does not contain it. Ids are only collected here, because assigning through the
                // list indexer while a foreach enumerates that same list would make the enumerator
                // throw.
                if (!string.IsNullOrEmpty(skillId) && !skillSet.ItemsPerItemId.ContainsKey(skillId))
                {
                    WLog.LogWarning("skill id = " + skillId + " is equipped but doesnt exist in the looked up skill set, removing it", WLog.LogLevel.fundamental);

                    idsToRemove.Add(skillId);
                }
            }

            foreach (string itemId in idsToRemove)
            {
                // FindIndex returns the first slot holding the id. If the same invalid id is
                // equipped in two slots it was collected twice, so the first pass blanks one slot
                // and the second pass, no longer matching it, blanks the other.
                skillSet.equippedSkillItemIds[skillSet.equippedSkillItemIds.FindIndex(x => x == itemId)] = "";
            }

            idsToRemove.Clear();
        }


        //check if synapses that are given by the skills exist, 
        foreach (SkillItem skillItem in characterState.skillInventory.ItemList)
        {

            // Only the main skill inventory is scanned here, not the other skill sets. A null or
            // empty composing list is skipped as a whole; inside it, empty ids are skipped one by
            // one.
            if (!skillItem.composingSynapseItemIds.NullOrEmpty())
            {
                skillItem.composingSynapseItemIds.ForEach((id) =>
                {
                    if (string.IsNullOrEmpty(id)) { return; }

                    // A composing synapse that the synapse inventory does not hold is only logged;
                    // the skill keeps the id and nothing else changes.
                    if (!characterState.synapseInventory.ItemsPerItemId.ContainsKey(id))
                    {
                        WLog.LogWarning("skill id = " + skillItem.ItemId + " has a synapse id = " + id + " that doesnt exist in the looked up synapse set", WLog.LogLevel.fundamental);
                    }
                    else
                    {
                        // Links the synapse to this skill only when it is not yet marked used, so
                        // a synapse already claimed by this or another skill keeps its existing
                        // skill id and name.
                        if (!characterState.synapseInventory.ItemsPerItemId[id].IsUsed)
                        {
                            characterState.synapseInventory.ItemsPerItemId[id].SetIsUsed(true);
                            characterState.synapseInventory.ItemsPerItemId[id].SetComposingSkillId(skillItem.ItemId);
                            characterState.synapseInventory.ItemsPerItemId[id].SetComposingSkillName(skillItem.StoredData.name);
                        }
                    }
                });
            }

        }

        //check the synapse item inventory and remove the ones that are not used by any skill anymore
        foreach (SynapseItem synapseItem in characterState.synapseInventory.ItemList)
        {
            // Runs after the linking loop above, so any synapse linked there points at a skill
            // that exists. A synapse whose recorded skill id is missing from the main skill
            // inventory is released: its skill id and name are emptied and it is marked unused.
            if (!string.IsNullOrEmpty(synapseItem.ComposingSkillId) && !characterState.skillInventory.ItemsPerItemId.ContainsKey(synapseItem.ComposingSkillId))
            {
                synapseItem.SetComposingSkillId(string.Empty);
                synapseItem.SetComposingSkillName(string.Empty);
                synapseItem.SetIsUsed(false);
            }
        }

        // A character with no skin gets "1-Base" written to three places that have to agree: the
        // state, the live entity's graphics component and the serialized entity data.
        if (string.IsNullOrEmpty(characterState.currentSkin))
        {
            characterState.currentSkin = "1-Base";
            characterState.characterData.ActualEntity.GraphicsComponent.SetSkinId(characterState.currentSkin);
            characterState.characterData.EntityData.graphicsComponent.skinId = characterState.currentSkin;
            // The unlocked list is seeded with that skin only when it is null or empty; an
            // existing non-empty list is kept as is.
            if (characterState.skinsUnlocked == null || characterState.skinsUnlocked.Count == 0)
            {
                characterState.skinsUnlocked = new() { characterState.currentSkin };
            }
        }

        // Only flags the result: a non-unique patient missing either generated name part sets
        // RegeneratePatientsName, and the names themselves are left for the caller to rebuild.
        if (hubState.currentPatients != null && hubState.currentPatients.Count > 0)
        {
            foreach (var patient in hubState.currentPatients)
            {
                if (!patient.IsUnique)
                {
                    if (string.IsNullOrEmpty(patient.GenNameSubject) || string.IsNullOrEmpty(patient.GenNameAdjective))
                    {
                        result.RegeneratePatientsName = true;
                    }
                }
            }
        }


        // Item persistence goes first because it deletes gear and synapses the database no longer
        // has, so the affix check that follows only sees surviving items.
        result.ItemPersistenceResult = CheckItemPersistence(characterState, hubState);
        // The two reset flags are passed by reference into the item persistence result, so shop
        // and patient affix problems are recorded on ItemPersistenceResult, and a flag already set
        // by the item check lets the affix check skip that scan.
        result.AffixPersistenceResult = CheckAffixPersistence(characterState, hubState, ref result.ItemPersistenceResult.ShopResetRequired, ref result.ItemPersistenceResult.PatientResetRequired);

        // Runs after deletion so that removed gear can no longer add its cloak skin to the
        // unlocked list.
        UpdateSkinIdList(characterState);

        // Version-gated fixes come last and work on the already pruned inventories.
        ValidateCharacterStateAdHocChanges(characterState, _gameDataDatabase);

        return result;

    }

    /// <summary>
    /// Adds to skinsUnlocked the cloak skin of every gear item still in the inventory, skipping
    /// empty skin ids and ones already listed, so calling it again adds nothing new. Skins are only
    /// added here, never removed.
    /// </summary>
    private void UpdateSkinIdList(CharacterState characterState)
    {
        foreach (var item in characterState.gearInventory.ItemList)
        {
            // Unique gear takes its skin id from the database's unique item data, looked up by the
            // unique id and cast to UniqueGearData; other gear uses the skin id stored on the
            // item's own data.
            string itemSkinId = item.StoredData.IsUnique ? 
                ((UniqueGearData)_gameDataDatabase.GetUniqueItemDataInstance(item.StoredData.UniqueItemId)).cloakSkinId : item.StoredData.CloakSkinId;

            if (!string.IsNullOrEmpty(itemSkinId) && !characterState.skinsUnlocked.Contains(itemSkinId))
            {
                characterState.skinsUnlocked.Add(itemSkinId);
            }
        }
    }

    /// <summary>
    /// Finds gear and synapses whose data ids the database no longer knows, cascades synapse
    /// removal to the skills built from them, drops unknown fusion catalysts, and flags patients
    /// and shops that still offer missing items; only then are the stale gear and synapses deleted.
    /// The returned lists hold data names, not item ids.
    /// </summary>
    private SaveStateValidatorResultInfo.ItemPersistence CheckItemPersistence(CharacterState characterState, HubState hubState)
    {
        SaveStateValidatorResultInfo.ItemPersistence result = new SaveStateValidatorResultInfo.ItemPersistence();

        List<GearItem> gearItemsToDelete = new();
        foreach (GearItem item in characterState.gearInventory.ItemList)
        {
            // The check uses the item's stored data id, not its per-item id, so every copy of a
            // removed gear type is caught.
            if (!_gameDataDatabase.ExistsGear(item.StoredData.Id))
            {
                gearItemsToDelete.Add(item);

                // Names are de-duplicated, so three copies of one removed gear add a single entry
                // while all three are still queued for deletion.
                if(!result.RemovedGear.Contains(item.GetDataName()))
                    result.RemovedGear.Add(item.GetDataName());
            }
        }

        List<SynapseItem> synapseItemsToDelete = new();
        foreach (SynapseItem item in characterState.synapseInventory.ItemList)
        {
            // Synapses use the same test and name de-duplication as gear; their ids feed the skill
            // cascade below before any synapse is actually removed.
            if (!_gameDataDatabase.ExistsSynapse(item.StoredData.Id))
            {
                synapseItemsToDelete.Add(item);

                if (!result.RemovedSynapse.Contains(item.GetDataName()))
                    result.RemovedSynapse.Add(item.GetDataName());
            }
        }

        //go through skills, if any of the composing synapses is part of deleted synapses, remove it
        foreach (SkillInventoryState skillSet in characterState.skillSets)
        {
            List<SkillItem> skillToRemove = new List<SkillItem>();
            foreach (SkillItem item in skillSet.ItemList)
            {
                foreach (SynapseItem synapseItem in synapseItemsToDelete)
                {
                    // A skill is removed when any of its composing synapse ids belongs to a
                    // synapse queued for deletion. The Contains guard keeps a skill that uses two
                    // such synapses from being queued or reported twice within one set.
                    if (item.composingSynapseItemIds.Contains(synapseItem.ItemId))
                    {
                        if (!skillToRemove.Contains(item))
                        {
                            skillToRemove.Add(item);
                            result.RemovedSkills.Add(item.StoredData.name);
                        }
                    }
                }
            }

            foreach (var item in skillToRemove)
            {
                // Before removal, the first equipped slot holding the skill's id is blanked so the
                // equipped list does not keep pointing at a removed skill.
                int indexOf = skillSet.equippedSkillItemIds.IndexOf(item.ItemId);
                if (indexOf != -1) skillSet.equippedSkillItemIds[indexOf] = "";
                // Removal happens in this second loop because the set's item list is being
                // enumerated in the first one.
                skillSet.RemoveItem(item, true);
            }
        }

        //see if unlocked catalyst are available still
        var catalystsDb = _gameDataDatabase.GetFusionCatalystItems();
        List<string> catalystIdsToRemove = new();
        foreach (var fusionCatalyst in characterState.fusionCatalystInventory.ItemsPerItemId)
        {
            // Each owned catalyst key is matched with a linear Find against the database's
            // catalyst list. Unmatched ids are collected and removed after the loop, so the
            // dictionary being enumerated is not changed mid-loop.
            if (catalystsDb.Find(x => x.Id == fusionCatalyst.Key) == null)
            {
                catalystIdsToRemove.Add(fusionCatalyst.Key);
            }
        }
        foreach (string catalystIdToRemove in catalystIdsToRemove)
        {
            characterState.fusionCatalystInventory.RemoveItem(characterState.fusionCatalystInventory.ItemsPerItemId[catalystIdToRemove], false);
        }

        //patient and shop items reset buildup
        for (int i = 0; i < hubState.currentPatients.Count && !result.PatientResetRequired; i++)
        {
            // The loop conditions stop both scans as soon as one patient reward is flagged. A
            // reward counts as missing only when its item type has an entry in the existence map
            // and that predicate rejects the item's data id.
            if (hubState.currentPatients[i].MapData.mapReward.items != null)
            {
                for (int j = 0; j < hubState.currentPatients[i].MapData.mapReward.items.Count && !result.PatientResetRequired; j++)
                {
                    if (_dbExistsByType.ContainsKey(hubState.currentPatients[i].MapData.mapReward.items[j].ItemType) &&
                        !_dbExistsByType[hubState.currentPatients[i].MapData.mapReward.items[j].ItemType](hubState.currentPatients[i].MapData.mapReward.items[j].GetDataId()))
                    {
                        result.PatientResetRequired = true;
                    }
                }
            }
        }

        // Currency shop first; the shard shop is scanned only if the currency shop raised no flag,
        // and each scan breaks on the first missing item.
        foreach (ShopItem item in hubState.currencyShopItems.Values)
        {
            if (_dbExistsByType.ContainsKey(item.item.ItemType) && 
                !_dbExistsByType[item.item.ItemType](item.item.GetDataId()))
            {
                result.ShopResetRequired = true;
                break;
            }
        }

        if (!result.ShopResetRequired)
        {
            foreach (ShopItem item in hubState.shardShopItems.Values)
            {
                if (_dbExistsByType.ContainsKey(item.item.ItemType) &&
                    !_dbExistsByType[item.item.ItemType](item.item.GetDataId()))
                {
                    result.ShopResetRequired = true;
                    break;
                }
            }
        }

        //actual deletion happens down here, only after we have collected all the info about what happens
        foreach (GearItem item in gearItemsToDelete)
        {
            //check if equipped, if it is, unequip
            int equippedIndex = characterState.gearInventory.equippedItems.IndexOf(item.ItemId);
            // A deleted gear item that is equipped has its first matching slot blanked before the
            // item leaves the inventory.
            if (equippedIndex != -1) characterState.gearInventory.equippedItems[equippedIndex] = string.Empty;

            characterState.gearInventory.RemoveItem(item, true);
        }

        foreach (SynapseItem item in synapseItemsToDelete)
        {
            characterState.synapseInventory.RemoveItem(item, true);
        }

        // Any reported change also empties the buyback shop.
        if (result.HasChangedState())
        {
            hubState.buybackShopItems.Clear();
        }

        return result;
    }

    /// <summary>
    /// Strips affixes the database no longer has from owned synapses and gear, rebuilds gear main
    /// affixes when any were missing, and sets the shop and patient reset flags through the ref
    /// parameters. Both flags are left untouched once true, so this method can only turn them on.
    /// </summary>
    private SaveStateValidatorResultInfo.AffixPersistence CheckAffixPersistence(CharacterState characterState, HubState hubState, ref bool shopReset, ref bool patientReset)
    {
        SaveStateValidatorResultInfo.AffixPersistence result = new SaveStateValidatorResultInfo.AffixPersistence();

        //loop through player inventories and remove the affixes that are not there anymore
        //synapse, just back ups in case. if affixdata exist, go through and verify
        foreach (SynapseItem item in characterState.synapseInventory.ItemList)
        {
            // Counts before and after filtering decide whether anything was dropped; a null affix
            // list counts as 0 and stays null. Example: 3 stored affixes with one unknown id leave
            // 2, and a used synapse then sets SkillReforgeRequired.
            int originalCount = item.StoredData.AffixData?.Count ?? 0;
            int currentCount = originalCount;

            if (item.StoredData.AffixData != null)
            {
                item.StoredData.AffixData = item.StoredData.AffixData.Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).ToList();
                currentCount = item.StoredData.AffixData.Count;
            }

            // Only synapses marked used trigger a reforge; an unused one loses its unknown affixes
            // without any flag.
            if (currentCount != originalCount && item.IsUsed)
            {
                result.SkillReforgeRequired = true;
            }
        }

        //gear, drop the affixes that are not there anymore; if main affixes changed, rebuild them from the game data
        foreach (GearItem item in characterState.gearInventory.ItemList)
        {
            // Main affixes are handled differently from the other affixes: the others are filtered
            // in place, while main affixes are only counted, and any missing one causes the whole
            // main list to be rebuilt from the database's gear data.
            int originalMainCount = item.StoredData.MainAffixData?.Count ?? 0;
            int currentMainCount = originalMainCount;

            if (item.StoredData.AffixData != null)
            {
                item.StoredData.AffixData = item.StoredData.AffixData.Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).ToList();
            }            
            if (item.StoredData.MainAffixData != null)
            {
                currentMainCount = item.StoredData.MainAffixData.Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).Count();
            }



            // Example: 2 main affixes with one unknown id gives 1 against 2, so the list is
            // cleared and rebuilt. A null main list counts 0 both times and is never rebuilt.
            if (currentMainCount != originalMainCount)
            {

                item.StoredData.MainAffixData?.Clear();

                // The database entry is looked up by the item's data id. Its main affix ids are
                // turned into affix instances first and then interpreted one by one onto the
                // item's stored data.
                GearData dbInstance = _gameDataDatabase.GetGearDataInstance(item.GetDataId());

                // A null main id list on the database entry leaves the item with an empty main
                // affix list after the Clear above.
                if (dbInstance.mainAffixIds != null)
                {
                    List<ItemAffix> itemAffixes = new();
                    foreach (string affixId in dbInstance.mainAffixIds)
                    {
                        // Empty ids in the database list are skipped rather than looked up.
                        if (string.IsNullOrEmpty(affixId)) continue;

                        itemAffixes.Add(_gameDataDatabase.GetAffixInstance(affixId));
                    }

                    foreach (ItemAffix itemAffix in itemAffixes)
                    {
                        // The rebuilt affixes use the same fixed generation arguments (Tier.T5,
                        // true, empty string, -1) for every item, and the old main list was
                        // cleared first, so earlier main affix values are not carried over.
                        _affixInterpreter.InterpretGearAffixOnGeneration(item.StoredData, itemAffix, Tier.T5, true, _procGenSo, _gameDataDatabase, string.Empty, -1);
                    }
                }
            }
        }

        // Shops are checked in the same currency-then-shard order as the item check, and only when
        // the item check did not already demand a reset.
        if (!shopReset)
        {
            shopReset = DoesShopItemListHaveAffixChanges(hubState.currencyShopItems);
        }
        if (!shopReset)
        {
            shopReset = DoesShopItemListHaveAffixChanges(hubState.shardShopItems);
        }

        // Two passes over the patients, each stopping once patientReset is true: first unknown
        // patient affix ids, then affix changes on reward items. The inner break only leaves the
        // affix loop; the outer loop condition ends the scan.
        for (int i = 0; i < hubState.currentPatients.Count && !patientReset; i++)
        {
            foreach (string affixId in hubState.currentPatients[i].Affixes.Keys)
            {
                if (!_gameDataDatabase.ExistsPatientAffix(affixId))
                {
                    patientReset = true;
                    break;
                }
            }
        }
        for (int i = 0; i < hubState.currentPatients.Count && !patientReset; i++)
        {
            if (hubState.currentPatients[i].MapData.mapReward.items != null)
            {
                for (int j = 0; j < hubState.currentPatients[i].MapData.mapReward.items.Count && !patientReset; j++)
                {
                    // Plain assignment is enough here, since the loop only runs while the flag is
                    // still false.
                    patientReset = DoesGenericItemHaveAffixChanges(hubState.currentPatients[i].MapData.mapReward.items[j]);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns true on the first shop item whose affixes would change; an empty dictionary yields
    /// false.
    /// </summary>
    private bool DoesShopItemListHaveAffixChanges(Dictionary<string, ShopItem> shopItems)
    {
        foreach (ShopItem item in shopItems.Values)
        {
            if (DoesGenericItemHaveAffixChanges(item.item))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports whether filtering out unknown affixes would change the item, without modifying it:
    /// counts are taken from a Where query instead of replacing the lists. Only synapse and gear
    /// items are examined; any other type returns false.
    /// </summary>
    private bool DoesGenericItemHaveAffixChanges(GenericItem item)
    {
        bool result = false;
        switch (item.ItemType)
        {
            case GenericItem.eItemType.synapse:

                // GetData is cast to the concrete item class matching ItemType; the switch relies
                // on that pairing.
                SynapseItem synapseItem = (SynapseItem)item.GetData();
                int originalSynapseCount = synapseItem.StoredData.AffixData?.Count ?? 0;
                int currentSynapseCount = originalSynapseCount;

                if (synapseItem.StoredData.AffixData != null)
                {
                    currentSynapseCount = synapseItem.StoredData.AffixData
                        .Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).Count();
                }

                if (currentSynapseCount != originalSynapseCount)
                {
                    result = true;
                }

                break;
            case GenericItem.eItemType.gear:

                GearItem gearItem = (GearItem)item.GetData();
                int originalGearCount = gearItem.StoredData.AffixData?.Count ?? 0;
                int currentGearCount = originalGearCount;
                int originalMainGearCount = gearItem.StoredData.MainAffixData?.Count ?? 0;
                int currentMainGearCount = originalMainGearCount;

                if (gearItem.StoredData.AffixData != null)
                {
                    currentGearCount = gearItem.StoredData.AffixData
                        .Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).Count();
                }
                if (gearItem.StoredData.MainAffixData != null)
                {
                    currentMainGearCount = gearItem.StoredData.MainAffixData
                        .Where(affix => _gameDataDatabase.ExistsAffix(affix.affixId)).Count();
                }

                // Gear counts as changed when either its ordinary or its main affix count would
                // drop.
                if (currentGearCount != originalGearCount || originalMainGearCount != currentMainGearCount)
                {
                    result = true;
                }

                break;
            default:
                break;
        }

        return result;
    }

    /// <summary>
    /// Runs one-off repairs tied to specific effects, items, affixes and save versions, then prunes
    /// attribute modifiers that no longer match equipped gear or the unlocked progression tree
    /// nodes.
    /// </summary>
    private void ValidateCharacterStateAdHocChanges(CharacterState characterState, GameDataDatabase gameDataDb)
    {
        //fix modifiers for blood burst for the skills: remove modifier index 1 and shift the index of modifier 2 down
        foreach (SkillInventoryState skillInventoryState in characterState.skillSets)
        {
            //equipped inventory
            foreach (var item in skillInventoryState.ItemList)
            {
                // An effect is picked by looking up its effect instance in the passed database and
                // comparing the method name; ToList materializes the matches before they are
                // edited.
                var bbEffects = item.StoredData.effectData
                    .Where(x => gameDataDb.GetEffectInstance(x.effectId).MethodName == "Blood burst").ToList();
                foreach (SkillDataSerializableEffect effect in bbEffects)
                {
                    // Drops the second modifier entry and moves the third into its place. Example:
                    // entries with indices [0, 1, 2] become [0, 1], the old third entry now at
                    // position 1 carrying index 1. The index is decremented before RemoveAt
                    // because after removal position 2 holds a different entry or none. A list
                    // already cut to two entries fails the Count > 2 test and is left alone.
                    if (effect.modifiedModifiers.Count > 2)
                    {
                        effect.modifiedModifiers[2].index--;
                        effect.modifiedModifiers.RemoveAt(1);
                    }
                }
            }
        }
        //main skill inventory
        foreach (var item in characterState.skillInventory.ItemList)
        {
            // Same repair for the main skill inventory, handled by its own loop after the skill
            // sets.
            var bbEffects = item.StoredData.effectData
                    .Where(x => gameDataDb.GetEffectInstance(x.effectId).MethodName == "Blood burst").ToList();
            foreach (SkillDataSerializableEffect effect in bbEffects)
            {
                if (effect.modifiedModifiers.Count > 2)
                {
                    effect.modifiedModifiers[2].index--;
                    effect.modifiedModifiers.RemoveAt(1);
                }
            }
        }


        //hit dmg 0 fix
        if (characterState.version < 774)
        {
            //remove damage mult from cape
            foreach (GearItem capeItem in characterState.gearInventory.ItemList.Where(x => x.GetDataId() == "Oozing cape").ToList())
            {
                // Looks for a multiplicative modifier on the damage multiplier attribute whose key
                // contains the cape's item id. FirstOrDefault on a dictionary yields a default
                // pair with a null key when nothing matches, which the IsNullOrEmpty test below
                // treats as no match.
                var hitDmgMultModToremove = characterState.characterData.EntityAttributes["Damage multiplier"].MultiplicativeModifiers
                    .FirstOrDefault(x => x.Key.Contains(capeItem.ItemId));

                if (!string.IsNullOrEmpty(hitDmgMultModToremove.Key))
                {
                    characterState.characterData.EntityAttributes["Damage multiplier"].RemoveMultiplicativeModifier(hitDmgMultModToremove.Key, Mitevel.Attribute.RatioHandling.Reset);
                }

                //update affix itself
                AffixData affix = capeItem.StoredData.MainAffixData.Find(x => x.affixId == "GearMain_HitDmgMult_Zero");
                // The stored main affix is rewritten in place: its modifier becomes a gear
                // attribute addition named "Hit dmg is 1" with a chosen value of 1.
                if (affix != null)
                {
                    AffixModifierAndChosenValue affixMod = affix.affixModifiers.Find(x => x.aMod.stringValue == "Damage multiplier");
                    if (affixMod != null)
                    {
                        affixMod.aMod.ModifierType = AffixModifier.AffixModifierType.GearAttributeAdd;
                        affixMod.aMod.stringValue = "Hit dmg is 1";
                        affixMod.chosenValue = 1;
                    }
                }
            }

            // Across every skill set, a summon target override equal to ANY is replaced by the
            // combined ALLY and FOE flags; any other override value, or a skill with no summon
            // parameters, is left unchanged.
            for (int i = 0; i < characterState.skillSets.Count; i++)
            {
                SkillInventoryState isSet = characterState.skillSets[i];
                for (int j = 0; j < isSet.ItemList.Count; j++)
                {
                    SkillItem skill = isSet.ItemList[j];
                    if (skill.StoredData.skillCustomSummonParameters != null
                        && skill.StoredData.skillCustomSummonParameters.summonSkillTargetTypeOverride == SkillTargetType.ANY)
                    {
                        skill.StoredData.skillCustomSummonParameters.summonSkillTargetTypeOverride = SkillTargetType.ALLY | SkillTargetType.FOE;
                    }
                }
            }
        }

        if (characterState.version < 843)
        {
            //fix synapses and their descriptions
            for (int i = 0; i < characterState.synapseInventory.ItemList.Count; i++)
            {
                SynapseItem synapse = characterState.synapseInventory.ItemList[i];
                if (synapse.StoredData.AffixData != null)
                {
                    for (int j = 0; j < synapse.StoredData.AffixData.Count; j++)
                    {
                        AffixData affix = synapse.StoredData.AffixData[j];
                        // For saves older than version 843, owned synapse affixes with the
                        // BuffMultiplier id stop showing in tooltips; the affixes themselves stay.
                        if (affix.displaysInTooltip && affix.affixId == "BuffMultiplier")
                        {
                            affix.displaysInTooltip = false;
                        }
                    }
                }
            }
        }

        //check progression tree unlocks and attribute turn on/off. 
        //work differences from the actual data base.
        var treesDb = FindObjectOfType<GameDataSaveManager>().GetDataFromFile<SerializableProgressionTree>();
        // The progression tree definitions are read from file through the first
        // GameDataSaveManager found in the scene, and only the "Master" tree is used; every later
        // node check is against it.
        var tree = treesDb.GetData("Master"); //we use the master tree only as a base

        // These lists are reused for every attribute and emptied at the start of each pass, so
        // removals never carry over between attributes.
        List<string> tempModifierToRemoveList = new List<string>();
        List<string> tempAddModifierToRemoveList = new List<string>();
        foreach (string attId in characterState.characterData.EntityAttributes.Keys)
        {
            tempModifierToRemoveList.Clear();
            tempAddModifierToRemoveList.Clear();

            Mitevel.Attribute att = characterState.characterData.EntityAttributes[attId];

            if (!att.MultiplicativeModifiers.NullOrEmpty())
            {
                // Keys fall into four kinds: the one special key, which is kept; gear keys
                // containing "main" or "extra"; "levelUp" keys, which are kept; and everything
                // else, which has to be a tree node. Because Contains matches anywhere in the key,
                // a key with "main" inside follows the gear path even if it is also a node id.
                foreach (string modifierKey in att.MultiplicativeModifiers.Keys)
                {
                    //this is special and can be anywhere so process it before checking if the mod names doesnt exist in the database
                    if (modifierKey == "Added hp per 100 disc")
                    {
                        continue;
                    }

                    //need to determine process here by checking contents
                    if (modifierKey.Contains("main") || modifierKey.Contains("extra"))
                    {
                        //only verify availabily by gear equip id
                        string[] keyComposition = modifierKey.Split('_');

                        //check if the key's part is unavailable
                        if (keyComposition.Length < 3)
                        {
                            Debug.LogWarning("Wrong split on mult mod " + modifierKey);
                        }
                        else
                        {
                            // The gear item id is the part before the first underscore; a key such
                            // as "A_main_B" splits into three parts giving "A". The modifier is
                            // dropped when that id is in no equipped slot. With fewer than three
                            // parts the key is only logged and kept.
                            string gearItemId = keyComposition[0];

                            if (!characterState.gearInventory.equippedItems.Contains(gearItemId))
                            {
                                tempModifierToRemoveList.Add(modifierKey);
                            }
                        }

                    }
                    else if (modifierKey.Contains("levelUp"))
                    {
                        //removal by editor, cant remove here
                    }
                    else
                    {
                        //here is the key to the generic multiplicative modifiers that has to be checked that are listed here
                        //first check by name existance
                        if (!tree.nodesPerId.ContainsKey(modifierKey))
                        {
                            // A generic key is dropped if the Master tree has no node with that
                            // id, if that node has no modifier whose modified attribute is a
                            // substring of this attribute's id, or if the node is not among the
                            // current tree state's unlocks.
                            tempModifierToRemoveList.Add(modifierKey);
                        }
                        else
                        {
                            //check that this node has a modifier with the modified attribute
                            if (tree.nodesPerId[modifierKey].data.modifiers.Find(x => attId.Contains(x.modifiedAttribute)) == null)
                            {
                                tempModifierToRemoveList.Add(modifierKey);
                            }
                            else if (!characterState.CurrentTreeState.progressionTreeUnlocks.Contains(modifierKey))
                            {
                                tempModifierToRemoveList.Add(modifierKey);
                            }
                        }
                    }

                }
            }

            // Additive modifiers go through the same classification and tests as the
            // multiplicative ones above, filling their own removal list.
            if (!att.AdditiveModifiers.NullOrEmpty())
            {
                foreach (string modifierKey in att.AdditiveModifiers.Keys)
                {
                    if (modifierKey == "Added hp per 100 disc")
                    {
                        continue;
                    }

                    //need to determine process here by checking contents
                    if (modifierKey.Contains("main") || modifierKey.Contains("extra"))
                    {
                        //only verify availabily by gear equip id
                        string[] keyComposition = modifierKey.Split('_');

                        //check if the key's part is unavailable
                        if (keyComposition.Length < 3)
                        {
                            Debug.LogWarning("Wrong split on mult mod " + modifierKey);
                        }
                        else
                        {
                            string gearItemId = keyComposition[0];

                            if (!characterState.gearInventory.equippedItems.Contains(gearItemId))
                            {
                                tempAddModifierToRemoveList.Add(modifierKey);
                            }
                        }

                    }
                    else if (modifierKey.Contains("levelUp"))
                    {
                        //removal by editor instead
                    }
                    else
                    {
                        //here is the key to the generic additive modifiers that has to be checked that are listed here
                        //first check by name existance
                        if (!tree.nodesPerId.ContainsKey(modifierKey))
                        {
                            tempAddModifierToRemoveList.Add(modifierKey);
                        }
                        else
                        {
                            //check that this node has a modifier with the modified attribute
                            if (tree.nodesPerId[modifierKey].data.modifiers.Find(x => attId.Contains(x.modifiedAttribute)) == null)
                            {
                                tempAddModifierToRemoveList.Add(modifierKey);
                            }
                            else if (!characterState.CurrentTreeState.progressionTreeUnlocks.Contains(modifierKey))
                            {
                                tempAddModifierToRemoveList.Add(modifierKey);
                            }

                        }


                    }

                }
            }



            // Removals happen only after both key scans, so neither modifier dictionary changes
            // while it is being enumerated; each removal is logged with the attribute id.
            foreach (string modifierToRemove in tempModifierToRemoveList)
            {
                att.RemoveMultiplicativeModifier(modifierToRemove, Mitevel.Attribute.RatioHandling.Reset);
                Debug.LogWarning("Removed multiplicative modifier " + modifierToRemove + " from attribute " + attId);
            }
            foreach (string modifierToRemove in tempAddModifierToRemoveList)
            {
                att.RemoveAdditiveModifier(modifierToRemove, Mitevel.Attribute.RatioHandling.Reset);
                Debug.LogWarning("Removed additive modifier " + modifierToRemove + " from attribute " + attId);
            }


        }


    }

    /// <summary>
    /// Applies unlock repairs and version-gated migrations to the progression state, and in places
    /// to the character and hub states too. Checks run top to bottom and some read what earlier
    /// ones wrote; for example the early access flag set from the save version decides whether the
    /// later early access blocks run.
    /// </summary>
    public void ValidateProgressionState(ProgressionState progressionState, CharacterState characterState, HubState hubState, MitevelVersion gameVersion, MitevelVersion saveVersion)
    {
        // Creatures in this list never get their log entry unlocked by the two loops below, even
        // when encountered or killed.
        List<string> creaturesToIgnoreFromUnlock = new List<string>() { "Spiritual bramble", "Gorged spiritual bramble" };

        // Any encountered creature that has a log entry gets it unlocked; the inner Unlocked test
        // only avoids rewriting an entry that is already unlocked.
        if (progressionState.creaturesEncountered != null && progressionState.transposerLogProgressionState != null)
        {
            foreach (string creatureId in progressionState.creaturesEncountered.Keys)
            {
                if (progressionState.transposerLogProgressionState.tranposerLogEntries.ContainsKey(creatureId) && !creaturesToIgnoreFromUnlock.Contains(creatureId))
                {
                    if (!progressionState.transposerLogProgressionState.tranposerLogEntries[creatureId].Unlocked)
                    {
                        progressionState.transposerLogProgressionState.tranposerLogEntries[creatureId].Unlocked = true;
                    }
                }

            }
        }

        // Same rule for killed creatures, so a creature present in either dictionary ends up
        // unlocked.
        if (progressionState.creaturesKilled != null && progressionState.transposerLogProgressionState != null)
        {
            foreach (string creatureId in progressionState.creaturesKilled.Keys)
            {
                if (progressionState.transposerLogProgressionState.tranposerLogEntries.ContainsKey(creatureId) && !creaturesToIgnoreFromUnlock.Contains(creatureId))
                {
                    if (!progressionState.transposerLogProgressionState.tranposerLogEntries[creatureId].Unlocked)
                    {
                        progressionState.transposerLogProgressionState.tranposerLogEntries[creatureId].Unlocked = true;
                    }
                }
            }
        }


        // Saves below version 480 get their meta progression stats replaced with a new default
        // object, discarding whatever was stored.
        if (progressionState.version < 480)
        {
            progressionState.metaProgressionStats = new();
        }

        #region EA adjustments

        //before ea, if it means it has reached island and beyond, add the unlocked things.
        if (progressionState.version < 507)
        {
            if (progressionState.progressionUnlocks != null)
            {
                // Only saves below 507 that have an unlock container and have completed this
                // objective get the batch below; other old saves are left as they are.
                if (progressionState.completedObjectives.Contains("objective_SailToVisserct"))
                {
                    //unlock as many things as there are already
                    
                    //skill stuff
                    progressionState.progressionUnlocks.AddUnlock("Rare items");
                    progressionState.progressionUnlocks.AddUnlock("Summon forms");
                    progressionState.progressionUnlocks.AddUnlock("Transposer log");
                    progressionState.progressionUnlocks.AddUnlock("Awareness");
                    progressionState.progressionUnlocks.AddUnlock("Awareness skill enhance");
                    progressionState.progressionUnlocks.AddUnlock("Patient state");
                    progressionState.progressionUnlocks.AddUnlock("Insight");

                    //forging stuff
                    progressionState.progressionUnlocks.AddUnlock("Show skills from forged");
                    progressionState.progressionUnlocks.AddUnlock("Forge skill display");
                    progressionState.progressionUnlocks.AddUnlock("Equip forged skill");
                    progressionState.progressionUnlocks.AddUnlock("Rename skill");
                    progressionState.progressionUnlocks.AddUnlock("Forge with used");
                    progressionState.progressionUnlocks.AddUnlock("Unequipping");

                    //combat stuff
                    progressionState.progressionUnlocks.AddUnlock("Enemies wander while concealed");
                    progressionState.progressionUnlocks.AddUnlock("Give up");

                    //narrative stuff
                    progressionState.progressionUnlocks.AddUnlock("Rare enemies");
                    progressionState.progressionUnlocks.AddUnlock("Rare patients");
                    progressionState.progressionUnlocks.AddUnlock("Bad thoughts");
                    progressionState.progressionUnlocks.AddUnlock("Mimics");
                    progressionState.progressionUnlocks.AddUnlock("Room secondary objectives");

                    //new and minor stuff
                    progressionState.progressionUnlocks.AddUnlock("Enable frequent saves");


                    // Alongside the unlocks, four named events are recorded as complete, and every
                    // time event and game event whose IsFtue is true is completed too.
                    progressionState.completedFTUEEvents.Add("Rare enemy");
                    progressionState.completedFTUEEvents.Add("Mimic");
                    progressionState.completedFTUEEvents.Add("Found bad thought");
                    progressionState.completedFTUEEvents.Add("Found unstable memory");

                    foreach (TimeEvent timeEvent in _gameDataDatabase.GetTimeEvents())
                    {
                        if (timeEvent.IsFtue) progressionState.CompleteEvent(timeEvent.Id);
                    }
                    foreach (GameEvent gameEvent in _gameDataDatabase.GetGameEvents())
                    {
                        if (gameEvent.IsFtue) progressionState.CompleteEvent(gameEvent.Id);
                    }

                    progressionState.disableFtueTooltipsAndStorytelling = true;

                    // Assigns rather than adds, so any objective types stored before are replaced
                    // by exactly these two flags.
                    progressionState.unlockedObjectiveTypes = TranspositionObjective.ObjectiveType.objective_rankup | TranspositionObjective.ObjectiveType.TransposeIntoSlumber;

                    //hence, we remove all locks
                    progressionState.lockedMenus?.Clear();

                    //hence, we unlock fusion fully
                    progressionState.unlockedFusionRecipes = new List<string> { "Purify", "Electrobind", "Synthesize", "Recycle", "Dislocate", "Electrobind", "Enhance", "FromTheShadow", "IntoTheShadow", "QuantumShift", "Transform", "ReverseTransform", "Transmute", "Adapt" };
                }
            }
        }

        // Null containers are replaced with empty ones; existing contents are kept.
        if (progressionState.proceduralPatientMet == null) progressionState.proceduralPatientMet = new();

        //if playerstatemetadata doesnt exist, create
        if (progressionState.playerStateMetadata == null) progressionState.playerStateMetadata = new();

        //if there are case where dictionary has not been initiated, init them
        if (progressionState.playerStateMetadata.totalCatalystsCollected == null) progressionState.playerStateMetadata.totalCatalystsCollected = new();
        if (progressionState.playerStateMetadata.totalAnkhsCollected == null) progressionState.playerStateMetadata.totalAnkhsCollected = new();

        // A value of 0 means no sub-biome flags are set; it is replaced with these six flags,
        // while any non-zero combination is kept as stored.
        if (progressionState.unlockedSubBiomes == 0) progressionState.unlockedSubBiomes = SubBiome.DeadSlums | SubBiome.ToxicSewers | SubBiome.GhostTown | SubBiome.DerangedForest |
                SubBiome.ScorchedLandscape | SubBiome.HollowRuins;

        //fix the missing recipes in the list, if fewer than 8 are found reset them
        if (progressionState.unlockedFusionRecipes.NullOrEmpty() || progressionState.unlockedFusionRecipes.Count < 8)
        {
            // Fewer than 8 recipes, or none, resets the whole list. Example: a save with 5 recipes
            // and enhancer level 0 gets the 8-entry list, while the same save with a non-zero
            // level gets the longer list. Recipes outside these lists are lost in the reset.
            if (progressionState.neuralActivityEnhancerLevel == 0) progressionState.unlockedFusionRecipes = new List<string> { "Purify", "Electrobind", "Synthesize", "Recycle", "Transmute", "QuantumShift", "Dislocate", "Adapt"};
            else progressionState.unlockedFusionRecipes = new List<string> { "Purify", "Electrobind", "Synthesize", "Recycle", "Dislocate", "Electrobind", "Enhance", "FromTheShadow", "IntoTheShadow", "QuantumShift", "Transform", "ReverseTransform", "Transmute", "Adapt" };
        }

        //update to add engrave and efface to the list
        if (!progressionState.unlockedFusionRecipes.NullOrEmpty() && !progressionState.unlockedFusionRecipes.Contains("Engrave"))
        {
            // Presence of Engrave alone decides this step: both Engrave and Efface are appended
            // when Engrave is missing, and a list that holds Engrave already gets neither.
            progressionState.unlockedFusionRecipes.Add("Engrave");
            progressionState.unlockedFusionRecipes.Add("Efface");
        }
        //add adapt as well
        if (!progressionState.unlockedFusionRecipes.NullOrEmpty() && !progressionState.unlockedFusionRecipes.Contains("Adapt"))
        {
            // The reset lists above already contain Adapt, so this only adds it to lists of 8 or
            // more that were kept as stored.
            progressionState.unlockedFusionRecipes.Add("Adapt");
        }


        //adjust the unlocked alteration recipes
        if (progressionState.unlockedAlterationRecipes.NullOrEmpty())
        {
            // A null or empty alteration list gets the default six; the checks after it then add
            // Sanctify, Engrave and Efface one by one to any existing list lacking them, without
            // creating duplicates.
            progressionState.unlockedAlterationRecipes = new List<string>() { "Enhance", "Reforge", "Refine", "Engrave", "Efface", "Sanctify" };
        }
        //add sanctify as well
        if (!progressionState.unlockedAlterationRecipes.Contains("Sanctify"))
        {
            progressionState.unlockedAlterationRecipes.Add("Sanctify");
        }
        //add engravements
        if (!progressionState.unlockedAlterationRecipes.Contains("Engrave"))
        {
            progressionState.unlockedAlterationRecipes.Add("Engrave");
        }
        if (!progressionState.unlockedAlterationRecipes.Contains("Efface"))
        {
            progressionState.unlockedAlterationRecipes.Add("Efface");
        }

        // A null list becomes empty; an already empty list is simply replaced by another empty
        // one.
        if (progressionState.unlockedBroadcastMessages.NullOrEmpty())
        {
            progressionState.unlockedBroadcastMessages = new();
        }

        // Once the event is completed, the three recipes are added, each only if absent. The outer
        // test looks at the first recipe only, so when it is already present the other two are not
        // checked here.
        if (progressionState.completedEventIds.Contains("Silence_ShowedEvidenceToChirastoppes") && !progressionState.unlockedFusionRecipes.Contains("SilenceSpider"))
        {
            List<string> newRecipesToUnlock = new();
            newRecipesToUnlock.Add("SilenceSpider");
            newRecipesToUnlock.Add("SilenceRaven");
            newRecipesToUnlock.Add("SilenceWorm");

            foreach (string recipe in newRecipesToUnlock)
            {
                if (!progressionState.unlockedFusionRecipes.Contains(recipe))
                {
                    progressionState.unlockedFusionRecipes.Add(recipe);
                }
            }
        }

        // Same pattern for the second event: the two recipes are added if missing, gated on the
        // first of them being absent.
        if (progressionState.completedEventIds.Contains("Silence_ShowedEvidenceToChirastoppes2") && !progressionState.unlockedFusionRecipes.Contains("Ascend"))
        {
            List<string> newRecipesToUnlock = new();
            newRecipesToUnlock.Add("Ascend");
            newRecipesToUnlock.Add("Sanctify");

            foreach (string recipe in newRecipesToUnlock)
            {
                if (!progressionState.unlockedFusionRecipes.Contains(recipe))
                {
                    progressionState.unlockedFusionRecipes.Add(recipe);
                }
            }
        }

        // This unlock is added on every call, with no version or state test.
        progressionState.progressionUnlocks.AddUnlock("Forge unslot");



        // For saves below 743, the broadcast sub-menu lock is brought in line with progress: with
        // the given area unlocked it is unlocked once either of two events is completed and locked
        // when neither is; without that area it is locked.
        if (progressionState.version < 743)
        {
            if (progressionState.unlockedAreas.Contains("1aa33818-a7c9-4290-9d11-9a61028ecf92"))
            {
                //check if it has completed, if yes, but its still locked, unlock the broadcast
                if (progressionState.lockedSubMenus.Contains("Broadcast"))
                {
                    if (progressionState.completedEventIds.Contains("PatientsAreHauntedStep1Complete_BackInBleakIsland") ||
                        progressionState.completedEventIds.Contains("Silence_ShowedEvidenceToChirastoppes"))
                    {
                        progressionState.lockedSubMenus.Remove("Broadcast");
                    }
                }
                else if (!progressionState.lockedSubMenus.Contains("Broadcast") && 
                    !progressionState.completedEventIds.Contains("PatientsAreHauntedStep1Complete_BackInBleakIsland") && !progressionState.completedEventIds.Contains("Silence_ShowedEvidenceToChirastoppes"))
                {
                    progressionState.lockedSubMenus.Add("Broadcast");
                }

                // Independently of the lock, the first broadcast message is granted once the first
                // step event is complete, and the area event becomes guaranteed after the first
                // transposition event.
                if (progressionState.completedEventIds.Contains("PatientsAreHauntedStep1Complete_BackInBleakIsland") && !progressionState.unlockedBroadcastMessages.Contains("haunted_firstHaunted"))
                {
                    progressionState.unlockedBroadcastMessages.Add("haunted_firstHaunted");
                }

                if (progressionState.completedEventIds.Contains("BleakIslandAfterFirstTranspo") && !progressionState.guaranteedAreaEvents.Contains("Unique_PatientsAreHaunted"))
                {
                    progressionState.AddGuaranteedAreaEvent("Unique_PatientsAreHaunted");
                }

                //check current objective
                Objective hauntedOrObjective = progressionState.objectivesInProgress.Find(x => x.id == "objective_TranposeHauntedPatient_first");

                
                // An objective in progress with this id is swapped for a fresh instance built from
                // current objective data, with its counter seeded from how many matching evidence
                // items the character holds; holding 2 gives currentX 2.
                if (hauntedOrObjective != null)
                {
                    //transpose haunted objective
                    Objective newObj = new Objective(_gameDataDatabase.GetObjectiveData("objective_TranposeHauntedPatient_first"));
                    newObj.currentX = characterState.evidenceInventory.GetItemIdCount("evidence_haunted_firstHaunted");

                    progressionState.objectivesInProgress.Remove(hauntedOrObjective);
                    progressionState.objectivesInProgress.Add(newObj);
                }
                else
                {
                    // Otherwise the source objective, if present, is also replaced with a fresh
                    // instance, this time with no progress carried over, and its area event and
                    // patient are taken out of the hub.
                    Objective hauntedSourceObjective = progressionState.objectivesInProgress.Find(x => x.id == "objective_TranposeHauntedSource_first");

                    //if the objectives deos not exist, it means you already wrapped the haunted thing up, with the new change
                    if (hauntedSourceObjective != null)
                    {
                        Objective newHauntedSourceObjective = new Objective(_gameDataDatabase.GetObjectiveData("objective_TranposeHauntedSource_first"));

                        progressionState.objectivesInProgress.Remove(hauntedSourceObjective);
                        progressionState.objectivesInProgress.Add(newHauntedSourceObjective);

                        //remove event from area states
                        foreach (AreaState areaState in hubState.areaStates.Values)
                        {
                            // The removal edits each area's own event dictionary, not the
                            // areaStates dictionary the loop is enumerating.
                            if (areaState.currentAreaEvents.ContainsKey("Unique_HauntedSource")) areaState.currentAreaEvents.Remove("Unique_HauntedSource");
                        }
                        //remove hauntedSource patient from current patients
                        Patient hauntedSource = hubState.currentPatients.Find(x => x.Id == "BeorgEndgameHaunted");
                        if (hauntedSource != null)
                            hubState.currentPatients.Remove(hauntedSource);

                    }                    
                }

            }
            else
            {
                if (!progressionState.lockedSubMenus.Contains("Broadcast"))
                    progressionState.lockedSubMenus.Add("Broadcast");
            }
        }

        //normalize the amount of simultaneous events before 5.0
        if ((progressionState.metaProgressionStats?.maximumSimultaneousAreaEvents ?? 4) < 4)
        {
            // A null stats object makes the coalesced value 4, which fails the < 4 test, so this
            // line is reached only when the stats object exists. Example: a stored 2 becomes 4,
            // while a stored 6 stays.
            progressionState.metaProgressionStats.maximumSimultaneousAreaEvents = 4;
        }


        if (progressionState.version < 830 && characterState.version < 830)
        {
            // Runs only when both the progression and character saves are below 830. The neural
            // key inventory is replaced with a new empty one and rebuilt from the rewards of
            // completed unique patients, so any keys held before are discarded.
            characterState.neuralKeyInventory = new SimpleItemInventoryState();
            characterState.neuralKeyInventory.UpdateItemDictionary();

            //checking unique ids
            if (progressionState.uniquePatientsDone != null && characterState.neuralKeyInventory != null)
            {
                foreach (string patientDoneId in progressionState.uniquePatientsDone)
                {
                    var patientDone = _gameDataDatabase.GetPatientInstance(patientDoneId);
                    if (patientDone.MapData?.mapReward?.items != null)
                    {
                        // Only neural key items from each completed patient's map reward are
                        // taken; FindAll returns a new list, so the extra key added below goes
                        // into that copy and not into the patient's reward list.
                        var itemsRewarded = patientDone.MapData.mapReward.items.FindAll(x => x.ItemType == GenericItem.eItemType.neuralKey);

                        // One specific story patient also yields an extra key item built from the
                        // database, with a count of 1.
                        if (patientDoneId == "MainStory_Leo")
                        {
                            itemsRewarded.Add(new GenericItem(_gameDataDatabase.GetItemInstance("Precious mind key"), _gameDataDatabase, 1));
                        }

                        //also check patient affix reward
                        if (patientDoneId == "BeorgEndgameHaunted_repeatable")
                        {
                            // For the repeatable patient, rewards are granted only if the one-time
                            // reward list records the master key; otherwise continue skips the
                            // patient entirely, and the empty branch is the case that falls
                            // through to granting.
                            if (progressionState.oneTimeOnlyRewards != null && progressionState.oneTimeOnlyRewards.Contains("Master mind key"))
                            {

                            }
                            else
                            {
                                continue;
                            }
                        }

                        foreach (GenericItem item in itemsRewarded)
                        {
                            //restore affix on the item
                            item.RestoreSavedData(_gameDataDatabase, _affixInterpreter);
                            // Each rewarded item has its saved data restored before its data is
                            // cast to SimpleItem and added to the new inventory.
                            characterState.neuralKeyInventory.AddItem((SimpleItem)item.GetData());
                        }
                    }
                }
            }

            //adjust this value if its bigger than 20, only needed for normal ea version
            if (progressionState.maximumEnhanceLevelDone > 20) progressionState.maximumEnhanceLevelDone = 20;
        }



        // Each state is flagged from its own version, so the three can disagree, and the later
        // early access blocks read only the progression state's flag. These flags are only ever
        // set here, never cleared.
        if (progressionState.version < MitevelVersion.RELEASE_VERSION)
            progressionState.isEarlyAccess = true;
        if (hubState.version < MitevelVersion.RELEASE_VERSION)
            hubState.isEarlyAccess = true;
        if (characterState.version < MitevelVersion.RELEASE_VERSION)
            characterState.isEarlyAccess = true;

        // Any sign of enhanced play, a positive last enhanced level or a non-zero enhancer level,
        // forces the enhancer level to 100; a save with 0 and no enhanced level played keeps 0.
        if (progressionState.lastEnhancedLevelPlayed > 0 || progressionState.neuralActivityEnhancerLevel != 0)
        {

            if (progressionState.neuralActivityEnhancerLevel != 100)
            {
                progressionState.neuralActivityEnhancerLevel = 100;
            }
        }

        // Moves a save from the old unlocked area to its replacement when the replacement is not
        // yet unlocked: a new objective is added, the area ids are swapped, area events are
        // cleared along with any unique patients those events name, and the pause unlock is added.
        if (progressionState.unlockedAreas.Contains("1aa33818-a7c9-4290-9d11-9a61028ecf92") && !progressionState.unlockedAreas.Contains("1b2bef7f-b078-405e-98cf-3159aafb3804"))
        {
            Objective objective = new Objective(_gameDataDatabase.GetObjectiveData("objective_SailToAbaddon"));
            progressionState.objectivesInProgress.Add(objective);

            progressionState.unlockedAreas.Remove("1aa33818-a7c9-4290-9d11-9a61028ecf92");
            progressionState.unlockedAreas.Add("1b2bef7f-b078-405e-98cf-3159aafb3804");

            //area states remove any event linked to it, and empty the events only if they are events
            foreach (string areaStateKey in hubState.areaStates.Keys)
            {
                if (hubState.areaStates[areaStateKey].currentAreaEvents != null)
                {
                    // For each active event, every action naming a unique patient has that patient
                    // removed from the area's current unique patients. The events themselves are
                    // cleared only after this loop, so the dictionary being enumerated is not
                    // changed inside it.
                    foreach (string eventKey in hubState.areaStates[areaStateKey].currentAreaEvents.Keys)
                    {
                        var currentEvent = _gameDataDatabase.GetAreaEvent(eventKey);

                        if (currentEvent.eventActions != null)
                        {
                            foreach (AreaEventAction eventAction in currentEvent.eventActions)
                            {
                                if (eventAction.patientGenerationOverrideParams != null && !string.IsNullOrEmpty(eventAction.patientGenerationOverrideParams.uniquePatientId))
                                {
                                    if (hubState.areaStates[areaStateKey].currentUniquePatients != null && hubState.areaStates[areaStateKey].currentUniquePatients.ContainsKey(eventAction.patientGenerationOverrideParams.uniquePatientId))
                                        hubState.areaStates[areaStateKey].currentUniquePatients.Remove(eventAction.patientGenerationOverrideParams.uniquePatientId);
                                }
                            }
                        }
                    }

                    hubState.areaStates[areaStateKey].currentAreaEvents?.Clear();
                }
            }

            //check hub state for the current area and reset it for the patients
            if(hubState.currentArea.Id == "1aa33818-a7c9-4290-9d11-9a61028ecf92")
            {
                // A hub still in the old area is moved to a fixed area of the Master area map, and
                // the save version's forceResetPatientsUnder is set to one below the release
                // version.
                hubState.currentArea = _gameDataDatabase.GetAreaMapInstance("Master").Areas["52d120e3-9480-4d0d-a7c5-f01d17824f20"];
                saveVersion.forceResetPatientsUnder = MitevelVersion.RELEASE_VERSION - 1;
            }

            //add unlock so that you cant enter leo's hut
            progressionState.progressionUnlocks.AddUnlock("EA endgame pause");
        }


        if (hubState.areaStates != null)
        {
            //cleanup area states of non-uniques
            foreach (string key in hubState.areaStates.Keys)
            {
                // Each listed unique patient is kept only while its matching area event is still
                // active in the same area; with no event dictionary, or without that event, the
                // patient is removed from that area.
                AreaState state = hubState.areaStates[key];
                if (hubState.areaStates[key].currentUniquePatients != null)
                {
                    if (state.currentUniquePatients.ContainsKey("BeorgEndgameHaunted_repeatable"))
                    {
                        if (state.currentAreaEvents == null || !state.currentAreaEvents.ContainsKey("Unique_HauntedSource_repeatable"))
                        {
                            state.currentUniquePatients.Remove("BeorgEndgameHaunted_repeatable");
                        }
                    }
                    if (state.currentUniquePatients.ContainsKey("SilentSpider"))
                    {
                        if (state.currentAreaEvents == null || !state.currentAreaEvents.ContainsKey("Unique_SilentSpider"))
                        {
                            state.currentUniquePatients.Remove("SilentSpider");
                        }
                    }
                    if (state.currentUniquePatients.ContainsKey("SilentWorm"))
                    {
                        if (state.currentAreaEvents == null || !state.currentAreaEvents.ContainsKey("Unique_SilentWorm"))
                        {
                            state.currentUniquePatients.Remove("SilentWorm");
                        }
                    }
                    if (state.currentUniquePatients.ContainsKey("SilentRaven"))
                    {
                        if (state.currentAreaEvents == null || !state.currentAreaEvents.ContainsKey("Unique_SilentRaven"))
                        {
                            state.currentUniquePatients.Remove("SilentRaven");
                        }
                    }
                    if (state.currentUniquePatients.ContainsKey("TheVoiceless"))
                    {
                        if (state.currentAreaEvents == null || !state.currentAreaEvents.ContainsKey("Unique_TheVoiceless"))
                        {
                            state.currentUniquePatients.Remove("TheVoiceless");
                        }
                    }
                }
            }
        }



        // The pause is lifted only for a completed save still in area 1aa33818; a save that the
        // migration above moved to the new area keeps the pause it was given there.
        if (progressionState.isEarlyAccess)
        {
            //verify early access endgame pause bypass
            if (progressionState.completedEventIds.Contains("Pum complete") &&
                progressionState.unlockedAreas.Contains("1aa33818-a7c9-4290-9d11-9a61028ecf92") && progressionState.progressionUnlocks.HasCompleted("EA endgame pause"))
            {
                progressionState.progressionUnlocks.RemoveUnlock("EA endgame pause");
            }

            //lock the alteration menu until its area is unlocked
            if (!progressionState.unlockedAreas.Contains("db8e8612-fd58-4e89-889c-21c378f0b01e") && !progressionState.lockedSubMenus.Contains("Alteration"))
            {
                // Under early access the alteration sub-menu is locked while its area is not
                // unlocked. The unlock branch is an else-if, so it runs only when the first test
                // fails, and it needs a different area id; lifting the lock also records the two
                // alteration unlock events.
                progressionState.lockedSubMenus.Add("Alteration");
            }
            else if (progressionState.unlockedAreas.Contains("08627cbd-5836-42e4-92cc-d87f0236b067") && progressionState.lockedSubMenus.Contains("Alteration"))
            {
                progressionState.lockedSubMenus.Remove("Alteration");
                progressionState.completedEventIds.Add("AlterationUnlock");
                progressionState.completedEventIds.Add("AlterationUnlockStorytelling");
            }
        }

        // Outside the early access gate: once the first transposition event is complete, Enhance
        // is appended to the alteration recipes if missing.
        if (progressionState.completedEventIds.Contains("BleakIslandAfterFirstTranspo") && !progressionState.unlockedAlterationRecipes.Contains("Enhance"))
        {
            progressionState.unlockedAlterationRecipes.Add("Enhance");
        }

        if (progressionState.isEarlyAccess)
        {
            // Under early access, with this area unlocked and the fusion menu still locked, the
            // lock is lifted, the two fusion unlock events are recorded if absent, and the rare
            // patients unlock is added if not already completed.
            if (progressionState.unlockedAreas.Contains("db8e8612-fd58-4e89-889c-21c378f0b01e") && progressionState.lockedSubMenus.Contains("Fusion"))
            {
                progressionState.lockedSubMenus.Remove("Fusion");
                if (!progressionState.completedEventIds.Contains("FusionUnlock"))
                {
                    progressionState.completedEventIds.Add("FusionUnlock");
                }

                if (!progressionState.completedEventIds.Contains("FusionUnlockStorytelling"))
                {
                    progressionState.completedEventIds.Add("FusionUnlockStorytelling");
                }

                if (!progressionState.progressionUnlocks.HasCompleted("Rare patients"))
                {
                    progressionState.progressionUnlocks.AddUnlock("Rare patients");
                }
            }
        }


        //reverse transform
        if (progressionState.unlockedFusionRecipes != null && progressionState.unlockedFusionRecipes.Contains("Transform") && !progressionState.unlockedFusionRecipes.Contains("ReverseTransform"))
        {
            // Any list holding Transform gains ReverseTransform if it lacks it.
            progressionState.unlockedFusionRecipes.Add("ReverseTransform");
        }


        #endregion
    }

    /// <summary>
    /// Migrates settings by their stored version and pulls out-of-range values back to defaults,
    /// changing the passed settings in place; the volume migration also pushes the new value to the
    /// audio manager.
    /// </summary>
    public void ValidateSettings(SettingsState settingsState)
    {
        // Settings saved below 509 get skill preview turned on, overriding whatever they stored.
        if (settingsState.version < 509)
        {
            settingsState.skillPreviewEnabled = true;
        }

        if (settingsState.version < 547)
        {
            // Below 547, master volume is capped at 0.5: 0.8 becomes 0.5 and 0.3 stays. The value
            // is then sent to an AudioManager found in the scene, inactive objects included; when
            // none exists, the null-conditional call skips it.
            if (settingsState.masterVolume > 0.5f)
            {
                settingsState.masterVolume = 0.5f;
            }

            FindObjectOfType<AudioManager>(true)?.ChangeVolumeMultiplier("master MG", settingsState.masterVolume);
        }

        //cam zoom range
        if(settingsState.currentCameraZoom < 3f || settingsState.currentCameraZoom > 6.5f)
        {
            // Zoom outside the closed range 3 to 6.5 is reset to 4: 7 or 2.5 becomes 4, while 3
            // and 6.5 are kept. This check runs for every version.
            settingsState.currentCameraZoom = 4f;
        }


        if (settingsState.version < 732)
        {
            // A speed multiplier of zero or below is set to 0.5; positive values are kept.
            if (settingsState.uiCameraSpeedMultiplier <= 0)
                settingsState.uiCameraSpeedMultiplier = 0.5f;

            // Below 732 the glitch effect is turned on whatever was stored.
            if (!settingsState.cameraGlitchEnabled)
                settingsState.cameraGlitchEnabled = true;
        }

        // Uses <= rather than <, so settings saved at 818 also get camera shaking turned on.
        if(settingsState.version <= 818 && !settingsState.cameraShakingEnabled)
        {
            settingsState.cameraShakingEnabled = true;    
        }


    }
}

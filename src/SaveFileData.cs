/*
 * CharacterState is the saved root of one character: its inventories, skill sets, progression
 * trees, currencies, skins, and a CharacterData holding the entity and level data. AddItem sends
 * each new item to the inventory or counter for its type and records some of them in a
 * recent-items list capped at 20. Both constructors wire characterData's level-up callback to
 * AddProgressionPoint, so every level gained adds one point to each progression tree.
 * UpdateCharacterEntityData must run before actor-dependent CharacterData methods are used: it
 * builds the live actor from the saved data and then points CharacterData at the actor's attribute
 * dictionary. ProgressionTreeState holds one tree's unlocks, spare points, refund count and
 * mind-key usage counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Mitevel.Transposition;
using JetBrains.Annotations;
using UnityEngine;
using Screens.SubScreens.Tooltips;
using System.Text;

[Serializable]
public class CharacterState
{
    public string saveId;
    public int version;
    public bool isEarlyAccess;
    public SynapseInventoryState synapseInventory;
    public SkillInventoryState skillInventory;
    [JsonIgnore]
    public SkillInventoryState awakenedSkillInventory;
    [JsonIgnore]
    public List<Skill> awakenedSkillsInTransposition;
    public List<SkillInventoryState> skillSets;
    public GearInventoryState gearInventory;
    public SimpleItemInventoryState ankhInventory;
    public SimpleItemInventoryState neuralKeyInventory;
    public SimpleItemInventoryState fusionCatalystInventory;
    public SimpleItemInventoryState evidenceInventory;
    public ProgressionTreeState progressionTreeState;
    public List<ProgressionTreeState> progressionTreeStates;
    public CharacterData characterData;
    public int currency;
    public int knowledgeShards;
    public List<GenericItemData> lastObtainedItems;
    public List<string> skinsUnlocked;
    public string currentSkin;
    public bool autoSelectSkin;
    public int fuelCount;
    public int loadedFuelCount;
    public int ponderShardCount;
    public int currentTreeIndex;

    [JsonIgnore]
    public ProgressionTreeState CurrentTreeState => progressionTreeStates[currentTreeIndex];

    public string GetPossessedAnkhsJsonString()
    {
        // Builds a key and object fragment, not a complete JSON document, so the caller must place
        // it inside an enclosing object. The output looks like
        // "current_ankhs":{"ankh_1":2,...,"ankh_4":0}.
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("\"current_ankhs\":{");
        stringBuilder.Append($"\"ankh_1\":{ankhInventory.GetItemIdCount("Dull Ankh")},");
        stringBuilder.Append($"\"ankh_2\":{ankhInventory.GetItemIdCount("Refined Ankh")},");
        stringBuilder.Append($"\"ankh_3\":{ankhInventory.GetItemIdCount("Shifting Ankh")},");
        stringBuilder.Append($"\"ankh_4\":{ankhInventory.GetItemIdCount("H-Ankh")}}}");
        return stringBuilder.ToString();
    }

    public string GetPossessedCatalystsJsonString()
    {
        // Same fragment format as the ankh method, with six catalyst counts.
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("\"current_catalysts\":{");
        stringBuilder.Append($"\"catalyst_1\":{fusionCatalystInventory.GetItemIdCount("Still catalyst")},");
        stringBuilder.Append($"\"catalyst_2\":{fusionCatalystInventory.GetItemIdCount("Silent catalyst")},");
        stringBuilder.Append($"\"catalyst_3\":{fusionCatalystInventory.GetItemIdCount("Whispering catalyst")},");
        stringBuilder.Append($"\"catalyst_4\":{fusionCatalystInventory.GetItemIdCount("Echoing catalyst")},");
        stringBuilder.Append($"\"catalyst_5\":{fusionCatalystInventory.GetItemIdCount("Roaring catalyst")},");
        stringBuilder.Append($"\"catalyst_6\":{fusionCatalystInventory.GetItemIdCount("Deafening catalyst")}}}");
        return stringBuilder.ToString();
    }

    public void AddItem(IItem item, GenericItem.eItemType type)
    {
        switch (type)
        {
            case GenericItem.eItemType.synapse:
                var synapse = (SynapseItem)item;
                synapseInventory.AddItem(synapse);

                // A synapse is always stored, but one with an "Instant damage" effect is left out
                // of lastObtainedItems.
                if (synapse.StoredData.Type == SynapseType.EFFECT && synapse.StoredData.Effect.MethodName == "Instant damage")
                    return;
                break;
            case GenericItem.eItemType.skill:
                // Skills fall through to the recent-items record. Every other listed type returns
                // early, so only synapses, skills and types absent from this switch are recorded.
                skillInventory.AddItem((SkillItem)item);
                break;
            case GenericItem.eItemType.ankh:
                ankhInventory.AddItem((SimpleItem)item);
                return;
            case GenericItem.eItemType.ponderShard:
                AddToPonderShards(item.Count);
                return;
            case GenericItem.eItemType.neuralKey:
                neuralKeyInventory.AddItem((SimpleItem)item);
                return;
            case GenericItem.eItemType.misc:
                // Misc items other than "Knowledge shard" are dropped without being stored.
                if (item.ItemId == "Knowledge shard")
                    AddToKnowledgeShards(item.Count);
                return;
            case GenericItem.eItemType.fusionCatalyst:
                fusionCatalystInventory.AddItem((SimpleItem)item);
                return;
            case GenericItem.eItemType.evidence:
                evidenceInventory.AddItem((SimpleItem)item);
                return;
            case GenericItem.eItemType.gear:
                var gear = (GearItem)item;

                // A coat carrying a cloak skin unlocks that skin, and it is only added to
                // skinsUnlocked once.
                if (gear.StoredData.Type == GearType.Coat && !string.IsNullOrEmpty(gear.StoredData.CloakSkinId) && !skinsUnlocked.Contains(gear.StoredData.CloakSkinId))
                    skinsUnlocked.Add(gear.StoredData.CloakSkinId);

                // Gear is stored with EquippedSlot set to -1, whatever slot value the item carried
                // when it arrived.
                gear.EquippedSlot = -1;
                gearInventory.AddItem(gear);
                return;
        }

        // The oldest entry is dropped once 20 are held. The check is for exactly 20, so a list
        // loaded with more entries is not trimmed.
        if (lastObtainedItems.Count == 20)
        {
            lastObtainedItems.RemoveAt(0);
        }

        lastObtainedItems.Add(new GenericItemData(type, item.ItemId));
    }

    /// <summary>
    /// None of these adders check bounds, so a negative value lowers the total.
    /// </summary>
    public void AddToCurrency(int value)
    {
        currency += value;
    }

    public void AddToKnowledgeShards(int value)
    {
        knowledgeShards += value;
    }

    public void AddToFuel(int value)
    {
        fuelCount += value;
    }

    public void AddToPonderShards(int value)
    {
        ponderShardCount += value;
    }

    public string GetPlayerDifficultyLocKey(int hiddenDifficultyScore, Tier mapTier, int baseDifficultyScore)
    {
        // Picks a base level for the map tier and scales it by how far the map's difficulty
        // exceeds the base. It then returns a localization key for the gap between that level and
        // the character's level.
        string title;
        int levelRecommendation = 0;

        // A tier not listed here leaves the recommendation at 0.
        switch (mapTier)
        {
            case Tier.T0:
                levelRecommendation = 5;
                break;
            case Tier.T1:
                levelRecommendation = 15;
                break;
            case Tier.T2:
                levelRecommendation = 25;
                break;
            case Tier.T3:
                levelRecommendation = 35;
                break;
            case Tier.T4:
                levelRecommendation = 45;
                break;
            case Tier.T5:
                levelRecommendation = 55;
                break;
        }

        // Only half of the excess difficulty counts, clamped to 1–1.6, so maps easier than the
        // base never lower the level. For example, hidden 150 over base 100 gives 1 + 0.5 × 0.5 =
        // 1.25, and T2 becomes round(25 × 1.25) = 31.
        var difficultyMultRatio = 1 + (hiddenDifficultyScore / ((float)baseDifficultyScore) - 1) * 0.5f;
        levelRecommendation = Mathf.RoundToInt(levelRecommendation * Mathf.Clamp(difficultyMultRatio, 1f, 1.6f));

        // Bands are relative to the character's level. At level 30, a recommendation of 31 fails
        // the ≤20 and ≤27 checks, passes ≤33, and is rated challenging.
        if (levelRecommendation <= characterData.LevelData.Level - 10)
            title = "estimatedDifficulty_simple";
        else if (levelRecommendation <= characterData.LevelData.Level - 3)
            title = "estimatedDifficulty_manageable";
        else if (levelRecommendation <= characterData.LevelData.Level + 3)
            title = "estimatedDifficulty_challenging";
        else if (levelRecommendation <= characterData.LevelData.Level + 12)
            title = "estimatedDifficulty_deadly";
        else
            title = "estimatedDifficulty_impossible";


        return title;
    }

    public void UpdateCharacterEntityData(IconsScriptableObject iconsSo)
    {
        // The actor gets an empty skill list and the saved attributes.
        characterData.ActualEntity = new TranspositionActor(characterData.EntityData, new List<Skill>(), iconsSo, false, characterData.EntityAttributes);
        // CharacterData now holds the actor's own attribute dictionary, so attribute changes made
        // on the actor are what get saved.
        characterData.EntityAttributes = characterData.ActualEntity.StatusComponent.Attributes;
    }

    /// <summary>
    /// Reached through characterData's callback once per level gained. Every tree, not only the
    /// current one, gains a point.
    /// </summary>
    public void AddProgressionPoint()
    {
        for (int i = 0; i < progressionTreeStates.Count; i++)
        {
            progressionTreeStates[i].availablePoints++;
        }
    }

    public List<Skill> GetEntitySkills()
    {
        var skillItems = new List<Skill>();
        var skillCount = skillInventory.equippedSkillItemIds.Count;

        // Empty slots are skipped, so the result can be shorter than the slot list. A listed id
        // missing from ItemsPerItemId throws.
        for (int i = 0; i < skillCount; i++)
        {
            var skillItemId = skillInventory.equippedSkillItemIds[i];
            if (string.IsNullOrEmpty(skillItemId))
                continue;

            var skill = skillInventory.ItemsPerItemId[skillItemId].GetSkill().Clone();
            skillItems.Add(skill);
        }

        return skillItems;
    }

    public List<Skill> GetEntityAugmentedSkills()
    {
        var skillItems = new List<Skill>();
        var skillCount = awakenedSkillInventory.equippedSkillItemIds.Count;

        for (int i = 0; i < skillCount; i++)
        {
            var skillItemId = awakenedSkillInventory.equippedSkillItemIds[i];
            // Unlike GetEntitySkills, empty or unknown slots add null, so result indices line up
            // with slot indices.
            if (!string.IsNullOrEmpty(skillItemId) && awakenedSkillInventory.ItemsPerItemId.ContainsKey(skillItemId))
            {
                var skill = awakenedSkillInventory.ItemsPerItemId[skillItemId].GetSkill().Clone();
                skillItems.Add(skill);
            }
            else
            {
                skillItems.Add(null);
            }
        }

        return skillItems;
    }

    /// <summary>
    /// returns the quantity of the seek item
    /// </summary>
    /// <param name="itemId"></param>
    /// <returns></returns>
    public int GetPossessedItemCount(string itemId)
    {
        // Inventories are searched in a fixed order and the first match wins. The skill inventory
        // is not searched, and an id found nowhere gives 0.
        if (evidenceInventory.ItemsPerItemId.ContainsKey(itemId))
            return evidenceInventory.ItemsPerItemId[itemId].Count;

        if (synapseInventory.ItemsPerItemId.ContainsKey(itemId))
            return synapseInventory.ItemsPerItemId[itemId].Count;

        if (gearInventory.ItemsPerItemId.ContainsKey(itemId))
            return gearInventory.ItemsPerItemId[itemId].Count;

        if (ankhInventory.ItemsPerItemId.ContainsKey(itemId))
            return ankhInventory.ItemsPerItemId[itemId].Count;

        if (fusionCatalystInventory.ItemsPerItemId.ContainsKey(itemId))
            return fusionCatalystInventory.ItemsPerItemId[itemId].Count;

        if (neuralKeyInventory.ItemsPerItemId.ContainsKey(itemId))
            return neuralKeyInventory.ItemsPerItemId[itemId].Count;

        return 0;
    }

    [JsonConstructor]
    public CharacterState(int version, bool isEarlyAccess, SynapseInventoryState synapseInventory, SkillInventoryState skillInventory, List<SkillInventoryState> skillSets, GearInventoryState gearInventory,
    SimpleItemInventoryState ankhInventory, SimpleItemInventoryState neuralKeyInventory, SimpleItemInventoryState fusionCatalystInventory, SimpleItemInventoryState evidenceInventory, List<ProgressionTreeState> progressionTreeStates,
    CharacterData characterData, int currency, int knowledgeShards, List<GenericItemData> lastObtainedItems, int fuelCount, int loadedFuelCount, int ponderShardCount, List<string> skinsUnlocked, string currentSkin, bool autoSelectSkin, string saveId,
    int currentTreeIndex, ProgressionTreeState progressionTreeState)
    {
        // Neural key, fusion catalyst and evidence inventories are replaced by empty ones when
        // missing from the save. All other values are kept as loaded, and characterData must not
        // be null.
        this.version = version;
        this.isEarlyAccess = isEarlyAccess;
        this.synapseInventory = synapseInventory;
        this.skillInventory = skillInventory;
        this.skillSets = skillSets;
        this.gearInventory = gearInventory;
        this.ankhInventory = ankhInventory;
        this.neuralKeyInventory = neuralKeyInventory;
        if (this.neuralKeyInventory == null)
            this.neuralKeyInventory = new SimpleItemInventoryState();

        this.fusionCatalystInventory = fusionCatalystInventory;
        if (this.fusionCatalystInventory == null)
            this.fusionCatalystInventory = new SimpleItemInventoryState();

        this.evidenceInventory = evidenceInventory;
        if (this.evidenceInventory == null)
            this.evidenceInventory = new SimpleItemInventoryState();

        this.progressionTreeState = progressionTreeState;
        this.progressionTreeStates = progressionTreeStates;
        this.characterData = characterData;
        // The level-up callback is set on every construction so that level-ups add points to this
        // instance's trees.
        this.characterData.SetAddProgressionPointsMethod(AddProgressionPoint);
        this.currency = currency;
        this.knowledgeShards = knowledgeShards;
        this.lastObtainedItems = lastObtainedItems;
        this.fuelCount = fuelCount;
        this.loadedFuelCount = loadedFuelCount;
        this.ponderShardCount = ponderShardCount;
        this.skinsUnlocked = skinsUnlocked;
        this.currentSkin = currentSkin;
        this.autoSelectSkin = autoSelectSkin;
        this.saveId = saveId;
        this.currentTreeIndex = currentTreeIndex;
        // This inventory is not saved, so it always starts empty after loading.
        this.awakenedSkillInventory = new SkillInventoryState();
    }

    public CharacterState()
    {
        saveId = string.Empty;
        version = 0;
        isEarlyAccess = false;
        synapseInventory = new SynapseInventoryState();
        skillInventory = new SkillInventoryState();
        awakenedSkillInventory = new SkillInventoryState();
        skillSets = new List<SkillInventoryState>
        {
            skillInventory
        };
        gearInventory = new GearInventoryState();
        ankhInventory = new SimpleItemInventoryState();
        neuralKeyInventory = new SimpleItemInventoryState();
        fusionCatalystInventory = new SimpleItemInventoryState();
        evidenceInventory = new SimpleItemInventoryState();
        characterData = new CharacterData();
        characterData.SetAddProgressionPointsMethod(AddProgressionPoint);
        currency = 0;
        knowledgeShards = 0;
        progressionTreeState = null;
        // One default tree at index 0 keeps CurrentTreeState valid.
        progressionTreeStates = new List<ProgressionTreeState> { new ProgressionTreeState() };
        lastObtainedItems = new List<GenericItemData>();
        currentTreeIndex = 0;
        fuelCount = 0;
        currentSkin = "1-Base";
        // The starting skin counts as unlocked.
        skinsUnlocked = new List<string>() { currentSkin };
        autoSelectSkin = true;
    }
}

[Serializable]
public class ProgressionTreeState
{
    public string treeName;
    public List<string> progressionTreeUnlocks;
    public string progressionTreeHash;
    public int availablePoints;
    public int refundCount;
    public Dictionary<string, int> usedMindKeys;

    public void UseMindKey(string id)
    {
        // The first use of an id creates a 0 entry and then raises it to 1.
        usedMindKeys ??= new Dictionary<string, int>();

        if (!usedMindKeys.ContainsKey(id))
            usedMindKeys.Add(id, 0);

        usedMindKeys[id]++;
    }

    public void RefundMindKey(string id)
    {
        usedMindKeys ??= new Dictionary<string, int>();

        if (!usedMindKeys.ContainsKey(id))
            return;

        usedMindKeys[id]--;

        // An entry that reaches zero is removed, so the dictionary never keeps zero counts.
        if (usedMindKeys[id] <= 0)
            usedMindKeys.Remove(id);
    }

    public bool IsFreeRefund()
    {
        // A refund is free while the tree has 16 or fewer unlocks, and a null unlock list counts
        // as 0.
        return (progressionTreeUnlocks?.Count ?? 0) <= 16;
    }

    [JsonConstructor]
    public ProgressionTreeState(string treeName, List<string> progressionTreeUnlocks, string progressionTreeHash, int availablePoints, int refundCount, Dictionary<string, int> usedMindKeys)
    {
        this.treeName = treeName;
        this.progressionTreeUnlocks = progressionTreeUnlocks;
        this.progressionTreeHash = progressionTreeHash;
        this.availablePoints = availablePoints;
        this.refundCount = refundCount;
        this.usedMindKeys = usedMindKeys;

        // Saves without mind-key data get an empty dictionary.
        this.usedMindKeys ??= new Dictionary<string, int>();
    }

    public ProgressionTreeState()
    {
        // New trees start empty with no points.
        treeName = "New mind tree";
        progressionTreeUnlocks = new List<string>();
        progressionTreeHash = "";
        availablePoints = 0;
        refundCount = 0;
        usedMindKeys = new Dictionary<string, int>();
    }
}

/*
 * Builds weighted item pools from the game database and rolls typed item ids from them. Initialize
 * must run before anything else: it groups each category's entries by tier into a
 * TieredRollWeights stored under a fixed string key, with whole-category and per-subtype variants
 * for synapses and gear. GenerateItems selects the tables that match the type flags and subtype,
 * keeps tiers up to six steps below the requested one, scales lower tiers down and applies
 * per-type multipliers, then merges the result into one RollWeights keyed by TypedItemId. It then
 * rolls the requested quantity, with optional exclusion.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Mitevel.Collections;

public class ProceduralItemGenerator
{
    /// <summary>
    /// Maps each key constant below to its tier-grouped table. It is null until Initialize runs and
    /// is read only through GetTieredRollWeights.
    /// </summary>
    private Dictionary<string, TieredRollWeights> _rollWeightsPerItemType;

    /// <summary>
    /// These strings serve only as lookup keys into _rollWeightsPerItemType, and every one of them
    /// is filled by Initialize.
    /// </summary>
    private const string SYNAPSE_TYPE_ID                    = "Synapses";
    private const string SYNAPSE_FORM_TYPE_ID               = "Form synapses";
    private const string SYNAPSE_EFFECT_TYPE_ID             = "Effect synapses";
    private const string SYNAPSE_EFFICIENCY_TYPE_ID         = "Efficiency synapses";
    private const string GEAR_TYPE_ID                       = "Gear";
    private const string GEAR_GLOVE_TYPE_ID                 = "Glove gears";
    private const string GEAR_COAT_TYPE_ID                  = "Coat gears";
    private const string GEAR_TRINKET_TYPE_ID               = "Trinket gears";
    private const string CURRENCY_TYPE_ID                   = "Currency items";
    private const string ANKH_TYPE_ID                       = "Ankhs";
    private const string PONDER_SHARD_TYPE_ID               = "Ponder shards";
    private const string NEURAL_KEY_TYPE_ID                 = "Neural keys";
    private const string FUSION_CATALYST_TYPE_ID            = "Fusion catalysts";
    private const string EVIDENCE_TYPE_ID                   = "Evidence";

    /// <summary>
    /// Creates a fresh map on each call, so calling it again rebuilds every table. Dictionary.Add
    /// in PopulateItemTypeRollWeights would throw on a repeated key, so each constant is used
    /// exactly once here.
    /// </summary>
    public void Initialize(GameDataDatabase gameDataDb)
    {
        _rollWeightsPerItemType = new Dictionary<string, TieredRollWeights>();
        
        // Droppable synapses are filtered once. The three subtype tables are built from this same
        // filtered array, so each is a subset of the whole-category table.
        SynapseData[] allSynapses = gameDataDb.GetSynapses().Where(x => x.canDrop).ToArray();

        PopulateItemTypeRollWeights<SynapseData>(SYNAPSE_TYPE_ID, GenericItem.eItemType.synapse, allSynapses);
        PopulateItemTypeRollWeights<SynapseData>(SYNAPSE_FORM_TYPE_ID,          GenericItem.eItemType.synapse, allSynapses.Where(x => x.type == SynapseType.FORM).ToArray());
        PopulateItemTypeRollWeights<SynapseData>(SYNAPSE_EFFECT_TYPE_ID,        GenericItem.eItemType.synapse, allSynapses.Where(x => x.type == SynapseType.EFFECT).ToArray());
        PopulateItemTypeRollWeights<SynapseData>(SYNAPSE_EFFICIENCY_TYPE_ID,    GenericItem.eItemType.synapse, allSynapses.Where(x => x.type == SynapseType.EFFICIENCY).ToArray());
        // Currency, ankh, neural key and ponder shard entries are taken without a drop filter,
        // unlike synapses, gear, fusion catalysts and evidence.
        SimpleItemizable[] allCurrencyItems = gameDataDb.GetCurrencyItems().ToArray();
        PopulateItemTypeRollWeights<SimpleItemizable>(CURRENCY_TYPE_ID, GenericItem.eItemType.currencyItem, allCurrencyItems);
        SimpleItemizable[] allAnkhItems = gameDataDb.GetAnkhItems().ToArray();
        PopulateItemTypeRollWeights<SimpleItemizable>(ANKH_TYPE_ID, GenericItem.eItemType.ankh, allAnkhItems);

        GearData[] allGear = gameDataDb.GetGear().Where(x => x.canDrop).ToArray();
        PopulateItemTypeRollWeights<GearData>(GEAR_TYPE_ID,                   GenericItem.eItemType.gear, allGear);
        PopulateItemTypeRollWeights<GearData>(GEAR_GLOVE_TYPE_ID,             GenericItem.eItemType.gear, allGear.Where(x => x.type == GearType.Gloves).ToArray());
        PopulateItemTypeRollWeights<GearData>(GEAR_COAT_TYPE_ID,              GenericItem.eItemType.gear, allGear.Where(x => x.type == GearType.Coat).ToArray());
        PopulateItemTypeRollWeights<GearData>(GEAR_TRINKET_TYPE_ID,           GenericItem.eItemType.gear, allGear.Where(x => x.type == GearType.Trinket).ToArray());
        // The single ponder shard entry is wrapped in a one-element array so it goes through the
        // same table builder.
        SimpleItemizable[] ponderShardItem = new[]{ gameDataDb.GetPonderShardItem() };
        PopulateItemTypeRollWeights<SimpleItemizable>(PONDER_SHARD_TYPE_ID, GenericItem.eItemType.ponderShard, ponderShardItem);
        SimpleItemizable[] neuralKeyItems = gameDataDb.GetNeuralKeyItems().ToArray();
        PopulateItemTypeRollWeights<SimpleItemizable>(NEURAL_KEY_TYPE_ID, GenericItem.eItemType.neuralKey, neuralKeyItems);
        SimpleItemizable[] fusionCatalystItems = gameDataDb.GetFusionCatalystItems().Where(x => x.CanDrop).ToArray();
        PopulateItemTypeRollWeights<SimpleItemizable>(FUSION_CATALYST_TYPE_ID, GenericItem.eItemType.fusionCatalyst, fusionCatalystItems);
        SimpleItemizable[] evidenceItems = gameDataDb.GetEvidenceItems().Where(x => x.CanDrop).ToArray();
        PopulateItemTypeRollWeights<SimpleItemizable>(EVIDENCE_TYPE_ID, GenericItem.eItemType.evidence, evidenceItems);
    }

    /// <summary>
    /// Returns at most quantity ids, possibly fewer, and possibly repeats. An id repeats only when
    /// noDuplicates is false and IsFungibleType is false for its type; otherwise each pick joins
    /// the exclusion list.
    /// </summary>
    public List<TypedItemId> GenerateItems(Tier tier, int quantity, GenericItem.eItemType typeConstraints, int subTypeConstraint, List<TypedItemId> excludedItemIds, 
        Dictionary<GenericItem.eItemType, float> typeWeightsMultipliers, bool noDuplicates)
    {
        RollWeights<TypedItemId> rollWeight = GetCustomRollWeight(tier, typeConstraints, subTypeConstraint, typeWeightsMultipliers);
        // If no table matches the flags or no entry falls in the valid tiers, this logs a warning
        // and returns an empty list before any roll.
        if (rollWeight.GetWeightsDict().NullOrEmpty())
        {
            string excludedItemIdsStr = "";
            if (excludedItemIds != null)
            {
                foreach (TypedItemId itemId in excludedItemIds)
                {
                    excludedItemIdsStr += itemId.id + ", ";
                }
            }

            Debug.LogWarning($"GenerateItems - empty weights dict with the following params: tier = {tier}; typeConstraints = {typeConstraints}; subTypeConstraint = {subTypeConstraint}; noDuplicates = {noDuplicates}; excludedItemIds = {excludedItemIdsStr}");
            return new List<TypedItemId>();
        }

        List<TypedItemId> generatedItems = new List<TypedItemId>();

        // Counts how many excluded ids are actually in the pool. Example: pool A, B, C with
        // exclusions [A, X] gives 1. With noDuplicates and quantity 3, rolls B (count 2), then C
        // (count 3), and the third pass returns [B, C].
        int countToBeExcluded = 0;
        if (!excludedItemIds.NullOrEmpty())
        {
            foreach (TypedItemId typedItemId in excludedItemIds)
            {
                if (rollWeight.GetWeightsDict().ContainsKey(typedItemId))
                {
                    countToBeExcluded++;
                }
            }
        }

        for (int i = 0; i < quantity; i++)
        {
            // Stops once every remaining key is excluded; an exhausted pool returns the items
            // already rolled this call, an empty list when none were.
            if (rollWeight.GetWeightsDict().Count <= countToBeExcluded)
            {
                string excludedItemIdsStr = "";
                if (excludedItemIds != null)
                {
                    foreach (TypedItemId excludedItemId in excludedItemIds)
                    {
                        excludedItemIdsStr += excludedItemId.id + ", ";
                    }
                }
                
                string typeWeightsMultipliersStr = "";
                if (typeWeightsMultipliers != null)
                {
                    foreach (KeyValuePair<GenericItem.eItemType,float> typeWeightMultiplier in typeWeightsMultipliers)
                    {
                        typeWeightsMultipliersStr += typeWeightMultiplier.Key + " = " + typeWeightMultiplier.Value + ", ";
                    }
                }
                Debug.LogWarning($"GenerateItems - empty weights dict with the following params: tier = {tier}; typeConstraints = {typeConstraints}; subTypeConstraint = {subTypeConstraint}; noDuplicates = {noDuplicates}; excludedItemIds = {excludedItemIdsStr}; typeWeightsMultipliers = {typeWeightsMultipliersStr}");
                return generatedItems;
            }
            
            // With no exclusion list the stored weights are rolled directly. Otherwise
            // GetRollParameterized rolls on a copy without the excluded keys, with no weight
            // modifiers and no lucky rolls.
            TypedItemId itemId = excludedItemIds == null ? rollWeight.GetRoll() : rollWeight.GetRollParameterized(excludedItemIds, null, 0);
            generatedItems.Add(itemId);
            
            // Each pick added here also raises countToBeExcluded, so the loop check above sees
            // the pool shrink as items are rolled.
            if (noDuplicates || GenericItem.IsFungibleType(itemId.type))
            {
                // A new list is created only when the caller passed null. Otherwise picks are
                // appended to the caller's own list, and the caller sees them after the call
                // returns.
                excludedItemIds ??= new List<TypedItemId>();
                excludedItemIds.Add(itemId);
                countToBeExcluded++;
            }
        }

        return generatedItems;
    }

    /// <summary>
    /// Merges every selected table into one dictionary. A table's multiplier defaults to 1 when
    /// typeWeightsMultipliers is null or has no entry for that table's item type. Example:
    /// multiplier gear = 2 on a gear entry of rarity 3, two tiers below the reference tier, gives 3
    /// × 0.5 × 2 = 3.
    /// </summary>
    private RollWeights<TypedItemId> GetCustomRollWeight(Tier tier, GenericItem.eItemType typeConstraints, 
        int subTypeConstraint, Dictionary<GenericItem.eItemType, float> typeWeightsMultipliers)
    {
        List<TieredRollWeights> tieredRollWeights = GetTieredRollWeights(typeConstraints, subTypeConstraint);
        Dictionary<TypedItemId, float> mergedRollWeights = new Dictionary<TypedItemId, float>();

        List<Tier> validDropTiers = GetValidDropTiers(tier);
        
        foreach (TieredRollWeights tieredRollWeight in tieredRollWeights)
        {
            tieredRollWeight.GetRollWeightsAdjusted(validDropTiers, tier, 
                    typeWeightsMultipliers != null && typeWeightsMultipliers.ContainsKey(tieredRollWeight.ItemType) ? 
                        typeWeightsMultipliers[tieredRollWeight.ItemType] : 1)
                .ToList().ForEach(x => {
                    // Keys pair the table's item type with the id. At most one synapse table and
                    // one gear table are chosen, and the other tables each carry a different type,
                    // so keys from different tables do not collide.
                    mergedRollWeights.Add(new TypedItemId(tieredRollWeight.ItemType, x.Key), x.Value);
                });
        }

        return new RollWeights<TypedItemId>(mergedRollWeights);
    }

    /// <summary>
    /// typeConstraints is tested as flags, so several categories can be combined. The same
    /// subTypeConstraint applies to both synapses and gear: below 0 selects the whole category, 0
    /// selects form or gloves, 1 selects effect or coat, and any larger value selects efficiency or
    /// trinket.
    /// </summary>
    private List<TieredRollWeights> GetTieredRollWeights(GenericItem.eItemType typeConstraints, int subTypeConstraint)
    {
        List<TieredRollWeights> tieredRollWeights = new List<TieredRollWeights>();
        
        if (typeConstraints.HasFlag(GenericItem.eItemType.synapse))
        {
            if (subTypeConstraint < 0) { tieredRollWeights.Add(_rollWeightsPerItemType[SYNAPSE_TYPE_ID]); }
            else if (subTypeConstraint == 0) { tieredRollWeights.Add(_rollWeightsPerItemType[SYNAPSE_FORM_TYPE_ID]); }
            else if (subTypeConstraint == 1) { tieredRollWeights.Add(_rollWeightsPerItemType[SYNAPSE_EFFECT_TYPE_ID]); }
            else { tieredRollWeights.Add(_rollWeightsPerItemType[SYNAPSE_EFFICIENCY_TYPE_ID]); }
        }
        if (typeConstraints.HasFlag(GenericItem.eItemType.currencyItem)) { tieredRollWeights.Add(_rollWeightsPerItemType[CURRENCY_TYPE_ID]); }
        if (typeConstraints.HasFlag(GenericItem.eItemType.ankh)) { tieredRollWeights.Add(_rollWeightsPerItemType[ANKH_TYPE_ID]); }
        if (typeConstraints.HasFlag(GenericItem.eItemType.gear))
        {
            if (subTypeConstraint < 0) { tieredRollWeights.Add(_rollWeightsPerItemType[GEAR_TYPE_ID]); }
            else if (subTypeConstraint == 0) { tieredRollWeights.Add(_rollWeightsPerItemType[GEAR_GLOVE_TYPE_ID]); }
            else if (subTypeConstraint == 1) { tieredRollWeights.Add(_rollWeightsPerItemType[GEAR_COAT_TYPE_ID]); }
            else { tieredRollWeights.Add(_rollWeightsPerItemType[GEAR_TRINKET_TYPE_ID]); }
        }
        if (typeConstraints.HasFlag(GenericItem.eItemType.ponderShard)) { tieredRollWeights.Add(_rollWeightsPerItemType[PONDER_SHARD_TYPE_ID]); }
        if (typeConstraints.HasFlag(GenericItem.eItemType.neuralKey)) { tieredRollWeights.Add(_rollWeightsPerItemType[NEURAL_KEY_TYPE_ID]); }
        if (typeConstraints.HasFlag(GenericItem.eItemType.fusionCatalyst)) { tieredRollWeights.Add(_rollWeightsPerItemType[FUSION_CATALYST_TYPE_ID]); }
        if (typeConstraints.HasFlag(GenericItem.eItemType.evidence)) { tieredRollWeights.Add(_rollWeightsPerItemType[EVIDENCE_TYPE_ID]); }
        
        return tieredRollWeights;
    }

    /// <summary>
    /// Returns the reference tier and every second tier below it, at most four entries, stopping at
    /// 0. Example: reference value 7 gives 7, 5, 3, 1; value 2 gives 2, 0. Tiers above the
    /// reference are never included.
    /// </summary>
    private List<Tier> GetValidDropTiers(Tier refTier)
    {
        List<Tier> dropTiers = new List<Tier>();
        
        int refTierValue = (int)refTier;
        for (int i = refTierValue; i >= 0 && i >= refTierValue - 6; i -= 2)
        {
            dropTiers.Add((Tier)i);
        }
        
        return dropTiers;
    }

    /// <summary>
    /// Each entry's Rarity is stored unchanged as its weight, under its own Tier. Ids must be
    /// unique within a tier, or Dictionary.Add throws.
    /// </summary>
    private void PopulateItemTypeRollWeights<T>(string typeId, GenericItem.eItemType itemType, T[] database)
        where T : IItemizable
    {
        Dictionary<Tier, Dictionary<string, float>> rollWeights = new Dictionary<Tier, Dictionary<string, float>>();
        foreach (T itemizable in database)
        {
            if (!rollWeights.ContainsKey(itemizable.Tier))
            {
                rollWeights.Add(itemizable.Tier, new Dictionary<string, float>());
            }
            
            rollWeights[itemizable.Tier].Add(itemizable.Id, itemizable.Rarity);
        }
        
        TieredRollWeights tieredRollWeight = new TieredRollWeights(itemType, rollWeights);
        _rollWeightsPerItemType.Add(typeId, tieredRollWeight);
    }
}

/// <summary>
/// Holds one category's weights grouped by tier, tagged with the item type that GetCustomRollWeight
/// uses for keys and multipliers.
/// </summary>
public class TieredRollWeights
{
    public GenericItem.eItemType ItemType { get; private set; }

    private Dictionary<Tier, Dictionary<string, float>> _rollWeights;

    /// <summary>
    /// Tiers in the list that have no entries in this table are skipped. The result is a new
    /// dictionary, so the stored weights stay unchanged.
    /// </summary>
    public Dictionary<string, float> GetRollWeightsAdjusted(List<Tier> tiers, Tier refTier, float weightMultiplier)
    {
        Dictionary<string, float> rollWeightsAdj = new Dictionary<string, float>();

        foreach (Tier tier in tiers)
        {
            if (_rollWeights.ContainsKey(tier))
            {
                Dictionary<string, float> rollWeightsAtTier = _rollWeights[tier];

                // Tiers at or above the reference keep full weight. Lower tiers are halved for
                // every two steps down: differences of 2, 4 and 6 give 1/2, 1/4 and 1/8.
                float tierAdjustment = (int) refTier <= (int) tier ? 1 : 1.0f / Mathf.Pow(2, ((int) refTier - (int) tier) / 2f);
                foreach (KeyValuePair<string,float> rollWeight in rollWeightsAtTier)
                {
                    // An id must appear in only one of the requested tiers, or Add throws.
                    rollWeightsAdj.Add(rollWeight.Key, rollWeight.Value * tierAdjustment * weightMultiplier);
                }
            }
        }

        return rollWeightsAdj;
    }
    
    public TieredRollWeights(GenericItem.eItemType itemType, Dictionary<Tier, Dictionary<string, float>> rollWeights)
    {
        ItemType = itemType;
        _rollWeights = rollWeights;
    }
}

/// <summary>
/// Plain value pair whose dictionary and list lookups use struct field equality. The same id under
/// two different types counts as two distinct keys.
/// </summary>
public struct TypedItemId
{
    public GenericItem.eItemType type;
    public string id;

    public TypedItemId(GenericItem.eItemType type, string id)
    {
        this.type = type;
        this.id = id;
    }
}

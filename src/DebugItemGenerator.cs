/*
 * Debug tooling that creates items and currency straight into the player's character state. Scene
 * references are found once in Start, and the generator asset is set in the inspector. Item
 * creation turns a tier into a random difficulty and asks the generator for a reward list
 * constrained to one item id. It then adds the first result to the matching inventory and notifies
 * the first-time-user observer. DebugGenerateOneOfEach does this for every database entry and
 * saves once, while the single-item calls and the currency methods never save.
 */
using System.Collections.Generic;
using UnityEngine;
public class DebugItemGenerator : MonoBehaviour
{
    [SerializeField]
    private ProceduralGenerationScriptableObject _procGenSo;
    private GameState _gameState;
    private GameDataDatabase _gameDatabase;
    private NeuralShapingSubMenu _neuralShapingMenu;
    private ShopMenu _shopMenu;
    private CurrencyDisplay _currencyDisplay;
    private KnowledgeShardsDisplay _shardsDisplay;
    private FTUEObserver _ftueObserver;

    private void Start()
    {
        // Passing true also finds inactive objects, so menus hidden at scene start are still
        // found; every public method relies on these fields, so calling one before Start has run
        // dereferences null.
        _gameState = FindObjectOfType<GameState>(true);
        _gameDatabase = FindObjectOfType<GameDataDatabase>(true);
        _neuralShapingMenu = FindObjectOfType<NeuralShapingSubMenu>(true);
        _shopMenu = FindObjectOfType<ShopMenu>(true);
        _currencyDisplay = FindObjectOfType<CurrencyDisplay>(true);
        _shardsDisplay = FindObjectOfType<KnowledgeShardsDisplay>(true);
        _ftueObserver = FindObjectOfType<FTUEObserver>(true);
    }

    public void DebugGenerateOneOfEach()
    {
        SynapseData[] synapses = _gameDatabase.GetSynapses();
        GearData[] gear = _gameDatabase.GetGear();
        List<SimpleItemizable> ankhs = _gameDatabase.GetAnkhItems();
        List<SimpleItemizable> neuralKeys = _gameDatabase.GetNeuralKeyItems();
        List<SimpleItemizable> catalysts = _gameDatabase.GetFusionCatalystItems();
        List<SimpleItemizable> evidences = _gameDatabase.GetEvidenceItems();
        foreach (SynapseData synapse in synapses)
        {
            // Synapses and gear use the quality overload with Quality.NORMAL and enhance level 0;
            // the simple item lists below use the overload that takes no quality or enhance level.
            DebugGenerateItem(GenericItem.eItemType.synapse, synapse.Id, Quality.NORMAL, synapse.Tier, 0);
        }
        foreach (GearData g in gear)
        {
            DebugGenerateItem(GenericItem.eItemType.gear, g.Id, Quality.NORMAL, g.Tier, 0);
        }
        foreach (var ankh in ankhs)
        {
            DebugGenerateItem(GenericItem.eItemType.ankh, ankh.Id, ankh.Tier);
        }
        foreach (var neuralKey in neuralKeys)
        {
            DebugGenerateItem(GenericItem.eItemType.neuralKey, neuralKey.Id, neuralKey.Tier);
        }
        foreach (var fusionCat in catalysts)
        {
            DebugGenerateItem(GenericItem.eItemType.fusionCatalyst, fusionCat.Id, fusionCat.Tier);
        }
        foreach (var evidence in evidences)
        {
            DebugGenerateItem(GenericItem.eItemType.evidence, evidence.Id, evidence.Tier);
        }

        // A single save covers every item generated above, because DebugGenerateItem only changes
        // in-memory state.
        _gameState.SaveCharacterData();
    }

    public void DebugGenerateItem(GenericItem.eItemType itemType, string itemId, Quality qualityConstraint, Tier awardedFromTier, int enhanceLvl)
    {
        // The tier becomes a random difficulty, which GenerateItem passes on as the reward level
        // and maps back to a tier with GetTier.
        int awardedFromDifficulty = _procGenSo.GetRandomTierDifficulty(awardedFromTier);
        List<GenericItem> items = GenerateItem(itemType, itemId, qualityConstraint, awardedFromDifficulty, enhanceLvl);
        // Only the first generated item is used, and an empty result list makes this index throw.
        AddItemToInventory(items[0]);
    }

    public void DebugGenerateItem(GenericItem.eItemType itemType, string itemId, Tier awardedFromTier)
    {
        int awardedFromDifficulty = _procGenSo.GetRandomTierDifficulty(awardedFromTier);
        List<GenericItem> items = GenerateItem(itemType, itemId, awardedFromDifficulty);
        AddItemToInventory(items[0]);
    }

    private List<GenericItem> GenerateItem(GenericItem.eItemType itemType, string itemId, int rewardLevel)
    {
        // The enhance level comes from the current patient's map and falls back to 0 when any link
        // in the chain is null; an empty itemId passes no constraint, so the item is not pinned to
        // an id.
        return _procGenSo.GenerateItemRewards(
            _procGenSo.GetTier(rewardLevel),
            rewardLevel,
            1,
            itemType,
            _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0,
            constrainedGenerationParams: !string.IsNullOrEmpty(itemId) ? new() { new ConstrainedItemGenerationParams(itemType, itemId) } : null);
    }

    private List<GenericItem> GenerateItem(GenericItem.eItemType itemType, string itemId, Quality qualityConstraint, int rewardLevel, int enhanceLvl)
    {
        // Unlike the other overload, this one passes an extra -1 before the enhance level, and its
        // constraint also carries the quality as an int and the enhance level.
        return _procGenSo.GenerateItemRewards(
            _procGenSo.GetTier(rewardLevel),
            rewardLevel,
            1,
            itemType,
            -1,
            _gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel ?? 0,
            constrainedGenerationParams: !string.IsNullOrEmpty(itemId) ? new() { new ConstrainedItemGenerationParams(itemType, itemId, (int)qualityConstraint, enhanceLvl) } : null);
    }

    private void AddItemToInventory(GenericItem item)
    {
        // Types not listed here are added to no inventory, but the notification below is still
        // sent for them.
        switch (item.ItemType)
        {
            case GenericItem.eItemType.synapse:
                _gameState.characterState.AddItem((SynapseItem)item.GetData(), item.ItemType);
                // The synapse menu is refreshed so the new synapse shows without reopening it.
                _neuralShapingMenu.UpdateSynapseInventory();
                break;
            case GenericItem.eItemType.ponderShard:
                _gameState.characterState.AddItem((SimpleItem)item.GetData(), item.ItemType);
                // Ponder shards also raise the lifetime total by item.Count, not by one.
                _gameState.progressionState.playerStateMetadata.totalPonderShardsCollected += item.Count;
                break;
            case GenericItem.eItemType.ankh:
            case GenericItem.eItemType.neuralKey:
            case GenericItem.eItemType.fusionCatalyst:
            case GenericItem.eItemType.evidence:
                _gameState.characterState.AddItem((SimpleItem)item.GetData(), item.ItemType);
                break;
            case GenericItem.eItemType.gear:
                _gameState.characterState.AddItem((GearItem)item.GetData(), item.ItemType);
                break;
        }

        _ftueObserver.ReceiveNotification("Obtained item", item);
    }

    // UI
    public void ClearSynapses()
    {
        _gameState.characterState.synapseInventory.ItemList.Clear();
        _gameState.SaveCharacterData();
        _neuralShapingMenu.UpdateSynapseInventory();
    }

    public void ClearGear()
    {
        // Unlike ClearSynapses, no menu is refreshed after the gear list is emptied.
        _gameState.characterState.gearInventory.ItemList.Clear();
        _gameState.SaveCharacterData();
    }

    public void RegenerateShop()
    {
        _shopMenu.GenerateNewItems();
    }

    public void AddCurrency(int amount)
    {
        _gameState.characterState.AddToCurrency(amount);
        // Current currency, the lifetime total and the on-screen display are all changed together,
        // but nothing is saved here.
        _gameState.progressionState.playerStateMetadata.totalCurrencyCollected += amount;
        _currencyDisplay.AddCurrency(amount);
    }

    public void AddShards(int amount)
    {
        _gameState.characterState.AddToKnowledgeShards(amount);
        _gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected += amount;
        _shardsDisplay.AddKnowledgeShards(amount);
    }
}

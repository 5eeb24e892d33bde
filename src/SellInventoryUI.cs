/*
 * Builds the sell list from the character's inventories for the selected tab and search text, and
 * wires each entry's click to a sale. The tab toggles and the search field hooked in Initialize
 * both end in ResetAndInstantiate. That method rebuilds the list through GetItems and then sets
 * every draggable's click callback. TriggerSale hands the item to the shop menu, whose callback
 * removes the item from its owner and rebuilds the list again.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The shop's sell panel: the player's synapses, gear, ankhs and catalysts, all in the first tab
/// and by kind in the others, found by name or keyword in the search field. Clicking an item
/// opens the shop menu's sale popup; a confirmed sale takes the item from the character's
/// inventory.
/// </summary>
public class SellInventoryUI : InventoryUI<GenericItem, GenericItemDraggable>
{
    /// <summary>
    /// Tab indexes follow the order of _tabToggles, so toggle 0 selects ALL_TAB.
    /// </summary>
    private const int ALL_TAB = 0;
    private const int SYNAPSE_TAB = 1;
    private const int GEAR_TAB = 2;
    private const int SIMPLE_ITEM_TAB = 3;

    [SerializeField] private List<Toggle> _tabToggles;
    [SerializeField] private TMP_InputField _searchField;

    private ShopMenu _shopMenu;
    private NeuralShapingSubMenu _neuralShapingMenu;
    private GearMenu _gearMenu;
    private SynapseTooltipWidget _synapseTooltip;
    private SimpleItemTooltipWidget _simpleItemTooltip;
    private GearTooltipWidget _gearTooltip;
    private GearTooltipWidget _secondaryGearTooltip;
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private AffixInterpreter _affixInterpreter;

    /// <summary>
    /// Starts at 0, the all tab, until a toggle or ChangeShopTabToggle changes it.
    /// </summary>
    private int _selectedTab;
    /// <summary>
    /// Always stored trimmed and lower-case, so matching only has to lower-case the item side.
    /// </summary>
    private string _searchText = "";

    public void Initialize(ShopMenu shopMenu, NeuralShapingSubMenu neuralShapingMenu, GearMenu gearMenu, SynapseTooltipWidget synapseTooltip,
        SimpleItemTooltipWidget simpleItemTooltip, GearTooltipWidget gearTooltip, GearTooltipWidget secondaryGearTooltip, GameState gameState,
        GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        InitializeInternal(iconsSo, uiGraphicsSo, audioManager);
        _shopMenu = shopMenu;
        _neuralShapingMenu = neuralShapingMenu;
        _gearMenu = gearMenu;
        _synapseTooltip = synapseTooltip;
        _simpleItemTooltip = simpleItemTooltip;
        _gearTooltip = gearTooltip;
        _secondaryGearTooltip = secondaryGearTooltip;
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _affixInterpreter = affixInterpreter;

        for (int i = 0; i < _tabToggles.Count; i++)
        {
            // Copied to a local so each listener keeps its own index rather than the loop
            // variable's final value.
            int tab = i;
            // Only the toggle being switched on reacts; the one being switched off is ignored.
            _tabToggles[i].onValueChanged.AddListener(isOn => { if (isOn) SelectTab(tab); });
        }
        _searchField.onValueChanged.AddListener(OnSearchFieldChanged);
    }

    private void SelectTab(int tab)
    {
        _selectedTab = tab;
        ResetAndInstantiate();
        ResetScrollPosition();
    }

    /// <summary>
    /// Setting the toggle without notify avoids a second rebuild from its listener; a tab index
    /// with no toggle is still selected.
    /// </summary>
    public void ChangeShopTabToggle(int tab)
    {
        if (tab < _tabToggles.Count)
        {
            _tabToggles[tab].SetIsOnWithoutNotify(true);
        }
        SelectTab(tab);
    }

    public void SetSearchFieldValue(string text)
    {
        _searchField.SetTextWithoutNotify(text);
        // The field is set silently and the handler is called once by hand, so the list is rebuilt
        // exactly once.
        OnSearchFieldChanged(text);
    }

    private void OnSearchFieldChanged(string text)
    {
        // Example: "  Rare " becomes "rare"; a null text becomes empty and shows every item.
        _searchText = (text ?? "").Trim().ToLowerInvariant();
        ResetAndInstantiate();
        ResetScrollPosition();
    }

    /// <summary>
    /// Tab 0 holds every sellable item, so that a search finds an item whatever its kind; the
    /// other tabs hold the synapses, the gear, and the ankhs and catalysts.
    /// </summary>
    protected override IEnumerable<GenericItem> GetItems()
    {
        List<GenericItem> items = new List<GenericItem>();
        // ALL_TAB passes all three checks, so the all tab lists synapses first, then gear, then
        // ankhs and catalysts.
        if (_selectedTab == ALL_TAB || _selectedTab == SYNAPSE_TAB)
        {
            items.AddRange(Wrap(_gameState.characterState.synapseInventory.ItemList, GenericItem.eItemType.synapse));
        }
        if (_selectedTab == ALL_TAB || _selectedTab == GEAR_TAB)
        {
            items.AddRange(Wrap(_gameState.characterState.gearInventory.ItemList, GenericItem.eItemType.gear));
        }
        if (_selectedTab == ALL_TAB || _selectedTab == SIMPLE_ITEM_TAB)
        {
            // Ankhs and catalysts are filtered by the search and wrapped directly, without the
            // saved-data restore that Wrap applies.
            items.AddRange(_gameState.characterState.ankhInventory.ItemList.Concat(_gameState.characterState.fusionCatalystInventory.ItemList)
                .Where(MatchesSearch).Select(x => new GenericItem(x)));
        }
        return items;
    }

    private IEnumerable<GenericItem> Wrap(IEnumerable<IItem> items, GenericItem.eItemType type)
    {
        foreach (IItem item in items.Where(MatchesSearch))
        {
            GenericItem genericItem = new GenericItem(type, item.ItemId, item);
            // Each synapse or gear wrapper restores its saved data through the database and affix
            // interpreter before it is shown.
            genericItem.RestoreSavedData(_gameDataDb, _affixInterpreter);
            yield return genericItem;
        }
    }

    private bool MatchesSearch(IItem item)
    {
        // An empty search matches every item.
        if (string.IsNullOrEmpty(_searchText)) return true;

        // A synapse is named by its stored data; any other item is named by GetDataName.
        string name = item is SynapseItem synapseItem ? synapseItem.StoredData.Name : item.GetDataName();
        // An item matches on a name substring or a quality keyword; the tag and tier keywords are
        // tried only for synapses.
        return name.ToLowerInvariant().Contains(_searchText)
            || InventorySearchFieldHelper.DoesKeywordMatchQuality(item.GetQuality(), _searchText)
            || (item is SynapseItem synapse && (InventorySearchFieldHelper.DoesKeywordMatchSynapseTag(synapse.StoredData.SynapseTags, _searchText)
                || InventorySearchFieldHelper.DoesKeywordMatchTier(synapse.StoredData.Tier, _searchText)));
    }

    protected override void InitializeDraggable(GameObject draggableObject, GenericItemDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, _synapseTooltip, null, null, _simpleItemTooltip, _gearTooltip, _secondaryGearTooltip,
            _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
    }

    public override void ResetAndInstantiate()
    {
        // The base rebuild comes first, because the click callbacks are set on the draggables it
        // creates.
        base.ResetAndInstantiate();

        foreach (GenericItemDraggable draggable in GetAllDraggables())
        {
            // The item is read into a local so each callback sells its own draggable's item.
            IItem item = draggable.Item.GetData();
            draggable.SetOnClickCallback(() => TriggerSale(item));
        }
    }

    /// <summary>
    /// Once the sale is confirmed, the owner of the item takes it away (the forge for a synapse,
    /// the gear menu for gear), and the panel shows what is left.
    /// </summary>
    private void TriggerSale(IItem item)
    {
        // The continuation runs when the shop menu calls it back with the sold items.
        _shopMenu.TriggerItemSale(item, soldItems =>
        {
            // Synapses and gear are removed by their menus; any other item is cast to a simple
            // item.
            if (item is SynapseItem)
            {
                _neuralShapingMenu.TriggerSynapseSaleCallback(soldItems, false);
            }
            else if (item is GearItem)
            {
                _gearMenu.TriggerGearSaleCallback(soldItems);
            }
            else
            {
                SimpleItem simpleItem = (SimpleItem)item;
                // An ankh is taken from the ankh inventory; every other simple item is taken from
                // the catalyst inventory.
                SimpleItemInventoryState inventory = simpleItem.GetItemType() == GenericItem.eItemType.ankh ?
                    _gameState.characterState.ankhInventory : _gameState.characterState.fusionCatalystInventory;
                inventory.RemoveItem(simpleItem, true);
            }

            // The list is rebuilt after the removal so the sold item no longer appears.
            ResetAndInstantiate();
        });
    }
}

/*
 * Lists one tab's shop entries from the hub state and opens a purchase for the clicked entry.
 * ResetAndInstantiate snapshots the tab's entries into _displayedShopItems and lets the base build
 * draggables from them through GetItems. It then pairs entry i with draggable i for the click
 * callback and the labels. UpdateText relies on that same index pairing to refresh one entry's
 * count and price.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The shop's stock, by tab: the items sold for currency, those sold for knowledge shards, and
/// the items the player sold that can be bought back. Clicking an item opens the shop menu's
/// purchase popup.
/// </summary>
public class ShopInventoryUI : InventoryUI<GenericItem, GenericItemDraggable>
{
    /// <summary>
    /// Member order matches the toggle order: toggle i selects (ShopTab)i.
    /// </summary>
    public enum ShopTab
    {
        currency,
        shards,
        buyback
    }

    /// <summary>
    /// Name of the child object under each draggable that holds the price label.
    /// </summary>
    private const string PRICE_TEXT = "Price";

    [SerializeField] private List<Toggle> _tabToggles;

    private ShopMenu _shopMenu;
    private SynapseTooltipWidget _synapseTooltip;
    private SimpleItemTooltipWidget _simpleItemTooltip;
    private GearTooltipWidget _gearTooltip;
    private GearTooltipWidget _secondaryGearTooltip;
    private GameState _gameState;
    /// <summary>
    /// Snapshot of the selected tab's entries, in the order the draggables were built.
    /// </summary>
    private List<ShopItem> _displayedShopItems = new List<ShopItem>();

    public ShopTab SelectedTab { get; private set; }

    public void Initialize(ShopMenu shopMenu, SynapseTooltipWidget synapseTooltip, SimpleItemTooltipWidget simpleItemTooltip, GearTooltipWidget gearTooltip,
        GearTooltipWidget secondaryGearTooltip, GameState gameState, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
    {
        InitializeInternal(iconsSo, uiGraphicsSo, audioManager);
        _shopMenu = shopMenu;
        _synapseTooltip = synapseTooltip;
        _simpleItemTooltip = simpleItemTooltip;
        _gearTooltip = gearTooltip;
        _secondaryGearTooltip = secondaryGearTooltip;
        _gameState = gameState;

        for (int i = 0; i < _tabToggles.Count; i++)
        {
            // Cast into a local so each listener keeps its own tab.
            ShopTab tab = (ShopTab)i;
            _tabToggles[i].onValueChanged.AddListener(isOn => { if (isOn) SelectTab(tab); });
        }
    }

    public void SelectTab(ShopTab tab)
    {
        // Any transaction in progress is cancelled before the list it came from is replaced.
        _shopMenu.CancelTransaction();
        SelectedTab = tab;
        ResetAndInstantiate();
    }

    private Dictionary<string, ShopItem> GetSelectedTabItems()
    {
        switch (SelectedTab)
        {
            case ShopTab.shards:
                return _gameState.hubState.shardShopItems;
            case ShopTab.buyback:
                return _gameState.hubState.buybackShopItems;
            // Any other value, currency included, reads the currency stock.
            default:
                return _gameState.hubState.currencyShopItems;
        }
    }

    protected override IEnumerable<GenericItem> GetItems()
    {
        return _displayedShopItems.Select(x => x.item);
    }

    protected override void InitializeDraggable(GameObject draggableObject, GenericItemDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, _synapseTooltip, null, null, _simpleItemTooltip, _gearTooltip, _secondaryGearTooltip,
            _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
    }

    /// <summary>
    /// Shows the selected tab's items, each with its stock and its price in the tab's currency.
    /// </summary>
    public override void ResetAndInstantiate()
    {
        // The values are copied to a list once, so GetItems and the loop below see the same order.
        _displayedShopItems = GetSelectedTabItems().Values.ToList();
        base.ResetAndInstantiate();

        for (int i = 0; i < _displayedShopItems.Count; i++)
        {
            ShopItem shopItem = _displayedShopItems[i];
            // The second argument is true only on the shards tab.
            _draggables[i].SetOnClickCallback(() => _shopMenu.InitiateTransaction(shopItem.ItemId, SelectedTab == ShopTab.shards));
            UpdateText(shopItem.ItemId);
        }
    }

    public ShopItem GetShopItem(string itemId)
    {
        // Looks the id up in the live tab dictionary rather than the snapshot; an unknown id gives
        // null.
        return GetSelectedTabItems().TryGetValue(itemId, out ShopItem shopItem) ? shopItem : null;
    }

    public void UpdateText(string itemId)
    {
        int index = _displayedShopItems.FindIndex(x => x.ItemId == itemId);
        // An id that is not on display is ignored.
        if (index < 0) return;

        ShopItem shopItem = _displayedShopItems[index];
        GenericItemDraggable draggable = _draggables[index];
        // Example: a count of 3 shows as x3, and a price of 12500 shows as 12,500 under an English
        // culture, since N0 adds group separators and no decimals.
        draggable.GetCountTm().text = "x" + shopItem.Count;
        draggable.BaseGameObject.transform.Find(PRICE_TEXT).GetComponent<TextMeshProUGUI>().text =
            (SelectedTab == ShopTab.shards ? shopItem.unitValueShards : shopItem.unitValue).ToString("N0");
    }
}

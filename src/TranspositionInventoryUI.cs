using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The bag of a transposition: the items picked up during the run (synapses, gear, ankhs,
/// currency...), kept in the run's TranspositionInventoryState until the victory or failure menu
/// hands them to the character. Its tooltips are shared with the menus that show the same items.
/// </summary>
public class TranspositionInventoryUI : InventoryUI<GenericItem, GenericItemDraggable>, ISubject, ICallbackSubject
{
    [SerializeField] private GameObject _menuObject;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphics;
    [SerializeField] private RectTransform _synapseTooltipTransform;
    [SerializeField] private RectTransform _gearTooltipTransform;
    [SerializeField] private RectTransform _equippedGearTooltipTransform;
    [SerializeField] private RectTransform _simpleItemTooltipTransform;
    [SerializeField] private RectTransform _currencyItemTooltipTransform;

    private GameState _gameState;
    private List<IObserver> _observers = new List<IObserver>();
    private ICallbackObserver _callbackObserver;

    public bool IsUp => _menuObject.activeSelf;

    public SynapseTooltipWidget synapseTooltip { get; private set; }
    public GearTooltipWidget gearTooltip { get; private set; }
    public GearTooltipWidget equippedGearTooltip { get; private set; }
    public SimpleItemTooltipWidget simpleItemTooltip { get; private set; }
    public CurrencyItemTooltipWidget currencyItemTooltip { get; private set; }

    /// <summary>
    /// Shows the items the run already holds (a run loaded from a save keeps its bag).
    /// </summary>
    public void Initialize(GameState gameState, DescriptionParser descriptionParser, GameDataDatabase gameDataDb, VictoryMenu victoryMenu, IconsScriptableObject iconsSo, AudioManager audioManager)
    {
        InitializeInternal(iconsSo, _uiGraphics, audioManager);
        _gameState = gameState;

        synapseTooltip = new SynapseTooltipWidget(_synapseTooltipTransform, descriptionParser, _uiGraphics, iconsSo, gameDataDb, gameState, null, null, false, new Vector2(-730, 9999), Vector2.zero);
        equippedGearTooltip = new GearTooltipWidget(_equippedGearTooltipTransform, descriptionParser, _uiGraphics, iconsSo, gameDataDb, null, false, new Vector2(-750, 9999), Vector2.zero);
        gearTooltip = new GearTooltipWidget(_gearTooltipTransform, descriptionParser, _uiGraphics, iconsSo, gameDataDb, null, false, new Vector2(-750, 9999), Vector2.zero, equippedGearTooltip);
        simpleItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipTransform, _uiGraphics, new Vector2(-750, 9999), Vector2.zero);
        currencyItemTooltip = new CurrencyItemTooltipWidget(_currencyItemTooltipTransform, _uiGraphics, new Vector2(-750, 9999), Vector2.zero);

        ResetAndInstantiate();
    }

    protected override IEnumerable<GenericItem> GetItems()
    {
        return _gameState.transpositionData.transpositionInventoryState.ItemList;
    }

    protected override void InitializeDraggable(GameObject draggableObject, GenericItemDraggable draggable)
    {
        draggable.InitializeObject(draggableObject, synapseTooltip, null, currencyItemTooltip, simpleItemTooltip, gearTooltip, equippedGearTooltip,
            _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
    }

    /// <summary>
    /// A second item of an id already held adds to its count.
    /// </summary>
    public void AddItem(GenericItem item)
    {
        _gameState.transpositionData.transpositionInventoryState.AddItem(item);
        ResetAndInstantiate();

        CallbackNotify(AudioVisualEventOrchestrator.LOOT_ITEM_IN_TRANSPO, item.GetQuality(), null);
        Notify("Obtained item", item);
    }

    /// <summary>
    /// Takes one of the item away (an ankh used on death).
    /// </summary>
    public void RemoveItem(GenericItem item)
    {
        _gameState.transpositionData.transpositionInventoryState.RemoveItem(item);
        ResetAndInstantiate();
    }

    /// <summary>
    /// Shows the bag, or hides it and its tooltips when it is up.
    /// </summary>
    public void Toggle()
    {
        if (IsUp)
        {
            Hide();
            return;
        }

        _menuObject.SetActive(true);
    }

    public void Hide()
    {
        HideAllTooltips();
        _menuObject.SetActive(false);
    }

    public List<GenericItemDraggable> GetInventoryLootDraggables()
    {
        return GetAllDraggables().FindAll(x => x.Item.ItemType != GenericItem.eItemType.currencyItem);
    }

    public List<GenericItemDraggable> GetCurrencyLootDraggables()
    {
        return GetAllDraggables().FindAll(x => x.Item.ItemType == GenericItem.eItemType.currencyItem);
    }

    public void HideAllTooltips()
    {
        synapseTooltip.ToggleTooltip(false);
        gearTooltip.ToggleTooltip(false);
        equippedGearTooltip.ToggleTooltip(false);
        simpleItemTooltip.ToggleTooltip(false);
        currencyItemTooltip.ToggleTooltip(false);
    }

    public void ReparentAllTooltipsTo(RectTransform parent)
    {
        _synapseTooltipTransform.SetParent(parent);
        _gearTooltipTransform.SetParent(parent);
        _equippedGearTooltipTransform.SetParent(parent);
        _simpleItemTooltipTransform.SetParent(parent);
        _currencyItemTooltipTransform.SetParent(parent);
    }

    /// <summary>
    /// Hands the run's items to the character's inventories and saves them; the run's bag is
    /// emptied. Currency items are left to the victory menu, which pays their value itself.
    /// </summary>
    public void SaveToGameState()
    {
        foreach (GenericItem item in _gameState.transpositionData.transpositionInventoryState.ItemList)
        {
            if (item.ItemType == GenericItem.eItemType.currencyItem) continue;

            _gameState.characterState.AddItem(item.GetData(), item.ItemType);
        }

        _gameState.transpositionData.transpositionInventoryState = new TranspositionInventoryState();
        _gameState.SaveCharacterData(true);
    }

    #region Observer
    public void Attach(IObserver observer)
    {
        _observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        _observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in _observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    /// <summary>
    /// Only one callback observer is held; attaching replaces it.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        _callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        _callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        _callbackObserver?.Update(tag, subject, callback);
    }
    #endregion
}

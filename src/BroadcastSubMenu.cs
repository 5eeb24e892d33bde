/*
 * The broadcast menu. Initialize must run first. It creates one BroadcastMessageItem for each
 * database message and one draggable for each evidence slot, all tied to the shared GameState.
 * UpdateBroadcastList recomputes each item's compatibility, unlock visibility, cost text and event
 * overlay, and keeps or clears _selectedMessage. Item clicks reach PreviewMessageResult, which
 * sets the selection and the broadcast button. BroadcastMessage spends the selected message's
 * consumables, spawns its area event in a random eligible area, shows a popup, saves the character
 * and hub data and refreshes both lists.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using static System.Linq.Enumerable;

public class BroadcastSubMenu : MonoBehaviour
{
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private BroadcastMessageItem _messageItemPrefab;
    [SerializeField] private RectTransform _messageItemsParent;
    [SerializeField] private Button _broadcastButton;
    [SerializeField] private BroadcastPopup _broadcastPopup;
    [SerializeField] private MenuHeader _menuHeader;
    [SerializeField] private RectTransform _simpleItemTooltipRt;
    [SerializeField] private RectTransform[] _evidenceSlots;
    [SerializeField] private GameObjectFactory _genericItemFactory;
    /// <summary>
    /// There is one draggable per evidence slot. They are reused and reassigned on each refresh,
    /// not created again.
    /// </summary>
    private GenericItemDraggable[] _evidenceDraggableItems; 
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private AreaEventManager _areaEventManager;
    private AreaMapMenu _areaMapMenu;
    private SimpleItemTooltipWidget _simpleItemTooltip;
    /// <summary>
    /// Items are keyed by their message data instance, so lookups need the same objects that
    /// GetAllBroadcastMessages returned.
    /// </summary>
    private Dictionary<BroadcastMessageData, BroadcastMessageItem> _messageItems;
    
    private BroadcastMessageData _selectedMessage;

    public bool OnlyShowCompatibleMessage { get; private set; }
    
    [SerializeField] private ErrorWidget _errorWidget;

    public void Display()
    {
        gameObject.SetActive(true);
        // The current selection is kept when the menu is reopened.
        UpdateBroadcastList(true);
        UpdateEvidenceList();
        // The header unlocks 0.4 seconds after display, through the shared coroutine runner.
        Singleton<CoroutineManager>.Instance.CallCoroutine(UnlockHeaderAfterDelay());
    }

    private IEnumerator UnlockHeaderAfterDelay()
    {
        yield return new WaitForSeconds(0.4f);
        _menuHeader.SetHeaderLock(false);
    }

    public void Hide()
    { gameObject.SetActive(false); }

    public void Initialize(GameState gameState, GameDataDatabase gameDataDatabase, AudioManager audioManager, AreaEventManager areaEventManager, AreaMapMenu mapMenu)
    {
        _gameState = gameState;
        _gameDataDb = gameDataDatabase;
        _areaEventManager = areaEventManager;
        _areaMapMenu = mapMenu;
        _messageItems = new Dictionary<BroadcastMessageData, BroadcastMessageItem>();
        // The tooltip is shared by every evidence draggable created below.
        _simpleItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipRt, _uiGraphicsSo, new Vector2(-750f, 9999f), Vector2.zero);
        _broadcastButton.interactable = false;
        foreach (var messageData in gameDataDatabase.GetAllBroadcastMessages())
        {
            BroadcastMessageItem newItem = Instantiate(_messageItemPrefab);
            newItem.transform.SetParent(_messageItemsParent);
            newItem.transform.localScale = Vector3.one;
            newItem.Initialize(this, messageData, _gameState.characterState.evidenceInventory, _gameState.hubState);
            // Clicking any item routes to PreviewMessageResult with that item's message.
            newItem.OnMessageClicked += PreviewMessageResult;
            _messageItems.Add(messageData, newItem);
        }
        _evidenceDraggableItems = new GenericItemDraggable[_evidenceSlots.Length];
        for (int i = 0; i < _evidenceDraggableItems.Length; i++)
        {
            GenericItemDraggable tempDraggable = _genericItemFactory.Get().GetComponentInChildren<GenericItemDraggable>();
            tempDraggable.InitializeObject(tempDraggable.gameObject, null, null, null, _simpleItemTooltip, null, null, _iconsSo, _uiGraphicsSo, audioManager, _gameState);
            // Each draggable is parented to its slot and centered in it at a fixed 1.63 scale.
            tempDraggable.SetParent(_evidenceSlots[i], _evidenceSlots[i]);
            tempDraggable.RT.localPosition = Vector2.zero;
            tempDraggable.SetBaseScale(new Vector2(1.63f, 1.63f));
            _evidenceDraggableItems[i] = tempDraggable;
            // Inventory item i goes to slot i. Slots past the inventory's end are hidden, and
            // items past the last slot are not shown.
            if (i < _gameState.characterState.evidenceInventory.ItemList.Count)
            { tempDraggable.AssignNewObject(new GenericItem(_gameState.characterState.evidenceInventory.ItemList[i])); }
            else
            { tempDraggable.gameObject.SetActive(false); }
        }
        UpdateBroadcastList(false);
    }

    public void ShowOnlyAvailableToggled(bool isOn)
    { 
        OnlyShowCompatibleMessage = isOn;
        UpdateBroadcastList(true);
    }

    public void UpdateEvidenceList()
    {
        for (int i = 0; i < _evidenceDraggableItems.Length; i++)
        {
            if (i < _gameState.characterState.evidenceInventory.ItemList.Count)
            {
                _evidenceDraggableItems[i].AssignNewObject(new GenericItem(_gameState.characterState.evidenceInventory.ItemList[i]));
                _evidenceDraggableItems[i].gameObject.SetActive(true);
            }
            else
            { 
                _evidenceDraggableItems[i].gameObject.SetActive(false);
            }
        }
    }

    public void UpdateBroadcastList(bool keepSelected = false)
    {
        // Without progression data nothing is refreshed, because unlock state comes from it.
        if(_gameState.progressionState == null)
        { return; }
        // A full refresh clears the selection. A keepSelected refresh restores it at the end.
        if (!keepSelected)
        {
            if (_selectedMessage != null)
            { _messageItems[_selectedMessage].SetSelected(false); }
            _selectedMessage = null;
        }
        // The button stays off until PreviewMessageResult re-enables it for a valid selection.
        _broadcastButton.interactable = false;
        bool atLeastOneIsAvailable = false;
        int availableItemsCount = 0;
        foreach (BroadcastMessageData messageData in _messageItems.Keys)
        {
            // A message is compatible only if the inventory covers its cost and its event can
            // currently spawn.
            bool isEnoughEvidences = messageData.HasEnoughResources(_gameState.characterState.evidenceInventory) && messageData.IsEventAvailable(_gameState.hubState);
            if(!atLeastOneIsAvailable && isEnoughEvidences)
            { atLeastOneIsAvailable = true; }
            if(isEnoughEvidences || !OnlyShowCompatibleMessage)
            {
                if (_gameState.progressionState.unlockedBroadcastMessages.Contains(messageData.Id))
                {
                    availableItemsCount++;
                }
            }
            _messageItems[messageData].SetCompatibility(isEnoughEvidences, _gameState.progressionState.unlockedBroadcastMessages.Contains(messageData.Id));
            _messageItems[messageData].UpdateConsumablesCosts(_gameState.characterState.evidenceInventory);
            _messageItems[messageData].UpdateAreaEventAvailability(_gameState.hubState);
            // Each available item moves to the top as it is visited, so available items sit above
            // the others, in reverse visit order.
            if(_messageItems[messageData].IsAvailable)
            { _messageItems[messageData].transform.SetAsFirstSibling(); }
        }
        // Re-selecting through PreviewMessageResult also works out the button state again against
        // the fresh inventory.
        if(keepSelected && _selectedMessage != null)
        {
            _messageItems[_selectedMessage].SetSelected(true);
            PreviewMessageResult(_selectedMessage);
        }
    }

    public void PreviewMessageResult(BroadcastMessageData selectedMessage)
    {
        // The previous row is unhighlighted before the new one is marked.
        if(_selectedMessage != null)
        { _messageItems[_selectedMessage].SetSelected(false); }
        _selectedMessage = selectedMessage;
        _messageItems[_selectedMessage].SetSelected(true);
        if(selectedMessage != null)
        { _broadcastButton.interactable = (selectedMessage.HasEnoughResources(_gameState.characterState.evidenceInventory) && selectedMessage.IsEventAvailable(_gameState.hubState)); }
        else
        { _broadcastButton.interactable = false; }
    }

    public void BroadcastMessage()
    {
        if(_selectedMessage == null)
        { return; }
        // For each cost entry whose id is in ItemsPerItemId, RemoveItem is called item.Value times
        // with that entry. Ids not found there are skipped.
        foreach (KeyValuePair<string, int> item in _selectedMessage.requiredConsumables)
        {
            if(_gameState.characterState.evidenceInventory.ItemsPerItemId.ContainsKey(item.Key))
            {
                for(int i=0; i < item.Value; i++)
                {
                    _gameState.characterState.evidenceInventory.RemoveItem(_gameState.characterState.evidenceInventory.ItemsPerItemId[item.Key]);
                }
            }
        }
        AreaEvent newAreaEvent = _gameDataDb.GetAreaEvent(_selectedMessage.spawnedAreaEvent);
        string selectedArea = "";
        if(newAreaEvent != null)
        {
            // A copy is filtered so the original compatible list can be walked while entries are
            // removed.
            var possibleAreas = new List<string>(newAreaEvent.dependencyParams.compatibleAreas);
            foreach (var area in newAreaEvent.dependencyParams.compatibleAreas)
            {
                // Areas missing from the hub state and areas that already have any event are
                // dropped.
                if(!_gameState.hubState.areaStates.ContainsKey(area))
                {
                    possibleAreas.Remove(area);
                    continue;
                }
                if(!_gameState.hubState.areaStates[area].currentAreaEvents.NullOrEmpty())
                {
                    possibleAreas.Remove(area);
                }
            }
            // The current area is excluded unless the message allows it.
            if(!_selectedMessage.includeCurrentArea && possibleAreas.Contains(_gameState.hubState.currentArea.Id))
            { possibleAreas.Remove(_gameState.hubState.currentArea.Id); }

            if (!possibleAreas.NullOrEmpty())
            {
                // One eligible area is picked at random. If none remains, an error is shown,
                // nothing spawns and selectedArea stays empty.
                selectedArea = possibleAreas.GetRandom();
                _areaEventManager.AddAreaEventToSpecificArea(_selectedMessage.spawnedAreaEvent, selectedArea);
            }
            else
            {
                _errorWidget.DisplayError("error_broadcast_noCompatibleArea");
            }
        }
        // The spawn popup is only shown when an area was chosen.
        if (!string.IsNullOrEmpty(selectedArea))
        {
            // The chosen area's localized name, coloured, replaces the {area} placeholder in the
            // message's spawn text.
            string reputationColor = _uiGraphicsSo.ColoredText(Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetNameLocKeyFromArea(_gameState.areaMap.Areas[selectedArea].Name)), _uiGraphicsSo.chargedInstant);
            _broadcastPopup.Display(Singleton<LocUtility>.Instance.GetLocStringText("broadcastMessageSpawnText_" + _selectedMessage.Id).Replace("{area}", reputationColor));
        }
        // After a broadcast attempt the selection and button are reset whether or not an event
        // spawned. The consumables are spent either way.
        _messageItems[_selectedMessage].SetSelected(false);
        _selectedMessage = null;
        _broadcastButton.interactable = false;
        // Character and hub data are saved before the lists refresh, so the spent items and new
        // event persist.
        _gameState.SaveCharacterData(false);
        _gameState.SaveHubData(false);
        UpdateEvidenceList();
        // This refresh runs without keepSelected, so any selection is cleared.
        UpdateBroadcastList();
        _gameState.hubState.areaEventsToggledOnMap = false;
    }

    public void OnBackgroundClick()
    {
        // Clicking the background clears the selection and disables broadcasting, the same as the
        // reset after a broadcast.
        if(_selectedMessage != null)
        { _messageItems[_selectedMessage].SetSelected(false); }
        _selectedMessage = null;
        _broadcastButton.interactable = false;
    }
}

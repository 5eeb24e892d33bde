/*
 * One row in the broadcast list. Initialize stores the message and the owning submenu, then fills
 * the localized title and description, the cost line and the overlays. The cost line also sets the
 * missing-ingredients overlay. UpdateAreaEventAvailability reads that overlay, so the cost must be
 * updated before the availability. Clicks are forwarded through OnMessageClicked, and
 * SetCompatibility decides whether the row is interactable and shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseGeneration;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Patterns;
using static System.Linq.Enumerable;

public class BroadcastMessageItem : MonoBehaviour
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private TMPro.TextMeshProUGUI _messageTitleText;
    [SerializeField] private TMPro.TextMeshProUGUI _messageDescriptionText;
    [SerializeField] private TMPro.TextMeshProUGUI _messageItemsCostText;
    [SerializeField] private Button _selectMessageButton;
    [SerializeField] private Image _selectedMessageImage;
    [SerializeField] private Image _missingIngredientsOverlayImage;
    [SerializeField] private GameObject _eventAlreadyActiveOverlay;
    
    /// <summary>
    /// Availability is read back from the button's interactable state, which SetCompatibility sets.
    /// </summary>
    public bool IsAvailable => _selectMessageButton.interactable;


    /// <summary>
    /// The owning submenu subscribes to this, and the row passes it the tracked message data when
    /// clicked.
    /// </summary>
    public Action<BroadcastMessageData> OnMessageClicked;
    private BroadcastMessageData _trackedMessage;
    private BroadcastSubMenu _broadcastSubMenu;

    public void Initialize(BroadcastSubMenu broadcastSubMenu, BroadcastMessageData messageData, SimpleItemInventoryState evidenceInventory, HubState hubState)
    {
        _trackedMessage = messageData;
        _broadcastSubMenu = broadcastSubMenu;
        // With no message the row keeps its prefab texts and overlays. The submenu is still stored
        // for SetCompatibility.
        if(_trackedMessage == null)
        { return; }
        UpdateTitleAndDescription(false);
        UpdateConsumablesCosts(evidenceInventory);
        UpdateAreaEventAvailability(hubState);
    }

    private void UpdateTitleAndDescription(bool updateResources, bool hasResources = true)
    {
        // The localization keys are a fixed prefix plus the message Id.
        var messageTitleAndDescription = (title: Singleton<LocUtility>.Instance.GetLocStringText("broadcastMessageTitle_" + _trackedMessage.Id),
                                        description: Singleton<LocUtility>.Instance.GetLocStringText("broadcastMessageDesc_" + _trackedMessage.Id));
        // The overlay is changed only when a resource result is passed in. Calls with false, such
        // as from SetSelected, leave it as it is.
        if (updateResources)
        {
            if (hasResources)
            { _missingIngredientsOverlayImage.enabled = false; }
            else
            { _missingIngredientsOverlayImage.enabled = true; }
        }
        _messageTitleText.text = messageTitleAndDescription.title;
        _messageDescriptionText.text = messageTitleAndDescription.description;
    }
    
    public void UpdateConsumablesCosts(SimpleItemInventoryState evidenceInventory)
    {
        string result = "";
        bool hasEnoughItems = true;
        foreach (KeyValuePair<string, int> item in _trackedMessage.requiredConsumables)
        {
            // The entries are joined with a space. Each one is an inline sprite tag plus " xN",
            // coloured red when short. For example, a cost of {a:2, b:1} with 1 a and 3 b gives a
            // red " x2" after a's icon, then a white " x1", and marks the row as lacking items.
            int itemCount = string.IsNullOrEmpty(item.Key) ? 0 : evidenceInventory.GetItemIdCount(item.Key);
            if(!string.IsNullOrEmpty(result))
            { result += " "; }
            result += GetEvidenceIconIdFromIngredient(item.Key) + _uiGraphicsSo.ColoredText(" x" + item.Value, item.Value > itemCount ? _uiGraphicsSo.errorRed : Color.white);
            if (item.Value > itemCount)
            { hasEnoughItems = false; }
        }
        _messageItemsCostText.text = result;
        UpdateTitleAndDescription(true, hasEnoughItems);
    }

    public void UpdateAreaEventAvailability(HubState hubState)
    {
        // When ingredients are missing, that overlay takes priority and the event-active overlay
        // is hidden.
        if(_missingIngredientsOverlayImage.enabled == true)
        {
            _eventAlreadyActiveOverlay.SetActive(false);
            return;
        }
        // This uses the same two checks as BroadcastMessageData.IsEventAvailable: no free area, or
        // this message's event already running somewhere, shows the event-active overlay.
        if(hubState.areaStates.Where(x=>x.Value.currentAreaEvents != null && x.Value.currentAreaEvents.Count == 0).NullOrEmpty())
        { 
            _eventAlreadyActiveOverlay.SetActive(true);
            return;
        }
        foreach (var areaState in hubState.areaStates.Values)
        {
            if(areaState.currentAreaEvents != null && areaState.currentAreaEvents.ContainsKey(_trackedMessage.spawnedAreaEvent))
            {
                _eventAlreadyActiveOverlay.SetActive(true);
                return;
            }
        }
        _eventAlreadyActiveOverlay.SetActive(false);
    }

    public void OnMessageItemClicked()
    { OnMessageClicked?.Invoke(_trackedMessage); }

    public void SetCompatibility(bool isCompatible, bool isUnlocked)
    {
        // An incompatible row stays visible but dimmed to 35% alpha, unless the submenu filters to
        // compatible messages only. In that case it is hidden whatever its unlock state is.
        _selectMessageButton.interactable = isCompatible;
        GetComponent<CanvasGroup>().alpha = isCompatible ? 1 : 0.35f;
        if(!isCompatible && _broadcastSubMenu.OnlyShowCompatibleMessage)
        {
            gameObject.SetActive(false);
            return;
        }
        gameObject.SetActive(isUnlocked);
    }

    public void SetSelected(bool isSelected)
    {
        _selectedMessageImage.gameObject.SetActive(isSelected);
        UpdateTitleAndDescription(false);
    }

    public string GetEvidenceIconIdFromIngredient(string ingredient)
    { return "<sprite name=\"" + _iconsSo.GetSimpleItemIcon(ingredient).name + "\">"; }
}

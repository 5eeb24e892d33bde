/*
 * Shows a short popup for each item the player receives: the popup slides and fades in, holds,
 * then fades out. Display hands each item to one DisplayRoutine at a time while _pendingItem is
 * set. Items that arrive in the meantime wait in _itemsInQueue and are shown in arrival order,
 * with each routine starting the next one when it finishes. A routine waits until one of the
 * popups built by Initialize from this object's children is free, flashes the inventory button
 * unless its cooldown is still running, and then hands the item to that popup. Initialize must run
 * before Display, because the popup list is created there.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using DG.Tweening;
using Mitevel.Transposition;
using Mitevel.Patterns;
using Mitevel.Coroutines;
using UnityEngine.UI;

public class ItemNotificationWidget : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] internal UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] internal IconsScriptableObject _iconsSo;
    [SerializeField] private CanvasGroup _inventoryButtonHighlightCg;

    [Header("Animation")]
    [SerializeField] internal float _displayTime;
    [SerializeField] internal float _fadeInDur;
    /// <summary>
    /// How far left of its resting position a popup starts and ends. With a rest x of 0 and a
    /// distance of 40, it slides in from x = -40 and slides back out to it.
    /// </summary>
    [SerializeField] internal float _xPosTravelDist;
    [SerializeField] internal Ease _fadeInEase;
    [SerializeField] internal float _fadeOutDur;
    [SerializeField] internal Ease _fadeOutEase;
    [SerializeField] internal float _inventoryButtonHighlightFadeInDur;
    [SerializeField] internal float _inventoryButtonHighlightFadeOutDur;
    /// <summary>
    /// Minimum seconds between two inventory button flashes. It is counted down in Update with
    /// scaled Time.deltaTime, so it pauses while Time.timeScale is 0, while the popup timing runs
    /// on real time.
    /// </summary>
    [SerializeField] internal float _inventoryHighlightCooldown;


    //Color Dict
    internal Dictionary<Quality, string> _qualityColorDict;

    //Item Queued Display
    private Queue<GenericItem> _itemsInQueue = new Queue<GenericItem>();

    //Notification Display
    private List<NotificationPopup> _notificationPopups;

    /// <summary>
    /// True from the moment Display starts a DisplayRoutine until a routine finds the queue empty.
    /// While it is set, Display only enqueues, so only one routine chain runs at a time.
    /// </summary>
    private bool _pendingItem;
    /// <summary>
    /// Seconds left before the inventory button may flash again; zero or below means it may flash
    /// now.
    /// </summary>
    private float _inventoryHighlightCurrentCooldown;

    private void Update() {
        if (_inventoryHighlightCurrentCooldown > 0f) {
            _inventoryHighlightCurrentCooldown -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Builds one NotificationPopup per direct child of this transform, in child order, which is
    /// also the order DisplayRoutine checks for a free popup. Each child needs a RectTransform, a
    /// CanvasGroup and the named descendants that the NotificationPopup constructor looks up. The
    /// tooltip, audio and game-state arguments are only passed through to each popup's draggable.
    /// </summary>
    public void Initialize(SynapseTooltipWidget synapseTooltip, CurrencyItemTooltipWidget currentyTooltip, SimpleItemTooltipWidget simpleItemTooltip,
        GearTooltipWidget gearTooltip, GearTooltipWidget equippedGearTooltip, AudioManager audioManager, GameState gameState)
    {
        _notificationPopups = new List<NotificationPopup>();

        for (int i = 0; i < transform.childCount; i++) {
            NotificationPopup popup = new NotificationPopup(transform.GetChild(i).GetComponent<RectTransform>(), this, synapseTooltip, currentyTooltip,
                simpleItemTooltip, gearTooltip, equippedGearTooltip, _iconsSo, _uiGraphicsSo, audioManager, gameState);
            _notificationPopups.Add(popup);
                
        }
    }

    /// <summary>
    /// Builds the quality colour table on first use, so _uiGraphicsSo must be assigned by then.
    /// Example: if three items arrive in one frame, the first starts a routine and the second and
    /// third are queued and shown later in that order.
    /// </summary>
    public void Display(GenericItem item) {

        if (_qualityColorDict == null) {
            InitializeColorDict();
        }

        //Queue system to time new items
        if (_pendingItem) {
            _itemsInQueue.Enqueue(item);
            return;
        }


        _pendingItem = true;
        CoroutineManager.Instance.CallCoroutine(DisplayRoutine(item));


    }

    /// <summary>
    /// Waits with no timeout until some popup is free, uses the first free one in list order, then
    /// either starts a new routine for the oldest queued item or clears _pendingItem. The chain
    /// keeps _pendingItem true across routines, so Display never starts a second chain in parallel.
    /// </summary>
    private IEnumerator DisplayRoutine(GenericItem item) {
        _pendingItem = true;

        //Wait for a free popup
        yield return new WaitUntil(() => _notificationPopups.Find(x => !x.isDisplaying) != null);

        for (int i = 0; i < _notificationPopups.Count; i++) {
            if (!_notificationPopups[i].isDisplaying) {
                // The highlight is skipped, not deferred, while the cooldown runs. With a 2 second
                // cooldown, items shown at 0 and 0.5 seconds flash the button only once.
                if (_inventoryHighlightCurrentCooldown <= 0f) {
                    HighlightInventoryButton();
                }
                // Display sets isDisplaying synchronously, so the next routine in the chain won't
                // pick the same popup. If this popup has no text component, Display returns early,
                // the popup stays free and the item is not shown.
                _notificationPopups[i].Display(item);
                break;
            }
        }

        if (_itemsInQueue.Count > 0) {
            CoroutineManager.Instance.CallCoroutine(DisplayRoutine(_itemsInQueue.Dequeue()));
        }
        else {
            _pendingItem = false;
        }
    }

    /// <summary>
    /// Wraps one child popup object: its slide-and-fade animation, its text and a draggable item
    /// slot. isDisplaying marks it busy until the fade-out ends.
    /// </summary>
    private class NotificationPopup
    {
        private ItemNotificationWidget _manager;
        private RectTransform _rt;
        private CanvasGroup _cg;
        private GenericItemDraggable _draggable;

        private TextMeshProUGUI _text;
        public bool isDisplaying;

        /// <summary>
        /// Resting anchored position, captured when the popup is constructed; the slide animations
        /// move only along x relative to it.
        /// </summary>
        private Vector2 _initialPos;

        /// <summary>
        /// Resets the popup to its hidden start state, invisible and shifted left by the travel
        /// distance, before the coroutine fills in the text and animates it.
        /// </summary>
        public void Display(GenericItem item) {
            if (_text == null) {
                return;
            }

            isDisplaying = true;
            _rt.gameObject.SetActive(true);
            _cg.alpha = 0f;
            _rt.anchoredPosition = new Vector2(_initialPos.x - _manager._xPosTravelDist, _initialPos.y);
            CoroutineManager.Instance.StartCoroutine(DisplayNotificationQueued(item));
        }


        /// <summary>
        /// Fills the name template's {name}, {quality}, {synapseType} and {enhanceLevel}
        /// placeholders according to item type, then puts the name, count and quality colour into
        /// the message template. Every branch replaces all three type-specific placeholders, so
        /// none is left as literal text.
        /// </summary>
        private IEnumerator DisplayNotificationQueued(GenericItem item) {
            //Display item in popup
            Quality quality = item.GetQuality();


            //Name
            string itemName = LocUtility.Instance.GetLocStringText("itemNotificationNameTemplate");
            itemName = itemName.Replace("{name}", item.GetDataName());

            if (item.ItemType == GenericItem.eItemType.synapse) {
                Synapse synapse = (Synapse)item.GetItemizable();
                // Normal quality adds no prefix; other qualities get their localised label plus a
                // trailing space.
                string qualityToReplace = quality == Quality.NORMAL ? "" : LocUtility.Instance.GetLocStringText(DescriptionParser.GetQualityLocKey(item.GetQuality())) + " ";
                itemName = itemName.Replace("{quality}", qualityToReplace);
                itemName = itemName.Replace("{synapseType}", LocUtility.Instance.GetLocStringText(DescriptionParser.GetSynapseTypeLocKey(synapse.Type)) + ": ");
                // An enhance level of 3 adds a space and +3 after the name; a level of 0 or below
                // removes the placeholder.
                if (synapse.EnhanceLevel > 0) {
                    itemName = itemName.Replace("{enhanceLevel}", " +" + synapse.EnhanceLevel);
                }
                else {
                    itemName = itemName.Replace("{enhanceLevel}", "");
                }
            }
            else if (item.ItemType == GenericItem.eItemType.gear) {
                // Gear shows only its enhance level; quality and synapse type are blanked.
                Gear g = (Gear)item.GetItemizable();
                itemName = itemName.Replace("{quality}", "");
                itemName = itemName.Replace("{synapseType}", "");
                if (g.EnhanceLevel > 0) {
                    itemName = itemName.Replace("{enhanceLevel}", " +" + g.EnhanceLevel);
                }
                else {
                    itemName = itemName.Replace("{enhanceLevel}", "");
                }
            }
            else {
                itemName = itemName.Replace("{quality}", "");
                itemName = itemName.Replace("{synapseType}", "");
                itemName = itemName.Replace("{enhanceLevel}", "");
            }

            string itemTextInLocalLanguage = LocUtility.Instance.GetLocStringText("itemNotificationMessageTemplate");
            itemTextInLocalLanguage = itemTextInLocalLanguage.Replace("{name}", itemName);
            itemTextInLocalLanguage = itemTextInLocalLanguage.Replace("{itemCount}", item.Count.ToString());
            // Each colour entry is a hex string ending in '>', so the message template has to open
            // a rich-text tag right before {qualityColor}. A quality missing from the table throws
            // KeyNotFoundException.
            itemTextInLocalLanguage = itemTextInLocalLanguage.Replace("{qualityColor}", _manager._qualityColorDict[quality]);

            _text.text = itemTextInLocalLanguage;
            _draggable.AssignNewObject(item);

            //Fade In
            _rt.DOAnchorPosX(_initialPos.x, _manager._fadeInDur).SetEase(_manager._fadeInEase);
            _cg.DOFade(1f, _manager._fadeInDur).SetEase(_manager._fadeInEase);

            // Real-time waits keep the schedule running while Time.timeScale is 0; this wait
            // covers the fade-in plus the hold time.
            yield return new WaitForSecondsRealtime(_manager._fadeInDur + _manager._displayTime);

            //Fade Out
            _rt.DOAnchorPosX(_initialPos.x - _manager._xPosTravelDist, _manager._fadeOutDur).SetEase(_manager._fadeOutEase);
            _cg.DOFade(0f, _manager._fadeOutDur).SetEase(_manager._fadeOutEase);

            yield return new WaitForSecondsRealtime(_manager._fadeOutDur);

            // The popup only becomes free again here, after the fade-out, and this is what
            // DisplayRoutine's WaitUntil polls for.
            _rt.gameObject.SetActive(false);
            isDisplaying = false;
        }

        /// <summary>
        /// A missing named child makes this constructor throw. A missing text component only leaves
        /// _text null, which makes Display silently drop any item given to this popup.
        /// </summary>
        public NotificationPopup(RectTransform rt, ItemNotificationWidget manager, SynapseTooltipWidget synapseTooltip, CurrencyItemTooltipWidget currentyTooltip,
            SimpleItemTooltipWidget simpleItemTooltip,
            GearTooltipWidget gearTooltip, GearTooltipWidget equippedGearTooltip, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo,
            AudioManager audioManager, GameState gameState
            )
        {
            _manager = manager;
            _rt = rt;
            _cg = _rt.GetComponent<CanvasGroup>();

            _draggable = rt.Find("IMG_ItemNotification_DraggableBackground").GetComponentInChildren<GenericItemDraggable>();
            _draggable.InitializeObject(_draggable.gameObject, synapseTooltip, null, currentyTooltip, simpleItemTooltip, gearTooltip, equippedGearTooltip, iconsSo, uiGraphicsSo, audioManager, gameState);
            _text = rt.Find("Item text").GetComponent<TextMeshProUGUI>();

            _initialPos = _rt.anchoredPosition;
        }


    }

    /// <summary>
    /// Fades the highlight in, then fades it out once the fade-in completes. The cooldown restarts
    /// immediately, so it is measured from the start of the flash.
    /// </summary>
    private void HighlightInventoryButton() {
        _inventoryButtonHighlightCg.DOFade(1f, _inventoryButtonHighlightFadeInDur)
            .OnComplete(() => {
                _inventoryButtonHighlightCg.DOFade(0f, _inventoryButtonHighlightFadeOutDur);
            });
        _inventoryHighlightCurrentCooldown = _inventoryHighlightCooldown;
    }

    /// <summary>
    /// Normal quality uses the lightBlue colour as eight RGBA hex digits; the other four qualities
    /// take their hex from GetQualityHex.
    /// </summary>
    private void InitializeColorDict() {
        _qualityColorDict = new Dictionary<Quality, string> {
            { Quality.NORMAL, ColorUtility.ToHtmlStringRGBA(_uiGraphicsSo.lightBlue) + ">"  },
            { Quality.UNCOMMON, _uiGraphicsSo.GetQualityHex(Quality.UNCOMMON) + ">"},
            { Quality.RARE, _uiGraphicsSo.GetQualityHex(Quality.RARE) + ">"},
            { Quality.EPIC, _uiGraphicsSo.GetQualityHex(Quality.EPIC) + ">"},
            { Quality.LEGENDARY, _uiGraphicsSo.GetQualityHex(Quality.LEGENDARY) + ">"},
        };
    }
}

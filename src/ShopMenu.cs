/*
 * Runs the shop screen: it shows the buy and sell inventories, opens one shared confirmation popup
 * for either a purchase or a sale, and applies the confirmed result to the game state. A purchase
 * starts in InitiateTransaction, may have its quantity changed by the slider handler, and ends in
 * ConfirmTransaction or CancelTransaction. A sale starts in one of the TriggerItemSale overloads
 * and is routed by the _isSelling flag to the private sale confirm or cancel methods. Both paths
 * lock the menu header while the popup is open, unlock it on close, save character and hub data
 * after a confirmed change, and notify the callback observer with the tag "Sell".
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Transposition;

/// <summary>
/// Acts as a subject for two observer mechanisms: a single callback observer slot and a list of
/// notification observers.
/// </summary>
public class ShopMenu : Menu, ICallbackSubject, ISubject
{
	[Header("Inspector-set dependencies")]
	[SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
	[SerializeField] private IconsScriptableObject _iconsSo;
	[SerializeField] private ShopInventoryUI _shopInventory;
	[SerializeField] private SellInventoryUI _sellInventory;
	[SerializeField] private RectTransform _synapseTooltipTransform;
	[SerializeField] private RectTransform _simpleItemTooltipTransform;
	[SerializeField] private RectTransform _gearTooltipTransform;
	[SerializeField] private RectTransform _secondaryGearTooltipTransform;
	[SerializeField] private GameObject _confirmationPopup;
	[SerializeField] private GameObject _confirmationSecondaryMessagePanel;
	[SerializeField] private ProceduralGenerationScriptableObject _proceduralGenSO;

	[SerializeField] private Febucci.UI.TextAnimatorPlayer _deelerTextAnimator;

	[Header("Reputation dependencies")]
	[SerializeField] private TextMeshProUGUI _reputationTm;
	[SerializeField] private TextMeshProUGUI _reputationCurrencyCountbonus;
	[SerializeField] private TextMeshProUGUI _reputationShardsCountbonus;
	[SerializeField] private TextMeshProUGUI _reputationRaritybonus;
	/// <summary>
	/// Built in Initialize around the text animator and asked for dealer lines when the menu opens,
	/// a sale completes or a purchase completes while the menu is visible.
	/// </summary>
	private DeelerDialogueManager _deelerDialogueManager;
	private LocalizeStringEvent _confirmationPopupTextLs;
	private LocalizeStringEvent _confirmationPopupPriceLs;
	private LocalizeStringEvent _confirmationSecondaryPopupTextLs;
	private LocalizeStringEvent _notEnoughCurrencyTextLs;

	private Image _confirmationPopupCurrencyIcon;
	private Button _confirmTransactionButton;
	private RectTransform _confirmationPopupTextScrollViewRt;

	/// <summary>
	/// This same list instance is handed to the sale callback and then cleared, so a callback that
	/// keeps the reference will later see it empty.
	/// </summary>
	private List<IItem> _itemBeingSold = new List<IItem>();      //This one was a private variable that got reset to zero after the sale; this is bad for buyback because I need to store it.

	private GameDataDatabase _gameDatabase;
	private AffixInterpreter _affixInterpreter;
	private DescriptionParser _descriptionParser;
	private ShopItemGenerator _shopItemGenerator;
	private GameState _gameState;
	private CurrencyDisplay _currencyDisplay;
	private KnowledgeShardsDisplay _shardsDisplay;
	private NeuralShapingSubMenu _neuralShapingMenu;
	private GearMenu _gearMenu;
	private MenuHeader _header;
	private MenuMark _menuMark;
	private AudioManager _audioManager;

	private SynapseTooltipWidget _synapseTooltip;
	private SimpleItemTooltipWidget _simpleItemTooltip;
	private GearTooltipWidget _gearTooltip;
	private GearTooltipWidget _secondaryGearTooltip;

	/// <summary>
	/// Shop entry the open buy popup refers to; null when no purchase is pending, and reset to null
	/// on confirm or cancel.
	/// </summary>
	private ShopItem _itemInPendingTransaction;
	/// <summary>
	/// Routes ConfirmTransaction and CancelTransaction to the sale path while true; set by every
	/// TriggerItemSale overload and cleared when a sale is confirmed or cancelled.
	/// </summary>
	private bool _isSelling;
	private bool _sellingInShards;
	/// <summary>
	/// Total sale payout already expressed in the chosen unit: currency, or shards after conversion
	/// when _sellingInShards is set.
	/// </summary>
	private int _sellingValue;
	/// <summary>
	/// Receives the sold items once a sale is confirmed, then is dropped; a cancelled sale never
	/// calls it.
	/// </summary>
	private System.Action<List<IItem>> _sellingCallback;

	[SerializeField] private Slider _buyCountSlider;
	[SerializeField] private TextMeshProUGUI _buyCountMaxText;
	/// <summary>
	/// Quantity being bought; stays between 1 and the entry's Count because the slider's maximum is
	/// set to that Count.
	/// </summary>
	private int _buyCount;

	/// <summary>
	/// Reads the popup's visibility, so it is true for pending sales as well as purchases.
	/// </summary>
	public bool IsTransactionInProgress => _confirmationPopup.activeInHierarchy;

	/// <summary>
	/// Regenerates the shop stock and then rebuilds the shop inventory UI so it shows the new
	/// entries.
	/// </summary>
	public void GenerateNewItems()
	{
		this._shopItemGenerator.GenerateNewItems();
		this._shopInventory.ResetAndInstantiate();
	}

	#region Transactions

	/// <summary>
	/// Opens the buy popup for one unit of the entry found by its id. Price and balance both come
	/// from the shard values when isInShards is true, otherwise from currency. When the balance is
	/// short, the price is shown in red, a not-enough message naming the currency appears, and the
	/// confirm button is disabled.
	/// </summary>
	public void InitiateTransaction(string itemId, bool isInShards)
	{
		// Only logs an error; the new entry still replaces the pending one below.
		if (this._itemInPendingTransaction != null)
			WLog.LogError("Error: trying to initiate shop transaction while there's still one active with item " + this._itemInPendingTransaction.GetDataId(), WLog.LogLevel.fundamental);

		ShopItem m_shop_item = this._shopInventory.GetShopItem(itemId);
		this._itemInPendingTransaction = m_shop_item;
		int m_item_price = isInShards ? m_shop_item.unitValueShards : m_shop_item.unitValue;
		int m_amount_owned = isInShards ? this._gameState.characterState.knowledgeShards : this._gameState.characterState.currency;

		LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_buyConfirmation", false);
		LocUtility.Instance.UpdateLocVar(_confirmationPopupTextLs, "item", this.GetItemNameText(m_shop_item.GetDataName(), m_shop_item) + " x1?");

		if (m_amount_owned >= m_item_price)
		{
			LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", m_item_price.ToString());
			_notEnoughCurrencyTextLs.gameObject.SetActive(false);
		}
		else
		{
			LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", "<color=red> " + m_item_price.ToString() + " </color>");
			LocUtility.Instance.UpdateLocVar(_notEnoughCurrencyTextLs, "currency", LocUtility.Instance.GetLocStringText(isInShards ? "label_knowledgeShards" : "label_currency"));
			_notEnoughCurrencyTextLs.gameObject.SetActive(true);
		}

		// The quantity starts at 1 each time, and the slider is updated without firing its change
		// event, so the price text set above is not rewritten.
		_buyCount = 1;
		_buyCountSlider.maxValue = m_shop_item.Count;
		_buyCountSlider.SetValueWithoutNotify(_buyCount);

		// The slider only appears when more than one unit is in stock; with a single unit the
		// quantity stays at 1.
		if (m_shop_item.Count > 1)
		{
			_buyCountSlider.gameObject.SetActive(true);
			_buyCountMaxText.text = m_shop_item.Count.ToString();
		}
		else _buyCountSlider.gameObject.SetActive(false);

		this._confirmationPopupCurrencyIcon.gameObject.SetActive(true);
		this._confirmationPopupCurrencyIcon.sprite = isInShards ? this._iconsSo._knowledgeShardsIcon : this._iconsSo._currencyIcon;

		_confirmTransactionButton.interactable = (m_amount_owned >= m_item_price);

		_confirmationPopup.SetActive(true);
		// The header stays locked until the popup is closed by a confirm or a cancel.
		_header.SetHeaderLock(true);
	}

	#endregion

	#region Initialization

	/// <summary>
	/// Must run before Display, Hide or any transaction, since every other method uses the
	/// references stored here. The popup children are looked up by their hierarchy names, so
	/// renaming one of them makes its lookup come back null.
	/// </summary>
	public void Initialize(GameState gameState, DescriptionParser descriptionParser,
		GameDataDatabase gameDatabase, CurrencyDisplay currencyDisplay,
		KnowledgeShardsDisplay shardsDisplay, NeuralShapingSubMenu neuralShapingMenu, 
		GearMenu gearMenu, MenuHeader header, 
		AffixInterpreter affixInterpreter, IconsScriptableObject iconsSo, AudioManager audioManager)
	{

		_deelerDialogueManager = new DeelerDialogueManager(_deelerTextAnimator);

		this._confirmationPopupTextScrollViewRt = _confirmationPopup.transform.Find("Scroll View").Find("Viewport").Find("Content").transform as RectTransform;
		this._confirmationPopupTextLs = _confirmationPopupTextScrollViewRt.Find("Confirmation").GetComponent<LocalizeStringEvent>();
		this._confirmationSecondaryPopupTextLs = _confirmationPopup.transform.Find("Panel_secondaryMessage").Find("Confirmation Secondary Message").GetComponent<LocalizeStringEvent>();
		this._confirmationPopupPriceLs = _confirmationPopup.transform.Find("Price").GetComponent<LocalizeStringEvent>();
		this._notEnoughCurrencyTextLs = _confirmationPopup.transform.Find("Not enough currency").GetComponent<LocalizeStringEvent>();
		this._confirmTransactionButton = _confirmationPopup.transform.Find("Confirm").GetComponent<Button>();
		this._confirmationPopupCurrencyIcon = _confirmationPopup.transform.Find("Currency icon").GetComponent<Image>();

		this._gameState = gameState;
		this._descriptionParser = descriptionParser;
		this._gameDatabase = gameDatabase;
		this._currencyDisplay = currencyDisplay;
		this._shardsDisplay = shardsDisplay;
		this._affixInterpreter = affixInterpreter;
		this._audioManager = audioManager;
		this._neuralShapingMenu = neuralShapingMenu;
		this._gearMenu = gearMenu;
		this._header = header;

		// Tooltip widgets are built once here and shared with both inventories, so the shop and
		// sell lists show through the same tooltip instances.
		this._synapseTooltip = new SynapseTooltipWidget(
			_synapseTooltipTransform, descriptionParser, 
			_uiGraphicsSo, _iconsSo, this._gameDatabase, 
			this._gameState, null, null,false,
			new Vector2(-730, 9999), Vector2.zero);
		this._simpleItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipTransform, 
			this._uiGraphicsSo, new Vector2(-750, 9999), Vector2.zero);

		// The secondary gear tooltip is created first because the primary gear tooltip takes it as
		// a constructor argument.
		this._secondaryGearTooltip = new GearTooltipWidget(this._secondaryGearTooltipTransform,
			this._descriptionParser, this._uiGraphicsSo,this._iconsSo, gameDatabase, null, false,
			new Vector2(-750, 9999), Vector2.zero,null);
		this._secondaryGearTooltip.AutoPositionParameters.AxisGroup.SetAxis(
			UIUtility.AlignementAxis.Horizontal.LEFT,
			UIUtility.AlignementAxis.Vertical.LOWER);

		this._gearTooltip = new GearTooltipWidget(this._gearTooltipTransform,
			this._descriptionParser, this._uiGraphicsSo,this._iconsSo, gameDatabase, null, false,
			new Vector2(-750, 9999), Vector2.zero, this._secondaryGearTooltip);
		this._gearTooltip.AutoPositionParameters.AxisGroup.SetAxis(
			UIUtility.AlignementAxis.Horizontal.LEFT,
			UIUtility.AlignementAxis.Vertical.LOWER);

		this._shopItemGenerator = new ShopItemGenerator(_proceduralGenSO, this._gameState, this._gameDatabase, affixInterpreter);
		this._shopInventory.Initialize(this, this._synapseTooltip, this._simpleItemTooltip,
			this._gearTooltip, this._secondaryGearTooltip, this._gameState, iconsSo, this._uiGraphicsSo, this._audioManager);
		this._sellInventory.Initialize(this, this._neuralShapingMenu, this._gearMenu,
			this._synapseTooltip, this._simpleItemTooltip, this._gearTooltip,
			this._secondaryGearTooltip, this._gameState, this._gameDatabase, this._affixInterpreter,
			this._iconsSo, this._uiGraphicsSo, this._audioManager);
		// Hide calls CancelTransaction, which uses the header, so it has to run after the header
		// has been stored above.
		Hide();
	}

	#endregion

	#region Menu implementation

	/// <summary>
	/// True only while the menu root object is active in the hierarchy.
	/// </summary>
	public bool Displayed => _menuObject.activeInHierarchy;

	/// <summary>
	/// Rebuilds both inventories every time the menu opens, so they reflect the current state, then
	/// plays the dealer's opening line and refreshes the reputation panel.
	/// </summary>
	public override void Display()
	{
		_menuObject.SetActive(true);
		_shopInventory.ResetAndInstantiate();
		_sellInventory.ResetAndInstantiate();
		_deelerDialogueManager.TriggerDealerDialogue(DeelerDialogueManager.DeelerTextType.onOpen);
		// The coroutine does all of its work before its yield break, so the panel is filled when
		// the coroutine first runs.
		CoroutineManager.Instance.CallCoroutine(UpdateReputationDisplay());
	}

	/// <summary>
	/// Clears both inventories and cancels any open purchase or sale before hiding, so no popup or
	/// header lock outlives the menu.
	/// </summary>
	public override void Hide()
	{
		_shopInventory.Clear();
		_sellInventory.Clear();
		CancelTransaction();
		_menuObject.SetActive(false);
	}

	/// <summary>
	/// Switches the sell inventory to its first tab (index 0) before filling the search field.
	/// </summary>
	public void SetSellInventorySearchField(string text)
	{
		this._sellInventory.ChangeShopTabToggle(0);
		this._sellInventory.SetSearchFieldValue(text);
	}

	/// <summary>
	/// Re-renders each open tooltip with the object it is already showing, so its text picks up
	/// state changes; hidden tooltips or tooltips with nothing shown are skipped.
	/// </summary>
	public void UpdateTooltips()
	{
		if (this._synapseTooltipTransform.gameObject.activeSelf)
			if (this._synapseTooltip.DisplayedObject != null)
				this._synapseTooltip.DisplayTooltip(this._synapseTooltip.DisplayedObject);
		if (this._gearTooltipTransform.gameObject.activeSelf)
			if (this._gearTooltip.DisplayedObject != null)
				this._gearTooltip.DisplayTooltip(this._gearTooltip.DisplayedObject);
		if (this._secondaryGearTooltipTransform.gameObject.activeSelf)
			if (this._secondaryGearTooltip.DisplayedObject != null)
				this._secondaryGearTooltip.DisplayTooltip(this._secondaryGearTooltip.DisplayedObject);
	}

	/// <summary>
	/// Acts only while the secondary gear tooltip is visible and in cycling mode. It moves the
	/// primary gear tooltip's origin by the change in the secondary's offset: an old offset of
	/// (0,100) and a new one of (0,160) shift the origin by (0,60) before it is repositioned.
	/// </summary>
	public void CycleThroughTooltip()
	{
		if(this._secondaryGearTooltipTransform.gameObject.activeSelf)
			if (this._secondaryGearTooltip.CyclingMode)
			{
				Vector2 m_offset_delta = this._secondaryGearTooltip.AutoReposeOffset;
				this._secondaryGearTooltip.NextCyclingObject();
				Vector2 m_offset_delta2 = this._secondaryGearTooltip.AutoReposeOffset;
				this._gearTooltip.AutoPositionParameters.OriginOffset -= m_offset_delta;
				this._gearTooltip.AutoPositionParameters.OriginOffset += m_offset_delta2;
				this._gearTooltip.AutoPose();
			}
	}


	#endregion

	#region UI

	/// <summary>
	/// Handles slider changes by recomputing the total as unit price times quantity, for example 40
	/// times 3 giving 120, and comparing it with the balance. The shards or currency choice here
	/// follows the selected shop tab, not the flag passed to InitiateTransaction.
	/// </summary>
	public void OnSliderBuyCountValueChanged(float newValue)
	{
		// The handler does nothing while the popup is closed.
		if (!IsTransactionInProgress) return;

		_buyCount = (int)newValue;

		int m_item_price = _shopInventory.SelectedTab == ShopInventoryUI.ShopTab.shards ?
			_itemInPendingTransaction.unitValueShards * _buyCount : this._itemInPendingTransaction.unitValue * _buyCount;
        int m_amount_owned = _shopInventory.SelectedTab == ShopInventoryUI.ShopTab.shards ?
			_gameState.characterState.knowledgeShards : _gameState.characterState.currency;

		if (m_amount_owned >= m_item_price)
		{
			LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", m_item_price.ToString());
			_notEnoughCurrencyTextLs.gameObject.SetActive(false);
		}
		else
		{
			LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", "<color=red> " + m_item_price.ToString() + " </color>");
			LocUtility.Instance.UpdateLocVar(_notEnoughCurrencyTextLs, "currency", LocUtility.Instance.GetLocStringText(_shopInventory.SelectedTab == ShopInventoryUI.ShopTab.shards ? "label_knowledgeShards" : "label_currency"));
			_notEnoughCurrencyTextLs.gameObject.SetActive(true);
		}

		LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_buyConfirmation", false);
		LocUtility.Instance.UpdateLocVar(_confirmationPopupTextLs, "item", this.GetItemNameText(_itemInPendingTransaction.GetDataName(), _itemInPendingTransaction) + " x" + _buyCount.ToString() + " ?");
	}

	/// <summary>
	/// Fills the reputation panel for the current area. Both item count bonuses are the difference
	/// from the unwelcome level: a base item number of 8 against 6 shows "+2".
	/// </summary>
	IEnumerator UpdateReputationDisplay()
	{
		ReputationLevel m_current_reputation = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel;

		string m_loc_key = DescriptionParser.GetReputationLocKey(m_current_reputation);
		_reputationTm.text = DescriptionParser.QualityColoredText(LocUtility.Instance.GetLocStringText(m_loc_key),
		(Quality)m_current_reputation);

		ReputationLevelData m_reputation_category_data = _gameState.hubState.currentArea.ReputationLevelData[m_current_reputation];
		ReputationLevelData m_no_reputation_category_data = _gameState.hubState.currentArea.ReputationLevelData[ReputationLevel.unwelcome];
		// The rarity bonus is stored as a fraction and shown with one decimal, so 0.125 appears as
		// "+12.5%".
		_reputationRaritybonus.text = LocUtility.Instance.GetLocStringText("label_reputationRarityBonus").Replace("{value}", this._uiGraphicsSo.ColoredText("+" +
				(m_reputation_category_data.shopData.rarityBonus * 100).ToString("F1") + "%", Color.white));
		_reputationCurrencyCountbonus.text = LocUtility.Instance.GetLocStringText("label_itemCountBonus").Replace("{value}", "+" +
			(m_reputation_category_data.shopData.baseItemNumber - m_no_reputation_category_data.shopData.baseItemNumber).ToString());
		_reputationShardsCountbonus.text = LocUtility.Instance.GetLocStringText("label_itemCountBonus").Replace("{value}", "+" +
			(m_reputation_category_data.shopData.baseItemNumberShards - m_no_reputation_category_data.shopData.baseItemNumberShards).ToString());

		// Rebuilds the layout of the bonus labels' parent right away so it is sized to the new
		// texts.
		LayoutRebuilder.ForceRebuildLayoutImmediate(_reputationRaritybonus.transform.parent.GetComponent<RectTransform>());
		yield break;
	}

	/// <summary>
	/// Pays out _sellingValue in currency or shards, adding it to the balance, the lifetime total
	/// and the on-screen counter. It then sends analytics, records the sold items for buyback and
	/// resets all sale state.
	/// </summary>
	private void ConfirmSaleTransaction()
	{
		if (!this._sellingInShards)
		{
			this._gameState.characterState.AddToCurrency(this._sellingValue);
			this._gameState.progressionState.playerStateMetadata.totalCurrencyCollected += this._sellingValue;
			this._currencyDisplay.AddCurrency(this._sellingValue);
		}
		else
		{
			this._gameState.characterState.AddToKnowledgeShards(this._sellingValue);
			this._gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected += this._sellingValue;
			this._shardsDisplay.AddKnowledgeShards(this._sellingValue);
		}

        ShopItem m_shop_item = null;

		// Builds a list of JSON members without outer braces, for example
		// "sold_items":["a","b"],"current_tokens":50,"total_tokens":900, with a comma between ids
		// but none after the last.
		System.Text.StringBuilder m_sb = new System.Text.StringBuilder();
		m_sb.Append("\"sold_items\":[");
		for(int i = 0; i < _itemBeingSold.Count; i++)
		{
			m_sb.Append("\"" + _itemBeingSold[i].GetDataId() + "\"");
			if (i != _itemBeingSold.Count - 1) m_sb.Append(",");
		}
		m_sb.Append("],");
		m_sb.Append($"\"current_tokens\":{_gameState.characterState.currency},");
		m_sb.Append($"\"total_tokens\":{_gameState.progressionState.playerStateMetadata.totalCurrencyCollected}");

        AnalyticsManager.Instance.SendEvent("selling_items", m_sb.ToString());

		// Each sold item becomes a buyback shop entry keyed by its ItemId with the same count. An
		// item whose exact type is GenericItem is reused, and any other item is wrapped in a new
		// GenericItem built from its itemizable.
		foreach (var m_item in _itemBeingSold)
		{
			if (m_item.GetType() == typeof(GenericItem))
			{
				m_shop_item = new ShopItem(m_item.Count, (GenericItem)m_item);
			}
			else
			{
				GenericItem m_generic_item = new GenericItem(m_item.GetItemizable(), this._gameDatabase, m_item.Count);
				m_shop_item = new ShopItem(m_item.Count, m_generic_item);
			}

            _gameState.hubState.buybackShopItems.Add(m_shop_item.ItemId, m_shop_item);
		}
        
		// The callback runs before the list is cleared, so it receives the sold items.
		this._sellingCallback?.Invoke(this._itemBeingSold);
		this._sellingCallback = null;
		this._itemBeingSold.Clear();
		this._isSelling = false;
		this._sellingValue = 0;
		this._confirmationPopup.SetActive(false);
		this._header.SetHeaderLock(false);
		
		if (_menuObject.activeInHierarchy)
		{
			_deelerDialogueManager.TriggerDealerDialogue(DeelerDialogueManager.DeelerTextType.onSell);
		}
		
		// Saving comes after every balance and buyback change above, so the saved data includes
		// the completed sale.
		this._gameState.SaveCharacterData(false);
		this._gameState.SaveHubData(false);
		CallbackNotify("Sell", null, null);
	}

	/// <summary>
	/// Drops all sale state and closes the popup without paying anything or calling the sale
	/// callback.
	/// </summary>
	private void CancelSaleTransaction()
	{
		this._itemBeingSold.Clear();
		this._isSelling = false;
		this._sellingValue = 0;
		this._sellingInShards = false;
		this._sellingCallback = null;
		this._confirmationPopup.SetActive(false);
		this._header.SetHeaderLock(false);
	}

	/// <summary>
	/// Colors an item name: unique items use the unique color, which wins over quality; NORMAL
	/// quality uses the charged-instant color; every other quality uses its quality color.
	/// </summary>
	private string GetItemNameText(string name, IItem item)
	{
		Color m_color = _uiGraphicsSo.GetQualityColor(item.GetQuality());
		if (item.IsUnique()) m_color = _uiGraphicsSo.uniqueQuality;
		else if (item.GetQuality() == Quality.NORMAL) m_color = _uiGraphicsSo.chargedInstant;
		return _uiGraphicsSo.ColoredText(name, m_color);
	}

	#endregion

	#region Observer pattern

	/// <summary>
	/// Sale price is a third of the value, rounded to the nearest integer: 100 gives 33 and 50
	/// gives 17.
	/// </summary>
	public static int ReturnSalePrice(int buyPrice) => Mathf.RoundToInt(buyPrice / 3f);
    /// <summary>
    /// Converts a currency amount to shards at 2 percent, rounded: 33 currency becomes 1 shard, and
    /// 20 or less becomes 0 or 1 depending on rounding.
    /// </summary>
    public static int GetShardsPriceFromCurrency(int currencyValue) => Mathf.RoundToInt(currencyValue * 0.02f);

    /// <summary>
    /// Picks the payment unit for a single-item sale from the current area's active events. The
    /// first event whose actions carry shop generation override params decides, and shards are used
    /// only when those params set sellForShards.
    /// </summary>
    public void TriggerItemSale(IItem item, System.Action<List<IItem>> callback)
    {
		ShopGenerationOverrideParams m_shop_params = null;
        foreach (string m_id in this._gameState.hubState.areaStates[this._gameState.hubState.currentArea.Id].currentAreaEvents.Keys)
        {
            AreaEvent areaEvent = this._gameDatabase.GetAreaEvent(m_id);
			// The null-conditional chain lets an unknown event id, an event without actions, or
			// actions without override params simply fall through to the next event.
			m_shop_params = areaEvent?.eventActions?.FirstOrDefault(x => x.shopGenerationOverrideParams != null)?.shopGenerationOverrideParams;
			
			if (m_shop_params != null) break;
        }

		if((m_shop_params != null) && (m_shop_params.sellForShards))
		{
            TriggerItemSale(item, true, callback);
        }
		else
		{
            TriggerItemSale(item, false, callback);
        }
    }

    /// <summary>
    /// Opens the sell popup for one item and records it as the pending sale. The payout is the
    /// rounded third of its value, converted to shards when requested, so a value of 100 pays 33
    /// currency or 1 shard.
    /// </summary>
    public void TriggerItemSale(IItem item, bool sellingInShards, System.Action<List<IItem>> callback)
	{
		this._isSelling = true;
		this._itemBeingSold.Clear();
		this._itemBeingSold.Add(item);
		this._sellingValue = ReturnSalePrice(item.GetValue());
		this._sellingInShards = sellingInShards;
		this._sellingCallback = callback;
		if (this._sellingInShards) this._sellingValue = GetShardsPriceFromCurrency(this._sellingValue);
		string m_name = item.GetDataName();

		// The exact type is compared, so only a plain Synapse itemizable has its name taken from
		// the synapse.
		if (item.GetItemizable().GetType() == typeof(Synapse))
		{
			Synapse m_synapse = (Synapse)item.GetItemizable();
			m_name = m_synapse.Name;
		}
		
		_buyCount = 1;
		_buyCountSlider.gameObject.SetActive(false);
		this._confirmationPopupCurrencyIcon.sprite = this._sellingInShards ?
			this._iconsSo._knowledgeShardsIcon : this._iconsSo._currencyIcon;
		this._confirmationPopup.SetActive(true);
		this._confirmationSecondaryMessagePanel.SetActive(false);

		// An unsellable item still leaves _isSelling set, so the popup shows a cannot-sell text
		// with the confirm button disabled, and closing it goes through the sale cancel path.
		if (!item.GetIsUnsellable())
		{
			bool m_is_unique;
			if (item.GetType() == typeof(SynapseItem)) m_is_unique = ((SynapseItem)item).StoredData.IsUnique;
			else if (item.GetType() == typeof(GearItem)) m_is_unique = ((GearItem)item).StoredData.IsUnique;
            
			LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_sellConfirmation", false);
			LocUtility.Instance.UpdateLocVar(_confirmationPopupTextLs, "item",
				this.GetItemNameText(m_name, item));
			LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", _sellingValue.ToString("N0"));

			#region Extra info overwriting

			// Warns when the synapse is slotted in any skill set, listing each set that holds it,
			// for example " [1] [3]".
			if (item.GetItemizable().GetType() == typeof(Synapse))
			{
				string m_skill_set_string = string.Empty;
				foreach (SkillInventoryState m_set in _gameState.characterState.skillSets)
				{
					if (m_set.GetSkillItemFromSynapse(item.ItemId) != null)
						m_skill_set_string += " [" + m_set.skillsetId + "]";
				}
				if (!string.IsNullOrEmpty(m_skill_set_string))
				{
					LocUtility.Instance.UpdateLocKey(_confirmationSecondaryPopupTextLs,
						"shopMenu_popup_secondaryMsg_skillSetWarning", false);
					LocUtility.Instance.UpdateLocVar(_confirmationSecondaryPopupTextLs, "skillSetList", m_skill_set_string);
					_confirmationSecondaryMessagePanel.SetActive(true);
				}
			}

			#endregion

			_confirmationPopupPriceLs.gameObject.SetActive(true);
			_confirmationPopupCurrencyIcon.gameObject.SetActive(true);
			_confirmTransactionButton.interactable = true;
		}
		else
		{
			LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_cannotSell", false);
			_confirmationPopupPriceLs.gameObject.SetActive(false);
			_confirmationPopupCurrencyIcon.gameObject.SetActive(false);
			_confirmTransactionButton.interactable = false;
		}

		// The header stays locked until the sale is confirmed or cancelled.
		this._header.SetHeaderLock(true);
	}

	/// <summary>
	/// Opens one sell popup for several items. Each item's sale price is rounded on its own and
	/// then summed, and the sum is converted to shards afterwards: items worth 100 and 50 give 33 +
	/// 17 = 50 currency, or 1 shard. An empty list gives a payout of 0 and an empty item text.
	/// </summary>
	public void TriggerItemSale(List<IItem> items, bool sellingInShards, System.Action<List<IItem>> callback)
	{
		this._isSelling = true;
		this._itemBeingSold.Clear();
		this._sellingValue = 0;
		foreach (var m_item in items)
		{
			this._itemBeingSold.Add(m_item);
			this._sellingValue += ReturnSalePrice(m_item.GetValue());
		}

		this._sellingInShards = sellingInShards;
		this._sellingCallback = callback;
        if (this._sellingInShards) this._sellingValue = GetShardsPriceFromCurrency(this._sellingValue);

		_buyCount = 1;
		_buyCountSlider.gameObject.SetActive(false);
        this._confirmationPopupCurrencyIcon.sprite = this._sellingInShards ? 
            this._iconsSo._knowledgeShardsIcon : this._iconsSo._currencyIcon;
        this._confirmationPopup.SetActive(true);
        this._confirmationSecondaryMessagePanel.SetActive(false);

        #region Data recollection

        string m_skill_set_string = string.Empty;
        string m_item_display_string = string.Empty;
        int m_counter = 0;
		bool m_is_unique;
        // Builds a comma-separated list of colored names, with no comma after the last one, and
        // gathers the skill sets that hold any listed synapse.
        foreach (var m_item in items)
		{
			string m_name = m_item.GetDataName();
			m_is_unique = false;

			if(m_item.GetItemizable().GetType() == typeof(Synapse))
			{
				Synapse m_synapse = (Synapse)m_item.GetItemizable();
				m_name = m_synapse.Name;
				m_is_unique = m_synapse.IsUnique;
			}
			else if(m_item.GetItemizable().GetType() == typeof(Gear))
			{
				m_is_unique = ((Gear)m_item.GetItemizable()).IsUnique;
			}

			m_item_display_string += this.GetItemNameText(m_name, m_item);
			m_item_display_string += (m_counter != (items.Count - 1)) ? ", " : "";
			m_counter++;
						
			if (m_item.GetItemizable().GetType() == typeof(Synapse))
			{                
				// Contains keeps each set tag only once even when several sold synapses sit in the
				// same set.
				foreach (SkillInventoryState set in _gameState.characterState.skillSets)
				{
					string m_toAdd = " [" + set.skillsetId + "]";
					if (set.GetSkillItemFromSynapse(m_item.ItemId) != null &&
						!m_skill_set_string.Contains(m_toAdd))
						m_skill_set_string += m_toAdd;
				}				
			}
		}

		LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_sellConfirmation", false);
		LocUtility.Instance.UpdateLocVar(_confirmationPopupTextLs, "item", m_item_display_string);
        LocUtility.Instance.UpdateLocVar(_confirmationPopupPriceLs, "price", this._sellingValue.ToString("N0"));

		if (!string.IsNullOrEmpty(m_skill_set_string))
		{
			LocUtility.Instance.UpdateLocKey(_confirmationSecondaryPopupTextLs,
				"shopMenu_popup_secondaryMsg_skillSetWarning", false);
			LocUtility.Instance.UpdateLocVar(_confirmationSecondaryPopupTextLs, "skillSetList", m_skill_set_string);
			_confirmationSecondaryMessagePanel.SetActive(true);
		}

		this._confirmationPopupPriceLs.gameObject.SetActive(true);
        this._confirmationPopupCurrencyIcon.gameObject.SetActive(true);
        this._confirmTransactionButton.interactable = true;

        #endregion

        this._header.SetHeaderLock(true);
	}

	/// <summary>
	/// Only rewrites the popup contents and disables the confirm button; it neither opens the popup
	/// nor changes the pending sale or purchase state.
	/// </summary>
	public void DisplayCannotSellPopup()
	{
		LocUtility.Instance.UpdateLocKey(_confirmationPopupTextLs, "shopMenu_popup_cannotSell", false);
		_confirmationPopupPriceLs.gameObject.SetActive(false);
		_confirmationPopupCurrencyIcon.gameObject.SetActive(false);
		_confirmTransactionButton.interactable = false;
	}

	#endregion

	#region Buttons

	/// <summary>
	/// Finishes whichever transaction is open. For a purchase it checks the pending entry and that
	/// the balance covers unit price times _buyCount in the selected tab's unit, grants the item,
	/// charges the price, updates or removes the shop entry, saves, and closes the popup.
	/// </summary>
	public void ConfirmTransaction()
	{
        WLog.Log("ShopMenu.ConfirmTransaction()", WLog.LogLevel.fundamental);
		if (this._isSelling)
		{
			ConfirmSaleTransaction();
			return;
		}

		if (this._itemInPendingTransaction == null) return;
		// A short balance returns quietly, leaving the popup open and the purchase pending.
		if (this._shopInventory.SelectedTab == ShopInventoryUI.ShopTab.shards &&
			this._gameState.characterState.knowledgeShards < (_itemInPendingTransaction.unitValueShards * _buyCount)) return;
		if (this._shopInventory.SelectedTab == ShopInventoryUI.ShopTab.currency && 
			this._gameState.characterState.currency < (_itemInPendingTransaction.unitValue * _buyCount)) return;

        switch (this._itemInPendingTransaction.item.ItemType)
		{
			// Synapse and gear items get a new id before they enter their inventory. Ankhs and
			// fusion catalysts are added in _buyCount units, ponder shards and neural keys as a
			// single unit, and fuel raises the count by one.
			case GenericItem.eItemType.synapse:

				// Override the items itemID to maintain inventory uniformity 
				SynapseItem m_synapse_item = (SynapseItem)this._itemInPendingTransaction.item.GetData();
				m_synapse_item.OverrideId();
				this._gameState.characterState.synapseInventory.AddItem(m_synapse_item);
				this._neuralShapingMenu.UpdateSynapseInventory();
				break;

			case GenericItem.eItemType.fuelItem:

				this._gameState.characterState.fuelCount++;
				break;

			case GenericItem.eItemType.ankh:

				SimpleItem m_ankh = new SimpleItem(_buyCount, (SimpleItemizable)_itemInPendingTransaction.item.GetData().GetItemizable());
				this._gameState.characterState.AddItem(m_ankh, GenericItem.eItemType.ankh);
                this._gameState.progressionState.playerStateMetadata.CollectAnkhs(m_ankh.GetDataId(), _buyCount);
				break;

			case GenericItem.eItemType.ponderShard:

                this._gameState.characterState.AddItem(new SimpleItem(1,
					(SimpleItemizable)this._itemInPendingTransaction.item.GetData().GetItemizable()), GenericItem.eItemType.ponderShard);
				this._gameState.progressionState.playerStateMetadata.totalPonderShardsCollected += 1; // Don't collect more: only one pondershard is added per purchase
				break;

            case GenericItem.eItemType.neuralKey:

                this._gameState.characterState.AddItem(new SimpleItem(1,
                    (SimpleItemizable)this._itemInPendingTransaction.item.GetData().GetItemizable()), GenericItem.eItemType.neuralKey);
                break;

            case GenericItem.eItemType.fusionCatalyst:

				SimpleItem m_fusion_catalyst = new SimpleItem(_buyCount, (SimpleItemizable)_itemInPendingTransaction.item.GetData().GetItemizable());
				this._gameState.characterState.AddItem(m_fusion_catalyst, GenericItem.eItemType.fusionCatalyst);
                this._gameState.progressionState.playerStateMetadata.CollectCatalysts(m_fusion_catalyst.GetDataId(), _buyCount);
				break;

            case GenericItem.eItemType.gear:

                GearItem m_gearItem = (GearItem)this._itemInPendingTransaction.item.GetData();
				m_gearItem.OverrideId();
                this._gameState.characterState.gearInventory.AddItem(m_gearItem);

				// Buying a coat also unlocks its cloak skin if it is not yet unlocked, and
				// refreshes the gear menu's skin icons.
				if (m_gearItem.StoredData.Type == GearType.Coat &&
					!_gameState.characterState.skinsUnlocked.Contains(m_gearItem.StoredData.CloakSkinId))
				{
					_gameState.characterState.skinsUnlocked.Add(m_gearItem.StoredData.CloakSkinId);
					_gearMenu.UpdateCloakSkinIcons();
				}
				break;
        }

		// Observers are notified before the price is deducted, so they see the balance as it was
		// before payment.
		Notify("Obtained item", this._itemInPendingTransaction.item);

		// Only the shards tab charges shards; any other tab, buyback included, charges currency.
		if (this._shopInventory.SelectedTab == ShopInventoryUI.ShopTab.shards)
		{
			this._gameState.characterState.AddToKnowledgeShards(-_itemInPendingTransaction.unitValueShards * _buyCount);
			this._shardsDisplay.AddKnowledgeShards(-_itemInPendingTransaction.unitValueShards * _buyCount);
		}
		else
		{
			this._gameState.characterState.AddToCurrency(-_itemInPendingTransaction.unitValue * _buyCount);
			this._currencyDisplay.AddCurrency(-_itemInPendingTransaction.unitValue * _buyCount);
		}

		// Analytics payload has the same brace-less JSON member form as the sale event, with the
		// bought item id followed by the current and total currency and shard figures.
		System.Text.StringBuilder m_sb = new System.Text.StringBuilder();
		m_sb.Append("\"bought_item\":\"" + this._itemInPendingTransaction.item.GetDataId() + "\",");
        m_sb.Append($"\"current_tokens\":{this._gameState.characterState.currency},");
		m_sb.Append($"\"total_tokens\":{this._gameState.progressionState.playerStateMetadata.totalCurrencyCollected},");
		m_sb.Append($"\"current_knowledge_shards\":{this._gameState.characterState.knowledgeShards},");
		m_sb.Append($"\"total_knowledge_shards\":{this._gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected}");

		AnalyticsManager.Instance.SendEvent("buying_item", m_sb.ToString());

        // _buyCount never exceeds Count, so Count reaches zero at the lowest, and a sold-out entry
        // is removed from the hub list of the selected tab and the shop view is rebuilt.
        this._itemInPendingTransaction.Count -= _buyCount;
        if(this._itemInPendingTransaction.Count == 0)
        {
            switch (this._shopInventory.SelectedTab)
            {
                case ShopInventoryUI.ShopTab.currency:
                    this._gameState.hubState.currencyShopItems.Remove(_itemInPendingTransaction.ItemId);
                    break;
                case ShopInventoryUI.ShopTab.shards:
					this._gameState.hubState.shardShopItems.Remove(_itemInPendingTransaction.ItemId);
                    break;
				case ShopInventoryUI.ShopTab.buyback:
					this._gameState.hubState.buybackShopItems.Remove(_itemInPendingTransaction.ItemId);
					break;
			}
            this._shopInventory.ResetAndInstantiate();
        }
        else
        {
            this._shopInventory.UpdateText(_itemInPendingTransaction.ItemId);
        }

		// The sell inventory is rebuilt as well, so the newly bought item shows up there.
		this._sellInventory.ResetAndInstantiate();
		this._gameState.SaveCharacterData(false);
		this._gameState.SaveHubData(false);
		
		if (_menuObject.activeInHierarchy)
		{
			_deelerDialogueManager.TriggerDealerDialogue(DeelerDialogueManager.DeelerTextType.onBuy);
		}

		// The pending entry is cleared last because the steps above still read it.
		this._itemInPendingTransaction = null;
		this._confirmationPopup.SetActive(false);
		this._header.SetHeaderLock(false);

		CallbackNotify("Sell", null, null);
	}

	/// <summary>
	/// Routes to the sale cancel path while a sale is open; otherwise it drops the pending
	/// purchase, unlocks the header and hides the popup without touching any balance.
	/// </summary>
	public void CancelTransaction()
	{
		if (this._isSelling)
		{
			CancelSaleTransaction();
			return;
		}

		this._itemInPendingTransaction = null;
		this._header.SetHeaderLock(false);
		this._confirmationPopup.SetActive(false);
	}

	#endregion

	/** Basic observer design pattern implementation */

	private ICallbackObserver callbackObserver;

	/// <summary>
	/// Holds a single callback observer, and attaching another one replaces it.
	/// </summary>
	public void Attach(ICallbackObserver observer)
	{
		this.callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer)
	{
		// Clears the slot whatever observer is passed in.
		this.callbackObserver = null;
	}

	/// <summary>
	/// Does nothing when no callback observer is attached.
	/// </summary>
	public void CallbackNotify(string tag, object subject, System.Action callback)
	{
		if (this.callbackObserver == null)
			return;
		this.callbackObserver.Update(tag, subject, callback);
	}


	/// <summary>
	/// Created on the first Attach call, and Notify reaches every observer in the order they were
	/// attached.
	/// </summary>
	private List<IObserver> observers;

	public void Attach(IObserver observer)
	{
		if (this.observers == null)
			this.observers = new List<IObserver>();
		this.observers.Add(observer);
	}

	public void Detach(IObserver observer)
	{
		this.observers.Remove(observer);
	}

	public void Notify(string tag, object obj)
	{
		foreach (IObserver observer in this.observers)
			observer.ReceiveNotification(tag, obj);
	}
}

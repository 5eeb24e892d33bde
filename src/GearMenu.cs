using System.Collections.Generic;

using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

using Mitevel.Collections;

/// <summary>
/// Gear submenu of GearMainMenu (the loadout tab): the gear inventory, the equipped gear slots
/// (slot i is equippedItems[i]: gloves, coat, then the trinkets the mind tree unlocked), the sell
/// slot and the cloak skins. Gear is equipped by click or by drag from GearItemDraggable; its
/// stats apply to the character while it is equipped.
/// </summary>
public class GearMenu : MonoBehaviour, ICallbackSubject, ISubject {
	#region Attribute Declarations
	private const int GLOVES_SLOT = 0;
	private const int COAT_SLOT = 1;
	private const int FIRST_TRINKET_SLOT = 2;
	private const string DRAG_HIGHLIGHT = "Drag highlight";
	private const string LOCKED = "Locked";

	[Header("Inspector-set dependencies")]
	[SerializeField] private Image _draggedItemIcon;
	[SerializeField] private GameObject _gearDraggablePrefab;
	[SerializeField] private RectTransform _gearInventoryContent;
	[SerializeField] private Transform _gearSlotsParent;
	[SerializeField] private RectTransform _gearTooltipTransform;
	[SerializeField] private RectTransform _secondaryGearTooltipTransform;
	[SerializeField] private EirisSkinDisplay _eirisSkinDisplay;
	[SerializeField] private GameObject _cloakSkinTogglePrefab;
	[SerializeField] private RectTransform _cloakSkinTogglesParent;

	private GameState _gameState;
	private GameDataDatabase _gameDataDb;
	private IconsScriptableObject _iconsSo;
	private UIGraphicsScriptableObject _uiGraphicsSo;
	private AudioManager _audioManager;
	private ShopMenu _shopMenu;
	private StatsMenuDisplay _statsMenuDisplay;
	private SkillSubMenu _skillSubMenu;
	private GearAlterationSubMenu _gearAlterationSubMenu;

	private GearTooltipWidget _gearTooltip;
	private GearTooltipWidget _secondaryGearTooltip;
	private UIUtility.AutoPositionParameters _tooltipAutoPositionParameters;

	private List<GearItemDraggable> _inventoryDraggables = new List<GearItemDraggable>();
	private List<GearItemDraggable> _slotDraggables = new List<GearItemDraggable>();
	private List<Transform> _gearSlots = new List<Transform>();
	private Dictionary<string, Toggle> _cloakSkinToggles = new Dictionary<string, Toggle>();
	private GearItemDraggable _hoveredDraggable;
	private Tween _slotHoverTween;

	private ICallbackObserver _callbackObserver;
	private List<IObserver> _observers = new List<IObserver>();

	public bool isUp;
	public bool IsDraggingItem;

	public Image DraggedItemIcon => _draggedItemIcon;
	#endregion

	#region Initialization
	/// <summary>
	/// Builds the tooltips, one slot draggable per child of the slots parent and the cloak skin
	/// toggles, then hides the menu.
	/// </summary>
	public void Initialize(GameState gameState, DescriptionParser descriptionParser, GameDataDatabase gameDataDb, IconsScriptableObject iconsSo,
		UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager, ShopMenu shopMenu, StatsMenuDisplay statsMenuDisplay,
		NeuralShapingSubMenu neuralShapingMenu, MenuHeader header, SkillSubMenu skillSubMenu, GearAlterationSubMenu gearAlterationSubMenu) {
		_gameState = gameState;
		_gameDataDb = gameDataDb;
		_iconsSo = iconsSo;
		_uiGraphicsSo = uiGraphicsSo;
		_audioManager = audioManager;
		_shopMenu = shopMenu;
		_statsMenuDisplay = statsMenuDisplay;
		_skillSubMenu = skillSubMenu;
		_gearAlterationSubMenu = gearAlterationSubMenu;

		_secondaryGearTooltip = new GearTooltipWidget(_secondaryGearTooltipTransform, descriptionParser, uiGraphicsSo, iconsSo, gameDataDb, this, false, new Vector2(-750, 9999), Vector2.zero);
		_gearTooltip = new GearTooltipWidget(_gearTooltipTransform, descriptionParser, uiGraphicsSo, iconsSo, gameDataDb, this, true, new Vector2(-750, 9999), Vector2.zero, _secondaryGearTooltip);
		_gearTooltip.SetIsGearMenu(true);

		_tooltipAutoPositionParameters = new UIUtility.AutoPositionParameters();
		_tooltipAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.RIGHT, UIUtility.AlignementAxis.Vertical.LOWER);

		for (int i = 0; i < _gearSlotsParent.childCount; i++) {
			Transform slot = _gearSlotsParent.GetChild(i);
			GearItemDraggable slotDraggable = GetDraggableInstance(slot);
			slotDraggable.SetIsSlotDraggable();
			_gearSlots.Add(slot);
			_slotDraggables.Add(slotDraggable);
		}

		_eirisSkinDisplay.Initialize(gameState);
		UpdateCloakSkinIcons();

		Hide();
	}

	private GearItemDraggable GetDraggableInstance(Transform parent) {
		GameObject draggableObject = Instantiate(_gearDraggablePrefab, parent);
		GearItemDraggable draggable = draggableObject.GetComponent<GearItemDraggable>();
		draggable.InitializeObject(draggableObject, this, _gearAlterationSubMenu, _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
		draggable.ClearItem();
		return draggable;
	}
	#endregion

	#region Display
	public void Display() {
		gameObject.SetActive(true);

		UpdateGearInventory();
		UpdateAllGearSlots();

		isUp = true;

		Notify("Opened gear submenu", 0);
	}

	public void Hide() {
		HideGearTooltip();
		_draggedItemIcon.gameObject.SetActive(false);
		IsDraggingItem = false;

		isUp = false;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Shows every gear item of the inventory, reusing the draggables of the last display. The
	/// inventory stays up on the alteration tab, where a click puts the gear in the alteration
	/// slot.
	/// </summary>
	public void UpdateGearInventory() {
		// A hidden menu's new draggables would find none of their children: Display shows the inventory.
		if (!gameObject.activeInHierarchy) return;
		List<GearItem> items = _gameState.characterState.gearInventory.ItemList;

		for (int i = 0; i < items.Count; i++) {
			if (i >= _inventoryDraggables.Count) {
				_inventoryDraggables.Add(GetDraggableInstance(_gearInventoryContent));
			}
			_inventoryDraggables[i].AssignNewObject(items[i]);
		}

		for (int i = items.Count; i < _inventoryDraggables.Count; i++) {
			_inventoryDraggables[i].ClearItem();
		}
	}

	/// <summary>
	/// Locks the trinket slots the mind tree has not unlocked (gear left in one is unequipped) and
	/// shows the equipped gear in the others.
	/// </summary>
	public void UpdateAllGearSlots() {
		bool hasUnequipped = false;

		for (int i = 0; i < _slotDraggables.Count; i++) {
			bool isUnlocked = IsSlotUnlocked(i);
			_gearSlots[i].Find(LOCKED)?.gameObject.SetActive(!isUnlocked);

			GearItem equipped = GetEquippedItem(i);
			if (equipped != null && !isUnlocked) {
				UnequipGearItem(equipped, true);
				equipped = null;
				hasUnequipped = true;
			}

			if (equipped != null) {
				_slotDraggables[i].AssignNewObject(equipped);
			} else {
				_slotDraggables[i].ClearItem();
			}
		}

		if (hasUnequipped) {
			AfterGearChange();
		}
	}

	private bool IsSlotUnlocked(int slotIndex) {
		return slotIndex < FIRST_TRINKET_SLOT + _gameState.characterState.gearInventory.trinketUnlocked;
	}

	private GearItem GetEquippedItem(int slotIndex) {
		GearInventoryState gearInventory = _gameState.characterState.gearInventory;
		if (slotIndex >= gearInventory.equippedItems.Count) return null;

		string itemId = gearInventory.equippedItems[slotIndex];
		if (string.IsNullOrEmpty(itemId)) return null;

		return gearInventory.ItemsPerItemId.TryGetValue(itemId, out GearItem item) ? item : null;
	}

	private static bool IsSlotCompatible(int slotIndex, GearType type) {
		switch (type) {
			case GearType.Gloves:
				return slotIndex == GLOVES_SLOT;
			case GearType.Coat:
				return slotIndex == COAT_SLOT;
			case GearType.Trinket:
				return slotIndex >= FIRST_TRINKET_SLOT;
			default:
				return false;
		}
	}

	public void UpdateGearDraggableStatus(GearItemDraggable draggable) {
		if (_slotDraggables.Contains(draggable)) return;

		draggable.ToggleIsEquipped(_gameState.characterState.gearInventory.equippedItems.Contains(draggable.Item.ItemId));
	}

	/// <summary>
	/// The equipped gear changes the character's discipline and stats.
	/// </summary>
	public void UpdateDiscipline() {
		_skillSubMenu.UpdateDiscipline(false);
		_statsMenuDisplay.UpdateStats();
	}
	#endregion

	#region Equipping
	/// <summary>
	/// Gear replaces what its slot held; gear moved from another slot leaves that slot empty. Its
	/// stats are applied to the character and the character is saved.
	/// </summary>
	private void EquipGear(int slotIndex, GearItem item) {
		if (!IsSlotUnlocked(slotIndex) || !IsSlotCompatible(slotIndex, item.StoredData.Type)) return;

		GearInventoryState gearInventory = _gameState.characterState.gearInventory;
		int previousSlot = gearInventory.equippedItems.FindIndex(x => x == item.ItemId);
		if (previousSlot == slotIndex) return;

		if (previousSlot != -1) {
			UnequipGearItem(item, true);
		}

		GearItem replaced = GetEquippedItem(slotIndex);
		if (replaced != null) {
			UnequipGearItem(replaced, true);
		}

		gearInventory.EquipItem(slotIndex, item);
		item.ApplyGearStats(_gameState, _gameDataDb);

		_slotDraggables[slotIndex].AssignNewObject(item);
		GetInventoryDraggable(item.ItemId)?.ToggleIsEquipped(true);

		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Skill menu slot skill");

		AfterGearChange();
		Notify("Equipped gear", item);
	}

	/// <summary>
	/// Takes the gear's stats off the character and empties its slot; the character is saved
	/// unless ignoreSave is set.
	/// </summary>
	public void UnequipGearItem(GearItem item, bool ignoreSave) {
		GearInventoryState gearInventory = _gameState.characterState.gearInventory;
		int slotIndex = gearInventory.equippedItems.FindIndex(x => x == item.ItemId);
		if (slotIndex == -1) return;

		item.ClearGearStats(_gameState, _gameDataDb);
		gearInventory.UnequipItem(item);

		if (slotIndex < _slotDraggables.Count) {
			_slotDraggables[slotIndex].ClearItem();
		}
		GetInventoryDraggable(item.ItemId)?.ToggleIsEquipped(false);

		if (!ignoreSave) {
			AfterGearChange();
		}
	}

	private void AfterGearChange() {
		UpdateDiscipline();
		_gameState.SaveCharacterData();
	}

	private GearItemDraggable GetInventoryDraggable(string itemId) {
		return _inventoryDraggables.Find(x => x.Item != null && x.Item.ItemId == itemId);
	}

	/// <summary>
	/// Gloves and coat go to their slot, a trinket to the first free trinket slot (or the first
	/// trinket slot when all are taken).
	/// </summary>
	public void ClickEquipGear(GearItemDraggable draggable) {
		GearItem item = draggable.Item;
		int slotIndex;
		switch (item.StoredData.Type) {
			case GearType.Gloves:
				slotIndex = GLOVES_SLOT;
				break;
			case GearType.Coat:
				slotIndex = COAT_SLOT;
				break;
			case GearType.Trinket:
				slotIndex = FIRST_TRINKET_SLOT;
				for (int i = FIRST_TRINKET_SLOT; i < _slotDraggables.Count && IsSlotUnlocked(i); i++) {
					if (GetEquippedItem(i) == null) {
						slotIndex = i;
						break;
					}
				}
				break;
			default:
				return;
		}

		if (slotIndex < _slotDraggables.Count) {
			EquipGear(slotIndex, item);
		}
	}

	public void ClickUnequipGear(GearItemDraggable draggable) {
		UnequipGearItem(draggable.Item, false);
	}

	/// <summary>
	/// A drop on a slot (the parent of the collider hit) equips the gear there when the slot
	/// takes its type.
	/// </summary>
	public void FindAndUpdateGearSlot(GameObject slotObject, GearItemDraggable draggable) {
		int slotIndex = _gearSlots.FindIndex(x => x.gameObject == slotObject);
		if (slotIndex == -1) {
			WLog.LogError("GearMenu:FindAndUpdateGearSlot() - couldn't find any gear slot from the hit object " + slotObject.name);
			return;
		}

		EquipGear(slotIndex, draggable.Item);
	}
	#endregion

	#region Drag feedback
	public void SetGearSlotDraggingHighlight(GearType type, bool isHighlighted) {
		for (int i = 0; i < _gearSlots.Count; i++) {
			_gearSlots[i].Find(DRAG_HIGHLIGHT)?.gameObject.SetActive(isHighlighted && IsSlotUnlocked(i) && IsSlotCompatible(i, type));
		}
	}

	public void FindAndSetSlotHoverFeedback(GearItemDraggable draggable, GameObject slotObject) {
		int slotIndex = _gearSlots.FindIndex(x => x.gameObject == slotObject);
		if (slotIndex == -1 || !IsSlotUnlocked(slotIndex) || !IsSlotCompatible(slotIndex, draggable.Item.StoredData.Type)) return;

		_slotHoverTween = _gearSlots[slotIndex].DOScale(1.05f, 0.2f);
	}

	public void KillGearSlotHoverFeedback(GearItemDraggable draggable) {
		if (_slotHoverTween.IsActive()) {
			_slotHoverTween.Kill();
		}
		foreach (Transform slot in _gearSlots) {
			slot.localScale = Vector3.one;
		}
	}
	#endregion

	#region Tooltips
	/// <summary>
	/// Shows the gear's tooltip; with displaySecondaryTooltip, gear that isn't equipped is shown
	/// beside the equipped gear of its type (every trinket slot in turn).
	/// </summary>
	public void DisplayGearTooltip(GearItemDraggable draggable, bool displaySecondaryTooltip) {
		_hoveredDraggable = draggable;

		_tooltipAutoPositionParameters.Origin = draggable.RT;
		_tooltipAutoPositionParameters.OriginOffset = new Vector2(draggable.RT.sizeDelta.x / 2 - 5, draggable.RT.sizeDelta.y / 3);
		_gearTooltip.AssociatedGearItem = draggable.Item;
		_gearTooltip.DisplayTooltip(draggable.Item.StoredData, _tooltipAutoPositionParameters);

		if (!displaySecondaryTooltip || _slotDraggables.Contains(draggable)) return;

		UIUtility.AutoPositionParameters secondaryParameters = new UIUtility.AutoPositionParameters(_tooltipAutoPositionParameters);
		secondaryParameters.OriginOffset += new Vector2(_gearTooltip.RectTransform.sizeDelta.x + 50, 0);

		if (draggable.Item.StoredData.Type == GearType.Trinket) {
			List<Gear> trinkets = new List<Gear>();
			for (int i = FIRST_TRINKET_SLOT; i < _slotDraggables.Count && IsSlotUnlocked(i); i++) {
				trinkets.Add(GetEquippedItem(i)?.StoredData);
			}
			_secondaryGearTooltip.CyclingMode = true;
			_secondaryGearTooltip.DisplayTooltip(trinkets, secondaryParameters);
		} else {
			GearItem equipped = GetEquippedItem(draggable.Item.StoredData.Type == GearType.Gloves ? GLOVES_SLOT : COAT_SLOT);
			if (equipped != null && equipped != draggable.Item) {
				_secondaryGearTooltip.CyclingMode = false;
				_secondaryGearTooltip.DisplayTooltip(equipped.StoredData, secondaryParameters);
			}
		}
	}

	public void HideGearTooltip() {
		_hoveredDraggable = null;
		_gearTooltip.ToggleTooltip(false);
		_secondaryGearTooltip.ToggleTooltip(false);
	}

	/// <summary>
	/// Shows the next equipped trinket in the secondary tooltip, moving the main tooltip along.
	/// </summary>
	public void CycleThroughTooltip() {
		if (!_secondaryGearTooltipTransform.gameObject.activeSelf || !_secondaryGearTooltip.CyclingMode) return;

		Vector2 previousOffset = _secondaryGearTooltip.AutoReposeOffset;
		_secondaryGearTooltip.NextCyclingObject();
		_gearTooltip.AutoPositionParameters.OriginOffset += _secondaryGearTooltip.AutoReposeOffset - previousOffset;
		_gearTooltip.AutoPose();
	}

	/// <summary>
	/// Redraws the tooltips that are up (the alt infos key changes their text).
	/// </summary>
	public void UpdateTooltips() {
		if (_gearTooltipTransform.gameObject.activeSelf && _gearTooltip.DisplayedObject != null)
			_gearTooltip.DisplayTooltip(_gearTooltip.DisplayedObject);
		if (_secondaryGearTooltipTransform.gameObject.activeSelf && _secondaryGearTooltip.DisplayedObject != null)
			_secondaryGearTooltip.DisplayTooltip(_secondaryGearTooltip.DisplayedObject);
	}
	#endregion

	#region Sale
	public void InputSellHovered() {
		if (!isUp || _hoveredDraggable == null || _hoveredDraggable.Item == null) return;
		if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

		TriggerGearSale(_hoveredDraggable);
	}

	public void TriggerGearSale(GearItemDraggable draggable) {
		TriggerGearSale(draggable.Item);
	}

	/// <summary>
	/// Opens the shop's sale popup; once the sale is confirmed the gear leaves the inventory.
	/// </summary>
	public void TriggerGearSale(GearItem item) {
		_shopMenu.TriggerItemSale(item, TriggerGearSaleCallback);
	}

	public void TriggerGearSaleCallback(List<IItem> items) {
		foreach (IItem item in items) {
			GearItem gearItem = (GearItem)item;
			UnequipGearItem(gearItem, true);
			_gameState.characterState.gearInventory.DestroyGearItem(gearItem);
		}

		HideGearTooltip();
		UpdateGearInventory();
		AfterGearChange();
	}
	#endregion

	#region Cloak skins
	/// <summary>
	/// One toggle per cloak skin unlocked, the current one on; turning one on dresses the
	/// character in that skin.
	/// </summary>
	public void UpdateCloakSkinIcons() {
		foreach (string skinId in _gameState.characterState.skinsUnlocked) {
			if (!_cloakSkinToggles.ContainsKey(skinId)) {
				Toggle toggle = Instantiate(_cloakSkinTogglePrefab, _cloakSkinTogglesParent).GetComponent<Toggle>();
				toggle.GetComponentInChildren<Image>(true).sprite = _iconsSo.GetCloakSkinIcon(skinId);
				toggle.onValueChanged.AddListener(isOn => { if (isOn) SelectCloakSkin(skinId); });
				_cloakSkinToggles.Add(skinId, toggle);
			}
			_cloakSkinToggles[skinId].SetIsOnWithoutNotify(skinId == _gameState.characterState.currentSkin);
		}
	}

	private void SelectCloakSkin(string skinId) {
		if (skinId == _gameState.characterState.currentSkin) return;

		_gameState.characterState.currentSkin = skinId;
		_gameState.characterState.characterData.ActualEntity.GraphicsComponent.SetSkinId(skinId);
		_gameState.characterState.characterData.EntityData.graphicsComponent.skinId = skinId;
		_eirisSkinDisplay.SetSkin(skinId);

		UpdateCloakSkinIcons();
		_gameState.SaveCharacterData();
	}
	#endregion

	#region Observer
	/// <summary>
	/// Only one callback observer is held; attaching replaces it, and Detach clears it whatever
	/// argument is passed.
	/// </summary>
	public void Attach(ICallbackObserver observer) {
		_callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer) {
		_callbackObserver = null;
	}

	public void CallbackNotify(string tag, object subject, System.Action callback) {
		_callbackObserver?.Update(tag, subject, callback);
	}

	public void Attach(IObserver observer) {
		_observers.Add(observer);
	}

	public void Detach(IObserver observer) {
		_observers.Remove(observer);
	}

	public void Notify(string tag, object obj) {
		foreach (IObserver observer in _observers) {
			observer.ReceiveNotification(tag, obj);
		}
	}
	#endregion
}

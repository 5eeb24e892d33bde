using FMODUnity;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using InputManaging = Mitevel.InputManaging;

/// <summary>
/// Inherits from <see cref="ItemDraggable{T}"/>.
/// Gear draggable designed specifically to interact with GearMenu.
/// </summary>
public class GearItemDraggable : ItemDraggable<GearItem> {
	private const string MASK = "Gear slot";
	private const string DISMANTLE_MASK = "Dismantle slot";

	public Image QualityImageInSlot { get; protected set; }
	public Image QualityOutlineImageInSlot { get; protected set; }

	public bool DisplaySecondaryTooltip { get; set; } = true;

	private GameObject _isEquippedFeedback;
	private GearMenu _gearMenu;
	private GameState _gameState;
	private GearAlterationSubMenu _gearAlterationMenu;

	// For drag
	private GameObject _hoveredObj;
	private bool _isSlotDraggable;

	// Enhance level
	private TMPro.TextMeshProUGUI _enhanceTm;

	public CanvasGroup CG;

	private readonly Vector2 _tooltipOffset = new Vector2(0f, 140f);

	protected override void OnPointerEnter() {
		_gearMenu.DisplayGearTooltip(this, this.DisplaySecondaryTooltip);

		if (Item.IsNew) {
			Item.IsNew = false;
			NewIndicator?.SetActive(false);
		}
	}

	protected override void OnPointerExit() {
		_gearMenu.HideGearTooltip();
	}

	/// <summary>
	/// Called when the item starts to be dragged (clicked and dragged).
	/// </summary>
	protected override void OnBeginDrag() {
		_gearMenu.IsDraggingItem = true;

		ToggleOnDragFeedback(true);
	}

	protected override void OnDrag() {
		_gearMenu.DraggedItemIcon.transform.position = InputManaging.InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;

		RaycastHit2D hit = Physics2D.Raycast(InputManaging.InputManager.CursorWorldPosition + DRAG_ICON_OFFSET, Vector2.zero, Mathf.Infinity, SnappingLayers);
		// Only reacts when the collider under the cursor changes; the parent object is what
		// identifies a slot, so repeated frames over the same slot do nothing.
		if (hit.collider != null && _hoveredObj != hit.collider.transform.parent.gameObject) { // if true, prevents from hovering on the same spot over and over
			// The dismantle slot gets no slot hover feedback, only the previous slot's feedback is
			// cleared; _hoveredObj is still recorded so the same collider isn't reprocessed each
			// frame.
			if (LayerMask.LayerToName(hit.collider.gameObject.layer) == DISMANTLE_MASK) {
				_gearMenu.KillGearSlotHoverFeedback(this);
				_hoveredObj = hit.collider.transform.parent.gameObject;
			} else {
				_gearMenu.KillGearSlotHoverFeedback(this);
				_hoveredObj = hit.collider.transform.parent.gameObject;
				_gearMenu.FindAndSetSlotHoverFeedback(this, hit.collider.transform.parent.gameObject);
			}
		} else if (hit.collider == null && _hoveredObj != null) {
			_hoveredObj = null;
			_gearMenu.KillGearSlotHoverFeedback(this);
		}
	}

	/// <summary>
	/// Called when the ItemDraggable stops being dragged (clicked and dragged).
	/// </summary>
	protected override void OnDrop() {
		_hoveredObj = null;
		_gearMenu.IsDraggingItem = false;

		// The drop raycast uses the raw cursor position, while OnDrag tests the cursor plus
		// DRAG_ICON_OFFSET, so the slot highlighted during the drag can differ slightly from the
		// one that receives the drop.
		RaycastHit2D hit = Physics2D.Raycast(InputManaging.InputManager.CursorWorldPosition, Vector2.zero, Mathf.Infinity, SnappingLayers);

		ToggleOnDragFeedback(false);

		_gearMenu.KillGearSlotHoverFeedback(this);

		// A drop on the dismantle layer only triggers the sale; equip and alteration handling run
		// only for other slot layers.
		if (hit.collider != null) {
			if (LayerMask.LayerToName(hit.collider.gameObject.layer) == DISMANTLE_MASK) {
				_gearMenu.TriggerGearSale(this);
			} else {
				// If it was dragged to & released on a Gear submenu slot
				if (_gearMenu.isUp) {
					_gearMenu.FindAndUpdateGearSlot(hit.collider.transform.parent.gameObject, this);
				}

				// If it was dragged to & released on an alteration
				if (_gearAlterationMenu.gameObject.activeInHierarchy) {
					if (hit.collider.CompareTag("GearDragSlot")) {
						_gearAlterationMenu.SetGearToAlter(Item);
					} else if (hit.collider.CompareTag("GearSanctifySlot")) {
						_gearAlterationMenu.SetGearToSanctify(Item);
					}
				}
			}
		} else {
			// If it's dragged out of the gear panel
			if (_gearMenu.isUp) {
				_gearMenu.UnequipGearItem(Item, false);

				_gearMenu.HideGearTooltip();
			}

			if (_gearAlterationMenu.gameObject.activeInHierarchy) {
				_gearAlterationMenu.ClearGearToAlter(Item);
			}
		}
	}

	protected override void OnPointerUpInternal(PointerEventData eventData) {
		// If Left Click / Touch
		if (eventData.button != PointerEventData.InputButton.Left || _gearMenu.DraggedItemIcon.gameObject.activeInHierarchy) return;

		if (_gearMenu.isUp) {
			// Equip gear item to its respective slot
			if (Item.EquippedSlot < 0 || !_gameState.characterState.gearInventory.equippedItems.Contains(Item.ItemId)) {
				_gearMenu.ClickEquipGear(this);
			} else {
				// Unequip gear item from its respective slot
				_gearMenu.ClickUnequipGear(this);
			}

			// Item is checked again because equipping or unequipping can change it on this
			// draggable.
			if (Item != null) {
				// Gear is equipped / unequipped, hide gear tooltip
				_gearMenu.HideGearTooltip();

				// Display gear tooltip to update character sprite & relevant buttons
				_gearMenu.DisplayGearTooltip(this, true);
			}
		} else if (_gearAlterationMenu.gameObject.activeInHierarchy) {
			_gearAlterationMenu.SetGearToAlter(Item);
		}
	}

	/// <summary>
	/// Toggles drag feedback
	/// </summary>
	protected override void ToggleOnDragFeedback(bool state) {
		Image self = IconComponent.GetMainImage(GenericItem.eItemType.gear);

		if (state) {
			self.color = Color.grey;
			_gearMenu.DraggedItemIcon.sprite = self.sprite;
			_gearMenu.DraggedItemIcon.gameObject.SetActive(true);
			_gearMenu.DraggedItemIcon.transform.position = InputManaging.InputManager.CursorWorldPosition + DRAG_ICON_OFFSET;

			_gearMenu.SetGearSlotDraggingHighlight(Item.StoredData.Type, true);
		} else {
			self.color = Color.white;
			_gearMenu.DraggedItemIcon.gameObject.SetActive(false);

			_gearMenu.SetGearSlotDraggingHighlight(Item.StoredData.Type, false);
		}
	}

	public void InitializeObject(GameObject go, GearMenu gearMenu, GearAlterationSubMenu gearAlterationSubMenu, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager, GameState gameState) {
		// Initialize generic objects
		InitializeObjectInternal(go, iconsSo, uiGraphicsSo, audioManager);

		// These are assigned per instance here rather than in the declarations, so they take
		// effect only after InitializeObject runs.
		DRAG_ICON_OFFSET = new Vector2(0.08f, 0.08f);
		DRAG_COLOR = new Color(1f, 1f, 1f, 0.5f);
		// Only colliders on the gear slot and dismantle slot layers are hit by the drag and drop
		// raycasts.
		SnappingLayers = LayerMask.GetMask(MASK, DISMANTLE_MASK);

		CG = BaseGameObject.GetComponentInChildren<CanvasGroup>();

		_gameState = gameState;

		// Menu initializations
		this._gearMenu = gearMenu;

		_gearAlterationMenu = gearAlterationSubMenu;

		// Equip layers initializations
		_isEquippedFeedback = BaseGameObject.transform.Find("Equipped").gameObject;
		_isEquippedFeedback.SetActive(false);

		// Enhance level initialization
		_enhanceTm = BaseGameObject.transform.Find("TVAL_EnhanceLvl").GetComponent<TMPro.TextMeshProUGUI>();
		_enhanceTm.gameObject.SetActive(false);
	}

	public override void AssignNewObject(GearItem item) {
		// Assign gear item
		AssignNewItemInternal(GenericItem.eItemType.gear, item);

		// Naming the object by stored data id plus item id keeps two copies of the same gear
		// distinguishable in the hierarchy.
		BaseGameObject.name = item.StoredData.Id + "_" + item.ItemId;

		_gearMenu.UpdateGearDraggableStatus(this);

		NewIndicator?.SetActive(item.IsNew);

		// Unique gear
		if (item.IsUnique()) {
			// A unique item with at least one sanctified affix gets the sacred colours; a null
			// affix list falls through to the plain unique colours.
			if (item.StoredData.AffixData?.Find(x => x.sanctified) != null) { // sacred gear
				QualityImage.color = _uiGraphicsSo.itemQualityBgSacred;
				if (QualityOutlineImage != null) {
					QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineSacred;
				}
			} else { // unique gear
				QualityImage.color = _uiGraphicsSo.itemQualityBgUnique;
				if (QualityOutlineImage != null) {
					QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUnique;
				}
			}
			// Regular gear
		} else {
			// A quality outside these five cases leaves the frame colours from the previously
			// assigned item.
			switch (item.GetQuality()) {
				case Quality.NORMAL:
					// Gear item's rarity frame color
					QualityImage.color = _uiGraphicsSo.itemQualityBgNormal;

					// Gear item's outline
					if (QualityOutlineImage != null) {
						QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineNormal;
					}
					break;
				case Quality.UNCOMMON:
					// Gear item's rarity frame color
					QualityImage.color = _uiGraphicsSo.itemQualityBgUncommon;

					// Gear item's outline
					if (QualityOutlineImage != null) {
						QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineUncommon;
					}
					break;
				case Quality.RARE:
					// Gear item's rarity frame color
					QualityImage.color = _uiGraphicsSo.itemQualityBgRare;

					// Gear item's outline
					if (QualityOutlineImage != null) {
						QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineRare;
					}
					break;
				case Quality.EPIC:
					// Gear item's rarity frame color
					QualityImage.color = _uiGraphicsSo.itemQualityBgEpic;

					// Gear item's outline
					if (QualityOutlineImage != null) {
						QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineEpic;
					}
					break;
				case Quality.LEGENDARY:
					// Gear item's rarity frame color
					QualityImage.color = _uiGraphicsSo.itemQualityBgLegendary;

					// Gear item's outline
					if (QualityOutlineImage != null) {
						QualityOutlineImage.color = _uiGraphicsSo.itemQualityOutlineLegendary;
					}
					break;
			}
		}


		// Enhance level
		_enhanceTm.gameObject.SetActive(item.StoredData.EnhanceLevel > 0);
		// The text is always written, but it is shown only when the enhance level is above zero.
		_enhanceTm.text = "+" + item.StoredData.EnhanceLevel;

		// Show/Hide slot tab
		if (_isSlotDraggable && _isEquippedFeedback.activeSelf) {
			_isEquippedFeedback.SetActive(false);
		}
	}

	public void SetIsSlotDraggable(bool isDraggable = true) => _isSlotDraggable = isDraggable;

	public void ToggleIsEquipped(bool state) {
		// Slot draggables only hide the marker and return early, leaving IsInSlot unchanged.
		if (_isSlotDraggable && state) {
			if (_isEquippedFeedback.activeSelf) {
				_isEquippedFeedback.SetActive(false);
			}

			return;
		}

		_isEquippedFeedback.SetActive(state);
		this.IsInSlot = state;
	}
}

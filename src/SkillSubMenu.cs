/*
 * Runs the skill screen of a menu. It mirrors the active skill set's saved equipped-skill ids into
 * a row of slot widgets and equips, moves, swaps, unequips, renames and dismantles skills. It
 * keeps the discipline pool, the warning banner and the simulator button in step with those
 * changes. Initialize must run first: it stores the game state and collaborators and builds one
 * slot widget per child of the equipped-skills parent. Display, UpdateSkillInventory and
 * ChangeToSkillSet later rebuild those widgets from the saved id list. Every equip or clear writes
 * both the widget and the saved list, then recomputes discipline; most paths persist through
 * SaveCharacterData and report to observers.
 */
#define ENABLE_LOGS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using DG.Tweening;

using JetBrains.Annotations;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Mitevel;
using Mitevel.Coroutines;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Transposition.MapEditor;

using Attribute = Mitevel.Attribute;
using Action = System.Action;

public class SkillSubMenu : MonoBehaviour, ICallbackSubject, ISubject
{
	/// <summary>
	/// Applied to each equipped-slot draggable in Initialize and then recorded through
	/// SetBaseScale, so that scale becomes the draggable's base.
	/// </summary>
	private const float EQUIPPED_SKILL_DRAGGABLE_SCALE = 1.575f;

	[Header("Inspector-set dependencies")]
	[SerializeField] private Image _draggedItemIcon;
	[SerializeField] private GameObject _dismantleErrorPopup;
	[SerializeField] private RectTransform _simpleItemTooltipTransform;
	[SerializeField] private ErrorWidget _errorWidget;
	[SerializeField] private SkillSetPanel _skillSetPanel;
	[SerializeField] private InputManager _inputManager;
	[SerializeField] private GameObject _disciplineOverflowWarning;
	[SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent _disciplineOverflowWarningText;
	[SerializeField] private GameObject _disciplineOverflowDiscPool;
	[SerializeField] private Button _simulatorButton;

	[Header("Skills")]
	[SerializeField] private SkillInventoryUI _skillInventory;
	[SerializeField] private TMP_Dropdown _skillSetSelectionDropdown;
	[SerializeField] private TMP_Dropdown _patientsMenuSkillSetSelectionDropdown;
	[SerializeField] private Transform _equippedSkillsParent;
	[SerializeField] private RectTransform _skillTooltipTransform;
	[SerializeField] private RectTransform _skillDisassembleSlotRt;
	[SerializeField] private RectTransform _skillForgeEditSlotRt;
	[SerializeField] private SkillEditionPanel _skillEditionPanel;
	[SerializeField] private GameObject _editedSkillIconSelectionlObj;
	[SerializeField] private RectTransform _editedSkillIconSelectionPanelRt;
	[SerializeField] private Vector2 _editedSkillIconSelectionPanelPos;

	//Private variables
	private SkillItemDraggable _editedSkillDraggable;
	/// <summary>
	/// Set by DisplaySkillTooltip and cleared by HideSkillTooltip; InputDismantleSkill,
	/// InputReforgeSkill and InputEditSkill act only on this draggable.
	/// </summary>
	private SkillItemDraggable _hoveredSkillDraggable;
	/// <summary>
	/// Holds the target between InputDismantleSkill opening the confirmation popup and
	/// ConfirmDismantleSkill or CancelDismantleSkill, so a hover change in between can't switch the
	/// target.
	/// </summary>
	private SkillItemDraggable _skillItemDraggableToDismantle;
	private UIUtility.AutoPositionParameters _skillAutoPositionParameters;
	private UIUtility.AutoPositionParameters _skillEquippedAutoPositionParameters;
	/// <summary>
	/// Passed to the skill tooltip as its X range: a lower bound of -685 and an upper bound large
	/// enough to impose no limit.
	/// </summary>
	private readonly Vector2 _tooltipXConstraints = new Vector2(-685f, 999999);
	/// <summary>
	/// Passed to the skill tooltip as its Y range: an upper bound of 280 and a lower bound large
	/// enough to impose no limit.
	/// </summary>
	private readonly Vector2 _tooltipYConstraints = new Vector2(-999999, 280);

	[Header("Discipline pool")]
	[SerializeField] private DisciplinePool _disciplinePool;
	[SerializeField] private DisciplinePipesAnim _disciplinePipesAnim;

	[SerializeField] private NeuralShapingConfirmationPopup _confirmationDismantlePopup;
	private Tween _skillDisassembleSlotTween;

	/// <summary>
	/// Holds only one callback observer: Attach replaces it and Detach clears it whatever argument
	/// is passed.
	/// </summary>
	private ICallbackObserver callbackObserver;
	/// <summary>
	/// Created lazily by the first Attach(IObserver) call; Notify walks it in attach order.
	/// </summary>
	private List<IObserver> observers;
	private UIGraphicsScriptableObject _uiGraphicsSo;
	private IconsScriptableObject _iconsSo;
	private ProceduralGenerationScriptableObject _proceduralGenerationSo;
	private GameDataDatabase _gameDatabase;
	private SkillItemTooltipWidget _skillTooltip;
	private SimpleItemTooltipWidget _simpleItemTooltipWidget;
	private NeuralShapingSubMenu _neuralShapingMenu;
	private PatientsMenu _patientsMenu;
	private AudioManager _audioManager;
	private ForgeAndSkillMenu _forgeAndSkillMenu;
	/// <summary>
	/// Built in Initialize with one entry per child of _equippedSkillsParent, so slot index i here
	/// matches entry i of equippedSkillItemIds.
	/// </summary>
	private List<SkillItemDraggable> _equippedSkillDraggables;
	public bool IsDraggingItem;
	/// <summary>
	/// Set true by Display and false by Hide; the Input* actions do nothing while it is false.
	/// </summary>
	public bool IsUp;
	
	public Image DraggedItemIcon => _draggedItemIcon;
	public SkillItemTooltipWidget SkillTooltip => _skillTooltip;
	public GameState GameState { get; private set; }


	/// <summary>
	/// Handles a draggable dropped on slot index. A null item clears the slot; the same slot is a
	/// no-op; an item already in another slot is moved or swapped; a new item replaces the slot's
	/// content. Example: slot 0 holds A, slot 2 holds B, and B is dropped on slot 0: sameItemIndex
	/// is 2 and currItem is A, so B goes to 0 and A to 2.
	/// </summary>
	private void UpdateEquippedSkill(int index, SkillItem skillItem)
	{
		var currItem = _equippedSkillDraggables[index].Item;
		if (skillItem == null)
		{
			// Clearing an Auto-attack slot is refused when it is the only slot holding
			// Auto-attack. The early return also skips the save, so at least one Auto-attack stays
			// equipped through this path.
			if (currItem != null && currItem.ItemId == "Auto-attack")
			{
				//Clearing
				if (_equippedSkillDraggables.FindAll(x => x.Item != null && x.Item.ItemId == "Auto-attack").Count <= 1)
				{
					return;
				}
			}
			// The clear path saves but returns before the sound and the neural shaping refresh
			// below.
			ClearEquippedSkill(index);
			GameState.SaveCharacterData();
			return;
		}
		int sameItemIndex = GetEquippedSkillIndex(skillItem);
		if (sameItemIndex == index)
		{
			//do nothing
			return;
		}
		else if (sameItemIndex != -1)
		{
			//Swaping with an equipped item
			if (currItem == null)
			{
				// The old slot is cleared before the item is equipped in the empty one so the id
				// never sits in two slots. The clear lowers the discipline cost and the equip
				// raises it back by the same amount.
				ClearEquippedSkill(sameItemIndex);
				EquipSkill(index, skillItem);
				WLog.Log("Clearing slot");
			}
			else
			{
				//Swapping
				var temp = currItem;
				// Both writes skip the discipline update because the same two skills stay equipped
				// and the total cost is unchanged. The inventory draggables of both items remain
				// flagged as equipped.
				EquipSkill(index, skillItem, true);
				EquipSkill(sameItemIndex, temp, true);
			}
		}
		else
		{
			//Equipping new item
			if (currItem != null && currItem.ItemId == "Auto-attack") return;
			int itemCost = skillItem.StoredData.disciplineCost;
			int currentItemCost = currItem != null ? currItem.StoredData.disciplineCost : 0;
			// The occupied slot is cleared first so the old item's inventory draggable is
			// unflagged and its saved id blanked before the new item takes the index.
			if (_equippedSkillDraggables[index].Item == null)
			{
				EquipSkill(index, skillItem);
			}
			else
			{
				ClearEquippedSkill(index);
				EquipSkill(index, skillItem);
			}
			// Sends the number of non-empty saved ids, for example 3 when the list is A, "", B, C.
			Notify("Equipped skill", GameState.characterState.skillInventory.equippedSkillItemIds.Where(x => !string.IsNullOrEmpty(x)).ToList().Count);
		}

		// Reached only by the move, swap and new-equip paths.
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Skill menu slot skill");
		
		_neuralShapingMenu.UpdateEquippedSkills();
		GameState.SaveCharacterData();
	}

	/// <summary>
	/// Writes the item into the slot widget and the saved state, then flags its inventory draggable
	/// as equipped. skipDisciplineUpdate leaves discipline untouched. silentDisciplineUpdate
	/// recomputes discipline without animation and without the pipe pulse.
	/// </summary>
	private void EquipSkill(int index, SkillItem skillItem, bool skipDisciplineUpdate = false, bool silentDisciplineUpdate = false)
    {
		_equippedSkillDraggables[index].AssignNewObject(skillItem);
		GameState.characterState.skillInventory.EquipItem(index, skillItem);
		_skillInventory.GetDraggable(skillItem.ItemId)?.ToggleIsEquipped(true);

		if (!skipDisciplineUpdate)
		{
			UpdateDiscipline(!silentDisciplineUpdate);
			if(!silentDisciplineUpdate) _disciplinePipesAnim.PulseDisc(index, false);
			
		}
		// The simulator stays disabled until the Simulator unlock is completed and every equipped
		// skill passes AreEquippedSkillsAllValid; ClearEquippedSkill and Display repeat this same
		// check.
		_simulatorButton.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Simulator") && GameState.characterState.skillInventory.AreEquippedSkillsAllValid();
	}

	/// <summary>
	/// Puts the item into the first empty slot widget. It returns false with an error message when
	/// the item is already equipped or no saved id is empty, and returns false silently when the
	/// saved list has a gap but no widget is empty.
	/// </summary>
	public bool AutoEquipSkill(SkillItem skillItem, bool skipDisciplineUpdate = false, bool silentDisciplineUpdate = false)
	{
		if (GameState.characterState.skillInventory.equippedSkillItemIds.Contains(skillItem.ItemId))
		{
			_errorWidget.DisplayError("neuralForge_error_SkillAlreadyEquipped");
			return false;
		}

		// Find returns the first null or empty entry; a null result is taken to mean no free slot.
		if (GameState.characterState.skillInventory.equippedSkillItemIds.Find(x => string.IsNullOrEmpty(x)) == null)
		{
			_errorWidget.DisplayError("gearMenu_error_noFreeSkillSlotLeft");
			return false;
		}

		// The scan runs over the widgets, not the saved ids, so the slot chosen is the first
		// widget whose Item is null.
		for (int index = 0; index < _equippedSkillDraggables.Count; index++)
		{
			if (_equippedSkillDraggables[index].Item == null)
			{
				EquipSkill(index, skillItem, skipDisciplineUpdate, silentDisciplineUpdate);
				
				_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Skill menu slot skill");

				_neuralShapingMenu.UpdateEquippedSkills();
				Notify("Equipped skill", GameState.characterState.skillInventory.equippedSkillItemIds.Where(x => !string.IsNullOrEmpty(x)).ToList().Count);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Does nothing when the widget is already empty. Otherwise it unflags the inventory draggable,
	/// blanks the saved id and recomputes discipline with animation.
	/// </summary>
	private void ClearEquippedSkill(int index)
	{
		if (_equippedSkillDraggables[index].Item == null) return;

		// The inventory draggable is found by item id; when none exists, UnequipItem is skipped,
		// but the saved id and the widget are still cleared below.
		SkillItemDraggable did = _skillInventory.GetDraggable(_equippedSkillDraggables[index].Item.ItemId);
		if (did != null)
		{
			did.ToggleIsEquipped(false);
			GameState.characterState.skillInventory.UnequipItem(did.Item);
		}
		GameState.characterState.skillInventory.equippedSkillItemIds[index] = "";
		_equippedSkillDraggables[index].ClearItem();
		UpdateDiscipline(true);
		_disciplinePipesAnim.PulseDisc(index, true);
		_simulatorButton.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Simulator") && GameState.characterState.skillInventory.AreEquippedSkillsAllValid();

	}

	/// <summary>
	/// Logs the widget's item id and then the saved id for every slot, so mismatches between the
	/// two lists show up side by side.
	/// </summary>
	private void DebugEquippedSkillItems()
	{
		for (int index = 0; index < _equippedSkillDraggables.Count; index++)
		{
			WLog.Log("Slot " + index + " - " + _equippedSkillDraggables[index].Item?.ItemId);
		}

		WLog.Log("___________________________________");
		for (int index = 0; index < _equippedSkillDraggables.Count; index++)
		{
			WLog.Log("Equipped skill " + index + " - " + GameState.characterState.skillInventory.equippedSkillItemIds[index]);
		}
	}

	/// <summary>
	/// Matches by ItemId, not by reference, and returns the first matching slot, or -1 for a null
	/// item or no match.
	/// </summary>
	private int GetEquippedSkillIndex(SkillItem skillItem)
	{
		if (skillItem == null) return -1;
		return _equippedSkillDraggables.FindIndex(d => d.Item?.ItemId == skillItem.ItemId);
	}

	/// <summary>
	/// Order matters here: references and tooltips first, then the inventory and skill-set panels,
	/// then the slot widgets, then rebuilding slots from saved ids and discipline, and finally
	/// Hide, so the menu ends initialised but inactive.
	/// </summary>
	public void Initialize(GameState gameState, DescriptionParser descriptionParser, GameDataDatabase gameDatabase, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager, ShopMenu shopMenu, StatsMenuDisplay statsMenuDisplay, NeuralShapingSubMenu neuralShapingMenu, PatientsMenu patientsMenu, MenuHeader menuHeader, AffixInterpreter affixInterpreter, ProceduralGenerationScriptableObject proceduralGenerationSo, InputManager inputManager)
	{
		GameState = gameState;
		_uiGraphicsSo = uiGraphicsSo;
		_iconsSo = iconsSo;
		_proceduralGenerationSo = proceduralGenerationSo;
		_gameDatabase = gameDatabase;
		_audioManager = audioManager;
		_inputManager = inputManager;

		_neuralShapingMenu = neuralShapingMenu;
		_patientsMenu = patientsMenu;
		// Taken from the parent hierarchy, so this component must sit under a ForgeAndSkillMenu.
		_forgeAndSkillMenu = GetComponentInParent<ForgeAndSkillMenu>();

		//***Tooltip initialization***
		_skillTooltip = new SkillItemTooltipWidget(_skillTooltipTransform, descriptionParser, gameDatabase, this, true, _tooltipXConstraints, _tooltipYConstraints);
		_simpleItemTooltipWidget = new SimpleItemTooltipWidget(_simpleItemTooltipTransform, uiGraphicsSo, Vector2.zero, Vector2.zero);

		//***AutoPosition Init***
		_skillAutoPositionParameters = new UIUtility.AutoPositionParameters();
		_skillAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.UPPER);
		// The bottom offset scales with screen height from 70 px at 1080: at 2160 px it becomes 70
		// * 2160 / 1080 = 140.
		_skillAutoPositionParameters.ScreenOffset = new Rect(10, 10, 10, 70 * Screen.height / 1080f);

		_skillEquippedAutoPositionParameters = new UIUtility.AutoPositionParameters();
		_skillEquippedAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER);
		_skillEquippedAutoPositionParameters.ScreenOffset = new Rect(10, 10, 10, 70 * Screen.height / 1080f);

		//***Assembly lab initialization***
		_skillInventory.Initialize(iconsSo, uiGraphicsSo, _audioManager);
		_skillEditionPanel.Initiliaze(this);
		//***Skillsets initialization***
		_skillSetPanel.Initialize(this, GameState, _gameDatabase, affixInterpreter);
		UpdateSkillSets();
		
		//***Equipped skills initialization***
		_equippedSkillDraggables = new List<SkillItemDraggable>();
		// The slot count comes from the scene hierarchy; equippedSkillItemIds must have at least
		// this many entries or the indexing below throws.
		int equippedSkillsCount = _equippedSkillsParent.childCount;
		for (int index = 0; index < equippedSkillsCount; index++)
		{
			var draggable = _skillInventory.GetDraggableInstance(_equippedSkillsParent.GetChild(index));
			draggable.BaseGameObject.transform.localScale = Vector3.one * EQUIPPED_SKILL_DRAGGABLE_SCALE;
			// The scale is read back after being set, so the base scale stored equals
			// EQUIPPED_SKILL_DRAGGABLE_SCALE on every axis.
			draggable.SetBaseScale(draggable.BaseGameObject.transform.localScale);
			
			draggable.ToggleIsEquippedDraggable(true);
			_equippedSkillDraggables.Add(draggable);
		}

		for (int index = 0; index < equippedSkillsCount; index++)
		{
			string itemId = GameState.characterState.skillInventory.equippedSkillItemIds[index];
			if (!string.IsNullOrEmpty(itemId))
			{
				// The silent flag recomputes discipline without per-slot animation or pipe pulses
				// while the saved loadout is restored.
				EquipSkill(index, _skillInventory.GetSkillItem(itemId), false, true);
				
			}
			else
			{
				ClearEquippedSkill(index);
			}
		}

		//***Discipline initialization***
		UpdateDiscipline(false);

		
		_neuralShapingMenu.UpdateEquippedSkills();


		// Leaves the menu hidden with IsUp false; Display must be called to show it.
		Hide();
	}

	/// <summary>
	/// Rebuilds the inventory and the slots from the saved ids each time the menu opens, then
	/// refreshes the simulator button and sends the two opening notifications.
	/// </summary>
	public void Display()
	{
		gameObject.SetActive(true);

		_skillInventory.ResetAndInstantiate();

		//***Equipped skills update***
		if (_equippedSkillDraggables != null)
		{
			foreach (SkillItemDraggable d in _equippedSkillDraggables)
			{
				// Only the widgets are emptied; the saved ids are untouched and are used by the
				// loop below to re-equip.
				d.ClearItem();
			}
		}


		int equippedSkillsCount = _equippedSkillsParent.childCount;
		for (int index = 0; index < equippedSkillsCount; index++)
		{
			string itemId = GameState.characterState.skillInventory.equippedSkillItemIds[index];
			if (!string.IsNullOrEmpty(itemId))
			{
				EquipSkill(index, _skillInventory.GetSkillItem(itemId), false, true);
			}
			else
			{
				// The widget was just emptied above, so this call returns at its first check and
				// leaves the saved entry as it is.
				ClearEquippedSkill(index);
			}
		}
		
		IsUp = true;

		_forgeAndSkillMenu.SetSkillToggleExclamationMark(false);
		_simulatorButton.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Simulator") && GameState.characterState.skillInventory.AreEquippedSkillsAllValid();

		_neuralShapingMenu.UpdateEquippedSkills();

		Notify("Opened neural shaping submenu", 1); //For momentary unlocking
		Notify("Opened skills submenu", null); //For momentary unlocking
	}

	public void Hide()
	{
		_skillTooltip.ToggleTooltip(false);
		_simpleItemTooltipWidget.ToggleTooltip(false);
		_skillEditionPanel.Hide();
		_editedSkillIconSelectionlObj.SetActive(false);

		this._disciplinePool.CancelDisciplineChangeRaycast();
		this._disciplinePool.CancelAnimation();

		_disciplinePipesAnim.HideVfx();

		_dismantleErrorPopup.SetActive(false);
		_draggedItemIcon.gameObject.SetActive(false);

		IsUp = false;
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Runs each frame. While the skill tooltip is visible and scrollable, the inventory list is
	/// made non-scrollable and the mouse wheel scrolls the tooltip instead.
	/// </summary>
	private void Update()
	{	
		//Scrolling optimization
		bool shouldBeScrollable = !_skillTooltip.RectTransform.gameObject.activeSelf || !_skillTooltip.IsScrollable();
		// SetScrollable is called only when the state changes, not every frame.
		if (_skillInventory.IsScrollable() != shouldBeScrollable)
		{
			_skillInventory.SetScrollable(shouldBeScrollable);
		}

		//If the tooltip is up and scrollable, we check for mouse wheel input
		if (_skillTooltip.RectTransform.gameObject.activeSelf && _skillTooltip.IsScrollable() && _inputManager.MouseWheelDelta != 0)
		{
			_skillTooltip.Scroll(_inputManager.MouseWheelDelta);
		}
	}

	/// <summary>
	/// Performs the same slot rebuild as Display without activating the object or sending
	/// notifications, then ends any skill edit in the neural shaping menu.
	/// </summary>
	public void UpdateSkillInventory()
	{
		_skillInventory.ResetAndInstantiate();

		//***Equipped skills update***
		if (_equippedSkillDraggables != null)
		{
			foreach (SkillItemDraggable d in _equippedSkillDraggables)
			{
				d.ClearItem();
			}
		}

		int equippedSkillsCount = _equippedSkillsParent.childCount;
		for (int index = 0; index < equippedSkillsCount; index++)
		{
			string itemId = GameState.characterState.skillInventory.equippedSkillItemIds[index];
			if (!string.IsNullOrEmpty(itemId))
			{
				EquipSkill(index, _skillInventory.GetSkillItem(itemId), false, true);
			}
			else
			{
				ClearEquippedSkill(index);
			}
		}

		_neuralShapingMenu.UneditSkill();
		_neuralShapingMenu.UpdateEquippedSkills();
	}
	public SkillItemDraggable GetDraggableInstance(Transform parent)
	{
		return _skillInventory.GetDraggableInstance(parent);
	}

	/// <summary>
	/// Fills both dropdowns with the same list of skill-set ids and selects the active one without
	/// firing change callbacks. With no match, index stays 0; with several matches, the last one
	/// wins because the loop doesn't break.
	/// </summary>
	public void UpdateSkillSets()
	{
		_skillSetSelectionDropdown.ClearOptions();
		_patientsMenuSkillSetSelectionDropdown.ClearOptions();

		var optionsList = new List<string>();
		int index = 0;
		for (int i = 0; i < GameState.characterState.skillSets.Count; i++)
		{
			if (GameState.characterState.skillSets[i].skillsetId.Equals(GameState.characterState.skillInventory.skillsetId))
			{
				index = i;
			}
			optionsList.Add(GameState.characterState.skillSets[i].skillsetId);
		}
		_skillSetSelectionDropdown.AddOptions(optionsList);
		_skillSetSelectionDropdown.SetValueWithoutNotify(index);

		_patientsMenuSkillSetSelectionDropdown.AddOptions(optionsList);
		_patientsMenuSkillSetSelectionDropdown.SetValueWithoutNotify(index);
		
	}

	/// <summary>
	/// Makes the chosen skill set the active inventory, rebuilds the menu around it, restores the
	/// auto-attack from the equipped gloves or the default, checks transposition validity and
	/// saves. Indices at or beyond the set count are logged and ignored.
	/// </summary>
	public void ChangeToSkillSet(int skillSetIndex)
	{
		if (skillSetIndex >= GameState.characterState.skillSets.Count)
		{
			WLog.LogError("ERROR : Trying to load an inexisting skill set");
			return;
		}

		GameState.characterState.skillInventory = GameState.characterState.skillSets[skillSetIndex];

		// Both the inventory and the slot widgets are emptied before ReforgeCurrentSkillSet;
		// Display below repopulates them from the new set's saved ids.
		_skillInventory.Clear();
		foreach (SkillItemDraggable d in _equippedSkillDraggables)
		{
			d.ClearItem();
		}

		_neuralShapingMenu.ReforgeCurrentSkillSet();

		//***Refreshing the layout***
		int index = 0;
		// Unlike UpdateSkillSets, this stops at the first matching id.
		for (int i = 0; i < GameState.characterState.skillSets.Count; i++)
		{
			if (GameState.characterState.skillSets[i].skillsetId.Equals(GameState.characterState.skillInventory.skillsetId))
			{
				index = i;
				break;
			}
		}


		//Re-equipping starting auto-attack
		if ( !string.IsNullOrEmpty(GameState.characterState.gearInventory.equippedItems[(int)GearType.Gloves]) )
			GameState.characterState.gearInventory.ItemsPerItemId[GameState.characterState.gearInventory.equippedItems[(int)GearType.Gloves]].ApplyGearStats(GameState, _gameDatabase, true);
		else
            GearItem.RestoreDefaultAutoAttack(GameState, _gameDatabase);



        // Dropdowns are synced without notification before Display rebuilds the slots, and the
        // patients menu validity check runs only after Display.
        _skillSetSelectionDropdown.SetValueWithoutNotify(index);
		_patientsMenuSkillSetSelectionDropdown.SetValueWithoutNotify(index);
		Display();

		_patientsMenu.CheckForTranspositionValidity();

		GameState.SaveCharacterData();
	}

	#region Input

	/// <summary>
	/// Positions the tooltip differently for slot widgets and inventory items. A 100×100 slot gets
	/// an offset of (25, 25) with lower alignment; a 100×100 inventory item gets (45, 45) with
	/// upper alignment.
	/// </summary>
	public void DisplaySkillTooltip(SkillItemDraggable draggable)
	{
		_skillTooltip.SetIsForge(false);
		_skillTooltip.AssociatedSkillDraggable = draggable;
		_hoveredSkillDraggable = draggable;
		if (_equippedSkillDraggables.Contains(draggable))
		{
			_skillEquippedAutoPositionParameters.Origin = draggable.RT;
			_skillEquippedAutoPositionParameters.OriginOffset = new Vector2(draggable.RT.sizeDelta.x / 4, draggable.RT.sizeDelta.y / 4);
			_skillTooltip.DisplayTooltip(draggable.Item.GetSkill(), _skillEquippedAutoPositionParameters);
		}
		else
		{
			_skillAutoPositionParameters.Origin = draggable.RT;
			_skillAutoPositionParameters.OriginOffset = new Vector2(draggable.RT.sizeDelta.x / 2 - 5, draggable.RT.sizeDelta.y / 2 -5);
			_skillTooltip.DisplayTooltip(draggable.Item.GetSkill(), _skillAutoPositionParameters);
		}

	}
	/// <summary>
	/// Previews the discipline change for hovering a skill. An equipped skill shows +cost, its cost
	/// coming back; an unequipped one shows -cost, matching GetSkillSetDiscipline subtracting each
	/// equipped cost.
	/// </summary>
	public void SetSkillDiscRaycast(SkillItemDraggable draggable)
	{
		if (draggable.Item.equippedSlot != -1)
		{
			_disciplinePool.RaycastDisciplineChange(draggable.Item.GetSkill().DisciplineCost, draggable.Item.GetSkill().DisciplineCost, true);
		}
		else
		{
			_disciplinePool.RaycastDisciplineChange(draggable.Item.GetSkill().DisciplineCost, -draggable.Item.GetSkill().DisciplineCost, true);
		}
	}

	/// <summary>
	/// Clears the hover target at once but defers the tooltip hide by one frame through the shared
	/// CoroutineManager.
	/// </summary>
	public void HideSkillTooltip(SkillItemDraggable skillItemDraggable, bool redisplay = false)
	{	
		_hoveredSkillDraggable = null;
		CoroutineManager.Instance.StartCoroutine(COR_HideSkillTooltip(skillItemDraggable, redisplay));
	}

	public IEnumerator COR_HideSkillTooltip(SkillItemDraggable skillItemDraggable, bool redisplay)
	{
		// Reassignments can happen while calling HideSkillTooltip and DisplaySkillTooltip in this order, that's why we do this weird
		yield return null;
		// If another draggable called DisplaySkillTooltip during the waited frame, the tooltip now
		// belongs to it and stays open.
		if (skillItemDraggable == _skillTooltip.AssociatedSkillDraggable)
		{
			_skillTooltip.ToggleTooltip(false);
		}

		// InputSkillEquip uses redisplay to reopen the tooltip so it reflects the item's new
		// equipped state.
		if (redisplay && skillItemDraggable != null && skillItemDraggable.Item != null)
		{
			DisplaySkillTooltip(skillItemDraggable);
		}
	}

	/// <summary>
	/// The slot is identified by t's sibling index, which matches the slot order built from
	/// _equippedSkillsParent's children; the loop returns on the first index equal to it.
	/// </summary>
	public void FindAndUpdateEquippedSkill(Transform t, SkillItemDraggable draggable)
	{
		for (int index = 0; index < _equippedSkillDraggables.Count; index++)
		{
			if (t.GetSiblingIndex() == index)
			{
				UpdateEquippedSkill(index, draggable.Item);
				
				return;
			}
		}
		// Reached when the sibling index is at or beyond the slot count.
		WLog.LogError("GearMenu:FindAndUpdateEquippedSkill() - couldn't find any equipped skill slot from the hit object name");
	}

	/// <summary>
	/// Auto-attack is never removed through this path; other items are cleared only when found in a
	/// slot, followed by a refresh and a save.
	/// </summary>
	public void UnequipSkillItem(SkillItemDraggable draggable)
	{
		if (draggable.Item != null && draggable.Item.ItemId == "Auto-attack") return;

		int index = GetEquippedSkillIndex(draggable.Item);
		if (index != -1)
		{
			ClearEquippedSkill(index);
			
			_neuralShapingMenu.UpdateEquippedSkills();
			GameState.SaveCharacterData();
		}
	}

	/// <summary>
	/// Slot widgets are left alone; inventory draggables get their equipped flag from whether their
	/// item id sits in any slot.
	/// </summary>
	public void UpdateSkillDraggableStatus(SkillItemDraggable draggable)
	{
		if (_equippedSkillDraggables.Contains(draggable)) return;
		draggable.ToggleIsEquipped(GetEquippedSkillIndex(draggable.Item) != -1);
	}

	/// <summary>
	/// Requires the Unequipping unlock. A skill with no composing synapses opens the error popup
	/// instead. In edit mode the skill goes to the neural shaping editor and the tab switch waits
	/// one frame; otherwise the skill is dismantled, its slot widget emptied, discipline snapped,
	/// the inventory rebuilt and the state saved.
	/// </summary>
	public void DismantleSkill(SkillItemDraggable draggable, bool editMode = false)
	{
		if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

		if (draggable.Item.composingSynapseItemIds == null || draggable.Item.composingSynapseItemIds.Count == 0)
		{
			_dismantleErrorPopup.gameObject.SetActive(true);
			return;
		}

		if (editMode)
		{
			_neuralShapingMenu.EditSkillItem(draggable.Item, false);
			StartCoroutine(SwitchToNeuralForgeNextFrame());
			return;
		}

		WLog.Log(_equippedSkillDraggables);
		WLog.Log("draggable = " + draggable);
		WLog.Log("draggable.Item = " + draggable.Item);
		WLog.Log("draggable.Item.ItemId = " + draggable.Item.ItemId);
		// The slot index is found before DismantleSkillItem runs, while draggable.Item still
		// identifies the skill.
		int equippedIndex = _equippedSkillDraggables.FindIndex(x => x.Item != null && x.Item.ItemId == draggable.Item.ItemId);
		CallbackNotify("Disassemble skill", null, null);
		WLog.Log("draggable.Item (post) = " + draggable.Item);
		_neuralShapingMenu.DismantleSkillItem(draggable.Item);

		// Only the widget is cleared here; discipline is then recomputed from the saved ids.
		if (equippedIndex >= 0)
		{
			draggable.ToggleIsEquipped(false);
			_equippedSkillDraggables[equippedIndex].ClearItem();
		}
		
		UpdateDiscipline(false);
		_skillInventory.ResetAndInstantiate();
		GameState.SaveCharacterData();
	}

	/// <summary>
	/// Waits one frame before opening submenu tab 0, after the edit request above has been issued.
	/// </summary>
	private IEnumerator SwitchToNeuralForgeNextFrame()
	{
		yield return null;
		_forgeAndSkillMenu.ClickSubMenuTab(0);
	}

	[UsedImplicitly]
	public void CloseDismantleErrorPopup()
	{
		_dismantleErrorPopup.SetActive(false);
	}

	public int GetCurrentSkillSetDiscipline()
	{
		return GetSkillSetDiscipline(GameState.characterState.skillInventory);
	}
	/// <summary>
	/// Returns the max Discipline attribute minus the cost of every equipped skill found in the
	/// set. Example: max 10 with costs 3 and 4 gives 3; costs of 6 and 7 give -3, which
	/// CheckForTranspositionValidity reports as overflow.
	/// </summary>
	public int GetSkillSetDiscipline(SkillInventoryState skillSet)
	{
		// Take base discipline
		int res = (int) GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").MaxValue;
		List<string> equippedSkillsToRemove = new List<string>();
		
		foreach (string equippedSkillItemId in skillSet.equippedSkillItemIds)
		{
			if (!string.IsNullOrEmpty(equippedSkillItemId))
			{
				SkillItem skillItem = _skillInventory.GetSkillItem(equippedSkillItemId, skillSet);
				// Ids with no matching item are logged, left out of the sum and blanked after the
				// loop.
				if (skillItem == null) //We might find a null skill in the list on cheat edit, i'll just remove it for QA
				{
					equippedSkillsToRemove.Add(equippedSkillItemId);
					WLog.LogWarning("skill id = " + equippedSkillItemId + " is equipped but doesnt exist in the looked up skill set, removing it");
					continue;
				}
				
				res -= skillItem.StoredData.disciplineCost;
			}
		}

		// Blanking happens after the loop because setting a List element bumps its version and
		// would break the running foreach.
		foreach(string itemId in equippedSkillsToRemove)
        {
			// FindIndex blanks the first occurrence, so a missing id listed twice is blanked once
			// per listed entry.
			skillSet.equippedSkillItemIds[skillSet.equippedSkillItemIds.FindIndex(x => x == itemId)] = "";
        }

		return res;
	}
	public int GetPlayerMaxDiscipline()
	{
		return (int)GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").MaxValue;
	}
	public int GetPlayerCurrentDiscipline()
	{
		return (int)GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").CurrentValue;
	}
	/// <summary>
	/// Example: max 10 and current 3 gives 7.
	/// </summary>
	public int GetAvailableDiscipline()
	{
		return GetPlayerMaxDiscipline() - GetPlayerCurrentDiscipline();
	}
	/// <summary>
	/// Returns quietly when no skill inventory exists. It recomputes remaining discipline, stores
	/// it on the character, then either animates the pool and checks validity when the animation
	/// completes, or snaps the pool and checks at once.
	/// </summary>
	public void UpdateDiscipline(bool animate = true)
	{
		if (GameState?.characterState?.skillInventory == null) return;

		int disciplineValue = GetCurrentSkillSetDiscipline();
		GameState.characterState.characterData.UpdateCurrentDiscpline(disciplineValue);

		Attribute disciplineAttribute = GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");

		if (animate)
		{
			_disciplinePool.ChangeDisciplineTo((int)disciplineAttribute.CurrentValue, () => CheckForTranspositionValidity(disciplineAttribute));
		}
		else
		{
			_disciplinePool.UpdateCurrentDiscipline((int)disciplineAttribute.CurrentValue, (int)disciplineAttribute.MaxValue);
			CheckForTranspositionValidity(disciplineAttribute);
		}

		_neuralShapingMenu.UpdateCurrentDiscipline();
	}

	/// <summary>
	/// Invalid skills take priority over overflow: with an invalid skill and current discipline -2,
	/// the invalid-skills message is shown. With all skills valid, a negative value shows the
	/// overflow message, and zero or more hides the banner.
	/// </summary>
	private void CheckForTranspositionValidity(Attribute disciplineAttribute)
    {
		if (!GameState.characterState.skillInventory.AreEquippedSkillsAllValid())
		{
			Singleton<LocUtility>.Instance.UpdateLocKey(_disciplineOverflowWarningText, "skillset_invalidSkills");
			_disciplineOverflowWarning.SetActive(true);
		}
		else if (disciplineAttribute.CurrentValue < 0)
        {
			Singleton<LocUtility>.Instance.UpdateLocKey(_disciplineOverflowWarningText, "label_DisciplineOverflowWarning");
			_disciplineOverflowWarning.SetActive(true);
		}
		else
        {
			_disciplineOverflowWarning.SetActive(false);
        }
	}

	/// <summary>
	/// Skills already equipped show no preview; others preview spending their cost, as in
	/// SetSkillDiscRaycast.
	/// </summary>
	public void SetSkillDraggingFeedback(SkillItemDraggable draggable)
	{
		if (GameState.characterState.skillInventory.equippedSkillItemIds.Contains(draggable.Item.ItemId)) return;
		Attribute disciplineAttribute = GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");

		_disciplinePool.RaycastDisciplineChange(draggable.Item.GetSkill().DisciplineCost, -draggable.Item.GetSkill().DisciplineCost, true);
	}

	public void HideSkillDraggingFeedback()
	{
		_disciplinePool.CancelDisciplineChangeRaycast();
	}

	/// <summary>
	/// Scales the chosen slot to 1.05 over 0.2 s; both slots share one tween field, so only the
	/// latest tween is tracked.
	/// </summary>
	public void SetDismantleSlotHoverFeedback(bool editMode = false)
	{
		RectTransform targetRt = editMode ? _skillForgeEditSlotRt : _skillDisassembleSlotRt;
		_skillDisassembleSlotTween = targetRt.DOScale(1.05f, 0.2f);
	}

	/// <summary>
	/// Kills the tracked tween and resets both slots to scale 1, but only while the inventory is
	/// active in the hierarchy.
	/// </summary>
	public void HideDismantleSlotHoverFeedback(bool editMode = false)
	{
		if (_skillDisassembleSlotTween.IsActive())
		{
			_skillDisassembleSlotTween.Kill();
		}
		if (_skillInventory.gameObject.activeInHierarchy) _skillForgeEditSlotRt.localScale = _skillDisassembleSlotRt.localScale = Vector3.one;
	}

	/// <summary>
	/// Opens the edit panel for any skill except Auto-attack and hides the tooltip so the two don't
	/// overlap.
	/// </summary>
	[UsedImplicitly]
	public void EditSkillDisplayPanel(SkillItemDraggable draggable)
    {
		if (draggable?.Item.StoredData.Id == "Auto-attack") return;

		_editedSkillDraggable = draggable;
		_skillEditionPanel.Display(draggable.Item);
		_skillTooltip.ToggleTooltip(false);
	}

	[UsedImplicitly]
	public void EditSkillHidePanelCallback()
    {
		_editedSkillDraggable = null;
	}

	/// <summary>
	/// Acts only when the toggle turns on, a skill is being edited and the menu is active. It
	/// writes both IconId and OverridenIconId, then refreshes the inventory and slot draggables
	/// that show the skill.
	/// </summary>
	[UsedImplicitly]
	public void EditSkillChangeIcon(Toggle toggle, string iconId)
	{
		if (!toggle.isOn || _editedSkillDraggable == null || !gameObject.activeInHierarchy) return;

		Sprite iconSprite = _iconsSo.GetSkillIcon(iconId);
		_skillEditionPanel.UpdateDisplayedIcon(iconSprite);
		
		_editedSkillDraggable.Item.StoredData.IconId = iconId;
		_editedSkillDraggable.Item.GetSkill().OverrideIcon(_iconsSo.GetSkillIcon(iconId));
		
		//Updating skill draggable
		_editedSkillDraggable.Item.StoredData.OverridenIconId = iconId;
		_skillInventory.GetDraggable(_editedSkillDraggable.Item.ItemId).UpdateIcon();
		SkillItemDraggable toUpdate = _equippedSkillDraggables.FirstOrDefault(x => x.Item != null && x.Item.ItemId == _editedSkillDraggable.Item.ItemId);
		if (toUpdate != null) toUpdate.UpdateIcon();

		_editedSkillIconSelectionlObj.SetActive(false);

		_neuralShapingMenu.SetSkillIconSelectorFlaggedForReset();
		_neuralShapingMenu.UpdateEquippedSkills();
		GameState.SaveCharacterData();
	}

	/// <summary>
	/// Renames the stored data and the runtime skill, then writes the new name into each composing
	/// synapse; every composing id must exist in the synapse inventory dictionary.
	/// </summary>
	[UsedImplicitly]
	public void EditSkillChangeName(string text)
	{
		if (_editedSkillDraggable == null) return;

		_editedSkillDraggable.Item.StoredData.name = text;
		_editedSkillDraggable.Item.GetSkill().OverrideName(text);
		_editedSkillDraggable.Item.StoredData.overridenName = text;

		// Updating composing synapse skill name
		foreach(string composingSynapseItemId in _editedSkillDraggable.Item.composingSynapseItemIds)
		{
			GameState.characterState.synapseInventory.ItemsPerItemId[composingSynapseItemId].StoredData.ComposingSkill = text;
		}
		
		_neuralShapingMenu.UpdateEquippedSkills();
		GameState.SaveCharacterData();
	}

	/// <summary>
	/// Equipped skills are unequipped; unequipped ones are auto-equipped, and the panel closes only
	/// if that succeeds.
	/// </summary>
	[UsedImplicitly]
	public void EditedSkillEquip()
	{
		if (_editedSkillDraggable == null) return;

		if (_editedSkillDraggable.Item.GetIsUsed())
		{
			UnequipSkillItem(_editedSkillDraggable);
			_skillEditionPanel.Hide();
		}
		else
		{
			if (AutoEquipSkill(_editedSkillDraggable.Item))
				_skillEditionPanel.Hide();
		}
	}

	[UsedImplicitly]
	public void EditedSkillDismantle()
	{
		if (_editedSkillDraggable == null) return;

		DismantleSkill(_editedSkillDraggable);
		_skillEditionPanel.Hide();
	}

	[UsedImplicitly]
	public void EditedSkillDisassembleAndEdit()
	{
		if (_editedSkillDraggable == null) return;

		DismantleSkill(_editedSkillDraggable, true);
		_skillEditionPanel.Hide();
	}

	/// <summary>
	/// The panel is repositioned on every toggle. The current icon is preselected only when the
	/// selector is visible after toggling.
	/// </summary>
	[UsedImplicitly]
	public void EditSkillToggleIconSelector()
    {
		_neuralShapingMenu.ToggleIconSelector();
		_editedSkillIconSelectionPanelRt.anchoredPosition = _editedSkillIconSelectionPanelPos;
		if (_editedSkillDraggable == null || !_editedSkillIconSelectionlObj.activeInHierarchy) return;

		_neuralShapingMenu.GetSkillIconSelectionToggle(_editedSkillDraggable.Item.GetIconId()).SetIsOnWithoutNotify(true);
		_neuralShapingMenu.SetSkillIconSelectorFlaggedForReset();

	}

	/// <summary>
	/// Requires a hovered skill, the menu up and the Unequipping unlock, then asks for confirmation
	/// before dismantling.
	/// </summary>
	public void InputDismantleSkill()
	{
		if (_hoveredSkillDraggable == null || !IsUp || !GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

		_skillItemDraggableToDismantle = _hoveredSkillDraggable;
		_confirmationDismantlePopup.Display(_skillItemDraggableToDismantle.Item.StoredData.name, "Are you sure you want to dismantle this skill ?");
	}

	public void ConfirmDismantleSkill()
    {
		if (_skillItemDraggableToDismantle == null) return;

		DismantleSkill(_skillItemDraggableToDismantle);
		_skillItemDraggableToDismantle = null;
		_confirmationDismantlePopup.Disable();
	}

	public void CancelDismantleSkill()
    {
		if (_skillItemDraggableToDismantle == null) return;

		_skillItemDraggableToDismantle = null;
		_confirmationDismantlePopup.Disable();
	}

	/// <summary>
	/// Goes straight to edit-mode dismantling with no confirmation.
	/// </summary>
	public void InputReforgeSkill()
    {
		if (_hoveredSkillDraggable == null || !IsUp || !GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
		DismantleSkill(_hoveredSkillDraggable, true);
	}

	public void InputEditSkill()
	{
		if (_hoveredSkillDraggable == null || !IsUp || !GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
		EditSkillDisplayPanel(_hoveredSkillDraggable);
	}

	/// <summary>
	/// Unequipping needs the Unequipping unlock; equipping doesn't. Afterwards a pointer exit is
	/// simulated and the tooltip reopens next frame with the new state.
	/// </summary>
	public void InputSkillEquip(SkillItemDraggable draggable)
	{
		if (draggable == null) return;
		bool hasToRedisplayTooltip = draggable != null;
		
		if (draggable.Item.GetIsUsed())
		{
			if (GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping"))
			{
				UnequipSkillItem(draggable);
			}
		}
		else
		{
			AutoEquipSkill(draggable.Item);
		}

		if (hasToRedisplayTooltip)
		{
			draggable.OnPointerExit(null);
			HideSkillTooltip(draggable, true);
		}
	}

	[UsedImplicitly]
	public void OpenSaveSkillSetMenu()
    {
		_skillSetPanel.Display();
	}
	#endregion

	#region SkillSimulator

	/// <summary>
	/// Builds a throwaway normal-quality patient on the "Simulation" mind map, flags the
	/// transposition as a simulator run with an empty inventory, and loads the Transposition scene.
	/// </summary>
	public void EnterSimulator()
	{
		_neuralShapingMenu.ReshapeAugmentedSkills();
		PatientEditorial randomEditorial = new PatientEditorial();
		// Sex and age are each picked with a 50% chance; only the editorial's story is passed to
		// the patient below.
		randomEditorial.isMale = UnityEngine.Random.value < .5f;
		randomEditorial.isOld = UnityEngine.Random.value < .5f;
		randomEditorial.name = "Simulated Patient";
		randomEditorial.trivia = "";
		randomEditorial.story = new PatientStory(new string[0], "", "", "", false);

		// The enum value of Quality.NORMAL is used as the index into the quality table.
		PatientQualityGameplayValues pqgv = _proceduralGenerationSo.patientQualityGameplay[(int)Quality.NORMAL];

		MindMapData simulationMap = _gameDatabase.GetMindMapData("Simulation");

		MapInformationData editedMapData = new MapInformationData();
		editedMapData.averageDifficultyScore = simulationMap.difficulty;
		editedMapData.hiddenDifficultyScore = simulationMap.difficulty;
		editedMapData.biome = simulationMap.biome;
		editedMapData.factionCompatibility = GameState.progressionState.unlockedFactions;
		editedMapData.averageRewardScore = simulationMap.difficulty;
		editedMapData.mapSize = MapLayoutDataOld.MapSize.SMALL;
		editedMapData.roomQualityProbabilityFactor = pqgv.roomQualityProbabilityFactor;
		editedMapData.powerLevelMultiplier = pqgv.powerLevelMultiplier;
		editedMapData.mapReward = new Reward();
		editedMapData.mapName = simulationMap.Id;

        Patient simulationPatient = new Patient(
			"Custom patient",
			"",
			"",
			"",
			true,
			true,
			Quality.NORMAL,
			new PatientGraphics(
				0,
                0,
				new SerializableColor(1, 1, 1, 1),
				PatientGraphics.eType.youngMan,
				0),
			randomEditorial.story,
			editedMapData,
			new Dictionary<string, Tier>(),
			0,
			""
            );

		// The override is copied into transpositionData just below, so the run uses the
		// "Simulation" map.
		simulationPatient.PremadeMapIdOverride = "Simulation";

		// TranspositionData
		GameState.transpositionData.success = false;
		GameState.transpositionData.simulator = true;
		GameState.transpositionData.mapIdOverride = simulationPatient.PremadeMapIdOverride;
		simulationPatient.MapData.neuralActivityEnhanceLevel = 0;

		GameState.transpositionData.patient = simulationPatient;
		GameState.transpositionData.transpositionInventoryState = new TranspositionInventoryState();

		SceneLoader.Instance.LoadScene(SceneLoader.eScene.Transposition, true);

	}

	#endregion

	#region Observer

	public void Attach(ICallbackObserver observer)
	{
		callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer)
	{
		callbackObserver = null;
	}

	public void CallbackNotify(string tag, object subject, Action callback)
	{
		if (callbackObserver == null)
		{
			return;
		}
		callbackObserver.Update(tag, subject, callback);
	}
	#endregion

	#region Subject members
	public void Attach(IObserver observer)
	{
		if (observers == null)
		{
			observers = new List<IObserver>();
		}
		observers.Add(observer);
	}
	/// <summary>
	/// Removes one matching observer; Attach allows duplicates, so an observer added twice needs
	/// two Detach calls.
	/// </summary>
	public void Detach(IObserver observer)
	{
		observers.Remove(observer);
	}
	/// <summary>
	/// Sends the tag and payload to each attached observer in attach order.
	/// </summary>
	public void Notify(string tag, object obj)
	{
		foreach (IObserver observer in observers)
		{
			observer.ReceiveNotification(tag, obj);
		}
	}
	#endregion
}

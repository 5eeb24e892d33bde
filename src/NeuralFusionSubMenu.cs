/*
 * Runs a fusion screen: the player drops synapses into a fixed set of slots, picks a recipe,
 * previews its result and confirms. An animated fusion then spends shards and catalysts, adds the
 * result to the character state and removes the consumed synapses. Initialize must run before
 * Display or any slot method, because it builds the recipe items, the per-slot draggable arrays
 * and the tooltips that every other method reads. Each slot change funnels through
 * UpdateAvailableRecipes, which recomputes compatibility, item order, glows and link lines; the
 * caller then tries to reselect the previous recipe through PreviewRecipeResult. _selectedRecipe
 * and _rerollingRecipe hold the crafting state shared by FuseRecipe, ConfirmFuseRecipe, the fuse
 * coroutine and the click that returns a result to a slot. Observers attached through the ISubject
 * methods are told when the menu opens and when an item is obtained.
 */
using Mitevel.Coroutines;
using DG.Tweening;
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Utility;
using Mitevel.Transposition;

/// <summary>
/// Menu used to manipulate synapses, slotting them in it to try to fuse them as defined in NeuralFusionRecipeInterpreter.
/// Used as submenu for NeuralShapingMenu.
/// </summary>
public class NeuralFusionSubMenu : MonoBehaviour, ISubject
{
	[Header("Dependencies")]
	[SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
	[SerializeField] private IconsScriptableObject _iconsSo;
	[SerializeField] private ProceduralGenerationScriptableObject _proceduralGenerationSO;
	[SerializeField] private NeuralShapingSubMenu _neuralShapingMenu;
	[SerializeField] private SkillSubMenu _skillSubMenu;
	[SerializeField] private KnowledgeShardsDisplay _shardsDisplay;
	[SerializeField] private ErrorWidget _errorWidget;
	[SerializeField] private SynapseInventoryUI _synapseInventory;
	/// <summary>
	/// Second inventory view; removing or clearing a slot resets the in-slot flag here as well as
	/// in _synapseInventory, and UpdateInSlotForAllSlot works only on this view.
	/// </summary>
	[SerializeField] private SynapseInventoryUI _synapseCollectionItemsInventory;
	[SerializeField] private RectTransform _synapseTooltipTransform;
	[SerializeField] private RectTransform _simpleItemTooltipTransform;
	/// <summary>
	/// Initialize replaces whatever is assigned here with a newly constructed interpreter, and that
	/// instance's GetAllRecipes supplies the recipe list.
	/// </summary>
	[SerializeField] private NeuralFusionRecipeInterpreter _recipeInterpreter;
	[SerializeField] private NeuralFusionRecipeItem _recipeItemPrefab;
	[SerializeField] private RectTransform _recipeItemsParent;
	[SerializeField] private GameObject _affixSelectionPopup;
	/// <summary>
	/// Pool of affix rows; a row counts as free while its GameObject is inactive.
	/// DisplayAffixSelectionPopup activates one row per eligible affix, so affixes beyond the pool
	/// size are not shown.
	/// </summary>
	[SerializeField] private List<AffixSelectionItem> _affixSelectionItems;
	[SerializeField] private LocalizeStringEvent _affixSelectionPopupTitle;
	/// <summary>
	/// While the affix popup is open this button is reparented into it; HideAffixSelectionPopup
	/// puts it back using the parent and sibling index saved in Initialize.
	/// </summary>
	[SerializeField] private Button _fuseButton;
	[SerializeField] private LocalizeStringEvent _fuseButtonText;
	[SerializeField] private GameObject _fuseConfirmationPopup;
	[SerializeField] private RectTransform _fuseConfirmationPopupLayout;
	[SerializeField] private TMPro.TextMeshProUGUI _fuseConfirmationWarningText;
	[SerializeField] private TMPro.TextMeshProUGUI _fuseConfirmationWarningTitle;
	/// <summary>
	/// Each slot's last child must hold the slot draggable, and the slot needs children named
	/// "Highlight glow" and "Connected glow". The array length sets the slot count and the size of
	/// every per-slot array built in Initialize.
	/// </summary>
	[SerializeField] private RectTransform[] _synapseToFuseSlots;
	[SerializeField] private RectTransform _previewSlot;
	[SerializeField] private GenericItemDraggable _previewItemDraggable;
	[SerializeField] private GameObject _previewVfx;
	[SerializeField] private GameObject _fusionResultVisualFeedback;
	[SerializeField] private GameObject _scrollArrowIndicator;
	/// <summary>
	/// Every child must carry a GenericItemDraggable. Child i shows catalyst type i of the sorted
	/// _catalystTypes, so there can be no more children than catalyst types.
	/// </summary>
	[SerializeField] private Transform _catalystDisplayParent;

	[SerializeField] private GameObject _raycastBlocker;

	/// <summary>
	/// Shown only for the Transform and ReverseTransform recipes; its integer value multiplies both
	/// the result count and the catalyst cost.
	/// </summary>
	[SerializeField] private Slider _repeatCountSlider;

	[SerializeField] private SynthesizeCombinaisonsPanel _synthesizeCombinationsPanel;

	[Header("Audio visual feedback")]
	[SerializeField] private float _previewDraggableAlpha;
	/// <summary>
	/// Fraction of the preview-to-synapse distance by which each synapse first moves outward. With
	/// 0.1, a synapse 200 units from the preview ends up 220 units away before rushing in.
	/// </summary>
	[SerializeField] private float _fusionAnticipationMovementAmplitude = 0.1f;
	[SerializeField] private float _fusionAnticipationMovementDuration = 0.5f;
	[SerializeField] private float _fusionMovementDuration = 0.15f;
	[SerializeField] private Ease _fusionAnticipationMovementEase = Ease.OutCubic;
	[SerializeField] private Ease _fusionMovementEase = Ease.OutQuad;
	[SerializeField] private Ease _fusionFadeOutEase = Ease.OutQuint;
	/// <summary>
	/// Seconds input stays locked after the fusion burst and after the return-to-slot animation.
	/// </summary>
	[SerializeField] private float _fuseVfxLockDur = 0.3f;

	// Game state objects
	private GameState _gameState = null;
	private GameDataDatabase _gameDataDb = null;
	private AudioManager _audioManager = null;
	private ParticleManager _particleManager = null;
	private LineRenderingManager _lrManager = null;
	private MenuHeader _header = null;
	private AffixInterpreter _affixInterpreter = null;

	// Tooltips
	private SynapseTooltipWidget _synapseTooltip = null;
	private SimpleItemTooltipWidget _simpleItemTooltip = null;
	private SimpleItemTooltipWidget _catalystItemTooltip = null;

	// UI object
	private Dictionary<IFusionRecipe, NeuralFusionRecipeItem> _recipeItems = null;

	// Crafting state
	private IFusionRecipe _selectedRecipe = null;
	/// <summary>
	/// One draggable per slot, at the same index as _synapseToFuseSlots; a slot is empty when its
	/// draggable's Item is null.
	/// </summary>
	private SynapseItemDraggable[] _synapseToFuseDraggables = null;
	private GameObject[] _synapseSlotDragHighlights = null;
	/// <summary>
	/// Glows lit on occupied slots whenever at least one recipe is compatible with the current
	/// contents.
	/// </summary>
	private GameObject[] _synapseSlotConnectedHighlights = null;
	private List<GenericItemDraggable> _catalystDraggables = new();
	/// <summary>
	/// Catalyst definitions sorted by quality, index-aligned with _catalystDraggables.
	/// </summary>
	private List<SimpleItemizable> _catalystTypes = null;

	/// <summary>
	/// Created on the first Attach; Notify walks this list directly.
	/// </summary>
	private List<IObserver> observers;
	/// <summary>
	/// Ids returned by the line manager for the link lines currently drawn between slots; they are
	/// all hidden and forgotten together.
	/// </summary>
	private List<int> _activeLrIds = new List<int>();
	
	/// <summary>
	/// Saved in Initialize so the fuse button can return to its exact place in the layout after the
	/// affix popup borrowed it.
	/// </summary>
	private int _fuseButtonChildIndex;
	private Transform _fuseButtonParent;
	/// <summary>
	/// Set after a fuse whose result can feed the same recipe again. While set, FuseRecipe and the
	/// fuse routine use the preview item as the sole input instead of the slots.
	/// UpdateAvailableRecipes and OnBackgroundClick clear it.
	/// </summary>
	private bool _rerollingRecipe;

	/// <summary>
	/// True between Display and Hide.
	/// </summary>
	public bool isUp;

	// Audio
	private SoundObject _availableSfxLoop;

	// Catalysts
	public const string CATALYST_1 = "Still catalyst";
	public const string CATALYST_2 = "Silent catalyst";
	public const string CATALYST_3 = "Whispering catalyst";
	public const string CATALYST_4 = "Spider catalyst";
	public const string CATALYST_5 = "Raven catalyst";
	public const string CATALYST_6 = "Worm catalyst";
	public const string CATALYST_7 = "Voiceless catalyst";

	/// <summary>
	/// Z coordinate given to spawned particles; x and y come from the UI element they mark.
	/// </summary>
	private const float PARTICLE_Z_OFFSET = 1f;
	/// <summary>
	/// The scroll arrow appears once more than this many unlocked recipes pass the filter, e.g. at
	/// 5.
	/// </summary>
	private const int MAX_DISPLAYED_RECIPES = 4;
	private const int LINES_POINTS_COUNT = 5;

	/// <summary>
	/// Wether the recipe selection will ignore incompatible and locked recipes or not
	/// </summary>
	public bool OnlyShowCompatibleRecipes { get; private set; }

	/// <summary>
	/// Display menu and refresh elements
	/// </summary>
	public void Display()
	{
		// Resets the filter to show every recipe; that call already refreshes the recipes once
		// with keepSelected, and the next line repeats the refresh.
		ShowOnlyAvailableToggled(false);
		UpdateAvailableRecipes(true);
		UpdateCatalystDisplay();

		gameObject.SetActive(true);
		foreach (var recipe in _recipeItems.Keys)
		{
			// Only recipes unlocked in the progression state are visible; a locked recipe stays
			// hidden whatever its compatibility.
			_recipeItems[recipe].gameObject.SetActive(_gameState.progressionState.unlockedFusionRecipes.Contains(recipe.GetRecipeId()));
		}

		// Slots keep their synapses across Hide and Display, so the inventory marks for those
		// synapses are restored here, mirroring Hide, which clears them.
		foreach (SynapseItemDraggable s in _synapseToFuseDraggables)
		{
			if (s.Item != null)
			{
				_synapseInventory.GetDraggable(s.Item.ItemId)?.ToggleIsInSlot(true);
			}
		}

		isUp = true;
		// Notify iterates the observer list without creating it, so at least one Attach must have
		// happened before Display.
		Notify("Opened neural shaping submenu", 2);
	}

	/// <summary>
	/// Hide menu
	/// </summary>
	public void Hide()
	{
		// Tooltips, the combinations panel, link lines and the looping sound are released before
		// deactivation so nothing stays shown or audible.
		_neuralShapingMenu.HideSynapseInventory();
		_synapseTooltip.ToggleTooltip(false);
		_catalystItemTooltip.ToggleTooltip(false);
		_simpleItemTooltip.ToggleTooltip(false);
		_synthesizeCombinationsPanel.Hide();
		ReleaseConnectedAudioVisualFeedback();
		TryReleaseSfxLoop();

		gameObject.SetActive(false);

		// Slot contents are kept; only the inventory's in-slot marks are cleared, and Display sets
		// them again.
		foreach (SynapseItemDraggable s in _synapseToFuseDraggables)
		{
			if (s.Item != null)
			{
				_synapseInventory.GetDraggable(s.Item.ItemId)?.ToggleIsInSlot(false);
			}
		}

		isUp = false;
	}

	private void OnEnable()
	{
		// Refreshes catalyst counts whenever the object activates. Before Initialize,
		// _catalystDraggables is the empty list from its field initializer, so this does nothing.
		UpdateCatalystDisplay();
	}

	/// <summary>
	/// Initialize object
	/// </summary>
	public void Initialize(GameState gameState, GameDataDatabase gameDataDatabase, DescriptionParser descriptionParser, ParticleManager particleManager, AudioManager audioManager, LineRenderingManager lrManager, MenuHeader header, AffixInterpreter affixInterpreter)
	{
		// Every other public method depends on the references and arrays set here, so this must
		// run first and only once; a second call would instantiate a duplicate set of recipe
		// items.
		_gameState = gameState;
		_gameDataDb = gameDataDatabase;
		_particleManager = particleManager;
		_audioManager = audioManager;
		_lrManager = lrManager;
		_recipeItems = new Dictionary<IFusionRecipe, NeuralFusionRecipeItem>();
		_header = header;
		_affixInterpreter = affixInterpreter;

		_recipeInterpreter = new NeuralFusionRecipeInterpreter();
		_recipeInterpreter.Initialize();

		_synapseTooltip = new SynapseTooltipWidget(_synapseTooltipTransform, descriptionParser, _uiGraphicsSo, _iconsSo, gameDataDatabase, _gameState, _neuralShapingMenu, null, true, new Vector2(-730, 9999), Vector2.zero);
		_synapseTooltip.Obfuscate = true;
		_simpleItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipTransform, _uiGraphicsSo, new Vector2(-750, 9999), Vector2.zero);
		// The catalyst tooltip shares its transform with the simple-item tooltip but is a separate
		// widget, so Hide closes both.
		_catalystItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipTransform, _uiGraphicsSo, new Vector2(-750, 9999), Vector2.zero);

		// The fuse button stays disabled until PreviewRecipeResult finds the selected recipe
		// affordable.
		_fuseButton.interactable = false;

		// Captured before the affix popup can ever reparent the button.
		_fuseButtonParent = _fuseButton.transform.parent;
		_fuseButtonChildIndex = _fuseButton.transform.GetSiblingIndex();

		// Populate list of recipe items
		foreach (IFusionRecipe recipe in _recipeInterpreter.GetAllRecipes())
		{
			// One UI item per recipe from the interpreter, parented under _recipeItemsParent with
			// its scale reset to 1.
			NeuralFusionRecipeItem newRecipeItem = Instantiate(_recipeItemPrefab);
			newRecipeItem.transform.SetParent(_recipeItemsParent);
			newRecipeItem.transform.localScale = Vector3.one;

			newRecipeItem.Initialize(this,
				recipe,
				_gameState.characterState.knowledgeShards,
				_gameState.characterState.fusionCatalystInventory);
			// Clicking a recipe item selects and previews it through PreviewRecipeResult.
			newRecipeItem.OnRecipeClicked += PreviewRecipeResult;

			// The dictionary maps each recipe to its UI item; its enumeration order decides how
			// UpdateAvailableRecipes reorders siblings.
			_recipeItems.Add(recipe, newRecipeItem);
		}

		// So the synapses can display their tooltips
		_synapseToFuseDraggables = new SynapseItemDraggable[_synapseToFuseSlots.Length];
		_synapseSlotDragHighlights = new GameObject[_synapseToFuseSlots.Length];
		_synapseSlotConnectedHighlights = new GameObject[_synapseToFuseSlots.Length];
		// Builds the three per-slot arrays from the slot hierarchy, so every array index matches a
		// slot index.
		for (int i = 0; i < _synapseToFuseSlots.Length; i++)
		{
			// The slot draggable is the inventory's draggable instance for the slot's last child.
			_synapseToFuseDraggables[i] = _synapseInventory.GetDraggableInstance(_synapseToFuseSlots[i].GetChild(_synapseToFuseSlots[i].childCount - 1));
			_synapseToFuseDraggables[i].SetIsSlotDraggable();
			_synapseToFuseDraggables[i].SetIsFusionSlot();

			// Slot synapses are drawn 1.4 times larger than in the inventory.
			_synapseToFuseDraggables[i].SetBaseScale(Vector3.one * 1.4f);

			// Transform.Find returns null when the child is missing, and reading .gameObject then
			// throws, so both named glow children are required.
			_synapseSlotDragHighlights[i] = _synapseToFuseSlots[i].Find("Highlight glow").gameObject;
			_synapseSlotConnectedHighlights[i] = _synapseToFuseSlots[i].Find("Connected glow").gameObject;
		}
		// All slots start empty.
		foreach (SynapseItemDraggable syn in _synapseToFuseDraggables)
		{
			syn.ClearItem();
		}

		// So the preview item can display tooltips
		_previewItemDraggable.InitializeObject(_previewItemDraggable.gameObject, _synapseTooltip, null, null, _simpleItemTooltip, null, null, _iconsSo, _uiGraphicsSo, audioManager, _gameState, null);
		// The preview item is drawn at twice its base scale.
		_previewItemDraggable.SetBaseScale(Vector2.one * 2f);

		// Clear preview slot
		_previewItemDraggable.ClearItem();

		// Initialize affix selection popup
		foreach (AffixSelectionItem item in _affixSelectionItems)
		{
			// Each pooled affix row is initialized once here; DisplayAffixSelectionPopup only
			// fills and toggles them later.
			item.Initialize(_gameDataDb, descriptionParser, _uiGraphicsSo);
		}
		
		// First compatibility pass with every slot empty.
		UpdateAvailableRecipes(false);

		// Builds the catalyst row after the game data database is available.
		InitializeCatalystDisplay();
	}

	/// <summary>
	/// Place the synapse in the slot it was dropped on
	/// </summary>
	/// <param name="synapseToAdd">Synapse to add in a slot</param>
	public void FindAndUpdateSlot(SynapseItemDraggable synapseToAdd, GameObject colliderObject)
	{
		// colliderObject must be non-null; only the draggable is checked.
		if (synapseToAdd == null)
		{
			return;
		}

		// Stays null when the drag came from an inventory rather than from another slot.
		SynapseItemDraggable synapseDragged = null;

		// Find if the synapse was already in a slot
		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables)
		{
			// Finds the slot already holding the dragged item, matched by reference.
			if (synapseSlot.Item == synapseToAdd.Item)
			{
				synapseDragged = synapseSlot;
			}
		}

		// Try to add synapse
		for (int i = 0; i < _synapseToFuseSlots.Length; i++)
		{
			// The target slot is the one whose draggable's grandparent equals the collider's
			// parent. Dropping an item onto the slot that already holds it changes nothing.
			if (_synapseToFuseDraggables[i].transform.parent.parent == colliderObject.transform.parent && _synapseToFuseDraggables[i].Item != synapseToAdd.Item)
			{
				// If there is already a synapse here, swap with the synapse that was dragged
				if (_synapseToFuseDraggables[i].Item != null)
				{
					// Swap: if A in slot 0 is dropped on slot 1 holding B, slot 1 gets A and slot
					// 0 gets B. When the drag came from an inventory, B is simply replaced.
					SynapseItem synapse = _synapseToFuseDraggables[i].Item;

					_synapseToFuseDraggables[i].AssignNewObject(synapseToAdd.Item);
					DisplaySlottingAudioVisualFeedback(_synapseToFuseDraggables[i].RT);

					if (synapseDragged != null)
					{
						synapseDragged.AssignNewObject(synapse);
					}
				}
				// Else assign dragged synapse to this slot
				else
				{
					// Move: A dragged from slot 0 into empty slot 1 leaves slot 0 empty; when
					// dragged from an inventory, it is only added.
					_synapseToFuseDraggables[i].AssignNewObject(synapseToAdd.Item);
					DisplaySlottingAudioVisualFeedback(_synapseToFuseDraggables[i].RT);

					if (synapseDragged != null)
					{
						
						synapseDragged.ClearItem();
					}
				}
			}
		}

		// Saved because UpdateAvailableRecipes with its default argument clears the selection.
		IFusionRecipe latestRecipe = _selectedRecipe;

		UpdateAvailableRecipes();

		// Attempt to keep the same recipe selected
		if (latestRecipe != null && _recipeItems[latestRecipe].IsAvailable && latestRecipe.IsCompatible(GetListOfSlottedSynapseItems()))
		{
			// The previous recipe is reselected only if it is still available and compatible with
			// the new slot contents.
			_recipeItems[latestRecipe].SetSelected(true);
			PreviewRecipeResult(latestRecipe);
		}
	}

	/// <summary>
	/// Every draggable in the collection view is first unmarked; then only the currently slotted
	/// synapses get inSlot. The null check covers calls before Initialize.
	/// </summary>
	public void UpdateInSlotForAllSlot(bool inSlot)
	{
		foreach(var draggable in _synapseCollectionItemsInventory.GetAllDraggables())
		{
			draggable.ToggleIsInSlot(false);
		}
		if (_synapseToFuseDraggables == null) return;
		foreach (var draggable in _synapseToFuseDraggables)
		{
			if (draggable.Item != null) _synapseCollectionItemsInventory.GetDraggable(draggable.Item.ItemId)?.ToggleIsInSlot(inSlot);

		}
	}

	/// <summary>
	/// Shows or hides the drop glow on every slot; requires Initialize.
	/// </summary>
	public void SetSlotsDraggingHighlight(bool enabled)
	{
		foreach (GameObject glow in _synapseSlotDragHighlights)
		{
			glow.SetActive(enabled);
		}
	}

	public void SetSlotsHoverFeedback()
	{

	}

	public void KillSlotsHoverFeedback()
	{

	}

	/// <summary>
	/// Returns false only for a null draggable; otherwise forwards the item to the overload.
	/// </summary>
	public bool FindAndUpdateFirstFreeSlot(SynapseItemDraggable synapseToAdd)
	{
		if (synapseToAdd == null)
		{
			return false;
		}

		return FindAndUpdateFirstFreeSlot(synapseToAdd.Item);
	}

	/// <summary>
	/// Returns true if the synapse is already slotted (nothing changes) or was placed in the first
	/// empty slot scanning from index 0, and false when every slot is full. With slot 0 filled and
	/// slots 1 and 2 empty, it goes to slot 1.
	/// </summary>
	public bool FindAndUpdateFirstFreeSlot(SynapseItem synapseToAdd)
	{
		// Detect if we do not want to place the synapse in here
		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables){
			if (synapseSlot.Item == synapseToAdd){
				return true;
			}
		}

		// Try to add synapse
		for (int i = 0; i < _synapseToFuseDraggables.Length; i++){
			if (_synapseToFuseDraggables[i].Item == null){

				_synapseToFuseDraggables[i].AssignNewObject(synapseToAdd);
				DisplaySlottingAudioVisualFeedback(_synapseToFuseDraggables[i].RT);

				IFusionRecipe latestRecipe = _selectedRecipe;

				UpdateAvailableRecipes();

				// Attempt to keep the same recipe selected
				if (latestRecipe != null && _recipeItems[latestRecipe].IsAvailable && latestRecipe.IsCompatible(GetListOfSlottedSynapseItems()))
				{
					_recipeItems[latestRecipe].SetSelected(true);
					PreviewRecipeResult(latestRecipe);
				}

				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Prioritize synapse removal
	/// </summary>
	/// <param name="synapseToRemove">Synapse to remove</param>
	public void RemoveSynapseFromSlot(SynapseItemDraggable synapseToRemove)
	{
		// Only the first slot holding the same item reference is cleared; the method returns right
		// after.
		if (synapseToRemove == null)
		{
			return;
		}

		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables)
		{
			if (synapseSlot.Item == synapseToRemove.Item)
			{
				// Tell the synapse draggable that it is not in the synthesize slot anymore
				_synapseInventory.GetDraggable(synapseSlot.Item.ItemId)?.ToggleIsInSlot(false);
                // Both inventory views lose the in-slot mark before the slot draggable is cleared,
                // while its Item still gives the id.
                _synapseCollectionItemsInventory.GetDraggable(synapseSlot.Item.ItemId)?.ToggleIsInSlot(false);
                synapseSlot.ClearItem();

				// Same reselect pattern as the placement methods: remember, refresh, then restore
				// if still valid.
				IFusionRecipe latestRecipe = _selectedRecipe;

				// Then resolve compatibility between all other slots and recipes
				UpdateAvailableRecipes();

				// Attempt to keep the same recipe selected
				if (latestRecipe != null && _recipeItems[latestRecipe].IsAvailable && latestRecipe.IsCompatible(GetListOfSlottedSynapseItems()))
				{
					_recipeItems[latestRecipe].SetSelected(true);
					PreviewRecipeResult(latestRecipe);
				}

				return;
			}
		}
	}

	/// <summary>
	/// Remove every synapse from any slot and reset compatibilities
	/// </summary>
	public void ClearAllSlots()
	{
		// Clears every slot and unmarks the synapses, then refreshes with the default argument, so
		// any selection and preview are dropped too.
		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables)
		{
			if (synapseSlot.Item != null)
			{
				// Tell the synapse draggable that it is not in the synthesize slot anymore
				_synapseInventory.GetDraggable(synapseSlot.Item.ItemId)?.ToggleIsInSlot(false);
                 _synapseCollectionItemsInventory.GetDraggable(synapseSlot.Item.ItemId)?.ToggleIsInSlot(false);
            }
			synapseSlot.ClearItem();
		}

		UpdateAvailableRecipes();
	}

	/// <summary>
	/// Remove every synapse that is slotted in the neural forge, even if it is compatible and can fit in the fusion slot.
	/// </summary>
	public void ClearSynapsesFromNeuralForgeSlots()
	{
		// Each occupied fusion slot's draggable is passed to the parent menu's
		// RemoveSynapseFromSlot; the fuse routine still calls ClearAllSlots right after this.
		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables)
		{
			if (synapseSlot.Item != null)
			{
				_neuralShapingMenu.RemoveSynapseFromSlot(synapseSlot, true);
			}

		}

	}

	#region ConnectedSynapes
	/// <summary>
	/// Spark particle and slotting sound, placed at the slot root, the draggable's grandparent.
	/// </summary>
	private void DisplaySlottingAudioVisualFeedback(Transform draggableTransform)
	{
		Vector3 particlePosition = new Vector3(draggableTransform.parent.parent.position.x, draggableTransform.parent.parent.position.y, PARTICLE_Z_OFFSET);
		_particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Neural shaper slot spark",
			   particlePosition, Vector3.zero, null, 0f, false, 1, null, Quality.NORMAL, -1, "", 0, -1);
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper slot synapse", 0, 1);
	}

	/// <summary>
	/// Callback from the toggle. Refreshing needed in order to hide or display recipes
	/// </summary>
	/// <param name="isOn"></param>
	public void ShowOnlyAvailableToggled(bool isOn)
	{
		// Within this class the flag only feeds the count that drives the scroll arrow; recipe
		// items receive this menu in Initialize.
		OnlyShowCompatibleRecipes = isOn;
		UpdateAvailableRecipes(true);
	}

	#endregion

	#region ManageSynapses

	/// <summary>
	/// Items follow slot order and skip empty slots, so element 0 is the first occupied slot.
	/// Engrave and Efface target that synapse.
	/// </summary>
	private List<SynapseItem> GetListOfSlottedSynapseItems()
	{
		List<SynapseItem> allSlottedSynapses = new List<SynapseItem>();
		foreach (SynapseItemDraggable synapseSlot in _synapseToFuseDraggables)
		{
			if (synapseSlot.Item != null)
			{
				allSlottedSynapses.Add(synapseSlot.Item);
			}
		}

		return allSlottedSynapses;
	}

	#endregion

	#region AffixSelection

	/// <summary>
	/// Display the affix selection to determine which affix will be removed/engraved depending
	/// </summary>
	/// <param name="synapse">Synapse that will be targeted</param>
	/// <param name="dataMustBeEngraved">If true, only engraved data will be displayed, else only not engraved data</param>
	public void DisplayAffixSelectionPopup(SynapseItem synapse, bool dataMustBeEngraved)
	{
		// Hiding first returns every pooled row to the free state before rows are filled again.
		HideAffixSelectionPopup();

		// The header stays locked until HideAffixSelectionPopup releases it.
		_header.SetHeaderLock(true);
		// Moving the button into the popup keeps its world position, because of the true argument.
		_fuseButton.transform.SetParent(_affixSelectionPopup.transform, true);

		// Effacing lists engraved affixes and engraving lists non-engraved ones, so the title key
		// follows the flag.
		LocUtility.Instance.UpdateLocKey(_affixSelectionPopupTitle, dataMustBeEngraved ? "label_alterEffaceModifier" : "label_alterChooseModifier", false);

		bool firstData = true;

		float width = 0;
		int displayedDataCount = 0;

		foreach (AffixData data in synapse.StoredData.AffixData)
		{
			// An affix is listed only if its engraved state matches the flag and it is shown in
			// tooltips.
			if (data.engraved == dataMustBeEngraved && data.displaysInTooltip)
			{
				//Get the first deactivated choice
				AffixSelectionItem available = _affixSelectionItems.FirstOrDefault(x => x.gameObject.activeSelf == false);
				if (available != null)
				{
					displayedDataCount++;
					available.gameObject.SetActive(true);
					available.SetData(data, synapse);
					if (firstData)
					{
						// The first listed affix is preselected, so the fuse routine finds a
						// selected row whenever at least one affix qualifies.
						available.Select();
						firstData = false;
					}
					LayoutRebuilder.ForceRebuildLayoutImmediate(available.transform as RectTransform);
					width += (available.transform as RectTransform).rect.height;
				}
			}
		}

		LayoutRebuilder.ForceRebuildLayoutImmediate(_affixSelectionPopup.transform as RectTransform);
		// The popup appears 0.1 s later, and only if the button is still inside it; a
		// HideAffixSelectionPopup in between prevents it from showing.
		Utility.Invoke(this, () => { if (_fuseButton.transform.parent == _affixSelectionPopup.transform) _affixSelectionPopup.SetActive(true); }, 0.1f);
	} 

	/// <summary>
	/// Hide the affix selection. Release _fuseButton from the popup
	/// </summary>
	public void HideAffixSelectionPopup()
	{
		// Returns early when the popup is inactive and the button was never moved; otherwise it
		// restores the button, unlocks the header and frees every row.
		if (!_affixSelectionPopup.activeInHierarchy && _fuseButton.transform.parent != _affixSelectionPopup.transform) return;
		_fuseButton.transform.SetParent(_fuseButtonParent, true);
		_fuseButton.transform.SetSiblingIndex(_fuseButtonChildIndex);
		_header.SetHeaderLock(false);
		_affixSelectionPopup.SetActive(false);

		foreach (AffixSelectionItem item in _affixSelectionItems)
		{
			item.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Hide the affix selection and the selected recipe
	/// </summary>
	public void ClickToHideAffixSelectionPopup()
	{
		// Also drops the selected recipe and the preview through OnBackgroundClick.
		HideAffixSelectionPopup();
		OnBackgroundClick();
	}

	#endregion

	#region OtherSynapseInteractions

	/// <summary>
	/// Refresh tooltips (in case language changed)
	/// </summary>
	public void UpdateTooltips()
	{
		// Redraws the synapse tooltip with the same object so its text is rebuilt.
		if (_synapseTooltipTransform.gameObject.activeSelf && _synapseTooltip.DisplayedObject != null)
		{
			_synapseTooltip.DisplayTooltip(_synapseTooltip.DisplayedObject);
		}
	}

	#endregion

	#region ManageRecipes

	/// <summary>
	/// Update all recipes depending of synapse tags currently slotted, and consequently update non-compatible ones
	/// </summary>
	/// <param name="keepSelected">If true, do not unselect any recipe after updating. Used to update recipe items if synapses are destroyed after a recipe is selected.</param>
	public void UpdateAvailableRecipes(bool keepSelected = false)
	{
		// Any refresh cancels reroll mode and restores the normal fuse label.
		if (_rerollingRecipe)
		{
			_rerollingRecipe = false;
			_fuseButton.interactable = false;
			LocUtility.Instance.UpdateLocKey(_fuseButtonText, "fusion_fuseButton", false);
		} 
		
		// The preview is always cleared here; PreviewRecipeResult redraws it when a recipe is
		// reselected.
		_previewItemDraggable.ClearItem();
		_previewVfx.SetActive(false);
		_fusionResultVisualFeedback.SetActive(false);
		
		// With keepSelected false, the selection, sound loop and affix popup are all dropped up
		// front.
		if (!keepSelected)
		{
			if (_selectedRecipe != null)
			{
				_recipeItems[_selectedRecipe].SetSelected(false);
			}
			_selectedRecipe = null;
			TryReleaseSfxLoop();
			HideAffixSelectionPopup();
		}

		// The fuse button stays disabled unless PreviewRecipeResult, reached later, finds the
		// recipe affordable.
		_fuseButton.interactable = false;
		List<SynapseItem> allSlottedSynapses = GetListOfSlottedSynapseItems();
		
		// Update recipes
		bool hasCompatibleRecipe = false;
		int countValidRecipes = 0;
		// Every recipe is rechecked against the slotted synapses, including locked ones.
		foreach (IFusionRecipe recipe in _recipeItems.Keys)
		{
			bool isCompatible = recipe.IsCompatible(allSlottedSynapses);
			if(!hasCompatibleRecipe && isCompatible)
			{
				hasCompatibleRecipe = true;
			}

			// Counts unlocked recipes that pass the filter. With the filter off and 6 unlocked
			// recipes, the count is 6, which is above 4, so the arrow shows.
			if (isCompatible || !OnlyShowCompatibleRecipes)
			{
				if (_gameState.progressionState.unlockedFusionRecipes.Contains(recipe.GetRecipeId()))
				{
					countValidRecipes++;
				}
			}

			_recipeItems[recipe].SetCompatibility(isCompatible, _gameState.progressionState.unlockedFusionRecipes.Contains(recipe.GetRecipeId()));
			_recipeItems[recipe].UpdateIngredientAndShardCosts(allSlottedSynapses, _gameState.characterState.knowledgeShards, _gameState.characterState.fusionCatalystInventory);

			// Unavailable items move to the bottom and items with ingredients to the top. Because
			// each SetAsFirstSibling pushes earlier ones down, the last such recipe enumerated
			// ends up on top.
			if (!_recipeItems[recipe].IsAvailable)
				_recipeItems[recipe].transform.SetAsLastSibling();
			else if (_recipeItems[recipe].HasIngredients)
				_recipeItems[recipe].transform.SetAsFirstSibling();
		}

		_scrollArrowIndicator.SetActive(countValidRecipes > MAX_DISPLAYED_RECIPES);

		//Update slots feedback
		ReleaseConnectedAudioVisualFeedback();
		if (hasCompatibleRecipe) // If there is 1 compatible recipe, there must be at least 1 synapse
		{
			List<int> activeDraggablesIndexes = GetActiveDraggableIndexes();
			// Edge case
			if (activeDraggablesIndexes.Count == 1){
				_synapseSlotConnectedHighlights[activeDraggablesIndexes[0]].SetActive(true);
			}
			else{
				// Consecutive occupied slots are chained: with slots 0, 2 and 3 filled, lines link
				// 0 to 2 and 2 to 3.
				for (int i = 0; i < activeDraggablesIndexes.Count - 1; i++){
					int firstSynapseIndex = activeDraggablesIndexes[i];
					int secondSynapseIndex = activeDraggablesIndexes[i+1];

					_synapseSlotConnectedHighlights[firstSynapseIndex].SetActive(true);
					_synapseSlotConnectedHighlights[secondSynapseIndex].SetActive(true);

					Vector2 firstPosition = _synapseToFuseDraggables[firstSynapseIndex].RT.position;
					Vector2 secondPosition = _synapseToFuseDraggables[secondSynapseIndex].RT.position;

					List<Vector2> posList = new();

					// Points are interpolated along the straight segment between the two slot
					// positions.
					for (int j = 0; j <= LINES_POINTS_COUNT; j++){
						posList.Add(Vector2.Lerp(firstPosition, secondPosition, j / (float)(LINES_POINTS_COUNT - 1)));
					}

					int lineRendIndex = _lrManager.DisplayLine(posList, LineRenderingManager.HUB_SYNAPSE_FUSION_LINK);
					// Each line id is kept so it can be paused or released later.
					_activeLrIds.Add(lineRendIndex);
				}
			}


		}

		// Attempt to keep the same recipe selected
		if (keepSelected && _selectedRecipe != null)
		{
			// Still valid
			if (_selectedRecipe.IsCompatible(allSlottedSynapses))
			{
				_recipeItems[_selectedRecipe].SetSelected(true);
				PreviewRecipeResult(_selectedRecipe);
			}
			// Else unselect
			else
			{
				_recipeItems[_selectedRecipe].SetSelected(false);
				_selectedRecipe = null;
				TryReleaseSfxLoop();
				HideAffixSelectionPopup();
			}
		}
	}

	/// <summary>
	/// Indexes of occupied slots in ascending order.
	/// </summary>
	private List<int> GetActiveDraggableIndexes()
	{
		List<int> activeDraggables = new();
		for (int i = 0; i < _synapseToFuseDraggables.Length; i++){
			if (_synapseToFuseDraggables[i].Item != null){
				activeDraggables.Add(i);
			}
		}
		return activeDraggables;
	}

	/// <summary>
	/// Occupied slot draggables, in slot order.
	/// </summary>
	private List<SynapseItemDraggable> GetActiveDraggables()
	{
		List<SynapseItemDraggable> activeDraggables = new();
		for (int i = 0; i < _synapseToFuseDraggables.Length; i++){
			if (_synapseToFuseDraggables[i].Item != null){
				activeDraggables.Add(_synapseToFuseDraggables[i]);
			}
		}
		return activeDraggables;
	}

	/// <summary>
	/// Disables or re-enables lines without releasing their ids; used while the confirmation popup
	/// is open.
	/// </summary>
	private void PauseConnectedAudioVisualFeedback(bool isPaused)
	{
		if (isPaused){
			foreach (int lrIndex in _activeLrIds){
				_lrManager.DisableLine(lrIndex);
			}
		}
		else{
			foreach (int lrIndex in _activeLrIds){
				_lrManager.EnableLine(lrIndex);
			}
		}
	}

	/// <summary>
	/// Turns off every connected glow, hides each line and forgets the ids.
	/// </summary>
	private void ReleaseConnectedAudioVisualFeedback()
	{
		foreach (GameObject connectedGlow in _synapseSlotConnectedHighlights)
		{
			connectedGlow.SetActive(false);
		}
		foreach (int lrIndex in _activeLrIds)
		{
			_lrManager.HideLine(lrIndex);
		}
		_activeLrIds.Clear();
	}

	/// <summary>
	/// Display preview and continue sfx loop.
	/// </summary>
	/// <param name="recipe"></param>
	public void PreviewRecipeResult(IFusionRecipe recipe)
	{
		// Only one recipe item is marked selected at a time.
		if (_selectedRecipe != null)
		{
			_recipeItems[_selectedRecipe].SetSelected(false);
		}

		_selectedRecipe = recipe;
		_recipeItems[_selectedRecipe].SetSelected(true);

		List<SynapseItem> allSynapses = GetListOfSlottedSynapseItems();

		// Display affix selection for engrave and efface
		if (recipe.GetRecipeId() == "Engrave")
		{
			// Engrave and Efface read element 0, so at least one synapse must be slotted when
			// either is previewed.
			DisplayAffixSelectionPopup(allSynapses[0], false);
		}
		else if (recipe.GetRecipeId() == "Efface")
		{
			DisplayAffixSelectionPopup(allSynapses[0], true);
		}
		else
		{
			HideAffixSelectionPopup();
		}

		// Display fuse will be clickable if there are enough shards and ingredients
		Dictionary<string, int> ingredientCosts = _selectedRecipe.GetRequiredConsumables(allSynapses);
		// Only the first required consumable is checked. Costs of {"X":3} with 2 owned disable the
		// button; an empty cost becomes ("",0), which never blocks.
		KeyValuePair<string, int> kvp = ingredientCosts.NullOrEmpty() ? new KeyValuePair<string, int>("", 0) : ingredientCosts.First();
		_fuseButton.interactable = _gameState.characterState.knowledgeShards >= _selectedRecipe.GetShardCost(allSynapses)
				   && !(ingredientCosts is not null && kvp.Value > _gameState.characterState.fusionCatalystInventory.GetItemIdCount(kvp.Key));
		
		// The preview comes from the recipe's own PreviewResult; it is not a cooked result.
		GenericItem previewItem = recipe.PreviewResult(_proceduralGenerationSO, GetListOfSlottedSynapseItems());

		// The slider is reset to 1 and hidden for every recipe, then shown again only for
		// transform recipes.
		_repeatCountSlider.gameObject.SetActive(false);
		_repeatCountSlider.SetValueWithoutNotify(1f);
		if (_selectedRecipe.GetRecipeId() == "Transform" || _selectedRecipe.GetRecipeId() == "ReverseTransform")
		{
			// Maximum repeats are owned catalysts divided by cost, with integer division. 7 owned
			// at a cost of 3 gives 2, so the slider shows with a maximum of 2; 5 owned gives 1 and
			// the slider stays hidden.
			if (_gameState.characterState.fusionCatalystInventory.GetItemIdCount(kvp.Key) / kvp.Value >= 2) { 
				_repeatCountSlider.gameObject.SetActive(true);
				_repeatCountSlider.maxValue = _gameState.characterState.fusionCatalystInventory.GetItemIdCount(kvp.Key) / kvp.Value;
				_repeatCountSlider.SetValueWithoutNotify(1f);
			}
		} 

		if (previewItem != null)
		{
			// Clears the return-to-slot click left over from an earlier fuse.
			_previewItemDraggable.SetOnClickCallback(null);
			// Play a SFX
			_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Fusion link", 0, 1);
			// The loop starts once and keeps playing across re-previews until TryReleaseSfxLoop
			// runs.
			if (_availableSfxLoop == null)
			{
				_availableSfxLoop = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Fusion available loop", 0, 1);
			}

			// Display preview in the preview slot
			_synapseTooltip.Obfuscate = recipe.IsPreviewObfuscated();
			_previewItemDraggable.AssignNewObject(previewItem);
			_previewItemDraggable.CG.alpha = _previewDraggableAlpha;
			_previewVfx.SetActive(true);
		}
		else
		{
			// With no preview there is nothing to hint at, so the loop sound stops.
			_previewVfx.SetActive(false);
			TryReleaseSfxLoop();
		}
	}

	

	#endregion

	#region FuseVisualFeedback

	/// <summary>
	/// The fuse button triggers a confirmation popup.
	/// The confirmation popup triggers the actual coroutine
	/// </summary>
	public void FuseRecipe()
	{
		List<SynapseItem> allSlottedSynpases = null;
		// In reroll mode the only input is the preview item's data, cast to a synapse.
		if (!_rerollingRecipe) {
			allSlottedSynpases = GetListOfSlottedSynapseItems();
		} else
        {
			allSlottedSynpases = new List<SynapseItem>() { (SynapseItem)_previewItemDraggable.Item.GetData() };
        }

		if (allSlottedSynpases is null)
        {
			_errorWidget.DisplayError("neuralFusion_error_noSynapse");
			return;
        }

		// Re-checks shards and the first consumable before showing the popup, and reports the
		// first failure through the error widget.
		if (_gameState.characterState.knowledgeShards < _selectedRecipe.GetShardCost(allSlottedSynpases))
		{
			_errorWidget.DisplayError("neuralFusion_error_notEnoughShards");
			return;
		}

		Dictionary<string, int> ingredientCosts = _selectedRecipe.GetRequiredConsumables(allSlottedSynpases);
		KeyValuePair<string, int> kvp = ingredientCosts.NullOrEmpty() ? new KeyValuePair<string, int>("", 0) : ingredientCosts.First();
		if (ingredientCosts is not null && kvp.Value > _gameState.characterState.fusionCatalystInventory.GetItemIdCount(kvp.Key))
		{
			_errorWidget.DisplayError("neuralFusion_error_notEnoughIngredients");
			return;
		}

		//Popup to warn player about skills destroyed / shard spent
		List<string> skillsetsImpacted = new();
		// Collects the distinct skill-set ids that use any input synapse, for the warning text.
		foreach (SynapseItem slottedSynapse in allSlottedSynpases)
		{
			foreach (SkillInventoryState skillSet in _gameState.characterState.skillSets)
			{
				if (skillSet.GetSkillItemFromSynapse(slottedSynapse.ItemId) is not null
					&& !skillsetsImpacted.Contains(skillSet.skillsetId))
				{
					skillsetsImpacted.Add(skillSet.skillsetId);
				}
			}
		}

		// The blocker stops other clicks while the popup is open; CancelFuseRecipe and the fuse
		// routine switch it off again.
		_raycastBlocker.SetActive(true);
		_fuseConfirmationPopup.SetActive(true);
		_fuseConfirmationWarningTitle.text = _selectedRecipe.GetRecipeNameAndDescription().Item1; 
		_fuseConfirmationWarningText.text = LocUtility.Instance.GetLocStringText("label_fuseWarning_0");
		// Engrave and Efface do not list affected skill sets.
		if (!skillsetsImpacted.NullOrEmpty() && _selectedRecipe.GetRecipeId() != "Efface" && _selectedRecipe.GetRecipeId() != "Engrave")
		{
			string skillSetList = "";
			foreach(string skillSetName in skillsetsImpacted)
			{
				skillSetList += $"\n- {skillSetName}";
			}
			// Each affected skill set becomes its own "- id" line inside the localized warning.
			_fuseConfirmationWarningText.text += LocUtility.Instance.GetLocStringText("label_fuseWarning_1").Replace("{skillSetList}", skillSetList);
		}
		// The shard sentence is appended only when the cost is above zero.
		if (_selectedRecipe.GetShardCost(allSlottedSynpases) > 0)
        {
			_fuseConfirmationWarningText.text += LocUtility.Instance.GetLocStringText("label_fuseWarning_2").Replace("{shardCost}", _selectedRecipe.GetShardCost(allSlottedSynpases).ToString());
        }
		// Rebuilds the layout so the popup fits the new text right away.
		LayoutRebuilder.ForceRebuildLayoutImmediate(_fuseConfirmationPopupLayout);

		// Lines are hidden while the popup is up and shown again by confirm or cancel.
		PauseConnectedAudioVisualFeedback(true);
	}

	/// <summary>
	/// Confirms and start the FuseRecipeRoutine
	/// </summary>
	public void ConfirmFuseRecipe()
    {
		// Lines come back briefly; the routine releases them immediately.
		PauseConnectedAudioVisualFeedback(false);
		CoroutineManager.Instance.CallCoroutine(ConfirmFuseRecipeRoutine());
    }

	/// <summary>
	/// Cancels the fuse popup
	/// </summary>
	public void CancelFuseRecipe()
    {
		// Only the blocker and lines are restored here; the popup object is not deactivated by
		// this method.
		_raycastBlocker.SetActive(false);
		PauseConnectedAudioVisualFeedback(false);
	}

	/// <summary>
	/// Unselect the recipe when clicking on the background of the menu
	/// </summary>
	public void OnBackgroundClick()
	{
		// Does nothing without a selection; otherwise it also leaves reroll mode and clears the
		// preview.
		if (_selectedRecipe == null) return;

		_recipeItems[_selectedRecipe].SetSelected(false);
		_selectedRecipe = null;
		TryReleaseSfxLoop();
		_fuseButton.interactable = false;
		LocUtility.Instance.UpdateLocKey(_fuseButtonText, "fusion_fuseButton", false);
		_rerollingRecipe = false;
		_previewItemDraggable.SetOnClickCallback(null);
		_previewItemDraggable.ClearItem();
		_previewVfx.SetActive(false);
		_fusionResultVisualFeedback.SetActive(false);
	}

	/// <summary>
	/// Co-routine used to fuse and provide the player with resolutive visual and audio cues
	/// </summary>
	/// <returns>IEnumerator for co-routine</returns>
	private IEnumerator ConfirmFuseRecipeRoutine()
	{
		// Store the recipe to fuse, and set all the synapses that will be consumed
		IFusionRecipe craftingRecipe = _selectedRecipe;
		// Hard input lock and header lock hold for the whole animation and are released at the
		// end.
		int lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		_raycastBlocker.SetActive(true);
		_header.SetHeaderLock(true);
		ReleaseConnectedAudioVisualFeedback();
		TryReleaseSfxLoop();
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Fusion fuse", 0f, 1f);
		// In reroll mode the preview item replaces the slotted synapses as the recipe input.
		List<SynapseItem> synapsesUsedInRecipe = GetListOfSlottedSynapseItems();
		if (_rerollingRecipe)
		{
			synapsesUsedInRecipe = new List<SynapseItem>() { (SynapseItem)_previewItemDraggable.Item.GetData() };
		}

		// Only occupied slot draggables are animated.
		List<SynapseItemDraggable> activeDraggables = GetActiveDraggables();

		// Anticipation movement
		Dictionary<SynapseItemDraggable, Transform> draggableParents = new();
		// Each draggable is reparented to its great-grandparent so the layout does not move it
		// during the tween; its original parent is stored so it can be restored.
		foreach (SynapseItemDraggable draggable in activeDraggables){
			// Save parent in dictionary
			draggableParents.Add(draggable, draggable.RT.parent);
			// Set parent to canvas root so movement isn't pulled around by scroll view, etc.
			draggable.RT.SetParent(draggable.RT.parent.parent.parent);
			// Calculate position
			Vector2 anticipationPosition = Vector2.LerpUnclamped(_previewItemDraggable.RT.position, draggable.RT.position, 1f + _fusionAnticipationMovementAmplitude);
			// Move to position with custom ease curve
			draggable.RT.DOMove(anticipationPosition, _fusionAnticipationMovementDuration)
				.SetEase(_fusionAnticipationMovementEase);
		}
		yield return new WaitForSeconds(_fusionAnticipationMovementDuration);

		// Move synapses to center
		foreach (SynapseItemDraggable draggable in activeDraggables){
			// Synapses rush to the preview position while fading out over the same duration.
			draggable.RT.DOMove(_previewItemDraggable.RT.position, _fusionMovementDuration)
				.SetEase(_fusionMovementEase);
			draggable.synapseCg.DOFade(0, _fusionMovementDuration)
				.SetEase(_fusionFadeOutEase);
		}
		yield return new WaitForSeconds(_fusionMovementDuration);

		// Fusion VFX
		Vector3 newItemPosition = new Vector3(_previewItemDraggable.RT.position.x, _previewItemDraggable.RT.position.y, PARTICLE_Z_OFFSET);
		_particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Neural shaper fuse",
			   newItemPosition, Vector3.zero, null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);
		_synapseTooltip.Obfuscate = false;

		// Send analytics
		AnalyticsManager.Instance.SendEvent("fusion_performed", $"\"fusion_recipe_id\":\"{_selectedRecipe.GetRecipeId()}\"");

		// Engrave/Efface modifiers
		if (_selectedRecipe.GetRecipeId() == "Engrave")
		{
			// The row chosen in the popup flips its affix to engraved before Cook runs.
			AffixSelectionItem selectedAffix = _affixSelectionItems.FirstOrDefault(x => x.gameObject.activeSelf && x.IsSelected());

			if (selectedAffix != null)
			{
				selectedAffix.Affix.engraved = true;
			}

			HideAffixSelectionPopup();
		}
		else if (_selectedRecipe.GetRecipeId() == "Efface")
		{
			AffixSelectionItem selectedAffix = _affixSelectionItems.FirstOrDefault(x => x.gameObject.activeSelf && x.IsSelected());

			if (selectedAffix != null)
			{
				selectedAffix.Affix.engraved = false;
			}

			HideAffixSelectionPopup();
		}

		// Create the item
		GenericItem resultItem = _selectedRecipe.Cook(_proceduralGenerationSO, synapsesUsedInRecipe);

		// Everything below runs only when Cook returns an item; otherwise only the wait and the
		// reroll check follow.
		if (resultItem != null)
		{
			// Count hardcoding
			if (_selectedRecipe.GetRecipeId() == "Transform" || _selectedRecipe.GetRecipeId() == "ReverseTransform")
			{
				// The cooked count is multiplied by the slider: a count of 1 with the slider at 3
				// gives 3.
				resultItem.Count *= (int)_repeatCountSlider.value;
			}

			if (resultItem.ItemType == GenericItem.eItemType.synapse)
			{
				// Synapse results restore their saved data before being stored.
				resultItem.GetData().RestoreSavedData(_gameDataDb, _affixInterpreter);
			}

			// Consume the shard cost and the consumables cost
			_gameState.characterState.AddToKnowledgeShards(-_selectedRecipe.GetShardCost(synapsesUsedInRecipe));

			Dictionary<string, int> requiredConsumables = _selectedRecipe.GetRequiredConsumables(synapsesUsedInRecipe);

			if (requiredConsumables != null)
			{
				foreach (KeyValuePair<string, int> requiredConsumable in requiredConsumables)
				{
					// Count hardcoding
					SimpleItem requiredCatalyst = new SimpleItem(requiredConsumable.Value * (_selectedRecipe.GetRecipeId() == "Transform" || _selectedRecipe.GetRecipeId() == "ReverseTransform" ? (int)_repeatCountSlider.value : 1), _gameDataDb.GetItemInstance(requiredConsumable.Key));
                    for (int i = 0; i < requiredCatalyst.Count; i++)
                    {
                        _gameState.characterState.fusionCatalystInventory.RemoveItem(requiredCatalyst, false);
                    }
                }
			}

			// The result is added before the inputs leave the inventory.
			_gameState.characterState.AddItem(resultItem.GetData(), resultItem.ItemType);

			// Empty the synapse slots and remove synapses from any skill
			ClearSynapsesFromNeuralForgeSlots();
			ClearAllSlots();
			_neuralShapingMenu.HideSynapseInventory();

			// Remove synapses from inventory
			var attunableSynapseIds = synapsesUsedInRecipe.Select(synapse => synapse.ItemId).ToList();

			// A single input to a rerollable recipe or to IntoTheShadow: skills using that input
			// swap it for the result and reshape. Otherwise the input is just removed from each
			// skill.
			if (attunableSynapseIds.Count == 1 && (craftingRecipe.CanRewardCanBeRerolled() || craftingRecipe.GetRecipeId() == "IntoTheShadow"))
			{
				//If we create an instantly attunable synapse, replace the only input with this new synapse
				string synapseId = attunableSynapseIds[0];
				// Skills are touched only if the input is still in the inventory, which is why
				// inventory removal comes after this block.
				if (_gameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(synapseId))
				{
					foreach (SkillInventoryState skillset in _gameState.characterState.skillSets)
					{
						SkillItem skill = skillset.GetSkillItemFromSynapse(synapseId);
						if (skill is not null)
						{
							skill.composingSynapseItemIds.Remove(synapseId);
							skill.composingSynapseItemIds.Add(resultItem.ItemId);
							NeuralShapingResult reshaping = _neuralShapingMenu.neuralShaper.ReshapeSkill(skill, _gameDataDb);
							// A skill is destroyed when reshaping returns null, or fails with a
							// first warning other than NONE or ERROR_MULTIPLE_IDENTICAL_EFFECTS; a
							// failure with either of those two keeps the skill.
							if (reshaping is not null && !reshaping.success)
							{
								//If we weren't able to equip this new synapse
								if (reshaping.warnings[0].type is not NeuralShapingWarning.Type.NONE &&
									reshaping.warnings[0].type is not NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS)
								{
									//And we couldn't try again with another shaping
									_neuralShapingMenu.neuralShaper.DestroySkillItem(skill, skillset);
								}
							}
							else if (reshaping is null)
							{
								//And we couldn't try again with another shaping
								_neuralShapingMenu.neuralShaper.DestroySkillItem(skill, skillset);
							}
						}
					}
				}
			}
            else
            {
				// Multi-input path: each input leaves every skill that uses it, with the same
				// reshape-or-destroy rule.
				foreach (string id in attunableSynapseIds)
				{
					if (_gameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(id))
					{
						foreach (SkillInventoryState skillset in _gameState.characterState.skillSets)
						{
							SkillItem skill = skillset.GetSkillItemFromSynapse(id);
							if (skill is not null)
							{
								skill.composingSynapseItemIds.Remove(id);
								NeuralShapingResult reshaping = _neuralShapingMenu.neuralShaper.ReshapeSkill(skill, _gameDataDb);
								if (reshaping is not null && !reshaping.success)
								{
									//If we weren't able to equip this new synapse
									if (reshaping.warnings[0].type is not NeuralShapingWarning.Type.NONE &&
										reshaping.warnings[0].type is not NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS)
									{
										//And we couldn't try again with another shaping
										_neuralShapingMenu.neuralShaper.DestroySkillItem(skill, skillset);
									}
								}
								else if (reshaping is null)
								{
									//And we couldn't try again with another shaping
									_neuralShapingMenu.neuralShaper.DestroySkillItem(skill, skillset);
								}
							}
						}
					}
				}
			}

			// Inputs are removed last, after the skill updates that look them up.
			foreach (SynapseItem usedSynapse in synapsesUsedInRecipe)
			{
				_gameState.characterState.synapseInventory.RemoveItem(usedSynapse, false);
			}

			// Reset positions, needs to be done before repopulating inventory
			foreach (SynapseItemDraggable draggable in activeDraggables){
				// Restore parents in case the player exits the crafting menu or reaches imperfect repeat on the same fusion
				draggable.RT.SetParent(draggableParents[draggable]);
				draggable.RT.anchoredPosition = Vector2.zero;
			}

			_fusionResultVisualFeedback.SetActive(true);

			// Shard results also raise the lifetime collected-shard statistic.
			if(resultItem.ItemType == GenericItem.eItemType.misc && resultItem.GetData().ItemId == "Knowledge shard")
			{
				_gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected += resultItem.Count;
			}

			_synapseInventory.Repopulate(true);
			_shardsDisplay.SetKnowledgeShardsTo(_gameState.characterState.knowledgeShards);

			// Revert clickable preview item to preview position
			_previewItemDraggable.AssignNewObject(resultItem);
			_previewItemDraggable.CG.alpha = 1;
			_previewItemDraggable.SetOnClickCallback(HidePreviewDraggable);

			Notify("Obtained item", resultItem);


			// Saves only after every inventory, shard and skill change above.
			_gameState.SaveCharacterData(false);
			UpdateCatalystDisplay();

			_neuralShapingMenu.UpdateSynapseInventory();
			_neuralShapingMenu.UpdateEquippedSkills();
			_skillSubMenu.UpdateDiscipline(animate: false);

			_repeatCountSlider.gameObject.SetActive(false);
		}

		// Lock release for VFX and sound
		yield return new WaitForSeconds(_fuseVfxLockDur);

		// For rerollable recipes, the result (assumed to be a synapse) is tested as the sole input
		// for another round.
		if (craftingRecipe.CanRewardCanBeRerolled())
		{ 
			List<SynapseItem> itemToFuse = new() { (SynapseItem)_previewItemDraggable.Item.GetData() };
			if (craftingRecipe.IsCompatible(itemToFuse))
			{
				// Attempt to start a new crafting loop
				_rerollingRecipe = true;
				Dictionary<string, int> ingredientCosts = craftingRecipe.GetRequiredConsumables(itemToFuse);
				KeyValuePair<string, int> kvp = ingredientCosts.NullOrEmpty() ? new KeyValuePair<string, int>("", 0) : ingredientCosts.First();
				// Same affordability rule as in PreviewRecipeResult, applied to the result as
				// input.
				_fuseButton.interactable = _gameState.characterState.knowledgeShards >= craftingRecipe.GetShardCost(itemToFuse)
					   && !(ingredientCosts is not null && kvp.Value > _gameState.characterState.fusionCatalystInventory.GetItemIdCount(kvp.Key));
				if (_fuseButton.interactable)
				{
					// Restores the selection that ClearAllSlots dropped, and relabels the button
					// to fuse again.
					_selectedRecipe = craftingRecipe;
					_recipeItems[_selectedRecipe].SetSelected(true);
					LocUtility.Instance.UpdateLocKey(_fuseButtonText, "fusion_fuseAgainButton", false);
				}
				else
				{
					LocUtility.Instance.UpdateLocKey(_fuseButtonText, "fusion_fuseButton", false);
					_rerollingRecipe = false;
				}
			}

		}

		// Release graphical movement preparation
		_header.SetHeaderLock(false);
		_raycastBlocker.SetActive(false);
		GameFlowManager.Instance.ReleaseLockLevel(lockId);
	}

	/// <summary>
	/// Last minute count change when reroll slider value change
	/// </summary>
	/// <param name="count"></param>
	public void SetSliderCount(float count)
    {
		// Recomputes the preview from the slots and multiplies its count; a base count of 1 with
		// the slider at 4 shows 4. A recipe must be selected.
		var previewItem = _selectedRecipe.PreviewResult(_proceduralGenerationSO, GetListOfSlottedSynapseItems());
		if (previewItem is not null)
        {
			previewItem.Count *= (int)count;
			_previewItemDraggable.AssignNewObject(previewItem);
		}
	}

	/// <summary>
	/// Clicking on the preview draggable after a fuse (if recipe isn't repeating while rerolling) will hide the fused element. The preview item returns to the slot.
	/// </summary>
	/// <returns></returns>
	private void HidePreviewDraggable()
	{
		// Closes the affix popup before the return animation.
		HideAffixSelectionPopup();
		CoroutineManager.Instance.CallCoroutine(HidePreviewDraggableRoutine());
	}

	/// <summary>
	/// A more complex coroutine to see the preview item moving back to its origin slot
	/// </summary>
	/// <returns></returns>
	private IEnumerator HidePreviewDraggableRoutine()
	{
		// Locks input while the result returns to a slot.
		int lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		_raycastBlocker.SetActive(true);

		// Removing the callback prevents a second click from starting the routine again.
		_previewItemDraggable.SetOnClickCallback(null);

		// Audio visual feedback
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Loot normal", 0f, 1f);
		Vector3 particlePosition = new Vector3(_previewItemDraggable.RT.position.x, _previewItemDraggable.RT.position.y, PARTICLE_Z_OFFSET);
		_particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Neural shaper fuse",
			   particlePosition, Vector3.zero, null, 0f, false, 1f, null, Quality.NORMAL, -1, "", 0f, -1);

		// Clear preview
		GenericItem previewItem = _previewItemDraggable.Item;
		// The item is kept in a local before the preview is cleared, so it can still be slotted.
		_previewItemDraggable.ClearItem();
		_previewVfx.SetActive(false);
		_fusionResultVisualFeedback.SetActive(false);

		// Update UI
		UpdateAvailableRecipes();

		// Find slot (will automatically update UI as well)
		if (previewItem.ItemType == GenericItem.eItemType.synapse &&
			(SynapseItem)previewItem.GetData() is not null)
		{
			// Synapse results go to the first free slot, which refreshes recipes and reselection.
			// Other results are only cleared from the preview.
			FindAndUpdateFirstFreeSlot((SynapseItem)previewItem.GetData());
		}

		// Lock release for VFX and sound
		yield return new WaitForSeconds(_fuseVfxLockDur);

		_raycastBlocker.SetActive(false);
		GameFlowManager.Instance.ReleaseLockLevel(lockId);
	}

	#endregion

	#region Catalysts

	private void InitializeCatalystDisplay()
	{
		// Child i of the display parent becomes catalyst draggable i.
		_catalystDraggables = new();
		for (int i = 0; i < _catalystDisplayParent.childCount; i++)
		{
			GameObject go = _catalystDisplayParent.GetChild(i).gameObject;
			GenericItemDraggable goDraggable = go.GetComponent<GenericItemDraggable>();
			goDraggable.InitializeObject(go, null, null, null, _catalystItemTooltip, null, null, _iconsSo, _uiGraphicsSo, _audioManager, _gameState, null);

			// Catalyst tooltips anchor right and lower with a 7.5 offset.
			goDraggable.AutoPositionParameters.AxisGroup = new UIUtility.AlignementAxisGroup(UIUtility.AlignementAxis.Horizontal.RIGHT, UIUtility.AlignementAxis.Vertical.LOWER);
			goDraggable.AutoPositionParameters.OriginOffset = new(7.5f, 7.5f);
			_catalystDraggables.Add(goDraggable);
		}

		// LINQ OrderBy is stable, so sorting by id and then by quality gives quality order with
		// ties in id order.
		_catalystTypes = _gameDataDb.GetFusionCatalystItems().OrderBy(x => x.Id).OrderBy(x => x.Quality).ToList();

		UpdateCatalystDisplay();
	}

	private void UpdateCatalystDisplay()
	{
		// Indexes _catalystTypes by draggable position, so there must be at least as many types as
		// draggables.
		for (int i = 0; i < _catalystDraggables.Count; i++)
		{
			SimpleItemizable item = _catalystTypes[i];
			// The count is the size of the stored list for that id, or 0 if the id is absent.
			int count = _gameState.characterState.fusionCatalystInventory.ItemsPerItemId.ContainsKey(item.Id) ? _gameState.characterState.fusionCatalystInventory.ItemsPerItemId[item.Id].Count : 0;
			GenericItemDraggable itemDraarggable = _catalystDraggables[i];
			itemDraarggable.AssignNewObject(new GenericItem(item, _gameDataDb, count));
			// Owned catalysts show a white count, and missing ones a dark grey count.
			if (count > 0)
			{
				itemDraarggable.GetCountTm().color = Color.white;
			}
			else
			{
				itemDraarggable.GetCountTm().color = _uiGraphicsSo.labelDarkGrey;
			}

			// The first catalyst is always shown; the others appear only once their gating recipe
			// id is unlocked, and unknown ids are hidden.
			if(item.Id == CATALYST_1)
			{
				itemDraarggable.BaseGameObject.SetActive(true);
			}
			else if (item.Id == CATALYST_2 || item.Id == CATALYST_3)
			{
				itemDraarggable.BaseGameObject.SetActive(_gameState.progressionState.unlockedFusionRecipes.Contains("Enhance"));
			}
            else if (item.Id == CATALYST_4 || item.Id == CATALYST_5 || item.Id == CATALYST_6)
            {
                itemDraarggable.BaseGameObject.SetActive(_gameState.progressionState.unlockedFusionRecipes.Contains("SilenceSpider"));
            }
			else if (item.Id == CATALYST_7)
			{
				itemDraarggable.BaseGameObject.SetActive(_gameState.progressionState.unlockedFusionRecipes.Contains("Ascend"));
			}
			else
			{
				itemDraarggable.BaseGameObject.SetActive(false);
			}

		}
	}

	#endregion

	#region AudioManagement

	private void TryReleaseSfxLoop()
	{
		// Safe to call repeatedly; the reference is cleared so the next preview can start a new
		// loop.
		if (_availableSfxLoop != null)
		{
			_audioManager.ReleaseSoundObject(_availableSfxLoop, 0);
			_availableSfxLoop = null;
		}
	}

	#endregion

	public void DisplaySynthesizeCombinationsPanel()
	{
		_synthesizeCombinationsPanel.Display();
	}

	#region ISubject Methods
	public void Attach(IObserver observer)
	{
		// The list is created lazily on the first Attach.
		if (observers == null)
			observers = new List<IObserver>();

		observers.Add(observer);
	}
	public void Detach(IObserver observer)
	{
		observers.Remove(observer);
	}
	public void Notify(string tag, object obj)
	{
		// Every attached observer receives the tag and payload in attach order.
		foreach (IObserver observer in observers)
		{
			observer.ReceiveNotification(tag, obj);
		}
	}
	#endregion
}

using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using Mitevel.Collections;

/// <summary>
/// Alteration submenu of GearMainMenu: a gear item is dropped (or clicked) in the alteration
/// slot, and a unique one's partner in the sanctify slot; the recipes of
/// GearAlterationRecipeInterpreter that apply to them can be chosen, previewed and cooked, for
/// tokens and catalysts. Engrave and Efface first ask which modifier they act on.
/// </summary>
public class GearAlterationSubMenu : MonoBehaviour, ISubject {
	#region Attribute Declarations
	[Header("Dependencies")]
	[SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
	[SerializeField] private IconsScriptableObject _iconsSo;
	[SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
	[SerializeField] private CurrencyDisplay _currencyDisplay;
	[SerializeField] private GearAlterationRecipeItem _recipeItemPrefab;
	[SerializeField] private RectTransform _recipeItemsParent;
	[SerializeField] private GenericItemDraggable _gearToAlterDraggable;
	[SerializeField] private GenericItemDraggable _gearToSanctifyDraggable;
	[SerializeField] private GenericItemDraggable _previewItemDraggable;
	[SerializeField] private GameObject _sanctifySlot;
	[SerializeField] private RectTransform _gearTooltipTransform;
	[SerializeField] private Button _alterButton;
	[SerializeField] private GameObject _affixSelectionPopup;
	[SerializeField] private List<AffixSelectionItem> _affixSelectionItems;

	private GameState _gameState;
	private GameDataDatabase _gameDataDb;
	private AudioManager _audioManager;
	private MenuHeader _header;
	private GearMenu _gearMenu;

	private GearAlterationRecipeInterpreter _recipeInterpreter;
	private Dictionary<IAlterationRecipe, GearAlterationRecipeItem> _recipeItems;
	private GearTooltipWidget _gearTooltip;

	private IAlterationRecipe _selectedRecipe;
	private GearItem _gearToAlter;
	private GearItem _gearToSanctify;

	private List<IObserver> _observers = new List<IObserver>();

	/// <summary>
	/// Whether the recipe list hides the recipes that don't apply to the slotted gear.
	/// </summary>
	public bool OnlyShowCompatibleRecipes { get; private set; }
	#endregion

	#region Initialization
	public void Initialize(GameState gameState, GameDataDatabase gameDataDb, DescriptionParser descriptionParser, ParticleManager particleManager,
		AudioManager audioManager, LineRenderingManager lrManager, MenuHeader header) {
		_gameState = gameState;
		_gameDataDb = gameDataDb;
		_audioManager = audioManager;
		_header = header;
		_gearMenu = FindObjectOfType<GearMenu>(true);

		_recipeInterpreter = new GearAlterationRecipeInterpreter();
		_recipeInterpreter.Initialize();

		_gearTooltip = new GearTooltipWidget(_gearTooltipTransform, descriptionParser, _uiGraphicsSo, _iconsSo, gameDataDb, null, false, new Vector2(-750, 9999), Vector2.zero);

		foreach (GenericItemDraggable draggable in new[] { _gearToAlterDraggable, _gearToSanctifyDraggable, _previewItemDraggable }) {
			draggable.InitializeObject(draggable.gameObject, null, null, null, null, _gearTooltip, null, _iconsSo, _uiGraphicsSo, audioManager, gameState);
			draggable.DisplaySecondaryTooltip = false;
			draggable.ClearItem();
		}

		foreach (AffixSelectionItem item in _affixSelectionItems) {
			item.Initialize(gameDataDb, descriptionParser, _uiGraphicsSo);
		}

		_recipeItems = new Dictionary<IAlterationRecipe, GearAlterationRecipeItem>();
		foreach (IAlterationRecipe recipe in _recipeInterpreter.GetAllRecipes()) {
			GearAlterationRecipeItem recipeItem = Instantiate(_recipeItemPrefab, _recipeItemsParent);
			recipeItem.transform.localScale = Vector3.one;
			recipeItem.Initialize(this, recipe, _gameState.characterState.currency, _gameState.characterState.fusionCatalystInventory);
			recipeItem.OnRecipeClicked += SelectRecipe;
			_recipeItems.Add(recipe, recipeItem);
		}

		Hide();
	}
	#endregion

	#region Display
	/// <summary>
	/// The gear menu's inventory stays up beside the alteration slots (its loadout is not up, so a
	/// click on its gear puts the gear in the alteration slot).
	/// </summary>
	public void Display() {
		gameObject.SetActive(true);
		_gearMenu.gameObject.SetActive(true);
		_gearMenu.UpdateGearInventory();
		UpdateAvailableRecipes();

		Notify("Opened gear submenu", 1);
	}

	public void Hide() {
		_gearTooltip.ToggleTooltip(false);
		HideAffixSelectionPopup();
		_gearMenu.gameObject.SetActive(false);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Callback of the "compatible only" toggle.
	/// </summary>
	public void ShowOnlyCompatibleToggled(bool isOn) {
		OnlyShowCompatibleRecipes = isOn;
		UpdateAvailableRecipes();
	}
	#endregion

	#region Slotted gear
	public void SetGearToAlter(GearItem item) {
		_gearToAlter = item;
		_gearToAlterDraggable.AssignNewObject(_procGenSo.TransformGearItemIntoGenericItem(item));
		if (!item.IsUnique()) {
			ClearGearToSanctify();
		}
		OnSlotsChanged();
	}

	/// <summary>
	/// The partner of a unique gear item for Sanctify: a non-unique item of its type.
	/// </summary>
	public void SetGearToSanctify(GearItem item) {
		if (_gearToAlter == null || !_gearToAlter.IsUnique() || item == _gearToAlter || item.StoredData.Type != _gearToAlter.StoredData.Type) return;

		_gearToSanctify = item;
		_gearToSanctifyDraggable.AssignNewObject(_procGenSo.TransformGearItemIntoGenericItem(item));
		OnSlotsChanged();
	}

	/// <summary>
	/// Takes item out of whichever slot holds it (it was dragged out of the menu).
	/// </summary>
	public void ClearGearToAlter(GearItem item) {
		if (item == _gearToAlter) {
			_gearToAlter = null;
			_gearToAlterDraggable.ClearItem();
			ClearGearToSanctify();
		} else if (item == _gearToSanctify) {
			ClearGearToSanctify();
		}
		OnSlotsChanged();
	}

	private void ClearGearToSanctify() {
		_gearToSanctify = null;
		_gearToSanctifyDraggable.ClearItem();
	}

	private void OnSlotsChanged() {
		_sanctifySlot.SetActive(_gearToAlter != null && _gearToAlter.IsUnique());
		HideAffixSelectionPopup();
		UpdateAvailableRecipes();
	}

	/// <summary>
	/// The list every recipe reads: the gear to alter, then its partner (either may be null).
	/// </summary>
	private List<GearItem> GetSlottedGear() {
		return new List<GearItem> { _gearToAlter, _gearToSanctify };
	}
	#endregion

	#region Recipes
	/// <summary>
	/// Updates each recipe's compatibility and costs with the slotted gear; the selected recipe
	/// stays selected while it still applies.
	/// </summary>
	private void UpdateAvailableRecipes() {
		List<GearItem> gear = GetSlottedGear();

		foreach (KeyValuePair<IAlterationRecipe, GearAlterationRecipeItem> pair in _recipeItems) {
			bool isUnlocked = _gameState.progressionState.unlockedAlterationRecipes.Contains(pair.Key.GetRecipeId());
			pair.Value.SetCompatibility(pair.Key.IsCompatible(gear), isUnlocked);
			pair.Value.UpdateIngredientAndTokenCosts(gear, _gameState.characterState.currency, _gameState.characterState.fusionCatalystInventory);
		}

		if (_selectedRecipe != null && !_selectedRecipe.IsCompatible(gear)) {
			_recipeItems[_selectedRecipe].SetSelected(false);
			_selectedRecipe = null;
		}

		UpdatePreview();
	}

	private void SelectRecipe(IAlterationRecipe recipe) {
		if (_selectedRecipe != null) {
			_recipeItems[_selectedRecipe].SetSelected(false);
		}

		_selectedRecipe = recipe;
		_recipeItems[recipe].SetSelected(true);

		HideAffixSelectionPopup();
		if (recipe.GetRecipeId() == "Engrave" || recipe.GetRecipeId() == "Efface") {
			DisplayAffixSelectionPopup(recipe.GetRecipeId() == "Efface");
		}

		UpdatePreview();
	}

	/// <summary>
	/// Shows what the selected recipe would make, and lets it be cooked when it makes something
	/// and the tokens and catalysts are there.
	/// </summary>
	private void UpdatePreview() {
		_previewItemDraggable.ClearItem();

		List<GearItem> gear = GetSlottedGear();
		if (_selectedRecipe == null || !_selectedRecipe.IsCompatible(gear)) {
			_alterButton.interactable = false;
			return;
		}

		GenericItem preview = _selectedRecipe.PreviewResult(_procGenSo, gear);
		if (preview != null) {
			_previewItemDraggable.AssignNewObject(preview);
		}

		_alterButton.interactable = preview != null && HasResources(_selectedRecipe, gear);
	}

	private bool HasResources(IAlterationRecipe recipe, List<GearItem> gear) {
		if (_gameState.characterState.currency < recipe.GetTokenCost(gear)) return false;

		Dictionary<string, int> consumables = recipe.GetRequiredConsumables(gear);
		return consumables.NullOrEmpty() || consumables.All(x => _gameState.characterState.fusionCatalystInventory.GetItemIdCount(x.Key) >= x.Value);
	}

	/// <summary>
	/// Cooks the selected recipe on the slotted gear: the gear is altered in place (its stats
	/// taken off and put back when it is equipped), the tokens and catalysts are paid, and
	/// Sanctify's partner is consumed.
	/// </summary>
	public void ConfirmAlteration() {
		List<GearItem> gear = GetSlottedGear();
		if (_selectedRecipe == null || !_selectedRecipe.IsCompatible(gear) || !HasResources(_selectedRecipe, gear)) return;

		if (_selectedRecipe.GetRecipeId() == "Engrave" || _selectedRecipe.GetRecipeId() == "Efface") {
			AffixSelectionItem selectedAffix = _affixSelectionItems.FirstOrDefault(x => x.gameObject.activeSelf && x.IsSelected());
			if (selectedAffix == null) return;

			selectedAffix.Affix.engraved = _selectedRecipe.GetRecipeId() == "Engrave";
			HideAffixSelectionPopup();
		}

		int tokenCost = _selectedRecipe.GetTokenCost(gear);
		Dictionary<string, int> consumables = _selectedRecipe.GetRequiredConsumables(gear);

		bool isEquipped = _gearToAlter.EquippedSlot >= 0;
		if (isEquipped) {
			_gearToAlter.ClearGearStats(_gameState, _gameDataDb);
		}

		GenericItem result = _selectedRecipe.Cook(_procGenSo, gear);

		if (isEquipped) {
			_gearToAlter.ApplyGearStats(_gameState, _gameDataDb);
		}

		if (result == null) return;

		_gameState.characterState.AddToCurrency(-tokenCost);
		_currencyDisplay.SetCurrencyTo(_gameState.characterState.currency);
		if (consumables != null) {
			foreach (KeyValuePair<string, int> consumable in consumables) {
				SimpleItem catalyst = _gameState.characterState.fusionCatalystInventory.ItemsPerItemId[consumable.Key];
				for (int i = 0; i < consumable.Value; i++) {
					_gameState.characterState.fusionCatalystInventory.RemoveItem(catalyst, false);
				}
			}
		}

		if (_selectedRecipe.GetRecipeId() == "Sanctify") {
			_gameState.characterState.gearInventory.DestroyGearItem(_gearToSanctify);
			ClearGearToSanctify();
		}

		AnalyticsManager.Instance.SendEvent("alteration_performed", $"\"alteration_recipe_id\":\"{_selectedRecipe.GetRecipeId()}\"");
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper fuse");

		_gearToAlterDraggable.AssignNewObject(result);
		UpdateAvailableRecipes();
		_gearMenu.UpdateGearInventory();

		_gameState.SaveCharacterData();
	}
	#endregion

	#region Affix selection
	/// <summary>
	/// Lists the gear's shown modifiers that are engraved (for Efface) or not (for Engrave); the
	/// first one starts selected.
	/// </summary>
	private void DisplayAffixSelectionPopup(bool dataMustBeEngraved) {
		foreach (AffixData data in _gearToAlter.StoredData.AffixData) {
			if (data.engraved != dataMustBeEngraved || !data.displaysInTooltip) continue;

			AffixSelectionItem available = _affixSelectionItems.FirstOrDefault(x => !x.gameObject.activeSelf);
			if (available == null) break;

			available.gameObject.SetActive(true);
			available.SetData(data, _gearToAlter);
		}
		_affixSelectionItems.FirstOrDefault(x => x.gameObject.activeSelf)?.Select();

		_header.SetHeaderLock(true);
		_affixSelectionPopup.SetActive(true);
	}

	private void HideAffixSelectionPopup() {
		if (!_affixSelectionPopup.activeSelf) return;

		_header.SetHeaderLock(false);
		_affixSelectionPopup.SetActive(false);
		foreach (AffixSelectionItem item in _affixSelectionItems) {
			item.gameObject.SetActive(false);
		}
	}
	#endregion

	#region Observer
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

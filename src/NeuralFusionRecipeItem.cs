/*
 * Drives one recipe entry in the neural fusion menu. It shows the recipe's name, description,
 * icon, shard cost and first catalyst cost, marks the entry as missing ingredients when the player
 * cannot pay, and reports clicks through OnRecipeClicked. Initialize must come first, because it
 * stores the recipe and menu that the other methods read. After that,
 * UpdateIngredientAndShardCosts refreshes costs for a given synapse selection, SetCompatibility
 * enables, dims or hides the entry, and SetSelected toggles the highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Mitevel.Collections;

public class NeuralFusionRecipeItem : MonoBehaviour
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private TextMeshProUGUI _recipeTitleText;
    [SerializeField] private TextMeshProUGUI _recipeDescriptionText;
    [SerializeField] private TextMeshProUGUI _recipeShardsCostText;
    [SerializeField] private TextMeshProUGUI _recipeItemsCostText;
    [SerializeField] private Button _selectRecipeButton;
    [SerializeField] private Image _selectedRecipeImage;
    [SerializeField] private Image _recipeIconImage;
    [SerializeField] private Image _missingIngredientsOverlayImage;
    [SerializeField] private Button _combinationsButton;
    
    /// <summary>
    /// Both properties read UI state set by SetCompatibility and UpdateTitleAndDescription rather
    /// than separate fields.
    /// </summary>
    public bool IsAvailable => _selectRecipeButton.interactable;
    public bool HasIngredients => !_missingIngredientsOverlayImage.enabled;

    public Action<IFusionRecipe> OnRecipeClicked;
    
    private IFusionRecipe _trackedRecipe;
    private NeuralFusionSubMenu _neuralFusionSubMenu;
    
    public void Initialize(NeuralFusionSubMenu neuralFusionSubMenu, IFusionRecipe recipe, int currentShardsOwned, SimpleItemInventoryState catalystInventory)
    {
        _trackedRecipe = recipe;
        _neuralFusionSubMenu = neuralFusionSubMenu;

        // With no recipe, the widgets keep whatever they showed before.
        if (_trackedRecipe == null)
            return;

        if (_trackedRecipe.GetRecipeId() == "Synthesize")
        {
            _combinationsButton.gameObject.SetActive(true);
        }
        
        // Passing false leaves the title and overlay alone. The cost update below sets them, using
        // a null synapse list so the recipe reports its base costs.
        UpdateTitleAndDescription(false);
        UpdateIngredientAndShardCosts(null, currentShardsOwned, catalystInventory);
    }

    private void UpdateTitleAndDescription(bool updateResources, bool hasResources = true)
    {
        var nameAndDescription = _trackedRecipe.GetRecipeNameAndDescription();

        // The title and the missing-ingredient overlay change only on a resource update, so
        // SetSelected refreshes just the description and icon.
        if (updateResources)
        {
            if (hasResources)
            {
                _recipeTitleText.text = nameAndDescription.Item1;
                _missingIngredientsOverlayImage.enabled = false;
            }
            else
            {
                _recipeTitleText.text = nameAndDescription.Item1;
                _missingIngredientsOverlayImage.enabled = true;
            }
        }
        
        _recipeDescriptionText.text = nameAndDescription.Item2;
        
        _recipeIconImage.sprite = _iconsSo.GetFusionRecipeIcon(_trackedRecipe.GetIngredientsIconId());
    }

    public void UpdateIngredientAndShardCosts(List<SynapseItem> synapsesUsedInRecipe, int currentShardsOwned, SimpleItemInventoryState catalystInventory)
    {
        var shardCost = _trackedRecipe.GetShardCost(synapsesUsedInRecipe);
        _recipeShardsCostText.text = _uiGraphicsSo.ColoredText($"<sprite name=\"KnowledgeShard_Icon\"> x{shardCost}", shardCost > currentShardsOwned ? _uiGraphicsSo.errorRed : Color.white);
        _recipeShardsCostText.enabled = shardCost > 0;

        var itemCosts = _trackedRecipe.GetRequiredConsumables(synapsesUsedInRecipe);
        // Only the first consumable is shown and checked. With none, the cost falls back to an
        // empty key and zero, which hides the item cost text.
        var firstCost = itemCosts.NullOrEmpty() ? new KeyValuePair<string, int>("", 0) : itemCosts.First();
        var ownedIngredient = string.IsNullOrEmpty(firstCost.Key) ? 0 : catalystInventory.GetItemIdCount(firstCost.Key);

        // For Transform, needing 3 Still catalyst while owning 2 turns this text red, and the
        // check below then shows the overlay.
        _recipeItemsCostText.text = _uiGraphicsSo.ColoredText($"{GetCatalystIconIdFromIngredient(firstCost.Key)} x{firstCost.Value}", firstCost.Value > ownedIngredient ? _uiGraphicsSo.errorRed : Color.white);
        _recipeItemsCostText.enabled = firstCost.Value > 0;

        UpdateTitleAndDescription(true, shardCost <= currentShardsOwned && !(firstCost.Value > catalystInventory.GetItemIdCount(firstCost.Key)));
    }

    public void SetCompatibility(bool isCompatible, bool isUnlocked)
    {
        _selectRecipeButton.interactable = isCompatible;
        // Requires a CanvasGroup on the same object, and incompatible entries are dimmed to 35%
        // opacity.
        GetComponent<CanvasGroup>().alpha = isCompatible ? 1f : 0.35f;

        // With the compatible-only filter on, an incompatible entry is hidden even if unlocked.
        // Otherwise visibility follows the unlock state alone.
        if (!isCompatible && _neuralFusionSubMenu.OnlyShowCompatibleRecipes)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(isUnlocked);
    }

    public void SetSelected(bool isSelected)
    {
        _selectedRecipeImage.gameObject.SetActive(isSelected);
        UpdateTitleAndDescription(false);
    }

    public void OnRecipeItemClicked()
    {
        OnRecipeClicked?.Invoke(_trackedRecipe);
    }

    /// <summary>
    /// Maps a catalyst id to the TextMeshPro sprite tag used in the cost text. Unknown ids,
    /// including the empty key, give no icon.
    /// </summary>
    public string GetCatalystIconIdFromIngredient(string ingredient)
    {
        if (ingredient == "Still catalyst") { return "<sprite name=\"Item_StillCatalyst\">"; }
        if (ingredient == "Silent catalyst") { return "<sprite name=\"Item_SilentCatalyst\">"; }
        if (ingredient == "Whispering catalyst") { return "<sprite name=\"Item_WhisperingCatalyst\">"; }
        if (ingredient == "Spider catalyst") { return "<sprite name=\"Item_SpiderCatalyst\">"; }
        if (ingredient == "Raven catalyst") { return "<sprite name=\"Item_RavenCatalyst\">"; }
        if (ingredient == "Worm catalyst") { return "<sprite name=\"Item_WormCatalyst\">"; }
        if (ingredient == "Voiceless catalyst") { return "<sprite name=\"Item_DivineCatalyst\">"; }

        return "";

    }

    public void OnSeeCombinationsButtonClicked()
    {
        _neuralFusionSubMenu.DisplaySynthesizeCombinationsPanel();
    }
}

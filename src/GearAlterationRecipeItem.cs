/*
 * Drives one recipe entry in the gear alteration menu. Initialize stores the recipe and the parent
 * menu, then fills in the text, icon and costs. UpdateIngredientAndTokenCosts colours each cost
 * red when it exceeds what is owned, and passes the combined result to UpdateTitleAndDescription,
 * which toggles the missing-ingredients overlay. SetCompatibility decides whether the button is
 * interactable, how faded the entry is and whether it is shown, and a click forwards the tracked
 * recipe through OnRecipeClicked. The update methods dereference the tracked recipe, so Initialize
 * must first have received a non-null recipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Collections;

public class GearAlterationRecipeItem : MonoBehaviour
{
    #region Properties

    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private IconsScriptableObject _iconsSo;

    [SerializeField] private TMPro.TextMeshProUGUI _recipeTitleText;
    [SerializeField] private TMPro.TextMeshProUGUI _recipeDescriptionText;
    [SerializeField] private TMPro.TextMeshProUGUI _recipeTokensCostText;
    [SerializeField] private TMPro.TextMeshProUGUI _recipeItemsCostText;

    [SerializeField] private Button _selectRecipeButton;
    [SerializeField] private Image _selectedRecipeImage;
    [SerializeField] private Image _recipeIconImage;
    [SerializeField] private Image _missingIngredientsOverlayImage;

    public Action<IAlterationRecipe> OnRecipeClicked;

    private IAlterationRecipe _trackedRecipe;
    private GearAlterationSubMenu _gearAlterationSubMenu;

    /// <summary>
    /// Reflects the button state, and only SetCompatibility changes that state.
    /// </summary>
    public bool IsAvailable => _selectRecipeButton.interactable;

    #endregion

    #region Initializer

    public void Initialize(GearAlterationSubMenu gearAlterationSubMenu, IAlterationRecipe recipe, int currentTokensOwned, SimpleItemInventoryState catalystInventory)
    {
        _trackedRecipe = recipe;
        _gearAlterationSubMenu = gearAlterationSubMenu;

        // With a null recipe the entry keeps its UI untouched; later calls to
        // UpdateIngredientAndTokenCosts or SetSelected would then dereference null.
        if(_trackedRecipe == null) return;

        UpdateTitleAndDescription(false, true);
        // Passes null as the gear list, so the costs shown first are whatever the recipe reports
        // when no gear is given.
        UpdateIngredientAndTokenCosts(null, currentTokensOwned, catalystInventory);
    }

    /// <summary>
    /// The title and overlay are written only when updateResources is true, and hasResources
    /// matters only then. With false, only the description and icon are refreshed.
    /// </summary>
    private void UpdateTitleAndDescription(bool updateResources, bool hasResources = true)
    {
        var nameAndDes = _trackedRecipe.GetRecipeNameAndDescription();

        if (updateResources)
        {
            if (hasResources)
            {
                _recipeTitleText.text = nameAndDes.name;
                _missingIngredientsOverlayImage.enabled = false;
            }
            else
            {
                _recipeTitleText.text = nameAndDes.name;
                _missingIngredientsOverlayImage.enabled = true;
            }
        }

        _recipeDescriptionText.text = nameAndDes.description;

        // The icon comes from the recipe's ingredient icon id, not from the recipe itself.
        _recipeIconImage.sprite = _iconsSo.GetAlterationRecipeIcon(_trackedRecipe.GetIngredientsIconId());
    }

    public void UpdateIngredientAndTokenCosts(List<GearItem> gearItem, int currentTokensOwned, SimpleItemInventoryState catalystInventory)
    {
        int tokenCost = _trackedRecipe.GetTokenCost(gearItem);
        // N0 adds group separators: a cost of 1500 with 1000 tokens owned renders as x1,500 in
        // errorRed.
        _recipeTokensCostText.text =  _uiGraphicsSo.ColoredText("<sprite name=\"Currency_icon\">   x" + tokenCost.ToString("N0"), tokenCost > currentTokensOwned ? _uiGraphicsSo.errorRed : Color.white);
        // A zero token cost hides the line entirely.
        _recipeTokensCostText.enabled = tokenCost > 0;

        Dictionary<string, int> consumables = _trackedRecipe.GetRequiredConsumables(gearItem);

        // Only the first consumable entry is shown. A null or empty dictionary gives an empty key
        // and a count of 0, which hides the catalyst text further down.
        var catalystItem = consumables.NullOrEmpty() ? new KeyValuePair<string, int>("", 0) : consumables.First();

        // An empty key skips the inventory lookup and counts as owning none.
        int currentCatalystsOwned = string.IsNullOrEmpty(catalystItem.Key) ? 0 : catalystInventory.GetItemIdCount(catalystItem.Key);
        _recipeItemsCostText.text = _uiGraphicsSo.ColoredText(GetCatalystIconIdFromIngredient(catalystItem.Key) + " x" + catalystItem.Value.ToString(), catalystItem.Value > currentCatalystsOwned ? _uiGraphicsSo.errorRed : Color.white);
        _recipeItemsCostText.enabled = catalystItem.Value > 0;
        
        // The overlay shows when either cost is short. For example, 2 catalysts required with 1
        // owned turns the overlay on even if tokens suffice.
        UpdateTitleAndDescription(true, tokenCost <= currentTokensOwned && catalystItem.Value <= catalystInventory.GetItemIdCount(catalystItem.Key));
    }

    public void SetCompatibility(bool isCompatible, bool isUnlocked)
    {
        _selectRecipeButton.interactable = isCompatible;
        // Requires a CanvasGroup on the same GameObject. Incompatible entries are drawn at 35%
        // opacity.
        GetComponent<CanvasGroup>().alpha = isCompatible ? 1f : 0.35f;

        // Incompatible entries are hidden when the menu shows only compatible recipes. Otherwise
        // visibility follows isUnlocked, so a locked recipe is hidden even when compatible.
        if (!isCompatible && _gearAlterationSubMenu.OnlyShowCompatibleRecipes)
        {
            gameObject.SetActive(false);
        }
        else
        {
            gameObject.SetActive(isUnlocked);
        }
    }

    public void SetSelected(bool isSelected)
    {
        _selectedRecipeImage.gameObject.SetActive(isSelected);

        // Uses updateResources false, so the overlay state from the last cost update is kept and
        // only the description and icon refresh.
        UpdateTitleAndDescription(false, true);
    }

    /// <summary>
    /// The null-conditional invoke makes a click with no subscriber a no-op.
    /// </summary>
    public void OnRecipeItemClicked() => OnRecipeClicked?.Invoke(_trackedRecipe);

    /// <summary>
    /// Turns a catalyst name into an inline TextMeshPro sprite tag. Matching is exact and
    /// case-sensitive.
    /// </summary>
    public string GetCatalystIconIdFromIngredient(string ingredient)
    {
        if (ingredient == "Still catalyst")
        {
            return "<sprite name=\"Item_StillCatalyst\">";
        }
        else if (ingredient == "Silent catalyst")
        {
            return "<sprite name=\"Item_SilentCatalyst\">";
        }
        else if (ingredient == "Whispering catalyst")
        {
            return "<sprite name=\"Item_WhisperingCatalyst\">";
        }
        else if (ingredient == "Spider catalyst")
        {
            return "<sprite name=\"Item_SpiderCatalyst\">";
        }
        else if (ingredient == "Raven catalyst")
        {
            return "<sprite name=\"Item_RavenCatalyst\">";
        }
        else if (ingredient == "Worm catalyst")
        {
            return "<sprite name=\"Item_WormCatalyst\">";
        }
        else if (ingredient == "Voiceless catalyst")
        {
            return "<sprite name=\"Item_DivineCatalyst\">";
        }

        // Unknown or empty names yield no icon, so the cost text reads only " xN".
        return "";
    }

    #endregion
}

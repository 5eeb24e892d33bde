/*
 * Builds and holds the fixed set of fusion recipe instances. Initialize must run before
 * GetAllRecipes, which otherwise returns null, and calling it again replaces the list with fresh
 * instances.
 */
using System.Collections.Generic;
using UnityEngine;

public class NeuralFusionRecipeInterpreter
{
    private List<IFusionRecipe> _fusionRecipes;
    
    public void Initialize()
    {
        // GetAllRecipes returns the recipes in this order, nineteen in all.
        _fusionRecipes = new List<IFusionRecipe>()
        {
            new FusionRecipeElectrobind(),
            new FusionRecipeSynthesize(),
            new FusionRecipeTransmute(),
            new FusionRecipePurify(),
            new FusionRecipeQuantumShift(),
            new FusionRecipeRecycle(),
            new FusionRecipeTransform(),
            new FusionRecipeReverseTransform(),
            new FusionRecipeDislocate(),
            new FusionRecipeEnhance(),
            new FusionRecipeFromTheShadow(),
            new FusionRecipeIntoTheShadow(),
            new FusionRecipeAdapt(),
            new FusionRecipeSilenceSpider(),
            new FusionRecipeSilenceWorm(),
            new FusionRecipeSilenceRaven(),
            new FusionRecipeAscend(),
            new FusionRecipeEngrave(),
            new FusionRecipeEfface()
        };
    }
    
    public List<IFusionRecipe> GetAllRecipes() => _fusionRecipes;
}

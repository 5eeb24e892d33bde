/*
 * Holds the six alteration recipes, which Initialize builds in a fixed order. GetAllRecipes
 * returns that same list instance, so it is null until Initialize has run.
 */
using System.Collections.Generic;

public class GearAlterationRecipeInterpreter
{
    private List<IAlterationRecipe> _alterationRecipes;

    public void Initialize()
    {
        _alterationRecipes = new List<IAlterationRecipe>()
        {
            new AlterationRecipeReforge(),
            new AlterationRecipeEnhance(),
            new AlterationRecipeRefine(),
            new AlterationRecipeEngrave(),
            new AlterationRecipeEfface(),
            new AlterationRecipeSanctify()
        };
    }

    public List<IAlterationRecipe> GetAllRecipes() => _alterationRecipes;
}

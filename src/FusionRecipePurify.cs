/*
 * Defines a free fusion recipe that lowers one synapse's quality by a step and strips one random
 * visible, non-engraved affix from a clone of it. IsCompatible guards both PreviewResult and Cook,
 * which repeat the same steps. As a result, the affix removed in the preview is drawn
 * independently of the one Cook removes. The reward may be rerolled.
 */
using System.Collections.Generic;
using System.Linq;

public class FusionRecipePurify : IFusionRecipe
{
    public string GetRecipeId()
    {
        return "Purify";
    }

    public string GetIngredientsIconId()
    {
        return "Purify";
    }

    public (string, string) GetRecipeNameAndDescription()
    {
        return (LocUtility.Instance.GetLocStringText("fusionRecipe_Purify"), LocUtility.Instance.GetLocStringText("fusionRecipe_PurifyDescription"));
    }

    public bool CanRewardCanBeRerolled()
    {
        return true;
    }

    public bool IsPreviewObfuscated()
    {
        return true;
    }

    public Dictionary<string, int> GetRequiredConsumables(List<SynapseItem> synapses)
    {
        return null;
    }

    public int GetShardCost(List<SynapseItem> synapses)
    {
        return 0;
    }

    /// <summary>
    /// Needs exactly one synapse that is not NORMAL quality and not unique, with a non-null affix
    /// list. That list must contain at least one tooltip-visible affix that is not engraved, and
    /// the scan stops at the first one.
    /// </summary>
    public bool IsCompatible(List<SynapseItem> synapses)
    {
        if (synapses.Count != 1)
        {
            return false;
        }

        if (synapses[0].StoredData.Quality == Quality.NORMAL)
        {
            return false;
        }

        if (synapses[0].StoredData.IsUnique)
        {
            return false;
        }

        bool hasNonEngravedAffix = false;

        // Like the other recipes, a null affix list is checked before this loop.
        if (synapses[0].StoredData.AffixData == null)
        {
            return false;
        }

        foreach (AffixData affix in synapses[0].StoredData.AffixData)
        {
            if (!affix.engraved && affix.displaysInTooltip)
            {
                hasNonEngravedAffix = true;
                break;
            }
        }

        return hasNonEngravedAffix;
    }

    public GenericItem PreviewResult(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {

        if (!IsCompatible(synapses))
        {
            return null;
        }

        GenericItem newItem = procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);
        // The new quality is the clone's quality as int minus one, so a quality casting to 2
        // becomes the value 1.
        procGenSo.ChangeSynapseItemQuality(newItem, (Quality)((int)newItem.GetQuality() - 1));

        if (((SynapseItem)newItem.GetData()).StoredData.AffixData != null)
        {
            // The pool keeps only visible, non-engraved affixes of the clone. The integer
            // Random.Range excludes its upper bound, so every pool index can be picked and that
            // entry is removed from the list.
            List<AffixData> affixPool = ((SynapseItem)newItem.GetData()).StoredData.AffixData.Where(x => x.displaysInTooltip && !x.engraved).ToList();
            ((SynapseItem)newItem.GetData()).StoredData.AffixData.Remove(affixPool[UnityEngine.Random.Range(0, affixPool.Count)]);
        }

        return newItem;
    }

    public GenericItem Cook(ProceduralGenerationScriptableObject procGenSo, List<SynapseItem> synapses)
    {
        if (!IsCompatible(synapses))
        {
            return null;
        }

        GenericItem newItem = procGenSo.CloneSynapseItemIntoGenericItem(synapses[0]);
        // Cook repeats the preview steps on a fresh clone with a fresh random pick.
        procGenSo.ChangeSynapseItemQuality(newItem, (Quality)((int)newItem.GetQuality() - 1));

        if (((SynapseItem)newItem.GetData()).StoredData.AffixData != null)
        {
            List<AffixData> affixPool = ((SynapseItem)newItem.GetData()).StoredData.AffixData.Where(x => x.displaysInTooltip && !x.engraved).ToList();
            ((SynapseItem)newItem.GetData()).StoredData.AffixData.Remove(affixPool[UnityEngine.Random.Range(0, affixPool.Count)]);
        }

        return newItem;
    }
}

/*
 * Holds override settings for a summon as strings, numbers, attribute dictionaries, and effect and
 * skill lists. Newtonsoft.Json builds instances through the constructor marked JsonConstructor,
 * matching its parameters to the JSON. The parameterless constructor sets defaults for instances
 * made in code. Clone builds a copy through the full constructor with new collection containers,
 * so adding or removing entries in the copy leaves the original's collections as they are.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Mitevel.Transposition;

[System.Serializable]
public class SkillCustomSummonParameters
{
    public string summonEffectId;
    public string summonId;
    public string summonNameOverride;
    public int summonDurationOverride;
    public Dictionary<string, object> summonBaseAttributesOverride;
    public Dictionary<string, int> summonAddAttributes;
    public Dictionary<string, int> summonMultAttributes;
    public string summonSkillNameOverride;
    public int summonSkillApCostOverride;
    public SkillTargetType summonSkillTargetTypeOverride;
    public Condition.eTeam aiTargetTeamConstraintOverride;
    public List<SkillDataSerializableEffect> summonSkillEffectOverride;
    /// <summary>
    /// These two lists start empty from their initializers in every constructor. Neither
    /// constructor nor Clone copies them, so a clone gets fresh empty lists.
    /// </summary>
    public List<SkillDataSerializableEffect> impulseEffectsToRemove = new List<SkillDataSerializableEffect>();
    public List<SkillDataSerializableEffect> impulseEffectsToAdd = new List<SkillDataSerializableEffect>();
    public List<string> summonPassiveEffectsOverride;
    public List<string> summonAutoCastSkillsOnSummoner;

    /// <summary>
    /// Null skill effect, passive and auto-cast lists come back as empty lists, while null base,
    /// add and mult dictionaries stay null.
    /// </summary>
    public SkillCustomSummonParameters Clone()
    {
        List<SkillDataSerializableEffect> clonedSkillEffectOverride = new List<SkillDataSerializableEffect>();
        if (summonSkillEffectOverride != null)
        {
            foreach (var effect in summonSkillEffectOverride)
            {
                // Each effect goes through its own Clone rather than being shared by reference.
                clonedSkillEffectOverride.Add(effect.Clone());
            }
        }

        Dictionary<string, object> clonedBaseAttributesOverride = new Dictionary<string, object>();
        if (summonBaseAttributesOverride != null)
        {
            foreach (var key in summonBaseAttributesOverride.Keys)
            {
                // Only the dictionary is new: the object values are the same references, so a
                // mutable value is shared between the original and the copy.
                clonedBaseAttributesOverride.Add(key, summonBaseAttributesOverride[key]);
            }
        }

        Dictionary<string, int> clonedAddAttributes = new Dictionary<string, int>();
        if (summonAddAttributes != null)
        {
            foreach (var key in summonAddAttributes.Keys)
            {
                // Keys are unique in the source, so Add cannot hit a duplicate. The new dictionary
                // uses the default string comparer, whatever comparer the source used.
                clonedAddAttributes.Add(key, summonAddAttributes[key]);
            }
        }

        Dictionary<string, int> clonedMultAttributes = new Dictionary<string, int>();
        if (summonMultAttributes != null)
        {
            foreach (var key in summonMultAttributes.Keys)
            {
                clonedMultAttributes.Add(key, summonMultAttributes[key]);
            }
        }

        List<string> clonedPassiveEffectsOverride = new List<string>();
        if (summonPassiveEffectsOverride != null)
        {
            foreach (var passive in summonPassiveEffectsOverride)
            {
                // Strings are immutable, so copying the references is enough.
                clonedPassiveEffectsOverride.Add(passive);
            }
        }

        List<string> clonedAutoCastSkillsOnSummoner = new List<string>();
        if (summonAutoCastSkillsOnSummoner != null)
        {
            foreach (var skill in summonAutoCastSkillsOnSummoner)
            {
                clonedAutoCastSkillsOnSummoner.Add(skill);
            }
        }

        return new SkillCustomSummonParameters(
            this.summonEffectId,
            this.summonId,
            this.summonNameOverride,
            this.summonDurationOverride,
            summonBaseAttributesOverride != null ? clonedBaseAttributesOverride : null,
            summonAddAttributes != null ? clonedAddAttributes : null,
            summonMultAttributes != null ? clonedMultAttributes : null,
            this.summonSkillNameOverride,
            this.summonSkillApCostOverride,
            this.summonSkillTargetTypeOverride,
            this.aiTargetTeamConstraintOverride,
            clonedSkillEffectOverride,
            clonedPassiveEffectsOverride,
            clonedAutoCastSkillsOnSummoner
        );
    }
    /// <summary>
    /// Parameter names match the field names, which is how Json.NET maps JSON properties onto them.
    /// The collections are stored as passed, not copied.
    /// </summary>
    [JsonConstructor]
    public SkillCustomSummonParameters(
        string summonEffectId,
        string summonId,
        string summonNameOverride,
        int summonDurationOverride,
        Dictionary<string, object> summonBaseAttributesOverride,
        Dictionary<string, int> summonAddAttributes,
        Dictionary<string, int> summonMultAttributes,
        string summonSkillNameOverride,
        int summonSkillApCostOverride,
        SkillTargetType summonSkillTargetTypeOverride,
        Condition.eTeam aiTargetTeamConstraintOverride,
        List<SkillDataSerializableEffect> summonSkillEffectOverride,
        List<string> summonPassiveEffectsOverride,
        List<string> summonAutoCastSkillsOnSummoner)
    {
        this.summonEffectId = summonEffectId;
        this.summonId = summonId;
        this.summonNameOverride = summonNameOverride;
        this.summonDurationOverride = summonDurationOverride;
        this.summonBaseAttributesOverride = summonBaseAttributesOverride;
        this.summonAddAttributes = summonAddAttributes;
        this.summonMultAttributes = summonMultAttributes;
        this.summonSkillNameOverride = summonSkillNameOverride;
        this.summonSkillApCostOverride = summonSkillApCostOverride;
        this.summonSkillTargetTypeOverride = summonSkillTargetTypeOverride;
        this.aiTargetTeamConstraintOverride = aiTargetTeamConstraintOverride;
        this.summonSkillEffectOverride = summonSkillEffectOverride;
        this.summonPassiveEffectsOverride = summonPassiveEffectsOverride;
        this.summonAutoCastSkillsOnSummoner = summonAutoCastSkillsOnSummoner;
    }

    /// <summary>
    /// Defaults are empty strings, zeros, empty attribute dictionaries and effect list, the enum's
    /// zero value for target type, enemies for the team constraint, and null passive and auto-cast
    /// lists.
    /// </summary>
    public SkillCustomSummonParameters()
    {
        summonEffectId = "";
        summonId = "";
        summonNameOverride = "";
        summonDurationOverride = 0;
        summonBaseAttributesOverride = new Dictionary<string, object>();
        summonAddAttributes = new Dictionary<string, int>();
        summonMultAttributes = new Dictionary<string, int>();
        summonSkillNameOverride = "";
        summonSkillApCostOverride = 0;
        summonSkillTargetTypeOverride = default;
        aiTargetTeamConstraintOverride = Condition.eTeam.enemies;
        summonSkillEffectOverride = new List<SkillDataSerializableEffect>();
        // Unlike the other collections, these two get no list here, so code that reads them must
        // handle null.
        summonPassiveEffectsOverride = null;
        summonAutoCastSkillsOnSummoner = null;
    }
}

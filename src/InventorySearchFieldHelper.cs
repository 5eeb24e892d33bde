/*
 * Matches a typed search word against an item's synapse tags, tier, quality or target type using
 * four keyword tables. Each table is built lazily on its first lookup and kept in a static field
 * for later calls. Comparison is exact string equality, so casing and spacing must match the
 * table. Flag-type values match a table key when all of that key's bits are set.
 */
using System.Collections.Generic;
using Mitevel.Transposition;

public static class InventorySearchFieldHelper {


    private static Dictionary<ItemAffix.SynapseTags, List<string>> _keywordsSynapseTags;
    private static Dictionary<Tier, string> _keywordsTiers;
    private static Dictionary<Quality, string> _keywordsQuality;
    private static Dictionary<EffectTargetType, string> _keywordsTargetType;

    public static bool DoesKeywordMatchSynapseTag(ItemAffix.SynapseTags tag, string expression)
    {
        FillKeywordSynapseTags();

        // For example, a tag holding both the InstantDamage and Dot bits matches "damage", "hit"
        // or "affliction"; only keys whose bits are fully present are searched.
        foreach (ItemAffix.SynapseTags loopTag in _keywordsSynapseTags.Keys)
            if ((tag & loopTag) == loopTag)
                if (_keywordsSynapseTags[loopTag].Contains(expression))
                    return true;
        
        return false;
    }

    public static bool DoesKeywordMatchTier(Tier tier, string expression)
    {
        FillKeywordTiers();

        // A tier missing from the table gives false instead of throwing. The phrase is one above
        // the enum suffix, so T0 matches "tier 1" and T5 matches "tier 6".
        if (!_keywordsTiers.ContainsKey(tier))
            return false;

        return _keywordsTiers[tier] == expression;
    }

    public static bool DoesKeywordMatchQuality(Quality quality, string expression)
    {
        FillKeywordQuality();

        if (!_keywordsQuality.ContainsKey(quality))
            return false;

        return _keywordsQuality[quality] == expression;
    }
    
    public static bool DoesKeywordMatchTargetType(EffectTargetType targetType, string expression, SynapseItem s)
    {
        FillKeywordTargetType();

        // A key qualifies if all its bits are in targetType, or if it is TILE and the synapse's
        // tags equal SummonEffect exactly. Keys containing the CASTER bits are then dropped when
        // the tags include SummonEffect. So a summon-effect synapse never matches "self" through
        // CASTER, and one tagged only SummonEffect matches "tile" even without the TILE bit.
        foreach (EffectTargetType loopTargetType in _keywordsTargetType.Keys)
            if ((targetType & loopTargetType) == loopTargetType || 
                (loopTargetType == EffectTargetType.TILE && s.StoredData.SynapseTags == ItemAffix.SynapseTags.SummonEffect))
                if ((loopTargetType & EffectTargetType.CASTER) != EffectTargetType.CASTER || 
                    (s.StoredData.SynapseTags & ItemAffix.SynapseTags.SummonEffect) != ItemAffix.SynapseTags.SummonEffect)
                    if (_keywordsTargetType[loopTargetType] == expression)
                        return true;
        
        return false;
    }

    private static void FillKeywordSynapseTags()
    {
        // Built once on first use; later calls reuse the same table.
        if (_keywordsSynapseTags != null)
            return;

        // Several tags share words, such as "summon" for all three summon tags and "movement" for
        // Teleport and Dash, so one search word can match different bits.
        _keywordsSynapseTags = new Dictionary<ItemAffix.SynapseTags, List<string>>
        {
            {ItemAffix.SynapseTags.InstantDamage, new List<string> {"damage", "instant", "hit", "hit damage"}},
            {ItemAffix.SynapseTags.Dot, new List<string> {"affliction", "dot", "damage"}},
            {ItemAffix.SynapseTags.Teleport, new List<string> {"movement", "move"}},
            {ItemAffix.SynapseTags.Dash, new List<string> {"movement", "move"}},
            {ItemAffix.SynapseTags.StatBuff, new List<string> {"buff"}},
            {ItemAffix.SynapseTags.StatDebuff, new List<string> {"debuff"}},
            {ItemAffix.SynapseTags.PositiveLasting, new List<string> {"positive"}},
            {ItemAffix.SynapseTags.NegativeLasting, new List<string> {"negative"}},
            {ItemAffix.SynapseTags.SummonAutomaton, new List<string> {"summon"}},
            {ItemAffix.SynapseTags.SummonTotem, new List<string> {"summon"}},
            {ItemAffix.SynapseTags.SummonEffect, new List<string> {"summon"}},
            {ItemAffix.SynapseTags.Targeted, new List<string> {"targeted"}},
            {ItemAffix.SynapseTags.InstantHeal, new List<string> {"heal", "healing"}},
            {ItemAffix.SynapseTags.Hot, new List<string> {"heal", "healing"}}
        };
    }

    private static void FillKeywordTiers()
    {
        if (_keywordsTiers != null)
            return;

        _keywordsTiers = new Dictionary<Tier, string>
        {
            {Tier.T0, "tier 1"},
            {Tier.T1, "tier 2"},
            {Tier.T2, "tier 3"},
            {Tier.T3, "tier 4"},
            {Tier.T4, "tier 5"},
            {Tier.T5, "tier 6"}
        };
    }

    private static void FillKeywordQuality()
    {
        if (_keywordsQuality != null)
            return;

        _keywordsQuality = new Dictionary<Quality, string>
        {
            {Quality.NORMAL, "common"},
            {Quality.UNCOMMON, "uncommon"},
            {Quality.RARE, "rare"},
            {Quality.EPIC, "epic"},
            {Quality.LEGENDARY, "legendary"}
        };
    }
    
    private static void FillKeywordTargetType()
    {
        if (_keywordsTargetType != null)
            return;

        _keywordsTargetType = new Dictionary<EffectTargetType, string>
        {
            {EffectTargetType.CASTER, "self"},
            {EffectTargetType.SELF, "self"},
            {EffectTargetType.TILE, "tile"},
            {EffectTargetType.FOE, "enemies"},
            {EffectTargetType.ALLY, "allies"}
        };
        
    }
}

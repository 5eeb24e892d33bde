/*
 * Holds the game's icon sprites in lists filled in the inspector and answers lookups by id, tier
 * or enum type. Each getter builds a private Dictionary from its list on first use and reuses it
 * afterwards, so a list edited after that first lookup is not seen unless the cache is rebuilt, as
 * Update does for three caches. When a list repeats a key, the first entry wins and later ones are
 * skipped. Looking up a missing key throws KeyNotFoundException, except where a getter falls back
 * to a "Default" entry or another fixed id. The small serializable classes at the end of the file
 * are the list entry types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Icons SO")]
public class IconsScriptableObject : ScriptableObject
{
    /// <summary>
    /// Public name for a default entry; it holds the same text as the private DEFAULT_ICON that the
    /// fallback getters use.
    /// </summary>
    public const string DEFAULT = "Default";
    
    #region Currency
    
    public Sprite _currencyIcon;
    public Sprite _knowledgeShardsIcon;
    
    #endregion

    #region Transposition

    public Sprite transpoMainPathIcon;

    #endregion
    #region Synapse

    public List<SynapseFrames> formSynapseFrames;
    public List<IdToIcon> formSynapseIcons;
    /// <summary>
    /// Caches built from formSynapseFrames and formSynapseIcons by PopulateFormSynapseDicts; Unity
    /// does not serialize Dictionary fields, so these start null after loading and are filled on
    /// the first lookup.
    /// </summary>
    private Dictionary<Tier, Sprite> _formSynapseFramesDict;
    private Dictionary<string, Sprite> _formSynapseTypeIconsDict;
    
    /// <summary>
    /// Key of the fallback entry used by GetEffectIcon, GetTileEffectIcon, GetSkillIcon and
    /// GetEffectSkillIcon.
    /// </summary>
    private const string DEFAULT_ICON = "Default";
    
    public List<SynapseFrames> effectSynapseFrames;
    public List<IdToIcon> effectIcons;
    /// <summary>
    /// Tile effect icons have no fallback of their own: a missing id falls back to the "Default"
    /// entry of effectIcons.
    /// </summary>
    public List<IdToIcon> tileEffectIcons;
    /// <summary>
    /// All three effect caches are created together by PopulateEffectSynapseDicts.
    /// </summary>
    private Dictionary<Tier, Sprite> _effectSynapseFramesDict;
    private Dictionary<string, Sprite> _effectIconsDict;
    private Dictionary<string, Sprite> _tileEffectIconsDict;

    public Sprite efficiencySynapseFrame;
    
    #endregion
    
    #region Ankh Charm

    public List<IdToIcon> ankhIcons;
    private Dictionary<string, Sprite> _ankhIconsDict;
    
    #endregion
    
    #region SimpleItem
    
    public List<IdToIcon> simpleItemIcons;
    private Dictionary<string, Sprite> _simpleItemIconsDict;
    
    #endregion
    
    #region Gear Items

    public List<IdToIcon> gearItemIcons;
    private Dictionary<string, Sprite> _gearItemIconsDict;
    
    public List<IdToIcon> cloakSkinIcons;
    private Dictionary<string, Sprite> _cloakSkinIconsDict;

    #endregion
    
    #region Skills

    public List<IdToIcon> skillIcons;
    /// <summary>
    /// Maps an effect id to an icon id string rather than to a sprite;
    /// DebugPopulateEffectSkillIcons can seed it with effect names.
    /// </summary>
    public List<SkillIdToIconId> effectSkillIcons;
    private Dictionary<string, Sprite> _skillIconsDict;
    private Dictionary<string, string> _effectSkillIconsDict;

    #endregion
    
    #region Entities
    
    public List<IdToIcon> entityTypeIcons;
    private Dictionary<string, Sprite> _entityTypeIconsDict;
    
    #endregion
    
    #region Ponder Map

    public List<RoomTypeIcon> roomTypeIcons;
    private Dictionary<RoomType, Sprite> _roomTypeIconsDict;
    
    #endregion
    
    #region Voyage Panel
    
    public List<ObjectiveTypeIcon> objectiveTypeIcons;
    private Dictionary<TranspositionObjective.ObjectiveType, Sprite> _objectiveTypeIconsDict;

    #endregion

    #region Salon Panel

    public List<GearItemTypeIcon> gearItemTypeIcons;
    
    private Dictionary<GearType, Sprite> _gearItemTypeIconsDict;
    
    #endregion
    
    #region Merchant
    
    public List<IdToIcon> merchantTradeicons;
    private Dictionary<string, Sprite> _merchantTradeiconsDict;

    #endregion
    
    #region OutOfFocus GearMark panel
    
    public List<IdToIcon> outOfFocusMarkIcons;
    private Dictionary<string, Sprite> _outOfFocusMarkIconsDict;
    
    #endregion
    
    #region Entity Portraits
    
    public List<IdToIcon> entityPortraits;
    private Dictionary<string, Sprite> _entityPortraitsDict;

    #endregion
    
    #region Secondary objectives
    
    public List<IdToIcon> secondaryObjectiveRewardIcons;
    private Dictionary<string, Sprite> _secondaryObjectiveRewardIconsDict;

    #endregion
    
    #region Summary screen
    
    public List<IdToIcon> areaIcons;
    private Dictionary<string, Sprite> _areaIconsDict;

    #endregion
    
    #region Effect alignment icons

    public List<IdToIcon> effectAlignmentIcons;
    
    private Dictionary<string, Sprite> _effectAlignmentIconsDict;
    
    #endregion
    
    #region UI misc icons
    
    public List<IdToIcon> uiMiscIcons;
    
    private Dictionary<string, Sprite> _uiMiscIconsDict;

    #endregion
    
    #region Fusion and Alteration recipes

    public List<IdToIcon> fusionRecipeIcons;
    private Dictionary<string, Sprite> _fusionRecipeIconsDict;
    
    public List<IdToIcon> alterationRecipeIcons;
    private Dictionary<string, Sprite> _alterationRecipeIconsDict;

    #endregion
    
    #region Methods

    /// <summary>
    /// Builds both form synapse caches on the first call to either form getter; a tier with no
    /// frame entry throws KeyNotFoundException.
    /// </summary>
    public Sprite GetFormSynapseFrame(Tier tier)
    {
        if (_formSynapseFramesDict == null)
            PopulateFormSynapseDicts();

        return _formSynapseFramesDict[tier];
    }

    public Sprite GetFormSynapseIcon(string iconId)
    {
        if (_formSynapseTypeIconsDict == null)
            PopulateFormSynapseDicts();

        return _formSynapseTypeIconsDict[iconId];
    }
    
    /// <summary>
    /// Replaces both cache fields with new dictionaries, so calling it again discards their
    /// contents and rereads the lists.
    /// </summary>
    private void PopulateFormSynapseDicts()
    {
        _formSynapseFramesDict = new Dictionary<Tier, Sprite>();
        foreach (var item in formSynapseFrames)
        {
            // With duplicate tiers the first sprite in list order is kept; the check stops Add
            // from throwing on the repeat.
            if (!_formSynapseFramesDict.ContainsKey(item.tier))
                _formSynapseFramesDict.Add(item.tier, item.sprite);
        }

        _formSynapseTypeIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in formSynapseIcons)
        {
            if (!_formSynapseTypeIconsDict.ContainsKey(item.id))
                _formSynapseTypeIconsDict.Add(item.id, item.icon);
        }
    }
    
    /// <summary>
    /// Shares PopulateEffectSynapseDicts with the effect icon getters, so the first call to any of
    /// the three builds every effect cache.
    /// </summary>
    public Sprite GetEffectSynapseFrame(Tier tier)
    {
        if (_effectSynapseFramesDict == null)
            PopulateEffectSynapseDicts();
        
        return _effectSynapseFramesDict[tier];
    }
    
    public Sprite GetEffectIcon(string methodName)
    {
        if (_effectIconsDict == null)
            PopulateEffectSynapseDicts();

        // An unknown name returns the "Default" entry, which effectIcons must contain or this
        // lookup throws as well.
        if(!_effectIconsDict.ContainsKey(methodName))
            return _effectIconsDict[DEFAULT_ICON];
        
        return _effectIconsDict[methodName];
    }
    
    public Sprite GetTileEffectIcon(string methodName)
    {
        // Testing the effect icon cache also guards the tile cache, because
        // PopulateEffectSynapseDicts creates both in the same call.
        if (_effectIconsDict == null)
            PopulateEffectSynapseDicts();

        // Example: a method name absent from tileEffectIcons returns the "Default" sprite from
        // effectIcons, not one from the tile list.
        if(!_tileEffectIconsDict.ContainsKey(methodName))
            return _effectIconsDict[DEFAULT_ICON];
        
        return _tileEffectIconsDict[methodName];
    }
    
    private void PopulateEffectSynapseDicts()
    {
        _effectSynapseFramesDict = new Dictionary<Tier, Sprite>();
        foreach (var item in effectSynapseFrames)
        {
            if (!_effectSynapseFramesDict.ContainsKey(item.tier))
                _effectSynapseFramesDict.Add(item.tier, item.sprite);
        }

        _effectIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in effectIcons)
        {
            if (!_effectIconsDict.ContainsKey(item.id))
                _effectIconsDict.Add(item.id, item.icon);
        }
        
        _tileEffectIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in tileEffectIcons)
        {
            if (!_tileEffectIconsDict.ContainsKey(item.id))
                _tileEffectIconsDict.Add(item.id, item.icon);
        }
    }

    /// <summary>
    /// Builds its cache inline on the first call instead of through a Populate helper; an id not in
    /// ankhIcons throws KeyNotFoundException.
    /// </summary>
    public Sprite GetAnkhIcon(string id)
    {
        if (_ankhIconsDict == null)
        {
            _ankhIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in ankhIcons)
            {
                if (!_ankhIconsDict.ContainsKey(item.id))
                    _ankhIconsDict.Add(item.id, item.icon);
            }
        }

        return _ankhIconsDict[id];
    }

    /// <summary>
    /// Same lazy build as GetAnkhIcon over simpleItemIcons, with no fallback for unknown ids.
    /// </summary>
    public Sprite GetSimpleItemIcon(string id)
    {
        if (_simpleItemIconsDict == null)
        {
            _simpleItemIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in simpleItemIcons)
            {
                if (!_simpleItemIconsDict.ContainsKey(item.id))
                    _simpleItemIconsDict.Add(item.id, item.icon);
            }
        }

        return _simpleItemIconsDict[id];
    }

    public Sprite GetGearItemIcon(string id)
    {
        if (_gearItemIconsDict == null)
        {
            _gearItemIconsDict = new Dictionary<string, Sprite>();
            // Where is evaluated lazily, so each item is tested against the dictionary as it
            // stands after the earlier Adds: with two entries sharing an id, the first is added
            // and the second then fails the test, keeping the first.
            foreach (var item in gearItemIcons.Where(idToIcon =>
                         !_gearItemIconsDict.ContainsKey(idToIcon.id)))
            {
                _gearItemIconsDict.Add(item.id, item.icon);
            }
        }

        return _gearItemIconsDict[id];
    }
    
    public Sprite GetCloakSkinIcon(string id)
    {
        if (_cloakSkinIconsDict == null)
        {
            _cloakSkinIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in cloakSkinIcons.Where(idToIcon =>
                         !_cloakSkinIconsDict.ContainsKey(idToIcon.id)))
            {
                _cloakSkinIconsDict.Add(item.id, item.icon);
            }
        }

        // A null or empty id selects the "0-Auto" entry, which cloakSkinIcons must contain; any
        // other id must be present or the lookup throws.
        if (string.IsNullOrEmpty(id))
            return _cloakSkinIconsDict["0-Auto"];

        return _cloakSkinIconsDict[id];
    }

    /// <summary>
    /// Returns the cache object itself, so a caller that changes it also changes what GetSkillIcon
    /// returns.
    /// </summary>
    public Dictionary<string, Sprite> GetSkillIconsDict()
    {
        if (_skillIconsDict == null)
            PopulateSkillIconDict();

        return _skillIconsDict;
    }
    
    /// <summary>
    /// Builds the cache but draws from the skillIcons list directly; Random.Range with int
    /// arguments excludes the upper bound, so every index from 0 to Count - 1 can be picked, and an
    /// id listed twice is twice as likely.
    /// </summary>
    public Sprite GetRandomSkillIcon()
    {
        if (_skillIconsDict == null)
            PopulateSkillIconDict();

        return skillIcons[UnityEngine.Random.Range(0, skillIcons.Count)].icon;
    }

    public Sprite GetSkillIcon(string id)
    {
        if (_skillIconsDict == null)
            PopulateSkillIconDict();

        // A null or empty id and an unknown id both fall back to the "Default" skill icon, which
        // skillIcons must contain.
        if (string.IsNullOrEmpty(id) || !_skillIconsDict.ContainsKey(id))
        {
            return _skillIconsDict[DEFAULT_ICON];
        }

        return _skillIconsDict[id];
    }

    private void PopulateSkillIconDict()
    {
        _skillIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in skillIcons)
        {
            if (!_skillIconsDict.ContainsKey(item.id))
                _skillIconsDict.Add(item.id, item.icon);
        }
    }
    
    /// <summary>
    /// Returns an icon id string, not a sprite: an effectId that has an entry yields that entry's
    /// iconId, while null, empty or unlisted ids yield "Default".
    /// </summary>
    public string GetEffectSkillIcon(string effectId)
    {
        if (_effectSkillIconsDict == null)
            PopulateEffectSkillIconDict();
        
        if (string.IsNullOrEmpty(effectId) || !_effectSkillIconsDict.ContainsKey(effectId))
        {
            effectId = DEFAULT_ICON;
        }
        else
        {
            effectId = _effectSkillIconsDict[effectId];
        }
        
        return effectId;
    }
    
    private void PopulateEffectSkillIconDict()
    {
        _effectSkillIconsDict = new Dictionary<string, string>();
        foreach (var item in effectSkillIcons)
        {
            // Keyed by effectId; the first entry for an effect wins.
            if (!_effectSkillIconsDict.ContainsKey(item.effectId))
                _effectSkillIconsDict.Add(item.effectId, item.iconId);
        }
    }

    public Sprite GetEntityTypeIcon(string id)
    {
        if (_entityTypeIconsDict == null)
        {
            _entityTypeIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in entityTypeIcons)
            {
                if (!_entityTypeIconsDict.ContainsKey(item.id))
                    _entityTypeIconsDict.Add(item.id, item.icon);
            }
        }

        return _entityTypeIconsDict[id];
    }
    
    /// <summary>
    /// Same lazy pattern keyed by RoomType; a room type with no entry throws KeyNotFoundException.
    /// </summary>
    public Sprite GetRoomTypeIcon(RoomType type)
    {
        if (_roomTypeIconsDict == null)
        {
            _roomTypeIconsDict = new Dictionary<RoomType, Sprite>();
            foreach (var item in roomTypeIcons)
            {
                if (!_roomTypeIconsDict.ContainsKey(item.roomType))
                    _roomTypeIconsDict.Add(item.roomType, item.icon);
            }
        }

        return _roomTypeIconsDict[type];
    }
    
    /// <summary>
    /// Keyed by the objective type enum; a type with no entry throws KeyNotFoundException.
    /// </summary>
    public Sprite GetObjectiveTypeIcon(TranspositionObjective.ObjectiveType type)
    {
        if (_objectiveTypeIconsDict == null)
        {
            _objectiveTypeIconsDict = new Dictionary<TranspositionObjective.ObjectiveType, Sprite>();
            foreach (var item in objectiveTypeIcons)
            {
                if (!_objectiveTypeIconsDict.ContainsKey(item.objectiveType))
                    _objectiveTypeIconsDict.Add(item.objectiveType, item.icon);
            }
        }

        return _objectiveTypeIconsDict[type];
    }
    
    /// <summary>
    /// Builds through PopulateGearItemTypeDict on the first call; a gear type with no entry throws.
    /// </summary>
    public Sprite GetGearItemTypeIcon(GearType type)
    {
        if (_gearItemTypeIconsDict == null)
            PopulateGearItemTypeDict();
        
        return _gearItemTypeIconsDict[type];
    }

    private void PopulateGearItemTypeDict()
    {
        _gearItemTypeIconsDict = new Dictionary<GearType, Sprite>();
        foreach (var item in gearItemTypeIcons)
        {
            if (!_gearItemTypeIconsDict.ContainsKey(item.gearType))
                _gearItemTypeIconsDict.Add(item.gearType, item.icon);
        }
    }
    
    /// <summary>
    /// No fallback: the id must be listed in merchantTradeicons.
    /// </summary>
    public Sprite GetMerchantTradeIcon(string id)
    {
        if (_merchantTradeiconsDict == null)
            PopulateMerchantTradeDict();
        
        return _merchantTradeiconsDict[id];
    }

    private void PopulateMerchantTradeDict()
    {
        _merchantTradeiconsDict = new Dictionary<string, Sprite>();
        foreach (var item in merchantTradeicons)
        {
            if (!_merchantTradeiconsDict.ContainsKey(item.id))
                _merchantTradeiconsDict.Add(item.id, item.icon);
        }
    }
    
    public Sprite GetOutOfFocusMarkIcon(string id)
    {
        if (_outOfFocusMarkIconsDict == null)
            PopulateOutOfFocusMarksDict();
        
        return _outOfFocusMarkIconsDict[id];
    }
    
    /// <summary>
    /// ToArray returns a new array of the cached ids, so callers can keep it without holding the
    /// cache; an id repeated in the list appears once.
    /// </summary>
    public string[] GetAllOutOfFocusMarkIconIds()
    {
        if (_outOfFocusMarkIconsDict == null)
            PopulateOutOfFocusMarksDict();
        
        return _outOfFocusMarkIconsDict.Keys.ToArray();
    }

    private void PopulateOutOfFocusMarksDict()
    {
        _outOfFocusMarkIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in outOfFocusMarkIcons)
        {
            if (!_outOfFocusMarkIconsDict.ContainsKey(item.id))
                _outOfFocusMarkIconsDict.Add(item.id, item.icon);
        }
    }
    
    public Sprite GetEntityPortrait(string id)
    {
        if (_entityPortraitsDict == null)
            PopulateEntityPortraitsDict();
        
        return _entityPortraitsDict[id];
    }
    
    /// <summary>
    /// Returns ids, not sprites; pass each one to GetEntityPortrait to get its sprite.
    /// </summary>
    public string[] GetEntityPortraits()
    {
        if (_entityPortraitsDict == null)
            PopulateEntityPortraitsDict();
        
        return _entityPortraitsDict.Keys.ToArray();
    }

    private void PopulateEntityPortraitsDict()
    {
        _entityPortraitsDict = new Dictionary<string, Sprite>();
        foreach (var item in entityPortraits)
        {
            if (!_entityPortraitsDict.ContainsKey(item.id))
                _entityPortraitsDict.Add(item.id, item.icon);
        }
    }
    
    /// <summary>
    /// Maps an item type to a fixed string key of secondaryObjectiveRewardIcons; neuralKey,
    /// currencyItem and every type not listed share the "Random" key, so that entry must exist for
    /// them.
    /// </summary>
    public Sprite GetSecondaryObjectiveRewardIcon(GenericItem.eItemType itemType)
    {
        switch (itemType)
        {
            case GenericItem.eItemType.synapse:
                return GetSecondaryObjectiveRewardIcon("Synapses");
            case GenericItem.eItemType.gear:
                return GetSecondaryObjectiveRewardIcon("Gear");
            case GenericItem.eItemType.ankh:
                return GetSecondaryObjectiveRewardIcon("Ankhs");
            case GenericItem.eItemType.ponderShard:
                return GetSecondaryObjectiveRewardIcon("Ponder shards");
            case GenericItem.eItemType.neuralKey:
                return GetSecondaryObjectiveRewardIcon("Random");
            case GenericItem.eItemType.fusionCatalyst:
                return GetSecondaryObjectiveRewardIcon("Catalysts");
            case GenericItem.eItemType.currencyItem:
                return GetSecondaryObjectiveRewardIcon("Random");
            default:
                return GetSecondaryObjectiveRewardIcon("Random");
        }
    }

    /// <summary>
    /// String overload used by the enum overload above; it has no fallback, so each key passed must
    /// be in the list.
    /// </summary>
    public Sprite GetSecondaryObjectiveRewardIcon(string id)
    {
        if (_secondaryObjectiveRewardIconsDict == null)
            PopulateSecondaryObjectiveRewardIconsDict();
        
        return _secondaryObjectiveRewardIconsDict[id];
    }
    
    private void PopulateSecondaryObjectiveRewardIconsDict()
    {
        _secondaryObjectiveRewardIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in secondaryObjectiveRewardIcons)
        {
            if (!_secondaryObjectiveRewardIconsDict.ContainsKey(item.id))
                _secondaryObjectiveRewardIconsDict.Add(item.id, item.icon);
        }
    }

    public Sprite GetAreaIcon(string id)
    {
        if (_areaIconsDict == null)
            PopulateAreaIconsDict();
        
        return _areaIconsDict[id];
    }
    
    /// <summary>
    /// Key list for the area cache; like the other key getters it builds the cache first if it is
    /// still null.
    /// </summary>
    public string[] GetAreaIcons()
    {
        if (_areaIconsDict == null)
            PopulateAreaIconsDict();

        return _areaIconsDict.Keys.ToArray();
    }

    private void PopulateAreaIconsDict()
    {
        _areaIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in areaIcons)
        {
            if (!_areaIconsDict.ContainsKey(item.id))
                _areaIconsDict.Add(item.id, item.icon);
        }
    }

    /// <summary>
    /// Uses the same lazily evaluated Where filter as GetGearItemIcon, so the first entry for a
    /// repeated id is the one kept.
    /// </summary>
    public Sprite GetEffectAlignmentIcon(string id)
    {
        if (_effectAlignmentIconsDict == null)
        {
            _effectAlignmentIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in effectAlignmentIcons.Where(idToIcon =>
                         !_effectAlignmentIconsDict.ContainsKey(idToIcon.id)))
            {
                _effectAlignmentIconsDict.Add(item.id, item.icon);
            }
        }

        return _effectAlignmentIconsDict[id];
    }
    
    /// <summary>
    /// Same lazy build and filter as GetEffectAlignmentIcon, over uiMiscIcons, with no fallback for
    /// unknown ids.
    /// </summary>
    public Sprite GetUiMiscIcon(string id)
    {
        if (_uiMiscIconsDict == null)
        {
            _uiMiscIconsDict = new Dictionary<string, Sprite>();
            foreach (var item in uiMiscIcons.Where(idToIcon =>
                         !_uiMiscIconsDict.ContainsKey(idToIcon.id)))
            {
                _uiMiscIconsDict.Add(item.id, item.icon);
            }
        }

        return _uiMiscIconsDict[id];
    }
    
    /// <summary>
    /// Fusion and alteration recipes each have their own cache and key list; neither falls back on
    /// an unknown id.
    /// </summary>
    public Sprite GetFusionRecipeIcon(string id)
    {
        if (_fusionRecipeIconsDict == null)
            PopulateFusionRecipeIconsDict();
        
        return _fusionRecipeIconsDict[id];
    }
    
    public string[] GetFusionRecipeIcons()
    {
        if (_fusionRecipeIconsDict == null)
            PopulateFusionRecipeIconsDict();
        
        return _fusionRecipeIconsDict.Keys.ToArray();
    }

    private void PopulateFusionRecipeIconsDict()
    {
        _fusionRecipeIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in fusionRecipeIcons)
        {
            if (!_fusionRecipeIconsDict.ContainsKey(item.id))
                _fusionRecipeIconsDict.Add(item.id, item.icon);
        }
    }
    
    public Sprite GetAlterationRecipeIcon(string id)
    {
        if (_alterationRecipeIconsDict == null)
            PopulateAlterationRecipeIconsDict();
        
        return _alterationRecipeIconsDict[id];
    }
    
    public string[] GetAlterationRecipeIcons()
    {
        if (_alterationRecipeIconsDict == null)
            PopulateAlterationRecipeIconsDict();
        
        return _alterationRecipeIconsDict.Keys.ToArray();
    }

    private void PopulateAlterationRecipeIconsDict()
    {
        _alterationRecipeIconsDict = new Dictionary<string, Sprite>();
        foreach (var item in alterationRecipeIcons)
        {
            if (!_alterationRecipeIconsDict.ContainsKey(item.id))
                _alterationRecipeIconsDict.Add(item.id, item.icon);
        }
    }
    #endregion
    #region Editor only

    /// <summary>
    /// Rebuilds the portrait, out-of-focus mark and area caches from their lists whether or not
    /// they exist, so edits made to those lists after the first lookup become visible; all other
    /// caches are left as they are.
    /// </summary>
    public void Update()
    {
        PopulateEntityPortraitsDict();
        PopulateOutOfFocusMarksDict();
        PopulateAreaIconsDict();
    }
    
    /// <summary>
    /// Adds an effectSkillIcons entry for each listed effect name not already present, matched by
    /// exact string; existing entries and their icon ids are kept.
    /// </summary>
    public void DebugPopulateEffectSkillIcons()
    {
        var methods = new[]
        {
            "Instant damage pain",
            "Instant damage pain aoe",
            "Instant damage pain melee",
            "Instant damage fear",
            "Instant damage fear aoe",
            "Instant damage fear melee",
            "Instant damage grief",
            "Instant damage grief aoe",
            "Instant damage grief melee",
            "Instant heal",
            "Instant lifesteal",
            "Teleport",
            "Stun",
            "Silence",
            "Disarm",
            "Root",
            "Numb",
            "Daze",
            "Shield",
            "Damage up",
            "Damage down",
            "Damage reduction up",
            "Damage reduction down",
            "Healing up",
            "Healing down",
            "DoT up",
            "DoT down",
            "DoT res up",
            "DoT res down",
            "Poison",
            "Decontaminate",
            "Fortify",
            "Recuperate",
            "Therapy",
            "Regen",
            "Mspd up",
            "Mspd down",
            "Double next move",
            "Reduce cds",
            "Ghost",
            "Bleed",
            "Fracture",
            "Berzerk",
            "Trance",
            "Avatar",
            "Apotheosis",
            "Shelter",
            "Shed skin",
            "Push",
            "Pull",
            "Toxic",
            "Dash",
            "Restore ap cost plus",
            "All in",
            "Rhytmic",
            "Barrier",
            "Thorned"
        };

        // Creates the list when it is null so that Find and Add below have a target.
        if (effectSkillIcons == null) effectSkillIcons = new List<SkillIdToIconId>();

        foreach (var methodName in methods)
        {
            var effect = effectSkillIcons.Find(x => x.effectId == methodName);
            if (effect == null)
            {
                // New entries get only an effectId, so their iconId stays null until set; nothing
                // here resets _effectSkillIconsDict, so a cache that was already built does not
                // see them.
                var newEffect = new SkillIdToIconId();
                newEffect.effectId = methodName;
                effectSkillIcons.Add(newEffect);
            }
        }
    }

    #endregion
}

/// <summary>
/// Pairs a tier with its frame sprite; entry type of formSynapseFrames and effectSynapseFrames.
/// </summary>
[Serializable]
public class SynapseFrames
{
    public Tier tier;
    public Sprite sprite;
}

[Serializable]
public class FormSynapseTypeIcons
{
    public AoeTargetingType type;
    public Sprite sprite;
}

/// <summary>
/// Generic id-to-sprite entry behind most icon lists; id is the cache key and is matched exactly,
/// including case.
/// </summary>
[Serializable]
public class IdToIcon
{
    public string id;
    public Sprite icon;
}

/// <summary>
/// Entry of effectSkillIcons: an effect id mapped to an icon id string.
/// </summary>
[Serializable]
public class SkillIdToIconId
{
    public string effectId;
    public string iconId;
}

[Serializable]
public class SkillFrameIcon
{
    public string id;
    public ItemAffix.SkillIconTags tags;
    public Sprite icon;
}

[Serializable]
public class GearItemTypeIcon
{
    public GearType gearType;
    public Sprite icon;
}

[Serializable]
public class RoomTypeIcon
{
    public RoomType roomType;
    public Sprite icon;
}

[Serializable]
public class ObjectiveTypeIcon
{
    public TranspositionObjective.ObjectiveType objectiveType;
    public Sprite icon;
}

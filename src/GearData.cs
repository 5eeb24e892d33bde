/*
 * Holds one gear template as loaded from game data, and the Gear constructor that takes a GearData
 * copies these values into a runtime gear. Clone produces a separate copy, the JSON constructor
 * stores each value as given, and the parameterless constructor supplies defaults for a blank
 * glove template.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Mitevel.Transposition;

/// <summary>
/// Game data for a gear
/// </summary>
public class GearData : IGameData, IItemizable
{
    /// <summary>
    /// Gear reads the glove fields below only when this is GearType.Gloves.
    /// </summary>
    public GearType type;
    public bool canDrop;
    public bool needSkillReforging;
    public GearTags tags;
    public Quality maximumQuality;
    public bool onlyDropsInItsOwnTier;
    public string gloveAreaOfEffect;
    /// <summary>
    /// An effect id, resolved through GameDataDatabase.GetEffectInstance when a Gear is built from
    /// this data.
    /// </summary>
    public string gloveAutoAttackEffect;
    public int gloveAutoAttackApCost;
    /// <summary>
    /// Gear treats zero or a negative value here as 1.
    /// </summary>
    public int gloveAutoAttackRange;
    public SkillTargetType glovesAutoAttackTargetType;
    public string gloveAutoAttackIconId;
    public List<string> mainAffixIds;
    public string cloakSkinId;

    public string Id { get; set; }
    public string BaseId { get; set; }
    public Tier Tier { get; set; }
    public float Rarity { get; set; }
    public Quality Quality { get; set; }
    public int Value { get; set; }

    public string IconId { get; set; }

    /// <summary>
    /// Return a deep copy of this object
    /// </summary>
    public IGameData Clone()
    {
        // Copies every field and property one at a time, so a field added to this class must also
        // be added here or clones will lack it.
        GearData cloned = new GearData();

        cloned.Id = Id;
        cloned.BaseId = BaseId;
        cloned.type = type;
        cloned.Tier = Tier;
        cloned.Rarity = Rarity;
        cloned.Quality = Quality;
        cloned.Value = Value;
        cloned.IconId = IconId;
        cloned.canDrop = canDrop;
        cloned.tags = tags;
        cloned.maximumQuality = maximumQuality;
        cloned.onlyDropsInItsOwnTier = onlyDropsInItsOwnTier;
        cloned.gloveAreaOfEffect = gloveAreaOfEffect;
        cloned.gloveAutoAttackEffect = gloveAutoAttackEffect;
        cloned.gloveAutoAttackApCost = gloveAutoAttackApCost;
        cloned.gloveAutoAttackRange = gloveAutoAttackRange;
        cloned.glovesAutoAttackTargetType = glovesAutoAttackTargetType;
        cloned.gloveAutoAttackIconId = gloveAutoAttackIconId;
        cloned.needSkillReforging = needSkillReforging;
        // The clone always gets a new id list. A null source yields an empty list rather than
        // null, so the clone never shares the source's list.
        cloned.mainAffixIds = new List<string>();

        if (mainAffixIds is not null)
        {
            // Add each string to the cloned list
            foreach (var mId in mainAffixIds)
            {
                cloned.mainAffixIds.Add(mId);
            }
        }

        cloned.cloakSkinId = cloakSkinId;
        return cloned;
    }

    /// <summary>
    /// Stores mainAffixIds by reference, so it may be null or shared with the caller until cloned.
    /// </summary>
    [JsonConstructor]
    public GearData(string id, string baseId, GearType type, Tier tier, Quality quality, float rarity, bool canDrop,
        GearTags tags, Quality maximumQuality, bool onlyDropsInItsOwnTier, string iconId, int value,
        string gloveAreaOfEffect, string gloveAutoAttackEffect, int gloveAutoAttackApCost, int gloveAutoAttackRange,
        SkillTargetType glovesAutoAttackTargetType, string gloveAutoAttackIconId, List<string> mainAffixIds,
        string cloakSkinId, bool needSkillReforging)
    {
        Id = id;
        BaseId = baseId;
        this.type = type;
        Tier = tier;
        Quality = quality;
        Rarity = rarity;
        Value = value;
        IconId = iconId;
        this.canDrop = canDrop;
        this.tags = tags;
        this.maximumQuality = maximumQuality;
        this.onlyDropsInItsOwnTier = onlyDropsInItsOwnTier;
        this.gloveAreaOfEffect = gloveAreaOfEffect;
        this.gloveAutoAttackEffect = gloveAutoAttackEffect;
        this.gloveAutoAttackApCost = gloveAutoAttackApCost;
        this.gloveAutoAttackRange = gloveAutoAttackRange;
        this.glovesAutoAttackTargetType = glovesAutoAttackTargetType;
        this.gloveAutoAttackIconId = gloveAutoAttackIconId;
        this.mainAffixIds = mainAffixIds;
        this.cloakSkinId = cloakSkinId;
        this.needSkillReforging = needSkillReforging;
    }

    /// Default parameterless constructor
    public GearData()
    {
        // The defaults describe a droppable glove template of NORMAL quality at tier T0, with no
        // tags and an auto-attack range of 1. That range matches the minimum Gear enforces for
        // glove range.
        Id = "";
        BaseId = "";
        type = GearType.Gloves;
        Tier = Tier.T0;
        Quality = Quality.NORMAL;
        Rarity = 0;
        Value = 0;
        IconId = "";
        canDrop = true;
        tags = 0;
        maximumQuality = Quality.NORMAL;
        onlyDropsInItsOwnTier = false;
        gloveAreaOfEffect = "1x1";
        gloveAutoAttackEffect = "";
        gloveAutoAttackApCost = 0;
        gloveAutoAttackRange = 1;
        glovesAutoAttackTargetType = SkillTargetType.FOE;
        gloveAutoAttackIconId = "";
        mainAffixIds = new List<string>();
        cloakSkinId = "1-Base";
        needSkillReforging = false;
    }
}

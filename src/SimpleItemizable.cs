/*
 * Holds the data of a simple item: id, icon, type, tier, rarity, quality, value and whether it can
 * drop. The display name and description are not stored; each read looks them up from localization
 * keys built from the Id. Named constants give fixed Id strings for specific items. Cloning copies
 * the eight stored values through the full constructor.
 */
using Mitevel.Patterns;

public class SimpleItemizable : IGameData, IItemizable
{
    public string Id { get; set; }
    /// <summary>
    /// Built fresh on every read, so the Id "Knowledge shard" looks up the key "itemName_Knowledge
    /// shard" in the current language.
    /// </summary>
    public string Name => Singleton<LocUtility>.Instance.GetLocStringText($"itemName_{Id}");
    public string IconId { get; set; }

    /// <summary>
    /// Uses the same Id-based pattern as Name, with the "itemDesc_" prefix.
    /// </summary>
    public string Description => Singleton<LocUtility>.Instance.GetLocStringText($"itemDesc_{Id}");
    public GenericItem.eItemType Type { get; set; }
    public Tier Tier { get; set; }
    public float Rarity { get; set; }
    public Quality Quality { get; set; }
    public bool CanDrop { get; set; }

    #region ValuesAccordingToItemData

    public int Value { get; set; }

    #endregion

    /// <summary>
    /// Fixed Id strings for specific items, in the same form as Id; the ANKH series runs from 1 to
    /// 4 and the CATALYST series from 1 to 6.
    /// </summary>
    public const string KNOWLEDGE_SHARDS_ID = "Knowledge shard";

    public const string ANKH_1 = "Dull Ankh";
    public const string ANKH_2 = "Refined Ankh";
    public const string ANKH_3 = "Shifting Ankh";
    public const string ANKH_4 = "H-Ankh";
    
    public const string CATALYST_1 = "Still catalyst";
    public const string CATALYST_2 = "Silent catalyst";
    public const string CATALYST_3 = "Whispering catalyst";
    public const string CATALYST_4 = "Echoing catalyst";
    public const string CATALYST_5 = "Roaring catalyst";
    public const string CATALYST_6 = "Deafening catalyst";

    public const string EVIDENCE_FIRST_HAUNTED = "evidence_haunted_firstHaunted";
    public const string EVIDENCE_SILENT_RAVEN = "evidence_silence_silentRaven";
    public const string EVIDENCE_SILENT_WORM = "evidence_silence_silentWorm";
    public const string EVIDENCE_SILENT_SPIDER = "evidence_silence_silentSpider";
    public const string EVIDENCE_SILENT_THREE = "evidence_silence_silentThree";

    public IGameData Clone()
    {
        // Name and Description are derived from Id, so these eight values are all the state a copy
        // needs.
        return new SimpleItemizable(Id, IconId, Type, Tier, Rarity, Quality, Value, CanDrop);
    }

    #region Constructors

    [Newtonsoft.Json.JsonConstructor]
    public SimpleItemizable(
        string id, 
        string iconId, 
        GenericItem.eItemType type, 
        Tier tier, 
        float rarity, 
        Quality quality, 
        int value, 
        bool canDrop
    ) {
        // Newtonsoft uses this constructor on deserialization, matching JSON keys to the parameter
        // names.
        Id = id;
        IconId = iconId;
        Type = type;
        Tier = tier;
        Rarity = rarity;
        Quality = quality;
        Value = value;
        CanDrop = canDrop;
    }
    
    /// <summary>
    /// Quality is not set here, so it keeps the default value of its enum.
    /// </summary>
    public SimpleItemizable()
    {
        Id = "";
        IconId = "";
        Type = GenericItem.eItemType.currencyItem;
        Tier = Tier.T0;
        Rarity = 0;
        Value = 0;
        CanDrop = true;
    }
    #endregion
}

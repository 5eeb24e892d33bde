/*
 * Holds the fixed setup of one map area: display names and icon, the biomes its transpositions
 * accept, what is needed to unlock travel, weighted objective rolls, data for each reputation
 * level, default shop items, and links to and from other areas keyed by area id. The parameterless
 * constructor builds a blank area with a fresh GUID id and one entry for each of five reputation
 * levels. The JSON constructor stores every argument as given. Clone rebuilds the reputation, link
 * and shop collections with each entry cloned. GetReputationLevel turns a reputation score into a
 * level using the thresholds in ReputationLevelData.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Mitevel.Transposition;

[Serializable]
public class Area : IGameData
{
	public string Id { get; set; }
    public string Name { get; set; }
    public string Subname { get; set; }
    public string IconId { get; set; }
    public Biome CompatibleTranspositionBiomes { get; set; }
    public ReputationLevel TravelUnlockReputationLevel { get; set; }
    public List<string> TravelUnlockRequiredEvents { get; set; }
    public RollWeights<TranspositionObjective.ObjectiveType> MapObjectiveRollWeights { get; set; }
	public Dictionary<ReputationLevel, ReputationLevelData> ReputationLevelData { get; set; }
    public List<ShopItemGenerationData> ShopDefaultItems { get; set; }

    // Area links
    public Dictionary<string, AreaLink> OutgoingAreaLinks { get; set; }
    public Dictionary<string, AreaLink> IncomingAreaLinks { get; set; }

    // Map UI properties
    public const string TRAVEL_MAINTEANCE = "Maintenance";

    public float xPos;
    public float yPos;

    #region Constructors
    public IGameData Clone()
    {
        // A null ReputationLevelData gives the copy an empty dictionary rather than null, so a
        // clone is not always identical to its source.
        Dictionary<ReputationLevel, ReputationLevelData> newDicoRepData = new Dictionary<ReputationLevel, ReputationLevelData>();
        if(ReputationLevelData != null)
        {
            foreach(ReputationLevel repLevel in ReputationLevelData.Keys)
                newDicoRepData.Add(repLevel, ReputationLevelData[repLevel].Clone());
        }


        Dictionary<string, AreaLink> newAreaLinks = new Dictionary<string, AreaLink>();
        // Both link dictionaries are enumerated without a null check, so they must be set before
        // Clone is called.
        foreach(string areaId in OutgoingAreaLinks.Keys)
            newAreaLinks.Add(areaId, OutgoingAreaLinks[areaId].Clone());

        Dictionary<string, AreaLink> newIncomingLinks = new Dictionary<string, AreaLink>();
        foreach(string areaId in IncomingAreaLinks.Keys)
            newIncomingLinks.Add(areaId, IncomingAreaLinks[areaId].Clone());

        // Default items clone
        List<ShopItemGenerationData> newDefaultShopItems = new List<ShopItemGenerationData>();
        if(ShopDefaultItems != null)
        {
            foreach(ShopItemGenerationData itemData in ShopDefaultItems)
                newDefaultShopItems.Add(itemData.Clone());
        }
        
        // TravelUnlockRequiredEvents and MapObjectiveRollWeights are passed as the same
        // references, so the clone and the source share those objects; only the collections
        // rebuilt above are independent.
        return new Area(Id, Name, Subname, IconId, CompatibleTranspositionBiomes, TravelUnlockReputationLevel,
        TravelUnlockRequiredEvents, MapObjectiveRollWeights, newDicoRepData, newDefaultShopItems, newAreaLinks, newIncomingLinks, xPos, yPos);
    }

    [JsonConstructor]
    public Area(
        string id, string name, string subname, string iconId, Biome compatibleTranspositionBiomes, ReputationLevel travelUnlockReputationLevel,
        List<string> travelUnlockRequiredEvents, RollWeights<TranspositionObjective.ObjectiveType> mapObjectiveRollWeights, 
        Dictionary<ReputationLevel, ReputationLevelData> reputationLevelData,
        List<ShopItemGenerationData> shopDefaultItems,
        Dictionary<string, AreaLink> outgoingAreaLinks, Dictionary<string, AreaLink> incomingAreaLinks,
        float xPos, float yPos
    )
    {
        Id = id;
        Name = name;
        Subname = subname;
        IconId = iconId;
        CompatibleTranspositionBiomes = compatibleTranspositionBiomes;
        TravelUnlockReputationLevel = travelUnlockReputationLevel;
        TravelUnlockRequiredEvents = travelUnlockRequiredEvents;
        MapObjectiveRollWeights = mapObjectiveRollWeights;
        ReputationLevelData = reputationLevelData;
        ShopDefaultItems = shopDefaultItems;
        OutgoingAreaLinks = outgoingAreaLinks;
        IncomingAreaLinks = incomingAreaLinks;
        this.xPos = xPos;
        this.yPos = yPos;
    }

    public Area()
    {
        Id = Guid.NewGuid().ToString();
        Name = "";
        Subname = "";
        IconId = "";
        // Biome values are combined with bitwise OR, so a default area accepts both biomes.
        CompatibleTranspositionBiomes = Biome.DesolateNightmares | Biome.TwistedDream;
        TravelUnlockReputationLevel = ReputationLevel.tolerated;
        TravelUnlockRequiredEvents = null;
        MapObjectiveRollWeights = new RollWeights<TranspositionObjective.ObjectiveType>();
        // GetReputationLevel looks up every level from 0 to renowned by casting integers, so this
        // dictionary must hold a key for each of them or that lookup throws.
        ReputationLevelData = new Dictionary<ReputationLevel, ReputationLevelData>()
        {
            {ReputationLevel.unwelcome, new ReputationLevelData()},
            {ReputationLevel.tolerated, new ReputationLevelData()},
            {ReputationLevel.trusted, new ReputationLevelData()},
            {ReputationLevel.esteemed, new ReputationLevelData()},
            {ReputationLevel.renowned, new ReputationLevelData()}
        };
        ShopDefaultItems = new List<ShopItemGenerationData>();
        OutgoingAreaLinks = new Dictionary<string, AreaLink>();
        IncomingAreaLinks = new Dictionary<string, AreaLink>();
        xPos = 0;
        yPos = 0;
    }
    #endregion

    /// <summary>
    /// Walks the levels in ascending numeric order and keeps the last one whose threshold does not
    /// exceed rep, returning as soon as a threshold is higher. For example, with thresholds 0, 100
    /// and 200 for the first three levels and rep 150, the first two pass, 200 &gt; 150 stops the
    /// loop, and the second level is returned. If the first threshold is already above rep,
    /// unwelcome is returned. Thresholds are expected to rise with the level.
    /// </summary>
    public static ReputationLevel GetReputationLevel(Area area, int rep)
    {
        ReputationLevel replevel = ReputationLevel.unwelcome;
        for (int i = 0; i <= (int)ReputationLevel.renowned; i++)
        {
            if (area.ReputationLevelData[(ReputationLevel)i].reputationThreshold > rep)
            {
                return replevel;
            }
            replevel = (ReputationLevel)i;
        }
        return replevel;
    }

	public ReputationLevelData GetReputationLevelData(ReputationLevel reputationlevel)
	{
		// Values at or past count are clamped to renowned. Other values are looked up directly, so
		// a level with no key throws KeyNotFoundException.
		if ((int)reputationlevel >= (int)ReputationLevel.count)
		{
			reputationlevel = ReputationLevel.renowned;
		}
		return ReputationLevelData[reputationlevel];
	}
}

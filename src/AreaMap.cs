/*
 * Groups areas by id together with the starting area's id and a Hash string. Clone copies each
 * area through Area.Clone and keeps the same Id, StartingAreaId and Hash.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class AreaMap : IGameData
{
	public string Id { get; set; }
    [JsonIgnore] public const int MAX_REPUTATION = 500;
    public Dictionary<string, Area> Areas { get; set; }
    public string StartingAreaId { get; set; }
    public string Hash { get; private set; }

	public IGameData Clone()
    {
        Dictionary<string, Area> newAreas = new Dictionary<string, Area>();
        foreach(string areaId in Areas.Keys)
            newAreas.Add(areaId, (Area)Areas[areaId].Clone());

        return new AreaMap(Id, newAreas, StartingAreaId, Hash);
    }

    /// <summary>
    /// The hash is a new random GUID each time and is not computed from the contents, so building
    /// it twice on identical data gives two different values.
    /// </summary>
    public void BuildHash()
    {
        Hash = Guid.NewGuid().ToString();
    }

    #region Constructors

    [JsonConstructor]
    public AreaMap(string id, Dictionary<string, Area> areas, string startingAreaId, string hash)
    {
        Id = id;
        Areas = areas;
        StartingAreaId = startingAreaId;
        Hash = hash;
    }
        public AreaMap()
        {
            Id = "";
            Areas = new Dictionary<string, Area>();
            StartingAreaId = "";
            Hash = "";
        }
    #endregion
}

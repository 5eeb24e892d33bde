using System;
using System.Collections.Generic;

namespace Mitevel.Transposition.MapEditor
{
    /// <summary>
    /// A premade map (Map_database.json): its rooms by index, the room indices of each floor, and
    /// the biome, difficulty, corruption and objective the map is played with. MapGenerationManager
    /// turns it into a MindMap.
    /// </summary>
    [Serializable]
    public class MindMapData : IGameData
    {
        public string Id { get; set; }
        public string mapDescription;
        public bool doesShowInPrototypeMenu;
        public Biome biome;
        public int difficulty;
        public int corruptionLevel;
        public int floorCount;
        public List<List<int>> roomsPerFloor;
        public Dictionary<int, MindMapRoomData> rooms;
        public MapObjective mapObjective;

        public MindMapData()
        {
            Id = "";
            mapDescription = "";
            roomsPerFloor = new List<List<int>>();
            rooms = new Dictionary<int, MindMapRoomData>();
            mapObjective = new MapObjective();
        }

        /// <summary>
        /// The copy has its own rooms and objective, since the map generation writes into the
        /// objective's memory count.
        /// </summary>
        public IGameData Clone()
        {
            MindMapData clone = (MindMapData)MemberwiseClone();
            clone.roomsPerFloor = new List<List<int>>();
            foreach (List<int> floor in roomsPerFloor)
            {
                clone.roomsPerFloor.Add(new List<int>(floor));
            }
            clone.rooms = new Dictionary<int, MindMapRoomData>();
            foreach (var pair in rooms)
            {
                clone.rooms.Add(pair.Key, pair.Value.Clone());
            }
            clone.mapObjective = mapObjective?.Clone();
            return clone;
        }
    }
}

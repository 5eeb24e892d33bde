using System;
using System.Collections.Generic;
using Mitevel.Basics;

namespace Mitevel.Transposition.MapEditor
{
    /// <summary>
    /// One room of a premade map: the room layout it uses, its type, what stands on its tiles,
    /// its affixes and reinforcements, and its exits (an Exits flag value to the index of the
    /// room it leads to).
    /// </summary>
    [Serializable]
    public class MindMapRoomData
    {
        public string layoutId;
        public RoomType roomType;
        public Dictionary<Position2D, MinimalRoomTileData> tileData;
        public List<MinimalRoomAffixData> roomAffixes;
        public List<MinimalRoomEntityData> reinforcementEntities;
        public Dictionary<int, int> exits;
        public List<Position2D> forbiddenTileRaisingPositions;
        public List<string> neuralPulseOverrideIds;

        public MindMapRoomData()
        {
            layoutId = "";
            tileData = new Dictionary<Position2D, MinimalRoomTileData>();
            reinforcementEntities = new List<MinimalRoomEntityData>();
            exits = new Dictionary<int, int>();
        }

        public MindMapRoomData Clone()
        {
            MindMapRoomData clone = (MindMapRoomData)MemberwiseClone();
            if (tileData != null)
            {
                clone.tileData = new Dictionary<Position2D, MinimalRoomTileData>();
                foreach (var pair in tileData)
                {
                    clone.tileData.Add(pair.Key, pair.Value?.Clone());
                }
            }
            clone.roomAffixes = roomAffixes != null ? new List<MinimalRoomAffixData>(roomAffixes) : null;
            clone.reinforcementEntities = reinforcementEntities != null ? new List<MinimalRoomEntityData>(reinforcementEntities) : null;
            clone.exits = exits != null ? new Dictionary<int, int>(exits) : null;
            clone.forbiddenTileRaisingPositions = forbiddenTileRaisingPositions != null ? new List<Position2D>(forbiddenTileRaisingPositions) : null;
            clone.neuralPulseOverrideIds = neuralPulseOverrideIds != null ? new List<string>(neuralPulseOverrideIds) : null;
            return clone;
        }
    }
}

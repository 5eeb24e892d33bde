/*
 * Holds a generated map: its rooms in a list, the index of the starting room, and tier, biome,
 * floor and corruption values that are fixed at construction.
 */
using System.Collections.Generic;

public class MindMap
{
    public const int MAX_TRANSPO_DEPTH = 3;
    
    private List<MapRoom> _rooms;

    public int StartRoomIndex { get; private set; }
    public int FinalFloor { get; private set; }
    public Tier MapTier { get; private set; }
    public Biome MapBiome { get; private set; }
    public int CorruptionLevel { get; private set; }
    
    public MindMap(List<MapRoom> rooms, int startRoomIndex, int finalFloor, Tier mapTier, Biome mapBiome, int corruptionLevel)
    {
        _rooms = rooms;
        StartRoomIndex = startRoomIndex;
        FinalFloor = finalFloor;
        MapTier = mapTier;
        MapBiome = mapBiome;
        CorruptionLevel = corruptionLevel;
    }

    /// <summary>
    /// Returns the internal list itself, so changes made through it change this map.
    /// </summary>
    public List<MapRoom> GetRooms()
    {
        return _rooms;
    }

    public MapRoom GetRoom(int index)
    {
        if (index < 0 || index >= _rooms.Count)
        {
            return null;
        }
        return _rooms[index];
    }

    /// <summary>
    /// Unlike GetRoom, this has no range check: an out-of-range StartRoomIndex throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public MapRoom GetStartRoom()
    {
        return _rooms[StartRoomIndex];
    }
}

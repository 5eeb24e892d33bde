/*
 * Records what map generation has placed so far, per floor: encounter group ids and room ids
 * grouped by room type, the distinct room types rolled, and room events. Floor-indexed lists grow
 * on demand, so any non-negative floor can be written without setup first. The per-type containers
 * create their dictionaries lazily on the first add.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class MapGenerationStatus
{
    public bool hasMerchantBeenGenerated = false;
    public bool hasTravellerBeenGenerated = false;
    public int currentAvgDifficultyScore;
    public int totalDifficultyScore = 0;
    public int combatEncounters = 0;
    public List<RoomType> rolledRoomTypes;
    public List<MapGenStatusRoomInfoPerType> floorRoomInfoPerType;
    public Dictionary<int, List<ExploreRoomEvent>> roomEventsPerFloor;

    public void AddFloorEncounter(int floor, RoomType roomType, string groupId)
    {
        // Pads with empty entries until the floor index exists. With Count 1 and floor 2, two
        // entries are added, giving Count 3. A negative floor skips the loop and the indexer then
        // throws.
        while (floor >= floorRoomInfoPerType.Count)
        {
            floorRoomInfoPerType.Add(new MapGenStatusRoomInfoPerType());
        }
        floorRoomInfoPerType[floor].AddTypeEncounter(roomType, groupId);
    }

    public void AddFloorRoomId(int floor, RoomType roomType, string roomId)
    {
        while (floor >= floorRoomInfoPerType.Count)
        {
            floorRoomInfoPerType.Add(new MapGenStatusRoomInfoPerType());
        }
        floorRoomInfoPerType[floor].AddTypeRoomId(roomType, roomId);
        // Keeps rolledRoomTypes free of duplicates, in first-seen order. Encounters added through
        // AddFloorEncounter do not register a type here.
        if (!rolledRoomTypes.Contains(roomType))
        {
            rolledRoomTypes.Add(roomType);
        }
    }

    public void AddRoomEvents(int floor, List<ExploreRoomEvent> events)
    {
        // Floors are dictionary keys, so they may be sparse. Events are appended, so repeated
        // calls for the same floor accumulate.
        if (!roomEventsPerFloor.ContainsKey(floor))
        {
            roomEventsPerFloor.Add(floor, new List<ExploreRoomEvent>());
        }
        roomEventsPerFloor[floor].AddRange(events);
    }

    public MapGenerationStatus(int avgDifficulty)
    {
        currentAvgDifficultyScore = avgDifficulty;
        // Starts with one empty entry so floor 0 is present from construction.
        floorRoomInfoPerType = new() { new() };
        rolledRoomTypes = new();
        roomEventsPerFloor = new();
    }
}

public class MapGenStatusRoomInfoPerType
{
    public Dictionary<RoomType, List<string>> encounterPerRoomType;
    public Dictionary<RoomType, List<string>> roomIdsPerRoomType;

    /// <summary>
    /// When nothing exists for the type, returns a new empty list that is not stored. Otherwise
    /// returns the live stored list, so changes to it alter this object.
    /// </summary>
    public List<string> GetTypeEncounters(RoomType roomType)
    {
        if (encounterPerRoomType == null || !encounterPerRoomType.ContainsKey(roomType))
        {
            return new();
        }
        return encounterPerRoomType[roomType];
    }

    public void AddTypeEncounter(RoomType roomType, string groupId)
    {
        if (encounterPerRoomType == null)
        {
            encounterPerRoomType = new();
        }
        if (!encounterPerRoomType.ContainsKey(roomType))
        {
            encounterPerRoomType.Add(roomType, new());
        }
        encounterPerRoomType[roomType].Add(groupId);
    }

    public List<string> GetRoomIds(RoomType roomType)
    {
        if (roomIdsPerRoomType == null || !roomIdsPerRoomType.ContainsKey(roomType))
        {
            return new();
        }
        return roomIdsPerRoomType[roomType];
    }

    public void AddTypeRoomId(RoomType roomType, string roomId)
    {
        if (roomIdsPerRoomType == null)
        {
            roomIdsPerRoomType = new();
        }
        if (!roomIdsPerRoomType.ContainsKey(roomType))
        {
            roomIdsPerRoomType.Add(roomType, new());
        }
        roomIdsPerRoomType[roomType].Add(roomId);
    }
}

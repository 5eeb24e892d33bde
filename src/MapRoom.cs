/*
 * Holds one map room: its tile grid, per-tile prefab names and line-of-sight flags, the exit tiles
 * on each of four sides, spawn points, lighting, and the run-specific state placed on it (type,
 * entities, reinforcements, memories, affixes and effects). A room is built either from a
 * MapRoomData layout, which creates fresh Tile objects and copies the exit and spawn lists into
 * arrays, or through the full constructor, which Clone uses to produce an independent copy. Exit
 * handling combines four flag sets: RoomExits says which sides are open, AdjacentHidden and
 * DisabledExits filter them, and OutgoingExits maps a side to the neighbouring room id.
 * SetRoomExits and ClearAllRoomExits push the exit flags down onto the tiles of the grid, so they
 * must run after the grid and exit arrays are set.
 */
using System.Collections.Generic;
using Mitevel.Tiles;
using Mitevel;
using System.Linq;
using Mitevel.Transposition;
using Mitevel.Basics;
using System;
using UnityEngine;



public class MapRoom
{

    /// <summary>
    /// Coarse split derived from RoomType by SetRoomType; room types missing from its switch keep
    /// whatever value was there before.
    /// </summary>
    public enum CombatType
    {
        COMBAT,
        NON_COMBAT
    }

    /// <summary>
    /// One bit per side, so a room's open sides are stored as a single combined value, e.g.
    /// RIGHT_EXIT | LEFT_EXIT = 10. A default Exits value of 0 means no side at all and is
    /// different from NONE.
    /// </summary>
    [Flags]
    public enum Exits
    {
        /// <summary>
        /// NONE has its own bit rather than 0, so it can be combined with sides (NONE | TOP_EXIT =
        /// 5). Every side check in this class tests one side bit only, so the NONE bit never adds
        /// tiles.
        /// </summary>
        NONE = 1,
        RIGHT_EXIT = 2,
        TOP_EXIT = 4,
        LEFT_EXIT = 8,
        BOT_EXIT = 16
    }

    /// <summary>
    /// Holds the Tile objects; exit flags are written into its tiles by SetRoomExits and
    /// ClearAllRoomExits, and random empty positions are drawn from it.
    /// </summary>
    private TileGrid _tileGrid;

    public string LayoutId { get; private set; }

    public CombatType RoomCombatType { get; private set; }

    public Biome CompatibleBiomes { get; private set; }

    public SubBiome CompatibleSubBiomes { get; private set; }

    public Exits RoomExits { get; private set; }

    /// <summary>
    /// Sides listed here are left out by GetActiveExitTiles and GetExitTiles even when the side is
    /// open in RoomExits.
    /// </summary>
    public Exits AdjacentHidden { get; set; } 

    public Position2D[] RightExits { get; private set; }

    public Position2D[] TopExits { get; private set; }

    public Position2D[] LeftExits { get; private set; }

    public Position2D[] BotExits { get; private set; }

    public Position2D PlayerSpawnPoint { get; private set; }

    public Position2D BossSpawnPoint { get; private set; }

    public Position2D[] MonsterSpawnPoints { get; private set; }

    public Position2D[] DestructibleSpawnPoints { get; private set; }

    public Position2D[] DestructibleExplosiveSpawnPoints { get; private set; }

    public Position2D[] DestructibleInteractibleSpawnPoints { get; private set; }

    public Position2D[] MemorySpawnPoints { get; private set; }

    public Position2D[] LockedChestSpawnPoints { get; private set; }

    /// <summary>
    /// Stored by reference from SetForbiddenTileRaisingPositions or the constructor; Clone copies
    /// its items into a new list.
    /// </summary>
    public List<Position2D> ForbiddenTileRaisingPositions { get; private set; }

    /// <summary>
    /// Keyed by effect id, each key lists the positions carrying that effect; the MapRoomData
    /// constructor stores the layout's dictionary itself rather than a copy.
    /// </summary>
    public Dictionary<string, List<Position2D>> TileEffectData { get; set; }

    public bool IsRoomComplete { get; private set; }
    public bool WasRoomCompletedBefore { get; private set; }
    public List<RoomLightdata> LightData { get; private set; }

    public GlobalLightOverride GlobalLightOverride { get; private set; }

    public bool IsHidden { get; private set; }
    public bool IsSecretRoom { get; private set; }
    public int RevealThresholdIndex { get; private set; }
    /// <summary>
    /// Created only through SetCommitmentInfo or the full constructor, so it stays null on rooms
    /// built from MapRoomData until that call.
    /// </summary>
    public RoomCommitmentInfo RoomCommitmentInfo { get; private set; }


    public RoomType CompatibleRoomTypes { get; private set; }

    public RoomType RoomType { get; private set; }

    public int RoomDepth { get; private set; }

    /// <summary>
    /// Indexed [x, y] like the tile positions; each cell holds the list of prefab names placed on
    /// that tile.
    /// </summary>
    private List<string>[,] _prefabGrid;
    /// <summary>
    /// Filled from the layout's blocksLoS values alongside the Tile objects, indexed [x, y].
    /// </summary>
    private bool[,] _blocksLoSGrid;

    private List<TranspositionEntity> _roomEntities;

    /// <summary>
    /// Starts as an empty list so GetReinforcementEntities returns a list on a new room, but
    /// SetReinforcements can replace it with null.
    /// </summary>
    private List<TranspositionEntity> _reinforcementEntities = new List<TranspositionEntity>();
    private List<TranspositionEntity> _roomMemories;
    private List<TranspositionEntity> _postCombatEntities;
    private List<TranspositionEntity> _secondaryObjectiveChests;

    /// <summary>
    /// Maps an open side to the id of the room it leads to; GetRoomIdFromExit reads it by side.
    /// </summary>
    public Dictionary<Exits, int> OutgoingExits { get; private set; }
    /// <summary>
    /// Recorded as given by SetIncomingExit; nothing in this class reads it back.
    /// </summary>
    public Exits IncomingExit { get; private set; }

    /// <summary>
    /// Sides in this set are dropped by GetActiveExitTiles unless ignoreDisabled is true;
    /// GetExitTiles does not consult it.
    /// </summary>
    public Exits DisabledExits { get; set; }

    public int Floor { get; private set; }

    public int Index { get; private set; }

    public int OriginalPremadeIntId { get; private set; }

    public float InsightValue { get; set; }


    //Used for assessing combat difficulty before entities are regenerated from scratch each battle
    public int DifficultyScore { get; set; }

    public int ReinforcementTurnFrequency { get; private set; }
    public int ReinforcementEntityQtyRate { get; private set; }

    public List<RoomAffixData> RoomAffixData { get; private set; }

    public List<ExploreRoomEvent> ExploreRoomEvents { get; private set; }

    public Quality RoomQuality { get; private set; }

    public List<GenericItem.eItemType> ConditionalRewardTypes { get; private set; }

    public string EntityGroupDataId { get; private set; }

    /// <summary>
    /// Derived by SetMemories from the memory list, not set directly.
    /// </summary>
    public int UnstableMemoriesAtStart { get; private set; }

    public List<string> BadThoughtsAtStart { get; private set; }

    

    public List<string> RoomLastingEffects { get; private set; }

    public List<string> RoomEntityPassives { get; private set; }

    public List<string> NeuralPulseOverrideIds { get; private set; }

    public TileGrid GetGrid()
    {
        return _tileGrid;
    }

    /// <summary>
    /// Indexes the prefab grid directly, so x and y must lie inside its two dimensions or the array
    /// access throws; the returned list is the stored one, so changes to it change the room.
    /// </summary>
    public List<string> GetPrefabnames(int x, int y)
    {
        return _prefabGrid[x, y];
    }


    #region Exit Tiles
    /// <summary>
    /// Collects exit tiles side by side in the order right, top, left, bottom. A side contributes
    /// only if it is open in RoomExits, not in AdjacentHidden, and either ignoreDisabled is true or
    /// it is not in DisabledExits. Example: RoomExits = RIGHT|LEFT (10), AdjacentHidden = LEFT (8),
    /// DisabledExits = RIGHT (2) gives an empty list, and with ignoreDisabled = true gives
    /// RightExits only.
    /// </summary>
    public List<Position2D> GetActiveExitTiles(bool ignoreDisabled = false)
    {
        List<Position2D> exitTiles = new List<Position2D>();

        // The side's tile array is only read when this test passes, so a side that is closed or
        // hidden may leave its array null without harm here.
        if ((RoomExits & Exits.RIGHT_EXIT) != 0 && (AdjacentHidden & Exits.RIGHT_EXIT) == 0)
        {
            // Hidden sides stay excluded even when ignoreDisabled is true; only the disabled
            // filter is bypassed.
            if (ignoreDisabled || (DisabledExits & Exits.RIGHT_EXIT) == 0)
            {
                exitTiles.AddRange(RightExits);
            }

        }

        if ((RoomExits & Exits.TOP_EXIT) != 0 && (AdjacentHidden & Exits.TOP_EXIT) == 0)
        {
            if (ignoreDisabled || (DisabledExits & Exits.TOP_EXIT) == 0)
            {
                exitTiles.AddRange(TopExits);
            }

        }

        if ((RoomExits & Exits.LEFT_EXIT) != 0 && (AdjacentHidden & Exits.LEFT_EXIT) == 0)
        {
            if (ignoreDisabled || (DisabledExits & Exits.LEFT_EXIT) == 0)
            {
                exitTiles.AddRange(LeftExits);
            }

        }

        if ((RoomExits & Exits.BOT_EXIT) != 0 && (AdjacentHidden & Exits.BOT_EXIT) == 0)
        {

            if (ignoreDisabled || (DisabledExits & Exits.BOT_EXIT) == 0)
            {
                exitTiles.AddRange(BotExits);
            }

        }

        return exitTiles;
    }

    /// <summary>
    /// Returns every exit tile on all four sides regardless of RoomExits, AdjacentHidden or
    /// DisabledExits, so all four arrays must be non-null.
    /// </summary>
    public List<Position2D> GetAllExitTiles()
    {
        List<Position2D> exitTiles = new List<Position2D>();

        exitTiles.AddRange(RightExits);
        exitTiles.AddRange(TopExits);
        exitTiles.AddRange(LeftExits);
        exitTiles.AddRange(BotExits);

        return exitTiles;
    }

    /// <summary>
    /// Uses the caller's flags instead of RoomExits, so a side is returned even if the room has it
    /// closed; AdjacentHidden still removes sides, and DisabledExits is ignored. Passing several
    /// flags returns their tiles concatenated in right, top, left, bottom order.
    /// </summary>
    public List<Position2D> GetExitTiles(Exits exit)
    {
        List<Position2D> exitTiles = new List<Position2D>();

        if ((exit & Exits.RIGHT_EXIT) != 0 && (AdjacentHidden & Exits.RIGHT_EXIT) == 0)
        {
            exitTiles.AddRange(RightExits);
        }

        if ((exit & Exits.TOP_EXIT) != 0 && (AdjacentHidden & Exits.TOP_EXIT) == 0)
        {
            exitTiles.AddRange(TopExits);
        }

        if ((exit & Exits.LEFT_EXIT) != 0 && (AdjacentHidden & Exits.LEFT_EXIT) == 0)
        {
            exitTiles.AddRange(LeftExits);
        }

        if ((exit & Exits.BOT_EXIT) != 0 && (AdjacentHidden & Exits.BOT_EXIT) == 0)
        {
            exitTiles.AddRange(BotExits);
        }

        return exitTiles;
    }
    #endregion

    /// <summary>
    /// Finds which side's tile array contains the position and returns the room id stored for that
    /// side. The arrays are searched in right, top, left, bottom order, so a position listed on two
    /// sides resolves to the first. Open, hidden and disabled flags are not checked.
    /// </summary>
    public int GetRoomIdFromExit(Position2D exit)
    {
        if (RightExits.Contains(exit))
        {
            // The dictionary indexer throws KeyNotFoundException if no id has been stored for this
            // side, which is the case for every side on a room freshly built from MapRoomData.
            return OutgoingExits[Exits.RIGHT_EXIT];
        }
        else if (TopExits.Contains(exit))
        {
            return OutgoingExits[Exits.TOP_EXIT];
        }
        else if (LeftExits.Contains(exit))
        {
            return OutgoingExits[Exits.LEFT_EXIT];
        }
        else if (BotExits.Contains(exit))
        {
            return OutgoingExits[Exits.BOT_EXIT];
        }
        else
        {
            // Positions on no exit side give -1 instead of throwing.
            return -1;
        }
    }

    /// <summary>
    /// Replaces RoomExits and stamps each open side's flag value onto its exit tiles. Tiles of
    /// sides not in the new value are left as they were, so switching a room to fewer exits needs
    /// ClearAllRoomExits first to reset the old tiles.
    /// </summary>
    public void SetRoomExits(Exits exits)
    {
        // RoomExits is updated before any tile is touched, so it changes even if a later GetTile
        // or SetExit call throws.
        RoomExits = exits;
        if ((exits & Exits.RIGHT_EXIT) != 0)
        {
            foreach (Position2D pos in RightExits)
            {
                // The side's flag is passed as its integer value, e.g. 2 for the right side, so
                // the tile stores which side it exits through.
                _tileGrid.GetTile(pos).SetExit((int)Exits.RIGHT_EXIT);
            }
        }
        if ((exits & Exits.TOP_EXIT) != 0)
        {
            foreach (Position2D pos in TopExits)
            {
                _tileGrid.GetTile(pos).SetExit((int)Exits.TOP_EXIT);
            }
        }
        if ((exits & Exits.LEFT_EXIT) != 0)
        {
            foreach (Position2D pos in LeftExits)
            {
                _tileGrid.GetTile(pos).SetExit((int)Exits.LEFT_EXIT);
            }
        }
        if ((exits & Exits.BOT_EXIT) != 0)
        {
            foreach (Position2D pos in BotExits)
            {
                _tileGrid.GetTile(pos).SetExit((int)Exits.BOT_EXIT);
            }
        }
    }


    /// <summary>
    /// Writes 0 onto every exit tile on all four sides, whether or not the side is open, but leaves
    /// RoomExits, DisabledExits and AdjacentHidden unchanged.
    /// </summary>
    public void ClearAllRoomExits()
    {
        foreach (Position2D pos in RightExits)
        {
            _tileGrid.GetTile(pos).SetExit(0);
        }
        foreach (Position2D pos in TopExits)
        {
            _tileGrid.GetTile(pos).SetExit(0);
        }
        foreach (Position2D pos in LeftExits)
        {
            _tileGrid.GetTile(pos).SetExit(0);
        }
        foreach (Position2D pos in BotExits)
        {
            _tileGrid.GetTile(pos).SetExit(0);
        }
    }

    public void SetRoomCombatType(CombatType combatType)
    {
        RoomCombatType = combatType;
    }

    /// <summary>
    /// Stores the room type and derives RoomCombatType from it: start, merchant, chest and neutral
    /// rooms become NON_COMBAT, the other listed types become COMBAT.
    /// </summary>
    public void SetRoomType(RoomType type)
    {
        RoomType = type;

        // There is no default branch; a type not listed here sets RoomType but leaves
        // RoomCombatType at its previous value.
        switch (type)
        {
            case RoomType.COMBAT:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.ARENA:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.HORDE_COMBAT:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.ELITE_COMBAT:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.START:
                SetRoomCombatType(CombatType.NON_COMBAT);
                break;
            case RoomType.BOSS:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.TRAVELLER:
                SetRoomCombatType(CombatType.COMBAT);
                break;
            case RoomType.MERCHANT:
                SetRoomCombatType(CombatType.NON_COMBAT);
                break;
            case RoomType.CHEST:
                SetRoomCombatType(CombatType.NON_COMBAT);
                break;
            case RoomType.NEUTRAL:
                SetRoomCombatType(CombatType.NON_COMBAT);
                break;            
        }
    }

    public void SetRoomDepth(int depth)
    {
        RoomDepth = depth;
    }
    public void SetIncomingExit(Exits exit)
    {
        IncomingExit = exit;
    }

    public void SetEntityGroupId(string entityGroupId)
    {
        EntityGroupDataId = entityGroupId;
    }
    

    public void SetRoomCompletion(bool state)
    {
        IsRoomComplete = state;
    }

    public void SetWasRoomCompletedBefore(bool state)
    {
        WasRoomCompletedBefore = state;
    }

    public void SetIsSecretRoom(bool isSecretRoom)
    {
        IsSecretRoom = isSecretRoom;
    }

    public void SetIsHidden(bool isHidden)
    {
        IsHidden = isHidden;
    }

    public void SetRevealThrehsoldIndex(int index)
    {
        RevealThresholdIndex = index;
    }

    /// <summary>
    /// Builds a new RoomCommitmentInfo from the three values each time, replacing any earlier one
    /// rather than changing it.
    /// </summary>
    public void SetCommitmentInfo(int maxValue, float reductionPerTurn, int latestMaxValueTurn)
    {
        RoomCommitmentInfo = new RoomCommitmentInfo(maxValue, reductionPerTurn, latestMaxValueTurn);
    }


    

    public void SetFloor(int floor)
    {
        Floor = floor;
    }

    public void SetIndex(int index)
    {
        Index = index;
    }

    public void SetOriginalIntId(int id)
    {
        OriginalPremadeIntId = id;
    }

    public void SetRoomAffixes(List<RoomAffixData> roomAffixData)
    {
        RoomAffixData = roomAffixData;
    }

    public void SetExploreRoomEvents(List<ExploreRoomEvent> exploreRoomEvents)
    {
        ExploreRoomEvents = exploreRoomEvents;
    }

    public void SetRoomQuality(Quality q)
    {
        RoomQuality = q;
    }

    public void SetForbiddenTileRaisingPositions(List<Position2D> positions)
    {
        ForbiddenTileRaisingPositions = positions;
    }

    public Position2D GetRandomEmptyPos()
    {
        return _tileGrid.GetRandomEmptyPos();
    }

    /// <summary>
    /// Draws random empty positions from the grid and retries, with no limit on attempts, until the
    /// position is not one of MemorySpawnPoints.
    /// </summary>
    public Position2D GetRandomEmptyPosWithNoMemoryOverlap()
    {
        var pos = _tileGrid.GetRandomEmptyPos();

        // MemorySpawnPoints must be non-null here; Contains does a linear scan of the array for
        // each attempt.
        while (MemorySpawnPoints.Contains(pos))
        {
            pos = _tileGrid.GetRandomEmptyPos();
        }

        return pos;
    }

    /// <summary>
    /// Creates the list on first use, so the property is null until an effect is added or a list is
    /// passed in; adding the same effect twice stores it twice.
    /// </summary>
    public void AddRoomLastingEffect(string effect)
    {
        if (RoomLastingEffects == null)
        {
            RoomLastingEffects = new List<string>();
        }

        RoomLastingEffects.Add(effect);

    }

    /// <summary>
    /// Same lazy creation as the lasting-effect list; duplicates are kept.
    /// </summary>
    public void AddRoomPassiveEffect(string effect)
    {
        if (RoomEntityPassives == null)
        {
            RoomEntityPassives = new List<string>();
        }

        RoomEntityPassives.Add(effect);
    }

    public void SetNeuralPulseOverride(List<string> npOverride)
    {
        NeuralPulseOverrideIds = npOverride;
    }

    /// <summary>
    /// Builds an independent room by copying the prefab grid, the exit and spawn arrays, lights,
    /// tile effects, outgoing exits, affixes, explore events, effect lists and forbidden positions
    /// into new containers, then handing them to the full constructor. Entities, reinforcements,
    /// memories, post-combat entities, secondary objective chests, completion flags, floor,
    /// incoming exit, entity group id, difficulty score, conditional reward types and bad thoughts
    /// are not passed, so the clone starts with their defaults.
    /// </summary>
    public MapRoom Clone()
    {
        // Each cell gets its own new list, so adding or removing prefab names on the clone does
        // not alter the source; every source cell must hold a non-null list because Count is read.
        List<string>[,] clonedPrefabGrid = new List<string>[_prefabGrid.GetLength(0), _prefabGrid.GetLength(1)];
        for(int x = 0; x < _prefabGrid.GetLength(0); x++)
        {
            for(int y = 0; y < _prefabGrid.GetLength(1); y++)
            {
                clonedPrefabGrid[x, y] = new List<string>();
                for(int i = 0; i < _prefabGrid[x,y].Count; i++)
                {
                    clonedPrefabGrid[x, y].Add(_prefabGrid[x, y][i].Clone() as string);
                }
            }
        }

        // The exit and spawn arrays are read without null checks, so Clone needs a room whose
        // arrays were all set, as the MapRoomData and full constructors do; the TileGrid-only and
        // parameterless constructors leave them null.
        Position2D[] clonedRightExits = new Position2D[RightExits.Length];
        for(int i = 0; i < RightExits.Length; i++)
        {
            clonedRightExits[i] = RightExits[i];
        }

        Position2D[] clonedTopExits = new Position2D[TopExits.Length];
        for(int i = 0; i < TopExits.Length; i++)
        {
            clonedTopExits[i] = TopExits[i];
        }

        Position2D[] clonedLeftExits = new Position2D[LeftExits.Length];
        for (int i = 0; i < LeftExits.Length; i++)
        {
            clonedLeftExits[i] = LeftExits[i];
        }

        Position2D[] clonedBotExits = new Position2D[BotExits.Length];
        for (int i = 0; i < BotExits.Length; i++)
        {
            clonedBotExits[i] = BotExits[i];
        }

        Position2D[] clonedMonsterSpawnPoints = new Position2D[MonsterSpawnPoints.Length];
        for (int i = 0; i < MonsterSpawnPoints.Length; i++)
        {
            clonedMonsterSpawnPoints[i] = MonsterSpawnPoints[i];
        }

        Position2D[] clonedDestructibleSpawnPoints = new Position2D[DestructibleSpawnPoints.Length];
        for (int i = 0; i < DestructibleSpawnPoints.Length; i++)
        {
            clonedDestructibleSpawnPoints[i] = DestructibleSpawnPoints[i];
        }

        Position2D[] clonedDestructibleExplosiveSpawnPoints = new Position2D[DestructibleExplosiveSpawnPoints.Length];
        for (int i = 0; i < DestructibleExplosiveSpawnPoints.Length; i++)
        {
            clonedDestructibleExplosiveSpawnPoints[i] = DestructibleExplosiveSpawnPoints[i];
        }

        Position2D[] clonedDestructibleInteractibleSpawnPoints = new Position2D[DestructibleInteractibleSpawnPoints.Length];
        for (int i = 0; i < DestructibleInteractibleSpawnPoints.Length; i++)
        {
            clonedDestructibleInteractibleSpawnPoints[i] = DestructibleInteractibleSpawnPoints[i];
        }

        Position2D[] clonedMemorySpawnPoints = new Position2D[MemorySpawnPoints.Length];
        for (int i = 0; i < MemorySpawnPoints.Length; i++)
        {
            clonedMemorySpawnPoints[i] = MemorySpawnPoints[i];
        }

        Position2D[] clonedLockedChestSpawnPoints = new Position2D[LockedChestSpawnPoints.Length];
        for (int i = 0; i < LockedChestSpawnPoints.Length; i++)
        {
            clonedLockedChestSpawnPoints[i] = LockedChestSpawnPoints[i];
        }

        // Each light entry is cloned through its own Clone, and LightData itself must be non-null.
        var clonedLightData = new List<RoomLightdata>();
        for (int i = 0; i < LightData.Count; i++)
        {
            clonedLightData.Add(LightData[i].Clone());
        }

        // When the source dictionary is null the clone still gets an empty one; the optional
        // collections below follow the same rule, so a null collection on the source becomes an
        // empty one on the clone.
        var clonedTileEffectData = new Dictionary<string, List<Position2D>>();

        if(TileEffectData!=null)
        {
            foreach(string key in TileEffectData.Keys)
            {
                var clonedList = new List<Position2D>();
                foreach(var position in TileEffectData[key])
                {
                    clonedList.Add(position);
                }

                clonedTileEffectData.Add(key, clonedList);
            }
        }

        var clonedOutgoingExits = new Dictionary<Exits, int>();

        // Entries are copied key by key into a new dictionary, so linking the clone to other room
        // ids later leaves the source unaffected.
        if(OutgoingExits!=null)
        {
            foreach(Exits exitKey in OutgoingExits.Keys)
            {
                clonedOutgoingExits.Add(exitKey, OutgoingExits[exitKey]);
            }
        }




        var clonedRoomAffixData = new List<RoomAffixData>();

        if(this.RoomAffixData != null)
        {
            for(int i = 0; i < RoomAffixData.Count; i++)
            {
                clonedRoomAffixData.Add(RoomAffixData[i].Clone() as RoomAffixData);
            }
        }

        var clonedExploreEvents = new List<ExploreRoomEvent>();

        if(ExploreRoomEvents!=null)
        {
            for(int i = 0; i < ExploreRoomEvents.Count; i++)
            {
                clonedExploreEvents.Add(ExploreRoomEvents[i].Clone() as ExploreRoomEvent);
            }
        }

        List<string> clonedRoomLastingEffects = new List<string>();
        if(RoomLastingEffects!=null)
        {
            for(int i = 0; i < RoomLastingEffects.Count; i++)
            {
                clonedRoomLastingEffects.Add(RoomLastingEffects[i]);
            }
        }

        List<string> clonedRoomPassiveEffects = new List<string>();
        if(RoomEntityPassives!=null)
        {
            for(int i = 0; i < RoomEntityPassives.Count; i++)
            {
                clonedRoomPassiveEffects.Add(RoomEntityPassives[i]);
            }

        }

        List<string> clonedNeuralPulseOverrides = new List<string>();

        if(NeuralPulseOverrideIds!=null)
        {
            foreach(var n in NeuralPulseOverrideIds)
            {
                clonedNeuralPulseOverrides.Add(n);
            }
        }

        List<Position2D> clonedForbiddenTiles = new List<Position2D>();

        if(ForbiddenTileRaisingPositions!=null)
        {
            foreach (var fT in ForbiddenTileRaisingPositions)
            {
                clonedForbiddenTiles.Add(fT);
            }
        }

        // The line-of-sight grid is passed as the same array, while the tile grid goes through
        // TileGrid.Clone; GlobalLightOverride and RoomCommitmentInfo are cloned only when non-null
        // and stay null otherwise.
        return new MapRoom(LayoutId.Clone() as string,
                           RoomCombatType,
                           CompatibleRoomTypes,
                           RoomType,
                           CompatibleBiomes,
                           CompatibleSubBiomes,
                           _tileGrid.Clone(),
                           clonedPrefabGrid,
                           _blocksLoSGrid,
                           RoomExits,
                           DisabledExits,
                           AdjacentHidden,
                           clonedRightExits, 
                           clonedTopExits, 
                           clonedLeftExits, 
                           clonedBotExits, 
                           PlayerSpawnPoint, 
                           BossSpawnPoint, 
                           clonedMonsterSpawnPoints,
                           clonedDestructibleSpawnPoints,
                           clonedDestructibleExplosiveSpawnPoints,
                           clonedDestructibleInteractibleSpawnPoints,
                           clonedMemorySpawnPoints,
                           clonedLockedChestSpawnPoints,
                           clonedLightData,
                           GlobalLightOverride?.Clone(),
                           IsHidden,
                           IsSecretRoom,
                           RevealThresholdIndex,
                           Index,
                           OriginalPremadeIntId,
                           RoomCommitmentInfo?.Clone(),
                           clonedTileEffectData,
                           clonedOutgoingExits,
                           clonedRoomAffixData,
                           RoomQuality,
                           clonedRoomLastingEffects,
                           clonedRoomPassiveEffects,
                           InsightValue,
                           clonedNeuralPulseOverrides,
                           clonedForbiddenTiles,
                           RoomDepth,
                           clonedExploreEvents);
        


    }

    #region Entities
    /// <summary>
    /// Returns the stored list itself, which is null until SetEntities or AddEntity runs.
    /// </summary>
    public List<TranspositionEntity> GetEntities()
    {
        return _roomEntities;
    }

    public void SetEntities(List<TranspositionEntity> entities)
    {
        _roomEntities = entities;
    }

    /// <summary>
    /// Creates the entity list on first add so callers need not call SetEntities beforehand.
    /// </summary>
    public void AddEntity(TranspositionEntity entity)
    {
        if (_roomEntities == null)
        {
            _roomEntities = new List<TranspositionEntity>();
        }

        _roomEntities.Add(entity);
    }

    /// <summary>
    /// Reads Count directly, so the entity list must have been set or added to first, otherwise
    /// this throws NullReferenceException.
    /// </summary>
    public int GetEntityCount()
    {
        return _roomEntities.Count;
    }

    /// <summary>
    /// Linear search by Id; a null entity list gives false instead of throwing because the
    /// null-conditional call yields null.
    /// </summary>
    public bool HasEntity(string entityId)
    {
        return _roomEntities?.Find(x => x.Id == entityId) != null;
    }


    #endregion


    #region Reinforcements
    /// <summary>
    /// Replaces the reinforcement list and both reinforcement settings in one call; the list is
    /// stored by reference, not copied.
    /// </summary>
    public void SetReinforcements(List<TranspositionEntity> entities, int turnFrequency, int entityRate)
    {
        _reinforcementEntities = entities;
        ReinforcementTurnFrequency = turnFrequency;
        ReinforcementEntityQtyRate = entityRate;
    }

    /// <summary>
    /// Treats a null list as zero reinforcements so callers can check the count before popping.
    /// </summary>
    public int GetReinforcementCount()
    {
        if (_reinforcementEntities == null)
        {
            return 0;
        }

        return _reinforcementEntities.Count;
    }

    public List<TranspositionEntity> GetReinforcementEntities()
    {
        return _reinforcementEntities;
    }

    /// <summary>
    /// Removes and returns the entity at index; index must be from 0 to count minus 1 or RemoveAt
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public TranspositionEntity PopReinforcementEntity(int index)
    {
        var entity = _reinforcementEntities[index];

        // Later entries shift down one place, so popping repeatedly at a fixed index walks through
        // the list without skipping.
        _reinforcementEntities.RemoveAt(index);

        return entity;
    }
    #endregion

    #region Memories

    public List<TranspositionEntity> GetMemories()
    {
        return _roomMemories;
    }

    /// <summary>
    /// Stores the list and recounts UnstableMemoriesAtStart from it; a null list resets the count
    /// to 0.
    /// </summary>
    public void SetMemories(List<TranspositionEntity> memories)
    {
        _roomMemories = memories;

        if(memories != null)
        {
            // Counts ids that contain the substring anywhere, e.g. three memories of which two
            // have ids containing it give 2. Every entity Id must be non-null or Contains throws.
            UnstableMemoriesAtStart = memories.Count(x => x.Id.Contains("Memory_Dormant"));
        }
        else
        {
            UnstableMemoriesAtStart = 0;
        }
    }

    public void SetBadThoughts(List<string> badThoughts)
    {
        BadThoughtsAtStart = badThoughts;
    }

    #endregion

    #region PostCombatEntities

    public List<TranspositionEntity> GetPostCombatEntities()
    {
        return _postCombatEntities;
    }

    public void SetPostCombatEntities(List<TranspositionEntity> postCombatEntities)
    {
        _postCombatEntities = postCombatEntities;
    }

    public void SetSecondaryObjectiveChests(List<TranspositionEntity> secondaryObjectiveChests)
    {
        _secondaryObjectiveChests = secondaryObjectiveChests;
    }

    /// <summary>
    /// Creates and keeps an empty list when none is set, so this never returns null; the returned
    /// list is the stored one, so adding to it adds to the room.
    /// </summary>
    public List<TranspositionEntity> GetSecondaryObjectiveChests()
    {
        if(_secondaryObjectiveChests==null)
        {
            _secondaryObjectiveChests = new List<TranspositionEntity>();
        }

        return _secondaryObjectiveChests;
    }

    /// <summary>
    /// Same lazy creation as the getter above before appending.
    /// </summary>
    public void AddSecondaryObjectiveChestEntity(TranspositionEntity entity)
    {
        if(_secondaryObjectiveChests ==null)
        {
            _secondaryObjectiveChests = new List<TranspositionEntity>();
        }

        _secondaryObjectiveChests.Add(entity);
    }
    #endregion

    /// <summary>
    /// Converts a direction index to its exit flag as 2 to the power index + 1: -1 gives NONE (1),
    /// 0 RIGHT_EXIT (2), 1 TOP_EXIT (4), 2 LEFT_EXIT (8), 3 BOT_EXIT (16).
    /// </summary>
    public static Exits IndexToExitType(int index)
    {
        // Indexes outside -1..3 are logged as errors and mapped to NONE rather than producing a
        // value with no named flag.
        if (index < -1 || index > 3)
        {
            WLog.LogError($"Trying to convert index {index} to exit direction", WLog.LogLevel.fundamental);
            return Exits.NONE;
        }

        // Mathf.Pow returns a float; for these small powers of two the cast to int gives the exact
        // flag value.
        return (Exits)(int)Mathf.Pow(2, index + 1);
    }

    /// <summary>
    /// Creates the reward type list on first add; the same type can be added more than once.
    /// </summary>
    public void AddConditionalRewardType(GenericItem.eItemType itemTypes)
    {
        if(ConditionalRewardTypes == null)
        {
            ConditionalRewardTypes = new List<GenericItem.eItemType>();
        }

        ConditionalRewardTypes.Add(itemTypes);
    }



    #region Constructors
    /// <summary>
    /// Sets only the tile grid; every other property and array stays at its default, so exit, spawn
    /// and clone methods that read those arrays throw on such a room.
    /// </summary>
    public MapRoom(TileGrid tileGrid)
    {
        _tileGrid = tileGrid;
    }

    /// <summary>
    /// Assigns every argument straight to its member without copying or null checks, so the room
    /// shares whatever collections the caller passes; Clone supplies fresh copies for most of them.
    /// </summary>
    public MapRoom(string layoutId, 
                   CombatType roomCombatType,
                   RoomType compatibleRoomTypes,
                   RoomType roomType,
                   Biome compatibleBiomes, 
                   SubBiome compatibleSubBiomes,
                   TileGrid tileGrid,
                   List<string>[,] prefabGrid,                   
                   bool[,] blocksLoSGrid,
                   Exits roomExits, 
                   Exits disabledExits, 
                   Exits adjacentHidden,
                   Position2D[] rightExits,
                   Position2D[] topExits,
                   Position2D[] leftExits,
                   Position2D[] botExits,
                   Position2D playerSpawnPoint,
                   Position2D bossSpawnPoint,
                   Position2D[] monsterSpawnPoints,
                   Position2D[] destructibleSpawnPoints,
                   Position2D[] destructibleExplosiveSpawnPoints,
                   Position2D[] destructibleInteractibleSpawnPoints, 
                   Position2D[] memorySpawnPoints,
                   Position2D[] lockedChestSpawnPoints,
                   List<RoomLightdata> lightData,
                   GlobalLightOverride globalLightOverride,
                   bool isHidden,
                   bool isSecretRoom,
                   int revealThresholdIndex,
                   int index,
                   int originalPremadeIntId,
                   RoomCommitmentInfo commitmentInfo,
                   Dictionary<string, List<Position2D>> tileEffectData,
                   Dictionary<Exits, int> outgoingExits,
                   List<RoomAffixData> roomAffixData,
                   Quality roomQuality,
                   List<string> roomLastingEffects,
                   List<string> roomPassiveEffects,
                   float insightValue,
                   List<string> neuralPulseOverrideIds,
                   List<Position2D> forbiddenTileRaisingPositions,
                   int roomDepth,
                   List<ExploreRoomEvent> exploreRoomEvents)
    {
        LayoutId = layoutId;
        RoomCombatType = roomCombatType;
        CompatibleRoomTypes = compatibleRoomTypes;
        RoomType = roomType;
        CompatibleBiomes = compatibleBiomes;
        CompatibleSubBiomes = compatibleSubBiomes;
        _tileGrid = tileGrid;
        _prefabGrid = prefabGrid;
        _blocksLoSGrid = blocksLoSGrid;
        RoomExits = roomExits;
        DisabledExits = disabledExits;
        AdjacentHidden = adjacentHidden;
        RightExits = rightExits;
        TopExits = topExits;
        LeftExits = leftExits;
        BotExits = botExits;
        PlayerSpawnPoint = playerSpawnPoint;
        BossSpawnPoint = bossSpawnPoint;
        MonsterSpawnPoints = monsterSpawnPoints;
        DestructibleSpawnPoints = destructibleSpawnPoints;
        DestructibleExplosiveSpawnPoints = destructibleExplosiveSpawnPoints;
        DestructibleInteractibleSpawnPoints = destructibleInteractibleSpawnPoints;
        MemorySpawnPoints = memorySpawnPoints;
        LockedChestSpawnPoints = lockedChestSpawnPoints;
        LightData = lightData;
        GlobalLightOverride = globalLightOverride;
        IsHidden = isHidden;
        IsSecretRoom = isSecretRoom;
        RevealThresholdIndex = revealThresholdIndex;
        Index = index;
        OriginalPremadeIntId = originalPremadeIntId;
        RoomCommitmentInfo = commitmentInfo;
        TileEffectData = tileEffectData;
        OutgoingExits = outgoingExits;
        RoomAffixData = roomAffixData;
        RoomQuality = roomQuality;
        RoomLastingEffects = roomLastingEffects;
        RoomEntityPassives = roomPassiveEffects;
        InsightValue= insightValue;
        NeuralPulseOverrideIds = neuralPulseOverrideIds;
        ForbiddenTileRaisingPositions = forbiddenTileRaisingPositions;
        RoomDepth = roomDepth;
        ExploreRoomEvents = exploreRoomEvents;

    }

    /// <summary>
    /// Builds a room from layout data: creates one Tile per grid cell, records prefab names and
    /// line-of-sight per cell, copies the exit and spawn lists into arrays, and starts with no
    /// outgoing links and not complete.
    /// </summary>
    public MapRoom(MapRoomData roomData)
    {
        LayoutId = roomData.Id;

        // The layout grid's first dimension becomes x and its second becomes y, matching the [x,
        // y] indexing used by the tile, prefab and line-of-sight grids.
        int x = roomData.grid.GetLength(0);
        int y = roomData.grid.GetLength(1);

        CompatibleRoomTypes = roomData.compatibleTypes;
        CompatibleBiomes = roomData.compatibleBiomes;
        CompatibleSubBiomes = roomData.compatibleSubBiomes;
        Tile[,] values = new Tile[x, y];
        _prefabGrid = new List<string>[x, y];
        _blocksLoSGrid = new bool[x, y];
        for (int i = 0; i < x; i++)
        {
            for (int j = 0; j < y; j++)
            {
                TileData data = roomData.grid[i, j];
                // Each Tile receives its own grid position plus the traversable and line-of-sight
                // values from the layout cell.
                values[i, j] = new Tile(new Position2D(i, j), data.isTraversable, data.blocksLoS);
                // The cell's prefab name list is stored by reference, so changing it through
                // GetPrefabnames also changes the layout data's list.
                _prefabGrid[i, j] = data.prefabNames;
                _blocksLoSGrid[i, j] = data.blocksLoS;
            }
        }
        _tileGrid = new TileGrid(values);
        // ToArray copies the layout lists into new arrays, so later changes to the layout's lists
        // are not seen here.
        RightExits = roomData.rightExits.ToArray();
        TopExits = roomData.topExits.ToArray();
        LeftExits = roomData.leftExits.ToArray();
        BotExits = roomData.botExits.ToArray();
        PlayerSpawnPoint = roomData.playerSpawnPoint;
        BossSpawnPoint = roomData.bossSpawnPoint;
        MonsterSpawnPoints = roomData.monsterSpawnPoints.ToArray();
        DestructibleSpawnPoints = roomData.destructibleSpawnPoints.ToArray();
        DestructibleExplosiveSpawnPoints = roomData.destructibleExplosiveSpawnPoints.ToArray();
        DestructibleInteractibleSpawnPoints = roomData.destructibleInteractibleSpawnPoints.ToArray();
        MemorySpawnPoints = roomData.memorySpawnPoints.ToArray();
        LockedChestSpawnPoints = roomData.lockedChestSpawnPoints.ToArray();
        // Lights, the global light override and tile effects are kept as the layout's own objects
        // rather than copies.
        LightData = roomData.lights;
        GlobalLightOverride = roomData.globalLightOverride;
        TileEffectData = roomData.tileEffects;
        // Starts empty, so GetRoomIdFromExit throws for any exit tile until an entry for that side
        // is added to this dictionary.
        OutgoingExits = new Dictionary<Exits, int>();
        IsRoomComplete = false;
    }

    /// <summary>
    /// Leaves every member at its default, including a null tile grid, so nearly all methods here
    /// need their data assigned before use.
    /// </summary>
    public MapRoom()
    {
    }
    #endregion


}

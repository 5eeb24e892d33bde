/*
 * Describes one room template: a tile grid indexed [x, y], exit positions for each side, spawn
 * point lists by kind, lights, an optional global light override and tile effect positions keyed
 * by effect id. Clone builds an independent copy: a new grid with each TileData cloned, new lists
 * for every position list, cloned lights and override, and a new tile effect dictionary. The two
 * constructors differ. The parameterless one fills every list with an empty one and leaves grid
 * null, while the full one keeps the caller's references.
 */
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering.Universal;
using Mitevel.Basics;

[System.Serializable]
public class MapRoomData : IGameData
{
    public Biome compatibleBiomes;
    public SubBiome compatibleSubBiomes;
    public RoomType compatibleTypes;
    /// <summary>
    /// The first dimension is x and the second is y, matching the loops in Clone. Every cell must
    /// be non-null before Clone runs, since each cell is cloned.
    /// </summary>
    public TileData[,] grid;
    public List<Position2D> rightExits, topExits, leftExits, botExits;
    /// <summary>
    /// Both spawn points start as Position2D.invalid in the parameterless constructor, and Clone
    /// copies them as they are.
    /// </summary>
    public Position2D playerSpawnPoint;
    public Position2D bossSpawnPoint;
    public List<Position2D> monsterSpawnPoints;
    public List<Position2D> destructibleSpawnPoints;
    public List<Position2D> destructibleExplosiveSpawnPoints;
    public List<Position2D> destructibleInteractibleSpawnPoints;
    public List<Position2D> memorySpawnPoints;
    public List<Position2D> lockedChestSpawnPoints;
    public List<RoomLightdata> lights;
    public bool overridesGlobalLight;
    public GlobalLightOverride globalLightOverride;
    /// <summary>
    /// Each key maps to its own list of positions. Clone copies every list, so edits to one copy's
    /// lists do not reach the other.
    /// </summary>
    public Dictionary<string, List<Position2D>> tileEffects;

    public string Id { set; get; }
    public IGameData Clone()
    {
        MapRoomData clonedData = new MapRoomData();
        // Id must be non-null here. String.Clone returns the same instance, but strings cannot be
        // changed, so the two copies still act independently.
        clonedData.Id = (string)this.Id.Clone();
        clonedData.compatibleBiomes = this.compatibleBiomes;
        clonedData.compatibleSubBiomes = this.compatibleSubBiomes;
        clonedData.compatibleTypes = this.compatibleTypes;
        // This throws when grid is null, as it is after the parameterless constructor, so a grid
        // must be assigned first. Example: a 10 by 6 grid yields a new 10 by 6 array, filled cell
        // by cell.
        clonedData.grid = new TileData[this.grid.GetLength(0),this.grid.GetLength(1)];
        for (int x = 0; x < this.grid.GetLength(0); x++)
        {
            for (int y = 0; y < this.grid.GetLength(1); y++)
            {
                clonedData.grid[x, y] = this.grid[x, y].Clone();
            }
        }
        // The four exit lists, like the monster and destructible spawn lists below, are looped
        // over without a null check, so each must be non-null. The copy holds the same Position2D
        // elements in the same order.
        clonedData.rightExits = new List<Position2D>();
        foreach (Position2D rightExit in this.rightExits)
        {
            clonedData.rightExits.Add(rightExit);
        }
        clonedData.topExits = new List<Position2D>();
        foreach (Position2D topExit in this.topExits)
        {
            clonedData.topExits.Add(topExit);
        }
        clonedData.leftExits = new List<Position2D>();
        foreach (Position2D leftExit in this.leftExits)
        {
            clonedData.leftExits.Add(leftExit);
        }
        clonedData.botExits = new List<Position2D>();
        foreach (Position2D botExit in this.botExits)
        {
            clonedData.botExits.Add(botExit);
        }
        clonedData.playerSpawnPoint = this.playerSpawnPoint;
        clonedData.bossSpawnPoint = this.bossSpawnPoint;
        clonedData.monsterSpawnPoints = new List<Position2D>();
        foreach (Position2D monsterSpawnPoint in this.monsterSpawnPoints)
        {
            clonedData.monsterSpawnPoints.Add(monsterSpawnPoint);
        }
        clonedData.destructibleSpawnPoints = new List<Position2D>();
        foreach (Position2D destructibleSpawnPoint in this.destructibleSpawnPoints)
        {
            clonedData.destructibleSpawnPoints.Add(destructibleSpawnPoint);
        }
        // A null source list here still gives the copy an empty list.
        clonedData.destructibleExplosiveSpawnPoints = new List<Position2D>();
        if (this.destructibleExplosiveSpawnPoints != null)
        {
            foreach (Position2D destructibleExplosiveSpawnPoint in this.destructibleExplosiveSpawnPoints)
            {
                clonedData.destructibleExplosiveSpawnPoints.Add(destructibleExplosiveSpawnPoint);
            }
        }

        // Unlike the explosive list, a null source for this list and for the next two leaves the
        // copy's field null rather than empty.
        if (this.destructibleInteractibleSpawnPoints != null)
        {
            clonedData.destructibleInteractibleSpawnPoints = new List<Position2D>();
            foreach (Position2D destructibleInteractibleSpawnPoint in this.destructibleInteractibleSpawnPoints)
            {
                clonedData.destructibleInteractibleSpawnPoints.Add(destructibleInteractibleSpawnPoint);
            }
        }

        if (this.memorySpawnPoints != null)
        {
            clonedData.memorySpawnPoints = new List<Position2D>();
            foreach (Position2D memorySpawnPoint in this.memorySpawnPoints)
            {
                clonedData.memorySpawnPoints.Add(memorySpawnPoint);
            }
        }

        if (this.lockedChestSpawnPoints != null)
        {
            clonedData.lockedChestSpawnPoints = new List<Position2D>();
            foreach (Position2D chestSpawnPoint in this.lockedChestSpawnPoints)
            {
                clonedData.lockedChestSpawnPoints.Add(chestSpawnPoint);
            }
        }
        
        // Each light is cloned, so changing a copy's light leaves the original untouched. Every
        // entry in lights must be non-null.
        clonedData.lights = new List<RoomLightdata>();
        foreach (RoomLightdata lightData in this.lights)
        {
            clonedData.lights.Add(lightData.Clone());
        }

        // The override is copied only when present. overridesGlobalLight is copied separately and
        // is not tied to whether an override exists.
        clonedData.globalLightOverride = this.globalLightOverride == null ? null : this.globalLightOverride.Clone();
        clonedData.overridesGlobalLight = this.overridesGlobalLight;

        // The copy always gets a non-null dictionary; a null source gives an empty one.
        clonedData.tileEffects = new Dictionary<string, List<Position2D>>();
        if (this.tileEffects != null)
        {
            // Keys are copied as they are, and each position list is rebuilt element by element.
            foreach (string effectId in tileEffects.Keys)
            {
                List<Position2D> positions = tileEffects[effectId];
                List<Position2D> positonCopy = new List<Position2D>();
                foreach (Position2D position in positions)
                {
                    positonCopy.Add(position);
                }
                clonedData.tileEffects.Add(effectId, positonCopy);
            }
        }

        return clonedData;
    }

    public MapRoomData()
    {
        this.Id = "";
        this.compatibleBiomes = Biome.DesolateNightmares;
        this.compatibleSubBiomes = SubBiome.DeadSlums;
        // 0 combines no RoomType values.
        this.compatibleTypes = 0;
        this.grid = null;
        this.rightExits = new List<Position2D>();
        this.topExits = new List<Position2D>();
        this.leftExits = new List<Position2D>();
        this.botExits = new List<Position2D>();
        this.monsterSpawnPoints = new List<Position2D>();
        this.destructibleSpawnPoints = new List<Position2D>();
        this.destructibleExplosiveSpawnPoints = new List<Position2D>();
        this.destructibleInteractibleSpawnPoints = new List<Position2D>();
        this.memorySpawnPoints = new List<Position2D>();
        this.lockedChestSpawnPoints = new List<Position2D>();
        this.playerSpawnPoint = Position2D.invalid;
        this.bossSpawnPoint = Position2D.invalid;
        this.lights = new List<RoomLightdata>();
        this.globalLightOverride = null;
        this.overridesGlobalLight = false;
        this.tileEffects = new Dictionary<string, List<Position2D>>();
    }

    /// <summary>
    /// Stores every argument by reference without copying, so the new instance shares its lists,
    /// grid, lights and dictionary with the caller.
    /// </summary>
    public MapRoomData(string Id, Biome compatibleBiomes, SubBiome compatibleSubBiomes, RoomType compatibleTypes, TileData[,] grid, List<Position2D> rightExits, List<Position2D> topExits, List<Position2D> leftExits, List<Position2D> botExits, 
        List<Position2D> monsterSpawnPoints, List<Position2D> destructibleSpawnPoints, List<Position2D> destructibleExplosiveSpawnPoints, List<Position2D> destructibleInteractibleSpawnPoints, List<Position2D> memorySpawnPoints, List<Position2D> lockedChestSpawnPoints, 
        Position2D playerSpawnPoint, Position2D bossSpawnPoint, List<RoomLightdata> lights, GlobalLightOverride globalLightOverride, bool overridesGlobalLight, bool isSecretRoom, Dictionary<string, List<Position2D>> tileEffects)
    {
        this.Id = Id;
        this.compatibleBiomes = compatibleBiomes;
        this.compatibleSubBiomes = compatibleSubBiomes;
        this.compatibleTypes = compatibleTypes;
        this.grid = grid;
        this.rightExits = rightExits;
        this.topExits = topExits;
        this.leftExits = leftExits;
        this.botExits = botExits;
        this.monsterSpawnPoints = monsterSpawnPoints;
        this.destructibleSpawnPoints = destructibleSpawnPoints;
        this.destructibleExplosiveSpawnPoints = destructibleExplosiveSpawnPoints;
        this.destructibleInteractibleSpawnPoints = destructibleInteractibleSpawnPoints;
        this.memorySpawnPoints = memorySpawnPoints;
        this.lockedChestSpawnPoints = lockedChestSpawnPoints;
        this.playerSpawnPoint = playerSpawnPoint;
        this.bossSpawnPoint = bossSpawnPoint;
        this.lights = lights;
        this.globalLightOverride = globalLightOverride;
        this.overridesGlobalLight = overridesGlobalLight;
        this.tileEffects = tileEffects;
    }
}

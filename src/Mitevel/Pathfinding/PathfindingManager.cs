/*
 * Finds routes on the tile grid by running a SpatialAStar search over the matrix the grid manager
 * supplies, and returns them as Path objects made of tile positions. The constructor stores the
 * grid manager and builds the search object at once, so every search needs UpdateTileGrid to have
 * run first. The public ReturnPath variants only fix combinations of four search flags and hand
 * them to one shared routine. ReturnObstructionIndex scans a finished path against the live grid
 * for the first occupied tile.
 */
using System.Collections.Generic;

using SettlersEngine;

using Mitevel.Basics;
using Mitevel.Tiles;

namespace Mitevel.Pathfinding
{
    public class PathfindingManager : IPathfindingManager, IPathfindingManageable
    {
        /// <summary>
        /// Replaced as a whole on each UpdateTileGrid call and never changed in place, so searches
        /// always use the grid as it was at the last update.
        /// </summary>
        private SpatialAStar<Tile> astarLib;


        private IGridManager gridManager;


        /// <summary>
        /// Builds a new search object from the grid's current matrix and installs it even when the
        /// check below logs an error, which happens when the new search space equals the old one.
        /// </summary>
        public void UpdateTileGrid()
        {
            var newSearchSpace = gridManager.GetTileGrid().GetMatrix();
            var newAstarLib = new SpatialAStar<Tile>(newSearchSpace);

            if (astarLib != null && astarLib.SearchSpace == newAstarLib.SearchSpace)
                WLog.LogError("PathfindingManager grid has been updated without any grid update", WLog.LogLevel.fundamental);

            astarLib = newAstarLib;
        }


        /// <summary>
        /// Index 0, the start position, is never checked; with an entity on position 2 of a
        /// four-step path this returns 2, and it returns -1 when no later tile holds a real entity
        /// or the path has at most one position.
        /// </summary>
        public int ReturnObstructionIndex(global::Mitevel.Pathfinding.Path path)
        {
            for (int i = 1; i < path.Length; i++)
            {
                if (gridManager.GetTile(path.GetPosition(i)).HeldEntity.IsReal())
                    return i;
            }

            return -1;
        }


        // PUBLIC RETURN PATH //

        public global::Mitevel.Pathfinding.Path ReturnPath(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: false, willIgnoreObstacles: false, willIgnoreInvisible: false, ignoreTileEffects: true);
        /// <summary>
        /// Passes the four flags to the search in the same order, with the same defaults as the
        /// first overload.
        /// </summary>
        public global::Mitevel.Pathfinding.Path ReturnPath(Position2D start, Position2D destination, bool willIgnoreEntities = false, bool willIgnoreObstacles = false, bool willIgnoreInvisible = false, bool ignoreTileEffects = true) => ReturnPathInternal(start, destination, willIgnoreEntities, willIgnoreObstacles, willIgnoreInvisible, ignoreTileEffects);

        public global::Mitevel.Pathfinding.Path ReturnPathUnobstructed(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: true, willIgnoreObstacles: false, willIgnoreInvisible: false, ignoreTileEffects: true);
        /// <summary>
        /// Differs from ReturnPathUnobstructed only by passing false for ignoreTileEffects.
        /// </summary>
        public global::Mitevel.Pathfinding.Path ReturnPathUnobstructedWithoutTileEffects(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: true, willIgnoreObstacles: false, willIgnoreInvisible: false, ignoreTileEffects: false);

        /// <summary>
        /// Sets both entity and obstacle flags, unlike the unobstructed variants, which set only
        /// the entity flag.
        /// </summary>
        public global::Mitevel.Pathfinding.Path ReturnPathUnblocked(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: true, willIgnoreObstacles: true, willIgnoreInvisible: false, ignoreTileEffects: true);

        public global::Mitevel.Pathfinding.Path ReturnPathIgnoringInvisible(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: false, willIgnoreObstacles: false, willIgnoreInvisible: true, ignoreTileEffects: true);
        public global::Mitevel.Pathfinding.Path ReturnPathIgnoringInvisibleWithoutTileEffects(Position2D start, Position2D destination) => ReturnPathInternal(start, destination, willIgnoreEntities: false, willIgnoreObstacles: false, willIgnoreInvisible: true, ignoreTileEffects: false);


        /// <summary>
        /// A null or empty search result yields an empty Path, and otherwise tile positions are
        /// copied in the order the search list returns them.
        /// </summary>
        private global::Mitevel.Pathfinding.Path ReturnPathInternal(Position2D start, Position2D destination, bool willIgnoreEntities = false, bool willIgnoreObstacles = false, bool willIgnoreInvisible = false, bool ignoreTileEffects = true)
        {
            LinkedList<Tile> results = astarLib.Search(start, destination, willIgnoreEntities, willIgnoreObstacles, willIgnoreInvisible, ignoreTileEffects);

            if (results == null || results.Count == 0)
                return new global::Mitevel.Pathfinding.Path();

            List<Position2D> fromResultsList = new List<Position2D>();
            int resultsCount = results.Count;
            Tile[] resultsArray = new Tile[resultsCount];

            results.CopyTo(resultsArray, 0);

            for (int i = 0; i < resultsCount; i++)
            {
                Tile tile = resultsArray[i];
                fromResultsList.Add(tile.Position);
            }

            return new global::Mitevel.Pathfinding.Path(fromResultsList);
        }


        /// <summary>
        /// UpdateTileGrid runs here, so the grid manager must already hold a tile grid.
        /// </summary>
        public PathfindingManager(IGridManager gridManager)
        {
            this.gridManager = gridManager;
            UpdateTileGrid();
        }
    }
}

using Mitevel.Basics;
using Mitevel.Transposition;

namespace Mitevel.Tiles
{
    /// <summary>
    /// Holds the current room's tile grid and answers what each tile allows. MapManager hands it
    /// each new room's grid through UpdateGrid; the PathfindingManager built on it must then be
    /// refreshed too.
    /// </summary>
    public class GridManager : IGridManager, IGridManageable
    {
        private TileGrid _tileGrid;

        public int GridWidth => _tileGrid.Width;
        public int GridHeight => _tileGrid.Height;


        public void UpdateGrid(TileGrid newGrid)
        {
            _tileGrid = newGrid;
        }

        public TileGrid GetTileGrid() => _tileGrid;

        /// <summary>
        /// No bounds check, as with TileGrid.GetTile.
        /// </summary>
        public Tile GetTile(Position2D position) => _tileGrid.GetTile(position);

        public EntityID GetHeldEntity(Position2D position) => GetTile(position).HeldEntity;

        public bool IsWithinMatrixBoundaries(Position2D position) => _tileGrid.IsWithinMatrixBoundaries(position);

        /// <summary>
        /// Traversable, empty and free of the tile effects that player pathfinding avoids.
        /// </summary>
        public bool IsTileWalkable(Position2D position) => GetTile(position).IsWalkable();

        /// <summary>
        /// Traversable and empty, whatever tile effects lie on it.
        /// </summary>
        public bool IsTileFree(Position2D position)
        {
            Tile tile = GetTile(position);
            return tile.Traversable && !tile.HeldEntity.IsReal();
        }

        public bool IsTileTraversable(Position2D position) => GetTile(position).Traversable;

        public bool DoesTileBlockLoS(Position2D position) => GetTile(position).BlocksLoS;

        public bool IsTileTraversableAndHasClearLos(Position2D position)
        {
            Tile tile = GetTile(position);
            return tile.Traversable && !tile.BlocksLoS;
        }

        /// <summary>
        /// The grid keeps no detection state of its own: the enemies' detection zones are drawn by
        /// their EntityAudioVisualState and checked on each move by EntityMovementManager, so
        /// there is nothing on the tiles to clear or update.
        /// </summary>
        public void ClearPlayerDetection()
        {
        }

        public void UpdatePlayerDetection()
        {
        }


    #region Constructor

        public GridManager(TileGrid tileGrid)
        {
            _tileGrid = tileGrid;
        }
    #endregion Constructor
    }
}

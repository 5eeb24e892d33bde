/*
 * Queries over a tile grid with a set width and height, each looked up by Position2D: the tile
 * itself, the entity it holds, and movement and line-of-sight tests. A boundary check is part of
 * the same contract. Two calls clear and refresh player detection.
 */
using Mitevel.Basics;
using Mitevel.Transposition;

namespace Mitevel.Tiles
{
    public interface IGridManager
    {
        int GridWidth { get; }
        int GridHeight { get; }

        TileGrid GetTileGrid();

        Tile GetTile(Position2D position);

        EntityID GetHeldEntity(Position2D position);

        bool IsTileWalkable(Position2D position);
        bool IsTileFree(Position2D position);
        bool IsTileTraversable(Position2D position);
        bool DoesTileBlockLoS(Position2D position);
        bool IsTileTraversableAndHasClearLos(Position2D position);
        bool IsWithinMatrixBoundaries(Position2D position);

        public void ClearPlayerDetection();
        public void UpdatePlayerDetection();
    }
}

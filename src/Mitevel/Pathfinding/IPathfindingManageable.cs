/*
 * Exposes a single UpdateTileGrid call for objects managed by pathfinding.
 */
using Mitevel.Basics;

namespace Mitevel.Pathfinding
{
    public interface IPathfindingManageable
    {
        void UpdateTileGrid();
    }
}

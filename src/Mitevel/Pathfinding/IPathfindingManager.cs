/*
 * Builds Path objects between two Position2D points, with a separate Unobstructed variant, and
 * reports an obstruction index for a given path.
 */
using Mitevel.Basics;

namespace Mitevel.Pathfinding
{
    public interface IPathfindingManager
    {
        int ReturnObstructionIndex(Path path);
        Path ReturnPath(Position2D start, Position2D destination);
        Path ReturnPathUnobstructed(Position2D start, Position2D destination);
    }
}

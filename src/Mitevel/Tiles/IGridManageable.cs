/*
 * Contract for objects that take a replacement TileGrid when notified.
 */
using Mitevel.Basics;
using Mitevel.Broadcast;
using Mitevel.Transposition;

namespace Mitevel.Tiles
{
    public interface IGridManageable
    {
        public void UpdateGrid(TileGrid newGrid);
    }
}

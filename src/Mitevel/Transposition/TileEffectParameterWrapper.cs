using Mitevel.Basics;
using Mitevel.Tiles;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A tile effect put on or taken off a tile, for its visuals.
    /// </summary>
    public class TileEffectParameterWrapper
    {
        public Position2D tilePos;
        public TileEffect tEffect;
        /// <summary>
        /// Shows the effect with its moving vfx, as when a trail lays it.
        /// </summary>
        public bool useMoveVfx;

        public TileEffectParameterWrapper(Position2D tilePos, TileEffect tEffect, bool useMoveVfx = false)
        {
            this.tilePos = tilePos;
            this.tEffect = tEffect;
            this.useMoveVfx = useMoveVfx;
        }
    }
}

using System.Collections.Generic;
using Mitevel.Basics;

namespace Mitevel.Pathfinding
{
    /// <summary>
    /// A route over the grid, one position per tile from the start to the destination, both
    /// included. A path built without positions stands for "no route" (IsNull).
    /// </summary>
    public class Path
    {
        private List<Position2D> positions;

        /// <summary>
        /// Number of positions, start included, so the number of steps is Length - 1. 0 for a
        /// null path.
        /// </summary>
        public int Length => positions == null ? 0 : positions.Count;

        public bool IsNull() => positions == null;

        /// <summary>
        /// True when there is a route with at least one position, even one that trimming left
        /// shorter.
        /// </summary>
        public bool IsValid() => positions != null && positions.Count > 0;

        /// <summary>
        /// The live list, or null for a null path.
        /// </summary>
        public List<Position2D> GetPositions() => positions;

        public Position2D GetPosition(int index) => positions[index];

        /// <summary>
        /// The last position, or Position2D.invalid when the path holds none.
        /// </summary>
        public Position2D GetDestination()
        {
            if (!IsValid())
            {
                return Position2D.invalid;
            }

            return positions[positions.Count - 1];
        }

        /// <summary>
        /// Keeps the positions before index and drops the rest: with 6 positions, TrimFrom(3)
        /// keeps indices 0 to 2.
        /// </summary>
        public void TrimFrom(int index)
        {
            if (positions == null || index >= positions.Count)
            {
                return;
            }

            positions.RemoveRange(index, positions.Count - index);
        }

        /// <summary>
        /// Drops the positions up to and including index: TrimTo(0) removes the start.
        /// </summary>
        public void TrimTo(int index)
        {
            if (positions == null)
            {
                return;
            }

            positions.RemoveRange(0, System.Math.Min(index + 1, positions.Count));
        }

        /// <summary>
        /// Copies the list, so trimming the copy leaves this path as it is.
        /// </summary>
        public Path Clone()
        {
            return positions == null ? new Path() : new Path(new List<Position2D>(positions));
        }


    #region Constructor

        public Path()
        {
            positions = null;
        }

        public Path(List<Position2D> positions)
        {
            this.positions = positions;
        }
    #endregion Constructor
    }
}

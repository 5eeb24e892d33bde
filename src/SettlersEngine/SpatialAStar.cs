using System.Collections.Generic;
using Mitevel.Basics;

namespace SettlersEngine
{
    /// <summary>
    /// A* search over a node matrix indexed [x, y], moving one orthogonal step at a time at a cost
    /// of 1, with the Manhattan distance as heuristic. The matrix is kept by reference, so changes
    /// to its nodes are seen by the next search.
    /// </summary>
    public class SpatialAStar<T> where T : IPathNode
    {
        public T[,] SearchSpace { get; private set; }

        private int width;
        private int height;

        // Right, up, left, down, the order TileReader also uses.
        private static readonly int[] stepX = { 1, 0, -1, 0 };
        private static readonly int[] stepY = { 0, 1, 0, -1 };


        /// <summary>
        /// Returns the nodes from start to end, both included, or null when end can't be reached
        /// or either position lies outside the matrix. The start node is never checked, since the
        /// searching unit stands on it; the end node only has to be traversable, so a route can
        /// lead up to an occupied tile. Every other node must be walkable under the three ignore
        /// flags, unless ignoreObstacles opens every node.
        /// </summary>
        public LinkedList<T> Search(Position2D start, Position2D end, bool ignoreEntities, bool ignoreObstacles, bool ignoreInvisible, bool ignoreTileEffects)
        {
            if (!IsInside(start.x, start.y) || !IsInside(end.x, end.y))
            {
                return null;
            }

            if (!ignoreObstacles && !SearchSpace[end.x, end.y].IsWalkable(true, true, true))
            {
                return null;
            }

            int count = width * height;
            int startIndex = start.x * height + start.y;
            int endIndex = end.x * height + end.y;

            int[] costFromStart = new int[count];
            int[] cameFrom = new int[count];
            bool[] closed = new bool[count];
            for (int i = 0; i < count; i++)
            {
                costFromStart[i] = int.MaxValue;
                cameFrom[i] = -1;
            }

            // Ties on the estimated total go to the node closer to the end, then to the one queued
            // first, so the same grid always gives the same route.
            PriorityQueue<int, (int, int, int)> open = new PriorityQueue<int, (int, int, int)>();
            int queued = 0;
            costFromStart[startIndex] = 0;
            open.Enqueue(startIndex, (Distance(start.x, start.y, end), Distance(start.x, start.y, end), queued++));

            while (open.Count > 0)
            {
                int current = open.Dequeue();
                if (closed[current])
                {
                    continue;
                }

                if (current == endIndex)
                {
                    return BuildResult(cameFrom, endIndex);
                }

                closed[current] = true;
                int x = current / height;
                int y = current % height;

                for (int direction = 0; direction < 4; direction++)
                {
                    int nextX = x + stepX[direction];
                    int nextY = y + stepY[direction];
                    if (!IsInside(nextX, nextY))
                    {
                        continue;
                    }

                    int next = nextX * height + nextY;
                    if (closed[next])
                    {
                        continue;
                    }

                    if (next != endIndex && !ignoreObstacles && !SearchSpace[nextX, nextY].IsWalkable(ignoreEntities, ignoreInvisible, ignoreTileEffects))
                    {
                        continue;
                    }

                    int cost = costFromStart[current] + 1;
                    if (cost < costFromStart[next])
                    {
                        costFromStart[next] = cost;
                        cameFrom[next] = current;
                        int estimate = Distance(nextX, nextY, end);
                        open.Enqueue(next, (cost + estimate, estimate, queued++));
                    }
                }
            }

            return null;
        }

        private LinkedList<T> BuildResult(int[] cameFrom, int endIndex)
        {
            LinkedList<T> result = new LinkedList<T>();
            for (int index = endIndex; index != -1; index = cameFrom[index])
            {
                result.AddFirst(SearchSpace[index / height, index % height]);
            }

            return result;
        }

        private bool IsInside(int x, int y)
        {
            return x >= 0 && x < width && y >= 0 && y < height;
        }

        private static int Distance(int x, int y, Position2D end)
        {
            return System.Math.Abs(end.x - x) + System.Math.Abs(end.y - y);
        }


    #region Constructor

        public SpatialAStar(T[,] searchSpace)
        {
            SearchSpace = searchSpace;
            width = searchSpace.GetLength(0);
            height = searchSpace.GetLength(1);
        }
    #endregion Constructor
    }
}

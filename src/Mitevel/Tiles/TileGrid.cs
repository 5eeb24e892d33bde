/*
 * Stores the tile map as a two-dimensional array indexed [x, y], with Width along the first
 * dimension and Height along the second. Plain lookups index the array directly. The boundary
 * checks, the random empty-tile search and the four-neighbour query test coordinates first. Clone
 * rebuilds the array tile by tile through Tile.Clone.
 */
using System.Collections.Generic;
using Mitevel.Basics;
using UnityEngine;
using Mitevel.Utility;

namespace Mitevel.Tiles
{
    [System.Serializable]
    public class TileGrid
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        private Tile[,] TileMatrix { get; set; }


        public Tile[,] GetMatrix() => TileMatrix;
        /// <summary>
        /// No bounds check here: out-of-range coordinates throw IndexOutOfRangeException, so
        /// callers that are unsure should test IsWithinMatrixBoundaries first.
        /// </summary>
        public Tile GetTile(Position2D position) => TileMatrix[position.x, position.y];
        public Tile GetTile(int x, int y) => TileMatrix[x, y];

        public bool IsWithinMatrixBoundaries(Position2D position)
        {
            if (position.x < 0 || position.x >= Width)
            {
                return false;
            }
            if (position.y < 0 || position.y >= Height)
            {
                return false;
            }

            return true;
        }
        public bool IsWithinMatrixBoundaries(int x, int y)
        {
            if (x < 0 || x >= Width)
            {
                return false;
            }
            if (y < 0 || y >= Height)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every cell must hold a tile, because each one is cloned; the width/height constructor
        /// leaves cells null until they are filled.
        /// </summary>
        public TileGrid Clone()
        {
            Tile[,] clonedMatrix = new Tile[Width, Height];
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    clonedMatrix[x, y] = TileMatrix[x, y].Clone();
                }
            }

            return new TileGrid(clonedMatrix);
        }

        /// <summary>
        /// Samples up to 200 random cells. Random.Range excludes its upper bound, so x stays in
        /// 0..Width-1 and y in 0..Height-1. The search can give up and return Position2D.invalid
        /// even when walkable tiles exist, so callers must handle invalid.
        /// </summary>
        public Position2D GetRandomEmptyPos()
        {
            int loops = 0;

            do
            {
                int x = Random.Range(0, Width);
                int y = Random.Range(0, Height);

                if (GetTile(x, y).IsWalkable(false, false))
                {
                    return new Position2D(x, y);
                }
                loops++;
            } while (loops < 200);

            WLog.LogError($"GridFunctions:ReturnRandomEmptyPos() - Couldn't find an empty random pos after 200 attempts", WLog.LogLevel.fundamental);
            return Position2D.invalid;
        }

        /// <summary>
        /// Returns null for an invalid or off-grid position. Otherwise it returns the in-bounds
        /// orthogonal neighbours in the order x-1, x+1, y-1, y+1: a corner tile yields 2, an edge
        /// tile 3 and an inner tile 4.
        /// </summary>
        public List<Tile> GetAdjacentTiles(Position2D position)
        {
            if (position == Position2D.invalid || !IsWithinMatrixBoundaries(position))
            {
                WLog.LogError($"GridFunctions:GetAdjacentTiles() - Invalid position", WLog.LogLevel.fundamental);
                return null;
            }

            List<Tile> adjacentTiles = new List<Tile>();

            if (IsWithinMatrixBoundaries(position.x - 1, position.y))
            {
                adjacentTiles.Add(GetTile(position.x - 1, position.y));
            }

            if (IsWithinMatrixBoundaries(position.x + 1, position.y))
            {
                adjacentTiles.Add(GetTile(position.x + 1, position.y));
            }

            if (IsWithinMatrixBoundaries(position.x, position.y - 1))
            {
                adjacentTiles.Add(GetTile(position.x, position.y - 1));
            }

            if (IsWithinMatrixBoundaries(position.x, position.y + 1))
            {
                adjacentTiles.Add(GetTile(position.x, position.y + 1));
            }

            return adjacentTiles;
        }


    #region Constructor

        public TileGrid(int width, int height)
        {
            Width = width;
            Height = height;
            TileMatrix = new Tile[width, height];
        }

        /// <summary>
        /// Keeps the given array itself rather than a copy, so later writes to that array show in
        /// this grid. The size is read from the array's two dimensions.
        /// </summary>
        public TileGrid(Tile[,] tileMatrix)
        {
            Width = tileMatrix.GetLength(0);
            Height = tileMatrix.GetLength(1);
            TileMatrix = tileMatrix;
        }
    #endregion Constructor
    }
}

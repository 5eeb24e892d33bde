/*
 * Answers grid questions for transposition logic by delegating to an IGridManager and a
 * PathfindingManager held in protected fields. Tile checks log assertion errors on bad positions,
 * and the path getters forward to matching pathfinding calls. ReturnEntitiesInRange expands rings
 * of tiles from a centre and can filter them with HasClearLineOfSight, which samples a straight
 * line in isometric space. GetPushPullTargetPosition walks a path or an extended line to find
 * where a moved entity lands. Global switches come from DebugParameters.Instance and
 * IsometricWorldManager.Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Debugging;
using Mitevel.Pathfinding;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Utility;
using Mitevel.Basics;

namespace Mitevel.Transposition
{
    public class TileReader
    {
        protected IGridManager gridManager;
        protected PathfindingManager pathfindingManager;
        /// <summary>
        /// The four orthogonal unit offsets used to step to neighbours; both constructors fill it.
        /// </summary>
        protected Position2D[] directionPositions;
    
        /// <summary>
        /// Returns null outside the grid before anything else, so the invalid-position check below
        /// only logs when an invalid position passes the boundary test.
        /// </summary>
        protected Tile GetTile(Position2D position)
        {
            if (!IsTileWithinBoundaries(position))
                {
                return null;
            }
            if(position == Position2D.invalid)
            {
                WLog.LogError($"ASSERT: TileReader.GetTile - position is invalid", WLog.LogLevel.fundamental);
            }
            return gridManager.GetTile(position);
        }
        /// <summary>
        /// This method and the next two log assertion errors for out-of-bounds or invalid positions
        /// but still query the grid manager, so for such positions the result depends on the grid
        /// manager.
        /// </summary>
        protected bool IsTileTraversable(Position2D position)
        {
            if (!IsTileWithinBoundaries(position))
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is out of bounds", WLog.LogLevel.fundamental);
            }
            if (position == Position2D.invalid)
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is invalid", WLog.LogLevel.fundamental);
            }
            return gridManager.IsTileTraversable(position);
        }
        protected bool DoesTileBlockLos(Position2D position)
        {
            if (!IsTileWithinBoundaries(position))
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is out of bounds", WLog.LogLevel.fundamental);
            }
            if (position == Position2D.invalid)
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is invalid", WLog.LogLevel.fundamental);
            }
            return gridManager.DoesTileBlockLoS(position);
        }
        protected bool IsTileTraversableAndHasClearLos(Position2D position)
        {
            if (!IsTileWithinBoundaries(position))
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is out of bounds", WLog.LogLevel.fundamental);
            }
            if (position == Position2D.invalid)
            {
                WLog.LogError($"ASSERT: TileReader.IsTileTraversable - position is invalid", WLog.LogLevel.fundamental);
            }
            return gridManager.IsTileTraversableAndHasClearLos(position);
        }
        protected bool IsTileWalkable(Position2D position)
        {
            return gridManager.IsTileWalkable(position);
        }
        protected bool IsTileFree(Position2D position)
        {
            return gridManager.IsTileFree(position);
        }
        /// <summary>
        /// The path getters below forward straight to the pathfinding manager and differ only in
        /// which ReturnPath entry point or flag set they use.
        /// </summary>
        protected Path GetPath(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPath(start, end);
        }
        protected Path GetPathWithoutTileEffects(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPath(start, end, false, false, false, false);
        }
        protected Path GetUnobstructedPath(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPathUnobstructed(start, end);
        }
        protected Path GetUnobstructedPathWithoutTileEffects(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPathUnobstructedWithoutTileEffects(start, end);
        }        
        protected Path GetPathIgnoringInvisible(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPathIgnoringInvisible(start, end);
        }
        protected Path GetPathIgnoringInvisibleWithoutTileEffects(Position2D start, Position2D end)
        {
            return pathfindingManager.ReturnPathIgnoringInvisibleWithoutTileEffects(start, end);
        }
        protected int GetPathObstructionIndex(Path path)
        {
            return pathfindingManager.ReturnObstructionIndex(path);
        }

        public EntityID GetTileHeldEntity(Position2D position)
        {
            return gridManager.GetHeldEntity(position);
        }
        protected bool IsTileWithinBoundaries(Position2D position)
        {
            return gridManager.IsWithinMatrixBoundaries(position);
        }
        /// <summary>
        /// Walks every tile from the one next to the origin up to and including the target, along
        /// their shared column or row, and reports an obstruction at the first non-traversable
        /// tile. Example: origin (2,5) and target (2,2) give distDiff 3 and sign 1, so y = 4, 3 and
        /// 2 are checked. Positions that share no row or column log an error and count as
        /// obstructed.
        /// </summary>
        protected bool IsObstructed(Position2D originPosition, Position2D targetPosition)
        {
            if (originPosition.x == targetPosition.x)
            {
                int distDiff = originPosition.y - targetPosition.y;
                float sign = Mathf.Sign(distDiff);
                for (int i = 1; i < Mathf.Abs(distDiff) + 1; i++)
                {
                    Position2D position = new Position2D(targetPosition.x, (int)(originPosition.y - i * sign));
                    if (!GetTile(position).Traversable)
                    {
                        return true;
                    }
                }

                return false;
            }
            else if (originPosition.y == targetPosition.y)
            {
                int distDiff = originPosition.x - targetPosition.x;
                float sign = Mathf.Sign(distDiff);
                for (int i = 1; i < Mathf.Abs(distDiff) + 1; i++)
                {
                    Position2D position = new Position2D((int)(originPosition.x - i * sign), targetPosition.y);
                    if (!GetTile(position).Traversable)
                    {
                        return true;
                    }
                }

                return false;
            }
            else
            {
                WLog.LogError($"ERROR: There is no point in running obstruction checks if the target is not in line with the caster", WLog.LogLevel.fundamental);
                return true;
            }
        }

        /// <summary>
        /// Collects the entities within Manhattan distance range of center by expanding ring by
        /// ring through the four neighbours; the expansion stops only at the grid edge, not at
        /// walls. A negative range gives an empty list. Range 0 gives a one-item list holding
        /// whatever the centre holds, without the fake-entity filter applied below.
        /// </summary>
        public List<EntityID> ReturnEntitiesInRange(Position2D center, int range, bool useLineOfSight = false)
        {
            if (range < 0)
            {
                return new List<EntityID>();
            }

            if (range == 0)
            {
                return new List<EntityID> { GetTileHeldEntity(center) };
            }

            List<EntityID> foundEntities = new List<EntityID>();
            List<Position2D> checkedPositions = new List<Position2D>();
            Queue<Position2D> positionsToAdd = new Queue<Position2D>();

            positionsToAdd.Enqueue(center);

            // Pass k checks the tiles at distance k and queues those at distance k+1, so passes
            // 0..range cover a diamond. With range 1 on an open grid that is the centre plus 4
            // neighbours. The ring queued on the last pass is never checked.
            for (int spillIndex = 0; spillIndex <= range; spillIndex++)
            {
                List<Position2D> positionToCheck = new List<Position2D>();
                while (positionsToAdd.Count > 0)
                {
                    positionToCheck.Add(positionsToAdd.Dequeue());
                }

                foreach (Position2D position in positionToCheck)
                {
                    // Neighbours are queued before the line-of-sight test, so a tile hidden from
                    // the centre still extends the search to the tiles beyond it, and each of
                    // those is tested on its own.
                    for (int directionIndex = 0; directionIndex < 4; directionIndex++)
                    {
                        Position2D newPosition = new Position2D(position.x, position.y) + directionPositions[directionIndex];

                        if (!IsTileWithinBoundaries(newPosition))
                        {
                            continue;
                        }

                        // Skipping positions that are already queued or checked keeps any tile
                        // from being counted twice.
                        if (!positionsToAdd.Contains(newPosition) && !checkedPositions.Contains(newPosition))
                        {
                            positionsToAdd.Enqueue(newPosition);
                        }
                    }

                    //if the tile is blocking LoS then we don't add anything to the found entities
                    if (useLineOfSight && !HasClearLineOfSight(center, position, false))
                    {
                        checkedPositions.Add(position);
                        continue;
                    }

                    EntityID entityOnTile = GetTileHeldEntity(position);
                    //We also never want to count a null entity
                    if (entityOnTile != EntityID.fake)
                    {
                        foundEntities.Add(entityOnTile);
                    }

                    checkedPositions.Add(position);
                }
            }

            return foundEntities;
        }

        /// <summary>
        /// Checks the target tile first, then samples points on the straight line between the two
        /// tiles in isometric space and tests the tiles those points fall on, skipping the two
        /// endpoints. requireWalkableTargetPos asks for a walkable target instead of a traversable
        /// one. requireUnblockedTrajectory asks for walkable tiles along the way instead of tiles
        /// that do not block LoS. ignoreInvisible lets tiles held by invisible entities pass.
        /// ignoreEntities judges tiles by traversability and LoS blocking alone.
        /// </summary>
        public bool HasClearLineOfSight(Position2D from, Position2D to, bool requireWalkableTargetPos = false, bool requireUnblockedTrajectory = false, bool ignoreInvisible = false, bool ignoreEntities = false)
        {
            // Bounds are tested first, so the held-entity lookup never runs outside the grid. An
            // invisible occupant excuses a non-walkable target only when ignoreInvisible is set.
            if(!IsTileWithinBoundaries(to) || (requireWalkableTargetPos && !IsTileWalkable(to) && (!ignoreInvisible || !GetTileHeldEntity(to).invisible)) || (!requireWalkableTargetPos && !IsTileTraversable(to)))
            {
                return false;
            }
            
            if(!DebugParameters.Instance.EnableLineOfSight)
            {
                return true;
            }

            // Takes two samples per step of Manhattan distance. From (0,0) to (2,1) the distance
            // is 3, which gives 6 samples at t = 1/6 up to 1. When from equals to, the count is 0
            // and the loop does not run.
            int manhattanDist = GridUtility.GetManhattanDistance(from, to) * 2;

            Vector2 start = IsometricWorldManager.Instance.CoordinatesToIsometricPos(from.x, from.y);
            Vector2 end = IsometricWorldManager.Instance.CoordinatesToIsometricPos(to.x, to.y);
            Vector2 dir = end - start;

            // A sample counts only if it lies within 0.48 of a whole coordinate on both axes, so
            // points near tile borders and corners, which touch several tiles, are skipped.
            float tolerance = 0.48f;

            float singleTimeStep = 1.0f / manhattanDist;
            for (int manhattanIndex = 1; manhattanIndex <= manhattanDist; manhattanIndex++)
            {
                Vector2 isoCoordinates = start + dir * singleTimeStep * manhattanIndex;
                Vector2 floatCoordinates = IsometricWorldManager.Instance.IsometricPosToFloatCoordinates(isoCoordinates);

                if (Mathf.Abs(floatCoordinates.x - Mathf.RoundToInt(floatCoordinates.x)) < tolerance && Mathf.Abs(floatCoordinates.y - Mathf.RoundToInt(floatCoordinates.y)) < tolerance)
                {
                    Position2D coordinates = (Position2D)floatCoordinates;

                    //if it is not the first or last tile
                    if (coordinates == from || coordinates == to)
                        continue;

                    if (!IsTileWithinBoundaries(coordinates))
                    {
                        return false;
                    }

                    // In this branch a tile that blocks LoS stops the line only if no entity holds
                    // it. With requireUnblockedTrajectory, only traversability counts.
                    if (ignoreEntities)
                    {
                        if (!IsTileTraversable(coordinates) || (!requireUnblockedTrajectory && DoesTileBlockLos(coordinates) && GetTileHeldEntity(coordinates) == EntityID.fake))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // By operator precedence this reads as (require && !walkable) || (!require
                        // && blocksLoS), so exactly one of the two tests applies.
                        bool isWalkable = IsTileWalkable(coordinates) || (ignoreInvisible && GetTileHeldEntity(coordinates).invisible);
                        if(requireUnblockedTrajectory && !isWalkable || !requireUnblockedTrajectory && DoesTileBlockLos(coordinates))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finds where a target ends up when moved by pushPullValue tiles. Positive values pull it
        /// along a path toward the caster, and negative values push it away along a line extended
        /// from caster through target. Zero, an unyielding target, or a caster standing on the
        /// target's tile leave it in place. The result is the last walkable tile reached before a
        /// blocking one, or targetPosition when none is reached.
        /// </summary>
        public Position2D GetPushPullTargetPosition(long pushPullValue, Position2D casterPosition, Position2D targetPosition, bool unyielding, bool explosiveEntity, bool explosiveMoveThroughEntities)
        {
            if (unyielding || casterPosition == targetPosition)
            {
                return targetPosition;
            }

            if (pushPullValue > 0)
            {
                // The path runs from the target toward the caster. After TrimTo(0), TrimFrom cuts
                // it at the pull value when that value is below the path length minus one.
                Path pathFromTarget = pathfindingManager.ReturnPathUnblocked(targetPosition, casterPosition);
                pathFromTarget.TrimTo(0);
                if (pushPullValue < pathFromTarget.Length - 1)
                {
                    pathFromTarget.TrimFrom((int)pushPullValue);
                }

                Position2D pulledPos = Position2D.invalid;
                for (int distanceIndex = 0; distanceIndex < pushPullValue; distanceIndex++)
                {
                    if (distanceIndex >= pathFromTarget.Length)
                    {
                        break;
                    }

                    Position2D pos = pathFromTarget.GetPosition(distanceIndex);
                    // Walkable tiles become the new landing spot. A tile that is not walkable but
                    // is traversable with clear LoS, and is free or allowed by the flags, is
                    // passed over. Any other tile ends the walk, so the target never moves beyond
                    // it.
                    if (IsTileWalkable(pos))
                    {
                        pulledPos = pos;
                    }
                    else if (!IsTileTraversableAndHasClearLos(pos) || DebugParameters.Instance.PushPullFullBlocking && !IsTileFree(pos) || (explosiveEntity && !(IsTileFree(pos)) && !explosiveMoveThroughEntities))
                    {
                        break;
                    }
                }

                if (pulledPos == Position2D.invalid)
                    pulledPos = targetPosition;

                return pulledPos;
            }
            else if (pushPullValue < 0)
            {
                // Step directions come from the signs of the caster-to-target delta. slope is the
                // float |dx|/|dy|, so dy = 0 gives infinity and every step goes along x, while dx
                // = 0 gives 0 and every step goes along y.
                int deltaX = targetPosition.x - casterPosition.x;
                int deltaY = targetPosition.y - casterPosition.y;
                float slope = (float)Mathf.Abs(deltaX) / Mathf.Abs(deltaY);

                int distance = Mathf.Abs((int)pushPullValue);

                List<Position2D> extendedPos = new List<Position2D>();
                Position2D currentPos = targetPosition;

                // When isCurrentlyY is true, the next step moves along x. Runs of x steps last
                // ceil(slope) steps and runs of y steps last ceil(1/slope). Example: caster (0,0),
                // target (2,1) and push 3 give slope 2 and the positions (3,1), (4,1), then (4,2).
                bool isCurrentlyY = slope > 1;

                int xStepCount = 0;
                int yStepCount = 0;

                for (int distanceIndex = 0; distanceIndex < distance; distanceIndex++)
                {
                    if (isCurrentlyY)
                    {
                        xStepCount++;
                        yStepCount = 0;
                        currentPos = new Position2D(deltaX > 0 ? currentPos.x + 1 : currentPos.x - 1, currentPos.y);
                        if (xStepCount >= slope)
                        {
                            isCurrentlyY = false;
                        }
                    }
                    else
                    {

                        yStepCount++;
                        xStepCount = 0;
                        currentPos = new Position2D(currentPos.x, deltaY > 0 ? currentPos.y + 1 : currentPos.y - 1);
                        if (yStepCount >= 1 / slope)
                        {
                            isCurrentlyY = true;
                        }
                    }

                    extendedPos.Add(currentPos);
                }

                Position2D pulledPos = Position2D.invalid;
                for (int distanceIndex = 0; distanceIndex < distance; distanceIndex++)
                {
                    Position2D pos = extendedPos[distanceIndex];

                    // Off-grid positions are skipped rather than ending the walk, so the scan
                    // continues with the positions after them.
                    if (!IsTileWithinBoundaries(pos))
                    {
                        continue;
                    }

                    if (IsTileWalkable(pos))
                    {
                        pulledPos = pos;
                    }
                    else if (!IsTileTraversableAndHasClearLos(pos) || DebugParameters.Instance.PushPullFullBlocking && !IsTileFree(pos) || (explosiveEntity && !(IsTileFree(pos)) && !explosiveMoveThroughEntities))
                    {
                        break;
                    }
                }

                if (pulledPos == Position2D.invalid)
                    pulledPos = targetPosition;

                return pulledPos;
            }

            return targetPosition;
        }

    #region Constructor

        /// <summary>
        /// Leaves both managers unset and fills only the direction table, so the managers must be
        /// assigned before any tile or path query.
        /// </summary>
        public TileReader()
        {
            directionPositions = new Position2D[] {
                new Position2D(1, 0),
                new Position2D(0, 1),
                new Position2D(-1, 0),
                new Position2D(0, -1)
                };
        }

        public TileReader(IGridManager gridManager, PathfindingManager pathfindingManager)
        {
            this.gridManager = gridManager;
            this.pathfindingManager = pathfindingManager;

            directionPositions = new Position2D[] {
                new Position2D(1, 0),
                new Position2D(0, 1),
                new Position2D(-1, 0),
                new Position2D(0, -1)
                };
        }
    #endregion Constructor
    }
}

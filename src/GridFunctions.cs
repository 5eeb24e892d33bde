/*
 * Answers grid queries for a tile map: step distances and paths, destinations at a chosen range
 * from a target, tiles within a Manhattan range, neighbours, straight-line scans, area-of-effect
 * targets, free-tile searches, dash landing tiles and whole-grid scans. Every query reads the
 * gridManager and pathfindingManager the constructor stores, so an instance is usable as soon as
 * it is built. Most range work funnels through ReturnTilesInRange, and most reachability tests use
 * GetUnobstructedPath, which ReturnPath shows ignores entities. Distances use -1 for "no path",
 * and several callers test for exactly that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Utility;

public class GridFunctions : TileReader
{

    public GridManager GridManager
    {
        get
        {
            // Explicit downcast of the stored interface; it throws InvalidCastException if the
            // IGridManager passed to the constructor is some other implementation.
            return (GridManager)this.gridManager;
        }
    }

    /// <summary>
    /// Both managers are kept for the life of the object and every query below goes through them,
    /// so neither may be null.
    /// </summary>
    public GridFunctions(IGridManager gridManager, PathfindingManager pathfindingManager)
    {
        this.gridManager = gridManager;
        this.pathfindingManager = pathfindingManager;
    }
    
    #region PATH

    /// <summary>
    /// Happily returns -1 if there is no available path.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public int GetUnobstructedDistance(Position2D start, Position2D target)
    {
        // Distance is counted in steps as Length - 1, so a path of Length 3 gives 2; a null path
        // gives the -1 sentinel that other methods compare against.
        Path path = GetUnobstructedPath(start, target);
        if (path.IsNull()) return -1;
        return path.Length-1;
    }

    public int GetObstructedDistance(Position2D start, Position2D target)
    {
        // Same as GetUnobstructedDistance but through GetPath, which does not ignore entities, so
        // an occupied tile can make this -1 while the unobstructed distance is positive.
        Path path = GetPath(start, target);
        if (path.IsNull()) return -1;
        return path.Length-1;
    }

    public Path ReturnPath(Position2D start, Position2D target, bool willIgnoreEntities = false)
    {
        // willIgnoreEntities selects the unobstructed pathfinder; otherwise entities count as
        // obstacles.
        if (willIgnoreEntities) return GetUnobstructedPath(start, target);
        return GetPath(start, target);
    }

    public bool IsThereAPath(Position2D start, Position2D target)
    {
        // Out-of-grid targets return false before any pathfinding is done.
        if (!IsTileWithinBoundaries(target)) return false;
        return GetPath(start, target).IsValid();
    }

    public Position2D ReturnBestFollowPathDestination(Position2D start, Position2D target, int idealRange, int limitRange, bool unobstructed = false, bool requiresLineOfSight = false)
    {
        // Equal ranges count as increasing, so idealRange = limitRange = 2 tries range 2 once.
        bool isRangeIncreasing = idealRange <= limitRange;

        // Baseline: steps from start to target ignoring entities. A candidate is accepted only
        // when its own distance to target beats this value in the direction set by
        // isRangeIncreasing.
        int unobstructedDistanceLimit = GetUnobstructedDistance(start, target);
        int currentRange = idealRange;
        Path bestCandidate = new Path();
        Position2D bestDestination = Position2D.invalid;
        bool isBestPathFound = false;

        // Check for path existence
        Path directPath = GetUnobstructedPath(start, target);
        // With no entity-ignoring path at all, no range can succeed, so the search ends here with
        // invalid.
        if (!directPath.IsValid())
        {
            WLog.LogWarning("There is no available path from entity to target (" + start.ToString() + " to " + target.ToString() + ")");
            return Position2D.invalid;
        }
        
        // Dealing with point blank target
        if (idealRange == 0 && limitRange == 0)
        {
            WLog.Log("ReturnBestFollowPathDestination() - Dealing with 0 ranges", WLog.LogLevel.verbose);
            
            // Point blank means standing on the target itself, so target is returned only when an
            // entity-respecting path reaches it.
            Path pathToPointBlank =GetPath(start, target);
            if (pathToPointBlank.IsValid())
                return target;
            else
                return Position2D.invalid;
            
        }

        // Going up, ranges idealRange..limitRange inclusive are tried; going down, limitRange
        // itself and range 0 are never tried. Example: ideal 1, limit 3 tries 1, 2, 3; ideal 3,
        // limit 1 tries 3, 2 only. The first range that yields an accepted destination ends the
        // loop.
        while (!isBestPathFound && ((isRangeIncreasing && currentRange <= limitRange) || (!isRangeIncreasing && (currentRange > limitRange && currentRange > 0))))
        {
            bestCandidate = ReturnBestPathToRange(start, target, currentRange, unobstructed, requiresLineOfSight);

            // The destination is the last tile of the shortest path found to a tile at exactly
            // currentRange.
            bestDestination = bestCandidate.IsValid() ? bestCandidate.GetDestination() : Position2D.invalid;

            // This ensures a Traversable path but allows an Obstructed destination
            int candidateUnobstructedDistanceLimit = bestDestination != Position2D.invalid ? GetUnobstructedDistance(bestDestination, target) : -1;
            
            WLog.Log("ReturnBestFollowPathDestination() - Result for range " + currentRange + " = " + bestDestination + ". Unobst dist from destination to target = " + candidateUnobstructedDistanceLimit, WLog.LogLevel.verbose);
            // The destination must exist and still reach the target ignoring entities; -1 from
            // GetUnobstructedDistance rejects it.
            if (bestDestination != Position2D.invalid && candidateUnobstructedDistanceLimit >= 0)
            {
                // Going up, accept a destination closer to the target than start is; going down,
                // accept one farther away. Example going up: start 6 steps from target, candidate
                // 4 steps away is accepted, one 6 steps away is not.
                if (isRangeIncreasing ? candidateUnobstructedDistanceLimit < unobstructedDistanceLimit : candidateUnobstructedDistanceLimit > unobstructedDistanceLimit)
                {
                    isBestPathFound = true;
                }
            }
            

            if (isRangeIncreasing) currentRange++;
            else currentRange--;
        }


        // currentRange has already been stepped past the last tried range here. When the loop runs
        // out, it is one beyond limitRange going up, or equal to limitRange going down, so the
        // test relies on isBestPathFound alone.
        if (isBestPathFound == false)
        {
            // Reached when no tried range produced an accepted destination.
            WLog.Log("ReturnBestFollowPathDestination() - Limit range found", WLog.LogLevel.fundamental);
            return Position2D.invalid;
        }

        WLog.Log("ReturnBestFollowPathDestination() - Best path destination is " + bestDestination, WLog.LogLevel.verbose);
        return bestDestination;
    }

    public Path ReturnBestPathToRanges(Position2D start, Position2D target, int rangeMin, int rangeMax, bool unobstructed = false, bool requiresLineOfSight = false)
    {
        // Ranges are tried from rangeMin upward, both ends included, and the first valid path
        // wins, so a nearer ring beats a farther one even if its path is longer. If rangeMin >
        // rangeMax nothing runs and an empty Path is returned.
        for (int range = rangeMin; range < rangeMax + 1; range++)
        {
            Path bestCandidate = ReturnBestPathToRange(start, target, range, unobstructed, requiresLineOfSight);
            if (bestCandidate.IsValid()) return bestCandidate;
        }
        return new Path();
    }

    private Path ReturnBestPathToRange(Position2D start, Position2D target, int range, bool unobstructed = false, bool requiresLineOfSight = false)
    {
        // Only tiles at exactly this range are listed (lower rings off). With range 0 the list is
        // the target tile alone, which is the case the check further down exempts.
        List<Position2D> availableDestinations = ReturnTilesInRange(target, range, false);
        int targetsLength = availableDestinations.Count;

        // Starting ceiling for the path length; any path of 9999 or more is never kept.
        int lowLength = 9999;
        Path bestCandidate = new Path();
        
        // Each candidate must pass the tile test, optional line of sight to the target, and an
        // entity-ignoring path to the target before a path from start is computed for it.
        for (int d = 0; d < targetsLength; d++)
        {
            Position2D candidate = availableDestinations[d];
            
            // Traversable
            if (unobstructed && !IsTileTraversable(candidate)) 
                continue;
            
            // Walkable
            if (!unobstructed && !IsTileFree(candidate))
                continue;

            // Has Line of Sight
            if (requiresLineOfSight && !HasClearLineOfSight(candidate, target))
                continue;
            
            // Has an unobstructed path from candidate to target (except for point blank range)
            Path candidatePathToTarget = GetUnobstructedPath(candidate, target);
            // A tile needs no path to itself, so the target at range 0 is kept even though its
            // path to itself may not be valid.
            if (!(candidate == target && range == 0) && !candidatePathToTarget.IsValid())
                continue;


            
            // Calculating a path from start to candidate
            Path currentCandidatePath = unobstructed ? GetUnobstructedPath(start, candidate) : GetPath(start, candidate);
            // Only strictly shorter paths replace the best one, so on a tie the candidate listed
            // first by ReturnTilesInRange wins.
            if (currentCandidatePath.IsNull() || currentCandidatePath.Length >= lowLength)
                continue;
            
            lowLength = currentCandidatePath.Length;
            bestCandidate = currentCandidatePath;

        }

        return bestCandidate;
    }
    #endregion

    #region TILES IN RANGE
    public List<Position2D> ReturnEmptyTilesWithTileEffect(Position2D target, int range, string tileEffectId)
    {
        // Positional arguments mean: rings range down to 1, untraversable tiles dropped, target
        // excluded, occupied tiles dropped. The remaining tiles are kept only if one of their
        // applied effects has an effect.MethodName equal to tileEffectId.
        return ReturnTilesInRange(target, range, true, 1, false, false, false, true).Where(x => { Tile t = GetTile(x); return (t.AppliedEffects != null && t.AppliedEffects.Find(b => b.effect.MethodName == tileEffectId) != null); }).ToList();
    }

    public List<Position2D> ReturnTilesInRange(Position2D target, int range, bool doesReturnLowerRanges = true, int minRange = 1, bool doesReturnUntraversable = true, bool doesReturnTarget = false, bool avoidTileEffects = false, bool emptyTilesOnly = false, bool useLineOfSight = false, bool requireWalkableTargetPos = false, bool requireUnblockedTrajectory = false, bool ignoreInvisible = false, bool unobstructedDash = false)
    {
        List<Position2D> tiles;
        // The target is added first and bypasses every filter below when doesReturnTarget is set.
        if (!doesReturnTarget)
        {
            tiles = new List<Position2D>();
        }
        else
        {
            tiles = new List<Position2D>();
            tiles.Add(target);
        }


        // Range is capped at 30, so larger requests return at most rings up to 30.
        if (range > 30) range = 30;

        // Walks the ring of tiles at Manhattan distance exactly range: for each x the tiles (x,
        // range-|x|) and (x, -(range-|x|)). Example range 2: (-2,0), (-1,±1), (0,±2), (1,±1),
        // (2,0), which is 8 tiles; ring r has 4r tiles and ring 0 is the target alone. A negative
        // range runs no iterations.
        for (int x = -range; x < range + 1; x++)
        {
            int absX = Mathf.Abs(x);
            int invY = range - absX;


            Position2D pos1 = target + new Position2D(x, invY);
            Tile tile1 = GetTile(pos1);

            // Filters in order: inside the grid, traversable unless untraversable tiles are
            // allowed, line of sight from target when requested, no applied effects when avoided,
            // and no real held entity when only empty tiles are wanted, where an invisible entity
            // still counts as empty if ignoreInvisible is set.
            if (IsTileWithinBoundaries(pos1))
            {
                if (doesReturnUntraversable || tile1.Traversable)
                {
                    if (!useLineOfSight || HasClearLineOfSight(target, pos1, requireWalkableTargetPos, requireUnblockedTrajectory, ignoreInvisible, unobstructedDash))
                    {
                        if (!avoidTileEffects || (tile1.AppliedEffects == null || tile1.AppliedEffects.Count == 0))
                        {
                            if (!emptyTilesOnly || !tile1.HeldEntity.IsReal() || (tile1.HeldEntity.invisible && ignoreInvisible))
                                tiles.Add(pos1);
                        }
                    }
                }
            }


            // At x = ±range both formulas give the same tile, so the mirrored one is skipped to
            // avoid adding it twice.
            if (invY != 0)
            {
                Position2D tar2 = target + new Position2D(x, -invY);
                Tile tile2 = GetTile(tar2);

                if (IsTileWithinBoundaries(tar2))
                {
                    if (doesReturnUntraversable || tile2.Traversable)
                    {
                        if (!useLineOfSight || HasClearLineOfSight(target, tar2, requireWalkableTargetPos, requireUnblockedTrajectory, ignoreInvisible, unobstructedDash))
                        {
                            if (!avoidTileEffects || (tile2.AppliedEffects == null || tile2.AppliedEffects.Count == 0))
                            {
                                if (!emptyTilesOnly || !tile2.HeldEntity.IsReal() || (tile2.HeldEntity.invisible && ignoreInvisible))
                                    tiles.Add(tar2);
                            }
                        }
                    }
                }
            }
        }


        // Lower rings are added after the outer one, from range - 1 down to minRange, with the
        // same filters. The outer ring is always scanned whatever minRange is: range 2 with
        // minRange 3 still returns ring 2.
        if (doesReturnLowerRanges)
        {
            // Example: range 3, minRange 1 adds ring 3 first, then rings 2 and 1; minRange 0 would
            // also add ring 0, the target.
            for (int f = range - 1; f > minRange - 1; f--)
            {
                for (int x = -f; x < f + 1; x++)
                {
                    int absX = Mathf.Abs(x);
                    int invY = f - absX;

                    Position2D pos1 = target + new Position2D(x, invY);
                    Tile tile1 = GetTile(pos1);

                    if (IsTileWithinBoundaries(pos1))
                    {
                        if (doesReturnUntraversable || tile1.Traversable)
                        {
                            if (!useLineOfSight || HasClearLineOfSight(target, pos1, requireWalkableTargetPos, requireUnblockedTrajectory, ignoreInvisible, unobstructedDash))
                            {
                                if (!avoidTileEffects || (tile1.AppliedEffects == null || tile1.AppliedEffects.Count == 0))
                                {
                                    if (!emptyTilesOnly || !tile1.HeldEntity.IsReal() || (tile1.HeldEntity.invisible && ignoreInvisible))
                                        tiles.Add(pos1);
                                }
                            }
                        }
                    }

                    if (invY != 0)
                    {
                        Position2D tar2 = target + new Position2D(x, -invY);
                        Tile tile2 = GetTile(tar2);

                        if (IsTileWithinBoundaries(tar2))
                        {
                            if (doesReturnUntraversable || tile2.Traversable)
                            {
                                if (!useLineOfSight || HasClearLineOfSight(target, tar2, requireWalkableTargetPos, requireUnblockedTrajectory, ignoreInvisible, unobstructedDash))
                                {
                                    if (!avoidTileEffects || (tile2.AppliedEffects == null || tile2.AppliedEffects.Count == 0))
                                    {
                                        if (!emptyTilesOnly || !tile2.HeldEntity.IsReal() || (tile2.HeldEntity.invisible && ignoreInvisible))
                                            tiles.Add(tar2);
                                    }
                                }
                            }
                        }
                    }
                }
                
                
            }
        }

        return tiles;
    }
    #endregion

    #region DIRECTLY ADJACENT
    public List<Position2D> ReturnDirectlyAdjacentTiles(Position2D target, bool onlyUnobstructed = false, bool onlyTraversable = false)
    {
        int x = target.x;
        int y = target.y;
        // The four orthogonal neighbours, in the order +x, -y, -x, +y; that order decides ties in
        // ReturnAdjacentTileClosestToTarget.
        Position2D[] candidates = new Position2D[] {
            new Position2D(x+1, y),
            new Position2D(x, y - 1),
            new Position2D(x - 1, y),
            new Position2D(x, y + 1)};

        List<Position2D> candidateTiles = new List<Position2D>();

        for (int t = 0; t < candidates.Length; t++)
        {
            Position2D candidate = candidates[t];
            if (!IsTileWithinBoundaries(candidate)) continue;
            // onlyUnobstructed checks walkability, onlyTraversable checks traversability; both may
            // apply together.
            if (onlyUnobstructed && !IsTileWalkable(candidate)) continue;
            if (onlyTraversable && !IsTileTraversable(candidate)) continue;

            candidateTiles.Add(candidate);
        }

        return candidateTiles;
    }

    public Position2D ReturnAdjacentTileClosestToTarget(Position2D origin, Position2D target, bool onlyUnobstructed = false)
    {
        // Only the four orthogonal neighbours are scored, by Manhattan distance rather than path
        // length.
        List<Position2D> availableTiles = ReturnDirectlyAdjacentTiles(origin, onlyUnobstructed);

        int lowScore = 9999999;
        int lowScoreIndex = -1;

        for (int i = 0; i < availableTiles.Count; i++)
        {
            int manhattanDistanceToTarget = GridUtility.GetManhattanDistance(availableTiles[i], target);
            // Strict less-than keeps the first neighbour on ties; e.g. from (0,0) toward (1,1),
            // (1,0) and (0,1) both score 1 and (1,0) is returned.
            if (manhattanDistanceToTarget < lowScore)
            {
                lowScore = manhattanDistanceToTarget;
                lowScoreIndex = i;
            }
        }

        // -1 remains when no neighbour passed the filters, giving invalid.
        if (lowScoreIndex != -1)
        {
            return availableTiles[lowScoreIndex];
        }

        return Position2D.invalid;


    }
    #endregion

    #region AOE TARGETS

    public List<Position2D> ReturnAoeTargets(Position2D reference, Position2D target, Skill skill, TranspositionEntity caster, bool doesIgnoreObstructedPath)
    {
        // The skill's AOE matrix is mirrored on both axes and its center is mirrored with it
        // before the area is placed on the target, scaled by the caster's MagnifyValue.
        bool[,] flippedMatrix = GridUtility.ReturnMirroredMatrix(skill.AreaOfEffect.AOEMatrix, GridUtility.Axis.X | GridUtility.Axis.Y);
        Position2D flippedCenter = GridUtility.ReturnMirroredMatrixCenter(flippedMatrix.GetLength(0), flippedMatrix.GetLength(1), skill.AreaOfEffect.Center);
        AreaOfEffect aoe = new AreaOfEffect(flippedMatrix, flippedCenter);

        SkillActionAoEData data = GridUtility.ReturnPositionedAOE(this.gridManager, target, aoe, reference, false, caster.StatusComponent.MagnifyValue);
        // The affected positions from the placed area are filtered and sorted in place, so the
        // returned list is data.affectedPos itself.
        return ReturnViableTargetPositions(reference, data.affectedPos, doesIgnoreObstructedPath);
    }

    private List<Position2D> ReturnViableTargetPositions(Position2D reference, List<Position2D> positions, bool doesIgnoreObstructedPath)
    {
        // Removes in place from the caller's list; after RemoveAt shifts later items down, i is
        // stepped back so the next item is not skipped.
        for (int i = 0; i < positions.Count; i++)
        {
            if (!GetTile(positions[i]).Traversable)
            {
                positions.RemoveAt(i);
                i--;
            }
            else if (!doesIgnoreObstructedPath && GetUnobstructedDistance(reference, positions[i]) == -1)
            {
                positions.RemoveAt(i);
                i--;
            }
        }
        // The result is ordered by step distance from reference.
        positions = SortPositionsByDistance(reference, positions);
        return positions;
    }

    /// <summary>
    /// Removes impossible destinations from the reference
    /// </summary>
    /// <param name="reference"></param>
    /// <param name="positions"></param>
    public void RemoveWhereObstructedPath(Position2D reference, List<Position2D> positions)
    {
        // Null, empty or invalid-reference input leaves the list unchanged; otherwise the caller's
        // list is modified in place.
        if (positions == null || positions.Count == 0 || reference == Position2D.invalid)
            return;

        for (int i = 0; i < positions.Count; i++)
        {
            if (GetUnobstructedDistance(reference, positions[i]) == -1)
            {
                positions.RemoveAt(i);
                i--;
            }
        }
    }

    public Dictionary<Position2D, Position2D> ReturnInlineAoeViablePositions(Position2D target, AreaOfEffect aoe, bool doesRequireUnobstructed, int rangeOverride)
    {
        // Maps each source tile to the tile just before it toward target: along each of the four
        // directions, the tile at distance r from target and the source one tile farther out at r
        // + 1. Example target (5,5), r = 1: source (7,5) maps to (6,5).
        Dictionary<Position2D, Position2D> nodes = new Dictionary<Position2D, Position2D>(); // <validTansposition, Targetize>
        // A negative rangeOverride falls back to the first dimension of the AOE matrix, so r
        // covers 0..range-1.
        int range = rangeOverride >= 0 ? rangeOverride : aoe.AOEMatrix.GetLength(0);
        Position2D candidatePos = Position2D.zero;
        Tile candidateTile = null;

        // At r = 0 the mapped tile is the target itself and the sources are its four neighbours.
        // Each direction and distance gives a different source tile, so Add never meets a
        // duplicate key.
        for (int r = 0; r < range; r++)
        {
            Position2D[] candidateTargetizePos = new Position2D[]
            {
                new Position2D(target.x + r, target.y),
                new Position2D(target.x - r, target.y),
                new Position2D(target.x, target.y + r),
                new Position2D(target.x, target.y - r),
            };

            Position2D[] candidateSourcePos = new Position2D[]
            {
                new Position2D(target.x + r + 1, target.y),
                new Position2D(target.x - r - 1, target.y),
                new Position2D(target.x, target.y + r + 1),
                new Position2D(target.x, target.y - r - 1),
            };

            Tile[] candidateTargetizeTiles = new Tile[]
            {
                GetTile(candidateTargetizePos[0]),
                GetTile(candidateTargetizePos[1]),
                GetTile(candidateTargetizePos[2]),
                GetTile(candidateTargetizePos[3]),
            };

            for (int i = 0; i < 4; i++)
            {
                // Both the mapped tile and its source must exist and be traversable; the source
                // must also be inside the grid.
                if (candidateTargetizeTiles[i] == null || !candidateTargetizeTiles[i].Traversable) continue;
                candidatePos = candidateSourcePos[i];
                if (!IsTileWithinBoundaries(candidatePos)) continue;
                candidateTile = GetTile(candidatePos);
                if (candidateTile == null || !candidateTile.Traversable) continue;

                // When requested, pairs are also dropped if IsObstructed reports the mapped tile
                // against the target.
                if (doesRequireUnobstructed && IsObstructed(candidateTargetizeTiles[i].Position, target)) continue;

                nodes.Add(candidatePos, candidateTargetizeTiles[i].Position);
            }
        }
        return nodes;
    }

    public Dictionary<Position2D, Position2D> ReturnTargetedInlineAoeViablePositions(Position2D target, int maxRange)
    {
        Dictionary<Position2D, Position2D> nodes = new Dictionary<Position2D, Position2D>(); // <validTansposition, Targetize>
        Position2D candidatePos = Position2D.zero;
        Tile candidateTile = null;

        // Distances run from 1 to maxRange - 1, so maxRange 3 checks at most 8 tiles and maxRange
        // 1 returns an empty map.
        for (int r = 1; r < maxRange; r++)
        {
            Position2D[] candidateTargetizePos = new Position2D[]
            {
                new Position2D(target.x + r, target.y),
                new Position2D(target.x - r, target.y),
                new Position2D(target.x, target.y + r),
                new Position2D(target.x, target.y - r),
            };

            for (int i = 0; i < 4; i++)
            {
                candidatePos = candidateTargetizePos[i];
                if (!IsTileWithinBoundaries(candidatePos)) continue;
                candidateTile = GetTile(candidatePos);
                if (candidateTile == null || !candidateTile.Traversable) continue;

                // Every accepted inline tile maps to the target itself.
                nodes.Add(candidatePos, target);
            }
        }
        return nodes;
    }

    public List<Position2D> ReturnInlineFreeTiles(Position2D target, int minRange, int maxRange, bool clearLineOfSight = true)
    {
        List<Position2D> nodes = new List<Position2D>();
        Tile candidateTile = null;

        // Per direction, the distance of the first untraversable tile met, or -1 while none has
        // been seen; order is +x, -x, +y, -y as in the position array.
        int[] maxFreeTiles = new int[4] { -1, -1, -1, -1 };

        for (int r = 1; r < maxRange; r++)
        {
            Position2D[] arrSearchTilePositions = new Position2D[]
            {
                new Position2D(target.x + r, target.y),
                new Position2D(target.x - r, target.y),
                new Position2D(target.x, target.y + r),
                new Position2D(target.x, target.y - r),
            };

            for (int i = 0; i < 4; i++)
            {
                int currentMax = maxFreeTiles[i];
                // With clearLineOfSight, tiles past a recorded blocker are skipped. Example: a
                // wall at r = 3 along +x records 3, so r = 4 and beyond are not checked in that
                // direction.
                if (clearLineOfSight && currentMax > 0 && currentMax < r) continue;

                Position2D candidatePos = arrSearchTilePositions[i];
                // Tiles outside the grid are skipped without recording a blocker.
                if (!IsTileWithinBoundaries(candidatePos)) continue;
                
                candidateTile = GetTile(candidatePos);

                if (candidateTile.Traversable)
                {
                    // Traversable tiles that are not walkable, such as occupied ones, are left out
                    // but do not stop the scan; only untraversable tiles do.
                    if (r >= minRange && candidateTile.IsWalkable())
                    {
                        nodes.Add(candidatePos);
                    }
                }
                else if ((r < currentMax || currentMax <= 0))
                {
                    // Since r only grows, this records the first untraversable distance in that
                    // direction and is not overwritten afterwards.
                    maxFreeTiles[i] = r;
                }
            }
        }
        return nodes;
    }

    public bool IsInlineWith(Position2D a, Position2D b)
    {
        // Same row or same column; a position is inline with itself.
        return a.x == b.x || a.y == b.y;
    }
    #endregion

    #region POSITION IN GRID

    public Position2D ReturnEmptyTileClosestToCenter(bool ignoreObstucted = false, List<Position2D> excludedPositions = null)
    {
        // The float center from ReturnCenterPos is converted to a grid position before testing.
        Vector2 pos = ReturnCenterPos();
        Position2D center = (Position2D)pos;

        // The center qualifies when free, or only traversable when ignoreObstucted is set, and is
        // not in excludedPositions.
        if ((this.gridManager.IsTileFree(center) || (ignoreObstucted && this.gridManager.IsTileTraversable(center))))
        {
            if (excludedPositions == null || !excludedPositions.Contains(center))
            {
                return center;
            }
        }

        return ReturnEmptyTileClosestToPos(center, ignoreObstucted, excludedPositions);
    }

    public Vector2 ReturnCenterPos()
    {
        // Middle of the index range, e.g. width 9 and height 7 give (4, 3); an even width of 10
        // gives x = 4.5.
        return new Vector2((gridManager.GridWidth - 1) / 2f, (gridManager.GridHeight - 1) / 2f);
    }

    public Position2D ReturnEmptyTileClosestToPos(Position2D targetPos, bool ignoreObstucted = false, List<Position2D> excludedPositions = null)
    {

        // Uses the same acceptance test as the ring search below, so the position itself wins when
        // it qualifies.
        if ((this.gridManager.IsTileFree(targetPos) || (ignoreObstucted && this.gridManager.IsTileTraversable(targetPos))) && (excludedPositions == null || !excludedPositions.Contains(targetPos)))
        {
            return targetPos;
        }
        else
        {
            // Searches rings 1 to 9 around targetPos, each ring exactly and without untraversable
            // tiles, and returns the first qualifying tile in ring order. The result is as close
            // as possible by Manhattan distance, with ties going to the earlier tile in
            // ReturnTilesInRange's order, not by path length.
            for (int range = 1; range < 10; range++)
            {
                List<Position2D> rangeIterables = ReturnTilesInRange(targetPos, range, false, 1, false);
                foreach (Position2D position in rangeIterables)
                {
                    // Without ignoreObstucted a tile must be free; with it, traversable is enough.
                    if ((!ignoreObstucted && this.gridManager.IsTileFree(position)) || (ignoreObstucted && gridManager.IsTileTraversable(position)))
                    {
                        if (excludedPositions == null || !excludedPositions.Contains(position))
                        {
                            return position;
                        }
                    }
                }
            }
            WLog.LogError("Error: ReturnEmptyTileClosestToCenter() couldn't find a single viable tile within 10 range of the center");
        }


        return Position2D.invalid;
    }

    public Position2D ReturnRandomEmptyPos(bool avoidTileEffects = false, bool requireEmptyAdjacent = false, List<Position2D> positionsToAvoid = null)
    {
        int iterations = 0;
        // Without the adjacency requirement, up to 500 uniform random grid positions are drawn and
        // the first walkable one passing the effect and avoid-list filters is returned.
        if (!requireEmptyAdjacent)
        {
            for (int i = 0; i < 500; i++)
            {
                // UnityEngine.Random.Range with int arguments excludes the maximum, so coordinates
                // fall in 0..GridWidth-1 and 0..GridHeight-1.
                int posX = UnityEngine.Random.Range(0, gridManager.GridWidth);
                int posY = UnityEngine.Random.Range(0, gridManager.GridHeight);

                Position2D candidatePos = new Position2D(posX, posY);
                iterations++;
                Tile candidateTile = GetTile(candidatePos);

                // When avoidTileEffects is set, only tiles with a null or empty effect list
                // qualify.
                bool tileEffectCondition = !avoidTileEffects || (avoidTileEffects && (candidateTile.AppliedEffects == null || candidateTile.AppliedEffects.Count == 0));
                if (candidateTile.IsWalkable() && tileEffectCondition)
                {
                    if (positionsToAvoid == null || !positionsToAvoid.Contains(candidatePos))
                    {
                        return candidatePos;
                    }
                }
            }

            WLog.LogError("GridFunctions:ReturnRandomEmptyPos() - Couldn't find an empty random pos after 500 attempts", WLog.LogLevel.fundamental);
            return Position2D.invalid;
        }

        // With the adjacency requirement, each round picks a random walkable seed and searches
        // outward from it; the counter is raised before the check, so 49 rounds run before invalid
        // is returned.
        while (true)
        {
            iterations++;
            if (iterations >= 50)
            {
                WLog.LogWarning("GridFunctions:ReturnRandomEmptyPos() - Couldn't find an empty random pos with empty adjacents after 50 encompassing loops", WLog.LogLevel.fundamental);
                return Position2D.invalid;
            }

            // The seed is drawn without the avoid list; avoidance is applied only when a tile is
            // accepted.
            Position2D searchPos = ReturnRandomEmptyPos(avoidTileEffects, false, null);
            Queue<Position2D> openPositions = new Queue<Position2D>();
            HashSet<Position2D> visitedPositions = new HashSet<Position2D>();

            while (true)
            {
                // Four results means all four orthogonal neighbours are inside the grid and
                // traversable; they may still hold entities.
                List<Position2D> adjacentTiles = ReturnDirectlyAdjacentTiles(searchPos, false, true);
                if (adjacentTiles.Count == 4)
                {
                    if (positionsToAvoid == null || !positionsToAvoid.Contains(searchPos))
                    {
                        return searchPos;
                    }
                }

                // Flood-fills outward over walkable tiles, without tile effects when those are
                // avoided, from the random seed until it finds a tile that qualifies or the region
                // is used up.
                foreach (Position2D adjacent in adjacentTiles)
                {
                    if (!visitedPositions.Contains(adjacent) && GetTile(adjacent).IsWalkable() && (!avoidTileEffects || GetTile(adjacent).AppliedEffects == null || GetTile(adjacent).AppliedEffects.Count == 0))
                    {
                        openPositions.Enqueue(adjacent);
                    }
                }

                // An empty queue means the seed's region held no qualifying tile, so a new random
                // seed is drawn.
                if (openPositions.Count == 0)
                    break;

                searchPos = openPositions.Dequeue();
                visitedPositions.Add(searchPos);
            }
        }
    }



    /// <summary>
    /// Returns the longest possible custom line.
    /// </summary>
    /// <param name="from"></param>
    /// <param name="hasLoS">if TRUE, returns all viable positions with Line of Sight</param>
    /// <param name="range"></param>
    /// <returns></returns>
    public List<Position2D> ReturnFullLineOfSight(Position2D from, bool hasLoS = true, int range = -1)
    {
        // -1 means unlimited, and is treated as 99 rings; past ring 30, the cap of
        // ReturnTilesInRange, no ring is scanned.
        if (range == -1) range = 99;

        // Results are gathered ring by ring, nearest ring first.
        List<Position2D> listPositions = new List<Position2D>();

        // Each ring is taken exactly, without untraversable tiles, and the loop never passes ring
        // 30.
        for (int r = 1; r <= range && r <= 30; r++)
        {
            // Tiles are kept when their line-of-sight result equals hasLoS, so hasLoS false
            // returns the tiles that lack sight from from.
            List<Position2D> nextBatchCandidates = ReturnTilesInRange(from, r, false, 1, false).Where(x => HasClearLineOfSight(from, x) == hasLoS).ToList();
            
            // An empty ring ends the scan only once r has reached the larger grid side; an empty
            // ring before that is skipped and scanning continues. Example: on a 20 by 20 grid an
            // empty ring 20 stops it.
            if (nextBatchCandidates.Count == 0 && r >= Mathf.Max(this.gridManager.GridWidth, this.gridManager.GridHeight))
                break;
            
            listPositions.AddRange(nextBatchCandidates);
        }

        return listPositions;
    }
    #endregion

    public Vector2 GetAverageWorldPosBetweenEntities(List<TranspositionEntity> entities)
    {
        // With no entities the fallback is ReturnCenterPos.
        if (entities == null || entities.Count == 0) return ReturnCenterPos();

        Vector2 sumPositions = Vector2.zero;

        foreach (TranspositionEntity e in entities)
        {
            // Grid coordinates are averaged first and only the mean is converted; e.g. entities at
            // (2,4) and (4,6) average to (3,5) before isometric conversion.
            sumPositions += (Vector2)e.Position;
        }

        sumPositions /= entities.Count;

        return IsometricWorldManager.Instance.CoordinatesToIsometricPos(sumPositions.x, sumPositions.y);
    }

    public Position2D ReturnDashTargetPos(long dashValue, Position2D originPosition, Position2D targetPosition, float dashObstacleTolerance, bool ignoreInvisible, ref bool partialCast, List<Position2D> tilesMovedThrough, bool ignoreEntities)
    {
        // Walks a straight line from origin to target in isometric space and returns the last tile
        // the dash can stand on. Each reached tile is appended once to tilesMovedThrough;
        // partialCast is only ever set to true, never reset.
        int manhattanDistance = GridUtility.GetManhattanDistance(originPosition, targetPosition);

        // The line is sampled twice per Manhattan step: 3 apart gives 6 samples, each a sixth of
        // the way. If origin equals target there are 0 samples, the loop never runs and origin is
        // returned.
        int iterations = manhattanDistance * 2;
        Vector2 originIsoPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(originPosition.x, originPosition.y);
        Vector2 targetIsoPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(targetPosition.x, targetPosition.y);
        Vector2 diff = targetIsoPos - originIsoPos;

        Position2D lastViablePos = originPosition;
        float proximityTolerance = dashObstacleTolerance;

        float tripFraction = 1f / iterations;
        for (int i = 1; i <= iterations; i++)
        {
            Vector2 dashVisualPos = originIsoPos + diff * tripFraction * i;
            Vector2 dashPartialPos = IsometricWorldManager.Instance.IsometricPosToFloatCoordinates(dashVisualPos);

            // A sample only counts when both its fractional coordinates lie within the tolerance
            // of a whole tile; off-center samples are skipped. A tolerance above 0.5 accepts every
            // sample.
            if (Mathf.Abs(dashPartialPos.x - Mathf.RoundToInt(dashPartialPos.x)) >= proximityTolerance ||
                Mathf.Abs(dashPartialPos.y - Mathf.RoundToInt(dashPartialPos.y)) >= proximityTolerance)
                continue;

            Position2D lastDashTile = (Position2D)dashPartialPos;
            // Samples still on the origin tile are skipped, so the origin is neither tested nor
            // added to tilesMovedThrough.
            if (lastDashTile == originPosition) continue;

            // Leaving the grid or going past dashValue Manhattan steps ends the dash without
            // setting partialCast.
            if (!IsTileWithinBoundaries(lastDashTile) || GridUtility.GetManhattanDistance(originPosition, lastDashTile) > dashValue)
                break;

            // With ignoreInvisible, untraversable tiles stop the dash, and a real visible entity
            // also stops it; with ignoreEntities as well, an entity stops it only on the final
            // sample, which lies on the target tile.
            if (ignoreInvisible)
            {
                if (!IsTileTraversable(lastDashTile))
                {
                    partialCast = true;
                    break;
                }
                else
                {
                    EntityID dashedEntityId = GetTileHeldEntity(lastDashTile);
                    if (dashedEntityId != null && dashedEntityId.IsReal() && !dashedEntityId.invisible)
                    {
                        if (!ignoreEntities || (ignoreEntities && i == iterations))
                        {
                            partialCast = true;
                            break;
                        }
                    }
                }
            }
            else if (ignoreEntities)
            {
                if (i == iterations && !IsTileWalkable(lastDashTile))
                {
                    partialCast = true;
                    break;
                }
                if (i != iterations && !IsTileTraversable(lastDashTile))
                {
                    partialCast = true;
                    break;
                }
                    
            }
            else
            {
                // With neither flag, every tile passed must be walkable.
                if (!IsTileWalkable(lastDashTile))
                {
                    partialCast = true;
                    break;
                }
            }

            // Only tiles that passed the checks for their mode become the landing candidate.
            lastViablePos = lastDashTile;

            if (!tilesMovedThrough.Contains(lastDashTile))
                tilesMovedThrough.Add(lastDashTile);

        }

        return lastViablePos;
    }
    #region TILES RETURNING
    public List<Position2D> GetAllTilesThatBlockLoS()
    {
        List<Position2D> positions = new List<Position2D>();
        // Every cell of the tile matrix is visited using its own bounds; each non-null tile that
        // blocks line of sight contributes its own Position.
        Tile[,] gridMatrix = this.gridManager.GetTileGrid().GetMatrix();

        int arrAXLowerBound = gridMatrix.GetUpperBound(0);
        int arrAYLowerBound = gridMatrix.GetUpperBound(1);

        for (int x = gridMatrix.GetLowerBound(0); x <= arrAXLowerBound; x++)
            for (int y = gridMatrix.GetLowerBound(1); y <= arrAYLowerBound; y++)
            {
                Tile currentTile = gridMatrix[x, y];
                if (currentTile != null && currentTile.BlocksLoS)
                {
                    positions.Add(currentTile.Position);
                }
            }
                

        return positions;
    }
    public List<Position2D> GetAllTraversableTiles()
    {
        List<Position2D> positions = new List<Position2D>();
        // Same full scan as GetAllTilesThatBlockLoS, keeping traversable tiles instead.
        Tile[,] gridMatrix = this.gridManager.GetTileGrid().GetMatrix();

        int arrAXLowerBound = gridMatrix.GetUpperBound(0);
        int arrAYLowerBound = gridMatrix.GetUpperBound(1);

        for (int x = gridMatrix.GetLowerBound(0); x <= arrAXLowerBound; x++)
            for (int y = gridMatrix.GetLowerBound(1); y <= arrAYLowerBound; y++)
            {
                Tile currentTile = gridMatrix[x, y];
                if (currentTile != null && currentTile.Traversable)
                {
                    positions.Add(currentTile.Position);
                }
            }


        return positions;
    }


    public List<EntityID> ReturnEntityIdsOnTiles(List<Position2D> positions)
    {
        List<EntityID> entityIds = new List<EntityID>();

        // Positions outside the grid are skipped; a position listed twice yields its entity twice.
        foreach (Position2D pos in positions)
        {
            if (IsTileWithinBoundaries(pos))
            {
                EntityID heldEntityId = GetTileHeldEntity(pos);

                // Only non-null ids that report IsReal are collected.
                if (heldEntityId != null && heldEntityId.IsReal())
                {
                    entityIds.Add(heldEntityId);
                }
            }
        }


        return entityIds;
    }
    #endregion

    #region TILE READER ACCESS


    /// <summary>
    /// Public pass-throughs so callers outside the class hierarchy can run the inherited tile
    /// checks.
    /// </summary>
    public bool IsTileWalkablePublic(Position2D position)
    {
        return IsTileWalkable(position);
    }

    public bool IsTileTraversablePublic(Position2D position)
    {
        return IsTileTraversable(position);
    }

    public bool DoesTileBlockLosPublic(Position2D position)
    {
        return DoesTileBlockLos(position);
    }

    public bool IsTileTraversableAndHasClearLosPublic(Position2D position)
    {
        return IsTileTraversableAndHasClearLos(position);
    }
    public bool IsTileWithinBoundariesPublic(Position2D position)
    {
        // The invalid sentinel is rejected before the bounds check.
        if (position == Position2D.invalid) return false;
        return IsTileWithinBoundaries(position);
    }

    public Tile GetTilePublic(Position2D position)
    {
        // The invalid sentinel yields null without a tile lookup.
        if (position == Position2D.invalid) return null;
        return GetTile(position);
    }
    #endregion

    public List<Position2D> SortPositionsByDistance(Position2D reference, List<Position2D> positions)
    {
        // Sorts the given list in place and returns that same list. Unreachable positions score -1
        // and sort first, and List.Sort is not stable, so equal distances may reorder. Each
        // comparison runs two pathfinding queries.
        positions.Sort((x, y) => GetUnobstructedDistance(reference, x).CompareTo(GetUnobstructedDistance(reference, y)));
        return positions;
    }

}

/*
 * Grid helpers for a tile map: distance measures, placing and growing area-of-effect shapes, and
 * assorted extension methods. ReturnPositionedAOE takes a boolean shape matrix with a center cell.
 * It can turn that shape to face from caster toward target through ReturnAxisReversedMatrix and
 * ReturnMirroredMatrix, then maps each true cell onto the grid around the target. It keeps only
 * in-bounds traversable tiles and can widen the set through EnlargeAoe, which draws on
 * GetPositionsInRange. The remaining members hold no state: an arc interpolation, exit-flag
 * inversion, neighbour lookup, random ranges, sub-biome flag tests and string scans.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Transposition;
using Mitevel.Tiles;

namespace Mitevel.Utility {

	public static class GridUtility {
		#region Basic 
		public static int GetManhattanDistance(Position2D start, Position2D end) {
			int X = Mathf.Abs(start.x - end.x);
			int Y = Mathf.Abs(start.y - end.y);
			return X + Y;
		}
		/// <summary>
		/// Larger of the two axis gaps, so (0,0) to (3,5) gives 5 where the Manhattan distance
		/// gives 8.
		/// </summary>
		public static int GetMaxAxisDistance(Position2D start, Position2D end) {
			int X = Mathf.Abs(start.x - end.x);
			int Y = Mathf.Abs(start.y - end.y);
			return (X < Y) ? Y : X;
		}
		public static float GetManhattanDistance(Vector2 start, Vector2 end) {
			float X = Mathf.Abs(start.x - end.x);
			float Y = Mathf.Abs(start.y - end.y);
			return X + Y;
		}
		#endregion

		#region Positioning AOEs 
		/// <summary>
		/// The shape as stored is used unchanged when the target lies mostly to the right of the
		/// caster. A mostly vertical direction transposes it, and a target below turns it 180
		/// degrees as well; a target mostly to the left turns it 180 degrees. The returned distance
		/// is the largest Manhattan gap from the target among the shape's kept cells, measured
		/// before any enlargement.
		/// </summary>
		public static SkillActionAoEData ReturnPositionedAOE(IGridManager gridManager, Position2D targetPosition, AreaOfEffect areaOfEffect, Position2D casterPosition, bool doesFollowCasterOrientation, int enlargeAoe = 0){
			bool[,] rotatedMatrix = areaOfEffect.AOEMatrix;
			Position2D rotatedCenter = areaOfEffect.Center;
			List<Position2D> rotatedAffectedPositions = new List<Position2D>();

			int rotatedMatrixWidth = rotatedMatrix.GetLength(0);
			int rotatedMatrixHeight = rotatedMatrix.GetLength(1);

			int maxManhattanDistanceInUse = 0;
			if (doesFollowCasterOrientation) {
				// Ties count as vertical: caster (0,0) and target (2,2) take this branch.
				if (Mathf.Abs(casterPosition.x - targetPosition.x) <= Mathf.Abs(casterPosition.y - targetPosition.y)) {
					int tempSwap = rotatedMatrixWidth;
					rotatedMatrixWidth = rotatedMatrixHeight;
					rotatedMatrixHeight = tempSwap;
					rotatedMatrix = ReturnAxisReversedMatrix(rotatedMatrix);
					rotatedCenter = new Position2D(rotatedCenter.y, rotatedCenter.x);
					if (targetPosition.y < casterPosition.y) {
						rotatedMatrix = ReturnMirroredMatrix(rotatedMatrix, Axis.X | Axis.Y);
						// The center moves with the flip: in a width-3 matrix, center x 0 becomes
						// 2.
						rotatedCenter = new Position2D(rotatedMatrixWidth - rotatedCenter.x - 1, rotatedMatrixHeight - rotatedCenter.y - 1);
					}
				} else if (targetPosition.x < casterPosition.x) {
					rotatedMatrix = ReturnMirroredMatrix(rotatedMatrix, Axis.X | Axis.Y);
					rotatedCenter = new Position2D(rotatedMatrixWidth - rotatedCenter.x - 1, rotatedMatrixHeight - rotatedCenter.y - 1);
				}
			}

			for (int i = 0; i < rotatedMatrixWidth; i++) {
				for (int j = 0; j < rotatedMatrixHeight; j++) {
					bool isPartOfShape = rotatedMatrix[i, j];
					if (isPartOfShape) {
						// Offset from the shape's center, so with center (1,1) the cell (0,2)
						// lands at target plus (-1,1).
						Position2D x = new Position2D(-(rotatedCenter.x - i), -(rotatedCenter.y - j));
						Position2D pos = targetPosition + x;
						{
							// The bounds test runs first, so GetTile is only asked for positions
							// on the grid.
							if (gridManager.IsWithinMatrixBoundaries(pos) && gridManager.GetTile(pos).Traversable) {
								if (isPartOfShape) {
									int manhattanDistance = GetManhattanDistance(targetPosition, pos);
									if (manhattanDistance > maxManhattanDistanceInUse) { maxManhattanDistanceInUse = manhattanDistance; }
									rotatedAffectedPositions.Add(pos);
								}
							}
						}
					}
				}
			}

			// A 1x1 shape is never enlarged. The caster's tile is dropped from the growth only
			// when the skill targets the caster and the base shape did not already cover it.
			if (enlargeAoe > 0 && (rotatedMatrixWidth > 1 || rotatedMatrixHeight > 1)) {
				bool excludeCasterPosition = (targetPosition == casterPosition && !rotatedAffectedPositions.Contains(casterPosition)) ? true : false;
				EnlargeAoe(gridManager, rotatedAffectedPositions, casterPosition, excludeCasterPosition, enlargeAoe);
			}

			return new SkillActionAoEData(rotatedAffectedPositions, maxManhattanDistanceInUse);
		}


		/// <summary>
		/// Changes the given list in place. It gathers every in-bounds position within Manhattan
		/// distance value of an original cell, skipping cells already affected and repeats, and
		/// then appends the traversable ones. The loop bound stays fixed because nothing is added
		/// until the second loop.
		/// </summary>
		public static void EnlargeAoe(IGridManager gridManager, List<Position2D> affectedPositions, Position2D casterPos, bool excludeCasterPos, int value) {
			System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
			
			List<Position2D> adjacentRenewedAffectedPositions = new List<Position2D>();
			List<Position2D> collectedAdjacentPositions = new List<Position2D>();

			for (int i = 0; i < affectedPositions.Count; i++) {

				var rangeSensibleTile = GetPositionsInRange(affectedPositions[i], value);
				foreach (Position2D position in rangeSensibleTile) {
					if (!affectedPositions.Contains(position) && (!collectedAdjacentPositions.Contains(position)) && gridManager.IsWithinMatrixBoundaries(position)) {
						collectedAdjacentPositions.Add(position);
					}
				}
			}

			// Traversability is checked here, after the bounds filter, so GetTile only sees grid
			// positions.
			foreach(Position2D position in collectedAdjacentPositions) {
				if (gridManager.GetTile(position).Traversable) {
					affectedPositions.Add(position);
				}
			}

			if (excludeCasterPos) {
				if (affectedPositions.Contains(casterPos)) { affectedPositions.Remove(casterPos); }
			}
			stopwatch.Stop();
		}


		/// <summary>
		/// Returns just the new ring of orthogonal neighbours and leaves the input untouched.
		/// Blocked or off-grid source cells do not spread, and a neighbour touching two source
		/// cells is listed once for each.
		/// </summary>
		public static List<Position2D> IncrementAoeByOne(IGridManager gridManager, List<Position2D> affectedPositions) {
			List<Position2D> adjacentRenewedAffectedPositions = new List<Position2D>();
			
			foreach (Position2D pos in affectedPositions) {
				//exclude AOE extension if applied on blocked tile
				if (gridManager.IsWithinMatrixBoundaries(pos) && gridManager.GetTile(pos).Traversable) {
					foreach (Position2D adjPos in GetAdjacentPositions(pos)) {
						if (!affectedPositions.Contains(adjPos)) {
							//exclude AOE extension if it applies on wall or blocked tiles
							if (gridManager.IsWithinMatrixBoundaries(adjPos) && gridManager.GetTile(adjPos).Traversable) {
								adjacentRenewedAffectedPositions.Add(adjPos);
							}
						}
					}
				}
			}

			return adjacentRenewedAffectedPositions;
		}

		/// <summary>
		/// Builds a diamond of every offset with Manhattan distance at most range, center included,
		/// outer ring first. Range 1 gives 5 positions: (-1,0), (0,1), (0,-1), (1,0) and the
		/// center. A negative range gives an empty list.
		/// </summary>
		public static List<Position2D> GetPositionsInRange(Position2D center, int range) {
			List<Position2D> rangePositions = new List<Position2D>();

			const int hardCapRange = 30;
			if (range > hardCapRange) {
				range = hardCapRange;
			}
				for (int i = range; i > -1; i--) {
					for (int j = -i; j < i + 1; j++) {
						var distanceX = Mathf.Abs(j);
						var distanceY = i - distanceX;
						Position2D positionA = center + new Position2D(j, distanceY);
						rangePositions.Add(positionA);
						// On the ring's left and right tips distanceY is 0, so the mirrored point
						// would repeat positionA.
						if (distanceY != 0) {
							Position2D positionB = center + new Position2D(j, -distanceY);
							rangePositions.Add(positionB);
						}
					}
				}				
			return rangePositions;
		}
		#endregion

		#region Parabola
		/// <summary>
		/// x moves linearly while y adds an arc that is 0 at t=0 and t=1 and peaks at height when
		/// t=0.5: -4h(0.25)+4h(0.5)=h.
		/// </summary>
		public static Vector2 Parabola(Vector2 start, Vector2 end, float height, float t) {
			return new Vector2(Vector2.Lerp(start, end, t).x, ParabolaFunc(t, height) + Mathf.Lerp(start.y, end.y, t));
		}

		private static float ParabolaFunc(float x, float height) {
			return - 4 * height * x * x + 4 * height * x;
		}
		#endregion

		#region SubFunctions AOEs Rotation
		/// <summary>
		/// Transpose: result[i,j] is matrix[j,i], with the dimensions swapped.
		/// </summary>
		public static bool[,] ReturnAxisReversedMatrix(bool[,] matrix) {
			int matrixWidth = matrix.GetLength(0);
			int matrixHeight = matrix.GetLength(1);
			bool[,] axisReversedMatrix = new bool[matrixHeight, matrixWidth];
			for (int i = 0; i < matrixHeight; i++) {
				for (int j = 0; j < matrixWidth; j++) {
					axisReversedMatrix[i, j] = matrix[j, i];
				}
			}
			return axisReversedMatrix;
		}

		public enum Axis { X = 1, Y = 2 }

		/// <summary>
		/// The flags can combine, and X|Y gives a 180-degree turn. With width 3, result column 0
		/// reads source column 2.
		/// </summary>
		public static bool[,] ReturnMirroredMatrix(bool[,] matrix, Axis axis) {
			int matrixWidth = matrix.GetLength(0);
			int matrixHeight = matrix.GetLength(1);
			bool[,] mirroredMatrix = new bool[matrixWidth, matrixHeight];

			int j = 0;
			int k = 0;

			for (int i = 0; i < matrixWidth; i++) {
				for (int l = 0; l < matrixHeight; l++) {
					j = (axis & Axis.X) != 0 ? matrixWidth - i - 1 : i;
					k = (axis & Axis.Y) != 0 ? matrixHeight - l - 1 : l;
					mirroredMatrix[i, l] = matrix[j, k];
				}
			}

			return mirroredMatrix;
		}

		/// <summary>
		/// Gives the same result as the center arithmetic written inline in ReturnPositionedAOE.
		/// </summary>
		public static Position2D ReturnMirroredMatrixCenter(int matrixWidth, int matrixHeight, Position2D center) {
			return new Position2D(matrixWidth - 1 - center.x, matrixHeight - 1 - center.y);
		}
		#endregion

		#region Misc
		/// <summary>
		/// Each flag is inverted on its own, so RIGHT|TOP becomes LEFT|BOT, and 0 stays 0.
		/// </summary>
		public static MapRoom.Exits OppositeExit(MapRoom.Exits exit) {
			MapRoom.Exits returned = 0;
			if ((exit & MapRoom.Exits.RIGHT_EXIT) != 0) {
				returned |= MapRoom.Exits.LEFT_EXIT;
			} if ((exit & MapRoom.Exits.TOP_EXIT) != 0) {
				returned |= MapRoom.Exits.BOT_EXIT;
			} if ((exit & MapRoom.Exits.LEFT_EXIT) != 0) {
				returned |= MapRoom.Exits.RIGHT_EXIT;
			} if ((exit & MapRoom.Exits.BOT_EXIT) != 0) {
				returned |= MapRoom.Exits.TOP_EXIT;
			}
			return returned;
		}

		/// <summary>
		/// Order is right, up, left, down.
		/// </summary>
		public static Position2D[] GetAdjacentPositions(this Position2D center) {
			return new Position2D[] { new Position2D(center.x + 1, center.y), new Position2D(center.x, center.y + 1), new Position2D(center.x - 1, center.y), new Position2D(center.x, center.y - 1) };
		}
		#endregion

		#region MyExtendedMethods
		public static float Rand(this Vector2 target) {
			return UnityEngine.Random.Range(target.x, target.y);
		}

		/// <summary>
		/// Unity's integer Range excludes its maximum, hence the +1: (2,4) yields 2, 3 or 4.
		/// </summary>
		public static int Rand(this Vector2Int target) {
			return UnityEngine.Random.Range(target.x, target.y + 1);
		}
		
		/// <summary>
		/// Both bounds are inclusive.
		/// </summary>
		public static bool IsBetween(this int x, int min, int max) {
			return (x >= min) && !(x > max);
		}

		/// <summary>
		/// A value of zero or below acts as a wildcard. Matches needs one shared flag, while
		/// Contains below needs all of otherSubBiome's flags.
		/// </summary>
		public static bool Matches(this SubBiome subBiome, SubBiome otherSubBiome) {
			if (subBiome <= 0 || otherSubBiome <= 0) {
				return true;
			}
			return ((subBiome & otherSubBiome) != 0);
		}

		public static bool Contains (this SubBiome subBiome, SubBiome otherSubBiome) {
			if (subBiome <= 0 || otherSubBiome <= 0) {
				return true;
			}
			return ((subBiome & otherSubBiome) == otherSubBiome);
		}

		public static string NoHtml(this string target) {
			// The lazy pattern removes each tag on its own, so "<b>hi</b>" becomes "hi".
			return System.Text.RegularExpressions.Regex.Replace(target, "<.*?>", String.Empty);
		}

		public static List<int> AllIndexesOf(this string str, string searchstring) {
			List<int> indexes = new List<int>();
			// Resumes after the end of each match, so the hits never overlap: "aa" in "aaaa" gives
			// 0 and 2.
			for (int i = str.IndexOf(searchstring); i != -1; i = str.IndexOf(searchstring, i + searchstring.Length)) {
				indexes.Add(i);
			}
			return (indexes);
		}

		public static List<int> AllIndexesOfAny(this string str, char[] chars) {
			List<int> indexes = new List<int>();
			// Advances one character at a time, so every position holding any of the chars is
			// listed.
			for (int i = str.IndexOfAny(chars); i != -1; i = str.IndexOfAny(chars, i + 1)) {
				indexes.Add(i);
			}
			return (indexes);
		}

		#endregion
	}
}

/*
 * Tests the tile grid through GridFunctions: routes around walls, blocking by entities, and
 * isometric conversion. Room builds every grid the same way: traversable tiles, then the listed
 * walls, then a GridManager and a PathfindingManager over it, as the game searches its rooms. The
 * tests read paths and distances only through GridFunctions.
 */
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using UnityEngine;
using Xunit;

public class GridTests
{
	// A width x height room of traversable tiles, minus the walls, searched as the game searches it.
	private static GridFunctions Room(int width, int height, params Position2D[] walls)
	{
		Tile[,] tiles = new Tile[width, height];
		for (int x = 0; x < width; x++)
			for (int y = 0; y < height; y++)
				tiles[x, y] = new Tile(new Position2D(x, y), true, false);
		foreach (Position2D wall in walls)
			tiles[wall.x, wall.y].SetTraversable(false);

		GridManager gridManager = new GridManager(new TileGrid(tiles));
		return new GridFunctions(gridManager, new PathfindingManager(gridManager));
	}

	[Fact]
	public void PathGoesAroundABlockedTile()
	{
		GridFunctions grid = Room(3, 3, new Position2D(1, 0), new Position2D(1, 1));

		// With (1,0) and (1,1) walled, the only way goes up column 0 to y = 2, across and back
		// down: 7 positions, including the start and the end.
		Path path = grid.ReturnPath(new Position2D(0, 0), new Position2D(2, 0));

		List<Position2D> expected = new List<Position2D> {
			new Position2D(0, 0), new Position2D(0, 1), new Position2D(0, 2), new Position2D(1, 2),
			new Position2D(2, 2), new Position2D(2, 1), new Position2D(2, 0) };
		Assert.Equal(expected, path.GetPositions());
	}

	[Fact]
	public void AnEntityBlocksUnlessEntitiesAreIgnored()
	{
		GridFunctions grid = Room(3, 1);
		// The middle of a 3x1 room holds an entity, so the only way from one end to the other goes
		// through it.
		grid.GetTilePublic(new Position2D(1, 0)).SetEntity(new EntityID(), false);

		// Obstructed distance gives -1 when no path exists; the unobstructed distance ignores the
		// entity and gives 2.
		Assert.Equal(-1, grid.GetObstructedDistance(new Position2D(0, 0), new Position2D(2, 0)));
		Assert.Equal(2, grid.GetUnobstructedDistance(new Position2D(0, 0), new Position2D(2, 0)));
		// An occupied destination can still be reached, as a chest or a target is.
		Assert.Equal(1, grid.GetObstructedDistance(new Position2D(0, 0), new Position2D(1, 0)));
	}

	[Fact]
	public void IsometricConversionGoesBothWays()
	{
		EngineLoop.Clear();
		// After the clear, Instance gives a new world manager with its default settings, which the
		// expected positions assume.
		IsometricWorldManager world = IsometricWorldManager.Instance;

		Vector2 isoPos = world.CoordinatesToIsometricPos(2, 3);

		Assert.Equal(new Vector2(-1f, 3.5f), isoPos);
		Assert.Equal(new Position2D(2, 3), world.IsometricPosToCoordinates(isoPos));
		// The float version keeps fractions instead of rounding to a tile.
		Assert.Equal(new Vector2(1.75f, 2.25f), world.IsometricPosToFloatCoordinates(new Vector2(-0.5f, 3f)));
	}
}

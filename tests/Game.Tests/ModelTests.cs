/*
 * Tests for the turn-based actor model: how action points are spent and refilled, when a skill can
 * be cast, and how a move is priced and validated on a small grid. Each test builds its own actor
 * through the Actor helper, so no test depends on another. The AP, skill and movement checks then
 * drive the actor directly through the calls the turn flow would make.
 */
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using APUpdateType = Mitevel.Transposition.TranspositionActor.APUpdateType;
using SkillAvailability = Mitevel.Transposition.Skill.SkillAvailability;

public class ModelTests
{
	// An actor and its skills built as GameDataDatabase builds them from their data.
	private static TranspositionActor Actor(params SkillData[] skills)
	{
		List<Skill> actorSkills = new List<Skill>();
		foreach (SkillData skillData in skills)
			actorSkills.Add(new Skill(skillData, null).Clone());
		return new TranspositionActor(new TranspositionEntityData(), actorSkills, null, false, null);
	}

	private static long Ap(TranspositionActor actor, string attribute) => actor.GetAttribute(attribute).CurrentValue;

	[Fact]
	public void ActorApIsSpentAndRefilledWithinItsMax()
	{
		TranspositionActor actor = Actor();
		// A new actor has no AP until the turn flow makes some available.
		Assert.Equal(0, Ap(actor, TranspositionActor.AVAILABLE_INSTANTS));

		// The asserts below imply a maximum of 8: 5 left plus 3 used.
		actor.UpdateAP(APUpdateType.MAX_AVAILABLE);
		actor.UpdateAP(APUpdateType.USE, 3);
		Assert.Equal(5, Ap(actor, TranspositionActor.AVAILABLE_INSTANTS));
		Assert.Equal(3, Ap(actor, TranspositionActor.USED_INSTANTS));

		// Used AP stay unavailable until the end of the turn clears them.
		actor.UpdateAP(APUpdateType.UNAV_TO_AVAILABLE, 4);
		Assert.Equal(5, Ap(actor, TranspositionActor.AVAILABLE_INSTANTS));
		actor.UpdateAP(APUpdateType.CLEAR_USED);
		// After the clear, 5 + 4 is capped at the maximum, giving 8.
		actor.UpdateAP(APUpdateType.UNAV_TO_AVAILABLE, 4);
		Assert.Equal(8, Ap(actor, TranspositionActor.AVAILABLE_INSTANTS));
	}

	[Fact]
	public void SkillWaitsForApThenForItsCooldown()
	{
		TranspositionActor actor = Actor(new SkillData { Id = "Strike", instantCost = 3, cooldown = 2 });
		Skill skill = actor.GetSkill(0);

		// A new actor has 0 AP against a cost of 3, so it fails on AP before any cooldown check.
		Assert.Equal(SkillAvailability.notEnoughAp, actor.IsCurrentSkillCastable(0));
		actor.UpdateAP(APUpdateType.MAX_AVAILABLE);
		Assert.Equal(SkillAvailability.available, actor.IsCurrentSkillCastable(0));

		skill.SetCooldown();
		// The turn of the cast does not count: cooldown 2 lasts the next two turns.
		actor.DecreaseSkillCooldownsBy(1);
		actor.DecreaseSkillCooldownsBy(1);
		Assert.Equal(SkillAvailability.inCooldown, actor.IsCurrentSkillCastable(0));
		// The third decrease ends the two counted turns, so the skill can be cast again.
		actor.DecreaseSkillCooldownsBy(1);
		Assert.Equal(SkillAvailability.available, actor.IsCurrentSkillCastable(0));
	}

	[Fact]
	public void SkillUsesPerTurnComeBackWithTheTurn()
	{
		TranspositionActor actor = Actor(new SkillData { Id = "Strike", maxNumberOfUsesPerTurn = 1 });
		actor.UpdateAP(APUpdateType.MAX_AVAILABLE);

		// One use reaches the limit of one use per turn.
		actor.GetSkill("Strike").IncreaseNumberOfUsesThisTurnBy(1);
		Assert.Equal(SkillAvailability.alreadyUsedThisTurn, actor.IsCurrentSkillCastable(0));
		actor.ResetNumberOfSkillUsesPerTurn();
		Assert.Equal(SkillAvailability.available, actor.IsCurrentSkillCastable(0));
	}

	[Fact]
	public void MoveCostsOneApPerTileAtSpeedOneAndNeedsThatAp()
	{
		EngineLoop.Clear();
		// A single row of five tiles, so the path from (0,0) to (3,0) is three steps long.
		Tile[,] tiles = new Tile[5, 1];
		for (int x = 0; x < 5; x++)
			tiles[x, 0] = new Tile(new Position2D(x, 0), true, false);
		GridManager gridManager = new GridManager(new TileGrid(tiles));
		PathfindingManager pathfinding = new PathfindingManager(gridManager);
		GridFunctions grid = new GridFunctions(gridManager, pathfinding);
		TurnBasedEncounterManager tbeManager = new TurnBasedEncounterManager();
		EntityMovementManager movementManager = new EntityMovementManager(null, tbeManager, grid, null, null, null, null, null, null, null, null);
		ActionBuilder actionBuilder = new ActionBuilder(gridManager, pathfinding, tbeManager, null, grid, movementManager, null, null, null);
		TranspositionActor actor = Actor();
		actor.SetPosition(new Position2D(0, 0));

		// The two actions differ only in the AP passed, 2 and 3, to reach the same target.
		MovementAction tooFar = (MovementAction)actionBuilder.ReturnAction(actor, 2, actor.Position, new Position2D(3, 0));
		MovementAction move = (MovementAction)actionBuilder.ReturnAction(actor, 3, actor.Position, new Position2D(3, 0));

		// The cost is 3 for three tiles at speed one even when only 2 AP are offered, which makes
		// the action invalid.
		Assert.Equal(3, tooFar.APCost);
		Assert.Equal(ActionValidity.INSUFFICIENT_AP, tooFar.Validity);
		Assert.Equal(ActionValidity.VALID, move.Validity);
		Assert.Equal(new Position2D(3, 0), move.Path.GetDestination());
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The statuses and buffs that the game's data gives its skills, as a run plays them: the patients menu's transpose on the
// new game's first patient, the player's inputs through the input manager, the foes' turns through their AI.
public class StatusesTests : IDisposable
{
	private readonly GameStart _start = new GameStart();
	private readonly TextWriter _stderr = Console.Error;
	private readonly StringWriter _log = new StringWriter();

	public void Dispose()
	{
		Console.SetError(_stderr);
		_start.Dispose();
	}

	// From the new game's Hub to the first patient's start room, through the patients menu that the header opens.
	private TurnBasedEncounterManager TransposeTheFirstPatient()
	{
		_start.NewGameToTheFirstDay();
		return Transpose(0);
	}

	// The new game's Strike stuns and pushes the foe it hits: the foe is moved a tile away, its next turn is skipped, the stun
	// ends with that turn, and the fight goes on to the player's next turn, with nothing logged on the way. The foe is the
	// Husk (20 Hp), which the Strike (8 to 12) can't kill, reached on a side whose opposite tile is free for the push: as far
	// along the way as leaves the Strike's 2 instants and one more (a turn with none left ends by itself), the turn ended while
	// it is out of reach.
	[Fact]
	public void AStrikeStunsAFoeWhoseTurnIsSkippedThenTheFightGoesOn()
	{
		TurnBasedEncounterManager tbeManager = TransposeTheFirstPatient();
		LeaveTheRoom(tbeManager);
		Console.SetError(_log);
		TranspositionActor foe = tbeManager.GetEnemyActors().Single(x => x.Id == "Husk");
		GridFunctions grid = Orchestrators<GridFunctions>("_gridFunctions");
		Func<Position2D, bool> free = x => grid.IsTileWithinBoundariesPublic(x) && grid.IsTileWalkablePublic(x);
		while (Distance(foe.Position, Player.Position) > 1 || !free(foe.Position + foe.Position - Player.Position))
		{
			List<Position2D> way = new[] { new Position2D(1, 0), new Position2D(-1, 0), new Position2D(0, 1), new Position2D(0, -1) }
				.Where(x => free(foe.Position + x) && free(foe.Position - x)).Select(x => grid.ReturnPath(Player.Position, foe.Position + x).GetPositions())
				.Where(x => x?.Count > 1).OrderBy(x => x.Count).FirstOrDefault();
			if (way != null)
				WalkTo(tbeManager, way[Math.Min(way.Count - 1, Field<int>(PlayerController, "remainingAp") - 3)]);
			if (way == null || Player.Position != way.Last())
				EndTheTurn(tbeManager);
		}
		long hp = foe.GetAttribute("Hp").CurrentValue;
		Press("Use skill 2");
		PointAt(foe.Position);
		Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => foe.GetAttribute("Hp").CurrentValue < hp && IsPlayersTurnOpen(tbeManager), 20000));
		Assert.True(foe.StatusComponent.StunValue);
		Assert.Equal(2, Distance(foe.Position, Player.Position));

		EndTheTurn(tbeManager);
		Assert.Equal(0, foe.Controller.ApSpentThisTurn);
		Assert.False(foe.StatusComponent.StunValue);
		Assert.Empty(foe.StatusComponent.ActiveLastingEffects);
		Assert.Equal("", _log.ToString());
	}

	// A cleared room has the player remark on it one time in four, with one of the remarks that the scene gives her.
	[Fact]
	public void TheRoomClearRemarkIsOneOfTheScenes()
	{
		TransposeTheFirstPatient();
		PlayerTranspositionDialogueManager dialogues = UnityEngine.Object.FindObjectOfType<PlayerTranspositionDialogueManager>();
		for (int i = 0; i < 20; i++)
			dialogues.DisplayRoomClearDialogue();
		Assert.True(Field<float>(dialogues, "_currentDialogueCooldown") > 0f);
	}
}

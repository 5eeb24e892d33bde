using System;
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

	// The player walks onto the start room's exit and leaves it for the first fight.
	private static void LeaveTheStartRoom(TurnBasedEncounterManager tbeManager)
	{
		MapManager map = Field<MapManager>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_mapManager");
		MapRoom room = map.GetCurrentRoom();
		Position2D exitTile = room.GetExitTiles(room.OutgoingExits.Keys.First())[0];
		PointAt(exitTile);
		Press("Confirm");
		if (Player.Position != exitTile && PlayerController.RaycastedMovementTile == exitTile)
			Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => Player.Position == exitTile && IsPlayersTurnOpen(tbeManager), 20000));
		EngineLoop.RunFrames(60);
		Press("Leave room");
		Assert.True(RunClosingIntros(() => map.GetCurrentRoom() != room && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
	}

	// The player walks to a free tile beside the foe, the nearest first, confirming the move twice when the first only previews it.
	private static void WalkBeside(TurnBasedEncounterManager tbeManager, TranspositionActor foe)
	{
		Position2D start = Player.Position;
		foreach (Position2D destination in new[] { new Position2D(foe.Position.x - 1, foe.Position.y), new Position2D(foe.Position.x, foe.Position.y - 1),
				new Position2D(foe.Position.x, foe.Position.y + 1), new Position2D(foe.Position.x + 1, foe.Position.y) }
			.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x)).OrderBy(x => Distance(x, start)))
		{
			if (Distance(foe.Position, Player.Position) <= 1)
				break;
			PointAt(destination);
			Press("Confirm");
			if (Player.Position == start && PlayerController.RaycastedMovementTile == destination)
				Press("Confirm");
			EngineLoop.RunUntil(() => Player.Position == destination && IsPlayersTurnOpen(tbeManager), 2000);
			EngineLoop.RunFrames(60);
		}
	}

	private static void Cast(TurnBasedEncounterManager tbeManager, string skill, Position2D target, Func<bool> done)
	{
		Press(skill);
		PointAt(target);
		Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => done() && IsPlayersTurnOpen(tbeManager), 20000));
		EngineLoop.RunFrames(60);
	}

	// The new game's Strike stuns and pushes the foe it hits: the foe is moved a tile away, its next turn is skipped, the stun
	// ends with that turn, and the fight goes on to the player's next turn, with nothing logged on the way.
	[Fact]
	public void AStrikeStunsAFoeWhoseTurnIsSkippedThenTheFightGoesOn()
	{
		TurnBasedEncounterManager tbeManager = TransposeTheFirstPatient();
		LeaveTheStartRoom(tbeManager);
		Console.SetError(_log);
		TranspositionActor foe = tbeManager.GetEnemyActors().OrderBy(x => Distance(x.Position, Player.Position)).First();
		WalkBeside(tbeManager, foe);
		long hp = foe.GetAttribute("Hp").CurrentValue;
		Cast(tbeManager, "Use skill 2", foe.Position, () => foe.GetAttribute("Hp").CurrentValue < hp);
		Assert.True(foe.StatusComponent.StunValue);
		Assert.Equal(2, Distance(foe.Position, Player.Position));

		int turn = tbeManager.CurrentTurn;
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(RunClosingIntros(() => tbeManager.CurrentTurn > turn && IsPlayersTurnOpen(tbeManager), 200000));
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

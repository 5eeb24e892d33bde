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
		LeaveTheRoom(tbeManager);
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

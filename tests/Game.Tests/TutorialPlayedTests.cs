using System;
using System.IO;
using System.Linq;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// A game that plays its tutorial, as the program joins it: what the game's data gives the runs after the tutorial's
// patients where the tutorial's whole skip would have given it (the insight gauge, the run's depth, the merchant), and
// the player's inspection in the first patient's run.
public class TutorialPlayedTests : IDisposable
{
	private readonly GameStart _start = new GameStart();
	private readonly TextWriter _stderr = Console.Error;
	private readonly StringWriter _log = new StringWriter();

	public void Dispose()
	{
		Console.SetError(_stderr);
		_start.Dispose();
	}

	// Inspecting: in the first patient's run, with the details mode's key pressed, Confirm with no action under the cursor
	// (which stands on the player) shows the player in the inspection widget, with nothing logged.
	[Fact]
	public void ConfirmWithNoActionUnderTheCursorInspectsThePlayer()
	{
		_start.NewGameToTheFirstDay();
		Transpose(0);
		Press("Details toggle");
		Console.SetError(_log);
		PointAt(Player.Position);
		Press("Confirm");
		Assert.True(UIManager.Instance.InspectEntityWidget.gameObject.activeInHierarchy);
		Assert.Equal("", _log.ToString());
	}

	// The merchant: a new game starts at the depth that the tutorial's skip leaves; the first patient won in play, the next
	// day unlocks the merchant, who comes to the next run's start room, whose entrance the game saves as seen.
	[Fact]
	public void TheMerchantComesToTheRunAfterTheFirstPatientIsWonInPlay()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Assert.Equal(1, gameState.progressionState.unlockedTranspositionDepth);
		WinTheFirstPatient(gameState);

		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.True(EngineLoop.RunUntil(() => Map.GetCurrentRoom().GetEntities().Any(x => x.Id == "Innar") && IsPlayersTurnOpen(tbeManager), 20000));
		Assert.Contains("Entered transposition", gameState.progressionState.completedFTUEEvents);
	}

	// Insight: the first patient's run ended by its segment's skip (which gives no insight), whose return unlocks it, then the
	// second patient's run won, whose return unlocks depth 2; in the next run, whose map shows insight, a cleared room of
	// depth 1 fills the gauge once its card is picked, with no exception logged.
	[Fact]
	public void AClearedRoomOfDepthOneFillsTheInsightGauge()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		WinTheRun(gameState, Transpose(0));
		Assert.Equal(2, gameState.progressionState.unlockedTranspositionDepth);
		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.False(gameState.transpositionData.patient.MapData.hideProwess);

		Console.SetError(_log);
		LeaveTheRoom(tbeManager, x => x.RoomDepth == 1);
		// Where the room's kills complete the run's objective, the closure menu's stay button goes on with the run.
		if (FightTheRoom(tbeManager))
			UIManager.Instance.objectiveClosureMenu.ButtonContinueTransposition();
		PickTheRoomsCard();
		int insight = (int)Map.GetCurrentRoom().InsightValue;
		Assert.True(EngineLoop.RunUntil(() => Field<TMPro.TextMeshProUGUI>(UIManager.Instance.InsightGaugeWidget, "_currentInsightTm").text == insight.ToString(), 20000));
		Assert.True(insight > 0 && Field<UnityEngine.UI.Image>(UIManager.Instance.InsightGaugeWidget, "_currentCommitmentGraphics").fillAmount > 0f);
		Assert.DoesNotContain("Exception", _log.ToString());
	}
}

using System;
using System.IO;
using System.Linq;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// A game that plays its tutorial, as the program joins it: what the game's data gives the runs after the tutorial's
// patients where the tutorial's whole skip would have given it (the insight gauge, the run's depth, the merchant, the
// patient's state, awareness, giving up), and the player's inspection in the first patient's run.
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

	// The merchant, and what the tutorial's skip gives by hand: a new game starts at the depth that the skip leaves; the first
	// patient won in play, its objective leads to the next, and the next day unlocks the merchant, who comes to the next run's
	// start room, whose entrance the game saves as seen; that run shows the patient's state and the awareness gauge.
	[Fact]
	public void TheRunAfterTheFirstPatientWonInPlayHasTheMerchantAndWhatTheSkipGives()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Assert.Equal(1, gameState.progressionState.unlockedTranspositionDepth);
		WinTheFirstPatient(gameState);
		Assert.Contains(gameState.progressionState.objectivesInProgress, x => x.id == "objective_ToleratedInDumpstead");

		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.True(EngineLoop.RunUntil(() => Map.GetCurrentRoom().GetEntities().Any(x => x.Id == "Innar") && IsPlayersTurnOpen(tbeManager), 20000));
		Assert.Contains("Entered transposition", gameState.progressionState.completedFTUEEvents);
		Assert.True(UIManager.Instance.PatientStateWidget.gameObject.activeSelf);
		Assert.True(Field<RectTransform>(UIManager.Instance.AwarenessWidget, "graphicTransform").gameObject.activeSelf);
	}

	// Insight and giving up: the first patient's run ended by its segment's skip (which gives neither), whose return unlocks
	// insight, then the second patient's run won, whose return unlocks depth 2 and giving up; in the next run, whose map shows
	// insight, a cleared room of depth 1 fills the gauge once its card is picked, with no exception logged, and the pause
	// menu's give up ends the run.
	[Fact]
	public void AClearedRoomOfDepthOneFillsTheInsightGaugeAndGivingUpEndsTheRun()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		WinTheRun(gameState, Transpose(0));
		Assert.Equal(2, gameState.progressionState.unlockedTranspositionDepth);
		TurnBasedEncounterManager tbeManager = Transpose(0);
		Assert.False(gameState.transpositionData.patient.MapData.hideProwess);

		Console.SetError(_log);
		LeaveTheRoom(tbeManager, x => x.RoomDepth == 1);
		// Where the room's kills complete the run's objective, the closure menu's stay button goes on with the run.
		FightTheRoom(tbeManager, true);
		PickTheRoomsCard();
		int insight = (int)Map.GetCurrentRoom().InsightValue;
		Assert.True(EngineLoop.RunUntil(() => Field<TMPro.TextMeshProUGUI>(UIManager.Instance.InsightGaugeWidget, "_currentInsightTm").text == insight.ToString(), 20000));
		Assert.True(insight > 0 && Field<UnityEngine.UI.Image>(UIManager.Instance.InsightGaugeWidget, "_currentCommitmentGraphics").fillAmount > 0f);
		Assert.DoesNotContain("Exception", _log.ToString());
		Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<PauseMenu>(true).GiveUp();
		Assert.True(EngineLoop.RunUntil(() => UIManager.Instance.victoryMenu.IsVictoryMenuUp, 20000));
	}
}

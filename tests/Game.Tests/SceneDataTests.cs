using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// What the scenes' data holds, as the program loads it: the panels that the code shows when asked, saved hidden, and the
// camera glitch's sounds.
public class SceneDataTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static bool IsShown<T>(string field) where T : UnityEngine.Object => Field<GameObject>(UnityEngine.Object.FindObjectOfType<T>(true), field).activeSelf;

	// The Hub loads with none of its popups up; a run loads with its logs menu, closure menu and victory menu hidden. Back from
	// the run, whose return unlocks the mind tree, the tree, opened from its header, shows its refund-all popup only when its
	// button asks for it.
	[Fact]
	public void TheHubAndARunLoadWithOnlyWhatTheCodeShows()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		Assert.False(IsShown<ReputationUpPopup>("_panelObject"));
		Assert.False(IsShown<AreaMapMenu>("_menuObject"));
		Assert.False(IsShown<AreaMapMenu>("_areaEventPanel"));
		Assert.False(IsShown<PatientsMenu>("_patientDifficultyWarningPopup"));
		Assert.False(IsShown<NeuralFusionSubMenu>("_raycastBlocker"));
		Assert.False(IsShown<BroadcastPopup>("_go"));

		HubFlow.FirstRunSkippedBackToTheHub(gameState, _ =>
		{
			Assert.False(UnityEngine.Object.FindObjectOfType<TransposerLogsMenu>(true).IsUp);
			Assert.False(Field<GameObject>(UIManager.Instance.objectiveClosureMenu, "_menuPanel").activeSelf);
			Assert.False(UIManager.Instance.victoryMenu.IsVictoryMenuUp || Field<GameObject>(UIManager.Instance.victoryMenu, "_menuObject").activeSelf);
			Assert.False(IsShown<TranspositionMerchantMenu>("_menuObject"));
		});

		HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		Assert.DoesNotContain(new[] { "_refundConfirmationPopup", "_mindSealBreakConfirmationPopup", "_mindSetPurchasePopup", "_mindSetRenamePopup" },
			x => Field<GameObject>(treeMenu, x).activeInHierarchy);
		treeMenu.ButtonRefundAll();
		Assert.True(Field<GameObject>(treeMenu, "_refundConfirmationPopup").activeInHierarchy);
		treeMenu.ButtonRefundAllCancel();
		Assert.False(Field<GameObject>(treeMenu, "_refundConfirmationPopup").activeInHierarchy);
	}

	// An exit refused at the patient's highest instability glitches the camera for its short time, with one of its sounds,
	// and the player stays in the room.
	[Fact]
	public void AnExitRefusedAtTheHighestInstabilityGlitchesTheCameraForItsTime()
	{
		_start.NewGameToTheFirstDay();
		TurnBasedEncounterManager tbeManager = Transpose(0);
		PatientStabilityManager stability = UnityEngine.Object.FindObjectOfType<PatientStabilityManager>();
		stability.RaiseInstabilityBy(PatientStabilityManager.MAX_INSTABILITY + PlayerEntityAccessor.Instance.GetAddedMaxInstability() - stability.CurrentInstabilitylevel);

		MapRoom room = Map.GetCurrentRoom();
		Position2D exitTile = room.GetExitTiles(room.OutgoingExits.Keys.First(x => Map.GetRoom(room.OutgoingExits[x]).RoomDepth > 0))[0];
		PointAt(exitTile);
		Press("Confirm");
		if (Player.Position != exitTile && PlayerController.RaycastedMovementTile == exitTile)
			Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => Player.Position == exitTile && IsPlayersTurnOpen(tbeManager), 20000));
		Assert.Equal(PlayerRoomExitState.MAX_INSTABILITY, tbeManager.ExitRoomState);

		DigitalGlitches.GlitchEffect glitch = Field<DigitalGlitches.GlitchEffect>(UnityEngine.Object.FindObjectOfType<GlitchManager>(), "_cameraGlitch");
		Press("Leave room");
		Assert.True(glitch.enabled);
		Assert.True(EngineLoop.RunUntil(() => !glitch.enabled, 60));
		Assert.Same(room, Map.GetCurrentRoom());
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The Hub's map and transposer logs menus as the program joins them: a new game's Hub once its first day has passed, the header's
// toggle that opens the menu, then the menus' own handlers as the player's clicks call them.
public class AreaMapAndLogsTests : IDisposable
{
	private const string HARBOUR = "3e1c2f0a-5b7d-4c21-9a51-0d6f4f2b7a10";

	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// Travelling: with the tutorial skipped, the return from the next run unlocks the map and enables travel out of the harbour,
	// whose neighbour the map announces when it opens; a click on that area and the travel button, which the click turns on, move
	// the ship there, make it the current area, close the menu and pass the trip's day. The ship's maintenance then keeps the
	// button off until its days have passed (here with runs given up, a day each), and the harbour is reached back the same way.
	[Fact]
	public void TravellingToAnAreaMakesItCurrentAndPassesADay()
	{
		GameState gameState = RunPlayer.SkipTheTutorial(_start);
		RunPlayer.GiveUpARun(gameState);
		int day = gameState.hubState.timeState.currentDay;

		MenuHeader menuHeader = HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		Assert.Contains(HubFlow.MARSH, gameState.progressionState.unlockedAreas);

		AreaMapMenu areaMapMenu = UnityEngine.Object.FindObjectOfType<AreaMapMenu>();
		HubFlow.TravelTo(areaMapMenu, HubFlow.MARSH);
		Assert.True(RunPlayer.RunReadingThrough(() => gameState.hubState.timeState.currentDay == day + 1 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));

		Assert.Equal(HubFlow.MARSH, gameState.hubState.currentArea.Id);
		Assert.Equal(MenuHeader.eMenu.NONE, menuHeader.DisplayedMenu);
		// The ship stands at the end of the link's line, on the marsh.
		Assert.Equal(200f, gameState.hubState.mapShipPositionX);

		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		areaMapMenu.OnNodeClick(HARBOUR);
		Assert.False(RunPlayer.Field<Button>(areaMapMenu, "_travelButton").interactable);
		while (!gameState.hubState.travelEnabled)
			RunPlayer.GiveUpARun(gameState);
		Assert.Equal(day + 4, gameState.hubState.timeState.currentDay);

		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		HubFlow.TravelTo(UnityEngine.Object.FindObjectOfType<AreaMapMenu>(), HARBOUR);
		Assert.True(RunPlayer.RunReadingThrough(() => gameState.hubState.timeState.currentDay == day + 5 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		Assert.Equal(HARBOUR, gameState.hubState.currentArea.Id);
	}

	// Reading a log entry: the first day's game event unlocks the transposer's entry as new; the logs menu opens from the header
	// once unlocked on the return from the second run won in the marsh, the area that the victory menu counts (reached by travel
	// after the first run); a click on its row shows the entry, which clears its new mark, saved.
	[Fact]
	public void ReadingANewLogEntryClearsItsNewMark()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		TransposerLogManager logManager = UnityEngine.Object.FindObjectOfType<TransposerLogManager>();
		TransposerLogEntry entry = logManager.GetLogEntryById("Log_Transposer");
		Assert.True(entry.Unlocked);
		Assert.True(entry.NewInfoAvailable);

		ToTheLogsUnlock(gameState);
		HubFlow.OpenMenu(MenuHeader.eMenu.TRANSPOSER_LOGS);
		EngineLoop.RunFrames(30);

		UnityEngine.Object.FindObjectsOfType<TransposerLogListItem>().Single(x => x.Entry == entry).OnItemClicked();

		Assert.False(entry.NewInfoAvailable);
		Assert.False(gameState.progressionState.transposerLogProgressionState.tranposerLogEntries["Log_Transposer"].NewInfoAvailable);
	}

	// The logs in a run: once unlocked, the logs key in a generated patient's run of either biome (a patient of each picked from
	// the Hub's, days passed until it offers one) shows the biome's entities, and the key again closes them, input unlocked, so
	// the run goes on (the player walks out of the start room into the next); the run is then given up back to the Hub.
	[Fact]
	public void TheLogsKeyInARunOfEitherBiomeOpensAndClosesTheLogs()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		ToTheLogsUnlock(gameState);
		foreach (Biome biome in new[] { Biome.DesolateNightmares, Biome.TwistedDream })
		{
			Func<int> offered = () => gameState.hubState.currentPatients.FindIndex(x => x.MapData.biome == biome && !x.IsUnique);
			for (int day = 0; offered() < 0; day++)
			{
				Assert.True(day < 10, "The Hub offered no patient of " + biome + " for 10 days");
				RunPlayer.GiveUpARun(gameState);
			}
			TurnBasedEncounterManager tbeManager = RunPlayer.Transpose(offered());
			Assert.Equal(biome, gameState.transpositionData.patient.MapData.biome);
			TransposerLogsMenu logsMenu = UIManager.Instance.transposerLogsMenu;

			RunPlayer.Press("Transposer log");
			Assert.True(logsMenu.IsUp);
			Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<TransposerLogMosaicItem>());
			RunPlayer.Press("Transposer log");
			Assert.False(logsMenu.IsUp);
			Assert.True(RunPlayer.IsPlayersTurnOpen(tbeManager));
			RunPlayer.LeaveTheRoom(tbeManager);

			RunPlayer.Press("Pause");
			UnityEngine.Object.FindObjectOfType<PauseMenu>(true).GiveUp();
			RunPlayer.ProceedToTheHub(gameState, false, "_rewardCg", "_patientCg");
		}
	}

	// From the new game's first day: the first run skipped back to the Hub, travel to the marsh, then two runs won there, the
	// logs menu locked until their return unlocks the logs.
	private static void ToTheLogsUnlock(GameState gameState)
	{
		HubFlow.FirstRunSkippedBackToTheHub(gameState, _ => { });
		int day = gameState.hubState.timeState.currentDay;
		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		HubFlow.TravelTo(UnityEngine.Object.FindObjectOfType<AreaMapMenu>(), HubFlow.MARSH);
		Assert.True(RunPlayer.RunReadingThrough(() => gameState.hubState.timeState.currentDay == day + 1 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		for (int run = 0; run < 2; run++)
		{
			Assert.True(menuHeader.IsMenuLocked(MenuHeader.eMenu.TRANSPOSER_LOGS));
			RunPlayer.WinTheRun(gameState, RunPlayer.Transpose(0));
		}
	}
}

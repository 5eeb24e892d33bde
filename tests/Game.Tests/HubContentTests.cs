using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The Hub's way back from the first patient's run as the player takes it: the run entered from the patients menu, its tutorial
// segment skipped from the pause menu, the victory menu's proceed, then the Hub's return (its dialogues read through, the new
// day's popup closed).
public static class HubFlow
{
	public const string MARSH = "bcc24314-0507-4b83-a4cd-44e18ed97d7f";

	// A click on an area of the area map, then on the travel button where the click turns it on.
	public static void TravelTo(AreaMapMenu areaMapMenu, string area)
	{
		areaMapMenu.OnNodeClick(area);
		Assert.True(Field<UnityEngine.UI.Button>(areaMapMenu, "_travelButton").interactable);
		areaMapMenu.TravelToSelectedArea();
	}

	public static MenuHeader OpenMenu(MenuHeader.eMenu menu)
	{
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)menu);
		Assert.Equal(menu, menuHeader.DisplayedMenu);
		Assert.True(RunReadingThrough(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		return menuHeader;
	}

	// From a new game's first day through the first patient's run, its segment skipped, back to the Hub.
	public static GameState FirstRunSkippedBackToTheHub(GameStart start) => FirstRunSkippedBackToTheHub(start.NewGameToTheFirstDay(), _ => { });

	// The same, with what the player does in the run before the skip.
	public static GameState FirstRunSkippedBackToTheHub(GameState gameState, Action<TurnBasedEncounterManager> inTheRun)
	{
		inTheRun(Transpose(0));
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipCurrentTutorial();
		ProceedToTheHub(gameState, true, "_rewardCg", "_patientCg");
		return gameState;
	}
}

// The Hub's content that the game's data gives, as the program joins it.
public class HubContentTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// Broadcasts: the return from the first run unlocks the map's messages and its area events, whose panel the area map's toggle
	// shows at its first click; in the map's broadcast tab, the message that needs a witness account is refused without one, and
	// the free one, broadcast, starts its area event on an area.
	[Fact]
	public void AFreeBroadcastStartsItsAreaEventAndOneWithoutItsConsumableIsRefused()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted("Area events"));

		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		AreaMapMenu areaMapMenu = UnityEngine.Object.FindObjectOfType<AreaMapMenu>();
		Field<UnityEngine.UI.Toggle>(areaMapMenu, "_showAreaEventsToggle").isOn = true;
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(areaMapMenu, "_areaEventPanel").activeInHierarchy && Field<CanvasGroup>(areaMapMenu, "_areaEventPanelCg").alpha == 1, 60));
		MapMainMenu mapMainMenu = UnityEngine.Object.FindObjectOfType<MapMainMenu>();
		Field<UnityEngine.UI.Toggle>(mapMainMenu, "_broadcastToggle").isOn = true;
		BroadcastSubMenu broadcastSubMenu = UnityEngine.Object.FindObjectOfType<BroadcastSubMenu>();
		Dictionary<BroadcastMessageData, BroadcastMessageItem> items = Field<Dictionary<BroadcastMessageData, BroadcastMessageItem>>(broadcastSubMenu, "_messageItems");
		UnityEngine.UI.Button broadcastButton = Field<UnityEngine.UI.Button>(broadcastSubMenu, "_broadcastButton");

		BroadcastMessageItem evidence = items.Single(x => x.Key.Id == "Broadcast_Evidence").Value;
		Assert.True(evidence.gameObject.activeSelf);
		Assert.False(evidence.IsAvailable);
		evidence.OnMessageItemClicked();
		Assert.False(broadcastButton.interactable);

		items.Single(x => x.Key.Id == "Broadcast_Rumour").Value.OnMessageItemClicked();
		Assert.True(broadcastButton.interactable);
		broadcastSubMenu.BroadcastMessage();
		Assert.Contains(gameState.hubState.areaStates.Values, x => x.currentAreaEvents.ContainsKey("Gathering"));
		Assert.DoesNotContain(gameState.hubState.areaStates.Values, x => x.currentAreaEvents.ContainsKey("Investigation"));
	}

	// Storytelling: on the third day, once back from the first run (here the day of the trip to the marsh), the day's storytelling
	// event plays its dialogue once the new day's popup is closed, which read through completes the day's event.
	[Fact]
	public void TheThirdDaysStorytellingEventPlaysItsDialogue()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		AreaMapMenu areaMapMenu = UnityEngine.Object.FindObjectOfType<AreaMapMenu>();
		HubFlow.TravelTo(areaMapMenu, HubFlow.MARSH);
		DialogueManager dialogueManager = UnityEngine.Object.FindObjectOfType<DialogueManager>();
		Assert.True(RunReadingThrough(() => dialogueManager.dialogueActive, 20000));
		Assert.Equal(3, UnityEngine.Object.FindObjectOfType<TimeManager>().GetDay());
		Assert.DoesNotContain("Day3Storytelling", gameState.progressionState.completedEventIds);
		Assert.True(RunReadingThrough(() => !dialogueManager.dialogueActive && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		Assert.Contains("Day3Storytelling", gameState.progressionState.completedEventIds);
	}

	// The tutorial: opening the patients menu for the first time shows its tooltip, which the key that moves on closes, saving the
	// step as done.
	[Fact]
	public void OpeningThePatientsMenuShowsItsTutorialTooltip()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		FTUETooltip tooltip = UnityEngine.Object.FindObjectOfType<FTUETooltip>();
		HubFlow.OpenMenu(MenuHeader.eMenu.PATIENTS);
		Assert.True(EngineLoop.RunUntil(() => tooltip.IsDisplayed, 2000));
		Assert.Equal("ftueTooltip_OpenedPatientsMenu_title", Field<TMPro.TextMeshProUGUI>(tooltip, "_titleTm").text);

		Press("End turn");
		Assert.True(EngineLoop.RunUntil(() => !tooltip.IsDisplayed, 2000));
		Assert.Contains("Opened patients menu", gameState.progressionState.completedFTUEEvents);
	}

	// Research: the first Wretch met in the first run unlocks its log, whose first goal the run, won, reaches; back in the Hub, the logs' research update
	// waits for its claim, which gives the goal's ankh.
	[Fact]
	public void AResearchGoalsRewardIsClaimedFromTheLogs()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start.NewGameToTheFirstDay(), tbeManager => LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0));
		TransposerLogManager logManager = UnityEngine.Object.FindObjectOfType<TransposerLogManager>();
		TransposerLogEntry wretch = logManager.GetLogEntryById("Wretch");
		Assert.Equal(1, wretch.CurrentResearchLevel);
		int ankhs = gameState.characterState.ankhInventory.GetItemIdCount("Dull Ankh");

		// The logs menu (its own display: no data yet unlocks its header toggle) opens on its research update panel, whose button claims
		// the goal's reward.
		Assert.True(logManager.HasNewResearchUnlock());
		TransposerLogUpdateDisplay updatePanel = UnityEngine.Object.FindObjectOfType<TransposerLogUpdateDisplay>(true);
		Assert.False(updatePanel.gameObject.activeSelf);
		UnityEngine.Object.FindObjectOfType<TransposerLogsMenu>(true).Display();
		Assert.True(updatePanel.gameObject.activeInHierarchy);
		Assert.Equal("Dull Ankh", Field<List<GameObject>>(updatePanel, "_itemSlots").Single().GetComponentInChildren<GenericItemDraggable>().Item.GetDataId());
		updatePanel.ClaimRewards();

		Assert.Equal(ankhs + 1, gameState.characterState.ankhInventory.GetItemIdCount("Dull Ankh"));
		Assert.Equal(1, wretch.LastResearchedLevel);
		Assert.False(logManager.HasNewResearchUnlock());
		Assert.False(updatePanel.gameObject.activeSelf);
	}
}

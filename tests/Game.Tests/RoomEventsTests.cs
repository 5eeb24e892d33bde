using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// What happens in a run's rooms besides the fight itself, as the program joins it: the patients menu's transpose
// reaches a generated map, the player leaves the start room for a combat room, and the rooms' rewards reach the run's bag.
public class RoomEventsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// The patients menu's transpose on the first patient the Hub offers, to the run's start room. Back from the first patient's
	// run (its segment skipped), the Hub offers generated patients; there the ankh that the first patient gives is sold at the
	// shop (a click on it in the sell panel, then the confirmation), so that the player holds none.
	private TurnBasedEncounterManager TransposeToTheStartRoom(bool afterTheFirstPatient = false)
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		if (afterTheFirstPatient)
		{
			HubFlow.FirstRunSkippedBackToTheHub(gameState, _ => { });
			HubFlow.OpenMenu(MenuHeader.eMenu.SHOP);
			ShopMenuTests.Click(UnityEngine.Object.FindObjectOfType<SellInventoryUI>(true).GetAllDraggables().Single(x => x.Item.ItemType == GenericItem.eItemType.ankh));
			UnityEngine.Object.FindObjectOfType<ShopMenu>(true).ConfirmTransaction();
			Assert.True(EngineLoop.RunUntil(() => gameState.characterState.ankhInventory.ItemList.Count == 0, 600));
		}
		return Transpose(0);
	}

	// An explore-room event: on the new game's first floor, the second room rolls the unstable memory's encounter (the
	// first map's main event), and holds the memory it names. The player walks beside the memory and preserves it (its
	// interaction) before it fades; its reward reaches the run's bag.
	[Fact]
	public void AnExploreRoomEventsMemoryPreservedGivesItsRewardToTheRunsBag()
	{
		TurnBasedEncounterManager tbeManager = TransposeToTheStartRoom();
		MapRoom room = LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count > 0);
		Assert.Equal("Main_D1_SpecialEncounter_UnstableMemories_FTUE", room.ExploreRoomEvents[0].Id);
		TranspositionEntity memory = Assert.Single(tbeManager.GetAllEntities(), x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0);
		Assert.StartsWith(PatientMemoryManager.UNSTABLE_MEMORY, memory.Id);
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		int itemsBefore = gameState.transpositionData.transpositionInventoryState.ItemList.Count;

		for (int turn = 0; turn < 3 && Distance(memory.Position, Player.Position) > 1; turn++)
		{
			WalkBeside(tbeManager, memory);
			if (Distance(memory.Position, Player.Position) > 1)
				EndTheTurn(tbeManager);
		}
		PointAt(memory.Position);
		Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => gameState.transpositionData.transpositionInventoryState.ItemList.Count > itemsBefore && IsPlayersTurnOpen(tbeManager), 20000));
		GenericItem item = Assert.Single(gameState.transpositionData.transpositionInventoryState.ItemList.Skip(itemsBefore));
		Assert.Equal(GenericItem.eItemType.currencyItem, item.ItemType);
	}

	// A speaker's dialogue whose end starts the next on the same speaker (the player's room-clear remark, twice): the next
	// one plays through in turn and calls back at its end.
	[Fact]
	public void ADialogueStartedAsTheLastEndsOnTheSameSpeakerPlaysThrough()
	{
		TransposeToTheStartRoom();
		GameDataDatabase gameDataDb = UnityEngine.Object.FindObjectOfType<GameDataDatabase>();
		bool done = false;
		UIManager.Instance.ShowDialogueWidget(Player, gameDataDb.GetTranspositionDialogueInstance("Player_RoomClear"),
			() => UIManager.Instance.ShowDialogueWidget(Player, gameDataDb.GetTranspositionDialogueInstance("Player_RoomClear"), () => done = true));
		Assert.True(EngineLoop.RunUntil(() => done, 2000));
	}

	// An item of the run's bag used: past the first patient (before which the player can't die) and before the give-up
	// unlock, a death with no ankh held gifts a dull ankh to the run's bag, which the death panel's ankh button spends
	// to bring the player back.
	[Fact]
	public void TheDeathPanelsAnkhFromTheRunsBagBringsThePlayerBack()
	{
		TurnBasedEncounterManager tbeManager = TransposeToTheStartRoom(true);
		LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		LetTheFoesBringThePlayerDown(tbeManager);
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Func<bool> ankhInTheBag = () => gameState.transpositionData.transpositionInventoryState.ItemList.Any(x => x.ItemType == GenericItem.eItemType.ankh);
		Assert.True(ankhInTheBag());
		Assert.Equal(0, Player.GetAttribute("Hp").CurrentValue);

		UIManager.Instance.deathPanel.UseAnkh(0);
		Assert.True(EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 200000));
		Assert.False(ankhInTheBag());
		Assert.True(Player.GetAttribute("Hp").CurrentValue > 0);
	}

	// A room's completion reward: the combat room's last foe down, the room completion panel shows its pulse cards; the
	// card the player picks puts its item in the run's bag.
	[Fact]
	public void AClearedRoomsPickedPulseCardPutsItsItemInTheRunsBag()
	{
		TurnBasedEncounterManager tbeManager = TransposeToTheStartRoom();
		MapRoom room = LeaveTheRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		Assert.False(FightTheRoom(tbeManager));
		Assert.True(room.IsRoomComplete);
		RoomCompletionRewardPanel panel = UIManager.Instance.roomCompletionRewardPanel;
		Transform cards = panel.transform.Find("Panel").Find("Pulse cards");
		RoomCompletionPulseCard card = cards.GetChild(1).GetComponent<RoomCompletionPulseCard>();
		Assert.True(EngineLoop.RunUntil(() => !string.IsNullOrEmpty(cards.GetChild(2).GetComponent<RoomCompletionPulseCard>().pulse.id), 2000));
		Assert.Equal(3, Enumerable.Range(0, 3).Select(i => cards.GetChild(i).GetComponent<RoomCompletionPulseCard>().pulse.id).Distinct().Count());

		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		int itemsBefore = gameState.transpositionData.transpositionInventoryState.ItemList.Count;
		panel.ChooseCard(1);
		Assert.True(EngineLoop.RunUntil(() => !panel.IsUp && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		GenericItem item = Assert.Single(gameState.transpositionData.transpositionInventoryState.ItemList.Skip(itemsBefore));
		Assert.Equal(card.pulse.type == RoomCompletionPulse.PulseType.Awakening ? GenericItem.eItemType.gear : GenericItem.eItemType.synapse, item.ItemType);
	}
}

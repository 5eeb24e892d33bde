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

	// A move confirmed as the player does it (the first confirmation previews it), until the player stands there.
	private static void MoveTo(TurnBasedEncounterManager tbeManager, Position2D tile)
	{
		PointAt(tile);
		Press("Confirm");
		if (Player.Position != tile && PlayerController.RaycastedMovementTile == tile)
			Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => Player.Position == tile && IsPlayersTurnOpen(tbeManager), 20000));
		EngineLoop.RunFrames(60);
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
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(EngineLoop.RunUntil(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		return orchestrator.TBEManager;
	}

	private static MapManager CurrentMapManager() => Field<MapManager>(UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>(), "_mapManager");

	// From the start room through the exit into the next floor's room that into picks, to the player's first open turn there.
	private static MapRoom LeaveTheStartRoom(TurnBasedEncounterManager tbeManager, Func<MapRoom, bool> into)
	{
		MapManager mapManager = CurrentMapManager();
		MapRoom startRoom = mapManager.GetCurrentRoom();
		MoveTo(tbeManager, startRoom.GetExitTiles(startRoom.OutgoingExits.First(x => into(mapManager.GetRoom(x.Value))).Key)[0]);
		Press("Leave room");
		Assert.True(RunClosingIntros(() => mapManager.GetCurrentRoom() != startRoom && !tbeManager.IsOutOfCombat && IsPlayersTurnOpen(tbeManager), 200000));
		return mapManager.GetCurrentRoom();
	}

	// To the nearest living foe's side, then the skills given cast on it.
	private static void AttackTheNearestFoe(TurnBasedEncounterManager tbeManager, params string[] skills)
	{
		TranspositionActor foe = tbeManager.GetEnemyActors().Where(x => !x.IsDead)
			.OrderBy(x => Math.Abs(x.Position.x - Player.Position.x) + Math.Abs(x.Position.y - Player.Position.y)).First();
		if (Math.Abs(foe.Position.x - Player.Position.x) + Math.Abs(foe.Position.y - Player.Position.y) > 1)
		{
			Position2D destination = new[] { new Position2D(foe.Position.x - 1, foe.Position.y), new Position2D(foe.Position.x, foe.Position.y - 1),
					new Position2D(foe.Position.x, foe.Position.y + 1), new Position2D(foe.Position.x + 1, foe.Position.y) }
				.Where(x => x.x >= 0 && x.y >= 0 && tbeManager.GetAllEntities().All(e => e.Position != x))
				.OrderBy(x => Math.Abs(x.x - Player.Position.x) + Math.Abs(x.y - Player.Position.y)).First();
			PointAt(destination);
			Press("Confirm");
			if (Player.Position != destination && PlayerController.RaycastedMovementTile == destination)
				Press("Confirm");
			EngineLoop.RunUntil(() => Player.Position == destination && IsPlayersTurnOpen(tbeManager), 2000);
			EngineLoop.RunFrames(60);
		}
		foreach (string skill in skills)
		{
			if (foe.IsDead)
				break;
			Press(skill);
			PointAt(foe.Position);
			Press("Confirm");
			EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager) || foe.IsDead, 20000);
			EngineLoop.RunFrames(60);
		}
	}

	// The end of the player's turn (with nothing spent, its confirmation popup takes a second press), until the
	// player's next open turn or until done.
	private static void EndTheTurn(TurnBasedEncounterManager tbeManager, Func<bool> done)
	{
		Assert.True(EngineLoop.RunUntil(() => IsPlayersTurnOpen(tbeManager), 20000));
		Press("End turn");
		if (UIManager.Instance.GetEndTurnConfirmationPopup().IsActive())
			Press("End turn");
		Assert.True(EngineLoop.RunUntil(() => done() || tbeManager.EntityInTurn != Player, 20000));
		Assert.True(EngineLoop.RunUntil(() => done() || IsPlayersTurnOpen(tbeManager), 200000));
	}

	// The player's turns until the room's foes are dead: the auto-attack and the build's skill on the nearest foe.
	private static void FightTheRoom(TurnBasedEncounterManager tbeManager)
	{
		for (int turn = 0; turn < 30 && tbeManager.GetEnemyActors().Any(x => !x.IsDead); turn++)
		{
			AttackTheNearestFoe(tbeManager, "Use skill 1", "Use skill 2");
			if (tbeManager.GetEnemyActors().Any(x => !x.IsDead))
				EndTheTurn(tbeManager, () => false);
		}
		Assert.True(EngineLoop.RunUntil(() => tbeManager.IsOutOfCombat, 20000));
	}

	// One step after another towards a tile, each one tile nearer, as far as the turn's AP take the player.
	private static void WalkTowards(TurnBasedEncounterManager tbeManager, Position2D target)
	{
		bool moved = true;
		while (moved && Math.Abs(target.x - Player.Position.x) + Math.Abs(target.y - Player.Position.y) > 1)
		{
			moved = false;
			Position2D from = Player.Position;
			foreach (Position2D step in new[] { new Position2D(from.x + Math.Sign(target.x - from.x), from.y), new Position2D(from.x, from.y + Math.Sign(target.y - from.y)) }
				.Where(x => x != from && tbeManager.GetAllEntities().All(e => e.Position != x)))
			{
				PointAt(step);
				Press("Confirm");
				if (Player.Position != step && PlayerController.RaycastedMovementTile == step)
					Press("Confirm");
				EngineLoop.RunUntil(() => Player.Position == step && IsPlayersTurnOpen(tbeManager), 600);
				EngineLoop.RunFrames(30);
				if (Player.Position == step)
				{
					moved = true;
					break;
				}
			}
		}
	}

	// An explore-room event: on the new game's first floor, the second room rolls the unstable memory's encounter (the
	// first map's main event), and holds the memory it names. The player walks beside the memory and preserves it (its
	// interaction) before it fades; its reward reaches the run's bag.
	[Fact]
	public void AnExploreRoomEventsMemoryPreservedGivesItsRewardToTheRunsBag()
	{
		TurnBasedEncounterManager tbeManager = TransposeToTheStartRoom();
		MapRoom room = LeaveTheStartRoom(tbeManager, x => x.ExploreRoomEvents.Count > 0);
		Assert.Equal("Main_D1_SpecialEncounter_UnstableMemories_FTUE", room.ExploreRoomEvents[0].Id);
		TranspositionEntity memory = Assert.Single(tbeManager.GetAllEntities(), x => (x.Tags & TranspositionEntity.EntityTags.memory) != 0);
		Assert.StartsWith(PatientMemoryManager.UNSTABLE_MEMORY, memory.Id);
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		int itemsBefore = gameState.transpositionData.transpositionInventoryState.ItemList.Count;

		for (int turn = 0; turn < 3 && Math.Abs(memory.Position.x - Player.Position.x) + Math.Abs(memory.Position.y - Player.Position.y) > 1; turn++)
		{
			WalkTowards(tbeManager, memory.Position);
			if (Math.Abs(memory.Position.x - Player.Position.x) + Math.Abs(memory.Position.y - Player.Position.y) > 1)
				EndTheTurn(tbeManager, () => false);
		}
		PointAt(memory.Position);
		Press("Confirm");
		Assert.True(EngineLoop.RunUntil(() => gameState.transpositionData.transpositionInventoryState.ItemList.Count > itemsBefore && IsPlayersTurnOpen(tbeManager), 20000));
		GenericItem item = Assert.Single(gameState.transpositionData.transpositionInventoryState.ItemList.Skip(itemsBefore));
		Assert.Equal(GenericItem.eItemType.currencyItem, item.ItemType);
	}

	// An item of the run's bag used: past the first patient (before which the player can't die) and before the give-up
	// unlock, a death with no ankh held gifts a dull ankh to the run's bag, which the death panel's ankh button spends
	// to bring the player back.
	[Fact]
	public void TheDeathPanelsAnkhFromTheRunsBagBringsThePlayerBack()
	{
		TurnBasedEncounterManager tbeManager = TransposeToTheStartRoom(true);
		LeaveTheStartRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		// A blow that wakes the foes, then turns passed until they bring the player down and the death panel shows.
		AttackTheNearestFoe(tbeManager, "Use skill 1");
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Func<bool> ankhInTheBag = () => gameState.transpositionData.transpositionInventoryState.ItemList.Any(x => x.ItemType == GenericItem.eItemType.ankh);
		for (int turn = 0; turn < 30 && !ankhInTheBag(); turn++)
			EndTheTurn(tbeManager, ankhInTheBag);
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
		MapRoom room = LeaveTheStartRoom(tbeManager, x => x.ExploreRoomEvents.Count == 0);
		FightTheRoom(tbeManager);
		Assert.True(room.IsRoomComplete);
		RoomCompletionRewardPanel panel = UIManager.Instance.roomCompletionRewardPanel;
		Assert.True(EngineLoop.RunUntil(() => panel.IsUp, 2000));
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

using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// A saved game continued from the main menu as the program joins it: a new game in the first slot, its first patient won,
// then a restart (a new boot on the same save folder) and the slot's button.
public class ContinueGameTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static GameState State => UnityEngine.Object.FindObjectOfType<GameState>();

	// The victory over the first patient completes its event, so the return to the Hub writes the whole save and its
	// quicksave; after a restart the main menu, its popups hidden, shows the slot as a saved game, Escape closes the play
	// panel at once, and the slot's button continues the game on its day, with its currency and unlocks. Its mind tree, opened
	// from the header, reforges the skills from their synapses on a node's confirm (the first patient's learning point) and on
	// the refund of every point: the starting build's Strike and Mend stay each time.
	[Fact]
	public void AGameWonInTheFirstSlotContinuesAfterARestart()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		RunPlayer.WinTheFirstPatient(State);
		int day = State.hubState.timeState.currentDay;
		int currency = State.characterState.currency;
		Assert.Contains(FTUEObserver.FIRST_PATIENT_COMPLETE, State.progressionState.completedEventIds);
		Assert.Equal(3, System.IO.Directory.GetFiles(Application.persistentDataPath, "*_quicksave_0.json", System.IO.SearchOption.AllDirectories).Length);

		EngineLoop.Clear();
		MainMenu mainMenu = _start.ToMainMenu();
		Transform slot = GameObject.Find("Save slots").transform.GetChild(0);
		Assert.True(slot.Find("Game information").gameObject.activeSelf);
		Assert.False(slot.Find("Available slot").gameObject.activeSelf);
		Assert.False(RunPlayer.Field<Transform>(mainMenu, "_deleteSavePopup").gameObject.activeSelf);
		Assert.False(State.gameStateErrorPopup.IsGameStateErrorPopupUp);
		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		RunPlayer.Press("Pause");
		Assert.False(RunPlayer.Field<CanvasGroup>(mainMenu, "_slotPickerCg").interactable);

		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(0);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		Assert.True(EngineLoop.RunUntil(() => State.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		Assert.Equal(day, State.hubState.timeState.currentDay);
		Assert.Equal(currency, State.characterState.currency);
		Assert.True(State.progressionState.hasFinishedFirstMap);
		Assert.True(State.progressionState.progressionUnlocks.HasCompleted("Enable frequent saves"));

		UnityEngine.Object.FindObjectOfType<MenuHeader>().ToggleMenuToggle((int)MenuHeader.eMenu.PROGRESSION_TREE);
		EngineLoop.RunFrames(30);
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		ExecuteEvents.Execute(treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Vigour"].gameObject, new PointerEventData(EventSystem.current),
			ExecuteEvents.pointerDownHandler);
		treeMenu.ConfirmNodeChanges();
		Assert.Contains("Vigour", State.characterState.CurrentTreeState.progressionTreeUnlocks);
		Assert.Equal(new[] { "Auto-attack", "Strike", "Mend" }, State.characterState.skillInventory.ItemList.Select(x => x.GetDataName()));
		treeMenu.ButtonRefundAll();
		treeMenu.ButtonRefundAllConfirm();
		Assert.DoesNotContain("Vigour", State.characterState.CurrentTreeState.progressionTreeUnlocks);
		Assert.Equal(new[] { "Auto-attack", "Strike", "Mend" }, State.characterState.skillInventory.ItemList.Select(x => x.GetDataName()));
	}
}

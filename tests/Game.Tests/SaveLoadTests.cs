using System;
using System.Linq;
using UnityEngine;
using Xunit;

// The main menu's save slots and the game's saves as the program joins them: a new game's Hub, its day passes and saves,
// the pause menu's way back to the main menu, and the slot buttons that load, or delete, the save.
public class SaveLoadTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static GameState State => UnityEngine.Object.FindObjectOfType<GameState>();

	private static void WaitForTheHub()
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		Assert.True(EngineLoop.RunUntil(() => State.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
	}

	// A new game's Hub past its first patient: the victory over the first map completes the patient's event and finishes the
	// first map (only then does the game write the whole save), and the return from it passes a day, whose end saves the game.
	private void PlayADayPastTheFirstPatient()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		RunPlayer.WinTheFirstPatient(State);
		WaitForTheHub();
	}

	// The pause menu's back to main menu (the Hub's pause key opens it, the Transposition's UI manager in a run).
	private static MainMenu QuitToTheMainMenu()
	{
		UnityEngine.Object.FindObjectOfType<PauseMenu>().BackToMainMenu();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.MainMenu && SceneLoader.Instance.IsSceneLoaded, 200000));
		return UnityEngine.Object.FindObjectOfType<MainMenu>();
	}

	// The play button, then the slot's button, until the Hub is up.
	private static void LoadTheSlot(MainMenu mainMenu, int slot)
	{
		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(slot);
		WaitForTheHub();
	}

	// A game played, quit to the main menu and loaded again from its slot: the Hub comes back on the day it was saved on,
	// past its first map, and the patients menu, opened from the header, offers the patients of that day.
	[Fact]
	public void ADayPassedInTheHubIsThereAfterQuittingAndLoadingTheSlot()
	{
		PlayADayPastTheFirstPatient();
		int day = State.hubState.timeState.currentDay;
		string[] patients = State.hubState.currentPatients.Select(x => x.Id).ToArray();

		UnityEngine.Object.FindObjectOfType<HUBOrchestrator>().DisplayPauseMenu();
		LoadTheSlot(QuitToTheMainMenu(), 0);

		Assert.Equal(2, day);
		Assert.Equal(day, State.hubState.timeState.currentDay);
		Assert.True(State.progressionState.hasFinishedFirstMap);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.PATIENTS, menuHeader.DisplayedMenu);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Assert.Equal(patients, patients.Select((x, i) => patientsMenu.GetPatient(i).Id).ToArray());
	}

	// A run in progress when the player quits: the run is written into the save's progression as its map is first
	// entered; the pause menu's back to main menu leaves it, and loading the slot abandons it, as the main menu sets out:
	// the Hub starts on the saved day with no transposition in progress and no return from one to play.
	[Fact]
	public void ARunInProgressWhenQuittingIsAbandonedOnTheNextLoad()
	{
		PlayADayPastTheFirstPatient();
		int day = State.hubState.timeState.currentDay;
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		Patient patient = patientsMenu.GetPatient(0);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded
			&& State.progressionState.currentTranspositionData != null, 200000));
		Assert.Equal(patient.Id, State.GetProgressionStateWithoutLoading().currentTranspositionData.patient.Id);

		UIManager.Instance.TogglePauseMenu();
		LoadTheSlot(QuitToTheMainMenu(), 0);

		Assert.Equal(day, State.hubState.timeState.currentDay);
		Assert.Null(State.transpositionData.patient);
		Assert.Null(State.progressionState.currentTranspositionData);
		Assert.False(State.hubState.scheduledBackFromTranspoEvents);
	}

	// A save whose Strike I the game's data no longer holds (renamed in the saved character, as a later version may drop a
	// synapse): loading its slot removes the synapse and the Strike made of it, and the Hub's popup lists them under their
	// headings' text.
	[Fact]
	public void ASynapseGoneFromTheDataIsListedWithItsSkillInTheHubsPopup()
	{
		RunPlayer.SkipTheTutorial(_start);
		UnityEngine.Object.FindObjectOfType<HUBOrchestrator>().DisplayPauseMenu();
		MainMenu mainMenu = QuitToTheMainMenu();
		string save = System.IO.Path.Combine(Application.persistentDataPath, "Save_0", "CHARACTER_STATE.json");
		System.IO.File.WriteAllText(save, System.IO.File.ReadAllText(save).Replace("\"Strike I\"", "\"Gone I\""));

		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(0);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub
			&& UnityEngine.Object.FindObjectOfType<GameStateChangePopup>() is GameStateChangePopup popup && RunPlayer.Field<GameObject>(popup, "_go").activeSelf, 200000));
		string[] lines = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(true).Select(x => x.text).ToArray();
		Assert.Contains("\n\n" + LocUtility.Instance.GetLocStringText("gameStateChangePopup_skillDisassembled") + "\n", lines);
		Assert.Contains("Strike\n", lines);
	}

	// The main menu's delete button on a saved slot, then the popup's confirm: the slot's files are gone, the slot shows as
	// available, and choosing it starts a new game.
	[Fact]
	public void ASlotDeletedFromTheMainMenuStartsANewGame()
	{
		PlayADayPastTheFirstPatient();
		UnityEngine.Object.FindObjectOfType<HUBOrchestrator>().DisplayPauseMenu();
		MainMenu mainMenu = QuitToTheMainMenu();
		State.SetSaveSlot(0);
		Assert.NotNull(State.GetProgressionStateWithoutLoading());

		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.DisplayDeleteSavePopup(0);
		mainMenu.DeleteSave();

		State.SetSaveSlot(0);
		Assert.Null(State.GetCharacterStateWithoutLoading());
		Assert.Null(State.GetHubStateWithoutLoading());
		Assert.Null(State.GetProgressionStateWithoutLoading());
		Transform slot = GameObject.Find("Save slots").transform.GetChild(0);
		Assert.True(slot.Find("Available slot").gameObject.activeSelf);
		Assert.False(slot.Find("Game information").gameObject.activeSelf);

		mainMenu.ChooseSaveSlotButton(0);
		WaitForTheHub();
		Assert.Equal(1, State.hubState.timeState.currentDay);
		Assert.False(State.progressionState.hasFinishedFirstMap);
		Assert.Equal(PatientGenerator.FIRST_PATIENT_ID, Assert.Single(State.hubState.currentPatients).Id);
	}
}

using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The Hub's way back from the first patient's run as the player takes it: the run entered from the patients menu, its tutorial
// segment skipped from the pause menu, the objective closure's leave and the victory menu's proceed, then the Hub's return (its
// dialogues read through, the new day's popup closed).
public static class HubFlow
{
	public static void TransposeTheFirstPatient()
	{
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		menuHeader.SwapToMenu((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		PatientsMenu patientsMenu = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true);
		patientsMenu.TogglePatientIndex(0);
		patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
	}

	public static void RunThroughTheHubsDays(GameState gameState)
	{
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		DialogueManager dialogueManager = UnityEngine.Object.FindObjectOfType<DialogueManager>();
		Field<Febucci.UI.TextAnimatorPlayer>(dialogueManager, "_textAnimator").onTextShowed.AddListener(dialogueManager.TypeWriterFinishedCallback);
		TimeManager timeManager = UnityEngine.Object.FindObjectOfType<TimeManager>();
		int frame = 0;
		for (; frame < 40000 && (gameState.hubState.scheduledTimePass > 0 || GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED); frame++)
		{
			if (dialogueManager.dialogueActive)
				Press("End turn");
			else if (timeManager.TimePassagePopupUp)
				timeManager.HideTimePassagePopup();
			EngineLoop.Step();
		}
		Assert.True(frame < 40000);
	}

	// From a new game's first day through the first patient's run, its segment skipped, back to the Hub.
	public static GameState FirstRunSkippedBackToTheHub(GameStart start)
	{
		GameState gameState = start.NewGameToTheFirstDay();
		TransposeTheFirstPatient();
		Press("Pause");
		UnityEngine.Object.FindObjectOfType<FTUESkipper>().SkipCurrentTutorial();
		ObjectiveClosureMenu closureMenu = UIManager.Instance.objectiveClosureMenu;
		ObjectiveClosurePanel completionPanel = Field<ObjectiveClosurePanel>(closureMenu, "_completionPanel");
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(closureMenu, "_menuPanel").activeSelf && completionPanel.gameObject.activeSelf
			&& Field<CanvasGroup>(completionPanel, "_buttonPanelCg").blocksRaycasts, 20000));
		closureMenu.ButtonEndTranspositionSuccess();
		VictoryMenu victoryMenu = UIManager.Instance.victoryMenu;
		foreach (string panel in new[] { "_rewardCg", "_patientCg" })
		{
			Assert.True(EngineLoop.RunUntil(() => victoryMenu.IsVictoryMenuUp && Field<CanvasGroup>(victoryMenu, panel).gameObject.activeInHierarchy
				&& Field<CanvasGroup>(victoryMenu, "_buttonCg").interactable, 20000));
			victoryMenu.ProceedButton();
		}
		RunThroughTheHubsDays(gameState);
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
}

using System;
using System.IO;
using UnityEngine;
using Xunit;

// The start as the tests take it, through the program's own Boot: a clean engine and save folder, scene 0 up to the main
// menu, and a new game from there to the Hub.
public sealed class GameStart : IDisposable
{
	private readonly string _dataPath;
	private readonly AnalyticsReceiver _analytics = new AnalyticsReceiver();

	// The events the game's analytics posted, as the local receiver got them.
	public System.Collections.Generic.IReadOnlyList<AnalyticsReceiver.ReceivedEvent> AnalyticsEvents => _analytics.Events;

	public GameStart()
	{
		EngineLoop.Clear();
		// The engine's random state as a fresh start leaves it (the tests before move it on), so that the maps that a run
		// generates and its fights go the same way every time.
		UnityEngine.Random.InitState(0);
		_dataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(_dataPath);
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", _dataPath);
	}

	public void Dispose()
	{
		EngineLoop.Clear();
		_analytics.Dispose();
		Directory.Delete(_dataPath, true);
	}

	// Boots scene 0 and runs frames until the main menu's scene is loaded and the loading screen gone.
	public MainMenu ToMainMenu()
	{
		Program.Boot(_analytics.Url);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.MainMenu && SceneLoader.Instance.IsSceneLoaded, 200000));
		return UnityEngine.Object.FindObjectOfType<MainMenu>();
	}

	// The play button, then the first (empty) save slot's button: a new game, until the Hub is loaded.
	public void NewGameToHub(MainMenu mainMenu)
	{
		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(0);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
	}

	// A new game to the Hub, until its first day has passed and input is free: the game's state.
	public GameState NewGameToTheFirstDay()
	{
		NewGameToHub(ToMainMenu());
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Assert.True(EngineLoop.RunUntil(() => gameState.hubState.scheduledTimePass == 0 && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 20000));
		return gameState;
	}
}

using System;
using System.IO;
using UnityEngine;
using Xunit;

// The start as the program joins it: scene 0 loads the main menu, and a new game from the main menu reaches the Hub.
public class StartTests : IDisposable
{
	private readonly string _dataPath;
	private readonly AnalyticsReceiver _analytics = new AnalyticsReceiver();

	public StartTests()
	{
		EngineLoop.Clear();
		_dataPath = Path.Combine(Path.GetTempPath(), "game-start-tests-" + Guid.NewGuid().ToString("N"));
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
	private MainMenu StartToMainMenu()
	{
		Program.Boot(_analytics.Url);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.MainMenu && SceneLoader.Instance.IsSceneLoaded, 200000));
		return UnityEngine.Object.FindObjectOfType<MainMenu>();
	}

	[Fact]
	public void TheStartReachesTheMainMenu()
	{
		MainMenu mainMenu = StartToMainMenu();

		Assert.NotNull(mainMenu);
		Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
	}

	[Fact]
	public void ANewGameFromTheMainMenuReachesTheHub()
	{
		MainMenu mainMenu = StartToMainMenu();

		// The play button, then the first (empty) save slot's button.
		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(0);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
		EngineLoop.RunFrames(10);

		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Assert.True(gameState.isInitialized);
		Assert.Equal("HUB", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

		// The header's patients toggle as the player turns it on (the scene hands its change to SwapToMenu), then the back button.
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		menuHeader.SwapToMenu((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.PATIENTS, menuHeader.DisplayedMenu);
		menuHeader.CloseCurrentMenu(false);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.NONE, menuHeader.DisplayedMenu);
	}
}

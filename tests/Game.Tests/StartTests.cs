using System;
using UnityEngine;
using Xunit;

// The start as the program joins it: scene 0 loads the main menu (its analytics reaching the local receiver), and a new game from the main menu reaches the Hub.
public class StartTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	[Fact]
	public void TheStartReachesTheMainMenu()
	{
		MainMenu mainMenu = _start.ToMainMenu();

		Assert.NotNull(mainMenu);
		Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
		// AnalyticsManager's queue: the event its Awake queued goes out once Steam is initialized, to the address the start sets.
		// The request goes over HTTP on another thread: each frame waits a millisecond for it.
		Assert.True(EngineLoop.RunUntil(() => { System.Threading.Thread.Sleep(1); return _start.AnalyticsEvents.Count > 0; }, 5000));
		Assert.Equal("game_started", _start.AnalyticsEvents[0].EventType);
	}

	[Fact]
	public void ANewGameFromTheMainMenuReachesTheHub()
	{
		_start.NewGameToHub(_start.ToMainMenu());
		EngineLoop.RunFrames(10);

		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		Assert.True(gameState.isInitialized);
		Assert.Equal("HUB", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

		// The header's patients toggle as the player turns it on (the scene hands its change to SwapToMenu), then the back button.
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PATIENTS);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.PATIENTS, menuHeader.DisplayedMenu);
		menuHeader.CloseCurrentMenu(false);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.NONE, menuHeader.DisplayedMenu);
	}
}

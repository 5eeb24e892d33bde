using System;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The Hub's progression tree and the settings menu as the program joins them: a new game's Hub, the header's toggle that
// opens the tree, and the main menu's settings button; then the menus' own handlers as the player's clicks call them.
public class ProgressionAndSettingsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// Unlocking a node of the progression tree: the node's click previews it for a learning point, the save button
	// spends the point and records the unlock in the character's tree state.
	[Fact]
	public void UnlockingATreeNodeSpendsALearningPointAndRecordsTheUnlock()
	{
		// Back from the first run, whose level grants the point that the new game has none of, and whose return unlocks the tree,
		// opened from the header.
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		ProgressionTreeState treeState = gameState.characterState.CurrentTreeState;
		Assert.Equal(1, treeState.availablePoints);
		HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);

		// The press on the node, which its event trigger hands to the menu.
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		ProgressionTreeMenuNode vigour = treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Vigour"];
		ExecuteEvents.Execute(vigour.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
		Assert.Equal(1, treeState.availablePoints);
		treeMenu.ConfirmNodeChanges();

		Assert.Equal(0, treeState.availablePoints);
		Assert.Contains("Vigour", treeState.progressionTreeUnlocks);
	}

	// The volume that the game has set on the master bus.
	private static float MasterBusVolume()
	{
		FMODUnity.RuntimeManager.GetBus("bus:/").getVolume(out float volume);
		return volume;
	}

	// A settings change: the main menu's settings button opens the menu, the master volume slider's change sets the
	// master bus, closing the menu keeps it in PlayerSettings.json, and the next start reads it and sets the bus again.
	[Fact]
	public void AVolumeSetInTheSettingsMenuIsKeptAcrossARestart()
	{
		_start.ToMainMenu().SettingsButton();
		SettingsMenu settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		Assert.True(settingsMenu.IsUp);

		// The slider moved as the player drags it; the scene hands its change to the menu.
		RunPlayer.Field<UnityEngine.UI.Slider>(RunPlayer.Field<Utilities.Localization.SettingsSlider>(settingsMenu, "_masterVolumeSlider"), "_slider").value = 40f;
		Assert.Equal(0.4f, MasterBusVolume(), 5);
		settingsMenu.Hide();

		EngineLoop.Clear();
		_start.ToMainMenu();
		Assert.Equal(0.4f, UnityEngine.Object.FindObjectOfType<GameState>().settingsState.masterVolume, 5);
		Assert.Equal(0.4f, MasterBusVolume(), 5);
	}

	// A resolution picked in windowed mode: the display mode's dropdown sets the window, a smaller resolution shrinks it,
	// and the desktop-sized one picked next sizes the window back and is the one kept in the settings.
	[Fact]
	public void TheDesktopSizedResolutionPickedInAWindowIsKept()
	{
		_start.ToMainMenu().SettingsButton();
		SettingsMenu settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		GameState gameState = UnityEngine.Object.FindObjectOfType<GameState>();
		RunPlayer.Field<TMPro.TMP_Dropdown>(settingsMenu, "_fullscreenDropdown").value = 2;
		Assert.Equal(FullScreenMode.Windowed, gameState.settingsState.fullscreenMode);
		TMPro.TMP_Dropdown resolutions = RunPlayer.Field<TMPro.TMP_Dropdown>(settingsMenu, "_resolutionDropdown");
		int small = settingsMenu.GetResolutions().FindIndex(x => x.width == 1280 && x.height == 720);
		int desktop = settingsMenu.GetResolutions().FindIndex(x => x.width == Screen.currentResolution.width && x.height == Screen.currentResolution.height);
		resolutions.value = small;
		Assert.Equal(1280, Screen.width);
		resolutions.value = desktop;

		Assert.Equal(Screen.currentResolution.width, Screen.width);
		Assert.Equal(desktop, gameState.settingsState.resolutionIndex);
	}

	// A rebind cancelled with Escape: the action keeps its key and still follows it.
	[Fact]
	public void ARebindCancelledWithEscapeLeavesTheActionWorking()
	{
		_start.ToMainMenu().SettingsButton();
		SettingsMenu settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		InputRebidingItem endTurn = EndTurnItem(settingsMenu);
		endTurn.RebindInput();
		RunPlayer.Press("Pause");

		var e = (UnityEngine.InputSystem.Controls.ButtonControl)UnityEngine.InputSystem.Keyboard.current["e"];
		e.Press();
		EngineLoop.Step();
		Assert.True(UnityEngine.InputSystem.InputSystem.actions.FindAction("End turn").IsPressed());
		e.Release();
	}

	// The settings menu's rebinding item of the "End turn" action.
	private static InputRebidingItem EndTurnItem(SettingsMenu settingsMenu) =>
		Array.Find(RunPlayer.Field<InputRebidingItem[]>(settingsMenu, "_inputRebidingItems"), x => RunPlayer.Field<string>(x, "_inputId") == "End turn");

	// The brightness volume's weight, which the settings' brightness sets.
	private static float Brightness() => RunPlayer.Field<UnityEngine.Rendering.Volume>(UnityEngine.Object.FindObjectOfType<PostProcessManager>(), "_brightnessPostProcess").weight;

	// A key rebound and a brightness set in the settings menu: after a restart the rebound action's item shows its new key when the
	// menu opens, and the saved brightness is applied in the main menu, the Hub and a run.
	[Fact]
	public void AReboundKeyAndABrightnessAreKeptAcrossARestart()
	{
		_start.ToMainMenu().SettingsButton();
		SettingsMenu settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		InputRebidingItem endTurn = EndTurnItem(settingsMenu);
		endTurn.RebindInput();
		var k = (UnityEngine.InputSystem.Controls.ButtonControl)UnityEngine.InputSystem.Keyboard.current["k"];
		k.Press();
		EngineLoop.Step();
		k.Release();
		settingsMenu.SaveInputSettings();
		RunPlayer.Field<UnityEngine.UI.Slider>(RunPlayer.Field<Utilities.Localization.SettingsSlider>(settingsMenu, "_brightnessSlider"), "_slider").value = 30f;
		settingsMenu.Hide();

		EngineLoop.Clear();
		MainMenu mainMenu = _start.ToMainMenu();
		Assert.Equal(0.3f, Brightness(), 5);
		mainMenu.SettingsButton();
		settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		endTurn = EndTurnItem(settingsMenu);
		Assert.Equal("K", RunPlayer.Field<TMPro.TextMeshProUGUI>(endTurn, "_inputKeybindText").text);
		settingsMenu.Hide();

		_start.NewGameToHub(mainMenu);
		Assert.Equal(0.3f, Brightness(), 5);
		RunPlayer.TransposeTheFirstPatient(UnityEngine.Object.FindObjectOfType<GameState>());
		Assert.Equal(0.3f, Brightness(), 5);
	}
}

using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static RunPlayer;

// The listeners that the scene data saves on the widgets: the settings menu's, which apply a setting when the player
// changes a widget and again when the next start sets the widgets from the saved settings.
public class SceneListenersTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// Texture quality, vSync and resolution changed on the settings menu's widgets, kept in PlayerSettings.json as the
	// menu closes; the next start sets the widgets from it, and their listeners apply the settings to the engine again.
	[Fact]
	public void GraphicsSettingsSavedBeforeARestartAreAppliedAfterIt()
	{
		_start.ToMainMenu().SettingsButton();
		SettingsMenu settingsMenu = UnityEngine.Object.FindObjectOfType<SettingsMenu>();
		Field<TMP_Dropdown>(settingsMenu, "_textureQualityDropdown").value = 2;
		Field<Toggle>(settingsMenu, "_vSyncToggle").isOn = false;
		Field<TMP_Dropdown>(settingsMenu, "_resolutionDropdown").value = 0;
		Assert.Equal(2, QualitySettings.masterTextureLimit);
		Assert.Equal(0, QualitySettings.vSyncCount);
		Assert.Equal(1280, Screen.width);
		settingsMenu.Hide();

		EngineLoop.Clear();
		_start.ToMainMenu();
		Assert.Equal(2, QualitySettings.masterTextureLimit);
		Assert.Equal(0, QualitySettings.vSyncCount);
		Assert.Equal(1280, Screen.width);
		Assert.Equal(0, Field<TMP_Dropdown>(UnityEngine.Object.FindObjectOfType<SettingsMenu>(true), "_resolutionDropdown").value);
	}
}

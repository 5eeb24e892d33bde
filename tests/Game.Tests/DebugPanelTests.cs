using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Debugging;
using Mitevel.Transposition;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static RunPlayer;

// The debug panel and its tools in debug mode, as a debug build's player switches it on: the panel's key, then the tools'
// methods as the panel's buttons call them, the Hub's as the Hub holds them, the run's as the Transposition scene holds them and
// the run's setup joins them.
public class DebugPanelTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// In the Hub, the panel's key opens it on the mind tree's points as they stand; the tools add a point, shown on the panel and
	// in the mind tree, and currency, shown in the currency display and held in the character's state; unlocking all areas reloads
	// the Hub (the load closes the panel, its lock written while the panel was up) with travel from the marsh unlocked on its map,
	// where the panel opens on the lock queue as it stands, empty; a custom transposition starts a run of the map it names.
	[Fact]
	public void DebugPanelOpensOnTheCurrentStateAndTheHubsToolsActOnTheGame()
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		DebugParameters.Instance.DebugMode = true;
		DebugPanel debugPanel = UnityEngine.Object.FindObjectOfType<DebugPanel>();
		Press("Debug panel");
		Assert.True(debugPanel.IsUp);
		int points = gameState.characterState.CurrentTreeState.availablePoints;
		TextMeshProUGUI pointsText = Field<TextMeshProUGUI>(debugPanel, "_mindTreePointsTm");
		Assert.EndsWith("\nAvailable: " + points, pointsText.text);

		UnityEngine.Object.FindObjectOfType<DebugMindTree>().AddPoint();
		Assert.EndsWith("\nAvailable: " + (points + 1), pointsText.text);
		Assert.Equal((points + 1).ToString(), Field<TextMeshProUGUI>(UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>(), "_availablePoints").text);
		int currency = gameState.characterState.currency;
		UnityEngine.Object.FindObjectOfType<DebugItemGenerator>().AddCurrency(500);
		Assert.Equal(currency + 500, gameState.characterState.currency);
		Assert.Equal((currency + 500).ToString("N0"), Field<TextMeshProUGUI>(UnityEngine.Object.FindObjectOfType<CurrencyDisplay>(), "currencyText").text);

		Func<bool> marshsTravelOnTheMap = () => Field<bool>(Field<AreaMapImporter.StringAreaNodeDict>(
			UnityEngine.Object.FindObjectOfType<AreaMapMenu>(), "_areaNodes")[HubFlow.MARSH], "_travelUnlocked");
		Assert.False(marshsTravelOnTheMap());
		UnityEngine.Object.FindObjectOfType<DebugNavigation>().UnlockAllAreas();
		RunThroughTheHubsStart(gameState);
		Assert.True(marshsTravelOnTheMap());
		Assert.False(debugPanel.IsUp);
		Press("Debug panel");
		Assert.Equal("", Field<TextMeshProUGUI>(debugPanel, "_lockLevelQueueTm").text);

		UnityEngine.Object.FindObjectOfType<DebugGeneratePatient>().LaunchCustomTransposition("Simulation");
		ToThePlayersFirstTurn();
		Assert.Equal("Simulation", gameState.transpositionData.mapIdOverride);
	}

	// In debug mode, in the first patient's run, with the panel opened by its key: heal to full brings the hurt player back
	// to full health, instability up and down move the stability gauge, the awareness tool adds a point; the edit mode
	// summons the foe of its brush on the clicked tile; Ctrl+H hides the run's HUD, the panel's toggle with it.
	[Fact]
	public void TheDebugPanelsRunToolsActOnTheRun()
	{
		_start.NewGameToTheFirstDay();
		DebugParameters.Instance.DebugMode = true;
		TurnBasedEncounterManager tbeManager = Transpose(0);
		DebugPanel debugPanel = UnityEngine.Object.FindObjectOfType<DebugPanel>();
		// The scene's load toggles the panel (SceneLoader): its key opens it where the load left it closed.
		if (!debugPanel.IsUp)
			Press("Debug panel");
		Assert.True(debugPanel.IsUp);

		DebugTranspositionGameplay gameplay = UnityEngine.Object.FindObjectOfType<DebugTranspositionGameplay>();
		var hp = Player.GetAttribute("Hp");
		Orchestrators<EffectInterpreter>("_effectInterpreter").DealUnalteredDamage(5, Player);
		Assert.True(hp.CurrentValue < hp.MaxValue);
		gameplay.HealToFull();
		Assert.Equal(hp.MaxValue, hp.CurrentValue);
		int awareness = Player.Awareness;
		gameplay.Add1AwarenessPoint();
		Assert.Equal(awareness + 1, Player.Awareness);
		TMPro.TextMeshProUGUI gauge = Field<TMPro.TextMeshProUGUI>(UIManager.Instance.PatientStateWidget, "_patientInstabilityTm");
		gameplay.AddInstability();
		Assert.Equal("1/3", gauge.text);
		gameplay.LowerInstability();
		Assert.Equal("0/3", gauge.text);

		DebugTranspositionEditMode editMode = UnityEngine.Object.FindObjectOfType<DebugTranspositionEditMode>();
		GridFunctions grid = Orchestrators<GridFunctions>("_gridFunctions");
		Position2D tile = grid.ReturnTilesInRange(Player.Position, 2, false, 2, false, emptyTilesOnly: true)
			.First(x => grid.GetTilePublic(x).IsWalkable(false, false, true));
		editMode.ToggleEditMode(true);
		editMode.ChangeBrushType(DebugTranspositionEditMode.EditModeBrushType.enemy);
		editMode.ChangeBrushObjectId("Husk");
		PointAt(tile);
		editMode.OnClick();
		Assert.True(EngineLoop.RunUntil(() => tbeManager.GetAllEntities().Any(x => x.Position == tile && x.Id == "Husk"), 2000));

		Keyboard.current.leftCtrlKey.Press();
		Keyboard.current.hKey.Press();
		EngineLoop.Step();
		Keyboard.current.hKey.Release();
		Keyboard.current.leftCtrlKey.Release();
		EngineLoop.Step();
		Assert.False(UIManager.Instance.gameObject.activeSelf);
		Assert.True(Field<UnityEngine.UI.Toggle>(debugPanel, "_hideHudToggle").isOn);
	}
}

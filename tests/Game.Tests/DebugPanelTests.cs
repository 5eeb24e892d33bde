using System;
using Mitevel.Debugging;
using TMPro;
using Xunit;
using static RunPlayer;

// The debug panel and the Hub's debug tools in debug mode, as a debug build's player switches it on: the panel's key, then the
// tools' methods as the panel's buttons call them.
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
}

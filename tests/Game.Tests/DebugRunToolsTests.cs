using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Debugging;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static RunPlayer;

// The debug panel's run tools as the Transposition scene holds them and the run's setup joins them.
public class DebugRunToolsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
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

using System;
using System.IO;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using Xunit;
using static RunPlayer;

// The run's tools as the program joins them: the skill keys, the inventory, the combat log, the simulator and the
// prototype menu.
public class RunToolsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// From a new game, the patients menu transposes the first patient; the player walks onto an exit of the start room
	// and leaves it for the next room, whose fight starts, to the player's first open turn there.
	private static TurnBasedEncounterManager IntoTheFirstPatientsFight()
	{
		TurnBasedEncounterManager tbeManager = Transpose(0);
		LeaveTheRoom(tbeManager);
		return tbeManager;
	}

	// The key of an empty skill slot (the new game's build fills the first slots only) picks nothing and throws nothing;
	// the first slot's key still picks its skill.
	[Fact]
	public void AnEmptySkillSlotsKeyPicksNoSkill()
	{
		_start.NewGameToTheFirstDay();
		IntoTheFirstPatientsFight();
		TextWriter console = Console.Error;
		var log = new StringWriter();
		Console.SetError(log);
		try
		{
			Press("Use skill 11");
		}
		finally
		{
			Console.SetError(console);
		}
		Assert.DoesNotContain("Exception", log.ToString());
		Assert.Equal(-1, PlayerController.CurrentSkillModifier);
		Press("Use skill 1");
		Assert.Equal(0, PlayerController.CurrentSkillModifier);
	}

	// The inventory's key shows the run's bag and hides it again; the HUD's inventory button does the same.
	[Fact]
	public void TheInventoryKeyAndButtonShowAndHideTheRunsBag()
	{
		_start.NewGameToTheFirstDay();
		IntoTheFirstPatientsFight();
		TranspositionInventoryUI inventory = UIManager.Instance.transpositionInventoryUi;
		Assert.False(inventory.IsUp);
		Press("Inventory");
		Assert.True(inventory.IsUp);
		Press("Inventory");
		Assert.False(inventory.IsUp);
		UIManager.Instance.OnToggleInventoryButtonClick();
		Assert.True(inventory.IsUp);
	}

	// The combat log writes the fight's lines into its text, under the mask that its key hides and shows; on the player's
	// death it stands under the death panel.
	[Fact]
	public void TheCombatLogShowsTheFightsLinesAndItsKeyHidesThem()
	{
		_start.NewGameToTheFirstDay();
		IntoTheFirstPatientsFight();
		CombatLog combatLog = UIManager.Instance.combatLog;
		Transform mask = Field<Transform>(combatLog, "_mask");
		Assert.NotEqual(Field<Transform>(combatLog, "_deadParent"), mask);
		Assert.NotEmpty(Field<TMPro.TextMeshProUGUI>(combatLog, "_textMesh").text.Trim());
		Assert.True(mask.gameObject.activeSelf);
		Press("Combat log");
		Assert.False(mask.gameObject.activeSelf);
		Press("Combat log");
		Assert.True(mask.gameObject.activeSelf);

		combatLog.SetDeathParenting();
		Assert.Same(UIManager.Instance.deathPanel.transform, combatLog.transform.parent);
	}

	// Past the first patient (here by the tutorial's skip), the days' pass unlocks the simulator: the forge's skills tab
	// shows its button clickable, whose click starts a simulation with the control panel up. Its limitless toggle takes
	// the awakened skills off cooldown, its health buttons bring the player and the dummies to full health.
	[Fact]
	public void TheSimulatorUnlocksAfterTheFirstPatientAndItsToolsWork()
	{
		GameState gameState = SkipTheTutorial(_start);
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted("Simulator"));
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.NEURAL_SHAPING);
		EngineLoop.RunFrames(30);
		ForgeAndSkillMenu menu = UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true);
		menu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		SkillSubMenu skillMenu = UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true);
		Assert.True(skillMenu.IsUp);
		Assert.True(Field<UnityEngine.UI.Button>(skillMenu, "_simulatorButton").interactable);

		skillMenu.EnterSimulator();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		TurnBasedEncounterManager tbeManager = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>().TBEManager;
		Assert.True(RunClosingIntros(() => tbeManager?.EntityInTurn != null && IsPlayersTurnOpen(tbeManager), 200000));
		SimulatorControlPanel panel = UnityEngine.Object.FindObjectOfType<SimulatorControlPanel>(true);
		Assert.True(Field<GameObject>(panel, "_controlPanel").activeSelf);

		panel.OnLimitlessToggled(true);
		Assert.True(gameState.transpositionData.IsSimulatorLimitless());
		Assert.All(gameState.characterState.awakenedSkillsInTransposition, x => Assert.Equal(0, x.CurrentCooldown));

		panel.SetPlayerAt1HP();
		var hp = Player.GetAttribute("Hp");
		Assert.True(hp.CurrentValue < hp.MaxValue);
		panel.SetPlayerToFullHealth();
		Assert.Equal(hp.MaxValue, hp.CurrentValue);
		TranspositionActor dummy = tbeManager.GetEnemyActors().First();
		panel.SetDummiesToFullHealth();
		Assert.Equal(dummy.GetAttribute("Hp").MaxValue, dummy.GetAttribute("Hp").CurrentValue);
	}

	// The Transposition scene loaded without a game (from the main menu, before any save) shows the prototype menu, once it is up.
	private static PrototypeMenu LoadThePrototypeMenu()
	{
		SceneLoader.Instance.LoadScene(SceneLoader.eScene.Transposition);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));
		PrototypeMenu menu = UnityEngine.Object.FindObjectOfType<PrototypeMenu>(true);
		Assert.True(EngineLoop.RunUntil(() => Field<GameObject>(menu, "menuObject").activeSelf, 20000));
		return menu;
	}

	// A map and the custom build of the skills given, picked on their toggles and played: the menu hides and a run starts on a
	// generated map, to the player's first open turn.
	private static void PlayAGeneratedMap(PrototypeMenu menu, string map, params string[] skills)
	{
		Field<System.Collections.Generic.Dictionary<string, UnityEngine.UI.Toggle>>(menu, "mapToggles")[map].isOn = true;
		Field<System.Collections.Generic.Dictionary<string, UnityEngine.UI.Toggle>>(menu, "buildToggles")["Custom"].isOn = true;
		DebugSkillSelectionMenu skillSelection = UnityEngine.Object.FindObjectOfType<DebugSkillSelectionMenu>(true);
		foreach (string skill in skills)
			skillSelection.toggles[skill].isOn = true;
		menu.OnPressingPlay();
		TranspositionOrchestrator orchestrator = UnityEngine.Object.FindObjectOfType<TranspositionOrchestrator>();
		Assert.True(RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && IsPlayersTurnOpen(orchestrator.TBEManager), 200000));
		Assert.False(Field<GameObject>(menu, "menuObject").activeSelf);
		Assert.True(Field<MapManager>(orchestrator, "_mapManager").GetMap().GetRooms().Count > 1);
	}

	// The prototype menu lists the maps and the builds that the data shows there with the generated maps and the custom build;
	// the easy generated map and a custom build of two skills start a run whose player holds them. The medium and hard
	// generated maps, each from the menu loaded again, start a run as well, on maps of their tiers.
	[Fact]
	public void ThePrototypeMenuListsMapsAndBuildsAndStartsEachGeneratedMapWithACustomBuild()
	{
		_start.ToMainMenu();
		PrototypeMenu menu = LoadThePrototypeMenu();
		var maps = Field<System.Collections.Generic.Dictionary<string, UnityEngine.UI.Toggle>>(menu, "mapToggles");
		Assert.Contains("Simulation", maps.Keys);
		Assert.Contains(PrototypeMenu.PROCEDURAL_EASY, maps.Keys);
		Assert.Contains("Eiris", Field<System.Collections.Generic.Dictionary<string, UnityEngine.UI.Toggle>>(menu, "buildToggles").Keys);

		PlayAGeneratedMap(menu, PrototypeMenu.PROCEDURAL_EASY, "Auto-attack", "Strike");
		Assert.Equal("Player custom", Player.Id);
		Assert.Equal(new[] { "Auto-attack", "Strike" }, Player.GetSkills().Select(x => x.Id).OrderBy(x => x));

		foreach ((string map, Tier tier) in new[] { (PrototypeMenu.PROCEDURAL_MEDIUM, Tier.T1), (PrototypeMenu.PROCEDURAL_HARD, Tier.T2) })
		{
			PlayAGeneratedMap(LoadThePrototypeMenu(), map, "Auto-attack");
			MapObjective objective = Field<MapInformationData>(UnityEngine.Object.FindObjectOfType<MapGenerationManager>(), "_mapInformationData").mapObjective;
			Assert.Equal(tier, UnityEngine.Object.FindObjectOfType<GameDataDatabase>().GetMapObjectiveData(objective.objectiveDataId).tier);
		}
	}
}

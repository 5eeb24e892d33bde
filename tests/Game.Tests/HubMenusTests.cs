using System;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static RunPlayer;

// The Hub's menus as their scene data holds them, from the start: the header's menus, the patients menu's generated
// patients and the victory menu's rewards that a generated patient offers.
public class HubMenusTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// The header's menus: none is up when the Hub loads; back from the first run, whose return unlocks them, each opens from its
	// toggle with its own panel alone, and the pause key closes it whole at the first press (the forge's crafted skill
	// panel is not up); the logs menu stays locked.
	[Fact]
	public void EachHeaderMenuOpensAloneAndClosesAtTheFirstPause()
	{
		HubFlow.FirstRunSkippedBackToTheHub(_start);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		var menus = new System.Collections.Generic.Dictionary<MenuHeader.eMenu, Menu>
		{
			{ MenuHeader.eMenu.PATIENTS, UnityEngine.Object.FindObjectOfType<PatientsMenu>(true) },
			{ MenuHeader.eMenu.NEURAL_SHAPING, UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true) },
			{ MenuHeader.eMenu.GEAR, UnityEngine.Object.FindObjectOfType<GearMainMenu>(true) },
			{ MenuHeader.eMenu.PROGRESSION_TREE, UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>(true) },
			{ MenuHeader.eMenu.MAP, UnityEngine.Object.FindObjectOfType<MapMainMenu>(true) },
			{ MenuHeader.eMenu.TRANSPOSER_LOGS, UnityEngine.Object.FindObjectOfType<TransposerLogsMenu>(true) },
		};
		Func<MenuHeader.eMenu[]> up = () => menus.Where(x => Field<GameObject>(x.Value, "_menuObject").activeInHierarchy).Select(x => x.Key).ToArray();
		Assert.Empty(up());

		foreach (MenuHeader.eMenu menu in menus.Keys.Where(x => x != MenuHeader.eMenu.TRANSPOSER_LOGS))
		{
			menuHeader.ToggleMenuToggle((int)menu);
			EngineLoop.RunFrames(30);
			Assert.Equal(new[] { menu }, up());
			Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 2000));
			Press("Pause");
			Assert.True(EngineLoop.RunUntil(() => menuHeader.DisplayedMenu == MenuHeader.eMenu.NONE && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 2000));
			EngineLoop.RunFrames(60);
			Assert.Empty(up());
		}

		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.TRANSPOSER_LOGS);
		EngineLoop.RunFrames(30);
		Assert.Equal(MenuHeader.eMenu.NONE, menuHeader.DisplayedMenu);
		Assert.Empty(up());
	}

	// A refused action: back from the first run, whose return unlocks the mind tree, its learning point spent on Vigour, the node
	// after it pressed with no learning point shows the Hub's error widget with its message, which hides itself once read.
	[Fact]
	public void ANodePressedWithoutAPointShowsTheErrorThenHidesIt()
	{
		HubFlow.FirstRunSkippedBackToTheHub(_start);
		HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		foreach (string node in new[] { "Vigour", "Vigour II" })
		{
			UnityEngine.EventSystems.ExecuteEvents.Execute(treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes[node].gameObject,
				new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
			if (node == "Vigour")
				treeMenu.ConfirmNodeChanges();
		}

		GameObject widget = Field<GameObject>(Field<ErrorWidget>(treeMenu, "_errorWidget"), "_widgetGo");
		TMPro.TextMeshProUGUI text = widget.GetComponentInChildren<TMPro.TextMeshProUGUI>();
		Assert.True(widget.activeInHierarchy);
		Assert.True(EngineLoop.RunUntil(() => text.text == LocUtility.Instance.GetLocStringText("mindTree_error_NotEnoughPoints"), 600));
		Assert.True(EngineLoop.RunUntil(() => !widget.activeSelf, 600));
	}

	// A skill's tooltip, back from the first run, whose return unlocks the neural shaping menu: the cursor over a skill of the skills
	// tab's inventory opens the tooltip, whose form preview draws the skill's area.
	[Fact]
	public void HoveringASkillOpensItsTooltipWithItsArea()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		InitialBuild build = UnityEngine.Object.FindObjectOfType<GameDataSaveManager>().GetDataFromFile<InitialBuild>().GetValues()[0];
		SkillItem skill = new SkillItem(build.skills[0].StoredData, UnityEngine.Object.FindObjectOfType<GameDataDatabase>());
		gameState.characterState.skillInventory.AddItem(skill);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.NEURAL_SHAPING);
		EngineLoop.RunFrames(30);
		ForgeAndSkillMenu menu = UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true);
		menu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		SkillItemDraggable draggable = UnityEngine.Object.FindObjectOfType<SkillInventoryUI>(true).GetDraggable(skill.ItemId);

		UnityEngine.EventSystems.ExecuteEvents.Execute(draggable.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
			UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
		EngineLoop.RunFrames(10);

		SkillItemTooltipWidget tooltip = UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true).SkillTooltip;
		Assert.True(tooltip.RectTransform.gameObject.activeInHierarchy);
		Assert.Same(draggable, tooltip.AssociatedSkillDraggable);
		Assert.NotEmpty(Field<System.Collections.IList>(Field<FormPreviewManager>(tooltip, "_formPreviewManager"), "_displayedObjs"));
	}

	// A skill that reaches the character while the skills tab is hidden (as a forged one does, the forge tab up, back from the
	// first run, whose return unlocks the menu): the skills tab's inventory waits for the tab, which shows it once opened.
	[Fact]
	public void ASkillGainedWhileTheSkillsTabIsHiddenShowsWhenItOpens()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.NEURAL_SHAPING);
		menuHeader.SwapToMenu((int)MenuHeader.eMenu.NEURAL_SHAPING);
		EngineLoop.RunFrames(30);
		SkillSubMenu skillMenu = UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true);
		Assert.False(skillMenu.IsUp);
		InitialBuild build = UnityEngine.Object.FindObjectOfType<GameDataSaveManager>().GetDataFromFile<InitialBuild>().GetValues()[0];
		SkillItem skill = new SkillItem(build.skills[0].StoredData, UnityEngine.Object.FindObjectOfType<GameDataDatabase>());
		gameState.characterState.skillInventory.AddItem(skill);
		skillMenu.UpdateSkillInventory();

		ForgeAndSkillMenu menu = UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true);
		menu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		SkillItemDraggable draggable = UnityEngine.Object.FindObjectOfType<SkillInventoryUI>(true).GetDraggable(skill.ItemId);
		Assert.True(draggable.gameObject.activeInHierarchy);
		Assert.NotNull(draggable.IconComponent);
	}

	// A generated patient won: past the tutorial's skip the Hub offers generated patients, whose reward is as many items
	// as the generator gives (five); a mind tree node is unlocked with the point of the level that the skip gives, then the
	// patients menu transposes the first patient, whose objective is fought to its end room after room; the victory menu shows every reward item
	// on a toggle, the player's picks on those toggles bring up its proceed button, which pays the currency and the picked
	// items, and, past the patient's story, leads back to the Hub; quit to the main menu and loaded again, the game keeps
	// the tree's node and the skills.
	[Fact]
	public void AGeneratedPatientsVictoryPaysItsPickedRewardsAndALoadKeepsTheMindTree()
	{
		GameState gameState = SkipTheTutorial(_start);
		MenuHeader menuHeader = UnityEngine.Object.FindObjectOfType<MenuHeader>();
		menuHeader.ToggleMenuToggle((int)MenuHeader.eMenu.PROGRESSION_TREE);
		EngineLoop.RunFrames(30);
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		ProgressionTreeMenuNode vigour = treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Vigour"];
		UnityEngine.EventSystems.ExecuteEvents.Execute(vigour.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current),
			UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
		treeMenu.ConfirmNodeChanges();
		Assert.Contains("Vigour", gameState.characterState.CurrentTreeState.progressionTreeUnlocks);
		string[] skills = gameState.characterState.skillInventory.ItemList.Select(x => x.ItemId).ToArray();
		Press("Pause");
		Assert.True(EngineLoop.RunUntil(() => menuHeader.DisplayedMenu == MenuHeader.eMenu.NONE && GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 2000));
		Patient patient = UnityEngine.Object.FindObjectOfType<PatientsMenu>(true).GetPatient(0);
		Assert.False(patient.IsUnique);
		Assert.Equal(5, patient.MapData.mapReward.items.Count);
		int currency = gameState.characterState.currency;

		VictoryMenu victoryMenu = WinTheMap(Transpose(0));
		CanvasGroup button = Field<CanvasGroup>(victoryMenu, "_buttonCg");
		// The prowess panel first, whose proceed button leads to the rewards.
		Assert.True(EngineLoop.RunUntil(() => IsProceedButtonUp(victoryMenu, "_prowessCg"), 20000));
		victoryMenu.ProceedButton();
		// The patient's rewards, faded in once their items are on the toggles.
		Assert.True(EngineLoop.RunUntil(() => Field<CanvasGroup>(victoryMenu, "_rewardCg").gameObject.activeInHierarchy
			&& Field<CanvasGroup>(victoryMenu, "_patientRewardCg").alpha == 1f, 20000));
		System.Collections.Generic.List<Toggle> toggles = Field<System.Collections.Generic.List<Toggle>>(victoryMenu, "_rewardToggles");
		Assert.Equal(5, toggles.Count);
		Assert.All(toggles, x => Assert.True(x.gameObject.activeInHierarchy));
		Reward reward = gameState.transpositionData.patient.MapData.mapReward;
		// The player's picks, one click a toggle, as many as the menu shows to choose.
		int picks = int.Parse(Field<TMPro.TextMeshProUGUI>(victoryMenu, "_rewardCount").text);
		Assert.InRange(picks, 1, 5);
		for (int i = 0; i < picks; i++)
			toggles[i].isOn = true;
		string[] picked = reward.GetSelectedRewards().Select(x => x.GetDataId()).ToArray();
		Assert.Equal(picks, picked.Length);
		Assert.True(EngineLoop.RunUntil(() => button.alpha == 1f && button.interactable, 20000));
		victoryMenu.ProceedButton();
		Assert.True(gameState.characterState.currency >= currency + reward.currency);
		CharacterState state = gameState.characterState;
		string[] owned = state.synapseInventory.ItemList.Select(x => x.GetDataId()).Concat(state.gearInventory.ItemList.Select(x => x.GetDataId()))
			.Concat(state.ankhInventory.ItemList.Select(x => x.GetDataId())).Concat(state.fusionCatalystInventory.ItemList.Select(x => x.GetDataId())).ToArray();
		Assert.All(picked, id => Assert.Contains(id, owned));
		ProceedToTheHub(gameState, true, "_patientCg");
		Assert.Null(gameState.progressionState.currentTranspositionData);

		// Back to the main menu from the Hub's pause menu, and the slot loaded again.
		UnityEngine.Object.FindObjectOfType<HUBOrchestrator>().DisplayPauseMenu();
		UnityEngine.Object.FindObjectOfType<PauseMenu>().BackToMainMenu();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.MainMenu && SceneLoader.Instance.IsSceneLoaded, 200000));
		MainMenu mainMenu = UnityEngine.Object.FindObjectOfType<MainMenu>();
		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(0);
		RunThroughTheHubsStart(gameState);
		Assert.False(UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>(true).HasTreeBeenReset);
		Assert.Contains("Vigour", gameState.characterState.CurrentTreeState.progressionTreeUnlocks);
		Assert.Equal(skills, gameState.characterState.skillInventory.ItemList.Select(x => x.ItemId).ToArray());
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static RunPlayer;

// The engine's widgets as the scene data joins them, from the start: a hidden object's own components, the toggle groups
// that keep one tab on, and the saved listeners that pass a scene object.
public class SceneWidgetsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>(true);

	// A left click on a widget as the event system hands it over.
	internal static void Click(Component widget)
	{
		ExecuteEvents.Execute(widget.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
		EngineLoop.RunFrames(10);
	}

	// A save from before the game wrote its version (a saved game whose Version.json is gone): after a restart the main menu
	// shows that slot as incompatible, its hidden warning's text set, and builds the other slots, its version label and its
	// clicks, whose second slot starts a new game.
	[Fact]
	public void ASaveWithNoVersionShowsAsIncompatibleWhileTheMenuWorks()
	{
		SkipTheTutorial(_start);
		File.Delete(Directory.GetFiles(Application.persistentDataPath, "Version.json", SearchOption.AllDirectories).Single());

		EngineLoop.Clear();
		MainMenu mainMenu = _start.ToMainMenu();
		Transform slots = GameObject.Find("Save slots").transform;
		Assert.Equal(5, Field<System.Collections.IList>(mainMenu, "_saveSlots").Count);
		Transform warning = slots.GetChild(0).Find("Version warning");
		Assert.True(warning.gameObject.activeSelf);
		Assert.Equal("Save is incompatible with this version and cannot be loaded", warning.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
		Assert.False(slots.GetChild(0).GetComponent<Button>().interactable);
		Assert.True(slots.GetChild(1).Find("Available slot").gameObject.activeSelf);
		Assert.NotEqual("", Field<TMPro.TextMeshProUGUI>(mainMenu, "_versionTm").text);
		Assert.True(EngineLoop.RunUntil(() => Field<CanvasGroup>(mainMenu, "_mainMenuCg").blocksRaycasts, 2000));

		mainMenu.ShowPlayPanel();
		EngineLoop.RunFrames(30);
		mainMenu.ChooseSaveSlotButton(1);
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Hub && SceneLoader.Instance.IsSceneLoaded, 200000));
	}

	// A generated patient's boss run: the Husks of an ordinary room are no objective, and killed they leave it open; the boss
	// stands alone in the next floor's boss room, its widgets shown in the boss panel that the scene holds hidden until its
	// introduction, its log entry unlocked as it is met, and killed there it completes the objective; staying on, the next room plays, with no exception logged.
	[Fact]
	public void AGeneratedPatientsBossIsKilledInItsBossRoomAndTheRunPlaysOnWithNoExceptionLogged()
	{
		GameState gameState = SkipTheTutorial(_start);
		Patient patient = gameState.hubState.currentPatients.Find(x => x.MapData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillBossEntity);
		TurnBasedEncounterManager tbeManager = Transpose(gameState.hubState.currentPatients.IndexOf(patient));
		TextWriter console = Console.Error;
		var log = new StringWriter();
		Console.SetError(log);
		try
		{
			LeaveTheRoom(tbeManager, x => x.RoomType != RoomType.BOSS && x.GetEntities().Any(e => e.Id == "Husk")
				&& x.OutgoingExits.Values.Any(i => Map.GetRoom(i).RoomType == RoomType.BOSS));
			Assert.DoesNotContain(tbeManager.GetEnemyActors(), x => x.IsObjective);
			Assert.False(FightTheRoom(tbeManager));
			PickTheRoomsCard();
			LeaveTheRoom(tbeManager, x => x.RoomType == RoomType.BOSS);
			Assert.Equal(patient.MapData.mapObjective.bossId, tbeManager.GetEnemyActors().Single(x => x.IsObjective).Id);
			Assert.True(gameState.progressionState.transposerLogProgressionState.tranposerLogEntries[patient.MapData.mapObjective.bossId].Unlocked);
			Assert.True(FightTheRoom(tbeManager));
			UIManager.Instance.objectiveClosureMenu.ButtonContinueTransposition();
			PickTheRoomsCard();
			LeaveTheRoom(tbeManager, x => x.RoomType != RoomType.BOSS);
			EndTheTurn(tbeManager, () => IsDeathPanelUp);
		}
		finally
		{
			Console.SetError(console);
		}
		Assert.DoesNotContain("Exception", log.ToString());
	}

	// The forge's, gear's and map's tabs: each opens with one click from any other, its toggle alone on.
	[Fact]
	public void EachTabOfTheForgeGearAndMapMenusOpensWithOneClick()
	{
		HubFlow.FirstRunSkippedBackToTheHub(_start);
		foreach ((MenuHeader.eMenu menu, MonoBehaviour menuObject, string[] toggles) in new (MenuHeader.eMenu, MonoBehaviour, string[])[] {
			(MenuHeader.eMenu.NEURAL_SHAPING, Find<ForgeAndSkillMenu>(), new[] { "_forgeToggle", "_skillsToggle", "_fusionToggle" }),
			(MenuHeader.eMenu.GEAR, Find<GearMainMenu>(), new[] { "_loadoutToggle", "_alterationToggle" }),
			(MenuHeader.eMenu.MAP, Find<MapMainMenu>(), new[] { "_areaMapToggle", "_broadcastToggle" }) })
		{
			HubFlow.OpenMenu(menu);
			foreach (int tab in toggles.Length == 3 ? new[] { 1, 0, 2, 1, 2, 0 } : new[] { 1, 0 })
			{
				Click(Field<Toggle>(menuObject, toggles[tab]));
				Assert.Equal(tab, Field<int>(menuObject, "_currentSubMenu"));
				Assert.Equal(toggles.Select((x, i) => i == tab), toggles.Select(x => Field<Toggle>(menuObject, x).isOn));
			}
		}
	}

	// Engrave on a rare coat (two modifiers, as a run's loot gives it once rare items are open, on the day that opens them), in the
	// alteration tab: the affix selection lists both, the first on; the second clicked turns the first off, the selection reopened
	// starts on the first again, and the alteration, the selection untouched, engraves the first.
	[Fact]
	public void EngraveActsOnTheSelectedModifierAndTheSelectionReopensOnTheFirst()
	{
		GameState gameState = HubItemsTests.RareItemsOpened(_start);
		GameDataDatabase db = Find<GameDataDatabase>();
		GearItem coat = (GearItem)db.proceduralGenerationSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.gear, -1, 0, 0, null, null,
			new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.gear, "Thin coat", (int)Quality.RARE) })[0].GetData();
		gameState.characterState.AddItem(coat, GenericItem.eItemType.gear);
		gameState.characterState.AddItem(new SimpleItem(5, db.GetItemInstance("Still catalyst")), GenericItem.eItemType.fusionCatalyst);
		gameState.characterState.AddToCurrency(10000);
		HubFlow.OpenMenu(MenuHeader.eMenu.GEAR);
		Click(Field<Toggle>(Find<GearMainMenu>(), "_alterationToggle"));
		GearAlterationSubMenu alterationMenu = Find<GearAlterationSubMenu>();
		GearItemDraggable draggable = Array.Find(UnityEngine.Object.FindObjectsOfType<GearItemDraggable>(), x => x.Item == coat && !x.IsInSlot);
		var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
		draggable.OnPointerDown(click);
		draggable.OnPointerUp(click);
		EngineLoop.RunFrames(10);
		GearAlterationRecipeItem engrave = UnityEngine.Object.FindObjectsOfType<GearAlterationRecipeItem>().Single(x => Field<IAlterationRecipe>(x, "_trackedRecipe")?.GetRecipeId() == "Engrave");
		engrave.OnRecipeItemClicked();
		List<AffixSelectionItem> items = Field<List<AffixSelectionItem>>(alterationMenu, "_affixSelectionItems");
		Assert.Equal(new[] { true, false }, items.Where(x => x.gameObject.activeSelf).Select(x => x.IsSelected()));

		Click(Field<Toggle>(items[1], "_selectionToggle"));
		Assert.Equal(new[] { false, true }, items.Where(x => x.gameObject.activeSelf).Select(x => x.IsSelected()));
		engrave.OnRecipeItemClicked();
		Assert.Equal(new[] { true, false }, items.Where(x => x.gameObject.activeSelf).Select(x => x.IsSelected()));
		alterationMenu.ConfirmAlteration();
		Assert.Equal(new[] { true, false }, new[] { items[0].Affix.engraved, items[1].Affix.engraved });
	}

	// The glossary, opened in a run with its key: typed into its search field, a word that no entry holds lists none, and the
	// field emptied lists all again; a category's toggle clicked shows only its entries.
	[Fact]
	public void TheGlossarysSearchAndCategoriesShowOnlyTheirEntries()
	{
		_start.NewGameToTheFirstDay();
		Transpose(0);
		Press("Glossary");
		GlossaryMenu glossary = Find<GlossaryMenu>();
		Assert.True(glossary.IsVisible);
		List<GlossaryMenuItem> items = Field<List<GlossaryMenuItem>>(glossary, "_glossaryDataItems");
		Assert.NotEmpty(items);
		TMPro.TMP_InputField search = Field<TMPro.TMP_InputField>(glossary, "_searchInputField");
		search.text = "zzz";
		Assert.DoesNotContain(items, x => x.gameObject.activeSelf);
		search.text = "";
		Assert.All(items, x => Assert.True(x.gameObject.activeSelf));

		foreach ((string toggle, GlossaryData.Tag tag) in new[] { ("_effectsToggle", GlossaryData.Tag.Effects), ("_gameToggle", GlossaryData.Tag.Game) })
		{
			Click(Field<Toggle>(glossary, toggle));
			Assert.Equal(items.Select(x => x.GlossaryData.tag == tag), items.Select(x => x.gameObject.activeSelf));
		}
	}
}

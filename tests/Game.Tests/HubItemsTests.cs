using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The Hub's items that the game's data gives: the shard shop's stock, the mind tree's seal, pages and Vigour node, the forge's
// efficiency synapse, the alteration catalysts and unique item, and the day that opens rare items and enhanced patients.
public class HubItemsTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>(true);

	// The day that opens rare items, as the player reaches it: back from the first run (its segment skipped), then a day's travel
	// to the marsh on the area map, its popup closed and its dialogues read through; that day's "Rare items" event opens rare items
	// and challenge level 1 and brings the Dockhand.
	internal static GameState RareItemsOpened(GameStart start)
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(start);
		int day = gameState.hubState.timeState.currentDay;
		HubFlow.OpenMenu(MenuHeader.eMenu.MAP);
		AreaMapMenu areaMapMenu = Find<AreaMapMenu>();
		HubFlow.TravelTo(areaMapMenu, HubFlow.MARSH);
		DialogueManager dialogueManager = Find<DialogueManager>();
		Assert.True(RunPlayer.RunReadingThrough(() => gameState.hubState.timeState.currentDay > day && !dialogueManager.dialogueActive
			&& GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 40000));
		Assert.True(gameState.progressionState.progressionUnlocks.HasCompleted("Rare items"));
		return gameState;
	}

	private static void Press(GameObject node)
	{
		ExecuteEvents.Execute(node, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
	}

	// The shard shop: its efficiency synapse is priced in knowledge shards from its value, and the purchase's confirmation takes them
	// and gives the synapse.
	[Fact]
	public void TheShardShopsEfficiencySynapseCostsShards()
	{
		// Back from the first run, whose return opens the shop and stocks it.
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		gameState.characterState.AddToKnowledgeShards(50);
		HubFlow.OpenMenu(MenuHeader.eMenu.SHOP);
		ShopInventoryUI shopInventory = Find<ShopInventoryUI>();
		shopInventory.SelectTab(ShopInventoryUI.ShopTab.shards);
		EngineLoop.RunFrames(10);
		ShopItem shopItem = gameState.hubState.shardShopItems.Values.Single(x => x.isDefault && x.GetDataId() == "Steady");
		Assert.Equal(6, shopItem.unitValueShards);
		int steadies = gameState.characterState.synapseInventory.ItemList.Count(x => x.GetDataId() == "Steady");
		int shards = gameState.characterState.knowledgeShards;

		GenericItemDraggable draggable = shopInventory.GetAllDraggables().Single(x => x.Item == shopItem.item);
		PointerEventData click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
		ExecuteEvents.Execute(draggable.gameObject, click, ExecuteEvents.pointerDownHandler);
		ExecuteEvents.Execute(draggable.gameObject, click, ExecuteEvents.pointerUpHandler);
		EngineLoop.RunFrames(10);
		Find<ShopMenu>().ConfirmTransaction();
		EngineLoop.RunFrames(10);

		Assert.Equal(shards - 6, gameState.characterState.knowledgeShards);
		Assert.Equal(steadies + 1, gameState.characterState.synapseInventory.ItemList.Count(x => x.GetDataId() == "Steady" && x.StoredData.Type == SynapseType.EFFICIENCY));
	}

	// The mind tree's seal: back from the first run, whose return unlocks the tree, with the shop's mind key in the character's
	// keys, a press on the seal asks to break it, and the confirmation unlocks it and spends the key.
	[Fact]
	public void ASealIsBrokenWithItsKey()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		GameDataDatabase db = Find<GameDataDatabase>();
		gameState.characterState.AddItem(new SimpleItem(1, db.GetItemInstance("Mind key I")), GenericItem.eItemType.neuralKey);
		HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);
		ProgressionTreeMenu treeMenu = Find<ProgressionTreeMenu>();

		Press(treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Seal"].gameObject);
		Assert.True(RunPlayer.Field<GameObject>(treeMenu, "_mindSealBreakConfirmationPopup").activeInHierarchy);
		treeMenu.ConfirmLockNodeUnlock();
		Assert.False(RunPlayer.Field<GameObject>(treeMenu, "_mindSealBreakConfirmationPopup").activeInHierarchy);

		Assert.Contains("Seal", gameState.characterState.CurrentTreeState.progressionTreeUnlocks);
		Assert.Equal(1, gameState.characterState.CurrentTreeState.usedMindKeys["Mind key I"]);
		Assert.Equal(0, RunPlayer.Field<Transform>(treeMenu, "_neuralKeyDisplayParent").GetChild(2).GetComponent<GenericItemDraggable>().Item.Count);

		// Refunding the seal, the last unlock, for a ponder shard gives the key back and no learning point, since the seal took none.
		gameState.characterState.AddToPonderShards(1);
		int points = gameState.characterState.CurrentTreeState.availablePoints;
		treeMenu.RefundLastPoint();
		Assert.DoesNotContain("Seal", gameState.characterState.CurrentTreeState.progressionTreeUnlocks);
		Assert.False(gameState.characterState.CurrentTreeState.usedMindKeys.ContainsKey("Mind key I"));
		Assert.Equal(points, gameState.characterState.CurrentTreeState.availablePoints);
	}

	// Back from the first run, whose return unlocks the mind tree, a tree page bought with ponder shards (as a run's insight reward
	// gives them), and the Vigour node unlocked on it, for the learning point that the page gets from the character's level,
	// raising the character's hp.
	[Fact]
	public void ATreePageIsBoughtWithPonderShardsAndVigourRaisesHp()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		gameState.characterState.AddToPonderShards(3);
		HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);
		ProgressionTreeMenu treeMenu = Find<ProgressionTreeMenu>();

		treeMenu.ButtonPurchaseNewMindSet();
		treeMenu.ButtonPurchaseNewMindSetConfirm();
		Assert.Equal(2, gameState.characterState.progressionTreeStates.Count);
		Assert.Equal(1, gameState.characterState.currentTreeIndex);
		Assert.Equal(0, gameState.characterState.ponderShardCount);

		CharacterData character = gameState.characterState.characterData;
		Assert.Equal(1, gameState.characterState.CurrentTreeState.availablePoints);
		long hp = character.ActualEntity.GetAttribute("Hp").MaxValue;
		Press(treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Vigour"].gameObject);
		treeMenu.ConfirmNodeChanges();
		Assert.Equal(hp + 5, character.ActualEntity.GetAttribute("Hp").MaxValue);
	}

	// Forging, back from the first run, whose return unlocks the forge: a form, an effect and the efficiency synapse of the game's
	// data, clicked into the forge's slots, forge a skill. The effect is an uncommon Strike I as a reward rolls it, whose modifiers
	// hold its damage type beside the rolled one.
	[Fact]
	public void ASkillIsForgedFromTheGamesSynapses()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		GameDataDatabase db = Find<GameDataDatabase>();
		SynapseItem strike = (SynapseItem)db.proceduralGenerationSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse, -1, 0, 0, null, null,
			new System.Collections.Generic.List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, "Strike I") },
			false, false, (int)Quality.UNCOMMON)[0].GetData();
		Assert.Equal(Quality.UNCOMMON, strike.GetQuality());
		SynapseItem[] synapses = new[] { new SynapseItem(db.GetSynapseInstance("Form_Touch")), strike, new SynapseItem(db.GetSynapseInstance("Steady")) };
		foreach (SynapseItem synapse in synapses)
			gameState.characterState.synapseInventory.AddItem(synapse);
		int skills = gameState.characterState.skillInventory.ItemList.Count;
		HubFlow.OpenMenu(MenuHeader.eMenu.NEURAL_SHAPING);
		NeuralShapingSubMenu forge = Find<NeuralShapingSubMenu>();
		SynapseInventoryUI inventory = RunPlayer.Field<SynapseInventoryUI>(forge, "_synapseInventory");

		foreach (SynapseItem synapse in synapses)
		{
			inventory.SelectTab(synapse.StoredData.Type);
			EngineLoop.RunFrames(5);
			Assert.True(forge.FindAndUpdateSlot(inventory.GetDraggable(synapse.ItemId), "", true));
		}
		forge.RequestCrafting();
		EngineLoop.RunFrames(30);

		Assert.Equal(skills + 1, gameState.characterState.skillInventory.ItemList.Count);
	}

	// The day after the first run's return (three days on): rare items unlocked, challenge level 1 opened and the Dockhand, a
	// patient that can be enhanced, arrived; the patients menu raises its challenge level to 1 and transposes it, into a map
	// whose depth 1 holds the enhanced runs' explore event, with an insight gauge that rewards ponder shards and catalysts.
	[Fact]
	public void ALevelOneRunOfTheEnhancedPatientStarts()
	{
		// Back from the first run (whose return unlocks the tutorial's insight), on to the day that opens rare items.
		GameState gameState = RareItemsOpened(_start);
		Assert.Equal(1, gameState.progressionState.neuralActivityEnhancerLevel);

		HubFlow.OpenMenu(MenuHeader.eMenu.PATIENTS);
		PatientsMenu patientsMenu = Find<PatientsMenu>();
		int index = 0;
		while (patientsMenu.GetPatient(index).Id != "Dockhand")
			index++;
		patientsMenu.TogglePatientIndex(index);
		EngineLoop.RunFrames(10);
		patientsMenu.ButtonEnhanceUp();
		patientsMenu.TransposeButton();
		if (RunPlayer.Field<GameObject>(patientsMenu, "_patientDifficultyWarningPopup").activeSelf)
			patientsMenu.TransposeButton();
		Assert.True(EngineLoop.RunUntil(() => SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition && SceneLoader.Instance.IsSceneLoaded, 200000));

		TranspositionOrchestrator orchestrator = Find<TranspositionOrchestrator>();
		Assert.True(RunPlayer.RunClosingIntros(() => orchestrator.TBEManager?.EntityInTurn != null && RunPlayer.IsPlayersTurnOpen(orchestrator.TBEManager), 200000));

		Assert.Equal(1, gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel);
		MapManager mapManager = RunPlayer.Field<MapManager>(orchestrator, "_mapManager");
		Assert.Contains(mapManager.GetMap().GetRooms(), x => x.ExploreRoomEvents.Any(e => e.Id == "Generic_EmotionTumor_1"));
		// The run's insight gauge (shown for this patient) offers the ponder shards and catalysts that its thresholds reward.
		InsightThreshold[] thresholds = UIManager.Instance.InsightGaugeWidget.actualThresholds.ToArray();
		Assert.Contains(thresholds, x => x.rewards.Any(r => r.itemType == GenericItem.eItemType.ponderShard && r.itemQty > 0));
		Assert.Contains(thresholds, x => x.rewards.Any(r => r.itemId == "Still catalyst"));
	}

	// The alteration recipe that the tab lists for a recipe id, chosen as its click chooses it.
	private static void ChooseAndCook(GearAlterationSubMenu alterationMenu, string recipeId)
	{
		GearAlterationRecipeItem recipe = UnityEngine.Object.FindObjectsOfType<GearAlterationRecipeItem>()
			.Single(x => RunPlayer.Field<IAlterationRecipe>(x, "_trackedRecipe")?.GetRecipeId() == recipeId);
		Assert.True(recipe.IsAvailable);
		recipe.OnRecipeItemClicked();
		alterationMenu.ConfirmAlteration();
		EngineLoop.RunFrames(10);
	}

	// The gear's draggable in the inventory dragged onto a drop zone of the alteration menu and released there, as the player does.
	internal static void DragOnto(GearItem gear, string dropZone)
	{
		GearItemDraggable draggable = Array.Find(UnityEngine.Object.FindObjectsOfType<GearItemDraggable>(), x => x.Item == gear && !x.IsInSlot);
		PointerEventData drag = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
		ExecuteEvents.Execute(draggable.gameObject, drag, ExecuteEvents.beginDragHandler);
		UnityEngine.InputSystem.Mouse.current.position.Set(Camera.main.WorldToScreenPoint(Find<GearAlterationSubMenu>().transform.Find(dropZone).position));
		ExecuteEvents.Execute(draggable.gameObject, drag, ExecuteEvents.dragHandler);
		ExecuteEvents.Execute(draggable.gameObject, drag, ExecuteEvents.endDragHandler);
		EngineLoop.RunFrames(10);
	}

	// Alteration with the game's materials: on an uncommon coat (rolled once rare items are open), Engrave and Efface pick its
	// modifier in the affix selection and Reforge rerolls it, for still catalysts (as a run's insight rewards give them); then
	// Sanctify gives the Dockhand's unique coat (its run's reward), dragged onto the alteration slot, the modifiers of the coat dragged onto
	// its partner slot, consuming it.
	[Fact]
	public void AlterationRecipesCookWithStillCatalystsAndSanctifyTheUniqueCoat()
	{
		GameState gameState = RareItemsOpened(_start);
		GameDataDatabase db = Find<GameDataDatabase>();
		GearItem coat = (GearItem)db.proceduralGenerationSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.gear, -1, 0, 0, null, null,
			new System.Collections.Generic.List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.gear, "Thin coat", 1) })[0].GetData();
		Assert.Equal(Quality.UNCOMMON, coat.GetQuality());
		Reward dockhandReward = db.GetPatientInstance("Dockhand").MapData.mapReward;
		dockhandReward.InitializeUniqueItemData(gameState.progressionState, db, Find<AffixInterpreter>(), db.proceduralGenerationSo);
		GearItem unique = (GearItem)dockhandReward.items.Single().GetData();
		Assert.True(unique.IsUnique());
		gameState.characterState.AddItem(coat, GenericItem.eItemType.gear);
		gameState.characterState.AddItem(unique, GenericItem.eItemType.gear);
		gameState.characterState.AddItem(new SimpleItem(5, db.GetItemInstance("Still catalyst")), GenericItem.eItemType.fusionCatalyst);
		gameState.characterState.AddToCurrency(11000);
		int currency = gameState.characterState.currency;
		HubFlow.OpenMenu(MenuHeader.eMenu.GEAR);
		GearMainMenu gearMainMenu = Find<GearMainMenu>();
		gearMainMenu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		GearAlterationSubMenu alterationMenu = Find<GearAlterationSubMenu>();
		PointerEventData click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
		GearItemDraggable coatDraggable = Array.Find(UnityEngine.Object.FindObjectsOfType<GearItemDraggable>(), x => x.Item == coat && !x.IsInSlot);
		coatDraggable.OnPointerDown(click);
		coatDraggable.OnPointerUp(click);
		EngineLoop.RunFrames(10);

		AffixData modifier = coat.StoredData.AffixData.First(x => x.displaysInTooltip);
		ChooseAndCook(alterationMenu, "Engrave");
		Assert.True(modifier.engraved);
		ChooseAndCook(alterationMenu, "Efface");
		Assert.False(modifier.engraved);
		ChooseAndCook(alterationMenu, "Reforge");
		Assert.DoesNotContain(modifier, coat.StoredData.AffixData);
		Assert.Equal(currency - 2500 - 1000 - 1250, gameState.characterState.currency);
		Assert.Equal(1, gameState.characterState.fusionCatalystInventory.GetItemIdCount("Still catalyst"));

		DragOnto(unique, "Gear to alter slot/Drop zone");
		DragOnto(coat, "Sanctify slot/Drop zone");
		ChooseAndCook(alterationMenu, "Sanctify");
		Assert.Contains(unique.StoredData.AffixData, x => x.sanctified);
		Assert.DoesNotContain(gameState.characterState.gearInventory.ItemList, x => x.ItemId == coat.ItemId);
		Assert.Equal(0, gameState.characterState.fusionCatalystInventory.GetItemIdCount("Still catalyst"));
	}
}

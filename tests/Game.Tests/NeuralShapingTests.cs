using System;
using System.Linq;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

// The Hub's neural shaping menu (the forge, skills and fusion tabs) as the player uses it: reached from the header's toggle after a new
// game's first run, whose return unlocks it.
public class NeuralShapingTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// The neural shaping menu, opened from the header's toggle.
	private static ForgeAndSkillMenu OpenNeuralShaping()
	{
		HubFlow.OpenMenu(MenuHeader.eMenu.NEURAL_SHAPING);
		return UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true);
	}

	// Equipping a skill: a skill the character owns, dragged from the skills tab's inventory onto a free slot of the loadout,
	// is equipped there.
	[Fact]
	public void ASkillDraggedOntoAFreeSlotIsEquippedThere()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		// A starting build's skill, which the character owns but has not equipped.
		InitialBuild build = UnityEngine.Object.FindObjectOfType<GameDataSaveManager>().GetDataFromFile<InitialBuild>().GetValues()[0];
		SkillItem skill = new SkillItem(build.skills[0].StoredData, UnityEngine.Object.FindObjectOfType<GameDataDatabase>());
		gameState.characterState.skillInventory.AddItem(skill);
		ForgeAndSkillMenu menu = OpenNeuralShaping();

		// The skills tab, as its toggle hands its change to the menu.
		menu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		SkillSubMenu skillMenu = UnityEngine.Object.FindObjectOfType<SkillSubMenu>(true);
		Assert.True(skillMenu.IsUp);
		SkillItemDraggable draggable = UnityEngine.Object.FindObjectOfType<SkillInventoryUI>(true).GetDraggable(skill.ItemId);
		Assert.NotNull(draggable);

		// The drop on the loadout's first free slot (past the starting build's Strike and Mend), where the drag's raycast finds it.
		int slot = gameState.characterState.skillInventory.equippedSkillItemIds.IndexOf("");
		Assert.True(slot > 2);
		skillMenu.FindAndUpdateEquippedSkill(skillMenu.transform.Find("Equipped skills").GetChild(slot), draggable);
		EngineLoop.RunFrames(10);

		Assert.Equal(skill.ItemId, gameState.characterState.skillInventory.equippedSkillItemIds[slot]);
		Assert.Equal(slot, skill.equippedSlot);
		Assert.True(draggable.IsInSlot);
		// The auto-attack keeps its slot.
		Assert.Equal("Auto-attack", gameState.characterState.skillInventory.equippedSkillItemIds[0]);
	}

	// Fusing: a synapse of the character's, clicked into the fusion tab's slots and recycled by the Recycle recipe, is consumed and
	// its knowledge shards given. The starting build's Strike I shows there as in use by the Strike since the build's pick, not free.
	[Fact]
	public void ARecycledSynapseIsConsumedForItsKnowledgeShards()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		// A synapse as a run's loot gives it.
		SynapseItem synapse = new SynapseItem(UnityEngine.Object.FindObjectOfType<GameDataDatabase>().GetSynapseInstance("Effect_Wound"));
		gameState.characterState.synapseInventory.AddItem(synapse);
		int shards = gameState.characterState.knowledgeShards;
		ForgeAndSkillMenu menu = OpenNeuralShaping();

		// The fusion tab, as its toggle hands its change to the menu; the synapse inventory on its effect tab.
		menu.ClickSubMenuTab(2);
		NeuralFusionSubMenu fusionMenu = UnityEngine.Object.FindObjectOfType<NeuralFusionSubMenu>(true);
		Assert.True(fusionMenu.isUp);
		SynapseInventoryUI inventory = menu.transform.Find("Synapse inventory").GetComponent<SynapseInventoryUI>();
		inventory.SelectTab(SynapseType.EFFECT);
		EngineLoop.RunFrames(10);
		SynapseItemDraggable strikeI = inventory.GetAllDraggables().Single(x => x.Item.GetDataId() == "Strike I");
		Assert.Equal(gameState.characterState.skillInventory.equippedSkillItemIds[1], strikeI.Item.ComposingSkillId);
		Assert.True(RunPlayer.Field<GameObject>(strikeI, "_isInUseFeedback").activeSelf);

		// A click on the synapse slots it; a click on the recipe selects it, then the fuse button, whose confirmation shows only then, and its confirm.
		Assert.True(fusionMenu.FindAndUpdateFirstFreeSlot(inventory.GetDraggable(synapse.ItemId)));
		NeuralFusionRecipeItem recipeItem = Recipe("fusionRecipe_Recycle");
		Assert.True(recipeItem.IsAvailable);
		GameObject confirmation = RunPlayer.Field<GameObject>(fusionMenu, "_fuseConfirmationPopup");
		Assert.False(confirmation.activeInHierarchy);
		recipeItem.OnRecipeItemClicked();
		fusionMenu.FuseRecipe();
		Assert.True(confirmation.activeInHierarchy);
		fusionMenu.ConfirmFuseRecipe();
		Assert.True(EngineLoop.RunUntil(() => GameFlowManager.Instance.InputLockLevel == InputLockLevel.UNLOCKED, 2000));
		Assert.False(confirmation.activeInHierarchy);

		Assert.False(gameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(synapse.ItemId));
		// A tier 0, normal quality synapse: 5 shards.
		Assert.Equal(shards + 5, gameState.characterState.knowledgeShards);
	}

	// Another recipe chosen at once after Engrave: Engrave's affix selection, which opens a moment later, stays closed and the
	// header unlocked. The synapse is an uncommon Strike I as a reward rolls it, one whose rolled modifier shows, for Engrave to list.
	[Fact]
	public void AnotherRecipeChosenRightAfterEngraveLeavesItsAffixSelectionClosed()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		GameDataDatabase db = UnityEngine.Object.FindObjectOfType<GameDataDatabase>();
		SynapseItem strike;
		do
			strike = (SynapseItem)db.proceduralGenerationSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse, -1, 0, 0, null, null,
				new System.Collections.Generic.List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, "Strike I") },
				false, false, (int)Quality.UNCOMMON)[0].GetData();
		while (!strike.StoredData.AffixData.Any(x => x.displaysInTooltip));
		gameState.characterState.synapseInventory.AddItem(strike);
		ForgeAndSkillMenu menu = OpenNeuralShaping();
		menu.ClickSubMenuTab(2);
		NeuralFusionSubMenu fusionMenu = UnityEngine.Object.FindObjectOfType<NeuralFusionSubMenu>(true);
		SynapseInventoryUI inventory = menu.transform.Find("Synapse inventory").GetComponent<SynapseInventoryUI>();
		inventory.SelectTab(SynapseType.EFFECT);
		EngineLoop.RunFrames(10);
		Assert.True(fusionMenu.FindAndUpdateFirstFreeSlot(inventory.GetDraggable(strike.ItemId)));
		NeuralFusionRecipeItem engrave = Recipe("fusionRecipe_Engrave");
		Assert.True(engrave.IsAvailable);

		engrave.OnRecipeItemClicked();
		Recipe("fusionRecipe_Recycle").OnRecipeItemClicked();
		float clicked = Time.time;
		Assert.True(EngineLoop.RunUntil(() => Time.time > clicked + 0.5f, 600));
		Assert.False(RunPlayer.Field<GameObject>(fusionMenu, "_affixSelectionPopup").activeSelf);
		Assert.False(UnityEngine.Object.FindObjectOfType<MenuHeader>().IsHeaderLocked);
	}

	// The fusion tab's recipe item of the recipe named by the key.
	private static NeuralFusionRecipeItem Recipe(string nameKey)
	{
		string name = LocUtility.Instance.GetLocStringText(nameKey);
		return Array.Find(UnityEngine.Object.FindObjectsOfType<NeuralFusionRecipeItem>(true),
			x => Array.Exists(x.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), t => t.text == name));
	}

	// A synapse's skill highlighted: once the mind tree's confirm has reforged the starting build from its synapses, the pointer over
	// the Strike's effect synapse in the forge's inventory highlights the Strike among the forge's equipped skills, and leaving it
	// takes the highlight off.
	[Fact]
	public void HoveringASynapseOfAnEquippedSkillHighlightsTheSkillInTheForge()
	{
		GameState gameState = RunPlayer.SkipTheTutorial(_start);
		MenuHeader menuHeader = HubFlow.OpenMenu(MenuHeader.eMenu.PROGRESSION_TREE);
		Assert.True(EngineLoop.RunUntil(() => !menuHeader.IsHeaderLocked, 2000));
		ProgressionTreeMenu treeMenu = UnityEngine.Object.FindObjectOfType<ProgressionTreeMenu>();
		ExecuteEvents.Execute(treeMenu.GetComponent<ProgressionTreeImporter>().menuNodes["Vigour"].gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
		treeMenu.ConfirmNodeChanges();
		RunPlayer.Press("Pause");
		Assert.True(EngineLoop.RunUntil(() => menuHeader.DisplayedMenu == MenuHeader.eMenu.NONE, 2000));
		HubFlow.OpenMenu(MenuHeader.eMenu.NEURAL_SHAPING);
		ForgeAndSkillMenu menu = UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>();
		SynapseInventoryUI inventory = menu.transform.Find("Synapse inventory").GetComponent<SynapseInventoryUI>();
		inventory.SelectTab(SynapseType.EFFECT);
		EngineLoop.RunFrames(10);
		string strike = gameState.characterState.skillInventory.equippedSkillItemIds[1];
		SynapseItemDraggable synapse = inventory.GetAllDraggables().First(x => x.Item.ComposingSkillId == strike);
		GameObject highlight = UnityEngine.Object.FindObjectOfType<NeuralShapingSubMenu>().transform.Find("Equipped skills").GetChild(1)
			.GetComponentInChildren<SkillItemDraggable>().transform.Find("Highlight").gameObject;

		ExecuteEvents.Execute(synapse.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
		Assert.False(highlight.activeSelf);
		ExecuteEvents.Execute(synapse.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
		Assert.True(highlight.activeSelf);
	}
}

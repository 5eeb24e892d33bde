using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The Hub's gear menu as the program joins it: a new game's Hub back from the first run, whose return unlocks the menu, the
// header's gear toggle, then the loadout tab's gear inventory and slots, and the alteration tab's recipes.
public class GearMenuTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// The gear menu, opened from the header.
	private static GearMainMenu OpenGearMenu()
	{
		HubFlow.OpenMenu(MenuHeader.eMenu.GEAR);
		return UnityEngine.Object.FindObjectOfType<GearMainMenu>();
	}

	// A gear item of the game's data, given to the character as a run's loot would give it.
	private static GearItem GiveGear(GameState gameState, string id)
	{
		GenericItem item = new GenericItem(UnityEngine.Object.FindObjectOfType<GameDataDatabase>().GetGearInstance(id), null);
		gameState.characterState.AddItem(item.GetData(), GenericItem.eItemType.gear);
		return (GearItem)item.GetData();
	}

	// The draggable of the gear inventory that shows the item.
	private static GearItemDraggable InventoryDraggable(GearItem item)
	{
		return Array.Find(UnityEngine.Object.FindObjectsOfType<GearItemDraggable>(), x => x.Item == item && !x.IsInSlot);
	}

	// A left click on a draggable as the event system hands it over: pointer down, then up.
	private static void ClickLeft(GearItemDraggable draggable)
	{
		Assert.True(draggable.gameObject.activeInHierarchy);
		PointerEventData click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
		draggable.OnPointerDown(click);
		draggable.OnPointerUp(click);
		EngineLoop.RunFrames(10);
	}

	// The recipe item of the alteration tab that tracks a recipe.
	private static GearAlterationRecipeItem Recipe(string recipeId)
	{
		return Array.Find(UnityEngine.Object.FindObjectsOfType<GearAlterationRecipeItem>(), x => RunPlayer.Field<IAlterationRecipe>(x, "_trackedRecipe")?.GetRecipeId() == recipeId);
	}

	// Equipping: a click on a coat of the gear inventory puts it in the coat slot, where the character's gear
	// inventory records it.
	[Fact]
	public void ClickingACoatOfTheInventoryEquipsItInTheCoatSlot()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		GearItem coat = GiveGear(gameState, "Thin coat");
		OpenGearMenu();
		Assert.True(UnityEngine.Object.FindObjectOfType<GearMenu>().isUp);

		GearItemDraggable draggable = InventoryDraggable(coat);
		ClickLeft(draggable);

		Assert.Equal(1, coat.EquippedSlot);
		Assert.Equal(coat.ItemId, gameState.characterState.gearInventory.equippedItems[1]);
		Assert.True(draggable.IsInSlot);
	}

	// Alteration: on the alteration tab, a click on a gear item of the inventory puts it in the alteration slot; the
	// Enhance recipe chosen and cooked raises the item's enhance level, its tokens and catalyst taken.
	[Fact]
	public void EnhanceCookedOnAGearItemRaisesItsLevelForItsCost()
	{
		GameState gameState = HubFlow.FirstRunSkippedBackToTheHub(_start);
		GearItem coat = GiveGear(gameState, "Thin coat");
		gameState.characterState.AddToCurrency(2500);
		int currency = gameState.characterState.currency;
		SimpleItemizable catalyst = UnityEngine.Object.FindObjectOfType<GameDataDatabase>().GetItemInstance("Silent catalyst");
		gameState.characterState.AddItem(new SimpleItem(1, catalyst), GenericItem.eItemType.fusionCatalyst);
		GearMainMenu gearMainMenu = OpenGearMenu();

		// The alteration tab as the player clicks it (the scene hands the toggle's change to SwitchSubMenu).
		gearMainMenu.ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		GearAlterationSubMenu alterationMenu = UnityEngine.Object.FindObjectOfType<GearAlterationSubMenu>();
		Assert.NotNull(alterationMenu);
		ClickLeft(InventoryDraggable(coat));
		GearAlterationRecipeItem enhance = Recipe("Enhance");
		Assert.True(enhance.IsAvailable);
		enhance.OnRecipeItemClicked();
		alterationMenu.ConfirmAlteration();
		EngineLoop.RunFrames(10);

		Assert.Equal(1, coat.StoredData.EnhanceLevel);
		Assert.Same(coat, gameState.characterState.gearInventory.ItemsPerItemId[coat.ItemId]);
		Assert.Equal(currency - 2000, gameState.characterState.currency);
		Assert.Equal(0, gameState.characterState.fusionCatalystInventory.GetItemIdCount("Silent catalyst"));
	}

	// Sanctify on the Dockhand's unique coat (its run's reward): the alter button stays off while the recipe makes nothing, with
	// no partner in the sanctify slot, comes on with an uncommon coat there, and stays so when gloves, which the slot refuses,
	// are dropped on it.
	[Fact]
	public void SanctifysAlterButtonWaitsForAPartnerOfTheUniquesType()
	{
		GameState gameState = HubItemsTests.RareItemsOpened(_start);
		GameDataDatabase db = UnityEngine.Object.FindObjectOfType<GameDataDatabase>();
		Reward dockhandReward = db.GetPatientInstance("Dockhand").MapData.mapReward;
		dockhandReward.InitializeUniqueItemData(gameState.progressionState, db, UnityEngine.Object.FindObjectOfType<AffixInterpreter>(), db.proceduralGenerationSo);
		GearItem unique = (GearItem)dockhandReward.items.Single().GetData();
		gameState.characterState.AddItem(unique, GenericItem.eItemType.gear);
		GearItem coat = (GearItem)db.proceduralGenerationSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.gear, -1, 0, 0, null, null,
			new List<ConstrainedItemGenerationParams> { new ConstrainedItemGenerationParams(GenericItem.eItemType.gear, "Thin coat", 1) })[0].GetData();
		gameState.characterState.AddItem(coat, GenericItem.eItemType.gear);
		GearItem gloves = GiveGear(gameState, "Simple gloves");
		gameState.characterState.AddToCurrency(6250);
		gameState.characterState.AddItem(new SimpleItem(1, db.GetItemInstance("Still catalyst")), GenericItem.eItemType.fusionCatalyst);
		OpenGearMenu().ClickSubMenuTab(1);
		EngineLoop.RunFrames(10);
		GearAlterationSubMenu alterationMenu = UnityEngine.Object.FindObjectOfType<GearAlterationSubMenu>();
		Button alterButton = RunPlayer.Field<Button>(alterationMenu, "_alterButton");

		ClickLeft(InventoryDraggable(unique));
		Recipe("Sanctify").OnRecipeItemClicked();
		Assert.False(alterButton.interactable);
		HubItemsTests.DragOnto(coat, "Sanctify slot/Drop zone");
		Assert.True(alterButton.interactable);
		HubItemsTests.DragOnto(gloves, "Sanctify slot/Drop zone");
		Assert.True(alterButton.interactable);
	}
}

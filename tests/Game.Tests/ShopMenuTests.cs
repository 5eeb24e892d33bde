using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static RunPlayer;

// The Hub's shop menu as the program joins it: a new game's Hub whose time manager restocks the shop on a day pass,
// the header's shop toggle, then the shop's stock and the sell panel, whose items the player clicks, and the popup's
// confirm button.
public class ShopMenuTests : IDisposable
{
	private readonly GameStart _start = new GameStart();

	public void Dispose()
	{
		_start.Dispose();
	}

	// A new game's Hub once its first day has passed, with no shop; back from the first run, the return's day pass restocks the
	// shop and its return unlocks the menu; the shop opened from the header.
	private GameState OpenShop(Action<GameState> beforeOpening)
	{
		GameState gameState = _start.NewGameToTheFirstDay();
		Assert.False(gameState.hubState.isShopUp);
		HubFlow.FirstRunSkippedBackToTheHub(gameState, _ => { });
		Assert.True(gameState.hubState.isShopUp);
		beforeOpening(gameState);
		HubFlow.OpenMenu(MenuHeader.eMenu.SHOP);
		return gameState;
	}

	// A click on an item tile, as the pointer gives it.
	internal static void Click(GenericItemDraggable draggable)
	{
		ExecuteEvents.Execute(draggable.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerDownHandler);
		ExecuteEvents.Execute(draggable.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerUpHandler);
		EngineLoop.RunFrames(10);
	}

	// Buying: a click on an item of the shop's currency tab opens the purchase popup, whose confirm button takes the
	// item's price from the character's currency and puts the item in the character's inventory.
	[Fact]
	public void BuyingAnItemTakesItsPriceAndGivesItToTheCharacter()
	{
		GameState gameState = OpenShop(x => x.characterState.AddToCurrency(1000));
		int currency = gameState.characterState.currency;
		ShopMenu shopMenu = UnityEngine.Object.FindObjectOfType<ShopMenu>(true);
		ShopInventoryUI shopInventory = UnityEngine.Object.FindObjectOfType<ShopInventoryUI>(true);
		Assert.Equal(ShopInventoryUI.ShopTab.currency, shopInventory.SelectedTab);
		// The area's default synapse, which every restock puts in the currency tab.
		ShopItem shopItem = gameState.hubState.currencyShopItems.Values.Single(x => x.isDefault);
		int synapses = gameState.characterState.synapseInventory.ItemList.Count;
		int touches = gameState.characterState.synapseInventory.ItemList.Count(x => x.GetDataId() == "Form_Touch");

		Click(shopInventory.GetAllDraggables().Single(x => x.Item == shopItem.item));
		Assert.True(shopMenu.IsTransactionInProgress);
		shopMenu.ConfirmTransaction();
		EngineLoop.RunFrames(10);

		Assert.False(shopMenu.IsTransactionInProgress);
		Assert.Equal(currency - shopItem.unitValue, gameState.characterState.currency);
		Assert.Equal(synapses + 1, gameState.characterState.synapseInventory.ItemList.Count);
		Assert.Equal(touches + 1, gameState.characterState.synapseInventory.ItemList.Count(x => x.GetDataId() == "Form_Touch"));
		Assert.DoesNotContain(gameState.hubState.currencyShopItems.Values, x => x == shopItem);
	}

	// Selling: a click on an item of the sell panel opens the sale popup, whose confirm button pays the item's sale
	// price into the character's currency, takes the item from the character's inventory and offers it for buyback.
	[Fact]
	public void SellingAnItemPaysItsPriceAndTakesItFromTheCharacter()
	{
		GearItem coat = null;
		GameState gameState = OpenShop(x =>
		{
			GenericItem item = new GenericItem(UnityEngine.Object.FindObjectOfType<GameDataDatabase>().GetGearInstance("Thin coat"), null);
			x.characterState.AddItem(item.GetData(), GenericItem.eItemType.gear);
			coat = (GearItem)item.GetData();
		});
		ShopMenu shopMenu = UnityEngine.Object.FindObjectOfType<ShopMenu>(true);
		SellInventoryUI sellInventory = UnityEngine.Object.FindObjectOfType<SellInventoryUI>(true);
		int currency = gameState.characterState.currency;

		Click(sellInventory.GetDraggable(coat.ItemId));
		Assert.True(shopMenu.IsTransactionInProgress);
		shopMenu.ConfirmTransaction();
		EngineLoop.RunFrames(10);

		Assert.False(shopMenu.IsTransactionInProgress);
		Assert.Equal(currency + ShopMenu.ReturnSalePrice(coat.GetValue()), gameState.characterState.currency);
		Assert.DoesNotContain(gameState.characterState.gearInventory.ItemList, x => x.ItemId == coat.ItemId);
		Assert.Contains(gameState.hubState.buybackShopItems.Values, x => x.GetDataId() == coat.GetDataId());
		Assert.Null(sellInventory.GetDraggable(coat.ItemId));
	}

	// The tabs and the buy count: the shop's shards tab, opened by its toggle, shows the shard stock; the ten dull ankhs that the
	// first patient pays, found in the sell panel's items tab and sold as one stack, come back whole from the buyback tab in one
	// popup, its slider dragged to ten.
	[Fact]
	public void TheTabsTogglesOpenTheirTabsAndTheSliderBuysBackAWholeStack()
	{
		GameState gameState = OpenShop(x => x.characterState.AddToCurrency(1000));
		ShopMenu shopMenu = UnityEngine.Object.FindObjectOfType<ShopMenu>(true);
		ShopInventoryUI shopInventory = UnityEngine.Object.FindObjectOfType<ShopInventoryUI>(true);
		SellInventoryUI sellInventory = UnityEngine.Object.FindObjectOfType<SellInventoryUI>(true);
		List<Toggle> shopTabs = Field<List<Toggle>>(shopInventory, "_tabToggles");
		Assert.Equal(10, gameState.characterState.ankhInventory.GetItemIdCount("Dull Ankh"));

		SceneWidgetsTests.Click(shopTabs[(int)ShopInventoryUI.ShopTab.shards]);
		Assert.Equal(ShopInventoryUI.ShopTab.shards, shopInventory.SelectedTab);
		Assert.Equal(gameState.hubState.shardShopItems.Count, shopInventory.GetAllDraggables().Count);

		SceneWidgetsTests.Click(Field<List<Toggle>>(sellInventory, "_tabToggles")[3]);
		Click(Assert.Single(sellInventory.GetAllDraggables()));
		shopMenu.ConfirmTransaction();
		Assert.True(EngineLoop.RunUntil(() => gameState.characterState.ankhInventory.ItemList.Count == 0, 600));

		SceneWidgetsTests.Click(shopTabs[(int)ShopInventoryUI.ShopTab.buyback]);
		Assert.Equal(ShopInventoryUI.ShopTab.buyback, shopInventory.SelectedTab);
		Click(Assert.Single(shopInventory.GetAllDraggables()));
		int currency = gameState.characterState.currency;
		Field<Slider>(shopMenu, "_buyCountSlider").value = 10;
		shopMenu.ConfirmTransaction();
		Assert.True(EngineLoop.RunUntil(() => !shopMenu.IsTransactionInProgress, 600));
		Assert.Equal(10, gameState.characterState.ankhInventory.GetItemIdCount("Dull Ankh"));
		Assert.Empty(gameState.hubState.buybackShopItems);
		Assert.Equal(currency - 10 * gameState.characterState.ankhInventory.ItemList.Single().GetValue(), gameState.characterState.currency);
	}
}

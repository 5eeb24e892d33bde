using Mitevel.Debugging;
using Mitevel.VFX.VFXMaker;
using TMPro;
using Mitevel.InputManaging;
using Mitevel.Transposition;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The menus and widgets through the code that opens and feeds them: the Transposition scene's
// input (keys pressed on the stand-in's keyboard, read by InputManager), and the menus' own calls.
public class MenusTests : System.IDisposable
{
	/// <summary>
	/// One Player map with two button actions: Pause bound to escape and Debug panel bound to F1.
	/// </summary>
	private const string KEYS = "{\"maps\":[{\"name\":\"Player\",\"actions\":[{\"name\":\"Pause\",\"type\":\"Button\"},{\"name\":\"Debug panel\",\"type\":\"Button\"}],"
		+ "\"bindings\":[{\"path\":\"<Keyboard>/escape\",\"action\":\"Pause\"},{\"path\":\"<Keyboard>/f1\",\"action\":\"Debug panel\"}]}]}";

	public MenusTests()
	{
		EngineLoop.Clear();
	}

	public void Dispose()
	{
		EngineLoop.Clear();
	}

	// The persistent game manager's menus, and the Transposition scene's input routed through them.
	private static GameObject TranspositionWithInput()
	{
		// The action asset is set before InputManager is added, so the manager sees these
		// bindings.
		InputSystem.actions = InputActionAsset.FromJson(KEYS);
		GameObject manager = new GameObject("Game manager (DDOL)");
		manager.AddComponent<DebugPanel>();
		manager.AddComponent<PauseMenu>();
		InputManager inputManager = manager.AddComponent<InputManager>();

		GameObject scene = new GameObject("Transposition");
		GlossaryMenu glossaryMenu = scene.AddComponent<GlossaryMenu>();
		// Closed, as the scene holds it.
		glossaryMenu.Hide();
		TranspositionInputInterpreter interpreter = new TranspositionInputInterpreter(inputManager, null, null, null, null,
			scene.AddComponent<UIManager>(), scene.AddComponent<DialogueManager>(), scene.AddComponent<ThoughtTextManager>(),
			scene.AddComponent<FTUETooltip>(), glossaryMenu, manager.GetComponent<DebugPanel>());
		// Initialize is what connects the input manager's actions to the menus; without it, the
		// key presses below would open nothing.
		interpreter.Initialize();
		return manager;
	}

	private static void PressKey(KeyControl key)
	{
		// A step after the press lets a frame see the key down, and a step after the release lets
		// one see it up, so each call is exactly one press.
		key.Press();
		EngineLoop.Step();
		key.Release();
		EngineLoop.Step();
	}

	// The named children a prefab holds (paths of names separated by '/'), under a scene-filled object.
	private static Transform Tree(Transform root, params string[] paths)
	{
		foreach (string path in paths)
		{
			Transform parent = root;
			foreach (string name in path.Split('/'))
			{
				// Children that already exist are reused, so paths that share a prefix share their
				// parents.
				Transform child = parent.Find(name);
				if (child == null)
				{
					child = new GameObject(name).transform;
					child.SetParent(parent);
				}
				parent = child;
			}
		}
		return root;
	}

	private static readonly string[] SynapseTooltip = { "Common/Horizontal layout group/Name", "Common/Horizontal layout group/Type", "Common/Header bg quality outline",
		"tooltip bg quality outline", "Content/Quality and type", "Content/DisciplineLine/Discipline grade value", "Content/DisciplineLine/DisciplineSlider",
		"Content/Footer/Price", "Content/Footer/HeldCount", "Content/Affix list/Affix list/AffixList_content", "SynapseType/Panel", "Content/Affixes/Line2",
		"Content/Line1", "Content/Line3", "Line4", "Content/Form/Effect slots", "Content/Form/Range/Value", "Content/Form/Summon casting range/Value",
		"Content/Effect/Effect text", "Content/Efficiency/Instant cost/Value", "Content/Efficiency/Cooldown/Value", "Content/Efficiency/Effect power/Value" };
	private static readonly string[] GearTooltip = { "Common/Horizontal layout group/Name", "Common/Horizontal layout group/Type", "Common/Header bg quality outline",
		"tooltip bg quality outline", "Content/Quality and type", "Content/Footer/Price", "Content/Affixes", "Content/Gloves/AP cost/ValueAP",
		"Content/Gloves/AP cost/ValueRange", "Content/Gloves/Effect/Effect text", "Content/Coat and Trinkets", "Content/Line1" };
	private static readonly string[] ItemTooltip = { "Horizontal layout group/Name", "Horizontal layout group/Type", "Description", "Value" };

	[Fact]
	public void LootOfTheRunReachesTheCharacterWhoseCurrencyTheVictoryMenuPays()
	{
		GameState gameState = new GameObject("Game state").AddComponent<GameState>();
		gameState.characterState = new CharacterState();
		IconsScriptableObject iconsSo = ScriptableObject.CreateInstance<IconsScriptableObject>();
		iconsSo.ankhIcons = new System.Collections.Generic.List<IdToIcon> { new IdToIcon { id = "Dull Ankh" } };

		// The Transposition HUD's bag, with the tooltips and item tile its prefabs hold.
		TranspositionInventoryUI bag = new GameObject("Inventory").AddComponent<TranspositionInventoryUI>();
		Tree(bag.transform.Find("_synapseTooltipTransform"), SynapseTooltip);
		Tree(bag.transform.Find("_gearTooltipTransform"), GearTooltip);
		Tree(bag.transform.Find("_equippedGearTooltipTransform"), GearTooltip);
		Tree(bag.transform.Find("_simpleItemTooltipTransform"), ItemTooltip);
		Tree(bag.transform.Find("_currencyItemTooltipTransform"), ItemTooltip);
		Transform tile = Tree(bag.transform.Find("_draggablePrefab"), "Quality", "Count bg/Count", "Icon");
		tile.Find("Quality").gameObject.AddComponent<Image>();
		tile.Find("Count bg/Count").gameObject.AddComponent<TextMeshProUGUI>();
		tile.Find("Icon").gameObject.AddComponent<IconComponent>();
		bag.Initialize(gameState, null, null, null, iconsSo, null);

		SimpleItemizable dullAnkh = new SimpleItemizable { Id = "Dull Ankh", Type = GenericItem.eItemType.ankh };
		bag.AddItem(new GenericItem(new SimpleItem(1, dullAnkh)));
		bag.AddItem(new GenericItem(new SimpleItem(1, dullAnkh)));
		bag.AddItem(new GenericItem(new SimpleItem(30, new SimpleItemizable { Id = "Tokens", Type = GenericItem.eItemType.currencyItem, Value = 1 })));

		// The two single Dull Ankhs join into one draggable with a count of 2, and the tokens go
		// to the currency list on their own.
		GenericItemDraggable ankhs = Assert.Single(bag.GetInventoryLootDraggables());
		Assert.Equal(2, ankhs.Item.Count);
		Assert.Single(bag.GetCurrencyLootDraggables());

		bag.SaveToGameState();
		// Saving moves the joined ankhs into the character's ankh inventory, still counted as 2.
		Assert.Equal(2, gameState.characterState.ankhInventory.GetItemIdCount("Dull Ankh"));
		// The tokens are the victory menu's to pay: none reaches the character's items.
		Assert.Empty(gameState.characterState.lastObtainedItems);
		Assert.Empty(gameState.transpositionData.transpositionInventoryState.ItemList);
	}

	[Fact]
	public void PauseKeyStopsTimeUntilPressedAgain()
	{
		PauseMenu pauseMenu = TranspositionWithInput().GetComponent<PauseMenu>();

		PressKey(Keyboard.current.escapeKey);
		Assert.True(pauseMenu.IsUp);
		// Time stops while the pause menu is up and comes back to 1 when the second press closes
		// it.
		Assert.Equal(0f, Time.timeScale);

		PressKey(Keyboard.current.escapeKey);
		Assert.False(pauseMenu.IsUp);
		Assert.Equal(1f, Time.timeScale);
	}

	[Fact]
	public void DebugPanelKeyOpensThePanelInDebugModeOnly()
	{
		DebugPanel debugPanel = TranspositionWithInput().GetComponent<DebugPanel>();

		DebugParameters.Instance.DebugMode = false;
		// F1 does nothing while debug mode is off; with it on, each press toggles the panel.
		PressKey((KeyControl)Keyboard.current["f1"]);
		Assert.False(debugPanel.IsUp);

		DebugParameters.Instance.DebugMode = true;
		PressKey((KeyControl)Keyboard.current["f1"]);
		Assert.True(debugPanel.IsUp);
		PressKey((KeyControl)Keyboard.current["f1"]);
		Assert.False(debugPanel.IsUp);
	}

	[Fact]
	public void RestoredRunShowsThePatientsPortraitFromThePatientsAsset()
	{
		GameState gameState = new GameObject("Game state").AddComponent<GameState>();
		PatientsScriptableObject patientsSo = ScriptableObject.CreateInstance<PatientsScriptableObject>();
		Sprite generatedPortrait = new Sprite();
		// Index 0 holds a different sprite, so the generated patient's graphics must pick index 1
		// of the old-woman variants.
		patientsSo.oldWomanPortraits.Add(new PortraitVariants { portraits = new System.Collections.Generic.List<Sprite> { new Sprite(), generatedPortrait } });
		UniquePatientGraphics wanderer = new UniquePatientGraphics("Wanderer");
		patientsSo.uniquePatientGraphics.Add(wanderer);

		Patient patient = new Patient();
		patient.PatientGraphics = new PatientGraphics(1, 1, new SerializableColor(1, 1, 1, 1), PatientGraphics.eType.oldWoman, 0);
		gameState.transpositionData.patient = patient;
		gameState.SetupSavedTranspositionData(null, null, patientsSo);
		Assert.Same(generatedPortrait, patient.PatientGraphics.Portrait);

		Patient uniquePatient = new Patient { Id = "Wanderer", IsUnique = true };
		gameState.transpositionData.patient = uniquePatient;
		gameState.SetupSavedTranspositionData(null, null, patientsSo);
		// A unique patient takes the portrait of the UniquePatientGraphics with its id, not a
		// generated one.
		Assert.Same(wanderer.portrait, uniquePatient.PatientGraphics.Portrait);
	}

	[Fact]
	public void EffectLinkLineFollowsTheTwoEntitiesItBinds()
	{
		LineRenderingManager lineManager = new GameObject("Line rendering manager").AddComponent<LineRenderingManager>();
		lineManager.Initialize();
		Transform caster = new GameObject("Caster").transform;
		Transform target = new GameObject("Target").transform;
		target.position = new Vector3(4f, 0f, 0f);

		// The caster is at the origin with a zero offset; the target has an upward offset of one
		// unit.
		lineManager.DisplayTransformBoundLineRenderer(caster, target, Vector3.zero, Vector3.up, true, new AnimationCurve(), Color.white);
		target.position = new Vector3(4f, 2f, 0f);
		// The target moves after the line is made; one step is enough for the line to follow it to
		// (4,2,0) + (0,1,0) = (4,3,0).
		EngineLoop.Step();

		// The active LineRenderer is the line just shown; other LineRenderers under the manager
		// may be inactive.
		LineRenderer line = System.Array.Find(lineManager.GetComponentsInChildren<LineRenderer>(), x => x.gameObject.activeSelf);
		Assert.Equal(Vector3.zero, line.GetPosition(0));
		Assert.Equal(new Vector3(4f, 3f, 0f), line.GetPosition(line.positionCount - 1));
		// The line fades out at both tips.
		Assert.Equal(0f, line.colorGradient.Evaluate(0f).a);
		Assert.Equal(1f, line.colorGradient.Evaluate(0.5f).a);
	}
}

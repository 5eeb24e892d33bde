// The start: it does the engine's part and no more. It fills the engine stand-in's scene table,
// builds scene 0's persistent objects (its menu canvas and the "Game manager (DDOL)" object) with
// the components that the code says they hold, sets on them what the scene would set, and runs the
// frame loop; the game's own code goes on to load the main menu. The scenes' and assets' data is in
// src/Assets/Serialized.
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

public static class Program
{
	// Scene 0's persistent object, in the order its components wake (SceneLoader and the managers it
	// finds before InitializationSceneReloader, which loads the main menu; AudioManager after GameState,
	// whose loaded settings give it its volumes; the post-process manager of every scene before GameState,
	// which applies the saved brightness on it).
	static readonly Type[] GameManagerComponents =
	{
		typeof(WLog), typeof(Mitevel.Coroutines.CoroutineManager), typeof(GameFlowManager),
		typeof(AffixInterpreter), typeof(GameDataSaveManager), typeof(SaveStateValidator), typeof(PostProcessManager),
		typeof(GameState), typeof(AudioManager), typeof(GameDataDatabase), typeof(Mitevel.InputManaging.InputManager), typeof(LoadingScreen),
		typeof(CanvasScalerSettings), typeof(FTUEObserver), typeof(DebugPanel), typeof(AnalyticsManager),
		typeof(TransposerLogManager), typeof(SceneLoader), typeof(InitializationSceneReloader),
	};

	// Scene 0's persistent canvas of the menus that every scene opens (settings, credits, pause); it wakes
	// first, since GameState's Awake reads the settings menu.
	static readonly Type[] MetaMenuCanvasComponents =
	{
		typeof(Canvas), typeof(PersistentMetaMenuCanvasInitializer), typeof(SettingsMenu), typeof(CreditsMenu), typeof(PauseMenu),
	};

	// The Hub scene: its orchestrator and the managers, menus and widgets that the orchestrator finds in it, then those that they find or
	// hold (the gear menu of the menu header), and the debug panel's tools for the Hub.
	static readonly Type[] HubComponents =
	{
		typeof(HUBOrchestrator), typeof(UICameraMovementManager), typeof(TimeManager), typeof(AreaEventManager), typeof(HubRoomManager),
		typeof(HubBarManager), typeof(OnScreenEventManager), typeof(InitialBuildPickerPanel), typeof(HubBarEventHandlerActivator),
		typeof(ParticleManager), typeof(FTUETooltip), typeof(MenuMark), typeof(MenuHeader), typeof(ObjectivesManager),
		typeof(LineRenderingManager), typeof(ReputationUpPopup), typeof(ErrorWidget), typeof(FormPreviewObjectPool), typeof(AreaMapMenu), typeof(BroadcastSubMenu),
		typeof(EndgameAnnouncementPopup), typeof(GameStateChangePopup), typeof(OutOfFocusMarksManager), typeof(FTUEActionManager),
		typeof(FTUESkipper), typeof(CursorManager), typeof(MapMainMenu), typeof(DialogueManager),
		typeof(ThoughtTextManager), typeof(CurrencyDisplay), typeof(KnowledgeShardsDisplay), typeof(ReputationDisplay),
		typeof(DescriptionParser), typeof(PatientsMenu), typeof(ShopMenu), typeof(ForgeAndSkillMenu), typeof(NeuralShapingSubMenu),
		typeof(NeuralFusionSubMenu), typeof(SkillSubMenu), typeof(GearMenu), typeof(GearAlterationSubMenu), typeof(ProgressionTreeMenu),
		typeof(StatsMenuDisplay), typeof(TransposerLogsMenu), typeof(GlossaryMenu), typeof(GearMainMenu), typeof(AreaMapImporter),
		typeof(ObjectiveHubDisplay), typeof(DeelerDisappearsWhenShopIsLocked),
		typeof(DebugMindTree), typeof(DebugItemGenerator), typeof(DebugNavigation), typeof(DebugGeneratePatient),
	};

	// The Hub's second tabs, which show and hide their own object and wait for their menu to show them: hidden when the scene loads (the
	// orchestrator finds them inactive). The fusion tab stays up until its menu hides it, since its Initialize builds its slots' tiles.
	static readonly Type[] HubHiddenComponents =
	{
		typeof(BroadcastSubMenu),
	};

	// The Transposition scene: its orchestrator and the managers, menus and widgets that the orchestrator, the UI manager and the menus find in it
	// (not the Hub's objective display, which the objectives manager does without).
	static readonly Type[] TranspositionComponents =
	{
		typeof(TranspositionOrchestrator), typeof(UIManager), typeof(MapGenerationManager), typeof(EntityInstantiator),
		typeof(LineRenderingManager), typeof(Mitevel.TurnBasedEncounter.LightManager), typeof(RoomReinforcementManager),
		typeof(TranspositionMerchantManager), typeof(PatientStabilityManager), typeof(PatientMemoryManager), typeof(TileRaisingManager),
		typeof(CameraMovementManager), typeof(TileVisualEffectManager), typeof(OnScreenEventManager), typeof(EntityHighlightManager),
		typeof(ParticleManager), typeof(DialogueManager), typeof(ThoughtTextManager),
		typeof(PlayerTranspositionDialogueManager), typeof(CombatLog), typeof(PathLineRenderer), typeof(TranspositionIconDisplayManager),
		typeof(EffectFeedbackManager), typeof(GhostEntityManager), typeof(CursorManager), typeof(GlossaryMenu),
		typeof(TranspositionEntityTextManager), typeof(OutOfFocusMarksManager), typeof(Mitevel.Transposition.TranspositionCursorRaycaster),
		typeof(HallucinationManager), typeof(GlitchManager), typeof(PatientThoughtTextManager), typeof(TranspositionDecorMaterialManager),
		typeof(TranspositionSkinSwapper), typeof(BiomeGraphicsManager), typeof(UnlockConditionManagerWidget), typeof(TextObjectPool),
		typeof(TranspositionAudioAmbientManager), typeof(StuntPopup), typeof(SimulatorControlPanel), typeof(PrototypeMenu),
		typeof(DebugSkillSelectionMenu), typeof(FormPreviewObjectPool),
		typeof(FTUETooltip), typeof(FTUESkipper), typeof(FTUEActionManager), typeof(DescriptionParser), typeof(ObjectivesManager),
		typeof(InsightGaugeWidget), typeof(PatientStateWidget), typeof(MapAnnouncementWidget), typeof(TranspositionObjectivesWidget),
		typeof(GameSpeedWidget), typeof(HoverTooltip), typeof(IsometricWorldManager),
		typeof(DebugTranspositionGameplay), typeof(DebugTranspositionEditMode), typeof(DebugTranspositionUI),
	};

	public static int Main(string[] args)
	{
		int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
		using (var analytics = new AnalyticsReceiver())
		{
			Boot(analytics.Url);
			EngineLoop.Run(frames);
		}
		return 0;
	}

	// Fills the scene table and builds scene 0, as loading the first scene would; the tests start the
	// game through it too.
	public static GameObject Boot(string analyticsUrl)
	{
		EngineLoop.RegisterScene("Initialization", 0);
		EngineLoop.RegisterScene("MainMenu", 1, typeof(MainMenu));
		EngineLoop.RegisterScene("HUB", 2, HubComponents, HubHiddenComponents);
		EngineLoop.RegisterScene("Transposition", 3, TranspositionComponents);
		// The Hub holds the forge menu's tabs under the forge menu's object, where they look for it.
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
		{
			if (scene.name != "HUB")
				return;
			Transform forgeMenu = UnityEngine.Object.FindObjectOfType<ForgeAndSkillMenu>(true).transform;
			foreach (Type tab in new[] { typeof(NeuralShapingSubMenu), typeof(SkillSubMenu), typeof(NeuralFusionSubMenu) })
				((Component)UnityEngine.Object.FindObjectOfType(tab, true)).transform.SetParent(forgeMenu, false);
			// The Hub's menu props (blank sprites), which register with the menu header as they wake, before the orchestrator
			// starts; the patients menu shares the forge's prop.
			foreach (MenuHeader.eMenu menu in new[] { MenuHeader.eMenu.NEURAL_SHAPING, MenuHeader.eMenu.GEAR, MenuHeader.eMenu.PROGRESSION_TREE,
				MenuHeader.eMenu.SHOP, MenuHeader.eMenu.MAP, MenuHeader.eMenu.TRANSPOSER_LOGS })
			{
				var prop = new GameObject(menu + " prop");
				prop.SetActive(false);
				prop.AddComponent<SpriteRenderer>().sprite = new Sprite();
				Set(prop.AddComponent<HubBarInteractibleMenuPropComponent>(), "_menu", menu);
				prop.SetActive(true);
			}
		};

		new GameObject("Persistent meta menu canvas", MetaMenuCanvasComponents);
		var gameManager = new GameObject("Game manager (DDOL)");
		gameManager.SetActive(false);
		foreach (Type component in GameManagerComponents)
			gameManager.AddComponent(component);
		SceneLoader sceneLoader = gameManager.GetComponent<SceneLoader>();
		Set(sceneLoader, "_initializationSceneReference", new AssetReference("Initialization"));
		Set(sceneLoader, "_mainMenuSceneReference", new AssetReference("MainMenu"));
		Set(sceneLoader, "_hubSceneReference", new AssetReference("HUB"));
		Set(sceneLoader, "_transpositionSceneReference", new AssetReference("Transposition"));
		Set(gameManager.GetComponent<AnalyticsManager>(), "url", analyticsUrl);
		gameManager.SetActive(true);
		return gameManager;
	}

	// What the scene's serialized data would set on a private field.
	static void Set(object target, string field, object value)
	{
		target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
	}
}

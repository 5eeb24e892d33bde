// The start: it does the engine's part and no more. It fills the engine stand-in's scene table,
// builds scene 0's "Game manager (DDOL)" object with the components that the code says it holds,
// sets on them what the scene would set, and runs the frame loop; the game's own code goes on to
// load the main menu.
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

public static class Program
{
	// Scene 0's persistent object, in the order its components wake (SceneLoader and the managers it
	// finds before InitializationSceneReloader, which loads the main menu).
	static readonly Type[] GameManagerComponents =
	{
		typeof(WLog), typeof(Mitevel.Coroutines.CoroutineManager), typeof(GameFlowManager), typeof(AudioManager),
		typeof(SettingsMenu), typeof(AffixInterpreter), typeof(GameDataSaveManager), typeof(SaveStateValidator),
		typeof(GameState), typeof(GameDataDatabase), typeof(Mitevel.InputManaging.InputManager), typeof(LoadingScreen),
		typeof(CanvasScalerSettings), typeof(FTUEObserver), typeof(DebugPanel), typeof(AnalyticsManager),
		typeof(SceneLoader), typeof(InitializationSceneReloader),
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
		EngineLoop.RegisterScene("HUB", 2, typeof(HUBOrchestrator));
		EngineLoop.RegisterScene("Transposition", 3);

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

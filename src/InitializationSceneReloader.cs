/*
 * Chooses the scene to load on Awake. It loads the scene name stored by an InitializationChecker,
 * or the main menu when no checker exists or when the stored scene is HUB while GameState is not
 * yet initialized.
 */
using UnityEngine;
using Mitevel.Patterns;

public class InitializationSceneReloader : MonoBehaviour
{
    private void Awake()
    {
        InitializationChecker initialisationChecker = FindObjectOfType<InitializationChecker>();
        if (initialisationChecker == null)
        {
            Singleton<SceneLoader>.Instance.LoadScene(SceneLoader.eScene.MainMenu, false);
        }
        else
        {
            if (initialisationChecker.sceneName == "HUB" && !FindObjectOfType<GameState>().isInitialized)
            {
                Singleton<SceneLoader>.Instance.LoadScene(SceneLoader.eScene.MainMenu, false);
            }
            else
            {
                Singleton<SceneLoader>.Instance.LoadScene(initialisationChecker.sceneName, false);
            }
        }
    }

    private void Update()
    {
        
    }
}

/*
 * When no object named "Game manager (DDOL)" exists, stores the active scene's name in sceneName
 * and loads build index 0.
 */
using UnityEngine;
using Mitevel.Patterns;
using UnityEngine.SceneManagement;
using Mitevel.Utility;

public class InitializationChecker : DontDestroyOnLoad<InitializationChecker>
{
    [HideInInspector] public string sceneName;
    
    private void Awake()
    {
        DontDestroyObjectOnLoad();

        if (GameObject.Find("Game manager (DDOL)") == null)
        {
            if (SceneManager.GetActiveScene().buildIndex == 0)
            {
                WLog.LogError("Couldn't find Game manager object on scene 0, this is wrong", WLog.LogLevel.fundamental);
                // Debug.Break pauses the editor, yet scene 0 is still loaded below.
                Debug.Break();
            }
            sceneName = SceneManager.GetActiveScene().name;
            SceneManager.LoadScene(0);
            Debug.Log("Initialization scene loaded");
        }
    }
}

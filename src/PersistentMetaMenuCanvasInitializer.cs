/*
 * Keeps its canvas across scene loads and, after each load, sets the canvas's world camera to
 * whatever UIUtility.GetUICamera returns.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentMetaMenuCanvasInitializer : DontDestroyOnLoad<PersistentMetaMenuCanvasInitializer>
{
  private Canvas _canvas;

  #region MonoBehaviour methods
  private void Awake()
  {
    DontDestroyObjectOnLoad();

    _canvas = GetComponent<Canvas>();
    SceneManager.sceneLoaded += LoadedNewScene;
  }
  #endregion

  private void LoadedNewScene(Scene scene, LoadSceneMode mode)
  {
    _canvas.worldCamera = UIUtility.GetUICamera();
  }
}

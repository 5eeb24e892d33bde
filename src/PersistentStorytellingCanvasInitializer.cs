/*
 * Keeps its canvas across scene loads and, after each load, sets the canvas's world camera to the
 * camera tagged UICamera, falling back to Camera.main when none has that tag.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class PersistentStorytellingCanvasInitializer : DontDestroyOnLoad<PersistentStorytellingCanvasInitializer>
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
    Camera[] cameras = Camera.allCameras;
    Camera uiCam = Camera.main;
    // If several cameras carry the tag, the last one in Camera.allCameras is used.
    foreach (var cam in cameras)
    {
      if (cam.tag.CompareTo("UICamera") == 0)
      {
        uiCam = cam;
      }
    }
    _canvas.worldCamera = uiCam;
  }
}

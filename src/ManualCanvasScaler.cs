/*
 * Rescales a fixed list of canvases whenever the screen size changes, setting each scale factor to
 * screen width divided by 1920, so height never affects the factor.
 */
using System.Collections.Generic;
using UnityEngine;

public class ManualCanvasScaler : MonoBehaviour
{
    [SerializeField] private List<Canvas> _canvases = null;


    private float _lastScreenWidth = 0;
    private float _lastScreenHeight = 0;


    private void Start()
    {
        // Seeding 1920x1080 means a screen of that exact size never rescales; a 2560 width gives
        // 2560/1920 ≈ 1.333.
        _lastScreenWidth = 1920; //Function completely independent of resolution pre-condition
        _lastScreenHeight = 1080;
    }

    private void Update()
    {
        if (_canvases == null || (Screen.width == _lastScreenWidth && Screen.height == _lastScreenHeight))
        {
            return;
        }

        foreach (var canvas in _canvases)
        {
            canvas.scaleFactor = Screen.width / 1920f;
        }

        _lastScreenWidth = Screen.width;
        _lastScreenHeight = Screen.height;

        WLog.Log("Changed resolution to " + _lastScreenWidth + "x" + _lastScreenHeight);
    }
}

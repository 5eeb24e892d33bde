/*
 * Keeps the object's apparent size matched to screen shape by scaling its starting local scale
 * whenever the screen size changes, relative to a fixed 1920x1080 reference ratio.
 */
using UnityEngine;

public class AutomaticResolutionRatioScaler : MonoBehaviour
{
    float _lastScreenWidth = 0f;
    float _lastScreenHeight = 0f;
    float _baseRatio = 0f;
    Vector3 _baseScale = Vector3.one;

    private void Start()
    {
        // Seeding the last size with the reference means no rescale happens while the screen stays
        // 1920x1080.
        _lastScreenWidth = 1920;
        _lastScreenHeight = 1080;

        _baseRatio = _lastScreenWidth / _lastScreenHeight;
        _baseScale = transform.localScale;
    }

    private void Update()
    {
        if (Screen.width == _lastScreenWidth && Screen.height == _lastScreenHeight)
            return;

        // At 2560x1080 the screen ratio is about 2.37, so ratio is 1.78 / 2.37 = 0.75 and each
        // axis of the base scale grows by about 1.33.
        float ratio = _baseRatio / (Screen.width / (float)Screen.height);

        transform.localScale = new Vector3(_baseScale.x / ratio, _baseScale.y / ratio, _baseScale.z / ratio);

        _lastScreenWidth = Screen.width;
        _lastScreenHeight = Screen.height;
    }
}

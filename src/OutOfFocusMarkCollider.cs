/*
 * Rescales this object every frame so its scale follows the parent canvas size relative to
 * 1920x1080.
 */
using UnityEngine;

public class OutOfFocusMarkCollider : MonoBehaviour
{
    [SerializeField] private RectTransform _parentCanvasRt;

    private Vector2 baseResolution = new Vector2(1920, 1080);

    private void Awake()
    {
        if (_parentCanvasRt == null)
        {
            _parentCanvasRt = (RectTransform)GetComponentInParent<Canvas>().transform;
        }
    }

    private void Update()
    {
        // For example, a 2560x1080 canvas gives a scale of (1.333, 1, 1).
        transform.localScale = new Vector3(_parentCanvasRt.sizeDelta.x / baseResolution.x, _parentCanvasRt.sizeDelta.y / baseResolution.y, 1);
    }
}

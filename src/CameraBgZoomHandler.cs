/*
 * Scales this object with the main camera's orthographic size each frame.
 */
using Mitevel.Utility;
using UnityEngine;

public class CameraBgZoomHandler : MonoBehaviour
{
    [SerializeField] private float _orthoSizeOneEquivalence = 6f;

    private Camera _mainCam;

    private void Start()
    {
        _mainCam = Camera.main;
    }

    private void Update()
    {
        // Orthographic size 12 gives scale 2.
        transform.localScale = Vector3.one * _mainCam.orthographicSize / _orthoSizeOneEquivalence;
    }
}

/*
 * Keeps this object at the offset from the main camera captured at Start, so it follows camera
 * movement.
 */
using UnityEngine;

public class ProgressionTreeBackground : MonoBehaviour
{
    Transform _cameraTransform;
    Vector3 _offset;

    void Start()
    {
        _cameraTransform = Camera.main.transform;
        _offset = _cameraTransform.position - transform.position;
    }

    void Update()
    {
        this.transform.position = _cameraTransform.position - _offset;
    }
}

using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Spins the object about its local z axis at `_rotationSpeed` degrees per second while
/// `_rotationEnabled` is true.
/// </summary>
public class Rotate2D : MonoBehaviour
{
    [SerializeField] private bool _rotationEnabled;
    [SerializeField] private float _rotationSpeed;
    
    private Vector3 _rotationEuler;

    private void Start()
    {
        // Built once in `Start`, so later changes to `_rotationSpeed` are not applied.
        _rotationEuler = new Vector3(0, 0, _rotationSpeed);
    }

    private void Update()
    {
        if (!_rotationEnabled)
            return;

        transform.Rotate(_rotationEuler * Time.deltaTime);
    }

}

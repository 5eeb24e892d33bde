/*
 * Shakes a serialized target transform with DOTween whenever Shake is called, using the
 * inspector-set duration, strength, vibrato, randomness and fade-out settings.
 */
using UnityEngine;
using DG.Tweening;

public class ShakeTest : MonoBehaviour
{
    [SerializeField] private Transform _shakeTarget;
    [SerializeField] private bool _shakeRotation;
    [SerializeField] private float _duration;
    [SerializeField] private float _strength;
    [SerializeField] private int _vibrato;
    [SerializeField] private float _randomness;
    [SerializeField] private bool _snapping;
    [SerializeField] private bool _fadeOut;

    public void Shake()
    {
        Debug.Log("SHAKING!");

        // One flag picks a position or rotation shake; the rotation call takes no snapping
        // argument, so _snapping only affects position shakes.
        if (!_shakeRotation)
            _shakeTarget.DOShakePosition(_duration, _strength, _vibrato, _randomness, _snapping, _fadeOut);            
        else
            _shakeTarget.DOShakeRotation(_duration, _strength, _vibrato, _randomness, _fadeOut);
    }
}

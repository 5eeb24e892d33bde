/*
 * Makes the object pulse forever while enabled, scaling back and forth between a start size and
 * `_pulseMaxScale`, and stops the tween when disabled.
 */
using DG.Tweening;
using UnityEngine;

public class Pulse : MonoBehaviour
{
    [SerializeField] private float _initialScale;
    [SerializeField] private float _pulseMaxScale;
    [SerializeField] private float _pulseDuration;
    [SerializeField] private Ease _pulseEase;
    [SerializeField] private bool _unscaled;
    
    private Tween _pulseTween;

    public float PulseDuration => _pulseDuration;

    private void OnEnable()
    {
        // A zero `_initialScale` keeps the object's current scale as the starting point.
        if(_initialScale != 0)
            transform.localScale = new  Vector3(_initialScale, _initialScale, _initialScale);

        // With Yoyo looping, one grow-and-shrink cycle takes twice `_pulseDuration`; `_unscaled`
        // true ignores Time.timeScale.
        _pulseTween = transform.DOScale(_pulseMaxScale, _pulseDuration).SetLoops(-1, LoopType.Yoyo).SetEase(_pulseEase).SetUpdate(_unscaled); 
    }

    private void OnDisable()
    {
        Mitevel.Utility.Utility.TryKillTween(_pulseTween);
    }

}

/*
 * Keeps a cached reference to the Animator on the same object, filled in during editor validation
 * or on first use, so DisableAnimator can switch it off.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class AnimatorAccessor : MonoBehaviour
{
    private Animator _animator = null;

    private void OnValidate()
    {
        if (_animator is null)
            _animator = GetComponent<Animator>();
    }

    public void DisableAnimator()
    {
        if(_animator is null)
            _animator = GetComponent<Animator>();

        _animator.enabled = false;
    }
}

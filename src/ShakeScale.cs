using DG.Tweening;
using UnityEngine;

/// <summary>
/// Plays a looping scale shake while enabled, with duration, strength, vibrato and randomness each
/// taken from its own inspector range through GridUtility.Rand.
/// </summary>
public class ShakeScale : MonoBehaviour
{
    [SerializeField] private Vector2 _strengthRange;
    [SerializeField] private Vector2 _durationRange;
    [SerializeField] private Vector2Int _vibratoRange;
    [SerializeField] private Vector2 _randomnessRange;
    [SerializeField] private bool _fadeOut;

    private Tween _shakeTween;

    private void OnEnable()
    {
        // The values are picked once per enable and reused for every loop; disabling and enabling
        // again picks new ones.
        _shakeTween = transform.DOShakeScale(Mitevel.Utility.GridUtility.Rand(_durationRange),
                                        Mitevel.Utility.GridUtility.Rand(_strengthRange),
                                        Mitevel.Utility.GridUtility.Rand(_vibratoRange),
                                        Mitevel.Utility.GridUtility.Rand(_randomnessRange),
                                        _fadeOut)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.Linear);
    }

    /// <summary>
    /// Kills the looping shake so it does not keep running on a disabled object.
    /// </summary>
    private void OnDisable()
    {
        Mitevel.Utility.Utility.TryKillTween(_shakeTween);
    }

}

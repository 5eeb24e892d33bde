/*
 * Switches a camera GlitchEffect on for a set time with a random short or long sound, and in
 * corruption mode fires such glitches from Update at random cooldowns. Timed glitches run as
 * coroutines through the CoroutineManager singleton. Only the latest is tracked in _glitchRoutine,
 * and a new glitch breaks it first. The player setting gates everything: turning it off disables
 * the effect and breaks the tracked routine.
 */
using System.Collections;
using DigitalGlitches;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;

public class GlitchManager : MonoBehaviour
{
    #region Fields
    private bool _playerEnabledGlitching = true;

    [Header("Dependencies")]
    [SerializeField]
    private GlitchEffect _cameraGlitch;

    private AudioManager _audioManager;
    [SerializeField] private string[] _shortGlitchSfxIds;
    [SerializeField] private string[] _longGlitchSfxIds;

    [Header("Parameters")]

    [SerializeField]
    private Vector2 _corruptionCameraGlitchDurationRange;
    [SerializeField]
    private Vector2 _corruptionCameraGlitchCooldownRange;
    [SerializeField]
    private float _currentCorruptionCameraGlitchCd;

    private bool _corruptionGlitchEnabled = false;

    private IEnumerator _glitchRoutine;
    #endregion

    #region Glitch Settings
    public bool PlayerEnabledGlitching
    {
        get
        {
            return _playerEnabledGlitching;
        }
        set
        {
            _playerEnabledGlitching = value;

            if (!_playerEnabledGlitching)
            {
                if(_cameraGlitch != null)
                {
                    _cameraGlitch.enabled = false;
                }

                if(_glitchRoutine != null)
                {
                    Singleton<CoroutineManager>.Instance.BreakCoroutine(_glitchRoutine);
                }
            }
        }
    }
    #endregion

    #region Unity Functions
    private void Awake()
    {
        _cameraGlitch.enabled = false;
        _audioManager = FindObjectOfType<AudioManager>();
    }

    private void Update()
    {
        if (!_corruptionGlitchEnabled) return;

        // The cooldown is rerolled even when a glitch is still showing, so that expiry is skipped.
        // With a 2 s duration and a 1 s cooldown, the check at 1 s finds the effect on and starts
        // no new glitch.
        if (_currentCorruptionCameraGlitchCd <= 0)
        {
            if (!_cameraGlitch.enabled && PlayerEnabledGlitching)
            {
                ToggleCameraGlitch(true, Random.Range(_corruptionCameraGlitchDurationRange.x, _corruptionCameraGlitchDurationRange.y));
            }

            _currentCorruptionCameraGlitchCd = Random.Range(_corruptionCameraGlitchCooldownRange.x, _corruptionCameraGlitchCooldownRange.y);
        }
        else
        {
            _currentCorruptionCameraGlitchCd -= Time.deltaTime;
        }
    }
    #endregion

    #region Public functions
    public void ToggleCorruptionGlitch(bool state)
    {
        _currentCorruptionCameraGlitchCd = Random.Range(_corruptionCameraGlitchCooldownRange.x, _corruptionCameraGlitchCooldownRange.y);
        _corruptionGlitchEnabled = state;
    }

    public void ToggleCameraGlitch(bool state, float duration)
    {
        if (!_playerEnabledGlitching) return;

        // Turning off only disables the effect. A running routine is left in place and disables it
        // again when its wait ends.
        if (!state && _cameraGlitch != null)
        {
            _cameraGlitch.enabled = false;
        }
        else
        {
            // Without this break, the older routine's timer could switch off the new glitch early.
            if (_glitchRoutine != null)
            {
                Singleton<CoroutineManager>.Instance.BreakCoroutine(_glitchRoutine);
            }

            _glitchRoutine = Singleton<CoroutineManager>.Instance.CallCoroutine(YieldForGlitch(_cameraGlitch, duration));
        }
    }

    private IEnumerator YieldForGlitch(GlitchEffect effect, float duration)
    {
        if (effect == null) yield break;
        effect.enabled = true;

        // A zero or negative duration leaves the effect on with no sound and no timer, until
        // something turns it off.
        if (duration <= 0) yield break;

        // Durations under 1.8 s use the short sound set, so 1.5 s picks short and 2 s picks long.
        // The int overload of Random.Range excludes its upper bound, so any index can come up.
        string[] selectedArr = duration < 1.8f ? _shortGlitchSfxIds : _longGlitchSfxIds;
        string glitchSfxId = selectedArr[Random.Range(0, selectedArr.Length)];
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, glitchSfxId, 0f, 1f);

        yield return new WaitForSeconds(duration);

        if (effect != null)
        {
            effect.enabled = false;
        }
    }

    private void OnDestroy()
    {
        if (_glitchRoutine != null)
        {
            if(_cameraGlitch != null)
            {
                _cameraGlitch.enabled = false;
            }

            Singleton<CoroutineManager>.Instance.BreakCoroutine(_glitchRoutine);
        }
    }
    #endregion
}

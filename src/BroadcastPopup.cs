/*
 * Shows a text message over a fading CanvasGroup while it holds a hard input lock. Hiding releases
 * the lock, then fades out and deactivates the object.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;
using Mitevel.Patterns;

public class BroadcastPopup : MonoBehaviour
{
    [SerializeField]
    protected GameObject _go;

    [SerializeField]
    protected CanvasGroup _cg;

    [SerializeField]
    protected float _fadeInDur;

    [SerializeField]
    protected float _fadeOutDur;

    [SerializeField]
    protected TextMeshProUGUI _tm;

    private AudioManager _audioManager;

    protected int _lockId = -1;

    public void Display(string text)
    {
        // A new lock is taken only when none is held, so Hide releases the one lock.
        if (_lockId == -1)
            _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        _go.SetActive(true);

        // Any running fade is stopped, including a fade-out whose completion would otherwise
        // deactivate the object after this display.
        _cg.DOKill();
        _cg.alpha = 0f;
        _cg.DOFade(1f, _fadeInDur);
        _tm.text = text;

        if (_audioManager == null)
        {
            // The AudioManager is found once, inactive objects included, and cached.
            _audioManager = FindObjectOfType<AudioManager>(true);
            
        }
    }

    public void Hide()
    {
        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }

        _cg.DOFade(0f, _fadeOutDur).OnComplete(() => _go.SetActive(false));
    }
}

/*
 * Fades a popup in while holding a hard input lock, and fades it out after releasing the lock,
 * deactivating the object once the fade-out completes.
 */
using DG.Tweening;
using UnityEngine;
using Mitevel.Patterns;

public class EndgameAnnouncementPopup : MonoBehaviour
{
	[SerializeField]
	protected GameObject _go;

	[SerializeField]
	protected CanvasGroup _cg;

	[SerializeField]
	protected float _fadeInDur;

	[SerializeField]
	protected float _fadeOutDur;

	protected bool _doesLockInput;
	protected int _lockId = -1;

	public void Display()
	{
		_lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
		_go.SetActive(true);
		_cg.alpha = 0f;
		_cg.DOFade(1f, _fadeInDur);
	}

	public void Hide()
	{
		// The lock is released at once, before the fade-out finishes.
		if (_lockId != -1)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
			_lockId = -1;
		}

		// The object is deactivated only when the fade-out completes.
		_cg.DOFade(0f, _fadeOutDur).OnComplete(() => _go.SetActive(false));
	}
}

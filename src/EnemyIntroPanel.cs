/*
 * Shows an entity's name, description and tips in a fading panel. The close button stays disabled
 * until the fade-in completes, and the callback given to Display runs after the fade-out, just
 * before the panel is deactivated.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;
using Mitevel.Utility;
using Action = System.Action;

public class EnemyIntroPanel : MonoBehaviour
{
	[SerializeField]
	private CanvasGroup _cg;

	[SerializeField]
	private TextMeshProUGUI _nameTm;

	[SerializeField]
	private TextMeshProUGUI _descTm;

	[SerializeField]
	private TextMeshProUGUI _tipsTm;

	[SerializeField]
	private Button _closeButton;

	public bool IsUp { get; private set; }

	public float entityIntroCameraZoom = 1.8f;

	public float fadeInDur = 0.3f;
	public float fadeOutDur = 0.3f;

	public Vector2 cameraEntityOffset = new Vector2(-2f, 0f);

	private Action _callback;

	private Tween _fadeTween;

	public void Display(TranspositionEntity entity, Action callback)
	{
		// Stops any running fade so a new display cannot be hidden by an earlier fade-out.
		Utility.TryKillTween(_fadeTween);
		ToggleButton(false);
		_cg.alpha = 0f;
		_callback = callback;
		_nameTm.text = entity.Name;
		_descTm.text = entity.Description;
		_tipsTm.text = entity.Tips;
		_cg.gameObject.SetActive(true);
		// The close button is enabled only when the fade-in completes.
		_fadeTween = _cg.DOFade(1.0f, fadeInDur).OnComplete(() => ToggleButton(true));

		IsUp = true;
	}

	public void CloseButton()
	{
		// Clicks made during the fade-in are ignored.
		if (!_closeButton.enabled)
		{
			return;
		}

		// IsUp turns false at the start of the fade-out, not when it ends.
		IsUp = false;
		Utility.TryKillTween(_fadeTween);
		_fadeTween = _cg.DOFade(0.0f, fadeOutDur).OnComplete(Close);
	}

	private void Close()
	{
		// The callback runs before the panel is deactivated.
		_callback?.Invoke();
		_cg.gameObject.SetActive(false);
	}
	
	private void ToggleButton(bool state)
	{
		_closeButton.enabled = state;
	}
}

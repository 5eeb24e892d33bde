using DG.Tweening;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.UI;
#if ENABLE_LOGS
using Mitevel.Logging;
#endif

[System.Serializable]
public class ProgressionTreeNodeVisual : MonoBehaviour
{
	[Header("Visuals")]
	[SerializeField]
	[UsedImplicitly]
	private Color _unavailableFrameColor;
	[SerializeField]
	[UsedImplicitly]
	private Color _availableFrameColor;
	[SerializeField]
	private Sprite _unownedSprite;
	[SerializeField]
	private Sprite _ownedSprite;
	[SerializeField]
	private Image _frameImage;
	[SerializeField]
	private Image _iconImage;
	[SerializeField]
	private Image _glowImage;
	[SerializeField]
	private float _unownedIconColorAlpha;
	[SerializeField]
	private float _availableIconColorAlpha;
	[SerializeField]
	private float _ownedIconColorAlpha;
	[SerializeField]
	private Light2D _light;

	[Header("Animation")]
	private Vector3 _nodeUnlockPunchScale = new Vector3(.3f, .3f, .3f);
	private float _nodeUnlockPunchDuration = .25f;
	private Tween _glowTween;
	private float _availableNodeMaxScale = 1.09f;
	private float _availableNodeScaleDuration = 2f;
	private Ease _availableNodeScaleEase = Ease.Linear;
	private Tween _scaleTween;
	private ProgressionTreeMenu.NodeState _currentState;
	private Color _baseIconColor = Color.clear;

	public void SetGraphics(ProgressionTreeMenu.NodeState state, AudioManager audioManager, bool emitSound)
	{
		if(_baseIconColor == Color.clear) _baseIconColor = _iconImage.color;

		KillScaleTween();

		switch(state)
		{
			case ProgressionTreeMenu.NodeState.LOCKED:
				_frameImage.sprite = _unownedSprite;
				_frameImage.color = _unavailableFrameColor;
				_iconImage.color = new Color(_baseIconColor.r, _baseIconColor.g, _baseIconColor.b, _unownedIconColorAlpha);
				SetGlow(false);

				if(_light != null) _light.gameObject.SetActive(false);
				break;
			case ProgressionTreeMenu.NodeState.AVAILABLE:
				_frameImage.sprite = _unownedSprite;
				_frameImage.color = _availableFrameColor;
				_iconImage.color = new Color(_baseIconColor.r, _baseIconColor.g, _baseIconColor.b, _availableIconColorAlpha);
				SetGlow(true);

				if(_light != null) _light.gameObject.SetActive(false);

				if(_currentState != ProgressionTreeMenu.NodeState.UNLOCKED) _scaleTween = transform.DOScale(_availableNodeMaxScale, _availableNodeScaleDuration)
					.SetEase(_availableNodeScaleEase)
					.SetLoops(-1, LoopType.Yoyo);
				break;
			case ProgressionTreeMenu.NodeState.UNLOCKED:
				_frameImage.sprite = _ownedSprite;
				_frameImage.color = _availableFrameColor;
				_iconImage.color = new Color(_baseIconColor.r, _baseIconColor.g, _baseIconColor.b, _ownedIconColorAlpha);
				SetGlow(false);

				if(_light != null) _light.gameObject.SetActive(true);

				_scaleTween = transform.DOPunchScale(_nodeUnlockPunchScale, _nodeUnlockPunchDuration);
				if(emitSound) audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Mind tree unlock node");
				break;
		}
		_currentState = state;
	}

	public void SetGlow(bool state)
	{
		if(!state && _glowTween.IsActive()) _glowTween.Kill();
		else if(state)
		{
			if(_glowTween.IsActive()) _glowTween.Kill();
			_glowImage.rectTransform.localScale = Vector3.one;
			_glowTween = _glowImage.rectTransform.DOScale(1.05f, 1f).SetLoops(-1, LoopType.Yoyo);
		}

		_glowImage.gameObject.SetActive(state);
	}

	public Sprite GetIconSprite() { return _iconImage.sprite; }

	public Color GetIconColor() { return _iconImage.color; }

	public Vector2 GetIconPos() { return _iconImage.rectTransform.anchoredPosition; }

	public Vector2 GetIconSize() { return _iconImage.rectTransform.sizeDelta; }

	public void OverrideIconData(Sprite sprite, Color color, Vector2 pos, Vector2 size)
	{
		_iconImage.sprite = sprite;
		_iconImage.color = color;
		_iconImage.rectTransform.anchoredPosition = pos;
		_iconImage.rectTransform.sizeDelta = size;
	}

	private void KillScaleTween()
	{
		if(_scaleTween.IsActive()) _scaleTween.Kill();
		transform.localScale = Vector3.one;
	}
}

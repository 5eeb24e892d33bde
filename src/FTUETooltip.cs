/*
 * Shows a paged tutorial tooltip whose content is looked up by id in a serialized asset, and
 * drives a screen fader, a highlight mask, camera moves and input locks for each page.
 * DisplayTooltip starts a coroutine that waits for any running scale tween and then either shows
 * the tooltip or pushes it onto a stack when the current one blocks input or storytelling
 * progression. Closing pops that stack and displays the next entry. Two input-lock ids, one for
 * the whole tooltip and one for the current page, are held separately, with -1 meaning none is
 * held. DisplayPage needs _currentTooltipData and _currentTooltipIndex set first, and rebuilds
 * text, anchors, mask, camera and closure action each time it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;
using Action = System.Action;

public class FTUETooltip : MonoBehaviour
{
	[SerializeField] private FTUEScriptableObject _ftueSo;
	[SerializeField] private RectTransform _tooltipRt;
	[SerializeField] private Button _prevPageButton;
	[SerializeField] private Button _closeButton;
	[SerializeField] private TextMeshProUGUI _nextPageButtonTm;
	[SerializeField] private TextMeshProUGUI _titleTm;
	[SerializeField] private TextMeshProUGUI _textTm;
	[SerializeField] private TextMeshProUGUI _pageCountTm;
	[SerializeField] private Image _pageIndexNextGlow;
	[SerializeField] private Transform _tooltipGlow;
	[SerializeField] private CanvasScaler _canvasScaler;

	[SerializeField] private CanvasGroup _screenFaderCg;
	[SerializeField] private CanvasGroup _faderHighlight;
	[SerializeField] private RectTransform _screenFaderRt;
	[SerializeField] private RectTransform _screenFaderMaskRt;
	[SerializeField] private Image _screenFaderMaskImage;
	[SerializeField] private Image _screenFaderMaskHoverImage;
	[SerializeField] private GameObject _pageIndexControllerObject;
	[SerializeField] private GameObject _pageObjectivesObject;
	[SerializeField] private TextMeshProUGUI _pageObjectivesText;
	[SerializeField] private DragAndDroppable _dragAndDroppable;
	[SerializeField] private CanvasGroup _objectiveCheckmark;

	[Header("Animation")]
	[SerializeField] private float _objectiveCheckMarkFadeInDur;
	[SerializeField] private float _objectiveCheckMarkStayDur;
	[SerializeField] private float _objectiveCheckMarkFadeOutDur;

	/// <summary>
	/// Null means no tooltip is active; the page and close handlers fall back to DebugClose when it
	/// is null.
	/// </summary>
	private FTUETooltipData _currentTooltipData;
	private int _currentTooltipIndex;
	private Action _cachedCallback;
	/// <summary>
	/// Captured when the mask finishes growing; the pointer handlers measure cursor travel from
	/// here, and before any mask has grown it is the origin.
	/// </summary>
	private Vector2 _mousePositionOnEnablingMask = Vector2.zero;
	/// <summary>
	/// Lock held for the whole tooltip's blocksAllInput; -1 means none is held.
	/// </summary>
	private int _cachedTooltipInputLockId = -1;
	/// <summary>
	/// Lock held for the current page's blocksAllInput, or taken early by the display routine; -1
	/// means none is held.
	/// </summary>
	private int _cachedPageInputLockId = -1;
	/// <summary>
	/// Tooltips waiting to be shown, last pushed shown first; Close and DebugClose pop one entry
	/// each time they finish.
	/// </summary>
	private Stack<CachedFTUETooltip> _cachedTooltips = new Stack<CachedFTUETooltip>();

	private AudioManager _audioManager;
	private CameraMovementManager _cameraMovementManager;
	private TranspositionOrchestrator _transpositionOrchestrator;
	private GameState _gameState;

	private Tween _pageIndexNextGlowTween;
	private Tween _tooltipFadeTween;
	private Tween _objectiveCheckmarkFadeTween;
	/// <summary>
	/// Kept so CompleteObjective can break a running checkmark sequence before starting a new one.
	/// </summary>
	private IEnumerator _objectiveCheckmarkRoutine;

	private const string CLOSE_BUTTON = "ftueTooltip_close";
	private const string NEXT_BUTTON = "ftueTooltip_next";

	public bool IsDisplayed { get; private set; }

	public void DisplayTooltip(string id, Action callback, int startingIndex = 0)
	{
		GetGameState();
		Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayTooltipRoutine(id, callback, startingIndex));
	}

	/// <summary>
	/// An empty id or an id the asset cannot resolve ends the routine without invoking the
	/// callback.
	/// </summary>
	private IEnumerator DisplayTooltipRoutine(string id, Action callback, int startingIndex = 0)
	{
		if (string.IsNullOrEmpty(id))
		{
			yield break;
		}

		FTUETooltipData newTooltipData = _ftueSo.GetTooltip(id);
		if (newTooltipData == null)
		{
			yield break;
		}

		// A skipped non-essential tooltip still invokes its callback, so whatever waits on it
		// carries on as if it had been closed.
		if (_gameState.settingsState.disableNonEssentialTooltips && newTooltipData.nonEssential)
		{
			callback?.Invoke();
			yield break;
		}

		// When nothing is shown and the first page blocks input, the lock is taken now so input
		// stays blocked through the tween wait and the display delay; it is released again before
		// DisplayPage takes its own locks.
		if (newTooltipData.tooltipPages[0].blocksAllInput && _currentTooltipData == null)
		{
			TryReleasePageLock();

			_cachedPageInputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
			_screenFaderCg.blocksRaycasts = true;
		}

		// Waits for any scale-in or scale-out tween to finish; IsActive is false for a tween that
		// was never created, so the first call passes straight through.
		yield return new WaitUntil(() => !_tooltipFadeTween.IsActive());

		if (_currentTooltipData != null)
		{
			// A repeated request for the showing tooltip is dropped, and its callback is never
			// invoked.
			if (_currentTooltipData.id == id)
			{
				WLog.Log("Trying to display tooltip " + id + " while it's already displayed");
				yield break;
			}

			// Tooltips queued behind a blocking one always restart at page 0; startingIndex is not
			// kept.
			if (_currentTooltipData.blocksAllInput || _currentTooltipData.blocksStorytellingEventProgression)
			{
				_cachedTooltips.Push(new CachedFTUETooltip(newTooltipData.id, 0, callback));
				yield break;
			}
		}

		_currentTooltipData = newTooltipData;
		_currentTooltipIndex = startingIndex;

		// A zero delay skips the wait entirely; any other value waits in scaled time.
		if (_currentTooltipData.timeBeforeDisplay != 0f)
		{
			yield return new WaitForSeconds(_currentTooltipData.timeBeforeDisplay);
		}

		// Locks taken early are dropped here so DisplayPage can take them again from the page
		// data.
		TryReleaseTooltipLock();
		TryReleasePageLock();

		IsDisplayed = true;
		_tooltipRt.anchoredPosition = _currentTooltipData.position;
		_tooltipRt.gameObject.SetActive(true);
		// Starting from zero scale lets the tween below pop the panel in; SetUpdate(true) keeps it
		// running while time is stopped.
		_tooltipRt.localScale = Vector3.zero;
		_titleTm.text = Singleton<LocUtility>.Instance.GetLocStringText(_currentTooltipData.title);

		DisplayPage(_currentTooltipIndex);

		if (_currentTooltipData.screenFaderOpacity != 0)
		{
			_screenFaderCg.DOFade(_currentTooltipData.screenFaderOpacity, _ftueSo.screenFaderFadeInDuration).SetUpdate(true);
		}

		_cachedCallback = callback;
		transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, 0f);
		_tooltipFadeTween = _tooltipRt
			.DOScale(1f, _ftueSo.tooltipAnimateInDuration)
			.SetEase(_ftueSo.tooltipAnimateInEase)
			.SetUpdate(true);

		PlayAppearSFX();

		// Time is restored on any close path, but only when the multiplier is still zero.
		if (_currentTooltipData.stopsTime)
		{
			Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier(0f);
		}
	}

	/// <summary>
	/// Returns false when the input was not consumed: no tooltip, the page navigation is hidden on
	/// an objective page, or an input constraint is active.
	/// </summary>
	public bool NextPageInput()
	{
		if (!IsDisplayed || _currentTooltipData == null)
		{
			return false;
		}

		if (!_pageIndexControllerObject.activeInHierarchy || FTUEActionManager.CurrentInputConstraint != null)
		{
			return false;
		}

		NextPageButton();
		return true;
	}

	public void NextPageButton()
	{
		if (_currentTooltipData == null)
		{
			WLog.Log("DebugClosing tooltip for _currentTooltipData == null");
			DebugClose();
			return;
		}

		// On the last page the next action closes instead; otherwise the index advances by one,
		// e.g. index 1 of 3 pages moves to 2, and 2 closes.
		if (_currentTooltipIndex == _currentTooltipData.tooltipPages.Count - 1)
		{
			WLog.Log(
				"Closing tooltip " + _currentTooltipData.id + " for it was on its last page");
			CloseButton();
			return;
		}

		_currentTooltipIndex += 1;
		DisplayPage(_currentTooltipIndex);
	}

	public void PrevPageButton()
	{
		if (_currentTooltipData == null)
		{
			DebugClose();
			return;
		}

		// Nothing happens on the first page or while navigation is hidden for an objective page.
		if (_currentTooltipIndex == 0)
		{
			return;
		}

		if (!_pageIndexControllerObject.activeInHierarchy)
		{
			return;
		}

		_currentTooltipIndex -= 1;
		DisplayPage(_currentTooltipIndex);
	}

	/// <summary>
	/// Shrinks the panel and runs Close when the tween is killed, which DOTween also does when it
	/// completes. Because _currentTooltipData is cleared below before that happens, Close finds it
	/// null and does only its teardown, time restore and stack pop.
	/// </summary>
	public void CloseButton(bool noFollowUp = false)
	{
		if (_currentTooltipData == null)
		{
			DebugClose();
			return;
		}

		// A running scale-in is killed first so the two scale tweens do not fight.
		if (_tooltipFadeTween.IsActive())
		{
			_tooltipFadeTween.Kill();
		}

		_tooltipFadeTween = _tooltipRt
			.DOScale(Vector3.zero, _ftueSo.tooltipAnimateOutDuration)
			.SetEase(_ftueSo.tooltipAnimateOutEase)
			.OnKill(() => Close(noFollowUp))
			.SetUpdate(true);
		PlayDisappearSFX();

		if (_screenFaderCg.alpha != 0)
			_screenFaderCg.DOFade(0f, _ftueSo.screenFaderFadeOutDuration);

		_screenFaderMaskRt.sizeDelta = Vector2.zero;
		_screenFaderMaskImage.enabled = false;
		_faderHighlight.alpha = 0f;

		// The callback runs now only when the chain ends here; otherwise it is handed to the
		// follow-up entry. Example: A has follow-up B, so B is pushed with A's callback, Close
		// pops B, and the callback fires when B closes with no follow-up.
		if (_cachedCallback != null && (string.IsNullOrEmpty(_currentTooltipData.followUpTooltip) || noFollowUp))
		{
			_cachedCallback.Invoke();
			_cachedCallback = null;
		}

		// A forced full save takes precedence over the character-only save.
		if (_currentTooltipData.forceFullSaveOnClose)
		{
			GetGameState();
			_gameState.SaveCharacterData(true);
			_gameState.SaveHubData(true);
			_gameState.SaveProgressionData(true);
		}
		else if (_currentTooltipData.saveCharacterStateOnClose)
		{
			GetGameState();
			_gameState.SaveCharacterData(false);
		}

		if (!string.IsNullOrEmpty(_currentTooltipData.followUpTooltip) && !noFollowUp)
		{
			// If the follow-up blocks input but this tooltip did not, the tooltip lock is taken
			// now so input stays blocked during the gap before the follow-up appears.
			if (_ftueSo.GetTooltip(_currentTooltipData.followUpTooltip).blocksAllInput && !_currentTooltipData.blocksAllInput)
			{
				TryReleaseTooltipLock();
				_cachedTooltipInputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
				_screenFaderCg.blocksRaycasts = true;
			}
			
			_cachedTooltips.Push(new CachedFTUETooltip(_currentTooltipData.followUpTooltip, 0, _cachedCallback));
		}
		else if(_currentTooltipData.blocksAllInput)
		{
			TryReleaseTooltipLock();
		}
		
		TryReleasePageLock();

		if (Singleton<GameFlowManager>.Instance.TimeFlowMultiplier == 0)
		{
			Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier();
		}

		_currentTooltipData = null;
		_currentTooltipIndex = 0;

		// While entries are queued, IsDisplayed stays true until Close pops the next one.
		if (_cachedTooltips.Count == 0)
		{
			IsDisplayed = false;
		}
	}

	/// <summary>
	/// Immediate teardown with no animation, used when a handler runs with no active tooltip.
	/// Unlike CloseButton, it invokes the cached callback whatever the follow-up setting is, then
	/// pops the next queued tooltip.
	/// </summary>
	private void DebugClose()
	{
		_tooltipRt.gameObject.SetActive(false);

		if (Singleton<GameFlowManager>.Instance.TimeFlowMultiplier == 0)
		{
			Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier();
		}

		TryReleaseTooltipLock();
		TryReleasePageLock();

		if (_currentTooltipData != null && _currentTooltipData.saveCharacterStateOnClose)
		{
			GetGameState();
			_gameState.SaveCharacterData(false);
		}

		if (_cachedCallback != null)
		{
			_cachedCallback.Invoke();
			_cachedCallback = null;
		}

		_currentTooltipData = null;
		_currentTooltipIndex = 0;

		if (_cachedTooltips.Count > 0)
		{
			CachedFTUETooltip data = _cachedTooltips.Pop();
			DisplayTooltip(data.id, data.callback, data.displayedPage);
		}
		else
		{
			IsDisplayed = false;
		}

		if (_tooltipFadeTween.IsActive())
		{
			_tooltipFadeTween.Kill();
		}

		_screenFaderMaskRt.sizeDelta = Vector2.zero;
		_screenFaderMaskImage.enabled = false;
		_faderHighlight.alpha = 0f;
	}

	/// <summary>
	/// Final step after the scale-out, and also callable directly. The callback fires only when
	/// tooltip data is still set and there is no follow-up, or noFollowUp is passed.
	/// </summary>
	public void Close(bool noFollowUp = false)
	{
		if (_currentTooltipData != null && _currentTooltipData.saveCharacterStateOnClose)
		{
			GetGameState();
			_gameState.SaveCharacterData(false);
		}

		_tooltipRt.gameObject.SetActive(false);
		
		if (_cachedCallback != null && _currentTooltipData != null && (string.IsNullOrEmpty(_currentTooltipData.followUpTooltip) || noFollowUp))
		{
			_cachedCallback.Invoke();
			_cachedCallback = null;
		}

		if (Singleton<GameFlowManager>.Instance.TimeFlowMultiplier == 0)
		{
			Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier();
		}

		_currentTooltipIndex = 0;
		_currentTooltipData = null;
		_screenFaderMaskRt.sizeDelta = Vector2.zero;
		_screenFaderMaskImage.enabled = false;
		_faderHighlight.alpha = 0f;

		if (_cachedTooltips.Count > 0)
		{
			CachedFTUETooltip data = _cachedTooltips.Pop();
			DisplayTooltip(data.id, data.callback, data.displayedPage);
		}
		else
		{
			IsDisplayed = false;
		}
	}

	private void PlayAppearSFX()
	{
		GetAudioManager();
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Tooltip appear");
	}

	private void PlayDisappearSFX()
	{
		GetAudioManager();
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Tooltip disappear");
	}

	/// <summary>
	/// Looks the manager up once and reuses it afterwards; GetGameState below works the same way.
	/// </summary>
	private void GetAudioManager()
	{
		if (_audioManager == null)
		{
			_audioManager = FindObjectOfType<AudioManager>();
		}
	}

	private void GetGameState()
	{
		if (_gameState == null)
		{
			_gameState = FindObjectOfType<GameState>();
		}
	}

	private void DisplayPage(int index)
	{
		int pageCount = _currentTooltipData.tooltipPages.Count;

		// The tooltip lock is released and retaken on every page, so the same id is never held
		// twice. It is retaken before the page lock is released so the fader keeps blocking
		// raycasts between the two steps.
		TryReleaseTooltipLock();

		if (_currentTooltipData.blocksAllInput && _cachedTooltipInputLockId == -1)
		{
			_cachedTooltipInputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
			_screenFaderCg.blocksRaycasts = true;
		}

		FTUETooltipPageData pageData = _currentTooltipData.tooltipPages[index];

		TryReleasePageLock();

		if (pageData.blocksAllInput)
		{
			_cachedPageInputLockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
			_screenFaderCg.blocksRaycasts = true;
		}

		_textTm.text = Singleton<LocUtility>.Instance.GetLocStringTextWithInput(pageData.text);

		UIUtility.SetAnchors(_tooltipRt, pageData.tooltipAnchor);
		// With a world position, anchors are first placed at the viewport point of
		// maskWorldPosition, the override offset is applied, and the page's anchor is then set
		// again.
		if (pageData.worldPosition != Vector2.zero)
		{
			_tooltipRt.pivot = new Vector2(0.5f, 0.5f);
			UIUtility.SetAnchors(_tooltipRt, Camera.main.WorldToViewportPoint(pageData.maskWorldPosition), false);

			_tooltipRt.anchoredPosition = pageData.positionOverride;
			UIUtility.SetAnchors(_tooltipRt, pageData.tooltipAnchor);
		}
		else
		{
			UIUtility.SetAnchors(_tooltipRt, pageData.tooltipAnchor);
			_tooltipRt.anchoredPosition = pageData.positionOverride;
		}

		// A page opacity of zero inherits the tooltip's value, so a page cannot fade the screen
		// out below a nonzero tooltip setting. Example: tooltip 0.6 with page 0 gives 0.6, and
		// page 0.3 gives 0.3.
		float screenFaderOpacity = pageData.screenFaderOpacity == 0f
			? _currentTooltipData.screenFaderOpacity
			: pageData.screenFaderOpacity;

		// Fading to zero uses the fade-out duration and any other target uses the fade-in
		// duration; no tween starts when alpha already matches.
		if (_screenFaderCg.alpha != screenFaderOpacity)
			_screenFaderCg
				.DOFade(screenFaderOpacity, screenFaderOpacity == 0f ? _ftueSo.screenFaderFadeOutDuration :
					_ftueSo.screenFaderFadeInDuration)
				.SetUpdate(true);

		_screenFaderMaskImage.enabled = pageData.useFaderMasking;
		_faderHighlight.alpha = _screenFaderMaskImage.enabled ? 1f : 0f;
		_screenFaderMaskHoverImage.enabled = false;


		if (pageData.useFaderMasking)
		{
			Vector2 targetMaskPosition = new Vector2(pageData.maskRect.x, pageData.maskRect.y);
			Vector2 targetMaskDimensions = new Vector2(pageData.maskRect.width, pageData.maskRect.height);

			// A world-anchored mask already sits at its target offset, so only a size change can
			// trigger the grow animation below.
			if (pageData.maskWorldPosition != Vector2.zero)
			{
				_screenFaderMaskRt.pivot = new Vector2(0.5f, 0.5f);
				UIUtility.SetAnchors(_screenFaderMaskRt, Camera.main.WorldToViewportPoint(pageData.maskWorldPosition),
					false);

				_screenFaderMaskRt.anchoredPosition = targetMaskPosition;

				_screenFaderMaskHoverImage.rectTransform.pivot = new Vector2(0.5f, 0.5f);
				UIUtility.SetAnchors(_screenFaderMaskHoverImage.rectTransform,
					Camera.main.WorldToViewportPoint(pageData.maskWorldPosition), false);

				_screenFaderMaskHoverImage.rectTransform.anchoredPosition = targetMaskPosition;
			}

			// The mask is reanimated only when it moves or resizes by more than 0.05, so
			// revisiting a page with the same mask leaves it in place.
			if (Vector2.Distance(_screenFaderMaskRt.anchoredPosition, targetMaskPosition) > 0.05f ||
			    Vector2.Distance(_screenFaderMaskRt.sizeDelta, targetMaskDimensions) > 0.05f)
			{
				if (pageData.maskWorldPosition == Vector2.zero)
				{
					UIUtility.SetAnchors(_screenFaderMaskHoverImage.rectTransform, pageData.maskAnchor);
					_screenFaderMaskHoverImage.rectTransform.anchoredPosition = targetMaskPosition;

					UIUtility.SetAnchors(_screenFaderMaskRt, pageData.maskAnchor);
					_screenFaderMaskRt.anchoredPosition = targetMaskPosition;
				}

				_screenFaderMaskHoverImage.rectTransform.sizeDelta = targetMaskDimensions;
				// The mask restarts from zero size and grows to maskRect; the hover image is sized
				// at once but stays disabled until the grow ends.
				_screenFaderMaskRt.sizeDelta = Vector2.zero;

				DOTween.To(() => _screenFaderMaskRt.sizeDelta,
						(x) => _screenFaderMaskRt.sizeDelta = x, targetMaskDimensions, _ftueSo.tooltipAnimateInDuration)
					.SetUpdate(true)
					.OnComplete(() =>
					{
						// Recording the cursor here lets the pointer handlers hide the highlight
						// only after the player moves away from where the cursor sat when the mask
						// appeared.
						_mousePositionOnEnablingMask = InputManager.CursorScreenPosition;
						_screenFaderMaskHoverImage.enabled = pageData.hideMaskOnMaskHover;
					});

				_screenFaderMaskRt
					.DOScale(1f, _ftueSo.tooltipAnimateInDuration)
					.SetEase(_ftueSo.tooltipAnimateInEase)
					.SetUpdate(true);
			}
		}
		else
		{
			_screenFaderMaskHoverImage.rectTransform.sizeDelta = Vector2.zero;
			_screenFaderMaskRt.sizeDelta = Vector2.zero;
			_faderHighlight.alpha = 0f;
			_screenFaderMaskImage.enabled = false;
		}

		// A positive page value overrides the tooltip's value; zero or below falls back to it, and
		// the zoom changes only when it differs from the current orthographic size.
		float forcedCameraOrthoSize = pageData.forceCameraOrthoSize > 0
			? pageData.forceCameraOrthoSize
			: _currentTooltipData.forceCameraOrthoSize;

		if (forcedCameraOrthoSize > 0f)
		{
			if (_cameraMovementManager == null)
			{
				_cameraMovementManager = FindObjectOfType<CameraMovementManager>();
			}

			if (forcedCameraOrthoSize != _cameraMovementManager.mainCamera.orthographicSize)
			{
				_cameraMovementManager.AdjustZoomLevel(
					forcedCameraOrthoSize);
			}
		}

		if (pageData.cameraMovement.movementType != FTUECameraMovement.MovementType.NONE)
		{
			if (_cameraMovementManager == null)
			{
				_cameraMovementManager = FindObjectOfType<CameraMovementManager>(true);
			}

			if (_transpositionOrchestrator == null)
			{
				_transpositionOrchestrator = FindObjectOfType<TranspositionOrchestrator>(true);
			}

			switch (pageData.cameraMovement.movementType)
			{
				case FTUECameraMovement.MovementType.MOVE_TO_WORLD_POSITION:
					// Position moves take 2 seconds and hand free control back to the player when
					// they finish.
					_cameraMovementManager.MoveToTargetPosition(pageData.cameraMovement.worldPosition, 2f,
						true, () => _cameraMovementManager.RecoverFreeControl(),
						false, Ease.InOutExpo);
					break;

				case FTUECameraMovement.MovementType.MOVE_TO_POSITION2D:
					_cameraMovementManager.MoveToTargetPosition(
						Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(
							pageData.cameraMovement.position2D.x,
							pageData.cameraMovement.position2D.y),
						2f,
						true, () => _cameraMovementManager.RecoverFreeControl(),
						false,
						Ease.InOutExpo);
					break;

				case FTUECameraMovement.MovementType.MOVE_TO_ENTITY:
					Position2D entityPosition = Position2D.invalid;
					// With no entity id, the first entity whose tags include every requested tag
					// is used. No match gives an invalid position, and then the camera does not
					// move.
					if (!string.IsNullOrEmpty(pageData.cameraMovement.entityId))
					{
						entityPosition = _transpositionOrchestrator.TBEManager.GetEntityByStringId(pageData.cameraMovement.entityId)?.Position ?? Position2D.invalid;
					}
					else
					{
						entityPosition = _transpositionOrchestrator.TBEManager.GetAllEntities().Find(x => (x.Tags & pageData.cameraMovement.entityTags) == pageData.cameraMovement.entityTags)?.Position ?? Position2D.invalid;
					}

					if (entityPosition != Position2D.invalid)
					{
						_cameraMovementManager.MoveToTargetPosition(
							Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(
								entityPosition.x,
								entityPosition.y),
							1f,
							true, () => _cameraMovementManager.RecoverFreeControl(),
							false,
							Ease.InOutExpo);
					}

					break;

				default:
					break;
			}
		}


		// Shown one-based, e.g. index 0 of 3 pages reads "1/3".
		_pageCountTm.text = (index + 1) + @"/" + pageCount;

		// On the last page the label switches to close and the pulsing glow is stopped and hidden;
		// on other pages the glow pulses endlessly, unaffected by the time scale.
		if (index == pageCount - 1)
		{
			_nextPageButtonTm.text = Singleton<LocUtility>.Instance.GetLocStringText(CLOSE_BUTTON);
			if (_pageIndexNextGlowTween.IsActive())
			{
				_pageIndexNextGlowTween.Kill();
			}

			Color nextGlowColor = _pageIndexNextGlow.color;
			nextGlowColor.a = 0f;
			_pageIndexNextGlow.color = nextGlowColor;
		}
		else
		{
			_nextPageButtonTm.text = Singleton<LocUtility>.Instance.GetLocStringText(NEXT_BUTTON);
			if (_pageIndexNextGlowTween.IsActive())
			{
				_pageIndexNextGlowTween.Kill();
			}

			_pageIndexNextGlowTween = _pageIndexNextGlow
				.DOFade(1f, 1f)
				.SetLoops(-1, LoopType.Yoyo)
				.SetUpdate(true);
		}

		// The previous page is unreachable when it was an objective page, so a completed objective
		// cannot be replayed by stepping back.
		if (index > 0)
			_prevPageButton.interactable =
				string.IsNullOrEmpty(_currentTooltipData.tooltipPages[index - 1].tooltipConstraintText);
		else
			_prevPageButton.interactable = false;

		// Objective pages hide navigation and the close button, so only the registered closure
		// event can advance them, through NextPageButton.
		if (!string.IsNullOrEmpty(pageData.tooltipConstraintText))
		{
			_pageObjectivesText.text = Singleton<LocUtility>.Instance.GetLocStringTextWithInput(pageData.tooltipConstraintText);
			_pageObjectivesObject.SetActive(true);
			_pageIndexControllerObject.SetActive(false);
			_closeButton.gameObject.SetActive(false);

			if (pageData.closureEvent != null)
			{
				// Multi-step objectives show a counter, e.g. a required count of 3 appends "
				// (0/3)"; UpdateObjectiveCount refreshes it later.
				if (pageData.closureEvent.ValidationRequiredCount > 1)
				{
					_pageObjectivesText.text += " (0/" + pageData.closureEvent.ValidationRequiredCount + ")";
				}

				Singleton<FTUEActionManager>.Instance.SetCurrentAction(
					string.IsNullOrEmpty(pageData.inputConstraint.ID) ? null : pageData.inputConstraint,
					pageData.closureEvent, NextPageButton);
			}
		}
		else
		{
			// Plain pages can still advance on a closure event, but only when it has an ID, and no
			// input constraint is set.
			if (pageData.closureEvent != null && !string.IsNullOrEmpty(pageData.closureEvent.ID))
			{
				Singleton<FTUEActionManager>.Instance.SetCurrentAction(null,
					pageData.closureEvent, NextPageButton);
			}

			_pageIndexControllerObject.SetActive(true);
			// The close button appears only on the last page.
			_closeButton.gameObject.SetActive(index == pageCount - 1);
			_pageObjectivesObject.SetActive(false);
		}

		// Turns the text off and back on at the end of the frame.
		Singleton<CoroutineManager>.Instance.CallCoroutine(BlinkTextForSizeUpdate());
	}

	/// <summary>
	/// Needs an active tooltip whose current page has a closure event. The text is rebuilt from the
	/// loc string each time so the counter is replaced rather than appended twice, e.g. count 2 of
	/// 3 gives " (2/3)".
	/// </summary>
	public void UpdateObjectiveCount(int count)
	{
		FTUETooltipPageData tooltipPage = _currentTooltipData.tooltipPages[_currentTooltipIndex];
		_pageObjectivesText.text =
			Singleton<LocUtility>.Instance.GetLocStringTextWithInput(tooltipPage.tooltipConstraintText);

		if (tooltipPage.closureEvent.ValidationRequiredCount > 1)
		{
			_pageObjectivesText.text += " (" + count + "/" + tooltipPage.closureEvent.ValidationRequiredCount + ")";
		}
	}


	private IEnumerator BlinkTextForSizeUpdate()
	{
		_textTm.gameObject.SetActive(false);
		yield return new WaitForEndOfFrame();
		_textTm.gameObject.SetActive(true);
	}


	private void TryReleaseTooltipLock()
	{
		// Releases only the tooltip lock; the page lock is left to TryReleasePageLock.
		if (_cachedTooltipInputLockId != -1)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_cachedTooltipInputLockId);
			_cachedTooltipInputLockId = -1;
		}

		if (_cachedPageInputLockId != -1)
		{
			_screenFaderCg.blocksRaycasts = false;
		}
	}

	private void TryReleasePageLock()
	{
		if (_cachedPageInputLockId != -1)
		{
			Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_cachedPageInputLockId);
			_cachedPageInputLockId = -1;
		}

		// Raycast blocking is switched off only once no tooltip lock remains, so a blocking
		// tooltip keeps the fader catching clicks across page changes.
		if (_cachedTooltipInputLockId == -1)
		{
			_screenFaderCg.blocksRaycasts = false;
		}
	}

	public void OnHighlightMaskPointerEnter()
	{
		WLog.Log(Vector2.Distance(_mousePositionOnEnablingMask, InputManager.CursorScreenPosition));
		// The highlight hides once the cursor has travelled more than the configured distance from
		// where it sat when the mask finished growing; OnHighlightMaskPointerMove applies the same
		// test.
		if (Vector2.Distance(_mousePositionOnEnablingMask, InputManager.CursorScreenPosition) >
		    _ftueSo.mouseMoveDeltaForHighlightMask)
		{
			HideHighlight();
		}
	}

	public void OnHighlightMaskPointerMove()
	{
		WLog.Log(Vector2.Distance(_mousePositionOnEnablingMask, InputManager.CursorScreenPosition));
		if (Vector2.Distance(_mousePositionOnEnablingMask, InputManager.CursorScreenPosition) >
		    _ftueSo.mouseMoveDeltaForHighlightMask)
		{
			HideHighlight();
		}
	}

	public void CompleteObjective()
	{
		// Any running checkmark sequence is broken first so a fade-out from an earlier objective
		// does not hide the new checkmark.
		if (_objectiveCheckmarkRoutine != null)
		{
			Singleton<CoroutineManager>.Instance.BreakCoroutine(_objectiveCheckmarkRoutine);
		}
		_objectiveCheckmarkRoutine = Singleton<CoroutineManager>.Instance.CallCoroutine(CompleteObjectiveRoutine());
	}

	private IEnumerator CompleteObjectiveRoutine()
	{
		_audioManager.PlaySound(AudioManager.SFXType.menuSFX, "FTUE bjective complete");
		Mitevel.Utility.Utility.TryKillTween(_objectiveCheckmarkFadeTween);
		_objectiveCheckmark.alpha = 0f;
		_objectiveCheckmarkFadeTween = _objectiveCheckmark.DOFade(1f, _objectiveCheckMarkFadeInDur).SetUpdate(true);
		// Uses real time, like the unscaled fades, so the checkmark still completes while time is
		// stopped.
		yield return new WaitForSecondsRealtime(_objectiveCheckMarkStayDur);
		_objectiveCheckmarkFadeTween = _objectiveCheckmark.DOFade(0f, _objectiveCheckMarkFadeOutDur).SetUpdate(true);
	}
	
	
	/// <summary>
	/// Fades the fader out and collapses the mask immediately.
	/// </summary>
	private void HideHighlight()
	{
		if (_screenFaderCg.alpha != 0)
			_screenFaderCg.DOFade(0f, _ftueSo.screenFaderFadeOutDuration);

		_screenFaderMaskRt.sizeDelta = Vector2.zero;
		_faderHighlight.alpha = 0f;
		_screenFaderMaskImage.enabled = false;
		_screenFaderMaskHoverImage.enabled = false;

		// Input is released on hover only when both the tooltip blocks all input and the current
		// page opts in; otherwise the locks stay held.
		if (_currentTooltipData != null && _currentTooltipData.blocksAllInput && _currentTooltipData.tooltipPages[_currentTooltipIndex].releaseInputBlockOnMaskHover)
		{
			TryReleaseTooltipLock();
			TryReleasePageLock();
		}
	}
}

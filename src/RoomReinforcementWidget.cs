/*
 * Shows the queue of upcoming room reinforcements as a row of portraits, with a turn counter and a
 * clear label once the queue is empty. UpdateRoom rebuilds the whole row from the reinforcement
 * manager. UpdatePortraits runs a coroutine that removes the leftmost portraits and slides the
 * rest into place. Both use one spacing rule: the first reinforcementRate entries are full size,
 * later ones are minimized, and each gap depends on the previous portrait's size. Initialize must
 * run before any update, because it resolves the child transforms the other methods use.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using static Mitevel.Transposition.TranspositionActor;

public class RoomReinforcementWidget : Widget
{
	/// <summary>
	/// The x of the first slot; each later slot is placed relative to the one before it using the
	/// spacing constants below.
	/// </summary>
	private const float PORTRAIT_ZERO_X_POS = -44.2f;
	private const float HIGHLIGHTED_TO_HIGHLIGHTED_SPACE = 45;
	private const float HIGHLIGHTED_TO_MINIMIZED_SPACE = 32f;
	private const float MINIMIZED_TO_MINIMIZED_SPACE = 30f;
	private RoomReinforcementManager _reinforcementManager;
	private TextMeshProUGUI _turnTm;
	private RectTransform _portraitBackgroundTrapezoid;

	private CanvasGroup _cg;
	private CanvasGroup _reinforcementsCg;
	private CanvasGroup _clearCg;

	private List<ReinforcementPortrait> _portraits;
	private int _activePortraitCount;

	/// <summary>
	/// Set while an update routine lays out portraits; later routines wait on it so two layouts
	/// never interleave.
	/// </summary>
	private bool _isAlreadyRunningUpdate;

	/// <summary>
	/// Update routines keyed by an increasing id, kept so KillActiveRoutines can stop them.
	/// </summary>
	private Dictionary<int, IEnumerator> _activeUpdateRoutines = new();
	private int _currentRoutineId;
	private bool _areEntitiesAssigned;

	public RoomReinforcementWidget(RoomReinforcementManager reinforcementManager)
	{
		_reinforcementManager = reinforcementManager;
	}

	public override void Initialize(RectTransform graphicTransform)
	{
		this.graphicTransform = graphicTransform;
		_turnTm = graphicTransform.Find("Title area/Turn text").GetComponent<TextMeshProUGUI>();
		_portraitBackgroundTrapezoid = graphicTransform.Find("Portrait background trapezoid").GetComponent<RectTransform>();
		_reinforcementsCg = graphicTransform.Find("Title area").GetComponent<CanvasGroup>();
		_clearCg = graphicTransform.Find("Clear").GetComponent<CanvasGroup>();
		_cg = graphicTransform.GetComponent<CanvasGroup>();
		InitializePortraits();
	}

	/// <summary>
	/// Sibling order of the "Portraits" children becomes the left-to-right slot order both layout
	/// methods use.
	/// </summary>
	private void InitializePortraits()
	{
		_portraits = new();
        var portraitParent = graphicTransform.Find("Portraits");
        for (int i = 0; i < portraitParent.childCount; i++)
        {
	        ReinforcementPortrait portrait = new(portraitParent.GetChild(i).GetComponent<RectTransform>());
            _portraits.Add(portrait);
        }
	}

    /// <summary>
    /// Every portrait is disabled first so slots past the current reinforcement count stay hidden,
    /// then reinforcement i goes to portrait i. This needs at least as many portrait children as
    /// reinforcements. With reinforcementRate 2 and three reinforcements, slot 0 sits full size at
    /// -44.2 and slot 1 full size at -44.2 + 45 = 0.8. Slot 2 has count 2 &gt;= 2, so it is
    /// minimized at 0.8 + 32 = 32.8.
    /// </summary>
    public void UpdateRoom()
    {
        foreach (var item in _portraits)
        {
            item.Disable();
        }

        var count = 0;
        ReinforcementPortrait previousPortrait = null;
        _activePortraitCount = 0;
        for (int i = 0; i < _reinforcementManager.currentRoomReinforcements.Count; i++)
        {
            // A rate of -1 means no entry is ever minimized.
            var modByCount = _reinforcementManager.reinforcementRate == -1 ? false : count >= _reinforcementManager.reinforcementRate;
            var currentPortrait = _portraits[i];
            float xPos = previousPortrait == null ? PORTRAIT_ZERO_X_POS : previousPortrait.currentXPos;
            if (previousPortrait != null)
            {
                // Once count reaches the rate it stays there, so a full-size portrait never
                // follows a minimized one and the last branch only logs.
                if (!previousPortrait.isMinimized && !modByCount)
                    xPos += HIGHLIGHTED_TO_HIGHLIGHTED_SPACE;
                else if (!previousPortrait.isMinimized && modByCount)
                    xPos += HIGHLIGHTED_TO_MINIMIZED_SPACE;
                else if (previousPortrait.isMinimized && modByCount)
                    xPos += MINIMIZED_TO_MINIMIZED_SPACE;
                else
                {
                    WLog.LogError("Presumably trying to do minimized to highlighted reinforcement portrait positioning, what's happening?", WLog.LogLevel.fundamental);
                }
            }
            // Placement here is instant; the recorded xPos and size are what the next iteration
            // reads through previousPortrait.
            currentPortrait.SwapReferenceEntity(_reinforcementManager.currentRoomReinforcements[i], xPos, modByCount);
            previousPortrait = currentPortrait;
            count++;
            _activePortraitCount++;
        }

        ToggleCleared(_activePortraitCount == 0);
        UpdateTurns();
    }

    public void UpdateTurns()
    {
        _turnTm.text = _reinforcementManager.currentReinforcementFrequency.ToString();
    }

    public void UpdatePortraits(int removedCount)
    {
	    WLog.Log("Updating reinforcement portraits", WLog.LogLevel.fundamental);
		int id = _currentRoutineId++;
        var coroutine = CoroutineManager.Instance.CallCoroutine(UpdatePortraitsRoutine(id, removedCount));
        _activeUpdateRoutines.Add(id, coroutine);
    }

    private IEnumerator UpdatePortraitsRoutine(int id, int removedCount)
    {
        // The routine has no later yield, so once it passes this wait it completes the whole
        // layout in the same step.
        yield return new WaitUntil(() => { return !_isAlreadyRunningUpdate; });
        _isAlreadyRunningUpdate = true;
        if (removedCount == 0)
        {
            _isAlreadyRunningUpdate = false;
            yield break;
        }

        var removalCount = 0;
        ReinforcementPortrait previousPortrait = null;
        var count = 0;
        // The first removedCount enabled portraits, the leftmost ones, are hidden. The survivors
        // are re-laid out from PORTRAIT_ZERO_X_POS with count restarting at 0, so a minimized
        // portrait that moves into the first reinforcementRate slots grows back to full size.
        for (int i = 0; i < _portraits.Count; i++)
        {
            var p = _portraits[i];
            if (!p.enabled)
                continue;
            if (removalCount < removedCount)
            {
                p.Disable();
                removalCount++;
                _activePortraitCount--;
            }
            else
            {
                var modByCount = _reinforcementManager.reinforcementRate == -1 ? false : count >= _reinforcementManager.reinforcementRate;
                float xPos = previousPortrait == null ? PORTRAIT_ZERO_X_POS : previousPortrait.currentXPos;
                WLog.Log("Initial xpos = " + xPos, WLog.LogLevel.fundamental);
                if (previousPortrait != null)
                {
	                if (!previousPortrait.isMinimized && !modByCount)
	                {
		                xPos += HIGHLIGHTED_TO_HIGHLIGHTED_SPACE;
		                WLog.Log("HIGHLIGHTED_TO_HIGHLIGHTED_SPACE xpos = " + xPos, WLog.LogLevel.fundamental);
	                }
	                else if (!previousPortrait.isMinimized && modByCount) {
		                xPos += HIGHLIGHTED_TO_MINIMIZED_SPACE;
		                WLog.Log("HIGHLIGHTED_TO_MINIMIZED_SPACE xpos = " + xPos, WLog.LogLevel.fundamental);
	                }
	                else if (previousPortrait.isMinimized && modByCount) {
		                xPos += MINIMIZED_TO_MINIMIZED_SPACE;
		                WLog.Log("MINIMIZED_TO_MINIMIZED_SPACE xpos = " + xPos, WLog.LogLevel.fundamental);
	                }
	                else
	                {
		                WLog.LogError("Presumably trying to do minimized to highlighted reinforcement portrait positioning, what's happening?", WLog.LogLevel.fundamental);
	                }
                }
                WLog.Log("About to shift protrait " + i + " to " + xPos, WLog.LogLevel.fundamental);
                // Unlike SwapReferenceEntity this animates. It records the target xPos and size at
                // once, unless the portrait is already within 0.1 of xPos, so the next spacing
                // uses the target layout rather than the mid-animation position.
                p.Shift(xPos, modByCount);
                previousPortrait = p;
                count++;
            }
        }
        ToggleCleared(_activePortraitCount == 0);
        _activeUpdateRoutines.Remove(id);
        _isAlreadyRunningUpdate = false;
    }

    /// <summary>
    /// Clearing the busy flag keeps later UpdatePortraits calls from waiting forever.
    /// </summary>
    public void KillActiveRoutines()
    {
        foreach (var keyPair in _activeUpdateRoutines.Keys)
        {
            CoroutineManager.Instance.BreakCoroutine(_activeUpdateRoutines[keyPair]);
        }
        _activeUpdateRoutines.Clear();
        _isAlreadyRunningUpdate = false;
    }

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }

    /// <summary>
    /// Fading in starts from alpha 0 before activation so the widget never shows at a stale alpha;
    /// fading out deactivates only after the one-second fade.
    /// </summary>
    public void ToggleWithFade(bool isOn)
    {
        if (isOn)
        {
	        _cg.alpha = 0f;
	        ToggleDisplay(true);
	        _cg.DOFade(1f, 1f);
        }
        else
        {
	        _cg.DOFade(0f, 1f).OnComplete(() =>
	        {
		        ToggleDisplay(false);
	        });
        }
    }

    /// <summary>
    /// Not cleared shows the title and hides the clear label instantly; cleared fades the title out
    /// over 1s while the clear label fades in over 0.5s with a scale punch.
    /// </summary>
    void ToggleCleared(bool cleared)
    {
	    if (!cleared)
	    {
		    _reinforcementsCg.alpha = 1f;
		    _clearCg.alpha = 0f;
	    }
	    else
	    {
		    _reinforcementsCg.DOFade(0f, 1f);
		    _clearCg.DOFade(1f, .5f);
		    _clearCg.transform.DOPunchScale(new (.2f, .2f), .3f, 10);
	    }
    }

	/// <summary>
	/// One portrait slot plus the enabled, isMinimized and currentXPos state the widget reads when
	/// placing the next slot. Full-size portraits use 0.75 scale, full alpha and y -27.8; minimized
	/// ones use 0.5 scale, 0.5 alpha and y -21.09.
	/// </summary>
	private class ReinforcementPortrait
	{
		public readonly Vector2 ANIMATION_VECTOR = new Vector2(3f, 0f);
		public readonly Vector3 HIGHLIGHT_BATCH_SCALE = new Vector3(0.75f, 0.75f, 1f);
		public readonly Vector3 MINIMIZED_BATCH_SCALE = new Vector3(0.5f, 0.5f, 1f);
		public const float SHIFT_TIME = .4f;
		public const float DESTRUCTION_FADEOUT_TIME = .4f;
		public const float HIGHLIGHT_BATCH_Y = -27.8f;
		public const float MINIMIZED_BATCH_Y = -21.09f;
		public const float MINIMIZED_BATCH_ALPHA = .5f;

		public RectTransform rectTransform;
		private Image _portrait;
		private CanvasGroup _cg;

		public bool enabled = false;
		public bool isMinimized = false;
		public float currentXPos;

		public ReinforcementPortrait(RectTransform rectTransform)
		{
			this.rectTransform = rectTransform;
			_cg = rectTransform.GetComponent<CanvasGroup>();
			_portrait = rectTransform.Find("Mask/Portrait").GetComponent<Image>();
			enabled = false;
		}

		/// <summary>
		/// A null entity only hides the slot.
		/// </summary>
		public void SwapReferenceEntity(TranspositionEntity newRefEntity, float xPos, bool minimized)
		{
			if (newRefEntity == null)
			{
				Disable();
				return;
			}
			_portrait.sprite = newRefEntity.GraphicsComponent.PortraitSprite;
			rectTransform.gameObject.SetActive(true);
			enabled = true;
			currentXPos = xPos;
			SetMinimized(minimized);
			_cg.alpha = minimized ? MINIMIZED_BATCH_ALPHA : 1f;
			rectTransform.anchoredPosition = new(xPos, minimized ? MINIMIZED_BATCH_Y : HIGHLIGHT_BATCH_Y);
		}

		/// <summary>
		/// The portrait fades out over half of SHIFT_TIME, and CompleteShift then finishes the
		/// move.
		/// </summary>
		public void Shift(float xPos, bool minimized)
		{
			if (Mathf.Abs(rectTransform.anchoredPosition.x - xPos) <= .1f)
				return;
			currentXPos = xPos;
			isMinimized = minimized;
			bool headedRight = xPos > rectTransform.anchoredPosition.x;
			_cg.DOFade(0f, SHIFT_TIME / 2f).OnComplete(() => { CompleteShift(xPos, headedRight, minimized); });
		}

		/// <summary>
		/// The portrait reappears 3 units short of its target on the side it came from. It then
		/// slides in linearly over the other half of SHIFT_TIME while fading to its size's alpha;
		/// moving right to 0.8 it starts at -2.2.
		/// </summary>
		void CompleteShift(float xPos, bool headedRight, bool minimized)
		{
			SetMinimized(minimized);
			var newPos = new Vector2(xPos, minimized ? MINIMIZED_BATCH_Y : HIGHLIGHT_BATCH_Y);
			if (headedRight)
				rectTransform.anchoredPosition = newPos - ANIMATION_VECTOR;
			else
				rectTransform.anchoredPosition = newPos + ANIMATION_VECTOR;
			rectTransform.DOAnchorPos(newPos, SHIFT_TIME / 2f).SetEase(Ease.Linear);
			_cg.DOFade(minimized ? MINIMIZED_BATCH_ALPHA : 1f, SHIFT_TIME / 2f);
		}

		public void SpawnPortrait()
		{
			_cg.DOFade(0f, DESTRUCTION_FADEOUT_TIME).OnComplete(() => { Disable(); });
		}

		/// <summary>
		/// UpdatePortraitsRoutine skips slots by enabled, so the flag must change together with the
		/// GameObject's active state.
		/// </summary>
		public void Disable()
		{
			rectTransform.gameObject.SetActive(false);
			enabled = false;
		}

		public void SetMinimized(bool minimized)
		{
			if (minimized)
			{
				rectTransform.localScale = MINIMIZED_BATCH_SCALE;
			}
			else
			{
				rectTransform.localScale = HIGHLIGHT_BATCH_SCALE;
			}
			isMinimized = minimized;
		}
	}
}

/*
 * Shows an entity's dialogue in a widget above it and types each line in turn. Display cancels any
 * run in progress, then starts DisplayRoutine through the coroutine manager. The routine fades the
 * background in, waits the pre-text delay, shows each localized line for its duration, and fades
 * out. The fade-out's completion runs Disable, which hides the widget and then invokes the
 * caller's callback. CancelCurrent clears the shared routine and tween handles, so Hide or a new
 * Display stops the old run without calling its callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Febucci.UI;
using TMPro;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

public class TranspositionDialogueWidget : EntityBoundWidget
{
    private const float FADE_IN_TIME = 0.5f;
    private const float FADE_OUT_TIME = 0.2f;

    private UIGraphicsScriptableObject _uiGraphicsSo;
    private UIManager _uiManager;
    private CanvasGroup _background;
    private TextAnimatorPlayer _textAnim;
    private TextMeshProUGUI _text;
    private Tween _tweenInProgress;
    private IEnumerator routine;

    public TranspositionDialogueWidget(TranspositionEntity entity, IsometricTransform entityTransform, UIGraphicsScriptableObject uiGraphicsSo, UIManager uiManager)
    {
        Type = "Dialogue widget";
        this.entity = entity;
        this.entityTransform = entityTransform;
        _uiGraphicsSo = uiGraphicsSo;
        _uiManager = uiManager;
    }

    /// <summary>
    /// Must run before Display or Hide, because it finds the Background and Text children that
    /// those methods use; it leaves the widget hidden.
    /// </summary>
    public override void Initialize(RectTransform graphicTransform)
    {
        DISPLAY_OFFSET = _uiGraphicsSo.dialogueWidgetOffset;

        this.graphicTransform = graphicTransform;
        _background = graphicTransform.Find("Background").GetComponent<CanvasGroup>();
        _text = _background.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        _textAnim = _text.GetComponent<TextAnimatorPlayer>();

        UpdatePosition();
        ToggleDisplay(false);
    }

    public void Display(TranspositionDialogue dialogue, Action callback)
    {
        if (routine != null) CancelCurrent();
        // The player's entity gets its own offset, and every other entity uses the standard
        // dialogue offset.
        DISPLAY_OFFSET = entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid() ? _uiGraphicsSo.eirisDialogueWidgetOffset : 
        _uiGraphicsSo.dialogueWidgetOffset;
        _text.text = "";
        // Starting from zero alpha makes the fade-in begin from invisible, even when an earlier
        // dialogue was cut off partway through a fade.
        _background.alpha = 0f;
        routine = Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayRoutine(dialogue.textLines, dialogue.preTextDelay, callback));
    }

    public void Hide()
    {
        CancelCurrent();
        ToggleDisplay(false);
    }

    private IEnumerator DisplayRoutine(List<TranspositionDialogueText> textLines, float preTextDelay, Action callback)
    {
        _uiManager.ToggleEntityWidgetCg(entity, EntityWidgetContainer.EntityActivity.dialogue, true);
        ToggleDisplay(true);
        var stepComplete = false;

        // Waits on the tween's completion flag instead of a fixed time, so the lines start only
        // after the 0.5 second fade-in ends.
        _tweenInProgress = _background.DOFade(1f, FADE_IN_TIME).OnComplete(() => stepComplete = true);
        yield return new WaitUntil(() => stepComplete);
        
        if (preTextDelay > 0f) yield return new WaitForSeconds(preTextDelay);

        foreach (var text in textLines)
        {
            _textAnim.waitForNormalChars = text.typeDelayShort;
            _textAnim.waitMiddle = text.typeDelayMedium;
            _textAnim.waitLong = text.typeDelayLong;
            // The animator gets this line's own delays before the text is shown, and the line's
            // text goes through LocUtility to get the string that is displayed.
            _textAnim.ShowText(Singleton<LocUtility>.Instance.GetLocStringText(text.text));

            // Each line stays for its duration whether or not typing has finished, then the next
            // line replaces it.
            yield return new WaitForSeconds(text.duration);
        }
        
        _tweenInProgress = _background.DOFade(0f, FADE_OUT_TIME).OnComplete(() => Disable(callback));
    }

    private void Disable(Action callback)
    {
        _uiManager.ToggleEntityWidgetCg(entity, EntityWidgetContainer.EntityActivity.dialogue, false);
        ToggleDisplay(false);
        // Clears the routine and tween handles before the callback, so a Display started inside the
        // callback keeps its own.
        CancelCurrent();
        callback?.Invoke();
    }

    protected override void UpdatePositionInternal()
    {
        DISPLAY_OFFSET = _uiGraphicsSo.dialogueWidgetOffset;
    }

    /// <summary>
    /// World position adds the entity's position, its sprite height upward, the offset and the
    /// widget's x offset, then forces z to -100. For example, position (2,3), height 1.5, offset
    /// (0,0.5) and x offset 0.2 give (2.2, 5, -100).
    /// </summary>
    public override void UpdatePosition(bool localPositionOnly = false)
    {
        if (localPositionOnly)
        {
            var offset = (Vector3)DISPLAY_OFFSET;
            graphicTransform.localPosition = new Vector3(offset.x, offset.y, -100);
            return;
        }
        var tiledPos = entityTransform.Position + Vector3.up * entity.GraphicsComponent.ConvertedSpriteHeight +
                       (Vector3) DISPLAY_OFFSET + Vector3.right * entity.GraphicsComponent.WidgetXOffset;
        graphicTransform.position = new Vector3(tiledPos.x, tiledPos.y, -100);
    }
    
    /// <summary>
    /// A fade-out killed here never completes, so the callback passed to Display is not invoked.
    /// </summary>
    private void CancelCurrent()
    {
        if (routine != null)
        {
            Singleton<CoroutineManager>.Instance.BreakCoroutine(routine);
            routine = null;
        }
        if (_tweenInProgress.IsActive())
        {
            _tweenInProgress.Kill();
            _tweenInProgress = null;
        }
    }
}

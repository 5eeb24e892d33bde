/*
 * Shows an entity's unlock condition as a floating label with an icon. Initialize finds the
 * CanvasGroup, text and icon under the graphic, positions it, fills the text, then starts a
 * fade-out. UpdateUnlockText refreshes the label with a punch-scale, Unlock and FailUnlock swap in
 * a localized result and fade, and SetEntityHighlight snaps visibility. Each change first calls
 * CancelCurrentAnimation, so only the one stored tween runs at a time.
 */
using DG.Tweening;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Variables;
using Mitevel.Utility;

public class UnlockConditionWidget : EntityBoundWidget
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private CanvasGroup _cg;
    private TextMeshProUGUI _text;
    private Image _iconImg;
    private Sprite _iconSprite;
    private Tween _tween;
    private Vector3 _baseScale;

    public UnlockConditionWidget(TranspositionEntity entity, IsometricTransform entityTransform, UIGraphicsScriptableObject uiGraphicsSo, Sprite sprite)
    {
        Type = "Unlock condition widget";

        this.entity = entity;
        this.entityTransform = entityTransform;
        _uiGraphicsSo = uiGraphicsSo;
        _iconSprite = sprite;
    }

    public override void Initialize(RectTransform graphicTransform)
    {
        DISPLAY_OFFSET = _uiGraphicsSo.unlockConditionWidgetOffset;

        this.graphicTransform = graphicTransform;
        _cg = graphicTransform.GetComponent<CanvasGroup>();
        _text = graphicTransform.GetComponentInChildren<TextMeshProUGUI>();
        _iconImg = graphicTransform.Find("Background").Find("Icon").GetComponent<Image>();
        _iconImg.sprite = _iconSprite;

        UpdatePosition(false);
        // _baseScale must be read before UpdateUnlockText, whose CancelCurrentAnimation resets the
        // scale to it and also needs _cg already set.
        _baseScale = graphicTransform.localScale;
        UpdateUnlockText();
        // Cancelling here kills the update punch just started, so the widget begins fully visible
        // at base scale and then fades out over the success fade duration.
        CancelCurrentAnimation();
        _tween = _cg.DOFade(0f, _uiGraphicsSo.unlockConditionSuccessFadeOutDuration);
    }

    public void UpdateUnlockText()
    {
        CancelCurrentAnimation();

        // With no UnlockCondition the text is left as it was, but the earlier cancel has still
        // reset scale and alpha.
        if (entity.StatusComponent.UnlockCondition is not UnlockCondition condition) return;
        
        _text.text = GetUnlockConditionText(condition);
        // OnKill puts the scale back to _baseScale whenever this punch is killed.
        _tween = graphicTransform.DOPunchScale(_uiGraphicsSo.unlockConditionUpdatePunchScaleFactor, _uiGraphicsSo.unlockConditionUpdatePunchScaleDuration)
                                 .OnKill(() => graphicTransform.localScale = _baseScale );
    }

    public void Unlock()
    {
        CancelCurrentAnimation();
        _tween = _cg.DOFade(0f, _uiGraphicsSo.unlockConditionSuccessFadeOutDuration);
        _text.text = LocUtility.Instance.GetLocStringText("unlockCondition_unlocked");
    }

    public void FailUnlock()
    {
        CancelCurrentAnimation();
        _tween = _cg.DOFade(0f, _uiGraphicsSo.unlockConditionFailureFadeOutDuration);
        _text.text = LocUtility.Instance.GetLocStringText("unlockCondition_permaLocked");
    }

    public void SetEntityHighlight(bool state)
    {
        CancelCurrentAnimation();
        _cg.alpha = state ? 1f : 0f;
    }

    /// <summary>
    /// Builds the label from the localized template keyed by the condition type's integer value, so
    /// type 3 reads "unlockConditionType_3", then fills placeholders per type; failed conditions
    /// are wrapped in &lt;s&gt; and &lt;/s&gt; rich-text strikethrough tags.
    /// </summary>
    public static string GetUnlockConditionText(UnlockCondition condition)
    {
        string str = "";
        if (condition.hasFailed) str += "<s>";
        str += LocUtility.Instance.GetLocStringText("unlockConditionType_" + ((int)condition.unlockConditionData.type).ToString());
        switch (condition.unlockConditionData.type)
        {
            case UnlockConditionData.UnlockConditionType.killXEnemiesWithSingleSkill:
                str = str.Replace("{dataX}", condition.unlockConditionData.x.ToString());
                break;
            case UnlockConditionData.UnlockConditionType.clearRoomInXTurns:
            case UnlockConditionData.UnlockConditionType.preserveXMemories:
            case UnlockConditionData.UnlockConditionType.clearRoomMovingLessThanX:
            case UnlockConditionData.UnlockConditionType.clearRoomWithoutTakingDamageXTimes:
            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPEachTurn:
            case UnlockConditionData.UnlockConditionType.useXSkillInOneTurn:
            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPInSingleTurn:
            case UnlockConditionData.UnlockConditionType.neverSpendMoreThanXAP:
            case UnlockConditionData.UnlockConditionType.endXTimesYourTurnOutOfLineOfSight:
            case UnlockConditionData.UnlockConditionType.killXEnemiesInSingleTurn:
            case UnlockConditionData.UnlockConditionType.haveEnemiesStepXTimesOnTileEffect:
                str = str.Replace("{dataX}", condition.unlockConditionData.x.ToString());
                str = str.Replace("{currentX}", condition.currentX.ToString());
                break;
            // Threshold is x percent of the player's max Hp, truncated to an int: x 25 with max Hp
            // 40 gives 10.
            case UnlockConditionData.UnlockConditionType.clearRoomWithoutTakingXPercentMaxHPDamage:
                str = str.Replace("{percentThresholdValue}", ((int)((condition.unlockConditionData.x / 100f) * PlayerEntityAccessor.Instance.GetPlayerEntity().GetAttribute("Hp").MaxValue)).ToString());
                str = str.Replace("{currentX}", condition.currentX.ToString());
                break;
        }
        if (condition.hasFailed) str += "</s>";
        return str;
    }

    private void CancelCurrentAnimation()
    {
        // Scale and alpha are forced back after the kill, however far the tween got.
        _tween.TryKillTween();
        graphicTransform.localScale = _baseScale;
        _cg.alpha = 1f;
    }

    protected override void UpdatePositionInternal()
    {
        // Reloads the offset from the graphics asset on each position update, so changes to it
        // take effect without reinitializing.
        DISPLAY_OFFSET = _uiGraphicsSo.unlockConditionWidgetOffset;
    }
}

/*
 * Base for tooltips held as plain objects rather than components. It stores the displayed object,
 * fills the widget through overridable hooks, and places it with UIUtility's auto-positioning
 * relative to an Origin RectTransform or a stored point. Each display makes the widget transparent
 * through its CanvasGroup and shows it. A coroutine run by CoroutineManager then waits one frame,
 * positions the widget again and makes it visible. Update must be called from outside; it
 * redisplays the current object when DescriptionParser's alt-info flags change.
 */
using System.Collections;
using Mitevel.Coroutines;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;
using TMPro;

public class TooltipWidget<T> where T : new()
{
    public Vector2 AutoReposeOffset { get; protected set; }
    public Vector2 CurrentScreenBorderInducedOffset { get; protected set; }
    public RectTransform RectTransform => _rectTransform;
    public UIUtility.AutoPositionParameters AutoPositionParameters => _autopositionParameters;

    public T DisplayedObject { get; protected set; }


    public bool Obfuscate { get; set; }

    protected RectTransform _rectTransform;
    protected Vector2 _hBounds;
    protected Vector2 _vBounds;
    protected bool _doesScaleWithText;
    protected float _minimumWidgetHeight;
    protected float _extraHeightPerRelevantTextLine;
    protected Canvas _ownCanvas;
    protected CanvasGroup _canvasGroup;
    protected GraphicRaycaster _graphicRaycaster;
    protected UIUtility.AutoPositionParameters _autopositionParameters;
    /// <summary>
    /// The point AutoPose anchors to when no Origin RectTransform is set; DisplayTooltip with a
    /// position stores it.
    /// </summary>
    protected Vector2 _autoPoseOriginPosition = Vector2.zero;

    /// <summary>
    /// Snapshot of the combined alt-info flags taken at construction, compared in Update to detect
    /// a change.
    /// </summary>
    bool _displayedAltInfos = DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls;

    public TooltipWidget(RectTransform rectTransform, Vector2 hBounds, Vector2 vBounds)
    {
        _hBounds = hBounds;
        _vBounds = vBounds;
        _rectTransform = rectTransform;
        _doesScaleWithText = false;
        _autopositionParameters = new UIUtility.AutoPositionParameters();
        _canvasGroup = rectTransform.GetComponent<CanvasGroup>();
    }

    /// <summary>
    /// Without bounds, both vectors are zero, which ClampPosition treats as no limit on either
    /// axis.
    /// </summary>
    public TooltipWidget(RectTransform rectTransform)
    {
        _hBounds = Vector2.zero;
        _vBounds = Vector2.zero;
        _rectTransform = rectTransform;
        _doesScaleWithText = false;
        _autopositionParameters = new UIUtility.AutoPositionParameters();
        _canvasGroup = rectTransform.GetComponent<CanvasGroup>();
    }

    public void AutoPose()
    {
        // A null parameter set disables auto-positioning entirely, leaving the widget wherever it
        // was placed.
        if (_autopositionParameters == null)
            return;

        Vector2 currentScreenBorderInducedOffset = Vector2.zero;

        // An Origin RectTransform takes priority over the stored point. Both calls return the
        // repose offset and report, through the out value, the part caused by screen borders.
        if (_autopositionParameters.Origin != null)
        {
            AutoReposeOffset = UIUtility.SetAutoPosition(_rectTransform,
                _autopositionParameters.Origin,
                _autopositionParameters.AxisGroup.HorizontalAxis,
                _autopositionParameters.AxisGroup.VerticalAxis,
                _autopositionParameters.OriginOffset,
                out currentScreenBorderInducedOffset,
                _autopositionParameters.AutoRepose,
                _autopositionParameters.ScreenOffset);
        }
        else
        {
            AutoReposeOffset = UIUtility.SetAutoPosition(_rectTransform,
                _autoPoseOriginPosition,
                _autopositionParameters.AxisGroup.HorizontalAxis,
                _autopositionParameters.AxisGroup.VerticalAxis,
                _autopositionParameters.OriginOffset,
                out currentScreenBorderInducedOffset,
                _autopositionParameters.AutoRepose,
                _autopositionParameters.ScreenOffset);
        }

        CurrentScreenBorderInducedOffset = currentScreenBorderInducedOffset;
    }

    public void DisplayTooltip(T targetObject, Vector2 position, bool isStatic)
    {
        DisplayedObject = targetObject;

        // A static tooltip keeps its current place, but the given position still becomes the
        // auto-pose origin below.
        if (!isStatic)
        {
            position = ClampPosition(position);
            _rectTransform.anchoredPosition = position;
        }

        if (_autopositionParameters != null)
        {
            // This writes into the shared parameter object, which may be one handed in by the
            // overload taking parameters, so its Origin is cleared for every holder.
            _autopositionParameters.Origin = null;
            _autoPoseOriginPosition = position;
        }

        DisplayTooltipCommon(targetObject);
    }

    public void DisplayTooltip(T targetObject)
    {
        DisplayedObject = targetObject;
        // Reuses whatever parameters and origin the last display set; Update relies on this to
        // refresh in place.
        DisplayTooltipCommon(targetObject);
    }

    public void DisplayTooltip(T targetObject, UIUtility.AutoPositionParameters autoPositionParameters)
    {
        DisplayedObject = targetObject;
        _autopositionParameters = autoPositionParameters;
        DisplayTooltipCommon(targetObject);
    }

    private Vector2 ClampPosition(Vector2 position)
    {
        // A zero bounds vector leaves that axis unclamped: with _hBounds (-400, 400), an x of 500
        // becomes 400.
        if (_hBounds != Vector2.zero)
            position.x = Mathf.Clamp(position.x, _hBounds.x, _hBounds.y);
        if (_vBounds != Vector2.zero)
            position.y = Mathf.Clamp(position.y, _vBounds.x, _vBounds.y);
        return position;
    }

    private Vector2 ReturnBoundsOffset(Vector2 position)
    {
        float x = 0;
        float y = 0;
        if (_hBounds != Vector2.zero)
        {
            if (position.x < _hBounds.x || position.x > _hBounds.y)
            {
                x = position.x < _hBounds.x ? _hBounds.x - position.x : _hBounds.y - position.x;
            }
        }
        if (_vBounds != Vector2.zero)
        {
            if (position.y < _vBounds.x || position.y > _vBounds.y)
            {
                y = position.y < _vBounds.x ? _vBounds.x - position.y : _vBounds.y - position.y;
            }
        }
        return new Vector2(x, y);
    }

    private void DisplayTooltipCommon(T targetObject)
    {
        // The widget stays transparent until the delayed AutoPose has run, so it is not seen at
        // its old place for a frame.
        if (_canvasGroup != null)
            _canvasGroup.alpha = 0;

        DisplayTooltipInternal(targetObject);
        ToggleTooltip(true);

        // This class is not a MonoBehaviour and cannot start coroutines itself, so
        // CoroutineManager runs it.
        CoroutineManager.Instance.StartCoroutine(COR_AutoPose());
    }

    protected IEnumerator COR_AutoPose()
    {
        // Waits one frame so that AutoPose reads the widget after that frame's updates to its
        // content and size.
        yield return null;

        AutoPose();

        if (_canvasGroup != null)
            _canvasGroup.alpha = 1;
    }

    public void ToggleTooltip(bool state)
    {
        if (!state)
        {
            // Hiding forgets the displayed object and lets subclasses clean up through
            // HideTooltipInternal.
            DisplayedObject = default(T);
        }
        if (!state)
            HideTooltipInternal();

        // When a dedicated Canvas is set, visibility is switched on it and on its raycaster
        // instead of on the GameObject.
        if (_ownCanvas != null)
        {
            _ownCanvas.enabled = state;
            if (_graphicRaycaster != null)
                _graphicRaycaster.enabled = state;
        }
        else
            _rectTransform.gameObject.SetActive(state);
    }

    public void TurnAutoVerticalScalingOn(float minimumWidgetHeight, float extraHeightPerRelevantTextLine)
    {
        _minimumWidgetHeight = minimumWidgetHeight;
        _extraHeightPerRelevantTextLine = extraHeightPerRelevantTextLine;
        _doesScaleWithText = true;
    }

    /// <summary>
    /// The base hook positions the widget right away; the coroutine positions it again a frame
    /// later.
    /// </summary>
    protected virtual void DisplayTooltipInternal(T item)
    {
        AutoPose();
    }

    protected virtual void HideTooltipInternal() { }

    protected void ScaleToTextSize(Text scaleDrivingTextComponent)
    {
        // Counts only explicit '\n' breaks, not wrapped lines. With a minimum of 50, 20 per line
        // and the text "a\nb\nc", the height becomes 50 + 20 × 3 = 110. The values come from
        // TurnAutoVerticalScalingOn.
        int lines = scaleDrivingTextComponent.text.Split('\n').Length;
        _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, _minimumWidgetHeight + _extraHeightPerRelevantTextLine * lines);
    }
    protected void ScaleToTextSize(TextMeshProUGUI scaleDrivingTextComponent)
    {
        int lines = scaleDrivingTextComponent.text.Split('\n').Length;
        _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, _minimumWidgetHeight + _extraHeightPerRelevantTextLine * lines);
    }

    public void Update()
    {
        Debug.Log("TooltipWidget.Update " + _displayedAltInfos + " " + (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls));
        // Refreshes only when the combined flag changes, and only while the widget is visible by
        // the same test ToggleTooltip uses to show it.
        if (_displayedAltInfos != (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls))
        {
            _displayedAltInfos = DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls;
            Debug.Log("Update Display");
            if (_ownCanvas != null ? _ownCanvas.enabled : _rectTransform.gameObject.activeSelf)
                DisplayTooltip(DisplayedObject);
        }
    }
}

/*
 * A MonoBehaviour base for tooltips. It moves a widget RectTransform within horizontal and
 * vertical bounds, then lets a subclass fill it through DisplayTooltipInternal before showing it.
 * ToggleTooltip switches this component's own GameObject, which may differ from the widget being
 * moved.
 */
using UnityEngine;

public class TooltipBase<T> : MonoBehaviour where T : new()
{
    [SerializeField] protected RectTransform _widgetRectTransform;

    protected Vector2 _hBounds;
    protected Vector2 _vBounds;

    public virtual void ToggleTooltip(bool state)
    {
        gameObject.SetActive(state);
    }

    public void DisplayTooltip(T targetObject, Vector2 position, bool isStatic)
    {
        if (!isStatic)
        {
            position = UIUtility.ClampPositionByBounds(position, _hBounds, _vBounds);
            _widgetRectTransform.anchoredPosition = position;
        }

        DisplayTooltipInternal(targetObject);
        ToggleTooltip(true);
    }

    public void DisplayTooltip(T targetObject, RectTransform targetRT, Vector2 offset)
    {
        Vector2 boundsOffset = UIUtility.ReturnBoundsOffset(targetRT.anchoredPosition, _hBounds, _vBounds);
        // The target is shifted by UIUtility's bounds offset only while its position is converted
        // into the widget's space. It is then shifted back, so it ends where it started.
        targetRT.anchoredPosition += boundsOffset;

        Vector2 targetessPosition = UIUtility.SwitchToRectTransform(targetRT, _widgetRectTransform);
        targetessPosition += offset;
        targetessPosition = UIUtility.ClampPositionByBounds(targetessPosition, _hBounds, _vBounds);

        _widgetRectTransform.anchoredPosition = targetessPosition;

        targetRT.anchoredPosition -= boundsOffset;
        DisplayTooltipInternal(targetObject);
        ToggleTooltip(true);
    }

    protected virtual void DisplayTooltipInternal(T target) { }
}

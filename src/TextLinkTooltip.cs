/*
 * Shows one shared text tooltip panel and places it with UIUtility's auto-positioning next to a
 * screen point or a RectTransform. The panel holds either a localized string looked up by key or
 * the key itself as raw text. Start builds the positioning parameters that the three Display
 * overloads read and update, so Display must not run before Start. Hide only deactivates the
 * panel.
 */
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class TextLinkTooltip : Singleton<TextLinkTooltip>
{
    [SerializeField] RectTransform _tooltipPanelRt;
    [SerializeField] TextMeshProUGUI _tooltipText;

    UIUtility.AutoPositionParameters _autoPositionParameters;

    /// <summary>
    /// Reads the panel's own active flag, so a panel under an inactive parent still counts as up.
    /// </summary>
    public bool IsUp => _tooltipPanelRt?.gameObject?.activeSelf == true;

    void Start()
    {
        _autoPositionParameters = new UIUtility.AutoPositionParameters();
        _autoPositionParameters.AutoRepose = true;
    }

    public void Display(Vector2 position, string tooltipLockey, UIUtility.AlignementAxisGroup alignement,
        bool islocKeyRawText = false)
    {
        _tooltipPanelRt.gameObject.SetActive(true);
        // With islocKeyRawText set, the key string is shown as it is; otherwise it is looked up
        // through LocUtility.
        _tooltipText.text = islocKeyRawText ? tooltipLockey : LocUtility.Instance.GetLocStringText(tooltipLockey);

        _autoPositionParameters.AxisGroup = alignement;
        // The screen point is turned into a world point through the UI camera before positioning,
        // and whatever OriginOffset is already stored is reused.
        UIUtility.SetAutoPosition(_tooltipPanelRt,
            UIUtility.GetUICamera().ScreenToWorldPoint(position),
            _autoPositionParameters.AxisGroup.HorizontalAxis,
            _autoPositionParameters.AxisGroup.VerticalAxis,
            _autoPositionParameters.OriginOffset,
            true,
            _autoPositionParameters.ScreenOffset);
    }

    public void Display(Vector2 position, string tooltipLockey, UIUtility.AlignementAxisGroup alignement,
        Vector2 offset, bool islocKeyRawText = false)
    {
        _tooltipPanelRt.gameObject.SetActive(true);
        _tooltipText.text = islocKeyRawText ? tooltipLockey : LocUtility.Instance.GetLocStringText(tooltipLockey);

        _autoPositionParameters.AxisGroup = alignement; 
        // Stored in the shared parameters, so this offset stays in effect for later calls of the
        // other two overloads.
        _autoPositionParameters.OriginOffset = offset; 

        UIUtility.SetAutoPosition(_tooltipPanelRt,
            UIUtility.GetUICamera().ScreenToWorldPoint(position),
            _autoPositionParameters.AxisGroup.HorizontalAxis,
            _autoPositionParameters.AxisGroup.VerticalAxis,
            _autoPositionParameters.OriginOffset,
            true,
            _autoPositionParameters.ScreenOffset);
    }

    public void Display(RectTransform origin, string tooltipLockey, UIUtility.AlignementAxisGroup alignement,
        bool islocKeyRawText = false)
    {
        _tooltipPanelRt.gameObject.SetActive(true);
        _tooltipText.text = islocKeyRawText ? tooltipLockey : LocUtility.Instance.GetLocStringText(tooltipLockey);

        _autoPositionParameters.AxisGroup = alignement;
        // Anchors to the RectTransform directly, with no camera conversion.
        UIUtility.SetAutoPosition(_tooltipPanelRt,
            origin,
            _autoPositionParameters.AxisGroup.HorizontalAxis,
            _autoPositionParameters.AxisGroup.VerticalAxis,
            _autoPositionParameters.OriginOffset,
            true,
            _autoPositionParameters.ScreenOffset);
    }

    public void Hide()
        => _tooltipPanelRt.gameObject.SetActive(false);
}

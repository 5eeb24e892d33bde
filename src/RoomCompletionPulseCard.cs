/*
 * One on-screen card for a pulse. The panel calls Initialize once to supply the graphics asset.
 * DisplayPulse then fills in the texts, icon and quality colors, places the card, activates it and
 * triggers its show animation. Hide deactivates it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class RoomCompletionPulseCard : MonoBehaviour
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    public RoomCompletionPulse         pulse;
    [SerializeField] private RectTransform        _rt;
    [SerializeField] private Animator             _animator;
    [SerializeField] private TextMeshProUGUI      _titleTM;
    [SerializeField] private TextMeshProUGUI      _textTM;
    [SerializeField] private TextMeshProUGUI      _qualityTextTM;
    [SerializeField] private UIUtility.GraphicGroup _graphicGroup;
    [SerializeField] private Image                          _icon;

    public void Initialize(UIGraphicsScriptableObject uiGraphicsSo)
    {
        _uiGraphicsSo = uiGraphicsSo;
    }

    public void DisplayPulse(RoomCompletionPulse pulse, float xPos)
    {
        this.pulse      = pulse;

        // Keys are built from the pulse id, so id "focus" reads neuralPulse_focus and
        // neuralPulse_focusDesc.
        _titleTM.text   = LocUtility.Instance.GetLocStringText($"neuralPulse_{pulse.id}");
        _textTM.text    = LocUtility.Instance.GetLocStringText($"neuralPulse_{pulse.id}Desc");

        _qualityTextTM.text  = LocUtility.Instance.GetLocStringText(DescriptionParser.GetQualityLocKey(pulse.quality));
        // Quality colors come from the asset stored by Initialize, so that call must come first.
        _qualityTextTM.color = _uiGraphicsSo.GetQualityColor(pulse.quality);

        _icon.sprite = pulse.icon;

        _graphicGroup.SetColor(_uiGraphicsSo.GetQualityColor(pulse.quality));

        // Only x changes; y keeps the position from the layout.
        _rt.anchoredPosition = new Vector2(xPos, _rt.anchoredPosition.y);
        _rt.gameObject.SetActive(true);
        _animator.SetTrigger("show");
    }

    public void Hide()
    {
        _rt.gameObject.SetActive(false);
    }
}

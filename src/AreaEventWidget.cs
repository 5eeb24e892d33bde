/*
 * Fills an area event panel with the event's localized name, a light-blue localized days-left line
 * and its localized description, then shows the panel; Hide only deactivates it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class AreaEventWidget : MonoBehaviour
{
    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField]
    private TextMeshProUGUI _eventName;
    [SerializeField]
    private TextMeshProUGUI _eventDesc;

    [SerializeField]
    private RectTransform _areaEventWidgetLayout;

    public void Display(AreaEvent areaEvent, int remainingDays)
    {
        // The {days} token in the label is replaced by remainingDays, and "<br>" puts that line
        // under the event name.
        _eventName.text = Singleton<LocUtility>.Instance.GetLocStringText(areaEvent.name) + "<br>" + _uiGraphicsSo.ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("label_daysLeft").Replace("{days}", remainingDays.ToString()), _uiGraphicsSo.lightBlue);
        _eventDesc.text = Singleton<LocUtility>.Instance.GetLocStringText(areaEvent.desc);
        gameObject.SetActive(true);
        // The rebuild runs after activation so the layout fits the new text within the same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_areaEventWidgetLayout);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}

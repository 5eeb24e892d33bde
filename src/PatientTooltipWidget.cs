/*
 * Shows a patient's name and estimated difficulty; unique patients get their name from
 * localization and the difficulty key comes from PatientsMenu.
 */
using TMPro;
using UnityEngine;
using Mitevel.Localization;

public class PatientTooltipWidget : TooltipWidget<Patient>
{
    private TextMeshProUGUI _name;
    private TextMeshProUGUI _difficulty;
    private PatientsMenu _patientsMenu;

    protected override void DisplayTooltipInternal(Patient item)
    {
        _name.text = item.IsUnique ? LocUtility.Instance.GetLocStringText(item) : item.Name;
        _difficulty.text = LocUtility.Instance.GetLocStringText(_patientsMenu.GetEstimatedDifficultyLocKey(item));
    }

    public PatientTooltipWidget(RectTransform rectTransform, PatientsMenu patientsMenu, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
    {
        _patientsMenu = patientsMenu;
        // Both lookups require the "Header/Name" and "Difficulty/Difficulty value" children to
        // exist.
        _name = _rectTransform.Find("Header").Find("Name").GetComponent<TextMeshProUGUI>();
        _difficulty = _rectTransform.Find("Difficulty").Find("Difficulty value").GetComponent<TextMeshProUGUI>();
        ToggleTooltip(false);
    }
}

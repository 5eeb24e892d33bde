using TMPro;
using UnityEngine;
using Mitevel.Localization;

public class PatientAffixTooltipWidget : TooltipWidget<PatientAffixData>
{
    private GameDataDatabase _gameDataDb;
    private TextMeshProUGUI _affixText;

    protected override void DisplayTooltipInternal(PatientAffixData affix)
    {
        // The patient description key is tried first, then the transposition key. An allRoomsHaveAffix
        // affix falls back to its room affix description. For any other type the previous text
        // stays.
        string locAssessmentPatientDesc = LocUtility.Instance.GetLocStringText($"patientAffixPatientDesc_{affix.Id}");
        string locAssessmentProsperoDesc = LocUtility.Instance.GetLocStringText($"patientAffixTranspoDesc_{affix.Id}");

        if (!string.IsNullOrEmpty(locAssessmentPatientDesc))
        {
            _affixText.text = LocUtility.Instance.GetLocStringText($"patientAffixPatientDesc_{affix.Id}");
        }
        else if (!string.IsNullOrEmpty(locAssessmentProsperoDesc))
        {
            _affixText.text = LocUtility.Instance.GetLocStringText($"patientAffixTranspoDesc_{affix.Id}");
        }
        else if (affix.affixType == PatientAffixData.PatientAffixType.allRoomsHaveAffix)
        {
            // For this to work, an allRoomsHaveAffix affix must store a string "affixId" that names an
            // existing room affix.
            RoomAffixData roomAffix = _gameDataDb.GetRoomAffixInstance((string)affix.GetAffixValue("affixId").value);
            _affixText.text = roomAffix.description;
        }

        if (_doesScaleWithText)
        {
            ScaleToTextSize(_affixText);
        }

        AutoPose();
    }

    public PatientAffixTooltipWidget(RectTransform rectTransform, GameDataDatabase gameDataDb, Vector2 hBounds = default, Vector2 vBounds = default) : base(rectTransform, hBounds, vBounds)
    {
        _gameDataDb = gameDataDb;
        _affixText = rectTransform.GetComponentInChildren<TextMeshProUGUI>();
        ToggleTooltip(false);
    }
}

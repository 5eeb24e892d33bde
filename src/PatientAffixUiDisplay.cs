/*
 * Wraps one affix row of the patients menu. The constructor caches the row's text and icon and
 * hooks pointer enter and exit to the menu's tooltip calls. DisplayAffix fills in the localized
 * affix name and shows the row.
 */
using DG.Tweening;
using System.ComponentModel.Design.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PatientAffixUiDisplay
{
    public RectTransform rt;

    private TextMeshProUGUI _textMesh;
    private Image _icon;

    public void DisplayAffix(PatientAffixData affix)
    {
        // The localization key is built from the affix id, so id 3 gives patientAffixName_3.
        _textMesh.text = LocUtility.Instance.GetLocStringText($"patientAffixName_{affix.Id}");
        ToggleAffix(true);
    }

    public void ToggleAffix(bool on)
    {
        rt.gameObject.SetActive(on);
    }

    public PatientAffixUiDisplay(RectTransform rt, int index, PatientsMenu patientsMenu)
    {
        this.rt = rt;
        _textMesh = this.rt.GetComponentInChildren<TextMeshProUGUI>();
        _icon = this.rt.Find("Icon").GetComponent<Image>();

        EventTrigger trigger = rt.GetComponentInChildren<EventTrigger>();

        EventTrigger.Entry entryEnter = new()
        {
            eventID = EventTriggerType.PointerEnter
        };
        // The lambda captures index, so each row asks the menu for the tooltip of its own slot
        // position.
        entryEnter.callback.AddListener((eventData) => { patientsMenu.DisplayAffixTooltip(index); });
        trigger.triggers.Add(entryEnter);

        EventTrigger.Entry entryExit = new()
        {
            eventID = EventTriggerType.PointerExit
        };
        entryExit.callback.AddListener((eventData) => { patientsMenu.HideAffixTooltip(); });
        trigger.triggers.Add(entryExit);
    }
}

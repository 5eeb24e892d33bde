/*
 * Shows and hides the panel used to edit one skill. Display copies the skill's stored name, icon
 * and awareness cost into the panel and labels the equip button by whether the skill is in use.
 * Initiliaze must run before Hide, because Hide reports back to the SkillSubMenu.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class SkillEditionPanel : MonoBehaviour
{
    [SerializeField] private RectTransform _panelRt;
    [SerializeField] private RectTransform _contentPanelRt;
    [SerializeField] private TMP_InputField _nameInputField;
    [SerializeField] private SkillIconComponent _iconComponent;
    [SerializeField] private LocalizeStringEvent _equipButtonText;

    private const string EQUIP_BUTTON = "ui_skillEquip_btn";
    private const string UNEQUIP_BUTTON = "ui_skillUnequip_btn";
    
    private SkillSubMenu _skillMenu;

    public void Initiliaze(SkillSubMenu skillMenu)
    {
        _skillMenu = skillMenu;
        
    }
    
    public void Display(SkillItem skillItem)
    {
        WLog.Log("SkillEditionPanel.Display", WLog.LogLevel.fundamental);
        _nameInputField.text = skillItem.StoredData.name;
        _iconComponent.DisplayIconFull(skillItem.StoredData.IconId, skillItem.StoredData.awarenessCost);
        // Skills in use get the unequip key and all others get the equip key.
        Singleton<LocUtility>.Instance.UpdateLocKey(_equipButtonText, skillItem.GetIsUsed() ? UNEQUIP_BUTTON : EQUIP_BUTTON, false);
        _panelRt.gameObject.SetActive(true);
    }

    public void UpdateDisplayedIcon(Sprite icon)
    {
        // Replaces only the shown icon; the name and button label stay as Display set them.
        _iconComponent.DisplayIcon(icon);
    }

    public void Hide()
    {
        _panelRt.gameObject.SetActive(false);
        _skillMenu.EditSkillHidePanelCallback();
    }
}

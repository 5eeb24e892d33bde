/*
 * Renders one row of the skill set panel: the set's name, a localized count of skills and equipped
 * skills, and its discipline cost. The cost turns error red when it exceeds the player's maximum
 * discipline. Initialize must run before SetSkillSet, since it stores the skill menu and captures
 * the name text's original color. The row for the active inventory is highlighted and has no
 * delete button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;
using Mitevel.Patterns;

public class SkillSetPanelItem : MonoBehaviour
{
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private TextMeshProUGUI _skillSetNameText;
    [SerializeField] private TextMeshProUGUI _skillSetSkillNumberText;
    [SerializeField] private TextMeshProUGUI _skillSetDisciplineCostText;
    [SerializeField] private Button _skillSetDeleteButton;
    [SerializeField] private Image _selectedBackgroundImg;
    /// <summary>
    /// Captured once in Initialize so rows that stop being selected can switch back from black.
    /// </summary>
    private Color _baseSkillSetNameColor;
    private SkillSubMenu _skillMenu;
    public SkillInventoryState AssignedSkillSet { get; private set; }

    public void Initialize(SkillSubMenu skillMenu)
    {
        _skillMenu = skillMenu;
        _baseSkillSetNameColor = _skillSetNameText.color;
    }

    public void SetSkillSet(SkillInventoryState skillSet)
    {
        AssignedSkillSet = skillSet;
        _skillSetNameText.text = skillSet.skillsetId;
        // A null item list counts as zero skills.
        var skillCount = skillSet.ItemList?.Count ?? 0;
        var equippedCount = 0;
        // Only non-empty ids count: ["a", "", null, "b"] gives 2.
        foreach (string equippedId in skillSet.equippedSkillItemIds)
        {
            if (!string.IsNullOrEmpty(equippedId))
                equippedCount++;
        }
        // Fills the {skillCount} and {equippedCount} placeholders in the localized template.
        _skillSetSkillNumberText.text = Singleton<LocUtility>.Instance.GetLocStringText("skillset_skillCount")
            .Replace("{skillCount}", skillCount.ToString())
            .Replace("{equippedCount}", equippedCount.ToString());
        var skillSetDiscipline = _skillMenu.GetSkillSetDiscipline(skillSet);
        // A cost equal to the maximum still counts as affordable and stays white.
        var skillSetColor = _skillMenu.GetPlayerMaxDiscipline() >= skillSetDiscipline ? Color.white : _uiGraphicsSo.errorRed;
        _skillSetDisciplineCostText.text = _uiGraphicsSo.ColoredText(_skillMenu.GetSkillSetDiscipline(skillSet).ToString(), skillSetColor);
        // The active set is identified by reference, not by name.
        if (_skillMenu.GameState.characterState.skillInventory == skillSet)
        {
            _skillSetDeleteButton.gameObject.SetActive(false);
            _selectedBackgroundImg.enabled = true;
            _skillSetNameText.color = Color.black;
        }
        else
        {
            _skillSetDeleteButton.gameObject.SetActive(true);
            _selectedBackgroundImg.enabled = false;
            _skillSetNameText.color = _baseSkillSetNameColor;
        }
    }
}

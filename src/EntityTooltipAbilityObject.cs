/*
 * Fills one tooltip row with either a skill, a passive effect or a numbered tip, and can expand a
 * details panel under it. Each Display method writes the shared name, description and icon
 * widgets, activates the row and sets displayed, and Hide undoes both. DisplayDetails sizes the
 * panel from the description text already written, so a Display method must run first. The panel
 * is the parent object of the description text, so toggling that parent shows or hides the whole
 * panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Mitevel.Transposition;
using Mitevel.Utility;

public class EntityTooltipAbilityObject : MonoBehaviour
{
	public Skill DisplayedSkill { get; private set; }
	public Effect DisplayedEffect { get; private set; }

	[SerializeField]private Image _icon;
	[SerializeField]private Gradient2 _gradient;
	[SerializeField]private GameObject _resourcesGo;
	[SerializeField]private TextMeshProUGUI _displayedSkillAPText;
    [SerializeField]private TextMeshProUGUI _displayedSkillCDText;
    [SerializeField]private TextMeshProUGUI _displayedSkillDelayText;
    [SerializeField]private Image _displayedSkillDelayImage;
    [SerializeField]private TextMeshProUGUI _displayedSkillNameText;
    [SerializeField]private TextMeshProUGUI _displayedSkillDescriptionText;
    [SerializeField]private RectTransform _detailsValueBackgroundRt;
    
    /// <summary>
    /// Width per visible character that DisplayDetails uses when it sizes the details background.
    /// </summary>
    public float characterLength;

    public bool displayed;
    public void Display(Skill skill, Sprite icon, Color iconColor, bool gradientEnabled, bool isOnDeath)
    {
        DisplayedSkill = skill;
	    // For on-death abilities the cost and cooldown block is hidden and the title is fixed
	    // text. The description still comes from the skill, so skill must not be null here either.
	    if (isOnDeath)
	    {
		    _resourcesGo.SetActive(false);
		    _displayedSkillNameText.text = "On death";

	    }
	    else
	    {
		    _resourcesGo.SetActive(true);
		    // A skill that spends all instants shows a dash instead of a cost. A cooldown of 99 or
		    // more shows as infinite: 99 gives "∞" and 3 gives "3".
		    _displayedSkillAPText.text = skill.DoesSpendAllInstants ? "-" : skill.InstantCost.ToString();
            _displayedSkillCDText.text = skill.Cooldown >= 99 ? "∞" : skill.Cooldown.ToString();
            // The delay label and its icon are shown only for a positive casting delay, and the
            // text is left untouched while they are hidden.
            _displayedSkillDelayText.gameObject.SetActive(skill.CastingDelay > 0);
            _displayedSkillDelayImage.gameObject.SetActive(skill.CastingDelay > 0);
            if (skill.CastingDelay > 0)
                _displayedSkillDelayText.text = skill.CastingDelay.ToString();
            _displayedSkillNameText.text = skill.Name;
	    }
	    
        // Colors are reset to white because DisplayPassiveEffect and DisplayTip recolor these same
        // texts when the row is reused.
        _displayedSkillNameText.color = Color.white;
        _displayedSkillDescriptionText.text = DisplayedSkill.Description;
        _displayedSkillDescriptionText.color = Color.white;
        _icon.sprite = icon;
        _icon.color = iconColor;
        _gradient.enabled = gradientEnabled;
		
        gameObject.SetActive(true);
        displayed = true;
    }
    
    public void DisplayPassiveEffect(Effect passiveEffect, Sprite icon,Color titleColor, bool gradientEnabled)
    {
	    DisplayedEffect = passiveEffect;
	    _resourcesGo.SetActive(false);
	    // Name and description are localization lookups keyed by fixed prefixes plus the effect's
	    // method name.
	    _displayedSkillNameText.text = LocUtility.Instance.GetLocStringText("effectName_" + passiveEffect.MethodName); 
	    _displayedSkillNameText.color = titleColor;
	    _displayedSkillDescriptionText.text = LocUtility.Instance.GetLocStringText("effectDesc_" + passiveEffect.MethodName);
	    _displayedSkillDescriptionText.color = Color.white;
	    _icon.sprite = icon;
	    _gradient.enabled = gradientEnabled;
		
	    gameObject.SetActive(true);
	    displayed = true;
    }
    
    public void DisplayTip(string tipLocKey, Sprite icon, Color titleColor, Color textColor, int tipNumber, bool gradientEnabled)
    {
	    _resourcesGo.SetActive(false);
	    _displayedSkillNameText.text = LocUtility.Instance.GetLocStringText("transposerLog_Tip") + " " + tipNumber;
	    _displayedSkillNameText.color = titleColor;
	    _displayedSkillDescriptionText.text = LocUtility.Instance.GetLocStringText(tipLocKey);
	    _displayedSkillDescriptionText.color = textColor;
	    
	    _icon.sprite = icon;
	    _icon.color = Color.white;
	    _gradient.enabled = gradientEnabled;
		
	    gameObject.SetActive(true);
	    displayed = true;
    }

	public void DisplayDetails()
	{
		// Width is 20 plus characterLength per character of the GridUtility.NoHtml result, and
		// never below 240. With characterLength 8, 30 characters give 260, and 10 characters give
		// 100, which is raised to 240.
		float desiredSize = Mathf.Max(20f + characterLength * GridUtility.NoHtml(_displayedSkillDescriptionText.text).Length, 240f);
		_detailsValueBackgroundRt.sizeDelta = new Vector2(desiredSize, _detailsValueBackgroundRt.sizeDelta.y);
		_detailsValueBackgroundRt.anchoredPosition = new Vector2(0, _detailsValueBackgroundRt.anchoredPosition.y);
		_displayedSkillDescriptionText.transform.parent.gameObject.SetActive(true);
	}

	public void HideDetails()
	{
		_displayedSkillDescriptionText.transform.parent.gameObject.SetActive(false);
	}
	
	public void Hide()
	{
		gameObject.SetActive(false);
		_displayedSkillDescriptionText.transform.parent.gameObject.SetActive(false);
		displayed = false;
	}
}

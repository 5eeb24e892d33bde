/*
 * Renders one row of the skill list in one of three modes: a skill, a passive effect or a tip.
 * Each mode rewrites the name, description, icon and diamond colours, the resources visibility and
 * the name position, because a pooled row may be reused in a different mode than before. Each mode
 * ends by moving the row to the first sibling and activating it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntitySkillDisplayItem : MonoBehaviour
{
    /// <summary>
    /// _normalNameYPos is used only for ordinary skills. On-death skills, passive effects and tips
    /// all place the name at _onDeathNameYPos and hide the resources block.
    /// </summary>
    [SerializeField] private float _normalNameYPos;
    [SerializeField] private float _onDeathNameYPos;
    [SerializeField] private Image _skillIconImage;
    [SerializeField] private Image _skillIconDiamondImage;
    [SerializeField] private Image _skillCastingDelayImage;
    [SerializeField] private GameObject _resourcesGo;
    [SerializeField] private TextMeshProUGUI _skillNameText;
    [SerializeField] private TextMeshProUGUI _skillDescriptionText;
    [SerializeField] private TextMeshProUGUI _skillAPCostText;
    [SerializeField] private TextMeshProUGUI _skillCooldownText;
    [SerializeField] private TextMeshProUGUI _skillDelayText;

    public void Display(Skill skillToDisplay, Sprite icon, Color iconColor, bool isOnDeath)
    {
        // An on-death skill shows a generic localized title instead of its own name, and its cost,
        // cooldown and delay block is hidden.
        _skillNameText.text = isOnDeath ? LocUtility.Instance.GetLocStringText("skillName_OnDeath") : skillToDisplay.Name;
        _skillNameText.color = Color.white;
        if (isOnDeath)
        {
            _resourcesGo.SetActive(false);
            _skillNameText.rectTransform.anchoredPosition = new Vector2(_skillNameText.rectTransform.anchoredPosition.x, _onDeathNameYPos);
        }
        else
        {
            _resourcesGo.SetActive(true);
            _skillNameText.rectTransform.anchoredPosition = new Vector2(_skillNameText.rectTransform.anchoredPosition.x, _normalNameYPos);
            // A skill that spends all instants shows "-" instead of a numeric cost.
            _skillAPCostText.text = skillToDisplay.DoesSpendAllInstants ? "-" : skillToDisplay.InstantCost.ToString();
            // Cooldowns of 99 or more read as infinite: 99 shows "∞", while 98 shows "98".
            _skillCooldownText.text = skillToDisplay.Cooldown >= 99 ? "∞" : skillToDisplay.Cooldown.ToString();
            // The delay icon and text appear only for a positive casting delay; the text is still
            // written while hidden.
            _skillCastingDelayImage.gameObject.SetActive(skillToDisplay.CastingDelay > 0);
            _skillDelayText.gameObject.SetActive(skillToDisplay.CastingDelay > 0);
            _skillDelayText.text = skillToDisplay.CastingDelay.ToString();
        }
        _skillDescriptionText.text = skillToDisplay.Description;
        _skillDescriptionText.color = Color.white;
        _skillIconImage.sprite = icon;
        _skillIconImage.color = iconColor;
        // Color is a struct, so this only changes the local copy. The icon keeps full alpha, while
        // the diamond behind it gets the same tint at half alpha.
        iconColor.a = 0.5f;
        _skillIconDiamondImage.color = iconColor;
        transform.SetAsFirstSibling();
        gameObject.SetActive(true);
    }
    public void DisplayPassiveEffect(Effect passiveEffect, Sprite icon, Color titleColor)
    {
        // Name and description are both looked up by prefixing the effect's method name; a method
        // named X reads effectName_X and effectDesc_X.
        _skillNameText.text = LocUtility.Instance.GetLocStringText("effectName_" + passiveEffect.MethodName);
        _skillNameText.color = titleColor;
        _resourcesGo.SetActive(false);
        _skillNameText.rectTransform.anchoredPosition = new Vector2(_skillNameText.rectTransform.anchoredPosition.x, _onDeathNameYPos);
        _skillDescriptionText.text = LocUtility.Instance.GetLocStringText("effectDesc_" + passiveEffect.MethodName);
        _skillDescriptionText.color = Color.white;
        _skillIconImage.sprite = icon;
        _skillIconImage.color = Color.white;
        // A clear diamond hides the alignment backing that skill rows show.
        _skillIconDiamondImage.color = Color.clear;
        transform.SetAsFirstSibling();
        gameObject.SetActive(true);
    }
    public void DisplayTip(string tipLocKey,Sprite icon, Color titleColor, Color textColor)
    {
        // Every tip shares one fixed localized title; tipLocKey supplies only the body text.
        _skillNameText.text = LocUtility.Instance.GetLocStringText("transposerLog_Tip");
        _skillNameText.color = titleColor;
        _resourcesGo.SetActive(false);
        _skillNameText.rectTransform.anchoredPosition = new Vector2(_skillNameText.rectTransform.anchoredPosition.x, _onDeathNameYPos);
        _skillDescriptionText.text = LocUtility.Instance.GetLocStringText(tipLocKey);
        _skillDescriptionText.color = textColor;
        _skillIconImage.sprite = icon;
        _skillIconImage.color = Color.white;
        _skillIconDiamondImage.color = Color.clear;
        transform.SetAsFirstSibling();
        gameObject.SetActive(true);
    }
}

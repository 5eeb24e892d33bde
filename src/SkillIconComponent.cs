/*
 * Shows a skill icon sprite and, when the awareness cost is positive, a cost label; the string
 * overload looks the sprite up through the icons asset.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A crafted skill's icon, with its awareness cost beside it when it has one.
/// </summary>
public class SkillIconComponent : MonoBehaviour
{
    [SerializeField] private Image _iconImage;
    [SerializeField] private CanvasGroup _cg;
    [SerializeField] private GameObject _awarenessCostObj;
    [SerializeField] private TextMeshProUGUI _awarenessCostTm;
    [SerializeField] private IconsScriptableObject _iconsSo;

    public void DisplayIcon(Sprite icon)
    {
        _iconImage.sprite = icon;
    }

    public void DisplayIconFull(string iconId, int awarenessCost)
    {
        DisplayIconFull(_iconsSo.GetSkillIcon(iconId), awarenessCost);
    }

    public void DisplayIconFull(Sprite icon, int awarenessCost)
    {
        DisplayIcon(icon);
        // A cost of zero or less hides the label's object, but the text is still written.
        _awarenessCostObj.SetActive(awarenessCost > 0);
        _awarenessCostTm.text = awarenessCost.ToString();
    }

    public void SetAlpha(float alpha)
    {
        // The canvas group alpha fades the whole icon, cost label included.
        _cg.alpha = alpha;
    }
}

/*
 * Wraps one effect row of the skill tooltip, finding its "Effect text" and "Affix text" children
 * once when constructed. SetEffectText also clears the affix and shows the row, so SetAffixText
 * must come after it.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Tooltip effect prefab.
/// </summary>
public class SkillTooltipEffectObject
{
    const float AFFIX_LINE_WIDTH_THRESHOLD = 380;
    const float AFFIX_LINE_HEIGHT_THRESHOLD = 15;
    const float BASE_Y_POS = -63;

    public RectTransform rt;
    public TextMeshProUGUI effectText;
    public TextMeshProUGUI affixText;

    public void SetEffectText(string text)
    {
        effectText.text = text;
        affixText.text = "";
        rt.gameObject.SetActive(true);
    }

    public void PositionEffect(Vector2 pos)
    {
        rt.anchoredPosition = pos;
    }

    public void SetAffixText(string text)
    {
        affixText.text = text;
    }

    /// <summary>
    /// Places the affix text below the effect title, according to its height.
    /// </summary>
    public void PositionAffixText()
    {
        // Centres the affix half its own height below a fixed offset; e.g. a height of 30 gives y
        // = -63 - 15 = -78.
        affixText.rectTransform.anchoredPosition = new Vector2(affixText.rectTransform.anchoredPosition.x, BASE_Y_POS - affixText.rectTransform.sizeDelta.y * .5f);
    }

    public void Hide()
    {
        rt.gameObject.SetActive(false);
    }

    public SkillTooltipEffectObject(RectTransform rt)
    {
        this.rt = rt;
        effectText = rt.Find("Effect text").GetComponent<TextMeshProUGUI>();
        affixText = rt.Find("Affix text").GetComponent<TextMeshProUGUI>();
    }
}

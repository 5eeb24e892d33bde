using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Items;
using Mitevel.Patterns;
using Mitevel.Utility;

/// <summary>
/// Wraps one affix row of an item tooltip; isUsed marks whether the row is currently showing a
/// line, so callers can find a free row.
/// </summary>
public class ItemTooltipAffix
{
    public bool isUsed = false;

    /// <summary>
    /// Height in units of one text line; preferredHeight is divided by it to count lines, e.g. 45 /
    /// 20 rounds up to 3.
    /// </summary>
    const float LINE_HEIGHT_THRESHOLD = 20f;

    RectTransform _rt;
    RectTransform _textRt;
    Image _diamond;
    TextMeshProUGUI _textMesh;

    Color _specialColor;
    Color _normalColor;
    Color _engravedColor;

    Sprite _normalSprite;
    Sprite _engravedSprite;

    /// <summary>
    /// Displays the given Affix Line in the tooltip
    /// </summary>
    /// <param name="text">The Affix text to display</param>
    /// <param name="isSpecial">Whether or not the Affix is to be displayed as Special (skill changing)</param>
    /// <param name="isEngraved">Whether or not the Affix is engraved; its color tags are then replaced by the engraved color</param>
    public int DisplayAffix(string text, bool isSpecial = false, bool isEngraved = false)
    {
        isUsed = true;

        _textMesh.color = isSpecial ? _specialColor : _normalColor;
        _diamond.color = isSpecial ? _specialColor : _normalColor;

        // Engraved lines override both the special and normal colours set just above, so this
        // branch must run after them.
        if (isEngraved)
        {
            // Find the indexes of "<color=#" in the full text, which will let us know
            // where the "<color=#RRGGBBA>" tag is
            List<int> totalIndexes = GridUtility.AllIndexesOf(text, "<color=#");
            // For each index of the color code, remove the six characters indicating its value
            for (int i = 0; i < totalIndexes.Count; i++)
            {
                // Remove the six characters starting at the start of the color code
                // values, and replace it with the code corresponding to the engraved color
                text = text.Remove(totalIndexes[i] + 8, 6).Insert(totalIndexes[i] + 8, "E1C2FF");
            }

            // The engraved sprite replaces the diamond; the else branch restores the normal
            // sprite, because a row may be reused after showing an engraved line.
            _diamond.sprite = _engravedSprite;
            _diamond.color = _engravedColor;
            _textMesh.color = _engravedColor;
        }
        else
            _diamond.sprite = _normalSprite;

        _textMesh.text = text;   
        _rt.gameObject.SetActive(true);

        // The mesh is rebuilt right away so preferredHeight reflects the new text and not the text
        // from the previous use of this row.
        _textMesh.SetAllDirty();
        _textMesh.ForceMeshUpdate();

        // Get the number of lines that the Affix takes up in its hideable tooltip
        return Mathf.CeilToInt(_textMesh.preferredHeight / LINE_HEIGHT_THRESHOLD);
    }

    public void HideAffix()
    {
        isUsed = false;
        _rt.gameObject.SetActive(false);
    }

    /// <summary>
    /// Expects children named "Diamond" and "Affix text" under rt; the Diamond's sprite at
    /// construction becomes the normal sprite.
    /// </summary>
    public ItemTooltipAffix(RectTransform rt, Color specialColor, Color normalColor, Color engravedColor, Sprite engravedSprite)
    {
        isUsed = false;

        _rt = rt;

        _diamond = _rt.Find("Diamond").GetComponent<Image>();
        _normalSprite = _diamond.sprite;
        _textMesh = _rt.Find("Affix text").GetComponent<TextMeshProUGUI>();
        _textRt = _textMesh.GetComponent<RectTransform>();

        _specialColor = specialColor;
        _normalColor = normalColor;
        _engravedColor = engravedColor;
        _engravedSprite = engravedSprite;
    }
}

/*
 * Shows a tile's applied effects in a tooltip, one child widget per effect, and grows the
 * tooltip's height with the number shown. The widget list is built once from the children of
 * "Effects". DisplayTooltipOverride places the tooltip through the base class, then fills or hides
 * each widget in order and sets the height. Effects beyond the number of child widgets are not
 * shown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Templating;
using Mitevel.Tiles;
using Mitevel.Transposition;

public class TileTooltipWidget : TooltipWidget<Tile>
{
    private const float BASE_HEIGHT = 105;
    private const float HEIGHT_PER_EXTRA_EFFECT = 103;

    readonly Vector2 OFFSET = new Vector2(1.5f, -0.2f);

    private DescriptionParser _descriptionParser;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private List<TileWidgetEffect> _effectWidgets;

    public TileTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser,
        UIGraphicsScriptableObject uiGraphicsSo, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        _uiGraphicsSo = uiGraphicsSo;
        // With no parameters, the base AutoPose returns at once, so placement comes only from the
        // clamped position given to DisplayTooltip.
        _autopositionParameters = null;

        Transform trans = _rectTransform.Find("Effects").transform;
        _effectWidgets = new List<TileWidgetEffect>();
        for (int i = 0; i < trans.childCount; i++)
        {
            _effectWidgets.Add(new TileWidgetEffect(trans.GetChild(i).gameObject));
        }

        // Starts hidden, which also clears DisplayedObject.
        ToggleTooltip(false);
    }


    public void DisplayTooltipOverride(Tile tile, Vector2 pos)
    {
        DisplayTooltip(tile, pos, false);

        int startingIndex = 0;
        for (int i = 0; i < _effectWidgets.Count; i++)
        {
            // Widget i shows effect i while the tile has more than i effects; a null effect list
            // hides every widget.
            if (tile.AppliedEffects != null && tile.AppliedEffects.Count > i)
            {
                startingIndex++;
                TileEffect tileEffect = tile.AppliedEffects[i];
                Effect effect = tile.AppliedEffects[i].effect;
                string effectsParsedText = _descriptionParser.ParseEffect(effect, EffectTargetType.TILE);

                // A duration line is appended only for a positive duration, with the
                // {currentDuration} placeholder replaced by the number.
                if (tileEffect.currentDuration > 0)
                {
                    effectsParsedText += "\n" + LocUtility.Instance.GetLocStringText("tileEffectTooltip_durationIndicator").Replace(
                        "{currentDuration}", tileEffect.currentDuration.ToString());
                }

                _effectWidgets[i].Display(tileEffect.name, effectsParsedText,
                    _uiGraphicsSo.GetEffectAlignmentColor(effect.EffectAlignment));
            }
            else
            {
                _effectWidgets[i].Hide();
            }
        }

        // The first shown effect fits in BASE_HEIGHT and each further one adds
        // HEIGHT_PER_EXTRA_EFFECT, capped at five extra: three effects give 105 + 2 × 103 = 311,
        // while zero or one give 105.
        _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x,
            BASE_HEIGHT + Mathf.Clamp(startingIndex - 1, 0, 5) * HEIGHT_PER_EXTRA_EFFECT);
    }
}

public class TileWidgetEffect
{
    public GameObject parentObject;
    public TextMeshProUGUI effectDescTm;
    public TextMeshProUGUI nameTm;
    public Image headerBg;



    public void Display(string name, string text, Color headerColor)
    {
        // The name is a localization key, and the header color tints the name text.
        nameTm.text = LocUtility.Instance.GetLocStringText(name);
        nameTm.color = headerColor;
        effectDescTm.text = text;
        parentObject.SetActive(true);
    }


    public void Hide()
    {
        parentObject.SetActive(false);
    }

    public TileWidgetEffect(GameObject parentObject)
    {
        this.parentObject = parentObject;
        // Each effect object needs children named "Effect name" and "Effect text".
        nameTm = parentObject.transform.Find("Effect name").GetComponent<TextMeshProUGUI>();
        effectDescTm = parentObject.transform.Find("Effect text").GetComponent<TextMeshProUGUI>();
    }
}

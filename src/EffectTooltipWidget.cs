/*
 * Tooltip for a persistent effect anchored to a target UI element, showing its name and
 * description from DescriptionParser, with the header underline, outline and name colored by the
 * effect's alignment. DisplayTooltipOverride sets the origin and offset, calls the base
 * DisplayTooltip, then writes the text and colors. The constructor fixes the axis group to
 * horizontal center and vertical lower.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;

public class EffectTooltipWidget : TooltipWidget<Effect>
{
	private DescriptionParser _descriptionParser;
	private UIGraphicsScriptableObject _uiGraphicsSo;

	private TextMeshProUGUI _tooltipName;
	private TextMeshProUGUI _tooltipText;
	private Image _headerBgUnderline;
	private Image _outline;

	#region Public methods

	public void DisplayTooltipOverride( Effect effect, TranspositionEntity target, RectTransform targetRT )
	{
		_autopositionParameters.Origin = targetRT;
		// Offset is half the target's size less 5 on each axis; a 100 by 40 target gives (45, 15).
		_autopositionParameters.OriginOffset = new Vector2((targetRT.sizeDelta.x / 2f) - 5f, (targetRT.sizeDelta.y / 2f) - 5f);

		DisplayTooltip(effect, _autopositionParameters);

		_tooltipName.text = _descriptionParser.ParsePersistentEffectName(effect);
		_tooltipText.text = _descriptionParser.ParsePersistentEffect(effect, target);

		Color alignmentColor = Color.white;
		// Alignment is matched exactly: Defense alone is green, Offense alone is pink, both
		// together are yellow, and any other value keeps white.
		switch (effect.EffectAlignment)
		{
			case EffectAlignment.Defense:
				alignmentColor = _uiGraphicsSo.positiveGreen;
				break;
			case EffectAlignment.Offense:
				alignmentColor = _uiGraphicsSo.highlightPink;
				break;
			case EffectAlignment.Offense | EffectAlignment.Defense:
				alignmentColor = _uiGraphicsSo.neutralYellow;
				break;
		}

		_headerBgUnderline.color = alignmentColor;
		_outline.color = alignmentColor;
		_tooltipName.color = alignmentColor;
	}

	#endregion

	#region Constructors

	public EffectTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, 
		UIGraphicsScriptableObject uiGraphicsSo, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
	{
		_descriptionParser = descriptionParser;
		_uiGraphicsSo = uiGraphicsSo;

		// For effects with specific origins in grids, they specify their own pivots and offsets but have a common position axis group
		_autopositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.CENTER,UIUtility.AlignementAxis.Vertical.LOWER);
		
		// These child names must match the prefab, otherwise GetComponent is called on a null Find
		// result and throws.
		_tooltipName = _rectTransform.Find("Name").GetComponent<TextMeshProUGUI>();
		_tooltipText = _rectTransform.Find("Tooltip text").GetComponent<TextMeshProUGUI>();
		_headerBgUnderline = _rectTransform.Find("Header bg quality outline").GetComponent<Image>();
		_outline = _rectTransform.Find("Bg quality outline").GetComponent<Image>();

		ToggleTooltip(false);
	}

	#endregion
}

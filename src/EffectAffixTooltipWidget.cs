/*
 * Tooltip that shows an effect's affix text built by DescriptionParser, optionally resizing itself
 * to the text when the base class's scale flag is set, then positioning through AutoPose.
 */
using TMPro;
using UnityEngine;
using Mitevel.Transposition;

public class EffectAffixTooltipWidget : TooltipWidget<Effect>
{
	private DescriptionParser _descriptionParser;
	private TextMeshProUGUI _affixText;

	#region Public methods

	protected override void DisplayTooltipInternal( Effect effect )
	{
		_affixText.text = _descriptionParser.ParseEffectAffixes(effect);
		if (_doesScaleWithText)
			ScaleToTextSize(_affixText);

		AutoPose();
	}

	#endregion

	#region Constructors

	public EffectAffixTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, 
		Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
	{
		_descriptionParser = descriptionParser;
		// Takes the first TextMeshProUGUI found on or under the tooltip's root.
		_affixText = _rectTransform.GetComponentInChildren<TextMeshProUGUI>();
		ToggleTooltip(false);
	}

	#endregion
}

/*
 * Tooltip for simple itemizable entries that shows the name, description and localized type and,
 * for currency items only, a value line with an inline currency sprite. The constructor finds
 * child elements by path and starts hidden; DisplayTooltipInternal fills the text, tints it by
 * quality, then calls AutoPose.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mitevel.Patterns;

public class CurrencyItemTooltipWidget : TooltipWidget<SimpleItemizable>
{
	UIGraphicsScriptableObject _uiGraphicsSo;

	private TextMeshProUGUI _nameText;
	private TextMeshProUGUI _descText;
	private TextMeshProUGUI _valueText;
	private TextMeshProUGUI _typeText;

	private Image _outline;
	private Image _footerOutline;
	private Image _headerSpearator;

	#region Public methods

	protected override void DisplayTooltipInternal( SimpleItemizable item )
	{
		_nameText.text = item.Name;
		_descText.text = item.Description;

		// Only currency items show a value; for any other type the row is hidden, so a value from
		// a previously shown item does not linger.
		if (item.Type == GenericItem.eItemType.currencyItem)
		{
			_valueText.text = "Worth " + item.Value.ToString() + "<sprite name=\"Currency_icon\">";
			_valueText.gameObject.SetActive(true);
		}
		else
		{
			_valueText.gameObject.SetActive(false);
		}

		_typeText.text = LocUtility.Instance.GetLocStringText(DescriptionParser.GetItemTypeLocKey(item));

		// Normal quality uses chargedInstant instead of the quality color table.
		Color col = ( item.Quality == Quality.NORMAL ) ?
			_uiGraphicsSo.chargedInstant : _uiGraphicsSo.GetQualityColor(item.Quality);

		_nameText.color = col;
		_outline.color = col;
		_headerSpearator.color = col;
		// Only the footer outline is checked for null here, as the prefab may have no Price
		// section.
		if( _footerOutline != null ) _footerOutline.color = col;

		AutoPose();
	}

	#endregion

	#region Constructors

	public CurrencyItemTooltipWidget(RectTransform rectTransform, 
		UIGraphicsScriptableObject uiGraphicsSo, 
		Vector2 hBounds = default, 
		Vector2 vBounds = default) : base(rectTransform, hBounds, vBounds)
	{
		_uiGraphicsSo = uiGraphicsSo;

		// These names must match the prefab hierarchy; Transform.Find returns null on a mismatch
		// and the chained GetComponent call then throws.
		Transform hLayoutGrp = _rectTransform.Find("Horizontal layout group");
		_nameText = hLayoutGrp.Find("Name").GetComponent<TextMeshProUGUI>();
		_typeText = hLayoutGrp.Find("Type").GetComponent<TextMeshProUGUI>();

		_descText = _rectTransform.Find("Description").GetComponent<TextMeshProUGUI>();
		_valueText = _rectTransform.Find("Value").GetComponent<TextMeshProUGUI>();

		_outline = _rectTransform.Find("Panel/Outline")?.GetComponent<Image>();
		_headerSpearator = _rectTransform.Find("Panel/Header bg line")?.GetComponent<Image>();
		_footerOutline = _rectTransform.Find("Price/Outline")?.GetComponent<Image>();

		ToggleTooltip(false);
	}

	#endregion
}

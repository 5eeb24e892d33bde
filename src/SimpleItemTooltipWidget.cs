/*
 * Fills a tooltip for a SimpleItemizable with its name, description, localized type, an optional
 * sale price, and a colour chosen from its quality, then calls AutoPose. The constructor resolves
 * child objects by name or path and starts the tooltip toggled off; the price text and footer
 * outline may be absent from the prefab.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class SimpleItemTooltipWidget : TooltipWidget<SimpleItemizable>
{
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private TextMeshProUGUI _nameText;
    private TextMeshProUGUI _descText;
    private TextMeshProUGUI _valueText;
    private TextMeshProUGUI _typeText;
    private Image _outline;
    private Image _footerOutline;
    private Image _headerSpearator;
    
    protected override void DisplayTooltipInternal(SimpleItemizable item)
    {
        _nameText.text = item.Name;
        _descText.text = item.Description;
        if(_valueText != null)
        {
            _valueText.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_priceText");
            // The {value} placeholder gets the sale price from ShopMenu.ReturnSalePrice, formatted
            // with N0: grouped thousands and no decimals, so 12345 shows as 12,345 under an
            // English culture.
            _valueText.text = _valueText.text.Replace("{value}", ShopMenu.ReturnSalePrice(item.Value).ToString("N0"));
        }

        _typeText.text = Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetItemTypeLocKey(item));
        
        // Normal quality uses the chargedInstant colour instead of the quality colour. The chosen
        // colour tints the name, outline, separator and footer outline.
        Color iconColor = item.Quality == Quality.NORMAL ? _uiGraphicsSo.chargedInstant : _uiGraphicsSo.GetQualityColor(item.Quality);
        _nameText.color = iconColor;
        _outline.color = iconColor;
        _headerSpearator.color = iconColor;
        if (_footerOutline != null)
        {
            _footerOutline.color = iconColor;
        }
        AutoPose();
    }

    public SimpleItemTooltipWidget (RectTransform rectTransform, UIGraphicsScriptableObject uiGraphicsSo, Vector2 hBounds = default, Vector2 vBounds = default) : base(rectTransform, hBounds, vBounds)
    {
        _uiGraphicsSo = uiGraphicsSo;
        var headerGo = rectTransform.Find("Horizontal layout group");
        _nameText = headerGo.Find("Name").GetComponent<TextMeshProUGUI>();
        _typeText = headerGo.Find("Type").GetComponent<TextMeshProUGUI>();
        _descText = rectTransform.Find("Description").GetComponent<TextMeshProUGUI>();
        // A prefab without this path leaves _valueText null, and DisplayTooltipInternal then skips
        // the price.
        _valueText = rectTransform.Find("Price/Footer/Price value")?.GetComponent<TextMeshProUGUI>();
        _outline = rectTransform.Find("Panel/Outline")?.GetComponent<Image>();
        _headerSpearator = rectTransform.Find("Panel/Header bg line")?.GetComponent<Image>();
        // Optional as well; its tint is skipped when it is null.
        _footerOutline = rectTransform.Find("Price/Outline")?.GetComponent<Image>();

        ToggleTooltip(false);
    }
}

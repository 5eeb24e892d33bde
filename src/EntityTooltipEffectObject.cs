/*
 * Shows one effect row in an entity tooltip, with a label, a value, an icon and an optional
 * gradient, plus a details panel whose text and width are set on demand. Display and Hide toggle
 * the row and the displayed flag. DisplayDetails and HideDetails toggle the panel, which is the
 * parent of the details text. Hide also closes the panel, so it is not left open on the next
 * Display.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Mitevel.Transposition;
using Mitevel.Utility;

public class EntityTooltipEffectObject : MonoBehaviour
{
	public Effect Effect { get; private set; }
	
	[SerializeField]private Image _icon;
	[SerializeField]private Gradient2 _gradient;
    [SerializeField]private TextMeshProUGUI _label;
    [SerializeField]private TextMeshProUGUI _value;
    [SerializeField]private TextMeshProUGUI _detailsValue;
    [SerializeField]private RectTransform _detailsValueBackgroundRt;

    public float characterLength;
    public bool displayed;

    public void Display(Effect effect, string labelText, string valueText, Sprite iconSprite, bool gradientEnabled)
    {
        Effect = effect;
        _label.text = labelText;
        _value.text = valueText;
        _icon.sprite = iconSprite;
        _gradient.enabled = gradientEnabled;
        
        gameObject.SetActive(true);
        displayed = true;
    }

    public void DisplayDetails(string text)
    {
	    _detailsValue.text = text;
	    // Background width is 20 plus characterLength per character of GridUtility.NoHtml(text),
	    // and at least 240. For example, characterLength 6 and 50 characters give 320.
	    float desiredSize = Mathf.Max(20f + characterLength * GridUtility.NoHtml(text).Length, 240f);
	    _detailsValueBackgroundRt.sizeDelta = new Vector2(desiredSize, _detailsValueBackgroundRt.sizeDelta.y);
	    // Only the x of the anchored position is reset to 0; y and the height are kept.
	    _detailsValueBackgroundRt.anchoredPosition = new Vector2(0, _detailsValueBackgroundRt.anchoredPosition.y);
	    _detailsValue.transform.parent.gameObject.SetActive(true);
    }

    public void HideDetails()
    {
	    _detailsValue.transform.parent.gameObject.SetActive(false);
    }
	
    public void Hide()
    {
        gameObject.SetActive(false);
        _detailsValue.transform.parent.gameObject.SetActive(false);
        displayed = false;
    }

    public EntityTooltipEffectObject(RectTransform rt, float characterLength)
    {
	    _icon = rt.Find("Icon").GetComponent<Image>();
	    _label = rt.Find("Label").GetComponent<TextMeshProUGUI>();
	    _value = rt.Find("Value").GetComponent<TextMeshProUGUI>();
	    _detailsValue = rt.Find("Details").GetComponentInChildren<TextMeshProUGUI>();
	    _detailsValueBackgroundRt = rt.Find("Details").Find("Bg").GetComponent<RectTransform>();
	    _gradient = rt.Find("Bg").GetComponent<Gradient2>();
	    this.characterLength = characterLength;
    }
}

/*
 * Wraps a legacy UI Text as a Widget that starts hidden and lets callers set its anchored
 * position, string, font size and color.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextWidget : Widget
{
    protected Text textGraphics;

    public void SetPosition(Vector2 position)
    {
        graphicTransform.anchoredPosition = position;
    }

    public void SetText(string textContent)
    {
        textGraphics.text = textContent;
    }

    public void SetProperties(int fontSize, Color defaultColor)
    {
        textGraphics.fontSize = fontSize;
        textGraphics.color = defaultColor;
    }

    public TextWidget(Text textGraphics)
    {
        Type = "Text widget";
        this.textGraphics = textGraphics;
    }

    /// <summary>
    /// The passed transform is not stored here. Hiding uses the inherited graphicTransform, which
    /// must already be set.
    /// </summary>
    public override void Initialize(RectTransform graphicTransform)
    {
        ToggleDisplay(false);
    }

    public override void DestroyWidget()
    {
    }

    public override void ToggleDisplay(bool isOn)
    {
        isDisplayed = isOn;
        graphicTransform.gameObject.SetActive(isOn);
    }
}

/*
 * Sets only an Image's alpha by copying its Color struct and assigning it back.
 */
using UnityEngine;
using UnityEngine.UI;

public static class ImageExtension
{
    public static void SetAlpha(this Image image, float alpha)
    {
        Color _tempAlphaColor = image.color;
        _tempAlphaColor.a = alpha;
        image.color = _tempAlphaColor;
    }
}

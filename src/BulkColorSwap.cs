/*
 * Recolours every active SpriteRenderer, UI Image and Gradient2 colour key in the loaded scenes
 * whose colour matches lookupColor, using three passes with the same matching rule. RGB must match
 * exactly as floats, and alpha must match too unless ignoreTransparency is set.
 * substituteTransparency decides whether the new alpha comes from substituteColor or is kept from
 * the old colour. ExecuteInEditMode lets it run while editing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

[ExecuteInEditMode]
public class BulkColorSwap : DontDestroyOnLoad<BulkColorSwap>
{
    public Color lookupColor;
    public Color substituteColor;
    public bool ignoreTransparency;
    public bool substituteTransparency;

    public void SwapColors()
    {
        var spriteRenderers = FindObjectsOfType<SpriteRenderer>();
        foreach (var sr in spriteRenderers)
        {
            // This is exact float equality, so a sprite at (1, 0, 0.999) does not match a lookup
            // colour of (1, 0, 1).
            if (sr.color.r == lookupColor.r && sr.color.g == lookupColor.g && sr.color.b == lookupColor.b)
            {
                if (ignoreTransparency || (sr.color.a == lookupColor.a))
                {
                    if (substituteTransparency)
                    {
                        sr.color = substituteColor;
                    }
                    else
                    {
                        // Keeps the sprite's own alpha: substitute (0, 0, 1, 1) over a sprite at
                        // (1, 0, 0, 0.5) gives (0, 0, 1, 0.5).
                        sr.color = new Color(substituteColor.r, substituteColor.g, substituteColor.b, sr.color.a);
                    }
                }
            }
        }

        var uiImages = FindObjectsOfType<Image>();
        foreach (var image in uiImages)
        {
            if (image.color.r == lookupColor.r && image.color.g == lookupColor.g && image.color.b == lookupColor.b)
            {
                if (ignoreTransparency || (image.color.a == lookupColor.a))
                {
                    if (substituteTransparency)
                    {
                        image.color = substituteColor;
                    }
                    else
                    {
                        image.color = new Color(substituteColor.r, substituteColor.g, substituteColor.b, image.color.a);
                    }
                }
            }
        }

        var gradients = FindObjectsOfType<Gradient2>();
        foreach (var gradient in gradients)
        {
            var colorKeys = gradient.EffectGradient.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                // GradientColorKey is a struct, so key is a copy used only for the test; all
                // writes go through colorKeys[i].
                var key = colorKeys[i];

                if (key.color.r == lookupColor.r && key.color.g == lookupColor.g && key.color.b == lookupColor.b)
                {
                    if (ignoreTransparency || (key.color.a == lookupColor.a))
                    {
                        if (substituteTransparency)
                        {
                            colorKeys[i].color = substituteColor;
                        }
                        else
                        {
                            colorKeys[i].color = new Color(substituteColor.r, substituteColor.g, substituteColor.b, colorKeys[i].color.a);
                        }
                    }
                }
            }
            // The edited array is assigned back so that the gradient picks up the new keys.
            gradient.EffectGradient.colorKeys = colorKeys;
        }
    }
}

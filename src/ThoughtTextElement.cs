/*
 * Defines the data for a thought scene: a list of text elements, each with its own timing, typing
 * delays and text animations, plus the fade times and colours of the screen transition around
 * them. The JSON constructors replace missing or zero values with defaults. Each Clone method
 * builds a new object through those constructors and copies nested lists element by element. The
 * display manager reads these objects to type out each element and tween it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ThoughtScene : IGameData
{
    [field: SerializeField] public string Id { get; set; }
    
    public List<ThoughtTextElement> textElements;
    public float fadeInTime;
    public float fadeOutTime;
    public SerializableColor inColor;
    public SerializableColor outColor;
    public bool callbackBeforeFadeOut;

    public IGameData Clone()
    {
        // A null element list stays null in the copy, and each element is cloned, so edits to the
        // copy's elements leave this scene's elements alone.
        List<ThoughtTextElement> textElementsCopy = null;
        if (textElements != null)
        {
            textElementsCopy = new List<ThoughtTextElement>();
            for (int i = 0; i < textElements.Count; i++)
            {
                textElementsCopy.Add(textElements[i].Clone());
            }
        }
        return new ThoughtScene(textElementsCopy, fadeInTime, fadeOutTime, inColor, outColor, callbackBeforeFadeOut);
    }

    [JsonConstructor]
    public ThoughtScene(List<ThoughtTextElement> textElements, float fadeInTime, float fadeOutTime, SerializableColor inColor, SerializableColor outColor, bool callbackBeforeFadeOut)
    {
        this.textElements = textElements;
        this.fadeInTime = fadeInTime;
        this.fadeOutTime = fadeOutTime;
        this.inColor = inColor ?? SerializableColor.black;
        this.outColor = outColor ?? SerializableColor.black;
        this.callbackBeforeFadeOut = callbackBeforeFadeOut;
    }
    
    /// <summary>
    /// In the display manager a fadeInTime of 3 means 1.5 seconds to the colour and 1.5 seconds
    /// back.
    /// </summary>
    public ThoughtScene()
    {
        textElements = new List<ThoughtTextElement>();
        fadeInTime = 3;
        fadeOutTime = 3;
        inColor = SerializableColor.black;
        outColor = SerializableColor.black;
        callbackBeforeFadeOut = false;
    }
}

[Serializable]
public class ThoughtTextElement
{
    public string text;
    public float duration;
    public float typeDelayShort;
    public float typeDelayMedium;
    public float typeDelayLong;
    public List<ThoughtTextAnimation> inAnimations;
    public List<ThoughtTextAnimation> outAnimations;

    public ThoughtTextElement Clone()
    {
        // Null animation lists become empty lists in the copy, and because the constructor
        // replaces only null out-animations, the copy does not gain the default fade-out.
        List<ThoughtTextAnimation> inAnimsCopy = new List<ThoughtTextAnimation>();
        if (inAnimations != null)
        {
            foreach (var anim in inAnimations)
            {
                inAnimsCopy.Add(anim.Clone());
            }
        }

        List<ThoughtTextAnimation> outAnimsCopy = new List<ThoughtTextAnimation>();
        if (outAnimations != null)
        {
            foreach (var anim in outAnimations)
            {
                outAnimsCopy.Add(anim.Clone());
            }
        }
        
        return new ThoughtTextElement(text, duration, typeDelayShort, typeDelayMedium, typeDelayLong, inAnimsCopy, outAnimsCopy);
    }

    [JsonConstructor]
    public ThoughtTextElement(string text, float duration, float typeDelayShort, float typeDelayMedium, float typeDelayLong, List<ThoughtTextAnimation> inAnimations = null, List<ThoughtTextAnimation> outAnimations = null)
    {
        this.text = text;
        // A zero or negative duration becomes 3 seconds, and a zero short delay becomes 0.05.
        this.duration = duration <= 0 ? 3 : duration;
        this.typeDelayShort = typeDelayShort == 0 ? 0.05f : typeDelayShort;
        // Zero medium and long delays derive from the short delay that was passed in: short 0.02
        // gives medium 0.06 and long 0.12.
        this.typeDelayMedium = typeDelayMedium == 0 ? typeDelayShort * 3 : typeDelayMedium;
        this.typeDelayLong = typeDelayLong == 0 ? typeDelayShort * 6 : typeDelayLong;
        this.inAnimations = inAnimations;
        // Without out-animations the element gets one fade of the text to alpha 0 over one second;
        // in-animations may stay null.
        this.outAnimations = outAnimations ?? new List<ThoughtTextAnimation>()
        {
            new ThoughtTextAnimation(0, 1)
        };
    }

    /// <summary>
    /// These defaults differ from the JSON constructor's: a 1-second duration, fixed 0.2 and 0.3
    /// delays, and no default fade-out.
    /// </summary>
    public ThoughtTextElement()
    {
        text = "";
        duration = 1;
        typeDelayShort = 0.05f;
        typeDelayMedium = 0.2f;
        typeDelayLong = 0.3f;
        inAnimations = new List<ThoughtTextAnimation>();
        outAnimations = new List<ThoughtTextAnimation>();
    }
}

[Serializable]
public class ThoughtTextAnimation
{
    /// <summary>
    /// In the display manager, fade tweens the text's alpha, hSlide its anchored x and vSlide its
    /// anchored y.
    /// </summary>
    public enum AnimType
    {
        vSlide,
        hSlide,
        fade
    }
    
    public AnimType animType;
    public float duration;
    public float slideTargetPos;
    /// <summary>
    /// True selects a quadratic ease-in for slides; false moves them linearly.
    /// </summary>
    public bool slideEasing;
    public float fadeAlphaTarget;

    public ThoughtTextAnimation Clone()
    {
        return new ThoughtTextAnimation(animType, duration, slideTargetPos, slideEasing, fadeAlphaTarget);
    }

    [JsonConstructor]
    public ThoughtTextAnimation(AnimType animType, float duration, float slideTargetPos, bool slideEasing, float fadeAlphaTarget)
    {
        this.animType = animType;
        this.duration = duration;
        this.slideTargetPos = slideTargetPos;
        this.slideEasing = slideEasing;
        this.fadeAlphaTarget = fadeAlphaTarget;
    }
    
    /// <summary>
    /// Takes the slide target before the duration, the reverse of the JSON constructor's order;
    /// fadeAlphaTarget stays 0.
    /// </summary>
    public ThoughtTextAnimation(AnimType animType, float slideTargetPos, float duration, bool slideEasing)
    {
        this.animType = animType;
        this.slideTargetPos = slideTargetPos;
        this.duration = duration;
        this.slideEasing = slideEasing;
    }
    
    /// <summary>
    /// Builds a fade; the slide fields keep their zero and false defaults.
    /// </summary>
    public ThoughtTextAnimation(float fadeAlphaTarget, float duration)
    {
        this.animType = AnimType.fade;
        this.fadeAlphaTarget = fadeAlphaTarget;
        this.duration = duration;
    }
    
    public ThoughtTextAnimation()
    {
        animType = AnimType.fade;
        duration = 1;
        slideTargetPos = 0;
        slideEasing = false;
        fadeAlphaTarget = 0;
    }
}

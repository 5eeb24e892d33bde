/*
 * Describes one dialogue line: its text, how long it stays shown, and three typing delays that the
 * dialogue widget hands to the text animator. The JSON constructor replaces zero or negative
 * values with defaults.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class TranspositionDialogueText
{
    public string text;
    public float duration;
    public float typeDelayShort;
    public float typeDelayMedium;
    public float typeDelayLong;

    public TranspositionDialogueText Clone()
    {
        return new TranspositionDialogueText(text, duration, typeDelayShort, typeDelayMedium, typeDelayLong);
    }
    
    [JsonConstructor]
    public TranspositionDialogueText(string text, float duration, float typeDelayShort, float typeDelayMedium, float typeDelayLong)
    {
        this.text = text;
        this.duration = duration <= 0f ? 3f : duration;
        this.typeDelayShort = typeDelayShort <= 0f ? .05f : typeDelayShort;
        // Missing medium and long delays scale from the given short delay: short 0.1 with medium 0
        // and long 0 gives 0.3 and 0.6.
        this.typeDelayMedium = typeDelayMedium <= 0f ? typeDelayShort * 3 : typeDelayMedium;
        this.typeDelayLong = typeDelayLong <= 0f ? typeDelayShort * 6 : typeDelayLong;
    }

    /// <summary>
    /// Sets its values directly rather than through the JSON fallbacks, so duration here is 1
    /// second, not 3.
    /// </summary>
    public TranspositionDialogueText()
    {
        text = "";
        duration = 1f;
        typeDelayShort = .05f;
        typeDelayMedium = .2f;
        typeDelayLong = .3f;
    }
}

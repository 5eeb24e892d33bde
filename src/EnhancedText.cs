/*
 * Holds a piece of text with its typing delay; Clone copies both values into a new instance.
 */
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
public class EnhancedText
{
    public string text;
    public float typeDelay;

    public EnhancedText Clone() => new EnhancedText(text, typeDelay);
    
    [JsonConstructor]
    public EnhancedText(string text, float typeDelay)
    {
        this.text = text;
        this.typeDelay = typeDelay;
    }
}

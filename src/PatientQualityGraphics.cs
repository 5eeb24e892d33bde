/*
 * Holds the three sprites and the background gradient used for one patient quality, set through
 * the constructor or the public fields.
 */
using UnityEngine;

[System.Serializable]
public class PatientQualityGraphics
{
    public Sprite portraitFrame;
    public Sprite background;
    public Sprite banner;
    public Gradient selectedBgQualityGradient;

    public PatientQualityGraphics(
        Sprite portraitFrame, 
        Sprite background, 
        Sprite banner,
        Gradient selectedBgQualityGradient)
    {
        this.portraitFrame = portraitFrame;
        this.background = background;
        this.banner = banner;
        this.selectedBgQualityGradient = selectedBgQualityGradient;
    }

    /// <summary>
    /// Leaves every field null until it is assigned directly or deserialized.
    /// </summary>
    public PatientQualityGraphics()
    {
    }
}

/*
 * Holds a replacement global light for a room: a colour as four separate float channels plus an
 * intensity, all plain fields that JSON can read and write.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

[System.Serializable]
public class GlobalLightOverride
{
    public float lightColorR;
    public float lightColorG;
    public float lightColorB;
    public float lightColorA;
    public float lightIntensity;

    /// <summary>
    /// All five fields are floats, so this field-by-field copy shares nothing with the original.
    /// </summary>
    public GlobalLightOverride Clone()
    {
        return new GlobalLightOverride()
        {
            lightColorR = lightColorR,
            lightColorG = lightColorG,
            lightColorB = lightColorB,
            lightColorA = lightColorA,
            lightIntensity = lightIntensity
        };
    }

    [JsonConstructor]
    public GlobalLightOverride(float lightColorR, float lightColorG, float lightColorB, float lightColorA, float lightIntensity)
    {
        this.lightColorR = lightColorR;
        this.lightColorG = lightColorG;
        this.lightColorB = lightColorB;
        this.lightColorA = lightColorA;
        this.lightIntensity = lightIntensity;
    }

    /// <summary>
    /// Leaves every field at 0, alpha and intensity included.
    /// </summary>
    public GlobalLightOverride() { }
}

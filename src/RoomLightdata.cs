/*
 * Stores the settings of one 2D light as plain numbers so that room data can be serialized. These
 * cover the position, rotation and scale of its transform, the light type and colour, point light
 * angles and radii, order, blend style, shadow intensity and volume opacity. Clone copies every
 * field into a new instance. The parameterless constructor gives a point light at intensity 1 with
 * everything else at 0.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

[System.Serializable]
public class RoomLightdata
{
    //Transform
    public float positionX;
    public float positionY;
    public float positionZ;
    /// <summary>
    /// Rotation is kept as four components: x, y, z and w.
    /// </summary>
    public float rotationX;
    public float rotationY;
    public float rotationZ;
    public float rotationW;
    /// <summary>
    /// Scale defaults to 0 on every axis, since the parameterless constructor does not set it.
    /// </summary>
    public float scaleX;
    public float scaleY;
    public float scaleZ;

    //light customization
    public Light2D.LightType lightType;
    /// <summary>
    /// Colour is stored as four float channels. The parameterless constructor leaves all four at 0,
    /// alpha included.
    /// </summary>
    public float lightColorR;
    public float lightColorG;
    public float lightColorB;
    public float lightColorA;
    public float lightIntensity;

    /// <summary>
    /// These angles and radii apply to point lights and default to 0.
    /// </summary>
    public float pointLightInnerAngle;
    public float pointLightOuterAngle;
    public float pointLightInnerRadius;
    public float pointLightOuterRadius;
    /// <summary>
    /// Order and blend style index are stored as given, with no range check.
    /// </summary>
    public int lightOrder;
    public int blendStyleIndex;

    public float lightShadowIntensity;
    public float lightVolumeOpacity;

    /// <summary>
    /// The object initializer runs after the parameterless constructor, so this instance's values
    /// replace all of its defaults. Every field is a value type, so the copy shares nothing with
    /// the original.
    /// </summary>
    public RoomLightdata Clone()
    {
        return new RoomLightdata()
        {
            positionX = positionX,
            positionY = positionY,
            positionZ = positionZ,
            rotationX = rotationX,
            rotationY = rotationY,
            rotationZ = rotationZ,
            rotationW = rotationW,
            scaleX = scaleX,
            scaleY = scaleY,
            scaleZ = scaleZ,

            lightType = lightType,
            lightColorR = lightColorR,
            lightColorG = lightColorG,
            lightColorB = lightColorB,
            lightColorA = lightColorA,
            lightIntensity = lightIntensity,

            pointLightInnerAngle = pointLightInnerAngle,
            pointLightOuterAngle = pointLightOuterAngle,
            pointLightInnerRadius = pointLightInnerRadius,
            pointLightOuterRadius = pointLightOuterRadius,

            lightVolumeOpacity = lightVolumeOpacity,
            lightOrder = lightOrder,
            blendStyleIndex = blendStyleIndex,
            lightShadowIntensity = lightShadowIntensity,
        };
    }

    /// <summary>
    /// Newtonsoft.Json calls this when deserializing, passing JSON properties to the parameters
    /// matched by name.
    /// </summary>
    [JsonConstructor]
    public RoomLightdata
        (float positionX,
        float positionY,
        float positionZ,
        float rotationX,
        float rotationY,
        float rotationZ,
        float rotationW,
        float scaleX,
        float scaleY,
        float scaleZ,

        Light2D.LightType lightType,
        float lightColorR,
        float lightColorG,
        float lightColorB,
        float lightColorA,
        float lightIntensity,

        float pointLightInnerAngle,
        float pointLightOuterAngle,
        float pointLightInnerRadius,
        float pointLightOuterRadius,

        int lightOrder,
        int blendStyleIndex,

        float lightShadowIntensity,
        float lightVolumeOpacity)
    {
        this.positionX = positionX;
        this.positionY = positionY;
        this.positionZ = positionZ;
        this.rotationX = rotationX;
        this.rotationY = rotationY;
        this.rotationZ = rotationZ;
        this.rotationW = rotationW;
        this.scaleX = scaleX;
        this.scaleY = scaleY;
        this.scaleZ = scaleZ;

        this.lightType = lightType;
        this.lightColorR = lightColorR;
        this.lightColorG = lightColorG;
        this.lightColorB = lightColorB;
        this.lightColorA = lightColorA;
        this.lightIntensity = lightIntensity;

        this.pointLightInnerAngle = pointLightInnerAngle;
        this.pointLightOuterAngle = pointLightOuterAngle;
        this.pointLightInnerRadius = pointLightInnerRadius;
        this.pointLightOuterRadius = pointLightOuterRadius;

        this.lightVolumeOpacity = lightVolumeOpacity;
        this.lightOrder = lightOrder;
        this.blendStyleIndex = blendStyleIndex;
        this.lightShadowIntensity = lightShadowIntensity;
    }

    public RoomLightdata()
    {
        // Only the light settings get values here. The explicit zeros match the defaults the
        // fields would have anyway.
        lightType = Light2D.LightType.Point;
        lightIntensity = 1f;
        pointLightInnerAngle = 0f;
        pointLightOuterAngle = 0f;
        pointLightInnerRadius = 0f;
        pointLightOuterRadius = 0f;
        lightOrder = 0;
        blendStyleIndex = 0;
        lightShadowIntensity = 0;
        lightVolumeOpacity = 0;
    }
}

using System;
using UnityEngine;

/// <summary>
/// A colour that JSON can hold, as {"r":..,"g":..,"b":..,"a":..} with channels from 0 to 1. A new
/// one is white, the colour that changes nothing when it tints.
/// </summary>
[Serializable]
public class SerializableColor
{
    public float r = 1f;
    public float g = 1f;
    public float b = 1f;
    public float a = 1f;

    public static SerializableColor black => new SerializableColor(0f, 0f, 0f, 1f);

    public SerializableColor()
    {
    }

    public SerializableColor(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public Color GetColor()
    {
        return new Color(r, g, b, a);
    }

    public SerializableColor Clone()
    {
        return new SerializableColor(r, g, b, a);
    }
}

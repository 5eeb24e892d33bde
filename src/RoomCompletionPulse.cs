/*
 * Serializable data for one reward choice offered after a room. Its type selects the reward logic
 * in the panel, param holds effect ids for EffectOnEiris, and id forms its localization keys.
 */
using System;
using UnityEngine;

[Serializable]
public class RoomCompletionPulse
{
    public string id;

    public enum PulseType
    {
        Creative,
        Awakening,
        Analysis,
        Desire,
        Competence,
        Expertise,
        Mastery,
        Epiphany,
        Structure,
        Action,
        Diligence,
        Preparation,
        Dexterity,
        Style,
        Collection,
        Craftsmanship,
        Ingenuity,
        Artistry,
        Virtuosity,
        Stability,
        EffectOnEiris
    }

    public PulseType type;
    public string[]  param;
    
    public float    probabilityFactor;
    public Sprite   icon;
    public Color    pulseColor;
    /// <summary>
    /// During random generation, a pulse whose minTier is above the map tier is rolled again.
    /// </summary>
    public Tier     minTier;
    public Quality  quality;
}

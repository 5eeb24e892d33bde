/*
 * Serializable description of one bar environment: its name and id, global light colour and
 * intensity, and the background and foreground prefabs.
 */
using System;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class BarEnvAsset
{
    public string envName;
    public string envId;
    public float globalLightIntensity;
    public Color globalLightColor;
    public GameObject backgroundPrefab;
    public GameObject foregroundPrefab;
}

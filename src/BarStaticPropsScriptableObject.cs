/*
 * Serializable data for one static prop level: a sprite plus a list of lights, each a prefab
 * placed at a local 2D offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BarStaticPropLevel
{
    public Sprite sprite;
    public List<BarPropLight> lights;
}

[Serializable]
public class BarPropLight
{
    public GameObject lightPrefab;
    public Vector2 localPosition;
}

/*
 * Serializable data for interactible props: each prop has a list of levels, each level a list of
 * poses, and each pose pairs a prefab with a 2D position.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class BarInteractibleProp
{
    public string name;
    public List<BarInteractiblePropLevel> levels;
}

[Serializable]
public class BarInteractiblePropLevel
{
    public List<BarInteractiblePropLevelPose> poses;
}

[Serializable]
public class BarInteractiblePropLevelPose
{
    public GameObject prefab;
    public Vector2 position;
}

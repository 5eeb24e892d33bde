/*
 * Pairs a map visual feedback type with the prefab shown for it.
 */
using System;
using DG.Tweening;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Utility;

[Serializable]
public class AreaEventFeedback
{
    public AreaEvent.MapVisualFeedback type;
    public GameObject prefab;
}

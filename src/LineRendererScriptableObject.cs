/*
 * Holds line renderer settings: gradients for drawing paths in the valid, invalid, in-progress and
 * trigger-detection states, and a list of named parameter sets for effect lines. Effect parameters
 * are looked up by id through a Dictionary built from the list on first use, with unknown ids
 * falling back to the "Default" entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Line Renderer SO")]
public class LineRendererScriptableObject : ScriptableObject
{
    public const string DEFAULT = "Default";
    
    /// <summary>
    /// GradientUsage(true) makes the inspector edit these gradients as HDR colours.
    /// </summary>
    [Header("Path renderer")]
    [GradientUsage(true)]
    public Gradient validPathColor;
    [GradientUsage(true)]
    public Gradient invalidPathColor;
    [GradientUsage(true)]
    public Gradient inProgressPathColor;
    [GradientUsage(true)]
    public Gradient triggersDetectionPathColor;
    
    [Header("Effect line renderers")]
    public List<LineRendererParameters> effectLineRendererParameters;
    private Dictionary<string, LineRendererParameters> _effectLineRendererParametersDict;

    /// <summary>
    /// A missing id returns the "Default" set, which the list must contain; the cache is not
    /// rebuilt if the list changes after the first call.
    /// </summary>
    public LineRendererParameters GetEffectLRParameters(string lrId)
    {
        if (_effectLineRendererParametersDict == null)
            PopulateEffectLRDict();

        if (!_effectLineRendererParametersDict.ContainsKey(lrId))
            return _effectLineRendererParametersDict[DEFAULT];
        
        return _effectLineRendererParametersDict[lrId];
    }
    
    private void PopulateEffectLRDict()
    {
        _effectLineRendererParametersDict = new Dictionary<string, LineRendererParameters>();
        foreach (var item in effectLineRendererParameters)
        {
            // Stores the list's own object, so changes made to a returned set also change the
            // asset's entry; the first entry for a repeated id wins.
            if (!_effectLineRendererParametersDict.ContainsKey(item.id))
                _effectLineRendererParametersDict.Add(item.id, item);
        }
    }
}

[Serializable]
public class LineRendererParameters
{
    public string id;
    public bool fadeOutTips;
    public AnimationCurve widthCurve;
    public Color color;
    public Gradient lineGradient;
    public LineTextureMode lineTextureMode;
    public Material materialOverride;
    public int sortingOrder;
    public string sortingLayerOverride;
}

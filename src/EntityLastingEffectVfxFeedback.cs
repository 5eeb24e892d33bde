/*
 * Maps an effect-method string to a VFX id for one entity's lasting effects. GetVFXId returns -1
 * when the method is unknown, and AddVFX throws if the method is already mapped.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntityLastingEffectVfxFeedback
{
    public Dictionary<string, int> vfxIdDict;

    public bool ContainsVFX(string effectMethod)
    {
        return vfxIdDict.ContainsKey(effectMethod);
    }

    public int GetVFXId(string effectMethod)
    {
        if (!ContainsVFX(effectMethod)) return -1;
        
        return vfxIdDict[effectMethod];
    }

    public void AddVFX(string effectMethod, int id)
    {
        vfxIdDict.Add(effectMethod, id);
    }

    public EntityLastingEffectVfxFeedback()
    {
        vfxIdDict = new Dictionary<string, int>();
    }
}

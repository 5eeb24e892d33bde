/*
 * Holds a serialized list of loading tips and returns the text or the id of one picked at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Loading tips SO")]
public class LoadingTipsScriptableObject : ScriptableObject
{
    [SerializeField] private List<LoadingTip> _tips;

    public string GetRandomTip()
    {
        return _tips[UnityEngine.Random.Range(0, _tips.Count)].tip;
    }
    
    /// <summary>
    /// Draws its own random index, apart from GetRandomTip, so calling both can return the id of
    /// one tip and the text of another.
    /// </summary>
    public string GetRandomTipId()
    {
        return _tips[UnityEngine.Random.Range(0, _tips.Count)].id;
    }
}

[Serializable]
public class LoadingTip
{
    public string id;
    public string tip;
}

/*
 * Weighted random picker over keys of any type, serialized through Json.NET by its protected
 * weights dictionary. Each roll draws a uniform number up to the sum of the weights and walks the
 * keys in dictionary order until the running total reaches it, so a key's chance is its weight
 * divided by the sum. GetRollParameterized rolls on a filtered and rescaled copy, leaving the
 * stored weights unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using Mitevel.Collections;
using Newtonsoft.Json;

[System.Serializable]
public class RollWeights<T>
{
    [JsonProperty] 
    protected Dictionary<T, float> _weights;

    /// <summary>
    /// Returns the stored dictionary itself, so changes made through it alter later rolls.
    /// </summary>
    public Dictionary<T, float> GetWeightsDict()
    {
        return _weights;
    }

    public T GetRoll()
    {
        return GetRollInternal(_weights, 0);
    }
    
    /// <summary>
    /// Example: weights A = 1 and B = 3 with B excluded leaves only A, which is then always
    /// returned. Modifiers for keys not present are ignored.
    /// </summary>
    public T GetRollParameterized(List<T> excludedValues, Dictionary<T, float> weightModifiers = null, int luckyCount = 0)
    {
        Dictionary<T, float> weights = new Dictionary<T, float>();

        if (_weights != null)
        {
            foreach (T val in _weights.Keys)
            {
                if (excludedValues == null || !excludedValues.Contains(val))
                {
                    weights.Add(val, _weights[val]);
                }
            }

            if (weightModifiers != null)
            {
                foreach (T key in weightModifiers.Keys)
                {
                    if (weights.ContainsKey(key))
                    {
                        weights[key] *= weightModifiers[key];
                    }
                }   
            }
        }

        return GetRollInternal(weights, luckyCount);
    }

    /// <summary>
    /// Null or empty input, or a weight sum of zero or less, logs an error and yields default(T)
    /// instead of throwing.
    /// </summary>
    private T GetRollInternal(Dictionary<T, float> weights, int luckyCount)
    {
        if (weights == null || weights.Keys.Count == 0)
        {
            WLog.LogError("Calling GetRollInternal() with null or empty dict",WLog.LogLevel.fundamental);
            return default(T);
        }

        float rollMax = 0;
        foreach (float val in weights.Values)
        {
            rollMax += val;
        }

        if (rollMax <= 0)
        {
            WLog.LogError("Calling GetRollInternal() a weight sum <= 0",WLog.LogLevel.fundamental);
            return default(T);
        }

        // Because the lower bound is above zero, a leading key with weight zero can never be
        // returned.
        float actualRoll = Random.Range(0.000001f, rollMax);
        
        float luckyRoll = 0;
        // Each lucky roll keeps the higher of two draws, so luckyCount 2 means the best of three.
        // This pushes picks toward keys later in enumeration order.
        for (int i = 0; i < luckyCount; i++)
        {
            luckyRoll = Random.Range(0.000001f, rollMax);
            if (luckyRoll > actualRoll)
            {
                actualRoll = luckyRoll;
            }
        }
        
        float rollAccumulator = 0;
        foreach (T key in weights.Keys)
        {
            float value = weights[key];
            rollAccumulator += value;
            if (actualRoll <= rollAccumulator)
            {
                return key;
            }
        }

        WLog.LogError("Didn't manage to roll anything with a roll of " + actualRoll + " against a total of " + rollMax,WLog.LogLevel.fundamental);
        return default(T);
    }
    
    [JsonConstructor]
    public RollWeights(Dictionary<T, float> weights)
    {
        this._weights = weights;
    }
    
    public RollWeights()
    {
        this._weights = new Dictionary<T, float>();
    }
}

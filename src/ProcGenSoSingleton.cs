/*
 * Hands out neural activity enhancer parameters from the assigned procedural generation asset
 * after basic checks.
 */
using UnityEngine;
using Mitevel.Patterns;

public class ProcGenSoSingleton : Singleton<ProcGenSoSingleton>
{
    public ProceduralGenerationScriptableObject progGenSo;

    public NeuralActivityEnhancerParams GetNeuralActivityEnhancerParams(int enhanceLevel)
    {
        if (progGenSo == null)
        {
            Debug.LogError("No procedural generation scriptable object assigned");
            return null;
        }

        // Only negative levels are rejected here, after logging an error. Larger levels go
        // straight to the asset, and a missing asset also returns null.
        if (enhanceLevel < 0)
        {
            Debug.LogError("Enhance level is out of range");
            return null;
        }

        return progGenSo.GetNeuralEnhanceParams(enhanceLevel, false);
    }
}

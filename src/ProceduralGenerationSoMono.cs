/*
 * Component that only holds a reference to a procedural generation asset.
 */
using UnityEngine;

public class ProceduralGenerationSoMono : MonoBehaviour
{
    public ProceduralGenerationScriptableObject procGenSo;
}

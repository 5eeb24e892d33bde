/*
 * Copies another renderer's mesh and main texture onto this object and sets its _Alpha, giving a
 * translucent copy. Initialize must run before UpdateMesh to cache the components.
 */
using UnityEngine;

public class GhostEntity: MonoBehaviour
{
    private MeshFilter _mf;
    private MeshRenderer _mr;

    public void Initialize()
    {
        _mf = GetComponent<MeshFilter>();
        _mr = GetComponent<MeshRenderer>();
        _mr.sortingOrder = 10; // Keeps ghosts drawn above the active entity
    }

    public void UpdateMesh(MeshFilter meshFilter, MeshRenderer mr, float alpha)
    {
        _mf.mesh = meshFilter.mesh;
        _mr.material.SetFloat("_Alpha", alpha);
        _mr.material.SetTexture("_MainTex", mr.material.mainTexture);
    }
}

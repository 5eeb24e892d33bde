using UnityEngine;

public class TestMeshRendererProps : MonoBehaviour
{
    private MeshRenderer mr;
    // Start is called before the first frame update
    void Start()
    {
        // Assumes a MeshRenderer on the same object; without one every Update throws on the null
        // reference.
        mr = GetComponent<MeshRenderer>();
    }

    // Update is called once per frame
    void Update()
    {
        Debug.Log(mr.sharedMaterials.Length);
        // Reading materials instantiates per-renderer copies of the shared materials, so logging
        // it changes what the renderer uses.
        Debug.Log(mr.materials.Length);
        Debug.Log(mr.sharedMaterial.name);
        
    }
}

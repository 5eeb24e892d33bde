/*
 * Stores a tree id and hash, a size multiplier, parent transforms, node, lock and link prefabs,
 * and string-keyed menu nodes; ExecuteInEditMode makes it run in the editor too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ProgressionTreeImporter : MonoBehaviour
{
    public string treeid = "PH_tree";
    public string treeHash;
    public int sizeMultiplier = 100;
    public StringProgressionTreeMenuNodeDict menuNodes; 
    [SerializeField] public Transform nodeParent;
    [SerializeField] public Transform linkParent;
    [SerializeField] public GameObject nodePrefab;
    [SerializeField] public GameObject[] nodeVisualPrefabs;
    [SerializeField] public GameObject[] lockNodeVisualPrefabs;
    [SerializeField] public GameObject linkPrefab;
    [SerializeField] public bool overrideExistingNodes;

    /// <summary>
    /// A concrete, non-generic subclass, so Unity can serialize the dictionary field.
    /// </summary>
    [System.Serializable]
    public class StringProgressionTreeMenuNodeDict : SerializableDictionary<string, ProgressionTreeMenuNode> { }

}

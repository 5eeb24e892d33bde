/*
 * Describes one grid cell: two flags, isTraversable and blocksLoS, and a list of prefab names
 * indexed by layer. SetPrefabName grows the list with null gaps as needed. Clone copies the list,
 * turning those gaps into empty strings.
 */
using System.Collections.Generic;

[System.Serializable]
public class TileData
{
    public bool isTraversable;
    public bool blocksLoS;
    public List<string> prefabNames;

    public TileData Clone()
    {
        List<string> clonedPrefabName = new List<string>();
        foreach (string prefabName in this.prefabNames)
        {
            if (prefabName == null)
            {
                clonedPrefabName.Add("");
                continue;
            }

            clonedPrefabName.Add((string)prefabName.Clone());
        }
        return new TileData(this.isTraversable, this.blocksLoS, clonedPrefabName);
    }

    /// <summary>
    /// Set the name of the prefab of the given layer (0 = floor, ...)
    /// </summary>
    public void SetPrefabName(string prefabName, int layer)
    {
        // Adjust the length of the list.
        int listLength = this.prefabNames.Count;

        // An existing layer is overwritten in place. A negative layer always throws, since any
        // count exceeds it and the index is then out of range.
        if (listLength > layer)
        {
            this.prefabNames[layer] = prefabName;
            return;
        }

        // Example: with one name stored and layer 3, nulls fill indices 1 and 2, and the name
        // lands at index 3.
        while (listLength < layer)
        {
            this.prefabNames.Add(null);
            listLength++;
        }
        
        this.prefabNames.Add(prefabName);
    }
    
    public TileData(bool isTraversable, bool blocksLoS, List<string> prefabNames)
    {
        this.isTraversable = isTraversable;
        this.blocksLoS = blocksLoS;
        this.prefabNames = prefabNames;
    }

    /// <summary>
    /// The list ends up layer + 1 long, with null at every layer below the given one.
    /// </summary>
    public TileData(bool isTraversable, bool blocksLoS, string prefabName, int layer)
    {
        this.isTraversable = isTraversable;
        this.blocksLoS = blocksLoS;
        this.prefabNames = new List<string>();
        SetPrefabName(prefabName, layer);
    }

    public TileData()
    {
        this.isTraversable = false;
        this.blocksLoS = false;
        this.prefabNames = new List<string>();
    }
}

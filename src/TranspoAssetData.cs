/*
 * Serializable record pairing two identifier strings with a flag telling whether the asset blocks
 * line of sight.
 */
using UnityEngine;

[System.Serializable]
public class TranspoAssetData
{
    public string fullId;
    public string id;
    public bool blocksLineOfSight;
    
    public TranspoAssetData(string fullId, string id, bool blocksLineOfSight)
    {
        this.fullId = fullId;
        this.id = id;
        this.blocksLineOfSight = blocksLineOfSight;
    }
    
    /// <summary>
    /// Leaves both identifiers empty rather than null.
    /// </summary>
    public TranspoAssetData()
    {
        this.fullId = "";
        this.id = "";
        this.blocksLineOfSight = false;
    }
}

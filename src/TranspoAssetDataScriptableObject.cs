/*
 * Resolves tile asset data by id through a dictionary that is built lazily from the serialized
 * list. Unknown ids log a warning and return null. An editor helper scans each biome's
 * untraversable tile prefab folder and appends entries for prefab files not yet listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Transpo asset data SO")]
public class TranspoAssetDataScriptableObject : ScriptableObject
{
    public List<TranspoAssetData> transpoAssetData;
    [SerializeField]
    private Dictionary<string, TranspoAssetData> _transpoAssetDataDict;

    public TranspoAssetData GetTranspoAssetData(string id)
    {
        if (_transpoAssetDataDict == null)
        {
            // The cache is rebuilt only while it is null.
            PopulateDataDict();
        }

        if (!_transpoAssetDataDict.ContainsKey(id))
        {
            Debug.LogWarning("_transpoAssetDataDict doesn't contain asset " + id);
            return null;
        }
            
        return _transpoAssetDataDict[id];
    }

    private void PopulateDataDict()
    {
        _transpoAssetDataDict = new Dictionary<string, TranspoAssetData>();

        foreach (TranspoAssetData data in transpoAssetData)
        {
            // Add throws on a duplicate id. Because the dictionary is assigned before this loop, a
            // throw leaves a partial cache that later lookups keep using.
            _transpoAssetDataDict.Add(data.id, data);
        }
    }

    #region Editor-only
    public void DebugPopulateTranspoDataDict()
    {
        if (transpoAssetData == null)
        {
            transpoAssetData = new List<TranspoAssetData>();
        }

        Biome[] biomes = Enum.GetValues(typeof(Biome)) as Biome[];
        foreach (var biome in biomes)
        {
            string biomeString = DescriptionParser.GetEditorUnlocalizedBiomeLabel(biome);
            // A biome without this folder makes Directory.GetFiles throw.
            string[] tilesPrefabPaths = Directory.GetFiles("Assets/Editor Default Resources/Room edition tool/Tile prefabs/" + biomeString + "/Untraversable/", "*.prefab");

            foreach (string path in tilesPrefabPaths)
            {
                FileInfo fileInfo = new FileInfo(path);
                string pathId = biomeString + "/" + fileInfo.Name;
                string id = fileInfo.Name;

                // Matching uses the file name alone. Example: a prefab with the same name in two
                // biomes gets one entry, carrying the path of the biome scanned first.
                if (transpoAssetData.Find(x => x.id == id) == null)
                {
                    transpoAssetData.Add(new TranspoAssetData(pathId, id, false));
                }
            }
        }
    }
    #endregion
}

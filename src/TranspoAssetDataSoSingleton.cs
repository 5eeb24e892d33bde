/*
 * Forwards transpo asset lookups by id to the assigned asset, returning null for unknown ids.
 */
using UnityEngine;
using Mitevel.Patterns;

public class TranspoAssetDataSoSingleton : Singleton<TranspoAssetDataSoSingleton>
{
    public TranspoAssetDataScriptableObject assetDataSo;

    public TranspoAssetData GetAssetData(string id)
    {
        TranspoAssetData transpoAssetData = assetDataSo.GetTranspoAssetData(id);

        return transpoAssetData;
    }
}

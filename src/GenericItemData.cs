/*
 * Serializable pairing of an item type with an item id. Json.NET builds it through the
 * two-argument constructor, while the parameterless one gives an undefined type and an empty id.
 */
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
public class GenericItemData
{
    public GenericItem.eItemType itemType;
    public string itemId; 
    
    [JsonConstructor]
    public GenericItemData(GenericItem.eItemType itemType, string itemId)
    {
        this.itemType = itemType;
        this.itemId = itemId;
    }
    
    public GenericItemData()
    {
        itemType = GenericItem.eItemType.undefined;
        itemId = "";
    }
}

/*
 * Generic base for concrete items: it holds an IItemizable payload in StoredData, together with an
 * id, a stack count and a new flag. Quality and value are read from StoredData. The other virtual
 * members return neutral defaults that subclasses override.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

[Serializable]
public class Item<T> : IItem where T : IItemizable
{
    public string ItemId { get; protected set; }
    public int Count { get; set; }
    public bool IsNew { get; set; }

    public T StoredData { get; protected set; }

    public virtual void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter) { }

    public virtual bool GetIsUnsellable()
    {
        return false;
    }

    public virtual string GetDataId()
    {
        return "Item id error";
    }

    public virtual string GetDataName()
    {
        return "Item name error";
    }

    public virtual string GetIconId()
    {
        return "";
    }

    /// <summary>
    /// Overrides the ID and generates a new one.
    /// Doesn't allow for handling the old ID reference
    /// </summary>
    public virtual void OverrideId()
    {
        ItemId = System.Guid.NewGuid().ToString();
        WLog.Log("Synapse OverrideId() - new id for type " + this.GetType()?.ToString() + " is " + ItemId, WLog.LogLevel.fundamental);
    }

    public virtual IItemizable GetItemizable()
    {
        return StoredData;
    }

    public virtual Quality GetQuality()
    {
        return StoredData.Quality;
    }

    public virtual bool IsUnique()
    {
        return false;
    }

    public virtual int GetValue()
    {
        return StoredData.Value;
    }

    public virtual IItem Clone()
    {
        return null;
    }

    public virtual bool GetIsUsed()
    {
        return false;
    }

    public virtual void SetNew(bool isNew)
    {
        IsNew = isNew;
    }

    /// <summary>
    /// With nameAsId, the item id is the data's own Id, so items built from the same data share it.
    /// Otherwise each item gets a fresh GUID. Count always starts at 1.
    /// </summary>
    public Item(T data, bool nameAsId = false)
    {
        StoredData = data;
        if (nameAsId)
        {
            ItemId = StoredData.Id;
        }
        else
        {
            ItemId = System.Guid.NewGuid().ToString();
        }

        Count = 1;
    }

    /// <summary>
    /// Parameter names match the property names, so Json.NET can bind the saved values.
    /// </summary>
    [JsonConstructor]
    public Item(string ItemId, int Count, bool IsNew, T StoredData)
    {
        this.ItemId = ItemId;
        this.Count = Count;
        this.IsNew = IsNew;
        this.StoredData = StoredData;
    }
    /// <summary>
    /// Leaves StoredData unset and sets ItemId to "-1" and Count to -1.
    /// </summary>
    public Item()
    {
        ItemId = "-1";
        Count = -1;
    }
}

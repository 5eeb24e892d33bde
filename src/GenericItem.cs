/*
 * Wraps any concrete inventory item (SimpleItem, SynapseItem, GearItem or SkillItem) behind one
 * IItem, so items of mixed kinds can be saved and loaded as JSON. The ItemType tag chooses the
 * concrete class. Building from an IItemizable picks it from the data's exact runtime type.
 * Loading reads ItemType from JSON and leaves the payload in _serializedData as a JObject, which
 * RestoreData or RestoreSavedData then converts to the concrete class. After that, _serializedData
 * and _data hold the same object, and most IItem members just forward to _data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using Mitevel.Transposition;

[Serializable]
public class GenericItem : IItem
{
    /// <summary>
    /// Gives the concrete class that RestoreData converts a JSON payload into for each item type.
    /// RestoreData needs ItemType to be one of these keys, and actor and undefined are not among
    /// them.
    /// </summary>
    public static Dictionary<eItemType, Type> ItemTypeToType;

    static GenericItem()
    {
        var dict = new Dictionary<eItemType, Type>();
        dict.Add(eItemType.ankh, typeof(SimpleItem));
        dict.Add(eItemType.currencyItem, typeof(SimpleItem));
        dict.Add(eItemType.fuelItem, typeof(SimpleItem));
        dict.Add(eItemType.misc, typeof(SimpleItem));
        dict.Add(eItemType.synapse, typeof(SynapseItem));
        dict.Add(eItemType.gear, typeof(GearItem));
        dict.Add(eItemType.skill, typeof(SkillItem));
        dict.Add(eItemType.ponderShard, typeof(SimpleItem));
        dict.Add(eItemType.neuralKey, typeof(SimpleItem));
        dict.Add(eItemType.fusionCatalyst, typeof(SimpleItem));
        dict.Add(eItemType.evidence, typeof(SimpleItem));

        ItemTypeToType = dict;
    }

    /// <summary>
    /// Each value is a separate bit, so values can be combined as flags. The item code here
    /// compares with == and so works with exactly one bit set.
    /// </summary>
    [System.Flags]
    public enum eItemType
    {
        undefined = 0,
        synapse = 1,
        skill = 2,
        currencyItem = 4, //Non placing item in the bag
        fuelItem = 8,
        ankh = 16, //Gain HP/Buffs
        gear = 32, //Character + extra stats
        misc = 64,
        ponderShard = 128, //Crafting currency
        neuralKey = 256,
        fusionCatalyst = 512,
        evidence = 1024,
        actor = 2048,
    }

    /// <summary>
    /// The only field that carries the item payload in JSON. It is declared as object, so Json.NET
    /// reads it back as a JObject. After conversion it holds the same instance as _data.
    /// </summary>
    [JsonProperty]
    private object _serializedData;
    /// <summary>
    /// The typed view that the forwarding members use. It is null until a data-building constructor
    /// runs or the payload is restored.
    /// </summary>
    private IItem _data;

    #region IItem

    public eItemType ItemType { get; private set; }
    public string ItemId { get; private set; }
    /// <summary>
    /// Reads and writes go to the wrapped item. With no data, reads return 0 and writes are
    /// dropped.
    /// </summary>
    public int Count
    {
        get
        {
            if (_data != null)
            {
                return _data.Count;
            }

            return 0;
        }
        set
        {
            if (_data != null)
            {
                _data.Count = value;
            }
        }
    }

    [JsonIgnore]
    public Sprite Icon { get; private set; }

    /// <summary>
    /// Returns the typed payload, which is null before a restore.
    /// </summary>
    public IItem GetData()
    {
        return _data;
    }

    public IItemizable GetItemizable()
    {
        return _data.GetItemizable();
    }
    
    public bool GetIsUnsellable()
    {
        return _data.GetIsUnsellable();
    }

    public string GetDataId()
    {
        return _data.GetDataId();
    }

    public string GetDataName()
    {
        return _data.GetDataName();
    }

    public bool GetIsUsed()
    {
        return _data.GetIsUsed();
    }
    
    public string GetIconId()
    {
        return _data.GetIconId();
    }

    public Quality GetQuality()
    {
        return _data.GetQuality();
    }

    public bool IsUnique()
    {
        return _data.IsUnique();
    }

    /// <summary>
    /// Only synapse and gear items carry a unique id in their stored data. Every other type returns
    /// an empty string.
    /// </summary>
    public string GetUniqueItemId()
    {
        if (ItemType == eItemType.synapse)
        {
            return ((SynapseItem)_data).StoredData.UniqueItemId;
        }
        if (ItemType == eItemType.gear)
        {
            return ((GearItem)_data).StoredData.UniqueItemId;
        }

        return "";
    }

    public int GetValue()
    {
        return _data.GetValue();
    }

    /// <summary>
    /// For synapse and gear, returns the stored data's Type enum as an int. Every other type gives
    /// 0.
    /// </summary>
    public int GetSubtype()
    {
        if (ItemType == eItemType.synapse)
        {
            return (int)((SynapseItem)_data).StoredData.Type;
        }
        if (ItemType == eItemType.gear)
        {
            return (int)((GearItem)_data).StoredData.Type;
        }
        
        return 0;
    }

    public void SetNew(bool isNew)
    {
    }

    public void OverrideId()
    {
        WLog.LogError("OverrideId is not implemented for GenericItem", WLog.LogLevel.fundamental);
    }
    #endregion

    public IItem Clone()
    {
        // A JObject payload means it has not been converted yet, so no typed Clone exists to call.
        // The same wrapper is returned instead of a copy.
        if (_serializedData.GetType() == typeof(JObject))
        {
            WLog.LogWarning("Didn't clone generic item properly as its _serializedData wasn't initialized", WLog.LogLevel.fundamental);
            return this;
        }

        // Each branch clones the concrete payload and wraps it with the same ItemType and ItemId.
        // The copy therefore keeps the wrapper id, while its payload comes from that class's
        // Clone.
        switch (ItemType)
        {
            case eItemType.synapse:
                var cloned = (SynapseItem)_serializedData;
                return new GenericItem(ItemType, ItemId, cloned.Clone());
            case eItemType.currencyItem:
            case eItemType.fuelItem:
            case eItemType.ankh:
            case eItemType.misc:
            case eItemType.ponderShard:
            case eItemType.neuralKey:
            case eItemType.fusionCatalyst:
            case eItemType.evidence:
                var clonedItem = (SimpleItem)_serializedData;
                return new GenericItem(ItemType, ItemId, clonedItem.Clone());
            case eItemType.gear:
                var clonedGear = (GearItem)_serializedData;
                return new GenericItem(ItemType, ItemId, clonedGear.Clone());
        }

        // Reached for skill items and any type without a branch above, and the caller then
        // receives null.
        WLog.LogError("GenericItem cloning has not been implemented for type " + ItemType.ToString(), WLog.LogLevel.fundamental);
        return null;
    }

    /// <summary>
    /// Json.NET calls this after the constructor has run. It turns a JObject payload into the class
    /// that ItemTypeToType gives for ItemType, so a gear payload becomes a GearItem. A payload that
    /// is already typed is only cast.
    /// </summary>
    [OnDeserialized]
    void RestoreData(StreamingContext context)
    {

        if (_serializedData.GetType() == typeof(JObject))
        {
            JObject u = (JObject)_serializedData;
            _data = (IItem)u.ToObject(ItemTypeToType[ItemType]);
            _serializedData = _data;
        }
        else
        {
            _data = (IItem)_serializedData;
        }
    }

    /// <summary>
    /// Unlike RestoreData, this also lets the concrete item rebuild its references through the game
    /// database and affix interpreter. Once RestoreData has converted the payload, the else branch
    /// is the one taken.
    /// </summary>
    public void RestoreSavedData(GameDataDatabase gameDataDb, AffixInterpreter affixInterpreter)
    {
        if (_serializedData.GetType() == typeof(JObject))
        {
            JObject u = (JObject)_serializedData;

            // The concrete class is chosen here by explicit checks rather than through
            // ItemTypeToType.
            if (ItemType == eItemType.synapse)
            {
                var presummed = u.ToObject<SynapseItem>();
                presummed.RestoreSavedData(gameDataDb, affixInterpreter);
                _data = presummed;
            }
            else if (ItemType == eItemType.skill)
            {
                var presummed = u.ToObject<SkillItem>();
                presummed.RestoreSavedData(gameDataDb, affixInterpreter);
                _data = presummed;
            }
            else if (ItemType == eItemType.currencyItem || ItemType == eItemType.fuelItem || ItemType == eItemType.ankh || ItemType == eItemType.misc || 
                ItemType == eItemType.ponderShard || ItemType == eItemType.neuralKey || ItemType == eItemType.fusionCatalyst || ItemType == eItemType.evidence)
            {
                var presummed = u.ToObject<SimpleItem>();
                presummed.RestoreSavedData(gameDataDb, affixInterpreter);
                _data = presummed;
            }
            else if (ItemType == eItemType.gear)
            {
                var presummed = u.ToObject<GearItem>();
                presummed.RestoreSavedData(gameDataDb, affixInterpreter);
                _data = presummed;
            }

            _serializedData = _data;
        }
        else
        {
            IItem typed = (IItem)_serializedData;
            typed.RestoreSavedData(gameDataDb, affixInterpreter);
            _data = typed;
        }
    }

    /// <summary>
    /// Parameter names match the serialized property names, so Json.NET can bind them. _data stays
    /// null until RestoreData runs.
    /// </summary>
    [JsonConstructor]
    public GenericItem(eItemType ItemType, string ItemId, object _serializedData)
    {
        this.ItemType = ItemType;
        this.ItemId = ItemId;
        this._serializedData = _serializedData;
    }

    /// <summary>
    /// Matches on the exact runtime type, so a subclass of Synapse, SkillData, SimpleItemizable or
    /// Gear matches no branch. The wrapper's ItemId is copied from the new inner item.
    /// </summary>
    public GenericItem(IItemizable data, GameDataDatabase gameDataDb, int count = 1)
    {
        if (data.GetType() == typeof(Synapse))
        {
            ItemType = eItemType.synapse;
            Synapse syn = (Synapse)data;
            _data = new SynapseItem(syn);
        }
        else if (data.GetType() == typeof(SkillData))
        {
            ItemType = eItemType.skill;
            _data = new SkillItem((SkillData)data, gameDataDb);
        }
        else if (data.GetType() == typeof(SimpleItemizable))
        {
            // Simple items take their ItemType from the itemizable itself, since several types
            // share SimpleItem. They also keep the requested count.
            SimpleItemizable item = (SimpleItemizable)data;
            ItemType = item.Type;
            _data = new SimpleItem(count, item);
        }
        else if (data.GetType() == typeof(Gear))
        {
            ItemType = eItemType.gear;
            Gear g = (Gear)data;
            _data = new GearItem(g);
        }


        _serializedData = _data;
        ItemId = _data.ItemId;
    }

    /// <summary>
    /// Wraps the given SimpleItem instance as it is, and takes ItemType from its stored data.
    /// </summary>
    public GenericItem(SimpleItem item)
    {
        _data = item;
        
        _serializedData = _data;
        ItemType = item.StoredData.Type;
        ItemId = _data.ItemId;
    }

    public GenericItem()
    {
        ItemId = "-1";
    }

    /// <summary>
    /// True only for the stackable simple types listed. Misc is stored as a SimpleItem but is not
    /// fungible, and neither are synapse, skill and gear.
    /// </summary>
    public static bool IsFungibleType(eItemType type)
    {
        switch (type)
        {
            case eItemType.currencyItem:
            case eItemType.ankh:
            case eItemType.ponderShard:
            case eItemType.neuralKey:
            case eItemType.fuelItem:
            case eItemType.fusionCatalyst:
            case eItemType.evidence:
                return true;
        }

        return false;
    }

}

/*
 * Wraps simple item data in the generic item base class. The id, name and icon come from the
 * stored data, and on load the stored data is replaced by the database entry for the saved id. The
 * matching inventory state reorders its item list by a chosen mode and then rebuilds its lookup
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public class SimpleItem : Item<SimpleItemizable>
{
    public GenericItem.eItemType GetItemType() => StoredData.Type;

    public override string GetDataId()
    {
        return StoredData.Id;
    }

    public override string GetDataName()
    {
        return StoredData.Name;
    }

    public override string GetIconId()
    {
        return StoredData.IconId;
    }

    public override void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
    {
        // Only the saved Id is used; every other stored value is replaced by whatever the database
        // returns for that Id.
        var simpleItemizable = gameDatabase.GetItemInstance(StoredData.Id);
        StoredData = simpleItemizable;
    }
    
    public override IItem Clone()
    {
        // The copy keeps the same ItemId, Count and IsNew flag but gets its own clone of the data.
        return new SimpleItem(ItemId, Count, IsNew, (SimpleItemizable)StoredData.Clone());
    }
    #region Constructors
    [JsonConstructor]
    public SimpleItem(string ItemId, int Count, bool IsNew, SimpleItemizable StoredData) : base(ItemId, Count, IsNew, StoredData) { }

    /// <summary>
    /// The count is set after the base constructor runs, overwriting whatever the base sets.
    /// </summary>
    public SimpleItem(int Count, SimpleItemizable data) : base(data, true)
    {
        this.Count = Count;
    }

    public SimpleItem() { }
    #endregion
}

[System.Serializable]
public class SimpleItemInventoryState : InventoryState<SimpleItem>
{
    public override void SortBy(InventorySortingMode sortMode)
    {
        switch (sortMode)
        {
            case InventorySortingMode.Default:
                // Default returns before the dictionary rebuild, leaving both the list and the
                // dictionary untouched.
                return;
            case InventorySortingMode.Name:
                // Each sort is ascending, and OrderBy is stable, so items with equal keys keep
                // their relative order.
                ItemList = ItemList.OrderBy(x => x.GetDataName()).ToList();
                break;
            case InventorySortingMode.Quality:
                ItemList = ItemList.OrderBy(x => x.GetQuality()).ToList();
                break;
            case InventorySortingMode.Value:
                ItemList = ItemList.OrderBy(x => x.GetValue()).ToList();
                break;
            case InventorySortingMode.ItemType:
                ItemList = ItemList.OrderBy(x => x.GetItemType()).ToList();
                break;
            // The combined Default and Name flag value falls through to default, which leaves the
            // order as it is but still rebuilds the dictionary.
            case InventorySortingMode.Default | InventorySortingMode.Name:
            default:
                break;
        }
        UpdateItemDictionary();
    }
    #region Constructors
    [JsonConstructor]
    public SimpleItemInventoryState(int nextId, List<SimpleItem> ItemList, int FilterParameter) : base(ItemList, FilterParameter) { }

    public SimpleItemInventoryState() { }
    #endregion
}

/*
 * Contract for an item with an id, a settable Count, queries for name, icon, quality and value,
 * and RestoreSavedData, which takes a GameDataDatabase and an AffixInterpreter.
 */
using UnityEngine;
public interface IItem
{
    string ItemId { get; }
    int Count { get; set; }

    bool GetIsUnsellable();

    string GetDataId();
    string GetDataName();
    bool GetIsUsed();
    IItemizable GetItemizable();
    string GetIconId();
    Quality GetQuality();

    public bool IsUnique();
    public int GetValue();
    void SetNew(bool isNew);
    void OverrideId();
    void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter);
    IItem Clone();
}

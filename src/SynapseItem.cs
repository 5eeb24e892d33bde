/*
 * Wraps one Synapse as an inventory item whose id, name, icon, quality and uniqueness come from
 * the stored Synapse, while the used flag lives on the item. After loading, RestoreSavedData swaps
 * in the rebuilt Synapse.
 */
using Newtonsoft.Json;

public class SynapseItem : Item<Synapse>
{
    public bool IsUsed { get; private set; }
    public string ComposingSkillName => StoredData.ComposingSkill;
    public string ComposingSkillId => StoredData.ComposingSkillId;
    public bool HasUnique { get; set; }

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

    public override Quality GetQuality()
    {
        return StoredData.Quality;
    }

    public override bool IsUnique()
    {
        return StoredData.IsUnique;
    }

    public void SetIsUsed(bool state)
    {
        IsUsed = state;
    }

    public override bool GetIsUsed()
    {
        return IsUsed;
    }

    public void SetComposingSkillName(string name)
    {
        StoredData.ComposingSkill = name;
    }

    public void SetComposingSkillId(string id)
    {
        StoredData.ComposingSkillId = id;
    }

    public override IItem Clone()
    {
        // The stored Synapse clone keeps only persisted fields.
        return new SynapseItem(ItemId, Count, IsNew, IsUsed, StoredData.Clone(), HasUnique);
    }

    public override void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
    {
        // After a load, IconId and the other JsonIgnore stats of StoredData are unset until this
        // has replaced StoredData.
        StoredData = StoredData.RestoreSavedData(gameDatabase, affixInterpreter);
    }

    [JsonConstructor]
    public SynapseItem(string ItemId, int Count, bool IsNew, bool IsUsed, Synapse StoredData, bool HasUnique)
        : base(ItemId, Count, IsNew, StoredData)
    {
        // Any loaded count becomes 1; only a count of 0 logs a warning first.
        if (Count == 0)
        {
            WLog.LogWarning("SynapseItem " + GetDataId() + "_" + ItemId + " cannot have a count of " + Count, WLog.LogLevel.fundamental);
        }
        this.Count = 1;

        this.IsUsed = IsUsed;
        this.HasUnique = HasUnique;
    }

    public SynapseItem(Synapse synapse)
        : base(synapse, false)
    { }

    public SynapseItem()
    { }
}

/*
 * Keeps a character's saved entity data, attributes, level data and passive-effect bookkeeping,
 * and mirrors changes onto a live TranspositionActor held in ActualEntity. Gear and mind-tree
 * effects are tracked per source under "id_effectId" keys, while the effect ids themselves are
 * merged into one list on EntityData and on the actor. Modifier changes go through the actor's
 * status component and are then followed by a recalculation of Hp bonuses that depend on other
 * attributes. XP goes to LevelData, and each level gained calls LevelData.LevelUp, which needs the
 * progression-point callback set through SetAddProgressionPointsMethod. Apart from AddAttribute,
 * every method that reaches the actor dereferences ActualEntity without a null check.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Transposition;
using Action = System.Action;

[Serializable]
public class CharacterData
{
    /// <summary>
    /// Not written to JSON. CharacterState.UpdateCharacterEntityData builds it from EntityData and
    /// EntityAttributes after loading.
    /// </summary>
    [JsonIgnore]
    public TranspositionActor ActualEntity { get; set; }
    public Dictionary<string, Mitevel.Attribute> EntityAttributes { get; internal set; }
    public Dictionary<string, string> GearPassiveEffects { get; internal set; }
    public Dictionary<string, string> MindTreePassiveEffects { get; internal set; }
    public TranspositionEntityData EntityData { get; private set; }
    public CharacterLevelData LevelData { get; private set; }

    /// <summary>
    /// Called once for each level gained, from CharacterLevelData.LevelUp. It stays null until
    /// SetAddProgressionPointsMethod is called, and both CharacterState constructors set it.
    /// </summary>
    internal Action _addProgressionPointMethod;

    public void UpdateCurrentDiscpline(int value)
    {
        ActualEntity.SetAttribute("Discipline", value, false, true, true);
    }

    public void AddAttribute(string id, long maxValue)
    {
        // Dictionary.Add throws on a duplicate id. EntityData is updated even when no actor exists
        // yet, and the actor only gets the attribute if it is present.
        EntityData.maxAttributes.Add(id, maxValue);
        ActualEntity?.StatusComponent.Attributes.Add(id, new Mitevel.Attribute(maxValue));
    }

    public void AddToCharacterXp(int xp)
    {
        // AddToXp returns the number of levels crossed, or 0 once level 100 is reached. Per-level
        // bonuses are applied once per level, so gaining two levels at once applies them twice.
        var numOfLevelIncrease = LevelData.AddToXp(xp);
        for (int i = 0; i < numOfLevelIncrease; i++)
        {
            LevelData.LevelUp(this);
        }
    }

    public void ApplyPassiveModifier(string id, PassiveModifier modifier, Mitevel.Attribute.RatioHandling ratioHandling)
    {
        ActualEntity.StatusComponent.ApplyPassiveModifier(id, modifier, ratioHandling);
        // The new modifier may change an input of a derived Hp bonus, so those bonuses are
        // recomputed after every application.
        HandleSpecialModifierInteractions(modifier);
    }

    public void RemovePassiveModifier(string id, PassiveModifier modifier)
    {
        ActualEntity.StatusComponent.RemovePassiveModifier(id, modifier);
        // Recomputed on removal as well, so a derived Hp bonus shrinks or disappears with its
        // inputs.
        HandleSpecialModifierInteractions(modifier);
    }

    void HandleSpecialModifierInteractions(PassiveModifier modifier)
    {
        // Only attributes that feed a derived Hp bonus are handled. Any other attribute name
        // matches no case and leaves Hp untouched.
        switch (ActualEntity.StatusComponent.GetFullPassiveModifierAttribute(modifier))
        {
            case "Added hp per dmg type mult":
            case "Pain dmg mult":
            case "Fear dmg mult":
            case "Grief dmg mult":
                {
                    var entityHp = ActualEntity.GetAttribute("Hp");
                    var hpDmgTypeMult = ActualEntity.GetAttribute("Added hp per dmg type mult");
                    // Each damage multiplier counts only above 100. For example, Fear 130, Grief
                    // 90 and Pain 120 give 30 + 0 + 20 = 50.
                    var dmgTypeMultTotal =
                        (long)Mathf.Max(0, ActualEntity.GetAttribute("Fear dmg mult").CurrentValue - 100) +
                        (long)Mathf.Max(0, ActualEntity.GetAttribute("Grief dmg mult").CurrentValue - 100) +
                        (long)Mathf.Max(0, ActualEntity.GetAttribute("Pain dmg mult").CurrentValue - 100);

                    // The old bonus is removed before adding a new one, so the result replaces the
                    // earlier value instead of stacking. When the rate is 0, the bonus simply
                    // stays removed.
                    entityHp.RemoveAdditiveModifier("Added hp per dmg type mult", Mitevel.Attribute.RatioHandling.Reset);
                    // With a rate of 10 and a total of 50, the bonus is floor(10 × 0.01 × 50) = 5
                    // Hp.
                    if (hpDmgTypeMult.CurrentValue != 0)
                        entityHp.AddAdditiveModifier("Added hp per dmg type mult", Mathf.FloorToInt((hpDmgTypeMult.CurrentValue * 0.01f) * dmgTypeMultTotal), Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.HIGHEST_VALUE);
                    break;
                }
            case "Added hp per 100 disc":
            case "Discipline":
                {
                    var entityHp = ActualEntity.GetAttribute("Hp");
                    var entityDisc = ActualEntity.GetAttribute("Discipline");
                    var addHpPer100Disc = ActualEntity.GetAttribute("Added hp per 100 disc");

                    entityHp.RemoveAdditiveModifier("Added hp per 100 disc", Mitevel.Attribute.RatioHandling.Reset);
                    // Uses Discipline's MaxValue, not its current value. A rate of 20 with a
                    // Discipline max of 650 gives 20 × 650 / 100 = 130 Hp.
                    if (addHpPer100Disc.CurrentValue != 0)
                        entityHp.AddAdditiveModifier("Added hp per 100 disc", (addHpPer100Disc.CurrentValue * entityDisc.MaxValue) / 100, Mitevel.Attribute.RatioHandling.Reset, Mitevel.Attribute.AttributeMethod.HIGHEST_VALUE);
                    break;
                }
        }
    }

    public void SetAddProgressionPointsMethod(Action addProgressionPointMethod)
    {
        _addProgressionPointMethod = addProgressionPointMethod;
    }

    public void AddGearPassiveEffect(string id, string effectId)
    {
        // The dictionary may be null after loading, so it is created on first use.
        GearPassiveEffects ??= new Dictionary<string, string>();

        // Combining source id and effect id lets the same effect be held separately by several
        // sources. For example, id "A" with effect "B" gives the key "A_B".
        var gearPassiveId = $"{id}_{effectId}";

        // Adding the same effect again from the same source does nothing.
        if (GearPassiveEffects.ContainsKey(gearPassiveId))
            return;

        GearPassiveEffects.Add(gearPassiveId, effectId);
        // AddPassiveEffect skips ids already listed, so an effect shared by several sources
        // appears only once in the effect lists.
        AddPassiveEffect(effectId);
    }

    public void AddMindTreePassiveEffect(string id, string effectId)
    {
        MindTreePassiveEffects ??= new Dictionary<string, string>();

        var mindTreePassiveId = $"{id}_{effectId}";

        if (MindTreePassiveEffects.ContainsKey(mindTreePassiveId))
            return;

        MindTreePassiveEffects.Add(mindTreePassiveId, effectId);
        AddPassiveEffect(effectId);
    }

    public void RemoveGearPassiveEffect(string id, string effectId)
    {
        var gearPassiveId = $"{id}_{effectId}";

        if (GearPassiveEffects == null || !GearPassiveEffects.ContainsKey(gearPassiveId))
            return;

        GearPassiveEffects.Remove(gearPassiveId);
        // The shared effect is kept while another source still holds the same effectId.
        if (!GearPassiveEffects.ContainsValue(effectId) && (MindTreePassiveEffects == null || !MindTreePassiveEffects.ContainsValue(effectId)))
            RemovePassiveEffect(effectId);
    }

    public void RemoveMindTreePassiveEffect(string id, string effectId)
    {
        var mindTreePassiveId = $"{id}_{effectId}";

        if (MindTreePassiveEffects == null || !MindTreePassiveEffects.ContainsKey(mindTreePassiveId))
            return;

        MindTreePassiveEffects.Remove(mindTreePassiveId);
        // Unlike RemoveGearPassiveEffect, this removes the effect from the lists without checking
        // whether a gear or another mind-tree entry still holds the same effectId.
        RemovePassiveEffect(effectId);
    }

    void AddPassiveEffect(string effectId)
    {
        EntityData.passiveEffects ??= new List<string>();

        // When EntityData already lists the effect, this returns before the actor's list is
        // checked. The actor is only updated when the saved list lacked the id.
        if (EntityData.passiveEffects.Contains(effectId))
            return;

        EntityData.passiveEffects.Add(effectId);

        // ActualEntity must be set here. Gear and mind-tree adds both reach this line.
        ActualEntity.PassiveEffects ??= new List<string>();

        if (ActualEntity.PassiveEffects.Contains(effectId))
            return;

        ActualEntity.PassiveEffects.Add(effectId);
    }

    void RemovePassiveEffect(string effectId)
    {
        // Each list is checked for null before removing. List.Remove drops only the first matching
        // entry.
        if (EntityData.passiveEffects != null && EntityData.passiveEffects.Contains(effectId))
            EntityData.passiveEffects.Remove(effectId);

        if (ActualEntity.PassiveEffects != null && ActualEntity.PassiveEffects.Contains(effectId))
            ActualEntity.PassiveEffects.Remove(effectId);
    }

    /// <summary>
    /// Parameter names match the property names so that Newtonsoft can bind the JSON fields to
    /// them.
    /// </summary>
    [JsonConstructor]
    public CharacterData(TranspositionEntityData EntityData, Dictionary<string, Mitevel.Attribute> EntityAttributes, Dictionary<string, string> GearPassiveEffects, Dictionary<string, string> MindTreePassiveEffects, CharacterLevelData LevelData)
    {
        this.EntityData = EntityData;

        // A skin id of "default" is replaced with "1-Base", the same starting skin that
        // CharacterState uses.
        if (EntityData.graphicsComponent.skinId == "default")
            EntityData.graphicsComponent.skinId = "1-Base";

        // Saves without level data start at level 1.
        this.LevelData = LevelData ?? new CharacterLevelData();
        this.EntityAttributes = EntityAttributes;
        this.GearPassiveEffects = GearPassiveEffects;
        this.MindTreePassiveEffects = MindTreePassiveEffects;

        for (int i = 2; i < 100; i++)
        {
            this.LevelData.CalculateXpToNextLevel(i);
        }
    }

    /// <summary>
    /// Creates a level-1 character with no entity data or attributes. EntityData has a private
    /// setter and is only assigned by the JSON constructor.
    /// </summary>
    public CharacterData()
    {
        EntityData = null;
        EntityAttributes = null;
        LevelData = new CharacterLevelData();
    }
}

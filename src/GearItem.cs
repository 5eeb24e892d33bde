/*
 * Represents one owned piece of gear that pushes its stats onto the character and later withdraws
 * them. ApplyGearStats applies the main affixes for coats and trinkets, or rewrites the shared
 * "Auto-attack" skill from glove data for gloves, and then applies the extra affixes.
 * ClearGearStats mirrors it, restoring the initial auto-attack when gloves are removed. Passive
 * modifiers are keyed by item id, main or extra, affix index and modifier index, so removal finds
 * them only if the affix lists are in the same order as when they were applied. Both paths end by
 * recomputing the auto-attack range from the item in equipment slot 0 and refreshing the cached
 * skill.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using static Mitevel.Attribute;
using Mitevel.Transposition;

public class GearItem : Item<Gear>
{
    /// <summary>
    /// -1 means unequipped; the constructors default to it and GearInventoryState updates it.
    /// </summary>
    public int EquippedSlot { get; set; }

    /// <summary>
    /// Changed only through SetIsUsed.
    /// </summary>
    public bool IsUsed { get; private set; }

    /// <summary>
    /// ignoreAffixes skips only the extra AffixData. Main affixes and the glove rewrite still
    /// apply.
    /// </summary>
    public void ApplyGearStats(GameState gameState, GameDataDatabase gameDatabase, bool ignoreAffixes = false)
    {
        Gear gear = this.StoredData;        
        // The lookup runs before the switch, so every gear type needs an "Auto-attack" entry in
        // the skill inventory.
        SkillItem equippedAutoSkillItem = gameState.characterState.skillInventory.ItemsPerItemId["Auto-attack"];
        // The position of each main affix becomes part of its modifier keys.
        int affixIndex = 0;
        switch (gear.Type)
        {
            case GearType.Coat:
            // Only coats and trinkets apply MainAffixData; gloves use their auto-attack fields
            // instead.
            case GearType.Trinket:

                if (gear.MainAffixData != null)
                {
                    foreach (var affixData in gear.MainAffixData)
                    {
                        ApplyGearAffix(affixData, affixIndex, true, gameState);
                        affixIndex++;
                    }
                }

                break;
            case GearType.Gloves:

                //Set auto gear skill IF gloves are the item being equipped
                EffectTargetType targetType;
                // Converts the glove's skill target type into effect target flags. ALLY stays
                // ALLY, while SELF and FOE both become FOE.
                switch (gear.GloveAutoAttackTargetType)
                {
                    case SkillTargetType.ALLY:

                        targetType = EffectTargetType.ALLY;

                        break;
                    case SkillTargetType.SELF:

                        targetType = EffectTargetType.FOE;

                        break;
                    case SkillTargetType.FOE:

                        targetType = EffectTargetType.FOE;

                        break;
                    default:

                        // Any other value allows both ally and foe targets.
                        targetType = EffectTargetType.ALLY | EffectTargetType.FOE;

                        break;
                }

                var unlinkedEffect = gear.GloveAutoAttackEffect;

                // A fresh effect is built from the glove effect's name. Its duration is overridden
                // only when positive, so 0 leaves modifiedDuration unset.
                SkillDataSerializableEffect modifiedEffect = new(unlinkedEffect.Name, targetType);
                if (unlinkedEffect.Duration > 0) modifiedEffect.modifiedDuration = unlinkedEffect.Duration;

                var EffectApplicationAttributesAttributes = unlinkedEffect.EffectApplicationAttributes?.GetAttributes();
                // A missing attribute set becomes an empty one, so effectAttributes is never null.
                if (EffectApplicationAttributesAttributes == null)
                {
                    EffectApplicationAttributesAttributes = new();
                }

                modifiedEffect.effectAttributes = EffectApplicationAttributesAttributes;

                modifiedEffect.modifiedModifiers = new List<SerializableModifiedEffectMod>();

                // Buckets 0 to 3 mark the source list (application, duration, ending, tick), so
                // each stored value can be matched back to its modifier array.
                AddChangedEffectModifierData(modifiedEffect.modifiedModifiers, unlinkedEffect.OnApplicationModifiers, 0);
                AddChangedEffectModifierData(modifiedEffect.modifiedModifiers, unlinkedEffect.DurationModifiers, 1);
                AddChangedEffectModifierData(modifiedEffect.modifiedModifiers, unlinkedEffect.OnEndingModifiers, 2);
                AddChangedEffectModifierData(modifiedEffect.modifiedModifiers, unlinkedEffect.OnTickModifiers, 3);

                // Stores a clone rather than modifiedEffect itself.
                List<SkillDataSerializableEffect> effects = new() { modifiedEffect.Clone() };

                // Replaces the skill's entire effect list with the single glove effect.
                equippedAutoSkillItem.StoredData.effectData = effects;

                // With no area set, the attack covers a 1x1 area.
                equippedAutoSkillItem.StoredData.areaOfEffect = string.IsNullOrEmpty(gear.GloveAreaOfEffect) ? "1x1" : gear.GloveAreaOfEffect;

                equippedAutoSkillItem.StoredData.requiredCenterTargetType = gear.GloveAutoAttackTargetType;

                equippedAutoSkillItem.StoredData.IconId = gear.GloveAutoAttackIconID;

                equippedAutoSkillItem.StoredData.instantCost = gear.GloveAutoAttackApCost;

                //The glove attack itself + any attribute % modifiers that may dynamically affect range
                equippedAutoSkillItem.StoredData.range = gear.GloveAutoAttackRange + (int)gameState.characterState.characterData.ActualEntity.GetAttribute("AA increased range").CurrentValue;

                equippedAutoSkillItem.StoredData.requiresLineOfSight = true;

                break;
            // Soulshards add nothing beyond their extra affixes.
            case GearType.SOULSHARD:
                break;

            default:
                break;
        }

        if (!ignoreAffixes)
        {
            // Counted separately from the main affixes; the "_extra" part of the key keeps the two
            // sets apart.
            int extraAffixIndex = 0;

            if (gear.AffixData != null)
            {
                foreach (var affixData in gear.AffixData)
                {
                    ApplyGearAffix(affixData, extraAffixIndex, false, gameState);
                    extraAffixIndex++;
                }
            }
        }

        //Update auto skill to make sure we catch dynamic percentage modifications to its range
        UpdateAutoAttackSkill(gameState, gameDatabase);
    }

    /// <summary>
    /// Recomputes the auto-attack range from the item in equipment slot 0, or from a base of 1 when
    /// that slot is empty, then refreshes the cached skill. For example, an empty slot with an
    /// attribute value of 2.9 gives 1 + 2 = 3.
    /// </summary>
    private static void UpdateAutoAttackSkill(GameState gameState, GameDataDatabase gameDatabase)
    {
        SkillItem equippedAutoSkillItem = gameState.characterState.skillInventory.ItemsPerItemId["Auto-attack"];

        // An empty id means no item. Otherwise the id must be present in the gear lookup.
        GearItem mainGearItem = string.IsNullOrEmpty(gameState.characterState.gearInventory.equippedItems[0]) ? null : gameState.characterState.gearInventory.ItemsPerItemId[gameState.characterState.gearInventory.equippedItems[0]]; 

        if (mainGearItem != null)
        {
            equippedAutoSkillItem.StoredData.range = mainGearItem.StoredData.GloveAutoAttackRange + (int)gameState.characterState.characterData.ActualEntity.GetAttribute("AA increased range").CurrentValue;
        }
        else
        {
            equippedAutoSkillItem.StoredData.range = 1 + (int)gameState.characterState.characterData.ActualEntity.GetAttribute("AA increased range").CurrentValue;
        }

        equippedAutoSkillItem.UpdateCachedSkill(gameDatabase);
    }

    private void ApplyGearAffix(AffixData affixData, int affixIndex, bool isMain, GameState gameState)
    {
        int modifierIndex = 0;

        foreach (var modifier in affixData.affixModifiers)
        {
            // Modifiers on "Discipline" are applied as a percentage of the collective total; all
            // others use traditional ratio handling.
            RatioHandling ratioHandling = modifier.aMod.stringValue == "Discipline" ? RatioHandling.PercOfCollectiveTotal : RatioHandling.Traditional;

            switch (modifier.aMod.ModifierType)
            {
                case AffixModifier.AffixModifierType.AutoAttackEffectAttributeModAdd:

                    // Edits the first effect of the current auto-attack skill under the name
                    // stringValue + stringValue2. The amount is chosenValue minus 100, so 125 adds
                    // 25.
                    gameState.characterState.skillInventory.ItemsPerItemId["Auto-attack"].GetSkill().Effects[0].EffectApplicationAttributes.AddToAttribute(
                        modifier.aMod.stringValue + modifier.aMod.stringValue2,
                        modifier.chosenValue - 100,
                        true);
                    break;

                case AffixModifier.AffixModifierType.GearAttributeAdd:

                    // The key is rebuilt identically in RemoveGearAffixStats; for example, item
                    // "G1", main affix 0, modifier 2 gives "G1_main_0-2".
                    gameState.characterState.characterData.ApplyPassiveModifier(
                        ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue, false, modifier.chosenValue, 0),
                        ratioHandling);
                    break;

                case AffixModifier.AffixModifierType.GearAttributeAddWithSuffix:

                    gameState.characterState.characterData.ApplyPassiveModifier(
                        ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue + modifier.aMod.stringValue2, false, modifier.chosenValue, 0),
                        ratioHandling);
                    break;

                case AffixModifier.AffixModifierType.GearAttributeMult:

                    gameState.characterState.characterData.ApplyPassiveModifier(
                        ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue, true, 0L, modifier.chosenValue * 0.01f),
                        ratioHandling);
                    break;

                case AffixModifier.AffixModifierType.GearAttributeMultWithSuffix:

                    gameState.characterState.characterData.ApplyPassiveModifier(
                        ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue + modifier.aMod.stringValue2, true, 0L, modifier.chosenValue * 0.01f),
                        ratioHandling);
                    break;

                case AffixModifier.AffixModifierType.GearPassiveEffectAdd:

                    // Keyed only by ItemId and the effect name, not by affix or modifier index.
                    gameState.characterState.characterData.AddGearPassiveEffect(ItemId, modifier.aMod.stringValue);

                    break;

                case AffixModifier.AffixModifierType.SummonSkillDuration:
                    break;
                default:
                    break;
            }

            // The index advances for every modifier, including ignored types, so it always equals
            // the modifier's position in affixModifiers.
            modifierIndex++;
        }
    }

    /// <summary>
    /// Unlike ApplyGearStats, it has no ignoreAffixes flag and always removes the extra affixes.
    /// </summary>
    public void ClearGearStats(GameState gameState, GameDataDatabase gameDataDatabase)
    {
        Gear gear = StoredData;
        int affixIndex;

        switch (gear.Type)
        {
            case GearType.Coat:
            case GearType.Trinket:

                // Starts at 0, matching the main-affix numbering used when the stats were applied.
                affixIndex = 0;

                if (gear.MainAffixData != null)
                {
                    foreach (var affixData in gear.MainAffixData)
                    {
                        RemoveGearAffixStats(affixData, affixIndex, true, gameState);
                        affixIndex++;
                    }
                }

                break;
            case GearType.Gloves:

                //Restore auto attack back to default if auto gear unequipped
                RestoreDefaultAutoAttack(gameState, gameDataDatabase);

                // Gloves have no main affixes to remove; the restored skill replaces the rewritten
                // one.
                break;

            default:
                break;
        }

        // Mirrors the extra-affix numbering from ApplyGearStats so the same keys are produced.
        int extraAffixIndex = 0;

        if (gear.AffixData != null)
        {
            foreach (var affixData in gear.AffixData)
            {
                RemoveGearAffixStats(affixData, extraAffixIndex, false, gameState);
                extraAffixIndex++;
            }
        }

        //Update auto skill to make sure we catch dynamic percentage modifications to its range
        UpdateAutoAttackSkill(gameState, gameDataDatabase);
    }

    /// <summary>
    /// Puts the auto-attack item from the initial character state into the current skill list at
    /// the same index, then rebuilds the lookup and range. If either list lacks "Auto-attack",
    /// nothing changes. No Clone is called here.
    /// </summary>
    public static void RestoreDefaultAutoAttack(GameState gameState, GameDataDatabase gameDataDatabase)
    {
        SkillItem gearStateAutoSkillItem = gameState.GetInitialCharacterState().skillInventory.ItemList.Find(x => x.ItemId == "Auto-attack");

        if (gearStateAutoSkillItem != null)
        {
            int index = gameState.characterState.skillInventory.ItemList.FindIndex(x => x.ItemId == "Auto-attack");

            if (index != -1)
            {
                gameState.characterState.skillInventory.ItemList[index] = gearStateAutoSkillItem;
                gameState.characterState.skillInventory.UpdateItemDictionary();
                UpdateAutoAttackSkill(gameState, gameDataDatabase);
            }
        }
    }

    private void RemoveGearAffixStats(AffixData affixData, int affixIndex, bool isMain, GameState gameState)
    {
        int modifierIndex = 0;

        // Each case rebuilds the same key and PassiveModifier values that ApplyGearAffix used for
        // the same affix position.
        foreach (var modifier in affixData.affixModifiers)
        {
            switch (modifier.aMod.ModifierType)
            {
                case AffixModifier.AffixModifierType.SummonSkillDuration:
                    break;

                case AffixModifier.AffixModifierType.GearAttributeAdd:

                    gameState.characterState.characterData.RemovePassiveModifier(ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue, false, modifier.chosenValue, 0));
                    break;

                case AffixModifier.AffixModifierType.GearAttributeAddWithSuffix:

                    gameState.characterState.characterData.RemovePassiveModifier(ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue + modifier.aMod.stringValue2, false, modifier.chosenValue, 0));
                    break;

                case AffixModifier.AffixModifierType.GearAttributeMult:

                    gameState.characterState.characterData.RemovePassiveModifier(ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue, true, 0L, modifier.chosenValue * 0.01f));
                    break;

                case AffixModifier.AffixModifierType.GearAttributeMultWithSuffix:

                    gameState.characterState.characterData.RemovePassiveModifier(ItemId + (isMain ? "_main" : "_extra") + "_" + affixIndex.ToString() + "-" + modifierIndex.ToString(),
                        new PassiveModifier(modifier.aMod.stringValue + modifier.aMod.stringValue2, true, 0L, modifier.chosenValue * 0.01f));
                    break;

                case AffixModifier.AffixModifierType.GearPassiveEffectAdd:

                    gameState.characterState.characterData.RemoveGearPassiveEffect(ItemId, modifier.aMod.stringValue);

                    break;

                default:
                    break;
            }

            // Advances for every modifier, matching the indexing in ApplyGearAffix.
            modifierIndex++;
        }
    }

    /// <summary>
    /// Records only the modifiers whose value has been changed, as (bucket, position, value). For
    /// example, a changed OnTickModifiers[2] gives (3, 2, value). A null list or array adds
    /// nothing.
    /// </summary>
    private void AddChangedEffectModifierData(List<SerializableModifiedEffectMod> referenceList, Modifier[] modifiers, int bucket)
    {
        if (referenceList == null || modifiers == null) return;

        for (int i = 0; i < modifiers.Length; i++)
        {
            var tMod = modifiers[i];
            if (tMod.HasValueBeenModified)
            {
                referenceList.Add(new SerializableModifiedEffectMod(
                    bucket,
                    i,
                    tMod.Value
                    ));
            }

        }
    }

    public override bool GetIsUnsellable()
    {
        return Unsellable;
    }

    public sealed override string GetDataId()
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

    public override bool IsUnique()
    {
        return StoredData.IsUnique;
    }

    public override Quality GetQuality()
    {
        return StoredData.Quality;
    }

    public void SetIsUsed(bool state)
    {
        IsUsed = state;
    }

    public bool Unsellable { get; set; }

    public override bool GetIsUsed()
    {
        // Logs on every call, including each item read during an InUse sort.
        WLog.Log("Gear item " + GetDataName() + " is used = " + IsUsed, WLog.LogLevel.fundamental);

        return IsUsed;
    }

    public override IItem Clone()
    {
        // Copies the flags and slot, and clones StoredData through Gear.Clone.
        return new GearItem(ItemId, Count, IsNew, IsUsed, Unsellable, StoredData.Clone(), EquippedSlot);
    }

    public override void RestoreSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter)
    {
        // Null StoredData stays null.
        StoredData = StoredData?.RestoreSavedData(gameDatabase, affixInterpreter);
    }

    /// <summary>
    /// Constructor to recreate gear from the state of another piece of gear
    /// </summary>
    [JsonConstructor]
    public GearItem(string itemId, int count, bool isNew, bool isUsed, bool unsellable, Gear storedData, int equippedSlot) : base(itemId, count, isNew, storedData)
    {
        // Non-stackable logic
        if (Count == 0)
        {
            // Only a count of 0 triggers the warning.
            WLog.LogWarning("GearItem " + this.GetDataId() + "_" + ItemId + " cannot have a count of " + Count, WLog.LogLevel.fundamental);
        }

        // Gear never stacks, so any saved count becomes 1; for example, a saved 3 silently becomes
        // 1.
        Count = 1;
        IsUsed = isUsed;
        EquippedSlot = equippedSlot;
        Unsellable = unsellable;
    }

    public GearItem(Gear gear)
        : base(gear, nameAsId: false)
    {
        // New gear starts unequipped, and IsUsed keeps its default of false.
        EquippedSlot = -1;
    }

    /// <summary>
    /// Also starts unequipped.
    /// </summary>
    public GearItem() { EquippedSlot = -1; }
}

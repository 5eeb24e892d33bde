/*
 * Serializable entry for one interactible: id, minimum Tier, roll weight, InteractibleType,
 * interaction string and actor flag. The nested enum numbers each type explicitly, so reordering
 * members leaves stored values unchanged.
 */
using System;

[Serializable]
public struct InteractibleData
{
    public string id;
    public Tier minTier;
    public float rollWeight;
    public InteractibleType interatibleType;
    public string interactionString;
    public bool isActor;

    public enum InteractibleType
    {
        WeakLootChance = 0,
        DamageExplode = 1,
        UtilityExplodeStayAlive = 2,
        InteractibleApplyEffect = 3,
        LootShards = 4,
        CurrencyItem = 5,
        UtilityExplodeAndDie = 6,
        HighLootChance = 7,
        InteractibleGiveReward = 8
    }
}

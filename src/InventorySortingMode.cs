/*
 * Sorting modes are single-bit flags from Default to HeldCount, so one value can hold a
 * combination, such as Name|Quality, which is 6.
 */
using UnityEngine;

using System;

[Flags]
public enum InventorySortingMode
{
    Default = 1 << 0,
    Name = 1 << 1,
    Quality = 1 << 2,
    Value = 1 << 3,
    ItemType = 1 << 4,
    InUse = 1 << 5,
    Tier = 1 << 6,
    Tags = 1 << 7,
    EffectSlotNumber = 1 << 8,
    SynapseRange = 1 << 9,
    SynapseAPCost = 1 << 10,
    SynapseCD = 1 << 11,
    SynapseDisciplineCost = 1 << 12,  
    HeldCount = 1 << 13
}

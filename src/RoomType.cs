/*
 * Room types are single-bit flags with none as zero, so a mask such as COMBAT|BOSS, value 17, can
 * cover several.
 */
using UnityEngine;

using System;

[Flags]
public enum RoomType
{
    none = 0,
    COMBAT = 1 << 0,
    HORDE_COMBAT = 1 << 1,
    ELITE_COMBAT = 1 << 2,
    TRAVELLER = 1 << 3,
    BOSS = 1 << 4,
    NEUTRAL = 1 << 5,
    MERCHANT = 1 << 6,
    CHEST = 1 << 7,
    START = 1 << 8,
    ARENA = 1 << 9,
    QUALITY_COMBAT = 1 << 10,
    STORY = 1 << 11,
    FINAL = 1 << 12,
}

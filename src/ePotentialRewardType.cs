/*
 * Reward kinds are single-bit flags, so a mask like SKILL|CURRENCY, value 6, can offer several.
 */
using System;
using UnityEngine;

[Flags]
public enum ePotentialRewardType
{
    SYNAPSE = 1 << 0,
    SKILL = 1 << 1,
    CURRENCY = 1 << 2,
    EXPERIENCE = 1 << 3,
    CURRENCY_ITEM = 1 << 4,
    GEAR_ITEM = 1 << 5,
    ANKH = 1<<6,
    PONDER_SHARD = 1<<7,
    NEURAL_KEY = 1<< 8,
    FUSION_CATALYST = 1 << 9,
    EVIDENCE = 1 << 10,
}

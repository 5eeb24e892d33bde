/*
 * Gear tags are single bits, so several can be combined in one value.
 */
using System;

[Flags]
public enum GearTags
{
    Defense = 1 << 0,
    Offense = 1 << 1,
    InstantDamage = 1 << 2,
    Dot = 1 << 3,
    SpecialGloves = 1 << 4,
}

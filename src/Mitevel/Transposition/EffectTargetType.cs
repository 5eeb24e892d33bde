/*
 * Enums that describe effects. Alignment and target type are bit flags, so their values combine
 * with bitwise OR. Effect type and interrupt type are single choices.
 */
using System;

namespace Mitevel.Transposition
{
    [Flags]
    public enum EffectAlignment
    {
        NONE = 0,
        Defense = 1,
        Offense = 2
    }

    [Flags]
    public enum EffectTargetType
    {
        TILE = 1,
        SELF = 2,
        CASTER = 4,
        ALLY = 8,
        FOE = 16,
    }

    public enum EffectType
    {
        Instant,
        Lasting,
        Ticking
    }

    public enum EffectInterruptType
    {
        damaging,
        nonDamaging,
        all
    }
}

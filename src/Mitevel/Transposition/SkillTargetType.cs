/*
 * Flag set of allowed skill targets; members combine with bitwise OR.
 */
using System;

namespace Mitevel.Transposition
{
    [Flags]
    public enum SkillTargetType
    {
        ANY = 1,
        EMPTY_TILE = 2,
        SELF = 4,
        ALLY = 8,
        FOE = 16,
    }
}

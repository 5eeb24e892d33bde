using System;
using Newtonsoft.Json;

//AI Goal to accomplish
//It's stating what is the enemy priority to focus on during that turn
// it helps to make the logic between different behaviors

[Flags]
public enum AIGoal
{
    /// <summary>
    /// These are bit flags, so several goals can be combined into one value. ANY is a separate bit
    /// of its own; it does not combine the other bits.
    /// </summary>
    KILL_ENEMY = 1 << 0,
    PROTECT_SELF = 1 << 1,
    PROTECT_ALLY = 1 << 2,
    HEAL_SELF = 1 << 3,
    HEAL_ALLY = 1 << 4,
    MOVE = 1 << 5,
    STOCKPILE = 1 << 6,
    ANY = 1 << 7,
}

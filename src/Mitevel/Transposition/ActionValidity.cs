/*
 * Outcome of checking an action: VALID, or one reason it cannot run, such as range, AP, cooldown
 * or line of sight.
 */
namespace Mitevel.Transposition
{
    public enum ActionValidity
    {
        VALID,
        INVALID_TILE,
        INVALID_TARGET,
        INVALID_PATH,
        OUT_OF_RANGE,
        INSUFFICIENT_AP,
        INSUFFICIENT_AWARENESS,
        ROOTED,
        IN_COOLDOWN,
        LOCKED,
        LOS,
        GROUNDED,
        INSUFFICIENT_HP,
        TOO_UNSTABLE,
        TOO_MANY_IMPULSES
    }
}

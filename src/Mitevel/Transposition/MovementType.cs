/*
 * Names the two movement kinds, dash and pushPull.
 */
namespace Mitevel.Transposition
{
    public enum MovementType
    {
        dash, pushPull
    }
}

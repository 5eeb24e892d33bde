/*
 * Input contexts an interpreter can report, with NONE at zero as the default value.
 */
namespace Mitevel.InputManaging
{
    public enum InputContextOptions
    {
        NONE,
        TRANSPOSITION,
        HUB,
        MAIN_MENU
    }
}

namespace Mitevel.Utility
{
    /// <summary>
    /// The game's colour helpers, named apart from UnityEngine.ColorUtility: VictoryMenuAnimation
    /// imports the name and calls none yet.
    /// </summary>
    public static class ColorUtility
    {
    }
}

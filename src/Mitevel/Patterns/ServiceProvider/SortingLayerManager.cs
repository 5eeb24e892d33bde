namespace Mitevel.Patterns.ServiceProvider
{
    /// <summary>
    /// The rendering layers of the isometric world, numbered as IsometricWorldManager's layer
    /// argument counts them: the ground is layer 0.
    /// </summary>
    public static class SortingLayerManager
    {
        public enum Level
        {
            background = 0
        }
    }
}

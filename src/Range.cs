namespace System
{
    /// <summary>
    /// An affix tier's value range, as the data stores it ({"min": 2, "max": 5}). Rolls take any
    /// value from min to max, both included. Declared here, it hides the runtime's own Range
    /// (start and end indices) in the files that import System.
    /// </summary>
    [Serializable]
    public struct Range
    {
        public int min;
        public int max;

        public Range(int min, int max)
        {
            this.min = min;
            this.max = max;
        }
    }
}

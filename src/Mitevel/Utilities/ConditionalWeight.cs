namespace Mitevel.Utilities
{
    /// <summary>
    /// Only its Category is called: a Reward is given one, NONE when it is bound to no category.
    /// </summary>
    public static class ConditionalWeight
    {
        public enum Category
        {
            NONE
        }
    }
}

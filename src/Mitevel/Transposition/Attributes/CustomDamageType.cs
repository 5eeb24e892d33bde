namespace Mitevel.Transposition.Attributes
{
    /// <summary>
    /// Value of a damage effect's "Custom" modifier, marking where the damage came from.
    /// </summary>
    public enum CustomDamageType
    {
        ally_burst_on_death
    }
}

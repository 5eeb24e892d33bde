public partial class TranspositionObjectiveTargetEntityState
{
    /// <summary>
    /// An objective keyed by this id counts every target of its kind, whatever the target's own id.
    /// </summary>
    public const string WILDCARD_IDENTIFIER = "*";
    public int killCount;
    public int targetCount;
    /// <summary>
    /// A target of zero counts as reached immediately, since killCount starts at zero.
    /// </summary>
    public bool HasReachedTargetCount() { return killCount >= targetCount; }
    public TranspositionObjectiveTargetEntityState(int targetCount)
    {
        this.targetCount = targetCount;
        killCount = 0;
    }

    public TranspositionObjectiveTargetEntityState()
    {
        targetCount = 0;
        killCount = 0;
    }
}

public partial class TranspositionObjectiveTargetEntityState
{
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

public class RoomCommitmentInfo
{
    public int currentCommitmentValue;
    public int maxCommitmentValue;
    public float reducedCommitmentPerExtraTurn;
    public int latestTurnForMaxCommitment;

    /// <summary>
    /// Copies go through the three-argument constructor, which sets maxCommitmentValue from
    /// currentCommitmentValue, so a copy made after the current value has dropped reports that
    /// dropped value as its maximum.
    /// </summary>
    public RoomCommitmentInfo Clone()
    {
        return new RoomCommitmentInfo(currentCommitmentValue, reducedCommitmentPerExtraTurn, latestTurnForMaxCommitment);
    }
    
    /// <summary>
    /// The maximum always starts equal to the current value given here.
    /// </summary>
    public RoomCommitmentInfo(int currentCommitmentValue, float reducedCommitmentPerExtraTurn, int latestTurnForMaxCommitment)
    {
        this.currentCommitmentValue = currentCommitmentValue;
        this.maxCommitmentValue = currentCommitmentValue;
        this.reducedCommitmentPerExtraTurn = reducedCommitmentPerExtraTurn;
        this.latestTurnForMaxCommitment = latestTurnForMaxCommitment;
    }

    /// <summary>
    /// Parameterless constructor for deserializers; every field stays at its default of zero.
    /// </summary>
    public RoomCommitmentInfo() {}
}

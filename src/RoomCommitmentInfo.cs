public class RoomCommitmentInfo
{
    public int currentCommitmentValue;
    public int maxCommitmentValue;
    public float reducedCommitmentPerExtraTurn;
    public int latestTurnForMaxCommitment;

    /// <summary>
    /// Copies go through the three-argument constructor and then take this instance's
    /// maxCommitmentValue, so a copy made after the current value has dropped keeps the
    /// original maximum.
    /// </summary>
    public RoomCommitmentInfo Clone()
    {
        RoomCommitmentInfo copy = new RoomCommitmentInfo(currentCommitmentValue, reducedCommitmentPerExtraTurn, latestTurnForMaxCommitment);
        copy.maxCommitmentValue = maxCommitmentValue;
        return copy;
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

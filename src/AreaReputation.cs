/// <summary>
/// Pairs an area id with a reputation level, sent with reputation-reached notifications.
/// </summary>
public struct AreaReputation
{
    public string areaId;
    public ReputationLevel reputationLevel;

    public AreaReputation(string areaId, ReputationLevel reputationLevel)
    {
        this.areaId = areaId;
        this.reputationLevel = reputationLevel;
    }
}

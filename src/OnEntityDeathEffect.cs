/// <summary>
/// Pairs a trigger team with an effect id in a serializable record; it holds no logic.
/// </summary>
[System.Serializable]
public class OnEntityDeathEffect
{
    public Condition.eTeam triggerTeam;
    public string effectId;

    public OnEntityDeathEffect(Condition.eTeam triggerTeam, string effectId)
    {
        this.triggerTeam = triggerTeam;
        this.effectId = effectId;
    }
}

/// <summary>
/// ENTITY_SPEED is the only heuristic and, as 0, is the default.
/// </summary>
public enum TurnFlowHeuristic
{
    /// <summary>
    /// Initiative/heap order is determined by SPD attribute, with ties broken by id
    /// </summary>
    ENTITY_SPEED
}

/// <summary>
/// Imported with "using static" by AITurnState, which reaches into nothing of it.
/// </summary>
public static class ActorTurnManager
{
}

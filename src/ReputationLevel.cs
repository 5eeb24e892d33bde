/// <summary>
/// count comes last, so its value, 5, equals the number of levels before it.
/// </summary>
public enum ReputationLevel
{
    unwelcome,
    tolerated,
    trusted,
    esteemed,
    renowned,
    count
}

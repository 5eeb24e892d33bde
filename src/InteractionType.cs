/// <summary>
/// Kinds of interaction, each given an explicit number from 0 to 4.
/// </summary>
public enum InteractionType
{
    EFFECT = 0,
    REWARD = 1,
    CAST = 2,
    KILL = 3,
    MERCHANT = 4
}

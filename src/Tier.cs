/// <summary>
/// Tiers alternate with their BOSS variants, so T2 is 4 and T2_BOSS is 5.
/// </summary>
public enum Tier
{
    T0,
    T0_BOSS,
    T1,
    T1_BOSS,
    T2,
    T2_BOSS,
    T3,
    T3_BOSS,
    T4,
    T4_BOSS,
    T5,
    T5_BOSS
}

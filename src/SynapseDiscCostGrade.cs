/// <summary>
/// Grades ordered from Special at 0 down to F_minus at 16.
/// </summary>
public enum SynapseDiscCostGrade
{
    Special,
    S_plusPlus,
    S_plus,
    S,
    A_plus,
    A,
    B_plus,
    B,
    C_plus,
    C,
    D_plus,
    D,
    E_plus,
    E,
    F_plus,
    F,
    F_minus,
}

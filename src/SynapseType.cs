/// <summary>
/// The three synapse kinds, FORM, EFFECT and EFFICIENCY, with FORM as the default.
/// </summary>
public enum SynapseType
{
    FORM,
    EFFECT,
    EFFICIENCY
}

namespace Mitevel.Transposition
{
    /// <summary>
    /// Named by EntityController's type aliases; no code reaches into it.
    /// </summary>
    public class EffectTargeting
    {
    }
}

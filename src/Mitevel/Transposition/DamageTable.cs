namespace Mitevel.Transposition
{
    /// <summary>
    /// Imported statically by SkillItemTooltipWidget; no code reaches into it.
    /// </summary>
    public static class DamageTable
    {
    }
}

namespace Mitevel.Transposition
{
    /// <summary>
    /// A hit's feedback: how much damage it dealt, of which type, and what it struck first (a
    /// barrier, a shield, thorns).
    /// </summary>
    public class DamageParameterWrapper : GenericEffectParameterWrapper
    {
        public DamageType DamageType;
        public bool HitShield;
        public bool HitBarrier;
        public bool HitThorns;

        public DamageParameterWrapper(Effect effect, TranspositionEntity target, long value, DamageType damageType,
            bool hitShield = false, bool hitBarrier = false, bool hitThorns = false)
            : base(EffectWrapperType.damage, effect, target, value)
        {
            DamageType = damageType;
            HitShield = hitShield;
            HitBarrier = hitBarrier;
            HitThorns = hitThorns;
        }
    }
}

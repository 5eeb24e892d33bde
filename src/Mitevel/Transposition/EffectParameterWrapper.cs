namespace Mitevel.Transposition
{
    /// <summary>
    /// Everything an effect routine works from: the effect, who casts it on whom, the skill action
    /// it comes from (null outside a cast) and, when previewing, the simulation it writes to
    /// instead of the entities.
    /// </summary>
    public class EffectParameterWrapper : GenericEffectParameterWrapper
    {
        public TranspositionEntity caster;
        public SkillAction action;
        public SkillSimulationResult skillSimulationResult;
        /// <summary>
        /// Scales what a tick deals; 0 means it was never set, which counts as 1.
        /// </summary>
        public float multiplier;

        public EffectParameterWrapper(Effect effect, TranspositionEntity caster, TranspositionEntity target,
            SkillAction action = null, SkillSimulationResult skillSimulationResult = null)
            : base(EffectWrapperType.other, effect, target, 0)
        {
            this.caster = caster;
            this.action = action;
            this.skillSimulationResult = skillSimulationResult;
            multiplier = 0f;
        }
    }
}

namespace Mitevel.Transposition
{
    /// <summary>
    /// What an applied effect did to one target, as the effect feedback shows it: the effect, the
    /// target, the amount and which kind of feedback it gets.
    /// </summary>
    public class GenericEffectParameterWrapper
    {
        public enum EffectWrapperType
        {
            damage,
            heal,
            other
        }

        public Effect Effect;
        public TranspositionEntity Target;
        public long Value;
        /// <summary>
        /// Whether the effect's label is shown over the target.
        /// </summary>
        public bool DisplayText;
        public EffectWrapperType WrapperType;

        public GenericEffectParameterWrapper(EffectWrapperType wrapperType, Effect effect, TranspositionEntity target, long value, bool displayText = true)
        {
            WrapperType = wrapperType;
            Effect = effect;
            Target = target;
            Value = value;
            DisplayText = displayText;
        }
    }
}

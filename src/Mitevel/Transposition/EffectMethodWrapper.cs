namespace Mitevel.Transposition
{
    /// <summary>
    /// The routines EffectInterpreter registers for one effect name: what applying it does, what
    /// removing it undoes and what it does on each tick. An effect registered without a removal or
    /// tick routine does nothing at that point.
    /// </summary>
    public class EffectMethodWrapper
    {
        public delegate void EffectMethod(EffectParameterWrapper parameters);

        public readonly EffectMethod onApplication;
        public readonly EffectMethod onRemoval;
        public readonly EffectMethod onTick;

        public EffectMethodWrapper(EffectMethod onApplication, EffectMethod onRemoval = null, EffectMethod onTick = null)
        {
            this.onApplication = onApplication;
            this.onRemoval = onRemoval ?? DoNothing;
            this.onTick = onTick ?? DoNothing;
        }

        private static void DoNothing(EffectParameterWrapper parameters)
        {
        }
    }
}

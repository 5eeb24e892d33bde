namespace Mitevel.Transposition
{
    /// <summary>
    /// An effect that did not take on an entity, and why.
    /// </summary>
    public class FailedEffectInformation
    {
        public enum MissType
        {
            /// <summary>The target's state or attributes withstood it.</summary>
            RESISTED,
            /// <summary>It could not apply at all.</summary>
            FAILED
        }

        public TranspositionEntity entity;
        public MissType missType;

        public FailedEffectInformation(TranspositionEntity entity, MissType missType)
        {
            this.entity = entity;
            this.missType = missType;
        }
    }
}

namespace Mitevel.Transposition
{
    /// <summary>
    /// A dash or push/pull an effect caused: the effect's parameters, whether the target moved at
    /// all and whether something stopped it on the way.
    /// </summary>
    public class MoveEffectParameterWrapper
    {
        public EffectParameterWrapper param;
        public MovementType movementType;
        public bool moved;
        public bool wasMovementInterrupted;

        public MoveEffectParameterWrapper(EffectParameterWrapper param, MovementType movementType, bool moved, bool wasMovementInterrupted)
        {
            this.param = param;
            this.movementType = movementType;
            this.moved = moved;
            this.wasMovementInterrupted = wasMovementInterrupted;
        }
    }
}

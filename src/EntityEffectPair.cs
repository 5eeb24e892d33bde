/*
 * Pairs an entity with an effect; both are set at construction and are read-only from outside.
 */
using Mitevel.Transposition;

public class EntityEffectPair
{
    public TranspositionEntity Entity { get; private set; }
    public Effect Effect { get; private set; }

    public EntityEffectPair(TranspositionEntity entity, Effect effect)
    {
        Entity = entity;
        Effect = effect;
    }
}

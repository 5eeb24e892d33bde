namespace Mitevel.Transposition
{
    /// <summary>
    /// An entity and the method name of an effect that concerns it, such as one it reflected.
    /// </summary>
    public class EntityAndEffectMethod
    {
        public TranspositionEntity entity;
        public string effectMethod;

        public EntityAndEffectMethod(TranspositionEntity entity, string effectMethod)
        {
            this.entity = entity;
            this.effectMethod = effectMethod;
        }
    }
}

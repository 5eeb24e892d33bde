using Mitevel.Basics;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Interacting with the entity on the target tile. Interaction is null when that tile holds
    /// nothing to interact with.
    /// </summary>
    public class InteractionAction : Action
    {
        public const string INTERACTION_ACTION_NAME = "Interaction";

        public EntityInteractionComponent Interaction { get; private set; }

        public InteractionAction(TranspositionActor caster, EntityInteractionComponent interaction, Position2D targetPosition,
            int apCost, int awarenessCost, int instabilityCost, ActionValidity validity, bool triggersDetection)
            : base(string.IsNullOrEmpty(interaction?.InteractionName) ? INTERACTION_ACTION_NAME : interaction.InteractionName,
                caster, validity, targetPosition, apCost, awarenessCost, 0, instabilityCost, triggersDetection)
        {
            Interaction = interaction;
        }
    }
}

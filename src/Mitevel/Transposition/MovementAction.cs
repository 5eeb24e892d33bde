using Mitevel.Basics;
using Mitevel.Pathfinding;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A move along a path. APCost is the path's cost; AvailableInstants is what the actor had
    /// when the move was built, -1 when the AP budget was not checked.
    /// </summary>
    public class MovementAction : Action
    {
        public const string MOVEMENT_ACTION_NAME = "Movement";

        public Path Path { get; private set; }
        public int AvailableInstants { get; private set; }
        /// <summary>
        /// Set for a move the actor did not choose; the builder's moves are never forced.
        /// </summary>
        public bool IsForced { get; private set; }

        public MovementAction(int apCost, int availableInstants, int awarenessCost, int instabilityCost, TranspositionActor caster,
            ActionValidity validity, Position2D targetPosition, Path path, bool triggersDetection, bool isForced)
            : base(MOVEMENT_ACTION_NAME, caster, validity, targetPosition, apCost, awarenessCost, 0, instabilityCost, triggersDetection)
        {
            Path = path;
            AvailableInstants = availableInstants;
            IsForced = isForced;
        }
    }
}

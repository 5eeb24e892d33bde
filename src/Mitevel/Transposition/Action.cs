using Mitevel.Basics;
using Mitevel.TurnBasedEncounter;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A built action, valid or not: who acts, where, what it costs and whether it can be done
    /// (Validity). The builder fills the costs and validity; the interpreter executes it.
    /// </summary>
    public abstract class Action : IAction
    {
        public string Name { get; protected set; }
        public TranspositionEntity Caster { get; protected set; }
        IEntity IAction.Caster => Caster;
        public ActionValidity Validity { get; protected set; }
        public Position2D TargetPosition { get; protected set; }
        public int APCost { get; protected set; }
        public int AwarenessCost { get; protected set; }
        public int MaxHpCost { get; protected set; }
        public int InstabilityCost { get; protected set; }
        /// <summary>
        /// True when doing this makes an unaware patient notice the player.
        /// </summary>
        public bool TriggersDetection { get; protected set; }

        protected Action(string name, TranspositionEntity caster, ActionValidity validity, Position2D targetPosition,
            int apCost, int awarenessCost, int maxHpCost, int instabilityCost, bool triggersDetection)
        {
            Name = name;
            Caster = caster;
            Validity = validity;
            TargetPosition = targetPosition;
            APCost = apCost;
            AwarenessCost = awarenessCost;
            MaxHpCost = maxHpCost;
            InstabilityCost = instabilityCost;
            TriggersDetection = triggersDetection;
        }
    }
}

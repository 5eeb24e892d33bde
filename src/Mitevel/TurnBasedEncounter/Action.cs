/*
 * Contracts for actions. IAction exposes a name and the casting entity. IActionInterpreter either
 * runs an action with the AP spent, plus an optional callback and a delayed flag, or simulates it
 * and returns the result.
 */
using System;
using Mitevel.Basics;
using Mitevel.Loading;
using Mitevel.Mechanics;
using Mitevel.Transposition;

namespace Mitevel.TurnBasedEncounter
{
    public interface IAction
    {
        public string Name { get; }

        public IEntity Caster { get; }
    }

    public interface IActionInterpreter : ICallbackSubject
    {
        public void ExecuteAction(Mitevel.Transposition.Action action, int apSpent, System.Action callback = null, bool isDelayed = false);
        public SkillSimulationResult SimulateAction(Mitevel.Transposition.Action action, int apSpent);
    }
}

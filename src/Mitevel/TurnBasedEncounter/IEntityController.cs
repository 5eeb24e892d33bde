/*
 * Contract for an entity controller with turn-start and update calls.
 */
using UnityEngine;
using Mitevel.Transposition;

namespace Mitevel.TurnBasedEncounter
{
    public interface IEntityController
    {
        public void StartTurn();
        public void Update();
    }
}

/*
 * Contract for a turn-based encounter that also accepts callbacks. It covers initialising, working
 * out turn order and updating, and it adds, removes or updates its TranspositionEntity set.
 */
using System.Collections.Generic;
using Mitevel.Transposition;

namespace Mitevel.TurnBasedEncounter
{
    public interface ITurnBasedEncounterManageable : ICallbackSubject
    {
        public void CalculateTurnOrder();
        public void Initialize();
        public void Update();
        public void AddEntity(TranspositionEntity entity);
        public void RemoveEntity(EntityID id);
        public void UpdateEntities(List<TranspositionEntity> entities);
    }
}

/*
 * State and controls of an encounter: turn AP, actor count, position in the turn, turn number,
 * combat, room-exit and pause state. It can also move on to the next controller and look up
 * entities by ID or actors by index.
 */
using Mitevel.Transposition;

namespace Mitevel.TurnBasedEncounter
{
    public interface ITurnBasedEncounterManager
    {
        public int TurnAp { get; }
        public int NumberOfActors { get; }
        public int InTurnIndex { get; }
        public int CurrentTurn { get; }
        public bool IsOutOfCombat { get; }
        public PlayerRoomExitState ExitRoomState { get; }
        public bool IsPaused { get; }

        public void ProceedToNextController();
        public void AddToTurnAp(int value);
        public void SetIsOutOfCombat(bool state);
        public void SetCanExitRoom(PlayerRoomExitState state);
        public TranspositionEntity GetEntity(EntityID id);
        public TranspositionActor GetActor(int index);
    }
}

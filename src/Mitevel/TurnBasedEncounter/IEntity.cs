/*
 * Contract for an encounter entity: identity, team, position, death state and the Towering flag.
 * It also reads and writes named attributes and sets the current HP percentage.
 */
using Mitevel.Basics;
using Mitevel.Transposition;

namespace Mitevel.TurnBasedEncounter
{
    public interface IEntity
    {
        public EntityID EID { get; }
        public string Id { get; }

        public int Team { get; }

        public Position2D Position { get; }

        public bool IsDead { get; }

        public bool Towering { get; }

        public Attribute GetAttribute(string name);
        /// <summary>
        /// canGoOverMax and canGoUnderZero default to false, so a caller must opt in before a value
        /// can go above the maximum or below zero.
        /// </summary>
        public void SetAttribute(string name, long value, bool isMax, bool canGoOverMax = false, bool canGoUnderZero = false);
        public void SetPosition(Position2D position);
        public void SetTeam(int team);
        public void SetCurrentHpPercentage();
    }
}

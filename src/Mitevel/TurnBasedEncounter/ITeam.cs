/*
 * Minimal team contract exposing a TeamID and a name.
 */
namespace Mitevel.TurnBasedEncounter
{
    public interface ITeam
    {
        public TeamID ID { get; }
        public string Name { get; }
    }
}

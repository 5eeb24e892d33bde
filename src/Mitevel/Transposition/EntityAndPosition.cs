using Mitevel.Basics;

namespace Mitevel.Transposition
{
    /// <summary>
    /// An entity a skill reaches and the tile it ends on once pushes, pulls and swaps resolve.
    /// </summary>
    public class EntityAndPosition
    {
        public TranspositionEntity entity;
        public Position2D pos;

        public EntityAndPosition(TranspositionEntity entity, Position2D pos)
        {
            this.entity = entity;
            this.pos = pos;
        }
    }
}

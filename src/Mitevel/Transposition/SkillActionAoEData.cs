using System.Collections.Generic;
using Mitevel.Basics;

namespace Mitevel.Transposition
{
    /// <summary>
    /// A skill's area laid on the grid: the tiles it covers and the farthest Manhattan distance
    /// from its center among them.
    /// </summary>
    public class SkillActionAoEData
    {
        public List<Position2D> affectedPos;
        public int maxManhatthanDist;

        public SkillActionAoEData(List<Position2D> affectedPos, int maxManhatthanDist)
        {
            this.affectedPos = affectedPos;
            this.maxManhatthanDist = maxManhatthanDist;
        }
    }
}

/*
 * A path node answers whether it is walkable under three ignore switches.
 */
using Mitevel.Basics;

namespace SettlersEngine
{
    public interface IPathNode
    {
        bool IsWalkable(bool ignoresEntities, bool ignoreInvisible, bool ignoreTileEffect);
    }
}

using System.Collections.Generic;
using Mitevel.Basics;
using SettlersEngine;

namespace Mitevel.Tiles
{
    /// <summary>
    /// One cell of the tile grid: its terrain flags, the entity standing on it, the room exit it
    /// leads to and the tile effects lying on it. It is the node type that SpatialAStar searches.
    /// </summary>
    public class Tile : IPathNode
    {
        public Position2D Position { get; private set; }

        public bool Traversable { get; private set; }

        /// <summary>
        /// True when the terrain blocks line of sight, or when the held entity does (a towering
        /// one, see SetEntity and SetEntityBlocksLos).
        /// </summary>
        public bool BlocksLoS => _blocksLoS || (_entityBlocksLoS && HeldEntity.IsReal());

        /// <summary>
        /// The MapRoom.Exits value this tile leads through, 0 when it is no exit.
        /// </summary>
        public int Exit { get; private set; }

        /// <summary>
        /// EntityID.fake when nothing stands here, never null.
        /// </summary>
        public EntityID HeldEntity { get; private set; }

        public List<TileEffect> AppliedEffects { get; private set; }

        private bool _blocksLoS;
        private bool _entityBlocksLoS;


        public void SetTraversable(bool traversable)
        {
            Traversable = traversable;
        }

        public void SetBlocksLoS(bool blocksLos)
        {
            _blocksLoS = blocksLos;
        }

        public void SetExit(int exit)
        {
            Exit = exit;
        }

        public void SetEntity(EntityID entity, bool blocksLos)
        {
            HeldEntity = entity;
            _entityBlocksLoS = blocksLos;
        }

        public void SetEntityBlocksLos(bool blocksLos)
        {
            _entityBlocksLoS = blocksLos;
        }

        public void ClearEntity()
        {
            HeldEntity = EntityID.fake;
            _entityBlocksLoS = false;
        }

        /// <summary>
        /// The argument order is IPathNode's: the first lets the held entity through (any entity),
        /// the second lets it through only when it is invisible, the third skips the tile effects
        /// that player pathfinding avoids. With no argument, the tile must be traversable, empty
        /// and free of such effects.
        /// </summary>
        public bool IsWalkable(bool enemyCheck = false, bool playerCheck = false, bool ignoreFootingTiles = false)
        {
            if (!Traversable)
            {
                return false;
            }

            if (HeldEntity.IsReal() && !enemyCheck && !(playerCheck && HeldEntity.invisible))
            {
                return false;
            }

            if (!ignoreFootingTiles)
            {
                for (int i = 0; i < AppliedEffects.Count; i++)
                {
                    if (AppliedEffects[i].avoidedByPlayerPathfinding)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each tile effect is cloned as well, so the copy's durations run on their own.
        /// </summary>
        public Tile Clone()
        {
            Tile clone = new Tile(Position, Traversable, _blocksLoS);
            clone.Exit = Exit;
            clone.HeldEntity = HeldEntity;
            clone._entityBlocksLoS = _entityBlocksLoS;
            foreach (TileEffect effect in AppliedEffects)
            {
                clone.AppliedEffects.Add(effect.Clone());
            }

            return clone;
        }


    #region Constructor

        /// <summary>
        /// A tile of no position that nothing can enter (TooltipWidget&lt;Tile&gt; asks for a
        /// parameterless constructor).
        /// </summary>
        public Tile() : this(Position2D.invalid, false, false)
        {
        }

        public Tile(Position2D position, bool traversable, bool blocksLoS)
        {
            Position = position;
            Traversable = traversable;
            _blocksLoS = blocksLoS;
            Exit = 0;
            HeldEntity = EntityID.fake;
            AppliedEffects = new List<TileEffect>();
        }
    #endregion Constructor
    }
}

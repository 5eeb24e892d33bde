using System.Collections.Generic;
using Mitevel.Basics;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Casting a skill at a target: the skill and its effects, the tiles and entities its area
    /// reaches (with where each entity ends up after pushes, pulls and swaps), the tiles a dash
    /// crosses, and how the cast came about (on death, auto cast, while unaware or invisible).
    /// </summary>
    public class SkillAction : Action
    {
        public Skill Skill { get; private set; }
        public List<Effect> Effects { get; private set; }
        public int SkillRange { get; private set; }
        public List<Position2D> TilesMovedThrough { get; private set; }
        public List<Position2D> AffectedTiles { get; set; }
        public int AoEMaxManhattanDist { get; private set; }
        public List<EntityAndPosition> AffectedEntities { get; set; }
        /// <summary>
        /// Turns before a delayed skill goes off; 0 for an immediate cast.
        /// </summary>
        public int CastingDelay { get; private set; }
        public bool IsDelayed => CastingDelay > 0;
        /// <summary>
        /// For a skill that retargets on cast, the entity that stood on the target tile.
        /// </summary>
        public TranspositionEntity DelayedSkillTargetEntity { get; private set; }
        public bool RetargetsOnCast { get; private set; }
        public bool HasDash { get; private set; }
        public bool HasTeleport { get; private set; }
        public bool HasSwap { get; private set; }
        public int PushPullValue { get; private set; }
        public bool OnDeath { get; private set; }
        public bool CastWhileUnaware { get; private set; }
        public bool CastWhileInvisible { get; private set; }
        public bool AutoCast { get; private set; }
        /// <summary>
        /// Set when the cast only partly happens, as for a dash that passes through entities.
        /// </summary>
        public bool PartialCast { get; private set; }
        public bool IsApCostReduced { get; private set; }
        public bool IgnoreSpawn { get; private set; }
        /// <summary>
        /// Positions the skill is cast again from, if it echoes.
        /// </summary>
        public List<Position2D> EchoPositions { get; private set; }
        public int EchoCount { get; private set; }
        public int EchoIndex { get; private set; }
        /// <summary>
        /// The affected tiles grouped in the waves the visuals play them in; set when the cast is
        /// shown.
        /// </summary>
        public List<SkillCastWave> CastWaves { get; set; }

        public SkillAction(Skill skill, int apCost, int awarenessCost, int maxHpCost, int instabilityCost, string name,
            TranspositionEntity caster, ActionValidity validity, Position2D targetPosition, List<Effect> effects, int skillRange,
            List<Position2D> tilesMovedThrough, List<Position2D> affectedTiles, int aoEMaxManhattanDist,
            List<EntityAndPosition> affectedEntities, int castingDelay, TranspositionEntity delayedSkillTargetEntity, bool retargetsOnCast,
            bool hasDash, bool hasTeleport, bool hasSwap, int pushPullValue, bool onDeath, bool triggersDetection,
            bool castWhileUnaware, bool castWhileInvisible, bool autoCast, bool partialCast, bool isApCostReduced,
            bool ignoreSpawn, List<Position2D> echoPositions, int echoCount = 0, int echoIndex = 0)
            : base(name, caster, validity, targetPosition, apCost, awarenessCost, maxHpCost, instabilityCost, triggersDetection)
        {
            Skill = skill;
            Effects = effects ?? new List<Effect>();
            SkillRange = skillRange;
            TilesMovedThrough = tilesMovedThrough ?? new List<Position2D>();
            AffectedTiles = affectedTiles ?? new List<Position2D>();
            AoEMaxManhattanDist = aoEMaxManhattanDist;
            AffectedEntities = affectedEntities ?? new List<EntityAndPosition>();
            CastingDelay = castingDelay;
            DelayedSkillTargetEntity = delayedSkillTargetEntity;
            RetargetsOnCast = retargetsOnCast;
            HasDash = hasDash;
            HasTeleport = hasTeleport;
            HasSwap = hasSwap;
            PushPullValue = pushPullValue;
            OnDeath = onDeath;
            CastWhileUnaware = castWhileUnaware;
            CastWhileInvisible = castWhileInvisible;
            AutoCast = autoCast;
            PartialCast = partialCast;
            IsApCostReduced = isApCostReduced;
            IgnoreSpawn = ignoreSpawn;
            EchoPositions = echoPositions;
            EchoCount = echoCount;
            EchoIndex = echoIndex;
        }
    }
}

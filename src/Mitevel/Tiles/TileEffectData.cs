/*
 * Defines a tile effect template as loaded game data: per-tier effect ids plus the consumption,
 * targeting, duration, pathfinding and VFX settings that a placed TileEffect carries.
 * Newtonsoft.Json builds instances through the constructor marked JsonConstructor, matching JSON
 * properties to its parameter names. The parameterless constructor gives an editable default with
 * every tier from T0 to T5 present and empty. Clone returns a copy whose tier dictionary is
 * separate from the source's, so editing one copy's ids leaves the other alone.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;
using Newtonsoft.Json;

namespace Mitevel.Tiles
{
    public class TileEffectData : IGameData
    {
        public enum CastingTeam
        {
            allies, enemies, neutral
        }

        public string Id
        {
            get;
            set;
        }

        public string name;

        /// <summary>
        /// Maps each tier to an effect id. It can be null, for instance when the JSON leaves it
        /// out, and Clone handles that case.
        /// </summary>
        public Dictionary<Tier, string> effectIdsPerTier;
        public bool alwaysUseT0;
        public TileEffect.ConsumeType consumeType;
        public CastingTeam defaultCastingTeam;
        public EffectTargetType targetType;
        public Faction excludedFactions;
        public int duration;
        public bool interruptsMovement;
        public bool unclearable;
        public bool onlyAppliesWhenStoppingOnTile;
        public bool dontRemoveEffectIfWhenMovingOnItAgain;
        public bool avoidedByPlayerPathfinding;
        public bool appliesOnEntities;
        public string spawnVfx;
        public string lastingVfx;
        public string onTriggerVfx;
        public string moveVfx;

        /// <summary>
        /// Copies the tier map entry by entry into a fresh dictionary; a null map becomes an empty
        /// one rather than staying null. Every other field is passed straight to the full
        /// constructor in its parameter order.
        /// </summary>
        public IGameData Clone()
        {
            Dictionary<Tier, string> clonedIdsPerTier = new Dictionary<Tier, string>();
            if(effectIdsPerTier != null)
            {
                foreach(Tier tier in effectIdsPerTier.Keys)
                {
                    clonedIdsPerTier.Add(tier, effectIdsPerTier[tier]);
                }
            }

            return new TileEffectData(Id, name, clonedIdsPerTier, alwaysUseT0, consumeType, defaultCastingTeam, targetType, duration, interruptsMovement, unclearable, onlyAppliesWhenStoppingOnTile, dontRemoveEffectIfWhenMovingOnItAgain, excludedFactions, avoidedByPlayerPathfinding, appliesOnEntities, spawnVfx, lastingVfx, onTriggerVfx, moveVfx);
        }

        /// <summary>
        /// The parameter names match the JSON property names, including the capitalised Id, and
        /// that is how the serializer binds them; renaming a parameter changes which JSON key feeds
        /// it.
        /// </summary>
        [JsonConstructor]
        public TileEffectData(string Id, string name, Dictionary<Tier, string> effectIdsPerTier, bool alwaysUseT0, TileEffect.ConsumeType consumeType, CastingTeam defaultCastingTeam, EffectTargetType targetType, int duration, bool interruptsMovement, bool unclearable, bool onlyAppliesWhenStoppingOnTile, bool dontRemoveEffectIfWhenMovingOnItAgain, Faction excludedFactions, bool avoidedByPlayerPathfinding, bool appliesOnEntities, string spawnVfx, string lastingVfx, string onTriggerVfx, string moveVfx)
        {
            this.Id = Id;
            this.name = name;
            this.effectIdsPerTier = effectIdsPerTier;
            this.alwaysUseT0 = alwaysUseT0;
            this.consumeType = consumeType;
            this.defaultCastingTeam = defaultCastingTeam;
            this.targetType = targetType;
            this.duration = duration;
            this.interruptsMovement = interruptsMovement;
            this.unclearable = unclearable;
            this.onlyAppliesWhenStoppingOnTile = onlyAppliesWhenStoppingOnTile;
            this.dontRemoveEffectIfWhenMovingOnItAgain = dontRemoveEffectIfWhenMovingOnItAgain;
            this.excludedFactions = excludedFactions;
            this.avoidedByPlayerPathfinding = avoidedByPlayerPathfinding;
            this.appliesOnEntities = appliesOnEntities;
            this.spawnVfx = spawnVfx;
            this.lastingVfx = lastingVfx;
            this.onTriggerVfx = onTriggerVfx;
            this.moveVfx = moveVfx;
        }

    #region Constructor

        /// <summary>
        /// Defaults for a new, empty entry: consumed on exit, neutral team, targets FOE, duration
        /// -1, no excluded factions, and avoided by player pathfinding. Ids and VFX names start as
        /// empty strings.
        /// </summary>
        public TileEffectData()
        {
            Id = "";
            name = "";
            effectIdsPerTier = new Dictionary<Tier, string>()
            {
                {Tier.T0, "" },
                {Tier.T1, "" },
                {Tier.T2, "" },
                {Tier.T3, "" },
                {Tier.T4, "" },
                {Tier.T5, "" },
            };
            alwaysUseT0 = false;
            consumeType = TileEffect.ConsumeType.consumedOnExit;
            defaultCastingTeam = CastingTeam.neutral;
            targetType = EffectTargetType.FOE;
            duration = -1;
            interruptsMovement = false;
            unclearable = false;
            onlyAppliesWhenStoppingOnTile = false;
            dontRemoveEffectIfWhenMovingOnItAgain = false;
            avoidedByPlayerPathfinding = true;
            excludedFactions = Faction.none;
            appliesOnEntities = false;
            spawnVfx = "";
            lastingVfx = "";
            onTriggerVfx = "";
            moveVfx = "";
        }
    #endregion constructor
    }
}

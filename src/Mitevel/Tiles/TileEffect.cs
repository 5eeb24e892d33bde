/*
 * Describes one effect placed on a tile: its resolved Effect, the entity that cast it, how it is
 * consumed, whom it targets and which VFX it plays. Its fields mirror TileEffectData, but with a
 * concrete effect and caster instead of per-tier ids. The constructor starts currentDuration equal
 * to duration, so the two are kept side by side.
 */
using Mitevel.Basics;
using Mitevel.Transposition;
using UnityEngine;


namespace Mitevel.Tiles
{
    public class TileEffect
    {
        public enum ConsumeType
        {
            none, consumedOnEnter, consumedOnExit
        }

        public string id;
        public string name;
        public TranspositionEntity caster;
        public Effect effect;
        public ConsumeType consumeType;
        public EffectTargetType targetType;
        public Faction excludedFactions;
        public int duration;
        public int currentDuration;
        public bool interruptsMovement;
        public bool unclearable;
        public bool onlyAppliesWhenStoppingOnTile;
        public bool dontRemoveEffectIfWhenMovingOnItAgain;
        public bool avoidedByPlayerPathfinding;
        public bool appliesOnEntities;

        public string spawnVfx;
        public string lastingVfx;
        public string onTriggerVfx;
        public EntityID emanatedFrom;

        /// <summary>
        /// Copies caster through Clone(true) and effect through its own Clone, then builds the copy
        /// with the constructor, so currentDuration is not carried over. For example, an effect
        /// with duration 3 and currentDuration 1 clones with currentDuration 3. Both caster and
        /// effect must be non-null here.
        /// </summary>
        public TileEffect Clone() 
        {
            return new TileEffect(id, name, caster.Clone(true), effect.Clone(), consumeType, targetType, duration, interruptsMovement, unclearable, onlyAppliesWhenStoppingOnTile, dontRemoveEffectIfWhenMovingOnItAgain, excludedFactions, avoidedByPlayerPathfinding, appliesOnEntities, spawnVfx, lastingVfx, onTriggerVfx, emanatedFrom);
        }


        /// <summary>
        /// emanatedFrom is optional and defaults to null; every other argument is stored as given.
        /// </summary>
        public TileEffect(string id, string name, TranspositionEntity caster, Effect effect, ConsumeType consumeType, EffectTargetType targetType, int duration, bool interruptsMovement, bool unclearable, bool onlyAppliesWhenStoppingOnTile, bool dontRemoveEffectIfWhenMovingOnItAgain, Faction excludedFactions, bool avoidedByPlayerPathfinding, bool appliesOnEntities, string spawnVfx, string lastingVfx, string onTriggerVfx, EntityID emanatedFrom = null)
        {
            this.id = id;
            this.name = name;
            this.caster = caster;
            this.effect = effect;
            this.consumeType = consumeType;
            this.targetType = targetType;
            this.duration = duration;
            this.interruptsMovement = interruptsMovement;
            this.unclearable = unclearable;
            this.onlyAppliesWhenStoppingOnTile = onlyAppliesWhenStoppingOnTile;
            this.dontRemoveEffectIfWhenMovingOnItAgain = dontRemoveEffectIfWhenMovingOnItAgain;
            this.excludedFactions = excludedFactions;
            this.currentDuration = duration;
            this.avoidedByPlayerPathfinding = avoidedByPlayerPathfinding;
            this.appliesOnEntities = appliesOnEntities;
            this.spawnVfx = spawnVfx;
            this.lastingVfx = lastingVfx;
            this.onTriggerVfx = onTriggerVfx;
            this.emanatedFrom = emanatedFrom;
        }
    }
}

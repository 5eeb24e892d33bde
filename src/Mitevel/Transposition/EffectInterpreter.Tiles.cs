using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Tiles;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Tile effects: laying them on tiles and taking them off (for TileEffectManager), applying them
    /// to the entities that enter or stand on them, the effects that create, clear or spread them,
    /// trails and emanations, and what each ground does to whoever stands in it.
    /// </summary>
    public partial class EffectInterpreter
    {
        #region Tiles (TileEffectManager)
        /// <summary>
        /// Lays a tile effect on a tile and shows it.
        /// </summary>
        public void AddEffectToTile(Tile tile, TileEffect tEffect, bool useMoveVfx)
        {
            tile.AppliedEffects.Add(tEffect);
            CallbackNotify(AudioVisualEventOrchestrator.ADD_TILE_EFFECT, new TileEffectParameterWrapper(tile.Position, tEffect, useMoveVfx), null);
        }

        /// <summary>
        /// Takes a tile effect off its tile; with removeEmanation an emanated one is also forgotten
        /// by the entity that emanates it, so it is not laid there again.
        /// </summary>
        public void RemoveTileEffect(Tile tile, TileEffect tEffect, bool removeEmanation)
        {
            if (!tile.AppliedEffects.Remove(tEffect))
                return;
            CallbackNotify(AudioVisualEventOrchestrator.REMOVE_TILE_EFFECT, new TileEffectParameterWrapper(tile.Position, tEffect), null);

            if (removeEmanation && tEffect.emanatedFrom != null && tEffect.emanatedFrom.IsReal())
            {
                TranspositionEntity emanator = _turnBasedEncounterManager.GetEntity(tEffect.emanatedFrom);
                emanator?.StatusComponent.RemoveEmanateRelativePos(tEffect.id, tile.Position - emanator.Position);
            }
        }

        /// <summary>
        /// Clears a tile: the clearable effects go (every one on a system removal), and the entity on
        /// it loses what they gave it.
        /// </summary>
        public void RemoveTileEffects(Tile tile, bool systemRemoval)
        {
            TranspositionEntity occupant = tile.HeldEntity.IsReal() ? _turnBasedEncounterManager.GetEntity(tile.HeldEntity) : null;
            foreach (TileEffect tEffect in tile.AppliedEffects.ToList())
            {
                if (tEffect.unclearable && !systemRemoval)
                    continue;
                occupant?.StatusComponent.RemoveLastingEffect(TileTag(tEffect));
                RemoveTileEffect(tile, tEffect, true);
            }
        }

        /// <summary>
        /// An entity moving from one tile to another: leaving the origin ends what its effects gave
        /// (and consumes those consumed on exit), entering the target applies its effects (those that
        /// only apply to an entity stopping there wait for the end of the movement). tileEffectId
        /// limits this to one effect.
        /// </summary>
        public void InterpretTileEffect(Tile originTile, Tile targetTile, TranspositionEntity entity, bool applyOriginExit, bool applyTargetEnter,
            bool isMidMovement, string tileEffectId = null)
        {
            if (entity == null || entity.IsDead)
                return;

            if (applyOriginExit && originTile != null)
            {
                foreach (TileEffect tEffect in originTile.AppliedEffects.ToList())
                {
                    if (tileEffectId != null && tEffect.id != tileEffectId)
                        continue;
                    bool staysOn = tEffect.dontRemoveEffectIfWhenMovingOnItAgain && targetTile != null && targetTile.AppliedEffects.Exists(x => x.id == tEffect.id);
                    if (!staysOn)
                        entity.StatusComponent.RemoveLastingEffect(TileTag(tEffect));
                    if (tEffect.consumeType == TileEffect.ConsumeType.consumedOnExit)
                        RemoveTileEffect(originTile, tEffect, true);
                }
            }

            if (!applyTargetEnter || targetTile == null)
                return;
            foreach (TileEffect tEffect in targetTile.AppliedEffects.ToList())
            {
                if (tileEffectId != null && tEffect.id != tileEffectId)
                    continue;
                if (!DoesTileEffectApply(tEffect, entity, isMidMovement))
                    continue;
                if (InterpretEffect(tEffect, entity))
                    Notify(ObserverEvent.STEP_ON_TILE_EFFECT, entity);
                if (tEffect.consumeType == TileEffect.ConsumeType.consumedOnEnter)
                    RemoveTileEffect(targetTile, tEffect, true);
                if (entity.IsDead)
                    return;
            }
        }

        /// <summary>
        /// Whether a tile effect takes on an entity: it must apply to entities, not exclude the
        /// entity's faction and target its side; a flying entity is above every ground and a
        /// light-footed one crosses without stopping.
        /// </summary>
        private bool DoesTileEffectApply(TileEffect tEffect, TranspositionEntity entity, bool isMidMovement)
        {
            if (!tEffect.appliesOnEntities || tEffect.effect == null)
                return false;
            if (tEffect.onlyAppliesWhenStoppingOnTile && isMidMovement)
                return false;
            if ((tEffect.excludedFactions & entity.Faction) != 0)
                return false;
            if (entity.StatusComponent.FlightValue || (isMidMovement && entity.StatusComponent.LightFootedValue))
                return false;
            Effect effect = tEffect.effect.Clone();
            effect.SetTargetType(tEffect.targetType);
            return ActionInterpreter.IsEntityAffected(effect, entity, tEffect.caster ?? DefaultTileCasterFor(entity));
        }

        private static string TileTag(TileEffect tEffect)
        {
            return "tile_perma_" + tEffect.effect?.MethodName;
        }

        /// <summary>
        /// The tiles an effect acts on: those its cast reaches, or the target's own.
        /// </summary>
        private static List<Position2D> EffectTiles(EffectParameterWrapper param)
        {
            if (param.action != null && param.action.AffectedTiles.Count > 0)
                return param.action.AffectedTiles;
            return new List<Position2D> { param.Target.Position };
        }
        #endregion

        #region Creating and clearing
        /// <summary>
        /// Lays the "Tile effect" on the tiles the effect acts on, cast by the caster.
        /// </summary>
        private void CreateTileEffectApplication(EffectParameterWrapper param)
        {
            string tileEffectId = FirstString(param.Effect.GetOnApplicationModifiers("Tile effect"));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.FLOW_USE_ALLY_ONLY_VERSION) && tileEffectId == TILE_EFFECT_FLOW)
                tileEffectId += "_AllyOnly";
            if (string.IsNullOrEmpty(tileEffectId))
                return;
            foreach (Position2D pos in EffectTiles(param))
                _tileEffectManager.AddEffectToTile(tileEffectId, pos, param.caster);
        }

        /// <summary>
        /// Clears the tiles the effect acts on; per tile cleared the caster may gain shield,
        /// awareness, Hp or growth, foes standing there take damage and allies take flight, as the
        /// effect's attributes say.
        /// </summary>
        private void ClearTileEffectApplication(EffectParameterWrapper param)
        {
            EffectApplicationAttributes attributes = param.Effect.EffectApplicationAttributes;
            int cleared = 0;
            foreach (Position2D pos in EffectTiles(param))
            {
                int removed = _tileEffectManager.RemoveTileEffects(pos, false);
                if (removed == 0)
                    continue;
                cleared += removed;
                EntityID held = _gridFunctions.GetTilePublic(pos)?.HeldEntity;
                TranspositionEntity standing = held != null && held.IsReal() ? _turnBasedEncounterManager.GetEntity(held) : null;
                if (standing == null || standing.IsDead)
                    continue;
                if (standing.Team != param.caster.Team && param.Effect.HasAttribute(EffectApplicationAttributes.ENEMY_ON_CLEARED_TILE_TAKES_DAMAGE))
                    DealReactionDamage(param.caster, standing, attributes.GetEffectAttribute(EffectApplicationAttributes.ENEMY_ON_CLEARED_TILE_TAKES_DAMAGE) - 100, DamageType.pure, null);
                else if (standing.Team == param.caster.Team && param.Effect.HasAttribute(EffectApplicationAttributes.ALLY_ON_CLEARED_TILE_FLY))
                {
                    Effect flight = TryGetEffectInstance(FLIGHT);
                    if (flight != null)
                        InterpretEffect(flight, param.caster, standing);
                }
            }
            if (cleared == 0 || param.caster == null || param.caster.IsNoTransformEntity)
                return;

            EffectParameterWrapper onCaster = new EffectParameterWrapper(param.Effect, param.caster, param.caster, param.action);
            if (param.Effect.HasAttribute(EffectApplicationAttributes.SHIELD_PER_TILE_REMOVED))
                GrantShield(param.caster, param.caster, cleared * (long)(attributes.GetEffectAttribute(EffectApplicationAttributes.SHIELD_PER_TILE_REMOVED) - 100));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.FLAT_HP_PER_TILE_REMOVED))
                HealEntity(onCaster, param.caster, cleared * (long)(attributes.GetEffectAttribute(EffectApplicationAttributes.FLAT_HP_PER_TILE_REMOVED) - 100));
            if (param.Effect.HasAttribute(EffectApplicationAttributes.AWARENESS_PER_TILE_REMOVED) && param.caster is TranspositionActor actor)
            {
                actor.AddToAwarenessGauge(cleared * (attributes.GetEffectAttribute(EffectApplicationAttributes.AWARENESS_PER_TILE_REMOVED) - 100));
                CallbackNotify(AudioVisualEventOrchestrator.AWARENESS_CHANGE, actor, null);
            }
            if (param.Effect.HasAttribute(EffectApplicationAttributes.SWELL_AFTER_X_TILES_REMOVED))
            {
                int perSwell = Math.Max(1, attributes.GetEffectAttribute(EffectApplicationAttributes.SWELL_AFTER_X_TILES_REMOVED) - 100);
                Effect growth = cleared >= perSwell ? TryGetEffectInstance(SWELL) : null;
                for (int i = 0; growth != null && i < cleared / perSwell; i++)
                    InterpretEffect(growth.Clone(), param.caster, param.caster);
            }
        }

        /// <summary>
        /// Each tile effect on the tiles the effect acts on spreads to their free neighbours.
        /// </summary>
        private void ExpandTileEffectApplication(EffectParameterWrapper param)
        {
            foreach (Position2D pos in EffectTiles(param).ToList())
            {
                Tile tile = _gridFunctions.GetTilePublic(pos);
                if (tile == null)
                    continue;
                foreach (TileEffect tEffect in tile.AppliedEffects.ToList())
                {
                    foreach (Position2D neighbour in _gridFunctions.ReturnDirectlyAdjacentTiles(pos, false, true))
                    {
                        Tile neighbourTile = _gridFunctions.GetTilePublic(neighbour);
                        if (neighbourTile != null && !neighbourTile.AppliedEffects.Exists(x => x.id == tEffect.id))
                            _tileEffectManager.AddEffectToTile(tEffect.id, neighbour, tEffect.caster ?? param.caster, true, tEffect.emanatedFrom);
                    }
                }
            }
        }

        /// <summary>
        /// Sinks the tiles the effect acts on for good.
        /// </summary>
        private void AnnihilateApplication(EffectParameterWrapper param)
        {
            foreach (Position2D pos in EffectTiles(param))
                _tileRaisingManager.AnnihilateTile(pos);
        }
        #endregion

        #region Trails and emanations
        /// <summary>
        /// Each tile the entity leaves gets the trail's tile effect (the "Tile effect" modifier, or
        /// the ground the keyword names).
        /// </summary>
        private void TrailOnMovementApplication(EffectParameterWrapper param)
        {
            Strings(param.Target, "Trail on move").AddSource(param.Effect.Tag, TrailTileEffectId(param.Effect));
            param.Target.StatusComponent.HasOnMoveTrailEffect = true;
        }

        private void TrailOnMovementRemoval(EffectParameterWrapper param)
        {
            StringEffectAttribute trails = Strings(param.Target, "Trail on move");
            trails.RemoveSource(param.Effect.Tag);
            param.Target.StatusComponent.HasOnMoveTrailEffect = trails.HasValue();
        }

        /// <summary>
        /// An ablaze entity trails fiery ground and does not burn in it.
        /// </summary>
        private void AblazeApplication(EffectParameterWrapper param)
        {
            TrailOnMovementApplication(param);
            Flag(param.Target, FIREPROOF).AddSource(param.Effect.Tag);
        }

        private void AblazeRemoval(EffectParameterWrapper param)
        {
            TrailOnMovementRemoval(param);
            Flag(param.Target, FIREPROOF).RemoveSource(param.Effect.Tag);
        }

        private static string TrailTileEffectId(Effect effect)
        {
            string id = FirstString(effect.GetDurationModifiers("Tile effect")) ?? FirstString(effect.GetOnApplicationModifiers("Tile effect"));
            if (!string.IsNullOrEmpty(id))
                return id;
            string ground = effect.MethodName.Replace("Trail ", "");
            return char.ToUpper(ground[0]) + ground.Substring(1);
        }

        /// <summary>
        /// The entity lays its "Emanate" tile effect on every tile within its "Range" and carries
        /// that area with it (see EntityMovementManager); each turn the tiles that lost it get it
        /// back, and at the end the area is taken off.
        /// </summary>
        private void EmanateApplication(EffectParameterWrapper param)
        {
            string tileEffectId = EmanatedTileEffectId(param.Effect);
            Strings(param.Target, EMANATE).AddSource(param.Effect.Tag, tileEffectId);
            int range = (int)FindLong(param.Effect, "Range", 1);
            List<Position2D> relative = _gridFunctions.ReturnTilesInRange(param.Target.Position, range, true)
                .Select(x => x - param.Target.Position).ToList();
            param.Target.StatusComponent.SetEmanateRelativePos(tileEffectId, relative);
            LayEmanation(param.Target, tileEffectId);
        }

        private void EmanateTick(EffectParameterWrapper param)
        {
            LayEmanation(param.Target, EmanatedTileEffectId(param.Effect));
        }

        private void EmanateRemoval(EffectParameterWrapper param)
        {
            string tileEffectId = EmanatedTileEffectId(param.Effect);
            Strings(param.Target, EMANATE).RemoveSource(param.Effect.Tag);
            List<Position2D> relative = param.Target.StatusComponent.GetEmanateRelativePosCopy(tileEffectId);
            param.Target.StatusComponent.RemoveEmanatedEffect(tileEffectId);
            if (relative == null)
                return;
            foreach (Position2D offset in relative)
            {
                Position2D pos = param.Target.Position + offset;
                if (_gridFunctions.IsTileWithinBoundariesPublic(pos))
                    _tileEffectManager.RemoveSingleTileEffect(_gridFunctions.GetTilePublic(pos), tileEffectId, false);
            }
        }

        private void LayEmanation(TranspositionEntity emanator, string tileEffectId)
        {
            List<Position2D> relative = emanator.StatusComponent.GetEmanateRelativePosCopy(tileEffectId);
            if (relative == null || emanator.IsDead)
                return;
            foreach (Position2D offset in relative)
            {
                Position2D pos = emanator.Position + offset;
                if (!_gridFunctions.IsTileWithinBoundariesPublic(pos))
                    continue;
                Tile tile = _gridFunctions.GetTilePublic(pos);
                if (tile.Traversable && !tile.AppliedEffects.Exists(x => x.id == tileEffectId))
                    _tileEffectManager.AddEffectToTile(tileEffectId, pos, emanator, true, emanator.EID);
            }
        }

        private static string EmanatedTileEffectId(Effect effect)
        {
            string id = FirstString(effect.GetDurationModifiers(EMANATE));
            if (!string.IsNullOrEmpty(id))
                return id;
            string ground = effect.MethodName.Replace("Emanate ", "");
            return char.ToUpper(ground[0]) + ground.Substring(1);
        }
        #endregion

        #region Grounds
        /// <summary>
        /// Foul ground hurts the tile caster's foes by its first on-tick "Hp" (pure) and heals the
        /// caster's allies by its second.
        /// </summary>
        private void FoulGroundApplication(EffectParameterWrapper param)
        {
            List<Modifier> values = param.Effect.GetOnTickModifiers("Hp");
            if (IsFoeOfCaster(param))
                DealTickDamage(param, values.Count > 0 ? ToLong(ValueOf(values[0])) : 0, DamageType.pure);
            else
                HealEntity(param, param.Target, values.Count > 1 ? ToLong(ValueOf(values[1])) : 0);
        }

        /// <summary>
        /// Fiery ground burns whoever stands in it each turn for its on-tick "Hp", at least
        /// MINIMUM_FIERY_GROUND_DMG; the fireproof do not burn.
        /// </summary>
        private void FieryGroundApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, "Tile effect fiery ground").AddSource(param.Effect.Tag, GroundDamage(param), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void FieryGroundRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, "Tile effect fiery ground").RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        private void FieryGroundTick(EffectParameterWrapper param)
        {
            if (!param.Target.StatusComponent.Fireproof)
                DealTickDamage(param, Counter(param.Target, "Tile effect fiery ground").GetSourceValue(param.Effect.Tag), DamageType.pure);
        }

        /// <summary>
        /// Holy ground heals the tile caster's allies by its on-tick "Hp" and burns its foes for as
        /// much, at least MINIMUM_FIERY_GROUND_DMG.
        /// </summary>
        private void HolyGroundApplication(EffectParameterWrapper param)
        {
            if (IsFoeOfCaster(param))
                DealTickDamage(param, GroundDamage(param), DamageType.pure);
            else
                HealEntity(param, param.Target, ComputeHeal(param, SumLong(param.Effect.GetOnTickModifiers("Hp"))));
        }

        /// <summary>
        /// A carcass feeds the tile caster's allies ("Hp") and gives its foes the "Effect" it holds.
        /// </summary>
        private void CarcassApplication(EffectParameterWrapper param)
        {
            if (!IsFoeOfCaster(param))
            {
                HealEntity(param, param.Target, SumLong(param.Effect.GetOnApplicationModifiers("Hp")));
                return;
            }
            ApplyLinkedEffect(param);
        }

        /// <summary>
        /// Tears mend the mushrooms and constructs that drink them ("Hp") and give the others the
        /// "Effect" they hold.
        /// </summary>
        private void TearPoolApplication(EffectParameterWrapper param)
        {
            if ((param.Target.Faction & (Faction.mushrooms | Faction.constructs)) != 0)
                HealEntity(param, param.Target, SumLong(param.Effect.GetOnApplicationModifiers("Hp")));
            else
                ApplyLinkedEffect(param);
        }

        /// <summary>
        /// Clear water washes poison, toxin and fire off and heals its "Hp".
        /// </summary>
        private void ClearWaterApplication(EffectParameterWrapper param)
        {
            RemoveMatchingEffects(param, x => x == POISON || x == TOXIC || x == TILE_EFFECT_FIERY_GROUND || x == TILE_EFFECT_MOLTEN_GROUND);
            HealEntity(param, param.Target, SumLong(param.Effect.GetOnApplicationModifiers("Hp")));
        }

        /// <summary>
        /// The flow carries those it favours: they get their "Available instants" (1 by default)
        /// back.
        /// </summary>
        private void FlowApplication(EffectParameterWrapper param)
        {
            if (!IsFoeOfCaster(param))
                RestoreApGeneric((int)Math.Max(1, SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS))), param.Target);
        }

        /// <summary>
        /// Sludge holds whoever steps in it back: it loses its "Available instants" (1 by default).
        /// </summary>
        private void SludgeApplication(EffectParameterWrapper param)
        {
            if (!(param.Target is TranspositionActor actor))
                return;
            actor.UpdateAP(TranspositionActor.APUpdateType.REMOVE_ALL, (int)Math.Max(1, SumLong(param.Effect.GetOnApplicationModifiers(TranspositionActor.AVAILABLE_INSTANTS))));
            CallbackNotify(AudioVisualEventOrchestrator.AP_BURN, actor, null);
        }

        /// <summary>
        /// Cover shields whoever takes it (its duration modifiers: more hit reduction, less damage
        /// dealt).
        /// </summary>
        private void CoverApplication(EffectParameterWrapper param) { ApplyDurationStatModifiers(param, true); }
        private void CoverRemoval(EffectParameterWrapper param) { RemoveDurationStatModifiers(param); }

        /// <summary>
        /// Hits from outside a force field do not reach the entity inside (see ComputeDamage).
        /// </summary>
        private void ForcefieldApplication(EffectParameterWrapper param) { FlagApplication(param, "Tile effect forcefield"); }
        private void ForcefieldRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Tile effect forcefield"); }

        /// <summary>
        /// Haze and thick haze hide those inside (their duration modifiers apply) and harm them by
        /// their on-tick "Hp" each turn, if any; leaving the haze ends it.
        /// </summary>
        private void HazeApplication(EffectParameterWrapper param) { FlagApplication(param, "Tile effect haze"); }
        private void HazeRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Tile effect haze"); }
        private void HazeTick(EffectParameterWrapper param) { GroundTick(param); }
        private void ThickHazeApplication(EffectParameterWrapper param) { FlagApplication(param, "Tile effect thick haze"); }
        private void ThickHazeRemoval(EffectParameterWrapper param) { FlagRemoval(param, "Tile effect thick haze"); }
        private void ThickHazeTick(EffectParameterWrapper param) { GroundTick(param); }

        /// <summary>
        /// A glitch scrambles whoever stands in it and harms it by its on-tick "Hp" each turn.
        /// </summary>
        private void GlitchApplication(EffectParameterWrapper param)
        {
            FlagApplication(param, "Tile effect glitch");
            Flag(param.Target, SCRAMBLED).AddSource(param.Effect.Tag);
        }

        private void GlitchRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, "Tile effect glitch");
            Flag(param.Target, SCRAMBLED).RemoveSource(param.Effect.Tag);
        }

        private void GlitchTick(EffectParameterWrapper param) { GroundTick(param); }

        /// <summary>
        /// Corruption eats whoever stands in it by its on-tick "Hp" each turn.
        /// </summary>
        private void CorruptionApplication(EffectParameterWrapper param)
        {
            Counter(param.Target, "Tile effect corruption").AddSource(param.Effect.Tag, SumLong(param.Effect.GetOnTickModifiers("Hp")), IntEffectAttribute.CalculationMethod.HIGHEST_VALUE, 1);
        }

        private void CorruptionRemoval(EffectParameterWrapper param)
        {
            Counter(param.Target, "Tile effect corruption").RemoveSource(param.Effect.Tag, IntEffectAttribute.CalculationMethod.HIGHEST_VALUE);
        }

        private void CorruptionTick(EffectParameterWrapper param)
        {
            DealTickDamage(param, Counter(param.Target, "Tile effect corruption").GetSourceValue(param.Effect.Tag), DamageType.pure);
        }

        /// <summary>
        /// The silent melody silences the tile caster's foes while they stand in it.
        /// </summary>
        private void SilentMelodyApplication(EffectParameterWrapper param)
        {
            FlagApplication(param, TILE_EFFECT_SILENT_MELODY);
            if (IsFoeOfCaster(param))
            {
                Flag(param.Target, SILENCE).AddSource(param.Effect.Tag);
                Interrupt(param.Target, EffectInterruptType.nonDamaging);
            }
        }

        private void SilentMelodyRemoval(EffectParameterWrapper param)
        {
            FlagRemoval(param, TILE_EFFECT_SILENT_MELODY);
            Flag(param.Target, SILENCE).RemoveSource(param.Effect.Tag);
        }

        private void SilentMelodyTick(EffectParameterWrapper param) { GroundTick(param); }

        /// <summary>
        /// A ground's turn: off the ground it ends; on it, its on-tick "Hp" harms the tile caster's
        /// foes.
        /// </summary>
        private void GroundTick(EffectParameterWrapper param)
        {
            Tile tile = _gridFunctions.GetTilePublic(param.Target.Position);
            if (tile != null && !tile.AppliedEffects.Exists(x => x.effect?.MethodName == param.Effect.MethodName))
            {
                param.Target.StatusComponent.RemoveLastingEffect(param.Effect.Tag);
                return;
            }
            long damage = SumLong(param.Effect.GetOnTickModifiers("Hp"));
            if (damage > 0 && IsFoeOfCaster(param))
                DealTickDamage(param, damage, DamageType.pure);
        }

        private long GroundDamage(EffectParameterWrapper param)
        {
            return Math.Max(MINIMUM_FIERY_GROUND_DMG, SumLong(param.Effect.GetOnTickModifiers("Hp")));
        }

        private static bool IsFoeOfCaster(EffectParameterWrapper param)
        {
            return param.caster != null && param.caster.Team != param.Target.Team;
        }

        /// <summary>
        /// Gives the target the effect the "Effect" modifier names, from the same caster.
        /// </summary>
        private void ApplyLinkedEffect(EffectParameterWrapper param)
        {
            Effect linked = TryGetEffectInstance(FirstString(param.Effect.GetOnApplicationModifiers("Effect")) ?? FirstString(param.Effect.GetDurationModifiers("Effect")));
            if (linked != null)
                InterpretEffect(linked, param.caster, param.Target);
        }
        #endregion
    }
}

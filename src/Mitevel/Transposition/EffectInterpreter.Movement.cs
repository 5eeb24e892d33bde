using System;
using System.Collections.Generic;
using System.Linq;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Utility;
using UnityEngine;

namespace Mitevel.Transposition
{
    /// <summary>
    /// Effects that move entities (teleports, swaps, pushes, dashes), the summons, and the few that
    /// act on the patient or the view rather than on an entity.
    /// </summary>
    public partial class EffectInterpreter
    {
        #region Movement
        /// <summary>
        /// The caster appears on the tile its cast aims at (or the nearest free one); its view
        /// follows through the orchestrator, which also applies the tiles it left and reached.
        /// </summary>
        private void Teleport(EffectParameterWrapper param)
        {
            if (param.action == null)
                return;
            Position2D destination = FreeTileAtOrNear(param.action.TargetPosition, param.caster);
            if (destination == Position2D.invalid || destination == param.caster.Position)
                return;
            _positioningManager.MoveEntity(param.caster, destination);
            param.caster.StatusComponent.SetRepositionedThisTurn();
            CallbackNotify("Teleport", param, null);
        }

        /// <summary>
        /// The target appears on the free tile nearest the room's centre.
        /// </summary>
        private void TeleportToCenter(EffectParameterWrapper param)
        {
            Position2D destination = _gridFunctions.ReturnEmptyTileClosestToCenter();
            if (destination == Position2D.invalid || destination == param.Target.Position)
                return;
            _positioningManager.MoveEntity(param.Target, destination);
            param.Target.StatusComponent.SetRepositionedThisTurn();
            CallbackNotify("Teleport", new EntityAndPosition(param.Target, destination), null);
        }

        /// <summary>
        /// Caster and target trade places.
        /// </summary>
        private void PositionSwapApplication(EffectParameterWrapper param)
        {
            if (param.caster == param.Target || param.caster.IsNoTransformEntity)
                return;
            _positioningManager.SwapEntityPositions(param.caster, param.Target);
            param.caster.StatusComponent.SetRepositionedThisTurn();
            param.Target.StatusComponent.SetRepositionedThisTurn();
            CallbackNotify("Teleport", new EntityAndPosition(param.caster, param.caster.Position), null);
            CallbackNotify("Teleport", new EntityAndPosition(param.Target, param.Target.Position), null);
        }

        /// <summary>
        /// Pushes the target away from the caster (a negative "Move") or pulls it closer (a positive
        /// one), tile by tile until something stops it; the cast may already know where it ends. The
        /// orchestrator shows the slide, and the movement manager applies the tiles crossed and the
        /// impact at its end.
        /// </summary>
        private void PushPullEntityApplication(EffectParameterWrapper param)
        {
            if (param.caster == param.Target)
                return;
            long move = FindLong(param.Effect, "Move", param.action?.PushPullValue ?? 0);
            Position2D start = param.Target.Position;
            Position2D destination = param.action?.AffectedEntities.FirstOrDefault(x => x.entity == param.Target)?.pos ?? Position2D.invalid;
            bool interrupted = false;
            if (destination == Position2D.invalid || destination == start)
                destination = SlideDestination(param.caster.Position, start, move, out interrupted);

            bool moved = destination != start;
            if (moved)
            {
                _positioningManager.MoveEntity(param.Target, destination);
                param.Target.StatusComponent.SetRepositionedThisTurn();
            }
            CallbackNotify(AudioVisualEventOrchestrator.MOVE_EFFECT, new MoveEffectParameterWrapper(param, MovementType.pushPull, moved, interrupted), null);
            // A push stopped at once has no slide to end in an impact: the impact is struck here.
            if (!moved && move < 0)
                _movementManager.InterpretPushFinalImpact(param.caster, param.Target, param);
        }

        /// <summary>
        /// The caster rushes to the end of the tiles its cast crosses (or the tile it aims at).
        /// </summary>
        private void DashApplication(EffectParameterWrapper param)
        {
            if (param.action == null)
                return;
            TranspositionEntity dasher = param.Target;
            Position2D destination = param.action.TilesMovedThrough.Count > 0 ? param.action.TilesMovedThrough.Last() : param.action.TargetPosition;
            destination = FreeTileAtOrNear(destination, dasher);
            bool moved = destination != Position2D.invalid && destination != dasher.Position;
            if (moved)
            {
                _positioningManager.MoveEntity(dasher, destination);
                dasher.StatusComponent.SetRepositionedThisTurn();
            }
            CallbackNotify(AudioVisualEventOrchestrator.MOVE_EFFECT, new MoveEffectParameterWrapper(param, MovementType.dash, moved, param.action.PartialCast), null);
        }

        /// <summary>
        /// Where a slide of |move| tiles along the caster-target line ends (away from the caster for
        /// a push, toward it for a pull), stopping before the first tile it cannot enter.
        /// </summary>
        private Position2D SlideDestination(Position2D casterPos, Position2D start, long move, out bool interrupted)
        {
            interrupted = false;
            if (move == 0)
                return start;
            Position2D delta = start - casterPos;
            Position2D step = Math.Abs(delta.x) >= Math.Abs(delta.y)
                ? new Position2D(Math.Sign(delta.x), 0) : new Position2D(0, Math.Sign(delta.y));
            if (step == Position2D.zero)
                return start;
            if (move > 0)
                step = Position2D.zero - step;

            Position2D current = start;
            for (int i = 0; i < Math.Abs(move); i++)
            {
                Position2D next = current + step;
                if (next == casterPos || !_gridFunctions.IsTileWithinBoundariesPublic(next) || !_gridFunctions.IsTileWalkablePublic(next))
                {
                    interrupted = true;
                    break;
                }
                current = next;
            }
            return current;
        }

        private Position2D FreeTileAtOrNear(Position2D position, TranspositionEntity mover)
        {
            if (position == Position2D.invalid)
                return Position2D.invalid;
            if (position == mover.Position || _gridFunctions.IsTileWalkablePublic(position))
                return position;
            return _gridFunctions.ReturnEmptyTileClosestToPos(position);
        }
        #endregion

        #region Summons
        /// <summary>
        /// Summons the "Summon actor" or "Summon entity" ("Count" of them, or one per tile the cast
        /// reaches) on the caster's side, next to the cast's target; the skill's custom summon
        /// parameters rename and retune them. The caster counts them as its summons.
        /// </summary>
        private void SummonEntities(EffectParameterWrapper param)
        {
            string actorId = FirstString(param.Effect.GetOnApplicationModifiers("Summon actor"));
            string entityId = FirstString(param.Effect.GetOnApplicationModifiers("Summon entity"));
            SkillCustomSummonParameters custom = param.action?.Skill?.SkillCustomSummonParameters;
            if (!string.IsNullOrEmpty(custom?.summonId))
            {
                bool customIsActor = _gameDb.ExistsActor(custom.summonId);
                actorId = customIsActor ? custom.summonId : null;
                entityId = customIsActor ? null : custom.summonId;
            }
            bool isActor = !string.IsNullOrEmpty(actorId);
            string id = isActor ? actorId : entityId;
            if (string.IsNullOrEmpty(id))
            {
                WLog.LogError("Summoning effect " + param.Effect.Name + " names nothing to summon", WLog.LogLevel.fundamental);
                return;
            }
            int count = (int)Math.Max(1, FindLong(param.Effect, "Count", 1));
            Summon(param, Enumerable.Repeat(id, count).Select(x => (x, isActor)).ToList(), custom);
        }

        /// <summary>
        /// Summons, in the same way, entries picked at random among the "Summon random" ones.
        /// </summary>
        private void SummonRandomEntities(EffectParameterWrapper param)
        {
            List<string> candidates = param.Effect.GetOnApplicationModifiers(SUMMONING_RANDOM).Select(x => ValueOf(x) as string).Where(x => !string.IsNullOrEmpty(x)).ToList();
            foreach (string candidate in candidates)
            {
                if (!_randomSummonEntities.ContainsKey(candidate))
                    _randomSummonEntities.Add(candidate, _gameDb.ExistsActor(candidate) ? TranspositionEntityData.EntityType.Actor : TranspositionEntityData.EntityType.Entity);
            }
            if (candidates.Count == 0)
            {
                WLog.LogError("Random summoning effect " + param.Effect.Name + " names nothing to summon", WLog.LogLevel.fundamental);
                return;
            }
            int count = (int)Math.Max(1, FindLong(param.Effect, "Count", 1));
            List<(string, bool)> picked = new List<(string, bool)>();
            for (int i = 0; i < count; i++)
            {
                string id = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                picked.Add((id, _randomSummonEntities[id] == TranspositionEntityData.EntityType.Actor));
            }
            Summon(param, picked, null);
        }

        /// <summary>
        /// Brings forth a replica of the target beside it, on its side, carrying its lasting effects
        /// (the spawner copies them).
        /// </summary>
        private void ReplicateApplication(EffectParameterWrapper param)
        {
            TranspositionEntity replica = param.Target is TranspositionActor actor ? actor.Clone(false, true) : param.Target.Clone(false);
            replica.SetPosition(_gridFunctions.ReturnEmptyTileClosestToPos(param.Target.Position));
            Flag(replica, REPLICA).AddSource(REPLICATE);
            _entitySpawner.SummonEntities(new List<TranspositionEntity> { replica }, param.Target.Team, false, true, param.Target, null);
        }

        /// <summary>
        /// Brings forth the caster's doppel: a copy of the caster, on its side, that lasts the
        /// player's "Phantom duration" (for good with "Permanent doppel").
        /// </summary>
        private void SummonDoppelApplication(EffectParameterWrapper param)
        {
            if (!(param.caster is TranspositionActor caster))
                return;
            TranspositionActor doppel = caster.Clone(false, true);
            Position2D aimed = param.action?.TargetPosition ?? caster.Position;
            doppel.SetPosition(FreeTileAtOrNear(aimed, doppel) == Position2D.invalid ? _gridFunctions.ReturnEmptyTileClosestToPos(caster.Position) : FreeTileAtOrNear(aimed, doppel));
            Flag(doppel, DOPPEL).AddSource(SUMMON_DOPPEL);
            Flag(doppel, SUMMONED).AddSource(SUMMON_DOPPEL);
            MarkSummonLifetime(doppel, caster);
            AddStacks(new EffectParameterWrapper(param.Effect, caster, caster), SUMMONER, 1, UNCAPPED_STACKS);
            _entitySpawner.SummonEntities(new List<TranspositionEntity> { doppel }, caster.Team, false, true, null, null);
        }

        private void Summon(EffectParameterWrapper param, List<(string id, bool isActor)> summons, SkillCustomSummonParameters custom)
        {
            List<Position2D> tiles = EffectTiles(param).Where(x => _gridFunctions.IsTileWalkablePublic(x)).ToList();
            List<Position2D> taken = new List<Position2D>();
            List<TranspositionEntity> entities = new List<TranspositionEntity>();
            foreach ((string id, bool isActor) in summons)
            {
                if (isActor ? !_gameDb.ExistsActor(id) : !_gameDb.ExistsEntity(id))
                {
                    WLog.LogError("Nothing to summon under " + id, WLog.LogLevel.fundamental);
                    continue;
                }
                TranspositionEntity summoned = isActor ? _gameDb.GetActorInstance(id) : _gameDb.GetEntityInstance(id);
                Position2D pos = tiles.FirstOrDefault(x => !taken.Contains(x)) ?? _gridFunctions.ReturnEmptyTileClosestToPos(param.Target.Position, false, taken);
                taken.Add(pos);
                summoned.SetPosition(pos);
                if (custom != null)
                    ApplyCustomSummonParameters(summoned, custom);
                Flag(summoned, SUMMONED).AddSource(SUMMONING);
                MarkSummonLifetime(summoned, param.caster);
                // A memory brought forth by an effect gets the interaction (and fading) of the
                // memories the map places.
                if (summoned.Tags.HasFlag(TranspositionEntity.EntityTags.memory) || summoned.Id.StartsWith("Memory_"))
                    _patientMemoryManager.SetupMemorySummonedFromEffect(summoned);
                entities.Add(summoned);
            }

            if (param.caster != null && !param.caster.IsNoTransformEntity)
                AddStacks(new EffectParameterWrapper(param.Effect, param.caster, param.caster), SUMMONER, entities.Count(x => x.IsControlled), UNCAPPED_STACKS);
            _entitySpawner.SummonEntities(entities, param.caster?.Team ?? param.Target.Team, false, true, null, null);
        }

        /// <summary>
        /// A summon of the player's side lasts the player's "Phantom duration" turns unless the
        /// doppels are made permanent; it fades as a fleeting entity.
        /// </summary>
        private static void MarkSummonLifetime(TranspositionEntity summoned, TranspositionEntity summoner)
        {
            TranspositionActor player = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity();
            if (player == null || summoner == null || summoner.Team != player.Team)
                return;
            if ((player.TryGetAttribute("Permanent doppel")?.CurrentValue ?? 0) > 0 && Flag(summoned, DOPPEL).Value)
                return;
            if ((player.TryGetAttribute("Phantom duration")?.CurrentValue ?? 0) > 0)
                Flag(summoned, FLEETING).AddSource(SUMMONED);
        }

        private static void ApplyCustomSummonParameters(TranspositionEntity summoned, SkillCustomSummonParameters custom)
        {
            if (!string.IsNullOrEmpty(custom.summonNameOverride))
                summoned.OverrideName(custom.summonNameOverride);
            if (custom.summonBaseAttributesOverride != null)
            {
                foreach (KeyValuePair<string, object> attribute in custom.summonBaseAttributesOverride)
                {
                    long value = ToLong(attribute.Value);
                    GetOrAddAttribute(summoned, attribute.Key).SetBaseValue(value, Attribute.RatioHandling.Reset);
                }
            }
            if (custom.summonAddAttributes != null)
            {
                foreach (KeyValuePair<string, int> attribute in custom.summonAddAttributes)
                    SetAdditiveModifier(summoned, attribute.Key, SUMMONING, attribute.Value);
            }
            if (custom.summonMultAttributes != null)
            {
                foreach (KeyValuePair<string, int> attribute in custom.summonMultAttributes)
                    SetMultiplicativeModifier(summoned, attribute.Key, SUMMONING, attribute.Value * 0.01f);
            }
            if (custom.summonPassiveEffectsOverride != null)
                summoned.PassiveEffects = new List<string>(custom.summonPassiveEffectsOverride);
        }
        #endregion

        #region Patient and view
        /// <summary>
        /// Brings the target back from death's door: it stands again with its "Hp percent" of its max
        /// Hp (all of it by default).
        /// </summary>
        private void AnkhApplication(EffectParameterWrapper param)
        {
            Attribute hp = param.Target.GetAttribute("Hp");
            long percent = FindLong(param.Effect, "Hp percent", 100);
            hp.CurrentValue = Math.Max(hp.CurrentValue, Math.Max(1, hp.MaxValue * percent / 100));
        }

        /// <summary>
        /// The patient's mind stops paying attention.
        /// </summary>
        private void SetPatientUnawareApplication(EffectParameterWrapper param)
        {
            Singleton<TranspositionPatientState>.Instance?.SetAttentionLevel(PatientAttention.Unaware, true);
        }

        /// <summary>
        /// The screen hallucinates for the effect's "Duration" seconds (its turn count without one).
        /// </summary>
        private void GraphicsHallucinationApplication(EffectParameterWrapper param)
        {
            float duration = FindLong(param.Effect, "Duration", Math.Max(1, param.Effect.Duration));
            CallbackNotify(AudioVisualEventOrchestrator.HALLUCINATION, duration, null);
        }

        /// <summary>
        /// Brings the target into sight: it is no longer invisible nor camouflaged.
        /// </summary>
        private void InSightApplication(EffectParameterWrapper param)
        {
            param.Target.StatusComponent.RemoveAnyEffect(CAMOUFLAGE);
            param.Target.StatusComponent.TryRemoveInvisible();
            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, param.Target, null);
        }
        #endregion
    }
}

/*
 * Moves entities across the isometric grid in four ways: instant teleports, arcing jumps,
 * tile-by-tile walks along a path, and straight-line forced moves used for push, pull and dash.
 * Each kind of move updates the entity's visual transform (directly or through DOTween tweens) and
 * its grid position. Along the way it interprets tile effects, moves the tile effects the entity
 * emanates, ticks bleed and counts tiles moved while in combat. Path walks chain one tween per
 * tile, each started from the previous tween's completion. Straight-line moves run one tween for
 * the visual motion, while a coroutine applies the per-tile effects at evenly spaced times. After
 * a move, the detection-range flag and the Isolated status are refreshed, and events reach a list
 * of observers and a single callback observer; the class also computes the AP cost of a path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mitevel.TurnBasedEncounter;
using UnityEngine;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Pathfinding;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Basics;
using Mitevel.Utility;
using DG.Tweening;

/// <summary>
/// Acts as two kinds of subject: a list of observers that receive tagged notifications through
/// Notify, and one callback observer that receives the detection-zone update requests sent after
/// moves.
/// </summary>
public class EntityMovementManager : ISubject, ICallbackSubject
{
    private AnimationManager _animationManager;
    private TurnBasedEncounterManager _tbeManager;
    private GridFunctions _gridFunctions;
    private TileEffectManager _tileEffectManager;
    private AVEOScriptableObject _aveoSo;
    private EntityPositioningManager _positioningManager;
    private AudioManager _audioManager;
    private SFXScriptableObject _sfxSo;
    private ParticleManager _particleManager;
    private EffectInterpreter _effectInterpreter;
    private GameDataDatabase _gameDataDb;

    /// <summary>
    /// Used only by straight-line moves, where duration = 0.5 * distance / PUSH_PULL_SPEED; a
    /// 4-tile push therefore lasts 0.5 * 4 / 10 = 0.2 seconds.
    /// </summary>
    private const float PUSH_PULL_SPEED = 10f;

    public EntityMovementManager(AnimationManager animationManager, TurnBasedEncounterManager tbeManager,
        GridFunctions gridFunctions, TileEffectManager tileEffectManager, AVEOScriptableObject aveoSo, EntityPositioningManager positioningManager,
        GameDataDatabase gameDataDb, EffectInterpreter effectInterpreter, AudioManager audioManager, SFXScriptableObject sfxSo, ParticleManager particleManager)
    {
        _animationManager = animationManager;
        _tbeManager = tbeManager;
        _gridFunctions = gridFunctions;
        _tileEffectManager = tileEffectManager;
        _aveoSo = aveoSo;
        _positioningManager = positioningManager;
        _gameDataDb = gameDataDb;
        _effectInterpreter = effectInterpreter;
        _audioManager = audioManager;
        _sfxSo = sfxSo;
        _particleManager = particleManager;
    }

    /// <summary>
    /// Relocates the entity instantly with no tween, and invokes the callback synchronously before
    /// returning. With noOriginPosition set, the entity is treated as having no previous tile:
    /// emanations are only added, and tile counting plus the detection and isolation checks are
    /// skipped.
    /// </summary>
    public void TeleportEntity(TranspositionEntity entity, Position2D destination, bool noOriginPosition = false, System.Action callback = null)
    {
        IsometricTransform entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);

        // Position2D.invalid as the origin makes MoveEmanation skip removing effects around an old
        // position, and it also differs from any real destination.
        Position2D origin = noOriginPosition ? Position2D.invalid : IsometricWorldManager.Instance.IsometricPosToCoordinates(entityTransform.Position);

        MoveEmanation(entity, origin, destination);

        // Teleporting onto the tile the entity already stands on interprets no tile effects.
        if (origin != destination)
            _tileEffectManager.InterpretTileEffect(origin, destination, entity, true, true);

        Vector3 endPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(destination.x, destination.y);
        // The transform is written directly, so the entity appears on the destination in the same
        // frame.
        entityTransform.Position = endPos;

        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, entity);

        if (!noOriginPosition)
        {
            // A tile moved to is recorded only during combat, matching every other move kind in
            // this class.
            if (!_tbeManager.IsOutOfCombat)
                entity.StatusComponent.AddOneTileMovedTo();
            CheckWhetherAllyHasEnteredADetectionRange(entity, destination);
            CheckWhetherAlliesAreIsolated(entity);
        }

        if (!entity.StatusComponent.EmanatedEffects.NullOrEmpty())
        {
            foreach (string effectId in entity.StatusComponent.EmanatedEffects)
            {
                EffectPackage emanatedEffect = entity.StatusComponent.ActiveLastingEffects.Values.FirstOrDefault(x => x.Parameters.Effect.MethodName == "Emanate_" + effectId);
                if (emanatedEffect != null)
                {
                    List<Modifier> rangeModifiers = emanatedEffect.Parameters.Effect.GetDurationModifiers("Range");
                    int range = (int)(rangeModifiers.NullOrEmpty() ? 1 : (long)rangeModifiers[0].Value);

                    _gridFunctions.ReturnTilesInRange(origin, range);
                }
            }
        }

        callback?.Invoke();
    }

    /// <summary>
    /// Returns at once; the jump plays out in a coroutine, and the callback runs when the DOJump
    /// tween completes.
    /// </summary>
    public void JumpEntity(TranspositionEntity entity, Position2D destination, float power, float duration, Ease jumpEase, System.Action callback = null)
    {
        CoroutineManager.Instance.CallCoroutine(JumpEntityRoutine(entity, destination, power, duration, jumpEase, callback));
    }

    private IEnumerator JumpEntityRoutine(TranspositionEntity entity, Position2D destination, float power, float duration, Ease jumpEase, System.Action callback)
    {
        IsometricTransform entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);
        EntityAnimation entityAnim = _animationManager.GetAnimationObject(entity.EID);
        Vector3 startingPos = entityTransform.Position;
        Vector3 endPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(destination.x, destination.y);
        // The landing point gets the z value used for dynamic depth sorting at that position, so
        // the tween ends at the correct depth.
        endPos.z = IsometricWorldManager.Instance.GetDynamicZSorting(endPos);
        Position2D originCoordinates = IsometricWorldManager.Instance.IsometricPosToCoordinates(entityTransform.Position);

        // Tile effects are interpreted once before the jump starts with these flags. They are
        // interpreted again after landing, with the fourth flag false and the fifth true.
        _tileEffectManager.InterpretTileEffect(originCoordinates, destination, entity, true);
        
        if (!_tbeManager.IsOutOfCombat)
            entity.StatusComponent.AddOneTileMovedTo();

        // A single jump of the given height over the given duration. On completion the renderer's
        // sortingOrder is set to 10 instead of being decremented, so it ends at 10 whatever the
        // increments and decrements below left it at.
        entityTransform.GetTransform().DOJump(endPos, power, 1, duration)
            .SetEase(jumpEase)
            .OnComplete(() =>
            {
                // Set back z sorting 
                entityAnim.MeshRenderer.sortingOrder = 10;
                callback?.Invoke();
            });

        // The delay of 0.9 routes the emanation update through MoveEmanationAsync, so old effects
        // are cleared now and new ones appear after 0.9 seconds.
        MoveEmanation(entity, originCoordinates, destination, 0.9f);

        // The coroutine's waits split the jump into 20%, 60% and 20% of its duration; for a
        // 1-second jump the sorting order is raised from 0.2 s to 0.8 s, while the entity is in
        // the air.
        yield return new WaitForSeconds(duration * 0.2f);

        // Up z sorting
        MeshRenderer meshRenderer = entityAnim.MeshRenderer;
        meshRenderer.sortingOrder++;

        yield return new WaitForSeconds(duration * 0.6f);

        // Back z sorting
        meshRenderer = entityAnim.MeshRenderer;
        meshRenderer.sortingOrder--;

        yield return new WaitForSeconds(duration * 0.2f);

        // These checks run after the coroutine's waits add up to the full duration, which is also
        // when the tween completes; nothing here orders the two, so the callback is not guaranteed
        // to run after them.
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, entity);
        CheckWhetherAllyHasEnteredADetectionRange(entity, destination);
        CheckWhetherAlliesAreIsolated(entity);

        _tileEffectManager.InterpretTileEffect(originCoordinates, destination, entity, false, true);
    }

    /// <summary>
    /// Starts a walk along path, where path[0] is treated as the tile already occupied and the
    /// first step targets path[1]. For the player entity, a looping footstep coroutine is also
    /// started and stored so the walk can stop it when it ends.
    /// </summary>
    public void MoveEntityAlongPath(TranspositionEntity entity, List<Position2D> path, System.Action callback)
    {
        IsometricTransform entityTransform = IsometricWorldManager.Instance.GetEntityTransform(entity.EID);

        _animationManager.PlayAnimation(entity.EID, AnimationManager.ANIMATION_MOVE, true, false, 1, false);

        // -1 marks a walk without footstep audio; MoveEntityRecursive stops audio only for ids of
        // 0 or more.
        int movementAudioRoutineId = -1;
        if (entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
        {
            // Ids are taken from an ever-increasing counter. Overlapping walks therefore get
            // distinct dictionary keys, and each stops only its own footsteps.
            movementAudioRoutineId = _currentMovementAudioRoutineId + 1;
            _currentMovementAudioRoutineId++;
            _movementAudioRoutines.Add(_currentMovementAudioRoutineId, CoroutineManager.Instance.CallCoroutine(PlayEirisFootsteps()));
        }

        MoveEntityRecursive(entityTransform, entity, path, 1, callback, null, movementAudioRoutineId);
    }

    /// <summary>
    /// Each call either ends the walk or tweens the entity one tile and calls itself again from
    /// that tween's OnComplete, passing the next index. currentIndex is the path index being moved
    /// to, so path[currentIndex - 1] is the last tile reached.
    /// </summary>
    private void MoveEntityRecursive(IsometricTransform entityTransform, TranspositionEntity entity, List<Position2D> path,
        int currentIndex, System.Action callback, Tween currentTween, int movementAudioRoutineId)
    {
        Position2D currentPos = Position2D.invalid;
        Position2D targetPos = Position2D.invalid;

        // Death ends the walk at the last reached tile. Unlike a normal end, it skips the
        // isolation check and does not reset the move animation.
        if (entity.IsDead)
        {
            if (movementAudioRoutineId >= 0)
            {
                CoroutineManager.Instance.StopCoroutine(_movementAudioRoutines[movementAudioRoutineId]);
                _movementAudioRoutines.Remove(movementAudioRoutineId);
            }
            
            Position2D finalPos = path[currentIndex - 1];
            // The grid position is synchronised only when it differs. A one-element path ends here
            // at once, since currentIndex 1 equals path.Count and the final tile is path[0].
            if (entity.Position != finalPos) _positioningManager.MoveEntity(entity, new Position2D(finalPos.x, finalPos.y));
            
            CheckWhetherAllyHasEnteredADetectionRange(entity, finalPos);
            currentTween?.Kill();
            
            entityTransform.SetStationary();
            callback?.Invoke();
        }
        else if (currentIndex == path.Count || entity.StatusComponent.RootValue || entity.IsFullyDisabled())
        {
            // The walk stops when the path is exhausted, or when the entity is rooted or fully
            // disabled before starting the next tile, which can end a walk midway.
            if (movementAudioRoutineId >= 0)
            {
                CoroutineManager.Instance.StopCoroutine(_movementAudioRoutines[movementAudioRoutineId]);
                _movementAudioRoutines.Remove(movementAudioRoutineId);
            }
            
            Position2D finalPos = path[currentIndex - 1];
            if (entity.Position != finalPos) _positioningManager.MoveEntity(entity, new Position2D(finalPos.x, finalPos.y));

            CheckWhetherAllyHasEnteredADetectionRange(entity, finalPos);
            CheckWhetherAlliesAreIsolated(entity);
            currentTween?.Kill();
            
            // Only non-player entities have their animation cleared to the empty name here.
            if (entity.EID != PlayerEntityAccessor.Instance.GetPlayerEid()) _animationManager.PlayAnimation(entity.EID, "", true, false, 1, false);

            entityTransform.SetStationary();
            callback?.Invoke();
        }
        else
        {
            // The current tile is read from the transform rather than from the path, so the step
            // starts from where the entity is actually drawn.
            currentPos = IsometricWorldManager.Instance.IsometricPosToCoordinates(entityTransform.Position);
            targetPos = path[currentIndex];
            // Outside combat, a step interprets no departure tile effects and drops no trail
            // effects.
            if (!_tbeManager.IsOutOfCombat)
            {
                CheckWhetherAllyHasEnteredADetectionRange(entity, currentPos);
                _tileEffectManager.InterpretTileEffect(currentPos, targetPos, entity);
        
                // Trail effects are dropped on the tile being left, not the one being entered.
                if (entity.StatusComponent.HasOnMoveTrailEffect)
                {
                    foreach (string t in entity.StatusComponent.OnMoveTrailEffects)
                        _tileEffectManager.AddEffectToTile(t, currentPos, entity);
                }
            }

            if(entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
                Notify("Eiris moved 1");

            Vector3 endPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(targetPos.x, targetPos.y);

            // Faces the entity along the step direction; see IsEntityAxisReversed for which
            // directions flip the axis.
            _animationManager.SetEntityAxis(entity.EID, IsEntityAxisReversed(currentPos, targetPos));
            entityTransform.SetMovement(currentPos, targetPos);
            if (!_tbeManager.IsOutOfCombat) entity.StatusComponent.AddOneTileMovedTo();

            // Each tile takes 0.5 / movementSpeed seconds with linear easing; for example, a
            // movementSpeed of 2 gives 0.25 seconds per tile.
            currentTween = DOTween.To(() => entityTransform.Position, (Vector3 pos) => { entityTransform.Position = pos; }, endPos,
                    0.5f / _aveoSo.movementSpeed)
                .SetEase(Ease.Linear)
                .OnComplete(() =>
                {
                    // Bleed ticks once per tile completed, only in combat and only while the
                    // entity is alive with positive bleed.
                    if (!_tbeManager.IsOutOfCombat && !entity.IsDead && entity.StatusComponent.BleedValue > 0)
                        entity.StatusComponent.TickBleed();

                    MoveEmanation(entity, currentPos, targetPos);
                    // The last argument is true for every tile except the path's final one, so
                    // only the destination is interpreted as the end of the move.
                    if (!entity.IsDead)
                        _tileEffectManager.InterpretTileEffect(currentPos, targetPos, entity, false, true, targetPos != path[path.Count - 1]);
                    CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, entity);
                    // The finished tween is passed on so the terminating call can kill it; the
                    // recursion continues from inside DOTween's completion callback.
                    MoveEntityRecursive(entityTransform, entity, path, ++currentIndex, callback, currentTween, movementAudioRoutineId);
                });
        }
    }

    /// <summary>
    /// Forced move in a straight line toward target, driven by one linear tween for the visual
    /// motion. The tiles the entity passes through are computed first and handed to
    /// ApplyEffectsWhileMovingInAStraightLine, which interprets them in timed steps. The callback
    /// runs from the tween's completion, or immediately if a dash finds no valid tile.
    /// </summary>
    public void MoveEntityInAStraightLine(IsometricTransform entityTransform, TranspositionEntity entity,
        Position2D target, System.Action callback, bool isDash, TranspositionEntity caster, EffectParameterWrapper effectParam)
    {
        Position2D entityPos = IsometricWorldManager.Instance.IsometricPosToCoordinates(entityTransform.Position);
        WLog.Log("MovementDebug: Force moving entity " + entity.DebugCredentials + " from " + entityPos + " to " + target, WLog.LogLevel.verbose);
        int distance = GridUtility.GetManhattanDistance(entityPos, target);

        Vector3 endPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(target.x, target.y);

        // Set entity animation axis
        entityTransform.SetMovement(entity.Position, target);

        // Decompose the trajectory in individual collision checks, to make portals and fisherman traps avoidable
        List<Position2D> movedThroughPositions = new();
        // Samples the world-space line at twice the Manhattan distance, at least once. For a
        // 3-tile move that gives 6 samples, at 1/6, 2/6 and so on up to the full delta.
        int steps = GridUtility.GetManhattanDistance(entityPos, target) * 2;
        if (steps == 0) steps = 1;

        Vector2 startWorldPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(entityPos.x, entityPos.y);
        Vector2 endWorldPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(target.x, target.y);
        Vector2 delta = endWorldPos - startWorldPos;
        float tolerance = _aveoSo.dashObstacleTolerance;
        float stepInverted = 1f / steps;

        for (int i = 1; i <= steps; i++)
        {
            Vector2 movingWorldPos = startWorldPos + delta * stepInverted * i;
            Vector2 movingCoordinatesPosFloat = IsometricWorldManager.Instance.IsometricPosToFloatCoordinates(movingWorldPos);

            // A sample counts as passing a tile only when both of its float grid coordinates lie
            // within dashObstacleTolerance of whole numbers. If the conversion maps tile steps
            // linearly, half-tile samples on an axis-aligned move are rejected whenever the
            // tolerance is below 0.5.
            if (Mathf.Abs(movingCoordinatesPosFloat.x - Mathf.RoundToInt(movingCoordinatesPosFloat.x)) < tolerance
                && Mathf.Abs(movingCoordinatesPosFloat.y - Mathf.RoundToInt(movingCoordinatesPosFloat.y)) < tolerance)
            {
                Position2D movingCoordinatesPos = (Position2D)movingCoordinatesPosFloat;
                
                // Excludes the starting tile, repeats, and tiles that are not traversable with
                // clear line of sight; the list keeps the order in which tiles are met along the
                // line.
                if(movingCoordinatesPos != entityPos && !movedThroughPositions.Contains(movingCoordinatesPos) &&
                    _gridFunctions.IsTileTraversableAndHasClearLosPublic(movingCoordinatesPos) )
                    movedThroughPositions.Add(movingCoordinatesPos);
            }
        }
        // The target is always the final entry, even if it failed the traversability check above.
        if (!movedThroughPositions.Contains(target))
            movedThroughPositions.Add(target);

        // Tries to avoid dashing across entities
        if (isDash && movedThroughPositions.Count > 0 && _gridFunctions.GetTileHeldEntity(movedThroughPositions[^1]).IsReal())
        {
            // When a dash would end on an occupied tile, every tile held by another entity is
            // removed from the whole list, not only the last one.
            for (int i = movedThroughPositions.Count - 1; i >= 0; i--)
            {
                Position2D pos = movedThroughPositions[i];
                EntityID blockingEntity = _gridFunctions.GetTileHeldEntity(pos);
                if (blockingEntity.IsReal() && blockingEntity != entity.EID)
                    movedThroughPositions.RemoveAt(i);
            }

            // If every stop was occupied, the dash moves nothing and the callback runs
            // immediately.
            if (movedThroughPositions.Count == 0)
            {
                callback?.Invoke();
                return;
            }
        }

        bool isPlayer = entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid();
        if (isDash)
        {
            _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, 
                isPlayer? "Eiris dash in" : "Enemy dash in", entityTransform.Position, Vector3.zero);
        }

        // Uses the Manhattan distance to the original target even when a dash trimmed stops from
        // the list.
        float duration = 0.5f * distance / PUSH_PULL_SPEED;
        Tween movementTween = DOTween.To(() => entityTransform.Position, (Vector3 pos) => { entityTransform.Position = pos; }, endPos,
                duration)
            .SetEase(Ease.Linear)
            .OnComplete(
                () =>
                {
                    // Completion plays the end sound, then ends a dash with its exit particles, or
                    // applies the final impact of a push or pull if the entity survived. It runs
                    // the detection and isolation checks, stops the movement state, and invokes
                    // the callback.
                    _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Move end");

                    if(isDash) 
                        _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, 
                            isPlayer? "Eiris dash out" : "Enemy dash out", entityTransform.Position, Vector3.zero);
                    else if (!entity.IsDead)
                        InterpretPushFinalImpact(caster, entity, effectParam);
                    
                    WLog.Log("MoveEntityInAStraightLine tween COMPLETE for entity " + entity.DebugCredentials, WLog.LogLevel.verbose);
                    CheckWhetherAllyHasEnteredADetectionRange(entity, entity.Position);
                    CheckWhetherAlliesAreIsolated(entity);

                    entityTransform.SetStationary();
                    callback?.Invoke();
                })
            .OnKill(() =>
            {
                WLog.Log("MoveEntityInAStraightLine tween KILL for entity " + entity.DebugCredentials, WLog.LogLevel.verbose);
            });

        // The per-tile effects run alongside the tween in a separate coroutine; the tween itself
        // is passed so a rooted entity can stop it midway.
        CoroutineManager.Instance.CallCoroutine(ApplyEffectsWhileMovingInAStraightLine(movedThroughPositions, entityPos, duration, entity, movementTween, caster, effectParam));
    }

    /// <summary>
    /// Applies impact damage from a fresh Impact damage effect to the moved entity, with the effect
    /// interpreter's default enemy-team caster standing in when there is no caster. effectParam
    /// must be non-null here, since its skillSimulationResult is read.
    /// </summary>
    public void InterpretPushFinalImpact(TranspositionEntity caster, TranspositionEntity target, EffectParameterWrapper effectParam)
    {
        Effect finalImpactDamage = _gameDataDb.GetEffectInstance("Impact damage");
        // Only a player-team caster scales the damage. Each Hp modifier becomes its base value,
        // plus Max hp push dmg percent of the caster's max Hp, plus Flat push dmg, plus the
        // skill's Push flat dmg minus 100.
        if (caster != null && caster.Team == EntityTeams.PLAYER)
        {
            foreach (Modifier mod in finalImpactDamage.GetOnApplicationModifiers("Hp"))
            {
                // For example, base 5, Max hp push dmg 10 and caster max Hp 200 give 5 + 10 * 0.01
                // * 200 = 25. A Flat push dmg of 3 makes 28, and a Push flat dmg attribute of 110
                // adds 10 for 38.
                long maxHpPushBasedDmg = (int)((long)mod.Value + (caster.TryGetAttribute("Max hp push dmg")?.CurrentValue ?? 0) * 0.01f * caster.GetAttribute("Hp").MaxValue);

                maxHpPushBasedDmg += caster.TryGetAttribute("Flat push dmg")?.CurrentValue ?? 0;

                if(effectParam != null && effectParam.Effect != null)
                    maxHpPushBasedDmg += effectParam.Effect.HasAttribute("Push flat dmg") ? effectParam.Effect.EffectApplicationAttributes.GetEffectAttribute("Push flat dmg") - 100 : 0;
                
                mod.SetValue(maxHpPushBasedDmg);
            }
        }

        _effectInterpreter.InterpretEffect(finalImpactDamage,
            caster != null ? caster : _effectInterpreter.defaultEffectCasterEnemyTeam, target, false, false, null, effectParam.skillSimulationResult);
    }

    /// <summary>
    /// Walks the precomputed stops in step with the movement tween. It waits duration / stop count
    /// between stops, and at each stop ticks bleed, interprets tile and impact effects, drops
    /// trails, moves emanations and refreshes detection. effectParam.Effect must be non-null, since
    /// its method name and attributes are read.
    /// </summary>
    IEnumerator ApplyEffectsWhileMovingInAStraightLine(List<Position2D> movedThroughPositions, Position2D origin, float duration,
        TranspositionEntity entity, Tween movementTween, TranspositionEntity caster, EffectParameterWrapper effectParam)
    {
        if (movedThroughPositions.Count == 0)
        {
            WLog.LogWarning("Executing push/pull/dash action with 0 moved through positions");
            yield break;
        }

        bool isDash = effectParam.Effect.MethodName == "Dash";
        // A dash whose effect has the Dash goes through entities attribute skips all collision
        // impact damage.
        bool unobstrucedDash = isDash && effectParam.Effect.HasAttribute("Dash goes through entities");

        // For example, a 0.2-second push with 4 stops waits 0.05 seconds between stops.
        float delayBetweenEachTile = duration / movedThroughPositions.Count;
        if (!entity.IsDead && !_tbeManager.IsOutOfCombat)
        {
            // Bleed ticks once per tile of Manhattan distance rather than once per stop, so a
            // skipped tile still costs a tick: origin (0,0) to a first stop at (2,0) ticks twice.
            int distance = GridUtility.GetManhattanDistance(origin, movedThroughPositions[0]);
            for (int i = 0; i < distance; i++)
                entity.StatusComponent.TickBleed();
        }

        yield return new WaitForSeconds(delayBetweenEachTile);

        // The roll passes when Random.Range(0,100) exceeds the attribute minus 100. With an
        // attribute of 130 the threshold is 30, so 69 of the 100 possible rolls interpret the tile
        // effect; without the attribute it is always interpreted.
        if (!effectParam.Effect.HasAttribute("Dash chance to avoid tile effects") ||
            UnityEngine.Random.Range(0, 100) > effectParam.Effect.EffectApplicationAttributes.GetEffectAttribute("Dash chance to avoid tile effects") - 100)
        {
            // Stops are interpreted as inverted (passing through), except the last one, which lands:
            // here when it is the only stop, else in the loop below.
            _tileEffectManager.InterpretTileEffect(origin, movedThroughPositions[0], entity, true, true, isMidMovement: movedThroughPositions.Count > 1);
        }
        if (!unobstrucedDash)
        {
            InterpretImpactEffect(movedThroughPositions[0], entity, caster, effectParam);
        }
        // Trails are laid on the tile being left, so the first trail goes on the origin.
        InterpretTrailEffects(entity, origin);

        MoveEmanation(entity, origin, movedThroughPositions[0]);
        CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, entity);
        bool isPlayer = entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid();
        
        // Each pass handles the move from stop i to stop i + 1; stop 0 was handled above. Tile
        // counting adds one per stop across this loop and the final lines, so a 3-stop move
        // records 3 tiles.
        for (int i = 0; i < movedThroughPositions.Count - 1; i++)
        {
            Position2D currentStartPos = movedThroughPositions[i];
            
            if(isPlayer)
                Notify("Eiris moved 1");
            
            if (!_tbeManager.IsOutOfCombat)
                entity.StatusComponent.AddOneTileMovedTo();

            if (!entity.IsDead && !_tbeManager.IsOutOfCombat)
            {
                // Tick bleed tile by tile
                int distance = GridUtility.GetManhattanDistance(currentStartPos, movedThroughPositions[i + 1]);
                for (int x = 0; x < distance; x++)
                    entity.StatusComponent.TickBleed();
            }
            
            // A rooted entity stops at the current stop if that tile is unoccupied and the tween
            // is still running. The grid position and the transform are snapped there at once.
            if (!_gridFunctions.GetTileHeldEntity(currentStartPos).IsReal() &&
                 entity.StatusComponent.RootValue &&
                 movementTween.IsActive())
            {
                _positioningManager.MoveEntity(entity, currentStartPos);
                IsometricWorldManager.Instance.GetEntityTransform(entity.EID).Position = IsometricWorldManager.Instance.CoordinatesToIsometricPos(currentStartPos.x, currentStartPos.y);
        
                // DOTween's Kill does not invoke onComplete by default, so the completion handler
                // is called by hand first; the sound, impact, checks and caller callback still run
                // exactly once.
                movementTween.onComplete();
                movementTween.Kill();
                yield break;
            }

            yield return new WaitForSeconds(delayBetweenEachTile);

            CallbackNotify(AudioVisualEventOrchestrator.UPDATE_ENTITY_DETECTION_ZONE, entity);
            MoveEmanation(entity, currentStartPos, movedThroughPositions[i + 1]);

            // The avoidance chance is rolled anew at every stop. isMidMovement is false only for
            // the last stop, so only that stop is interpreted as a landing.
            if (!effectParam.Effect.HasAttribute("Dash chance to avoid tile effects") ||
                UnityEngine.Random.Range(0, 100) > effectParam.Effect.EffectApplicationAttributes.GetEffectAttribute("Dash chance to avoid tile effects") - 100)
            {
                _tileEffectManager.InterpretTileEffect(currentStartPos, movedThroughPositions[i + 1], entity, true, true, isMidMovement: (i + 1 != movedThroughPositions.Count - 1));
            }
            if (!unobstrucedDash)
            {
                InterpretImpactEffect(movedThroughPositions[i + 1], entity, caster, effectParam);
            }
            
            CheckWhetherAllyHasEnteredADetectionRange(entity, currentStartPos);
            InterpretTrailEffects(entity, currentStartPos);
        }
        
        // Counts the final stop, which the loop never starts from.
        if(isPlayer)
            Notify("Eiris moved 1");

        if (!_tbeManager.IsOutOfCombat)
            entity.StatusComponent.AddOneTileMovedTo();
    }

    /// <summary>
    /// Drops each of the entity's on-move trail effects onto pos; it does nothing when the entity
    /// has no trail effect.
    /// </summary>
    private void InterpretTrailEffects(TranspositionEntity entity, Position2D pos)
    {
        if (entity.StatusComponent.HasOnMoveTrailEffect)
        {
            foreach (string t in entity.StatusComponent.OnMoveTrailEffects)
                _tileEffectManager.AddEffectToTile(t, pos, entity);
        }
    }

    /// <summary>
    /// Damages whatever other entity already holds pos, then deals recoil to the moving entity if
    /// it is still alive. When the tile holds nothing, or holds the moving entity itself, nothing
    /// happens.
    /// </summary>
    private void InterpretImpactEffect(Position2D pos, TranspositionEntity entity, TranspositionEntity caster, EffectParameterWrapper effectParam)
    {
        
        EntityID heldEntity = _gridFunctions.GetTileHeldEntity(pos);
        if (heldEntity.IsReal() && heldEntity != entity.EID)
        {
            // Two Impact damage and two Impact damage thorns instances are fetched: one pair for
            // hitting the held entity and one pair for recoil. The variant used for each side
            // depends on the other side's thorn value.
            Effect impactEffectDamage = _gameDataDb.GetEffectInstance("Impact damage")!;
            Effect impactEffectDamageNoThorn = _gameDataDb.GetEffectInstance("Impact damage")!;
            Effect impactEffectDamageThorn = _gameDataDb.GetEffectInstance("Impact damage thorns")!;
            Effect impactEffectDamageThornRecoil = _gameDataDb.GetEffectInstance("Impact damage thorns")!;

            // Adds flat hp damage equal based on what the caster has
            if (caster != null && caster.Team == EntityTeams.PLAYER)
            {
                // Entity Dmg
                foreach (Modifier mod in impactEffectDamage.GetOnApplicationModifiers("Hp"))
                {
                    // Hit damage adds the caster's Max hp push dmg percent of its max Hp and, when
                    // the skill has it, Pushed entity max hp dmg minus 100 percent of the moving
                    // entity's max Hp. An attribute of 120 with a moving entity of 150 max Hp adds
                    // 20 * 0.01 * 150 = 30.
                    long maxHpPushBasedDmg = (long)((long)mod.Value + (caster.TryGetAttribute("Max hp push dmg")?.CurrentValue ?? 0) * 0.01f * caster.GetAttribute("Hp").MaxValue);
                    if (effectParam != null && effectParam.Effect != null && effectParam.Effect.HasAttribute("Pushed entity max hp dmg"))
                        maxHpPushBasedDmg += (long)((effectParam.Effect.EffectApplicationAttributes.GetEffectAttribute("Pushed entity max hp dmg") - 100) * 0.01f * entity.GetAttribute("Hp").MaxValue);
                    mod.SetValue(maxHpPushBasedDmg);
                }
                foreach (Modifier mod in impactEffectDamageThorn.GetOnApplicationModifiers("Hp"))
                {
                    long maxHpPushBasedDmg = (long)((long)mod.Value + (caster.TryGetAttribute("Max hp push dmg")?.CurrentValue ?? 0) * 0.01f * caster.GetAttribute("Hp").MaxValue);
                    if (effectParam != null && effectParam.Effect != null && effectParam.Effect.HasAttribute("Pushed entity max hp dmg"))
                        maxHpPushBasedDmg += (long)((effectParam.Effect.EffectApplicationAttributes.GetEffectAttribute("Pushed entity max hp dmg") - 100) * 0.01f * entity.GetAttribute("Hp").MaxValue);
                    mod.SetValue(maxHpPushBasedDmg);
                }

                // Caster Recoil Dmg
                foreach (Modifier mod in impactEffectDamageNoThorn.GetOnApplicationModifiers("Hp"))
                {
                    long maxHpPushBasedDmg = (long)((long)mod.Value + (caster.TryGetAttribute("Max hp push dmg")?.CurrentValue ?? 0) * 0.01f * caster.GetAttribute("Hp").MaxValue);
                    mod.SetValue(maxHpPushBasedDmg);
                }
                foreach (Modifier mod in impactEffectDamageThornRecoil.GetOnApplicationModifiers("Hp"))
                {
                    long maxHpPushBasedDmg = (long)((long)mod.Value + (caster.TryGetAttribute("Max hp push dmg")?.CurrentValue ?? 0) * 0.01f * caster.GetAttribute("Hp").MaxValue);
                    mod.SetValue(maxHpPushBasedDmg);
                }
            }
            
            TranspositionEntity heldTransEntity = _tbeManager.GetEntity(heldEntity);
            // If the id does not resolve to an entity known to the encounter manager, neither the
            // hit nor the recoil is applied.
            if (heldTransEntity == null) return;
            
            // The held entity takes the thorn variant when the moving entity has thorns.
            _effectInterpreter.InterpretEffect(
                entity.StatusComponent.ThornValue > 0 ? impactEffectDamageThorn : impactEffectDamage,
                caster != null ? caster : _effectInterpreter.defaultEffectCasterEnemyTeam, heldTransEntity);
            
            // Recoil dmg
            if (!entity.IsDead)
            {
                // Recoil uses the thorn variant when the entity being collided with has thorns,
                // and is skipped if the hit above killed the moving entity.
                _effectInterpreter.InterpretEffect(
                    heldTransEntity.StatusComponent.ThornValue > 0 ? impactEffectDamageThornRecoil : impactEffectDamageNoThorn,
                    caster != null ? caster : _effectInterpreter.defaultEffectCasterEnemyTeam, entity);
            }
        }
    }

    /// <summary>
    /// Footstep coroutines keyed by the ids handed out in MoveEntityAlongPath; an entry is removed
    /// when its walk stops the coroutine.
    /// </summary>
    private Dictionary<int, IEnumerator> _movementAudioRoutines = new();
    int _currentMovementAudioRoutineId = 0;
    /// <summary>
    /// Plays footstep sounds forever, starting at a random index and wrapping at the end of the
    /// array, with the configured delay between steps. It only ends when stopped through
    /// _movementAudioRoutines.
    /// </summary>
    private IEnumerator PlayEirisFootsteps()
    {
        int index = UnityEngine.Random.Range(0, AudioManager.EIRIS_FOOTSTEPS.Length);

        while (true)
        {
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, AudioManager.EIRIS_FOOTSTEPS[index]);
            yield return new WaitForSeconds(_sfxSo.eirisFootstepsDelay);

            index++;
            if (index == AudioManager.EIRIS_FOOTSTEPS.Length) index = 0;
        }
    }

    /// <summary>
    /// The axis is reversed when x decreases, or when x stays the same and y increases. For
    /// example, (3,2) to (2,2) gives true, (2,2) to (2,3) gives true, and (2,2) to (2,1) or (2,2)
    /// to (3,5) gives false; equal positions log an error and give false.
    /// </summary>
    private bool IsEntityAxisReversed(Position2D start, Position2D end)
    {
        if (start.x < end.x) return false;

        if (start.x == end.x)
        {
            if (start.y < end.y) return true;
            if (start.y == end.y)
            {
                WLog.LogError("Error: can't animate entity movement to its own position");
                return false;
            }

            if (start.y > end.y) return false;
        }

        if (start.x > end.x) return true;

        return false;
    }
    
    /// <summary>
    /// Returns sediment from tile effects plus the speed-based cost of the path length, where Flow
    /// tiles shorten the counted length. An entity with flight pays 0; caster must be a
    /// TranspositionEntity, since its status component is read without a check.
    /// </summary>
    public int CalculateMovementAPCost(IEntity caster, Path path)
    {
        int tileSediment = 0;
        int tileInfluence = 0;

        TranspositionEntity castingEntity = caster as TranspositionEntity;
        
        // Flight speed bypasses tile influences
        if (castingEntity.StatusComponent.FlightValue) return 0;
        
        foreach (Position2D pos in path.GetPositions())
        {
            // The tile the caster currently stands on adds no tile-effect cost.
            if (pos == caster.Position) continue;
            
            // By operator precedence, a status-based light foot protects every tile. The
            // Light-footed when moving attribute protects every tile except the path's
            // destination.
            bool isLightFooted = castingEntity.StatusComponent.LightFootedValue || (castingEntity.TryGetAttribute("Light-footed when moving")?.CurrentValue ?? 0) > 0 && path.GetDestination() != pos; //Last pos does not negate sediment
            
            Tile tile = _gridFunctions.GetTilePublic(pos);
            foreach (TileEffect effect in tile.AppliedEffects)
            {
                // Foul ground adds 1 only for player-team casters, Sludge adds 2, and Flow adds
                // one unit of influence; Flow_AllyOnly adds influence only for the player team.
                // Each matching effect on a tile counts separately.
                switch (effect.id)
                {
                    case "Foul ground":
                        if(caster.Team != EntityTeams.PLAYER || isLightFooted) continue;
                        tileSediment++;
                        break;
                    case "Sludge":
                        if (isLightFooted) continue;
                        tileSediment += 2;
                        break;
                    case "Flow":
                        tileInfluence++;
                        break;
                    case "Flow_AllyOnly":
                        if (caster.Team == EntityTeams.PLAYER) tileInfluence++;
                        break;
                }
            }
        }

        // For example, a path of length 5 crossing one Flow tile and one Sludge tile, with move
        // speed 3, costs 2 + ceil((4 - 1 - 1) / 3) = 2 + 1 = 3.
        tileSediment += CalculateMovementAPCost(caster, path.Length - tileInfluence);

        return tileSediment;
    }
    
    /// <summary>
    /// Length counts positions including the start, so length - 1 is the number of steps; a length
    /// of 1 or less costs nothing.
    /// </summary>
    private int CalculateMovementAPCost(IEntity caster, int length)
    {
        if (length <= 1)
            return 0;

        long moveSpeed = caster.GetAttribute("Move speed").CurrentValue;
        int moveAPCost = 0;
        if (moveSpeed > 0)
        {
            // With positive speed, the cost is steps divided by speed, rounded up and clamped to
            // 1..99; 4 steps at speed 3 cost ceil(1.33) = 2.
            moveAPCost = Mathf.CeilToInt(((float)length - 1) / moveSpeed);
            moveAPCost = Mathf.Clamp(moveAPCost, 1, 99);
        }
        else
        { 
            // With zero or negative speed, each step costs 2 - speed: 4 steps cost 8 at speed 0
            // and 12 at speed -1.
            moveAPCost = Mathf.RoundToInt((float)(length - 1) * (2 - moveSpeed));
        }

        return moveAPCost;
    }

    /// <summary>
    /// Recomputes the single global flag saying whether any ally is within an enemy's base
    /// detection range, checking checkedEntity at checkedPos first. Entities on neither the player
    /// nor the enemy team leave the flag unchanged.
    /// </summary>
    public void CheckWhetherAllyHasEnteredADetectionRange(TranspositionEntity checkedEntity, Position2D checkedPos)
    {
        bool isEnteringDetectionRange = false;
        if (checkedEntity.Team == EntityTeams.PLAYER)
        {
            // For a player-team entity, any living enemy in the turn order within the detection
            // range of checkedPos sets the flag.
            List<TranspositionActor> actors = _tbeManager.EntitiesInTurnOrder;
            foreach (TranspositionActor otherActor in actors)
            {
                if (otherActor.Team == EntityTeams.ENEMY && 
                    GridUtility.GetManhattanDistance(checkedPos, otherActor.Position) <= 
                    TranspositionPatientState.Instance.BaseDetectionRange &&
                    !otherActor.IsDead)
                {
                    isEnteringDetectionRange = true;
                    break;
                }
            }
        }
        else if (checkedEntity.Team == EntityTeams.ENEMY)
        {
            // A dead enemy detects no one.
            if(!checkedEntity.IsDead)
            {
                // For a living enemy, any ally actor within range of checkedPos sets the flag.
                foreach (TranspositionActor otherActor in _tbeManager.GetAllyActors())
                {
                    if (GridUtility.GetManhattanDistance(otherActor.Position, checkedPos) <= TranspositionPatientState.Instance.BaseDetectionRange)
                    {
                        isEnteringDetectionRange = true;
                        break;
                    }
                }
            }
        }
        else
        {
            return;
        }
        
        // This is one global flag, so an ally that another living enemy detects keeps it set.
        if (!isEnteringDetectionRange)
            isEnteringDetectionRange = _tbeManager.GetAllyActors().Any(ally => ally != checkedEntity && _tbeManager.GetEnemyActors().Any(enemy => enemy != checkedEntity && !enemy.IsDead &&
                GridUtility.GetManhattanDistance(ally.Position, enemy.Position) <= TranspositionPatientState.Instance.BaseDetectionRange));
        TranspositionPatientState.Instance.SetIsAllyInAnEnemyDetectionRange(isEnteringDetectionRange);
    }

    /// <summary>
    /// Applies Isolated to each ally actor with no living enemy within 1 tile and removes it from
    /// those that have one. It returns early for a SELECTABLE_ALLY mover, or when the player has no
    /// reason to use Isolated.
    /// </summary>
    public void CheckWhetherAlliesAreIsolated(TranspositionEntity entity)
    {
        TranspositionActor player = PlayerEntityAccessor.Instance.GetPlayerEntity();
        if (entity.Team == EntityTeams.SELECTABLE_ALLY) return;
        // The work is skipped only when Restored AP on isolated kill is 0 or absent, Dmg mult if
        // no foe within 1 is 100 or absent, and the player has no skill that uses Isolated.
        if ((player.TryGetAttribute("Restored AP on isolated kill")?.CurrentValue ?? 0) == 0)
        {
            if((player.TryGetAttribute("Dmg mult if no foe within 1")?.CurrentValue ?? 100) == 100 &&
               !player.HasSkillThatUsesIsolated()) return;
        }
        
        // Isolated is applied only when not already present and removed only when present, so
        // repeated checks do not stack or re-trigger it.
        foreach (TranspositionActor actor in _tbeManager.GetAllyActors())
        {
            // Is alone
            if (_gridFunctions.ReturnEntitiesInRange(actor.Position, 1).Find(x => DoesEnemyBreakIsolated(x)) == null)
            {
                if (!actor.StatusComponent.IsolatedValue)
                {
                    Effect isolatedEffect = _gameDataDb.GetEffectInstance("Isolated");
                    _effectInterpreter.InterpretEffect(isolatedEffect, actor, actor);
                }
            }
            // Is not alone
            else
            {
                if (actor.StatusComponent.IsolatedValue)
                {
                    actor.StatusComponent.RemoveAnyEffect("Isolated");
                }
            }
        }
    }

    /// <summary>
    /// Invisible entities move no emanations. A delay of 0 or less updates tiles immediately; a
    /// positive delay runs the two-phase coroutine.
    /// </summary>
    private void MoveEmanation(TranspositionEntity entity, Position2D originPos, Position2D targetPos, float delay = 0)
    {

        if (entity.StatusComponent.InvisibleValue) return;

        if (delay <= 0)
        {
            MoveEmanationSynchronous(entity, originPos, targetPos);
            return;
        }

        
        CoroutineManager.Instance.CallCoroutine(MoveEmanationAsync(entity, originPos, targetPos, delay));
    }

    /// <summary>
    /// First clears every emanated effect within range of the origin, then after the delay adds
    /// each effect around the target. Unlike the synchronous version, it finds the lasting effect
    /// by the method name Emanate_ followed by the effect id.
    /// </summary>
    private IEnumerator MoveEmanationAsync(TranspositionEntity entity, Position2D originPos, Position2D targetPos, float delay)
    {
        if (entity.StatusComponent.EmanatedEffects.NullOrEmpty()) yield break;
        {
            foreach (string effectId in entity.StatusComponent.EmanatedEffects)
            {
                EffectPackage emanatedEffect = entity.StatusComponent.ActiveLastingEffects.Values.FirstOrDefault(x => x.Parameters.Effect.MethodName == "Emanate_" + effectId);
                if (emanatedEffect != null)
                {
                    List<Modifier> rangeModifiers = emanatedEffect.Parameters.Effect.GetDurationModifiers("Range");
                    int range = (int)(rangeModifiers.NullOrEmpty() ? 1 : (long)rangeModifiers[0].Value);

                    List<Position2D> emanatedTiles = entity.StatusComponent.GetEmanateRelativePos(effectId);
                    List<Position2D> actualPositions = new();
                    if (!emanatedTiles.NullOrEmpty())
                    {
                        foreach (Position2D pos in emanatedTiles)
                            actualPositions.Add(targetPos + pos);
                    }

                    // An invalid origin, as after a teleport with no origin, means there is
                    // nothing to clear.
                    if (originPos != Position2D.invalid)
                    {
                        // The range comes from the effect's first Range duration modifier,
                        // defaulting to 1; every tile in that range carrying the effect loses it,
                        // including tiles that are about to be re-added.
                        List<Position2D> rangeTiles = _gridFunctions.ReturnTilesInRange(originPos, range);
                        foreach (Position2D pos in rangeTiles)
                        {
                            Tile t = _gridFunctions.GetTilePublic(pos);
                            if (t.AppliedEffects.Find(x => x.id == effectId) != null)
                                _tileEffectManager.RemoveSingleTileEffect(t, effectId, false);
                        }
                    }
                }
            }

            if (delay > 0) yield return new WaitForSeconds(delay);

            foreach (string effectId in entity.StatusComponent.EmanatedEffects)
            {
                // The adding phase walks all emanated effect ids, without needing a matching
                // lasting effect. It skips tiles out of bounds, non-traversable tiles and tiles
                // that already carry the effect.
                List<Position2D> newEmanatedTiles = entity.StatusComponent.GetEmanateRelativePosCopy(effectId);

                if (!newEmanatedTiles.NullOrEmpty())
                {
                    foreach (Position2D pos in newEmanatedTiles)
                    {
                        Position2D newPos = targetPos + pos;
                        if (_gridFunctions.IsTileWithinBoundariesPublic(newPos))
                        {
                            Tile t = _gridFunctions.GetTilePublic(newPos);
                            if (t.Traversable)
                            {
                                if (t.AppliedEffects.Find(x => x.id == effectId) == null)
                                    _tileEffectManager.AddEffectToTile(effectId, newPos, entity, true, entity.EID);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves each emanated effect from around originPos to the entity's relative offsets around
    /// targetPos in one pass. It keeps tiles that stay covered, so they are not removed and
    /// re-added.
    /// </summary>
    private void MoveEmanationSynchronous(TranspositionEntity entity, Position2D originPos, Position2D targetPos)
    {
        if (entity.StatusComponent.EmanatedEffects.NullOrEmpty()) return;
        {
            foreach (string effectId in entity.StatusComponent.EmanatedEffects)
            {
                // The lasting effect is matched by a method name containing Emanate together with
                // an Emanate duration modifier whose value equals this effect id.
                EffectPackage emanatedEffect = entity.StatusComponent.ActiveLastingEffects.Values.FirstOrDefault(x => x.Parameters.Effect.MethodName.Contains("Emanate") && 
                                                                                                                       x.Parameters.Effect.DurationModifiers.FirstOrDefault(a => a.ModifiedAttribute == "Emanate" && (string)a.Value == effectId) != null);
                if (emanatedEffect != null)
                {
                    List<Modifier> rangeModifiers = emanatedEffect.Parameters.Effect.GetDurationModifiers("Range");
                    int range = (int)(rangeModifiers.NullOrEmpty() ? 1 : (long)rangeModifiers[0].Value);

                    List<Position2D> emanatedTiles = entity.StatusComponent.GetEmanateRelativePos(effectId);
                    List<Position2D> actualPositions = new();
                    if (!emanatedTiles.NullOrEmpty())
                    {
                        foreach (Position2D pos in emanatedTiles)
                            actualPositions.Add(targetPos + pos);
                    }

                    if (originPos != Position2D.invalid)
                    {
                        List<Position2D> rangeTiles = _gridFunctions.ReturnTilesInRange(originPos, range);
                        
                        foreach (Position2D pos in rangeTiles)
                        {
                            // Only tiles in range of the origin that are not part of the new
                            // footprint lose the effect.
                            if (!actualPositions.Contains(pos))
                            {
                                Tile t = _gridFunctions.GetTilePublic(pos);
                                if (t.AppliedEffects.Find(x => x.id == effectId) != null)
                                    _tileEffectManager.RemoveSingleTileEffect(t, effectId, false);
                            }
                        }
                    }
                    
                    if (!actualPositions.NullOrEmpty())
                    {
                        foreach (Position2D pos in actualPositions)
                        {
                            // New tiles must be in bounds and traversable. The add is not skipped
                            // for tiles that already carry the effect, unlike in
                            // MoveEmanationAsync.
                            if (_gridFunctions.IsTileWithinBoundariesPublic(pos) && _gridFunctions.GetTilePublic(pos).Traversable)
                            {
                                _tileEffectManager.AddEffectToTile(effectId, pos, entity, true, entity.EID);
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// True only for a living enemy actor; ids with no actor, allies and dead enemies never break
    /// isolation.
    /// </summary>
    private bool DoesEnemyBreakIsolated(EntityID eid)
    {
        TranspositionActor actor = _tbeManager.GetActor(eid);
        if (actor == null || actor.Team != EntityTeams.ENEMY || actor.IsDead) return false;
        return true;
    }

    /// <summary>
    /// Created on the first Attach, so Notify does nothing until an observer has been attached.
    /// </summary>
    private List<IObserver> observers;

    public void Attach(IObserver observer)
    {
        if (observers == null)
            observers = new List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    /// <summary>
    /// Sends the tag to every attached observer in attachment order; moves send Eiris moved 1 once
    /// per tile for the player entity.
    /// </summary>
    public void Notify(string tag, object obj = null)
    {
        if (observers == null) return;
        
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }

    /// <summary>
    /// A single slot: attaching a callback observer replaces any previous one, and Detach empties
    /// the slot.
    /// </summary>
    private ICallbackObserver callbackObserver;

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    /// <summary>
    /// Forwards to the callback observer when one is attached, otherwise does nothing, so the
    /// callback argument is never invoked without an observer.
    /// </summary>
    public void CallbackNotify(string tag, object subject, System.Action callback = null)
    {
        if (callbackObserver == null) return;
        callbackObserver.Update(tag, subject, callback);
    }
}

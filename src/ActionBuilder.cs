/*
 * Builds and checks candidate actions on the encounter grid: movement along a path, skill casts
 * and interactions with entities. Each builder runs its checks in a fixed order and returns an
 * action whose validity names the first check that failed. That action also carries the costs,
 * path, affected tiles and entities worked out so far, so a caller can show why an action is
 * unavailable. Movement picks between a normal path and one computed without tile effects, then
 * may trim the path where a tile interrupts movement. Skill casts first resolve teleport, dash,
 * push-pull and swap destinations, the area, detection and cost reductions, and only then check
 * resources. All builders read the managers passed to the constructor and the tile queries
 * inherited from TileReader.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Pathfinding;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Tiles;
using Mitevel.TurnBasedEncounter;
using Mitevel.Utility;
using Mitevel.Debugging;
using System.Diagnostics;
 
/// <summary>
/// Stateless between calls apart from the injected managers, so the same instance can be asked for
/// many previews in a row.
/// </summary>
public class ActionBuilder : TileReader
{
	/// <summary>
	/// Supplies encounter state: the out-of-combat flag, turn order, enemy actors and entity lookup
	/// by ID.
	/// </summary>
	private TurnBasedEncounterManager _tbeManager;
	/// <summary>
	/// Turns a path into an AP cost; used for both candidate paths and again after trimming.
	/// </summary>
	private EntityMovementManager     _movementManager;
	private GameDataDatabase          _gameDb;
	private GameState                 _gameState;
	/// <summary>
	/// Read only for dashObstacleTolerance when resolving dash landing tiles.
	/// </summary>
	private AVEOScriptableObject      _aveoSo;
	/// <summary>
	/// Provides line-of-sight tests, dash landing resolution and the empty tile closest to the
	/// center used by center teleports.
	/// </summary>
	private GridFunctions             _gridFunctions;
	/// <summary>
	/// Its current instability level feeds both the max-instability AP reduction and the
	/// TOO_UNSTABLE check.
	/// </summary>
	private PatientStabilityManager _patientStabilityManager;
 
	/// <summary>
	/// A null skill means a movement request; any skill routes to the skill builder. The cast
	/// through object compiles whatever the static types are and throws InvalidCastException at
	/// runtime if the caster is not a TranspositionActor.
	/// </summary>
	public Action ReturnAction(TranspositionEntity caster, int availableInstants, Position2D originPosition,
		Position2D targetCastingPosition, Skill testedSkill = null,
		bool       onDeathSkill = false, bool ignoreInvisibleEntities = false, bool autoCast = false)
		=> testedSkill == null 
			? ReturnMovementAction((TranspositionActor)(object)caster, availableInstants, originPosition, targetCastingPosition)
			: ReturnSkillAction(caster, availableInstants, originPosition, targetCastingPosition, testedSkill, onDeathSkill, ignoreInvisibleEntities, autoCast);
 
	/// <summary>
	/// Interaction overload; note that its parameter order differs from the movement and skill
	/// overload, with the target before the AP budget.
	/// </summary>
	public Action ReturnAction(TranspositionActor caster, Position2D targetCastingPosition, int availableInstants)
		=> ReturnInteractionAction(caster, targetCastingPosition, availableInstants);
 
	/// <summary>
	/// Checks run in this order: tile, occupancy, path, rooted, AP, then interrupting tiles.
	/// Failures before a path exists return an empty Path and zero cost; later failures carry the
	/// computed path and cost.
	/// </summary>
	private MovementAction ReturnMovementAction(TranspositionActor caster, int availableInstants, Position2D originPosition, Position2D targetPosition)
	{
		if (targetPosition == Position2D.invalid || !IsTileTraversable(targetPosition))
		{
			return new MovementAction(0, availableInstants, 0, 0, caster, ActionValidity.INVALID_TILE, targetPosition, new Path(), false, false);
		}
 
		EntityID targetEntity = GetTile(targetPosition).HeldEntity;
		// A caster on the watch may target a tile that holds an entity, as long as that entity is
		// missing, not real or invisible; other casters need IsTileFree. The whole condition is
		// negated, so a non-free tile yields INVALID_TARGET.
		if (!(caster.StatusComponent.OnTheWatchValue ? targetEntity == null || !targetEntity.IsReal() || targetEntity.invisible : IsTileFree(targetPosition)))
		{
			return new MovementAction(0, availableInstants, 0, 0, caster, ActionValidity.INVALID_TARGET, targetPosition, new Path(), false, false);
		}

		Path path;
		// Alternative route computed without tile effects; it stays null unless one of the
		// branches below computes it, so the comparison further down is skipped for non-player
		// ghosts, fliers and ordinary walkers.
		Path generousPath = null;
		// Ghost or flying casters ignore obstacles; only the player gets the alternative route in
		// this branch.
		if (caster.StatusComponent.Ghost || caster.StatusComponent.FlightValue)
		{
			path = GetUnobstructedPath(originPosition, targetPosition);
			generousPath = caster.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()
				? GetUnobstructedPathWithoutTileEffects(originPosition, targetPosition)
				: null;
		}
		else if (caster.StatusComponent.OnTheWatchValue)
		{
			// Casters on the watch path through invisible entities, and in this branch the
			// alternative route is built for any caster, not just the player.
			path = GetPathIgnoringInvisible(originPosition, targetPosition);
			generousPath = GetPathIgnoringInvisibleWithoutTileEffects(originPosition, targetPosition);
		}
		else
		{
			path = GetPath(originPosition, targetPosition);
			generousPath = caster.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid()
				? GetPathWithoutTileEffects(originPosition, targetPosition)
				: null;
		}

		// The invalid path is still returned so callers can inspect what the pathfinder produced.
		if (!path.IsValid())
		{
			return new MovementAction(0, availableInstants, 0, 0, caster, ActionValidity.INVALID_PATH, targetPosition, path, false, false);
		}
		int moveCost = _movementManager.CalculateMovementAPCost(caster, path);
		if ( generousPath != null && generousPath.IsValid() )
		{
			int generousMoveCost = _movementManager.CalculateMovementAPCost(caster, generousPath);
			// The alternative route wins when it is strictly cheaper, or equally cheap and no
			// longer. Example: normal path cost 4 and length 5, alternative cost 4 and length 5,
			// so the alternative is used; alternative cost 5, so the normal path stays.
			if ( generousMoveCost < moveCost || ( generousMoveCost == moveCost && generousPath.Length <= path.Length ) )
			{
                path     = generousPath;
                moveCost = generousMoveCost;
			}
		}
		// Rooting is checked after pathing so that the rooted result still reports the cost and
		// route of the intended move.
		if (caster.StatusComponent.RootValue)
		{
			return new MovementAction(moveCost, availableInstants, 0, 0, caster, ActionValidity.ROOTED, targetPosition, path, false, false);
		}

		List<Position2D> positionsCrossed = path.GetPositions();

		// In combat against an unaware patient, a move costing more than the AP left before
		// detection triggers it. Example: 3 AP remaining until detection and a 4 AP move, so
		// detection is true.
		bool triggersDetection = !_tbeManager.IsOutOfCombat && moveCost > Singleton<TranspositionPatientState>.Instance.RemainingApUntilDetection && Singleton<TranspositionPatientState>.Instance.IsUnaware;
		// Only for the player, and only if cost alone did not trigger it: any crossed tile within
		// BaseDetectionRange Manhattan distance of a team 1 actor triggers detection. Example:
		// range 2, crossed tile (3,3), actor at (4,4), distance 2, so detection is true.
		if (!_tbeManager.IsOutOfCombat && Singleton<TranspositionPatientState>.Instance.IsUnaware && !triggersDetection && caster.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid())
		{
			// Iterates over a snapshot of the team 1 actors in turn order; the first hit stops
			// both loops.
			foreach (TranspositionActor actor in _tbeManager.EntitiesInTurnOrder.Where(x => x.Team == 1).ToList())
			{
				foreach (Position2D crossed in positionsCrossed)
				{
					if (GridUtility.GetManhattanDistance(crossed, actor.Position) <=
					    Singleton<TranspositionPatientState>.Instance.BaseDetectionRange)
					{
						triggersDetection = true;
						break;
					}
				}

				// The inner break only leaves the tile loop, so this break is needed to stop
				// scanning further actors.
				if (triggersDetection) break;
			}
		}

		// An AP budget of -1 disables this check. The AP test uses the cost of the full path
		// before any trimming below, and the result keeps the detection flag.
		if (availableInstants != -1 && availableInstants < moveCost)
		{
			return new MovementAction(moveCost, availableInstants, 0, 0, caster, ActionValidity.INSUFFICIENT_AP, targetPosition, path, triggersDetection, false);
		}

		// Unyielding, light-footed status or a positive "Light-footed when moving" attribute each
		// let the mover cross interrupting tiles untouched.
		if (!caster.StatusComponent.UnyieldingValue)
		{
			if(!caster.StatusComponent.LightFootedValue )
			{
				if( ( caster.TryGetAttribute("Light-footed when moving")?.CurrentValue ?? 0 ) <= 0 )
				{
					// Index of the first crossed position whose tile has an effect marked
					// interruptsMovement; -1 means none.
					int crossed = -1;	
					for (int i = 0; i < positionsCrossed.Count; i++)
					{
						Tile crossedTile = GetTile(positionsCrossed[i]);
						if (crossedTile.AppliedEffects != null && crossedTile.AppliedEffects.Count > 0)
						{
							TileEffect interruptingTile = crossedTile.AppliedEffects.Find(x => x.interruptsMovement);
							if (interruptingTile != null)
							{
								crossed = i;
                                break;
							}
						}
					}

					// No trim happens when the interrupting tile is the last position, because the
					// move already ends there. Example: 5 positions with an interruption at index
					// 2, so TrimFrom(3) is called and the cost is recomputed for the shorter path.
					if(crossed != -1 && crossed < positionsCrossed.Count - 1)
					{
						path.TrimFrom(crossed + 1);
						moveCost = _movementManager.CalculateMovementAPCost(caster, path);
					}
				}
			}
		}



		// The reported target stays the requested tile even when the path was trimmed short of it.
		return new MovementAction(moveCost, availableInstants, 0, 0, caster, ActionValidity.VALID, targetPosition, path, triggersDetection, false);
	}
 
	/// <summary>
	/// Order: tile validity, cost and movement-effect resolution, area and entities, retarget,
	/// detection, then rooted, grounded, range, target type, obstruction and line of sight, then
	/// cost reductions and the limitless-gated resource checks. Dash and teleport can replace
	/// targetPosition before the range and target checks.
	/// </summary>
	private SkillAction ReturnSkillAction(TranspositionEntity caster, int remainingAp, Position2D originPosition,
		Position2D targetPosition, Skill testedSkill, bool onDeath, bool ignoreInvisibleEntities, bool autoCast)
	{
		// Recorded on the action as the state at build time.
		bool castWhileUnaware = Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware;
		bool castWhileInvisible = caster.StatusComponent.InvisibleValue;
 
		// One extra tile of range when the caster has a temporary or permanent "Mspd up" lasting
		// effect and some effect of the skill has "Movement bonus range if hasted". Example: range
		// 3 becomes 4.
		int hasteRangeRequest = 0;
		if (caster.StatusComponent.ActiveLastingEffects.ContainsKey("temp_Mspd up") || caster.StatusComponent.ActiveLastingEffects.ContainsKey("perma_Mspd up"))
		{
			if( testedSkill.Effects.Find( x => x.HasAttribute("Movement bonus range if hasted") ) != null )
			{
				hasteRangeRequest = 1;
			}
		}
		int summonSkillRange = testedSkill.Range + hasteRangeRequest;

		// Invalid targets, untraversable tiles, and the caster's own origin for an area that
		// follows orientation all fail here, before any cost is computed, with zero costs and null
		// lists.
		if (targetPosition == Position2D.invalid || !IsTileTraversable(targetPosition) ||
		    (testedSkill.DoesAoeFollowOrientation && originPosition == targetPosition))
		{
			return new SkillAction(testedSkill, 0, 0, 0, 0, testedSkill.Name, caster,
				ActionValidity.INVALID_TILE, targetPosition, null, summonSkillRange, null, null, 0, null, testedSkill.CurrentCastingDelay,
				null, testedSkill.DoesRetargetOnCast, false, false,
				false,                                                       0, onDeath, false, castWhileUnaware, castWhileInvisible,
				false, false
				, false, false, null);
		}
 
		int cost = TranspositionCalculations.CalculateSkillAPCost(caster, remainingAp, testedSkill);
		int maxHpCost = testedSkill.MaxHpCost;
		// Hematophage pays with max HP instead of AP when the skill has no max HP cost of its own
		// and is not auto-cast. Example: cost 3 and attribute 10 give a max HP cost of 30 and an
		// AP cost of 0. Mathf.RoundToInt rounds halves to even.
		if (caster.StatusComponent.HematophageValue && maxHpCost <= 0 && !autoCast)
		{
			maxHpCost = Mathf.RoundToInt(cost * (caster.TryGetAttribute("Hematophage % of max hp")?.CurrentValue ?? 0));
			cost = 0;
		}
		// Defaults to the caster's current tile; only the first Teleport or Teleport to center
		// effect changes it.
		Position2D teleportPosition = caster.Position;
		Effect triggerEffect = testedSkill.Effects.Find(x => (x.MethodName == "Teleport" || x.MethodName == "Teleport to center"));
		bool hasTeleport = triggerEffect != null;
		if (triggerEffect != null)
		{
			if (triggerEffect.MethodName == "Teleport")
			{
				teleportPosition = targetPosition;
			}
			else if (triggerEffect.MethodName == "Teleport to center")
			{
				teleportPosition = _gridFunctions.ReturnEmptyTileClosestToCenter();
			}

			// Self-targeted teleports are aimed at their destination, so the later range and
			// target checks measure against it.
			if (testedSkill.RequiredCenterTargetType == SkillTargetType.SELF)
			{
				targetPosition = teleportPosition;
			}
		}

		// Each Find returns only the first matching effect, so a second Dash, Push pull or
		// Position swap effect is ignored here.
		Effect dashEffect = testedSkill.Effects.Find(x => x.MethodName == "Dash");
		bool hasDash = dashEffect != null;
		bool hasGhostDash = false;
		Effect pushPullEffect = testedSkill.Effects.Find(x => x.MethodName == "Push pull");
		Effect swapEffect = testedSkill.Effects.Find(x => x.MethodName == "Position swap");
		bool hasSwap = swapEffect != null;
		int pushPullValue = 0;
		if (pushPullEffect != null)
		{
			// The "Move" modifier values are unboxed as long and then narrowed to int, so they
			// must hold boxed longs; several modifiers add up.
			foreach (var modifier in pushPullEffect.GetOnApplicationModifiers("Move"))
			{
				pushPullValue += (int)(long)modifier.Value;
			}
		}

		List<Position2D> positionsCrossed = new List<Position2D>();
		// A dash replaces both the target and the teleport destination with the landing tile from
		// ReturnDashTargetPos, which also fills positionsCrossed and may set hasGhostDash through
		// the ref argument.
		if (dashEffect != null)
		{
			int dashRange = 0;
			foreach (var modifier in dashEffect.GetOnApplicationModifiers("Move"))
			{
				dashRange += (int)(long)modifier.Value;
			}

			targetPosition =
				_gridFunctions.ReturnDashTargetPos(dashRange, originPosition, targetPosition,
					_aveoSo.dashObstacleTolerance, ignoreInvisibleEntities, ref hasGhostDash, positionsCrossed, dashEffect.HasAttribute("Dash goes through entities"));
			teleportPosition = targetPosition;
			// A dash that lands back on the origin fails with INVALID_PATH, except for the player
			// while on the watch, who continues to the normal checks. The area and entities are
			// still built, with the origin as the push-pull origin.
			if (targetPosition == originPosition)
			{
				if (caster.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid() ||
				    !caster.StatusComponent.OnTheWatchValue)
				{
					SkillActionAoEData aoe = ReturnSkillAOE(targetPosition, caster.Position, testedSkill, caster, autoCast);
					List<TranspositionEntity> entitiesInDashRange = ReturnEntitiesOnTiles(aoe.affectedPos);
 
					List<EntityAndPosition> affectedEntities =
						GetEntitiesAndPositions(pushPullValue, entitiesInDashRange, targetPosition, caster, pushPullEffect, swapEffect);
					return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost, testedSkill.Name,
						caster, ActionValidity.INVALID_PATH, targetPosition,
						testedSkill.Effects, summonSkillRange, positionsCrossed, aoe.affectedPos, aoe.maxManhatthanDist,
						affectedEntities, testedSkill.CurrentCastingDelay, null, testedSkill.DoesRetargetOnCast,
						hasDash,
						hasTeleport, hasSwap, pushPullValue,
						onDeath, false, castWhileUnaware, castWhileInvisible, autoCast, hasGhostDash, false, false, null );
				}
			}
		}
 
		// The area is centred on the possibly replaced target, while the caster's current
		// position, not originPosition, drives orientation and magnification.
		SkillActionAoEData testedSkillAOE =
			ReturnSkillAOE(targetPosition, caster.Position, testedSkill, caster, autoCast);
		List<TranspositionEntity> entitiesInRange = ReturnEntitiesOnTiles(testedSkillAOE.affectedPos);
 
		// Push and pull destinations are measured from originPosition.
		List<EntityAndPosition> skillAffectedEntities =
			GetEntitiesAndPositions(pushPullValue, entitiesInRange, originPosition, caster, pushPullEffect, swapEffect);
 
		// After a teleport or dash the caster's entry must match its destination: added or moved
		// when the destination lies in the area, removed otherwise.
		if (hasTeleport || hasDash)
		{
			EntityAndPosition target =
				skillAffectedEntities.Find(x => x.entity.EID == caster.EID);
 
			if (testedSkillAOE.affectedPos.Contains(teleportPosition))
			{
				if (target == null)
				{
					skillAffectedEntities.Add(new EntityAndPosition(caster, teleportPosition));
				}
				else
				{
					target.pos = teleportPosition;
				}
			}
			else if (target != null)
			{
				skillAffectedEntities.Remove(target);
			}
		}
 
 
		TranspositionEntity actionRetargetEntity = null;
		// Skills that retarget on cast remember the entity standing on the target tile now, or
		// null when the tile holds no real entity.
		if (testedSkill.DoesRetargetOnCast)
		{
			EntityID retargetEntityId = GetTileHeldEntity(targetPosition);
			if (retargetEntityId.IsReal())
			{
				actionRetargetEntity = _tbeManager.GetEntity(retargetEntityId);
			}
		}
 
		// Detection is only possible in combat against an unaware patient. The cost here is after
		// hematophage conversion but before the reductions further down.
		bool triggersDetection = false;
		if (!_tbeManager.IsOutOfCombat && Singleton<TranspositionPatientState>.Instance.IsUnaware)
		{
			// Either the whole list or null; it only tests whether a team 1 or memory-tagged
			// entity is in the area.
			List<TranspositionEntity> triggeringEntitiesInRange = entitiesInRange.Find(x =>( x.Team == 1 || (x.Tags & TranspositionEntity.EntityTags.memory) != 0 )) != null
				? entitiesInRange
				: null;
			if (triggeringEntitiesInRange != null)
			{
				// Any offensive effect hitting such an entity triggers detection.
				if (testedSkill.Effects.Find(x => (x.EffectAlignment & EffectAlignment.Offense) != 0) != null)
				{
					triggersDetection = true;
				}
			}

			if(!triggersDetection)
			{
				// Otherwise detection follows from cost exceeding the AP left before detection, or
				// from summoning within BaseDetectionRange Manhattan distance of any enemy actor.
				if (cost > Singleton<TranspositionPatientState>.Instance.RemainingApUntilDetection)
				{
					triggersDetection = true;
				}
				else
				{
					if (testedSkill.SkillCustomSummonParameters != null || testedSkill.Effects.Find(x => x.MethodName == "Summoning") != null)
					{
						foreach (var enemy in _tbeManager.GetEnemyActors())
						{
							if (GridUtility.GetManhattanDistance(enemy.Position, targetPosition) <=
							    Singleton<TranspositionPatientState>.Instance.BaseDetectionRange)
							{
								triggersDetection = true;
								break;
							}
						}
					}
				}
			}
			
		}
 
		// Rooted and grounded only block skills that move the caster; plain skills skip both.
		// Every failure from here on carries the full computed data.
		if (caster.StatusComponent.RootValue && (hasDash || hasTeleport))
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name, caster, ActionValidity.ROOTED,
				targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
				testedSkillAOE.maxManhatthanDist,
				skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
				pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
 
		if (caster.StatusComponent.GroundValue && (hasDash || hasTeleport))
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name, caster, ActionValidity.GROUNDED,
				targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
				testedSkillAOE.maxManhatthanDist,
				skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
				pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
 
		// Range is measured from the origin to the possibly replaced target. Example: origin
		// (0,0), target (2,3), range 4, distance 5, so OUT_OF_RANGE.
		if (GridUtility.GetManhattanDistance(originPosition, targetPosition) > summonSkillRange)
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name,
				caster, ActionValidity.OUT_OF_RANGE, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist,
				skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
				pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
 
		// The teleport destination is passed as the caster's effective position, so a
		// self-teleport still counts as targeting self.
		if (!HasValidTarget(caster, targetPosition, teleportPosition, testedSkill))
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name,
				caster, ActionValidity.INVALID_TARGET, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
				testedSkillAOE.maxManhatthanDist,
				skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
				pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
 
		// Obstruction is tested from the caster's current tile rather than originPosition.
		if (testedSkill.DoesRequireUnobstructed && IsObstructed(caster.Position, targetPosition))
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name,
				caster, ActionValidity.INVALID_PATH, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
				testedSkillAOE.maxManhatthanDist,
				skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
				pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
 
		// Line of sight is only enforced while the debug flag enables it.
		if (Singleton<DebugParameters>.Instance.EnableLineOfSight && testedSkill.RequiresLineOfSight &&
		    !_gridFunctions.HasClearLineOfSight(caster.Position, targetPosition))
		{
			return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
				testedSkill.Name, caster, ActionValidity.LOS, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed,
				testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist, skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast,
				hasDash, hasTeleport, hasSwap, pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
				, autoCast, hasGhostDash, false, false, null );
		}
		
		// Reductions apply only to team 0 casters with a positive cost. Each clamps to at least 1
		// after its own step, so order matters. Example: cost 3, under-HP reduction to 2, max-AP
		// reduction of 2 gives max(0,1)=1.
		bool isApCostReduced = false;
		if (caster.Team == 0 && cost > 0)
		{
			int baseCost = cost;
			if (testedSkill.HasAttribute("Reduce ap cost under hp"))
			{
				int percentCondition = testedSkill.SkillApplicationAttributes.GetSkillAttribute("Reduce ap cost under hp");
				// The HP ratio is a 0–1 fraction compared against the attribute as a percent.
				// Example: attribute 30 matches HP at or below 30%.
				float healthLeftPercent = (caster.GetAttribute("Hp").CurrentValue / (float)caster.GetAttribute("Hp").MaxValue );
                if(healthLeftPercent <= percentCondition * 0.01f)
				{
					cost = Mathf.Max(cost - 1, 1);
				}
			}
			if (testedSkill.HasAttribute("Reduce ap cost if max hp"))
			{
				// The attribute value is subtracted from the cost directly when HP is full.
				int percentCondition = testedSkill.SkillApplicationAttributes.GetSkillAttribute("Reduce ap cost if max hp");
				if(caster.GetAttribute("Hp").CurrentValue == caster.GetAttribute("Hp").MaxValue)
				{
					cost = Mathf.Max(cost - percentCondition, 1);
				}
			}
			if (testedSkill.HasAttribute("Reduce ap cost if max instability"))
			{
				int apReduction = testedSkill.SkillApplicationAttributes.GetSkillAttribute("Reduce ap cost if max instability");
				// Maximum instability is 3 plus the player's added maximum, the same limit the
				// TOO_UNSTABLE check uses below.
				if(_patientStabilityManager.CurrentInstabilitylevel == 3 + Singleton<PlayerEntityAccessor>.Instance.GetAddedMaxInstability())
				{
					cost = Mathf.Max(cost - apReduction, 1);
				}
			}
			if (testedSkill.HasAttribute("Reduce ap cost if max ap"))
			{
				int apReduction = testedSkill.SkillApplicationAttributes.GetSkillAttribute("Reduce ap cost if max ap");
				// Applies when at least 8 AP remain.
				if (remainingAp >= 8)
				{
					cost = Mathf.Max(cost - apReduction, 1);
				}
			}
			if (testedSkill.HasAttribute("Reduce ap cost if awakened"))
			{
				// Applies whenever the skill has a positive awareness cost.
				if(testedSkill.AwarenessCost > 0)
				{
					cost = Mathf.Max(cost - testedSkill.SkillApplicationAttributes.GetSkillAttribute("Reduce ap cost if awakened"), 1);
				}
			}
			// Sums affliction stacks over every affected entity, including the caster if it is
			// listed.
			if (testedSkill.HasAttribute("Ap cost reduced by affliction stacks"))
			{
				int afflictionCount = 0;
				foreach (var entity in skillAffectedEntities)
				{
					afflictionCount += entity.entity.GetAfflictionStackCount();
				}
				cost = Mathf.Max(cost - afflictionCount, 1);
			}
			// A supercharged next move with "Supercharged skill cost x more" adds exactly 1 AP,
			// with no clamp.
			if (caster.StatusComponent.NextMoveDealsDoubleDamage)
			{
				if (caster.StatusComponent.GetAppliedLastingEffect("Double next move")?.HasAttribute("Supercharged skill cost x more") ?? false)
				{
					cost++;
				}
			}
			if (caster.StatusComponent.NextMoveDealsDoubleDamage)
			{
				// "x less" subtracts the attribute minus 100. Example: 101 removes 1 AP, 100
				// changes nothing, and 98 adds 2 before the clamp to 1.
				if (caster.StatusComponent.GetAppliedLastingEffect("Double next move")?.HasAttribute("Supercharged skill cost x less") ?? false)
				{
					cost -= caster.StatusComponent.GetAppliedLastingEffect("Double next move").EffectApplicationAttributes.GetEffectAttribute("Supercharged skill cost x less") - 100 ;
					cost = Mathf.Max(cost, 1);
				}
			}
			// A single-effect skill whose effect has "No cost if solo effect" costs nothing,
			// overriding every step above.
			if (testedSkill.Effects.Count == 1)
			{
				if (testedSkill.Effects[0].HasAttribute("No cost if solo effect"))
				{
					cost = 0;
				}
			}

			// False when the increments made the final cost equal to or above the starting cost.
			isApCostReduced = baseCost > cost;
		}

		// Either the debug limitless flag or a limitless simulator skips every AP, awareness, HP,
		// instability and impulse check below.
		bool limitlessMode = _gameState.transpositionData?.IsSimulatorLimitless() ?? false ;
		if (!Singleton<DebugParameters>.Instance.LimitlessMode && !limitlessMode )
		{
			if(remainingAp < cost)
			{
				return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost, testedSkill.Name,
					caster, ActionValidity.INSUFFICIENT_AP, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
					testedSkillAOE.maxManhatthanDist,
					skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport, hasSwap,
					pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
					, autoCast, hasGhostDash, isApCostReduced, false, null );
			}
			if(!Singleton<DebugParameters>.Instance.LimitlessMode && !limitlessMode && caster.Awareness < testedSkill.AwarenessCost)
			{
				// An awareness shortfall is tolerated if the first awareness skill is free and
				// none has been used yet, or if "Darkness instead of awareness" is positive.
				if( caster.StatusComponent.AwarenessSkillUseCount > 0 || ( caster.TryGetAttribute("First awareness skill is free")?.CurrentValue ?? 0 ) <= 0 )
				{
					if ((caster.TryGetAttribute("Darkness instead of awareness")?.CurrentValue ?? 0) <= 0)
					{
						return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost,
							testedSkill.InstabilityCost, testedSkill.Name, caster,
							ActionValidity.INSUFFICIENT_AWARENESS, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed,
							testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist, skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast,
							hasDash, hasTeleport, hasSwap, pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible,
							autoCast, hasGhostDash, isApCostReduced, false, null );
					}
				}
			}
			if (maxHpCost > 0)
			{
				// Current HP is compared on a 0–1 scale with the max HP cost as a percent.
				// Example: cost 30 at exactly 30% HP fails, since 0.30 <= 0.30.
				if (caster.CurrentHpPercentage <= maxHpCost * 0.01f)
				{
					return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost, testedSkill.Name,
						caster, ActionValidity.INSUFFICIENT_HP, targetPosition, testedSkill.Effects,
						summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist,
						skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast, hasDash, hasTeleport,
						hasSwap,
						pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
						, autoCast, hasGhostDash, isApCostReduced, false, null);
				}
			}
			// Headroom is maximum instability minus the current level. Example: added 1 and
			// current 2 give headroom 2, so a skill with instability cost 3 is TOO_UNSTABLE.
			if (testedSkill.InstabilityCost > 3 +
			    Singleton<PlayerEntityAccessor>.Instance.GetAddedMaxInstability() - _patientStabilityManager.CurrentInstabilitylevel)
			{
				return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
					testedSkill.Name, caster,
					ActionValidity.TOO_UNSTABLE, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed,
					testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist, skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast,
					hasDash, hasTeleport, hasSwap, pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
					, autoCast
					, hasGhostDash, isApCostReduced, false, null );
			}

			// Summons whose ID contains "Impulse_" are refused once demolitionist stacks reach the
			// caster's "Max demolitionist stacks", or 10 without that attribute.
			if(!Singleton<DebugParameters>.Instance.LimitlessMode && !limitlessMode && testedSkill.SkillCustomSummonParameters != null && testedSkill.SkillCustomSummonParameters.summonId.Contains("Impulse_") )
			{
				if(caster.StatusComponent.DemolitionistValue >= ( caster.TryGetAttribute("Max demolitionist stacks")?.CurrentValue ?? 10 ) )
				{
					return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
						testedSkill.Name, caster,
						ActionValidity.TOO_MANY_IMPULSES, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed,
						testedSkillAOE.affectedPos, testedSkillAOE.maxManhatthanDist, skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast,
						hasDash, hasTeleport, hasSwap, pushPullValue, onDeath, triggersDetection, castWhileUnaware, castWhileInvisible
						, autoCast
						, hasGhostDash, isApCostReduced, false, null );
				}
			}
		}

		return new SkillAction(testedSkill, cost, testedSkill.AwarenessCost, maxHpCost, testedSkill.InstabilityCost,
			testedSkill.Name, caster,
			ActionValidity.VALID, targetPosition, testedSkill.Effects, summonSkillRange, positionsCrossed, testedSkillAOE.affectedPos,
			testedSkillAOE.maxManhatthanDist, skillAffectedEntities, testedSkill.CurrentCastingDelay, actionRetargetEntity, testedSkill.DoesRetargetOnCast,hasDash, hasTeleport, hasSwap,pushPullValue, onDeath,
			triggersDetection, castWhileUnaware, castWhileInvisible
			, autoCast, hasGhostDash, isApCostReduced, false, null );
	}
 
	/// <summary>
	/// Checks run in this order: tile, entity, interaction rules, lock, range, AP, cooldown. Range,
	/// AP and cooldown are enforced only in combat.
	/// </summary>
	private InteractionAction ReturnInteractionAction(TranspositionActor caster, Position2D targetCastingPosition, int availableInstants)
	{
		if (targetCastingPosition == Position2D.invalid)
		{
			return new InteractionAction(caster, null, targetCastingPosition, 0, 0, 0, ActionValidity.INVALID_TILE, false);
		}
 
		EntityID targetHeldEntityId = GetTileHeldEntity(targetCastingPosition);
		if (targetHeldEntityId == null || !targetHeldEntityId.IsReal())
		{
			return new InteractionAction(caster, null, targetCastingPosition, 0, 0, 0, ActionValidity.INVALID_TILE, false);
		}
 
		EntityInteractionComponent interaction = _tbeManager.GetEntity(targetHeldEntityId).Interaction;
		// In combat an interaction costs at least 1 AP; out of combat its listed cost stands, even
		// 0.
		int cost = _tbeManager.IsOutOfCombat ? interaction.InteractionInstantCost : Mathf.Max(interaction.InteractionInstantCost, 1);
		
		// Computed before the checks so that failed results still report it: in combat with an
		// unaware patient, a memory-tagged target or a cost above the AP left before detection
		// triggers it.
		bool triggersDetection = !_tbeManager.IsOutOfCombat && Singleton<TranspositionPatientState>.Instance.IsUnaware && ( ( interaction.ReferenceEntity.Tags & TranspositionEntity.EntityTags.memory ) != 0 || cost > Singleton<TranspositionPatientState>.Instance.RemainingApUntilDetection );
		// Fails if there is no interaction, it cannot be triggered by interacting, its trigger
		// limit is reached, or it is disallowed in the current combat state; the result carries no
		// interaction.
		if (!interaction.HasInteraction || ( interaction.TriggerConditions & InteractionTriggerConditions.interaction ) == 0 || interaction.HasReachedTriggerLimit ||
		    (_tbeManager.IsOutOfCombat && !interaction.InteractibleOutOfCombat) ||
		    (!_tbeManager.IsOutOfCombat && !interaction.InteractibleDuringCombat))
		{
			return new InteractionAction(caster, null, targetCastingPosition, cost, 0, 0, ActionValidity.INVALID_TARGET, triggersDetection);
		}
 
		// Locked results keep the interaction so callers can still refer to it.
		if (interaction.ReferenceEntity.StatusComponent.Locked)
		{
			return new InteractionAction(caster, interaction, targetCastingPosition, cost, 0, 0, ActionValidity.LOCKED, triggersDetection);
		}

		if (!_tbeManager.IsOutOfCombat)
		{
			// Reach comes from the caster's "Interaction range" attribute, or 1 without it, in
			// Manhattan distance.
			if (GridUtility.GetManhattanDistance(caster.Position, targetCastingPosition) > (caster.TryGetAttribute("Interaction range")?.CurrentValue ?? 1))
			{
				return new InteractionAction(caster, interaction, targetCastingPosition, cost, 0, 0,
					ActionValidity.OUT_OF_RANGE, triggersDetection);
			}
		}

		if (!_tbeManager.IsOutOfCombat && cost > availableInstants)
		{
			return new InteractionAction(caster, interaction, targetCastingPosition, cost, 0, 0, ActionValidity.INSUFFICIENT_AP, triggersDetection);
		}
		
		if (!_tbeManager.IsOutOfCombat && interaction.CurrentInteractionCooldown > 0)
		{
			return new InteractionAction(caster, interaction, targetCastingPosition, cost, 0, 0, ActionValidity.IN_COOLDOWN, triggersDetection);
		}
		
		return new InteractionAction(caster, interaction, targetCastingPosition, cost, 0, 0, ActionValidity.VALID, triggersDetection);
	}
 
	/// <summary>
	/// Removes untraversable tiles from the action's own list in place; affected entities are left
	/// as they were, and UpdateActionAffectedEntities recomputes them from the trimmed tiles.
	/// </summary>
	public void TrimSkillActionAoeUntraversable(SkillAction action)
	{
		TrimAoeUntraverable(action.AffectedTiles);
	}
	
	/// <summary>
	/// Returns a new action marked VALID whatever the old validity was, with entities rebuilt from
	/// the current tiles and the caster's current position as push-pull origin; all other fields
	/// are copied across.
	/// </summary>
	public SkillAction UpdateActionAffectedEntities(SkillAction action)
	{
		List<TranspositionEntity> entitiesInRange = ReturnEntitiesOnTiles(action.AffectedTiles);
		List<EntityAndPosition> affectedEntities = GetEntitiesAndPositions(action.PushPullValue, entitiesInRange, action.Caster.Position,
			action.Caster, action.Effects.Find(x => x.MethodName == "Push pull"), action.Effects.Find(x => x.MethodName == "Position swap"));
		return new SkillAction(
			action.Skill, action.APCost, action.AwarenessCost, action.MaxHpCost, action.InstabilityCost, action.Name, action.Caster, 
			ActionValidity.VALID, action.TargetPosition, action.Effects, action.SkillRange, action.TilesMovedThrough, action.AffectedTiles, action.AoEMaxManhattanDist,
			affectedEntities, action.CastingDelay, action.DelayedSkillTargetEntity, action.RetargetsOnCast,
			action.HasDash,
			action.HasTeleport, action.HasSwap, action.PushPullValue,
			action.OnDeath, action.TriggersDetection, action.CastWhileUnaware, 
			action.CastWhileInvisible, action.AutoCast, 
			action.PartialCast, action.IsApCostReduced, action.IgnoreSpawn, action.EchoPositions, 0, 0);
	}

	/// <summary>
	/// Mutates the action in place: recomputes the area from its stored target and the caster's
	/// current position, then rebuilds affected entities to match.
	/// </summary>
	public void UpdateSkillActionPositioning(SkillAction action)
	{
		SkillActionAoEData testedSkillAOE =
			ReturnSkillAOE(action.TargetPosition, action.Caster.Position, action.Skill, action.Caster, action.AutoCast);
		List<TranspositionEntity> entitiesInRange = ReturnEntitiesOnTiles(testedSkillAOE.affectedPos);
		action.AffectedTiles = testedSkillAOE.affectedPos;
		action.AffectedEntities = GetEntitiesAndPositions(action.PushPullValue, entitiesInRange, action.Caster.Position,
			action.Caster, action.Effects.Find(x => x.MethodName == "Push pull"), action.Effects.Find(x => x.MethodName == "Position swap"));
	}

	/// <summary>
	/// Pairs each living entity with its expected position after the skill. Only the first entity
	/// in list order that the swap affects takes the caster's tile; everyone else keeps its
	/// position unless push-pull moves it.
	/// </summary>
	private List<EntityAndPosition> GetEntitiesAndPositions(int pushPullValue,
		List<TranspositionEntity> affectedEntities, Position2D originPosition,
		TranspositionEntity caster, Effect pushPullEffect, Effect swapEffect)
	{
		List<EntityAndPosition> affectedEntitiesAndPos =
			new List<EntityAndPosition>();
		bool didSwap = false;
		if (pushPullValue == 0)
		{
			foreach (var entity in affectedEntities)
			{
				if (entity != null && !entity.IsDead)
				{
					// With no push-pull, entities other than the swapped one stay where they are.
					if (swapEffect != null && ActionInterpreter.IsEntityAffected(swapEffect, entity, caster) && !didSwap)
					{
						affectedEntitiesAndPos.Add(new EntityAndPosition(entity, caster.Position));
						didSwap = true;
					}
					else
					{
						affectedEntitiesAndPos.Add(new EntityAndPosition(entity, entity.Position));
					}
				}
			}
		}
		else
		{
			foreach (var entity in affectedEntities)
			{
				if (entity != null && !entity.IsDead)
				{
					if (swapEffect != null && ActionInterpreter.IsEntityAffected(swapEffect, entity, caster) && !didSwap)
					{
						affectedEntitiesAndPos.Add(new EntityAndPosition(entity, caster.Position));
						didSwap = true;
					}
					else
					{
						// Push-pull destinations start from originPosition. Unyielding entities
						// and impulse-tagged ones, together with the effect's "Explosives goes
						// through" attribute, are passed along to GetPushPullTargetPosition.
						if (ActionInterpreter.IsEntityAffected(pushPullEffect, entity, caster))
						{
							bool explosivesCondition = (entity.Tags & TranspositionEntity.EntityTags.impulse) != 0;
							affectedEntitiesAndPos.Add(new EntityAndPosition(entity,
								GetPushPullTargetPosition(pushPullValue, originPosition, entity.Position,
									entity.StatusComponent.UnyieldingValue, explosivesCondition, pushPullEffect.HasAttribute("Explosives goes through") )));
						}
						else
						{
							affectedEntitiesAndPos.Add(new EntityAndPosition(entity, entity.Position));
						}
					}
				}
			}
		}

		return affectedEntitiesAndPos;
	}
 
	/// <summary>
	/// Returns true as soon as one rule accepts. ANY and EMPTY_TILE are tested as bits, and the
	/// remaining types by exact equality, so a combined value such as EMPTY_TILE with SELF gets
	/// only the empty-tile rules.
	/// </summary>
	private bool HasValidTarget(TranspositionEntity caster, Position2D targetPosition, Position2D actualCasterPosition, Skill testedSkill)
	{
		EntityID targetHeldEntity = GetTileHeldEntity(targetPosition);
		Mitevel.TurnBasedEncounter.IEntity targetedEntity = _tbeManager.GetEntity(targetHeldEntity);
		if ((testedSkill.RequiredCenterTargetType & SkillTargetType.ANY) != 0)
		{
			return true;
		}
		if ((testedSkill.RequiredCenterTargetType & SkillTargetType.EMPTY_TILE) != 0)
		{
			// Accepts empty, unreal or invisible occupants, the caster's own tile while on the
			// watch, or any tile for a non-player caster whose AI heuristic sets requiresWalkable
			// to false. A missing heuristic compares null with false and does not accept.
			if ( !targetHeldEntity.IsReal() || targetHeldEntity.invisible ||
			    ( ( caster.EID == targetHeldEntity ) && caster.StatusComponent.OnTheWatchValue ) ||
			    ( ( caster.EID != Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid() ) &&
			      ( testedSkill.SkillAIInformation?.TileTargetingHeuristic?.requiresWalkable == false ) )
			)
			{
				return true;
			}
		}
		if (testedSkill.RequiredCenterTargetType == ( SkillTargetType.ALLY | SkillTargetType.FOE ) )
		{
			// Combined ally-or-foe targets accept any real entity other than the caster, or
			// anything while the caster is on the watch.
			if ( ( targetHeldEntity.IsReal() && targetHeldEntity != caster.EID ) ||
			     caster.StatusComponent.OnTheWatchValue )
			{
				return true;
			}
		}
		if (testedSkill.RequiredCenterTargetType == SkillTargetType.SELF)
		{
			// Self targets accept the caster's tile or the teleport destination passed in.
			if ((targetHeldEntity.IsReal() && targetHeldEntity == caster.EID) ||
				targetPosition == actualCasterPosition)
			{
				return true;
			}
		}
 
		if (testedSkill.RequiredCenterTargetType == SkillTargetType.ALLY)
		{
			if (targetHeldEntity.IsReal() && targetedEntity.Team == caster.Team)
			{
				return true;
			}
		}
 
		if (testedSkill.RequiredCenterTargetType == SkillTargetType.FOE)
		{
			if ((targetHeldEntity.IsReal() && targetedEntity.Team != caster.Team) || caster.StatusComponent.OnTheWatchValue)
			{
				return true;
			}
		}

		return false;
	}
 
	/// <summary>
	/// Keeps tile order and skips tiles whose entity is not real, missing or dead; a position
	/// listed twice yields its entity twice.
	/// </summary>
	private List<TranspositionEntity> ReturnEntitiesOnTiles(List<Position2D> tilePositions)
	{
		List<TranspositionEntity> entities = new List<TranspositionEntity>();
		for (int i = 0; i < tilePositions.Count; i++)
		{
			EntityID heldEntityId = GetTileHeldEntity(tilePositions[i]);
			if (heldEntityId.IsReal())
			{
				TranspositionEntity heldTranspositionEntity = _tbeManager.GetEntity(heldEntityId);
				if (heldTranspositionEntity != null && !heldTranspositionEntity.IsDead)
				{
					entities.Add(heldTranspositionEntity);
				}
			}
		}
 
		return entities;
	}
 
	/// <summary>
	/// Decrementing after RemoveAt re-examines the element that shifted into the same index.
	/// Example: for [A,B,C] with A untraversable, B moves to index 0 and is still checked.
	/// </summary>
	private void TrimAoeUntraverable(List<Position2D> tilePositions)
	{
		for (int i = 0; i < tilePositions.Count; i++)
		{
			if (!GetTile(tilePositions[i]).Traversable)
			{
				tilePositions.RemoveAt(i);
				i--;
			}
		}
	}
 
	/// <summary>
	/// Auto-casts by team 1 ignore the caster's magnify value, and everything else passes it
	/// through. Line-of-sight skills then drop hidden tiles.
	/// </summary>
	private SkillActionAoEData ReturnSkillAOE(Position2D targetPosition, Position2D casterPosition,
		Skill testedSkill, TranspositionEntity caster, bool autoCast)
	{
		SkillActionAoEData aoe = 
			GridUtility.ReturnPositionedAOE(gridManager, targetPosition, testedSkill.AreaOfEffect, casterPosition,
			testedSkill.DoesAoeFollowOrientation, autoCast && caster.Team == 1 ? 0 : caster.StatusComponent.MagnifyValue);

		if (testedSkill.LineOfSightAoe)
		{
			TrimAoeUsingLineOfSight(aoe.affectedPos, casterPosition);
		}

		return aoe;
	}

	/// <summary>
	/// Keeps the caster's own tile, collects the blocked tiles first and then removes them, because
	/// changing a List while enumerating it with foreach throws. The elapsed time is logged at the
	/// fundamental level.
	/// </summary>
	private void TrimAoeUsingLineOfSight(List<Position2D> affectedPositions, Position2D casterPosition)
	{
		Stopwatch timer = new Stopwatch();
		timer.Start();
		List<Position2D> tilesToRemove = new List<Position2D>();
		foreach (var pos in affectedPositions)
		{
			if (casterPosition == pos)
			{
				continue;
			}
			if (!_gridFunctions.HasClearLineOfSight(casterPosition, pos))
			{
				tilesToRemove.Add(pos);
			}
		}

		foreach (var pos in tilesToRemove)
		{
			affectedPositions.Remove(pos);
		}
		timer.Stop();
		WLog.Log($"TrimAoeUsingLineOfSight() took {timer.ElapsedMilliseconds}ms", WLog.LogLevel.fundamental);
	}
 
	/// <summary>
	/// gridManager and pathfindingManager go into inherited fields used by the tile and path
	/// queries; the other managers are stored privately.
	/// </summary>
	public ActionBuilder(IGridManager gridManager, PathfindingManager pathfindingManager,
		TurnBasedEncounterManager tbeManager, AVEOScriptableObject aveoSo, GridFunctions gridFunctions,
		EntityMovementManager movementManager, GameDataDatabase gameDb, GameState gameState, PatientStabilityManager patientStabilityManager)
	{
        this.gridManager = gridManager;
		this.pathfindingManager = pathfindingManager;
		_tbeManager = tbeManager;
		_aveoSo = aveoSo;
		_gridFunctions = gridFunctions;
		_movementManager = movementManager;
		_gameDb = gameDb;
		_gameState = gameState;
        _patientStabilityManager = patientStabilityManager;
	}
}

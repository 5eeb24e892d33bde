/*
 * Picks the next action for a computer-controlled actor in a turn-based encounter.
 * DetermineNextAIAction is the entry point: it keeps one AITurnState per entity, asks
 * ChooseBestAction for a skill or movement, and when that yields nothing falls back in turn to
 * wandering while the patient is unaware, repositioning around the player, a destructible-handling
 * skill, and finally a STOCKPILE skill. ChooseBestAction keeps only the best priority band of
 * skills. ReturnSkillInfoIfItPassesChecks filters each skill by condition buckets and targets,
 * then FindSelectedSkillPositionalInformation finds either a tile to cast on now or a movement
 * toward one. When only movement is possible, the skill is stored as a casting goal so a later
 * call in the same turn resumes it.
 */
using System.Collections.Generic;
using System.Linq;
using UISystem;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Gallery;
using Mitevel.Patterns;
using Mitevel.Tiles;
using Mitevel.Transposition;
using Mitevel.Utility;
using static Condition;

public class AIDecisionManager
{

    #region Constants
    /// <summary>
    /// Used only by the ranking step in ChooseBestAction. For an affordable skill that still needs
    /// movement, a roll at or under 0.5 adds a small penalty of 0.01 per instant of total cost.
    /// Otherwise the skill ties with skills castable in place.
    /// </summary>
    private const float CHANCE_TO_IGNORE_MOVEMENT_ACTION = 0.5f;
    #endregion


    #region Variable declarations
    
    /// <summary>
    /// Supplies the current turn number, entity lookups by ID or string ID, actor counts and turn
    /// order.
    /// </summary>
    private TurnBasedEncounterManager _tbeManager;

    /// <summary>
    /// Turns a caster, a budget, a start tile, a target tile and an optional skill into a concrete
    /// Action. With no skill it yields a movement, which callers here cast to MovementAction.
    /// </summary>
    private ActionBuilder _actionBuilder = null;

    /// <summary>
    /// All grid queries go through this: paths, tiles in range, line of sight, tile contents and
    /// bounds checks.
    /// </summary>
    private GridFunctions _gridFunctions = null;

    /// <summary>
    /// Used only to price the start of a chosen movement path against the caster's available
    /// instants.
    /// </summary>
    private EntityMovementManager _movementManager = null;

    /// <summary>
    /// Supplies the chance for unaware enemies to wander.
    /// </summary>
    private PatientStabilityManager _patientStabilityManager = null;

    /// <summary>
    /// Read only to check the progression unlock that allows wandering.
    /// </summary>
    private GameState _gameState = null;

    /// <summary>
    /// One AITurnState per entity, keyed by EntityID. Entries are created lazily by
    /// DetermineNextAIAction. ChooseBestAction indexes this directly, so DetermineNextAIAction must
    /// run for an entity before ChooseBestAction does.
    /// </summary>
    private Dictionary<EntityID, AITurnState> _currentTurnStates = null;

    #endregion

    #region Class definitions
	/// <summary>
	/// Result of evaluating one skill. It stores where that skill sits in the caster's skill list,
	/// which entities it may target, and either a tile it can be cast on now or a movement that
	/// brings it closer. An invalid availableCastingPos means the skill cannot be cast from the
	/// current tile this call.
	/// </summary>
	class SelectedSkillInformation
	{
		/// <summary>
		/// Index into the caster's GetSkills() list, used later to fetch the Skill and its
		/// priorityWeight.
		/// </summary>
		public int skillIndex;
		/// <summary>
		/// Indices into the entity list that was evaluated, not entity IDs. They only mean
		/// something against that same list, which is why FindSelectedSkillPositionalInformation
		/// receives the list as well.
		/// </summary>
		public List<int> potentialTargets;
        /// <summary>
        /// Stays null when the skill can be cast in place or when no route toward a cast tile was
        /// found.
        /// </summary>
        public MovementAction bestMovementAction;
        /// <summary>
        /// Stays invalid until the positional search finds a tile the skill can hit from the
        /// caster's current position.
        /// </summary>
        public Position2D availableCastingPos;
        /// <summary>
        /// The skill's InstantCost, plus the APCost of bestMovementAction when movement is needed.
        /// Callers compare this against the remaining instants to decide between casting and a
        /// fallback.
        /// </summary>
        public int totalInstantCost;
		/// <summary>
		/// Copied from the skill. ChooseBestAction treats a smaller numeric value as more
		/// preferred, and ValidateChosenAction refuses anything at AIPriority.Lowest.
		/// </summary>
		public AIPriority priority;

		/// <summary>
		/// Starts with no movement and a cost of zero, and sets the cast tile to invalid
		/// explicitly, so the positional search only needs to fill in what it finds.
		/// </summary>
		public SelectedSkillInformation(int skillIndex, List<int> potentialTargets, AIPriority priority)
        {
			this.skillIndex = skillIndex;
			this.potentialTargets = potentialTargets;
			this.priority = priority;

			availableCastingPos = Position2D.invalid;
		}

		/// <summary>
		/// Sets every field in one call, including movement, cast tile and total cost.
		/// </summary>
		public SelectedSkillInformation(int skillIndex, List<int> potentialTargets, MovementAction bestMovementAction, Position2D availableCastingPos, int totalInstantCost, AIPriority priority)
        {
			this.skillIndex = skillIndex;
			this.potentialTargets = potentialTargets;
			this.bestMovementAction = bestMovementAction;
			this.availableCastingPos = availableCastingPos;
			this.totalInstantCost = totalInstantCost;
			this.priority = priority;
		}
	}

    #endregion

    #region Public functions
    /// <summary>
    /// Returns a SkillAction, a MovementAction or null. Null means the actor has nothing to do this
    /// call. The budget passed on to helpers includes overcharge, but some checks below read the
    /// "Available instants" attribute directly and so ignore overcharge.
    /// </summary>
    public Action DetermineNextAIAction(TranspositionActor casterEntity, int remainingAP)
    {
        // Overcharge extends the budget for this decision only. Every helper that receives
        // remainingAP sees the larger value.
        remainingAP += casterEntity.StatusComponent.OverchargeValue;

        // The first call for an entity creates its state. A call on a later turn moves the state
        // to the current turn and clears the casting goal, so a plan left over from the previous
        // turn is never resumed.
        if (!_currentTurnStates.ContainsKey(casterEntity.EID))
        {
            _currentTurnStates.Add(casterEntity.EID, new AITurnState(_tbeManager.CurrentTurn));
        }
        else if (_currentTurnStates[casterEntity.EID].Turn != _tbeManager.CurrentTurn)
        {
            _currentTurnStates[casterEntity.EID].SetTurn(_tbeManager.CurrentTurn);
            _currentTurnStates[casterEntity.EID].ResetCastingGoal();
        }

        // retrieve list of skills of entity
        // find a skill whose target is at distance to hit with skill and that can currently be cast, choose random one
        // if none available, pick the first in the list that doesn't go over max AP and prepare it, move to cast state
        // if none at all, move towards and attack

        Action nextAction = ChooseBestAction(casterEntity, remainingAP, false);

        // Fallback order when no skill fits: wander if unaware, then reposition, then a
        // destructible-handling skill, then a STOCKPILE skill. Null when all of these fail.
        if (nextAction == null)
        {
            WLog.Log("AIDecisionManager - null action", WLog.LogLevel.verbose);

            // Only actors outside team 0 wander. The checks further down treat team 0 as the
            // player's side.
            if (casterEntity.Team != 0 && Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware)
            {
               return ReturnUnawareAction(casterEntity, remainingAP);
            }

            // repositionAction stays null when this branch is skipped. nextAction is then also
            // null, so the check below short-circuits before reading it.
            MovementAction repositionAction = null;
            // Repositioning needs a visible player. The band is DesiredDistToPlayer.x to .y tiles
            // from the player.
            if (casterEntity.Team != 0 && !PlayerEntityAccessor.Instance.GetPlayerEntity().StatusComponent.InvisibleValue)
            {
                nextAction = ReturnRepositioningAction(casterEntity, remainingAP, PlayerEntityAccessor.Instance.GetPlayerEntity(), casterEntity.AIBehavior.DesiredDistToPlayer.x, casterEntity.AIBehavior.DesiredDistToPlayer.y);
                // The cast holds because ReturnRepositioningAction only ever returns a
                // MovementAction or null.
                repositionAction = (MovementAction)nextAction;
            }

            // A reposition that is rooted or has an invalid target counts as no action, and the
            // code moves on to the remaining fallbacks.
            if(nextAction != null && repositionAction.Validity != ActionValidity.INVALID_TARGET && repositionAction.Validity != ActionValidity.ROOTED)
            {
                return nextAction;
            }
            else
            {
                // destroy cask check
                if(!string.IsNullOrEmpty(casterEntity.AIBehavior.DestructibleHandlingSkill))
                {
                    WLog.Log("Entity " + casterEntity.Id + "_" + casterEntity.EID.Value + " has a destructible handling skill " + casterEntity.AIBehavior.DestructibleHandlingSkill, WLog.LogLevel.verbose);
                    // GetSkillIndex gives -1 when the skill is not in the list, and that case is
                    // guarded next.
                    int destructibleHandlingSkillIndex = casterEntity.GetSkillIndex(casterEntity.AIBehavior.DestructibleHandlingSkill);
                    List<Skill> skills = casterEntity.GetSkills();

                    Skill destructibleHandlingSkill = null;
                    if(destructibleHandlingSkillIndex != -1)
                    {
                        destructibleHandlingSkill = skills[destructibleHandlingSkillIndex];
                    }

                    if (destructibleHandlingSkill != null && casterEntity.IsCurrentSkillCastable(destructibleHandlingSkill) == Skill.SkillAvailability.available)
                    {
                        WLog.Log("Entity " + casterEntity.Id + "_" + casterEntity.EID.Value + " destructible handling skill is valid", WLog.LogLevel.verbose);

                        Position2D targetPosition;

                        // Team 0 actors aiming to kill go toward a random enemy and everyone else
                        // goes toward the player. With no enemies, the ?. chain yields
                        // Position2D.invalid.
                        if (casterEntity.Team == 0)
                        {
                            if (casterEntity.AIBehavior.AiMainGoal == AIGoal.KILL_ENEMY)
                            {
                                targetPosition = _tbeManager.GetEnemyActors()?.GetRandom()?.Position ?? Position2D.invalid;
                            }
                            else
                            {
                                targetPosition = PlayerEntityAccessor.Instance.GetPlayerEntity().Position;
                            }
                        }
                        else
                        {
                            targetPosition = PlayerEntityAccessor.Instance.GetPlayerEntity().Position;
                        }

                        // Path toward a tile in the DesiredDistToPlayer band around the target,
                        // honouring SeeksLineOfSight. The entities found along it become the
                        // candidates for the destructible skill.
                        Mitevel.Pathfinding.Path pathToDestination = _gridFunctions.ReturnBestPathToRanges(casterEntity.Position, targetPosition, casterEntity.AIBehavior.DesiredDistToPlayer.x, casterEntity.AIBehavior.DesiredDistToPlayer.y, true, casterEntity.AIBehavior.SeeksLineOfSight);                                                                                                                 

                        if (pathToDestination.IsValid())
                        {
                            List<Position2D> pathTiles = pathToDestination.GetPositions();

                            List<EntityID> entityIDsOnPath = _gridFunctions.ReturnEntityIdsOnTiles(pathTiles);

                            List<TranspositionEntity> destructiblesOnPathToDestination = new List<TranspositionEntity>();

                            // Keeps only objects that can be destroyed: not controlled, not
                            // invulnerable or impervious, not tagged badThought or memory, and not
                            // on the caster's team.
                            foreach(EntityID entityID in entityIDsOnPath)
                            {
                                TranspositionEntity entityOnPath = _tbeManager.GetEntity(entityID);

                                if(!entityOnPath.IsControlled && !entityOnPath.StatusComponent.InvulnerableValue && !entityOnPath.StatusComponent.ImperviousValue && (entityOnPath.Tags & TranspositionEntity.EntityTags.badThought) == 0 && entityOnPath.Team != casterEntity.Team && (entityOnPath.Tags & TranspositionEntity.EntityTags.memory) == 0)
                                {
                                    destructiblesOnPathToDestination.Add(entityOnPath);
                                }
                            }

                            WLog.Log("Entity " + casterEntity.Id + "_" + casterEntity.EID.Value + " unobstructed path goes through " + destructiblesOnPathToDestination.Count + " destructibles", WLog.LogLevel.verbose);

                            // Only the blockers are offered as targets. ignoreMostEntityChecks
                            // skips self conditions and most target filters, but global conditions
                            // are still checked. The budget here is the raw "Available instants"
                            // value, without overcharge.
                            SelectedSkillInformation selectedSkillInformation = ReturnSkillInfoIfItPassesChecks(destructibleHandlingSkill, destructibleHandlingSkillIndex, casterEntity, destructiblesOnPathToDestination, (int)casterEntity.GetAttribute("Available instants").CurrentValue, true);

                            // If nothing on the path itself qualifies, the search widens to the
                            // four orthogonal neighbours of every path tile. The candidates
                            // already found on the path stay in the list.
                            if (selectedSkillInformation == null)
                            {
                                WLog.Log("No destructible entities on path for entity " + casterEntity.Id + "_" + casterEntity.EID + ", looking at adjacent tiles for destructibles", WLog.LogLevel.verbose);

                                // One four-slot buffer is refilled for each path tile instead of
                                // allocating a new array per tile.
                                Position2D[] adjacentPositions = new Position2D[4];
                                foreach (Position2D position in pathTiles)
                                {
                                    adjacentPositions[0] = new Position2D(position.x + 1, position.y);
                                    adjacentPositions[1] = new Position2D(position.x, position.y + 1);
                                    adjacentPositions[2] = new Position2D(position.x - 1, position.y);
                                    adjacentPositions[3] = new Position2D(position.x, position.y - 1);

                                    foreach (Position2D adjacentPosition in adjacentPositions)
                                    {
                                        // Neighbours that lie on the path are skipped, since those
                                        // tiles were already scanned. Tiles outside the grid are
                                        // skipped as well.
                                        if (!pathTiles.Contains(adjacentPosition) && _gridFunctions.IsTileWithinBoundariesPublic(adjacentPosition))
                                        {
                                            EntityID tileEntity = _gridFunctions.GetTileHeldEntity(adjacentPosition);

                                            if (tileEntity != null && tileEntity.IsReal())
                                            {
                                                TranspositionEntity entityOnTile = _tbeManager.GetEntity(tileEntity);

                                                // Same destructible filter as for tiles on the path.
                                                if (!entityOnTile.IsControlled && !entityOnTile.StatusComponent.InvulnerableValue && !entityOnTile.StatusComponent.ImperviousValue && (entityOnTile.Tags & TranspositionEntity.EntityTags.badThought) == 0 && entityOnTile.Team != casterEntity.Team && (entityOnTile.Tags & TranspositionEntity.EntityTags.memory) == 0)
                                                {
                                                    destructiblesOnPathToDestination.Add(entityOnTile);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Second attempt, with the same budget and flags, over the widened
                                // candidate list.
                                selectedSkillInformation = ReturnSkillInfoIfItPassesChecks(destructibleHandlingSkill, destructibleHandlingSkillIndex, casterEntity, destructiblesOnPathToDestination, (int)casterEntity.GetAttribute("Available instants").CurrentValue, true);
                            }

                            // The casting goal is cleared first. ValidateChosenAction can then
                            // store a fresh goal that carries the destructible list and the ignore
                            // flag, so the next call re-evaluates the same blockers instead of
                            // every entity.
                            if (selectedSkillInformation != null)
                            {
                                _currentTurnStates[casterEntity.EID].ResetCastingGoal();
                                WLog.Log("Entity " + casterEntity.Id + "_" + casterEntity.EID.Value + " has a valid skill info to cast " + destructibleHandlingSkill.Id, WLog.LogLevel.fundamental);

                                return ValidateChosenAction(selectedSkillInformation, remainingAP, casterEntity, skills, destructiblesOnPathToDestination, true);
                            }
                        }
                    }
                }

                // look for an emergency skill to use, to fill the AP bar
                List<Skill> skillsSortedByPriority = casterEntity.GetSkills();
                Skill emergencySkill = skillsSortedByPriority.Find(x => x.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE);

                if (emergencySkill == null)
                {
                    // No STOCKPILE skill means the actor ends up with no action.
                    return null;
                }

                //return emergency skill
                nextAction = _actionBuilder.ReturnAction(casterEntity, remainingAP, casterEntity.Position, casterEntity.Position, emergencySkill);
                return nextAction;
            }
        }

        // This is an exact type match. A subclass of SkillAction or MovementAction would fall
        // through to the error at the end.
        if (nextAction.GetType() == typeof(SkillAction))
        {
            WLog.Log("AIDecisionManager - skill action" + nextAction.Name, WLog.LogLevel.verbose);

            SkillAction skillAction = (SkillAction)nextAction;

            // A delayed skill that retargets when cast needs to know which entity stands on the
            // aimed tile now. That entity is stored on the AI controller as the pending target.
            // Both branches return the same action.
            if(skillAction.Skill.CastingDelay > 0)
            {
                if(skillAction.Skill.DoesRetargetOnCast)
                {
                    // Assumes the caster's controller is an AIEntityController, which is true for
                    // actors this manager decides for.
                    AIEntityController casterController = (AIEntityController)casterEntity.Controller;
                    EntityID targetEntityID = _gridFunctions.GetTileHeldEntity(nextAction.TargetPosition);
                    if(targetEntityID.IsReal())
                    {
                        casterController.SetPendingActionTarget(_tbeManager.GetEntity(targetEntityID));
                    }
                }
                return nextAction;
            }

			return nextAction;
        }
        else if (nextAction.GetType() == typeof(MovementAction))
        {
            // A rooted movement, or one with an invalid target, cannot be carried out. The actor
            // wanders if unaware, otherwise falls back to STOCKPILE. Unlike the earlier check,
            // this wander check has no team condition.
            if (nextAction.Validity == ActionValidity.ROOTED || nextAction.Validity == ActionValidity.INVALID_TARGET)
            {
                WLog.Log("AIDecisionManager - invalid movement action" + nextAction.Name, WLog.LogLevel.verbose);

                // Here any team may wander while the patient is unaware.
                if (Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware)
                {
                    return ReturnUnawareAction(casterEntity, remainingAP);
                }

                // look for an emergency skill to use, to fill the AP bar
                List<Skill> skillsSortedByPriority2 = casterEntity.GetSkills();
                Skill emergencySkill2 = skillsSortedByPriority2.Find(x => x.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE);

                if (emergencySkill2 == null)
                {
                    return null;
                }

                nextAction = _actionBuilder.ReturnAction(casterEntity, remainingAP, casterEntity.Position, casterEntity.Position, emergencySkill2);

                // if success, activate emergency skill
                return nextAction;                
            }
            else
            {
                WLog.Log("AIDecisionManager - valid movement action" + nextAction.Name, WLog.LogLevel.verbose);

                // verify that they can perform the enactment of the skill within the number of allowed movements this turn
                // ignore repositioning moves
                Mitevel.Pathfinding.Path trimmedPath = ((MovementAction)nextAction).Path.Clone();

                if(trimmedPath.GetPositions().Count > 2)
                {
                    trimmedPath.TrimFrom(2);
                }

                // A negative cost means the cost could not be worked out, and the check below
                // treats it the same as an unaffordable move.
                int apCost = _movementManager.CalculateMovementAPCost(casterEntity, trimmedPath);

                // Compared against the attribute rather than remainingAP, so overcharge does not
                // help pay for movement here.
                if (apCost > casterEntity.GetAttribute("Available instants").CurrentValue || apCost < 0)
                {
                    if (Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware)
                    {
                        return ReturnUnawareAction(casterEntity, remainingAP);
                    }

                    // look for an emergency skill to use, to fill the AP bar
                    List<Skill> skillsSortedByPriority2 = casterEntity.GetSkills();
                    Skill emergencySkill2 = skillsSortedByPriority2.Find(x => x.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE);

                    if (emergencySkill2 == null)
                    {
                        return null;
                    }

                    // Marks the actor as repositioned before casting STOCKPILE, so
                    // repositionedThisTurn conditions read true for the rest of the turn.
                    casterEntity.StatusComponent.SetRepositionedThisTurn();

                    nextAction = _actionBuilder.ReturnAction(casterEntity, remainingAP, casterEntity.Position, casterEntity.Position, emergencySkill2);

                    // if success, activate emergency skill
                    return nextAction;
                }
                else
                {
                    // otherwise, validate this skill and move to potential skill cast
                    return nextAction;
                }                
            }
        }

        // Reached only for an Action that is neither SkillAction nor MovementAction.
        WLog.LogError("Error: returned action is neither skill, movement or null. It's " + nextAction.GetType() + ". Something horrible happened.", WLog.LogLevel.fundamental);
        return null;
    }

    /// <summary>
    /// First tries to resume the cached casting goal. Otherwise it scans skills in list order,
    /// keeping the first priority band that has any usable skill, then ranks those candidates by
    /// priority, affordability and movement need. A weighted roll picks among ties.
    /// </summary>
    private Action ChooseBestAction(TranspositionActor entity, int remainingInstants, bool ignoreDelayedSkills)
    {
        List<TranspositionEntity> entitiesInEncounter = _tbeManager.GetAllEntities();
        List<Skill> skillsFromEntity = entity.GetSkills();

        // This throws if DetermineNextAIAction has not yet created the entity's state.
        AITurnState cachedTurnState = _currentTurnStates[entity.EID];

        if (!string.IsNullOrEmpty(cachedTurnState.CurrentCastingGoal))
        {
            // verify that the skill is still castable
            int skillIndex = skillsFromEntity.FindIndex(x => x.Id == cachedTurnState.CurrentCastingGoal);
            if(skillIndex == -1)
            {
                WLog.LogError("Error:ChooseBestAction(): " + entity.Id+ "-" + entity.EID.Value + "; cached skill: " + cachedTurnState.CurrentCastingGoal + ". Couldn't find cached skill", WLog.LogLevel.fundamental);
            }
            Skill cachedSkill = skillsFromEntity[skillIndex];
            bool isSkillTeleportCast = false;
            // Only a Teleport effect lets a MOVE-goal skill stay cached. Any other MOVE skill
            // drops the goal and is evaluated afresh below.
            foreach (Effect effect in cachedSkill.Effects)
            {
                if (effect.MethodName == "Teleport")
                {
                    isSkillTeleportCast = true;
                    break;
                }
            }
            if (cachedSkill.SkillAIInformation.SkillAiGoal == AIGoal.MOVE && !isSkillTeleportCast)
            {
                cachedTurnState.ResetCastingGoal();
            }
            else
            {
                // Re-evaluates with the target list and ignore flag stored alongside the goal.
                // Without an override, every entity in the encounter is a candidate.
                SelectedSkillInformation selectedSkillInformationCache = ReturnSkillInfoIfItPassesChecks(cachedSkill, skillIndex, entity, cachedTurnState.TargetListOverride ?? entitiesInEncounter, remainingInstants, cachedTurnState.IgnoreMostEntityChecks);
                // The cached goal only turns into an action once it can be cast from the current
                // tile. Otherwise the goal stays and normal selection runs below.
                if (selectedSkillInformationCache != null && selectedSkillInformationCache.availableCastingPos != Position2D.invalid)
                {
                    // reassert cached action with the skill to be cast
                    if (selectedSkillInformationCache.totalInstantCost <= remainingInstants)
                    {
                        cachedTurnState.ResetCastingGoal();
                        return _actionBuilder.ReturnAction(entity, remainingInstants, entity.Position, selectedSkillInformationCache.availableCastingPos, cachedSkill, false, false, false);
                    }
                    else
                    {
                        // plan to cast skill, look for other palliative skills

                        // look for an emergency skill to use, to fill the AP bar
                        List<Skill> skillsSortedByPriority2 = entity.GetSkills();
                        Skill emergencySkill2 = skillsSortedByPriority2.Find(x => x.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE);

                        if (emergencySkill2 == null)
                        {
                            return null;
                        }

                        // return & validate reposition emergency skill
                        return _actionBuilder.ReturnAction(entity, remainingInstants, entity.Position, entity.Position, emergencySkill2);
                    }
                }
            }
        }

        // by default, the priority is the highest priority value from the list of skills
        int bestPriorityFound = (int)skillsFromEntity[0].SkillAIInformation.AIPriority;
        List<SelectedSkillInformation> bestPrioritySkillTargets = new List<SelectedSkillInformation>();

        // Band rule, for example with priorities [0,0,1,2]. If neither 0-priority skill qualifies,
        // the band moves to 1 when skill 2 is reached. If skill 2 qualifies, skill 3's value 2 is
        // larger and the list is non-empty, so the loop breaks.
        for (int i = 0; i < entity.SkillCount; i++)
        {
            Skill skill = skillsFromEntity[i];

            // don't take this skill into account if the priority is lower than the one found
            if ((int)skill.SkillAIInformation.AIPriority > bestPriorityFound)
            {
                // exit the loop if we've already found skills to enact
                if (bestPrioritySkillTargets.Count > 0)
                {
                    break;
                }
                bestPriorityFound = (int)skill.SkillAIInformation.AIPriority;
            }

            // Skills blocked by the caster's current status are skipped before any target search.
            if(entity.IsCurrentSkillCompatibleWithStatus(skill) != Skill.SkillAvailability.available)
            {
                continue;
            }

            // don't take skill into account if ignoring delayed skills and this one has a delay
            if(ignoreDelayedSkills && skill.CastingDelay > 0)
            {
                continue;
            }

            // Normal evaluation: all entities are candidates, and every self, global and target
            // check applies.
            SelectedSkillInformation selectedSkillInformation = ReturnSkillInfoIfItPassesChecks(skill, i, entity, entitiesInEncounter, remainingInstants);
            if (selectedSkillInformation != null)
            {
                bestPrioritySkillTargets.Add(selectedSkillInformation);
            }            
        }

        // 99 is the starting ceiling for the lowest score. Any candidate scoring below it replaces
        // the list.
        const int maxPriority = 99;
        float totalOfLeastInstantsFound = maxPriority;
        List<SelectedSkillInformation> leastInstantsSkillInformations = new List<SelectedSkillInformation>();

        // Score is the priority value, plus 1 if unaffordable, plus 0.01 per instant of cost on a
        // lost roll when movement is needed. Example at priority 2: cast in place scores 2, a move
        // costing 3 scores 2 or 2.03, and an unaffordable skill scores 3. Only the lowest score
        // and its ties survive.
        for (int i = 0; i < bestPrioritySkillTargets.Count; i++)
        {
            SelectedSkillInformation info = bestPrioritySkillTargets[i];
            float totalInstants = (int)info.priority;
            if(info.totalInstantCost > remainingInstants)
            {
                totalInstants += 1;
            }
            else if(info.availableCastingPos == Position2D.invalid)
            {
                if(UnityEngine.Random.value <= CHANCE_TO_IGNORE_MOVEMENT_ACTION)
                {
                    totalInstants += 0.01f * info.totalInstantCost;
                }
            }

            if (totalInstants < totalOfLeastInstantsFound)
            {
                totalOfLeastInstantsFound = totalInstants;
                leastInstantsSkillInformations.Clear();
                leastInstantsSkillInformations.Add(info);
            }
            else if (totalInstants == totalOfLeastInstantsFound)
            {
                leastInstantsSkillInformations.Add(info);
            }
        }

        // weighted random for selected skill information
        float totalSkillWeights = 0;
        for(int i = 0; i < leastInstantsSkillInformations.Count; i++)
        {
            SelectedSkillInformation skillInformation = leastInstantsSkillInformations[i];
            totalSkillWeights += skillsFromEntity[skillInformation.skillIndex].SkillAIInformation.AIConditions.priorityWeight;
        }
        float weightRoll = UnityEngine.Random.Range(0, totalSkillWeights);
        float cumulSkillWeights = 0;
        for (int i = 0; i < leastInstantsSkillInformations.Count; i++)
        {
            SelectedSkillInformation skillInformation = leastInstantsSkillInformations[i];
            cumulSkillWeights += skillsFromEntity[skillInformation.skillIndex].SkillAIInformation.AIConditions.priorityWeight;
            if(weightRoll <= cumulSkillWeights)
            {
                // Chosen without a target override, so a stored goal will later re-check all
                // entities.
                return ValidateChosenAction(skillInformation, remainingInstants, entity, skillsFromEntity);
            }
        }

        // Reached when no candidate survived, or when the roll somehow exceeds the summed weights.
        return null;
    }

    /// <summary>
    /// Turns a SelectedSkillInformation into an action. Lowest priority returns nothing. A cast
    /// tile with enough budget gives the skill action, and a cast tile without enough budget gives
    /// STOCKPILE. Movement is returned as-is after recording the skill as this turn's casting goal.
    /// </summary>
    private Action ValidateChosenAction(SelectedSkillInformation skillInfo, int remainingInstants, TranspositionActor entity, List<Skill> skills, List<TranspositionEntity> targetListOverride = null, bool ignoreMostEntityChecks = false)
    {
        if (skillInfo.priority == AIPriority.Lowest)
        {
            return null;
        }
        else if (skillInfo.availableCastingPos != Position2D.invalid)
        {
            // Cost here is the skill's InstantCost alone, because a cast tile was found without
            // movement.
            if (skillInfo.totalInstantCost <= remainingInstants)
            {
                return _actionBuilder.ReturnAction(entity, remainingInstants, entity.Position, skillInfo.availableCastingPos, skills[skillInfo.skillIndex]);
            }

            // look for an emergency skill to use, to fill the AP bar
            List<Skill> skillsSortedByPriority2 = entity.GetSkills();
            Skill emergencySkill2 = skillsSortedByPriority2.Find(x => x.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE);

            if (emergencySkill2 == null)
            {
                return null;
            }

            // return emergency skill
            return _actionBuilder.ReturnAction(entity, remainingInstants, entity.Position, entity.Position, emergencySkill2);
        }
        else if (skillInfo.bestMovementAction != null)
        {
            // The goal is only recorded when the skill has no current casting delay. Otherwise the
            // movement happens without a stored plan.
            if(skills[skillInfo.skillIndex].CurrentCastingDelay == 0)
            {
                // The override list and ignore flag are stored together, so the resumed check in
                // ChooseBestAction evaluates the same targets the same way.
                SetCurrentCastingGoal(entity.EID, skills[skillInfo.skillIndex].Id, targetListOverride, ignoreMostEntityChecks);
            }
            return skillInfo.bestMovementAction;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the skill is on cooldown, locked, fails its conditions or has no valid
    /// target. Otherwise it returns a filled SelectedSkillInformation with a cast tile or a
    /// movement. ignoreMostEntityChecks skips self conditions and the per-target filters, but not
    /// the dead, invulnerable, impervious and unaware checks.
    /// </summary>
    private SelectedSkillInformation ReturnSkillInfoIfItPassesChecks(Skill s, int index, TranspositionActor entity, List<TranspositionEntity> entities, int remainingInstants, bool ignoreMostEntityChecks = false)
    {
        if(s.CurrentCooldown > 0)
        {
            return null;
        }

        AISkillCastingConditions castingCond = s.SkillAIInformation.AIConditions;

        // ignore this skill if the patient isn't attentive and this skill is locked while unaware
        if(Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware && s.SkillAIInformation.LockedWhileUnaware && entity.Team != 0)
        {
            return null;
        }

        // ignore this skill if it can't be used by allies
        if(s.SkillAIInformation.UnusableIfAlly && entity.Team == 0)
        {
            return null;
        }

        // ignore this skill if it fails to pass the self or global checks
        if (!ignoreMostEntityChecks && !CheckConditionBuckets(castingCond.selfConditions, entity, s) || !CheckConditionBuckets(castingCond.globalConditions, entity, s))
        {
            return null;
        }

        WLog.Log("Checked self and global conditions for skill " + s.Id, WLog.LogLevel.verbose);

        SelectedSkillInformation bestTargetInfo = null;
        string tauntP1Id = "";

        // if the entity is taunted by p1, disregard all skills that target anything but it
        if(entity.StatusComponent.TauntedValue && entity.Team == 1)
        {
            Condition teamCheck = castingCond.targetConditions.Find(x => x.bucketType == ConditionBucket.eBucketType.AND)?.conditions?.Find(x => x.type == eConditionType.team);
            if(teamCheck != null && teamCheck.intValue == (int)eTeam.enemies)
            {
                // The first source of the Taunted attribute is taken as the taunter's ID. It is
                // compared with each target's EID value as a string.
                tauntP1Id = ((BoolEffectAttribute)entity.StatusComponent.EffectAttributes["Taunted"]).Sources[0];
            }
        }

        List<int> potentialTargets = new List<int>();

        for (int i = 0; i < entities.Count; i++)
        {
            TranspositionEntity potentialSkillTarget = entities[i];
            
            // Check if entity is dead or has debuffs
            if(potentialSkillTarget.IsDead || potentialSkillTarget.StatusComponent.InvulnerableValue || potentialSkillTarget.StatusComponent.ImperviousValue)
            {
                continue;
            }

            // skip if enemy and patient is unaware
            if (potentialSkillTarget.Team == 0 && entity.Team != 0 && Singleton<TranspositionPatientState>.Instance.AttentionLevel == PatientAttention.Unaware)
            {
                continue;
            }

            if(!ignoreMostEntityChecks)
            {
                // if the entity is taunted by p1, only attack p1
                if (potentialSkillTarget.Team != entity.Team && !string.IsNullOrEmpty(tauntP1Id))
                {
                    if (potentialSkillTarget.EID.Value.ToString() != tauntP1Id)
                    {
                        continue;
                    }
                }

                // skip if the target is defined as a valid target only if granted explicit permission
                // e.g. furtive target only locks onto furtive when there's a proc telling them to
                if (potentialSkillTarget.Team != entity.Team)
                {
                    // Furtive or invisible opponents are skipped unless they are the taunter, or
                    // they are marked and not on team 0.
                    if (potentialSkillTarget.StatusComponent.FurtiveValue || potentialSkillTarget.StatusComponent.InvisibleValue)
                    {
                        if (potentialSkillTarget.EID.Value.ToString() != tauntP1Id && (!potentialSkillTarget.StatusComponent.MarkValue || potentialSkillTarget.Team == 0))
                        {
                            continue;
                        }
                    }
                }

                // skip if entity is in enrapt listener state and the target is further than two tiles
                if ((entity.StatusComponent.EnraptListenerValue && potentialSkillTarget.Team != entity.Team && Mitevel.Utility.GridUtility.GetManhattanDistance(entity.Position, potentialSkillTarget.Position) > 2 && !potentialSkillTarget.StatusComponent.SilenceValue && potentialSkillTarget.StatusComponent.EnthrallValue == 0) ||
                    // skip any offensive skill if entity is player and target entity has soul screen or forcefield active
                    (entity.Team == 0 && potentialSkillTarget.Team != 0 && (s.GetSkillAlignment() & EffectAlignment.Offense) != 0 && (!potentialSkillTarget.StatusComponent.SoulScreenedValue.NullOrEmpty() || potentialSkillTarget.StatusComponent.ForcefieldValue || potentialSkillTarget.StatusComponent.SanityBondValue > 0)) ||
                    // skip if entity is an enemy and target entity has soul screen active
                    (entity.Team == 1 && potentialSkillTarget.Team == 0 && !potentialSkillTarget.StatusComponent.SoulScreenedValue.NullOrEmpty()) ||
                    // skip if entity is player and target entity is immune to player skills
                    (entity.Team == 0 && (potentialSkillTarget.Tags & TranspositionEntity.EntityTags.untargetableByAllies) != 0) ||
                    !CheckConditionBuckets(castingCond.targetConditions, potentialSkillTarget, s, entity))
                {
                    continue;
                }                
            }
            
            // The index is stored rather than the entity, so later code resolves it through the
            // same entities list.
            potentialTargets.Add(i);
        }

        if (potentialTargets.Count == 0)
        {
            return null;
        }

        // For team 0 casters, the first marked target becomes the only target. Failing that, a
        // purely defensive skill narrows to the player when the player qualifies.
        if(entity.Team == 0)
        {
            // mark override.
            int markedTargetIndex = potentialTargets.FindIndex(x => entities[x].StatusComponent.MarkValue);
            if(markedTargetIndex >= 0)
            {
                int markedTarget = potentialTargets[markedTargetIndex];
                potentialTargets.RemoveAll(x => x != markedTarget);
            }
            else if(s.GetSkillAlignment() == EffectAlignment.Defense)
            {
                int playerTargetIndex = potentialTargets.FindIndex(x => entities[x].EID == PlayerEntityAccessor.Instance.GetPlayerEid());
                if(playerTargetIndex >= 0)
                {
                    int playerTarget = potentialTargets[playerTargetIndex];
                    potentialTargets.RemoveAll(x => x != playerTarget);
                }
            }
        }

        bestTargetInfo = new SelectedSkillInformation(index, potentialTargets, s.SkillAIInformation.AIPriority);

        // Fills in the cast tile or movement and the total cost in place.
        FindSelectedSkillPositionalInformation(bestTargetInfo, s, entity, entities, remainingInstants);

        WLog.Log("Skill " + s.Id + " targets pos " + bestTargetInfo.availableCastingPos.ToString() + " and move action to " + bestTargetInfo.bestMovementAction?.TargetPosition, WLog.LogLevel.verbose);

        // A skill with targets but no way to reach them is treated as unusable.
        if (bestTargetInfo.availableCastingPos == Position2D.invalid && bestTargetInfo.bestMovementAction == null)
        {
            return null;
        }

        return bestTargetInfo;
	}

    /// <summary>
    /// Fills skillInformation with either a cast tile plus InstantCost, or a movement plus
    /// InstantCost and the movement cost. It leaves both empty when neither is found. MOVE skills
    /// with a teleport or dash effect use a separate search and return before the general search.
    /// </summary>
    private void FindSelectedSkillPositionalInformation(SelectedSkillInformation skillInformation, Skill selectedSkill, TranspositionActor entity, List<TranspositionEntity> entities, int remainingInstants)
    {
        if (selectedSkill.SkillAIInformation.SkillAiGoal == AIGoal.MOVE)
        {
            // if we are looking for movement skills to use but our target tile is far, try first to go as far away as possible while still in reasonable reach of the target tile
            Effect targetEffectMethod = selectedSkill.Effects.Find(e => e.MethodName == "Teleport" || e.MethodName == "Dash" || e.MethodName == "Teleport to center");
            if (targetEffectMethod != null)
            {
                // The ring search is centred on the first potential target only.
                Position2D targetPosition = entities[skillInformation.potentialTargets[0]].Position;
                // Integer midpoint of the desired band. For example, (2+5)/2 gives 3.
                int rangeToUse = (entity.AIBehavior.DesiredDistToPlayer.x + entity.AIBehavior.DesiredDistToPlayer.y) / 2;
                int currentDistToTarget = GridUtility.GetManhattanDistance(entity.Position, targetPosition);

                const int DesiredDistanceVariance = 1;

                // Example with a desired band of (2,4), so a range of 3. From 6 tiles away the
                // flag is false and rings 3, 2 and 1 are tried, stopping at 0. From 1 tile away
                // the flag is true and rings 3 and 2 are tried, stopping when the range reaches 1.
                // The loop exits only through a return.
                bool shouldDecrementDistance = rangeToUse > currentDistToTarget;
                while (true)
                {
                    if (shouldDecrementDistance && rangeToUse <= currentDistToTarget)
                    {
                        return;
                    }
                    else if (rangeToUse == 0)
                    {
                        return;
                    }
                    else
                    {
                        List<MovementAction> tempMovementActions = new List<MovementAction>();

                        // Tiles around the target at the current ring distance, with a variance of
                        // one.
                        var tilesInRange = _gridFunctions.ReturnTilesInRange(targetPosition, rangeToUse, false, DesiredDistanceVariance);

                        foreach (Position2D position in tilesInRange)
                        {
                            // Only unoccupied tiles are considered. The first one within the
                            // skill's range of the caster becomes the cast tile straight away.
                            if (!_gridFunctions.GetTileHeldEntity(position).IsReal())
                            {
                                if(selectedSkill.Range >= GridUtility.GetManhattanDistance(entity.Position, position))
                                {
                                    skillInformation.availableCastingPos = position;
                                    skillInformation.totalInstantCost = selectedSkill.InstantCost;
                                    return;
                                }
                                else
                                {
                                    // With no skill, ReturnAction yields a plain movement toward
                                    // the tile. A null result is skipped.
                                    MovementAction testMovementAction = (MovementAction)_actionBuilder.ReturnAction(entity, remainingInstants, entity.Position, position, null);
                                    if (testMovementAction != null)
                                    {
                                        tempMovementActions.Add(testMovementAction);
                                    }
                                }                                
                            }
                        }

                        if (tempMovementActions.Count > 0)
                        {
                            // When no tile in this ring is castable from here, a random reachable
                            // tile is chosen. Its cost is added to the skill's InstantCost.
                            skillInformation.bestMovementAction = tempMovementActions.GetRandom();
                            skillInformation.totalInstantCost = selectedSkill.InstantCost + skillInformation.bestMovementAction.APCost;
                            return;
                        }

                        rangeToUse--;
                    }

                }
            }
        }


        // 99 is the starting ceiling for the cheapest movement. It drops to 0 once a castable
        // target appears, so no movement can tie with it afterward.
        int totalInstantCostFound = 99;
        List<MovementAction> leastInstantsActionOptions = new List<MovementAction>();
        List<Position2D> availablePositions = new List<Position2D>();

        for (int i = 0; i < skillInformation.potentialTargets.Count; i++)
        {
            int index = skillInformation.potentialTargets[i];
            Position2D availablePosition = ReturnInRangeTargetPosition(entity, entities[index].Position, selectedSkill);

            // The first castable target discards any movements collected so far. From then on,
            // only more cast tiles are gathered.
            if (availablePosition != Position2D.invalid)
            {
                if (totalInstantCostFound > 0)
                {
                    leastInstantsActionOptions.Clear();
                }
                totalInstantCostFound = 0;
                availablePositions.Add(availablePosition);
            }
            else if(availablePositions.Count == 0)
            {
                MovementAction potentialMovementAction = ReturnViableMovementAction(entity, entities[index], remainingInstants, selectedSkill);
                
                if (potentialMovementAction != null)
                {
                    int totalInstantCost = potentialMovementAction.APCost;

                    if (totalInstantCost < totalInstantCostFound)
                    {
                        totalInstantCostFound = totalInstantCost;
                        leastInstantsActionOptions.Clear();
                        leastInstantsActionOptions.Add(potentialMovementAction);
                    }
                    else if (totalInstantCost == totalInstantCostFound)
                    {
                        leastInstantsActionOptions.Add(potentialMovementAction);
                    }
                }                
            }
        }

        // pick randomly from what's available
        if (availablePositions.Count != 0)
        {
            int randomIndexInLeastInstants = UnityEngine.Random.Range(0, availablePositions.Count);
            Position2D chosenPosition = availablePositions[randomIndexInLeastInstants];

            skillInformation.availableCastingPos = chosenPosition;
            skillInformation.totalInstantCost = selectedSkill.InstantCost;
        }
        else if(leastInstantsActionOptions.Count != 0)
        {
            int randomIndexInLeastInstants = UnityEngine.Random.Range(0, leastInstantsActionOptions.Count);
            MovementAction chosenAction = leastInstantsActionOptions[randomIndexInLeastInstants];

            skillInformation.bestMovementAction = chosenAction;    
            skillInformation.totalInstantCost = selectedSkill.InstantCost + chosenAction.APCost;
        }
    }
    #endregion

    #region Movement functions
    /// <summary>
    /// Every bucket must pass. An AND bucket fails on its first false condition, and a NOT bucket
    /// fails on its first true one. An OR bucket passes on its first true condition and fails if
    /// all are false. An empty bucket passes. For example, OR over [false, true] passes, and NOT
    /// over [false, false] passes.
    /// </summary>
    private bool CheckConditionBuckets(List<ConditionBucket> buckets, TranspositionEntity entity, Skill skill, TranspositionActor referenceEntity = null)
    {
        foreach (ConditionBucket bucket in buckets)
        {
            bool toReturn = bucket.conditions.Count == 0;
            foreach (Condition condition in bucket.conditions)
            {
                bool conditionCheckResult = CheckCondition(condition, entity, skill, referenceEntity);
                if(bucket.bucketType == ConditionBucket.eBucketType.AND && !conditionCheckResult)
                {
                    return false;
                }
                else if(bucket.bucketType == ConditionBucket.eBucketType.NOT && conditionCheckResult)
                {
                    return false;
                }
                else if(bucket.bucketType == ConditionBucket.eBucketType.OR && conditionCheckResult)
                {
                    toReturn = true;
                    break;
                }
                else
                {
                    // For bucket types other than the three handled above, the last evaluated
                    // condition decides the bucket.
                    if(bucket.bucketType == ConditionBucket.eBucketType.NOT)
                    {
                        toReturn = !conditionCheckResult;
                    }
                    else
                    {
                        toReturn = conditionCheckResult;
                    }
                }
            }

            if(!toReturn)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Evaluates one condition against entity. Most cases read intValue as a Condition.eOperator
    /// and intValue2 as the threshold. Cases that use referenceEntity dereference it directly, so
    /// they only work from target buckets.
    /// </summary>
    private bool CheckCondition(Condition condition, TranspositionEntity entity, Skill skill, TranspositionActor referenceEntity = null)
    {
        // Conditions are hand-written based on game design docs
        switch (condition.type)
        {
            case eConditionType.attributePercentThreshold:
                Mitevel.Attribute pctAttribute = entity.GetAttribute(condition.stringValue);
                // Percentage of max, truncated toward zero before comparing. For example, 37 of 50
                // gives 74.
                float pctAttributeValue = pctAttribute.CurrentValue / (float)pctAttribute.MaxValue * 100f; 
                return CheckValueComparison((Condition.eOperator)condition.intValue, (int)pctAttributeValue, condition.intValue2);
            case eConditionType.attributeValueThreshold:
                return CheckValueComparison((Condition.eOperator)condition.intValue, entity.GetAttribute(condition.stringValue).CurrentValue, condition.intValue2);
            case eConditionType.maxAttributeValueThreshold:
                return CheckValueComparison((Condition.eOperator)condition.intValue, entity.GetAttribute(condition.stringValue).MaxValue, condition.intValue2);
            case eConditionType.attributeIsBuffed:
                Mitevel.Attribute buffedAttribute = entity.GetAttribute(condition.stringValue);
                // Only modifiers whose key contains "perma_" or "temp_" count. A multiplier above
                // 1 or an addition above 0 means buffed.
                foreach(string key in buffedAttribute.MultiplicativeModifiers.Keys)
                {
                    // debug attributes are buffs, so we are not going to bother testing them here
                    if(key.Contains("perma_") || key.Contains("temp_"))
                    {
                        if (buffedAttribute.MultiplicativeModifiers[key] > 1f)
                        {
                            return true;
                        }
                    }
                }
                foreach(string key in buffedAttribute.AdditiveModifiers.Keys)
                {
                    // debug attributes are buffs, so we are not going to bother testing them here
                    if(key.Contains("perma_") || key.Contains("temp_"))
                    {
                        if (buffedAttribute.AdditiveModifiers[key] > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            case eConditionType.attributeIsDebuffed:
                // Same key filter as the buff check. A multiplier below 1 or an addition below 0
                // means debuffed.
                Mitevel.Attribute debuffedAttribute = entity.GetAttribute(condition.stringValue);
                foreach(string key in debuffedAttribute.MultiplicativeModifiers.Keys)
                {
                    // debug attributes are buffs, so we are not going to bother testing them here
                    if(key.Contains("perma_") || key.Contains("temp_"))
                    {
                        if (debuffedAttribute.MultiplicativeModifiers[key] < 1f)
                        {
                            return true;
                        }
                    }
                }
                foreach(string key in debuffedAttribute.AdditiveModifiers.Keys)
                {
                    // debug attributes are buffs, so we are not going to bother testing them here
                    if(key.Contains("perma_") || key.Contains("temp_"))
                    {
                        if (debuffedAttribute.AdditiveModifiers[key] < 0)
                        {
                            return true;
                        }
                    }
                }

                return false;
            case eConditionType.effectId:
                return entity.StatusComponent.EffectAttributes[condition.stringValue].HasValue();
            case eConditionType.hasAura:
                // Aura entries are compared by the text before the first ';'.
                string[] auraArray = entity.StatusComponent.EffectAuraValue;
                if (auraArray.NullOrEmpty()) return false;
                foreach (string auraID in auraArray)
                {
                    if (auraID.Split(';')[0] == condition.stringValue) return true;
                }
                return false;
            case eConditionType.hasTrail:
                // Trail entries use the same ';'-prefixed ID format as auras.
                string[] trailArray = entity.StatusComponent.OnMoveTrailEffects;
                if (trailArray.NullOrEmpty()) return false;
                foreach (string trailID in trailArray)
                {
                    if (trailID.Split(';')[0] == condition.stringValue) return true;
                }
                return false;
            case eConditionType.isSkillInCooldown:
                // Assumes the entity is an actor.
                TranspositionActor entityActor = (TranspositionActor)entity;
                Skill entitySkill = entityActor.GetFirstSkillContaining(condition.stringValue);
                // If no skill contains the name, the condition counts as in cooldown.
                return (entitySkill?.CurrentCooldown ?? 1) > 0;
            case eConditionType.standingOnTileEffect:
                // True only if the tile under the entity carries an effect with exactly this ID.
                Tile standingTile = _gridFunctions.GetTilePublic(entity.Position);
                if (standingTile.AppliedEffects != null)
                {
                    if (standingTile.AppliedEffects.Find(x => x.id == condition.stringValue) != null)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            case eConditionType.hasAdjacentTileEffect:
                // Out-of-bounds neighbours are skipped. Any one in-bounds neighbour carrying the
                // effect passes.
                Position2D[] adjacentPositions = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacentPositions)
                {
                    if(_gridFunctions.IsTileWithinBoundariesPublic(position))
                    {
                        Tile adjacentTile = _gridFunctions.GetTilePublic(position);
                        if (adjacentTile != null && adjacentTile.AppliedEffects != null)
                        {
                            if (adjacentTile.AppliedEffects.Find(x => x.id == condition.stringValue) != null)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            case eConditionType.adjacentTileEffectCount:
                // Counts neighbours carrying the effect, from 0 up to the number of adjacent
                // positions, then compares the count.
                int effectCount = 0;
                Position2D[] adjacentPositions2 = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacentPositions2)
                {
                    if(_gridFunctions.IsTileWithinBoundariesPublic(position))
                    {
                        Tile adjacentTile = _gridFunctions.GetTilePublic(position);
                        if(adjacentTile != null)
                        {
                            if(adjacentTile.AppliedEffects != null)
                            {
                                if (adjacentTile.AppliedEffects.Find(x => x.id == condition.stringValue) != null)
                                {
                                    effectCount += 1;
                                }
                            }
                        }
                    }
                }
                return CheckValueComparison((Condition.eOperator)condition.intValue, effectCount, condition.intValue2);
            case eConditionType.availableActionPoints:
                // Reads the checked entity's own available instants, not the budget passed to the
                // decision.
                Mitevel.Attribute availableInstants = entity.GetAttribute("Available instants");
                return CheckValueComparison((Condition.eOperator)condition.intValue, availableInstants.CurrentValue, condition.intValue2);
            case eConditionType.randomRoll:
                // The roll runs from 0 to 99, or 100 when Random.value is exactly 1. Success is
                // roll <= intValue, so a value of 30 passes about 31% of the time and 0 still
                // passes about 1% of the time.
                var roll = (int)(UnityEngine.Random.value * 100);
                return roll <= condition.intValue;  // intValue = percentage chance to succeed, 0 <= intValue <= 100
            case eConditionType.apAtTurnStart:
                TranspositionActor entityAsActorToo = (TranspositionActor)entity;
                // Both this case and turnsSinceSpawn cast the entity to an actor to reach its
                // controller.
                return CheckValueComparison((Condition.eOperator)condition.intValue, entityAsActorToo.Controller.ApAtTurnStart, condition.intValue2);
            case eConditionType.turnsSinceSpawn:
                TranspositionActor entityAsActorAgainToo = (TranspositionActor)entity;
                return CheckValueComparison((Condition.eOperator)condition.intValue, entityAsActorAgainToo.Controller.TurnsSinceSpawn, condition.intValue2);
            case eConditionType.hasUsedSkillThisTurn:
                // Checks the skill being evaluated, by UniqueId, rather than
                // condition.stringValue.
                return entity.StatusComponent.HasUsedSkillThisTurn(skill.UniqueId);
            case eConditionType.hasUsedSkillCount:
                return CheckValueComparison((Condition.eOperator)condition.intValue, entity.StatusComponent.GetSkillUsageCountThisTurn(condition.stringValue), condition.intValue2);
            case eConditionType.numberOfActorsInTheRoomIs:
                return CheckValueComparison((Condition.eOperator)condition.intValue, _tbeManager.NumberOfActors, condition.intValue2);
            case eConditionType.repositionedThisTurn:
                {
                    return entity.StatusComponent.RepositionedThisTurn;
                }
            case eConditionType.numberOfAllyActorsInTheRoomIs:
                // Counts every entity in turn order that shares the checked entity's team,
                // including the entity itself when listed.
                return CheckValueComparison((Condition.eOperator)condition.intValue, _tbeManager.EntitiesInTurnOrder.Where(x => x.Team == entity.Team).ToList().Count, condition.intValue2);
            case eConditionType.isFirstSkillThisTurn:
                return !entity.StatusComponent.HasASkillBeenUsedThisTurn();
            case eConditionType.hasUsedSpecificSkillThisTurn:
                return entity.StatusComponent.HasUsedSpecificSkillThisTurn(condition.stringValue);
            case eConditionType.noEntitiesWithinXRange:
                // Passes when the range query returns null or at most one entity.
                var entitiesInRange = _gridFunctions.ReturnEntitiesInRange(entity.Position, condition.intValue);
                if(entitiesInRange == null || entitiesInRange.Count <= 1)
                {
                    return true;
                }
                return false;
            case eConditionType.allyEntityWithinXRange:
                // The reference entity, or the checked entity itself when there is no reference,
                // defines the team. That same entity is excluded from the match.
                var friendliesInRange = _gridFunctions.ReturnEntitiesInRange(entity.Position, condition.intValue);
                foreach (EntityID entityID in friendliesInRange)
                {
                    TranspositionEntity potentialAlly = _tbeManager.GetEntity(entityID);
                    int referenceEntityTeam = referenceEntity == null ? entity.Team : referenceEntity.Team;
                    EntityID referenceEntityID = referenceEntity == null ? entity.EID : referenceEntity.EID;
                    if(potentialAlly.EID != referenceEntityID && potentialAlly.Team == referenceEntityTeam)
                    {
                        return true;
                    }
                }
                return false;
            case eConditionType.enemyEntityWithinXRange:
                // Team 2 never counts as an enemy. Any other team that differs from the
                // reference's team does.
                var enemiesInRange = _gridFunctions.ReturnEntitiesInRange(entity.Position, condition.intValue);
                foreach (EntityID entityID in enemiesInRange)
                {
                    TranspositionEntity potentialEnemy = _tbeManager.GetEntity(entityID);
                    int referenceEntityTeam = referenceEntity == null ? entity.Team : referenceEntity.Team;
                    if(potentialEnemy.Team != 2 && potentialEnemy.Team != referenceEntityTeam)
                    {
                        return true;
                    }
                }
                return false;
            case eConditionType.isAtPosition:
                // intValue and intValue2 are read as x and y here, not as an operator and
                // threshold.
                Position2D position2D = new Position2D(condition.intValue, condition.intValue2);
                return entity.Position == position2D;
            case eConditionType.effectAttributeValue:
                IEffectAttribute effectAttribute = entity.StatusComponent.EffectAttributes[condition.stringValue];
                // Only integer effect attributes can be compared. Any other kind fails the
                // condition.
                if(effectAttribute.GetType() != typeof(IntEffectAttribute))
                {
                    return false;
                }

                IntEffectAttribute intEffectAttribute = (IntEffectAttribute)effectAttribute;
                return CheckValueComparison((Condition.eOperator)condition.intValue, intEffectAttribute.Value, condition.intValue2);
            case eConditionType.EmanateRange:
                // Largest "Range" duration modifier among lasting effects whose method name
                // contains "Emanate". It stays 0 when the entity emanates nothing.
                long emanateRange = 0;

                if(!entity.StatusComponent.EmanatedEffects.NullOrEmpty())
                {
                    List<EffectPackage> emanateEffects = entity.StatusComponent.ActiveLastingEffects.Values.Where(x => x.Parameters.Effect.MethodName.Contains("Emanate")).ToList();

                    foreach (EffectPackage emanateEffect in emanateEffects)
                    {
                        int rangeFromEmanateEffect = (int)emanateEffect.Parameters.Effect.GetDurationModifiers("Range")[0].Value;
                        if (rangeFromEmanateEffect > emanateRange)
                        {
                            emanateRange = rangeFromEmanateEffect;
                        }
                    }
                }
                

                return CheckValueComparison((Condition.eOperator)condition.intValue, emanateRange, condition.intValue2);
            case eConditionType.hasFreeAdjacentTile:
                var freeTiles = _gridFunctions.ReturnTilesInRange(entity.Position, 1, false, 1, emptyTilesOnly: true);
                if(freeTiles.NullOrEmpty())
                {
                    return false;
                }

                return true;
            case eConditionType.entityId:
                return entity.Id == condition.stringValue;
            case eConditionType.team:
                // Flags combine, and any matching flag passes. Team 2 is never an enemy, but it
                // can be an ally of another team 2 entity.
                Condition.eTeam teamCheck = (Condition.eTeam)condition.intValue;

                // Allies
                if((teamCheck & Condition.eTeam.allies) != 0)
                {
                    if(entity.Team == referenceEntity.Team)
                    {
                        return true;
                    }
                }
                // Enemies
                if((teamCheck & Condition.eTeam.enemies) != 0)
                {
                    if(entity.Team != referenceEntity.Team && entity.Team != 2)
                    {
                        return true;
                    }
                }

                // Self
                if((teamCheck & Condition.eTeam.self) != 0)
                {
                    if(entity.EID == referenceEntity.EID)
                    {
                        return true;
                    }
                }

                // Player
                if((teamCheck & Condition.eTeam.player) != 0)
                {
                    // prioritize entity with soul screened
                    if (referenceEntity.Team == 1 && !PlayerEntityAccessor.Instance.GetPlayerEntity().StatusComponent.SoulScreenedValue.NullOrEmpty())
                    {
                        if(entity.Team != referenceEntity.Team && entity.Team != 2)
                        {
                            return true;
                        }
                    }
                    else if (entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
                    {
                        return true;
                    }                    
                }
                return false;
            case eConditionType.distance:
                // Inclusive band from intValue to intValue2. For example, 2..4 passes at a
                // distance of 4.
                int manhattanDist = GridUtility.GetManhattanDistance(entity.Position, referenceEntity.Position);
                bool aboveMin = condition.intValue <= manhattanDist;
                bool belowMax = condition.intValue2 >= manhattanDist;                
                return aboveMin && belowMax;
            case eConditionType.isActor:
                return entity.IsControlled;
            case eConditionType.isSummoned:
                return entity.StatusComponent.SummonedValue;
            case eConditionType.hasLineOfSight:
                // Line of sight runs from the reference to the checked entity.
                return _gridFunctions.HasClearLineOfSight(referenceEntity.Position, entity.Position);
            case eConditionType.hasLineOfSightToAdjacent:
                Position2D[] adjacents = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacents)
                {
                    // Passes if any in-bounds neighbour of the entity is visible from the
                    // reference.
                    if (_gridFunctions.IsTileWithinBoundariesPublic(position) && _gridFunctions.HasClearLineOfSight(referenceEntity.Position, position, true))
                    {
                        return true;
                    }
                }
                return false;
            case eConditionType.hasUnblockedTrajectory:
                return _gridFunctions.HasClearLineOfSight(referenceEntity.Position, entity.Position, false, true);
            case eConditionType.hasUnblockedTrajectoryToAdjacent:
                Position2D[] adjacentsTrajectory = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacentsTrajectory)
                {
                    if (_gridFunctions.IsTileWithinBoundariesPublic(position) && _gridFunctions.HasClearLineOfSight(referenceEntity.Position, position, true, true))
                    {
                        return true;
                    }
                }
                return false;
            case eConditionType.hasAClearPathToAdjacent:
                Position2D[] adjacentsClearPath = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacentsClearPath)
                {
                    // Passes if the reference can path to any in-bounds neighbour of the entity.
                    if (_gridFunctions.IsTileWithinBoundariesPublic(position) && _gridFunctions.IsThereAPath(referenceEntity.Position, position))
                    {
                        return true;
                    }
                }
                return false;
            case eConditionType.pathingDistanceToAdjacentIs:

                // 999 stays when no neighbour is reachable, so "less than" comparisons fail for
                // unreachable targets.
                int lowestPathLength = 999;
                Position2D[] adjacentsPath = entity.Position.GetAdjacentPositions();
                foreach(Position2D position in adjacentsPath)
                {
                    if (_gridFunctions.IsTileWithinBoundariesPublic(position))
                    {
                        Mitevel.Pathfinding.Path pathToLook = _gridFunctions.ReturnPath(referenceEntity.Position, position);
                        if(pathToLook.IsValid() && pathToLook.Length < lowestPathLength)
                        {
                            lowestPathLength = pathToLook.Length;
                        }
                    }
                }
                return CheckValueComparison((Condition.eOperator)condition.intValue, lowestPathLength, condition.intValue2);
            case eConditionType.isInline:
                // Same row or same column. This includes standing on the same tile.
                return entity.Position.x == referenceEntity.Position.x || entity.Position.y == referenceEntity.Position.y;
            case eConditionType.hasTags:
                Mitevel.Transposition.TranspositionEntity.EntityTags tagCheck = (Mitevel.Transposition.TranspositionEntity.EntityTags)condition.intValue;
                // Passes when any flag in intValue is set on the entity.
                return (entity.Tags & tagCheck) != 0;
            case eConditionType.isThereAnEntityWithId:
                return _tbeManager.GetEntityByStringId(condition.stringValue) != null;
            default:
                // Unknown types return false, which fails AND and OR buckets and passes NOT
                // buckets.
                return false;
        }
    }

    /// <summary>
    /// Compares a with b using the operator. An operator outside the five handled logs an error and
    /// fails.
    /// </summary>
    private bool CheckValueComparison(Condition.eOperator operation, long a, long b)
    {
        switch(operation)
        {
            case Condition.eOperator.less:
                return a < b;
            case Condition.eOperator.lessOrEqual:
                return a <= b;
            case Condition.eOperator.more:
                return a > b;
            case Condition.eOperator.moreOrEqual:
                return a >= b;
            case Condition.eOperator.equal:
                return a == b;
        }
        WLog.LogError("Error: non-existant operator in CheckValueComparison()", WLog.LogLevel.fundamental);
        return false;
    }

    /// <summary>
    /// Returns null when the target is dead, or when the caster is already within minDist..maxDist
    /// and has line of sight if it seeks it. Otherwise it follows toward the band's midpoint, with
    /// a limit one tile nearer the band. For example, with a band of 2..4 at distance 7, the
    /// desired range is 3 and the limit is 6. At distance 1 the limit is 2.
    /// </summary>
    private MovementAction ReturnRepositioningAction(TranspositionActor casterEntity, int remainingInstants, TranspositionEntity target, int minDist, int maxDist)
    {
        if (target.IsDead)
        {
            return null;
        }

        int currentDist = GridUtility.GetManhattanDistance(casterEntity.Position, target.Position);

        if(currentDist < minDist || currentDist > maxDist || (casterEntity.AIBehavior.SeeksLineOfSight && !_gridFunctions.HasClearLineOfSight(casterEntity.Position, target.Position)))
        {
            return ReturnAIFollowAction(casterEntity, target.Position, remainingInstants, (minDist + maxDist) / 2, currentDist < minDist ? currentDist + 1 : currentDist - 1, casterEntity.AIBehavior.SeeksLineOfSight);
        }

        return null;
    }

    /// <summary>
    /// Stores the skill ID together with the target list and ignore flag, so a resumed goal in
    /// ChooseBestAction is checked the same way it was chosen.
    /// </summary>
    private void SetCurrentCastingGoal(EntityID id, string skillName, List<TranspositionEntity> targetListOverride = null, bool ignoreMostEntityChecks = false)
    {
        _currentTurnStates[id].SetCastingGoal(skillName, targetListOverride, ignoreMostEntityChecks);
    }
    #endregion

    #region Action return functions
    /// <summary>
    /// Returns null when no destination is found or when the best destination is the tile the
    /// caster already stands on. Otherwise it returns a movement to that destination.
    /// </summary>
    private MovementAction ReturnAIFollowAction(TranspositionActor casterEntity, Position2D target, int remainingInstants, int desiredRange, int limitRange, bool requiresLoS)
    {
        Position2D positionToUse = _gridFunctions.ReturnBestFollowPathDestination(casterEntity.Position, target, desiredRange, limitRange, false, requiresLoS);
        
        WLog.Log("ReturnAIFollowAction target pos = " + positionToUse, WLog.LogLevel.verbose);

        if(positionToUse == Position2D.invalid || positionToUse == casterEntity.Position)
        {
            return null;
        }

        return (MovementAction)_actionBuilder.ReturnAction(casterEntity, remainingInstants, casterEntity.Position, positionToUse);
    }

    /// <summary>
    /// Finds a tile the skill can hit targetPosition from, without moving. The branch order
    /// matters: empty-tile targeting first, then self, then single-target foe or ally, then
    /// oriented foe or ally, then free area skills, then oriented area skills. It returns invalid
    /// when none of them succeed.
    /// </summary>
    private Position2D ReturnInRangeTargetPosition(TranspositionActor casterEntity, Position2D targetPosition, Skill skill)
    {
        // we're not going to find a viable target position if we're looking for an AI move skill here, since ReturnTargetViablePositions is for finding a target tile once the skill is in range
        if(skill.SkillAIInformation.SkillAiGoal == AIGoal.MOVE)
        {
            return Position2D.invalid;
        }

        if (skill.RequiredCenterTargetType == SkillTargetType.EMPTY_TILE)
        {
            // A random fitting tile is chosen among those that pass the skill's tile heuristics.
            List<Position2D> openTiles = ReturnTileTargetingViablePositions(casterEntity, targetPosition, skill);

            if (openTiles.Count == 0)
            {
                return Position2D.invalid;
            }

            int randomIndex = UnityEngine.Random.Range(0, openTiles.Count);
            return openTiles[randomIndex];
        }
        else if(skill.RequiredCenterTargetType == SkillTargetType.SELF)
        {
            // Self-cast skills count as castable only when the target lies within the skill's
            // range. The cast tile is then the caster's own.
            if(GridUtility.GetManhattanDistance(casterEntity.Position, targetPosition) <= skill.Range)
            {
                return casterEntity.Position;
            }
        }
        else if((skill.RequiredCenterTargetType.HasFlag(SkillTargetType.FOE) || skill.RequiredCenterTargetType.HasFlag(SkillTargetType.ALLY)) && !skill.DoesAoeFollowOrientation)
        {
            if(GridUtility.GetManhattanDistance(casterEntity.Position, targetPosition) > skill.Range || (skill.RequiresLineOfSight && !_gridFunctions.HasClearLineOfSight(casterEntity.Position, targetPosition)))
            {
                return Position2D.invalid;
            }
            return targetPosition;
        }
        else if((skill.RequiredCenterTargetType.HasFlag(SkillTargetType.FOE) || skill.RequiredCenterTargetType.HasFlag(SkillTargetType.ALLY)) && skill.DoesAoeFollowOrientation)
        {
            if(skill.RequiresLineOfSight && !_gridFunctions.HasClearLineOfSight(casterEntity.Position, targetPosition))
            {
                return Position2D.invalid;
            }

            // Maps caster tiles to the target tile to aim at. The skill is castable only if the
            // caster already stands on one of the keys.
            Dictionary<Position2D, Position2D> availableTargetedInlinePositions = _gridFunctions.ReturnTargetedInlineAoeViablePositions(targetPosition, skill.Range);
            if(!availableTargetedInlinePositions.Keys.Contains(casterEntity.Position))
            {
                return Position2D.invalid;
            }
            return availableTargetedInlinePositions[casterEntity.Position];
        }
        else if(skill.AreaOfEffect.IsAoe && skill.RequiredCenterTargetType == SkillTargetType.ANY && !skill.DoesAoeFollowOrientation)
        {
            if(skill.RequiresLineOfSight && !_gridFunctions.HasClearLineOfSight(casterEntity.Position, targetPosition))
            {
                return Position2D.invalid;
            }

            // Prefers aiming straight at the target when it is covered and within range. Otherwise
            // it takes the first covering tile within range, in list order.
            List<Position2D> aoeTargets = _gridFunctions.ReturnAoeTargets(casterEntity.Position, targetPosition, skill, casterEntity, true);

            int targetCount = aoeTargets.Count;
            if(aoeTargets.Contains(targetPosition) && GridUtility.GetManhattanDistance(casterEntity.Position, targetPosition) <= skill.Range)
            {
                return targetPosition;
            }
            else
            {
                for (int i = 0; i < targetCount; i++)
                {
                    if (GridUtility.GetManhattanDistance(casterEntity.Position, aoeTargets[i]) <= skill.Range)
                    {
                        return aoeTargets[i];
                    }
                }
                return Position2D.invalid;
            }

        }
        else if (skill.DoesAoeFollowOrientation && skill.AreaOfEffect.IsAoe)
        {
            if (skill.RequiresLineOfSight && !_gridFunctions.HasClearLineOfSight(casterEntity.Position, targetPosition))
            {
                return Position2D.invalid;
            }

            // Keyed by caster tile. The value is the tile to aim at from there.
            Dictionary<Position2D, Position2D> availableInlinePositions = _gridFunctions.ReturnInlineAoeViablePositions(targetPosition, skill.AreaOfEffect, skill.DoesRequireUnobstructed, skill.Range);
            if(availableInlinePositions.Keys.Contains(casterEntity.Position))
            {
                return availableInlinePositions[casterEntity.Position];
            }
        }

        return Position2D.invalid;
    }

    /// <summary>
    /// With neither requirement set, every tile matches. Avoidance takes precedence: when it is
    /// set, a required effect is not checked.
    /// </summary>
    private bool DoesMatchTileEffectRequirement(Position2D pos, TileTargetingHeuristics tileTargetingHeuristics)
    {
        if(!tileTargetingHeuristics.avoidTileEffects && string.IsNullOrEmpty(tileTargetingHeuristics.requiredTargetTileEffect))
        {
            return true;
        }

        Tile tile = _gridFunctions.GetTilePublic(pos);

        // if we need to avoid tile effects, verify that this tile doesn't have any on it right now
        if(tileTargetingHeuristics.avoidTileEffects)
        {
            return tile.AppliedEffects.NullOrEmpty();
        }
        // if we require a specific tile effect on the destination tile, verify that it has that one
        else
        {
            return tile.AppliedEffects != null && tile.AppliedEffects.Find(x => x.id == tileTargetingHeuristics.requiredTargetTileEffect) != null;
        }
    }

    /// <summary>
    /// Finds a movement that brings the caster into position to use the skill on targetEntity,
    /// choosing the strategy by the skill's target type. Returns null when no route works. A
    /// movement that still ends out of range is logged but still returned.
    /// </summary>
    private MovementAction ReturnViableMovementAction(TranspositionActor casterEntity, TranspositionEntity targetEntity, int remainingInstants, Skill skill)
    {
        // MOVE-goal skills are only supported when they target empty tiles. Anything else is
        // logged and rejected.
        if(skill.SkillAIInformation.SkillAiGoal == AIGoal.MOVE && skill.RequiredCenterTargetType != SkillTargetType.EMPTY_TILE)
        {
            Debug.LogError("Skill " + skill.Id + " from entity " + casterEntity.Id + " has a MOVE AI goal but targets " + skill.RequiredCenterTargetType + ". MOVE AI goals should always target empty tiles.");
            return null;
        }

        // construct current path
        // verify if and where is the most acceptable stop that's still in range
        // if path is further than the target's distance, verify shorter stop in path that has not been explored yet, else return null
        if (skill.RequiredCenterTargetType == SkillTargetType.EMPTY_TILE)
        {
            // Candidate tiles are filtered to those with an open path and shuffled. The first one
            // the caster can head toward wins.
            List<Position2D> potentialPositions = ReturnTileTargetingViablePositions(casterEntity, targetEntity.Position, skill);

            _gridFunctions.RemoveWhereObstructedPath(casterEntity.Position, potentialPositions);
            potentialPositions.Shuffle();
            MovementAction action = null;

            for (int i = 0; i < potentialPositions.Count; i++)
            {
                action = ReturnAIFollowAction(casterEntity, potentialPositions[i], remainingInstants, 0, skill.Range, skill.RequiresLineOfSight);
                if (action != null)
                {
                    if(GridUtility.GetManhattanDistance(action.Path.GetDestination(), potentialPositions[i]) > skill.Range)
                    {
                        WLog.LogWarning(casterEntity.Id + " cannot get in range for skill casting of " + skill.Id, WLog.LogLevel.fundamental);
                    }
                    return action;                        
                }
            }
        }
        else
        {
            if((skill.RequiredCenterTargetType.HasFlag(SkillTargetType.SELF) || skill.RequiredCenterTargetType.HasFlag(SkillTargetType.FOE) || skill.RequiredCenterTargetType.HasFlag(SkillTargetType.ALLY)) && !skill.DoesAoeFollowOrientation)
            {
                // Aims to end exactly skill.Range tiles from the target.
                MovementAction finalAction = ReturnAIFollowAction(casterEntity, targetEntity.Position, remainingInstants, skill.Range, skill.Range, skill.RequiresLineOfSight);

                if(finalAction != null)
                {
                    // A movement without a valid path, or with an invalid target, is dropped here.
                    // That means it is not returned.
                    if (!finalAction.Path.IsValid() || finalAction.Validity == ActionValidity.INVALID_TARGET)
                    {
                        finalAction = null;
                    }
                    else if(GridUtility.GetManhattanDistance(finalAction.Path.GetDestination(), targetEntity.Position) > skill.Range)
                    {
                        WLog.LogWarning(casterEntity.Id + " cannot get in range for skill casting of " + skill.Id, WLog.LogLevel.fundamental);
                    }
                }

                if(finalAction == null)
                {
                    WLog.Log(casterEntity.Id + ": no viable position has been found for partial movement (targeted cast) for skill casting of " + skill.Id, WLog.LogLevel.fundamental);
                }

                WLog.Log("Movement action = " + finalAction, WLog.LogLevel.fundamental);
                return finalAction;
            }
            else if((skill.RequiredCenterTargetType.HasFlag(SkillTargetType.FOE) || skill.RequiredCenterTargetType.HasFlag(SkillTargetType.ALLY)) && skill.DoesAoeFollowOrientation)
            {
                // Oriented skills must stand on a specific tile. Candidates are tried nearest
                // first, and each needs an exact arrival with both ranges set to 0.
                Dictionary<Position2D, Position2D> availableCastinghPairsForTargeted = _gridFunctions.ReturnTargetedInlineAoeViablePositions(targetEntity.Position, skill.Range);

                List<Position2D> sortedPositions = _gridFunctions.SortPositionsByDistance(casterEntity.Position, availableCastinghPairsForTargeted.Keys.ToList());

                MovementAction finalAction = null;
                int positionCount = sortedPositions.Count;

                for (int i = 0; i < positionCount; i++)
                {
                    Position2D position = sortedPositions[i];
                    Position2D targetPosition = availableCastinghPairsForTargeted[position];

                    WLog.Log("Viable position pair: caster at " + position + " AND target at " + targetPosition, WLog.LogLevel.fundamental);
                    finalAction = ReturnAIFollowAction(casterEntity, position, remainingInstants, 0, 0, skill.RequiresLineOfSight);
                    if (finalAction != null)
                    {
                        return finalAction;
                    }
                }
                return null;
            }
            else if (skill.AreaOfEffect.IsAoe && skill.RequiredCenterTargetType == SkillTargetType.ANY && !skill.DoesAoeFollowOrientation)
            {
                // Tiles covered by the area are filtered to reachable ones. The caster follows the
                // first that works, aiming to end skill.Range away.
                List<Position2D> aoeTargets = _gridFunctions.ReturnAoeTargets(casterEntity.Position, targetEntity.Position, skill, casterEntity, true);

                _gridFunctions.RemoveWhereObstructedPath(casterEntity.Position, aoeTargets);

                int targetCount = aoeTargets.Count;

                MovementAction finalAction = null;


                for (int i = 0; i < targetCount; i++)
                {
                    finalAction = ReturnAIFollowAction(casterEntity, aoeTargets[i], remainingInstants, skill.Range, skill.Range, skill.RequiresLineOfSight);
                    if (finalAction != null)
                    {
                        if(GridUtility.GetManhattanDistance(finalAction.Path.GetDestination(), aoeTargets[i]) > skill.Range)
                        {
                            WLog.LogWarning(casterEntity.Id + " cannot get in range for skill casting of " + skill.Id, WLog.LogLevel.fundamental);
                        }

                        return finalAction;
                    }
                }
                return null;
            }
            else if (skill.DoesAoeFollowOrientation && skill.AreaOfEffect.IsAoe)
            {
                // Tried nearest first, with the same exact-arrival rule as the targeted oriented
                // case.
                Dictionary<Position2D, Position2D> potentialCastingTargetPairs = _gridFunctions.ReturnInlineAoeViablePositions(targetEntity.Position, skill.AreaOfEffect, skill.DoesRequireUnobstructed, skill.Range);

                List<Position2D> sortedPositions = _gridFunctions.SortPositionsByDistance(casterEntity.Position, potentialCastingTargetPairs.Keys.ToList());

                MovementAction finalAction = null;
                int positionCount = sortedPositions.Count;

                for (int i = 0; i < positionCount; i++)
                {
                    Position2D position = sortedPositions[i];
                    Position2D targetPosition = potentialCastingTargetPairs[position];

                    WLog.Log("Viable position pair: caster at " + position + " AND target at " + targetPosition, WLog.LogLevel.fundamental);
                    finalAction = ReturnAIFollowAction(casterEntity, position, remainingInstants, 0, 0, skill.RequiresLineOfSight);
                    if (finalAction != null)
                    {
                        return finalAction;
                    }
                }
                WLog.LogWarning("Entity cannot find position for inline casting", WLog.LogLevel.fundamental);
                return null;
            }
            else
            {
                // Falls through to the null return after logging.
                WLog.LogError("Target type is an unknown combination of parameters for skill " + skill.Id, WLog.LogLevel.fundamental);
            }            
        }

        //we don't have any good candidate to attempt this AI skill right now! move on to the next
        return null;
    }

    /// <summary>
    /// Builds the list of tiles a tile-targeting skill may aim at around targetPosition. It starts
    /// from a base set chosen by the special override, then applies lazy filters for distance,
    /// direction, path, pending delayed moves, line of sight and tile effects. The result is
    /// materialized at the end.
    /// </summary>
    private List<Position2D> ReturnTileTargetingViablePositions(TranspositionEntity casterEntity, Position2D targetPosition, Skill skill)
    {
        IEnumerable<Position2D> nearbyEmptyTiles = new List<Position2D>();

        TileTargetingHeuristics tileTargetingHeuristics = skill.SkillAIInformation.TileTargetingHeuristic;

        // this is a special override to determine what the destination tile should be, since movement affinities have movement positions defined rather than target entity positions
        if(skill.SkillAIInformation.SkillAiGoal == AIGoal.MOVE && skill.SkillAIInformation.TileTargetingHeuristic.reqDistanceRangeToAiTarget == Position2D.zero)
        {
            if(targetPosition == PlayerEntityAccessor.Instance.GetPlayerEntity().Position)
            {
                TranspositionActor casterAsActor = (TranspositionActor)casterEntity;

                skill.SkillAIInformation.TileTargetingHeuristic.reqDistanceRangeToAiTarget = casterAsActor.AIBehavior.DesiredDistToPlayer;
            }
        }

        TileTargetingHeuristics.SpecialTargetOverride specialTargetOverride = tileTargetingHeuristics.specialTargetOverride;

        switch(specialTargetOverride)
        {
            case TileTargetingHeuristics.SpecialTargetOverride.None:
                
                if (tileTargetingHeuristics.requiresInline)
                {
                    // The inline search caps the far distance at 8 tiles.
                    nearbyEmptyTiles = _gridFunctions.ReturnInlineFreeTiles(targetPosition, tileTargetingHeuristics.reqDistanceRangeToAiTarget.x, Mathf.Min(tileTargetingHeuristics.reqDistanceRangeToAiTarget.y, 8));
                }
                else
                {
                    bool isDiagonal = tileTargetingHeuristics.reqDistanceRangeToAiTarget.x < tileTargetingHeuristics.reqDistanceRangeToAiTarget.y;
                    nearbyEmptyTiles = _gridFunctions.ReturnTilesInRange(targetPosition, tileTargetingHeuristics.reqDistanceRangeToAiTarget.y, isDiagonal, tileTargetingHeuristics.reqDistanceRangeToAiTarget.x, emptyTilesOnly: tileTargetingHeuristics.requiresWalkable);
                }

                // A zero window means no limit on distance from the caster.
                if(tileTargetingHeuristics.reqDistanceRangeFromCurrentPos != Position2D.zero)
                {
                    nearbyEmptyTiles = nearbyEmptyTiles.Where(x => GridUtility.IsBetween(GridUtility.GetManhattanDistance(casterEntity.Position, x), tileTargetingHeuristics.reqDistanceRangeFromCurrentPos.x, tileTargetingHeuristics.reqDistanceRangeFromCurrentPos.y));
                }

                switch(tileTargetingHeuristics.reqRelativeDistanceToTarget)
                {
                    // Closer keeps tiles strictly nearer the target than the caster is, nearest
                    // first. Further keeps tiles strictly farther away, farthest first.
                    case TileTargetingHeuristics.RelativeDistanceToTarget.Closer:
                        nearbyEmptyTiles = nearbyEmptyTiles.Where(x => GridUtility.GetManhattanDistance(x, targetPosition) < GridUtility.GetManhattanDistance(casterEntity.Position, targetPosition)).OrderBy(x => GridUtility.GetManhattanDistance(x, targetPosition)).ToList();
                        break;
                    case TileTargetingHeuristics.RelativeDistanceToTarget.Further:
                        nearbyEmptyTiles = nearbyEmptyTiles.Where(x => GridUtility.GetManhattanDistance(x, targetPosition) > GridUtility.GetManhattanDistance(casterEntity.Position, targetPosition)).OrderByDescending(x => GridUtility.GetManhattanDistance(x, targetPosition)).ToList();
                        break;
                }

                if (tileTargetingHeuristics.requiresPathToAiTarget)
                {
                    nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.IsThereAPath(x, targetPosition));
                }

                // For delayed movement skills that need walkable tiles, this excludes tiles
                // already aimed at by any pending delayed action with a movement effect.
                if(skill.CastingDelay > 0 && tileTargetingHeuristics.requiresWalkable)
                {
                    List<SkillAction> currentDelayedSkills = _tbeManager.EntitiesInTurnOrder.Where(entity => entity.Controller.PendingDelayedAction != null && entity.Controller.PendingDelayedAction.Effects.Find(x => x.IsMovementEffect()) != null).Select(entity => entity.Controller.PendingDelayedAction).ToList();
                    if(!currentDelayedSkills.NullOrEmpty())
                    {
                        nearbyEmptyTiles = nearbyEmptyTiles.Where(pos => currentDelayedSkills.Find(y => y.TargetPosition == pos) == null);
                    }
                }
                break;
            case TileTargetingHeuristics.SpecialTargetOverride.ClosestToRoomCenter:
                // Returns a single tile at once, bypassing the line-of-sight and tile-effect
                // filters below.
                Position2D roomCenter = _gridFunctions.ReturnEmptyTileClosestToCenter(!tileTargetingHeuristics.requiresWalkable);
                return new List<Position2D>() { roomCenter };
            case TileTargetingHeuristics.SpecialTargetOverride.PositionList:
                // Fixed positions are kept if walkable, or merely traversable when walkability is
                // not required.
                nearbyEmptyTiles = tileTargetingHeuristics.requiresWalkable ? tileTargetingHeuristics.specificPermittedPositions.Where(x => _gridFunctions.IsTileWalkablePublic(x)) : tileTargetingHeuristics.specificPermittedPositions.Where(x => _gridFunctions.IsTileTraversablePublic(x));
                break;
            default:
                // An unknown override logs an error and leaves the list empty.
                Debug.LogError("AIDecisionManager.ReturnTileTargetingViablePositions() - Unknown tileTargetingHeuristics.specialTargetOverride type " + tileTargetingHeuristics.specialTargetOverride);
                break;
        }

        // Line of sight from the caster's current tile. Unblocked uses the trajectory variant of
        // the check.
        switch(tileTargetingHeuristics.reqLoSFromCurrentPos)
        {
            case TileTargetingHeuristics.LoSRequirement.LoS:
                nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.HasClearLineOfSight(casterEntity.Position, x));
                break;
            case TileTargetingHeuristics.LoSRequirement.Unblocked:
                nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.HasClearLineOfSight(casterEntity.Position, x, false, true));
                break;
        }

        // Same two variants, measured from the target instead of the caster.
        switch(tileTargetingHeuristics.reqLosToAiTarget)
        {
            case TileTargetingHeuristics.LoSRequirement.LoS:
                nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.HasClearLineOfSight(targetPosition, x));
                break;
            case TileTargetingHeuristics.LoSRequirement.Unblocked:
                nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.HasClearLineOfSight(targetPosition, x, false, true));
                break;
        }

        if(tileTargetingHeuristics.avoidTileEffects || !string.IsNullOrEmpty(tileTargetingHeuristics.requiredTargetTileEffect))
        {
            nearbyEmptyTiles = nearbyEmptyTiles.Where(x => DoesMatchTileEffectRequirement(x, skill.SkillAIInformation.TileTargetingHeuristic));
        }

        // If skill requires line of sight, verify that we're not including emptyTiles that don't have LoS
        if(skill.RequiresLineOfSight && tileTargetingHeuristics.reqLoSFromCurrentPos == TileTargetingHeuristics.LoSRequirement.None)
        {
            nearbyEmptyTiles = nearbyEmptyTiles.Where(x => _gridFunctions.HasClearLineOfSight(casterEntity.Position, x));
        }

        return nearbyEmptyTiles.ToList();
    }

    /// <summary>
    /// Returns a short wander for an idle actor, or null. Null comes when the actor is immobile,
    /// the roll fails, the "Enemies wander while concealed" unlock is missing, no free tile is
    /// found, no path exists, or the path crosses fiery or molten ground.
    /// </summary>
    private Action ReturnUnawareAction(TranspositionActor casterEntity, int remainingAP)
    {
        bool isUnable = (casterEntity.Tags & TranspositionEntity.EntityTags.immobile) != 0;
        // The roll passes when it is at or below the instability level's wander chance. A chance
        // of 0.3 wanders about 30% of the time.
        bool failsRandomRoll = UnityEngine.Random.value > _patientStabilityManager.GetCurrentInstabilityLevelParameters().unawareEnemiesChanceToWander;
        bool doesntHaveProgression = !_gameState.progressionState.progressionUnlocks.HasCompleted("Enemies wander while concealed");

        if(isUnable || failsRandomRoll || doesntHaveProgression)
        {
            return null;
        }

        // The budget, overcharge included, serves as both numeric arguments. Candidates are empty
        // tiles without effects.
        List<Position2D> validWanderLocations = _gridFunctions.ReturnTilesInRange(casterEntity.Position, remainingAP, false, remainingAP, emptyTilesOnly: true, avoidTileEffects: true);

        if (validWanderLocations.NullOrEmpty())
        {
            return null;
        }

        Mitevel.Pathfinding.Path wanderPath = _gridFunctions.ReturnPath(casterEntity.Position, validWanderLocations.GetRandom());

        if(!wanderPath.IsValid())
        {
            return null;
        }

        // The destination tile is checked, but so is every tile on the route. The wander is
        // abandoned if any tile carries either ground effect.
        foreach (Position2D validPosition in wanderPath.GetPositions())
        {
            Tile tileAtPosition = _gridFunctions.GetTilePublic(validPosition);
            if (tileAtPosition.AppliedEffects != null)
            {
                if (tileAtPosition.AppliedEffects.Find(x => x.id == "Fiery ground" || x.id == "Molten ground") != null)
                {
                    return null;
                }
            }
        }

        // A movement to the chosen path's destination, built without a skill.
        return _actionBuilder.ReturnAction(casterEntity, remainingAP, casterEntity.Position, wanderPath.GetDestination());
    }
    #endregion

    /****************************************************************
     * Constructor
     * */
    public AIDecisionManager(TurnBasedEncounterManager tbeManager, ActionBuilder actionBuilder, GridFunctions gridFunctions, EntityMovementManager movementManager, PatientStabilityManager patientStabilityManager, GameState gameState)
    {
        // Every collaborator is required. The methods above use them without null checks.
        _tbeManager = tbeManager;
        _actionBuilder = actionBuilder;
        _gridFunctions = gridFunctions;
        _movementManager = movementManager;
        _patientStabilityManager = patientStabilityManager;
        _gameState = gameState;

        // Starts empty. Entries appear as DetermineNextAIAction first sees each entity.
        _currentTurnStates = new Dictionary<EntityID, AITurnState>();
    }
}

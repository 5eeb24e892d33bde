/*
 * Drives the player-controlled actor's turn and turns cursor and key input into actions. StartTurn
 * runs a coroutine that resets per-turn counters and applies start-of-turn status upkeep. That
 * coroutine then ends the turn at once (disabled or no AP), moves an enthralled actor
 * automatically, or opens input. While the turn is open, Update rebuilds a candidate action from
 * the cursor raycast and the selected skill whenever something changed; ApplyConfirmInput
 * validates and casts it, and the cast's completion callback either ends the turn or reopens
 * input. GameFlowManager input locks are taken and released around these steps, UI feedback goes
 * to one callback observer, and game events go to a list of observers.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Mitevel.TurnBasedEncounter;
using Mitevel.Transposition;
using System.Collections.Generic;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Collections;
using System;
using Mitevel.Localization;
using Mitevel.Debugging;
using Mitevel.Tiles;
using OdinSerializer;
using Mitevel.Patterns;
using Action = Mitevel.Transposition.Action;

/// <summary>
/// Handles the logic for the player's turn. Also receives input requests from the player.
/// </summary>
public class PlayerEntityController : EntityController, ICallbackSubject, IObserver, ISubject
{
    /// <summary>
    /// The single receiver for events sent by CallbackNotify. Attaching another replaces it, and
    /// while none is attached, events and their completion callbacks go nowhere.
    /// </summary>
    ICallbackObserver callbackObserver;

    /// <summary>
    /// A list of integers of which the indices are the index of the inputted skill modifier and the value is the index of the skill.
    /// </summary>
    List<int> modifierToSkillIndex;

    /// <summary>
    /// Supplies the hovered tile and entity. Update copies its position into raycastedTile every
    /// frame, before the lock check, so the cached tile stays current even while input is closed.
    /// </summary>
    TranspositionCursorRaycaster cursorRaycaster;

    Position2D raycastedTile;

    /// <summary>
    /// The position of the tile the player has raycasted and requested a movement action on. This is to force the player to double click bypass single click penalties.
    /// </summary>
    public Position2D RaycastedMovementTile { get; private set; } = Position2D.invalid;

    DeathManager deathManager;
    RoomReinforcementManager reinforcementManager;
    GameState gameState;
    
    GameDataDatabase gameDataDb;
    
    GridManager gridManager;
    
    GridFunctions gridFunctions;

    CombatLog combatLog;
    EffectInterpreter effectInterpreter;

    public int CurrentSkillModifier { get => skillModifier;}

    /// <summary>
    /// Holds a skill index already mapped through modifierToSkillIndex, not the raw key modifier;
    /// -1 means no skill is selected and the cursor builds movement or interaction actions.
    /// </summary>
    int skillModifier;
    /// <summary>
    /// Dirty flags read by HasActionBeenUpdated; if any is set, the next unlocked Update rebuilds
    /// testedAction. BuildAction clears the first two, and Update clears forceUpdateAction and
    /// requiresRaycastUpdate.
    /// </summary>
    bool hasSkillModifierChanged;
    bool hasActionBeenTaken;
    /// <summary>
    /// True from a cast until its completion check or the turn's end; while set, Update, skill
    /// changes and confirms do nothing.
    /// </summary>
    bool isWaiting;
    bool requiresRaycastUpdate;
    bool forceUpdateAction;
    /// <summary>
    /// Out of combat the setter ignores the value and forces false. In either branch, when the
    /// 'Awakened skills are magnified' attribute is positive, a +1 or -1 magnify effect is applied
    /// to the actor itself. Out of combat that is always the -1 effect.
    /// </summary>
    public bool UseSkillAwakening
    {
        get => useSkillAwakening;
        set
        {
            if (tbeManager.IsOutOfCombat)
            {
                useSkillAwakening = false;
                CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_SKILL_AWAKENING, false, null);

                if ((entity.TryGetAttribute("Awakened skills are magnified")?.CurrentValue ?? 0) > 0)
                {
                    effectInterpreter.InterpretEffect(magnifyAwakeningSkillRemovalEffect, entity, entity);
                }
            }
            else
            {
                useSkillAwakening = value;
                CallbackNotify(AudioVisualEventOrchestrator.TOGGLE_SKILL_AWAKENING, value, null);

                if ((entity.TryGetAttribute("Awakened skills are magnified")?.CurrentValue ?? 0) > 0)
                {
                    // Turning the mode on applies the +1 effect and turning it off applies the -1
                    // effect, so an on/off pair applies a matching pair of effects.
                    effectInterpreter.InterpretEffect(useSkillAwakening ? magnifyAwakeningSkillEffect : magnifyAwakeningSkillRemovalEffect, entity, entity);
                }
            }

            // Makes the next unlocked Update rebuild the preview with or without the awakened
            // skill.
            forceUpdateAction = true;
        }
    }
    bool useSkillAwakening;

    /// <summary>
    /// Entity hovered at the last rebuild; hovering a different entity on the same tile is still
    /// enough to trigger a rebuild.
    /// </summary>
    EntityID previousFrameRaycastedEntityId;

    /// <summary>
    /// To make sure we don't release the lock until after the player has committed to an action
    /// </summary>
    int lockLevelId;
    
    /// <summary>
    /// The skill index used by default left click behavior (auto-attack) during combat and entity inspection
    /// </summary>
    int autoAttackInputId;

    /// <summary>
    /// Read once in the constructor, and 0 when GetSkill returns null. The punch branch in
    /// BuildAction needs autoAttackInputId other than -1 and remainingAp of at least this cost.
    /// </summary>
    int autoAttackApCost;

    /// <summary>
    /// A boolean that is set when our modifier is set to auto-attack, so that we can reset it when we are not hovering an entity we can auto-attack
    /// </summary>
    bool autoAttackInputWasAutoSet;

    /// <summary>
    /// Details-mode state at the last rebuild. Toggling details mode forces a rebuild, and while it
    /// was on, an auto-set auto-attack is dropped.
    /// </summary>
    bool wasLastRaycastDetailsMode;

    /// <summary>
    /// The player never queues a delayed action, so this is always null.
    /// </summary>
    public override SkillAction PendingDelayedAction => null;
    
    /// <summary>
    /// Both effects are fetched once in the constructor and applied only by the UseSkillAwakening
    /// setter.
    /// </summary>
    Effect magnifyAwakeningSkillEffect;
    Effect magnifyAwakeningSkillRemovalEffect;
    /// <summary>
    /// Only starts the routine on the shared coroutine runner; the turn set-up finishes later,
    /// across frames.
    /// </summary>
    public override void StartTurn() => CoroutineManager.Instance.CallCoroutine(StartTurnRoutine());
    
    /// <summary>
    /// Every exit path of this routine releases startTurnLockId. The early exits release it right
    /// after EndTurn or after the enthrall cast request, and the normal path releases it before
    /// input reopens.
    /// </summary>
    IEnumerator StartTurnRoutine()
    {
        WLog.Log("Player entity start turn at time " + Time.time, WLog.LogLevel.fundamental);

        // A soft lock keeps input closed while upkeep and feedback run, because Update only acts
        // when the lock level is UNLOCKED.
        int startTurnLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        isInTurn = true;
        
        // Releases the lock EndTurn took on the previous turn; -1 means no such lock is held.
        if (lockLevelId >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(lockLevelId);
            lockLevelId = -1;
        }

        // Rolls last turn's damage entries into one per-turn total. For example, entries 30 and 45
        // add 75 to averageDamageDealtEachTurn, and a turn with no entries adds nothing before the
        // list is cleared.
        if (gameState.transpositionData != null)
        {
            if (gameState.transpositionData.damageDealtThisTurn.Count > 0)
            {
                gameState.transpositionData.averageDamageDealtEachTurn.Add(gameState.transpositionData.damageDealtThisTurn.SafeIntSum());
            }

            gameState.transpositionData.damageDealtThisTurn.Clear();
        }
        
        entity.StatusComponent.InstantsSpentThisTurn = 0;

        // Both AP counters are reseeded from the actor's attributes, so any instants already used
        // this turn count as spent.
        ApSpentThisTurn = (int)entity.GetAttribute("Used instants").CurrentValue;
        remainingAp = (int)entity.GetAttribute("Available instants").CurrentValue;

        OppressTicksThisTurn = 0;
        

        // The Hematophage effect is applied only when the attribute is above zero and the effect
        // isn't already active. A missing attribute compares as false, so it is skipped.
        if (entity.TryGetAttribute("Hematophage % of max hp")?.CurrentValue > 0 && !entity.StatusComponent.ActiveLastingEffects.ContainsKey("Hematophage"))
        {
            Effect hematophageEffect = gameDataDb.GetEffectInstance("Hematophage");
            effectInterpreter.InterpretEffect(hematophageEffect, entity, entity);
        }

        // Removes every Limitless stack. The count is captured in i before the loop, so removals
        // can't shorten it: 3 stacks give exactly three RemoveLimitlessStack calls.
        if (entity.StatusComponent.LimitlessValue > 0)
        {
            for (int i = entity.StatusComponent.LimitlessValue, j = 0; j < i; j++)
            {
                entity.StatusComponent.RemoveLimitlessStack();
            }
        }
        TranspositionPatientState.Instance.OnEirisStartTurn();

        if (!tbeManager.IsOutOfCombat)
        {
            combatLog.AddLine(LocUtility.Instance.GetLocStringText("combatLog_newTurn").Replace("{turnCount}", $"{tbeManager.CurrentTurnSinceRoomStarted + 1}"));
        }

        // Read before DecreaseTurn ticks statuses, so an enthrall value of 10 or more at turn
        // start drives this turn even if the tick lowers it.
        bool enthralled = entity.StatusComponent.EnthrallValue >= 10;
        bool isFeedbackDone = false;

        if (!tbeManager.IsOutOfCombat)
        {
            // Starts the holy ground emanation only if it isn't already running, so it isn't
            // restarted each turn.
            if ((entity.TryGetAttribute("Allies emanate holy ground")?.CurrentValue ?? 0) > 0 && !entity.StatusComponent.EmanatedEffects.Contains("Emanate holy ground"))
            {
                entity.StatusComponent.StartEmanation("Emanate_HolyGround_1_perma");
            }

            if (entity.StatusComponent.UnbendingDisciplineValue)
            {
                // One Overcharge stack per full 5000 of missing Discipline on the accessor's
                // player entity. For example, max 20000 and current 8000 give floor(12000/5000) =
                // 2. Only the shortfall is added: with 1 stack already, one more is added, and
                // stacks are never removed here.
                int newOverchargeValue = Mathf.FloorToInt((PlayerEntityAccessor.Instance.GetPlayerEntity().GetAttribute("Discipline").MaxValue - PlayerEntityAccessor.Instance.GetPlayerEntity().GetAttribute("Discipline").CurrentValue) / 5000.0f);

                if (entity.StatusComponent.OverchargeValue < newOverchargeValue)
                {
                    newOverchargeValue -= entity.StatusComponent.OverchargeValue;

                    for (int i = 0; i < newOverchargeValue; i++)
                    {
                        entity.StatusComponent.AddOverchargeStack();
                    }
                }
            }

            // The routine only continues once the attached observer invokes this callback, which
            // sets isFeedbackDone; CallbackNotify itself never calls it.
            CallbackNotify(AudioVisualEventOrchestrator.LASTING_EFFECT_FEEDBACK, entity, () => isFeedbackDone = true);
            yield return new WaitUntil(() => isFeedbackDone);
        }

        

        // A fully disabled actor first gets one status tick. If it is still disabled, it burns AP
        // (all remaining AP for stun or slumber, 2 for dormant, none otherwise), plays the stunned
        // feedback and ends the turn.
        if (entity.IsFullyDisabled())
        {
            DecreaseTurn(true);
            if (entity.IsFullyDisabled())
            {
                if (entity.StatusComponent.StunValue || entity.StatusComponent.SlumberValue > 0)
                {
                    UseAp(remainingAp);
                }
                else if (entity.StatusComponent.DormantValue)
                {
                    UseAp(2);
                }
                isFeedbackDone = false;
                CallbackNotify(AudioVisualEventOrchestrator.STUNNED_END_TURN, entity, () => isFeedbackDone = true);
                yield return new WaitUntil(() => isFeedbackDone);
                EndTurn();
                GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
                yield break;
            }
        }

        // Daze is read before the tick, so a dazed turn start still adds the one-second pause
        // below even if this tick removes the daze.
        bool didAct = entity.StatusComponent.DazeValue > 0;
        // If the tick in the disabled check above cleared the disable, statuses tick again here,
        // so that turn gets two ticks.
        DecreaseTurn(true);

        // In combat, a turn that starts with no available instants pauses one second and then
        // ends.
        if (!tbeManager.IsOutOfCombat && entity.GetAttribute("Available instants").CurrentValue <= 0)
        {
            yield return new WaitForSeconds(1.0f);
            EndTurn();
            GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
            yield break;
        }

        if (didAct)
        {
            yield return new WaitForSeconds(1.0f);
        }
        if (enthralled)
        {
            // Candidates are team-1 enemies with Silent Choir for which ReturnBestPathToRanges,
            // with range 1 to 1, returns a valid path from the actor.
            List<TranspositionActor> meleeTargets = tbeManager.GetEnemyActors().Where(x => x.Team == 1 && x.StatusComponent.SilentChoirValue > 0).ToList();
            meleeTargets = meleeTargets.Where(x => gridFunctions.ReturnBestPathToRanges(entity.Position, x.Position, 1, 1, false, false).IsValid()).ToList();

            // With no reachable candidate, the enthralled turn costs 4 AP and ends after the
            // stunned feedback.
            if (meleeTargets.NullOrEmpty())
            {
                UseAp(4);
                isFeedbackDone = false;
                CallbackNotify(AudioVisualEventOrchestrator.STUNNED_END_TURN, entity, () => isFeedbackDone = true);
                yield return new WaitUntil(() => isFeedbackDone);
                EndTurn();
                GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
                yield break;
            }
            else
            {
                TranspositionActor target = meleeTargets.GetRandom();

                Position2D chosenTile = Position2D.invalid;
                // Searches radii 1 to 4 around the random target and takes a random reachable tile
                // from the first radius that has one. For example, if radius 1 has no reachable
                // tile but radius 2 does, a tile at radius 2 is used.
                for (int i = 1; i < 5; i++)
                {
                    List<Position2D> possibleTiles = gridFunctions.ReturnTilesInRange(target.Position, i, false, i, false, false, false, true, false, true, false, false, false).Where(x => gridFunctions.IsThereAPath(entity.Position, x)).ToList();
                    
                    if (!possibleTiles.NullOrEmpty())
                    {
                        chosenTile = possibleTiles.GetRandom();
                        break;
                    }
                }

                // No reachable tile within radius 4 costs 2 AP and ends the turn.
                if (chosenTile == Position2D.invalid)
                {
                    UseAp(2);
                    isFeedbackDone = false;
                    CallbackNotify(AudioVisualEventOrchestrator.STUNNED_END_TURN, entity, () => isFeedbackDone = true);
                    yield return new WaitUntil(() => isFeedbackDone);
                    EndTurn();
                    GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
                    yield break;
                }

                // Storing the chosen tile makes RequestActionCast treat this move as the second
                // click on that tile, so it is cast right away even with double-click-to-move on.
                RaycastedMovementTile = chosenTile;
                // The move gets the full remaining AP as budget. Passing true makes its completion
                // call ForceEndTurn, so an enthralled turn consists of this one move.
                Action enthrallAction = actionBuilder.ReturnAction(entity, remainingAp, entity.Position, chosenTile);
                RequestActionCast(enthrallAction, true);
                GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
                yield break;
            }
        }
        else
        {
            // Releases the start lock only on the normal path; the early exits above release it
            // themselves.
            GameFlowManager.Instance.ReleaseLockLevel(startTurnLockId);
        }

        isWaiting = false;
        if (!entity.IsDead)
        {
            // With -1, ApplySkillChangeInput leaves skillModifier at -1 either way, and it still
            // raises PLAYER_SKILL_INPUT and hasSkillModifierChanged, so the first unlocked Update
            // builds a fresh action.
            ApplySkillChangeInput(-1);
        }

        // At Aware attention the player detection on the grid is cleared; at any other level it is
        // recomputed.
        if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware)
        {
            gridManager.ClearPlayerDetection();
        }
        else
        {
            gridManager.UpdatePlayerDetection();
        }
    }

    public void ReleaseRaycastedMovementTile()
    {
        RaycastedMovementTile = Position2D.invalid;
    }

    /// <summary>
    /// Rebuilds only when input is unlocked, the turn is open, no cast is pending and
    /// HasActionBeenUpdated reports a change. Each rebuild sends the entity, tile and action
    /// raycast events in that order.
    /// </summary>
    public override void Update() {
        
        raycastedTile = cursorRaycaster.RaycastedPosition;

        if (GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED || !isInTurn || isWaiting)
        {
            return;
        }
                
        if (HasActionBeenUpdated())
        {
            // Recorded before BuildAction, so its details-mode test sees the state as of this
            // frame.
            wasLastRaycastDetailsMode = DetailsModeSingleton.Instance.DetailsOn;
            forceUpdateAction = false;
            
            if (requiresRaycastUpdate)
            {
                requiresRaycastUpdate = false;
            }

            testedAction = BuildAction();
            // Stored after BuildAction, so only a later change of hovered entity triggers the next
            // rebuild.
            previousFrameRaycastedEntityId = cursorRaycaster.RaycastedEntityId;

            CallbackNotify(AudioVisualEventOrchestrator.ENTITY_RAYCAST, cursorRaycaster.RaycastedEntityId, null);
            CallbackNotify(AudioVisualEventOrchestrator.TILE_RAYCAST, cursorRaycaster.RaycastedPosition, null);
            CallbackNotify(AudioVisualEventOrchestrator.PLAYER_ACTION_RAYCAST, testedAction, null);
        }
    }

    /// <summary>
    /// Input method to request change in currently targeted skill.
    /// </summary>
    public void ApplySkillChangeInput(int modifier, bool autoSet = false)
    {
        // Refused outside the turn or while a cast resolves. Out of combat only -1, the clearing
        // value, is accepted.
        if (!isInTurn || isWaiting)
        {
            WLog.Log("Can't change skill input. isInTurn = " + isInTurn + "; isWaiting = " + isWaiting + "; modifier = " + modifier, WLog.LogLevel.verbose);
            return;
        }

        if (tbeManager.IsOutOfCombat && modifier != -1) 
        {
            WLog.Log("Skill modifier when out of combat", WLog.LogLevel.verbose);
            return;
        }

        // The movement preview is released before validation, so even rejected inputs clear it.
        CallbackNotify(AudioVisualEventOrchestrator.RELEASE_MOVEMENT_PREVIEW, null, null);

        // Valid modifiers are -1 and 0 to Count-1; anything else returns silently after the
        // preview release.
        if (modifier < -1 || modifier >= modifierToSkillIndex.Count)
        {
            return;
        }

        int skillIndex = modifier;
        if (modifier != -1)
        {
            skillIndex = modifierToSkillIndex[modifier];

            // Uncastable skills are rejected. Feedback is sent only for key presses, because
            // BuildAction's auto-set calls pass autoSet to probe silently.
            if (entity.IsCurrentSkillCastable(skillIndex, gameState.transpositionData?.IsSimulatorLimitless() ?? false) != Skill.SkillAvailability.available)
            {
                if (!autoSet)
                {
                    CallbackNotify(AudioVisualEventOrchestrator.INVALID_PLAYER_SKILL_INPUT, skillIndex, null);
                }
                return;
            }
        }

        // Any accepted change clears the auto-set mark; BuildAction sets it again right after its
        // own auto-set call.
        autoAttackInputWasAutoSet = false;

        // Selecting the already selected skill toggles it off. For example, pressing the key that
        // maps to skill 2 twice leaves skillModifier at -1.
        if (skillModifier == skillIndex)
        {
            skillModifier = -1;
        }
        else
        {
            skillModifier = skillIndex;
        }

        CallbackNotify(AudioVisualEventOrchestrator.PLAYER_SKILL_INPUT, skillModifier, null);
        hasSkillModifierChanged = true;
    }

    /// <summary>
    /// Returns an empty string for any index outside 0 to SkillCount-1.
    /// </summary>
    public string GetSkillIdByIndex(int index)
    {
        if (index < 0 || index >= entity.SkillCount)
        {
            return "";
        }
        else
        {
            return entity.GetSkill(index).Id;
        }
    }

    /// <summary>
    /// Ignored until the first rebuild after a cast has run (requiresRaycastUpdate). With no
    /// candidate, confirming raises entity inspection with a null subject. Movement confirmations
    /// send their own event before validation.
    /// </summary>
    public void ApplyConfirmInput()
    {
        if (!isInTurn || isWaiting || requiresRaycastUpdate)
        {
            return;
        }

        if (testedAction == null)
        {
            CallbackNotify(AudioVisualEventOrchestrator.INSPECT_ENTITY, null, null);
            return;
        }

        if (testedAction != null && testedAction.GetType() == typeof(MovementAction))
        {
            CallbackNotify(AudioVisualEventOrchestrator.PLAYER_CONFIRM_MOVEMENT_ACTION, null, null);
        }

        ProcessAction(testedAction);
    }
    
    /// <summary>
    /// Candidate from the last rebuild; null when nothing should be shown. VerifyRemainingAP reads
    /// it to count skill uses, and EndTurnRoutine clears it.
    /// </summary>
    private Action testedAction;
    
    /// <summary>
    /// Only VALID actions are cast. A skill action with an invalid target, or any of the listed
    /// failures, gets INVALID_ACTION feedback. Other action types with an invalid target, invalid
    /// paths and invalid tiles return silently, as do validities that aren't listed.
    /// </summary>
    private void ProcessAction(Action action)
    {
        switch (action.Validity)
        {
            case ActionValidity.INVALID_TARGET:
                if (action.GetType() == typeof(SkillAction))
                {
                    CallbackNotify(AudioVisualEventOrchestrator.INVALID_ACTION, action, null);
                    return;
                }
                else
                {
                    break;
                }

            case ActionValidity.OUT_OF_RANGE:
            case ActionValidity.INSUFFICIENT_AP:
            case ActionValidity.ROOTED:
            case ActionValidity.IN_COOLDOWN:
            case ActionValidity.LOCKED:
            case ActionValidity.LOS:
            case ActionValidity.GROUNDED:
            case ActionValidity.INSUFFICIENT_HP:
            case ActionValidity.TOO_UNSTABLE:
            case ActionValidity.TOO_MANY_IMPULSES:
            case ActionValidity.INSUFFICIENT_AWARENESS:
            {
                CallbackNotify(AudioVisualEventOrchestrator.INVALID_ACTION, action, null);
                return;
            }

            case ActionValidity.VALID:
            {
                RequestActionCast(action);
                return;
            }

            case ActionValidity.INVALID_PATH: {
                return;
            }
            case ActionValidity.INVALID_TILE:
            {
                return;
            }
        }
    }

    void RequestActionCast(Action action, bool callbackEndsTurn = false)
    {
        // With double-click-to-move on, the first confirm stores the target tile and sends a
        // precast preview, then returns. Only a second confirm on the same stored tile goes on to
        // cast, and confirming a different tile replaces the stored one.
        if (action.GetType() == typeof(MovementAction) && gameState.settingsState.doubleClickToMove)
        {
            MovementAction mvmtAction = (MovementAction)action;
            if (RaycastedMovementTile != Position2D.invalid && mvmtAction.TargetPosition == RaycastedMovementTile)
            {
                RaycastedMovementTile = Position2D.invalid;
                CallbackNotify(AudioVisualEventOrchestrator.PLAYER_CAST_MOVE, action, null);
            }
            else
            {
                RaycastedMovementTile = mvmtAction.TargetPosition;
                CallbackNotify(AudioVisualEventOrchestrator.PLAYER_PRECAST_MOVE, action, null);

                // Actual move moved to InputManager
                return;
            }
        }

        // An interaction drops any pending first click on a movement tile.
        if (action.GetType() == typeof(InteractionAction))
        {
            CancelRaycastedMove();
        }

        // Kill counters are zeroed so they reflect only this action.
        deathManager.EntitiesKilledByLastSkill = 0;
        deathManager.EntitiesKilledByLastSkillPositions.Clear();

        Notify("Player cast action", action);

        
        // Cooldown reduction to apply after the cast; it stays 0 unless the skill rule below
        // applies.
        int freeApUsed = 0;
        // No ap cost in sim mode
        if (!tbeManager.IsOutOfCombat && action.GetType() != typeof(MovementAction))
        {
            int apCost = action.APCost;

            if (action.GetType() == typeof(SkillAction))
            {
                SkillAction sa = (SkillAction)action;
                // Applies only when the skill has the attribute and exactly 8 AP remain before
                // paying. For example, an attribute value of 2 later lowers the cooldown by 2.
                if (sa.Skill.HasAttribute("Restore cd if max ap") && remainingAp == 8)
                {
                    freeApUsed = sa.Skill.SkillApplicationAttributes.GetSkillAttribute("Restore cd if max ap");
                }
            }

            // AP is paid before awareness. Movement actions and out-of-combat actions skip both
            // charges.
            UseAp(apCost);

            // The charge is skipped while the use count is 0 and 'First awareness skill is free'
            // is positive. Otherwise, if awareness is short and 'Darkness instead of awareness' is
            // positive, Darkness is applied instead of spending. The use count increments for
            // every action with a cost.
            if (action.AwarenessCost > 0)
            {
                if (entity.StatusComponent.AwarenessSkillUseCount > 0 || (entity.TryGetAttribute("First awareness skill is free")?.CurrentValue ?? 0) <= 0)
                {
                    if (entity.Awareness < action.AwarenessCost && entity.TryGetAttribute("Darkness instead of awareness")?.CurrentValue > 0)
                    {
                        Effect darknessEffect = gameDataDb.GetEffectInstance("Darkness");
                        effectInterpreter.InterpretEffect(darknessEffect, entity, entity);
                    }
                    else
                    {
                        entity.SpendAwareness(action.AwarenessCost);
                        if (gameState.transpositionData != null)
                        {
                            gameState.transpositionData.awarenessSpent += action.AwarenessCost;
                        }
                    }
                }
                action.Caster.StatusComponent.IncrementAwarenessSkillUse();
            }
        }

        // Closes input until VerifyRemainingApRoutine or the end of the turn reopens it;
        // hasActionBeenTaken forces a rebuild afterwards.
        isWaiting = true;
        hasActionBeenTaken = true;

        // Out of combat with a skill selected, nothing is executed: input reopens and the
        // selection is cleared.
        if (tbeManager.IsOutOfCombat && skillModifier != -1)
        {
            isWaiting = false;
            ApplySkillChangeInput(-1);
            return;
        }

        // An awakened cast also puts the base skill at the same slot on cooldown.
        if (action.GetType() == typeof(SkillAction) && useSkillAwakening)
        {
            ApplyCooldownToBaseSkill((SkillAction)action, entity.GetSkill(skillModifier));
        }

        // Saved before clearing, so the refund below can still reach the base skill of an awakened
        // cast.
        int castSkillModifier = skillModifier;
        skillModifier = -1;

        // Out of combat the AP argument is -1. The enthrall move ends the turn on completion;
        // every other cast goes through VerifyRemainingAP.
        if (callbackEndsTurn)
        {
            actionInterpreter.ExecuteAction(action, tbeManager.IsOutOfCombat ? -1 : action.APCost, ForceEndTurn);
        }
        else
        {
            actionInterpreter.ExecuteAction(action, tbeManager.IsOutOfCombat ? -1 : action.APCost, VerifyRemainingAP);
        }

        // The refund is applied after ExecuteAction returns, and awakened casts give the base
        // skill the same reduction.
        if (freeApUsed != 0 && action.GetType() == typeof(SkillAction))
        {
            ((SkillAction)action).Skill.DecreaseCooldownBy(freeApUsed);

            if (useSkillAwakening)
            {
                entity.GetSkill(castSkillModifier)?.DecreaseCooldownBy(freeApUsed);
            }
        }
    }

    /// <summary>
    /// Sets the base skill's cooldown unless Swiftness is on and the action has a dash, teleport or
    /// swap. For a controlled caster, it also resets other skills in the cast skill's positive
    /// shared cooldown group. For the player's caster, it counts one more use this turn.
    /// </summary>
    void ApplyCooldownToBaseSkill(SkillAction action, Skill baseSkill)
    {
        if (baseSkill == null)
        {
            return;
        }

        if (!action.Caster.StatusComponent.SwiftnessValue || (action.Caster.StatusComponent.SwiftnessValue && !action.HasDash && !action.HasTeleport && !action.HasSwap))
        {
            baseSkill.SetCooldown();
        }

        if (action.Skill.SharedCooldownGroup > 0 && action.Caster.IsControlled)
        {
            SkillAction featureAction = action;
            // The group comes from the cast skill, and only skills with a different Id are reset.
            List<Skill> adjustedCooldownSkills = ((TranspositionActor)featureAction.Caster).GetSkills().Where(x => x.Id != featureAction.Skill.Id && x.SharedCooldownGroup == featureAction.Skill.SharedCooldownGroup).ToList();
            if (adjustedCooldownSkills != null)
            {
                for (int i = 0; i < adjustedCooldownSkills.Count; i++)
                {
                    adjustedCooldownSkills[i].SetCooldown();
                }
            }
        }

        if (action.Caster.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
        {
            action.Skill.IncreaseNumberOfUsesThisTurnBy(1);
        }
    }

    /// <summary>
    /// Asks the interpreter to simulate at the action's own AP cost; this method calls neither
    /// UseAp nor anything that changes controller state.
    /// </summary>
    public SkillSimulationResult RequestSkillActionPreview(SkillAction action)
    {
        return actionInterpreter.SimulateAction(action, action.APCost);
    }

    public SkillSimulationResult RequestMovementActionPreview(MovementAction action)
    {
        return actionInterpreter.SimulateAction(action, action.APCost);
    }

    /// <summary>
    /// Builds the candidate for the current hover and selection after clearing two dirty flags. It
    /// may change the selection itself (auto-setting or dropping auto-attack) and returns null when
    /// no action should be shown.
    /// </summary>
    Action BuildAction()
    {
        // Reset this bool so we don't recalculate unnecessarily
        hasSkillModifierChanged = false;
        hasActionBeenTaken = false;

        TranspositionEntity raycastedEntity = null;

        // Only real ids are resolved; otherwise raycastedEntity stays null and the tile alone
        // decides the action.
        if (cursorRaycaster.RaycastedEntityId != null && cursorRaycaster.RaycastedEntityId.IsReal())
        {
            raycastedEntity = tbeManager.GetEntity(cursorRaycaster.RaycastedEntityId);
        }

        if (skillModifier == -1)
        {
            // If raycasted an unhidden entity that has an interaction on it, we don't care for raycasted tile anymore.
            if (raycastedEntity != null)
            {
                // By operator precedence this reads as (has an interaction not yet at its trigger
                // limit) or team 0. Team 0 returns null, so hovering the player's own actor shows
                // nothing.
                if (raycastedEntity.Interaction.HasInteraction && !raycastedEntity.Interaction.HasReachedTriggerLimit || raycastedEntity.Team == 0)
                {
                    if (raycastedEntity.Team == 0)
                    {
                        return null; // So we don't display interaction action indicator on ourselves
                    }

                    return actionBuilder.ReturnAction(entity, raycastedTile, remainingAp);
                }
            }

            // If left-click punch is on, we auto-attack any hovered entity. During exploration though, we still want to trigger shift inspection on these entities.
            if (gameState.settingsState.leftClickBehavior == SettingsState.LeftClickBehavior.Punch && raycastedEntity != null
                && !DetailsModeSingleton.Instance.DetailsOn && !raycastedEntity.StatusComponent.InvisibleValue && autoAttackInputId != -1 && remainingAp >= autoAttackApCost)
            {
                // Punch mode: hovering a visible entity outside details mode, with enough AP,
                // silently selects auto-attack and marks it as auto-set so it can be dropped when
                // the cursor leaves.
                ApplySkillChangeInput(autoAttackInputId, true); 
                autoAttackInputWasAutoSet = true;
                
                // When out of combat, we just want to set auto attack as modifier, since we don't want to damage interest points and they are not interactable.
                if (!tbeManager.IsOutOfCombat)
                {
                    // In combat the auto-attack is built at once; out of combat execution falls
                    // through to return null.
                    return actionBuilder.ReturnAction(entity, remainingAp, entity.Position, raycastedTile, entity.GetSkill(skillModifier));
                }
            }
            else // Sim mode instant movement when no modifier key is pressed. Also interest point interaction.
            {
                // With no skill selected, this builds a movement or interest-point action. Out of
                // combat the budget is -1; in combat Overcharge extends it, so 3 AP and 2 stacks
                // give a budget of 5.
                return actionBuilder.ReturnAction(entity, tbeManager.IsOutOfCombat ? -1 : remainingAp + entity.StatusComponent.OverchargeValue, entity.Position, raycastedTile, null);
            }
        }
        else
        {
            // Here we make sure that if we are auto-attacking, we only use this modifier when it is right under the mouse.
            // Otherwise, if an action can be performed, we want mousing over the entity to be equivalent to casting on where you were without the modifier key.
            if (raycastedEntity == null || raycastedEntity.StatusComponent.InvisibleValue || raycastedEntity.Interaction.HasInteraction || raycastedEntity.Team == 0 || wasLastRaycastDetailsMode)
            {
                // An auto-set auto-attack is dropped when the hovered entity is gone, invisible,
                // interactive or on team 0, or when details mode was on; the action is then
                // rebuilt with no skill. The recursion ends because BuildAction runs only inside
                // the turn with no cast pending, so the clear sets skillModifier to -1.
                if (autoAttackInputWasAutoSet && skillModifier == autoAttackInputId)
                {
                    ApplySkillChangeInput(-1);
                    return BuildAction();
                }
            }

            // Again, same as above, we don't want to build actions outside of combat
            if (!tbeManager.IsOutOfCombat)
            {
                // Awakened mode uses the same slot index into the awakened skill list.
                Skill sk = UseSkillAwakening ? gameState.characterState.awakenedSkillsInTransposition[skillModifier] : entity.GetSkill(skillModifier);
                return actionBuilder.ReturnAction(entity, remainingAp + entity.StatusComponent.OverchargeValue, entity.Position, raycastedTile, sk);
            }
            else
            {
                // Out of combat any selected skill is cleared and null is returned.
                ApplySkillChangeInput(-1);
            }
        }

        return null;
    }

    /// <summary>
    /// True when any dirty flag is set, or when the cursor position, hovered entity or details mode
    /// changed since the last rebuild.
    /// </summary>
    bool HasActionBeenUpdated()
    {
        return forceUpdateAction || hasSkillModifierChanged || cursorRaycaster.HasPositionChanged || hasActionBeenTaken || requiresRaycastUpdate || previousFrameRaycastedEntityId != cursorRaycaster.RaycastedEntityId || wasLastRaycastDetailsMode != DetailsModeSingleton.Instance.DetailsOn;
    }

    /// <summary>
    /// Overcharge pays first, then remaining AP: cost 3 with 2 stacks removes both stacks and 1 AP,
    /// while cost 1 with 2 stacks removes one stack and no AP. With 'Has limitless' positive, each
    /// point paid adds a Limitless stack. In limitless modes nothing is deducted, but the spent
    /// counter, Oppress ticks and turn totals still update.
    /// </summary>
    public override void UseAp(int value)
    {
        ApSpentThisTurn += value;
        if (!DebugParameters.Instance.LimitlessMode && !(gameState.transpositionData?.IsSimulatorLimitless() ?? false))
        {
            int remainingCost = value;
            if (entity.StatusComponent.OverchargeValue > 0)
            {
                remainingCost = value - entity.StatusComponent.OverchargeValue;

                for (int i = Mathf.Min(value, entity.StatusComponent.OverchargeValue), j = 0; j < i; j++)
                {
                    if ((entity.TryGetAttribute("Has limitless")?.CurrentValue ?? 0) > 0)
                    {
                        entity.StatusComponent.AddLimitlessStack();
                    }

                    entity.StatusComponent.RemoveOverchargeStack();
                }
            }

            if (remainingCost > 0)
            {
                remainingAp -= remainingCost;

                for (int k = 0; k < remainingCost; k++)
                {
                    if ((entity.TryGetAttribute("Has limitless")?.CurrentValue ?? 0) > 0)
                    {
                        entity.StatusComponent.AddLimitlessStack();
                    }
                }

                entity.UpdateAP(TranspositionActor.APUpdateType.USE, remainingCost);
            }
        }

        if (!entity.StatusComponent.OppressTargets.NullOrEmpty())
        {
            // Targets are copied first, so ticks that change OppressTargets don't alter the
            // collection being iterated.
            List<EntityID> listCopy = new List<EntityID>();

            foreach (EntityID eid in entity.StatusComponent.OppressTargets)
            {
                listCopy.Add(eid);
            }

            // Each AP point ticks Oppress once on every living, real target, so a 2 AP cost with
            // two targets gives four ticks.
            for (int i = 0; i < value; i++)
            {
                OppressTicksThisTurn++;
                
                foreach (EntityID eid in listCopy)
                {
                    TranspositionEntity target = tbeManager.GetEntity(eid);
                    if (eid.IsReal() && target != null && !target.IsDead)
                    {
                        target.StatusComponent.TickOppress(null);
                    }
                }
            }
        }
        
        tbeManager.AddToTurnAp(value);

        TranspositionPatientState.Instance.OnEirisUseAp(ApSpentThisTurn);
    }

    /// <summary>
    /// Completion callback for normal casts. It counts a skill use when testedAction is a skill
    /// action, then starts the delayed check.
    /// </summary>
    void VerifyRemainingAP()
    {
        Notify("Player casted action", null);

        if (testedAction != null && testedAction.GetType() == typeof(SkillAction) && gameState.transpositionData != null)
        {
            gameState.transpositionData.skillUsedSinceRoomStart++;
        }

        CoroutineManager.Instance.CallCoroutine(VerifyRemainingApRoutine());
    }

    IEnumerator VerifyRemainingApRoutine()
    {
        // Check again if remaining ap is zero in 0.3s. This allows instant skills to immediately grant ap and allow the player to use it.
        yield return new WaitForSeconds(0.3f);

        // If the current entity is still being killed by the skill used, we wait in this routine
        yield return new WaitUntil(() => !deathManager.IsEntityDying);

        // In combat the turn ends when AP is 0 (unless the setting turns off automatic ending) or
        // the actor is fully disabled. Otherwise input reopens with no skill selected and a forced
        // rebuild.
        if (!tbeManager.IsOutOfCombat && ((remainingAp == 0 && !gameState.settingsState.dontEndTurnAutomatically) || entity.IsFullyDisabled()))
        {
            EndTurn();
        }
        else
        {
            isWaiting = false;
            requiresRaycastUpdate = true;
            skillModifier = -1;
        }
    }

    /// <summary>
    /// Resyncs remainingAp with the attribute and records a drop as spent AP. For example, holding
    /// 5 with 3 available adds 2 to ApSpentThisTurn; a gain adds nothing.
    /// </summary>
    public override void UpdateRemainingAP()
    {
        int freeAp = (int)entity.GetAttribute("Available instants").CurrentValue;

        int hideStat = remainingAp - freeAp;
        if (hideStat > 0)
        {
            ApSpentThisTurn += hideStat;   
        }
        
        remainingAp = freeAp;
    }

    /// <summary>
    /// We do this so that the popup can confirm end turn as well
    /// </summary>
    public void EndTurnInput()
    {
        if (tbeManager.IsOutOfCombat)
        {
            return;
        }

        UIManager uiManager = UIManager.Instance;

        // The turn ends if AP was already spent or the popup is already open. On a turn with
        // nothing spent, the first press only opens the popup.
        if (uiManager.GetEndTurnConfirmationPopup().IsActive() || (ApSpentThisTurn > 0))
        {
            EndTurnConfirmation();
        }
        else
        {
            uiManager.GetEndTurnConfirmationPopup().SetActive(true);
        }
    }

    public void EndTurnConfirmation()
    {
        if (tbeManager.IsOutOfCombat)
        {
            return;
        }

        // Ending without spending charges 1 AP through UseAp, which also ticks Oppress and adds to
        // the turn total.
        if (ApSpentThisTurn == 0)
        {
            UseAp(1);
        }

        EndTurn();
    }

    /// <summary>
    /// Ignored outside the turn or while paused. It hard-locks input for 0.5 s, releases the lock,
    /// and then ends the turn.
    /// </summary>
    public override void ForceEndTurn()
    {
        if (!isInTurn || tbeManager.IsPaused)
        {
            return;
        }

        int l = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        CoroutineManager.Instance.CallCoroutine(ForceEndTurnRoutine(l));
    }

    IEnumerator ForceEndTurnRoutine(int inputLockId)
    {
        yield return new WaitForSeconds(0.5f);
        GameFlowManager.Instance.ReleaseLockLevel(inputLockId);
        EndTurn();
    }

    /// <summary>
    /// Clears awakened mode first, so its setter applies the magnify removal, then returns if a
    /// lock is already held, so repeated calls start only one EndTurnRoutine. The soft lock taken
    /// here stays held into the next turn; StartTurnRoutine releases it, or EndTurnRoutine does
    /// when out of combat.
    /// </summary>
    protected override void EndTurn() {

        WLog.Log("ENDING TURN FOR EIRIS at time " + Time.time, WLog.LogLevel.fundamental);

        if (UseSkillAwakening)
        {
            UseSkillAwakening = false;
        }
        if (lockLevelId != -1)
        {
            return;
        }
        WLog.Log("Ending turn 2", WLog.LogLevel.fundamental);
        lockLevelId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        CoroutineManager.Instance.CallCoroutine(EndTurnRoutine());
    }

    IEnumerator EndTurnRoutine()
    {
        WLog.Log("Ending turn 3", WLog.LogLevel.fundamental);
        WLog.Log("Initial player end turn routine request at time " + Time.time, WLog.LogLevel.verbose);
        // If the turn is already closed, the routine stops here and the lock from EndTurn stays
        // held until the next StartTurnRoutine releases it.
        if (!isInTurn)
        {
            yield break;
        }
        WLog.Log("Ending turn 4", WLog.LogLevel.fundamental);

        // Cleared before the waits, so Update and the input methods stop at once.
        isInTurn = false;

        // If we are in the middle of the death coroutine, wait until it finishes
        yield return new WaitUntil(() => !deathManager.IsEntityBeingDestroyed);

        // Make sure EIRIS' turn doesnt end when these AI heavy mechanics are in play.
        yield return new WaitUntil(() => !reinforcementManager.IsSpawningReinforcements);

        WLog.Log("Ending turn 5", WLog.LogLevel.fundamental);
        WLog.Log("Actual player end turn routine at time " + Time.time, WLog.LogLevel.verbose);

        // Out of combat the turn never passes: input reopens, the lock is released and isInTurn is
        // set back to true.
        if (tbeManager.IsOutOfCombat)
        {
            isWaiting = false;

            if (lockLevelId >= 0)
            {
                GameFlowManager.Instance.ReleaseLockLevel(lockLevelId);
                lockLevelId = -1;
            }
            isInTurn = true;
            yield break;
        }
        TranspositionPatientState.Instance.OnEirisEndTurn();

        // End-of-turn status tick, passing false for isTurnStart.
        DecreaseTurn(false);

        // The next turn starts with no candidate until Update rebuilds one.
        testedAction = null;

        tbeManager.ProceedToNextController();
    }

    /// <summary>
    /// In combat only, ticks status durations down by one and resets per-turn skill use counts;
    /// isTurnStart is passed through to the status component.
    /// </summary>
    void DecreaseTurn(bool isTurnStart)
    {
        if (!tbeManager.IsOutOfCombat)
        {
            entity.StatusComponent.DecreaseTurnsBy(1, isTurnStart);
            entity.ResetNumberOfSkillUsesPerTurn();
        }
    }

    /// <summary>
    /// Dummy method for interface usage
    /// </summary>
    public override bool TryInterrupt(EffectInterruptType interruptType, SkillSimulationResult simulation = null)
    {
        return false;
    }

    public override Action GetPendingAction()
    {
        return null;
    }

    /// <summary>
    /// Drops the stored first click and sends the cancel event; ReleaseRaycastedMovementTile clears
    /// the tile without any event.
    /// </summary>
    public void CancelRaycastedMove()
    {
        RaycastedMovementTile = Position2D.invalid;
        CallbackNotify(AudioVisualEventOrchestrator.PLAYER_CANCEL_MOVE, null, null);
    }

    /// <summary>
    /// True only when auto-attack was selected by hovering, not by a key press.
    /// </summary>
    public bool IsSkillModifierAutoSetAutoAttack()
    {
        return skillModifier == autoAttackInputId && autoAttackInputWasAutoSet;
    }

    /// <summary>
    /// Stores the services, fetches the magnify effects and caches the auto-attack slot and cost.
    /// Empty equipped slots map to -1 and the others to a running index, so slots [a, '', b] give
    /// [0, -1, 1]. Without an initialized game state, indices 0 to 10 map to themselves.
    /// </summary>
    public PlayerEntityController(TranspositionCursorRaycaster cursorRaycaster, TurnBasedEncounterManager tbeManager, 
        ActionBuilder actionBuilder, IActionInterpreter actionInterpreter, TranspositionActor entity, DeathManager deathManager, 
        RoomReinforcementManager reinforcementManager, GameState gameState, GameDataDatabase gameDataDb, 
        GridManager gridManager, CombatLog combatLog, GridFunctions gridFunctions, EffectInterpreter effectInterpreter)
    {
        this.cursorRaycaster = cursorRaycaster;
        this.tbeManager = tbeManager;
        this.actionInterpreter = actionInterpreter;
        this.actionBuilder = actionBuilder;
        this.entity = entity;
        this.deathManager = deathManager;
        this.reinforcementManager = reinforcementManager;
        this.gameState = gameState;
        this.gameDataDb = gameDataDb;
        this.gridManager = gridManager;
        this.combatLog = combatLog;
        this.gridFunctions = gridFunctions;
        this.effectInterpreter = effectInterpreter;

        magnifyAwakeningSkillEffect = gameDataDb.GetEffectInstance("Magnify 1");
        magnifyAwakeningSkillRemovalEffect = gameDataDb.GetEffectInstance("Magnify -1");
        
        skillModifier = -1;
        autoAttackInputId = entity.GetSkillIndex("Auto-attack");
        Skill autoAttack = entity.GetSkill(autoAttackInputId);
        autoAttackApCost = autoAttack?.InstantCost ?? 0;

        modifierToSkillIndex = new List<int>();

        if (gameState.isInitialized)
        {
            int nonEmptySlotIndex = 0;
            for (int i = 0; i < gameState.characterState.skillInventory.equippedSkillItemIds.Count; i++)
            {
                if (string.IsNullOrEmpty(gameState.characterState.skillInventory.equippedSkillItemIds[i]))
                {
                    modifierToSkillIndex.Add(-1);
                }
                else
                {
                    modifierToSkillIndex.Add(nonEmptySlotIndex++);
                }
            }
        }
        else
        {
            for (int i = 0; i < 11; i++)
            {
                modifierToSkillIndex.Add(i);
            }
        }
    }

    /// <summary>
    /// Attaching replaces any earlier callback observer; Detach clears it whichever observer is
    /// passed.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }
    /// <summary>
    /// Passes a tag, a subject and an optional completion callback to the observer; only the
    /// observer ever invokes the callback.
    /// </summary>
    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }

    /// <summary>
    /// Any entity death forces a rebuild on the next unlocked Update.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        if (tag == "Entity died")
        {
            forceUpdateAction = true;
        }
    }

    /// <summary>
    /// Receivers for game events such as 'Player cast action'; the list is created on the first
    /// Attach.
    /// </summary>
    List<IObserver> observers;
    public void Attach(IObserver observer)
    {
        if (observers == null)
        {
            observers = new List<IObserver>();
        }
        observers.Add(observer);
    }
    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }
    /// <summary>
    /// Delivers each notification to the observers in the order they were attached.
    /// </summary>
    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
}

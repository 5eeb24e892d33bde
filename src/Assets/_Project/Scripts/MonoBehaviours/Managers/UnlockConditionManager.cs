/*
 * Tracks per-entity unlock conditions by reacting to string-tagged game events that arrive through
 * ReceiveNotification, and turns those events into progress, failure or unlocking for each pending
 * entity. UpdateUnlockableStates switches on the tag. Each branch either changes an entity's
 * currentX counter through the helpers that refresh the widget, or collects entities into local
 * failed and unlocked lists that are applied only after the switch ends. A few fields carry state
 * between events: the action and concealment snapshot taken when a cast starts, and whether the
 * player moved this turn. PopulateUnlockables supplies the tracked list; until it is set, the
 * update method returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets._Project.Scripts.MonoBehaviours.Managers.Widgets;
using Assets._Project.Scripts.Basics;
using Assets._Project.Scripts.MonoBehaviours.Managers.Audio;
using Assets._Project.Scripts.MonoBehaviours.TurnBasedEncounter;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = Mitevel.Transposition.Action;

namespace Assets._Project.Scripts.MonoBehaviours.Managers
{
    /// <summary>
    /// Observes game events as an IObserver and exposes a single-slot callback subject for one
    /// ICallbackObserver.
    /// </summary>
    public class UnlockConditionManager : IObserver, ICallbackSubject
    {
        /// <summary>
        /// Widget that mirrors every counter change, unlock and failure; it is set once by the
        /// constructor.
        /// </summary>
        public UnlockConditionManagerWidget Widget { get; private set; }

        private UIManager _uiManager;
        private AudioManager _audioManager;
        private TurnBasedEncounterManager _tbeManager;
        private GridFunctions _gridFunctions;
        private DeathManager _deathManager;
        private EntitySpawner _entitySpawner;
        private MapManager _mapManager;

        /// <summary>
        /// The list of entities whose conditions are still pending. It holds the same reference
        /// that was passed to PopulateUnlockables, so removals made here also change the caller's
        /// list and the widget's list if it keeps that reference.
        /// </summary>
        private List<TranspositionEntity> _unlockableEntities;

        private ICallbackObserver callbackObserver; // Observer that listens for callback notifications

        /// <summary>
        /// Set by "Eiris moved 1" and by skills with a movement effect. Cleared on "Player start
        /// turn" and "Room completed pre pulse", and read on "Player end turn" for moveEachTurn.
        /// </summary>
        private bool _movedThisTurn;
        private bool _concealedAction;
        private int _killedEntitiesBeforeAction;
        /// <summary>
        /// The Action captured on "Player cast action" and consumed, then cleared, on "Player
        /// casted action".
        /// </summary>
        private Action _castedAction;

        /// <summary>
        /// Must run before events can have any effect. The widget is populated from the same list
        /// instance that this class later removes entities from.
        /// </summary>
        public void PopulateUnlockables(List<TranspositionEntity> unlockableEntities)
        {
            _unlockableEntities = unlockableEntities;
            Widget.Populate(unlockableEntities);
        }

        /// <summary>
        /// Handles one event. Counter changes happen immediately, but failures and unlocks are
        /// gathered into local lists and applied at the end. Those lists are rebuilt on every call,
        /// so nothing carries over between events except currentX, the fields and the removals from
        /// the tracked list.
        /// </summary>
        private void UpdateUnlockableStates(string tag, object subject)
        {
            // Skips all work when there is nothing left to track, for example once every entity
            // has unlocked or failed.
            if (_unlockableEntities.NullOrEmpty())
                return;

            // Events raised during a room swap are ignored entirely, so they neither advance nor
            // fail any condition.
            if (_mapManager.IsSwappingRooms)
                return;

            // Collected here instead of calling FailEntityUnlock inside the loops.
            // FailEntityUnlock removes from _unlockableEntities, and removing from a List while a
            // foreach enumerates it throws.
            List<TranspositionEntity> failedUnlocks = new List<TranspositionEntity>();

            List<TranspositionEntity> unlockedesEntities = new List<TranspositionEntity>();

            switch (tag)
            {
                // Takes a snapshot at the start of a cast. The concealment state is read before
                // the action resolves, so a kill caused by this action counts as concealed even if
                // the action ends concealment. The subject must be an Action, or the cast throws.
                case "Player cast action":
                    _concealedAction = PlayerEntityAccessor.Instance.GetPlayerEntity().StatusComponent.ConcealedValue;
                    _killedEntitiesBeforeAction = _deathManager.EntitiesKilledThisTurn;
                    _castedAction = (Action)subject;
                    break;
                // Relies on "Player cast action" having arrived first. Otherwise _castedAction is
                // null, and action.APCost throws as soon as a tracked entity has one of the two AP
                // types below.
                case "Player casted action":
                    Action action = _castedAction;
                    
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPInSingleTurn:
                                // Accumulates AP across casts within a turn. For example, with x =
                                // 6, casts costing 3 and then 4 give currentX 3 and then 7, and 7
                                // ≥ 6 unlocks. The counter is reset on "Player end turn".
                                AddEntityUnlockCurrentX(entity, action.APCost);
                                if (entity.StatusComponent.UnlockCondition.currentX >=
                                    entity.StatusComponent.UnlockCondition.unlockConditionData.x && !unlockedesEntities.Contains(entity))
                                    unlockedesEntities.Add(entity);
                                break;
                        }
                    }

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPEachTurn:
                                // Only accumulates here, for display. Failure for this type is
                                // decided on "Player end turn" from the controller's
                                // ApSpentThisTurn, not from currentX.
                                AddEntityUnlockCurrentX(entity, action.APCost);
                                break;
                        }
                    }
                    
                    // Clears the captured action so that a later "Player casted action" cannot
                    // reuse it without a new "Player cast action".
                    _castedAction = null;
                    break;
                case "Step on tile effect":
                    // The subject must be a TranspositionEntity. The player is compared by
                    // reference with the accessor's player entity.
                    TranspositionEntity stepper = (TranspositionEntity)subject;

                    if (stepper == PlayerEntityAccessor.Instance.GetPlayerEntity())
                    {
                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                // Any tile-effect step by the player fails this condition at once.
                                case UnlockConditionData.UnlockConditionType.doNotStepOnTileEffect:
                                    if (!failedUnlocks.Contains(entity))
                                        failedUnlocks.Add(entity);
                                    break;
                            }
                        }
                    }
                    else if (stepper.Team == 1)
                    {
                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                // Counts enemy steps. With x = 3, the third step gives currentX 3
                                // and unlocks.
                                case UnlockConditionData.UnlockConditionType.haveEnemiesStepXTimesOnTileEffect:
                                    AddEntityUnlockCurrentX(entity, 1);
                                    if (entity.StatusComponent.UnlockCondition.currentX >=
                                        entity.StatusComponent.UnlockCondition.unlockConditionData.x
                                        && !unlockedesEntities.Contains(entity))
                                        unlockedesEntities.Add(entity);
                                    break;
                            }
                        }
                    }
                    break;
                case "Entity died":
                    TranspositionEntity dyer = (TranspositionEntity)subject;

                    // A death counts against doNotDamageDestructibles only when the dying entity
                    // is not controlled and has no memory bit in its Tags flags.
                    if (!dyer.IsControlled && (dyer.Tags & TranspositionEntity.EntityTags.memory) == 0)
                    {
                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                case UnlockConditionData.UnlockConditionType.doNotDamageDestructibles:
                                    if (!failedUnlocks.Contains(entity))
                                        failedUnlocks.Add(entity);
                                    break;
                            }
                        }
                    }

                    // Only controlled entities on team 1 count as enemy kills for the three kill
                    // conditions below.
                    if (dyer.IsControlled && dyer.Team == 1)
                    {
                        // Uses the concealment snapshot from the start of the cast, not the
                        // player's current state.
                        if (_concealedAction)
                        {
                            foreach (TranspositionEntity entity in _unlockableEntities)
                            {
                                switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                                {
                                    case UnlockConditionData.UnlockConditionType.killAnEnemyWhileConcealed:
                                        if (!unlockedesEntities.Contains(entity))
                                            unlockedesEntities.Add(entity);
                                        break;
                                }
                            }
                        }

                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                case UnlockConditionData.UnlockConditionType.killXEnemiesWithSingleSkill:
                                    // Compares DeathManager's count of kills by the last skill
                                    // against x. A single death can therefore satisfy it once that
                                    // count is already high enough.
                                    if (_deathManager.EntitiesKilledByLastSkill >=
                                        entity.StatusComponent.UnlockCondition.unlockConditionData.x && !unlockedesEntities.Contains(entity))
                                        unlockedesEntities.Add(entity);
                                    break;
                            }
                        }

                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                case UnlockConditionData.UnlockConditionType.killXEnemiesInSingleTurn:
                                    if (!unlockedesEntities.Contains(entity))
                                    {
                                        // Sets currentX to this turn's kill count instead of
                                        // incrementing it, so the widget shows the turn total. For
                                        // example, with x = 3, the third kill in one turn sets
                                        // currentX to 3 and unlocks.
                                        ResetEntityUnlockCurrentX(entity, _deathManager.EntitiesKilledThisTurn);
                                        if (_deathManager.EntitiesKilledThisTurn >=
                                            entity.StatusComponent.UnlockCondition.unlockConditionData.x)
                                            unlockedesEntities.Add(entity);
                                    }
                                    break;
                            }
                        }
                    }
                    break;
                case "Eiris disconnection":
                    // A disconnection fails clearRoomWithoutDying for every tracked entity of that
                    // type.
                    failedUnlocks.AddRange(_unlockableEntities.Where(e =>
                        e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.clearRoomWithoutDying));
                    break;
                // Any damage taken fails the zero-damage condition. The two loops below track
                // conditions that allow some damage.
                case "Eiris dmg taken":
                    failedUnlocks.AddRange(_unlockableEntities.Where(e =>
                        e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.clearRoomWithoutTakingDamage));

                    
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.clearRoomWithoutTakingDamageXTimes:
                                // Counts hits and fails only when the count goes past x, so x hits
                                // are tolerated. For example, with x = 2, the third hit makes
                                // currentX 3, and 3 > 2 fails.
                                AddEntityUnlockCurrentX(entity, 1);
                                if (entity.StatusComponent.UnlockCondition.unlockConditionData.x <
                                    entity.StatusComponent.UnlockCondition.currentX)
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.clearRoomWithoutTakingXPercentMaxHPDamage:
                                // The subject must be a boxed long, because it is unboxed to long
                                // before being narrowed to int. Unboxing any other numeric type
                                // throws.
                                AddEntityUnlockCurrentX(entity, (int)(long)subject);
                                // The threshold is x percent of the player's current maximum Hp,
                                // truncated toward zero. For example, with x = 25 and MaxValue 40,
                                // 0.25 × 40 = 10, so 10 accumulated damage fails.
                                int xDamageThreshold = (int)(long)(entity.StatusComponent.UnlockCondition.unlockConditionData.x / 100f * PlayerEntityAccessor.Instance.GetPlayerEntity().GetAttribute("Hp").MaxValue);
                                if (entity.StatusComponent.UnlockCondition.currentX >= xDamageThreshold)
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }

                    break;
                case "Eiris moved 1":
                    // Marks the turn as having movement for moveEachTurn, in addition to counting
                    // moves below.
                    _movedThisTurn = true;
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.clearRoomMovingLessThanX:
                                // Counts moves and fails once the count exceeds x. For example,
                                // with x = 5, the sixth move makes currentX 6, and 6 > 5 fails.
                                AddEntityUnlockCurrentX(entity, 1);
                                if (entity.StatusComponent.UnlockCondition.unlockConditionData.x <
                                    entity.StatusComponent.UnlockCondition.currentX)
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }
                    break;
                case "Preserved memory":
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.preserveXMemories:
                                AddEntityUnlockCurrentX(entity, 1);
                                // Unlocks when the count of preserved memories reaches x. If the
                                // room completes first, "Room completed pre pulse" fails the
                                // entity.
                                if (entity.StatusComponent.UnlockCondition.unlockConditionData.x <=
                                    entity.StatusComponent.UnlockCondition.currentX)
                                    unlockedesEntities.Add(entity);
                                break;
                        }
                    }
                    break;
                case "Player start turn":
                    // Resets the movement flag so that each player turn is judged on its own
                    // movement.
                    _movedThisTurn = false;
                    break;
                case "Player end turn":
                    // No move event and no movement skill since "Player start turn" fails
                    // moveEachTurn.
                    if (!_movedThisTurn)
                    {
                        foreach (TranspositionEntity entity in _unlockableEntities)
                        {
                            switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                            {
                                case UnlockConditionData.UnlockConditionType.moveEachTurn:
                                    if (!failedUnlocks.Contains(entity))
                                        failedUnlocks.Add(entity);
                                    break;
                            }
                        }
                    }

                    // Read once from the player's controller. The same value is used for both the
                    // minimum AP check and the maximum AP check.
                    int apSpent = PlayerEntityAccessor.Instance.GetPlayerEntity().Controller.ApSpentThisTurn;

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPEachTurn:
                                // Fails when the turn's AP spending falls below x. For example,
                                // with x = 4 and apSpent 3, the condition fails.
                                if (apSpent < entity.StatusComponent.UnlockCondition.unlockConditionData.x
                                    && !failedUnlocks.Contains(entity))
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }
                    
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.neverSpendMoreThanXAP:
                                // Fails when the turn's AP spending goes above x. Spending exactly
                                // x is allowed.
                                if (apSpent > entity.StatusComponent.UnlockCondition.unlockConditionData.x && 
                                    !failedUnlocks.Contains(entity))
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.useXSkillInOneTurn:
                                // useXSkillInOneTurn counts casts per turn, so the counter returns
                                // to 0 when the turn ends.
                                ResetEntityUnlockCurrentX(entity);
                                break;
                        }
                    }
                    
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPInSingleTurn:
                                // Clears the per-turn AP total, so the next turn has to reach x
                                // again from zero.
                                ResetEntityUnlockCurrentX(entity);
                                break;
                        }
                    }

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.endXTimesYourTurnOutOfLineOfSight:
                                // The flag starts from the player's InvisibleValue. Only when that
                                // is false does the code scan team-1 actors in turn order for a
                                // clear line of sight to the player, and it stops at the first
                                // actor that has one.
                                bool isInLOS = PlayerEntityAccessor.Instance.GetPlayerEntity().StatusComponent
                                    .InvisibleValue;
                                if (!isInLOS)
                                {
                                    foreach (TranspositionActor actor in _tbeManager.EntitiesInTurnOrder)
                                    {
                                        if (actor.Team != 1)
                                            continue;

                                        if (_gridFunctions.HasClearLineOfSight(actor.Position, PlayerEntityAccessor.Instance.GetPlayerEntity().Position, false, false, false, false))
                                        {
                                            isInLOS = true;
                                            break;
                                        }
                                    }
                                }

                                // Counts a turn end only when the flag is still false after the
                                // scan. Unlock happens once the count reaches x.
                                if (!isInLOS)
                                    AddEntityUnlockCurrentX(entity, 1);

                                if (entity.StatusComponent.UnlockCondition.currentX >=
                                    entity.StatusComponent.UnlockCondition.unlockConditionData.x
                                    && !unlockedesEntities.Contains(entity))
                                    unlockedesEntities.Add(entity);
                                break;
                        }
                    }
                    break;
                case "New turn":
                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.clearRoomInXTurns:
                                // Counts turns and fails once the count exceeds x. For example,
                                // with x = 4, the fifth "New turn" gives 5 > 4 and fails.
                                AddEntityUnlockCurrentX(entity, 1);
                                if (entity.StatusComponent.UnlockCondition.unlockConditionData.x <
                                    entity.StatusComponent.UnlockCondition.currentX)
                                    failedUnlocks.Add(entity);
                                break;
                        }
                    }

                    foreach (TranspositionEntity entity in _unlockableEntities)
                    {
                        switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                        {
                            case UnlockConditionData.UnlockConditionType.spendAtLeastXAPEachTurn:
                                // Because the switch sits inside the foreach, this continue moves
                                // on to the next entity and skips the reset. Entities collected as
                                // failed in this call keep their counter.
                                if (failedUnlocks.Contains(entity))
                                    continue;
                                // Starts the new turn's AP total for spendAtLeastXAPEachTurn at 0.
                                ResetEntityUnlockCurrentX(entity);
                                break;
                        }
                    }
                    break;
                case "Room completed pre pulse":
                    // When the room completes, entities of these progress-type conditions that
                    // have not unlocked fail, because their goal was not reached within the room.
                    failedUnlocks.AddRange(_unlockableEntities.Where(e =>
                        e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.preserveXMemories
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.useXSkillInOneTurn
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.endXTimesYourTurnOutOfLineOfSight
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.spendAtLeastXAPInSingleTurn
                            || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.killXEnemiesWithSingleSkill
                            || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.killXEnemiesInSingleTurn
                            || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.haveEnemiesStepXTimesOnTileEffect
                            || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                            UnlockConditionData.UnlockConditionType.killAnEnemyWhileConcealed).Where(e => !e.StatusComponent.UnlockCondition.unlocked));
                    unlockedesEntities.AddRange(_unlockableEntities.Where(e =>
                        e.StatusComponent.UnlockCondition.unlockConditionData.type !=
                        UnlockConditionData.UnlockConditionType.preserveXMemories
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.doNotUseAwareness
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.doNotUseAutoAttacks
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.doNotUseHealOrShield
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.moveEachTurn
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.neverSpendMoreThanXAP
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.spendAtLeastXAPEachTurn
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.doNotDamageDestructibles
                        || e.StatusComponent.UnlockCondition.unlockConditionData.type ==
                        UnlockConditionData.UnlockConditionType.doNotStepOnTileEffect).
                        Where(e => !failedUnlocks.Contains(e)));
                    // Clears the movement flag at room completion, so the next room starts with no
                    // recorded move.
                    _movedThisTurn = false;
                    break;
                case "Player cast skill":
                    // A null subject is ignored. Otherwise the subject must be a SkillAction.
                    if (subject != null)
                    {
                        SkillAction skill = (SkillAction)subject;

                        // Auto-cast skills and on-death skills do not count as player casts for
                        // any condition in this branch.
                        if (!skill.AutoCast && !skill.OnDeath)
                        {
                            foreach (TranspositionEntity entity in _unlockableEntities)
                            {
                                if (unlockedesEntities.Contains(entity) || entity.StatusComponent.UnlockCondition.unlockConditionData.type ==
                                    UnlockConditionData.UnlockConditionType.useXSkillInOneTurn)
                                {
                                    // For useXSkillInOneTurn, each manual cast adds one, and the
                                    // entity unlocks when the count reaches x. Since the counter
                                    // resets on "Player end turn", the x casts have to fall within
                                    // a single turn.
                                    AddEntityUnlockCurrentX(entity, 1);
                                    if (entity.StatusComponent.UnlockCondition.unlockConditionData.x <=
                                        entity.StatusComponent.UnlockCondition.currentX)
                                        unlockedesEntities.Add(entity);
                                }
                            }

                            if (skill.Effects != null)
                            {
                                foreach (Effect effect in skill.Effects)
                                {
                                    // Any movement effect in the skill counts as moving for this
                                    // turn. The OR keeps the flag true once it has been set.
                                    _movedThisTurn = _movedThisTurn || effect.IsMovementEffect();
                                }
                            }

                            // Any skill with a positive awareness cost fails doNotUseAwareness.
                            if (skill.AwarenessCost > 0)
                            {
                                foreach (TranspositionEntity entity in _unlockableEntities)
                                {
                                    switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                                    {
                                        case UnlockConditionData.UnlockConditionType.doNotUseAwareness:
                                            if (!failedUnlocks.Contains(entity))
                                                failedUnlocks.Add(entity);
                                            break;
                                    }
                                }
                            }

                            // A skill with either a heal effect or a shield effect fails
                            // doNotUseHealOrShield.
                            if (skill.Skill.HasHealEffect() || skill.Skill.HasShieldEffect())
                            {
                                foreach (TranspositionEntity entity in _unlockableEntities)
                                {
                                    switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                                    {
                                        case UnlockConditionData.UnlockConditionType.doNotUseHealOrShield:
                                            if (!failedUnlocks.Contains(entity))
                                                failedUnlocks.Add(entity);
                                            break;
                                    }
                                }
                            }

                            // Auto-attacks are recognised by an exact match on the skill's Id
                            // string. A skill with any other Id does not fail doNotUseAutoAttacks.
                            if (skill.Skill.Id == "Auto-attack")
                            {
                                foreach (TranspositionEntity entity in _unlockableEntities)
                                {
                                    switch (entity.StatusComponent.UnlockCondition.unlockConditionData.type)
                                    {
                                        case UnlockConditionData.UnlockConditionType.doNotUseAutoAttacks:
                                            if (!failedUnlocks.Contains(entity))
                                                failedUnlocks.Add(entity);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }

            // Failures are applied before unlocks. Both steps remove entities from
            // _unlockableEntities, which is safe here because no loop over that list is running.
            foreach (TranspositionEntity entity in failedUnlocks)
            {
                FailEntityUnlock(entity);
            }
            foreach (TranspositionEntity entity in unlockedesEntities)
            {
                UnlockEntity(entity);
            }
        }
        
        /// <summary>
        /// Every counter change goes through this helper or the reset helper, which keeps the
        /// widget display in step with currentX.
        /// </summary>
        private void AddEntityUnlockCurrentX(TranspositionEntity entity,int addedX)
        {
            entity.StatusComponent.UnlockCondition.currentX += addedX;
            Widget.UpdateEntity(entity);
        }

        /// <summary>
        /// The default of 0 starts a fresh count. The kill-per-turn condition passes the current
        /// total instead, so the widget shows it.
        /// </summary>
        private void ResetEntityUnlockCurrentX(TranspositionEntity entity, int resetValue = 0)
        {
            entity.StatusComponent.UnlockCondition.currentX = resetValue;
            Widget.UpdateEntity(entity);
        }

        /// <summary>
        /// The order of steps matters here. The entity is marked unlocked and dropped from tracking
        /// so that later events ignore it. It is then placed on the empty tile closest to the grid
        /// center before it is summoned, and the unlock sound is played.
        /// </summary>
        private void UnlockEntity(TranspositionEntity entity)
        {
            entity.StatusComponent.Unlock();
            _unlockableEntities.Remove(entity);
            Widget.UnlockEntity(entity);
            Position2D _pos = _gridFunctions.ReturnEmptyTileClosestToCenter();
            entity.SetPosition(_pos);
            _entitySpawner.SummonEntities(new List<TranspositionEntity> { entity }, 2, false, false);
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Chest unlocking");
        }

        /// <summary>
        /// Marks the condition as failed and stops tracking it. Unlike an unlock, nothing is
        /// spawned or moved; only the widget and the sound reflect the failure.
        /// </summary>
        private void FailEntityUnlock(TranspositionEntity entity)
        {
            entity.StatusComponent.UnlockCondition.hasFailed = true;
            _unlockableEntities.Remove(entity);
            Widget.FailEntity(entity);
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Chest locking");
        }
        /// <summary>
        /// IObserver entry point. Every notification, whatever its tag, is routed into the state
        /// update, and tags that match no case change nothing.
        /// </summary>
        public void ReceiveNotification(string tag, object subject)
        {
            UpdateUnlockableStates(tag, subject);
        }

        #region Observer stuff

        /// <summary>
        /// Only one observer is kept, so a second Attach replaces the first.
        /// </summary>
        public void Attach(ICallbackObserver observer)
        {
            this.callbackObserver = observer;
        }

        /// <summary>
        /// Clears the stored observer whatever argument is passed.
        /// </summary>
        public void Detach(ICallbackObserver observer)
        {
            this.callbackObserver = null;
        }

        /// <summary>
        /// Does nothing when no observer is attached. Otherwise it forwards the tag, subject and
        /// callback to the attached observer's Update.
        /// </summary>
        public void CallbackNotify(string tag, object subject, System.Action callback)
        {
            if (callbackObserver == null)
                return;

            callbackObserver.Update(tag, subject, callback);
        }

        #endregion

        /// <summary>
        /// Stores the collaborators and initializes the widget with the UI, encounter and map
        /// managers. The tracked list stays unset until PopulateUnlockables is called.
        /// </summary>
        public UnlockConditionManager(
            UIManager uiManager, 
            AudioManager audioManager,
            UnlockConditionManagerWidget widget, 
            TurnBasedEncounterManager tbeManager,
            MapManager mapManager,
            GridFunctions gridFunctions,
            DeathManager deathManager,
            EntitySpawner entitySpawner)
        {
            _uiManager = uiManager;
            _audioManager = audioManager;
            _tbeManager = tbeManager;
            _gridFunctions = gridFunctions;
            _deathManager = deathManager;
            _entitySpawner = entitySpawner;
            _mapManager = mapManager;
            Widget = widget;
            widget.Initialize(_uiManager, _tbeManager, mapManager);
        }
    }
}

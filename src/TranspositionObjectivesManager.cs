/*
 * Creates the main objective from the map's objective data and forwards string-tagged game
 * notifications to its hooks. It also runs objective completion and failure as coroutines.
 * Completion sets a flag and waits until the player is alive. It then locks input, pauses combat,
 * plays boss feedback and kills the remaining enemies. It may also show a closure menu that lets
 * play continue, and plays storytelling events before announcing victory. A single callback
 * observer receives feedback requests, and the coroutines wait on the callbacks that observer
 * invokes.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class TranspositionObjectivesManager : IObserver, ICallbackSubject
{
    /// <summary>
    /// Both delays are in seconds: the first follows each forced enemy kill after a boss objective,
    /// and the second follows the whole pass.
    /// </summary>
    private const float DELAY_BETWEEN_DEATHS = 0.6f;
    public const float DELAY_AFER_DEATHS = 0.8f;

    private DeathManager _deathManager;
    private UIManager _uiManager;
    private CameraMovementManager _cameraMovementManager;
    private PatientStabilityManager _stabilityManager;

    /// <summary>
    /// Holds the token returned by SetLockLevel. It is set to -1 on release, and a release is
    /// attempted only when it differs from -1.
    /// </summary>
    private int _inputLockLevel;

    public enum ObjectiveFailureMotive
    {
        MEMORY_LOSS,
        INSTABILITY,
        TIME
    }

    public GameState GameState { get; private set; }
    public MapManager MapManager { get; private set; }
    public bool IsTranspositionComplete { get; private set; } = false;
    public bool HasObjectiveFailed { get; private set; } = false;
    public TranspositionObjective MainObjective { get; private set; }
    public TurnBasedEncounterManager TbeManager { get; private set; }

    public void Initialize(DeathManager deathManager, TurnBasedEncounterManager tbeManager, GameState gameState, MapManager mapManager, UIManager uiManager, CameraMovementManager cameraMovementManager, PatientStabilityManager stabilityManager)
    {
        _deathManager = deathManager;
        TbeManager = tbeManager;
        GameState = gameState;
        MapManager = mapManager;
        _uiManager = uiManager;
        _cameraMovementManager = cameraMovementManager;
        _stabilityManager = stabilityManager;
    }

    public void SetMainObjective(MapObjective mapObjective, bool obfuscated)
    {
        // Objective types without a case here leave MainObjective as it was.
        switch (mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
                MainObjective = new BossKillObjective(mapObjective.bossId, mapObjective.objectiveDesc, obfuscated, this);
                break;
            case TranspositionObjective.ObjectiveType.KillEntities:
                MainObjective = new EntityKillObjective(mapObjective.targetEntities, mapObjective.objectiveDesc, obfuscated, this);
                break;
            case TranspositionObjective.ObjectiveType.ZeroInstability:
                // The map's memory total for any path becomes the starting pool of remaining
                // memories.
                MainObjective = new ZeroInstabilityObjective(mapObjective.objectiveDesc, mapObjective.totalMemoryCountForAnyPath, obfuscated, this);
                break;
            case TranspositionObjective.ObjectiveType.PreserveMemories:
                MainObjective = new PreserveMemoriesObjective(mapObjective.targetEntities, mapObjective.totalMemoryCountForAnyPath, mapObjective.objectiveDesc, obfuscated, this);
                break;
            case TranspositionObjective.ObjectiveType.ProtectMemories:
                MainObjective = new ProtectMemoriesObjective(mapObjective.targetEntities, mapObjective.objectiveDesc, obfuscated, this);
                break;
            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                MainObjective = new TransposeIntoSlumberObjective(mapObjective.bossId, mapObjective.objectiveDesc, obfuscated, this);
                break;
        }
    }

    public void UpdateMainObjectiveWidget()
    {
        // Null-conditional so widget refreshes are silently skipped when no UI or widget is
        // present.
        _uiManager?.ObjectivesWidget?.UpdateObjective();
    }

    /**
     * Fail the objective causing the tranposition to end.
     */
    public void FailObjective(ObjectiveFailureMotive motive)
    {
        if (HasObjectiveFailed)
            return;

        CoroutineManager.Instance.CallCoroutine(FailObjectiveRoutine(motive));
    }

    public IEnumerator FailObjectiveRoutine(ObjectiveFailureMotive motive)
    {
        // Failure is held back while the player is dead or resurrecting.
        yield return new WaitUntil(() => !PlayerEntityAccessor.Instance.GetPlayerEntity().IsDead && !PlayerEntityAccessor.Instance.isPlayerResurrecting);

        // The flag is checked again after the wait because several routines may have been waiting
        // at once.
        if (HasObjectiveFailed)
            yield break;

        TbeManager.SetPaused(true);
        // Set only after the wait, so several FailObjective calls made during the wait can each
        // start a routine; the check above lets only the first of them go on.
        HasObjectiveFailed = true;
        // The death panel is marked as an objective failure with its motive before the closure
        // menu shows it.
        _uiManager.deathPanel.IsObjectiveFailure = true;
        _uiManager.deathPanel.ObjectiveFailure = motive;
        _uiManager.objectiveClosureMenu.DisplayObjectiveFailure(motive);

        yield break;
    }

    /**
     * Completes the main objective if not yet completed.
     */
    public void DebugCompleteMainObjective()
    {
        // The debug path passes true so the routine skips the closure menu.
        if (IsTranspositionComplete)
            return;

        WLog.LogWarning("Debug function used: complete main objective", WLog.LogLevel.fundamental);
        CompleteMainObjective(true);
    }

    /**
     * Completes the main objective if not yet completed.
     */
    public void CompleteMainObjective(bool debugCompleted = false)
    {
        // In simulator mode completion loads the hub scene straight away and leaves
        // IsTranspositionComplete unchanged.
        if (GameState.transpositionData.simulator)
        {
            SceneLoader.Instance.LoadScene(SceneLoader.eScene.Hub);
            return;
        }

        if (IsTranspositionComplete)
            return;

        // Set before the coroutine starts so repeat calls return early; CancelObjectiveCompletion
        // and the continue-playing path clear it again.
        IsTranspositionComplete = true;

        CoroutineManager.Instance.CallCoroutine(CompleteMainObjectiveRoutine(debugCompleted));
    }

    public void CancelObjectiveCompletion()
    {
        IsTranspositionComplete = false;
    }

    private void ResumeCombat()
    {
        // Combat resumes out of the out-of-combat state only if some enemy actor is still alive;
        // the pause, the input lock and the camera control are restored in every case.
        if (TbeManager.IsOutOfCombat)
        {
            bool enemiesRemainAlive = TbeManager.GetEnemyActors().FirstOrDefault(x => !x.IsDead) != null;
            if (enemiesRemainAlive)
            {
                TbeManager.SetIsOutOfCombat(false);
            }
        }

        TbeManager.SetPaused(false);

        if (_inputLockLevel != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockLevel);
            _inputLockLevel = -1;
        }

        _cameraMovementManager.RecoverFreeControl();

    }

    private IEnumerator CompleteMainObjectiveRoutine(bool debugCompleted = false)
    {
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();
        // Completion waits until the player is alive and not resurrecting, and checks this again
        // after the boss feedback.
        yield return new WaitUntil(() => !player.IsDead && !PlayerEntityAccessor.Instance.isPlayerResurrecting);

        WLog.Log("Main objective complete");

        _inputLockLevel = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        TbeManager.SetPaused(true);

        bool isFeedbackDone = false;
        if (MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity)
        {
            // Pre-victory feedback plays only if the boss is still among the current room's
            // entities. The wait then ends only when the attached callback observer invokes the
            // callback.
            if (MapManager.GetCurrentRoom().GetEntities()?.Find(x => x.Id == MainObjective.GetTargetId()) != null)
            {
                CallbackNotify(AudioVisualEventOrchestrator.PRE_VICTORY, MainObjective, () => { isFeedbackDone = true; });
                yield return new WaitUntil(() => isFeedbackDone);
            }
        }

        yield return new WaitUntil(() => !player.IsDead && !PlayerEntityAccessor.Instance.isPlayerResurrecting);

        if (MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity && TbeManager.NumberOfActors > 1)
        {
            // Actors are copied first so the pass works over the actors present before any kill.
            // The actor at index 0 is left alone, and only actors off team 0 that are not
            // objectives are killed.
            var actors = new System.Collections.Generic.List<TranspositionActor>();
            for (int i = 0; i < TbeManager.NumberOfActors; i++)
            {
                actors.Add(TbeManager.GetActor(i));
            }

            for (int i = 1; i < actors.Count; i++)
            {
                var otherActor = actors[i];

                if (otherActor.Team != 0 && !otherActor.IsObjective)
                {
                    _deathManager.KillEntity(otherActor, false, 1);
                    yield return new WaitForSeconds(DELAY_BETWEEN_DEATHS);
                }

            }

            yield return new WaitForSeconds(DELAY_AFER_DEATHS);
        }

        // The closure menu appears only outside the debug path, when the map's corruption level is
        // 0 or below and the main objective was not already recorded complete.
        if (!debugCompleted && MapManager.GetMap().CorruptionLevel <= 0 && !GameState.transpositionData.isMainObjectiveComplete)
        {
            bool isBossTransposition = GameState.transpositionData?.patient?.IsUnique ?? false;
            // Moving on to the next floor is offered only outside the slumber objective type. For
            // a unique patient it also requires being outside the boss room and before the final
            // floor. The player must have concluded more than 2 transpositions, so exactly 2 gives
            // false.
            bool canTransposeToNextFloor = MainObjective.Type != TranspositionObjective.ObjectiveType.TransposeIntoSlumber &&
                                           (!isBossTransposition || (MapManager.GetCurrentRoom().RoomType != RoomType.BOSS && MapManager.CurrentFloor < MapManager.GetMap().FinalFloor)) &&
                                           GameState.progressionState.playerStateMetadata.concludedTranspositions > 2;
            bool isObjectiveClosureMenuClosed = false;
            _uiManager.objectiveClosureMenu.DisplayObjectiveCompletion(canTransposeToNextFloor, MainObjective.Type, () => { isObjectiveClosureMenuClosed = true; });
            yield return new WaitUntil(() => isObjectiveClosureMenuClosed);

            // If the main objective is recorded complete once the menu closes, play continues.
            // Extraction is disabled and the completion flag is cleared. Out of combat, unusable
            // exits are disabled and feedback plays, then combat resumes after 0.2 seconds.
            if (GameState.transpositionData.isMainObjectiveComplete)
            {
                _uiManager.ObjectivesWidget.EnableExtract(false);
                IsTranspositionComplete = false;
                if (TbeManager.IsOutOfCombat)
                {
                    MapManager.DisableUnusableExits(MapManager.GetCurrentRoom());
                    CallbackNotify(AudioVisualEventOrchestrator.COMPLETE_OBJECTIVE_OUT_OF_COMBAT, null, null);
                }
                yield return new WaitForSeconds(0.2f);
                ResumeCombat();
                yield break;
            }
        }

        if (!GameState.transpositionData.isMainObjectiveComplete)
        {
            // Room-completion feedback is closed only for a completed room whose RoomDepth is
            // above 0, and the routine waits for its callback.
            if (MapManager.GetCurrentRoom().IsRoomComplete && MapManager.GetCurrentRoom().RoomDepth > 0)
            {
                bool roomCompletionFeedbackDone = false;
                CallbackNotify(AudioVisualEventOrchestrator.ROOM_COMPLETION_UI_CLOSE, null, () => { roomCompletionFeedbackDone = true; });
                yield return new WaitUntil(() => roomCompletionFeedbackDone);
            }
        }

        if (GameState.isInitialized && GameState.transpositionData.patient != null && GameState.transpositionData.patient.InTranspoEvents != null)
        {
            bool isEventComplete = false;
            // Each afterBoss event whose dependency is null or already completed is triggered in
            // turn, and each must signal its callback before the next starts.
            foreach (var transpoEvent in GameState.transpositionData.patient.InTranspoEvents)
            {
                if (transpoEvent.dependencyEvent == null || GameState.progressionState.completedEventIds.Contains(transpoEvent.dependencyEvent))
                {
                    if (transpoEvent.eventCondition == InTranspoEvent.eCondition.afterBoss)
                    {
                        isEventComplete = false;
                        CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, transpoEvent.eventId, () => { isEventComplete = true; });
                        yield return new WaitUntil(() => isEventComplete);
                    }
                }
            }
        }

        // If CancelObjectiveCompletion cleared the flag during the waits above, combat resumes
        // instead of victory.
        if (!IsTranspositionComplete)
        {
            ResumeCombat();
            yield break;
        }

        // After victory, combat stays paused and only the input lock is released, one frame later.
        CallbackNotify(AudioVisualEventOrchestrator.VICTORY, MainObjective, null);
        yield return new WaitForEndOfFrame();


        if (_inputLockLevel != -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockLevel);
            _inputLockLevel = -1;
        }
    }

    public bool IsEntityObjective(TranspositionEntity entity)
    {
        if (MainObjective.Type != TranspositionObjective.ObjectiveType.KillEntities)
            return false;

        // Looks up the map data's target ids rather than the objective's own dictionary; any null
        // along the chain yields false.
        return GameState.transpositionData?.patient?.MapData?.mapObjective?.targetEntities?.ContainsKey(entity.Id) == true;
    }

    /* Observer methods */
    public void ReceiveNotification(string tag, object subject)
    {
        // Once the objective has failed, every notification is ignored.
        if (HasObjectiveFailed)
            return;

        if (tag == "Entity died")
        {
            // The flag is true only for the boss objective type while an entity with the boss id
            // is in the current room.
            MainObjective.OnEntityDeath((TranspositionEntity)subject, MainObjective.Type == TranspositionObjective.ObjectiveType.KillBossEntity && MapManager.GetCurrentRoom().GetEntities()?.Find(x => x.Id == MainObjective.GetTargetId()) != null);
            return;
        }
        if (tag == "Interacted with entity")
        {
            MainObjective.OnEntityInteraction((EntityInteractionComponent)subject);
            return;
        }
        if (tag == "Instability down" || tag == "Instability up")
        {
            // The subject must be a boxed int here and for memory spawns, since the unboxing cast
            // throws otherwise.
            MainObjective.OnInstabilityChange((int)subject);
            return;
        }
        if (tag == "Entered new room")
        {
            MainObjective.OnRoomEnter(MapManager.GetCurrentRoom(), MapManager.CurrentFloor, MapManager.GetMap().FinalFloor);
            return;
        }
        if (tag == "Exited room")
        {
            MainObjective.OnRoomExit((MapRoom)subject);
            return;
        }
        if (tag == "Memories spawn")
        {
            MainObjective.OnMemoriesSpawn((int)subject);
            return;
        }
    }

    /* CallbackSubject methods */
    private ICallbackObserver callbackObserver;
    public void Attach(ICallbackObserver observer)
    {
        // Only one callback observer is kept: Attach replaces any earlier one, and Detach clears
        // it whatever observer is passed.
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        // With no observer attached the callback is never invoked, so coroutines waiting on that
        // callback keep waiting.
        if (callbackObserver == null)
            return;
        callbackObserver.Update(tag, subject, callback);
    }

    /* Subject methods */
    private System.Collections.Generic.List<IObserver> observers;
    public void Attach(IObserver observer)
    {
        // The list is created only here, so Detach and Notify need at least one earlier Attach.
        if (observers == null)
            observers = new System.Collections.Generic.List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj)
    {
        foreach (IObserver observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
}

/*
 * Drives the end-of-objective screen with two companion panels, one for completion and one for
 * failure. Each Display method takes a hard input lock, switches on the matching panel and has it
 * animate in with localized text picked at random from the key tables built in Initialize. The
 * player's button then releases that lock and animates the panel out. Through PanelHideCallback it
 * hides the menu and runs the follow-up: the stored completion callback, or a DEATH notification
 * to the callback observer on failure. Initialize must run before either Display method, since it
 * gives the panels their services and fills the key tables.
 */
using Febucci.UI;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.ExtensionMethods;
using Mitevel.Collections;
using System.Collections.Generic;
using TMPro;

/// <summary>
/// In charge of managing flow when completing an objective. Deals with notifications from the <see cref="TranspositionObjectivesManager"/> class.
/// </summary>
public class ObjectiveClosureMenu : MonoBehaviour, ICallbackSubject, ISubject
{
    [Header("Dependencies")]
    [SerializeField] private GameObject _menuPanel;
    /// <summary>
    /// Only one of the two panels is active at a time; each Display and debug method switches one
    /// on and the other off.
    /// </summary>
    [SerializeField] private ObjectiveClosurePanel _completionPanel;
    [SerializeField] private ObjectiveClosurePanel _failurePanel;

    [Header("Debug")]
    [SerializeField] private bool _showButtons = false;

    [Header("Animation")]
    [SerializeField] private float _finalFailureStayDuration;
    /// <summary>
    /// Used only by DebugDisplayCompletion.
    /// </summary>
    [SerializeField] private float _finalCompletionStayDuration;

    private GameState _gameState;
    private AudioManager _audioManager;

    /// <summary>
    /// Maps each failure motive to a title key and candidate dialogue keys; a motive missing from
    /// the table makes DisplayObjectiveFailure throw KeyNotFoundException.
    /// </summary>
    private Dictionary<TranspositionObjectivesManager.ObjectiveFailureMotive, ObjectiveFailureEditorial> _failureEditorial;
    /// <summary>
    /// Keyed by objective type; any type without an entry makes DisplayObjectiveCompletion throw
    /// KeyNotFoundException.
    /// </summary>
    private Dictionary<TranspositionObjective.ObjectiveType, List<string>> _completionDialogueLines;
    private List<string> _completionCanContinueDialogueLines;
    private List<string> _completionCannotContinueDialogueLines;

    /// <summary>
    /// Id of the hard input lock taken by a Display method; -1 means none is held, and every
    /// release path resets it so the lock is released at most once.
    /// </summary>
    int _inputLockId = -1;

    /// <summary>
    /// Stored by DisplayObjectiveCompletion and invoked only after the panel has animated out, by
    /// either the success or the continue button.
    /// </summary>
    System.Action _objectiveCompletionCallback;

    /// <summary>
    /// Single slot: attaching replaces any previous callback observer.
    /// </summary>
    ICallbackObserver callbackObserver;
    List<IObserver> observers;

    /// <summary>
    /// Must run before any Display call, because it hands the post-process and audio managers to
    /// both panels and builds the key tables those calls read.
    /// </summary>
    public void Initialize(
        GameState gameState, 
        PostProcessManager postProcessManager,
        AudioManager audioManager)
    {
        _gameState = gameState;
        _audioManager = audioManager;
        _completionPanel.Initialize(postProcessManager, audioManager);
        _failurePanel.Initialize(postProcessManager, audioManager);

        // Table values are localization keys, resolved through LocUtility only when a screen is
        // shown.
        _failureEditorial = new()
        {
            {
                TranspositionObjectivesManager.ObjectiveFailureMotive.MEMORY_LOSS,
                new("objectiveFailureTitle_memoryLoss", new() { "objectiveFailureDialogue_memoryLoss_1" })
            },
            {
                TranspositionObjectivesManager.ObjectiveFailureMotive.INSTABILITY,
                new("objectiveFailureTitle_instability", new() { "objectiveFailureDialogue_instability_1" })
            }
        };

        _completionDialogueLines = new()
        {
            {
                TranspositionObjective.ObjectiveType.KillBossEntity,
                new() { "objectiveComplete_dialogue_boss_1" }
            },
            {
                TranspositionObjective.ObjectiveType.KillEntities,
                new() { "objectiveComplete_dialogue_killEntities_1" }
            },
            {
                TranspositionObjective.ObjectiveType.ZeroInstability,
                new() { "objectiveComplete_dialogue_instability_1" }
            },
            {
                TranspositionObjective.ObjectiveType.PreserveMemories,
                new() { "objectiveComplete_dialogue_memories_1" }
            },
            {
                TranspositionObjective.ObjectiveType.TransposeIntoSlumber,
                new() { "objectiveComplete_dialogue_slumber_1" }
            }
        };
        // Appended after the objective-type line, picked according to whether the player can keep
        // playing after completion.
        _completionCanContinueDialogueLines = new() { "objectiveComplete_dialogue_canStay_1", "objectiveComplete_dialogue_canStay_2" };
        _completionCannotContinueDialogueLines = new() { "objectiveComplete_dialogue_cannotStay_1", "objectiveComplete_dialogue_cannotStay_2" };
    }

    /// <summary>
    /// Manages everything that happens upon objective completion, from displaying the proper menu to screen transitions.
    /// It is called as a callback on a successful objective completion.
    /// </summary>
    public void DisplayObjectiveCompletion(bool canContinue, TranspositionObjective.ObjectiveType objectiveType, System.Action callback)
    {
        // The hard lock is held for the whole display and released by whichever button the player
        // presses.
        _inputLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        _failurePanel.gameObject.SetActive(false);
        _completionPanel.gameObject.SetActive(true);
        _menuPanel.SetActive(true);

        string titleText = LocUtility.Instance.GetLocStringText("lbl_ObjectiveComplete");
        // Example: a KillEntities objective with canContinue true yields the localized
        // killEntities line, a space, then one of the two canStay lines chosen at random.
        string dialogueText = LocUtility.Instance.GetLocStringText(_completionDialogueLines[objectiveType].GetRandom()) + " " +
            (canContinue ?
                LocUtility.Instance.GetLocStringText(_completionCanContinueDialogueLines.GetRandom()) :
                LocUtility.Instance.GetLocStringText(_completionCannotContinueDialogueLines.GetRandom()));

        _objectiveCompletionCallback = callback;

        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Transposition objective complete");

        // Buttons stay shown and the continue button is disabled when the player cannot continue;
        // because buttons are shown, the panel calls ObjectiveCompletionCallback as soon as they
        // fade in rather than after the stay duration.
        _completionPanel.AnimateIn(titleText, dialogueText, false, !canContinue, _finalFailureStayDuration, () => ObjectiveCompletionCallback(canContinue));
    }

    /// <summary>
    /// Manages everything that happens upon objective failure, from displaying the proper menu to screen transitions.
    /// It is called as a callback on an objective failure.
    /// </summary>
    public void DisplayObjectiveFailure(TranspositionObjectivesManager.ObjectiveFailureMotive failureMotive)
    {
        _inputLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        var editorial = _failureEditorial[failureMotive];

        _completionPanel.gameObject.SetActive(false);
        _failurePanel.gameObject.SetActive(true);
        _menuPanel.SetActive(true);

        string titleText = LocUtility.Instance.GetLocStringText(editorial.titleLocKey);
        string dialogueText = LocUtility.Instance.GetLocStringText(editorial.dialogueLocKeys.GetRandom());

        // The failure screen always disables the continue button and passes no callback, so the
        // flow only moves on when the end button is pressed.
        _failurePanel.AnimateIn(titleText, dialogueText, false, true, _finalFailureStayDuration, null);
    }

    /// <summary>
    /// Button callback.
    /// </summary>
    public void ButtonEndTranspositionFailure()
    {
        // The menu's lock is dropped here; AnimateOut then takes the panel's own hard lock for the
        // exit animation, so input stays locked until it ends.
        if (_inputLockId >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockId);
            _inputLockId = -1;
        }

        // The player entity is captured now and handed to the callback observer with the DEATH tag
        // once the panel has faded out and the menu is hidden.
        var player = PlayerEntityAccessor.Instance.GetPlayerEntity();
        _failurePanel.AnimateOut(() => PanelHideCallback(() => CallbackNotify(AudioVisualEventOrchestrator.DEATH, player, null)));
    }

    /// <summary>
    /// Button callback.
    /// </summary>
    public void ButtonEndTranspositionSuccess()
    {
        if (_inputLockId >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockId);
            _inputLockId = -1;
        }

        // The stored completion callback runs only after the exit animation and after the menu
        // panel is hidden.
        _completionPanel.AnimateOut(() => PanelHideCallback(() => _objectiveCompletionCallback?.Invoke()));
    }

    /// <summary>
    /// Button callback.
    /// </summary>
    public void ButtonContinueTransposition()
    {
        // Recorded on the shared game state before the exit animation starts.
        _gameState.transpositionData.isMainObjectiveComplete = true;

        if (_inputLockId >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockId);
            _inputLockId = -1;
        }

        _completionPanel.AnimateOut(() => PanelHideCallback(() => _objectiveCompletionCallback?.Invoke()));
        // Sent immediately, so observers hear of the choice before the panel finishes fading out
        // and before the completion callback runs.
        Notify("Chose to stay");
    }

    /// <summary>
    /// Helper function that deactivates the panel and calls the given callback function.
    /// </summary>
    private void PanelHideCallback(System.Action callback)
    {
        // Hides the whole menu before the follow-up runs; the release below does nothing when a
        // button handler has already released the lock.
        _menuPanel.SetActive(false);

        callback?.Invoke();

        if (_inputLockId >= 0)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_inputLockId);
            _inputLockId = -1;
        }
    }

    /// <summary>
    /// Method called when the objective is completed and the player has a chance to continue if that is still possible.
    /// </summary>
    private void ObjectiveCompletionCallback(bool canContinue)
    {
        // Runs when the completion panel's buttons become usable, and notifies only when staying
        // is possible.
        if (canContinue)
            Notify("Objective complete with stay");
    }

    #region DEBUG

    /// <summary>
    /// Shows the completion panel with empty texts and takes no menu lock; with _showButtons off
    /// the buttons are hidden, so a positive stay duration makes the panel wait and animate out on
    /// its own before hiding the menu, while zero hides the menu right after the panel animates in.
    /// </summary>
    public void DebugDisplayCompletion()
    {
        _failurePanel.gameObject.SetActive(false);
        _completionPanel.gameObject.SetActive(true);
        _menuPanel.SetActive(true);

        _completionPanel.AnimateIn("", "", !_showButtons, true, _finalCompletionStayDuration, () => PanelHideCallback(null));
    }
    public void DebugDisplayFailure()
    {
        _completionPanel.gameObject.SetActive(false);
        _failurePanel.gameObject.SetActive(true);
        _menuPanel.SetActive(true);

        _failurePanel.AnimateIn("", "", !_showButtons, true, _finalFailureStayDuration, () => PanelHideCallback(null));
    }

    #endregion

    #region Observers

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        // Clears the slot whatever observer is passed.
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        // Without an attached callback observer the notification is dropped.
        if (callbackObserver == null)
            return;
        callbackObserver.Update(tag, subject, callback);
    }

    public void Attach(IObserver observer)
    {
        // The list is created on first attach; Notify returns early until then.
        observers ??= new List<IObserver>();
        observers.Add(observer);
    }

    public void Detach(IObserver observer)
    {
        observers.Remove(observer);
    }

    public void Notify(string tag, object obj = null)
    {
        if (observers == null)
            return;

        foreach (var observer in observers)
            observer.ReceiveNotification(tag, obj);
    }

    #endregion
}

/// <summary>
/// Pairs a failure title key with dialogue keys, one of which is picked at random each time the
/// failure screen is shown.
/// </summary>
public class ObjectiveFailureEditorial
{
    public string titleLocKey;
    public List<string> dialogueLocKeys;

    public ObjectiveFailureEditorial(string titleLocKey, List<string> dialogueLocKeys)
    {
        this.titleLocKey = titleLocKey;
        this.dialogueLocKeys = dialogueLocKeys;
    }

    public ObjectiveFailureEditorial()
    {
        this.titleLocKey = "";
        this.dialogueLocKeys = new();
    }
}

/*
 * Drives the list of objective lines on the hub. Each child of the display parent becomes an
 * ObjectiveDisplay slot, and UpdateObjective picks a slot for each objective and chooses how to
 * show it. Updates pass through a queue so only one runs at a time. A completion holds the queue
 * until its slide-out tween finishes, while the other cases release it at once and start the next
 * queued objective in a nested call. ObjectiveDisplay wraps one slot's canvas group, text and
 * endgame-pause marker, reads its timings from the manager, and clears its displayed id when
 * hidden or completed so the slot can be reused.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mitevel.Patterns;

public class ObjectiveHubDisplay : MonoBehaviour
{
    [Header("Animation values")]
    public float objectiveUpdatePunchScaleDuration;
    public Vector3 objectiveUpdatePunchScale;

    public float objectiveCompleteFadeOutDuration;
    public float objectiveCompleteMoveOutDuration;

    public float objectiveAddFadeInDuration;
    /// <summary>
    /// Anchored x that a slot slides in from and out to; Display treats any x other than 0 as away
    /// from the resting place.
    /// </summary>
    public float objectiveHiddenXPos = 375f;
    
    [Header("Dependencies")]
    [SerializeField] private RectTransform _objectiveDisplayParent;
    [SerializeField] private ObjectiveNotification _objectiveNotification;
    [SerializeField] private MenuHeader _menuHeader;

    private AudioManager _audioManager;
    private GameState _gameState;

    private List<ObjectiveDisplay> _objectiveDisplays;

    /// <summary>
    /// Objectives that arrive while an update is in progress, handled first in, first out.
    /// </summary>
    private Queue<Objective> _objectivesToUpdate;
    private bool _objectiveUpdateInProgress;

    private Transform _baseParent;
    private int _baseSiblingIndex;

    private void Start()
    {
        _audioManager = FindObjectOfType<AudioManager>();
        _gameState = FindObjectOfType<GameState>();

        _objectiveDisplays = new List<ObjectiveDisplay>();
        // The number of children fixes the slot count: with three children, at most three
        // objectives show at once.
        for (int i = 0; i < _objectiveDisplayParent.childCount; i++)
        {
            _objectiveDisplays.Add(new ObjectiveDisplay(_objectiveDisplayParent.GetChild(i), this, _audioManager));
        }

        _objectivesToUpdate = new Queue<Objective>();

        // Stored so ResetParent can put the hub back where it started after Reparent.
        _baseParent = transform.parent;
        _baseSiblingIndex = transform.GetSiblingIndex();
    }

    private void UpdateNextObjective()
    {
        // The busy flag is cleared before dequeuing; otherwise UpdateObjective would just enqueue
        // the item again.
        _objectiveUpdateInProgress = false;

        if (_objectivesToUpdate.Count > 0)
        {
            UpdateObjective(_objectivesToUpdate.Dequeue());
        }
    }

    public void UpdateObjective(Objective objective)
    {
        if (_objectiveUpdateInProgress)
        {
            _objectivesToUpdate.Enqueue(objective);
            return;
        }

        _objectiveUpdateInProgress = true;

        var objectiveDisplay = GetAppropriateObjectiveDisplay(objective);

        // A completion shows the final text, then strikes it through and slides it out. Only this
        // branch waits for the tween callback before running the next queued update.
        if (objective.isComplete) {
            // Whether this progression unlock is completed decides if endgame objectives show
            // their pause marker.
            objectiveDisplay.Display(objective, _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"));
            objectiveDisplay.CompleteObjective(() => {
                UpdateNextObjective();
            });
            return;
        }
        else if (objective.isNew) {
            // Ignore the new objective notification while the player actually still is on the hub
            if (_menuHeader.DisplayedMenu != MenuHeader.eMenu.NONE) {
                _objectiveNotification.NewObjective(objective);
            }
            objectiveDisplay.AnimateDisplay(objective, _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"));
        }
        else if (objective.scheduledUpdate) {
            objectiveDisplay.Display(objective, _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"));
            // Scheduled updates redraw the text and add a scale punch.
            objectiveDisplay.AnimateUpdate();
        }
        else {
            // Any other update only refreshes the text, sliding the line back in if the slot had
            // moved away.
            objectiveDisplay.Display(objective, _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"));
        }

        // The synchronous cases release the queue here, so several queued items are handled one
        // after another through nested calls.
        UpdateNextObjective();
    }
    
    public void Reparent(Transform parent)
    {
        transform.SetParent(parent);
        // As the first sibling, the hub is drawn behind the new parent's other UI children.
        transform.SetAsFirstSibling();
    }

    public void ResetParent()
    {
        transform.SetParent(_baseParent);
        transform.SetSiblingIndex(_baseSiblingIndex);
    }

    private ObjectiveDisplay GetAppropriateObjectiveDisplay(Objective objective)
    {
        // First looks for the slot already showing this objective id, so repeated updates reuse
        // it. Otherwise it takes the first slot whose id is null (never used) or empty (cleared).
        // Returns null when neither exists.
        ObjectiveDisplay objectiveDisplay = _objectiveDisplays.Find(x => x.displayedObjective == objective.id);

        if (objectiveDisplay == null) {
            objectiveDisplay = _objectiveDisplays.Find(x => string.IsNullOrEmpty(x.displayedObjective));
        }

        return objectiveDisplay;
    }
}

public class ObjectiveDisplay {
    private ObjectiveHubDisplay _manager;

    private AudioManager _audioManager;

    private CanvasGroup _cg;
    private TextMeshProUGUI _textMesh;
    private RectTransform _rt;

    private GameObject _endgamePauseGo;

    public string displayedObjective;

    private void UpdateObjectiveText(Objective objective, bool endgamePaused) {
        var text = LocUtility.Instance.GetLocStringText(objective.data.description);

        // Fills the placeholders in the localized text; for example, "{currValue}/{maxValue}" with
        // currentX 2 and intTarget 5 gives "2/5".
        text = text.Replace("{currValue}", objective.currentX.ToString());
        text = text.Replace("{maxValue}", objective.data.intTarget.ToString());

        _textMesh.text = text;

        // The pause marker shows only on endgame objectives, and only while the pause unlock is
        // completed.
        _endgamePauseGo.SetActive(endgamePaused && objective.data.isEndgame);
    }

    public void AnimateUpdate() {
        // Punch with a vibrato of 10; DOTween returns the scale to its starting value when the
        // punch ends.
        _rt.DOPunchScale(_manager.objectiveUpdatePunchScale, _manager.objectiveUpdatePunchScaleDuration, 10);
    }

    public void AnimateDisplay(Objective objective, bool endgamePaused) {
        displayedObjective = objective.id;
        UpdateObjectiveText(objective, endgamePaused);

        // The slot starts transparent at the hidden x, so the fade and the slide to x 0 run
        // together.
        _cg.alpha = 0f;
        _rt.anchoredPosition = new Vector2(_manager.objectiveHiddenXPos, _rt.anchoredPosition.y);

        _cg.gameObject.SetActive(true);

        _cg.DOFade(1f, _manager.objectiveAddFadeInDuration);
        _rt.DOAnchorPos(new Vector2(0f, _rt.anchoredPosition.y), _manager.objectiveAddFadeInDuration);
        _rt.DOPunchScale(_manager.objectiveUpdatePunchScale, _manager.objectiveUpdatePunchScaleDuration, 10);

        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "New objective", 0f, 1f);
    }

    public void Display(Objective objective, bool endgamePaused) {
        displayedObjective = objective.id;
        UpdateObjectiveText(objective, endgamePaused);

        // A slot left at the hidden x by CompleteObjective slides and fades back in; one already
        // at x 0 is made opaque at once.
        if (_rt.anchoredPosition.x != 0f) {
            _cg.DOFade(1f, _manager.objectiveAddFadeInDuration);
            _rt.DOAnchorPos(new Vector2(0f, _rt.anchoredPosition.y), _manager.objectiveAddFadeInDuration);
        }
        else {
            _cg.alpha = 1f;
        }

        _cg.gameObject.SetActive(true);
    }

    public void HideObjective() {
        _cg.alpha = 0f;
        _cg.gameObject.SetActive(false);

        displayedObjective = "";
    }

    public void CompleteObjective(Action callback) {
        // Wraps the current text in TextMeshPro strikethrough tags.
        _textMesh.text = "<s>" + _textMesh.text + "</s>";

        _cg.DOFade(0f, _manager.objectiveCompleteFadeOutDuration);
        // The fade and the slide both use the fade-out duration, and the callback runs when the
        // slide completes.
        _rt.DOAnchorPos(new Vector2(_manager.objectiveHiddenXPos, _rt.anchoredPosition.y), _manager.objectiveCompleteFadeOutDuration)
            .OnComplete(() => OnComplete(callback));

        _rt.DOPunchScale(_manager.objectiveUpdatePunchScale, _manager.objectiveUpdatePunchScaleDuration, 10);

        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Objective complete", 0f, 1f);
    }

    private void OnComplete(Action callback) {
        // The slot is freed before the callback, so the next queued objective can claim it.
        displayedObjective = "";
        callback?.Invoke();        
    }

    /// <summary>
    /// The slot transform needs a CanvasGroup, a TextMeshProUGUI below it and a child named
    /// "Endgame pause"; each slot starts inactive.
    /// </summary>
    public ObjectiveDisplay(Transform transform, ObjectiveHubDisplay objectiveHubDisplay, AudioManager audioManager) {
        _manager = objectiveHubDisplay;
        _audioManager = audioManager;

        _cg = transform.GetComponent<CanvasGroup>();
        _textMesh = _cg.GetComponentInChildren<TextMeshProUGUI>();
        _rt = _cg.GetComponent<RectTransform>();

        _endgamePauseGo = _rt.Find("Endgame pause").gameObject;

        _cg.gameObject.SetActive(false);
    }
}

/*
 * Plays a dialogue in a UI box one line at a time, changing speaker portraits, the name plate,
 * glitch effects and typewriter text only when a line differs from the one before. The public
 * DisplayDialogue looks a dialogue up by id, prepares the panel and first portraits, optionally
 * takes an input lock from GameFlowManager and starts DisplayDialogueRoutine through
 * CoroutineManager. The routine fades the panel in and, for each line, waits for the primary
 * portrait swap and then for ProcessNextInput or ButtonSkipAll to set _nextLine or _skipAll. It
 * then fades out, resets all state and runs the caller's callback. Input advances a line only
 * after TypeWriterFinishedCallback has run, and every scene load resets the manager and stops any
 * running dialogue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Mitevel.Patterns;
using DG.Tweening;
using UnityEngine.UI;
using DigitalGlitches;
using Mitevel.Utility;
using TMPro;
using Mitevel.Coroutines;
using UnityEngine.EventSystems;
using Febucci.UI;
using Febucci.UI.Core;

public class DialogueManager : MonoBehaviour, ICallbackSubject
{
  [SerializeField]
  private DialogueScriptableObject _dialogueSo;

  [SerializeField]
  private DebugParametersScriptableObject _debugParamsSo;

  private GameDataDatabase _gameDataDb;

  private AudioManager _audioManager;

  [Header("Dialogue")]
  [SerializeField]
  private RectTransform _panel;

  [SerializeField]
  private CanvasGroup _dialogCg;

  [SerializeField]
  private TextMeshProUGUI _nameTextMesh;

  [SerializeField]
  private GlitchEffect _textGlitch;

  [SerializeField]
  private GlitchEffect _spriteGlitch;

  [SerializeField]
  private TextMeshProUGUI _textMesh;

  [SerializeField]
  private TextAnimatorPlayer _textAnimator;

  [SerializeField]
  private RectTransform _nextLineVisual;
  /// <summary>
  /// Rest position of the next-line arrow, read in Awake; the bobbing tween starts from it and
  /// ResetParameters puts the arrow back on it.
  /// </summary>
  private Vector2 _nextLineVisualBaseAnchoredPos;

  [Header("Speaker")]
  [SerializeField]
  private Image _speakerVisual;
  /// <summary>
  /// Cached transforms that SwapSpeakerVisual moves and scales for the slide-in.
  /// </summary>
  private RectTransform _speakerVisualRt;

  [SerializeField]
  private Image _secondSpeakerVisual;
  private RectTransform _secondSpeakerVisualRt;

  // Gameplay variables
  private bool _canSkipToNextLine;
  /// <summary>
  /// _nextLine is set by input and cleared by the routine after each line; _skipAll ends the line
  /// loop early and stays set until ResetParameters.
  /// </summary>
  private bool _nextLine;
  private bool _skipAll;
  /// <summary>
  /// Keeps EnableAnimations from starting a second looping arrow tween while one is running.
  /// </summary>
  private bool _isAnimated;
  /// <summary>
  /// Kept so CancelCurrentDialog can stop the routine through CoroutineManager.
  /// </summary>
  private IEnumerator _currentDialogueRoutine;
  /// <summary>
  /// The panel fade-in or fade-out tween, killed together with the routine on cancel.
  /// </summary>
  private Tween _currentDialogueTween;
  private Tween _nextLineVisualTween;
  /// <summary>
  /// -1 when no input lock is held, otherwise the id from SetLockLevel that must later be released.
  /// </summary>
  private int _lockId;

  // Dictionaries
  private Dictionary<string, DialogueSpeakerData> _dialogueSpeakerDataSoDict;

  // Accessors
  public bool dialogueActive;

  #region MonoBehaviour methods
  private void Awake()
  {
    _gameDataDb = FindObjectOfType<GameDataDatabase>();
    _audioManager = FindObjectOfType<AudioManager>();

    // Start with no lock so ResetParameters and DisplayDialogue skip the release call.
    _lockId = -1;

    // Every scene load runs ResetParameters, hiding the box and releasing any lock.
    SceneManager.sceneLoaded += OnSceneChange;

    _speakerVisualRt = _speakerVisual.GetComponent<RectTransform>();
    _secondSpeakerVisualRt = _secondSpeakerVisual.GetComponent<RectTransform>();

    _dialogueSpeakerDataSoDict = new();
    // Speaker ids must be unique; Dictionary.Add throws on a duplicate and the rest of Awake does
    // not run.
    foreach (DialogueSpeakerData sData in _dialogueSo.speakerData)
    {
      _dialogueSpeakerDataSoDict.Add(sData.id, sData);
    }

    // The box is turned on only long enough for the text animator to start on empty text, then
    // hidden again.
    _dialogCg.gameObject.SetActive(true);
    _textAnimator.ShowText("");
    _dialogCg.gameObject.SetActive(false);


    _nextLineVisualBaseAnchoredPos = _nextLineVisual.anchoredPosition;
  }
  #endregion

  private void OnSceneChange(Scene scene, LoadSceneMode mode)
  {
    ResetParameters();
  }

  /// <summary>
  /// Stops only the routine and the panel fade; UI, lock and flags are left for ResetParameters.
  /// </summary>
  private void CancelCurrentDialog()
  {
    if (_currentDialogueRoutine != null)
    {
      CoroutineManager.Instance.StopCoroutine(_currentDialogueRoutine);
    }
    Utility.TryKillTween(_currentDialogueTween);
  }

  /// <summary>
  /// Returns to idle: arrow back at rest with its tween killed, box hidden, lock released, flags
  /// cleared and any routine stopped, so the next DisplayDialogue restarts the arrow animation.
  /// </summary>
  private void ResetParameters()
  {
    _isAnimated = false;

    _nextLineVisual.anchoredPosition = _nextLineVisualBaseAnchoredPos;

    _dialogCg.gameObject.SetActive(false);

    // The id goes back to -1 so the same lock is never released twice.
    if (_lockId != -1)
    {
      GameFlowManager.Instance.ReleaseLockLevel(_lockId);
      _lockId = -1;
    }

    dialogueActive = false;

    _skipAll = false;

    Utility.TryKillTween(_nextLineVisualTween);

    CancelCurrentDialog();
  }

  /// <summary>
  /// Bobs the arrow 7 units down and back, half a second each way, looping forever; independent
  /// update keeps it moving while Time.timeScale is 0.
  /// </summary>
  private void EnableAnimations()
  {
    _nextLineVisual.anchoredPosition = _nextLineVisualBaseAnchoredPos;
    _nextLineVisualTween = _nextLineVisual.DOAnchorPos(_nextLineVisualBaseAnchoredPos - new Vector2(0, 7f), .5f)
      .SetLoops(-1, LoopType.Yoyo)
      .SetUpdate(isIndependentUpdate: true);

    _isAnimated = true;
  }

  /// <summary>
  /// The callback runs after the dialogue ends, also when skipped, but never when a newer dialogue
  /// or a scene load cancels it.
  /// </summary>
  public void DisplayDialogue(string id, bool lockInput, Action callback)
  {
    Dialogue dialogue = _gameDataDb.GetDialogueInstance(id);
    DisplayDialogue(dialogue, lockInput, callback);
  }

  private void DisplayDialogue(Dialogue dialogue, bool lockInput, Action callback)
  {
    // Any dialogue already playing is stopped first, so its callback never fires.
    CancelCurrentDialog();

    if (!_isAnimated)
    {
      EnableAnimations();
    }

    // Shown fully transparent so the routine's fade-in starts from zero.
    _dialogCg.alpha = 0f;
    _dialogCg.gameObject.SetActive(true);

    // The arrow stays hidden until the typewriter of the first line finishes.
    _nextLineVisual.gameObject.SetActive(false);

    _canSkipToNextLine = false;
    _nextLine = false;

    _textMesh.text = "";

    // Both portraits start invisible until a swap fades them in.
    _speakerVisual.color = new Color(1, 1, 1, 0);
    _secondSpeakerVisual.color = new Color(1, 1, 1, 0);

    // The dialogue needs at least one line with a non-null speaker; an empty list throws here.
    DialogueLine firstLine = dialogue.dialogueLines[0];
    // The name reads "???" for an unknown speaker, otherwise the localized name; a second speaker
    // is appended after " / " and always uses its own localized name.
    _nameTextMesh.text = firstLine.unknownSpeaker ? "???" : GetSpeakerName(firstLine.speaker);
    if (firstLine.secondSpeaker != null)
    {
      _nameTextMesh.text += " / " + GetSpeakerName(firstLine.secondSpeaker);
    }
    // The name plate is hidden when the name text is empty.
    _nameTextMesh.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(_nameTextMesh.text));
    // The routine does not wait for these first swaps, because its tracked speaker state starts
    // equal to the first line.
    if (!string.IsNullOrEmpty(firstLine.speaker.Id))
    {
      _speakerVisual.DOFade(0f, _dialogueSo.spriteFadeOutDur)
        .OnComplete(() =>
        {
          SwapSpeakerVisual(firstLine.speaker, false, null);
        });
    }
    if (firstLine.secondSpeaker != null && !string.IsNullOrEmpty(firstLine.secondSpeaker.Id))
    {
      _secondSpeakerVisual.DOFade(0f, _dialogueSo.spriteFadeOutDur)
        .OnComplete(() =>
        {
          SwapSpeakerVisual(firstLine.secondSpeaker, true, null);
        });
    }

    dialogueActive = true;

    // A lock still held by the cancelled dialogue is released before the id is overwritten.
    if (_lockId != -1)
    {
      GameFlowManager.Instance.ReleaseLockLevel(_lockId);
    }
    // Reset even without lockInput so no stale id is kept.
    _lockId = -1;
    if (lockInput)
    {
      _lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
    }
    _currentDialogueRoutine = CoroutineManager.Instance.CallCoroutine(DisplayDialogueRoutine(dialogue, callback));
  }

  private IEnumerator DisplayDialogueRoutine(Dialogue dialogue, Action callback)
  {
    // Glitching is set for the first line before the fade-in, so the box appears already in that
    // state.
    bool firstLineGlitched = dialogue.dialogueLines != null && dialogue.dialogueLines.Count > 0 && dialogue.dialogueLines[0].glitched;
    _textGlitch.enabled = firstLineGlitched;
    _spriteGlitch.enabled = firstLineGlitched;

    // The wait also ends if the tween is killed, so a cancelled fade cannot hang the routine.
    if (dialogue.fadeInTime > 0f)
    {
      _currentDialogueTween = _dialogCg.DOFade(1f, dialogue.fadeInTime);
      yield return new WaitUntil(() => !_currentDialogueTween.IsActive() || _currentDialogueTween.IsComplete());
    }
    else
    {
      _dialogCg.alpha = 1f;
    }

    // Tracked speaker state starts from the first line, matching what DisplayDialogue already set,
    // so the first iteration swaps nothing.
    DialogueLine firstLine = dialogue.dialogueLines[0];
    string currentSpeakerId = firstLine.speaker.Id;
    int currentSpeakerPose = firstLine.speaker.pose;
    bool currentIsUnknownSpeaker = firstLine.unknownSpeaker;
    string currentSecondSpeakerId = firstLine.secondSpeaker?.Id;
    int currentSecondSpeakerPose = firstLine.secondSpeaker?.pose ?? 0;

    foreach (DialogueLine line in dialogue.dialogueLines)
    {
      _textGlitch.enabled = line.glitched;
      _spriteGlitch.enabled = line.glitched;

      // Update speaker text and visual if different from last one
      bool isSpriteSwapDone = true;
      // A new id or pose swaps the primary portrait and rewrites the name; the line then waits
      // until the new sprite has faded in. Example: the same speaker going from pose 0 to pose 2
      // fades the old sprite out, then slides the new one in. With no previous id there is nothing
      // to fade, so the swap starts at once.
      if (currentSpeakerId != line.speaker.Id || currentSpeakerPose != line.speaker.pose)
      {
        isSpriteSwapDone = false;
        if (!string.IsNullOrEmpty(currentSpeakerId))
        {
          _speakerVisual.DOFade(0f, _dialogueSo.spriteFadeOutDur)
            .OnComplete(() =>
            {
              SwapSpeakerVisual(line.speaker, false, () => isSpriteSwapDone = true);
            });
        }
        else
        {
          SwapSpeakerVisual(line.speaker, false, () => isSpriteSwapDone = true);
        }
        _nameTextMesh.text = line.unknownSpeaker ? "???" : GetSpeakerName(line.speaker);
        if (line.secondSpeaker != null)
        {
          _nameTextMesh.text += " / " + GetSpeakerName(line.secondSpeaker);
        }
        _nameTextMesh.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(_nameTextMesh.text));
        currentSpeakerId = line.speaker.Id;
        currentSpeakerPose = line.speaker.pose;
        currentIsUnknownSpeaker = line.unknownSpeaker;
      }
      else if (currentIsUnknownSpeaker != line.unknownSpeaker)
      {
        // Same speaker and pose but the unknown flag flipped, such as "???" turning into the real
        // name: only the name text changes.
        _nameTextMesh.text = line.unknownSpeaker ? "???" : GetSpeakerName(line.speaker);
        if (line.secondSpeaker != null)
        {
          _nameTextMesh.text += " / " + GetSpeakerName(line.secondSpeaker);
        }
        _nameTextMesh.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(_nameTextMesh.text));
        currentIsUnknownSpeaker = line.unknownSpeaker;
      }


      // The second portrait is swapped when its id or pose changes, with a missing second speaker
      // counted as pose 0; nothing waits for this swap.
      if (currentSecondSpeakerId != line.secondSpeaker?.Id || currentSecondSpeakerPose != (line.secondSpeaker?.pose ?? 0))
      {
        _nameTextMesh.text = line.unknownSpeaker ? "???" : GetSpeakerName(line.speaker);
        if (line.secondSpeaker != null)
        {
          _nameTextMesh.text += " / " + GetSpeakerName(line.secondSpeaker);
        }

        if (!string.IsNullOrEmpty(currentSpeakerId))
        {
          _secondSpeakerVisual.DOFade(0f, _dialogueSo.spriteFadeOutDur)
            .OnComplete(() =>
            {
              SwapSpeakerVisual(line.secondSpeaker, true, null);
            });
        }
        else
        {
          SwapSpeakerVisual(line.secondSpeaker, true, null);
        }

        currentSecondSpeakerId = line.secondSpeaker?.Id;
        currentSecondSpeakerPose = line.secondSpeaker?.pose ?? 0;
      }

      // The debug option writes 0 into the line's own typeDelay, so the dialogue object keeps that
      // value afterwards.
      if (_debugParamsSo.showDialogueTextInstantly && _debugParamsSo.debugMode)
      {
        line.enhancedText.typeDelay = 0f;
      }
      // Pauses scale from typeDelay: normal characters wait typeDelay, middle pauses three times
      // it and long pauses five times it, so 0.02 gives 0.06 and 0.1.
      _textAnimator.waitForNormalChars = line.enhancedText.typeDelay;
      _textAnimator.waitMiddle = line.enhancedText.typeDelay * 3f;
      _textAnimator.waitLong = line.enhancedText.typeDelay * 5f;
      _textAnimator.ShowText(LocUtility.Instance.GetLocStringText(line.enhancedText.text));
      // A zero or negative delay shows the whole line at once.
      if (line.enhancedText.typeDelay <= 0f)
      {
        _textAnimator.SkipTypewriter();
      }

      // Sent through the observer, and dropped when none is attached.
      if (!string.IsNullOrEmpty(line.storytellingEventId))
      {
        CallbackNotify(AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT, line.storytellingEventId, null);
      }

      if (!string.IsNullOrEmpty(line.sfxId))
      {
        _audioManager.PlaySound(AudioManager.SFXType.storytellingSfx, line.sfxId, 0f, 1f);
      }

      // Waits for the primary portrait swap, then for input; clearing _nextLine right after makes
      // one press advance one line, while _skipAll leaves the loop and goes straight to the
      // fade-out.
      yield return new WaitUntil(() => isSpriteSwapDone);
      yield return new WaitUntil(() => _nextLine || _skipAll);
      _nextLine = false;
      if (_skipAll)
      {
        break;
      }
    }

    if (dialogue.fadeOutTime > 0f)
    {
      _currentDialogueTween = _dialogCg.DOFade(0f, dialogue.fadeOutTime);
      yield return new WaitUntil(() => !_currentDialogueTween.IsActive() || _currentDialogueTween.IsComplete());
    }
    else
    {
      _dialogCg.alpha = 0f;
    }

    // Reset comes before the callback, so the callback runs with the lock released and
    // dialogueActive false.
    ResetParameters();

    callback?.Invoke();
  }

  /// <summary>
  /// Shows the speaker's pose sprite on the primary or second image and slides it in: it starts
  /// spriteFadeInXOffset short of its target x and moves there while fading to full alpha over
  /// spriteFadeInDur, then runs callback. The second speaker is mirrored by negating x and flipping
  /// the x scale. Example: position.x 200 with offset 50 starts the primary at 150 and the second
  /// at -150, sliding to 200 and -200.
  /// </summary>
  private void SwapSpeakerVisual(DialogueSpeaker speaker, bool isSecondSpeaker, Action callback)
  {
    Image visual = isSecondSpeaker ? _secondSpeakerVisual : _speakerVisual;
    RectTransform visualRt = isSecondSpeaker ? _secondSpeakerVisualRt : _speakerVisualRt;

    // A null speaker, a null id or an id with no data changes nothing on the image and runs
    // callback at once.
    if (speaker != null && speaker.Id != null && _dialogueSpeakerDataSoDict.ContainsKey(speaker.Id))
    {
      DialogueSpeakerData sData = _dialogueSpeakerDataSoDict[speaker.Id];
      // pose must be a valid index into that speaker's poses.
      visual.sprite = sData.poses[speaker.pose];
      visualRt.localScale = Vector3.one * sData.scaleMult;

      if (isSecondSpeaker)
      {
        visualRt.anchoredPosition = new Vector2(-(sData.position.x) + _dialogueSo.spriteFadeInXOffset, sData.position.y);
        visualRt.localScale = new Vector3(-visualRt.localScale.x, visualRt.localScale.y, visualRt.localScale.z);
        visualRt.DOAnchorPosX(-(sData.position.x), _dialogueSo.spriteFadeInDur);
      }
      else
      {
        visualRt.anchoredPosition = new Vector2(sData.position.x - _dialogueSo.spriteFadeInXOffset, sData.position.y);
        visualRt.DOAnchorPosX(sData.position.x, _dialogueSo.spriteFadeInDur);
      }

      visual.DOFade(1f, _dialogueSo.spriteFadeInDur)
        .OnComplete(() =>
        {
          callback?.Invoke();
        });
    }
    else
    {
      callback?.Invoke();
    }
  }

  /// <summary>
  /// Localization key is "dialogueSpeaker_" plus the id, so id "guide" reads the key
  /// "dialogueSpeaker_guide".
  /// </summary>
  private string GetSpeakerName(DialogueSpeaker speaker)
  {
    return LocUtility.Instance.GetLocStringText("dialogueSpeaker_" + speaker.Id);
  }

  /// <summary>
  /// Shows the arrow and lets the next input advance the line.
  /// </summary>
  public void TypeWriterFinishedCallback()
  {
    _nextLineVisual.gameObject.SetActive(true);
    _canSkipToNextLine = true;
  }

  // Input System, On Input //
  public void ProcessNextInput()
  {
    // Before the typewriter finishes, a press completes the text instead of advancing; a later
    // press then advances.
    if (!_canSkipToNextLine)
    {
      _textAnimator.SkipTypewriter();
      return;
    }

    _nextLineVisual.gameObject.SetActive(false);
    _canSkipToNextLine = false;
    _nextLine = true;
  }

  // UI/UX //
  public void ButtonSkipAll()
  {
    // Ignored while idle, since DisplayDialogue does not clear _skipAll and a stale flag would end
    // the next dialogue after its first line.
    if (dialogueActive)
    {
      _skipAll = true;
    }
  }

  // UI Access //
  public RectTransform GetPanel() { return _panel; }

  // Events and Observers //
  #region Events Channel
  private ICallbackObserver callbackObserver;
  /// <summary>
  /// Only one observer is kept; attaching another replaces it.
  /// </summary>
  public void Attach(ICallbackObserver observer)
  {
    callbackObserver = observer;
  }
  /// <summary>
  /// Clears the observer whichever observer is passed in.
  /// </summary>
  public void Detach(ICallbackObserver observer)
  {
    callbackObserver = null;
  }
  /// <summary>
  /// Does nothing when no observer is attached.
  /// </summary>
  public void CallbackNotify(string tag, object subject, Action callback)
  {
    if (callbackObserver == null) return;
    callbackObserver.Update(tag, subject, callback);
  }
  #endregion
}

/*
 * Routes hub audio and visual feedback requests to the managers that play them. A caller passes
 * Update a tag, a subject and a callback. Update casts the subject to the type that tag expects,
 * then either calls a handler directly or starts it as a coroutine through CoroutineManager. The
 * music handle and its current and previous ids are shared by PlayMusic, StopMusic, StartHubSound
 * and the thought handler. The ambient handle is swapped by the hub sound, neural shaping and
 * transposition handlers. The camera pose captured in the constructor is where the zoom-out
 * handlers return the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.EditorWrapper;
using Mitevel.Patterns;
using Object = System.Object;
using Mitevel.Collections;


public class HubAudioVisualEventOrchestrator : ICallbackObserver
{
    /// <summary>
    /// Tags matched by Update, alongside the shared tags from AudioVisualEventOrchestrator.
    /// </summary>
    public const string TRIGGER_DIALOGUE = "Trigger dialogue";
    public const string TRIGGER_THOUGHT = "Trigger thought";
    public const string TRANSPOSE = "Transpose";
    public const string ZOOM_IN_ON_MENU = "Zoom on menu";
    public const string ZOOM_IN_ON_TALENT_TREE = "Zoom on talent tree";
    public const string ZOOM_OUT_FROM_MENU = "Zoom from menu";
    public const string INSTA_ZOOM_OUT_FROM_MENU = "Insta zoom from menu";
    public const string START_HUB_SOUND = "Start hub sound";
    public const string TOGGLE_NEURAL_SHAPING_MENU = "Toggle neural shaping menu";
    public const string ENDGAME_ANNOUNCEMENT_POPUP = "Endgame announcement popup";

    /// <summary>
    /// These two strings are both tags and the sound ids their handlers play.
    /// </summary>
    public const string SELL = "Sell";
    public const string DISASSEMBLE_SKILL = "Disassemble skill";

    /// <summary>
    /// ZoomOutFromMenu starts from the same ortho size that ZoomInOnMenu animates to, so the two
    /// transitions mirror each other.
    /// </summary>
    const float MENU_ZOOM_IN_DURATION = .35f;
    const float MENU_ZOOM_IN_ORTHO_SIZE = .3f;

    /// <summary>
    /// Camera pose read in the constructor; both zoom-out handlers return the camera to it.
    /// </summary>
    Vector3 _baseCameraPos;
    float _baseCameraOrthoSize;

    DialogueManager _dialogueManager;
    ThoughtTextManager _thoughtTextManager;
    StorytellingEventManager _storytellingEventManager;
    OnScreenEventManager _onScreenEventManager;
    PostProcessManager _postProcessManager;
    HubBarEventHandlerActivator _hubBarEventHandlerActivator;
    AudioManager _audioManager;
    UIGraphicsScriptableObject _uiGraphicsSo;
    Canvas _overlayCanvas;
    UICameraMovementManager _uiCameraMovementManager;
    GameState _gameState;
    GameDataDatabase _gameDataDb;
    EndgameAnnouncementPopup _endgameAnnouncementPopup;

    SoundObject _musicSoundObject;
    SoundObject _ambientSoundObject;
    /// <summary>
    /// _currentMusicId lets PlayMusic skip a request for the track already playing.
    /// _previousMusicId holds the track before the last change, for PlayPreviousMusic.
    /// </summary>
    string _previousMusicId;
    string _currentMusicId;

    void FadeIn(float duration, Action callback) { _onScreenEventManager.FadeIn(duration, callback); }

    void FadeOut(float duration, Action callback) { _onScreenEventManager.FadeOut(duration, callback); }

    void DialogueTriggerEvent(string dialogueId, Action callback)
    {
        _dialogueManager.DisplayDialogue(dialogueId, true, callback);
    }

    void ThoughtTriggerEvent(string thoughtId, Action callback)
    {
        WLog.Log("Thought trigger event");

        SoundObject thoughtMusicObject = null;
        var previousMusicId = "";
        var soundData = _audioManager.GetSoundData(AudioManager.SFXType.music, "Thought music");
        // Thought music replaces the current music only when no music is playing or the playing
        // music uses a different FMOD event. Only in that case is thoughtMusicObject set, so only
        // then does closing the thought restore anything. Example: with hub music playing, the hub
        // music is released over 0.5s and the thought music starts. On close, the thought music is
        // released and the hub track restarts with a 1s fade.
        if (_musicSoundObject == null || soundData.fmodEvent.Guid != _musicSoundObject.fmodEvent.Guid)
        {
            if (_musicSoundObject != null)
            {
                previousMusicId = _musicSoundObject?.id;
                _audioManager.ReleaseSoundObject(_musicSoundObject, .5f);
                _musicSoundObject = null;
            }
            thoughtMusicObject = _audioManager.PlaySound(AudioManager.SFXType.music, "Thought music");
        }
        _audioManager.FadeToMixerSnapshotData("Thought", 1f);

        // The caller's callback runs before the mixer and music are restored.
        _thoughtTextManager.DisplayThought(thoughtId, true, () =>
        {
            callback?.Invoke();
            _audioManager.FadeToMixerSnapshotData("Hub", 1.5f);
            if (thoughtMusicObject != null)
            {
                _audioManager.ReleaseSoundObject(thoughtMusicObject, .5f);
                if (!string.IsNullOrEmpty(previousMusicId)) _musicSoundObject = _audioManager.PlaySound(AudioManager.SFXType.music, previousMusicId, 1f);
            }
        });
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Enter thought");
    }

    void StorytellingEventTrigger(string id, Action callback)
    {
        _storytellingEventManager.TriggerEvent(id, callback);
    }

    void HandleLockLevelChange(InputLockLevel lockLevel, Action callback)
    {
        _hubBarEventHandlerActivator.ToggleAllEventHandlers(lockLevel);
    }

    /// <summary>
    /// Picks the hub music. When the area has current events, the first event's editorial music
    /// override is used. Otherwise the area's own musicOverride is used. An empty result plays "Hub
    /// music", "Silence" stops music at once, and any other id is played with a 2s fade. The
    /// routine never yields, so it all runs on the first step.
    /// </summary>
    IEnumerator StartHubSound()
    {
        var areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        string music = "";
        if (!areaState.currentAreaEvents.NullOrEmpty())
        {
            var areaEvent = _gameDataDb.GetAreaEvent(areaState.currentAreaEvents.First().Key);
            if (areaEvent.areaEditorialOverride != null && !string.IsNullOrEmpty(areaEvent.areaEditorialOverride.musicOverride))
                music = areaEvent.areaEditorialOverride.musicOverride;
        }
        else music = areaState.musicOverride;

        if (string.IsNullOrEmpty(music)) PlayMusic("Hub music", 2f);
        else if (music == "Silence") StopMusic(0f);
        else PlayMusic(music, 2f);
        _ambientSoundObject = _audioManager.PlaySound(AudioManager.SFXType.ambient, "Hub ambient");
        WLog.Log("HUB AVEO: StartHubSound", WLog.LogLevel.verbose);
        yield break;
    }

    /// <summary>
    /// Releases the current ambient over 3s, then switches the mixer snapshot and ambient loop to
    /// either the neural shaper or the hub.
    /// </summary>
    IEnumerator ToggleNeuralShapingMenu(bool state)
    {
        if (_ambientSoundObject != null) _audioManager.ReleaseSoundObject(_ambientSoundObject, 3f);
        if (state)
        {
            _audioManager.FadeToMixerSnapshotData("Neural shaper", 3f);
            _ambientSoundObject = _audioManager.PlaySound(AudioManager.SFXType.ambient, "Neural shaper ambient", 3f);
        }
        else
        {
            _audioManager.FadeToMixerSnapshotData("Hub", 3f);
            _ambientSoundObject = _audioManager.PlaySound(AudioManager.SFXType.ambient, "Hub ambient");
        }
        yield break;
    }

    /// <summary>
    /// Timed in real seconds so it keeps running whatever Time.timeScale is. The callback fires
    /// after the fader duration plus the portrait grow duration.
    /// </summary>
    IEnumerator TransposeRoutine(Image portraitCg, Action callback)
    {
        // Fade hub screen out
        _onScreenEventManager.FadeOut(_uiGraphicsSo.transpoEnterAnimFaderFadeDuration);

        // Move transpo drone portrait packager to center of screen
        var portraitCgRectTransform = portraitCg.rectTransform.GetComponent<RectTransform>();
        // SetParent keeps world position by default, so the portrait stays where it was on screen.
        // Being the last sibling draws it above the canvas's other children while it tweens to
        // anchored position zero.
        portraitCgRectTransform.SetParent(_overlayCanvas.transform);
        portraitCgRectTransform.SetAsLastSibling();
        portraitCgRectTransform.DOAnchorPos(Vector2.zero, _uiGraphicsSo.transpoEnterAnimFaderFadeDuration);

        if (_ambientSoundObject != null) _audioManager.ReleaseSoundObject(_ambientSoundObject, 0f);
        yield return new WaitForSecondsRealtime(_uiGraphicsSo.transpoEnterAnimFaderFadeDuration);

        // Fade drone portrait, trigger transposition bg filter, and start screen grain
        portraitCg.DOFade(0f, _uiGraphicsSo.transpoEnterAnimPortraitFadeDuration);
        _postProcessManager.FadeFromTo("", "Transposition start hub", _uiGraphicsSo.transpoEnterAnimPortraitFadeDuration, Ease.Linear, false);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Start transposition driver");

        yield return new WaitForSecondsRealtime(_uiGraphicsSo.transpoEnterAnimPortraitGrowDuration);

        callback?.Invoke();
    }

    /// <summary>
    /// The camera tweens toward the target and narrows its view while the screen fades out.
    /// WaitUntil polls each frame until the fade-out's callback sets the flag.
    /// </summary>
    IEnumerator ZoomInOnMenu(Transform target, Action callback)
    {
        bool isFeedbackDone = false;

        var mainCam = Camera.main;

        var originalCameraPos = mainCam.transform.position;
        var originalCameraOrthoSize = mainCam.orthographicSize;

        // The destination takes the target's z, not the camera's current z.
        mainCam.transform.DOMove(new Vector3(target.position.x, target.position.y, target.transform.position.z), MENU_ZOOM_IN_DURATION);
        mainCam.DOOrthoSize(MENU_ZOOM_IN_ORTHO_SIZE, MENU_ZOOM_IN_DURATION);
        _onScreenEventManager.FadeOut(MENU_ZOOM_IN_DURATION, () => isFeedbackDone = true);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Hub menu travel");

        yield return new WaitUntil(() => isFeedbackDone);

        // The pose is restored while the screen is faded, so the hub view underneath is unchanged
        // when the quick fade-in reveals it.
        _onScreenEventManager.FadeIn(.175f);
        mainCam.transform.position = originalCameraPos;
        mainCam.orthographicSize = originalCameraOrthoSize;

        // Re-activate hub zoom effect
        callback?.Invoke();
    }

    /// <summary>
    /// Reverse of ZoomInOnMenu: the camera jumps to the menu at the zoomed-in size, then tweens
    /// back to the base pose while the screen fades in.
    /// </summary>
    IEnumerator ZoomOutFromMenu(Transform origin, Action callback)
    {
        bool isFeedbackDone = false;

        var mainCam = Camera.main;

        mainCam.transform.position = origin.position;
        mainCam.orthographicSize = MENU_ZOOM_IN_ORTHO_SIZE;

        mainCam.transform.DOMove(_baseCameraPos, MENU_ZOOM_IN_DURATION);
        mainCam.DOOrthoSize(_baseCameraOrthoSize, MENU_ZOOM_IN_DURATION);
        _onScreenEventManager.FadeIn(MENU_ZOOM_IN_DURATION, () => isFeedbackDone = true);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Hub menu travel");

        yield return new WaitUntil(() => isFeedbackDone);

        // Re-activate hub zoom effect
        callback?.Invoke();
    }

    /// <summary>
    /// Restores the base camera pose at once, with no tween, fade or sound, then calls back.
    /// </summary>
    void InstaZoomOutFromMenu(Transform origin, Action callback)
    {
        var mainCam = Camera.main;

        mainCam.transform.position = _baseCameraPos;
        mainCam.orthographicSize = _baseCameraOrthoSize;

        callback?.Invoke();
    }

    IEnumerator SellItem()
    {
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, SELL);
        yield break;
    }

    IEnumerator DisassembleSkill()
    {
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, DISASSEMBLE_SKILL);
        yield break;
    }

    void ScreenShake(ShakeEvent shakeEvent)
    {
        _onScreenEventManager.ShakeScreen(shakeEvent);
    }

    void DialogueShake(ShakeEvent shakeEvent)
    {
        _onScreenEventManager.ShakeDialoguePanel(shakeEvent);
    }

    void DisplayEndgameAnnouncementPopup()
    {
        _endgameAnnouncementPopup.Display();
    }

    /// <summary>
    /// Example: while "Hub music" is current, PlayMusic("Boss", 2) makes "Hub music" previous and
    /// "Boss" current. PlayPreviousMusic then plays "Hub music" and makes "Boss" previous, so
    /// repeated calls alternate between the two.
    /// </summary>
    void PlayMusic(string musicId, float fadeDuration)
    {
        if (_currentMusicId == musicId) return;
        _previousMusicId = _currentMusicId;
        _currentMusicId = musicId;
        _musicSoundObject = _audioManager.PlaySound(AudioManager.SFXType.music, musicId, fadeDuration);
    }

    void PlayPreviousMusic(float fadeDuration)
    {
        PlayMusic(_previousMusicId, fadeDuration);
    }

    void StopMusic(float fadeDuration)
    {
        // The current id is cleared before the null check, so a later PlayMusic with the same id
        // is not skipped. The previous id is left as it was.
        _currentMusicId = "";
        if (_musicSoundObject == null) return;
        _audioManager.ReleaseSoundObject(_musicSoundObject, fadeDuration);
        _musicSoundObject = null;
    }

    /// <summary>
    /// Dispatches by exact string match, and any tag not listed only logs a warning. Each cast
    /// unboxes the subject, so a wrong type throws. Float tags need a boxed float, so a boxed int
    /// or double fails.
    /// </summary>
    public void Update(string tag, Object subject, Action callback)
    {
        if (tag == TRIGGER_DIALOGUE)
            DialogueTriggerEvent((string)subject, callback);
        else if (tag == TRIGGER_THOUGHT)
            ThoughtTriggerEvent((string)subject, callback);
        else if (tag == AudioVisualEventOrchestrator.TRIGGER_STORYTELLING_EVENT)
            StorytellingEventTrigger((string)subject, callback);
        else if (tag == AudioVisualEventOrchestrator.FADE_IN)
            FadeIn((float)subject, callback);
        else if (tag == AudioVisualEventOrchestrator.FADE_OUT)
            FadeOut((float)subject, callback);
        else if (tag == TRANSPOSE)
            CoroutineManager.Instance.CallCoroutine(TransposeRoutine((Image)subject, callback));
        else if (tag == START_HUB_SOUND)
            CoroutineManager.Instance.CallCoroutine(StartHubSound());
        else if (tag == ZOOM_IN_ON_MENU)
            CoroutineManager.Instance.CallCoroutine(ZoomInOnMenu((Transform)subject, callback));
        else if (tag == ZOOM_OUT_FROM_MENU)
            CoroutineManager.Instance.CallCoroutine(ZoomOutFromMenu((Transform)subject, callback));
        else if (tag == INSTA_ZOOM_OUT_FROM_MENU)
            InstaZoomOutFromMenu((Transform)subject, callback);
        else if (tag == AudioVisualEventOrchestrator.LOCK_LEVEL_PROCESSING)
            HandleLockLevelChange((InputLockLevel)subject, callback);
        else if (tag == SELL)
            CoroutineManager.Instance.CallCoroutine(SellItem());
        else if (tag == DISASSEMBLE_SKILL)
            CoroutineManager.Instance.CallCoroutine(DisassembleSkill());
        else if (tag == TOGGLE_NEURAL_SHAPING_MENU)
            CoroutineManager.Instance.CallCoroutine(ToggleNeuralShapingMenu((Boolean)subject));
        else if (tag == AudioVisualEventOrchestrator.PLAY_MUSIC)
        {
            // PLAY_MUSIC carries the music id and the fade duration as one pair.
            var pair = (KeyValuePair<string, float>)subject;
            PlayMusic(pair.Key, pair.Value);
        }
        else if (tag == AudioVisualEventOrchestrator.PLAY_PREVIOUS_MUSIC)
            PlayPreviousMusic((float)subject);
        else if (tag == AudioVisualEventOrchestrator.STOP_MUSIC)
            StopMusic((float)subject);
        else if (tag == AudioVisualEventOrchestrator.SCREEN_SHAKE)
            ScreenShake((ShakeEvent)subject);
        else if (tag == AudioVisualEventOrchestrator.DIALOGUE_SHAKE)
            DialogueShake((ShakeEvent)subject);
        else if (tag == ENDGAME_ANNOUNCEMENT_POPUP)
            DisplayEndgameAnnouncementPopup();
        else WLog.LogWarning("Feedback " + tag + " not yet implemented");
    }

    public HubAudioVisualEventOrchestrator(DialogueManager dialogueManager, ThoughtTextManager thoughtTextManager, StorytellingEventManager storytellingEventManager, OnScreenEventManager onScreenEventManager, PostProcessManager postProcessManager, HubBarEventHandlerActivator hubBarEventHandlerActivator, AudioManager audioManager, UIGraphicsScriptableObject uiGraphicsSo, Canvas overlayCanvas, UICameraMovementManager uiCameraMovementManager, GameState gameState, GameDataDatabase gameDataDb, EndgameAnnouncementPopup endgameAnnouncementPopup)
    {
        _dialogueManager = dialogueManager;
        _thoughtTextManager = thoughtTextManager;
        _storytellingEventManager = storytellingEventManager;
        _onScreenEventManager = onScreenEventManager;
        _postProcessManager = postProcessManager;
        _hubBarEventHandlerActivator = hubBarEventHandlerActivator;
        _audioManager = audioManager;
        _uiGraphicsSo = uiGraphicsSo;
        _overlayCanvas = overlayCanvas;
        _uiCameraMovementManager = uiCameraMovementManager;
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _endgameAnnouncementPopup = endgameAnnouncementPopup;

        // Camera.main must exist at construction, and its pose here becomes the rest pose for
        // every later zoom out.
        _baseCameraPos = Camera.main.transform.position;
        _baseCameraOrthoSize = Camera.main.orthographicSize;
    }
}

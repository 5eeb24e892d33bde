using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;
using Action = System.Action;

public class StorytellingEventManager : ICallbackSubject
{
    #region Members
    GameDataDatabase _gameDataDb;
    GameState _gameState;
    DialogueManager _dialogueManager;
    HubRoomManager _hubRoomManager;
    UIManager _transpoUiManager;
    TurnBasedEncounterManager _tbeManager;
    AudioManager _audioManager;
    FTUETooltip _ftueTooltip;
    PatientStabilityManager _stabilityManager;
    AnimationManager _animationManager;
    PostProcessManager _postProcessManager;
    BiomeGraphicsManager _biomeGraphicsInitializer;
    MapManager _mapManager;
    BiomeScriptableObject _biomeSo;
    TranspositionObjectivesManager _transpositionObjectivesManager;
    EntitySpawner _entitySpawner;
    TimeManager _timeManager;
    ObjectivesManager _objectivesManager;
    TileEffectManager _tileEffectManager;
    CreditsMenu _creditsMenu;
    #endregion Members

    #region Methods
    public void TriggerEvent(string id, Action callback)
    {
        CoroutineManager.Instance.CallCoroutine(TriggerEvent(_gameDataDb.GetStorytellingEventInstance(id), callback));
    }

    IEnumerator TriggerEvent(StorytellingEvent storytellingEvent, Action callback)
    {
        if (!string.IsNullOrEmpty(storytellingEvent.dependencyEvent) && !_gameState.progressionState.completedEventIds.Contains(storytellingEvent.dependencyEvent))
        {
            callback?.Invoke();
            yield break;
        }

        #region Logging_Region
#if ENABLE_LOGS
        WLog.Log("Storytelling event " + storytellingEvent.Id, WLog.LogLevel.fundamental);
#endif // ENABLE_LOGS
        #endregion Logging_Region

        int lockId;
        if (storytellingEvent.forceHardInputLock)
        {
            lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        }
        else
        {
            lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED);
        }
        bool isStepComplete = false;
        int stepCount = storytellingEvent.storytellingEventSteps.Count;
        if (_transpoUiManager != null)
        {
            yield return new WaitUntil(() => !_transpoUiManager.InsightGaugeWidget.IsWayOfTheResoluteFeedbackUp);
        }
        for (int i = 0; i < stepCount; ++i)
        {
            StorytellingEventStep step = storytellingEvent.storytellingEventSteps[i];
            WLog.Log("Storytelling step " + step.id + "_" + step.type.ToString() + " start", WLog.LogLevel.fundamental);

            if (storytellingEvent.callbackBeforeLastStep && i == stepCount - 1)
            {
                WLog.Log("Early callback", WLog.LogLevel.fundamental);
                GameFlowManager.Instance.ReleaseLockLevel(lockId);
                lockId = -1;
                callback?.Invoke();
            }

            isStepComplete = false;
            switch (step.type)
            {
                case StorytellingEventStep.eStorylineStepType.dialogue:
                    _dialogueManager.DisplayDialogue(step.id, true, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.thought:
                    CallbackNotify("Trigger thought", step.id, () =>
                      {
                          isStepComplete = true;
                      });
                    yield return new WaitUntil(() => isStepComplete);
                    #region Logging_Region
#if ENABLE_LOGS
                    WLog.Log("Thought event callback", WLog.LogLevel.fundamental);
#endif // ENABLE_LOGS
                    #endregion Logging_Region
                    break;
                case StorytellingEventStep.eStorylineStepType.backgroundSwap:
                    _hubRoomManager.DisplayRoom(step.id, step.intParam == 0, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.fadeIn:
                    CallbackNotify(AudioVisualEventOrchestrator.FADE_IN, step.floatParam, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.fadeOut:
                    CallbackNotify(AudioVisualEventOrchestrator.FADE_OUT, step.floatParam, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.displayTranspoDialogue:
                    WLog.Log("About to display transpo dialogue " + step.id, WLog.LogLevel.fundamental);

                    TranspositionDialogue dialogue = _gameDataDb.GetTranspositionDialogueInstance(step.id);
#if ENABLE_LOGS
                    WLog.Log(dialogue.Id, WLog.LogLevel.fundamental);
#endif // ENABLE_LOGS
                    TranspositionEntity actor = _tbeManager.GetEntityByStringId(FindEntityId(step.stringParams));
                    if (actor != null)
                    {
#if ENABLE_LOGS
                        WLog.Log(actor.Id, WLog.LogLevel.fundamental);
#endif // ENABLE_LOGS
                        _transpoUiManager.ShowDialogueWidget(actor, dialogue, () =>
                        {
                            isStepComplete = true;
                        });
                        yield return new WaitUntil(() => isStepComplete);
                    }
                    break;
                case StorytellingEventStep.eStorylineStepType.aveoEvent:
                    WLog.Log("Calling aveo event with id " + step.id, WLog.LogLevel.fundamental);

                    CallbackNotify(step.id, null, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.ftueTooltip:
                    _ftueTooltip.DisplayTooltip(step.id, () =>
                    {
                        isStepComplete = true;
                    }, 0);
                    bool resetLock = lockId != -1;
                    if (resetLock) { GameFlowManager.Instance.ReleaseLockLevel(lockId); }
                    yield return new WaitUntil(() => isStepComplete);
                    if (resetLock) { lockId = storytellingEvent.forceHardInputLock ? GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED) : GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED); }
                    break;
                case StorytellingEventStep.eStorylineStepType.wait:
                    yield return new WaitForSecondsRealtime(step.floatParam);
                    break;
                case StorytellingEventStep.eStorylineStepType.playMusic:
                    if (string.IsNullOrEmpty(step.id))
                    {
                        CallbackNotify(AudioVisualEventOrchestrator.STOP_MUSIC, step.floatParam, null);
                    }
                    else
                    {
                        CallbackNotify(AudioVisualEventOrchestrator.PLAY_MUSIC, new KeyValuePair<string, float>(step.id, step.floatParam), null);
                    }
                    break;
                case StorytellingEventStep.eStorylineStepType.restorePreviousMusic:
                    CallbackNotify(AudioVisualEventOrchestrator.PLAY_PREVIOUS_MUSIC, step.floatParam, null);
                    break;
                case StorytellingEventStep.eStorylineStepType.storytellingEvent:
                    TriggerEvent(step.id, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.spawnSpecialEntity:
                    CallbackNotify(AudioVisualEventOrchestrator.SPAWN_SPECIAL_ENTITY, SpawnSpecialEntityParameters.FromJson(step.id, step.stringParams), () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.screenShakeEvent:
                    CallbackNotify(AudioVisualEventOrchestrator.SCREEN_SHAKE, step.id.ParseEnum<ShakeEvent>(), null);
                    break;
                case StorytellingEventStep.eStorylineStepType.cameraGlitchEvent:
                    CallbackNotify(AudioVisualEventOrchestrator.CAMERA_GLITCH, step.floatParam, null);
                    break;
                case StorytellingEventStep.eStorylineStepType.flipEntityToward:
                    CallbackNotify(AudioVisualEventOrchestrator.FLIP_ENTITY, StorytellingTargetParameters.FromJson(step.id, step.stringParams, step.floatParam), null);
                    break;
                case StorytellingEventStep.eStorylineStepType.moveCameraTo:
                    CallbackNotify(AudioVisualEventOrchestrator.MOVE_CAMERA_TO, StorytellingTargetParameters.FromJson(step.id, step.stringParams, step.floatParam), () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.despawnSpecialEntity:
                    CallbackNotify(AudioVisualEventOrchestrator.DESPAWN_SPECIAL_ENTITY, DespawnSpecialEntityParameters.FromJson(step.id, step.stringParams), () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.instability:
                    _stabilityManager.RaiseInstabilityBy(step.intParam);
                    break;
                case StorytellingEventStep.eStorylineStepType.playSound:
                    _audioManager.PlaySound(AudioManager.SFXType.storytellingSfx, step.id);
                    break;
                case StorytellingEventStep.eStorylineStepType.dialogueShakeEvent:
                    CallbackNotify(AudioVisualEventOrchestrator.DIALOGUE_SHAKE, step.id.ParseEnum<ShakeEvent>(), null);
                    break;
                case StorytellingEventStep.eStorylineStepType.teleportSpecialEntityTo:
                    CallbackNotify(AudioVisualEventOrchestrator.TELEPORT_SPECIAL_ENTITY, TeleportSpecialEntityParameters.FromJson(step.id, step.stringParams), () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.forceEntityTimescale:
                    TranspositionEntity timescaleForcedEntity = _tbeManager.GetEntityByStringId(step.id);
                    _animationManager.ForceEntityTimescale(step.floatParam, timescaleForcedEntity.EID);
                    break;
                case StorytellingEventStep.eStorylineStepType.restoreEntityTimescale:
                    TranspositionEntity timescaleRestoredEntity = _tbeManager.GetEntityByStringId(step.id);
                    _animationManager.RestoreEntityTimescale(timescaleRestoredEntity.EID);
                    break;
                case StorytellingEventStep.eStorylineStepType.fadePostProcess:
                    _postProcessManager.FadeFromTo("", step.id, step.floatParam);
                    break;
                case StorytellingEventStep.eStorylineStepType.adjustCameraZoom:
                    CallbackNotify(AudioVisualEventOrchestrator.ADJUST_CAMERA_ZOOM, StorytellingZoomParameters.FromJson(step.id, step.stringParams, step.floatParam), () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.changeCorruptionLevelTo:
                    _biomeGraphicsInitializer.ChangeCorruptionLevel(_mapManager.GetMap().MapBiome, _gameState?.transpositionData?.patient?.MapData?.subBiomes ?? _biomeSo.GetBiomeData(_mapManager.GetMap().MapBiome).compatibleSubBiomes,
                        step.intParam, _gameState?.transpositionData?.patient?.MapData?.graphicParametersOverride, step.floatParam);
                    break;
                case StorytellingEventStep.eStorylineStepType.cancelMainObjectiveCompletion:
                    _transpositionObjectivesManager.CancelObjectiveCompletion();
                    break;
                case StorytellingEventStep.eStorylineStepType.saveEvent:
                    _gameState.progressionState.CompleteEvent(step.id);
                    break;
                case StorytellingEventStep.eStorylineStepType.setSkipVictoryMenu:
                    _gameState.transpositionData.patient.MapData.skipVictoryMenu = step.intParam > 0;
                    break;
                case StorytellingEventStep.eStorylineStepType.gameEvent:
                    _timeManager.ResolveGameEvent(step.id, () =>
                    {
                        isStepComplete = true;
                    });
                    yield return new WaitUntil(() => isStepComplete);
                    break;
                case StorytellingEventStep.eStorylineStepType.unlockObjective:
                    if ( _gameState.progressionState.objectivesInProgress.Find(x => x.id == step.id) == null && 
                        !_gameState.progressionState.completedObjectives.Contains(step.id))
                        _objectivesManager.UnlockObjective(step.id);
                    break;
                case StorytellingEventStep.eStorylineStepType.fadeMixerSnapshot:
                    _audioManager.FadeToMixerSnapshotData(step.id, step.floatParam);
                    break;
                case StorytellingEventStep.eStorylineStepType.enablePatientState:
                    _transpoUiManager.PatientStateWidget.EnableMenu();
                    break;
                case StorytellingEventStep.eStorylineStepType.progressionUnlock:
                    _gameState.progressionState.progressionUnlocks.Complete(step.id);
                    break;
                case StorytellingEventStep.eStorylineStepType.completeObjective:
                    _objectivesManager.CompleteObjective(step.id);
                    break;
                case StorytellingEventStep.eStorylineStepType.enableAwareness:
                    _transpoUiManager.AwarenessWidget.ToggleDisplay(true);
                    break;
                case StorytellingEventStep.eStorylineStepType.clearTileEffects:
                    _tileEffectManager.RemoveAllTileEffects();
                    break;
                case StorytellingEventStep.eStorylineStepType.rollCredits:
                    if (_creditsMenu != null)
                    {
                        _creditsMenu.Display(() =>
                        {
                            isStepComplete = true;
                        });
                        yield return new WaitUntil(() => isStepComplete);
                    }
                    break;
                case StorytellingEventStep.eStorylineStepType.pauseCombat:
                    _tbeManager.SetPaused(true);
                    break;
                case StorytellingEventStep.eStorylineStepType.unpauseCombat:
                    _tbeManager.SetPaused(false);
                    break;
            }
        }
        #region Logging_Region
#if ENABLE_LOGS
        WLog.Log("Finished storytelling event " + storytellingEvent.Id, WLog.LogLevel.fundamental);
#endif // ENABLE_LOGS
        #endregion Logging_Region
        if (!storytellingEvent.callbackBeforeLastStep)
        {
            WLog.Log("Late callback", WLog.LogLevel.fundamental);
            GameFlowManager.Instance.ReleaseLockLevel(lockId);
            lockId = -1;
            callback?.Invoke();
        }
    }

    string FindEntityId(string[] stringParams)
    {
        string param = stringParams.FirstOrDefault(x => x.Contains("entity="));
        if (string.IsNullOrEmpty(param))
        {
            return "";
        }
        else
        {
            return param.Split('=')[1];
        }
    }
    #endregion Methods

    #region ICallbackSubject
    ICallbackObserver callbackObserver;
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null) { return; }
        callbackObserver.Update(tag, subject, callback);
    }
    #endregion ICallbackSubject

    #region Constructor
    public StorytellingEventManager(GameDataDatabase gameDataDb, GameState gameState, DialogueManager dialogueManager, HubRoomManager hubRoomManager, UIManager transpoUiManager, TurnBasedEncounterManager tbeManager, 
        AudioManager audioManager, FTUETooltip ftueTooltip, PatientStabilityManager stabilityManager, AnimationManager animationManager, PostProcessManager postProcessManager, BiomeGraphicsManager biomeGraphicsInitializer, 
        MapManager mapManager, BiomeScriptableObject biomeSo, TranspositionObjectivesManager transpositionObjectivesManager, EntitySpawner entitySpawner, TimeManager timeManager, ObjectivesManager objectivesManager,
        TileEffectManager tileEffectManager, CreditsMenu creditsMenu)
    {
        _gameDataDb = gameDataDb;
        _gameState = gameState;
        _dialogueManager = dialogueManager;
        _hubRoomManager = hubRoomManager;
        _transpoUiManager = transpoUiManager;
        _tbeManager = tbeManager;
        _audioManager = audioManager;
        _ftueTooltip = ftueTooltip;
        _stabilityManager = stabilityManager;
        _animationManager = animationManager;
        _postProcessManager = postProcessManager;
        _biomeGraphicsInitializer = biomeGraphicsInitializer;
        _mapManager = mapManager;
        _biomeSo = biomeSo;
        _transpositionObjectivesManager = transpositionObjectivesManager;
        _entitySpawner = entitySpawner;
        _timeManager = timeManager;
        _objectivesManager = objectivesManager;
        _tileEffectManager = tileEffectManager;
        _creditsMenu = creditsMenu;
    }
    #endregion Constructor
}

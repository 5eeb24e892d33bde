using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using TMPro;
using Mitevel.Patterns;
using Mitevel.Coroutines;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Localization;
using Mitevel.Generation;
using Mitevel.Transposition;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.EventSystems;
using Febucci.UI;
using DigitalGlitches;
using UnityEngine.InputSystem;
using static UIUtility;
using System.Text;

#if UNITY_EDITOR
using UnityEditor;
#endif

public class VictoryMenu : MonoBehaviour, ICallbackSubject, ISubject
{
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private VictoryMenuAnimation _victoryAnimation;
    [SerializeField] private VictoryMenuAnimation _failureAnimation;
    
    private AudioManager _audioManager;

    // Victory menu
    [SerializeField] private GameObject _menuObject;
    [SerializeField] private CanvasGroup _prowessCg;
    public bool IsVictoryMenuUp {get; private set;}

    // End part
    [SerializeField] private CanvasGroup _endCg;
    [SerializeField] private CanvasGroup _rewardCg;
    [SerializeField] private CanvasGroup _patientCg;
    [SerializeField] private CanvasGroup _buttonCg;
    [SerializeField] private Gradient2 _bgGradient;
    [SerializeField] private UnityEngine.UI.Image _frameGlowImg;
    [SerializeField] private Image _raycastFader;

    [SerializeField] private GlitchEffect _titleGlitch;
    [SerializeField] private GlitchEffect _gradientGlitch;
    [SerializeField] private UnityEngine.Gradient _successTitleBackgroundGradient;
    [SerializeField] private UnityEngine.Gradient _successTitleLineGradient;
    [SerializeField] private UnityEngine.Gradient _failureTitleBackgroundGradient;
    [SerializeField] private UnityEngine.Gradient _failureTitleLineGradient;
    [SerializeField] private UnityEngine.Gradient _insightTitleBackgroundGradient;
    [SerializeField] private UnityEngine.Gradient _insightTitleLineGradient;

    [SerializeField] private Gradient2 _titleBackground;
    [SerializeField] private Gradient2 _titleLineTop;
    [SerializeField] private Gradient2 _titleLineBot;

    // Reward panel
    [SerializeField] private CanvasGroup _patientRewardCg;
    [SerializeField] private TextMeshProUGUI _rewardCount;
    [SerializeField] private TextMeshProUGUI _rewardCountWarningText;
    [SerializeField] private Transform _rewardToggleParent;
    [SerializeField] private TextMeshProUGUI _patientCurrencyReward;
    [SerializeField] private TextMeshProUGUI _patientXPReward;
    [SerializeField] private GameObject[] _patientItemRewardGos;
    [SerializeField] private GameObject _patientRewardFailureOverlay;
    [SerializeField] private GraphicGroup _patientSuccessDependentGraphics;
    private GenericItemDraggable[] _patientItemRewards;
    private List<Toggle> _rewardToggles;
    private List<Tween> _baseRewardGlowTweens;

    // Loot panel
    [SerializeField] private CanvasGroup _lootCg;
    [SerializeField] private RectTransform _itemLootParent;
    [SerializeField] private RectTransform _itemLootSlotPrefab;
    [SerializeField] private RectTransform _currencyLootParent;
    private List<RectTransform> _lootSlotRts;

    // Currency panel
    [SerializeField] private CanvasGroup _currencyCg;
    [SerializeField] private TextMeshProUGUI _addedCurrencyText;
    [SerializeField] private TextMeshProUGUI _currencyInsightBonus;
    private int _tweenedCurrencyValue;

    // Experience panel
    [SerializeField] private CanvasGroup _experienceCg;
    [SerializeField] private TextMeshProUGUI _levelValueText;
    [SerializeField] private TextMeshProUGUI _addedXpText;
    [SerializeField] private TextMeshProUGUI _currentXpText;
    [SerializeField] private TextMeshProUGUI _levelUpFeedback;
    [SerializeField] private TextMeshProUGUI _levelUpDetailFeedback;
    [SerializeField] private Image _currentXpGauge;
    [SerializeField] private TextMeshProUGUI _xpInsightBonus;
    private int _tweenedEarnedXpValue;

    // Story panel
    [SerializeField] private Image _patientPortraitFrame;
    [SerializeField] private Image _patientPortrait;
    [SerializeField] private TextMeshProUGUI _patientNameText;
    [SerializeField] private TextMeshProUGUI _patientTriviaText;
    [SerializeField] private TextMeshProUGUI _patientConclusionText;
    [SerializeField] private TextAnimatorPlayer _patientConclusionAnim;
    [SerializeField] private TextMeshProUGUI _proceedButtonText;

    // Reputation panel
    [SerializeField] private TextMeshProUGUI _successLabel;
    [SerializeField] private TextMeshProUGUI _reputationValue;
    [SerializeField] private TextMeshProUGUI _reputationLabel;
    [SerializeField] private Image _reputationLine;
    [SerializeField] private TextMeshProUGUI _currentReputationThresholdTm;
    [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent _currentReputationThresholdLs;
    [SerializeField] private TextMeshProUGUI _nextReputationThresholdTm;
    [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent _nextReputationThresholdLs;
    [SerializeField] private TextMeshProUGUI _curentReputation;
    [SerializeField] private float _timeToFillFullReputationBar = 2f;
    [SerializeField] private float _minReputationBarFillTime = 0.5f;
    [SerializeField] private Image _reputationGauge;
    [SerializeField] private Image _reputationGaugeFrame;

    // Prowess panel
    [SerializeField] private RectTransform _prowessStuntsParent;
    [SerializeField] private RectTransform _insightThresholdDisplayParent;
    [SerializeField] private CanvasGroup _knowledgeShardsCg;
    [SerializeField] private TextMeshProUGUI _knowledgeShardsValueTm;
    [SerializeField] private InsightGaugeWidget _prowessGaugeWidget;
    [SerializeField] private GameObject _insightThresholdDisplayPrefab;
    [SerializeField] private TextMeshProUGUI _shardsInsightBonus;
    
    // Game data
    private TurnBasedEncounterManager _tbeManager;
    private TranspositionInventoryUI _inventoryUi;
    private GameState _gameState;
    private GameDataDatabase _gameDb;
    private IconsScriptableObject _iconsSo;

    // Misc
    private HoverTooltip _hoverTooltip;
    private RoomCompletionRewardPanel _roomCompletionPanel;
    private int _selectedRewardCount;
    private int _earnedRewardCount;
    
    private int _lockId;
    
    private int _reputationBeforeTransposition;
    
    private SoundObject _xpGaugeFillSoundObject;
    private SoundObject _reputationGaugeFillSoundObject;
    
    #region Initialization
    public void Initialize(TurnBasedEncounterManager tbeManager, TranspositionInventoryUI inventoryUi, GameState gameState, GameDataDatabase gameDb, IconsScriptableObject iconsSo, AudioManager audioManager, RoomCompletionRewardPanel roomCompletionPanel)
    {
        _tbeManager = tbeManager;
        _inventoryUi = inventoryUi;
        _gameState = gameState;
        _gameDb = gameDb;
        _iconsSo = iconsSo;
        _audioManager = audioManager;
        _hoverTooltip = FindObjectOfType<HoverTooltip>();
        _roomCompletionPanel = roomCompletionPanel;
        
        _reputationBeforeTransposition = _gameState.isInitialized && _gameState.transpositionData?.patient != null ? _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputation : 0;
        
        InitializePatientItemRewards();
        InitializeItemLootSlots();
    }
    #endregion
    #region Flow
    public void Display()
    {
        _audioManager?.ReleaseAll();
        
        Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier(0);
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        
        _gameState.transpositionData.success = true;
        _hoverTooltip?.HideHoverTooltip();
        IsVictoryMenuUp = true;
        _gameState.transpositionData?.StopTranspositionTimer();

        if (_gameState.transpositionData != null && _gameState.transpositionData.patient != null && !_gameState.transpositionData.simulator)
        {
            var builder = new StringBuilder();
            
            if (!_gameState.transpositionData.damageDealtThisTurn.NullOrEmpty())
            {
                _gameState.transpositionData.averageDamageDealtEachTurn.Add(_gameState.transpositionData.damageDealtThisTurn.SafeIntSum());
            }
            _gameState.transpositionData.damageDealtThisTurn.Clear();
            
            if (!_gameState.transpositionData.averageDamageDealtEachTurn.NullOrEmpty())
            {
                builder.Append($"\"transposition_average_damage\":{_gameState.transpositionData.averageDamageDealtEachTurn.SafeIntSum() / _gameState.transpositionData.averageDamageDealtEachTurn.Count},");
            }
            
            builder.Append($"\"awareness_used\":{_gameState.transpositionData.awarenessSpent},");
            builder.Append($"\"awareness_left\":{Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness},");
            builder.Append($"\"transposition_duration\":{_gameState.transpositionData.durationInSeconds},");
            builder.Append($"\"transposition_boss_turns\":{_gameState.transpositionData.bossCombatDurationInTurns},");
            builder.Append($"\"transposition_result\":{2},");

            var items = _inventoryUi.GetInventoryLootDraggables();
            if (!items.NullOrEmpty())
            {
                string[] ids = items.Select(x => x.Item.GetDataId()).ToArray();

                builder.Append($"\"transposition_looted\":[");
                for (int i = 0; i < ids.Length;i++)
                {
                    builder.Append($"\"{ids[i]}\"");
                    if (i < ids.Length - 1)
                    {
                        builder.Append(",");
                    }
                }
                builder.Append($"],");
            }
            
            builder.Append($"\"explored_depth1\":{_gameState.transpositionData.exploredDepths[0]},");
            builder.Append($"\"explored_depth2\":{_gameState.transpositionData.exploredDepths[1]},");
            builder.Append($"\"explored_depth3\":{_gameState.transpositionData.exploredDepths[2]},");
            
            builder.Append($"\"transposition\":{{");
            builder.Append($"\"tier\":{((int) _procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) / 2) + 1},");
            builder.Append($"\"quality\":{(int) _gameState.transpositionData.patient.Quality},");
            builder.Append($"\"enhance_level\":{_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel},");
            builder.Append($"\"sub_biome\":\"{_gameState.transpositionData.patient.MapData.subBiomes}\",");
            builder.Append($"\"transposition_objective\":\"{_gameState.transpositionData.patient.MapData.mapObjective.objectiveDataId}\",");
            builder.Append($"\"unique_patient_id\":\"{(_gameState.transpositionData.patient.IsUnique ? _gameState.transpositionData.patient.Id : string.Empty)}\"");
            builder.Append($"}}");

            Singleton<AnalyticsManager>.Instance.SendEvent("transposition_ended", builder.ToString());
        }

        DisplayRewards();
    }

    public void DisplayRewards()
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayRewardsRoutine());
    }

    private IEnumerator DisplayRewardsRoutine()
    {
        if (!IsVictoryMenuUp)
        {
            Display();
            yield break;
        }

        yield return new WaitUntil(() => !_roomCompletionPanel.IsUp);
        
        _prowessCg.alpha = 0f;
        _prowessCg.blocksRaycasts = false;
        _prowessCg.gameObject.SetActive(false);
        
        _rewardCg.gameObject.SetActive(false);
        _patientRewardCg.alpha = 0f;
        _lootCg.alpha = 0f;
        _lootCg.blocksRaycasts = false;
        _currencyCg.alpha = 0f;
        _currencyCg.blocksRaycasts = false;
        _experienceCg.alpha = 0f;
        _experienceCg.blocksRaycasts = false;
        _buttonCg.alpha = 0f;
        _buttonCg.interactable = false;

        _endCg.gameObject.SetActive(true);

        yield return AnimateTitleIn(true);
        
        if (TranspositionOrchestrator.IsDebugRun)
        {
            WLog.LogWarning("Interrupting reward panel display since TranspositionOrchestrator.IsDebugRun = true");
            yield break;
        }

        if (_gameState.isInitialized && _gameState.transpositionData != null)
        {
            if (!_gameState.transpositionData.patient.MapData.hideProwess && !_gameState.transpositionData.patient.MapData.disablePatientState)
            {
                DisplayProwessRewards();
            }
            else
            {
                DisplayPatientReward();
            }
        }
    }

    public void Hide()
    {
        _menuObject.SetActive(false);
        IsVictoryMenuUp = false;
    }

    private void DisplayFailureInternal()
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayFailureInternalRoutine());
    }

    private IEnumerator DisplayFailureInternalRoutine()
    {
        yield return new WaitUntil(() => !_roomCompletionPanel.IsUp);
        
        IsVictoryMenuUp = true;

        _prowessCg.gameObject.SetActive(false);
        
        _gameState.transpositionData.success = false;
        _menuObject.SetActive(true);
        _endCg.gameObject.SetActive(true);

        _successLabel.color = _uiGraphicsSo.victoryMenuDefeatSuccessTitleColor;
        _bgGradient.EffectGradient = _uiGraphicsSo.victoryMenuDefeatBgGradient;
        _frameGlowImg.color = _uiGraphicsSo.victoryMenuDefeatFrameGlowColor;
        
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Transposition failure");
        
        yield return AnimateTitleIn(false);

        _rewardCg.gameObject.SetActive(true);
        DisplayPatientRewardOnFailureRoutine();
        
        if (_gameState.transpositionData?.patient != null)
        {
            _gameState.progressionState.currentTranspositionData = null;
        }

        if (_gameState.transpositionData?.patient == null || !_gameState.transpositionData.patient.MapData.rewardsLostOnFailure)
        {
            _inventoryUi.SaveToGameState();
        }

        SaveTranspositionFailed();
    }

    public void DisplayFailure()
    {
        if (!_gameState.isInitialized || IsVictoryMenuUp)
        {
            return;
        }
        _audioManager?.ReleaseAll();
        _gameState.transpositionData?.StopTranspositionTimer();

        if (_gameState.transpositionData != null && _gameState.transpositionData.patient != null && !_gameState.transpositionData.simulator)
        {
            var builder = new StringBuilder();
            
            if (!_gameState.transpositionData.damageDealtThisTurn.NullOrEmpty())
            {
                _gameState.transpositionData.averageDamageDealtEachTurn.Add(_gameState.transpositionData.damageDealtThisTurn.SafeIntSum());
            }
            _gameState.transpositionData.damageDealtThisTurn.Clear();
            
            if (!_gameState.transpositionData.averageDamageDealtEachTurn.NullOrEmpty())
            {
                builder.Append($"\"transposition_average_damage\":{_gameState.transpositionData.averageDamageDealtEachTurn.SafeIntSum() / _gameState.transpositionData.averageDamageDealtEachTurn.Count},");
            }
            
            builder.Append($"\"awareness_used\":{_gameState.transpositionData.awarenessSpent},");
            builder.Append($"\"awareness_left\":{Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().Awareness},");
            builder.Append($"\"transposition_duration\":{_gameState.transpositionData.durationInSeconds},");
            builder.Append($"\"transposition_boss_turns\":{_gameState.transpositionData.bossCombatDurationInTurns},");
            if (_gameState.transpositionData.abandoned)
            {
                builder.Append($"\"transposition_result\":{0},");
            }
            else if (_gameState.transpositionData.failureAfterReload)
            {
                builder.Append($"\"transposition_result\":{-1},");
            }
            else
            {
                builder.Append($"\"transposition_result\":{1},");
            }

            var items = _inventoryUi.GetInventoryLootDraggables();
            if (!items.NullOrEmpty())
            {
                string[] ids = items.Select(x => x.Item.GetDataId()).ToArray();

                builder.Append($"\"transposition_looted\":[");
                for (int i = 0; i < ids.Length;i++)
                {
                    builder.Append($"\"{ids[i]}\"");
                    if (i < ids.Length - 1)
                    {
                        builder.Append(",");
                    }
                }
                builder.Append($"],");
            }
            
            builder.Append($"\"explored_depth1\":{_gameState.transpositionData.exploredDepths[0]},");
            builder.Append($"\"explored_depth2\":{_gameState.transpositionData.exploredDepths[1]},");
            builder.Append($"\"explored_depth3\":{_gameState.transpositionData.exploredDepths[2]},");
            
            builder.Append($"\"transposition\":{{");
            builder.Append($"\"tier\":{((int) _procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) / 2) + 1},");
            builder.Append($"\"quality\":{(int) _gameState.transpositionData.patient.Quality},");
            builder.Append($"\"enhance_level\":{_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel},");
            builder.Append($"\"sub_biome\":\"{_gameState.transpositionData.patient.MapData.subBiomes}\",");
            builder.Append($"\"transposition_objective\":\"{_gameState.transpositionData.patient.MapData.mapObjective.objectiveDataId}\",");
            builder.Append($"\"unique_patient_id\":\"{(_gameState.transpositionData.patient.IsUnique ? _gameState.transpositionData.patient.Id : string.Empty)}\"");
            builder.Append($"}}");

            Singleton<AnalyticsManager>.Instance.SendEvent("transposition_ended", builder.ToString());
        }
        
        if (_gameState.transpositionData?.patient?.MapData?.skipVictoryMenu == true)
        {
            DisplaySkippedMenuFailure();
            return;
        }

        DisplayFailureInternal();
    }

    public void DisplaySkippedMenuFailure()
    {
        UpdateLevel(skipVisualFeedback: true);
        _inventoryUi.SaveToGameState();
        _gameState.progressionState.currentTranspositionData = null;
        
        SaveTranspositionFailed();
        BackToHub();
    }

    public void SaveTranspositionFailed()
    {
        if (!_gameState.isInitialized)
        {
            return;
        }

        _gameState.hubState.scheduledTimePass = 1;
        _gameState.hubState.scheduledBackFromTranspoEvents = true;
        var patientInstance = _gameDb.GetPatientInstance(_gameState.transpositionData.patient.Id);

        var areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        if (areaState.reputationLevel != ReputationLevel.renowned && areaState.reputation < _gameState.hubState.currentArea.GetReputationLevelData(ReputationLevel.renowned).reputationThreshold)
        {
            areaState.reputation = Mathf.Clamp(areaState.reputation - Mathf.RoundToInt(_gameState.transpositionData.patient.MapData.mapReward.reputation * _gameState.transpositionData.reputationLossMultiplier), 0, 500);

            int repThreshold = _gameState.hubState.currentArea.GetReputationLevelData(areaState.reputationLevel).reputationThreshold;
            if (areaState.reputation < repThreshold)
            {
                areaState.reputation = repThreshold;
            }
        }

        // Event stuff
        if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 1)
        {
            _gameState.progressionState.CompleteEvent("Second patient complete");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("First failure"))
        {
            _gameState.progressionState.CompleteEvent("First failure");
        }

        if (patientInstance != null && patientInstance.Id == "MainStory_Maurel" && !_gameState.progressionState.completedEventIds.Contains("Ready to unlock log"))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock log");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Ready to unlock log") && _gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2"))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock log");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Transposed in seluse") && _gameState.hubState.currentArea.Id == "bcc24314-0507-4b83-a4cd-44e18ed97d7f")
        {
            _gameState.progressionState.CompleteEvent("Transposed in seluse");
        }

        if (_gameState.progressionState.completedEventIds.Contains("Transposed in seluse") && !_gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2") && _gameState.hubState.currentArea.Id == "bcc24314-0507-4b83-a4cd-44e18ed97d7f")
        {
            _gameState.progressionState.CompleteEvent("Transposed in seluse 2");
        }
        else if(_gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2") && !_gameState.progressionState.completedEventIds.Contains("Ready to unlock fusion"))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock fusion");
        }
        else if(!_gameState.progressionState.completedEventIds.Contains("Transposed in visserct") && _gameState.progressionState.completedEventIds.Contains("Ready to unlock fusion") && _gameState.hubState.currentArea.Id == "9be0cf5a-b878-4719-ac75-71b3603262c4")
        {
            _gameState.progressionState.CompleteEvent("Transposed in visserct");
        }
        else if(_gameState.progressionState.completedEventIds.Contains("Transposed in visserct") && !_gameState.progressionState.completedEventIds.Contains("Transposed in visserct 2") && _gameState.hubState.currentArea.Id == "9be0cf5a-b878-4719-ac75-71b3603262c4")
        {
            _gameState.progressionState.CompleteEvent("Transposed in visserct 2");
        }
        
        if (!_gameState.progressionState.completedEventIds.Contains("Transposed in Abaddon") && _gameState.hubState.currentArea.Id == "1b2bef7f-b078-405e-98cf-3159aafb3804")
        {
            _gameState.progressionState.CompleteEvent("Transposed in Abaddon");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Ready to unlock alteration") && (_gameState.hubState.currentArea.Id == "db8e8612-fd58-4e89-889c-21c378f0b01e" ||
                                                                                                           _gameState.hubState.currentArea.Id == "ce40b8ac-a531-4692-a524-8e7d3e736f2f" ||
                                                                                                           _gameState.progressionState.unlockedTranspositionDepth >= 2 && _gameState.hubState.timeState.currentDay >= 20 && !_gameState.progressionState.completedEventIds.Contains("SuspiciousOldManPostTransposition") && (areaState.reputationLevel == ReputationLevel.unwelcome || _gameState.progressionState.completedEventIds.Contains("SuspiciousOldManArrives"))))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock alteration");
        }
        
        _gameState.progressionState.playerStateMetadata.concludedTranspositions++;

        if (((int) _gameState.transpositionData.patient.MapData.subBiomes & ((int) _gameState.transpositionData.patient.MapData.subBiomes - 1)) == 0 && _gameState.transpositionData.patient.MapData.subBiomes != 0)
        {
            _gameState.progressionState.playerStateMetadata.concludedTranspositionsBySubBiomes[_gameState.transpositionData.patient.MapData.subBiomes]++;
        }
        if (patientInstance != null && !patientInstance.DoesComeBackAfterFailure)
        {
            if (!_gameState.progressionState.uniquePatientsDone.Contains(_gameState.transpositionData.patient.Id))
            {
                _gameState.progressionState.uniquePatientsDone.Add(_gameState.transpositionData.patient.Id);
            }
        }

        _gameState.SaveProgressionData();
        _gameState.SaveHubData();
        _gameState.SaveSettings();
    }

    public void BackToHub()
    {
        Singleton<SceneLoader>.Instance.LoadScene(SceneLoader.eScene.Hub);
    }
    #endregion

    public void RestartScene()
    {
        WLog.LogWarning("Calling RestartScene()");
        Singleton<SceneLoader>.Instance.RestartScene();
    }
    #region Methods
    public void Continue()
    {
        Singleton<GameFlowManager>.Instance.SetTimeFlowMultiplier();
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
        _tbeManager.SetPaused(false);

        Hide();
        CallbackNotify(AudioVisualEventOrchestrator.CONTINUE_AFTER_VICTORY, null, null);
    }


    #endregion

    #region Coroutines
    private IEnumerator AnimateTitleIn(bool success)
    {
        _menuObject.SetActive(true);
        SetMenuInputsLocked(true);

        _titleGlitch.enabled = success && _gameState?.transpositionData?.patient?.MapData != null && _gameState.transpositionData.patient.MapData.glitchVictoryMenu;
        _gradientGlitch.enabled = success && _gameState?.transpositionData?.patient?.MapData != null && _gameState.transpositionData.patient.MapData.glitchVictoryMenu;
        bool showingInsight = _gameState?.transpositionData?.patient?.MapData != null && !_gameState.transpositionData.patient.MapData.hideProwess && !_gameState.transpositionData.patient.MapData.disablePatientState;

        if (success)
        {
            _successLabel.text = _titleGlitch.enabled ? "FATAL ERROR" : "Transposition successful";
            _titleBackground.EffectGradient = showingInsight ? _insightTitleBackgroundGradient : _successTitleBackgroundGradient;
            _titleLineTop.EffectGradient = showingInsight ? _insightTitleLineGradient : _successTitleLineGradient;
            _titleLineBot.EffectGradient = showingInsight ? _insightTitleLineGradient : _successTitleLineGradient;
            
            _reputationLabel.color = _uiGraphicsSo.mitevelCyan;
            
            _reputationLine.color = _uiGraphicsSo.mitevelCyan;
            
            _bgGradient.EffectGradient = showingInsight ? _uiGraphicsSo.victoryMenuInsightBgGradient : _uiGraphicsSo.victoryMenuRewardBgGradient;
            _frameGlowImg.color = showingInsight ? _uiGraphicsSo.victoryMenuInsightFrameGlowColor : _uiGraphicsSo.victoryMenuRewardFrameGlowColor;
        }
        else
        {
            _titleBackground.EffectGradient = _failureTitleBackgroundGradient;
            _titleLineTop.EffectGradient = _failureTitleLineGradient;
            _titleLineBot.EffectGradient = _failureTitleLineGradient;
            _successLabel.text = "Transposition failed";
            
            _reputationLabel.color = _uiGraphicsSo.highlightPink;
            _reputationLine.color = _uiGraphicsSo.highlightPink;
        }

        if (success && showingInsight)
        {
            _successLabel.color = _uiGraphicsSo.victoryMenuInsightSuccessTitleColor;
        }

        if (success)
        {
            yield return _victoryAnimation.Animate(ReleaseAnimationSFX, _titleGlitch.enabled);
        }
        else
        {
            yield return _failureAnimation.Animate(ReleaseAnimationSFX, _titleGlitch.enabled);
        }

        SetMenuInputsLocked(false);
    }

    private void ReleaseAnimationSFX()
    {
        _audioManager.ReleaseAll(false);
    }

    private void DisplayLoot()
    {
        _inventoryUi.ReparentAllTooltipsTo(_menuObject.GetComponent<RectTransform>());

        var items = _inventoryUi.GetInventoryLootDraggables();
        var scale = new Vector3(0.85f, 0.85f, 1f);

        var sizeDelta = new Vector2(75f,75f);
        
        for (int i = 0; i < items.Count; i++)
        {
            var draggable = items[i];
            if (draggable.Item.Count == 0)
            {
                WLog.LogWarning("Abnormal count 0 in DisplayLoot for item " + draggable.Item.GetDataId());
            }
            
            WLog.Log("Adding draggable " + draggable.BaseGameObject.name + " to loot");
            if (i >= _lootSlotRts.Count)
            {
                AddItemLootSlotLine();
            }
            
            draggable.BaseGameObject.transform.SetParent(_lootSlotRts[i].GetChild(0));
            draggable.AssignPosition(Vector2.zero);
            draggable.BaseGameObject.transform.localScale = scale;
            draggable.SetBaseScale(scale);
            draggable.RT.sizeDelta = sizeDelta;
        }

        _itemLootParent.sizeDelta = new Vector2(
            _itemLootParent.sizeDelta.x,
            (_lootSlotRts.Count / _uiGraphicsSo.victoryMenuItemLootPerLine) * _uiGraphicsSo.victoryMenuItemLootOffset.y + 10f
            );
    }

    private void AddItemLootSlotLine()
    {
        int initialRectCount = _lootSlotRts.Count;

        for (int i = 0; i < _uiGraphicsSo.victoryMenuItemLootPerLine; i++)
        {
            var pos = _uiGraphicsSo.victoryMenuItemLootZeroPos +
                new Vector2(
                    (((initialRectCount + i) % _uiGraphicsSo.victoryMenuItemLootPerLine) * _uiGraphicsSo.victoryMenuItemLootOffset.x),
                    ((initialRectCount + i) / _uiGraphicsSo.victoryMenuItemLootPerLine) * -_uiGraphicsSo.victoryMenuItemLootOffset.y);
            var rect = Instantiate(_itemLootSlotPrefab, _itemLootParent).GetComponent<RectTransform>();
            rect.anchoredPosition = pos;
            rect.SetAsFirstSibling();
            _lootSlotRts.Add(rect);
        }
    }

    private int SetupCurrencyLoot()
    {
        var currencyDraggables = _inventoryUi.GetCurrencyLootDraggables();
        int totalCurrency = 0;

        var scale = new Vector3(0.75f, 0.75f, 1f);

        for (int i = 0; i < currencyDraggables.Count; i++)
        {
            var draggable = currencyDraggables[i];
            if (draggable.Item.Count == 0)
            {
                WLog.LogWarning("Abnormal count 0 in DisplayCurrencyLoot for item " + draggable.Item.GetDataId());
            }

            WLog.Log("Adding currency draggable " + draggable.BaseGameObject.name + " to loot");
            draggable.CG.alpha = 0f;
            draggable.BaseGameObject.transform.SetParent(_currencyLootParent);
            draggable.AssignPosition(_uiGraphicsSo.victoryMenuCurrencyLootZeroPos + new Vector2(_uiGraphicsSo.victoryMenuCurrencyLootOffset.x * i, 0f));
            draggable.BaseGameObject.transform.localScale = scale;
            draggable.SetBaseScale(scale);
            totalCurrency += draggable.Item.GetValue() * draggable.Item.Count;
        }

        return totalCurrency;
    }

    private IEnumerator AnimateCurrencyLoot()
    {
        var currencyDraggables = _inventoryUi.GetCurrencyLootDraggables();
        
        for (int i = 0; i < currencyDraggables.Count; i++)
        {
            currencyDraggables[i].CG.DOFade(1f, _uiGraphicsSo.victoryMenuCurrencyItemFadeInDuration).SetUpdate(true);
            yield return new WaitForSecondsRealtime(_uiGraphicsSo.victoryMenuCurrencyItemFadeInOffsetDelay);
        }

        Notify("Victory menu show memories", null);
    }

    private void UpdateLevel(bool rewardsLostOnFailure = false, bool skipVisualFeedback = false)
    {
        var character = _gameState.characterState.characterData;
        var patientQuality = _procGenSo.patientQualityGameplay[(int) _gameState.transpositionData.patient.Quality];
        _gameState.transpositionData.totalEntityXp = Mathf.RoundToInt(_gameState.transpositionData.totalEntityXp * patientQuality.xpRewardMultiplier);
        int xpGain = _gameState.transpositionData.success ?
            Mathf.RoundToInt((_gameState.transpositionData.totalEntityXp + _gameState.transpositionData.patient.MapData.mapReward.experience) * _gameState.transpositionData.xpMultiplier) :
            Mathf.RoundToInt(_gameState.transpositionData.totalEntityXp * _gameState.transpositionData.xpMultiplier * _procGenSo.xpMultiplierOnFailure);

        if (rewardsLostOnFailure || character.LevelData.Level >= 100)
        {
            xpGain = 0;
        }
        
        int baseLevel = character.LevelData.Level;
        int baseExp = character.LevelData.CurrentLevelExperience;
        
        character.AddToCharacterXp(xpGain);
        
        if (skipVisualFeedback)
        {
            return;
        }
        
        var levelsGained = character.LevelData.Level - baseLevel;
        if (levelsGained > 0)
        {
            _levelUpFeedback.transform.parent.gameObject.SetActive(true);
            _levelUpFeedback.transform.parent.localScale = Vector3.zero;
            _levelUpFeedback.text = "LEVEL +" + levelsGained.ToString();
            _levelUpFeedback.transform.parent.DOScale(1f, _uiGraphicsSo.victoryMenuLevelUpScaleInDuration).SetUpdate(true).OnComplete(() =>
            {
                _levelUpFeedback.transform.parent.DOScale(_uiGraphicsSo.victoryMenuLevelUpMaxScale, _uiGraphicsSo.victoryMenuLevelUpBounceDuration).SetUpdate(true).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.OutCubic).SetUpdate(true);
            });

            _levelUpDetailFeedback.text =
                "+" + levelsGained.ToString() + " Learning points\n+" + (30 * levelsGained).ToString() +
                " HP\n+" + (130 * levelsGained).ToString() + " Discipline";
        }
        else
        {
            _levelUpFeedback.transform.parent.gameObject.SetActive(false);
        }
        
        _levelValueText.text = baseLevel.ToString();
        _tweenedEarnedXpValue = 0;
        _addedXpText.rectTransform.localScale = Vector3.one;
        DOTween.To(() => _tweenedEarnedXpValue, (int x) => _tweenedEarnedXpValue = x, xpGain, _uiGraphicsSo.victoryMenuEarnedExperienceTweenToFinalValueDuration).SetUpdate(true).OnUpdate(() =>
        {
            _addedXpText.text = "+" + _tweenedEarnedXpValue.ToString();
        });
        _addedXpText.rectTransform.DOScale(_uiGraphicsSo.victoryMenuEarnedExperienceMaxScale, _uiGraphicsSo.victoryMenuEarnedExperienceBounceDuration).SetUpdate(true).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
        _currentXpText.text = _gameState.characterState.characterData.LevelData.CurrentLevelExperience.ToString() + "/" + _gameState.characterState.characterData.LevelData.XpToNextLevel.ToString();

        if (xpGain <= 0)
        {
            _currentXpGauge.fillAmount = (float) baseExp / _gameState.characterState.characterData.LevelData.XpToNextLevel;
            return;
        }
        
        _xpGaugeFillSoundObject = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "XP gauge fill");
        FillExperienceGauge(levelsGained, baseExp, baseLevel);
    }

    private void FillExperienceGauge(int addedLevels, int startingXpValue, int currentLevel)
    {
        if (addedLevels > 0)
        {
            _currentXpGauge.fillAmount = (float) startingXpValue / _gameState.characterState.characterData.LevelData.XpToNextLevel;
            
            _currentXpGauge.DOFillAmount(1f, _uiGraphicsSo.victoryMenuEarnedExperienceTweenToFinalValueDuration * 0.5f).SetUpdate(true).OnComplete(() =>
            {
                _levelValueText.text = (currentLevel + 1).ToString();
                FillExperienceGauge(addedLevels - 1, 0, currentLevel + 1);
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Level up");
            });
        }
        else
        {
            _currentXpGauge.fillAmount = (float) startingXpValue / _gameState.characterState.characterData.LevelData.XpToNextLevel ;
            float xpToFill = _gameState.characterState.characterData.LevelData.CurrentLevelExperience;
            float xpNeeded = _gameState.characterState.characterData.LevelData.XpToNextLevel;
            float targetValue = xpToFill / xpNeeded;
            
            _currentXpGauge.DOFillAmount(targetValue, _uiGraphicsSo.victoryMenuEarnedExperienceTweenToFinalValueDuration).SetUpdate(true).OnComplete(() =>
            {
                _audioManager.ReleaseSoundObject(_xpGaugeFillSoundObject);
            });
        }
    }

    private int UpdateCurrency(int itemValue, bool rewardsLostOnFailure = false)
    {
        int amountToAdd = _gameState.transpositionData.success ?
            Mathf.RoundToInt((_gameState.transpositionData.patient.MapData.mapReward.currency + itemValue) * _gameState.transpositionData.currencyMultiplier) :
            itemValue;
        _gameState.characterState.AddToCurrency(amountToAdd);
        _gameState.progressionState.playerStateMetadata.totalCurrencyCollected += amountToAdd;

        _addedCurrencyText.rectTransform.localScale = Vector3.one;
        _addedCurrencyText.rectTransform.DOScale(_uiGraphicsSo.victoryMenuEarnedCurrencyMaxScale, _uiGraphicsSo.victoryMenuEarnedCurrencyBounceDuration).SetUpdate(true).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
        _tweenedCurrencyValue = 0;
        DOTween.To(() => _tweenedCurrencyValue, x => _tweenedCurrencyValue = x, Mathf.RoundToInt(itemValue * _gameState.transpositionData.currencyMultiplier), _uiGraphicsSo.victoryMenuTotalCurrencyTweenToFinalValueDuration).OnUpdate(() =>
        {
            _addedCurrencyText.text = _tweenedCurrencyValue.ToString("N0") + "<sprite name=\"Currency_icon\">";
        }).SetUpdate(true);

        return amountToAdd;
    }

    private void AddPatientItemRewards()
    {
        _gameState.transpositionData.patient.MapData.mapReward.ApplyRewardSelection(_gameState.progressionState);
        
        var items = _gameState.transpositionData.patient.MapData.mapReward.items;

        if (items == null)
        {
            return;
        }
        
        for (int i = 0, l = items.Count; i < l; i++)
        {
            _inventoryUi.AddItem(items[i]);
        }
    }

    private void UpdateProgressionOnSuccess()
    {
        var uniquePatient = _gameDb.GetPatientInstance(_gameState.transpositionData.patient.Id);
        
        // Reputation change
        var areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        areaState.reputation = Mathf.Clamp(areaState.reputation + Mathf.RoundToInt(_gameState.transpositionData.patient.MapData.mapReward.reputation * _gameState.transpositionData.reputationGainMultiplier), 0, 500);

        if (areaState.reputationLevel != ReputationLevel.renowned)
        {
            var newRepLevel = Area.GetReputationLevel(_gameState.hubState.currentArea, areaState.reputation);
            if (areaState.reputationLevel != newRepLevel)
            {
                areaState.reputationLevel = newRepLevel;
                _gameState.hubState.scheduledReputationThresholdReach = newRepLevel;

                Singleton<AnalyticsManager>.Instance.SendEvent("new_reputation_threshold", $"\"reputation_level\":{(int) newRepLevel}");
            }
        }

        if (_gameState.transpositionData.patient.Id == "FirstPatient")
        {
            _gameState.progressionState.hasFinishedFirstMap = true;
        }
        
        // Event stuff
        if (_gameState.transpositionData.patient.Id == "MainStory_BrokenFather" || _gameState.transpositionData.patient.Id == "MainStory_AbandonedChild")
        {
            _gameState.progressionState.CompleteEvent("Father or daughter done");
        }

        if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 1)
        {
            _gameState.progressionState.CompleteEvent("Second patient complete");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Ready to unlock log") && _gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2"))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock log");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Transposed in seluse") && _gameState.hubState.currentArea.Id == "bcc24314-0507-4b83-a4cd-44e18ed97d7f")
        {
            _gameState.progressionState.CompleteEvent("Transposed in seluse");
        }

        if (_gameState.progressionState.completedEventIds.Contains("Transposed in seluse") && !_gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2") && _gameState.hubState.currentArea.Id == "bcc24314-0507-4b83-a4cd-44e18ed97d7f")
        {
            _gameState.progressionState.CompleteEvent("Transposed in seluse 2");
        }
        else if(_gameState.progressionState.completedEventIds.Contains("Transposed in seluse 2") && !_gameState.progressionState.completedEventIds.Contains("Ready to unlock fusion"))
        {
            _gameState.progressionState.CompleteEvent("Ready to unlock fusion");
        }
        else if(!_gameState.progressionState.completedEventIds.Contains("Transposed in visserct") && _gameState.progressionState.completedEventIds.Contains("Ready to unlock fusion") && _gameState.hubState.currentArea.Id == "9be0cf5a-b878-4719-ac75-71b3603262c4")
        {
            _gameState.progressionState.CompleteEvent("Transposed in visserct");
        }
        else if(_gameState.progressionState.completedEventIds.Contains("Transposed in visserct") && !_gameState.progressionState.completedEventIds.Contains("Transposed in visserct 2") && _gameState.hubState.currentArea.Id == "9be0cf5a-b878-4719-ac75-71b3603262c4")
        {
            _gameState.progressionState.CompleteEvent("Transposed in visserct 2");
        }
        
        if (!_gameState.progressionState.completedEventIds.Contains("Transposed in Abaddon") && _gameState.hubState.currentArea.Id == "1b2bef7f-b078-405e-98cf-3159aafb3804")
        {
            _gameState.progressionState.CompleteEvent("Transposed in Abaddon");
        }

        if (!_gameState.progressionState.completedEventIds.Contains("Ready to unlock alteration"))
        {
            if (_gameState.hubState.currentArea.Id == "db8e8612-fd58-4e89-889c-21c378f0b01e" ||
                _gameState.hubState.currentArea.Id == "ce40b8ac-a531-4692-a524-8e7d3e736f2f" ||
                (_gameState.progressionState.unlockedTranspositionDepth >= 2 && _gameState.hubState.timeState.currentDay >= 20 && !_gameState.progressionState.completedEventIds.Contains("SuspiciousOldManPostTransposition") && (areaState.reputationLevel == ReputationLevel.unwelcome || _gameState.progressionState.completedEventIds.Contains("SuspiciousOldManArrives")) && (uniquePatient?.Id ?? "") != "MainStory_SuspiciousOldMan"))
            {
                _gameState.progressionState.CompleteEvent("Ready to unlock alteration");
            }
        }

        if (_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel >= 10)
        {
            SteamManager.UnlockAchievement("DIAL_IT_UP");
        }

        if (_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel > 0 && FindObjectOfType<PatientStabilityManager>(true) != null && FindObjectOfType<PatientStabilityManager>(true).CurrentInstabilitylevel >= 5)
        {
            SteamManager.UnlockAchievement("EDGE_OF_MADNESS");
        }

        if (!_gameState.transpositionData.eirisDealtDamage && _gameState.transpositionData.summonsDealtDamage)
        {
            SteamManager.UnlockAchievement("PSYCHIC_GENERAL");
        }
        
        if (uniquePatient != null)
        {
            if (!string.IsNullOrEmpty(uniquePatient.AssociatedEvent))
            {
                _gameState.progressionState.CompleteEvent(uniquePatient.AssociatedEvent);
            }

            if (_gameState.transpositionData.patient.Id == "TheVoiceless")
            {
                SteamManager.UnlockAchievement("SILENCE_ITSELF");

                if (_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel >= 3)
                {
                    SteamManager.UnlockAchievement("DEAFENING_SILENCE");
                }

                if (_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel >= 20)
                {
                    SteamManager.UnlockAchievement("SILENCE");
                }
            }
            
            if (!_gameState.progressionState.uniquePatientsDone.Contains(_gameState.transpositionData.patient.Id))
            {
                switch (_gameState.transpositionData.patient.Id)
                {
                    case "MainStory_Maurel": SteamManager.UnlockAchievement("NEVER_GIVE_UP"); break;
                    case "MainStory_SuspiciousOldMan": SteamManager.UnlockAchievement("TRUE_TRANSPOSER"); break;
                    case "MainStory_Kerig": SteamManager.UnlockAchievement("PEER_PRESSURE"); break;
                    case "MainStory_Leo": SteamManager.UnlockAchievement("KIDS_THESE_DAYS"); break;
                    case "BeorgEndgameHaunted":
                    case "BeorgEndgameHaunted_repeatable": SteamManager.UnlockAchievement("DARKNESS_ITSELF"); break;
                    case "StellaII": SteamManager.UnlockAchievement("DREAM_BIG"); break;
                    case "SicarIII": SteamManager.UnlockAchievement("MERCY_AND_DENIAL"); break;
                    case "SilentSpider": SteamManager.UnlockAchievement("CORRUPTING_SILENCE"); break;
                    case "SilentWorm": SteamManager.UnlockAchievement("RUINOUS_SILENCE"); break;
                    case "SilentRaven": SteamManager.UnlockAchievement("DECEIVING_SILENCE"); break;
                    case "NeyesII": SteamManager.UnlockAchievement("UNSTABLE_THOUGHTS"); break;
                    case "MariaII": SteamManager.UnlockAchievement("SIMULATED_ANGUISH"); break;
                    case "MainStory_BrokenFather": SteamManager.UnlockAchievement("RESPONSIBILITY"); break;
                    case "MainStory_AbandonedChild": SteamManager.UnlockAchievement("DREAMS"); break;
                    case "MainStory_Pum": SteamManager.UnlockAchievement("KNOW_THYSELF"); break;
                }
                
                _gameState.progressionState.uniquePatientsDone.Add(_gameState.transpositionData.patient.Id);
            }

            // Hide unique patient events
            if (!areaState.currentAreaEvents.NullOrEmpty())
            {
                var areaEvent = _gameDb.GetAreaEvent(areaState.currentAreaEvents.First().Key);
                if (areaEvent.eventActions.Find(x => x.patientGenerationOverrideParams?.uniquePatientId == uniquePatient.Id) != null)
                {
                    areaState.currentAreaEvents.Remove(areaEvent.Id);
                    _gameState.hubState.timeState.SetAreaEventCooldown(areaEvent);
                }
            }
        }
        
        var tier = _procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore);
        if (tier > _gameState.progressionState.maximumCompletedTranspoTier)
        {
            _gameState.progressionState.maximumCompletedTranspoTier = tier;
        }

        if (tier == Tier.T3)
        {
            SteamManager.UnlockAchievement("SORROWFUL_AND_BROKEN");
        }

        // Pass time
        _gameState.hubState.scheduledTimePass = 1;
        _gameState.hubState.scheduledBackFromTranspoEvents = true;
        
        _gameState.progressionState.playerStateMetadata.concludedTranspositions++;
        _gameState.progressionState.playerStateMetadata.wonTranspositions++;
        if (((int) _gameState.transpositionData.patient.MapData.subBiomes & ((int) _gameState.transpositionData.patient.MapData.subBiomes - 1)) == 0 && _gameState.transpositionData.patient.MapData.subBiomes != 0)
        {
            _gameState.progressionState.playerStateMetadata.concludedTranspositionsBySubBiomes[_gameState.transpositionData.patient.MapData.subBiomes]++;
            _gameState.progressionState.playerStateMetadata.wonTranspositionsBySubBiomes[_gameState.transpositionData.patient.MapData.subBiomes]++;
        }
        if (_gameState.progressionState.maximumEnhanceLevelDone < _gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel)
        {
            _gameState.progressionState.maximumEnhanceLevelDone = _gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel;
        }
        _gameState.SaveHubData();
        _gameState.SaveProgressionData();
        _gameState.SaveSettings();
    }
    #endregion
    #region Methods
    private void InitializePatientItemRewards()
    {
        _patientItemRewards = new GenericItemDraggable[_patientItemRewardGos.Length];
        int count = _patientItemRewardGos.Length;
        for (int i = 0; i < count; i++)
        {
            _patientItemRewards[i] = _patientItemRewardGos[i].GetComponent<GenericItemDraggable>();
            _patientItemRewards[i].InitializeObject(_patientItemRewardGos[i], _inventoryUi.synapseTooltip, null, _inventoryUi.currencyItemTooltip, _inventoryUi.simpleItemTooltip, _inventoryUi.gearTooltip, _inventoryUi.equippedGearTooltip, _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
        }

        _rewardToggles = new List<Toggle>();
        for (int i = 0; i < _rewardToggleParent.childCount; i++)
        {
            var toggle = _rewardToggleParent.GetChild(i).GetComponent<Toggle>();
            var toggleIndex = i;
            toggle.onValueChanged.AddListener(a => RewardToggleCallback(toggleIndex));
            _rewardToggles.Add(toggle);
            toggle.gameObject.SetActive(false);

            if (i < count)
            {
                var trigger = toggle.GetComponent<EventTrigger>();
                var pointerEnter = new EventTrigger.Entry()
                {
                    eventID = EventTriggerType.PointerEnter
                };
                pointerEnter.callback.AddListener(eventData => RewardToggleOnPointerEnter(toggleIndex));
                trigger.triggers.Add(pointerEnter);
                
                var pointerExit = new EventTrigger.Entry()
                {
                    eventID = EventTriggerType.PointerExit
                };
                pointerExit.callback.AddListener(eventData => RewardToggleOnPointerExit(toggleIndex));
                trigger.triggers.Add(pointerExit);
            }
        }
    }

    private void InitializeItemLootSlots()
    {
        _lootSlotRts = new List<RectTransform>();
        for (int i = 0; i < _itemLootParent.childCount; i++)
        {
            _lootSlotRts.Add(_itemLootParent.GetChild(i).GetComponent<RectTransform>());
        }
    }

    private void DisplayProwessRewards()
    {
        _prowessCg.gameObject.SetActive(true);
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayProwessRewardsRoutine());
    }

    private IEnumerator DisplayProwessRewardsRoutine()
    {
        _prowessCg.blocksRaycasts = true;
        
        var insightThresholds = _prowessGaugeWidget.actualThresholds;
        var insightThresholdDisplays = new List<InsightThresholdDisplay>();
        int knowledgeShards = _prowessGaugeWidget.CurrentKnowledgeShards;

        for (int i = 0; i < _gameState.transpositionData.hitProwessThresholds; i++)
        {
            var threshold = insightThresholds[i];
            foreach (var reward in threshold.rewards)
            {
                switch (reward.type)
                {
                    case InsightThresholdReward.ProwessRewardType.plusOneItemReward:
                        _gameState.transpositionData.rewardChoiceBonus += 1;
                    break;
                    
                    case InsightThresholdReward.ProwessRewardType.reputationMult:
                        _gameState.transpositionData.reputationGainMultiplier *= reward.multiplier;
                    break;
                    
                    case InsightThresholdReward.ProwessRewardType.currencyMult:
                        _gameState.transpositionData.currencyMultiplier *= reward.multiplier;
                        _currencyInsightBonus.text = "+" + Mathf.Round((reward.multiplier - 1f) * 100f) + "%";
                        _currencyInsightBonus.transform.parent.gameObject.SetActive(true);
                    break;
                    
                    case InsightThresholdReward.ProwessRewardType.xpMult:
                        _gameState.transpositionData.xpMultiplier *= reward.multiplier;
                        _xpInsightBonus.text = "+" + Mathf.Round((reward.multiplier - 1f) * 100f) + "%";
                        _xpInsightBonus.transform.parent.gameObject.SetActive(true);
                        break;
                    
                    case InsightThresholdReward.ProwessRewardType.knowledgeShardsMult:
                        knowledgeShards = Mathf.RoundToInt(knowledgeShards * reward.multiplier);
                        _shardsInsightBonus.text = "+" + Mathf.Round((reward.multiplier - 1f) * 100f) + "%";
                        _shardsInsightBonus.transform.parent.gameObject.SetActive(true);
                        break;
                    
                    case InsightThresholdReward.ProwessRewardType.item:
                        IItemizable itemPrefab = null;
                        switch (reward.itemType)
                        {
                            case GenericItem.eItemType.ponderShard:
                                itemPrefab = _gameDb.GetPonderShardItem();
                                break;
                            case GenericItem.eItemType.fusionCatalyst:
                                itemPrefab = _gameDb.GetItemInstance(reward.itemId);
                                break;
                        }
                        var item = new GenericItem(itemPrefab, _gameDb, reward.itemQty);
                        _inventoryUi.AddItem(item);
                        break;
                }
            }
            
            var display = Instantiate(_insightThresholdDisplayPrefab, _insightThresholdDisplayParent).GetComponent<InsightThresholdDisplay>();
            display.Hide();
            display.Display(threshold, _gameDb, true);
            insightThresholdDisplays.Add(display);
        }
        
        _gameState.characterState.AddToKnowledgeShards(knowledgeShards);
        _gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected += knowledgeShards;
        
        _knowledgeShardsCg.alpha = 0f;
        _knowledgeShardsValueTm.text = knowledgeShards.ToString("N0") + " <sprite name=\"KnowledgeShard_Icon\">";
        _prowessCg.DOFade(1f, 0.3f).SetUpdate(true);
        
        for (int i = 0; i < insightThresholdDisplays.Count; i++)
        {
            insightThresholdDisplays[i].FadeIn(_uiGraphicsSo.victoryMenuProwessEarningsFadeDuration);
            yield return new WaitForSecondsRealtime(_uiGraphicsSo.victoryMenuProwessEarningsFadeDuration);
        }
        
        _knowledgeShardsCg.DOFade(1f, _uiGraphicsSo.victoryMenuProwessKnowledgeShardsFadeDuration).SetUpdate(true);
        yield return new WaitForSecondsRealtime(_uiGraphicsSo.victoryMenuProwessKnowledgeShardsFadeDuration);
        
        _buttonCg.DOFade(1f, _uiGraphicsSo.victoryMenuProceedButtonFadeDuration).SetUpdate(true).OnComplete(() =>
        {
            _buttonCg.interactable = true;
        });
    }

    private CanvasGroup SetupStunt(string title, string subtitle, int qty)
    {
        for (int i = 0; i < _prowessStuntsParent.childCount; i++)
        {
            var gameObject = _prowessStuntsParent.GetChild(i).gameObject; 
            
            if (!gameObject.activeInHierarchy)
            {
                var cg = gameObject.GetComponent<CanvasGroup>();
                cg.alpha = 0f;
                
                Singleton<LocUtility>.Instance.UpdateLocKey(gameObject.transform.Find("Label").GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>(), title);
                gameObject.transform.Find("Value").GetComponent<TextMeshProUGUI>().text = "x" + qty.ToString();
                gameObject.GetComponentInChildren<UIInputHandler>()?.OverrideHoverTooltipText(subtitle);

                gameObject.SetActive(true);
                return cg;
            }
        }
        
        WLog.LogWarning("Victory menu: there are more stunts than stunt display objects available");
        return null;
    }

    private void FadeStuntCgs(List<CanvasGroup> stuntCgs, int index)
    {
        if (index == stuntCgs.Count)
        {
            return;
        }
        
        stuntCgs[index].DOFade(1f, _uiGraphicsSo.victoryMenuProwessStuntFadeDuration).SetUpdate(true).OnComplete(() =>
        {
            FadeStuntCgs(stuntCgs, index + 1);
        });
    }

    private void DisplayPatientReward()
    {
        _rewardCg.gameObject.SetActive(true);
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayPatientRewardRoutine());
    }
    
    private IEnumerator DisplayPatientRewardRoutine()
    {
        // Title bar
        _titleBackground.EffectGradient = _successTitleBackgroundGradient;
        _titleLineTop.EffectGradient = _successTitleLineGradient;
        _titleLineBot.EffectGradient = _successTitleLineGradient;
        _successLabel.DOColor(_uiGraphicsSo.victoryMenuRewardSuccessTitleColor, 0.3f).SetUpdate(true);
        _buttonCg.alpha = 0f;
        _buttonCg.interactable = false;
        _bgGradient.EffectGradient = _uiGraphicsSo.victoryMenuRewardBgGradient;
        _frameGlowImg.color = _uiGraphicsSo.victoryMenuRewardFrameGlowColor;

        var mapData = _gameState.transpositionData.patient.MapData;
        
        // Experience & level
        UpdateLevel();
        _experienceCg.DOFade(1f, 0.3f).SetUpdate(true);
        float time = Time.realtimeSinceStartup;
        bool ignore = false;
        while (Time.realtimeSinceStartup - time < _uiGraphicsSo.victoryMenuEarnedExperienceTweenToFinalValueDuration && !ignore)
        {
            yield return null;
            ignore = Keyboard.current.escapeKey.wasPressedThisFrame || Keyboard.current.spaceKey.wasPressedThisFrame || Mouse.current.rightButton.wasPressedThisFrame;
        }
        _experienceCg.blocksRaycasts = true;

        int lootCurrencyValue = SetupCurrencyLoot();
        UpdateCurrency(lootCurrencyValue);
        _currencyCg.DOFade(1f, 0.3f).SetUpdate(true);
        yield return new WaitForSecondsRealtime(0.2f);
        if (lootCurrencyValue > 0)
        {
            Singleton<CoroutineManager>.Instance.CallCoroutine(AnimateCurrencyLoot());
            time = Time.realtimeSinceStartup;
            ignore = false;
            while (Time.realtimeSinceStartup - time < _uiGraphicsSo.victoryMenuTotalCurrencyTweenToFinalValueDuration && !ignore)
            {
                yield return null;
                ignore = Keyboard.current.escapeKey.wasPressedThisFrame || Keyboard.current.spaceKey.wasPressedThisFrame || Mouse.current.rightButton.wasPressedThisFrame;
            }
        }
        _currencyCg.blocksRaycasts = true;

        // Loot 
        DisplayLoot();
        _lootCg.DOFade(1f, 0.3f).SetUpdate(true);
        yield return new WaitForSecondsRealtime(0.2f);
        _lootCg.blocksRaycasts = true;
        
        // Patient reward
        _patientRewardFailureOverlay.SetActive(false);
        _patientSuccessDependentGraphics.SetColor(_uiGraphicsSo.chargedInstant);
        
        int currencyAmount = Mathf.RoundToInt(mapData.mapReward.currency * _gameState.transpositionData.currencyMultiplier);
        int xpAmount = Mathf.RoundToInt(mapData.mapReward.experience * _gameState.transpositionData.xpMultiplier);
        _patientCurrencyReward.text = currencyAmount.ToString("N0");
        _patientXPReward.text = xpAmount.ToString("N0");
        
        _selectedRewardCount = 0;
        _earnedRewardCount = Mathf.Min(mapData.mapReward.choiceCount + _gameState.transpositionData.rewardChoiceBonus, mapData.mapReward.items?.Count ?? 0);
        _rewardCount.text = _earnedRewardCount < 0 && mapData.mapReward.items != null ? mapData.mapReward.items.Count.ToString() : _earnedRewardCount.ToString();
        if (mapData.mapReward.items != null)
        {
            int slotCount = _patientItemRewards.Length;
            _baseRewardGlowTweens = new List<Tween>();
            for (int i = 0; i < mapData.mapReward.items.Count; i++)
            {
                var tween = _rewardToggles[i].transform.Find("Base glow").DOScale(1.08f, 1f).SetLoops(-1, LoopType.Yoyo).SetUpdate(true);
                _baseRewardGlowTweens.Add(tween);
            }

            if (mapData.mapReward.items.Count > slotCount)
            {
                WLog.LogError("Error: patient has more reward items than there are generic item draggables on the menu (" + mapData.mapReward.items.Count + " rewards vs " + slotCount + " draggables)");
            }
            
            if (mapData.neuralActivityEnhanceLevel > 0)
            {
                var chanceToEnhance = _procGenSo.GetNeuralEnhanceParams(mapData.neuralActivityEnhanceLevel).chanceToDropEnhancedItems;
                
                for (int i = 0; i < mapData.mapReward.items.Count; i++)
                {
                    if (!mapData.mapReward.items[i].IsUnique())
                    {
                        switch (mapData.mapReward.items[i].ItemType)
                        {
                            case GenericItem.eItemType.synapse:
                                int synapseLevel = _procGenSo.GenerateEnhanceLevel(chanceToEnhance);
                                SynapseItem baseSynapse = (SynapseItem)mapData.mapReward.items[i].GetData();
                                GenericItem enhancedSynapse = _procGenSo.GenerateEnhancedSynapse(baseSynapse, synapseLevel);

                                if (baseSynapse.StoredData?.AffixData?.Find(x => x.affixId == "DamageType") != null)
                                {
                                    int chosenValue = baseSynapse.StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue;
                                    ((SynapseItem) enhancedSynapse.GetData()).StoredData.AffixData.Find(x => x.affixId == "DamageType").affixModifiers[0].chosenValue = chosenValue;
                                    ((SynapseItem) enhancedSynapse.GetData()).StoredData.Effect.GetOnApplicationModifiers("Dmg type")[0].SetValue(chosenValue);
                                }

                                mapData.mapReward.items[i] = enhancedSynapse;
                                break;
                            case GenericItem.eItemType.gear:
                                int gearLevel = _procGenSo.GenerateEnhanceLevel(chanceToEnhance);
                                GearItem baseGear = (GearItem)mapData.mapReward.items[i].GetData();
                                GenericItem enhancedGear = _procGenSo.GenerateEnhancedGear(baseGear, gearLevel);
                                mapData.mapReward.items[i] = enhancedGear;
                                break;
                        }
                    }
                }
            }
            
            for (int i = 0; i < slotCount; i++)
            {
                if (mapData.mapReward.items.Count > i)
                {
                    _patientItemRewards[i].AssignNewObject(mapData.mapReward.items[i]);
                    _rewardToggles[i].gameObject.SetActive(true);
                }
                else
                {
                    _patientItemRewards[i].ClearItem();
                }
            }

            if (_earnedRewardCount < 0 || _earnedRewardCount >= mapData.mapReward.items.Count)
            {
                foreach (var item in _rewardToggles)
                {
                    if (item.gameObject.activeInHierarchy)
                    {
                        item.isOn = true;
                    }
                }
            }
        }
        else
        {
            _rewardCountWarningText.gameObject.SetActive(false);
        }
        _patientRewardCg.DOFade(1f, 2f).SetUpdate(true);
        
        yield return new WaitUntil(() => _selectedRewardCount == _earnedRewardCount || (_earnedRewardCount == -1 && _selectedRewardCount == mapData.mapReward.items.Count));
        
        _buttonCg.DOFade(1f, _uiGraphicsSo.victoryMenuProceedButtonFadeDuration).SetUpdate(true).OnComplete(PingProceedButton);
    }

    private void DisplayPatientRewardOnFailureRoutine()
    {
        bool rewardsLostOnFailure = _gameState.transpositionData?.patient != null && _gameState.transpositionData.patient.MapData.rewardsLostOnFailure;
        _buttonCg.alpha = 1f;
        _buttonCg.interactable = true;
        var mapData = _gameState.transpositionData.patient.MapData;
        _patientCurrencyReward.text = mapData.mapReward.currency.ToString("N0");
        _patientXPReward.text = mapData.mapReward.experience.ToString("N0");
        _rewardCount.text = _earnedRewardCount < 0 && mapData.mapReward.items != null ? mapData.mapReward.items.Count.ToString() : _earnedRewardCount.ToString();
        if (mapData.mapReward.items != null)
        {
            int slotCount = _patientItemRewards.Length;
            if (mapData.mapReward.items.Count > slotCount)
            {
                WLog.LogError("Error: patient has more reward items than there are generic item draggables on the menu (" + mapData.mapReward.items.Count + " rewards vs " + slotCount + " draggables)");
            }
            for (int i = 0; i < slotCount; i++)
            {
                if (mapData.mapReward.items.Count > i)
                {
                    _patientItemRewards[i].AssignNewObject(mapData.mapReward.items[i]);
                    _rewardToggles[i].gameObject.SetActive(true);
                }
                else
                {
                    _patientItemRewards[i].ClearItem();
                }
            }
        }

        _rewardCountWarningText.gameObject.SetActive(false);
        _patientRewardFailureOverlay.SetActive(true);
        _patientSuccessDependentGraphics.SetColor(_uiGraphicsSo.labelDarkGrey);
        _patientRewardCg.blocksRaycasts = false;
        WLog.Log("Fading in patient reward cg");
        
        int failureCurrencyValue = 0;

        if (!rewardsLostOnFailure)
        {
            DisplayLoot();
            failureCurrencyValue = SetupCurrencyLoot();
            Singleton<CoroutineManager>.Instance.CallCoroutine(AnimateCurrencyLoot());
        }
        UpdateCurrency(failureCurrencyValue);
        _lootCg.alpha = 1f;
        _lootCg.blocksRaycasts = true;
        _currencyCg.alpha = 1f;
        _currencyCg.blocksRaycasts = true;
        _experienceCg.alpha = 1f;
        _experienceCg.blocksRaycasts = true;
        UpdateLevel(rewardsLostOnFailure);
        
        Notify("Failure menu", null);
    }

    public void RewardToggleOnPointerEnter(int index)
    {
        _patientItemRewards[index].OnPointerEnterPublic();
    }

    public void RewardToggleOnPointerExit(int index)
    {
        _patientItemRewards[index].OnPointerExitPublic();
    }
    
    public void RewardToggleCallback(int index)
    {
        var toggle = _rewardToggles[index];
        var reward = _gameState.transpositionData.patient.MapData.mapReward;
        if (toggle.isOn)
        {
            reward.SelectRewardIndex(index);
            
            _selectedRewardCount++;
            if (_earnedRewardCount >= 0 && _selectedRewardCount > _earnedRewardCount)
            {
                foreach (var item in _rewardToggles)
                {
                    if (item.gameObject.activeInHierarchy && item.isOn && item != toggle)
                    {
                        item.isOn = false;
                        break;
                    }
                }
            }
        }
        else
        {
            reward.DeselectRewardIndex(index);
            WLog.Log(reward);
            WLog.Log(reward.selectedRewardIndexes);
            _selectedRewardCount = reward.selectedRewardIndexes.Count;
        }
        
        PingProceedButton();
    }

    private void PingProceedButton()
    {
        if (_selectedRewardCount == _earnedRewardCount || (_earnedRewardCount < 0 && _selectedRewardCount == _gameState.transpositionData.patient.MapData.mapReward.items.Count))
        {
            if (_buttonCg.alpha == 1f)
            {
                _buttonCg.interactable = true;
            }
            else
            {
                _buttonCg.interactable = false;
            }
            _rewardCountWarningText.gameObject.SetActive(false);
        }
        else
        {
            _buttonCg.interactable = false;
            _rewardCountWarningText.gameObject.SetActive(true);
        }
    }

    private IEnumerator DisplayPatientStory()
    {
        // Story panel values
        _buttonCg.alpha = 0f;
        _buttonCg.interactable = false;

        PatientQualityGraphics patientQualityGraphics;
        Color patientQualityColor;
        
        if (_gameState.isInitialized)
        {
            patientQualityGraphics = _gameState.transpositionData.patient.IsUnique ? _uiGraphicsSo.uniquePatientQualityGraphics : _uiGraphicsSo.patientToggleGraphicsPerQuality[(int) _gameState.transpositionData.patient.Quality];
            patientQualityColor = _gameState.transpositionData.patient.IsUnique ? _uiGraphicsSo.chargedInstant : _gameState.transpositionData.patient.Quality == Quality.NORMAL ? _uiGraphicsSo.lightBlue : _uiGraphicsSo.GetQualityColor(_gameState.transpositionData.patient.Quality);
        }
        else
        {
            patientQualityGraphics = _uiGraphicsSo.patientToggleGraphicsPerQuality[0];
            patientQualityColor = _uiGraphicsSo.GetQualityColor(Quality.NORMAL);
        }
        
        _patientPortraitFrame.sprite = patientQualityGraphics.portraitFrame;
        _patientPortrait.sprite = _gameState.transpositionData.patient.PatientGraphics.Portrait;
        _patientNameText.text = _gameState.transpositionData.patient.IsUnique ? Singleton<LocUtility>.Instance.GetLocStringText(_gameState.transpositionData.patient) : _gameState.transpositionData.patient.Name;
        _patientNameText.color = patientQualityColor;

        _patientTriviaText.text = Singleton<LocUtility>.Instance.GetLocStringText(_gameState.transpositionData.patient.Trivia);
        _patientConclusionText.text = "";
        _proceedButtonText.text = "Godspeed";

        _rewardCg.gameObject.SetActive(false);
        _patientCg.gameObject.SetActive(true);
        
        _patientPortraitFrame.transform.localScale = Vector3.zero;
        _patientPortraitFrame.transform.DOScale(1f, _uiGraphicsSo.victoryMenuPatientPortraitScaleInDuration).SetUpdate(true).SetEase(_uiGraphicsSo.victoryMenuPatientPortraitScaleInEase);

        string conclusionLine = "";

        if (_gameState.transpositionData.success)
        {
            conclusionLine = Singleton<LocUtility>.Instance.GetLocStringText(_gameState.transpositionData.patient.PatientStory.SuccessLine);
        }
        else
        {
            conclusionLine = Singleton<LocUtility>.Instance.GetLocStringText(_gameState.transpositionData.patient.PatientStory.DefeatLine);
        }
        
        if (!string.IsNullOrEmpty(conclusionLine))
        {
            if (conclusionLine.StartsWith("*") && conclusionLine.EndsWith("*"))
            {
                _patientConclusionText.text = conclusionLine;
            }
            else
            {
                conclusionLine = conclusionLine.Insert(0, "\"");
                conclusionLine = conclusionLine.Insert(conclusionLine.Length, "\"");
                _patientConclusionAnim.ShowText(conclusionLine);
            }
        }

        Notify("Victory menu patient panel", null);
        
        bool isReputationUpdateDone = false;
        DisplayReputation(() => isReputationUpdateDone = true);
        yield return new WaitUntil(() => isReputationUpdateDone);
        
        if (_reputationGaugeFillSoundObject != null)
        {
            _audioManager.ReleaseSoundObject(_reputationGaugeFillSoundObject);
        }
        
        _buttonCg.DOFade(1f, _uiGraphicsSo.victoryMenuProceedButtonFadeDuration).SetUpdate(true).OnComplete(PingProceedButton);
    }

    private void DisplayReputation(System.Action callback)
    {
        _reputationValue.text = _uiGraphicsSo.ColoredText(_gameState.hubState.currentArea.Name + " reputation", _uiGraphicsSo.lightBlue);
        
        int appliedRepChange;
        
        if (_gameState.transpositionData.success)
        {
            appliedRepChange = Mathf.RoundToInt(_gameState.transpositionData.patient.MapData.mapReward.reputation * _gameState.transpositionData.reputationGainMultiplier);
            _reputationValue.text += _uiGraphicsSo.ColoredText(" +" + appliedRepChange, _uiGraphicsSo.titleWhite);
        }
        else
        {
            appliedRepChange = Mathf.RoundToInt(-_gameState.transpositionData.patient.MapData.mapReward.reputation * _gameState.transpositionData.reputationLossMultiplier);
            _reputationValue.text += _uiGraphicsSo.ColoredText(" -" + Mathf.Abs(appliedRepChange), _uiGraphicsSo.highlightPink);
        }
        
        var areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        UpdateReputationGaugeRecursive(_reputationBeforeTransposition, appliedRepChange, Area.GetReputationLevel(_gameState.hubState.currentArea, areaState.reputation - appliedRepChange), callback);
    }

    private void UpdateReputationGaugeRecursive(int reputationBeforeChange, int repChange, ReputationLevel currentRepLevel, System.Action callback)
    {
        if (_reputationGaugeFillSoundObject != null)
        {
            _audioManager.ReleaseSoundObject(_reputationGaugeFillSoundObject);
        }
        
        var areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
        int nextRepThreshold = areaState.reputationLevel >= ReputationLevel.renowned || currentRepLevel >= ReputationLevel.renowned ? 500 : _gameState.hubState.currentArea.GetReputationLevelData(currentRepLevel + 1).reputationThreshold;
        int repThreshold = _gameState.hubState.currentArea.GetReputationLevelData(currentRepLevel).reputationThreshold;

        if (reputationBeforeChange + repChange  < repThreshold)
        {
            repChange = repThreshold - reputationBeforeChange;
        }
        else if (reputationBeforeChange + repChange > 500)
        {
            repChange = 500 - reputationBeforeChange;
        }

        var color = _uiGraphicsSo.GetReputationColor(currentRepLevel);
        _currentReputationThresholdTm.color = color;
        Singleton<LocUtility>.Instance.UpdateLocKey(_currentReputationThresholdLs, DescriptionParser.GetReputationLocKey(currentRepLevel));
        _curentReputation.color = color;
        _reputationGauge.color = color;
        _reputationGaugeFrame.color = color;
        
        if (areaState.reputationLevel < ReputationLevel.renowned && currentRepLevel < ReputationLevel.renowned)
        {
            _nextReputationThresholdTm.color = _uiGraphicsSo.GetReputationColor(currentRepLevel + 1);
            Singleton<LocUtility>.Instance.UpdateLocKey(_nextReputationThresholdLs, DescriptionParser.GetReputationLocKey(currentRepLevel + 1));
            
            if (reputationBeforeChange + repChange >= nextRepThreshold)
            {
                int leftRepChange = reputationBeforeChange + repChange - nextRepThreshold; // + repChange is to be passed as positive, not negative
                _curentReputation.text = (nextRepThreshold - repThreshold).ToString() + "/" + (nextRepThreshold - repThreshold);
                _reputationGauge.fillAmount = (float) (reputationBeforeChange - repThreshold) / (nextRepThreshold - repThreshold);
                float targetValue = 1f;
                float fillDuration = Mathf.Max((targetValue - _reputationGauge.fillAmount) * _timeToFillFullReputationBar, _minReputationBarFillTime);
                _reputationGauge.DOFillAmount(targetValue, fillDuration).SetUpdate(true).OnComplete(() =>
                {
                    _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Level up");
                    UpdateReputationGaugeRecursive(nextRepThreshold, leftRepChange, currentRepLevel + 1, callback);
                });
                
                if (_gameState.transpositionData.patient.MapData.mapReward.reputation != 0)
                {
                    _reputationGaugeFillSoundObject = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "XP gauge fill");
                }
            }
            else
            {
                // Either both are lesser than the rep threshold, or reputation change is negative which means the fill amount would be negative which DOTween doesn't like
                if (reputationBeforeChange <= repThreshold && repChange <= 0)
                {
                    _curentReputation.text = (reputationBeforeChange - repThreshold).ToString() + "/" + (nextRepThreshold - repThreshold).ToString();
                    _reputationGauge.fillAmount = 0f;
                    callback?.Invoke();
                }
                else
                {
                    _curentReputation.text = Mathf.Clamp(reputationBeforeChange + repChange - repThreshold, 0, nextRepThreshold - repThreshold).ToString() + "/" + (nextRepThreshold - repThreshold).ToString();
                    _reputationGauge.fillAmount = (float) (reputationBeforeChange - repThreshold) / (nextRepThreshold - repThreshold);
                    float targetValue = (float) (reputationBeforeChange + repChange - repThreshold) / (nextRepThreshold - repThreshold);
                    float fillDuration = Mathf.Max((targetValue - _reputationGauge.fillAmount) * _timeToFillFullReputationBar, _minReputationBarFillTime);
                    _reputationGauge.DOFillAmount(targetValue, fillDuration).SetUpdate(true).OnComplete(() =>
                    {
                        callback?.Invoke();
                    });
                    
                    if (_gameState.transpositionData.patient.MapData.mapReward.reputation != 0)
                    {
                        _reputationGaugeFillSoundObject = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "XP gauge fill");
                    }
                }
            }
        }
        else
        {
            var maxRepColor = _uiGraphicsSo.GetReputationColor(ReputationLevel.renowned);
            _nextReputationThresholdTm.text = "-";
            _nextReputationThresholdTm.color = maxRepColor;
            _curentReputation.color = maxRepColor;
            _reputationGauge.color = maxRepColor;
            _currentReputationThresholdTm.color = maxRepColor;
            Singleton<LocUtility>.Instance.UpdateLocKey(_currentReputationThresholdLs, DescriptionParser.GetReputationLocKey(ReputationLevel.renowned));
            Singleton<LocUtility>.Instance.UpdateLocKey(_nextReputationThresholdLs, "label_dash");
            _reputationGaugeFrame.color = maxRepColor;
            
            _curentReputation.text = "-";
            _reputationGauge.fillAmount = (float) (reputationBeforeChange - repThreshold) / (nextRepThreshold - repThreshold);
            if (_reputationGauge.fillAmount < 1f)
            {
                float targetValue = 1f;
                if (_reputationGauge.fillAmount != targetValue)
                {
                    _reputationGauge.DOFillAmount(targetValue, 1f).SetUpdate(true).OnComplete(() =>
                    {
                        callback?.Invoke();
                    });
                    
                    if (_gameState.transpositionData.patient.MapData.mapReward.reputation != 0)
                    {
                        _reputationGaugeFillSoundObject = _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "XP gauge fill");
                    }
                }
                else
                {
                    callback?.Invoke();
                }
            }
            else
            {
                callback?.Invoke();
            }
        }
    }

    public void ProceedButton()
    {
        if (_prowessCg.gameObject.activeInHierarchy)
        {
            _prowessCg.blocksRaycasts = false;
            _prowessCg.DOFade(0f, 0.5f).SetUpdate(true).OnComplete(() =>
            {
                _prowessCg.gameObject.SetActive(false);
            });

            DisplayPatientReward();
        }
        else if (_rewardCg.gameObject.activeInHierarchy)
        {
            if (_gameState.transpositionData.success)
            {
                if (_baseRewardGlowTweens != null)
                {
                    foreach (var tween in _baseRewardGlowTweens)
                    {
                        if (tween.IsActive())
                        {
                            tween.Kill(false);
                        }
                    }
                    _baseRewardGlowTweens.Clear();
                }
                
                Notify("Successfully transposed patient", _gameState.transpositionData?.patient);
                _gameState.transpositionData?.StopTranspositionTimer();
                if (_gameState.transpositionData != null && _gameState.transpositionData.patient != null && !_gameState.transpositionData.simulator)
                {
                    var builder = new StringBuilder();
                    
                    var rewards = _gameState.transpositionData.patient.MapData.mapReward.items;
                    if (!rewards.NullOrEmpty())
                    {
                        string[] ids = rewards.Select(x => x.GetDataId()).ToArray();

                        builder.Append($"\"transposition_reward_available\":[");
                        for (int i = 0; i < ids.Length;i++)
                        {
                            builder.Append($"\"{ids[i]}\"");
                            if (i < ids.Length - 1)
                            {
                                builder.Append(",");
                            }
                        }
                        builder.Append($"],");
                    }

                    var selectedRewards = _gameState.transpositionData.patient.MapData.mapReward.GetSelectedRewards();
                    if (!selectedRewards.NullOrEmpty())
                    {
                        string[] selectedIds = selectedRewards.Select(x => x.GetDataId()).ToArray();

                        builder.Append($"\"transposition_reward_selected\":[");
                        for (int i = 0; i < selectedIds.Length;i++)
                        {
                            builder.Append($"\"{selectedIds[i]}\"");
                            if (i < selectedIds.Length - 1)
                            {
                                builder.Append(",");
                            }
                        }
                        builder.Append($"],");
                    }
                    
                    builder.Append($"\"transposition\":{{");
                    builder.Append($"\"tier\":{((int) _procGenSo.GetTier(_gameState.transpositionData.patient.MapData.averageDifficultyScore) / 2) + 1},");
                    builder.Append($"\"quality\":{(int) _gameState.transpositionData.patient.Quality},");
                    builder.Append($"\"enhance_level\":{_gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel},");
                    builder.Append($"\"sub_biome\":\"{_gameState.transpositionData.patient.MapData.subBiomes}\",");
                    builder.Append($"\"transposition_objective\":\"{_gameState.transpositionData.patient.MapData.mapObjective.objectiveDataId}\",");
                    builder.Append($"\"unique_patient_id\":\"{(_gameState.transpositionData.patient.IsUnique ? _gameState.transpositionData.patient.Id : string.Empty)}\"");
                    builder.Append($"}}");

                    Singleton<AnalyticsManager>.Instance.SendEvent("transposition_reward", builder.ToString());
                }
                
                AddPatientItemRewards();
                _gameState.progressionState.currentTranspositionData = null;
                UpdateProgressionOnSuccess();
                _inventoryUi.SaveToGameState();
            }

            if (_xpGaugeFillSoundObject != null)
            {
                _audioManager.ReleaseSoundObject(_xpGaugeFillSoundObject);
            }
            Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayPatientStory());
        }
        else if (_patientCg.gameObject.activeInHierarchy)
        {
            BackToHub();
        }
        else
        {
            WLog.LogError("Both reward and patient panels are disabled and you're clicking the proceed button, shouldn't happen");
        }
    }

    private void SetMenuInputsLocked(bool state)
    {
        _raycastFader.raycastTarget = state;
    }
    #endregion
    #region Observer
    private ICallbackObserver callbackObserver;

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    public void CallbackNotify(string tag, object subject, System.Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }

        callbackObserver.Update(tag, subject, callback);
    }

    private List<IObserver> observers;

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

    public void Notify(string tag, object obj)
    {
        if (observers == null)
        {
            return;
        }
        
        foreach (var observer in observers)
        {
            observer.ReceiveNotification(tag, obj);
        }
    }
    #endregion
}

/*
 * Shows an animated popup when a gameplay notification meets a stunt's trigger condition, and
 * counts each shown stunt in the game state. Start groups the stunts from the game data database
 * by trigger condition. ReceiveNotification checks the relevant group against death, damage and
 * turn counters and passes matches to TriggerStunt. TriggerStunt runs at most one popup coroutine
 * at a time and queues the rest, and each finished coroutine starts the next queued stunt.
 * Initialize must supply the managers before notifications reach the switch.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Pooling;
using Mitevel.Utility;

public class StuntPopup : MonoBehaviour, IObserver
{
    public const string PATH_OF_THE_BRAVE = "Way of the resolute";
    public const string PRESERVED_MEMORIES = "Preserved memories";
    
    /// <summary>
    /// When set, ReceiveNotification ignores every notification, so no stunt fires.
    /// </summary>
    [SerializeField] private bool _debugDisabled;

    [Header("Depdendencies")] [SerializeField]
    private RectTransform _popupRt;
    [SerializeField] private LocalizeStringEvent _popupTitleLs;
            
    [SerializeField] private LocalizeStringEvent _popupDescLs;
    [SerializeField] private TextMeshProUGUI _popupProwessValueTm;

    [Header("Animation parameters")]
    [SerializeField] private float _scaleUpDuration = 0.2f;
    [SerializeField] private float _scaleDownDuration = 0.2f;
    /// <summary>
    /// With the defaults a popup lasts 0.2 + 1.0 + 0.2 = 1.4 seconds before the next queued stunt
    /// can show.
    /// </summary>
    [SerializeField] private float _popupStayDuration = 1.0f;

    private GameState _gameState;
    private DeathManager _deathManager;
    private TurnBasedEncounterManager _tbeManager;
    private MapManager _mapManager;
    private InsightGaugeWidget _prowessGauge;
    private AudioManager _audioManager;
    private TranspositionObjectivesManager _objectivesManager;

    /// <summary>
    /// Filled in Start; a condition is a key only if at least one stunt uses it.
    /// </summary>
    private Dictionary<Stunt.StuntTriggerCondition, List<Stunt>> _stuntsPerTriggerCondition;
    /// <summary>
    /// Non-null while a popup coroutine runs; TriggerStunt checks it to decide whether to queue.
    /// </summary>
    private IEnumerator _routineInProgress;
    /// <summary>
    /// Stunts waiting for the current popup to close, shown in arrival order.
    /// </summary>
    private Queue<Stunt> _queuedStunts;

    private void Start()
    {
        _audioManager = FindObjectOfType<AudioManager>();
        
        // Grouping once here lets each notification scan only the stunts of the condition it
        // concerns.
        Dictionary<string, Stunt> stuntConditions = FindObjectOfType<GameDataDatabase>().GetAllStunts();
        _stuntsPerTriggerCondition = new Dictionary<Stunt.StuntTriggerCondition, List<Stunt>>();
        foreach (var stunt in stuntConditions.Values)
        {
            if (!_stuntsPerTriggerCondition.ContainsKey(stunt.stuntTriggerCondition))
            {
                _stuntsPerTriggerCondition.Add(stunt.stuntTriggerCondition, new List<Stunt>());
            }
            _stuntsPerTriggerCondition[stunt.stuntTriggerCondition].Add(stunt);
        }
        
        _queuedStunts = new Queue<Stunt>();
    }

    public void Initialize(GameState gameState, DeathManager deathManager, TurnBasedEncounterManager tbeManager, MapManager mapManager, InsightGaugeWidget prowessGauge, 
        TranspositionObjectivesManager objectivesManager)
    {
        _gameState = gameState;
        _deathManager = deathManager;
        _tbeManager = tbeManager;
        _mapManager = mapManager;
        _prowessGauge = prowessGauge;
        _objectivesManager = objectivesManager;
    }

    private void TriggerStunt(Stunt stunt)
    {
        // Checking the queue as well as the running routine keeps order, so a new stunt never
        // jumps ahead of the ones already waiting.
        if (_routineInProgress != null || _queuedStunts.Count > 0)
        {
            _queuedStunts.Enqueue(stunt);
            return;
        }

        _routineInProgress = CoroutineManager.Instance.CallCoroutine(TriggerStuntRoutine(stunt));
    }

    private IEnumerator TriggerStuntRoutine(Stunt stunt)
    {
        // The count is recorded when the popup starts, so a queued stunt is counted only once its
        // turn comes.
        if (!_gameState.transpositionData.accomplishedStunts.ContainsKey(stunt.Id))
        {
            _gameState.transpositionData.accomplishedStunts.Add(stunt.Id, 0);
        }

        _gameState.transpositionData.accomplishedStunts[stunt.Id]++;
        
        _popupRt.gameObject.SetActive(true);
        Singleton<LocUtility>.Instance.UpdateLocKey(_popupTitleLs, stunt.title);
        Singleton<LocUtility>.Instance.UpdateLocKey(_popupDescLs, stunt.desc);
        // "N0" prints a whole number with group separators, for example 1500 becomes 1,500 in an
        // English culture.
        _popupProwessValueTm.text = stunt.prowessValue.ToString("N0");
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Stunt popup");
        
        // Resetting to zero makes each popup grow from nothing, whatever scale the last one ended
        // at.
        _popupRt.localScale = Vector3.zero;
        _popupRt.DOScale(1, _scaleUpDuration).SetEase(Ease.InOutElastic);
        // The wait covers the scale-up plus the stay time, so the popup is held at full size for
        // the whole stay duration.
        yield return new WaitForSeconds(_scaleUpDuration + _popupStayDuration);
        _popupRt.DOScale(0, _scaleDownDuration);
        yield return new WaitForSeconds(_scaleDownDuration);
        _popupRt.gameObject.SetActive(false);

        // Chaining here keeps _routineInProgress set across the whole queue; it goes null only
        // after the last queued popup closes.
        if (_queuedStunts.Count > 0)
        {
            _routineInProgress = CoroutineManager.Instance.CallCoroutine(TriggerStuntRoutine(_queuedStunts.Dequeue()));
        }
        else
        {
            _routineInProgress = null;
        }
    }
    
    public void ReceiveNotification(string tag, object subject)
    {
        if (_debugDisabled) return;
        // A patient whose map data disables patient state or hides prowess suppresses all stunts;
        // with no patient the checks go on.
        if (_gameState?.transpositionData?.patient != null)
        {
            if (_gameState.transpositionData.patient.MapData.disablePatientState ||
                _gameState.transpositionData.patient.MapData.hideProwess)
                    return;
        }

        switch (tag)
        {
            case "Entity died":
                var entity = (Mitevel.Transposition.TranspositionEntity) subject;
                // Only deaths of entities that are controlled and on team 1 count toward stunts
                // and the achievement.
                if (!entity.IsControlled || entity.Team != 1) return;
                // The support value is compared with equality, so a stunt with support 3 fires
                // only when the last skill's kill count is exactly 3 at this death.
                foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.killsWithOneSkill])
                {
                    if (_deathManager.EntitiesKilledByLastSkill == stunt.triggerConditionSupportValue)
                    {
                        TriggerStunt(stunt);
                    }
                }
                foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.killsInOneTurn])
                {
                    if (_deathManager.EntitiesKilledThisTurn == stunt.triggerConditionSupportValue)
                    {
                        TriggerStunt(stunt);
                    }
                }

                // Eight or more kills in one turn unlocks the achievement; this runs on every
                // qualifying death in that turn.
                if (_deathManager.EntitiesKilledThisTurn >= 8)
                {
                    SteamManager.UnlockAchievement("NO_ONE_ELSE");
                }
                break;
            case "Room completed post pulse":
                // A room counts as a boss room only when the main objective is to kill a boss and
                // that target's id is among the current room's entities; otherwise the
                // regular-room stunts apply.
                if (_objectivesManager.MainObjective.Type != TranspositionObjective.ObjectiveType.KillBossEntity ||
                    _mapManager.GetCurrentRoom().GetEntities().Find((x) => x.Id == _objectivesManager.MainObjective.GetTargetId()) == null)
                {
                    if (_gameState.transpositionData.damageTakenSinceRoomStart == 0)
                    {
                        foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.noDmgRoom])
                        {
                            TriggerStunt(stunt);
                        }
                    }
                    foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.roomCompletedTurns])
                    {
                        // The counter is matched against the support value minus one, so a support
                        // value of 3 fires when the turn counter reads 2.
                        if (_tbeManager.CurrentTurnSinceRoomStarted == stunt.triggerConditionSupportValue - 1)
                        {
                            TriggerStunt(stunt);
                        }
                    }
                }
                else
                {
                    if (_gameState.transpositionData.damageTakenSinceRoomStart == 0)
                    {
                        foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.noDmgBossRoom])
                        {
                            TriggerStunt(stunt);
                        }
                    }
                    // Only the boss-room branch checks damage since the transposition started, so
                    // no-damage-transposition stunts fire only when a boss room is completed.
                    if (_gameState.transpositionData.damageTakenSinceTranspoStart == 0)
                    {
                        foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.noDmgTranspo])
                        {
                            TriggerStunt(stunt);
                        }
                    }
                    foreach (var stunt in _stuntsPerTriggerCondition[Stunt.StuntTriggerCondition.bossRoomCompletedTurns])
                    {
                        if (_tbeManager.CurrentTurnSinceRoomStarted == stunt.triggerConditionSupportValue - 1)
                        {
                            TriggerStunt(stunt);
                        }
                    }
                }
                break;
        }
    }
}

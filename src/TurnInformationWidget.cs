/*
 * Shows the encounter's turn order as a row of actor portraits, along with the turn number and
 * which side is acting. Initialize must run first: it finds the child graphics, starts the looping
 * glow tween and creates the empty portrait list and EID-to-slot map. UpdatePortraits starts a
 * coroutine through CoroutineManager. A shared flag makes such runs wait for one another. Each run
 * first reconciles the portraits with the manager's actors, then reorders and positions them
 * around the in-turn actor. KillActiveRoutines breaks every stored routine and releases the flag.
 * The nested EntityPortrait drives one portrait's fades, slides, frame and hover or click
 * notifications.
 */
#define ENABLE_LOGS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Mitevel.Coroutines;
using Mitevel.TurnBasedEncounter;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

/// <summary>
/// Holds no per-frame update of its own; every visual change is started by an outside call or by
/// the coroutines and tweens launched from it.
/// </summary>
public class TurnInformationWidget : Widget {

    /// <summary>
    /// Horizontal step between neighbouring portraits, multiplied by the current scale multiplier
    /// whenever a position is computed.
    /// </summary>
    private const float SPACE_BETWEEN_PORTRAITS = 57.2f;
    /// <summary>
    /// The first right-side portrait sits at +106 on x, and the nearest left-side portrait sits at
    /// -106.
    /// </summary>
    private const float ZERO_PORTRAIT_X_OFFSET = 106f;
    private const float SPACE_AFTER_IN_TURN_PORTRAIT = 70f;
    
    /// <summary>
    /// Base number of portraits on the first line of each side before wrapping to a second line.
    /// The working limits below grow as portraits shrink.
    /// </summary>
    private const int LEFT_SIDE_LIMIT_PER_LINE = 13;
    private const int RIGHT_SIDE_LIMIT_PER_LINE = 8;

    private const float PORTRAIT_Y_POS = 35.2f;
    /// <summary>
    /// The second line sits this far below the first and is shifted this far toward the middle;
    /// both distances are scaled.
    /// </summary>
    private const float SECOND_LINE_PORTRAIT_Y_POS_OFFSET = 50.6f;
    private const float SECOND_LINE_PORTRAIT_X_OFFSET = 50f;
    private const float IN_TURN_PORTRAIT_Y_POS = 16.6f;

    /// <summary>
    /// Added to the in-turn portrait's x when the glow is moved under it.
    /// </summary>
    private const float IN_TURN_GLOW_X_OFFSET = -32f;
    private const float IN_TURN_GLOW_TRANSLATE_TIME = 0.5f;
    private const float COLOR_FADE_TIME = 0.2f;

    private const float TEXT_PUNCH_DURATION = 0.5f;
    private readonly Vector3 TEXT_PUNCH_SCALE = new Vector3(0.2f, 0.2f, 0.2f);

    /// <summary>
    /// Sprite registered as "Default", handed to every portrait as the image for invisible enemies.
    /// </summary>
    private Sprite _defaultPortrait;

    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    
    private AudioVisualEventOrchestrator _aveOrchestrator;
    private TurnBasedEncounterManager _tbeManager;
    private EndTurnExitRoomWidget _endTurnWidget;

    private GameObject _portraitPrefab;
    private TextMeshProUGUI _turnTooltip;
    private TextMeshProUGUI _inTurnTeamTooltip;
    private RectTransform _inTurnGlowRt;
    private Gradient2 _inTurnGlowGradient;
    private Gradient2 _combatGradientTop;
    private Gradient2 _combatGradientBot;

    private List<EntityPortrait> _entityPortraits;
    /// <summary>
    /// Maps an actor's EID to its slot in _entityPortraits. The update routines keep it equal to
    /// each portrait's list position.
    /// </summary>
    private Dictionary<EntityID, int> _entityPortraitIndexes;

    private int _currentTurn;

    /// <summary>
    /// Set while UpdatePortraitsRoutine is positioning, so later runs wait instead of interleaving
    /// swaps on the shared list.
    /// </summary>
    private bool _isAlreadyRunningUpdate = false;
    /// <summary>
    /// Stores started enumerators by id so KillActiveRoutines can break them; entries are removed
    /// when a routine finishes.
    /// </summary>
    private Dictionary<int, IEnumerator> _activeUpdateRoutines = new Dictionary<int, IEnumerator>();
    private Dictionary<int, IEnumerator> _activeNumberUpdateRoutines = new Dictionary<int, IEnumerator>();

    /// <summary>
    /// One counter feeds the ids of both routine dictionaries, so an id is never reused across
    /// them.
    /// </summary>
    private int _currentId;
    private float _curScaleMult;
    /// <summary>
    /// Working per-line limits, equal to the base limits divided by _curScaleMult and rounded down.
    /// </summary>
    private int _currentLeftSideLimitPerLine;
    private int _currentRightSideLimitPerLine;

    #region LIFECYCLE

    public TurnInformationWidget(
        TurnBasedEncounterManager tbeManager,
        GameObject portraitPrefab,
        AudioVisualEventOrchestrator aveOrchestrator,
        UIGraphicsScriptableObject uiGraphicsSo,
        IconsScriptableObject iconsSo,
        Gradient2 combatGradientTop,
        Gradient2 combatGradientBot,
        EndTurnExitRoomWidget endTurnWidget
    )
    {
        _tbeManager = tbeManager;
        _aveOrchestrator = aveOrchestrator;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
        // The icon set must contain an entry named "Default"; this sprite becomes the
        // invisible-enemy portrait.
        _defaultPortrait = _iconsSo.GetEntityPortrait("Default");
        _portraitPrefab = portraitPrefab;
        _combatGradientTop = combatGradientTop;
        _combatGradientBot = combatGradientBot;
        _endTurnWidget = endTurnWidget;
    }
    
    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;
        // These child paths must exist under graphicTransform, otherwise the GetComponent calls
        // that follow fail.
        _turnTooltip = graphicTransform.Find("Current turn/Turn text").GetComponent<TextMeshProUGUI>();
        _inTurnTeamTooltip = graphicTransform.Find("Current turn/Team turn text").GetComponent<TextMeshProUGUI>();

        _inTurnGlowRt = graphicTransform.Find("In turn glow").GetComponent<RectTransform>();
        _inTurnGlowGradient = _inTurnGlowRt.GetComponent<Gradient2>();
        _inTurnGlowGradient.Offset = -0.1f;
        
        // Moves the glow gradient offset from -0.1 to 0.18 over 2 seconds and back, looping
        // forever (-1 loops, yoyo).
        DOTween.To(() => _inTurnGlowGradient.Offset, x => _inTurnGlowGradient.Offset = x, 0.18f, 2f).SetLoops(-1, LoopType.Yoyo);

        // Starts at full scale with the base line limits until the first portrait update computes
        // a multiplier.
        _curScaleMult = 1f;
        _currentLeftSideLimitPerLine = LEFT_SIDE_LIMIT_PER_LINE;
        _currentRightSideLimitPerLine = RIGHT_SIDE_LIMIT_PER_LINE;
        
        InitializePortraits();
        ToggleDisplay(true);
    }

    /// <summary>
    /// Ignores zero or negative values, which keeps the divisions below finite. For example, 0.8
    /// gives floor(13 / 0.8) = 16 left slots and floor(8 / 0.8) = 10 right slots. Existing
    /// portraits only store the new value; it takes effect on their next Shift.
    /// </summary>
    private void UpdateScaleMult(float value)
    {
        if (value <= 0f)
        {
            return;
        }

        _curScaleMult = value;
        _currentLeftSideLimitPerLine = Mathf.FloorToInt(LEFT_SIDE_LIMIT_PER_LINE * (1f / _curScaleMult));
        _currentRightSideLimitPerLine = Mathf.FloorToInt(RIGHT_SIDE_LIMIT_PER_LINE * (1f / _curScaleMult));
        foreach (EntityPortrait portrait in _entityPortraits)
        {
            portrait.SetScaleMultiplier(_curScaleMult);
        }
    }

    /// <summary>
    /// Must run before any other portrait method, since every other method reads these collections
    /// without creating them.
    /// </summary>
    private void InitializePortraits()
    {
        _entityPortraits = new List<EntityPortrait>();
        _entityPortraitIndexes = new Dictionary<EntityID, int>();
    }

    public void HighlightPortrait(EntityID id)
    {
        // Matches by the portrait's current actor EID and stops at the first match. A missing
        // portrait only logs a warning.
        EntityPortrait portrait = _entityPortraits.Find(x => x.ReferenceEntity.EID != null && x.ReferenceEntity.EID == id);
        
        if (portrait != null)
        {
            portrait.Highlight();
            return;
        }
        WLog.LogWarning($"Trying to highlight null portrait");
    }

    public void UpdatePortrait(EntityID id)
    {
        // A missing portrait is ignored silently, unlike in HighlightPortrait.
        EntityPortrait portrait = _entityPortraits.Find(x => x.ReferenceEntity.EID != null && x.ReferenceEntity.EID == id);
        if (portrait != null)
        {
            portrait.UpdatePortrait();
        }
    }

    /// <summary>
    /// <para>
    /// Basically, will unselect all portraits (named Highlight for some reason).
    /// </para>
    /// </summary>
    public void CancelPortraitHighlights()
    {
        foreach (EntityPortrait portrait in _entityPortraits)
        {
            portrait.CancelHighlight();
        }
    }

    /// <summary>
    /// Returns true as soon as any portrait reports a pointer over it.
    /// </summary>
    public bool IsAPortraitHovered()
    {
        foreach (EntityPortrait portrait in _entityPortraits)
        {
            if (portrait.IsHovered)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fades out and destroys every portrait, then empties both the list and the map so the next
    /// UpdatePortraits rebuilds all portraits from the current actors.
    /// </summary>
    public void UpdateRoom()
    {
        foreach (EntityPortrait portrait in _entityPortraits)
        {
            portrait.DestroyPortrait();
        }
        _entityPortraits.Clear();
        _entityPortraitIndexes.Clear();
    }

    public void UpdateTurn()
    {
        // The manager's count starts at zero, so the displayed turn starts at 1.
        int turn = _tbeManager.CurrentTurnSinceRoomStarted + 1;

        // Slot 0 of the actor order is treated as the player's own turn; any other PLAYER-team
        // actor counts as an ally.
        bool inPlayerTurn = _tbeManager.InTurnIndex == 0;
        bool inAlliesTurn = _tbeManager.GetActor(_tbeManager.InTurnIndex).Team == EntityTeams.PLAYER;

        if (inPlayerTurn)
        {
            _inTurnTeamTooltip.text = "You";
            _inTurnTeamTooltip.color = _uiGraphicsSo.titleWhite;
            // Only the player's own turn rewrites the turn number, so ally and enemy turns keep
            // the last shown value.
            _turnTooltip.text = $"Turn {turn}";
        }
        else if (inAlliesTurn)
        {
            _inTurnTeamTooltip.text = "Allies";
            _inTurnTeamTooltip.color = _uiGraphicsSo.positiveGreen;
        }
        else
        {
            _inTurnTeamTooltip.text = "Mind";
            _inTurnTeamTooltip.color = _uiGraphicsSo.highlightPink;
        }
        // The end-turn widget is told to show only during the player's own turn.
        _endTurnWidget.ToggleIfDisplayed(inPlayerTurn);

        // _currentTurn starts at 0, so the first call always punches. The scale is reset before
        // each punch so a punch cut short by a new one does not leave the text at an odd size.
        if (_currentTurn != turn)
        {
            _turnTooltip.rectTransform.localScale = Vector3.one;
            _turnTooltip.rectTransform.DOPunchScale(TEXT_PUNCH_SCALE, TEXT_PUNCH_DURATION, 0, 1f);
            _currentTurn = turn;
        }
    }

    /// <summary>
    /// Each call queues a separate run; the runs execute one after another through the
    /// _isAlreadyRunningUpdate flag.
    /// </summary>
    public void UpdatePortraits()
    {
        _currentId += 1;
        int routineId = _currentId;
        IEnumerator routine = CoroutineManager.Instance.CallCoroutine(UpdatePortraitsRoutine(routineId));
        _activeUpdateRoutines.Add(routineId, routine);
    }

    /// <summary>
    /// Called only from UpdatePortraitsRoutine; the callback lets the caller wait until
    /// reconciliation has finished.
    /// </summary>
    private void UpdatePortraitNumber(Action callback)
    {
        _currentId += 1;
        int routineId = _currentId;
        IEnumerator routine = CoroutineManager.Instance.CallCoroutine(UpdatePortraitNumberRoutine(callback, routineId));
        _activeNumberUpdateRoutines.Add(routineId, routine);
    }

    private IEnumerator UpdatePortraitsRoutine(int routineId)
    {
        // Waits for any earlier run to clear the flag before taking it, which keeps only one run
        // active on the shared list and map at a time.
        yield return new WaitUntil(() => !_isAlreadyRunningUpdate);
        _isAlreadyRunningUpdate = true;

        int numberOfEntities = _tbeManager.NumberOfActors;
        // Max amount of portraits per row is 16, which gives a small margin under the first turn marking on the progress bar.
        const int maxSlotNumber = 16;
        // Fits up to 16 portraits at full size; more actors shrink them proportionally, e.g. 20
        // actors give 16 / 20 = 0.8. With zero actors the float division gives infinity, so Min
        // keeps the scale at 1.
        float scaleMult = Mathf.Min(1f, (float)maxSlotNumber / numberOfEntities);
        UpdateScaleMult(scaleMult);

        //Update portrait number before position to optimize it
        bool portraitNumberUpdatedRequired = true;
        // Reconciliation repeats until the portrait count equals the actor count, because actors
        // can appear or vanish during its fade-out wait. The count is re-read only once they
        // agree.
        while (portraitNumberUpdatedRequired)
        {
            bool isPortraitNumberUpdateDone = false;
            UpdatePortraitNumber(() => isPortraitNumberUpdateDone = true);

            yield return new WaitUntil(() => isPortraitNumberUpdateDone);
            
            if (_entityPortraits.Count == _tbeManager.NumberOfActors)
            {
                numberOfEntities = _tbeManager.NumberOfActors;
                portraitNumberUpdatedRequired = false;
            }
        }
        
        for (int i = 0; i < numberOfEntities; i++)
        {
            TranspositionActor entity = _tbeManager.GetActor(i);
            if (entity != null)
            {
                //If index is incorrect, swap indexes and objects
                if (_entityPortraitIndexes[entity.EID] != i)
                {
                    int oldIndex = _entityPortraitIndexes[entity.EID];
                    _entityPortraitIndexes[entity.EID] = i;
                    
                    TranspositionActor swappedEntity = _entityPortraits[i].ReferenceEntity;
                    if (swappedEntity != null && _entityPortraitIndexes.ContainsKey(swappedEntity.EID))
                    {
                        _entityPortraitIndexes[swappedEntity.EID] = oldIndex;
                    }
                    
                    _entityPortraits.Swap(oldIndex, i);
                }
                
                EntityPortrait portrait = _entityPortraits[i];

                // Portraits that were just created, or that were handed a new actor, have
                // IsSpawned false and fade in here.
                if (!portrait.IsSpawned)
                {
                    portrait.SpawnPortrait();
                }

                Vector2 pos = Vector2.zero;

                // A positive diff means the actor comes before the in-turn actor in the order, a
                // negative diff means after, and zero is the in-turn actor.
                int diff = _tbeManager.InTurnIndex - i;

                if (diff > 0)
                {
                    // Earlier actors go on the right. At scale 1 with a right limit of 8, i = 3
                    // lands at x = 106 + 3 * 57.2 = 277.6, and i = 8 starts the second line at x =
                    // 106 - 50 = 56, y = 35.2 - 50.6 = -15.4.
                    if (i < _currentRightSideLimitPerLine)
                    {
                        pos = new Vector2(ZERO_PORTRAIT_X_OFFSET + i * SPACE_BETWEEN_PORTRAITS * _curScaleMult, PORTRAIT_Y_POS);
                    }
                    else
                    {
                        pos = new Vector2(ZERO_PORTRAIT_X_OFFSET - SECOND_LINE_PORTRAIT_X_OFFSET * _curScaleMult + (i - _currentRightSideLimitPerLine) * SPACE_BETWEEN_PORTRAITS * _curScaleMult, PORTRAIT_Y_POS - SECOND_LINE_PORTRAIT_Y_POS_OFFSET * _curScaleMult);
                    }
                }
                else if (diff < 0)
                {
                    // index is the number of actors after the in-turn one. thisLineOffset is how
                    // many of them overflow the first left line, which holds the left limit minus
                    // one actors.
                    int index = numberOfEntities - _tbeManager.InTurnIndex - 1;
                    int distanceToInTurnEntity = Mathf.Abs(diff);
                    
                    int thisLineOffset = Mathf.Clamp(index - _currentLeftSideLimitPerLine + 1, 0, 9999);
                    
                    if (distanceToInTurnEntity >= _currentLeftSideLimitPerLine)
                    {
                        pos = new Vector2(-ZERO_PORTRAIT_X_OFFSET + SECOND_LINE_PORTRAIT_X_OFFSET * _curScaleMult -
                            (distanceToInTurnEntity - _currentLeftSideLimitPerLine) * SPACE_BETWEEN_PORTRAITS * _curScaleMult, PORTRAIT_Y_POS - SECOND_LINE_PORTRAIT_Y_POS_OFFSET * _curScaleMult);
                    }
                    else
                    {
                        // The actor due next is placed farthest left, next to the in-turn
                        // portrait, and the last actor is placed at -106. With 7 actors and
                        // in-turn index 1, index is 5, so distance 1 gives x = -106 - 4 * 57.2 =
                        // -334.8 and distance 5 gives x = -106.
                        pos = new Vector2(-ZERO_PORTRAIT_X_OFFSET - (index - distanceToInTurnEntity - thisLineOffset) * SPACE_BETWEEN_PORTRAITS * _curScaleMult, PORTRAIT_Y_POS);
                    }
                }
                else if (diff == 0)
                {
                    // Sits one slot plus 70 further left than the next actor. In the 7-actor
                    // example, clamp(4) * 57.2 gives x = -106 - 228.8 - 70 = -404.8. The clamp at
                    // limit minus 2 keeps it beside a full first line.
                    pos = new Vector2(-ZERO_PORTRAIT_X_OFFSET - Mathf.Clamp(numberOfEntities - 2 - i, 0, _currentLeftSideLimitPerLine - 2) * SPACE_BETWEEN_PORTRAITS * _curScaleMult - SPACE_AFTER_IN_TURN_PORTRAIT, IN_TURN_PORTRAIT_Y_POS);
                    // The glow slides linearly over 0.5 seconds to follow the in-turn portrait on
                    // x only, keeping its own y.
                    _inTurnGlowRt.DOAnchorPos(new Vector2(pos.x + IN_TURN_GLOW_X_OFFSET, _inTurnGlowRt.anchoredPosition.y), IN_TURN_GLOW_TRANSLATE_TIME).SetEase(Ease.Linear);
                }

                // Right-side portraits are mirrored, and the in-turn portrait is drawn without the
                // shrink multiplier.
                portrait.Shift(pos, diff > 0, diff == 0);
            }
        }
        
        _activeUpdateRoutines.Remove(routineId);
        // Releases the next waiting run. If this routine is broken instead, KillActiveRoutines
        // resets the flag.
        _isAlreadyRunningUpdate = false;
    }
       
    private IEnumerator UpdatePortraitNumberRoutine(Action callback, int routineId)
    {
        int entityCount = _entityPortraits.Count;

        List<EntityPortrait> deletedPortraits = new List<EntityPortrait>();

        for (int i = 0; i < entityCount; ++i)
        {
            EntityPortrait portrait = _entityPortraits[i];

            //Either the portrait ref entity reached the end of combat, or it has disappeared
            if (portrait.ReferenceEntity == null || _tbeManager.GetActor(portrait.ReferenceEntity.EID) == null)
            {
                //Destroy portrait behind the scenes and remove it from the list
                EntityID pid = _entityPortraitIndexes.FirstOrDefault(x => x.Value == i).Key;
                if (pid != null)
                {
                    _entityPortraitIndexes.Remove(pid);
                }

                portrait.DestroyPortrait();
                // Removal is deferred to after the loop so slot indices stay valid while
                // iterating.
                deletedPortraits.Add(portrait);
            }
        }

        foreach (EntityPortrait deletedPortrait in deletedPortraits)
        {
            _entityPortraits.Remove(deletedPortrait);
        }

        //Update entity count as they may have desynced after destroying the ended combat's portraits
        entityCount = _entityPortraits.Count;

        // Every remaining portrait has a non-null actor, so the map can be rebuilt from list order
        // without checking.
        for (int i = 0; i < entityCount; ++i)
        {
            _entityPortraitIndexes[_entityPortraits[i].ReferenceEntity.EID] = i;
        }

        // New portraits are added only after the removed ones have finished fading out.
        yield return new WaitForSeconds(EntityPortrait.DESTRUCTION_FADEOUT_TIME);
        
        int numberOfEntities = _tbeManager.NumberOfActors;
        for (int i = 0; i < numberOfEntities; i++)
        {
            TranspositionActor actor = _tbeManager.GetActor(i);
            
            if (!_entityPortraitIndexes.ContainsKey(actor.EID))
            {
                EntityPortrait portrait = InstantiatePortrait();
                // Starts just past the right-side row (unscaled step) and mirrored, hidden at
                // alpha 0 until spawned.
                portrait.rectTransform.anchoredPosition = new Vector2(ZERO_PORTRAIT_X_OFFSET + (numberOfEntities - _tbeManager.InTurnIndex) * SPACE_BETWEEN_PORTRAITS, PORTRAIT_Y_POS);
                portrait.rectTransform.localScale = new Vector3(-1f, 1f, 1f);

                _entityPortraits.Add(portrait); 
                _entityPortraitIndexes.Add(actor.EID, i);

                // If slot i already shows another actor, that actor moves onto the newly appended
                // portrait at the last index, and slot i's portrait takes the new actor. When the
                // new portrait is itself slot i, its reference is null and only the assignment
                // below runs.
                if (_entityPortraits[i].ReferenceEntity != null)
                {
                    portrait.SwapReferenceEntity(_entityPortraits[i].ReferenceEntity);
                    _entityPortraitIndexes[portrait.ReferenceEntity.EID] = _entityPortraits.Count - 1;
                }

                // SwapReferenceEntity clears IsSpawned, so the next positioning pass fades this
                // portrait in.
                _entityPortraits[i].SwapReferenceEntity(actor);
            }
        }
        
        _activeNumberUpdateRoutines.Remove(routineId);
        // Invoked only when the routine runs to the end; a broken routine never signals its
        // waiting caller.
        callback?.Invoke();
    }

    public void KillActiveRoutines()
    {
        // Breaks both kinds of routine and then clears the dictionaries. Resetting the flag
        // afterwards keeps later UpdatePortraits calls from waiting forever on a run that will not
        // finish.
        foreach (int routineId in _activeUpdateRoutines.Keys)
        {
            CoroutineManager.Instance.BreakCoroutine(_activeUpdateRoutines[routineId]);
        }

        foreach (int routineId in _activeNumberUpdateRoutines.Keys)
        {
            CoroutineManager.Instance.BreakCoroutine(_activeNumberUpdateRoutines[routineId]);
        }

        _activeUpdateRoutines.Clear();
        _activeNumberUpdateRoutines.Clear();
        CancelPortraitHighlights();
        _isAlreadyRunningUpdate = false;
    }

    private EntityPortrait InstantiatePortrait()
    {
        // Instantiates under the widget's graphic with local placement kept (worldPositionStays
        // false). The portrait starts transparent and unclickable at the current scale multiplier.
        return new EntityPortrait(
            UnityEngine.Object.Instantiate(_portraitPrefab, graphicTransform, false).GetComponent<RectTransform>(),
            _aveOrchestrator,
            _uiGraphicsSo,
            _curScaleMult,
            _defaultPortrait);
    }

    /// <summary>
    /// Actors without a mapped portrait are ignored.
    /// </summary>
    public void DeathFeedback(EntityID id)
    {
        if (!_entityPortraitIndexes.ContainsKey(id))
        {
            return;
        }
        
        int index = _entityPortraitIndexes[id];
        _entityPortraits[index].DeathFeedback();
    }

    #endregion LIFECYCLE

    #region INHERITED METHODS

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }
    
    public void Toggle(bool isOn)
    {
        ToggleDisplay(isOn);
    }
    
    public void ToggleCombatGradients(bool isOn)
    {
        _combatGradientTop.gameObject.SetActive(isOn);
        _combatGradientBot.gameObject.SetActive(isOn);
    }
    
    /// <summary>
    /// Does nothing out of combat; each portrait still applies its own scrambled and invisible
    /// checks.
    /// </summary>
    public void ToggleAllPortraitDetails(bool isOn)
    {
        if (_tbeManager.IsOutOfCombat) return;
        
        foreach (EntityPortrait portrait in _entityPortraits)
        {
            portrait.ToggleDetails(isOn);
        }
    }
    
    public void TogglePortraitDetails(EntityID entityId, bool isOn)
    {
        if (_tbeManager.IsOutOfCombat) return;
        
        // The null check covers calls made before Initialize has created the map.
        if(_entityPortraitIndexes == null || !_entityPortraitIndexes.ContainsKey(entityId)) return;
        
        _entityPortraits[_entityPortraitIndexes[entityId]].ToggleDetails(isOn);
    }
    
    public void UpdateDetailsHp(EntityID entityId, long currentHp)
    {
        if (_tbeManager.IsOutOfCombat) return;
        
        if(_entityPortraitIndexes == null || !_entityPortraitIndexes.ContainsKey(entityId)) return;
        
        _entityPortraits[_entityPortraitIndexes[entityId]].UpdateDetailsHp(currentHp);
    }
    

    public override void DestroyWidget()
    {
    }

    #endregion INHERITED METHODS

    /// <summary>
    /// Wraps one instantiated portrait. It forwards hover and click to a single attached observer
    /// and tracks whether the portrait has been faded in for its current actor.
    /// </summary>
    private class EntityPortrait : ICallbackSubject
    {
        public TranspositionActor ReferenceEntity { get; private set; }
        public bool IsHovered { get; private set; }
        public bool IsSpawned { get; private set; }
        public readonly Vector3 NEGATIVE_SCALE = new Vector3(-1f, 1f, 1f);
        public readonly Vector2 ANIMATION_VECTOR = new Vector2(5f, 0f);
        /// <summary>
        /// UpdatePortraitNumberRoutine waits this long after destroying portraits before it adds
        /// new ones.
        /// </summary>
        public const float DESTRUCTION_FADEOUT_TIME = 0.4f;
        public const float SPAWN_TIME = 0.4f;
        public const float SHIFT_TIME = 0.4f;

        private UIGraphicsScriptableObject _uiGraphicsSo;
        public RectTransform rectTransform;
        private CanvasGroup _cg;
        private Image _frame;
        private Image _portrait;
        private Image _selectionHighlight;
        private Image _qualityOutline;
        private Image _qualityBg;
        private GameObject _details;
        private TextMeshProUGUI _detailsHpText;
        private Sprite _invisiblePortrait;
        private float _currentScaleMultiplier;
        private EventTrigger _eventTrigger;

        private ICallbackObserver callbackObserver;

        public EntityPortrait(RectTransform rectTransform, AudioVisualEventOrchestrator aveOrchestrator, UIGraphicsScriptableObject uiGraphicsSo, float currentScaleMultiplier, Sprite invisiblePortrait)
        {
            this.rectTransform = rectTransform;
            _uiGraphicsSo = uiGraphicsSo;
            // The prefab root must carry a CanvasGroup. Starting at alpha 0 with raycasts off
            // keeps the portrait invisible and unclickable until SpawnPortrait.
            _cg = rectTransform.GetComponent<CanvasGroup>();
            _cg.alpha = 0f;
            _cg.blocksRaycasts = false;
            _invisiblePortrait = invisiblePortrait;

            Transform container = rectTransform.Find("Container");
            _frame = container.Find("Frame").GetComponent<Image>();
            _portrait = container.Find("Mask/Portrait").GetComponent<Image>();
            _qualityBg = container.Find("Mask/Quality bg").GetComponent<Image>();
            _selectionHighlight = container.Find("Highlight").GetComponent<Image>();
            _qualityOutline = container.Find("Quality outline").GetComponent<Image>();
            _details = container.Find("Details").gameObject;
            _detailsHpText = _details.GetComponentInChildren<TextMeshProUGUI>();

            // Hover and click are read from the "Mask/Raycaster" child's EventTrigger, so only
            // that area reacts to the pointer.
            _eventTrigger = container.Find("Mask/Raycaster").GetComponent<EventTrigger>();

            //Pointer entered
            EventTrigger.Entry onPointerEntered = new EventTrigger.Entry
            {
                eventID = EventTriggerType.PointerEnter
            };
            onPointerEntered.callback.AddListener((eventData) => { OnPointerEnter(); });
            _eventTrigger.triggers.Add(onPointerEntered);
            
            //Pointer exited
            EventTrigger.Entry onPointerExited = new EventTrigger.Entry
            {
                eventID = EventTriggerType.PointerExit
            };
            onPointerExited.callback.AddListener((eventData) => { OnPointerExit(); });
            _eventTrigger.triggers.Add(onPointerExited);

            //On click
            EventTrigger.Entry onClick = new EventTrigger.Entry
            {
                eventID = EventTriggerType.PointerClick
            };
            onClick.callback.AddListener((eventData) => { OnClick(); });
            _eventTrigger.triggers.Add(onClick);
            
            // The orchestrator becomes the only observer that receives hover and click
            // notifications.
            Attach(aveOrchestrator);
            IsSpawned = false;
            _currentScaleMultiplier = currentScaleMultiplier;
        }

        public void SwapReferenceEntity(TranspositionActor newRefEntity)
        {
            WLog.Log($"Swapping out reference entity {ReferenceEntity?.Id} for entity = {newRefEntity?.Id}", WLog.LogLevel.verbose);
            // A null actor only clears the reference; the frame, sprite and colours keep their
            // previous values.
            if (newRefEntity == null)
            {
                ReferenceEntity = null;
                return;
            }
            
            // The player's own EID takes precedence over team; other PLAYER-team actors get the
            // ally frame and everyone else gets the enemy frame.
            if (newRefEntity.EID.Value == PlayerEntityAccessor.Instance.GetPlayerEid().Value)
            {
                _frame.sprite = _uiGraphicsSo.eirisPortraitFrame;
            }
            else if (newRefEntity.Team == EntityTeams.PLAYER)
            {
                _frame.sprite = _uiGraphicsSo.allyPortraitFrame;
            }
            else
            {
                _frame.sprite = _uiGraphicsSo.enemyPortraitFrame;
            }
            
            ReferenceEntity = newRefEntity;
            UpdateDetailsHp(ReferenceEntity.GetAttribute("Hp").CurrentValue);
            UpdatePortrait();
            
            // A default quality gives a black outline and a clear background. Otherwise the
            // quality colour is used, with the background at 30% alpha.
            Color color = newRefEntity.Quality == default ? Color.black : _uiGraphicsSo.GetQualityColor(newRefEntity.Quality);
            _qualityOutline.color = color;
            color.a = 0.3f;
            _qualityBg.color = newRefEntity.Quality == default ? Color.clear : color;
            
            IsSpawned = false;
        }

        public void SpawnPortrait()
        {
            IsSpawned = true;
            // Raycasts turn back on only when the fade-in completes.
            _cg.DOFade(1f, SPAWN_TIME).OnComplete(() => _cg.blocksRaycasts = true);
        }

        public void Shift(Vector2 pos, bool negativeScale, bool inTurn)
        {
            //If shift is too short just ignore it (prevents goofy shake animations)
            if ((rectTransform.anchoredPosition - pos).magnitude <= 0.1f)
            {
                float scaleMult = inTurn ? 1f : _currentScaleMultiplier;
                rectTransform.localScale = negativeScale ? NEGATIVE_SCALE * scaleMult : Vector3.one * scaleMult;
                _details.transform.localScale = negativeScale ? NEGATIVE_SCALE : Vector3.one;
                return;
            }
            
            bool headedRight = pos.x > rectTransform.anchoredPosition.x;
            // Clicks are blocked while the portrait fades out, until CompleteShift fades it back
            // in.
            _cg.blocksRaycasts = false;
            _cg.DOFade(0f, COLOR_FADE_TIME).OnComplete(() => CompleteShift(pos, negativeScale, headedRight, inTurn));
        }

        /// <summary>
        /// Stored only; it is applied at the next Shift or CompleteShift.
        /// </summary>
        public void SetScaleMultiplier(float value)
        {
            _currentScaleMultiplier = value;
        }

        private void CompleteShift(Vector2 pos, bool negativeScale, bool headedRight, bool inTurn)
        {
            float scaleMult = inTurn ? 1f : _currentScaleMultiplier;
            
            rectTransform.localScale = (negativeScale ? NEGATIVE_SCALE * scaleMult : Vector3.one * scaleMult);
            _details.transform.localScale = negativeScale ? NEGATIVE_SCALE : Vector3.one;
            // Starts 5 units behind the direction of travel and slides into place; heading right
            // to x = 100 starts at x = 95. Fade-in and slide both take 0.2 seconds.
            if (headedRight)
            {
                rectTransform.anchoredPosition = pos - ANIMATION_VECTOR;
            }
            else
            {
                rectTransform.anchoredPosition = pos + ANIMATION_VECTOR;
            }
            rectTransform.DOAnchorPos(pos, COLOR_FADE_TIME).SetEase(Ease.Linear);
            _cg.DOFade(1f, COLOR_FADE_TIME).OnComplete(() => _cg.blocksRaycasts = true);
        }

        public void UpdatePortrait()
        {
            if (ReferenceEntity == null)
            {
                return;
            }

            // Invisible enemies show the default sprite instead of their own portrait; invisible
            // allies keep theirs.
            _portrait.sprite = ReferenceEntity.StatusComponent.InvisibleValue
                && ReferenceEntity.Team == EntityTeams.ENEMY
                ? _invisiblePortrait
                : ReferenceEntity.GraphicsComponent.PortraitSprite;
        }

        public void DestroyPortrait()
        {
            _cg.blocksRaycasts = false;
            // The GameObject is destroyed only after the 0.4 second fade. The wrapper stays in
            // whatever list holds it until the caller removes it.
            _cg.DOFade(0f, DESTRUCTION_FADEOUT_TIME).OnComplete(() => UnityEngine.Object.Destroy(rectTransform.gameObject));
            rectTransform.DOShakeAnchorPos(DESTRUCTION_FADEOUT_TIME, 5f, 2, 50f);
        }

        public void DeathFeedback()
        {
            // Dims to half opacity and shakes, but leaves raycasts and the actor reference
            // unchanged.
            _cg.DOFade(0.5f, COLOR_FADE_TIME);
            rectTransform.DOShakeAnchorPos(COLOR_FADE_TIME, 5f, 2, 50f);
        }

        #region OBSERVERS

        public void Attach(ICallbackObserver observer)
        {
            this.callbackObserver = observer;
        }
        
        /// <summary>
        /// Clears the single observer regardless of the argument passed.
        /// </summary>
        public void Detach(ICallbackObserver observer)
        {
            this.callbackObserver = null;
        }

        public void CallbackNotify(string tag, object subject, Action callback)
        {
            if (callbackObserver == null)
            {
                return;
            }

            callbackObserver.Update(tag, subject, callback);
        }

        #endregion OBSERVER

        #region EVENT TRIGGER CALLBACKS

        private void OnPointerEnter()
        {
            // No hover is registered for empty or dead portraits, so IsHovered stays false for
            // them.
            if (ReferenceEntity == null || ReferenceEntity.IsDead)
            {
                return;
            }
            IsHovered = true;
            CallbackNotify(AudioVisualEventOrchestrator.ENTITY_RAYCAST, ReferenceEntity.EID, null);
            WLog.Log("On portrait pointer enter");
        }

        private void OnPointerExit()
        {
            IsHovered = false;
            // EntityID.fake is sent on exit whatever was hovered, and the hover flag is always
            // cleared.
            CallbackNotify(AudioVisualEventOrchestrator.ENTITY_RAYCAST, EntityID.fake, null);
            WLog.Log("On portrait exit");
        }

        private void OnClick()
        {
            // Clicks are ignored for dead or invisible enemies, and while input is locked above
            // CAMERA_ONLY.
            if (ReferenceEntity == null 
                || ReferenceEntity.IsDead
                || GameFlowManager.Instance.InputLockLevel > InputLockLevel.CAMERA_ONLY
                || ReferenceEntity.StatusComponent.InvisibleValue 
                && ReferenceEntity.Team == EntityTeams.ENEMY)
            {
                return;
            }

            CallbackNotify(AudioVisualEventOrchestrator.CENTER_CAMERA_ON_ENTITY, ReferenceEntity, null);
        }

        #endregion EVENT TRIGGER CALLBACKS

        public void Highlight()
        {
            _selectionHighlight.gameObject.SetActive(true);
        }

        public void CancelHighlight()
        {
            _selectionHighlight.gameObject.SetActive(false);
        }
        
        public void ToggleDetails(bool isOn)
        {
            // Scrambled actors hide details only when turning them on, while invisible enemies
            // hide them for either value of isOn.
            if (isOn && ReferenceEntity.StatusComponent.ScrambledValue 
                || (ReferenceEntity.StatusComponent.InvisibleValue && ReferenceEntity.Team == EntityTeams.ENEMY))
            {
                _details.SetActive(false);
                return;
            }
            _details.SetActive(isOn);
        }

        public void UpdateDetailsHp(long currentHp)
        {
            // Formats with group separators and no decimals under the current culture, e.g. 12345
            // becomes "12,345" on a line above "HP".
            _detailsHpText.text = currentHp.ToString("N0") + "\nHP";
        }
    }
}

/*
 * Turns gameplay notifications, each a string tag plus an optional subject, into
 * first-time-user-experience event ids, and triggers each such event once. The id is picked from
 * the saved progression state, and the event shows as a tooltip, a game event or a storytelling
 * event. Each notification runs as a coroutine started through the coroutine manager, so a case
 * can wait before it finishes. Some cases send further notifications back into
 * ReceiveNotification, and those tags reach the pass-through list. Initialize must run first,
 * because every notification reads the game state. The chosen id, or the raw tag when none is
 * chosen, is always forwarded to the FTUE action manager and the transposer log manager.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class FTUEObserver : MonoBehaviour, IObserver
{
    /// <summary>
    /// Looks up the FTUEEvent for a chosen id. A null result means no event is defined for that id,
    /// and nothing is shown.
    /// </summary>
    [SerializeField]
    private FTUEScriptableObject _ftueSo;

    [SerializeField]
    private FTUETooltip _ftueTooltip;

    /// <summary>
    /// These five references are filled only by Initialize. TriggerFtueEvent null-checks only the
    /// time manager and the storytelling manager.
    /// </summary>
    private TimeManager _timeManager;
    private StorytellingEventManager _storytellingEventManager;
    private GameState _gameState;
    private MapManager _mapManager;
    private TransposerLogManager _transposerLogManager;

    /// <summary>
    /// These strings are checked against progressionState.completedEventIds to gate which tip
    /// variant gets chosen.
    /// </summary>
    public const string FIRST_PATIENT_COMPLETE           = "First patient complete";
    public const string SECOND_PATIENT_COMPLETE          = "Second patient complete";
    public const string FIRST_FAILURE                    = "First failure";
    public const string READY_TO_UNLOCK_LOG              = "Ready to unlock log";
    public const string MAUREL_COMPLETE                  = "Main story patient 1 complete";
    public const string TRANSPOSED_IN_SELUSE             = "Transposed in seluse";
    public const string TRANSPOSED_IN_SELUSE_AGAIN       = "Transposed in seluse 2";
    public const string SELUSE_ARRIVAL                   = "SeluseArrival";
    public const string TRANSPOSED_IN_VISSERCT           = "Transposed in visserct";
    public const string TRANSPOSED_IN_VISSERCT_AGAIN     = "Transposed in visserct 2";
    public const string VISSERCT_ARRIVAL                 = "VisserctArrival";
    public const string READY_TO_UNLOCK_FUSION           = "Ready to unlock fusion";
    public const string READY_TO_UNLOCK_ALTERATION       = "Ready to unlock alteration";
    public const string FUSION_UNLOCK                    = "FusionUnlock";
    public const string ALTER_UNLOCK                     = "AlterationUnlock";
    public const string MISTY_HAMLET_ARRIVAL             = "MistyHamletArrival";
    public const string TRANSPOSED_IN_ABADDON            = "Transposed in Abaddon";
    public const string TRANSPOSED_FATHER_OR_DAUGHTER    = "Father or daughter done";

    /// <summary>
    /// Stores references without null checks. It must run before the first notification, because
    /// the routine dereferences _gameState on every call.
    /// </summary>
    public void Initialize(TimeManager timeManager, GameState gameState, StorytellingEventManager storytellingEventManager, MapManager mapManager, TransposerLogManager transposerLogManager)
    {
        this._timeManager               = timeManager;
        this._storytellingEventManager  = storytellingEventManager;
        this._gameState                 = gameState;
        this._mapManager                = mapManager;
        this._transposerLogManager      = transposerLogManager;
    }

    private void Update() { }

    /// <summary>
    /// Returns once the coroutine is handed off, so the handling may finish after this call
    /// returns, as it does in the "Instability up" case.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        CoroutineManager.Instance.CallCoroutine(ReceiveNotificationRoutine(tag, subject));
    }

    /// <summary>
    /// eventId starts empty, and empty means no FTUE event fires and the raw tag is forwarded at
    /// the end. In every multi-branch case the first true branch wins.
    /// </summary>
    public IEnumerator ReceiveNotificationRoutine(string tag, object subject)
    {
        string eventId = "";

        switch (tag)
        {
            case "Entity died":
                // A null subject casts to null, and the null check covers it. A "Rot" death also
                // sends a separate "Rot died" notification, which is handled as a pass-through tag
                // in its own routine.
                TranspositionEntity entity = (TranspositionEntity)subject;
                if (entity != null && entity.Id == "Rot")
                {
                    ReceiveNotification("Rot died", null);
                }
                eventId = tag;
                break;

            case "Entered transposition":
                // Example: with 2 concluded transpositions and a non-unique patient, "Entered
                // transposition 2" wins even if depth 2 is unlocked. Only the depth-3 branch
                // checks completedFTUEEvents itself, so once that tip is done, a depth-3 entry can
                // fall through to the enhance check.
                if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 1)
                {
                    eventId = tag;
                }
                else if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 2 && _gameState.transpositionData.patient.IsUnique == false)
                {
                    eventId = "Entered transposition 2";
                }
                else if (_gameState.progressionState.unlockedTranspositionDepth == 2 && _gameState.transpositionData.patient.IsUnique == false)
                {
                    eventId = "Entered transposition with depth 2";
                }
                else if (_gameState.progressionState.unlockedTranspositionDepth == 3 && _gameState.transpositionData.patient.IsUnique == false && _gameState.progressionState.completedFTUEEvents.Contains("Entered transposition with depth 3") == false)
                {
                    eventId = "Entered transposition with depth 3";
                }
                else if (_gameState.transpositionData?.patient?.MapData?.neuralActivityEnhanceLevel > 0 && _gameState.transpositionData.patient.IsUnique == false)
                {
                    eventId = "Entered transposition with enhance";
                }

                break;

            case "Enter combat room":
                if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 3)
                {
                    eventId = "Enter combat room transpo 4";
                }
                break;

            case "Enemy passive effect":
            case "Earned awareness":
                // Both tags pass through unchanged, but only after at least one concluded
                // transposition.
                if (_gameState.progressionState.playerStateMetadata.concludedTranspositions >= 1)
                {
                    eventId = tag;
                }
                break;

            case "Previewed skill":
                // Example: with 4 concluded transpositions and tips 1 already done, tips 2 needs 5
                // or more, so the id becomes "First Time Previewed skill".
                if (_gameState.progressionState.completedFTUEEvents.Contains("Neural forge tips 1") == false && _gameState.progressionState.playerStateMetadata.concludedTranspositions >= 3)
                {
                    eventId = "Neural forge tips 1";
                }
                else if (_gameState.progressionState.completedFTUEEvents.Contains("Neural forge tips 2") == false && _gameState.progressionState.playerStateMetadata.concludedTranspositions >= 5)
                {
                    eventId = "Neural forge tips 2";
                }
                else
                {
                    eventId = "First Time " + tag;
                }
                break;

            case "Opened menu":

                // Unboxing cast, so the subject must be a boxed eMenu or this throws.
                MenuHeader.eMenu menu = (MenuHeader.eMenu)subject;

                switch (menu)
                {
                    case MenuHeader.eMenu.OVERVIEW:
                        break;
                    case MenuHeader.eMenu.MAP:
                        // An unlocked Broadcast submenu takes priority over the Visserct objective
                        // variant.
                        if(_gameState.progressionState.lockedSubMenus.Contains("Broadcast") == false)
                        {
                            eventId = "Opened map menu with broadcast";
                        }
                        else if (_gameState.progressionState.completedObjectives.Contains("objective_ToleratedInSeluse"))
                        {
                            eventId = "Opened map menu with visserct";
                        }
                        else
                        {
                            eventId = "Opened map menu";
                        }
                        break;
                    case MenuHeader.eMenu.PATIENTS:
                        eventId = "Opened patients menu";
                        break;
                    case MenuHeader.eMenu.EIRIS:
                        break;
                    case MenuHeader.eMenu.GEAR:
                        // The plain gear id is the default, and it is replaced by the alteration
                        // variant until that variant is completed once the alteration unlock event
                        // is done.
                        eventId = "Opened gear menu";
                        if (_gameState.progressionState.completedFTUEEvents.Contains("Opened gear with alter") == false && _gameState.progressionState.completedEventIds.Contains(FTUEObserver.ALTER_UNLOCK))
                        {
                            eventId = "Opened gear with alter";
                        }
                        break;
                    case MenuHeader.eMenu.NEURAL_SHAPING:
                        // Forge tips unlock in sequence. The first comes before the second patient
                        // is complete, then the after-patient-2 tip until it is done, then fusion,
                        // summon form and rare synapse. If none applies, eventId stays empty.
                        if (_gameState.progressionState.completedEventIds.Contains(FTUEObserver.SECOND_PATIENT_COMPLETE) == false)
                        {
                            eventId = "Opened neural shaping menu";
                        }
                        else if (_gameState.progressionState.completedFTUEEvents.Contains("Opened neural shaping menu after patient 2") == false)
                        {
                            eventId = "Opened neural shaping menu after patient 2";
                        }
                        else if (_gameState.progressionState.completedFTUEEvents.Contains("Opened forge with fusion") == false && _gameState.progressionState.completedEventIds.Contains(FTUEObserver.FUSION_UNLOCK))
                        {
                            eventId = "Opened forge with fusion";
                        }
                        else if (_gameState.progressionState.completedFTUEEvents.Contains("Opened forge with summon form") == false && _gameState.characterState.synapseInventory.ItemList.Find(x => x.StoredData.Type == SynapseType.FORM && ( (x.StoredData.SynapseTags & ItemAffix.SynapseTags.SummonAutomaton) != 0 || (x.StoredData.SynapseTags & ItemAffix.SynapseTags.SummonTotem) != 0 )) != null)
                        {
                            eventId = "Opened forge with summon form";
                        }
                        else if (_gameState.progressionState.completedFTUEEvents.Contains("Opened forge with rare synapse") == false && _gameState.characterState.synapseInventory.ItemList.Find(x => x.StoredData.Quality > Quality.NORMAL) != null)
                        {
                            eventId = "Opened forge with rare synapse";
                        }


                        break;
                    case MenuHeader.eMenu.PROGRESSION_TREE:
                        eventId = "Opened mind tree menu";
                        break;
                    case MenuHeader.eMenu.SHOP:
                        eventId = "Opened shop menu";
                        break;
                    case MenuHeader.eMenu.SAVE_LOAD:
                        break;
                    case MenuHeader.eMenu.TRANSPOSER_LOGS:
                        eventId = "Opened log menu";
                        break;
                    default:
                        break;
                }
                break;

            case "Opened patients menu with patients list":
                // This case sets no eventId. It sends up to three extra notifications, each a
                // pass-through tag, and the list tag itself is forwarded at the end.
                List<Patient> patients = (List<Patient>)subject;

                if (patients != null)
                {
                    Patient unique = patients.Find(x => x.IsUnique);
                    if (unique != null)
                    {
                        // Once the Seluse transposition event is complete, a unique patient counts
                        // as optional.
                        if (_gameState.progressionState.completedEventIds.Contains(FTUEObserver.TRANSPOSED_IN_SELUSE))
                        {
                            ReceiveNotification("Opened patients menu with optional unique patient", null);
                        }
                        else
                        {
                            ReceiveNotification("Opened patients menu with unique patient", null);
                        }
                    }

                    if (patients.Find(x => x.Quality > Quality.NORMAL) != null)
                    {
                        ReceiveNotification("Opened patients menu with rare patient", null);
                    }

                    // Reads MapData without a null check for every non-unique patient.
                    if (patients.Find(x => x.IsUnique == false && x.MapData.biome != Biome.DesolateNightmares) != null)
                    {
                        ReceiveNotification("Opened patients menu with new biome", null);

                    }

                }
                break;

            case "End turn post tutorial":
                // == true turns a null anywhere in the chain into false.
                if (_gameState?.progressionState?.completedEventIds?.Contains(FTUEObserver.FIRST_PATIENT_COMPLETE) == true)
                {
                    eventId = tag;
                }
                break;

            case "Successfully transposed patient":
                // This case picks no FTUE id and only grants achievements, and only for
                // non-simulated runs. MASTERMIND needs zero damage since the transposition started
                // plus the second patient complete. INCONCEIVABLE needs one of two patient ids at
                // enhance level 3 or more.
                if (_gameState != null && _gameState.transpositionData != null && _gameState.progressionState != null && _gameState.transpositionData.simulator == false)
                {
                    if(_gameState.transpositionData.damageTakenSinceTranspoStart == 0 && _gameState.progressionState.completedEventIds.Contains(SECOND_PATIENT_COMPLETE))
                    {
                        SteamManager.UnlockAchievement("MASTERMIND");
                    }
                    if (_gameState.transpositionData.patient != null && (_gameState.transpositionData.patient.Id == "BeorgEndgameHaunted" || _gameState.transpositionData.patient.Id == "BeorgEndgameHaunted_repeatable") && _gameState.transpositionData.patient.MapData.neuralActivityEnhanceLevel >= 3)
                    {
                        SteamManager.UnlockAchievement("INCONCEIVABLE");
                    }
                }
                break;
            case "Victory menu patient panel":
                if (_gameState?.progressionState?.completedEventIds?.Contains(FTUEObserver.SECOND_PATIENT_COMPLETE) == true)
                {
                    eventId = tag;
                }
                break;
            case "Equipped skill":
                // Unboxes the subject as an int. Example: a subject of 5 before the milestone
                // gives "Equipped 5 skills". Once that tip is done, a subject of 6 gives plain
                // "Equipped skill".
                if ((int)subject >= 5 && _gameState.progressionState.completedFTUEEvents.Contains("Equipped 5 skills") == false)
                {
                    eventId = "Equipped 5 skills";
                }
                else
                {
                    eventId = tag;
                }
                break;
            case "Room completed post pulse":
                // Exact type match, so a subclass of MapManager would not qualify.
                if(subject != null && subject.GetType() == typeof(MapManager))
                {
                    if(_gameState.progressionState.playerStateMetadata.concludedTranspositions == 0)
                    {
                        eventId = tag;
                    }
                    else if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 1)
                    {
                        eventId = "Room completed post pulse transpo 2";
                    }
                    else if (_gameState.progressionState.playerStateMetadata.concludedTranspositions > 1 && _mapManager.GetCurrentRoom().RoomDepth > 0)
                    {
                        eventId = "Explore room completed post pulse transpo 3";
                    }
                    else if(_gameState.transpositionData.isMainObjectiveComplete && _gameState.progressionState.completedFTUEEvents.Contains("Post pulse transpo chose to stay") == false)
                    {
                        eventId = "Post pulse transpo chose to stay";
                    }
                }
                break;

            case "Unlocked submenu":
                // The subject is cast to string, so a non-string subject throws here.
                if(subject != null && ( string )subject == "Broadcast")
                {
                    eventId = "Unlocked broadcast submenu";
                }
                else
                {
                    eventId = tag;
                }
                break;

            case "Back from transpo":
                // An empty gear inventory leaves eventId empty.
                if (_gameState.characterState.gearInventory.ItemList.Count > 0)
                {
                    eventId = "Obtained first gear back to hub";
                }
                break;

            case "Delayed aoe":
                if( subject != null && ( string )subject == "Abandon_Disincarnate")
                {
                    eventId = "Delayed aoe abandon";
                }
                else
                {
                    eventId = tag;
                }
                break;

            case "Enemy skill cast":
                Skill skill = ( Skill )subject;
                // The subject must be a non-null Skill. The stockpile goal is checked before the
                // specific skill id.
                if(skill.SkillAIInformation.SkillAiGoal == AIGoal.STOCKPILE)
                {
                    eventId = "Enemy stockpile";
                }
                else if(skill.Id == "MalignantMemory_InfectSanity")
                {
                    eventId = "Sanity bond";
                }
                break;

            case "Opened skills submenu":
                if (_gameState.progressionState.completedEventIds.Contains(FTUEObserver.SELUSE_ARRIVAL))
                {
                    eventId = "Opened skills with skillsets";
                }
                else
                {
                    eventId = tag;
                }
                break;

            case "Innar":
                // Misty Hamlet arrival is checked before Visserct, so the later area's variant
                // wins when both are complete.
                if (_gameState.progressionState.completedEventIds.Contains(FTUEObserver.MISTY_HAMLET_ARRIVAL))
                {
                    eventId = "Innar 3";
                }
                else if(_gameState.progressionState.completedEventIds.Contains(FTUEObserver.VISSERCT_ARRIVAL))
                {
                    eventId = "Innar 2";
                }
                else
                {
                    eventId = tag;
                }
                break;

            case "Instability up":
                // Waits while rooms are swapping. A null map manager counts as not swapping,
                // because null != true.
                yield return new WaitUntil(() => _mapManager?.IsSwappingRooms != true);
                eventId = tag;
                break;

            // These tags pass through as their own ids. They include the patient-list variants
            // this method sends to itself.
            case "Opened patients menu with unique patient":
            case "Opened patients menu with optional unique patient":
            case "Opened patients menu with rare patient":
            case "Opened patients menu with new biome":
            case "Delayed single target":
            case "Crafted skill":
            case "Clicked forge button":
            case "Eiris disconnection":
            case "Eiris final death":
            case "Eiris resurrected":
            case "Disabled enemy":
            case "Found memory":
            case "Found memory warden":
            case "Found unstable memory":
            case "Found bad thought":
            case "Rot died":
            case "Found rare room":
            case "Found locked chest":
            case "Found arena room":
            case "Effect applied to Eiris":
            case "Instability down":
            case "Died against entity":
            case "Victory menu show memories":
            case "Closed forged skill":
            case "Entered combat while concealed":
            case "Saw tile effect":
            case "Clicked mind tree experience":
            case "Entered explore room":
            case "Failure menu":
            case "Objective complete with stay":
            case "Chose to stay":
            case "Found invisible enemy":
            case "Summoned ally":
            case "Rare enemy":
            case "Mimic":
            case "Preserve memories objective":
                eventId = tag;
                break;

            default:
                // Any tag containing "objective_" anywhere passes through unchanged.
                if (tag.Contains("objective_"))
                {
                    eventId = tag;
                }
                break;
        }

        // An event fires only when the game state is initialized, the id is non-empty and the id
        // is not yet completed. It is saved only when the trigger's callback runs, so an event
        // whose callback never fires is not recorded.
        if (_gameState.isInitialized && string.IsNullOrEmpty(eventId) == false && _gameState.progressionState.completedFTUEEvents.Contains(eventId) == false)
        {
            FTUEEvent ftueEvent = _ftueSo.GetFTUEEvent(eventId);
            if(ftueEvent != null)
            {
                TriggerFtueEvent(ftueEvent, () => SaveEvent(eventId));
            }
        }

        // Forwarding happens whether the event fired, was already completed or does not exist.
        FTUEActionManager.Instance.Notify(string.IsNullOrEmpty(eventId) ? tag : eventId, subject);

        _transposerLogManager.Notify(string.IsNullOrEmpty(eventId) ? tag : eventId, subject);
    }

    /// <summary>
    /// The callback is what marks an event completed. An empty eventId completes at once. With the
    /// disable flag set, tooltips and storytelling are skipped but still completed. Game events
    /// ignore that flag, and if the time manager is null the callback is never invoked.
    /// </summary>
    private void TriggerFtueEvent(FTUEEvent ftueEvent, System.Action callback)
    {
        if (string.IsNullOrEmpty(ftueEvent.eventId))
        {
            callback?.Invoke();
            return;
        }

        switch (ftueEvent.eventType)
        {
            case FTUEEvent.EventType.tooltipOnly:
                if (_gameState.progressionState.disableFtueTooltipsAndStorytelling)
                {
                    callback?.Invoke();
                    return;
                }
                _ftueTooltip.DisplayTooltip(ftueEvent.eventId, callback);
                break;
            case FTUEEvent.EventType.gameEvent:
                if(_timeManager != null)
                {
                    _timeManager.ResolveGameEvent(ftueEvent.eventId, callback);
                }
                break;
            case FTUEEvent.EventType.storytellingEvent:
                if (_gameState.progressionState.disableFtueTooltipsAndStorytelling)
                {
                    callback?.Invoke();
                    return;
                }
                if (_storytellingEventManager != null)
                {
                    _storytellingEventManager.TriggerEvent(ftueEvent.eventId, callback);
                }
                break;
        }
    }

    /// <summary>
    /// Adds the id and persists progression straight away, so the event stays completed across
    /// sessions.
    /// </summary>
    private void SaveEvent(string eventId)
    {
        _gameState.progressionState.completedFTUEEvents.Add(eventId);
        _gameState.SaveProgressionData();
    }

    /// <summary>
    /// Keeps closing until IsDisplayed turns false, which also clears tooltips that are stacked.
    /// </summary>
    public void HideTooltip()
    {
        while (_ftueTooltip.IsDisplayed)
        {
            _ftueTooltip.Close();
        }
    }
}

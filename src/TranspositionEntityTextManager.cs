/*
 * Shows short speech lines above entities through the UI dialogue widget, either one line for one
 * entity or a staggered burst across the living player-team entities. Initialize must run first,
 * as it stores the managers and loads the default line list under the "base" id. The burst runs as
 * coroutines: one walks the turn order and starts a per-entity routine that shows one to three
 * random lines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.TurnBasedEncounter;

public class TranspositionEntityTextManager : MonoBehaviour
{
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    private UIManager _uiManager;
    private TurnBasedEncounterManager _tbeManager;
    private DeathManager _deathManager;

    private List<string> _biomeDialogueLines;

    public void Initialize(GameDataDatabase gameDataDb, GameState gameState, UIManager uiManager,
    TurnBasedEncounterManager tbeManager, DeathManager deathManager)
    {
        _gameDataDb = gameDataDb;
        _gameState = gameState;
        _uiManager = uiManager;
        _tbeManager = tbeManager;
        _biomeDialogueLines = _gameDataDb.GetPatientThoughtTextList("base").thoughtTexts;
        _deathManager = deathManager;
    }

    private void Update()
    {

    }

    public void DisplayRandomDialogue(TranspositionEntity entity, float duration, float preDelay = 0, bool instantSpawn = false, string textOverride = "")
    {
        if (entity.IsDead || !entity.CanSpeak)
        {
            return;
        }

        // With no override a random default line is chosen, so the default list must not be empty;
        // instantSpawn passes 0.001 for the three timing values instead of -1.
        var text = new TranspositionDialogueText(string.IsNullOrEmpty(textOverride) ? _biomeDialogueLines[Random.Range(0, _biomeDialogueLines.Count)] : textOverride,
        duration, instantSpawn ? 0.001f : -1, instantSpawn ? 0.001f : -1, instantSpawn ? 0.001f : -1);

        var dialogue = new TranspositionDialogue("dialogue", new List<TranspositionDialogueText>() { text }, preDelay);

        _uiManager.ShowDialogueWidget(entity, dialogue);
    }

    public void DisplayDialogueFrenzy(string listId = "")
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayDialogueFrenzyRoutine(listId));
    }

    private IEnumerator DisplayDialogueFrenzyRoutine(string listId)
    {
        // Waits until no entity is being destroyed before reading the turn order.
        yield return new WaitUntil(() => !_deathManager.IsEntityBeingDestroyed);

        var list = string.IsNullOrEmpty(listId) ? _biomeDialogueLines : _gameDataDb.GetPatientThoughtTextList(listId).thoughtTexts;
        var actors = _tbeManager.EntitiesInTurnOrder;
        var originalCount = actors.Count;

        for (int i = 0; i < actors.Count; i++)
        {
            // If an entity leaves the turn order mid-loop the indices shift, so the burst stops
            // rather than skipping or repeating entities.
            if(actors.Count < originalCount)
            {
                break;
            }

            var actor = actors[i];

            if (actor.Team == EntityTeams.PLAYER && !actor.IsDead)
            {
                Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayEntityDialogueFrenzyRoutine(actor, list));
                yield return new WaitForSeconds(Random.Range(0.1f, .2f));
            }
        }
    }

    private IEnumerator DisplayEntityDialogueFrenzyRoutine(TranspositionEntity entity, List<string> list)
    {
        // Integer Random.Range excludes its upper bound, so this yields 1, 2 or 3 lines, each
        // shown for 2 s and spaced 1 to 2 s apart; lines for an entity that dies meanwhile are
        // dropped by DisplayRandomDialogue.
        var dialogueCount = Random.Range(1, 4);

        for (int i = 0; i < dialogueCount; i++)
        {
            DisplayRandomDialogue(entity, 2, 0, false, list[Random.Range(0, list.Count)]);
            yield return new WaitForSeconds(Random.Range(1f, 2f));
        }
    }
}

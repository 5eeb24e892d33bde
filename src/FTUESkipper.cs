/*
 * Lets the player skip the tutorial from the pause menu, either for the current tutorial patient
 * or for the whole early game. Initialize must run first: it stores the game state, objectives
 * manager, tooltip and database, and it finds the pause menu, whose skip button is enabled only
 * during the opening days. SkipCurrentTutorial marks the current patient's tutorial steps done and
 * completes its main objective. SkipAllTutorial writes a full post-tutorial progression into the
 * game state, grants the matching items, XP and currency, saves, and loads the hub scene.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;

public class FTUESkipper : MonoBehaviour
{
    [SerializeField] private FTUEScriptableObject _ftueSo;
    /// <summary>
    /// Generator that creates each named item handed out when skipping.
    /// </summary>
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private TranspositionObjectivesManager _transpositionObjectivesManager;
    PauseMenu _pauseMenu;
    private FTUETooltip _ftueTooltip;

    public void Initialize(GameState gameState, TranspositionObjectivesManager transpositionObjectivesManager, FTUETooltip ftueTooltip, GameDataDatabase gameDataDb)
    {
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _transpositionObjectivesManager = transpositionObjectivesManager;
        _ftueTooltip = ftueTooltip;
        // Passing true lets the search find the pause menu even while its object is inactive.
        _pauseMenu = FindObjectOfType<PauseMenu>(true);
        // The button is offered only before day 3, and a missing hub or time state counts as day 3
        // and hides it. It also needs a patient in the current transposition and an objectives
        // manager, and either the first patient or exactly one concluded transposition. For
        // example, day 2 with concludedTranspositions 1 shows it, and day 3 never does.
        _pauseMenu.ToggleSkipFtueSectionButton((_gameState.hubState?.timeState?.currentDay ?? 3) < 3 && _gameState?.transpositionData?.patient != null && transpositionObjectivesManager != null &&
            (_gameState.transpositionData.patient.Id == "FirstPatient" || _gameState.progressionState.playerStateMetadata.concludedTranspositions == 1));
    }
    
    public void SkipCurrentTutorial()
    {
        // Outside a transposition there is no tutorial patient to skip, so nothing happens.
        if (_gameState.transpositionData == null)
        {
            return;
        }
        // The pause menu is resumed and the tooltip closed before progress changes, even when
        // neither patient case below matches.
        _pauseMenu.Continue();
        _ftueTooltip.CloseButton(true);
        // The first patient is recognised by its id. Otherwise, one concluded transposition means
        // the player is on the second tutorial patient.
        if (_gameState.transpositionData.patient.Id == "FirstPatient")
        {
            SkipFirstPatient();
            _transpositionObjectivesManager.DebugCompleteMainObjective();
            AnalyticsManager.Instance.SendEvent("ftueSkip_1stPatient", "");
        }
        else if (_gameState.progressionState.playerStateMetadata.concludedTranspositions == 1)
        {
            SkipSecondPatient();
            _transpositionObjectivesManager.DebugCompleteMainObjective();
            AnalyticsManager.Instance.SendEvent("ftueSkip_2ndPatient", "");
        }
        
    }

    public void SkipAllTutorial()
    {
        // Only inside the first patient's transposition are these extra items, XP and currency
        // granted. Everything after this block applies in every case.
        if (_gameState?.transpositionData?.patient != null)
        {
            if (_gameState.transpositionData.patient.Id == "FirstPatient")
            {
                // Each named item is generated at tier T0 with one constraint fixing its type and
                // name. First keeps the first item returned and throws if the generator returns
                // none.
                var aerialSynapse = _procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
                    0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
                    {
                        new (GenericItem.eItemType.synapse, "Aerial", 0, -1),
                    }).First();
                _gameState.characterState.AddItem(aerialSynapse.GetData(), GenericItem.eItemType.synapse);

                var strike1 = _procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
                    0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
                    {
                        new (GenericItem.eItemType.synapse, "Strike I", 0, -1),
                    }).First();
                _gameState.characterState.AddItem(strike1.GetData(), GenericItem.eItemType.synapse);

                var duoOscillation = _procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
                    0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
                    {
                        new (GenericItem.eItemType.synapse, "Duo-oscillation", 0, -1),
                    }).First();
                _gameState.characterState.AddItem(duoOscillation.GetData(), GenericItem.eItemType.synapse);

                var dullAnkh = _procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.ankh,
                    0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
                    {
                        new (GenericItem.eItemType.ankh, "Dull Ankh", 0, -1),
                    }).First();
                // The ankh stack is set to 10 before its data is added to the inventory.
                dullAnkh.Count = 10;
                _gameState.characterState.AddItem(dullAnkh.GetData(), GenericItem.eItemType.ankh);
                // This block grants 25 character XP and 500 currency, on top of the 35 XP and 350
                // currency granted for every skip below.
                _gameState.characterState.characterData.AddToCharacterXp(25);
                _gameState.characterState.AddToCurrency(500);
            }
        }

        // Keeps only the last six reward overrides by removing from the front. For example, 9
        // entries give a difference of 3, so index 0 is removed three times.
        if (_gameState.progressionState.nextPatientRewardOverrides.Count > 6)
        {
            int difference = _gameState.progressionState.nextPatientRewardOverrides.Count - 6;
            for (int i = 0; i < difference; i++)
            {
                _gameState.progressionState.nextPatientRewardOverrides.RemoveAt(0);
            }
        }
        // Marks each listed tutorial step as completed, including all steps that the two
        // per-patient skip methods complete.
        _gameState.progressionState.CompleteFTUEEvent("Entity died");
        _gameState.progressionState.CompleteFTUEEvent("Instability up");
        _gameState.progressionState.CompleteFTUEEvent("Entered transposition");
        _gameState.progressionState.CompleteFTUEEvent("Entered combat while concealed");
        _gameState.progressionState.CompleteFTUEEvent("Room completed post pulse transpo 2");
        _gameState.progressionState.CompleteFTUEEvent("Saw tile effect");
        _gameState.progressionState.CompleteFTUEEvent("Delayed single target");
        _gameState.progressionState.CompleteFTUEEvent("Eiris disconnection");
        _gameState.progressionState.CompleteFTUEEvent("Eiris resurrected");
        _gameState.progressionState.CompleteFTUEEvent("Opened neural shaping menu");
        _gameState.progressionState.CompleteFTUEEvent("Opened patients menu");
        _gameState.progressionState.CompleteFTUEEvent("Opened mind tree menu");
        _gameState.progressionState.CompleteFTUEEvent("Opened skills submenu");
        _gameState.progressionState.CompleteFTUEEvent("Delayed single target");
        _gameState.progressionState.CompleteFTUEEvent("Enemy stockpile");
        _gameState.progressionState.CompleteFTUEEvent("Crafted skill");
        _gameState.progressionState.CompleteFTUEEvent("Clicked forge button");
        _gameState.progressionState.CompleteFTUEEvent("Previewed skill");
        _gameState.progressionState.CompleteFTUEEvent("Equipped skill");
        _gameState.progressionState.CompleteFTUEEvent("Equipped 5 skills");
        _gameState.progressionState.CompleteFTUEEvent("Entered transposition");
        _gameState.progressionState.CompleteFTUEEvent("Disabled enemy");
        _gameState.progressionState.CompleteFTUEEvent("End turn post tutorial");
        _gameState.progressionState.CompleteFTUEEvent("Victory menu patient panel");
        _gameState.progressionState.CompleteFTUEEvent("Victory menu show memories");
        _gameState.progressionState.CompleteFTUEEvent("Closed forged skill");
        _gameState.progressionState.CompleteFTUEEvent("Obtained first gear back to hub");
        _gameState.progressionState.CompleteFTUEEvent("Obtained first gear menu open");
        _gameState.progressionState.CompleteFTUEEvent("Entered transposition 2");
        _gameState.progressionState.CompleteFTUEEvent("Entered explore room");
        _gameState.progressionState.CompleteFTUEEvent("Explore room completed post pulse transpo 3");
        _gameState.progressionState.CompleteFTUEEvent("Rot died");
        
        // Completes the listed progression unlocks, which include the ones the per-patient skips
        // complete.
        _gameState.progressionState.progressionUnlocks.Complete("Patient state");
        _gameState.progressionState.progressionUnlocks.Complete("Awareness");
        _gameState.progressionState.progressionUnlocks.Complete("Forge skill display");
        _gameState.progressionState.progressionUnlocks.Complete("Equip forged skill");
        _gameState.progressionState.progressionUnlocks.Complete("Forge with used");
        _gameState.progressionState.progressionUnlocks.Complete("Unequipping");
        _gameState.progressionState.progressionUnlocks.Complete("Enemies wander while concealed");
        _gameState.progressionState.progressionUnlocks.Complete("Insight");
        _gameState.progressionState.progressionUnlocks.Complete("Unstable memories");
        _gameState.progressionState.progressionUnlocks.Complete("Bad thoughts");
        _gameState.progressionState.progressionUnlocks.Complete("Rename skill");
        _gameState.progressionState.progressionUnlocks.Complete("Show skills from forged");
        _gameState.progressionState.progressionUnlocks.Complete("Forge unslot");
        _gameState.progressionState.progressionUnlocks.Complete("Give up");
        
        // After the tutorial objectives are completed, the in-progress list is replaced, so the
        // only active objective is the one loaded from the database by id.
        _gameState.progressionState.CompleteObjective("objective_EquipYourFirstSkill");
        _gameState.progressionState.CompleteObjective("objective_EquipYourSecondSkill");
        _gameState.progressionState.CompleteObjective("objective_ForgeYourFirstSkill");
        _gameState.progressionState.CompleteObjective("objective_TransposeTodaysPatient");
        _gameState.progressionState.CompleteObjective("objective_OpenMindTree");
        _gameState.progressionState.CompleteObjective("objective_OpenForgeToReforge");
        _gameState.progressionState.objectivesInProgress.Clear();
        _gameState.progressionState.objectivesInProgress.Add(new Objective(_gameDataDb.GetObjectiveData("objective_ToleratedInDumpstead")));

        _gameState.progressionState.CompleteEvent("Day3OpenForge");
        _gameState.progressionState.CompleteEvent("EquippedSkill");
        _gameState.progressionState.CompleteEvent("EquippedSkill2");
        _gameState.progressionState.CompleteEvent("FirstPatientPreTranspo");
        _gameState.progressionState.CompleteEvent("FirstTimeNeuralShaping");
        _gameState.progressionState.CompleteEvent("FirstTimeNeuralShaping2_PostCrafting");
        _gameState.progressionState.CompleteEvent("FirstTimeOpeningPatientsMenu");
        _gameState.progressionState.CompleteEvent("First patient complete");
        _gameState.progressionState.CompleteEvent("Second patient complete");

        // Each of these events is marked complete. If a pending time event with the same id
        // exists, the first match is also removed from the hub's time events.
        foreach (var eventId in new []{"PostFirstPatient", "PostFirstPatientNextDay", "PostFirstPatientNextDayPostPopup", "Day3AfterTransposition", "Day3UnlockMindTree", "Day3Storytelling"})
        {
            _gameState.progressionState.CompleteEvent(eventId);
            var timeEvent = _gameState.hubState.timeState.timeEvents.Find(x => x.Id == eventId);
            if (timeEvent != null)
                _gameState.hubState.timeState.timeEvents.Remove(timeEvent);
        }
        
        // Menu locks and markers are replaced wholesale, not merged. The Skills submenu lock is
        // removed only if it is present.
        _gameState.progressionState.lockedMenus = new List<MenuHeader.eMenu>{MenuHeader.eMenu.MAP, MenuHeader.eMenu.SHOP, MenuHeader.eMenu.TRANSPOSER_LOGS, MenuHeader.eMenu.GEAR};
        if (_gameState.progressionState.lockedSubMenus.Contains("Skills"))
        {
            _gameState.progressionState.lockedSubMenus.Remove("Skills");
        }
        _gameState.progressionState.markedMenus = new List<MenuHeader.eMenu>{MenuHeader.eMenu.NEURAL_SHAPING, MenuHeader.eMenu.PROGRESSION_TREE, MenuHeader.eMenu.PATIENTS};
        // Progress is set as if two transpositions were concluded, one in each of the two listed
        // sub-biomes.
        _gameState.progressionState.unlockedTranspositionDepth = 1;
        _gameState.progressionState.playerStateMetadata.concludedTranspositions = 2;
        _gameState.progressionState.playerStateMetadata.concludedTranspositionsBySubBiomes[SubBiome.DeadSlums] = 1;
        _gameState.progressionState.playerStateMetadata.concludedTranspositionsBySubBiomes[SubBiome.GhostTown] = 1;
        // Ten Dull Ankhs are recorded as collected only when none are recorded yet, so a repeated
        // skip does not add them twice.
        if (_gameState.progressionState.playerStateMetadata.GetCollectedAnkhsCount("Dull Ankh") == 0)
        {
	        _gameState.progressionState.playerStateMetadata.CollectAnkhs("Dull Ankh", 10);
        }

        // Four named synapses are generated and every returned item is added, unlike the
        // first-patient block, which keeps only the first item of each call.
        var rewards = new List<GenericItem>();
        rewards.AddRange(_procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
            0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
            {
                new (GenericItem.eItemType.synapse, "Shuddering", 0, -1),
            }));
        rewards.AddRange(_procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
            0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
            {
                new (GenericItem.eItemType.synapse, "Strike I", 0, -1),
            }));
        rewards.AddRange(_procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
            0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
            {
                new (GenericItem.eItemType.synapse, "Blunt I", 0, -1),
            }));
        rewards.AddRange(_procGenSo.GenerateItemRewards(Tier.T0, 0, 1, GenericItem.eItemType.synapse,
            0, 0, 0, null, null, new List<ConstrainedItemGenerationParams>
            {
                new (GenericItem.eItemType.synapse, "Duo-oscillation", 0, -1),
            }));
        foreach (var r in rewards)
        {
            _gameState.characterState.AddItem(r.GetData(), GenericItem.eItemType.synapse);
        }
        
        _gameState.characterState.characterData.AddToCharacterXp(35);
        _gameState.characterState.AddToCurrency(350);
        // Reputation rises by 5 in the state entry of the area the hub is currently in.
        _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputation += 5;
        _gameState.progressionState.hasFinishedFirstMap = true;
        // The current transposition data is cleared, and all three data sets are saved before the
        // hub scene is loaded.
        _gameState.progressionState.currentTranspositionData = null;
        AnalyticsManager.Instance.SendEvent("ftueSkip_All", "");
        _gameState.SaveCharacterData(true);
        _gameState.SaveHubData(true);
        _gameState.SaveProgressionData(true);

        // The days still missing until day 3 are stored as scheduled time to pass. For example,
        // day 1 schedules 2 and day 2 schedules 1.
        var scheduledTimePass = (3 - _gameState.hubState.timeState.currentDay);
        
        _gameState.hubState.scheduledTimePass = scheduledTimePass;
        _pauseMenu.Continue();
        SceneLoader.Instance.LoadScene(SceneLoader.eScene.Hub, true);
    }

    /// <summary>
    /// Completes the first patient's two tutorial steps and its patient-state unlock.
    /// </summary>
    private void SkipFirstPatient()
    {
        _gameState.progressionState.CompleteFTUEEvent("Entity died");
        _gameState.progressionState.CompleteFTUEEvent("Instability up");
        _gameState.progressionState.progressionUnlocks.Complete("Patient state");
    }
    
    /// <summary>
    /// Completes the second patient's tutorial steps and its awareness unlock.
    /// </summary>
    private void SkipSecondPatient()
    {
        _gameState.progressionState.CompleteFTUEEvent("Entered transposition");
        _gameState.progressionState.CompleteFTUEEvent("Entered combat while concealed");
        _gameState.progressionState.CompleteFTUEEvent("Room completed post pulse transpo 2");
        _gameState.progressionState.CompleteFTUEEvent("Saw tile effect");
        _gameState.progressionState.CompleteFTUEEvent("Delayed single target");
        _gameState.progressionState.CompleteFTUEEvent("Eiris disconnection");
        _gameState.progressionState.CompleteFTUEEvent("Eiris resurrected");
        _gameState.progressionState.progressionUnlocks.Complete("Awareness");
        
        // Adds 35 to the entity XP already gathered in the current transposition rather than
        // overwriting it.
        _gameState.transpositionData.totalEntityXp += 35;
    }
}

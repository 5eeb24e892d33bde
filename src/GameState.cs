/*
 * Loads, validates and writes the game's per-slot save data: character, hub and progression state
 * as JSON files in a slot folder, plus shared player settings and a per-slot version file. Awake
 * creates or loads the settings and applies resolution, fullscreen mode and input bindings.
 * GetDataFromFile runs a coroutine that selects the slot paths and compares the slot's saved
 * version with the build's. It may wait for the player's choice in the version popup, then loads
 * either the slot files or the initial templates and rebuilds runtime item data in SetupSavedData.
 * The Save methods write the in-memory states back only after a load has completed and set
 * isInitialized.
 */
#define ENABLE_LOGS
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Reordering;
using Mitevel.Transposition;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Action = System.Action;

[Serializable]
public class GameState : DontDestroyOnLoad<GameState>
{
    /// <summary>
    /// Values start at 1 so that 0, which PopupDisplay assigns, means the player has not chosen
    /// yet; the load routine polls this value while the popup is open.
    /// </summary>
    public enum DeleteSavePopupOutcome { deleteFiles = 1, keepFiles = 2, close = 3}

    /// <summary>
    /// SetSaveSlot appends the slot index to this prefix, so slot 2 uses the folder "Save_2".
    /// </summary>
    public const string SAVE_FOLDER = "Save_";

    /// <summary>
    /// Quicksave file names are built from these by replacing ".json" with "_quicksave_N.json".
    /// </summary>
    private const string CHARACTER_FILE_NAME = "CHARACTER_STATE.json";
    private const string HUB_FILE_NAME = "HUB_STATE.json";
    private const string PROGRESSION_FILE_NAME = "PROGRESSION_STATE.json";
    
    /// <summary>
    /// Template states used to start a new character and, when loading a slot, as the source for
    /// missing attributes and fallback gear; in builds these files are deleted and copied again on
    /// every load.
    /// </summary>
    private const string INITIAL_CHARACTER_FILE = "Initial/Initial_character_state.json";
    private const string INITIAL_HUB_FILE = "Initial/Initial_hub_state.json";
    private const string INITIAL_PROGRESSION_FILE = "Initial/Initial_progression_state.json";
    
    /// <summary>
    /// Settings sit outside the slot folders, so every slot shares them.
    /// </summary>
    private const string SETTINGS_FILE = "PlayerSettings.json";
    
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private GameObject _gameStateErrorPopupGo;
    [SerializeField] private SaveStateValidator _saveStateValidator;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;

    /// <summary>
    /// Null when no validation ran, as when starting from the templates; SetupSavedData treats null
    /// as "no patient or shop reset required".
    /// </summary>
    public SaveStateValidatorResultInfo SaveStateValidatorResult;

    public GameStateErrorPopup gameStateErrorPopup;
    
    private JsonSerializer _jsonSerializer;
    
    [HideInInspector]
    public CharacterState characterState;
    [HideInInspector]
    public HubState hubState;
    [HideInInspector]
    public ProgressionState progressionState;
    [HideInInspector]
    public SettingsState settingsState;
    
    /// <summary>
    /// Version for the current slot: the saved one when it matches the build, otherwise the
    /// build's; the Save methods stamp its build number into each state they write.
    /// </summary>
    private MitevelVersion _mitevelVersion;
    private DeleteSavePopupOutcome _deleteSavePopupOutcome;

    /// <summary>
    /// Assigned only by SetSaveSlot; every file operation below depends on a slot having been
    /// chosen first.
    /// </summary>
    private string _characterFilePath;
    private string _hubFilePath;
    private string _progressionFilePath;
    private string _versionFilePath;

    /// <summary>
    /// Created when a load finishes; SaveProgressionData adds its elapsed time to the total play
    /// time, so progression saves depend on a completed load.
    /// </summary>
    private Stopwatch _playTimeStopWatch;
    
    [HideInInspector, JsonIgnore]
    public int SaveSlotIndex { get; private set; }

    [HideInInspector, JsonIgnore]
    public TranspositionData transpositionData = new TranspositionData();
    [HideInInspector, JsonIgnore]
    public AreaMap areaMap;
    [HideInInspector, JsonIgnore]
    public SerializableProgressionTree progressionTreeData;
    /// <summary>
    /// Set true only at the end of a successful load; the Save methods return early while it is
    /// false, and DeleteSave clears it.
    /// </summary>
    [HideInInspector, JsonIgnore]
    public bool isInitialized = false;

    private void Awake()
    {
        DontDestroyObjectOnLoad();
        _jsonSerializer = new JsonSerializer();
        gameStateErrorPopup = new GameStateErrorPopup(_gameStateErrorPopupGo);

        // Passing true also finds a SettingsMenu that is inactive, so the menu can be used before
        // it is shown.
        var settingsMenu = FindObjectOfType<SettingsMenu>(true);

        var mitevelVersion = !Application.isEditor
            ? _jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", false)
            : null;
        // Settings are reset when the running build's forceResetSettingsUnder is above the version
        // stored in the settings file. In the editor mitevelVersion is null, the comparison is
        // false, and settings are never force-reset.
        var hasToResetSettings = _jsonSerializer.DoesFileExist(SETTINGS_FILE) &&
                                 mitevelVersion?.forceResetSettingsUnder >
                                 _jsonSerializer.DeserializeFromJson<SettingsState>(SETTINGS_FILE).version;
        if (!_jsonSerializer.DoesFileExist(SETTINGS_FILE) || hasToResetSettings)
        {
            WLog.Log("Diddn't find settings file", WLog.LogLevel.fundamental);
            settingsState = new SettingsState();
            settingsState.fullscreenMode = FullScreenMode.FullScreenWindow;
            Screen.fullScreenMode = settingsState.fullscreenMode;
            settingsState.resolution = new Position2D(Screen.currentResolution.width, Screen.currentResolution.height);
            var resolutions = settingsMenu.GetResolutions();
            // Index of the monitor's current resolution in the menu's list, or -1 when the menu
            // does not offer that resolution, in which case the menu picks its default instead.
            settingsState.resolutionIndex = resolutions.FindIndex(x => Mathf.Approximately(x.width, settingsState.resolution.x) && Mathf.Approximately(x.height, settingsState.resolution.y));
            if (settingsState.resolutionIndex == -1)
            {
                settingsMenu.SetDefaultResolution();
            }

            // In the editor mitevelVersion is null, so 0 is passed; SaveSettings treats any value
            // of 0 or more as explicit, so the file is stored with version 0.
            SaveSettings(mitevelVersion?.buildNumber ?? 0);
        }
        else
        {
            settingsState = _jsonSerializer.DeserializeFromJson<SettingsState>(SETTINGS_FILE);
            // Saved binding overrides are applied to the PlayerInput actions before the settings
            // are validated.
            if (!settingsState.controlsBinding.NullOrEmpty())
            {
                _playerInput.actions.LoadBindingOverridesFromJson(settingsState.controlsBinding);
            }

            _saveStateValidator.ValidateSettings(settingsState);
        }
        
        if (!Application.isEditor) Cursor.lockState = CursorLockMode.Confined;
        // Runs for both new and loaded settings, so the stored resolution and mode take effect
        // before the menu reads its values from settingsState.
        Screen.SetResolution(settingsState.resolution.x, settingsState.resolution.y, settingsState.fullscreenMode);
        settingsMenu.InitializeValues();

        Application.targetFrameRate = 60;
    }

    public void GetDataFromFile(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter, int saveSlot, Action callback)
    {
        // Loading runs as a coroutine because it may have to wait for the player's answer in the
        // version popup; the callback fires only when the load finishes.
        Singleton<CoroutineManager>.Instance.CallCoroutine(GetDataFromFileRoutine(gameDatabase, affixInterpreter, saveSlot, callback));
    }

    private IEnumerator GetDataFromFileRoutine(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter, int saveSlot, Action callback)
    {
        // Paths must be set before the existence checks that follow.
        SetSaveSlot(saveSlot);
        // If any one of the three slot files is missing, the whole slot starts from the initial
        // templates.
        var shouldLoadInitial = !_jsonSerializer.DoesFileExist(_characterFilePath) || !_jsonSerializer.DoesFileExist(_hubFilePath) ||
                                !_jsonSerializer.DoesFileExist(_progressionFilePath);

        // Clears the previous slot's state up front so that nothing carries over when the routine
        // stops early.
        characterState = new CharacterState();
        hubState = new HubState();
        progressionState = new ProgressionState();
        transpositionData = new TranspositionData();
        areaMap = null;
        SaveStateValidatorResult = null;
        
        if (!Application.isEditor)
        {
            var currentMitevelVersion = _jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", false);
            if (shouldLoadInitial)
            {
                // New slot: it takes the build's version, removes any partial leftovers and writes
                // the slot's version file.
                _mitevelVersion = currentMitevelVersion;
                DeleteSave();
                SaveVersion();
            }
            else
            {
                var savedMitevelVersion = _jsonSerializer.DoesFileExist(_versionFilePath) ? _jsonSerializer.DeserializeFromJson<MitevelVersion>(_versionFilePath) : null;
                // A missing version file or a version that does not match the build starts the
                // compatibility handling.
                if (savedMitevelVersion == null || !savedMitevelVersion.CheckVersionIdentity(currentMitevelVersion))
                {
                    // You are using an version that might be incompatible.
                    var allowKeepSaveButton = savedMitevelVersion != null && 
                                              currentMitevelVersion.minimumCompatibleVersion <= savedMitevelVersion.buildNumber &&
                                              currentMitevelVersion.excludedVersions?.Contains(savedMitevelVersion.buildNumber) != true;
                    // Keeping is allowed when the saved build is at least minimumCompatibleVersion
                    // and not in excludedVersions; for example, with a minimum of 40, a saved
                    // build of 42 and an excluded list of [41], keeping is allowed. In that case
                    // the save is kept without displaying the popup; the popup is shown only when
                    // keeping is not allowed.
                    gameStateErrorPopup.SetKeepSaveButtonActive(allowKeepSaveButton);
                    if (allowKeepSaveButton) _deleteSavePopupOutcome = DeleteSavePopupOutcome.keepFiles;
                    else
                    {
                        // PopupDisplay first resets the outcome to 0, so the wait cannot pass on a
                        // value left over from an earlier load; it ends once one of the Popup
                        // methods below sets a new value.
                        PopupDisplay();
                        yield return new WaitUntil(() => _deleteSavePopupOutcome is DeleteSavePopupOutcome.keepFiles or DeleteSavePopupOutcome.deleteFiles or DeleteSavePopupOutcome.close);
                    }

                    // Delete switches to the templates, keep backs up the three files before using
                    // them, and close ends the routine without loading anything or invoking the
                    // callback.
                    switch (_deleteSavePopupOutcome)
                    {
                        case DeleteSavePopupOutcome.deleteFiles:
                            DeleteSave();
                            shouldLoadInitial = true;
                            break;
                        case DeleteSavePopupOutcome.keepFiles:
                            BackupSave();
                            break;
                        case DeleteSavePopupOutcome.close:
                            yield break;
                    }
                    gameStateErrorPopup.Hide();
                    _mitevelVersion = currentMitevelVersion;     
                    // A lifted comparison with a null saved version is false, so the version file
                    // is rewritten only when a saved version exists and is below a force-reset
                    // threshold; for example, with forceResetAreaUnder at 50 and a saved build of
                    // 48, it is rewritten.
                    if(currentMitevelVersion.forceResetAreaUnder > savedMitevelVersion?.buildNumber ||
                       currentMitevelVersion.forceResetPatientsUnder > savedMitevelVersion?.buildNumber)
                        SaveVersion();
                }
                else
                {
                    _mitevelVersion = savedMitevelVersion;
                }

                savedMitevelVersion = null;
            }
                
            // These template paths are read again later in this load, both for new characters and
            // for attribute and gear fallbacks.
            string[] initialFiles =
            {
                INITIAL_CHARACTER_FILE,
                INITIAL_HUB_FILE,
                INITIAL_PROGRESSION_FILE,
            };
            _jsonSerializer.DeleteFiles(initialFiles);
            _jsonSerializer.CopyFileToPersistentDataPath(initialFiles);
            currentMitevelVersion = null;
        }
        else
        {
            // In the editor the version always comes from Version.json, and the compatibility
            // checks are skipped.
            _mitevelVersion =
                _jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", isRuntimeData: false);
        }
        // Every path that reaches this line has assigned _mitevelVersion, which is dereferenced
        // here.
        WLog.Log($"mitevelVersion {_mitevelVersion.buildNumber}", WLog.LogLevel.fundamental);

        if (!shouldLoadInitial)
        {
            try
            {
                // The validator result computed from these two states decides later, in
                // SetupSavedData, whether patient rewards and shop items are restored.
                hubState = _jsonSerializer.DeserializeFromJson<HubState>(_hubFilePath);
                characterState = _jsonSerializer.DeserializeFromJson<CharacterState>(_characterFilePath);
                
                characterState?.UpdateCharacterEntityData(_iconsSo);
                SaveStateValidatorResult = _saveStateValidator.ValidateSaveState(characterState, hubState);

                var initialCharacter = _jsonSerializer.DeserializeFromJson<CharacterState>(INITIAL_CHARACTER_FILE,
                    true);
                initialCharacter?.UpdateCharacterEntityData(_iconsSo);
                
                // This backfills attributes that the template has but the save lacks; for example,
                // if the template has A, B and C and the save has only A and B, then C is added
                // with the template's max value.
                foreach (var key in initialCharacter.characterData.EntityData.maxAttributes.Keys.Where(key =>
                             !characterState.characterData.EntityData.maxAttributes.ContainsKey(key)))
                {
                    characterState.characterData.AddAttribute(key, (long)initialCharacter.characterData.EntityData.maxAttributes[key]);
                }
            }
            catch (Exception e)
            {
                // A failure here is logged and loading stops before the state is marked
                // initialized, so the slot files are not overwritten.
                WLog.LogError($"Failure to deserialize character state or hub state:\n{e?.Message}: {e?.StackTrace}; {e?.InnerException}", WLog.LogLevel.fundamental);
                isInitialized = false;
                yield break;
            }
        }
        else
        {
            characterState = _jsonSerializer.DeserializeFromJson<CharacterState>(INITIAL_CHARACTER_FILE);
            characterState?.UpdateCharacterEntityData(_iconsSo);
            // Identifies the new save with a 14-digit local timestamp in the form yyyyMMddHHmmss.
            characterState.saveId = DateTime.Now.ToString("yyyyMMddHHmmss");
            hubState = _jsonSerializer.DeserializeFromJson<HubState>(INITIAL_HUB_FILE);
        }

        if (shouldLoadInitial)
        {
            // Removes any slot files so that nothing stale sits beside the new state; this also
            // clears isInitialized until the end of this routine.
            DeleteSave();
            // A new game starts its time state at 0 with the build's time events and an empty
            // dictionary.
            hubState.timeState = new TimeState(0, gameDatabase.GetTimeEvents(), new Dictionary<string, int>());
        }
        
        // Passing true discards any in-progress transposition stored in the progression state.
        SetupSavedData(gameDatabase, affixInterpreter, shouldLoadInitial, true);
        transpositionData = new TranspositionData();
        progressionTreeData = null;

        _playTimeStopWatch = new Stopwatch();
        _playTimeStopWatch.Start();
        
        isInitialized = true;
        callback?.Invoke();
    }

    /// <summary>
    /// This method completes a load by restoring runtime item data in every inventory from
    /// gameDatabase and affixInterpreter, and it must run after characterState and hubState are
    /// set. It reads progression from the template when newCharacter is true and from the slot
    /// otherwise.
    /// </summary>
    private void SetupSavedData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter, bool newCharacter, bool removeTranspositionData = false)
    {
        // Progression has to be loaded first, because the reward initialisation and validation
        // below take it as input.
        progressionState = newCharacter
            ? _jsonSerializer.DeserializeFromJson<ProgressionState>(INITIAL_PROGRESSION_FILE)
            : _jsonSerializer.DeserializeFromJson<ProgressionState>(_progressionFilePath);

        // This is skipped when the validator requires a patient reset, which leaves those rewards
        // uninitialised here.
        if (SaveStateValidatorResult == null || !SaveStateValidatorResult.ItemPersistenceResult.PatientResetRequired)
        {
            var patientsCount = hubState.currentPatients != null ? hubState.currentPatients.Count : 0;
            for (var i = 0; i < patientsCount; i++)
            {
                hubState.currentPatients[i].MapData.mapReward.InitializeData(progressionState, gameDatabase, affixInterpreter);
            }
        }
        
        if (SaveStateValidatorResult == null || !SaveStateValidatorResult.ItemPersistenceResult.ShopResetRequired)
        {
            foreach (var item in hubState.currencyShopItems.Values)
            {
                item.RestoreSavedData(gameDatabase, affixInterpreter);
            }
            foreach (var item in hubState.shardShopItems.Values)
            {
                item.RestoreSavedData(gameDatabase, affixInterpreter);
            }
            foreach (var item in hubState.buybackShopItems.Values)
            {
                item.RestoreSavedData(gameDatabase, affixInterpreter);
            }
        }

        if (removeTranspositionData)
        {
            progressionState.currentTranspositionData = null;
        }
        
        // Only loaded progression is validated, against both the loaded version and the one stored
        // for the slot.
        if (!newCharacter)
        {
            _saveStateValidator.ValidateProgressionState(progressionState, characterState, hubState, _mitevelVersion, GetSaveVersionWithoutLoading());
        }
        
        foreach (var objective in progressionState.objectivesInProgress)
        {
            objective.data = gameDatabase.GetObjectiveData(objective.id);
        }

        if (progressionState.nextPatientRewardOverrides != null)
        {
            foreach (var reward in progressionState.nextPatientRewardOverrides)
            {
                if(reward.reward != null)
                    reward.reward.InitializeData(progressionState, gameDatabase, affixInterpreter);
                if(reward.mapInformationData?.mapReward != null)
                    reward.mapInformationData.mapReward.InitializeData(progressionState, gameDatabase, affixInterpreter);
            }
        }

        // New time events are matched against progressionState.completedEventIds, so this must
        // come after progression is loaded.
        hubState.timeState.CheckForNewTimeEvents(gameDatabase.GetTimeEvents(), progressionState.completedEventIds);

        foreach (var item in characterState.synapseInventory.ItemList)
        {
            item.RestoreSavedData(gameDatabase, affixInterpreter);
        }

        foreach (var skillset in characterState.skillSets)
        {
            foreach (var item in skillset.ItemList)
            {
                item.RestoreSavedData(gameDatabase, affixInterpreter);
            }
        }
        
        // This makes skillInventory point to the entry in skillSets with the same skillsetId, so
        // both refer to one object; Find yields null when no id matches.
        characterState.skillInventory = characterState.skillSets.Find(x => x.skillsetId == characterState.skillInventory.skillsetId);

        foreach (var item in characterState.ankhInventory.ItemList)
        {
            item.RestoreSavedData(gameDatabase, affixInterpreter);
        }

        // Gear stats are applied for a new character, or when the save has no gear and the
        // template's gear is used instead; a loaded character's own gear is restored without
        // reapplying stats.
        var shouldApplyGearStats = newCharacter;
        if (characterState.gearInventory == null || characterState.gearInventory.ItemList.Count == 0)
        {
            shouldApplyGearStats = true;
            var initialCharacter = _jsonSerializer.DeserializeFromJson<CharacterState>(INITIAL_CHARACTER_FILE, true);
            initialCharacter?.UpdateCharacterEntityData(_iconsSo);
            
            characterState.gearInventory = initialCharacter.gearInventory;
        }
        
        // The dictionary is rebuilt after the re-pointing above, so that it reflects the skillset
        // now in use.
        characterState.skillInventory.UpdateItemDictionary();

        foreach (var item in characterState.gearInventory.ItemList)
        {
            item.RestoreSavedData(gameDatabase, affixInterpreter);
            if (shouldApplyGearStats && item.IsUsed)
            {
                item.ApplyGearStats(this, gameDatabase);
            }
        }
    }
    
    /// <summary>
    /// Prepares transposition data once it is loaded: it initialises the patient's map reward,
    /// restores inventory items and assigns the patient's portrait again from patientsSo. Unique
    /// patients are looked up by Id; others are looked up by type, portrait index and variant
    /// index, and a type not listed leaves Portrait unchanged.
    /// </summary>
    public void SetupSavedTranspositionData(GameDataDatabase gameDatabase, AffixInterpreter affixInterpreter, PatientsScriptableObject patientsSo)
    {
        if (transpositionData == null)
        {
            return;
        }
        
        transpositionData.patient?.MapData?.mapReward?.InitializeData(progressionState, gameDatabase, affixInterpreter);
        transpositionData.patient?.MapData?.mapReward?.InitializeUniqueItemData(progressionState, gameDatabase, affixInterpreter, _procGenSo);
        if(transpositionData.transpositionInventoryState != null && transpositionData.transpositionInventoryState.ItemList != null)
        {
            foreach (var item in transpositionData.transpositionInventoryState.ItemList)
            {
                item.RestoreSavedData(gameDatabase, affixInterpreter);
            }
        }
        
        var patient = transpositionData.patient;
        if(patient == null) 
            return;
        if (patient.IsUnique)
        {
            var uniquePatientGraphics = patientsSo.GetUniquePatientGraphics(patient.Id);
            patient.PatientGraphics.Portrait = uniquePatientGraphics.portrait;
        }
        else
        {
            switch (patient.PatientGraphics.Type)
            {
                case PatientGraphics.eType.youngMan:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetYoungManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
                case PatientGraphics.eType.youngWoman:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetYoungWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
                case PatientGraphics.eType.oldMan:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetOldManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
                case PatientGraphics.eType.oldWoman:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetOldWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
                case PatientGraphics.eType.silentMan:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetSilentManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
                case PatientGraphics.eType.silentWoman:
                    patient.PatientGraphics.Portrait =
                        patientsSo.GetSilentWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                    break;
            }
        }
    }

    /// <summary>
    /// For slot 2 the paths become "Save_2" combined with each file name, for example
    /// Save_2/HUB_STATE.json, and Save_2/Version.json for the version file.
    /// </summary>
    public void SetSaveSlot(int slotIndex)
    {
        SaveSlotIndex = slotIndex;
        _characterFilePath = Path.Combine(SAVE_FOLDER + SaveSlotIndex,CHARACTER_FILE_NAME);
        _hubFilePath = Path.Combine(SAVE_FOLDER + SaveSlotIndex, HUB_FILE_NAME);
        _progressionFilePath = Path.Combine(SAVE_FOLDER + SaveSlotIndex, PROGRESSION_FILE_NAME);
        _versionFilePath = Path.Combine(SAVE_FOLDER + SaveSlotIndex, "Version.json");
    }

    /// <summary>
    /// Returns true if any of quicksave sets 1 to 3 has all three files present and each parses
    /// without an exception; a set that fails to parse is skipped silently, and all three sets are
    /// checked.
    /// </summary>
    public bool HasValidQuicksave()
    {
        var success = false;
        for (var i = 1; i <= 3; i++)
        {
            // For example, with slot 2 the hub file of set 1 is Save_2/HUB_STATE_quicksave_1.json.
            if (_jsonSerializer.DoesFileExist(_progressionFilePath.Replace(".json", $"_quicksave_{i}.json")) && 
                _jsonSerializer.DoesFileExist(_characterFilePath.Replace(".json", $"_quicksave_{i}.json")) &&
                _jsonSerializer.DoesFileExist(_hubFilePath.Replace(".json", $"_quicksave_{i}.json")))
            {
                try
                {
                    _jsonSerializer.DeserializeFromJson<ProgressionState>(_progressionFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    _jsonSerializer.DeserializeFromJson<CharacterState>(_characterFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    _jsonSerializer.DeserializeFromJson<HubState>(_hubFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    success = true;
                }
                catch (Exception)
                {
                }
            }
        }

        return success;
    }

    /// <summary>
    /// Replaces the three slot files with the first quicksave set, in the order 1, 2, 3, that
    /// exists and parses, then stops; if no set qualifies, nothing changes.
    /// </summary>
    public void RestoreFromQuickSave()
    {
        for (var i = 1; i <= 3; i++)
        {
            if (_jsonSerializer.DoesFileExist(_progressionFilePath.Replace(".json", $"_quicksave_{i}.json")) &&
                _jsonSerializer.DoesFileExist(_characterFilePath.Replace(".json", $"_quicksave_{i}.json")) &&
                _jsonSerializer.DoesFileExist(_hubFilePath.Replace(".json", $"_quicksave_{i}.json")))
            {
                try
                {
                    _jsonSerializer.DeserializeFromJson<ProgressionState>(_progressionFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    _jsonSerializer.DeserializeFromJson<CharacterState>(_characterFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    _jsonSerializer.DeserializeFromJson<HubState>(_hubFilePath.Replace(".json", $"_quicksave_{i}.json"));
                    // If one of these replacements throws, the files already replaced stay
                    // replaced and the loop goes on to the next set.
                    _jsonSerializer.ReplaceFile(_progressionFilePath.Replace(".json", $"_quicksave_{i}.json"), _progressionFilePath);
                    _jsonSerializer.ReplaceFile(_characterFilePath.Replace(".json", $"_quicksave_{i}.json"), _characterFilePath);
                    _jsonSerializer.ReplaceFile(_hubFilePath.Replace(".json", $"_quicksave_{i}.json"), _hubFilePath);
                    break;
                }
                catch (Exception )
                {
                }
            }
        }
    }

    /// <summary>
    /// This and the following readers parse slot files without changing the loaded state; each
    /// returns null when the file is missing or fails to parse, and the failure is logged.
    /// </summary>
    public ProgressionState GetProgressionStateWithoutLoading()
    {
        if (!_jsonSerializer.DoesFileExist(_progressionFilePath))
        {
            return null;
        }
        
        try
        {
            return _jsonSerializer.DeserializeFromJson<ProgressionState>(_progressionFilePath);
        }
        catch (Exception e)
        {
            WLog.LogError("Failure to deserialize progression state:\n" + e, WLog.LogLevel.fundamental);
            return null;
        }
    }

    public CharacterState GetCharacterStateWithoutLoading()
    {
        if (!_jsonSerializer.DoesFileExist(_characterFilePath))
        {
            return null;
        }
        
        try
        {
            var c = _jsonSerializer.DeserializeFromJson<CharacterState>(_characterFilePath);
            c?.UpdateCharacterEntityData(_iconsSo);
            return c;
        }
        catch (Exception e)
        {
            WLog.LogError("Failure to deserialize character state:\n" + e, WLog.LogLevel.fundamental);
            return null;
        }
    }

    public HubState GetHubStateWithoutLoading()
    {
        if (!_jsonSerializer.DoesFileExist(_hubFilePath))
        {
            return null;
        }

        try
        {
            return _jsonSerializer.DeserializeFromJson<HubState>(_hubFilePath);
        }
        catch (Exception e)
        {
            WLog.LogError("Failure to deserialize hub state:\n" + e, WLog.LogLevel.fundamental);
            return null;
        }
    }
    
    public MitevelVersion GetSaveVersionWithoutLoading()
    {
        // The editor reads the shared Version.json, while builds read the slot's version file with
        // the runtime-data flag set.
        var versionPath = Application.isEditor ? "Version.json" : _versionFilePath;
        if (!_jsonSerializer.DoesFileExist(versionPath, !Application.isEditor))
        {
            return null;
        }

        try
        {
            return _jsonSerializer.DeserializeFromJson<MitevelVersion>(versionPath, !Application.isEditor);
        }
        catch (Exception e)
        {
            WLog.LogError("Failure to deserialize version:\n" + e, WLog.LogLevel.fundamental);
            return null;
        }
    }
    
    /// <summary>
    /// This is the build's own version, as opposed to the version stored with a slot.
    /// </summary>
    public MitevelVersion GetClientVersion()
    {
        try
        {
            return _jsonSerializer.DeserializeFromJson<MitevelVersion>("Version.json", false);
        }
        catch (Exception e)
        {
            WLog.LogError("Failure to deserialize version:\n" + e, WLog.LogLevel.fundamental);
            return null;
        }
    }

    /// <summary>
    /// Null until a load has reached the version step.
    /// </summary>
    public MitevelVersion GetCurrentlyLoadedVersion()
    {
        return _mitevelVersion;
    }

    /// <summary>
    /// Unlike the other character reads, this does not call UpdateCharacterEntityData on the
    /// result.
    /// </summary>
    public CharacterState GetInitialCharacterState()
    {
        return _jsonSerializer.DeserializeFromJson<CharacterState>(INITIAL_CHARACTER_FILE, true);
    }

    /// <summary>
    /// Writes happen only after a load and once the "Enable frequent saves" unlock is completed,
    /// unless overrideSaveLimiter is true; a null progressionState blocks saving even with the
    /// override.
    /// </summary>
    public void SaveCharacterData(bool overrideSaveLimiter = false)
    {
        if (!isInitialized)
        {
            WLog.Log("Error: trying to save new character state with gamestate not initialized", WLog.LogLevel.fundamental);
            return;
        }
        if(progressionState == null || (!overrideSaveLimiter && !progressionState.progressionUnlocks.HasCompleted("Enable frequent saves"))) return;
        WLog.Log("Saving character data", WLog.LogLevel.fundamental);

        if (_mitevelVersion != null)
        {
            characterState.version = _mitevelVersion.buildNumber;
        }

        _jsonSerializer.SerializeToJson(characterState, _characterFilePath);
    }

    public void SaveHubData(bool overrideSaveLimiter = false)
    {
        if (!isInitialized)
        {
            WLog.Log("Error: trying to save new hub state with gamestate not initialized", WLog.LogLevel.fundamental);
            return;
        }
        if(progressionState == null || (!overrideSaveLimiter && !progressionState.progressionUnlocks.HasCompleted("Enable frequent saves"))) return;
        WLog.Log("Saving hub data", WLog.LogLevel.fundamental);

        if (_mitevelVersion != null)
        {
            hubState.version = _mitevelVersion.buildNumber;
        }
        
        _jsonSerializer.SerializeToJson(hubState, _hubFilePath);
    }
    
    public void SaveProgressionData(bool overrideSaveLimiter = false)
    {
        if (!isInitialized)
        {
            WLog.Log("Error: trying to save new progression state with gamestate not initialized", WLog.LogLevel.fundamental);
            return;
        }
        if(progressionState == null || (!overrideSaveLimiter && !progressionState.progressionUnlocks.HasCompleted("Enable frequent saves"))) return;
        // Even with the override, progression is not written until the first patient is complete
        // and the first map is finished.
        if (!progressionState.completedEventIds.Contains("First patient complete") || !progressionState.hasFinishedFirstMap) return;
        WLog.Log("Saving progression data", WLog.LogLevel.fundamental);
        // Whole seconds are added and the remainder is discarded by the restart; for example,
        // 95,800 ms adds 95 seconds and drops the 800 ms.
        progressionState.playerStateMetadata.totalSecondsPlayed += (int)(_playTimeStopWatch.ElapsedMilliseconds / 1000);
        _playTimeStopWatch.Restart();
        progressionState.playerStateMetadata.savedDateTime = DateTime.Now;
        if (_mitevelVersion != null)
        {
            progressionState.version = _mitevelVersion.buildNumber;
        }
        
        _jsonSerializer.SerializeToJson(progressionState, _progressionFilePath);
    }

    /// <summary>
    /// Any overrideVersion of 0 or more is stored as given; the default of -1 falls back to the
    /// loaded version, and if neither exists the stored version stays unchanged.
    /// </summary>
    public void SaveSettings(int overrideVersion = -1)
    {
        if(overrideVersion >= 0)
            settingsState.version = overrideVersion;
        else if (_mitevelVersion != null)
        {
            settingsState.version = _mitevelVersion.buildNumber;
        }
        _jsonSerializer.SerializeToJson(settingsState, SETTINGS_FILE, false);
    }
    
    /// <summary>
    /// Builds write the slot's version file, while the editor writes the shared Version.json.
    /// </summary>
    public void SaveVersion()
    {
        if (!Application.isEditor)
            _jsonSerializer.SerializeToJson(_mitevelVersion, _versionFilePath, false);
        else
            _jsonSerializer.SerializeToJson(_mitevelVersion, "Version.json", false, true);
    }

    /// <summary>
    /// The slot's version file is left in place; clearing isInitialized blocks all Save methods
    /// until the next load completes.
    /// </summary>
    public void DeleteSave()
    {
        _jsonSerializer.DeleteFiles(new []{_characterFilePath, _hubFilePath, _progressionFilePath});
        isInitialized = false;
    }

    /// <summary>
    /// Backs up the files only when all three exist, so no partial set is backed up.
    /// </summary>
    public void BackupSave()
    {
        if(_jsonSerializer.DoesFileExist(_characterFilePath) && _jsonSerializer.DoesFileExist(_hubFilePath) && _jsonSerializer.DoesFileExist(_progressionFilePath)) 
            _jsonSerializer.BackupFiles(new []{_characterFilePath, _hubFilePath, _progressionFilePath});
    }
    
    /// <summary>
    /// This does nothing in the editor, and it also does nothing unless all three slot files exist.
    /// </summary>
    public void QuickSave()
    {
        if (Application.isEditor) return;
        if(_jsonSerializer.DoesFileExist(_characterFilePath) && _jsonSerializer.DoesFileExist(_hubFilePath) && _jsonSerializer.DoesFileExist(_progressionFilePath)) 
            _jsonSerializer.QuickSaveFiles(new []{_characterFilePath, _hubFilePath, _progressionFilePath});
    }

    public void PopupConfirmFileDeletion()
    {
        _deleteSavePopupOutcome = DeleteSavePopupOutcome.deleteFiles;
    }
    
    public void PopupConfirmFileConservation()
    {
        _deleteSavePopupOutcome = DeleteSavePopupOutcome.keepFiles;
    }

    /// <summary>
    /// Resets the outcome to 0 so that the load routine's wait starts fresh.
    /// </summary>
    public void PopupDisplay()
    {
        _deleteSavePopupOutcome = 0;
        gameStateErrorPopup.Display();
    }

    /// <summary>
    /// Setting close makes the waiting load routine end without loading the slot or invoking its
    /// callback.
    /// </summary>
    public void PopupClose()
    {
        _deleteSavePopupOutcome = DeleteSavePopupOutcome.close;
        gameStateErrorPopup.Hide();
    }

    public string GetBuildDataPath()
    {
        return _jsonSerializer.GetBuildDataPath();
    }
    
    /// <summary>
    /// Awake reads this to apply the saved control binding overrides, so it has to be assigned in
    /// the inspector.
    /// </summary>
    [SerializeField] 
    private PlayerInput _playerInput;
}

/*
 * Holds references to the UI pieces of one save slot button, found by child name in the
 * constructor, and sets their state from a save without loading that save into the game.
 * InitializeSlot reads the character, hub, progression and version data for one index through
 * GameState. It then chooses between an empty slot, a forced reset, an incompatible or old-version
 * warning, and a filled slot, and afterwards sets the early access flag and the info texts. If
 * filling the info texts throws, the slot is marked not SuccessfullyLoaded, and MainMenu uses that
 * to offer a restore instead of loading. Clear returns the visuals to the empty look after a
 * delete.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel.Patterns;

/// <summary>
/// Controls the UI elements relevant to a slot button including display information and displaying popups
/// </summary>
public class MainMenuSaveSlot
{
    #region General data

    private Button _button;
    
    /// <summary>
    /// True unless filling the info texts in InitializeSlot threw; set back to true at the start of
    /// every InitializeSlot call.
    /// </summary>
    public bool SuccessfullyLoaded { get; private set; }

    #endregion
    
    #region UI Elements
    
    private Transform _savedGameInfoTransform;
    private Transform _availableSlotTransform;
    /// <summary>
    /// Shown for saves that cannot be loaded, with its text set to the incompatibility message.
    /// </summary>
    private Transform _versionWarningTransform;

    private Transform _deleteTransform;

    // Saved game info UI
    private TextMeshProUGUI _savedDateTm;
    private LocalizeStringEvent _savedPlaytimeLs;
    private LocalizeStringEvent _savedGameDayAndLevelLs;
    private LocalizeStringEvent _savedAreaNameLs;

    private Image _saveImage;
    
    /// <summary>
    /// Child of the game info object, so it is hidden whenever that object is hidden.
    /// </summary>
    private GameObject _oldVersionWarning;
    private GameObject _earlyAccessWarning;

    // Version mismatch messages
    private TextMeshProUGUI _versionWarningText;
    
    #endregion

    #region Public API

    /// <summary>
    /// Initializes the slot with all relevant information, toggling display to be inactive if the game cannot be read for "corruption" issues (even if it's just wrong
    /// version)
    /// </summary>
    /// <param name="gameState">The gameState that will be relayed information</param>
    /// <param name="index">The index to acquire save from</param>
    public void InitializeSlot(GameState gameState, int index, MitevelVersion clientVersion, IconsScriptableObject iconsSo)
    {
        SuccessfullyLoaded = true;
        // Leaves GameState pointed at this index after the call, so callers that act on another
        // slot must set it again.
        gameState.SetSaveSlot(index);
        CharacterState characterState = gameState.GetCharacterStateWithoutLoading();
        HubState hubState = gameState.GetHubStateWithoutLoading();
        ProgressionState progressionState = gameState.GetProgressionStateWithoutLoading();
        MitevelVersion saveVersion = gameState.GetSaveVersionWithoutLoading();
        // Outside the editor, a save whose build number is below forceResetSaveUnder is backed up,
        // deleted and shown as empty, e.g. build 90 against a reset floor of 100. A save with no
        // version is not reset here.
        if (!Application.isEditor && saveVersion != null && saveVersion.buildNumber < clientVersion.forceResetSaveUnder)
        {
            gameState.BackupSave();
            gameState.DeleteSave();
            
            _savedGameInfoTransform.gameObject.SetActive(false);
            _deleteTransform.gameObject.SetActive(false);
            _availableSlotTransform.gameObject.SetActive(true);
            _saveImage.gameObject.SetActive(false);
            return;
        }                
        if (characterState == null || hubState == null || progressionState == null) // if null, corruption present or no save file
        {
            // A non-null progression state with a version stays on the filled path with build
            // number 0. Because hub or character state is then null, the info block below always
            // throws, and the slot ends up not SuccessfullyLoaded.
            if (progressionState != null && saveVersion != null) // if build number hasn't been written yet
            {
                saveVersion.buildNumber = 0; // set it to 0 to indicate cannot load
            }
            else // no save file - just render it empty
            {
                // Also reached when the progression state exists but the version is missing.
                _savedGameInfoTransform.gameObject.SetActive(false);
                _deleteTransform.gameObject.SetActive(false);
                _availableSlotTransform.gameObject.SetActive(true);
                _saveImage.gameObject.SetActive(false);
                return;
            }
        }
        // From here the slot shows as filled; the checks below only decide the warnings and
        // whether the button can be clicked.
        _savedGameInfoTransform.gameObject.SetActive(true);
        _deleteTransform.gameObject.SetActive(true);
        _availableSlotTransform.gameObject.SetActive(false);
        _saveImage.gameObject.SetActive(true);
        // up to this point, the game is still initialized (not corrupted) - now we just check for
        // version mismatches
        if (!Application.isEditor)
        {
            // A passing CheckVersionIdentity means no warning; otherwise the save is judged either
            // unloadable or merely old.
            if (saveVersion == null || !saveVersion.CheckVersionIdentity(clientVersion))
            {
                // Any one of these blocks loading: no version, a build below
                // minimumCompatibleVersion, a build listed in excludedVersions, or a pre-release
                // build whose hub day is 4 or less (e.g. day 3). Because && binds tighter than ||,
                // the excluded list is searched only when it exists.
                if (saveVersion == null ||
                    saveVersion.buildNumber < clientVersion.minimumCompatibleVersion ||
                    clientVersion.excludedVersions != null && clientVersion.excludedVersions.Contains(saveVersion.buildNumber) ||
                    (saveVersion.buildNumber < MitevelVersion.RELEASE_VERSION && // is pre-RELEASE AND
                     hubState != null && hubState.timeState.currentDay <= 4) // ...and is in quest 1
                ) // too inconsistent to load
                {
                    _versionWarningTransform.gameObject.SetActive(true);
                    _oldVersionWarning.SetActive(false);
                    _versionWarningText.text = "Save is incompatible with this version and cannot be loaded";
                    // Disables only the slot's own button; the delete button shown above stays
                    // available.
                    _button.interactable = false;
                }
                else // just an old version
                {
                    _versionWarningTransform.gameObject.SetActive(false);
                    _oldVersionWarning.SetActive(true);
                    _button.interactable = true;
                }
            }
            else // no version discrepancy
            {
                _versionWarningTransform.gameObject.SetActive(false);
                _oldVersionWarning.SetActive(false);
                _button.interactable = true;
            }
        }
        else // editor - allow 
        {
            // In the editor every save is clickable and version warnings are hidden.
            _versionWarningTransform.gameObject.SetActive(false);
            _oldVersionWarning.SetActive(false);
            _button.interactable = true;
        }
        
        // early access (current version < release) warning
        if (characterState != null && (characterState.isEarlyAccess || characterState.version < MitevelVersion.RELEASE_VERSION) || 
            hubState != null && (hubState.isEarlyAccess || hubState.version < MitevelVersion.RELEASE_VERSION) || 
            progressionState != null && (progressionState.isEarlyAccess || progressionState.version < MitevelVersion.RELEASE_VERSION)) 
        {
            _earlyAccessWarning.SetActive(true);
        }
        else
        {
            _earlyAccessWarning.SetActive(false);
        }
        
        // write basic information
        try
        {
            // Any null reference or failed lookup in this block is caught below instead of
            // stopping slot setup.
            _savedDateTm.text = progressionState.playerStateMetadata.savedDateTime.ToString("dd/MM/yyy H:mm");
            Singleton<LocUtility>.Instance.UpdateLocVar(_savedPlaytimeLs, "time",
                SecondsToDurationString(progressionState.playerStateMetadata.totalSecondsPlayed));
            Singleton<LocUtility>.Instance.UpdateLocVar(_savedGameDayAndLevelLs, "day",
                hubState.timeState.currentDay.ToString());
            Singleton<LocUtility>.Instance.UpdateLocVar(_savedGameDayAndLevelLs, "level",
                characterState.characterData.LevelData.Level.ToString());
            Singleton<LocUtility>.Instance.UpdateLocKey(_savedAreaNameLs,
                DescriptionParser.GetFullLocKeyFromArea(hubState.currentArea.Name));
            _saveImage.sprite = iconsSo.GetAreaIcon(hubState.currentArea.Id);
        }
        catch (System.Exception exception)
        {
            System.Console.WriteLine("Error trying to load save slot " + index + ": " + exception);
            _savedGameInfoTransform.gameObject.SetActive(false);
            // Both the delete button and the empty-slot panel are shown, and the panel's text is
            // reused for the error message.
            _deleteTransform.gameObject.SetActive(true);
            _availableSlotTransform.gameObject.SetActive(true);
            // The message depends on whether a valid quicksave exists, which is what
            // MainMenu.RestoreSave restores from.
            bool hasQuicksave = gameState.HasValidQuicksave();
            _availableSlotTransform.GetComponentInChildren<TextMeshProUGUI>().text = hasQuicksave ?
                "ERROR: Save contains non-standard data but a backup is available" : "ERROR: Save contains non-standard data and cannot be restored";
            // MainMenu then opens the restore popup instead of loading; the button's interactable
            // state set above is left unchanged.
            SuccessfullyLoaded = false;
        }
    }

    /// <summary>
    /// Undoes the filled and warning visuals set by InitializeSlot; the caller removes the saved
    /// data before calling this.
    /// </summary>
    public void Clear()
    {
        _savedGameInfoTransform.gameObject.SetActive(false);
        _availableSlotTransform.gameObject.SetActive(true);
        _versionWarningTransform.gameObject.SetActive(false);
        _deleteTransform.gameObject.SetActive(false);
        _saveImage.gameObject.SetActive(false);
        _earlyAccessWarning.SetActive(false);
        _button.interactable = true;
    }
    
    #endregion

    #region Utility

    private string SecondsToDurationString(int seconds)
    {
        // Integer division already drops the remainder, e.g. 3725 seconds gives 1 hour and (3725 %
        // 3600) / 60 = 2 minutes, shown as "1:02". Hours are not capped at 24.
        int hours = Mathf.FloorToInt(seconds / 3600);
        int minutes = Mathf.FloorToInt((seconds % 3600) / 60);

        return hours + ":" + minutes.ToString("00");
    }

    #endregion

    #region Constructors

    public MainMenuSaveSlot(Transform parent)
    {
        // Child names must match the slot's hierarchy; Transform.Find returns null for a missing
        // name, and the member access that follows would then throw.
        _savedGameInfoTransform = parent.Find("Game information");
        _availableSlotTransform = parent.Find("Available slot");
        _versionWarningTransform = parent.Find("Version warning");
        _earlyAccessWarning = parent.Find("Early access warning").gameObject;
        _deleteTransform = parent.Find("Delete save button");

        _button = parent.GetComponent<Button>();
        _savedDateTm = _savedGameInfoTransform.Find("Date").GetComponent<TextMeshProUGUI>();
        _savedPlaytimeLs = _savedGameInfoTransform.Find("Playtime").GetComponent<LocalizeStringEvent>();
        _savedGameDayAndLevelLs = _savedGameInfoTransform.Find("Day and level").GetComponent<LocalizeStringEvent>();
        _savedAreaNameLs = _savedGameInfoTransform.Find("Area").GetComponent<LocalizeStringEvent>();
        _saveImage = parent.Find("Background").Find("Image").GetComponent<Image>();

        _oldVersionWarning = _savedGameInfoTransform.Find("Old version warning").gameObject;
        _versionWarningText = _versionWarningTransform.GetComponentInChildren<TextMeshProUGUI>();
    }

    #endregion
}

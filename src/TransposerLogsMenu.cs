/*
 * Menu that shows transposer log entries in one of two modes, chosen by the serialized
 * _inTranspositionFormat flag. In the hub it works with a category list, a mosaic, a base or
 * entity entry display, and the update panel for new research. In a transposition it shows only
 * the mosaic and the entity display, filled either from the controlled entities on the current map
 * or from the biome's entity category. Initialize builds the shared tooltip widgets, hands them to
 * the goal factory and the panels, and subscribes to the manager's new-info event, which OnDestroy
 * removes. Display and ToggleMenu route to the right mode, and Hide releases any input lock taken
 * while the menu was shown.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class TransposerLogsMenu : Menu
{
    [SerializeField] private TransposerLogList _transposerLogList;
    [SerializeField] private TransposerLogMosaic _transposerLogMosaic;
    [SerializeField] private TransposerLogUpdateDisplay _transposerLogUpdate;
    [SerializeField] private GameObject _noEntrySelectedPanel; // this one for list mode

    [SerializeField] private GameObject _transposerLogButton;

    [SerializeField] private TransposerLogBaseEntryDisplay _baseTypeDisplay;
    [SerializeField] private TransposerLogEntityEntryDisplay _entityTypeDisplay;
    /// <summary>
    /// Entry display last shown in hub mode; null when the mosaic is shown instead. DisplayInHub
    /// uses this to choose what to restore.
    /// </summary>
    private TransposerLogEntryDisplay _currentDisplay;

    [SerializeField] private TransposerLogResearchGoalFactory _researchGoalFactory;

    [SerializeField] private TextMeshProUGUI _windowTitle;
    [Header("Tooltip widgets")]
    [SerializeField] private RectTransform _synapseTooltipRt;
    [SerializeField] private RectTransform _skillTooltipRt;
    [SerializeField] private RectTransform _currencyTooltipRt;
    [SerializeField] private RectTransform _simpleItemTooltipRt;
    [SerializeField] private RectTransform _gearTooltipRt;
    [SerializeField] private RectTransform _equippedGearTooltipRt;

    private MapManager _mapManager;
    private TransposerLogManager _transposerLogManager;
    private GameState _gameState;
    private DescriptionParser _descriptionParser = null;
    private SynapseTooltipWidget _synapseTooltip;
    private SkillItemTooltipWidget _skillTooltip;
    private CurrencyItemTooltipWidget _currencyTooltip;
    private SimpleItemTooltipWidget _simpleItemTooltip;
    private GearTooltipWidget _gearTooltip;
    private GearTooltipWidget _equippedGearTooltip;
    private MenuHeader _header = null;
    [Header("Scriptable Objects")]
    [SerializeField] private IconsScriptableObject _iconsSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private PatientsScriptableObject _patientSo;
    [SerializeField] private DialogueScriptableObject _dialogueSo;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] private BiomeScriptableObject _biomeSo;

    private AudioManager _audioManager = null;
    private MenuMark _menuMark;

    [SerializeField] private bool _inTranspositionFormat = false;

    /// <summary>
    /// Uses activeInHierarchy, so it is also false while a parent of the menu object is inactive.
    /// </summary>
    public bool IsUp { get => _menuObject.activeInHierarchy; }
    /// <summary>
    /// -1 means no input lock is held. A lock is taken only in the research-goal branch of
    /// DisplayInTransposition and released in Hide.
    /// </summary>
    private int _transpositionInputLockId = -1;

    public void Initialize(TransposerLogManager transposerLogManager, AudioManager audioManager, GameDataDatabase gameDB,  MenuMark menuMark, DescriptionParser descriptionParser, MenuHeader header, GameState gameState, MapManager mapManager = null)
    {
        _transposerLogManager = transposerLogManager;
        _descriptionParser = descriptionParser;
        _menuMark = menuMark;
        _audioManager = audioManager;
        _header = header;
        _gameState = gameState;
        _mapManager = mapManager;

        // tooltip widget
        _synapseTooltip = new SynapseTooltipWidget(_synapseTooltipRt, _descriptionParser, _uiGraphicsSo, _iconsSo, gameDB, _gameState);
        _skillTooltip = new SkillItemTooltipWidget(_skillTooltipRt, _descriptionParser, gameDB);
        _currencyTooltip = new CurrencyItemTooltipWidget(_currencyTooltipRt, _uiGraphicsSo);
        _simpleItemTooltip = new SimpleItemTooltipWidget(_simpleItemTooltipRt, _uiGraphicsSo);
        _equippedGearTooltip = new GearTooltipWidget(_equippedGearTooltipRt, _descriptionParser, _uiGraphicsSo, _iconsSo, gameDB);
        // The equipped gear tooltip is built first because the main gear tooltip receives it as
        // its secondary tooltip.
        _gearTooltip = new GearTooltipWidget(_gearTooltipRt, _descriptionParser, _uiGraphicsSo, _iconsSo, gameDB, secondaryGearTooltip: _equippedGearTooltip);

        // factories
        _researchGoalFactory.Initialize(gameDB, _synapseTooltip, _skillTooltip, _currencyTooltip, _simpleItemTooltip, _gearTooltip, _audioManager, _gameState);

        // panels
        _transposerLogList.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        _transposerLogMosaic.Initialize(transposerLogManager, this, _iconsSo, _patientSo, _dialogueSo);
        // Locked entries show in the mosaic only in transposition format; DisplayInTransposition
        // later overrides this for each case.
        _transposerLogMosaic.ShowLocked = _inTranspositionFormat;
        _transposerLogUpdate.Initialize(transposerLogManager, gameDB, _synapseTooltip, _skillTooltip, _currencyTooltip, _simpleItemTooltip, _gearTooltip, _equippedGearTooltip, _audioManager, _gameState);

        _entityTypeDisplay.Initialize(gameDB, gameState, _synapseTooltip, _skillTooltip, _currencyTooltip, _simpleItemTooltip, _gearTooltip, _iconsSo, _uiGraphicsSo, _procGenSo, _biomeSo, _audioManager);
        _baseTypeDisplay.Initialize(_iconsSo, _patientSo, _dialogueSo);

        // Menu marks are used only in hub mode, and only when the menu is not locked in the header
        // and the manager reports new info.
        if (!_inTranspositionFormat)
        {
            if(!_header.IsMenuLocked(MenuHeader.eMenu.TRANSPOSER_LOGS) && _transposerLogManager.HasAnyNewInfo())
            {
                _menuMark?.DisplayMenuMarks(MenuHeader.eMenu.TRANSPOSER_LOGS);
            }
        }


       
        // subscribe to when a new tooltip is unlock: to put the "new" tag
        _transposerLogManager.OnNewInfoAvailableChange += OnNewInfoAvailableChanged;

        if(_windowTitle != null)
        {
            _windowTitle.text = LocUtility.Instance.GetLocStringText("label_transposerLogTitleTransposition");
            // The biome suffix is added only for DesolateNightmares and TwistedDream; any other
            // biome, or missing transposition data, keeps the base title.
            if(_gameState?.transpositionData?.patient?.MapData != null)
            {
                switch (_gameState.transpositionData.patient.MapData.biome)
                {
                    case Biome.DesolateNightmares:
                        _windowTitle.text += LocUtility.Instance.GetLocStringText("biome_desolateNightmares");
                        break;
                    case Biome.TwistedDream:
                        _windowTitle.text += LocUtility.Instance.GetLocStringText("biome_twistedDreams");
                        break;
                }
            }
           
        }

        if(_transposerLogButton != null)
        {
            // The button stays visible when there is no progression state. Otherwise it needs the
            // "Transposer log" unlock, the same condition that ToggleMenu checks.
            _transposerLogButton.SetActive(_gameState?.progressionState == null || _gameState.progressionState.progressionUnlocks.HasCompleted("Transposer log"));
        }
    }

   

    private void OnDestroy()
    {
        _transposerLogList.Clear();
        // Guarded because OnDestroy can run on a menu whose Initialize never set the manager.
        if (_transposerLogManager != null) _transposerLogManager.OnNewInfoAvailableChange -= OnNewInfoAvailableChanged;
    }

    /// <summary>
    /// Event handler: in hub mode the mark is shown when the menu is unlocked and new info exists,
    /// and hidden in every other case.
    /// </summary>
    public void OnNewInfoAvailableChanged(bool newInfoAvailable)
    {
        if (!_inTranspositionFormat)
        {
            // don't display it if menu is locked
            if (!_header.IsMenuLocked(MenuHeader.eMenu.TRANSPOSER_LOGS) && newInfoAvailable)
            {
                _menuMark.DisplayMenuMarks(MenuHeader.eMenu.TRANSPOSER_LOGS);
            }
            else
            {
                _menuMark.HideMenuMarks(MenuHeader.eMenu.TRANSPOSER_LOGS);
            }
        }
    }

    /// <summary>
    /// In the hub, the mosaic and the previous display are hidden and a display is chosen by log
    /// type. In transposition, only the entity display is used and the mosaic selection follows the
    /// shown entry.
    /// </summary>
    public void DisplayInfo(TransposerLogEntry entry, bool selectItemInList = false)
    {
        if (!_inTranspositionFormat ) // in hub
        {
            // clean current display
            _transposerLogMosaic.Hide();
            _currentDisplay?.Hide();

            // display the new one and call the relevant display
            switch (entry.Data.logType)
            {
                case TransposerLogData.LogType.BASE: _currentDisplay = _baseTypeDisplay; break;
                case TransposerLogData.LogType.ENTITY: _currentDisplay = _entityTypeDisplay; break;
            }

            _noEntrySelectedPanel.SetActive(false);
            _currentDisplay?.Display(entry);

            if(selectItemInList) _transposerLogList.SetItemSelected(entry);
        }
        else
        {
            if(entry == null) return;

            // The previously shown entry's mosaic tile is unselected before the new one is
            // selected, so at most one tile is marked.
            if(_entityTypeDisplay.DisplayedEntry != null) // deselect previous one
            {
                TransposerLogMosaicItem item = _transposerLogMosaic.GetMosaicItem(_entityTypeDisplay.DisplayedEntry);
                item?.SetSelected(false);
            }

            // there is only the entity type
            _entityTypeDisplay.Hide();
            _entityTypeDisplay.Display(entry);

            TransposerLogMosaicItem displayedItem = _transposerLogMosaic.GetMosaicItem(entry);
            displayedItem?.SetSelected(true);
        }
    }

    /// <summary>
    /// Clearing _currentDisplay makes the next DisplayInHub restore the mosaic rather than an
    /// entry.
    /// </summary>
    public void DisplayMosaic(TransposerLogEntry category)
    {
        // clean current display
        _currentDisplay?.Hide();
        _currentDisplay = null;

        // display the new one and call the relevant display
        _transposerLogMosaic.Display(category);
        _noEntrySelectedPanel.SetActive(false);
    }

    /// <summary>
    /// Same as the category overload, but the mosaic is given an explicit list of entries.
    /// </summary>
    public void DisplayMosaic(List<TransposerLogEntry> entriesToShow)
    {
        // clean current display
        _currentDisplay?.Hide();
        _currentDisplay = null;

        // display the new one and call the relevant display
        _transposerLogMosaic.Display(entriesToShow);
        _noEntrySelectedPanel.SetActive(false);
    }

    public void HideAllDisplays()
    {
        _currentDisplay?.Hide();
        _transposerLogMosaic.Hide();
        _noEntrySelectedPanel.SetActive(true);
    }

    public override void Display() // by default (ex: at the start of a transposition session launch)
    {
        if (_inTranspositionFormat)
        {
            DisplayInTransposition();
        }
        else
        {
            DisplayInHub();
        }      
    }

    /// <summary>
    /// Returns false in transposition format, for an unknown id, or for a locked entry. Otherwise
    /// it shows the entry without activating the menu object.
    /// </summary>
    public bool TryDisplayEntry(string entryId)
    {
        if (_inTranspositionFormat) return false;

        if (!_gameState.progressionState.transposerLogProgressionState.tranposerLogEntries.ContainsKey(entryId)) return false;
        TransposerLogEntry entry = _gameState.progressionState.transposerLogProgressionState.tranposerLogEntries[entryId];
        if (!entry.Unlocked) return false;

        DisplayInfo(entry);

        return true;
    }

    public void Display(TransposerLogEntry selectedEntry) // be sure it exists (except if we are in transposition)
    {
        if (_inTranspositionFormat)
        {
            DisplayInTransposition(selectedEntry);
        }
        else
        {
            // a regular Display should be perfoemd in a hub
            Debug.LogWarning("Displaying directly a specific entry is currently not implemented in HUB");
        }
    }

    /// <summary>
    /// Restores the last hub view: the current entry display, else the active mosaic, else the
    /// "Entities" category, which is selected in the list and shown as a mosaic.
    /// </summary>
    private void DisplayInHub()
    {
        if (_currentDisplay != null)
        {
            _currentDisplay.Display();
            _noEntrySelectedPanel.SetActive(false);
        }
        else if (_transposerLogMosaic.gameObject.activeSelf)
        {
            _transposerLogMosaic.UpdateDisplay();
            _noEntrySelectedPanel.SetActive(false);
        }
        else // default
        {
            _transposerLogList.SetItemSelected(_transposerLogManager.GetLogEntryById("Entities"));
            DisplayMosaic(_transposerLogManager.GetLogEntryById("Entities"));
            _noEntrySelectedPanel.SetActive(false);
        }

        // The update panel opens on top whenever the manager reports a new research unlock.
        if (_transposerLogManager.HasNewResearchUnlock() && !_inTranspositionFormat)
        {
            _transposerLogUpdate.Display();
        }

        _menuMark?.HideMenuMarks(MenuHeader.eMenu.TRANSPOSER_LOGS);
        _menuObject.SetActive(true);
    }

    private void DisplayInTransposition(TransposerLogEntry selectedEntry = null)
    {
        // With no patient, or a unique patient, entries come from the map; any other patient shows
        // its biome's research category. The map branch needs the mapManager that Initialize takes
        // as optional.
        if (_gameState?.transpositionData?.patient == null || _gameState.transpositionData.patient.IsUnique)
        {
            // display all tl entries of discovered controled entities
            List<string> discoveredControledEntitiies = new List<string>();
            foreach (MapRoom room in _mapManager.GetMap().GetRooms())
            {
                foreach (Mitevel.Transposition.TranspositionEntity entity in room.GetEntities())
                {
                    // Each entity id is added once; for example, two controlled instances of the
                    // same id yield a single entry.
                    if (entity.IsControlled && !discoveredControledEntitiies.Contains(entity.Id)) // should add an entity only once, if there are several instances of the same entity in the room
                    {
                        discoveredControledEntitiies.Add(entity.Id);
                    }
                }
            }

            List<TransposerLogEntry> entriesToshow = new List<TransposerLogEntry>();
            foreach (string entityId in discoveredControledEntitiies)
            {
                TransposerLogEntry tl = _transposerLogManager.GetLogEntryById(entityId);
                // Ids with no log entry are skipped.
                if (tl != null) entriesToshow.Add(tl);
            }

            _transposerLogMosaic.ShowLocked = true;
            DisplayMosaic(entriesToshow);
            
            if (selectedEntry != null) DisplayInfo(selectedEntry);
            else
            {
                // When no id is given, the first mosaic tile is shown if it is unlocked. A locked
                // first tile, or an empty mosaic, hides the entity display instead.
                TransposerLogEntry firstEntryToShow = _transposerLogMosaic.GetFirstMosaicItem()?.Entry ?? null;
                if (firstEntryToShow != null)
                {
                    if (!_transposerLogMosaic.GetFirstMosaicItem().Entry.Unlocked)
                    {
                        _entityTypeDisplay.Hide();
                    }
                    else
                    {
                        DisplayInfo(_transposerLogMosaic.GetFirstMosaicItem().Entry);
                    }
                }
                else
                {
                    _entityTypeDisplay.Hide();
                }
            }

            _menuObject.SetActive(true);
        }
        else
        {
            // display research gola
            _transposerLogMosaic.ShowLocked = false;
            // The lock id is stored so that Hide can release it.
            _transpositionInputLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.SOFT_LOCKED); // in case the player press the tl again (it is a toggle)

            if (_gameState.transpositionData.patient.MapData.biome == Biome.DesolateNightmares)
            {
                DisplayMosaic(_transposerLogManager.GetLogEntryById("DesolateNightmareEntities"));
            }
            else if(_gameState.transpositionData.patient.MapData.biome == Biome.TwistedDream)
            {
                DisplayMosaic(_transposerLogManager.GetLogEntryById("TwistedDreamsEntities"));
            }

            if (selectedEntry != null) DisplayInfo(selectedEntry);
            else
            {
                TransposerLogEntry firstEntryToShow = _transposerLogMosaic.GetFirstMosaicItem()?.Entry ?? null;
                // With no entry to show, Hide also releases the lock just taken, and the method
                // returns before the menu object is activated.
                if (firstEntryToShow == null)
                {
                    Hide();
                    UIManager.Instance.TranspoErrorWidget.DisplayError(LocUtility.Instance.GetLocStringText("transposerLogError_noEntry"));
                    return;
                }
                else
                {
                    DisplayInfo(_transposerLogMosaic.GetFirstMosaicItem()?.Entry);
                }
            }
         
           
            _menuObject.SetActive(true);
        }
       
    }

    public override void Hide()
    {
        // The lock is released once and reset to -1, so a repeated Hide does not release it again.
        if (_transpositionInputLockId > -1)
        {
            GameFlowManager.Instance.ReleaseLockLevel(_transpositionInputLockId);
            _transpositionInputLockId = -1;
        }
        
        // The update panel is hidden only while active, which also returns its pooled items.
        if (_transposerLogUpdate.gameObject.activeSelf)  _transposerLogUpdate.Hide();
        _currentDisplay?.Hide();
        _noEntrySelectedPanel.SetActive(true);
        _menuObject.SetActive(false);
    }

    public void ToggleMenu()
    {
        // Ignored while the input lock level is HARD_LOCKED or above, or while the "Transposer
        // log" unlock is incomplete.
        if (GameFlowManager.Instance.InputLockLevel >= InputLockLevel.HARD_LOCKED) return;
        if (_gameState?.progressionState != null && !_gameState.progressionState.progressionUnlocks.HasCompleted("Transposer log")) return;

        if (_menuObject.activeSelf)
        {
            Hide();
        }
        else
        {
            Display();
        }
    }

    /// <summary>
    /// The manager marks everything read, and the header mark is hidden directly.
    /// </summary>
    public void ButtonReadAll()
    {
        _transposerLogManager.ReadAll();
        _menuMark.HideMenuMarks(MenuHeader.eMenu.TRANSPOSER_LOGS);
    }

}

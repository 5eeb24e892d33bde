/*
 * Runs the hub's area map screen. It reconciles the saved per-area state with the imported map,
 * lights up the reachable area nodes, shows the selected area's reputation, events and travel
 * option, and plays the travel sequence that moves the ship, swaps the bar environment and passes
 * days. Initialize must run once before Display; it clones the map, rebinds the current area and
 * walks the graph from the starting area. Display takes a hard input lock that
 * CheckAreaStatesAndUnlocks releases after any unlock animations, and the click handlers ignore
 * input while _lockId is not -1. Selecting an area caches a shortest path, which
 * TravelToSelectedArea later consumes, and observers receive "Reached area" and "Travel to area"
 * notifications while a single callback observer is asked to stop the music.
 */
#define ENABLE_LOGS
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;

/// <summary>
/// Implements both observer interfaces: a list of ordinary observers plus one callback observer,
/// handled in the Notification region at the end.
/// </summary>
public class AreaMapMenu : MonoBehaviour, ISubject, ICallbackSubject
{
    [Header("SO")]
    [SerializeField] private HubBarScriptableObject _hubBarSo;
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField] private IconsScriptableObject _iconsSo;

    [Header("General")]
    [SerializeField] private GameObject _menuObject;
    [SerializeField] private GameObject _hudGameobject;
    [SerializeField] private AreaUniquePatientsTooltip _areaUniquePatientsTooltip;
    [SerializeField] private CanvasGroup _menuCg;

    [Header("Camera")]
    [SerializeField] private float _defaultCameraOrthoSize = 3.5f;
    [SerializeField] private float _cameraZoomInDuration = 0.5f;
    /// <summary>
    /// Extra pause after the zoom, used only when no new area needs revealing, before input is
    /// released.
    /// </summary>
    [SerializeField] private float _delayAfterCameraZoomIn = 0.3f;

    [Header("Endgame")]
    [SerializeField] private Toggle _maxPatientTierToggle;
    [SerializeField] private Toggle _showAreaEventsToggle;
    [SerializeField] private TextMeshProUGUI _showAreaEventToggleTm;
    [SerializeField] private Image _showAreaEventToggleArrow;
    [SerializeField] private TextMeshProUGUI _areaEventDetails;
    [SerializeField] private GameObject _areaEventPanel;
    [SerializeField] private CanvasGroup _areaEventPanelCg;

    /// <summary>
    /// Located in the scene during Initialize rather than injected like the other managers.
    /// </summary>
    private UICameraMovementManager _cameraMovementManager;
    /// <summary>
    /// Passed to the camera manager on each Display to bound panning over the map.
    /// </summary>
    [SerializeField] private Vector2 _cameraXBoundaries;
    [SerializeField] private Vector2 _cameraYBoundaries;

    [Header("Area announcement feedback")]
    // Announcement and travelling sfx
    // Drones and small girder at start,
    // Sound of normal train at the travel, + repeting drone sounds
    // Train horn at start, drone hum at the end

    [SerializeField] private float _areaAnnouncementFadeInDuration;
    /// <summary>
    /// Timings of the arrival banner: it fades in, stays, then fades out while the post wait runs;
    /// the stay time is also the delay before the "Travel to area" notification.
    /// </summary>
    [SerializeField] private float _areaAnnouncementStayDuration;
    [SerializeField] private float _areaAnnouncementFadeOutDuration;
    [SerializeField] private float _postAreaAnnouncementWaitDuration;
    /// <summary>
    /// Full-screen image faded to opaque during travel so that the environment swap happens out of
    /// sight.
    /// </summary>
    [SerializeField] private Image _overlayFader;
    [SerializeField] private CanvasGroup _areaAnnouncementCG;
    /// <summary>
    /// Localized labels of the arrival banner, rekeyed from the new current area's name.
    /// </summary>
    [SerializeField] private LocalizeStringEvent _areaAnnouncementNameLs;
    [SerializeField] private LocalizeStringEvent _areaAnnouncementSubnameLs;
    [SerializeField] private Image _areaAnnouncementIcon;
    
    [Header("Hub current area")]
    [SerializeField] private LocalizeStringEvent _hubCurrentAreaNameLs;
    [SerializeField] private LocalizeStringEvent _hubCurrentAreaSubnameLs;

    [Header("Selected area")]
    [SerializeField] private GameObject _currentAreaPanel;
    [SerializeField] private LocalizeStringEvent _currentAreaNameLs;
    [SerializeField] private LocalizeStringEvent _currentAreaSubNameLs;
    [SerializeField] private LocalizeStringEvent _currentAreaDifficultyLs;
    [SerializeField] private GameObject _currentAreaEvents;
    [SerializeField] private GameObject _noAreaEvents;
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentEventTitle;
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentEventDesc;
    [SerializeField] private LocalizeStringEvent _currentAreaCurrentReputationTresholdLs;
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentReputationTreshold;
    [SerializeField] private LocalizeStringEvent _currentAreaNextReputationTresholdLs;
    [SerializeField] private TextMeshProUGUI _currentAreaNextReputationTreshold;
    [SerializeField] private TextMeshProUGUI _currentAreaCurrentReputation;
    [SerializeField] private Image _currentAreaReputationGaugeFrame;
    [SerializeField] private Image _currentAreaReputationGauge;
    /// <summary>
    /// Enabled only when the selected area is not the current one and travel is enabled.
    /// </summary>
    [SerializeField] private Button _travelButton;
    [SerializeField] private LocalizeStringEvent _travelButtonTextLs;
    [SerializeField] private TextMeshProUGUI _travelButtonTextTm;

    [Header("General purpose tooltip")]
    [SerializeField] private CanvasGroup _tooltipCg;
    [SerializeField] private TextMeshProUGUI _tooltipText;

    [Header("Enriched fuel")]
    [SerializeField] private TextMeshProUGUI _availableFuelCount;
    [SerializeField] private TextMeshProUGUI _loadedFuelCount;

    [Header("Travelling")]
    [SerializeField] private Gradient _availableTravelLinkColor;
    [SerializeField] private Gradient _highlightedTravelLinkColor;
    [SerializeField] private Image _shipIcon;
    /// <summary>
    /// Cached RectTransform of the ship icon; its anchoredPosition is in map space and is what gets
    /// saved as the ship position.
    /// </summary>
    private RectTransform _shipIconRT;

    /// <summary>
    /// Ship speed in anchored units per second; a route's base duration is its polyline length
    /// divided by this.
    /// </summary>
    [SerializeField] private float _travellingShipMovementSpeed = 150f;
    [SerializeField] private float _travellingShipMovementDuration = 2f;
    /// <summary>
    /// Full dip-and-rise time of the ship before it departs; the dip tween runs for half of it and
    /// yoyos back.
    /// </summary>
    [SerializeField] private float _travellingShipSinkDuration = 2f;
    [SerializeField] private float _travellingShipSinkDistance = 0.1f;
    [SerializeField] private Ease _travellingShipSinkEase = Ease.Linear;
    /// <summary>
    /// Cap in seconds on the ship animation; longer routes are sped up to fit inside it.
    /// </summary>
    [SerializeField] private float _maxShipTravelDuration = 10f;

    [Header("Area unlock & travelling feedback")]
    [SerializeField] private float _areaUnlockCameraMovementDuration = 0.3f;
    [SerializeField] private float _areaUnlockCameraStayDuration = 2.0f;
    [SerializeField] private Ease _areaUnlockCameraMovementEaseType = Ease.Linear;

    /// <summary>
    /// Links currently painted with the highlight gradient; created lazily by
    /// ClearAllLinkHighlights.
    /// </summary>
    private List<AreaMenuLink> _highlightedLinks;
    /// <summary>
    /// Area ids from the current area to the selected one, both ends included; set whenever the
    /// panel shows a reachable area and read by TravelToSelectedArea.
    /// </summary>
    private List<string> _cachedTravelShortestPath = new List<string>();

    [Header("Ship maintenance")]
    [SerializeField] private TextMeshProUGUI _maintenanceDaysTm;
    [SerializeField] private LocalizeStringEvent _currentAreaMaintenanceLs;

    [Header("Environment assets")]
    [SerializeField] private Transform _envBackground;
    [SerializeField] private Transform _envForeground;
    [SerializeField] private Light2D _globalLight;

    [Header("Area event feedback prefabs")]
    [SerializeField] private List<AreaEventFeedback> _areaEventFeedback;

    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private AreaMapImporter _importer;
    private TimeManager _timeManager;
    private MenuHeader _menuHeader;
    private ReputationDisplay _reputationDisplay;
    private PostProcessManager _postProcessManager;
    private ObjectivesManager _objectivesManager;
    private AudioManager _audioManager;
    private PatientsMenu _patientsMenu;
    private ShopMenu _shopMenu;
    private AreaEventManager _areaEventManager;
    private OutOfFocusMarksManager _outOfFocusMarksManager;
    private MenuMark _menuMark;
    private ProgressionTreeMenu _progressionTreeMenu;
    private MapMainMenu _mapMainMenu;

    /// <summary>
    /// Map nodes keyed by area id, taken from the importer; every id used with the map and the area
    /// states is looked up here by indexer.
    /// </summary>
    private AreaMapImporter.StringAreaNodeDict _areaNodes;
    /// <summary>
    /// Working copy cloned from the saved map; lookups and the current area reference use this
    /// copy.
    /// </summary>
    private AreaMap _areaMap;

    private Area _selectedArea;
    /// <summary>
    /// Environment assets keyed by envId, which are later looked up by area id.
    /// </summary>
    private Dictionary<string, BarEnvAsset> _barEnvAssetSoDataDict;

    /// <summary>
    /// Days the cached trip takes, used for passing days, the docked message and the maintenance
    /// delay.
    /// </summary>
    private int _cachedTravelDuration;

    #region OOF

    /// <summary>
    /// Distinct area ids named by any objective in progress; rebuilt by UpdateObjectiveAreas and
    /// read by UpdateAreaEventAreas.
    /// </summary>
    private List<string> _mainObjectiveAreas;
    /// <summary>
    /// Instantiated event feedback object per area id, kept so that each refresh can destroy the
    /// previous one first.
    /// </summary>
    private Dictionary<string, GameObject> _areaEventFeedbackObjects;

    #endregion

    /// <summary>
    /// Handle of the hard input lock taken from GameFlowManager, or -1 when this menu holds none;
    /// node clicks, centering and travel do nothing while it is set.
    /// </summary>
    private int _lockId;
    /// <summary>
    /// Out-of-focus marks placed for objective and event areas, released on Hide and when travel
    /// starts.
    /// </summary>
    private List<OutOfFocusMark> _oofMarks;

    /// <summary>
    /// Zoom chosen in Display and applied at the start of CheckAreaStatesAndUnlocks.
    /// </summary>
    private float _wantedCameraOrthoSize;

    /// <summary>
    /// Loads the saved map for the importer's map id and reconciles hubState with it: a save with
    /// no stored map hash gets a fresh AreaState per area and starts at the starting area, while a
    /// save whose hash differs, or whose build is at or below the forced reset threshold, has its
    /// area states migrated and its patients regenerated. If the importer hash differs from the
    /// serialized map's hash it logs and returns before cloning.
    /// </summary>
    private void InitializeGameState(GameDataSaveManager saveManager)
    {
        Database<AreaMap> savedMaps = saveManager.GetDataFromFile<AreaMap>();
        _gameState.areaMap = savedMaps.GetData(_importer.mapId);

        if (_importer.mapHash != _gameState.areaMap.Hash)
        {
            WLog.LogError($"Area map hash = {_importer.mapHash} vs serialized map hash = {_gameState.areaMap.Hash}. Update the map through the Importer.");
            return;
        }
        else _areaMap = (AreaMap)_gameState.areaMap.Clone();

        // Both versions feed the reset check below; a missing save version counts as build -1.
        var currentGameVersion = _gameState.GetCurrentlyLoadedVersion();
        var saveVersion = _gameState.GetSaveVersionWithoutLoading();

        Debug.Log($"Save version build number {saveVersion?.buildNumber}");

        // brand new game state session
        if (string.IsNullOrEmpty(_gameState.hubState.areaMapHash))
        {
            // Reached when the save has never stored a map hash.
            WLog.Log($"Initializing area map game state");

            // initialize content with a starting area
            _gameState.hubState.areaMapHash = _importer.mapHash;

            // Each area state starts locked for travel, with zero reputation, the unwelcome level,
            // empty collections and the flag set to true.
            _gameState.hubState.currentArea = _gameState.areaMap.Areas[_gameState.areaMap.StartingAreaId];
            _gameState.hubState.areaStates = new Dictionary<string, AreaState>();

            foreach (string key in _areaMap.Areas.Keys)
            {
                Area area = _areaMap.Areas[key];
                _gameState.hubState.areaStates.Add(key, new AreaState(key, area.Name, false, 0, ReputationLevel.unwelcome, new List<string>(), new List<string>(), new List<string>(), new Dictionary<string, AvailablePatientState>(), new Dictionary<string, CurrentPatientState>(), true, new Dictionary<string, CurrentAreaEventState>(), ""));
            }

            _gameState.SaveHubData(true);
        }
        // in this case we have the case of just a mapHash mismatch
        else if (_gameState.hubState.areaMapHash != _importer.mapHash || currentGameVersion.forceResetAreaUnder >= (saveVersion?.buildNumber ?? -1))
        {
            // Example of the reset check: with forceResetAreaUnder at 120, a save built as 118 or
            // 120 is reset and one built as 121 is not; with no save version the build reads as
            // -1, so any threshold of -1 or more forces the reset.
            WLog.Log($"Converting map from {_gameState.hubState.areaMapHash} to {_importer.mapHash}. currentGameVersion.forceResetArea = {currentGameVersion.forceResetAreaUnder}. saveVersion = {(saveVersion?.buildNumber ?? -1)}");
            
            // initialize all starting data if it doesn't exist
            _gameState.hubState.areaMapHash = _importer.mapHash;

            foreach (string key in _areaMap.Areas.Keys)
            {
                Area area = _areaMap.Areas[key];

                // Matches by id first and then by area name, so an area whose id changed between
                // map versions keeps its progress.
                AreaState areaState = GetExistingAreaStateFromIdOrName(key, _areaMap);

                // this area didn't exist before; add it to the game state
                if (areaState == null)
                {
                    _gameState.hubState.areaStates.Add(key, new AreaState(key, area.Name, false, 0, ReputationLevel.unwelcome, new List<string>(), new List<string>(), new List<string>(), new Dictionary<string, AvailablePatientState>(), new Dictionary<string, CurrentPatientState>(), true, new Dictionary<string, CurrentAreaEventState>(), ""));
                    continue;
                }
                // this area may have a new key in the new map hash.
                // update it if so.
                else if (area.Id != areaState.id)
                {
                    // The state is re-keyed under the new id: added first, then the old key
                    // removed, and finally its id field is updated to match.
                    _gameState.hubState.areaStates.Add(area.Id, areaState);
                    _gameState.hubState.areaStates.Remove(areaState.id);

                    areaState.id = area.Id;
                }

                // update its links
                areaState.unlockedOutgoingLinks.Clear();
                // Links and pending unlock animations are rebuilt from scratch: a travel-unlocked
                // area regains every link without an unlock event, plus each event-gated link
                // whose event is completed.
                areaState.newUnlocks.Clear();

                if (areaState.travelUnlocked)
                    foreach (AreaLink link in area.OutgoingAreaLinks.Values)
                    {
                        if(string.IsNullOrEmpty(link.unlockGameEventId)
                        || _gameState.progressionState.completedEventIds.Contains(link.unlockGameEventId))
                            areaState.unlockedOutgoingLinks.Add(link.targetArea);
                    }

                // force reroll
                areaState.currentUniquePatients = new Dictionary<string, CurrentPatientState>();
            }

            // update the area state
            Area newArea = GetNewAreaFromOldMapArea(_gameState.hubState.currentArea, _areaMap);

            // The current area is resolved in the clone by id, then by name; when neither matches,
            // the ship goes back to the starting area.
            if(newArea == null)
                _gameState.hubState.currentArea = _gameState.areaMap.Areas[_gameState.areaMap.StartingAreaId];
            else _gameState.hubState.currentArea = newArea;

            // reset bad items
            _shopMenu.GenerateNewItems();
            _gameState.SaveHubData(true);

            // The save version is stamped only when the area reset threshold was reached and the
            // patient reset threshold was not.
            if(currentGameVersion.forceResetAreaUnder >= (saveVersion?.buildNumber ?? -1)
                && currentGameVersion.forceResetPatientsUnder < (saveVersion?.buildNumber ?? -1))
                _gameState.SaveVersion();

            // force reroll
            // do this after updating the save version, just in case
            _patientsMenu.ForceRegenerateAllPatients();
        }
    }

    /// <summary>
    /// Returns the state stored under areaId or, failing that, the first state whose areaName
    /// equals that area's name; null when neither exists. Indexing map.Areas throws if areaId is
    /// not in the map.
    /// </summary>
    private AreaState GetExistingAreaStateFromIdOrName(string areaId, AreaMap map)
    {
        if(_gameState.hubState.areaStates.ContainsKey(areaId))
            return _gameState.hubState.areaStates[areaId];

        Area newArea = map.Areas[areaId];

        return _gameState.hubState.areaStates.Values.FirstOrDefault(x => x.areaName == newArea.Name);
    }

    /// <summary>
    /// Finds the same area in map by id, then by name; returns null for a null input or when
    /// nothing matches.
    /// </summary>
    private Area GetNewAreaFromOldMapArea(Area area, AreaMap map)
    {
        if(area == null)
            return null;

        if(map.Areas.ContainsKey(area.Id))
            return map.Areas[area.Id];

        return map.Areas.Values.FirstOrDefault(x => x.Name == area.Name);
    }

    private void UpdateAreaStateToNewMapVersion(AreaState state, AreaMap map)
    {
    }

    /// <summary>
    /// Walks the map breadth-first from the starting area, lighting each reachable node and
    /// enabling travel where the state allows it, and pushes reputation into the nodes of areas the
    /// player has unlocked. Links are followed only out of travel-unlocked areas, and only when
    /// they need no unlock event or are already in that area's unlockedOutgoingLinks.
    /// </summary>
    private void InitializeAreaNodes()
    {
        // Every node is bound to this menu before any of them is toggled.
        foreach (var node in _areaNodes.Values)
            node.Initialize(this);

        // Serves both as the visited set and as the record of the links followed out of each area.
        var areaConnections = new Dictionary<string, List<string>>();

        Queue<string> areaQueue = new Queue<string>();
        areaQueue.Enqueue(_gameState.areaMap.StartingAreaId);
        // The starting area is lit even while its own travel is still locked.
        _areaNodes[_gameState.areaMap.StartingAreaId].ToggleUnlocked(true);

        while (areaQueue.Count > 0)
        {
            var areaId = areaQueue.Dequeue();
            var areaState = _gameState.hubState.areaStates[areaId];
            var areaData = _areaMap.Areas[areaId];

            // An area can be enqueued by more than one neighbour; it is processed only the first
            // time it is dequeued.
            if (areaConnections.ContainsKey(areaId))
                continue;

            areaConnections.Add(areaId, new List<string>());

            // tell the current area unlock its control & reputation tracker
            if (_gameState.progressionState.unlockedAreas.Contains(areaId)) 
            {
                // update the area menu node to have the area's reputation state
                var areaNodeToUpdate = _areaNodes[areaId];
                var areaReputationLevel = areaState.reputationLevel;
                var currentReputation = areaState.reputation;
                // Thresholds of the current and next level; at level 4 and above the next
                // threshold equals the current one. Example: at level 1 the node gets level 1's
                // threshold as current and level 2's as next.
                var currentReputationThreshold = _gameState.areaMap.Areas[areaId].ReputationLevelData[areaReputationLevel].reputationThreshold;
                var nextReputationThreshold = (int) areaReputationLevel < 4
                    ? _gameState.areaMap.Areas[areaId].ReputationLevelData[areaReputationLevel + 1].reputationThreshold
                    : currentReputationThreshold;

                areaNodeToUpdate.UpdateReputation(areaReputationLevel, currentReputation, currentReputationThreshold, nextReputationThreshold);
            }

            // continue unlocking nodes through available connections
            if (areaState.travelUnlocked)
            {
                var areaNode = _areaNodes[areaId];
                areaNode.ToggleTravel(true);

                foreach(var nextAreaId in areaNode.outgoingLinks.Keys)
                {
                    // we don't want to query areas we've already queried
                    if (areaConnections.ContainsKey(nextAreaId) && areaConnections[nextAreaId].Contains(areaId)) 
                        continue;

                    // A neighbour that was already processed and followed a link back to this area
                    // is skipped; otherwise the link is taken when it has no unlock event or is
                    // already unlocked, and the target is lit and queued.
                    if(string.IsNullOrEmpty(areaData.OutgoingAreaLinks[nextAreaId].unlockGameEventId)
                        || areaState.unlockedOutgoingLinks.Contains(nextAreaId))
                    {
                        _areaNodes[nextAreaId].ToggleUnlocked(true);
                        areaQueue.Enqueue(nextAreaId);
                        areaConnections[areaId].Add(nextAreaId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the envId lookup; Dictionary.Add throws when two assets share an envId.
    /// </summary>
    private void InitializeEnvAssets()
    {
        _barEnvAssetSoDataDict = new Dictionary<string, BarEnvAsset>();

        foreach (var asset in _hubBarSo.barEnvAssets)
            _barEnvAssetSoDataDict.Add(asset.envId, asset);
    }

    /// <summary>
    /// Points the hub labels at the current area, applies that area's light and background and
    /// foreground prefabs, then lets the area's first event override the light. Indexing by area id
    /// throws when no asset has that id.
    /// </summary>
    private void InitializeCurrentAreaEnvAssets()
    {
        Singleton<LocUtility>.Instance.UpdateLocKey(_hubCurrentAreaNameLs, DescriptionParser.GetNameLocKeyFromArea(_gameState.hubState.currentArea.Name));
        Singleton<LocUtility>.Instance.UpdateLocKey(_hubCurrentAreaSubnameLs, DescriptionParser.GetSubnameLocKeyFromArea(_gameState.hubState.currentArea.Name));

        BarEnvAsset barEnvAsset = _barEnvAssetSoDataDict[_gameState.hubState.currentArea.Id];

        _globalLight.intensity = barEnvAsset.globalLightIntensity;
        _globalLight.color = barEnvAsset.globalLightColor;

        #region Destroy environments

        var childCount = _envBackground.childCount;

        for (int i = 0; i < childCount; i++)
        {
            Destroy(_envBackground.GetChild(0).gameObject);
        }

        childCount = _envForeground.childCount;

        for (int i = 0; i < childCount; i++)
        {
            Destroy(_envForeground.GetChild(0).gameObject);
        }

        #endregion

        // New prefabs are parented under the environment roots and centred on them.
        var bg = Instantiate(barEnvAsset.backgroundPrefab, _envBackground);
        bg.transform.localPosition = Vector3.zero;

        var fg = Instantiate(barEnvAsset.foregroundPrefab, _envForeground);
        fg.transform.localPosition = Vector3.zero;

        // Without a current area event the asset's light values stand.
        if (_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].currentAreaEvents.NullOrEmpty()) return;


        // Only the first entry of the area's event dictionary is considered.
        var areaEvent = _gameDataDb.GetAreaEvent(_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].currentAreaEvents.First().Key);

        if (areaEvent.areaEditorialOverride == null) return;

        // A colour override applies whenever present; an intensity override only when above zero,
        // so 0 keeps the asset's intensity.
        if(areaEvent.areaEditorialOverride.areaLightColorOverride != null)
            _globalLight.color = areaEvent.areaEditorialOverride.areaLightColorOverride.GetColor();
        if (areaEvent.areaEditorialOverride.areaLightIntensityOverride > 0)
            _globalLight.intensity = areaEvent.areaEditorialOverride.areaLightIntensityOverride;
    }

    #region Init

    /// <summary>
    /// Wires the dependencies, prepares the map copy and the area states, builds the node visuals
    /// and the current environment, and places the ship on the current area's marker. It must run
    /// before Display and before any node callback reaches this menu.
    /// </summary>
    public void Initialize(GameState gameState, GameDataDatabase gameDataDb, GameDataSaveManager saveManager, TimeManager timeManager, MenuHeader header, ReputationDisplay reputationDisplay, AffixInterpreter affixInterpreter,
        PostProcessManager postProcessManager, ObjectivesManager objectivesManager, AudioManager audioManager, PatientsMenu patientsMenu, ShopMenu shopMenu, AreaEventManager areaEventManager,
        OutOfFocusMarksManager outOfFocusMarksManager, MenuMark menuMark, ProgressionTreeMenu progressionTreeMenu, MapMainMenu mapMainMenu)
    {
        // The camera manager and the importer are found in the scene; everything else is injected.
        _cameraMovementManager = FindObjectOfType<UICameraMovementManager>();

        _gameState = gameState;
        _gameDataDb = gameDataDb;

        _importer = FindObjectOfType<AreaMapImporter>();

        _areaNodes = _importer.areaNodes;
        _timeManager = timeManager;
        _reputationDisplay = reputationDisplay;
        _postProcessManager = postProcessManager;
        _objectivesManager = objectivesManager;
        _audioManager = audioManager;
        _patientsMenu = patientsMenu;
        _shopMenu = shopMenu;
        _areaEventManager = areaEventManager;
        _outOfFocusMarksManager = outOfFocusMarksManager;
        _menuMark = menuMark;
        _progressionTreeMenu = progressionTreeMenu;
        _mapMainMenu = mapMainMenu;

        _areaUniquePatientsTooltip.Initialize(gameDataDb, gameState, patientsMenu);

        #region Clone Map

        // The save is (re)initialized when it has no map, no starting area or no stored map hash;
        // otherwise the saved map is cloned. The managers above must be assigned first, since
        // InitializeGameState calls the shop and patients menus.
        if (_gameState.areaMap == null || string.IsNullOrEmpty(_gameState.areaMap.StartingAreaId) || string.IsNullOrEmpty(_gameState.hubState.areaMapHash))
            InitializeGameState(saveManager);
        else _areaMap = (AreaMap)_gameState.areaMap.Clone();

        // if we initialize the game state, this will make sure that
        //   the areaMap is correct between two game plays otherwise
        _gameState.hubState.currentArea = _areaMap.Areas[_gameState.hubState.currentArea.Id];

        // A missing list is created, and the current area is recorded as unlocked when it is not
        // yet listed.
        if (_gameState.progressionState.unlockedAreas == null)
            _gameState.progressionState.unlockedAreas = new List<string>();

        if (!_gameState.progressionState.unlockedAreas.Contains(_gameState.hubState.currentArea.Id))
        {
            _gameState.progressionState.unlockedAreas.Add(_gameState.hubState.currentArea.Id);
            _gameState.SaveProgressionData(false);
        }

        #endregion

        // No lock is held yet, so node clicks are accepted until Display takes one.
        _lockId = -1;
        InitializeAreaNodes();

        _shipIconRT = _shipIcon.GetComponent<RectTransform>();

        _menuHeader = header;

        InitializeEnvAssets();
        InitializeCurrentAreaEnvAssets();

        _areaEventFeedbackObjects = new Dictionary<string, GameObject>();
        _oofMarks = new List<OutOfFocusMark>();

        // Shows the map menu mark while an objective in progress asks to reach an area.
        if(_gameState.progressionState.objectivesInProgress.Find(x => x.data.completionConditionType == ObjectiveData.CompletionConditionType.reachAreaX) != null)
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.MAP, true);

        // The ship starts on the current area's marker; Display may move it to the saved position.
        var curNode = _areaNodes[_gameState.hubState.currentArea.Id];
        _shipIconRT.anchoredPosition = curNode.correspondingMarker.anchoredPosition;
    }

    #endregion

    #region Display

    /// <summary>
    /// Shows the map with input hard-locked, selects and marks the current area, fills the panel
    /// and the objective and event markers, chooses the zoom, and starts the unlock check that
    /// releases the lock when it is done.
    /// </summary>
    public void Display()
    {
        _menuObject.SetActive(true);
        _hudGameobject.SetActive(true);

        // The max tier toggle appears only once the neural activity enhancer level is above zero.
        _maxPatientTierToggle.gameObject.SetActive(_gameState.progressionState.neuralActivityEnhancerLevel > 0);
        _maxPatientTierToggle.isOn = _gameState.hubState.allPatientsAreMaxTier;

        // Also syncs the events toggle from the saved flag.
        UpdateAreaEventDislpay();

        // Sub menu toggles, header and camera stay locked until CheckAreaStatesAndUnlocks
        // finishes.
        _mapMainMenu.ToggleSubMenuToggles(false);
        _menuHeader.SetHeaderLock(true);
        _cameraMovementManager.LockControl();
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _menuCg.interactable = false;

        UpdateMaintenanceState();

        var currentNodeId = _gameState.hubState.currentArea.Id;
        var curNode = _areaNodes[currentNodeId];

        // A saved ship position is used only when both coordinates are non-zero; otherwise the
        // ship sits on the current area's marker.
        if (_gameState.hubState.mapShipPositionX != 0 && _gameState.hubState.mapShipPositionY != 0)
            _shipIconRT.anchoredPosition = new Vector2(_gameState.hubState.mapShipPositionX, _gameState.hubState.mapShipPositionY);
        else _shipIconRT.anchoredPosition = curNode.correspondingMarker.anchoredPosition;
        
        // Clears a selection left from the previous visit before the current area is selected.
        DeselectSelectedArea();

        // Set directly rather than through OnNodeClick, which returns at once while the lock just
        // taken is held.
        _selectedArea = _areaMap.Areas[currentNodeId];

        curNode.Select();
        curNode.ToggleIsCurrent(true);

        _areaUniquePatientsTooltip.UpdateArea(currentNodeId);

        _availableFuelCount.text = $"Available gallons: {_gameState.characterState.fuelCount:N0}";
        _loadedFuelCount.text = $"Loaded gallons:{_gameState.characterState.loadedFuelCount:N0}";

        _cameraMovementManager.SetCameraPositionBoundaries(_cameraXBoundaries, _cameraYBoundaries);

        _objectivesManager.ReparentHubDisplay(_hudGameobject.transform);

        DisplaySelectedAreaPanel(currentNodeId);

        // Must run before UpdateAreaEventAreas, which skips event marks on areas found in
        // _mainObjectiveAreas.
        UpdateObjectiveAreas();
        UpdateAreaEventAreas();

        _postProcessManager.FadeFromTo("", "Area map", 0f, Ease.Linear, false);

        // The two checks are exclusive, so when both areas are unlocked the first one wins and the
        // zoom becomes 8.
        _wantedCameraOrthoSize = _defaultCameraOrthoSize;
        if (_gameState.progressionState.unlockedAreas.Contains("1aa33818-a7c9-4290-9d11-9a61028ecf92"))
        {
            _wantedCameraOrthoSize = 8f;
        }
        else if (_gameState.progressionState.unlockedAreas.Contains("db8e8612-fd58-4e89-889c-21c378f0b01e"))
        {
            _wantedCameraOrthoSize = 5.5f;
        }

        // Run through the CoroutineManager singleton rather than this component's StartCoroutine.
        Singleton<CoroutineManager>.Instance.CallCoroutine(DisplayVisualFeedback());
    }

    #endregion
    #region VisualFeedback
    /// <summary>
    /// Starts the unlock check as its own coroutine and ends at once.
    /// </summary>
    private IEnumerator DisplayVisualFeedback()
    {
        Singleton<CoroutineManager>.Instance.CallCoroutine(CheckAreaStatesAndUnlocks());
        yield break;
    }
    #endregion
    #region Hide

    /// <summary>
    /// Hides the map, resets the camera and the objective display parent, switches post processing
    /// back to the hub profile and releases every out-of-focus mark this menu placed.
    /// </summary>
    public void Hide()
    {
        _menuObject.SetActive(false);
        _hudGameobject.SetActive(false);

        _cameraMovementManager.LockControl();
        _cameraMovementManager.ResetCamera();
        _objectivesManager.ResetHubDisplayParent();
        _postProcessManager.FadeFromTo("", "Hub", 0f, Ease.Linear, false);

        foreach (var mark in _oofMarks)
        {
            _outOfFocusMarksManager.ReleaseMark(mark);
        }

        _oofMarks.Clear();
    }

    #endregion

    #region OOF

    /// <summary>
    /// Rebuilds the set of objective areas and, for each unlocked area, toggles its objective
    /// marker and adds an out-of-focus mark when it is an objective area. Areas named by objectives
    /// but not yet unlocked get nothing.
    /// </summary>
    public void UpdateObjectiveAreas()
    {
        _mainObjectiveAreas = new List<string>();

        foreach (var objective in _gameState.progressionState.objectivesInProgress)
        {
            foreach (var area in objective.data.associatedAreas)
            {
                if (_mainObjectiveAreas.Contains(area))
                {
                    continue;
                }

                _mainObjectiveAreas.Add(area);
            }
        }

        // Only unlocked areas are marked, and each must have a node in _areaNodes.
        foreach (var areaKey in _gameState.progressionState.unlockedAreas)
        {
            var node = _areaNodes[areaKey];
            var isObjective = _mainObjectiveAreas.Contains(areaKey);
            node.ToggleObjectiveMarker(isObjective);

            if (isObjective)
            {
                var oof = _outOfFocusMarksManager.DisplayOutOfFocusMark(node.transform, _iconsSo.GetOutOfFocusMarkIcon("Area map objective"), _uiGraphicsSo.titleWhite, Color.black,
                    _uiGraphicsSo.objectiveGold, _uiGraphicsSo.objectiveGold, _uiGraphicsSo.oofMarkGlowTeamNeutral);
                _oofMarks.Add(oof);
            }
        }
    }

    /// <summary>
    /// For each unlocked area, replaces its event feedback object and toggles its event marker
    /// according to its first current event; areas without events lose both. It reads
    /// _mainObjectiveAreas, so UpdateObjectiveAreas must have run first.
    /// </summary>
    public void UpdateAreaEventAreas()
    {
        foreach (var areaKey in _gameState.progressionState.unlockedAreas)
        {
            var areaState = _gameState.hubState.areaStates[areaKey];
            var node = _areaNodes[areaKey];

            // destroy any pre-existing event objects
            if (_areaEventFeedbackObjects.ContainsKey(areaKey))
            {
                Destroy(_areaEventFeedbackObjects[areaKey]);
                _areaEventFeedbackObjects.Remove(areaKey);
            }

            if (areaState.currentAreaEvents.NullOrEmpty())
            {
                node.ToggleEventMarker(false);
                continue;
            }

            var areaEvent = _gameDataDb.GetAreaEvent(areaState.currentAreaEvents.First().Key);
            // The feedback prefab is picked by the event's map feedback type; with no match the
            // node shows only its event marker.
            var feedbackPrefab = _areaEventFeedback.Find(x => x.type == areaEvent.mapVisualFeedbackType);

            if (feedbackPrefab != null)
            {
                var feedbackObject = Instantiate(feedbackPrefab.prefab, node.transform);
                _areaEventFeedbackObjects.Add(areaKey, feedbackObject);
                feedbackObject.transform.localPosition = Vector3.zero;
            }

            node.ToggleEventMarker(true);

            // Objective areas already carry an objective mark, so they get no second mark for the
            // event.
            if (_mainObjectiveAreas.Contains(areaKey)) continue;

            var oof = _outOfFocusMarksManager.DisplayOutOfFocusMark(node.transform, _iconsSo.GetOutOfFocusMarkIcon("Area map event"), _uiGraphicsSo.chargedInstant, Color.black,
                _uiGraphicsSo.chargedInstant, _uiGraphicsSo.chargedInstant, _uiGraphicsSo.normalOofMarkGlow);
            _oofMarks.Add(oof);
        }
    }

    #endregion

    #region Unlocking

    /// <summary>
    /// Reveals the areas made reachable since the map was last shown, then saves and releases the
    /// input lock taken in Display. For each unlocked, travel-enabled area, event-gated links whose
    /// event is now completed join unlockedOutgoingLinks and newUnlocks, and each pending unlock
    /// whose target is not yet in unlockedAreas is animated one after another.
    /// </summary>
    private IEnumerator CheckAreaStatesAndUnlocks()
    {
        var cameraHasMoved = false;
        // so that the player doesn't get overwhelmed with the new things
        _cameraMovementManager.AdjustZoomLevel(_wantedCameraOrthoSize, _cameraZoomInDuration);

        // New areas are collected here and appended to unlockedAreas only after the loop, because
        // adding to that list while enumerating it would throw.
        List<string> cachedUnlockedAreas = new List<string>();

        var curNode = _areaNodes[_gameState.hubState.currentArea.Id];

        foreach (var areaId in _gameState.progressionState.unlockedAreas)
        {
            var areaState = _gameState.hubState.areaStates[areaId];
            
            // Refreshes the unique patient count shown on every unlocked node.
            _areaNodes[areaId].SetUniquePatientCount(areaState.currentUniquePatients?.Count ?? 0);

            if (areaState.travelUnlocked)
            {
                var area = _areaMap.Areas[areaId];

                // unlock the travel from the new unlock outgoing links
                foreach (var key in area.OutgoingAreaLinks.Keys)
                {
                    var link = area.OutgoingAreaLinks[key];

                    // A link is promoted only if it has an unlock event, is not unlocked yet, and
                    // that event is completed.
                    if (!string.IsNullOrEmpty(link.unlockGameEventId)
                        && !areaState.unlockedOutgoingLinks.Contains(key)
                        && _gameState.progressionState.completedEventIds.Contains(link.unlockGameEventId))
                    {
                        areaState.unlockedOutgoingLinks.Add(key);
                        areaState.newUnlocks.Add(key);
                    }
                }

                // unlock the areas from the links
                foreach (var linkedAreaKey in areaState.newUnlocks)
                {
                    // Targets that are already unlocked, for example reached earlier through
                    // another area, are not revealed again.
                    if (_gameState.progressionState.unlockedAreas.Contains(linkedAreaKey))
                        continue;

                    cachedUnlockedAreas.Add(linkedAreaKey);

                    // stuff just needs to be unlocked visually
                    var linkedNode = _areaNodes[linkedAreaKey];

                    var linkedArea = _areaMap.Areas[linkedAreaKey];
                    var linkedAreaState = _gameState.hubState.areaStates[linkedAreaKey];

                    linkedNode.SetUniquePatientCount(linkedAreaState.currentUniquePatients?.Count ?? 0);

                    // The reverse link is opened as well when the map has one, so travel works
                    // both ways.
                    if (linkedArea.OutgoingAreaLinks.ContainsKey(areaId) && !linkedAreaState.unlockedOutgoingLinks.Contains(areaId))
                    {
                        linkedAreaState.unlockedOutgoingLinks.Add(areaId);
                    }

                    // The first reveal snaps the camera to the ship's area so that every move
                    // starts from there.
                    if (!cameraHasMoved)
                    {
                        _cameraMovementManager.MoveToTargetPosition(curNode.rt.position, 0.0f, true, null, Ease.InOutExpo);
                        cameraHasMoved = true;
                    }

                    _cameraMovementManager.MoveToTargetPosition(linkedNode.rt.position, _areaUnlockCameraMovementDuration, true, null, _areaUnlockCameraMovementEaseType);
                    linkedNode.SetLightIntensity(0f);
                    linkedNode.ToggleUnlocked(true);
                    linkedNode.ToggleUnlit(false);

                    float lightIntensity = 0;
                    // The node's light rises from 0 to 1 over the move and stay time of this
                    // reveal.
                    DOTween.To(()=> lightIntensity, x=> lightIntensity = x, 1f, _areaUnlockCameraMovementDuration + _areaUnlockCameraStayDuration).OnUpdate(()=> linkedNode.SetLightIntensity(lightIntensity));

                    _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Generic unlock");
                    DOTweenModuleUI.DOFade(_tooltipCg, 1, _areaUnlockCameraMovementDuration);
                    _tooltipText.text = "You can now travel to " + linkedArea.Name;

                    // Example with the defaults, 0.3 s move and 2.0 s stay: each revealed area
                    // takes 0.3 + 2.0 s here, plus 0.3 s after the tooltip fade, 2.6 s in all.
                    yield return new WaitForSeconds(_areaUnlockCameraMovementDuration);
                    yield return new WaitForSeconds(_areaUnlockCameraStayDuration);

                    var areaReputationLevel = linkedAreaState.reputationLevel;
                    var currentReputation = linkedAreaState.reputation;
                    var currentReputationThreshold = _gameState.areaMap.Areas[linkedAreaKey].ReputationLevelData[areaReputationLevel].reputationThreshold;

                    var nextReputationThreshold = (int)areaReputationLevel < 4
                    ? _gameState.areaMap.Areas[linkedAreaKey].ReputationLevelData[areaReputationLevel + 1].reputationThreshold
                    : currentReputationThreshold;

                    linkedNode.UpdateReputation(areaReputationLevel, currentReputation, currentReputationThreshold, nextReputationThreshold);
                    linkedNode.ToggleUnlit(true);

                    DOTweenModuleUI.DOFade(_tooltipCg, 0, _areaUnlockCameraMovementDuration);

                    yield return new WaitForSeconds(_areaUnlockCameraMovementDuration);
                }

                // Pending unlocks are consumed once shown so that they do not replay on the next
                // Display.
                areaState.newUnlocks.Clear();
            }
        }

        // nothing new to do
        if (cachedUnlockedAreas.Count == 0)
        {
            // With nothing revealed, the camera jumps to the ship and waits out the zoom plus the
            // extra delay, 0.5 + 0.3 s by default.
            _cameraMovementManager.SetPosition(_shipIconRT.position);
            yield return new WaitForSeconds(_cameraZoomInDuration);

            yield return new WaitForSeconds(_delayAfterCameraZoomIn);
        }
        else UpdateObjectiveAreas();

        foreach (var key in cachedUnlockedAreas)
            _gameState.progressionState.unlockedAreas.Add(key);

        // Both saves follow the unlock changes: hub data holds the link lists and progression data
        // holds unlockedAreas.
        _gameState.SaveHubData(true);
        _gameState.SaveProgressionData(true);

        _cameraMovementManager.RecoverFreeControl();
        _menuHeader.SetHeaderLock(false);
        _menuCg.interactable = true;

        // Releases only a lock actually held, then records that none is held so that node clicks
        // work again.
        if (_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }

        _mapMainMenu.ToggleSubMenuToggles(true);
    }

    /// <summary>
    /// Opens travel out of areaId: its state becomes travelUnlocked, and every outgoing link
    /// without an unlock event is added to unlockedOutgoingLinks. Normally each newly opened target
    /// is queued in newUnlocks for the reveal in CheckAreaStatesAndUnlocks; with debugUnlockAll it
    /// goes straight into unlockedAreas with no animation or message.
    /// </summary>
    public void UnlockAreaTravel(string areaId, bool debugUnlockAll)
    {
        AreaState areaState = _gameState.hubState.areaStates[areaId];
        Area area = _areaMap.Areas[areaId];
        AreaMenuNode node = _areaNodes[areaId];

        // While travel is enabled, a text-only time event announces the unlock before the next new
        // day popup.
        if (_gameState.hubState.travelEnabled && !debugUnlockAll)
        {
            var text = Singleton<LocUtility>.Instance.GetLocStringText("customTimeEventTriggerDisplay_TravelFurtherFrom").Replace("{area}", area.Name);

            _timeManager.AddTimeEvent(areaId, TimeEvent.eEventTime.beforeNewDayPopup, 0, false, text,
                eventActions: new List<EventAction> { new(TimeManager.eEventType.textOnly) });
        }

        _gameState.hubState.areaStates[areaId].travelUnlocked = true;
        node.ToggleTravel(true);

        foreach (var key in node.outgoingLinks.Keys)
        {
            // Event-gated links stay closed here; CheckAreaStatesAndUnlocks opens them once their
            // event is completed.
            if(!string.IsNullOrEmpty(area.OutgoingAreaLinks[key].unlockGameEventId))
            continue;

            if (!areaState.unlockedOutgoingLinks.Contains(key))
            {
                areaState.unlockedOutgoingLinks.Add(key);

                if (!debugUnlockAll)
                {
                    areaState.newUnlocks.Add(key);
                }
                else if (!_gameState.progressionState.unlockedAreas.Contains(key))
                {
                    _gameState.progressionState.unlockedAreas.Add(key);
                }

                // Flags the area when it holds unique patients; DisplaySelectedAreaPanel clears
                // the flag when the area is viewed.
                if (areaState.availableUniquePatients.Count > 0 || areaState.currentUniquePatients.Count > 0)
                {
                    areaState.haveUniquePatientsChanged = true;
                }
            }
        }

        _gameState.SaveHubData(false);
        _gameState.SaveProgressionData(false);
    }

    /// <summary>
    /// Unlocks travel from the current area once the given reputation reaches the area's required
    /// level and every required event is completed; a null event list means none are required. Does
    /// nothing when travel there is already unlocked.
    /// </summary>
    public void CheckUnlockAreaTravel(ReputationLevel reputationLevel)
    {
        if (_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].travelUnlocked) return;
        // Compares enum values, so any level at or above the requirement passes.
        if (reputationLevel < _gameState.hubState.currentArea.TravelUnlockReputationLevel) return;

        if (_gameState.hubState.currentArea.TravelUnlockRequiredEvents != null)
        {
            foreach (string eventId in _gameState.hubState.currentArea.TravelUnlockRequiredEvents)
            {
                if (!_gameState.progressionState.completedEventIds.Contains(eventId))
                    return;
            }
        }

        UnlockAreaTravel(_gameState.hubState.currentArea.Id, false);
    }

    #endregion

    #region Node interactions

    /// <summary>
    /// Pointer events are forwarded to the node with that id; an unknown id throws.
    /// </summary>
    public void OnNodePointerEnter(string id)
    {
        _areaNodes[id].OnNodePointerEnter();
    }

    public void OnNodePointerExit(string id)
    {
        _areaNodes[id].OnNodePointerExit();
    }

    /// <summary>
    /// Selects the clicked area and shows its panel. Ignored while an input lock is held or when
    /// the area is already selected; silent skips the click sound for calls made from code.
    /// </summary>
    public void OnNodeClick(string id, bool silent = false)
    {
        if (_lockId != -1) return;
        if (_selectedArea != null && _selectedArea.Id == id) return;

        if(!silent)
            _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");

        DeselectSelectedArea();

        _selectedArea = _areaMap.Areas[id];
        _areaNodes[id].Select();

        _areaUniquePatientsTooltip.UpdateArea(id);
        DisplaySelectedAreaPanel(id);
    }

    /// <summary>
    /// Clears the selection, hides the panel and removes path highlights; ignored while locked or
    /// when the map is not shown.
    /// </summary>
    public void OnBackgroundClick()
    {
        if (_lockId != -1) return;
        if (!_menuObject.activeInHierarchy) return;

        DeselectSelectedArea();
        _currentAreaPanel.SetActive(false);
        ClearAllLinkHighlights();
    }

    private void DeselectSelectedArea()
    {
        if (_selectedArea == null) return;

        _areaNodes[_selectedArea.Id].Deselect();
        _selectedArea = null;
    }

    /// <summary>
    /// Eases the camera to the ship over 0.5 s, with the same guards as background clicks.
    /// </summary>
    public void CenterCamera()
    {
        if (_lockId != -1) return;
        if (!_menuObject.activeInHierarchy) return;

        _cameraMovementManager.MoveToTargetPosition(_shipIconRT.position, 0.5f, false,null, Ease.InOutExpo);
    }

    #endregion

    #region Current area panel

    /// <summary>
    /// Fills the panel for area id: names, tier range, first current event, reputation progress and
    /// the travel button. When travel is possible it computes and caches the shortest path and its
    /// duration for TravelToSelectedArea, and highlights each link along that path.
    /// </summary>
    private void DisplaySelectedAreaPanel(string id)
    {
        _currentAreaPanel.SetActive(true);

        var selectedArea = _areaMap.Areas[id];
        var areaState = _gameState.hubState.areaStates[id];
        var reputationLevelData = selectedArea.GetReputationLevelData(areaState.reputationLevel);

        Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaNameLs, DescriptionParser.GetNameLocKeyFromArea(selectedArea.Name));
        Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaSubNameLs, DescriptionParser.GetSubnameLocKeyFromArea(selectedArea.Name));

        var tierLocKey = Singleton<LocUtility>.Instance.GetLocStringText("label_tier");
        var tierLabel = "";

        // A range is shown when the level spans several tiers and max tier mode is off; otherwise
        // a single tier, T3 in max tier mode.
        if (reputationLevelData.minTier != reputationLevelData.maxTier
            && !_gameState.hubState.allPatientsAreMaxTier)
        {
            tierLabel = tierLocKey + " " + DescriptionParser.GetTierVarLabel(reputationLevelData.minTier) + " - "
                + tierLocKey + " " + DescriptionParser.GetTierVarLabel(reputationLevelData.maxTier);
        }
        else
        {
            tierLabel = tierLocKey + " " + DescriptionParser.GetTierVarLabel(_gameState.hubState.allPatientsAreMaxTier ? Tier.T3 : reputationLevelData.minTier);
        }

        Singleton<LocUtility>.Instance.UpdateLocVar(_currentAreaDifficultyLs, "tierRange", tierLabel);

        if (areaState.currentAreaEvents.NullOrEmpty()) //no events
        {
            _currentAreaEvents.SetActive(false);
            _noAreaEvents.SetActive(true);
        }
        else //has events
        {
            _currentAreaEvents.SetActive(true);
            _noAreaEvents.SetActive(false);

            var firstEvent = areaState.currentAreaEvents.First();
            var areaEvent = _gameDataDb.GetAreaEvent(firstEvent.Key);
            // Shows only the first event's name, followed by its remaining days in light blue.
            _currentAreaCurrentEventTitle.text = Singleton<LocUtility>.Instance.GetLocStringText(areaEvent.name) + " - " + _uiGraphicsSo.ColoredText(Singleton<LocUtility>.Instance.GetLocStringText("label_daysLeft").Replace("{days}", firstEvent.Value.remainingDays.ToString()), _uiGraphicsSo.lightBlue);
            _currentAreaCurrentEventDesc.text = Singleton<LocUtility>.Instance.GetLocStringText(areaEvent.desc);
        }

        // Reputation levels are cast to Quality to pick each level's colour.
        var qualityColor = _uiGraphicsSo.GetQualityColor((Quality)areaState.reputationLevel);
        var nextReputationLevel = areaState.reputationLevel < ReputationLevel.renowned ? areaState.reputationLevel + 1 : ReputationLevel.renowned;

        var currentReputationThreshold = selectedArea.GetReputationLevelData(areaState.reputationLevel).reputationThreshold;
        var nextReputationThreshold = areaState.reputationLevel < ReputationLevel.renowned ? selectedArea.GetReputationLevelData(nextReputationLevel).reputationThreshold : 500;

        Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaCurrentReputationTresholdLs, DescriptionParser.GetReputationLocKey(areaState.reputationLevel));
        _currentAreaCurrentReputationTreshold.color = qualityColor;
        // Progress is measured inside the current level. Example: reputation 130 with thresholds
        // 100 and 200 reads "30/100" and fills the gauge to 0.3; at renowned it reads "-" with a
        // full gauge.
        _currentAreaCurrentReputation.text =
            areaState.reputationLevel == ReputationLevel.renowned
            ? "-"
            : (areaState.reputation - currentReputationThreshold) + "/" + (nextReputationThreshold - currentReputationThreshold);
        _currentAreaCurrentReputation.color = qualityColor;
        _currentAreaReputationGaugeFrame.color = qualityColor;
        _currentAreaReputationGauge.color = qualityColor;
        _currentAreaReputationGauge.fillAmount =
            areaState.reputationLevel == ReputationLevel.renowned
            ? 1
            : (float)(areaState.reputation - currentReputationThreshold) / (nextReputationThreshold - currentReputationThreshold);

        if (areaState.reputationLevel < ReputationLevel.renowned)
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaNextReputationTresholdLs, DescriptionParser.GetReputationLocKey(nextReputationLevel));
            _currentAreaNextReputationTreshold.color = _uiGraphicsSo.GetQualityColor((Quality)nextReputationLevel);
        }
        else
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaNextReputationTresholdLs, "label_dash");
            _currentAreaNextReputationTreshold.color = _uiGraphicsSo.GetQualityColor(Quality.LEGENDARY);
        }

        // Disabled by default; only the travel branch below enables it.
        _travelButton.interactable = false;

        ClearAllLinkHighlights();

        if (_gameState.hubState.currentArea.Id == id)
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_travelButtonTextLs, "areaMap_button_youAreHere");
        }
        else if (!_gameState.hubState.travelEnabled)
        {
            Singleton<LocUtility>.Instance.UpdateLocKey(_travelButtonTextLs, "areaMap_button_cannotTravel");
        }
        else
        {
            // Example: going from A to C through B caches [A, B, C] and highlights the links A to
            // B and B to C.
            _cachedTravelShortestPath = CalculateShortestPathFromTo(_gameState.hubState.currentArea.Id, id);
            _cachedTravelDuration = CalculateTravelDuration(_cachedTravelShortestPath);

            // The text turns green when fuel is loaded and the path passes through at least one
            // intermediate area, meaning more than two entries; the button stays usable either
            // way.
            var hasEnoughFuel = _gameState.characterState.loadedFuelCount > 0
                && _cachedTravelShortestPath.Count > 2;

            _travelButton.interactable = true;

            Singleton<LocUtility>.Instance.UpdateLocKey(_travelButtonTextLs, "areaMap_button_travel");
            Singleton<LocUtility>.Instance.UpdateLocVar(_travelButtonTextLs, "days", _cachedTravelDuration.ToString());
            _travelButtonTextTm.color = hasEnoughFuel ?
                _uiGraphicsSo.positiveGreen : _uiGraphicsSo.lightBlue;

            // highlight all links in the shortest path
            for (int i = 0; i < _cachedTravelShortestPath.Count; i++)
            {
                if (i == _cachedTravelShortestPath.Count - 1) break;

                var areaLink = _areaNodes[_cachedTravelShortestPath[i]].outgoingLinks[_cachedTravelShortestPath[i + 1]];

                _highlightedLinks.Add(areaLink);

                areaLink.SetGradient(_highlightedTravelLinkColor);
            }
        }

        // Viewing the area consumes the unique patients changed flag.
        if (areaState.haveUniquePatientsChanged)
        {
            areaState.haveUniquePatientsChanged = false;
        }
    }

    /// <summary>
    /// Restores the available gradient on every highlighted link and empties the list; the first
    /// call only creates the list.
    /// </summary>
    private void ClearAllLinkHighlights()
    {
        if (_highlightedLinks == null)
        {
            _highlightedLinks = new List<AreaMenuLink>();
            return;
        }

        if (_highlightedLinks.Count > 0)
        {
            foreach (var link in _highlightedLinks)
            {
                link.SetGradient(_availableTravelLinkColor);
            }

            _highlightedLinks.Clear();
        }
    }

    #endregion

    #region Travelling

    /// <summary>
    /// Starts travel to the selected area: takes a hard input lock, makes the destination current,
    /// saves the ship's final path position, notifies "Reached area" and hands the path to
    /// TravelToSelectedAreaRoutine. It relies on _cachedTravelShortestPath from when the panel last
    /// showed this area, and stops early when locked, when nothing is selected or when the tutorial
    /// action lock applies.
    /// </summary>
    public void TravelToSelectedArea()
    {
        if (_lockId != -1) return;
        if (_selectedArea == null) return;

        if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Travel to area", _selectedArea.Id))) return;

        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        WLog.Log("Travelling from " + _gameState.hubState.currentArea.Name + " to " + _selectedArea.Name);

        // The departure node loses its current marker; the routine sets it on the destination.
        _areaNodes[_gameState.hubState.currentArea.Id].ToggleIsCurrent(false);

        foreach (var mark in _oofMarks)
        {
            _outOfFocusMarksManager.ReleaseMark(mark);
        }

        _oofMarks.Clear();

        #region Analytics: Traveled

        StringBuilder sb = new StringBuilder();
        sb.Append("\"area_id\":\"" + _selectedArea.Name+ "\",");
        // The reputation values come from the area being left, since currentArea is reassigned
        // only below, while area_id carries the destination's name.
        sb.Append($"\"reputation_level\":{(int)_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel},");
        sb.Append($"\"reputation\":{_gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputation}");

        Singleton<AnalyticsManager>.Instance.SendEvent("move_to_area", sb.ToString());

        #endregion

        _menuHeader.SetHeaderLock(true);
        // From here on currentArea is the destination, so the hub labels and the routine read it.
        _gameState.hubState.currentArea = _selectedArea;

        // The last point of the path polyline is saved at once as the ship's position.
        var pathPositions = GetTravelPositionsThroughCachedPath();
        var position = pathPositions[pathPositions.Count - 1];
        _gameState.hubState.mapShipPositionX = position.x;
        _gameState.hubState.mapShipPositionY = position.y;

        Notify("Reached area", _selectedArea.Id);
        Singleton<LocUtility>.Instance.UpdateLocKey(_hubCurrentAreaNameLs, DescriptionParser.GetNameLocKeyFromArea(_gameState.hubState.currentArea.Name));
        Singleton<LocUtility>.Instance.UpdateLocKey(_hubCurrentAreaSubnameLs, DescriptionParser.GetSubnameLocKeyFromArea(_gameState.hubState.currentArea.Name));

        DeselectSelectedArea();
        _currentAreaPanel.SetActive(false);

        ClearAllLinkHighlights();

        StartCoroutine(TravelToSelectedAreaRoutine(pathPositions));
    }

    /// <summary>
    /// Plays the trip: the ship dips, the music is stopped, the ship follows the path while the
    /// screen fades out, then the new environment loads behind the fader and the arrival banner
    /// plays. Afterwards it applies maintenance, sends analytics, closes the menu, passes the
    /// trip's days and refreshes the event and patient displays, holding an input lock for most of
    /// the way.
    /// </summary>
    private IEnumerator TravelToSelectedAreaRoutine(List<Vector3> positions)
    {
        // The banner's canvas group blocks clicks for the whole sequence and is reopened at the
        // end.
        _areaAnnouncementCG.blocksRaycasts = true;

        _areaNodes[_gameState.hubState.currentArea.Id].ToggleIsCurrent(true);

        #region Cam + ship movement/feedback

        _cameraMovementManager.MoveToTargetPosition(_shipIconRT.position, _travellingShipSinkDuration * 0.5f, true, null, Ease.InOutExpo);
        float targetPosY = _shipIconRT.anchoredPosition.y - _travellingShipSinkDistance;
        // With two yoyo loops each leg takes half the sink duration, so the ship dips and comes
        // back up within the full sink duration.
        _shipIconRT.DOAnchorPosY(targetPosY, _travellingShipSinkDuration * 0.5f).SetLoops(2, LoopType.Yoyo).SetEase(_travellingShipSinkEase);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Map travel");

        // ANNOUNCEMENT: We're starting train feedback

        CallbackNotify(AudioVisualEventOrchestrator.STOP_MUSIC, _travellingShipSinkDuration + _travellingShipMovementDuration * 0.5f, null);

        // The music stop request sent just above covers the sink plus half the movement duration;
        // this wait lets the dip finish before the ship moves.
        yield return new WaitForSeconds(_travellingShipSinkDuration);

        Singleton<CoroutineManager>.Instance.CallCoroutine(MoveShipIcon(positions));

        // Route length over speed, clamped between 1 s and the cap. Example: 600 units at 150 per
        // second gives 4 s; 3000 units gives 20 s, clamped to 10.
        var totalTravellingDurationTime = Mathf.Clamp(GetTotalTravellingLength(positions) / _travellingShipMovementSpeed, 1, _maxShipTravelDuration);
        // The fader reaches full at 95% of the trip, so the screen is dark before the environment
        // is swapped.
        DOTweenModuleUI.DOFade(_overlayFader, 1, totalTravellingDurationTime * 0.95f);

        yield return new WaitForSeconds(totalTravellingDurationTime);

        #endregion

        // Runs under the fader: the reputation display and the environment follow the new current
        // area.
        _reputationDisplay.UpdateReputation();
        InitializeCurrentAreaEnvAssets();

        // ANNOUNCEMENT: We're finishing travelling, displaying location

        _areaAnnouncementIcon.sprite = _iconsSo.GetAreaIcon(_gameState.hubState.currentArea.Id);
        Singleton<LocUtility>.Instance.UpdateLocKey(_areaAnnouncementNameLs, DescriptionParser.GetNameLocKeyFromArea(_gameState.hubState.currentArea.Name));
        Singleton<LocUtility>.Instance.UpdateLocKey(_areaAnnouncementSubnameLs, DescriptionParser.GetSubnameLocKeyFromArea(_gameState.hubState.currentArea.Name));

        DOTweenModuleUI.DOFade(_areaAnnouncementCG, 1, _areaAnnouncementFadeInDuration);

        yield return new WaitForSeconds(_areaAnnouncementStayDuration);

        // Sent after the banner's stay time.
        Notify("Travel to area", _gameState.hubState.currentArea.Id);

        DOTweenModuleUI.DOFade(_areaAnnouncementCG, 0, _areaAnnouncementFadeOutDuration);

        #region Maintenance

        // A positive "Maintenance time" attribute turns travel off and schedules a ToggleTravel
        // time event after the trip days plus the maintenance days, with a text-only event
        // reporting the wait. Example: a 1 day trip with 3 maintenance days schedules it 4 days
        // out.
        var maintenanceAttr = _gameState.hubState.alterthoughtState.GetAttribute("Maintenance time");
        var maintenanceDays = maintenanceAttr != null ? (int)maintenanceAttr.CurrentValue : 0;

        if(maintenanceDays > 0 && !Singleton<DebugParameters>.Instance.IgnoreMaintenance)
        {
            _gameState.hubState.travelEnabled = false;
            var maxAreaMaintenanceLoc = Singleton<LocUtility>.Instance.GetLocStringText("customTimeEventTriggerDisplay_MaintenanceReady");
            _timeManager.AddTimeEvent("Maintenance", TimeEvent.eEventTime.beforeNewDayPopup, _cachedTravelDuration + maintenanceDays, false, maxAreaMaintenanceLoc,
            eventActions: new List<EventAction>{new(TimeManager.eEventType.ToggleTravel, null, 1)});

            var areaMaintenanceLoc = Singleton<LocUtility>.Instance.GetLocStringText("customTimeEventTriggerDisplay_MaintenanceNotReady").Replace("{maintenanceTime}", maintenanceDays.ToString());
            _timeManager.AddTimeEvent("Maintenance", TimeEvent.eEventTime.beforeNewDayPopup, 0, false,
                areaMaintenanceLoc, eventActions:new List<EventAction>{new(TimeManager.eEventType.textOnly)});
        }

        #endregion

        #region Analytics: Travel

        // Sent only when the area's id is not among the completed event ids and is not the one
        // excluded id.
        if (!_gameState.progressionState.completedEventIds.Contains(_gameState.hubState.currentArea.Id) && _gameState.hubState.currentArea.Id != "e66d3046-8007-4aa7-aee4-c0efbd8415f3")
        {
            StringBuilder sb2 = new StringBuilder();
            sb2.Append("\"mind_tree_section\":{");
            // Completion values use four decimals and the invariant culture, so a decimal comma
            // never lands in the payload.
            sb2.Append("\"melee\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Melee).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb2.Append("\"ranged\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Ranged).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb2.Append("\"discipline\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Discipline).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb2.Append("\"dot\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Dot).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb2.Append("\"masochism\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Masochism).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",");
            sb2.Append("\"summons\":" + _progressionTreeMenu.GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection.Summons).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));
            sb2.Append("},");
            sb2.Append($"\"skillsets_count\":{_gameState.characterState.skillSets.Count},");
            sb2.Append($"\"current_tokens\":{_gameState.characterState.currency},");
            sb2.Append($"\"current_knowledge_shards\":{_gameState.characterState.knowledgeShards},");
            sb2.Append($"\"total_tokens\":{_gameState.progressionState.playerStateMetadata.totalCurrencyCollected},");
            sb2.Append($"\"total_knowledge_shards\":{_gameState.progressionState.playerStateMetadata.totalKnowledgeShardsCollected},");
            sb2.Append($"\"forged_skills_count\":{_gameState.progressionState.playerStateMetadata.totalForgedSkillCount},");
            sb2.Append($"\"equipped_skills_count\":{_gameState.characterState.skillInventory.EquippedSkillCount},");
            sb2.Append($"\"current_ponder_shards\":{_gameState.characterState.ponderShardCount},");
            sb2.Append($"\"total_ponder_shards\":{_gameState.progressionState.playerStateMetadata.totalPonderShardsCollected},");
            sb2.Append(_gameState.characterState.GetPossessedAnkhsJsonString() + ",");
            sb2.Append(_gameState.progressionState.playerStateMetadata.GetCollectedAnkhsJsonString() + ",");
            sb2.Append(_gameState.characterState.GetPossessedCatalystsJsonString() + ",");
            sb2.Append(_gameState.progressionState.playerStateMetadata.GetCollectedCatalystsJsonString());

            Singleton<AnalyticsManager>.Instance.SendEvent("area_reached", sb2.ToString());
        }
        #endregion

        // for now, EA doesn't finish at seta pera
        if (_gameState.progressionState.isEarlyAccess
            && _gameState.progressionState.completedEventIds.Contains("Pum complete") && _gameState.hubState.currentArea.Id == "1aa33818-a7c9-4290-9d11-9a61028ecf92"
            && _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"))
        {
            // Removes the pause unlock and refreshes the Broadcast sub menu lock from
            // lockedSubMenus.
            _gameState.progressionState.progressionUnlocks.RemoveUnlock("EA endgame pause");
            _menuHeader.SetSubMenuLock("Broadcast", _gameState.progressionState.lockedSubMenus.Contains("Broadcast"));
        }

        // The docked message gets the area name and the trip days and is queued before the new day
        // popup.
        var areaDockedLoc = Singleton<LocUtility>.Instance.GetLocStringText("customTimeEventTriggerDisplay_Docked").Replace("{area}", _gameState.hubState.currentArea.Name)
            .Replace("{days}", _cachedTravelDuration.ToString());
        _timeManager.AddTimeEvent(_gameState.hubState.currentArea.Id, TimeEvent.eEventTime.beforeNewDayPopup, 0, false, areaDockedLoc, eventActions: new List<EventAction> { new(TimeManager.eEventType.textOnly) });

        // Lets the banner fade out and the post-announcement wait run.
        yield return new WaitForSeconds(_areaAnnouncementFadeOutDuration + _postAreaAnnouncementWaitDuration);

        // The lock is released so that the menu can close, then a fresh hard lock is taken for the
        // day passing that follows.
        _menuHeader.SetHeaderLock(false);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
        _menuHeader.CloseCurrentMenu(false);
        
        _menuHeader.SetHeaderLock(true);
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        // Days pass only after the menu has closed.
        _timeManager.PassDays(_cachedTravelDuration);

        _areaEventManager.DisplayCurrentAreaEvent();
        UpdateAreaEventDislpay();

        //update unique patient count of all unlocked areas
        foreach (var areaId in _gameState.progressionState.unlockedAreas)
        {
            // Counts may change as days pass, so every unlocked node is refreshed.
            var areaState = _gameState.hubState.areaStates[areaId];
            _areaNodes[areaId].SetUniquePatientCount(areaState.currentUniquePatients?.Count ?? 0);
        }

        OnNodeClick(_gameState.hubState.currentArea.Id, true);
        yield return new WaitForSeconds(0.5f);

        _menuHeader.SetHeaderLock(false);
        Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);

        _areaAnnouncementCG.blocksRaycasts = false;
    }

    /// <summary>
    /// Moves the ship icon along the path at constant speed while the camera pans to the
    /// destination over the same clamped time. If the uncapped time exceeds _maxShipTravelDuration,
    /// every segment is sped up by one factor. Example: 15 s of route with a 10 s cap gives a 1.5
    /// multiplier, so each segment takes two thirds of its normal time.
    /// </summary>
    private IEnumerator MoveShipIcon(List<Vector3> positions)
    {
        float totalDistance = 0f;
        // Holds the length of the segment starting at each index; the last slot stays 0.
        float[] distanceFromToPoints = new float[positions.Count];

        for (int i = 0; i < positions.Count - 1; i++)
        {
            float distance = (positions[i + 1] - positions[i]).magnitude;
            totalDistance += distance;
            distanceFromToPoints[i] = distance;
        }

        // The icon is put at the destination only to read its world position as the camera target,
        // then is put back at the start.
        _shipIconRT.anchoredPosition = positions[positions.Count - 1];

        #region Cam overview movement
        
        Vector3 targetCamPos = _shipIconRT.position;
        float camTravelTime = GetTotalTravellingLength(positions) / _travellingShipMovementSpeed;

        float travelSpeedMult = 1;

        if (camTravelTime > _maxShipTravelDuration)
        {
            travelSpeedMult = camTravelTime / _maxShipTravelDuration;
            camTravelTime = _maxShipTravelDuration;
        }

        _cameraMovementManager.MoveToTargetPosition(targetCamPos, camTravelTime, true, null, Ease.Linear);

        // because though the cam overview takes time (, the cam gets snapped on ship)..
        _shipIconRT.anchoredPosition = positions[0];

        // ..update the new map ship position
        Vector3 pos = positions[positions.Count - 1];
        // The destination is saved again as the ship position.
        _gameState.hubState.mapShipPositionX = pos.x;
        _gameState.hubState.mapShipPositionY = pos.y;

        #endregion

        #region ship movement

        for (int i = 1; i < positions.Count; i++)
        {
            // Segment i-1 runs from point i-1 to point i.
            float duration = distanceFromToPoints[i-1] / (_travellingShipMovementSpeed * travelSpeedMult);

            _shipIconRT.DOAnchorPos(positions[i], duration).SetEase(Ease.Linear);
            // Waiting the tween's own duration chains the segments one after another.
            yield return new WaitForSeconds(duration);
        }

        #endregion

        yield break;
    }

    /// <summary>
    /// Sums the straight distances between consecutive points; 0 for fewer than two points.
    /// </summary>
    private float GetTotalTravellingLength(List<Vector3> positions)
    {
        float totalDistance = 0f;

        for (int i = 0; i < positions.Count - 1; i++)
        {
            float distance = (positions[i + 1] - positions[i]).magnitude;
            totalDistance += distance;
        }

        return totalDistance;
    }

    /// <summary>
    /// Concatenates, hop by hop along the cached path, the line renderer points of each link,
    /// oriented from source to target. Each hop's points follow the previous hop's, so a shared
    /// junction can appear twice as a zero-length step.
    /// </summary>
    private List<Vector3> GetTravelPositionsThroughCachedPath()
    {
        var positions = new List<Vector3>();

        for (int i = 0; i < _cachedTravelShortestPath.Count - 1; i++)
        {
            string sourceId = _cachedTravelShortestPath[i];
            string targetId = _cachedTravelShortestPath[i + 1];

            var sourceNode = _areaNodes[sourceId];
            var linePositions = sourceNode.outgoingLinks[targetId].GetLineRendererAbsPositions();

            // Whichever end of the line is nearer the source node is taken as the start; the
            // points are reversed when the far end is nearer.
            float distFromSourceToFirst = (sourceNode.rt.anchoredPosition - (Vector2)linePositions[0]).magnitude;
            float distFromSourceToLast = (sourceNode.rt.anchoredPosition - (Vector2)linePositions[linePositions.Length - 1]).magnitude;

            // reverse the order of the line renderer positions if needed
            if (distFromSourceToFirst > distFromSourceToLast) System.Array.Reverse(linePositions);
            positions.AddRange(linePositions);
        }

        return positions;
    }

    /// <summary>
    /// Breadth-first search over the map's links that stores, for each reached area, the full path
    /// to it, so the first time the target is reached the returned list has the fewest hops, both
    /// ends included. Event-gated links count only when recorded in the source area's
    /// unlockedOutgoingLinks; when the target cannot be reached it logs and returns null.
    /// </summary>
    private List<string> CalculateShortestPathFromTo(string from, string to)
    {
        Queue<string> queue = new Queue<string>();

        List<string> visited = new List<string>();

        Dictionary<string, List<string>> distanceFromSource = new Dictionary<string, List<string>>();
        distanceFromSource.Add(from, new List<string> { from });

        visited.Add(from);
        queue.Enqueue(from);

        while (queue.Count > 0)
        {
            string currentArea = queue.Dequeue();

            foreach (var neighbor in _areaMap.Areas[currentArea].OutgoingAreaLinks.Values)
            {
                if(!string.IsNullOrEmpty(neighbor.unlockGameEventId)
                && !_gameState.hubState.areaStates[currentArea].unlockedOutgoingLinks.Contains(neighbor.targetArea))
                    continue;

                // Each area is expanded once, and the first path found to it is kept.
                if (visited.Contains(neighbor.targetArea)) continue;

                var thisAreaList = new List<string>();
                thisAreaList.AddRange(distanceFromSource[currentArea]);
                thisAreaList.Add(neighbor.targetArea);

                if (neighbor.targetArea == to) return thisAreaList;

                distanceFromSource.Add(neighbor.targetArea, thisAreaList);
                visited.Add(neighbor.targetArea);
                queue.Enqueue(neighbor.targetArea);
            }
        }

        WLog.LogError($"Couldn't find any path from {from} to {to}");
        return null;
    }

    /// <summary>
    /// Returns 1 day for any path.
    /// </summary>
    private int CalculateTravelDuration(List<string> areas)
    {
        var totalDays = 1;

        return totalDays;
    }

    #endregion

    #region Maintenance
    public void DebugUpdateMaintenanceState()
    {
        UpdateMaintenanceState();
    }

    /// <summary>
    /// Shows the maintenance widgets only while travel is disabled. A pending "Maintenance" time
    /// event supplies the days left; without one the area is shown as in permanent maintenance with
    /// "-" days.
    /// </summary>
    private void UpdateMaintenanceState()
    {
        _maintenanceDaysTm.transform.parent.gameObject.SetActive(!_gameState.hubState.travelEnabled);
        _currentAreaMaintenanceLs.transform.parent.gameObject.SetActive(!_gameState.hubState.travelEnabled);

        if(!_gameState.hubState.travelEnabled) //means the nav module is unoperational
        {
            var day = _gameState.hubState.timeState.timeEvents?.Find(x => x.Id == "Maintenance");

            if(day == null) 
            {
                _maintenanceDaysTm.text = "-";
                Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaMaintenanceLs, "areaMap_permanentMaintenance");
            }
            else
            {
                _maintenanceDaysTm.text = day.remainingDaysBeforeTrigger.ToString();
            
                Singleton<LocUtility>.Instance.UpdateLocKey(_currentAreaMaintenanceLs, "areaMap_maintenanceWarning");
                Singleton<LocUtility>.Instance.UpdateLocVar(_currentAreaMaintenanceLs, "days", day.remainingDaysBeforeTrigger.ToString());
            }
        }
    }

    #endregion

    #region Environment assets

    /// <summary>
    /// Saves the max tier choice; ignored while any input lock is active or when the value does not
    /// change.
    /// </summary>
    public void TogglePatientMaxTier(bool isOn)
    {
        if((int)Singleton<GameFlowManager>.Instance.InputLockLevel > 0) return;
        if (_gameState.hubState.allPatientsAreMaxTier == isOn) return;

        _gameState.hubState.allPatientsAreMaxTier = isOn;
        _gameState.SaveHubData(false);
    }

    #endregion

    #region Area events

    /// <summary>
    /// Shows or hides the area events panel and stores the choice; ignored under an input lock,
    /// when the panel already matches, or when turning on before the "Area events" unlock.
    /// </summary>
    public void ToggleAreaState(bool isOn)
    {
        if((int)Singleton<GameFlowManager>.Instance.InputLockLevel > 0) return;
        if (_areaEventPanel.activeInHierarchy == isOn) return;
        if (isOn && !_gameState.progressionState.progressionUnlocks.HasCompleted("Area events")) return;

        _gameState.hubState.areaEventsToggledOnMap = isOn;

        if (isOn)
        {
            _showAreaEventToggleTm.text = Singleton<LocUtility>.Instance.GetLocStringText("label_hideAreaEvents");

            Singleton<CoroutineManager>.Instance.CallCoroutine(RetoggleAreaEventsToUpdateFit());
        }
        else
        {
            _showAreaEventToggleTm.text = Singleton<LocUtility>.Instance.GetLocStringText("label_showAreaEvents");
            _areaEventPanel.SetActive(false);
        }

        _gameState.SaveHubData(false);
    }

    /// <summary>
    /// Re-runs the fit pass only when the panel is meant to be shown.
    /// </summary>
    public void RetoggleAreaEventsIfOn()
    {
        if (!_gameState.hubState.areaEventsToggledOnMap) return;

        Singleton<CoroutineManager>.Instance.CallCoroutine(RetoggleAreaEventsToUpdateFit());
    }

    /// <summary>
    /// Enables the panel while transparent, disables it for a frame and enables it again before
    /// making it visible, so its layout is rebuilt with the current content before it is seen.
    /// </summary>
    private IEnumerator RetoggleAreaEventsToUpdateFit()
    {
        _areaEventPanelCg.alpha = 0;

        _areaEventPanel.SetActive(true);
        yield return new WaitForEndOfFrame();

        _areaEventPanel.SetActive(false);
        yield return new WaitForEndOfFrame();

        _areaEventPanel.SetActive(true);
        _areaEventPanelCg.alpha = 1;

    }

    /// <summary>
    /// Hides the events toggle and the panel until "Area events" is unlocked; otherwise lists every
    /// current event of every area state, one line per event, as days left, area name and event
    /// name, with a negative day count shown as "-".
    /// </summary>
    public void UpdateAreaEventDislpay()
    {
        var hasCompletedAreaEvents = _gameState.progressionState.progressionUnlocks.HasCompleted("Area events");

        _showAreaEventsToggle.transform.parent.gameObject.SetActive(hasCompletedAreaEvents);

        _showAreaEventsToggle.isOn = _gameState.hubState.areaEventsToggledOnMap; // will update ``_areaEventPanel`` thanks to subscription

        if (!hasCompletedAreaEvents)
        {
            _areaEventPanel.SetActive(false);
            return;
        }

        // The text is rebuilt from empty, with a newline before every line but the first.
        _areaEventDetails.text = "";

        foreach (var areaId in _gameState.hubState.areaStates.Keys)
        {
            var areaState = _gameState.hubState.areaStates[areaId];

            if (!areaState.currentAreaEvents.NullOrEmpty())
            {
                foreach (var eventId in areaState.currentAreaEvents.Keys)
                {
                    if (!string.IsNullOrEmpty(_areaEventDetails.text))
                        _areaEventDetails.text += "\n";

                    var areaEventState = areaState.currentAreaEvents[eventId];
                    var line = "<color=#A3E2F3>" + Singleton<LocUtility>.Instance.GetLocStringText("xDays").Replace("{days}", areaEventState.remainingDays >= 0 ? areaEventState.remainingDays.ToString() : "-") + " - </color>"
                        + "<color=#00F2FF>" + Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetNameLocKeyFromArea(_areaMap.Areas[areaId].Name)) + ":</color> " + Singleton<LocUtility>.Instance.GetLocStringText(_gameDataDb.GetAreaEvent(eventId).name);

                    _areaEventDetails.text += line;
                }
            }
        }
    }

    #endregion

    #region Notification

    private List<IObserver> observers;
    private ICallbackObserver callbackObserver;

    /// <summary>
    /// The observer list is created on first attach.
    /// </summary>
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

    /// <summary>
    /// Sends the tag and payload to each attached observer in attach order; does nothing before any
    /// attach.
    /// </summary>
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

    /// <summary>
    /// Only one callback observer is kept: a new attach replaces the previous one, and Detach
    /// clears it whatever is passed.
    /// </summary>
    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }

    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    /// <summary>
    /// Forwards to the callback observer when one is attached; otherwise the callback is not
    /// invoked here.
    /// </summary>
    public void CallbackNotify(string tag, object subject, System.Action callback) 
    {
        if (callbackObserver == null)
        {
            return;
        }

        callbackObserver.Update(tag, subject, callback);
    }

    #endregion
}

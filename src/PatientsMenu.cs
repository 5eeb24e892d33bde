/*
 * Runs the hub's patient selection screen. Initialize stores its dependencies, builds a
 * PatientsManager and the tooltip widgets, creates a fixed pool of patient toggles and
 * silhouettes, and then calls UpdatePatients, which may regenerate and save patients before
 * filling every slot from PatientsManager.currentPatients. Clicking a toggle calls TogglePatient,
 * which fills the detail panel and, for a unique patient not yet met, opens a storytelling mode
 * that locks input and the header while story lines are typed out. The shared _enhanceLevel drives
 * the reward preview, the recommended level and the transposition itself. Transpose checks the
 * build, saves data and starts TransposeRoutine, which fills transpositionData and then loads the
 * Transposition scene.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using DG.Tweening;
using DG.Tweening.Core.Easing;
using Mitevel.Patterns;
using Mitevel.Coroutines;
using Mitevel.Collections;
using Mitevel.Utility;
using Febucci.UI;
using UnityEngine.Localization.Components;

/// <summary>
/// A Menu that acts as two kinds of subject: it holds a single callback observer and a lazily
/// created list of plain observers. It is notified by these when the menu opens, when a
/// transposition starts and when a unique patient is first met. Initialize must run before Display,
/// Hide or any selection, because those use the manager, widgets and toggles it creates.
/// </summary>
public class PatientsMenu : Menu, ICallbackSubject, ISubject {
   
   private GameState _gameState;
   private GameDataDatabase _gameDataDatabase;
   private PatientsManager _patientsManager;
   private TimeManager _timeManager;
   private AudioManager _audioManager;
   private InitialBuildPickerPanel _initialBuildPickerPanel;
   private MenuHeader _menuHeader;
   private TransposerLogsMenu _logsMenu;
   private CursorManager _cursorManager;
   private NeuralShapingSubMenu _neuralShapingSubMenu;
   private ProceduralGenerationScriptableObject _proceduralGenerationSO;
   
   [SerializeField] private PatientsScriptableObject _patientsSo;
   [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
   [SerializeField] private IconsScriptableObject _iconsSo;
   [SerializeField] private BiomeScriptableObject _biomeSo;
   
   [SerializeField] private CanvasGroup _selectedPatientGroup;
   [SerializeField] private ErrorWidget _errorWidget;
   [SerializeField] private PatientsMenuTranspoTransitionAnimation _transpoIntroAnim;
   /// <summary>
   /// Set only by ToggleUniquePatientStorytellingMode. WaitAndLiftHeaderLock reads it to leave the
   /// header locked, and TogglePatient reads it to choose between typing text straight away and
   /// opening the mode first.
   /// </summary>
   public bool IsStorytellingModeUp { get; private set; }

   
   #region Waiting room dependencies
   /// <summary>
   /// InstantiatePatientToggles creates exactly _maxPatientToggle toggles and reads
   /// _patientTogglePositionAnchors[i] for each one, so the anchor array needs at least that many
   /// entries.
   /// </summary>
   [Header("Waiting room dependencies")]
   [SerializeField] private int _maxPatientToggle = 7;
   
   [SerializeField] private RectTransform _waitingRoomRT;
   [SerializeField] private RectTransform _selectedPatientRt;
   [SerializeField] private ToggleGroup _waitingRoomToggleGroup;
   [SerializeField] private GameObject _patientTogglePrefab;
   [SerializeField] private GameObject _patientToggleBackgroundPrefab;
   [SerializeField] private TextMeshProUGUI _waitingRoomPatientCountTm;
   [SerializeField] private RectTransform[] _patientTogglePositionAnchors;
   
   /// <summary>
   /// Slot i of this list shows currentPatients[i] and pairs with _silhouettes[i]. The toggles are
   /// created once and then reused on every refresh.
   /// </summary>
   private List<PatientToggle> _patientToggles;
   /// <summary>
   /// Null until a toggle is clicked. UpdatePatients resets it to null after every refresh, so a
   /// refresh always leaves nothing selected.
   /// </summary>
   private Patient _selectedPatient;
   private List<PatientAffixData> _selectedPatientAffixData;
   /// <summary>
   /// Index into the selected patient's StoryText of the line currently typed. It is reset to 0 on
   /// each new selection and by DisplayStoryAgain.
   /// </summary>
   private int _displayedPatientStoryIndex;
   
   #endregion
   
   #region Selected patient dependencies
   [Header("Selected patient dependencies")]
   [SerializeField] private CanvasGroup _patientInformationGroup;
   [SerializeField] private CanvasGroup _patientStoryGroup;
   [SerializeField] private Button _transposeButton;
   [SerializeField] private TMP_Dropdown _mindTreePageDropdown;
   [SerializeField] private Image _storyFader;
   [SerializeField] private LocalizeStringEvent _lowAnkhCountWarningLs;
   [SerializeField] private GameObject _disciplineOverflowWarning;
   [SerializeField] private LocalizeStringEvent _disciplineOverflowWarningText;
   [SerializeField] private Button _enhanceUpButton;
   [SerializeField] private Button _enhanceUp10Button;
   [SerializeField] private Button _enhanceUpMaxButton;
   [SerializeField] private Button _enhanceDownButton;
   [SerializeField] private Button _enhanceDown10Button;
   [SerializeField] private Button _enhanceDownMinButton;
   [SerializeField] private TextMeshProUGUI _enhanceTm;
   [SerializeField] private Color _uniquePatientFrameColor;
   
   #region Patient information dependencies
   [Header("Patient information dependencies")]
   [SerializeField] private Image _selectedPatientPortrait;
   [SerializeField] private TextMeshProUGUI _selectedPatientName;
   [SerializeField] private TextMeshProUGUI _selectedPatientTrivia;
   [SerializeField] private TextMeshProUGUI _selectedPatientQualityTm;
   [SerializeField] private LocalizeStringEvent _selectedPatientQualityLs;
   [SerializeField] private Button _selectedPatientStoryButton;
   [SerializeField] private RectTransform _patientAffixParent;
   [SerializeField] private LocalizeStringEvent _uniquePatientRemainingDaysLs;
   [SerializeField] private TextMeshProUGUI _patientSumUpDialogueTm;
   [SerializeField] private Image _selectedPatientObjectiveIconLeft;
   [SerializeField] private Image _selectedPatientObjectiveIconRight;
   [SerializeField] private Image _selectedPatientObjectiveIconCenter;
   [SerializeField] private Image _selectedPatientPortraitFrame;
   [SerializeField] private Image _selectedPatientPortraitLine;
   [SerializeField] private Image _selectedPatientQualityBannerTop;
   [SerializeField] private Image _selectedPatientQualityBannerBot;
   [SerializeField] private Image _selectedPatientQualityOutline;
   [SerializeField] private Gradient2 _selectedPatientQualityGradient;
   [SerializeField] private TextMeshProUGUI _rewardChoiceCountTm;
   /// <summary>
   /// Holds one display per child of _patientAffixParent, in child order. TogglePatient leaves out
   /// any affix beyond this count.
   /// </summary>
   private List<PatientAffixUiDisplay> _patientAffixUiDisplays;
   /// <summary>
   /// Reset to false by TogglePatient. TransposeButton only shows the difficulty warning popup when
   /// this is true.
   /// </summary>
   private bool _isSelectedPatientDeadlyOrHarder;
   /// <summary>
   /// Set up in Initialize with a centred horizontal axis and a lower vertical axis.
   /// DisplayAffixTooltip then moves its origin onto whichever affix is hovered.
   /// </summary>
   private UIUtility.AutoPositionParameters _patientAffixTooltipAutoPositionParameters;
   /// <summary>
   /// The chosen neural enhance level, which stays the same across patient selections. Initialize
   /// restores it from lastEnhancedLevelPlayed and Transpose writes it back.
   /// UpdateEnhanceLevelAvailable may set it to -1 for a moment while it looks for an unlocked
   /// level.
   /// </summary>
   private int _enhanceLevel;
   
   #endregion
   
   #region Patient story dependencies
   [Header("Patient story dependencies")]
   [SerializeField] private TextMeshProUGUI _nextStoryIndexButtonText;
   [SerializeField] private TextMeshProUGUI _selectedPatientStoryText;
   [SerializeField] private TextAnimatorPlayer _selectedPatientDisplayedStoryAnim;
   [SerializeField] private TextMeshProUGUI _selectedPatientStoryName;
   [SerializeField] private TextMeshProUGUI _selectedPatientStoryTrivia;
   [SerializeField] private Image _selectedPatientStoryPortrait;
   /// <summary>
   /// Anchored position the selected patient panel slides to while storytelling.
   /// _originalSelectedPatientPanelPosition is where it slides back to.
   /// </summary>
   [SerializeField] private Vector2 _patientStorytellingSelectedPatientPanelPosition;
   /// <summary>
   /// Captured in Initialize before any storytelling tween has moved the panel.
   /// </summary>
   private Vector2 _originalSelectedPatientPanelPosition;
   /// <summary>
   /// Both tweens are killed before new ones start, so toggling the mode during an animation never
   /// leaves two tweens driving the same panel or fader.
   /// </summary>
   private Tween _patientStoryMovementTween;
   private Tween _patientStoryFadeTween;
   
   #endregion
   
   #region Patient reward dependencies
   [Header("Patient reward dependencies")]
   [SerializeField] private TextMeshProUGUI _selectedPatientCurrencyRewardText;
   [SerializeField] private TextMeshProUGUI _selectedPatientXpRewardText;
   [SerializeField] private GameObject[] _selectedPatientRewardItemGos;
   
   /// <summary>
   /// Filled from _selectedPatientRewardItemGos with the same length and order. TogglePatient
   /// assigns reward items to these by index.
   /// </summary>
   private GenericItemDraggable[] _selectedPatientRewardItems;
   
   #endregion
   
   #region Patient map dependencies
   [Header("Patient map dependencies")]
   [SerializeField] private LocalizeStringEvent _selectedPatientTierValueLs;
   [SerializeField] private LocalizeStringEvent _selectedPatientMapSizeValueLs;
   [SerializeField] private LocalizeStringEvent _selectedPatientBiomeValueLs;
   [SerializeField] private TextMeshProUGUI _selectedPatientBiomeValueTm;
   [SerializeField] private TextMeshProUGUI _selectedPatientRecoLvlTm;
   [SerializeField] private Image _selectedPatientBiomeBanner;
   [SerializeField] private Image _selectedPatientBiomeBannerBg;
   [SerializeField] private TextMeshProUGUI _selectedPatientObjectiveValueTm;
   
   #endregion
   #endregion
   
   #region Tooltip dependencies
   
   [Header("Tooltip dependencies")]
   [SerializeField] private RectTransform _synapseTooltipRT;
   private SynapseTooltipWidget _synapseTooltipWidget;

   [SerializeField] private RectTransform _patientAffixTooltipRt;
   private PatientAffixTooltipWidget _patientAffixTooltipWidget;
   
   [SerializeField] private RectTransform _gearTooltipRt;
   [SerializeField] private RectTransform _equippedGearTooltipRt;
   private GearTooltipWidget _gearTooltipWidget;
   /// <summary>
   /// _gearTooltipWidget is built with this widget as its secondary tooltip. CycleThroughTooltip
   /// moves the main tooltip whenever this one changes size.
   /// </summary>
   private GearTooltipWidget _equippedGearTooltipWidget;

   #region Reputation dependencies

   [Header("Reputation dependencies")]
   [SerializeField] private TextMeshProUGUI _reputationTm;
   /// <summary>
   /// Indexed by the integer value of Quality, from 0 to 4, in UpdateReputationDisplay, so it needs
   /// at least five entries.
   /// </summary>
   [SerializeField] private TextMeshProUGUI[] _qualityProbTms;

   #endregion
   
   [SerializeField] private RectTransform _simpleItemTooltipRT;
   private SimpleItemTooltipWidget _simpleItemTooltipWidget;
   
   [SerializeField] private RectTransform _patientTooltipRt;
   private PatientSilhouetteTooltip _patientSilhouetteTooltip;

   [SerializeField] private GameObject _patientDifficultyWarningPopup;
   #endregion


   #region Hub silhouette dependencies
   [Header("Hub silhouette dependencies")]
   [SerializeField] private Transform _patientSilhouetteParent;
   /// <summary>
   /// Holds one renderer per child of _patientSilhouetteParent. UpdatePatients indexes it by
   /// patient slot, so there must be at least as many children as patients shown.
   /// </summary>
   private List<SpriteRenderer> _silhouettes;
   private int _selectedPatientIndex;
   #endregion
   
   /// <summary>
   /// -1 means the storytelling mode holds no input lock. Any other value is the id from
   /// SetLockLevel, which must be released exactly once, either by the mode-off callback or by
   /// Transpose.
   /// </summary>
   private int _patientStoryLockId = -1;
   /// <summary>
   /// True while the typewriter is running. StoryTypewriterCallback and Hide clear it.
   /// ProcessNextInput reads it to choose between skipping the current line and moving to the next
   /// one.
   /// </summary>
   private bool _writingStory;
   /// <summary>
   /// Blocks a second Transpose or DebugCustomTranspose call until TransposeRoutine has released
   /// its lock and is loading the scene.
   /// </summary>
   private bool _transpositionRequested;
   
   /// <summary>
   /// Only one callback observer is held; attaching another replaces it.
   /// </summary>
   private ICallbackObserver callbackObserver;
   /// <summary>
   /// Created on the first Attach(IObserver) call rather than in Initialize.
   /// </summary>
   private List<IObserver> observers;

   /// <summary>
   /// One-shot flags set by ForceRegenerateAllPatients and GenerateNewPatientsName. The next
   /// Initialize call reads them and clears them.
   /// </summary>
   private bool _forceRegeneratePatientsAtInitialization;
    private bool _forceRegeneratePatientsNameAtInitialization;
   
   /// <summary>
   /// The order of steps matters. The tooltip widgets must exist before
   /// InstantiateSelectedPatientItemRewards hands them to the reward draggables, and the toggles
   /// and silhouettes must exist before UpdatePatients fills them.
   /// </summary>
   public void Initialize(GameState gameState, GameDataDatabase gameDataDatabase, DescriptionParser descriptionParser, TimeManager timeManager, AffixInterpreter affixInterpreter, AudioManager audioManager, InitialBuildPickerPanel initialBuildPickerPanel, MenuHeader menuHeader, 
      TransposerLogsMenu logsMenu, CursorManager cursorManager, NeuralShapingSubMenu neuralShapingSubMenu) {
      _gameState = gameState;
      _gameDataDatabase = gameDataDatabase;
      _proceduralGenerationSO = gameDataDatabase.proceduralGenerationSo;
      _timeManager = timeManager;
      _audioManager = audioManager;
      _initialBuildPickerPanel = initialBuildPickerPanel;
      _menuHeader = menuHeader;
      _logsMenu = logsMenu;
      _cursorManager = cursorManager;
      _neuralShapingSubMenu = neuralShapingSubMenu;

      // A new PatientsManager is built on every Initialize call. It receives its patient list from
      // the hub state further down.
      _patientsManager = new PatientsManager(gameState, gameDataDatabase, _proceduralGenerationSO, affixInterpreter,
         _patientsSo, _biomeSo);

      _synapseTooltipWidget = new SynapseTooltipWidget(_synapseTooltipRT, descriptionParser, _uiGraphicsSo, _iconsSo, _gameDataDatabase, _gameState);
      _simpleItemTooltipWidget = new SimpleItemTooltipWidget(_simpleItemTooltipRT, _uiGraphicsSo);
      _equippedGearTooltipWidget = new GearTooltipWidget(_equippedGearTooltipRt, descriptionParser, _uiGraphicsSo, _iconsSo, gameDataDatabase);
      // The regular gear tooltip gets the equipped gear tooltip as its companion, so the two can
      // be shown side by side for comparison.
      _gearTooltipWidget = new GearTooltipWidget(_gearTooltipRt, descriptionParser, _uiGraphicsSo, _iconsSo, gameDataDatabase, null, false, default, default, _equippedGearTooltipWidget);
      _patientSilhouetteTooltip = new PatientSilhouetteTooltip(this, _patientTooltipRt, _uiGraphicsSo);
      _patientAffixTooltipWidget = new PatientAffixTooltipWidget(_patientAffixTooltipRt, gameDataDatabase);
      _patientAffixTooltipAutoPositionParameters = new UIUtility.AutoPositionParameters();
      _patientAffixTooltipAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.CENTER, UIUtility.AlignementAxis.Vertical.LOWER);

      // Names are regenerated here, before the saved patient list is handed to the manager.
      if (_forceRegeneratePatientsNameAtInitialization) {
         _patientsManager.GenerateNewPatientsName();
      }

      _patientAffixUiDisplays = new List<PatientAffixUiDisplay>();
      for (int i = 0; i < _patientAffixParent.childCount; i++) {
         // Each display is built from one child RectTransform together with its child index and
         // this menu.
         _patientAffixUiDisplays.Add(new PatientAffixUiDisplay((RectTransform) _patientAffixParent.GetChild(i), i, this));
      }

      // Captured here, while the panel is still in its resting position, so the storytelling mode
      // can return it there.
      _originalSelectedPatientPanelPosition = _selectedPatientRt.anchoredPosition;
      
      InstantiateSelectedPatientItemRewards();
      InstantiatePatientToggles();
      InitializePatientSilhouettes();

      // The manager and the hub state now refer to the same list object.
      _patientsManager.currentPatients = _gameState.hubState.currentPatients;

      MitevelVersion currentGameVersion = _gameState.GetCurrentlyLoadedVersion();
      MitevelVersion saveVersion = _gameState.GetSaveVersionWithoutLoading();
      
      WLog.Log(
         $"currentGameVersion = {currentGameVersion?.buildNumber}; saveVersion = {saveVersion?.buildNumber}; forceResetPatients = {currentGameVersion?.forceResetPatientsUnder}");
      // Patients are regenerated when forced, or when the game's reset threshold is at or above
      // the save's build number. For example, a threshold of 120 with save build 118 gives 120 >=
      // 118, so everything is reset and saved. With save build 125 nothing is reset. A missing
      // save version counts as -1.
      bool saveHubData = _forceRegeneratePatientsAtInitialization || (currentGameVersion.forceResetPatientsUnder >= (saveVersion?.buildNumber ?? -1));
      // Once the "EA endgame pause" unlock is completed the enhance level starts at 0. Before
      // that, the last played level is restored.
      _enhanceLevel = _gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause") ? 0 : _gameState.progressionState.lastEnhancedLevelPlayed;
      
      // One flag drives both regeneration and the full reset. The name flag only widens the
      // condition for saving hub data.
      UpdatePatients(saveHubData, saveHubData,  saveHubData || _forceRegeneratePatientsNameAtInitialization);

      // The flags are cleared here so a later Initialize call does not repeat the reset.
      if (_forceRegeneratePatientsAtInitialization) {
         _forceRegeneratePatientsAtInitialization = false;
      }
      if (_forceRegeneratePatientsNameAtInitialization) {
         _forceRegeneratePatientsNameAtInitialization = false;
         
      }

      // The version is saved only when patients were regenerated.
      if (saveHubData) {
         _gameState.SaveVersion();
      }
   }

   /// <summary>
   /// Shows the menu and refreshes everything that may have changed while it was hidden: the
   /// selected panel's visibility, the ankh warning, the enhancer widget, tree pages, transpose
   /// validity, the enhance level and the reputation.
   /// </summary>
   public override void Display() {
      _menuObject.SetActive(true);

      // With nothing selected, the detail panel stays invisible and cannot be clicked.
      if (_selectedPatient == null) {
         _selectedPatientGroup.alpha = 0f;
         _selectedPatientGroup.interactable = false;
      } else {
         _selectedPatientGroup.alpha = 1f;
         _selectedPatientGroup.interactable = true;
      }
      
      // Sums the stack counts of every ankh inventory entry. The warning appears at 5 or fewer,
      // zero included. For example, stacks of 2 and 3 give 5 and show the warning.
      int ankhCount = 0;
      for (int i = 0; i < _gameState.characterState.ankhInventory.ItemList.Count; i++) {
         ankhCount += _gameState.characterState.ankhInventory.ItemList[i].Count;
      }
      if (ankhCount <= 5) {
         LocUtility.Instance.UpdateLocVar(_lowAnkhCountWarningLs, "count", ankhCount.ToString());
         _lowAnkhCountWarningLs.transform.parent.gameObject.SetActive(true);
      } else {
         _lowAnkhCountWarningLs.transform.parent.gameObject.SetActive(false);
      }

      // The enhance widget is shown only when the enhancer level is above 0 and the "EA endgame
      // pause" unlock is not yet completed.
      _enhanceTm.transform.parent.gameObject.SetActive(_gameState.progressionState.neuralActivityEnhancerLevel > 0 && !_gameState.progressionState.progressionUnlocks.HasCompleted("EA endgame pause"));
      
      UpdateMindTreePages();
      CheckForTranspositionValidity();
      UpdateEnhanceLevelAvailable();
      UpdateReputationDisplay();

      Notify("Opened patients menu with patients list", _patientsManager.currentPatients);
      // The header lock is lifted after a short delay, unless storytelling mode has taken it in
      // the meantime.
      CoroutineManager.Instance.CallCoroutine(WaitAndLiftHeaderLock());
   }

   /// <summary>
   /// Rebuilds the dropdown from the tree names in state order. SetValueWithoutNotify selects the
   /// current tree without firing the dropdown's change handler.
   /// </summary>
   public void UpdateMindTreePages() {
      _mindTreePageDropdown.ClearOptions();
      List<string> _dropdownOptions = new List<string>();
      for (int i = 0; i < _gameState.characterState.progressionTreeStates.Count; i++) {
         _dropdownOptions.Add(_gameState.characterState.progressionTreeStates[i].treeName);
      }
      _mindTreePageDropdown.AddOptions(_dropdownOptions);
      _mindTreePageDropdown.SetValueWithoutNotify(_gameState.characterState.currentTreeIndex);
   }

   /// <summary>
   /// Redraws each visible tooltip with the object it already shows, so its text follows any state
   /// change.
   /// </summary>
   public void UpdateTooltips() {
      if (_synapseTooltipRT.gameObject.activeSelf) {
         if (_synapseTooltipWidget.DisplayedObject != null) {
            _synapseTooltipWidget.DisplayTooltip(_synapseTooltipWidget.DisplayedObject);
         }
      }
      if (_gearTooltipRt.gameObject.activeSelf) {
         if (_gearTooltipWidget.DisplayedObject != null) {
            _gearTooltipWidget.DisplayTooltip(_gearTooltipWidget.DisplayedObject);
         }
      }
      if (_equippedGearTooltipRt.gameObject.activeSelf) {
         if (_equippedGearTooltipWidget.DisplayedObject != null) {
            _equippedGearTooltipWidget.DisplayTooltip(_equippedGearTooltipWidget.DisplayedObject);
         }
      }
   }

   /// <summary>
   /// Skill validity is checked first, so its message wins when both problems exist. A negative
   /// Discipline value comes second. For example, Discipline at -3 with valid skills disables the
   /// button and shows the discipline warning.
   /// </summary>
   public void CheckForTranspositionValidity() {
      if (!_gameState.characterState.skillInventory.AreEquippedSkillsAllValid()) {
         _transposeButton.interactable = false;
         LocUtility.Instance.UpdateLocKey(_disciplineOverflowWarningText, "skillset_invalidSkills", false);
         _disciplineOverflowWarning.SetActive(true);
      } else if (_gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline").CurrentValue < 0) {
         _transposeButton.interactable = false;
         LocUtility.Instance.UpdateLocKey(_disciplineOverflowWarningText, "label_DisciplineOverflowWarning", false);
         _disciplineOverflowWarning.SetActive(true);
      } else {
         _transposeButton.interactable = true;
         _disciplineOverflowWarning.SetActive(false);
      }
   }
   
   /// <summary>
   /// The 0.1 s wait lets TogglePatient or the storytelling mode take the header lock first. The
   /// lock is only lifted if storytelling is still off.
   /// </summary>
   private IEnumerator WaitAndLiftHeaderLock() {
      yield return new WaitForSeconds(.1f);
      if (!IsStorytellingModeUp) {
         _menuHeader.SetHeaderLock(false);
      }
   }

   /// <summary>
   /// The main gear tooltip is placed relative to the equipped tooltip, so when cycling changes
   /// that tooltip's offset, the old offset is removed and the new one added. For example, going
   /// from (0,40) to (0,60) moves the origin by +20 on y before AutoPose.
   /// </summary>
   public void CycleThroughTooltip() {
      if (_equippedGearTooltipRt.gameObject.activeSelf && _equippedGearTooltipWidget.CyclingMode) {
         var previousAutoReposeOffset = _equippedGearTooltipWidget.AutoReposeOffset;
         _equippedGearTooltipWidget.NextCyclingObject();
         var newAutoReposeOffset = _equippedGearTooltipWidget.AutoReposeOffset;

         _gearTooltipWidget.AutoPositionParameters.OriginOffset -= previousAutoReposeOffset;
         _gearTooltipWidget.AutoPositionParameters.OriginOffset += newAutoReposeOffset;
         _gearTooltipWidget.AutoPose();
      }
   }

   /// <summary>
   /// Closes every tooltip and restores the default cursor. It finishes any story line still being
   /// typed, clears hover states on the toggles and hides the warning popup before turning off the
   /// menu.
   /// </summary>
   public override void Hide() {
      _synapseTooltipWidget.ToggleTooltip(false);
      _patientAffixTooltipWidget.ToggleTooltip(false);
      _gearTooltipWidget.ToggleTooltip(false);
      _equippedGearTooltipWidget.ToggleTooltip(false);
      _simpleItemTooltipWidget.ToggleTooltip(false);
      OnObjectivePointerExit();
      
      if (_selectedPatient != null && _writingStory) {
         _selectedPatientDisplayedStoryAnim.SkipTypewriter();
         _writingStory = false;
      }

      if (!_patientToggles.NullOrEmpty()) {
         foreach (var patientToggle in _patientToggles) {
            patientToggle.OnPointerExit();
         }
      }

      _patientDifficultyWarningPopup.SetActive(false);
      
      _menuObject.SetActive(false);
   }

   /// <summary>
   /// The first click on a deadly-or-harder patient only opens the warning popup. A second click
   /// while the popup is active closes it and transposes.
   /// </summary>
   public void TransposeButton() {
      if (!_gameState.characterState.skillInventory.AreEquippedSkillsAllValid()) {
         _errorWidget.DisplayError("skillset_invalidSkills");
      }
      else if (_gameState.characterState.characterData.EntityAttributes["Discipline"].CurrentValue < 0) {
         _errorWidget.DisplayError("skillset_notEnoughDiscipline");
      } else if (!_patientDifficultyWarningPopup.activeInHierarchy && _isSelectedPatientDeadlyOrHarder) {
         _patientDifficultyWarningPopup.SetActive(true);
      } else {
         _patientDifficultyWarningPopup.SetActive(false);
         Transpose();
      }
   }

   /// <summary>
   /// Does nothing while a transposition is already pending. A new game first goes through the
   /// build picker, which calls Transpose again with the same callback.
   /// </summary>
   public void Transpose(System.Action callback = null) {
      if (_transpositionRequested) {
         return;
      }

      // A new game's initial build is picked before its first transposition, which then goes on.
      if (!_gameState.progressionState.hasChosenBuild) {
         _initialBuildPickerPanel.Display(() => Transpose(callback));
         return;
      }
      
      // Releases the storytelling input lock if one is still held, because the scene change will
      // skip the mode-off callback.
      if (_patientStoryLockId != -1) {
         GameFlowManager.Instance.ReleaseLockLevel(_patientStoryLockId);
         _patientStoryLockId = -1;
      }
      
      _transposeButton.interactable = false;
      _transpositionRequested = true;

      // Names of procedural patients are recorded, keeping only the newest 1000. For example, 1003
      // entries lose their first 3.
      if (!_selectedPatient.IsUnique) {
         _gameState.progressionState.proceduralPatientMet.Add(_selectedPatient.Name);

         if (_gameState.progressionState.proceduralPatientMet.Count > 1000) {
            _gameState.progressionState.proceduralPatientMet.RemoveRange(0, _gameState.progressionState.proceduralPatientMet.Count - 1000);
         }
      }
      
      Notify("Start transposition", _selectedPatient);

      // These saves only happen while the "Enable frequent saves" unlock is not completed.
      if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Enable frequent saves")) {
         _gameState.SaveCharacterData();
         _gameState.SaveHubData();
         _gameState.SaveProgressionData();
      }
      
      _gameState.progressionState.lastEnhancedLevelPlayed = _enhanceLevel;

      CoroutineManager.Instance.CallCoroutine(TransposeRoutine(callback, _selectedPatient, false));
   }

   /// <summary>
   /// Skips the build picker, the checks, the saves and the name recording, and runs the routine
   /// silently, with no event and no intro animation.
   /// </summary>
   public void DebugCustomTranspose(Patient patient, System.Action callback = null) {
      if (_transpositionRequested) {
         return;
      }
      _transposeButton.interactable = false;
      _transpositionRequested = true;
      CoroutineManager.Instance.CallCoroutine(TransposeRoutine(callback, patient, true));
   }
   
   /// <summary>
   /// Holds a hard input lock for the whole routine. It writes everything the transposition scene
   /// reads into _gameState.transpositionData and only loads that scene after the event or
   /// animation has finished.
   /// </summary>
   private IEnumerator TransposeRoutine(System.Action callback, Patient patient, bool silent) {
      WLog.Log("Transpose routine start", WLog.LogLevel.verbose);
      
      int inputLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

      // Null-conditional call, so a menu without a neural shaping sub menu still transposes.
      _neuralShapingSubMenu?.ReshapeAugmentedSkills();

      _gameState.transpositionData.success = false;
      _gameState.transpositionData.simulator = false;
      _gameState.transpositionData.mapIdOverride = patient.PremadeMapIdOverride;

      // Enhance multipliers are applied to the patient's own map reward, rounded. For example,
      // currency 1500 with currencyMult 1.3 becomes 1950.
      patient.MapData.neuralActivityEnhanceLevel = _enhanceLevel;
      
      if (_enhanceLevel > 0) {
         NeuralActivityEnhancerParams neuralActivityEnhancerParams = _proceduralGenerationSO.GetNeuralEnhanceParams(_enhanceLevel);
         patient.MapData.mapReward.currency = Mathf.RoundToInt(neuralActivityEnhancerParams.currencyMult * patient.MapData.mapReward.currency);
         patient.MapData.mapReward.experience = Mathf.RoundToInt(neuralActivityEnhancerParams.xpMult * patient.MapData.mapReward.experience);
      }

      _gameState.transpositionData.patient = patient;
      _gameState.transpositionData.transpositionInventoryState = new TranspositionInventoryState();

      // A reputation loss override is used only for unique patients whose override is zero or
      // above.
      if (patient.MapData.reputationLossOverride >= 0 && patient.IsUnique) {
         _gameState.transpositionData.reputationLossMultiplier = patient.MapData.reputationLossOverride;
      }

      // The callback runs after transpositionData is filled and before the wait for the event or
      // animation.
      callback?.Invoke();

      if (!silent) {
         if (!string.IsNullOrEmpty(patient.PreTranspoEvent)) {
            bool eventResolved = false;
            _timeManager.ResolveGameEvent(patient.PreTranspoEvent, () => { eventResolved = true; });
            // The routine waits until the game event reports it has been resolved, so the event
            // can take as long as it needs.
            yield return new WaitUntil(() => eventResolved);
         } else {
            bool animationDone = false;
            _transpoIntroAnim.Animate(() => animationDone = true);
            yield return new WaitUntil(() => animationDone);
         }
      }

      // The lock is released and the guard cleared just before the scene load starts.
      GameFlowManager.Instance.ReleaseLockLevel(inputLockId);
      
      _transpositionRequested = false;
      SceneLoader.Instance.LoadScene(SceneLoader.eScene.Transposition);
   }

   /// <summary>
   /// At the last line, this closes the story, shows the patient information, leaves storytelling
   /// mode and marks the story as read. Otherwise it moves to the next line and types it. For
   /// example, with 3 lines: going from 0 to 1 keeps "next", going from 1 to 2 switches the button
   /// to "have a look", and the next press at 2 closes the story.
   /// </summary>
   public void NextStoryStep() {
      if (_selectedPatient == null) {
         return;
      }
      
      if (_displayedPatientStoryIndex == _selectedPatient.PatientStory.StoryText.Length-1) {
         WLog.Log("_displayedPatientStoryIndex = " + _displayedPatientStoryIndex + " vs _selectedPatient.PatientStory.StoryText.Length = " + _selectedPatient.PatientStory.StoryText.Length, WLog.LogLevel.verbose);
         // The button label is reset for the next viewing: a single-line story starts on "have a
         // look".
         _nextStoryIndexButtonText.text = _selectedPatient.PatientStory.StoryText.Length == 1 ? LocUtility.Instance.GetLocStringText("patientMenu_haveALook") : LocUtility.Instance.GetLocStringText("patientMenu_next");
         TogglePatientInformation(false, _patientStoryGroup);
         TogglePatientInformation(true, _patientInformationGroup);
         ToggleUniquePatientStorytellingMode(false, "");
         _selectedPatient.PatientStory.hasBeenRead = true;
      }
      else {
         WLog.Log("_displayedPatientStoryIndex = " + _displayedPatientStoryIndex, WLog.LogLevel.verbose);
         _displayedPatientStoryIndex = _displayedPatientStoryIndex + 1;

         if (_displayedPatientStoryIndex == _selectedPatient.PatientStory.StoryText.Length-1) {
            _nextStoryIndexButtonText.text = LocUtility.Instance.GetLocStringText("patientMenu_haveALook");
         }
         
         _writingStory = true;
         // Story lines of unique patients are localization keys. Procedural patients' lines are
         // used as they are.
         _selectedPatientDisplayedStoryAnim.ShowText(_selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient.PatientStory.StoryText[_displayedPatientStoryIndex]) : _selectedPatient.PatientStory.StoryText[_displayedPatientStoryIndex]);
      }
   }

   public void DisplayStoryAgain() {
      _displayedPatientStoryIndex = 0;
      _nextStoryIndexButtonText.text = _selectedPatient.PatientStory.StoryText.Length == 1 ? LocUtility.Instance.GetLocStringText("patientMenu_haveALook") : LocUtility.Instance.GetLocStringText("patientMenu_next");
      TogglePatientInformation(true, _patientStoryGroup);
      TogglePatientInformation(false, _patientInformationGroup);
      _writingStory = true;
      _selectedPatientStoryText.text = "";
      _selectedPatientStoryName.text = _selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient) : _selectedPatient.Name;
      _selectedPatientStoryTrivia.text = LocUtility.Instance.GetLocStringText(_selectedPatient.Trivia);
      ToggleUniquePatientStorytellingMode(true, _selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient.PatientStory.StoryText[0]) : _selectedPatient.PatientStory.StoryText[0]);
   }

   public void DebugGenerateNewPatientsAndSave() {
      // Clears the current area's unique patients, then regenerates without a full reset and
      // saves.
      _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].currentUniquePatients?.Clear();
      UpdatePatients(true, false, true);
   }

   /// <summary>
   /// Adds a unique patient to the current area by id. Unknown ids and patients already present are
   /// ignored.
   /// </summary>
   public void DebugGenerateUniquePatient(string patientId) {
      Patient patient = _gameDataDatabase.GetPatientInstance(patientId);
      if (patient == null) {
         return;
      }
      
      AreaState areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
      if (areaState.currentUniquePatients.ContainsKey(patientId)) {
         return;
      }
      
      // The integer Random.Range excludes its maximum, hence the +1. For example, a stay range of
      // (2,4) gives 2, 3 or 4 days.
      areaState.currentUniquePatients.Add(patientId, new CurrentPatientState(UnityEngine.Random.Range(patient.StaysForRange.x, patient.StaysForRange.y + 1), false, null));
      UpdatePatients(true, false, true);
   }

   public void GenerateNewPatients() {
      // Regenerates without a full reset and without saving hub data.
      UpdatePatients(true, false, false);
   }

   /// <summary>
   /// Only sets a flag; the names change at the next Initialize call.
   /// </summary>
   public void GenerateNewPatientsName() {
      _forceRegeneratePatientsNameAtInitialization = true;
   }
   
   /// <summary>
   /// Only sets a flag; the full reset happens at the next Initialize call.
   /// </summary>
   public void ForceRegenerateAllPatients() {
      _forceRegeneratePatientsAtInitialization = true;
   }

   /// <summary>
   /// Ages unique patients first, then updates availability, then spawns new unique patients.
   /// </summary>
   public void PassTimeForPatients(int days) {
      _patientsManager.PassTimeForUniquePatients(days);
      _patientsManager.UpdatePatientAvailability();
      _patientsManager.SpawnNewUniquePatients();
   }

   public bool CheckPatientUnlockCondition(PatientUnlockCondition unlockCondition) {
      return _patientsManager.CheckUnlockCondition(unlockCondition);
   }

   /// <summary>
   /// Must run after the tooltip widgets are built, because each draggable receives them here.
   /// </summary>
   private void InstantiateSelectedPatientItemRewards() {
      _selectedPatientRewardItems = new GenericItemDraggable[_selectedPatientRewardItemGos.Length];
      // i holds the array length and index is the loop counter.
      for (int i = _selectedPatientRewardItemGos.Length, index = 0; index < i; index++) {
         _selectedPatientRewardItems[index] = _selectedPatientRewardItemGos[index].GetComponent<GenericItemDraggable>();
         _selectedPatientRewardItems[index].InitializeObject(_selectedPatientRewardItemGos[index], _synapseTooltipWidget, null, null, _simpleItemTooltipWidget, 
            _gearTooltipWidget, _equippedGearTooltipWidget, _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
         _selectedPatientRewardItems[index].HorizontalOffsetAutoPositioningOfSecondaryTooltip = true;
      }
   }

   /// <summary>
   /// Creates each slot's background and toggle at its anchor. The background goes under the
   /// waiting room's parent as the first sibling so it draws behind, while the toggle is moved last
   /// in the waiting room. Every toggle starts disabled and reports its slot index to
   /// TogglePatient.
   /// </summary>
   private void InstantiatePatientToggles() {
      if (_patientToggles != null) {
         // Only logs a second call; a new list still replaces the old one.
         WLog.LogError("InstantiatePatientToggles() should only be called once");
      }
      
      _patientToggles = new List<PatientToggle>();
      for (int i = 0; i < _maxPatientToggle; i++) {
         Vector2 patientTogglePosition = _patientTogglePositionAnchors[i].anchoredPosition;
         Vector2 patientToggleBackgroundPosition = patientTogglePosition;
         
         var toggleBackgroundRt = Object.Instantiate(_patientToggleBackgroundPrefab, _waitingRoomRT.parent).GetComponent<RectTransform>();
         toggleBackgroundRt.anchoredPosition = patientToggleBackgroundPosition;
         toggleBackgroundRt.SetAsFirstSibling();
         
         var toggleRt = Object.Instantiate(_patientTogglePrefab, _waitingRoomRT).GetComponent<RectTransform>();
         toggleRt.anchoredPosition = patientTogglePosition;
         PatientToggle toggle = new PatientToggle(toggleRt, _waitingRoomToggleGroup, TogglePatient, i, _uiGraphicsSo, _iconsSo, toggleBackgroundRt);
         
         toggle.Disable();
         _patientToggles.Add(toggle);
         
         toggleRt.SetAsLastSibling();
         
      }
   }

   /// <summary>
   /// Copies the patient in the clicked slot into every part of the detail panel. Clicking the
   /// patient already selected does nothing.
   /// </summary>
   private void TogglePatient(int index) {
      if (_selectedPatient == _patientsManager.currentPatients[index]) {
         return;
      }
      
      _displayedPatientStoryIndex = 0;
      _selectedPatientIndex = index;
      _selectedPatient = _patientsManager.currentPatients[index];
      // Runs after _selectedPatient is set, because it reads that patient's enhance limits.
      UpdateEnhanceLevelAvailable();
      // Cached so DisplayAffixTooltip can look up an affix by its display index.
      _selectedPatientAffixData = _selectedPatient.GetAffixData(_gameDataDatabase);
      _selectedPatientGroup.alpha = 1f;
      _selectedPatientGroup.interactable = true;
      _selectedPatientStoryButton.gameObject.SetActive(_selectedPatient.IsUnique);
      // The portrait is taken from the slot's toggle, where UpdatePatients assigned it.
      _selectedPatientPortrait.sprite = _patientToggles[index].patientPortrait.sprite;
      _selectedPatientName.text = _selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient) : _selectedPatient.Name;
      _selectedPatientTrivia.text = LocUtility.Instance.GetLocStringText(_selectedPatient.Trivia);
      _selectedPatientTrivia.gameObject.SetActive(false);


      if (_selectedPatient.IsUnique) {
         LocUtility.Instance.UpdateLocVarWithLocString(_selectedPatientQualityLs, "quality", "quality_unique");
         _selectedPatientQualityTm.color = _uiGraphicsSo.chargedInstant;
         AreaState areaState = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id];
         if (areaState.currentUniquePatients.ContainsKey(_selectedPatient.Id)) {
            int remainingDays = areaState.currentUniquePatients[_selectedPatient.Id].remainingDays;
            // A negative remaining day count is shown as "-".
            string remainingDaysString = remainingDays < 0 ? "-" : remainingDays.ToString();
            LocUtility.Instance.UpdateLocVar(_uniquePatientRemainingDaysLs, "days", remainingDaysString);
            _uniquePatientRemainingDaysLs.transform.parent.gameObject.SetActive(true);
         } else {
            _uniquePatientRemainingDaysLs.transform.parent.gameObject.SetActive(false);
         }
      } else {
         LocUtility.Instance.UpdateLocVarWithLocString(_selectedPatientQualityLs, "quality", DescriptionParser.GetQualityLocKey(_selectedPatient.Quality));
         _selectedPatientQualityTm.color = _uiGraphicsSo.GetQualityColor(_selectedPatient.Quality);
         _uniquePatientRemainingDaysLs.transform.parent.gameObject.SetActive(false);
      }

      // Unique patients share one graphics set. Other patients index the per-quality array by the
      // integer value of their Quality.
      PatientQualityGraphics patientQualityGraphics = _selectedPatient.IsUnique ? _uiGraphicsSo.uniquePatientQualityGraphics : _uiGraphicsSo.patientToggleGraphicsPerQuality[(int) _selectedPatient.Quality];
      // Theme colour: chargedInstant for unique patients, titleWhite for NORMAL quality, and the
      // quality colour otherwise.
      Color selectedPatientThemeColor = _selectedPatient.IsUnique ? _uiGraphicsSo.chargedInstant : _selectedPatient.Quality == Quality.NORMAL ? _uiGraphicsSo.titleWhite : _uiGraphicsSo.GetQualityColor(_selectedPatient.Quality);
      _selectedPatientPortraitFrame.sprite = patientQualityGraphics.portraitFrame;
      _selectedPatientPortraitFrame.color = _selectedPatient.IsUnique ? _uniquePatientFrameColor : selectedPatientThemeColor;
      _selectedPatientPortraitLine.color = selectedPatientThemeColor;
      _selectedPatientQualityOutline.color = selectedPatientThemeColor;
      _selectedPatientName.color = selectedPatientThemeColor;
      
      
      // Normal procedural patients get no banners and no quality gradient. All others get the
      // banner sprite and theme colour, and their gradient is turned on.
      if (!_selectedPatient.IsUnique && _selectedPatient.Quality == Quality.NORMAL) {
         _selectedPatientQualityBannerTop.gameObject.SetActive(false);
         _selectedPatientQualityBannerBot.gameObject.SetActive(false);
         _selectedPatientQualityGradient.gameObject.SetActive(false);
      } else {
         _selectedPatientQualityBannerTop.sprite = patientQualityGraphics.banner;
         _selectedPatientQualityBannerBot.sprite = patientQualityGraphics.banner;
         _selectedPatientQualityBannerTop.color = selectedPatientThemeColor;
         _selectedPatientQualityBannerBot.color = selectedPatientThemeColor;
         _selectedPatientQualityGradient.EffectGradient = patientQualityGraphics.selectedBgQualityGradient;
         _selectedPatientQualityBannerTop.gameObject.SetActive(false);
         _selectedPatientQualityBannerBot.gameObject.SetActive(false);
         _selectedPatientQualityGradient.gameObject.SetActive(true);
      }

      // When there is no objective description, the text names the boss, coloured as an enemy, or
      // falls back to a generic line.
      if (!string.IsNullOrEmpty(_selectedPatient.MapData.mapObjective.objectiveDesc)) {
         _selectedPatientObjectiveValueTm.text = _selectedPatient.MapData.mapObjective.GetBaseDesc(_selectedPatient.IsUnique);
      } else {
         _selectedPatientObjectiveValueTm.text = string.IsNullOrEmpty(_selectedPatient.MapData.mapObjective.bossId) ? "Abcise the patient's core suffering" : "Abcise the patient's " + DescriptionParser.ColoredText(_selectedPatient.MapData.mapObjective.bossId, DescColorType.Enemy);
      }

      Tier tier = _proceduralGenerationSO.GetTier(_selectedPatient.MapData.averageDifficultyScore);
      LocUtility.Instance.UpdateLocVar(_selectedPatientTierValueLs, "tier", GetTierString(_selectedPatient));
      
      string estimatedDifficultyLocKey = GetEstimatedDifficultyLocKey(_selectedPatient);
      _isSelectedPatientDeadlyOrHarder = false;
      
      // The estimated difficulty key fills the "difficulty" variable of the same localized string
      // that shows the tier.
      LocUtility.Instance.UpdateLocVarWithLocString(_selectedPatientTierValueLs, "difficulty", estimatedDifficultyLocKey);
      
      LocUtility.Instance.UpdateLocKey(_selectedPatientMapSizeValueLs, DescriptionParser.GetTranspositionLengthLocKey(_selectedPatient.MapData.mapSize));
      
      BiomeData biomeData =_biomeSo.GetBiomeData(_selectedPatient.MapData.biome);
      var subBiomeLocKey = DescriptionParser.GetSubBiomeLocKey(_selectedPatient.MapData.subBiomes);
      // A non-empty sub-biome key takes priority over the main biome key.
      LocUtility.Instance.UpdateLocKey(_selectedPatientBiomeValueLs, string.IsNullOrEmpty(subBiomeLocKey) ? DescriptionParser.GetBiomeLocKey(_selectedPatient.MapData.biome) : subBiomeLocKey);
      
      BiomeEnvironmentData biomeEnvironmentData = biomeData.GetSubBiomeOrDefaultEnvironmentData(_selectedPatient.MapData.subBiomes);
      _selectedPatientBiomeValueTm.color = biomeEnvironmentData.patientsMenuTextColor;
      _selectedPatientBiomeBannerBg.color = biomeEnvironmentData.patientsMenuBgColor;
      _selectedPatientBiomeBanner.sprite = biomeData.patientUiBanner;

      _selectedPatientRecoLvlTm.text = GetPatientRecommendedLevel(_selectedPatient, _enhanceLevel);
      
      // The affix area is hidden when there are no affixes. All displays are cleared, then the
      // first ones are filled in the order of the affix dictionary's keys.
      _patientAffixParent.gameObject.SetActive(_selectedPatient.Affixes != null && _selectedPatient.Affixes.Count > 0);
      foreach (PatientAffixUiDisplay patientAffixUiDisplay in _patientAffixUiDisplays) {
         patientAffixUiDisplay.ToggleAffix(false);
      }

      if (_selectedPatient.Affixes != null) {
         List<PatientAffixData> patientAffixDataList = new List<PatientAffixData>();

         foreach (string id in _selectedPatient.Affixes.Keys) {
            patientAffixDataList.Add(_gameDataDatabase.GetPatientAffixInstance(id));
         }

         for (int i = 0; i < patientAffixDataList.Count; i++) {
            if (i < _patientAffixUiDisplays.Count) {
               _patientAffixUiDisplays[i].DisplayAffix(patientAffixDataList[i]);
            }
         }
      }
      
      // The story is shown for unique patients whose Name is not yet in uniquePatientsMet.
      bool uniquePatientStoryToDisplay = _selectedPatient.IsUnique && !_gameState.progressionState.uniquePatientsMet.Contains(_selectedPatient.Name);
      TogglePatientInformation(uniquePatientStoryToDisplay, _patientStoryGroup);
      TogglePatientInformation(!uniquePatientStoryToDisplay, _patientInformationGroup);

      _patientSumUpDialogueTm.text = "\"" + LocUtility.Instance.GetLocStringText(_selectedPatient.PatientStory.SumUpDialogueLine) + "\"";
      
      Sprite objectiveIconSprite = _iconsSo.GetObjectiveTypeIcon(_selectedPatient.MapData.mapObjective.objectiveType);
      _selectedPatientObjectiveIconRight.sprite = objectiveIconSprite;
      _selectedPatientObjectiveIconLeft.sprite = objectiveIconSprite;
      _selectedPatientObjectiveIconCenter.sprite = objectiveIconSprite;
      
      if (uniquePatientStoryToDisplay) {
         // The name is added here and "Encountered patient" is sent once, so selecting this
         // patient again later goes straight to the information view.
         if (_selectedPatient.PatientStory?.StoryText != null && _selectedPatient.PatientStory.StoryText.Length > 0) {
            // first time meeting
            if (!_gameState.progressionState.uniquePatientsMet.Contains(_selectedPatient.Name)) {
               Notify("Encountered patient", _selectedPatient.Id);
               _gameState.progressionState.uniquePatientsMet.Add(_selectedPatient.Name);
            }

            // The sound only plays once the first map has been finished.
            if (_gameState.progressionState.hasFinishedFirstMap) {
               _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Unique patient");
            }
            
            _nextStoryIndexButtonText.text = _selectedPatient.PatientStory.StoryText.Length == 1 ? LocUtility.Instance.GetLocStringText("patientMenu_haveALook") : LocUtility.Instance.GetLocStringText("patientMenu_next");
            _writingStory = true;
            _selectedPatientStoryText.text = "";
            _selectedPatientStoryName.text = _selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient) : _selectedPatient.Name;
            _selectedPatientStoryTrivia.text = LocUtility.Instance.GetLocStringText(_selectedPatient.Trivia);
            
            Debug.Log("_isStorytellingModeUp = " + IsStorytellingModeUp);
            // When already in storytelling, for example when switching from one new unique patient
            // to another, the text is typed at once. Otherwise the mode is opened and the text
            // appears when the panel tween completes.
            if (IsStorytellingModeUp) {
               _selectedPatientDisplayedStoryAnim.ShowText(_selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient.PatientStory.StoryText[0]) : _selectedPatient.PatientStory.StoryText[0]);
            } else {
               ToggleUniquePatientStorytellingMode(true, _selectedPatient.IsUnique ? LocUtility.Instance.GetLocStringText(_selectedPatient.PatientStory.StoryText[0]) : _selectedPatient.PatientStory.StoryText[0]);
            }
         }
      } else {
         // A patient without a story closes storytelling if it is open. Otherwise the header lock
         // is simply lifted.
         if (IsStorytellingModeUp) {
            ToggleUniquePatientStorytellingMode(false, "");
         } else {
            _menuHeader.SetHeaderLock(false);
         }
      }
      
      _selectedPatientStoryPortrait.sprite = _selectedPatientPortrait.sprite;

      // These raw values are overwritten by UpdateEnhanceLevel at the end of this method once an
      // enhance level above 0 applies.
      _selectedPatientCurrencyRewardText.text = _selectedPatient.MapData.mapReward.currency.ToString("N0");
      _selectedPatientXpRewardText.text = _selectedPatient.MapData.mapReward.experience.ToString();

      // The label is hidden when there are no reward items. It shows the item count when
      // choiceCount is negative or larger than the count, and choiceCount otherwise. For example,
      // with 3 items: -1 shows 3, 2 shows 2 and 5 shows 3.
      if (_selectedPatient.MapData.mapReward.items == null || _selectedPatient.MapData.mapReward.items.Count == 0) {
         _rewardChoiceCountTm.transform.parent.gameObject.SetActive(false);
      } else if (_selectedPatient.MapData.mapReward.choiceCount < 0 || _selectedPatient.MapData.mapReward.choiceCount > _selectedPatient.MapData.mapReward.items.Count) {
         _rewardChoiceCountTm.text = _selectedPatient.MapData.mapReward.items.Count.ToString();
         _rewardChoiceCountTm.transform.parent.gameObject.SetActive(true);
      } else {
         _rewardChoiceCountTm.text = _selectedPatient.MapData.mapReward.choiceCount.ToString();
         _rewardChoiceCountTm.transform.parent.gameObject.SetActive(true);
      }

      int numberRewardDraggables = _selectedPatientRewardItems.Length;

      // Items beyond the number of draggables are not shown; the mismatch is only logged.
      if (_selectedPatient.MapData.mapReward.items != null && _selectedPatient.MapData.mapReward.items.Count > numberRewardDraggables) {
         WLog.LogError("Error: patient has more reward items than there are generic item draggables on the menu (" + _selectedPatient.MapData.mapReward.items.Count + " rewards vs " + numberRewardDraggables + " draggables)");
      }
      
      // Slots with a matching reward item get it and the remaining slots are cleared, so nothing
      // from the previous patient is left behind.
      for (int i = 0; i < numberRewardDraggables; i++) {
         if (_selectedPatient.MapData.mapReward.items != null && _selectedPatient.MapData.mapReward.items.Count > i) {
            _selectedPatientRewardItems[i].AssignNewObject(_selectedPatient.MapData.mapReward.items[i]);
         }
         else {
            _selectedPatientRewardItems[i].ClearItem();
         }
      }
      // Clamps the level for this patient and redraws the enhance buttons, rewards and recommended
      // level.
      UpdateEnhanceLevel(_enhanceLevel);
      
      TogglePatientInformation(true, _selectedPatientGroup);
   }

   /// <summary>
   /// Optionally regenerates patients (a full reset first passes one day), stores the list on the
   /// hub state and saves. Then it rebuilds every slot's portrait, silhouette and toggle, updates
   /// the capacity text and clears the selection.
   /// </summary>
   private void UpdatePatients(bool generateNewPatients, bool forceResetAll, bool saveHubData) {
      WLog.Log($"UpdatePatients generateNewPatients = {generateNewPatients}; forceResetAll = {forceResetAll}");
      
      if (generateNewPatients) {
         if (forceResetAll) {
            PassTimeForPatients(1);
         }
         _patientsManager.GenerateNewPatients(forceResetAll);
         _gameState.hubState.currentPatients = _patientsManager.currentPatients;
         if (saveHubData) {
            _gameState.SaveHubData(false);
         }
      }

      // All silhouettes are hidden first, and only slots holding a patient turn theirs back on.
      foreach (SpriteRenderer silhouette in _silhouettes) {
         silhouette.gameObject.SetActive(false);
      }
      for (int i = 0; i < _maxPatientToggle; i++) {
         // Slots past the end of the list, or every slot when the list is null, stay disabled.
         if (_patientsManager.currentPatients == null || i >= _patientsManager.currentPatients.Count) {
            _patientToggles[i].Disable();
            _patientToggles[i].Disable();
         } else {
            Patient patient = _patientsManager.currentPatients[i];

            // Unique patients take their portrait and silhouette from graphics looked up by Id.
            // Procedural ones build a portrait from their type and indices and take a silhouette
            // from the list chosen by type.
            if (patient.IsUnique) {
               UniquePatientGraphics uniquePatientGraphics = _patientsSo.GetUniquePatientGraphics(patient.Id);
               patient.PatientGraphics.Portrait = uniquePatientGraphics.portrait;
               _silhouettes[i].sprite = uniquePatientGraphics.silhouette;
            } else {
               switch (patient.PatientGraphics.Type) {
                  case PatientGraphics.eType.youngMan:
                     patient.PatientGraphics.Portrait = _patientsSo.GetYoungManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.maleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
                  case PatientGraphics.eType.youngWoman:
                     patient.PatientGraphics.Portrait = _patientsSo.GetYoungWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.femaleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
                  case PatientGraphics.eType.oldMan:
                     patient.PatientGraphics.Portrait = _patientsSo.GetOldManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.maleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
                  case PatientGraphics.eType.oldWoman:
                     patient.PatientGraphics.Portrait = _patientsSo.GetOldWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.femaleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
                  case PatientGraphics.eType.silentMan:
                     patient.PatientGraphics.Portrait = _patientsSo.GetSilentManPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.femaleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
                  case PatientGraphics.eType.silentWoman:
                     patient.PatientGraphics.Portrait = _patientsSo.GetSilentWomanPortrait(patient.PatientGraphics.PortraitIndex, patient.PatientGraphics.PortraitVariantIndex);
                     _silhouettes[i].sprite = _patientsSo.femaleSilhouettes[patient.PatientGraphics.SilhouettteIndex];
                     break;
               }
            }
            
            _silhouettes[i].gameObject.SetActive(true);
            
            PatientToggle patientToggle = _patientToggles[i];
            _patientToggles[i].Disable();
            
            // A patient is featured when an in-progress objective names this unique patient's Id,
            // or when an objective about patients with a trait names a key in this patient's
            // affixes. For example, an objective targeting trait "X" features every patient whose
            // Affixes contain "X".
            bool patientFeaturedByObjective = false;
            List<Objective> transpositionObjectives = _gameState.progressionState.objectivesInProgress
               .Where(x => x.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeSpecificPatientX
                           || x.data.completionConditionType ==
                           ObjectiveData.CompletionConditionType.transposeXPatientsWithTrait).ToList();
            if (!transpositionObjectives.NullOrEmpty()) {
               if (patient.IsUnique && transpositionObjectives.Find(x => x.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeSpecificPatientX && x.data.stringTarget == patient.Id) != null) {
                  patientFeaturedByObjective = true;
               } else {
                  foreach (Objective obj in transpositionObjectives) {
                     if (obj.data.completionConditionType == ObjectiveData.CompletionConditionType.transposeXPatientsWithTrait && patient.Affixes != null &&
                         patient.Affixes.ContainsKey(obj.data.stringTarget)) {
                        patientFeaturedByObjective = true;
                        break;
                     }
                  }
               }
            }
            
            patientToggle.SetNewPatient(patient, patient.PatientGraphics.Portrait, _proceduralGenerationSO, patientFeaturedByObjective);
            patientToggle.Enable();
            // Each filled slot starts enabled but unticked, matching the cleared selection below.
            patientToggle.Toggle(false);
         }
      }

      Mitevel.Attribute maxCapacity = _gameState.hubState.alterthoughtState.GetAttribute("Max patient capacity");
      // Shows the count over the capacity attribute, or over 4 when the attribute is missing. For
      // example, 3 patients with no attribute give "3/4". A null list leaves the count part empty.
      _waitingRoomPatientCountTm.text = _patientsManager.currentPatients?.Count + "/" + (maxCapacity?.CurrentValue ?? 4);
      _selectedPatient = null;
   }

   /// <summary>
   /// Maps the average difficulty score to a tier, then to its label variable.
   /// </summary>
   public string GetTierString(Patient patient) {
      return DescriptionParser.GetTierVarLabel(_proceduralGenerationSO.GetTier(patient.MapData.averageDifficultyScore));
   }

   /// <summary>
   /// The character state turns the hidden difficulty score, the tier and the average score into an
   /// estimated difficulty key.
   /// </summary>
   public string GetEstimatedDifficultyLocKey(Patient patient) {
      Tier tier = _proceduralGenerationSO.GetTier(patient.MapData.averageDifficultyScore);
      int hiddenDifficultyScore = patient.MapData.hiddenDifficultyScore;
      return _gameState.characterState.GetPlayerDifficultyLocKey(hiddenDifficultyScore, tier,
         patient.MapData.averageDifficultyScore);
   }

   /// <summary>
   /// Maps each estimated difficulty key to a UI colour. Any other key gives black.
   /// </summary>
   public Color GetEstimatedDifficultyTmColorFromLocKey(string locKey) {
      switch (locKey) {
         case "estimatedDifficulty_simple":
            return _uiGraphicsSo.labelGrey;
         case "estimatedDifficulty_manageable":
            return _uiGraphicsSo.titleWhite;
         case "estimatedDifficulty_challenging":
            return _uiGraphicsSo.neutralYellow;
         case "estimatedDifficulty_deadly":
            return _uiGraphicsSo.highlightPink;
         case "estimatedDifficulty_impossible":
            return _uiGraphicsSo.errorRed;
         default:
            return Color.black;
      }
   }
   
   /// <summary>
   /// Alpha and active state always change together, so a hidden group is both invisible and
   /// inactive.
   /// </summary>
   private void TogglePatientInformation(bool state, CanvasGroup group) {
      group.alpha = state ? 1 : 0;
      group.gameObject.SetActive(state);
   }

   /// <summary>
   /// Direct index into the current patient list.
   /// </summary>
   public Patient GetPatient(int index) {
      return _patientsManager.currentPatients[index];
   }

   public void TogglePatientIndex(int index) {
      // Re-ticks the toggle in that slot.
      _patientToggles[index].Retoggle();
   }

   private void InitializePatientSilhouettes() {
      _silhouettes = new List<SpriteRenderer>();
      for (int i = 0; i < _patientSilhouetteParent.childCount; i++) {
         _silhouettes.Add(_patientSilhouetteParent.GetChild(i).GetComponent<SpriteRenderer>());
      }
   }
   
   /// <summary>
   /// The first press finishes the line being typed and the next press advances the story, since
   /// the typewriter callback clears _writingStory.
   /// </summary>
   public void ProcessNextInput() {
      if (_writingStory) {
         _selectedPatientDisplayedStoryAnim.SkipTypewriter();
      } else {
         NextStoryStep();
      }
   }

   /// <summary>
   /// Places the tooltip on the hovered affix, offset upward by half its height minus 5. For
   /// example, a height of 60 gives an offset of 25. The data comes from the list cached in
   /// TogglePatient, at the same index.
   /// </summary>
   public void DisplayAffixTooltip(int index) {
      _patientAffixTooltipAutoPositionParameters.Origin = _patientAffixUiDisplays[index].rt;
      _patientAffixTooltipAutoPositionParameters.OriginOffset = new Vector2(0, _patientAffixUiDisplays[index].rt.sizeDelta.y / 2 - 5);
      
      PatientAffixData patientAffixData = _selectedPatientAffixData[index];
      _patientAffixTooltipWidget.DisplayTooltip(patientAffixData, _patientAffixTooltipAutoPositionParameters);
   }

   public void HideAffixTooltip() {
      _patientAffixTooltipWidget.ToggleTooltip(false);
   }

   /// <summary>
   /// Called when the typewriter finishes, so the next input advances instead of skipping.
   /// </summary>
   public void StoryTypewriterCallback() {
      _writingStory = false;
   }

   /// <summary>
   /// Does nothing when the mode is already in the requested state. Turning it on takes a hard
   /// input lock, blocks clicks with the fader, disables transposing, fades and moves the panel
   /// over 1 s and types the text once the move ends. Turning it off keeps those blocks during the
   /// 0.3 s return, and the off callback lifts them.
   /// </summary>
   private void ToggleUniquePatientStorytellingMode(bool isOn, string text) {
      if (IsStorytellingModeUp == isOn) return;
            
      IsStorytellingModeUp = isOn;
      
      Utility.TryKillTween(_patientStoryFadeTween);
      Utility.TryKillTween(_patientStoryMovementTween);

      if (isOn) {
         _patientStoryLockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
         _storyFader.raycastTarget = true;
         _transposeButton.interactable = false;
         _patientStoryFadeTween = _storyFader.DOFade(1, 1f);
         _patientStoryMovementTween = _selectedPatientRt.DOAnchorPos(_patientStorytellingSelectedPatientPanelPosition, 1f).OnComplete(() => { UniquePatientStorytellingModeOnCallback(text); });
         _menuHeader.SetHeaderLock(true);
      } else {
         _storyFader.raycastTarget = true;
         _transposeButton.interactable = false;
         _menuHeader.SetHeaderLock(true);
         _patientStoryFadeTween = _storyFader.DOFade(0f, .3f);
         _patientStoryMovementTween = _selectedPatientRt.DOAnchorPos(_originalSelectedPatientPanelPosition, .3f).OnComplete(UniquePatientStorytellingModeOffCallback);
      }
   }
   
   private void UniquePatientStorytellingModeOnCallback(string text) {
      _selectedPatientDisplayedStoryAnim.ShowText(text);
   }

   /// <summary>
   /// Restores the transpose button, the header and raycasts, then releases the storytelling input
   /// lock if this mode still holds it.
   /// </summary>
   private void UniquePatientStorytellingModeOffCallback() {
      _transposeButton.interactable = true;
      _menuHeader.SetHeaderLock(false);
      _storyFader.raycastTarget = false;
      
      if (_patientStoryLockId != -1) {
         GameFlowManager.Instance.ReleaseLockLevel(_patientStoryLockId);
         _patientStoryLockId = -1;
      }
   }

   /// <summary>
   /// Clamps the value to between 0 and the lower of the enhancer level and
   /// maximumEnhanceLevelDone+1. For example, with an enhancer level of 10 and 3 levels done the
   /// cap is 4, so ButtonEnhanceUp10 from 4 stays at 4. A patient must be selected, since its map
   /// data is read.
   /// </summary>
   public void UpdateEnhanceLevel(int value) {
      value = Mathf.Clamp(value, 0, Mathf.Min(_gameState.progressionState.neuralActivityEnhancerLevel, _gameState.progressionState.maximumEnhanceLevelDone+1));
      _enhanceLevel = value;
      _enhanceTm.text = _enhanceLevel.ToString();

      _selectedPatientRecoLvlTm.text = GetPatientRecommendedLevel(_selectedPatient, value);
      
      // Raising is allowed below both caps, and only for patients that can be enhanced. All three
      // up buttons share this state, and all three down buttons share the level > 0 test.
      _enhanceUpButton.interactable = _enhanceLevel < _gameState.progressionState.neuralActivityEnhancerLevel && _enhanceLevel <= _gameState.progressionState.maximumEnhanceLevelDone && _selectedPatient.MapData.canBeEnhanced;
      _enhanceUp10Button.interactable = _enhanceUpButton.interactable;
      _enhanceUpMaxButton.interactable = _enhanceUpButton.interactable;
      _enhanceDownButton.interactable = _enhanceLevel > 0;
      _enhanceDown10Button.interactable = _enhanceDownButton.interactable;
      _enhanceDownMinButton.interactable = _enhanceDownButton.interactable;
      
      // Previews the multiplied rewards. For example, 200 XP with xpMult 1.5 shows "300".
      if (_enhanceLevel > 0) {
         NeuralActivityEnhancerParams neuralActivityEnhancerParams = _proceduralGenerationSO.GetNeuralEnhanceParams(_enhanceLevel);
         _selectedPatientCurrencyRewardText.text = Mathf.RoundToInt(_selectedPatient.MapData.mapReward.currency*neuralActivityEnhancerParams.currencyMult).ToString("N0");
         _selectedPatientXpRewardText.text = Mathf.RoundToInt(_selectedPatient.MapData.mapReward.experience*neuralActivityEnhancerParams.xpMult).ToString("N0");
      } else {
         _selectedPatientCurrencyRewardText.text = _selectedPatient.MapData.mapReward.currency.ToString("N0");
         _selectedPatientXpRewardText.text = _selectedPatient.MapData.mapReward.experience.ToString("N0");
      }
   }

   public void ButtonEnhanceUp() {
      // Every button goes through UpdateEnhanceLevel, so steps of 10 and the max button are
      // clamped the same way.
      UpdateEnhanceLevel(_enhanceLevel+1);
   }
   
   public void ButtonEnhanceUp10() {
      UpdateEnhanceLevel(_enhanceLevel+10);
   }
   
   public void ButtonEnhanceMin() {
      UpdateEnhanceLevel(0);
   }
   
   public void ButtonEnhanceMax() {
      // Asks for the highest level done plus one, which the clamp further limits to the enhancer
      // level.
      UpdateEnhanceLevel(_gameState.progressionState.maximumEnhanceLevelDone+1);
   }

   public void ButtonEnhanceDown() {
      UpdateEnhanceLevel(_enhanceLevel-1);
   }
   
   public void ButtonEnhanceDown10() {
      UpdateEnhanceLevel(_enhanceLevel-10);
   }

   /// <summary>
   /// For a patient that cannot be enhanced, the level is forced to 0 and every enhance button is
   /// disabled.
   /// </summary>
   public void UpdateEnhanceLevelAvailable() {
      if (_selectedPatient == null) {
         return;
      }
      
      if (!_selectedPatient.MapData.canBeEnhanced) {
         _enhanceLevel = 0;
         _enhanceTm.text = _enhanceLevel.ToString();
         _enhanceDownButton.interactable = false;
         _enhanceUpButton.interactable = false;
         _enhanceUp10Button.interactable = false;
         _enhanceDown10Button.interactable = false;
         _enhanceUpMaxButton.interactable = false;
         _enhanceDownMinButton.interactable = false;
         return;
      }
      
      
      // Levels from 0 to the enhancer level are scanned upward. A level is unlocked when it is at
      // most maximumEnhanceLevelDone+1 and at least the patient's MinNeuralEnhance. If the current
      // level is locked it becomes -1, and the next unlocked level is picked instead. For example,
      // a level of 0 with a minimum of 2 becomes 2. If no later level is unlocked the value stays
      // -1 until UpdateEnhanceLevel clamps it to 0.
      for (int i = 0; i <= _gameState.progressionState.neuralActivityEnhancerLevel; i++) {
         bool isOptionUnlocked = i <= _gameState.progressionState.maximumEnhanceLevelDone+1 && !(i < _selectedPatient.MinNeuralEnhance);
         
         if (i == _enhanceLevel && !isOptionUnlocked) {
            _enhanceLevel = -1;
         }
         
         if (isOptionUnlocked && _enhanceLevel == -1) {
            _enhanceLevel = i;
         }
      }
   }

   /// <summary>
   /// The base level depends on the tier: 2, 10, 20 or 30 for T0 to T3, and 0 for any other tier.
   /// Boss objectives add 2, then the quality's integer value is added, plus 5 per enhance level.
   /// For example, T1 with a boss, a quality value of 2 and enhance 1 gives 19.
   /// </summary>
   private string GetPatientRecommendedLevel(Patient patient, int enhanceLvl) {
      int recommendedLevel = 0;
      Tier tier = _proceduralGenerationSO.GetTier(patient.MapData.averageDifficultyScore);
      
      switch (tier) {
         case Tier.T0:
            recommendedLevel = 2;
            break;
         case Tier.T1:
            recommendedLevel = 10;
            break;
         case Tier.T2:
            recommendedLevel = 20;
            break;
         case Tier.T3:
            recommendedLevel = 30;
            break;
      }

      if (patient.MapData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillBossEntity) {
         recommendedLevel += 2;
      }

      recommendedLevel += (int) patient.Quality;
      recommendedLevel += (enhanceLvl * 5); //each enhance level increases reco by 5
      
      string finalString;
      // The colour follows the gap between this level and the player's level: -5 or less is grey,
      // -4 to 4 white, 5 to 9 yellow and 10 or more red. For example, 19 against a player at level
      // 12 gives a gap of 7, so yellow.
      int diff = (recommendedLevel - _gameState.characterState.characterData.LevelData.Level);

      if (diff <= -5) {
         finalString = _uiGraphicsSo.ColoredText(LocUtility.Instance.GetLocStringText("patientsMenu_recommendeLvl").Replace("{value}", recommendedLevel.ToString()), _uiGraphicsSo.labelGrey);
      }
      else if (diff > -5 && diff < 5) {
         finalString = _uiGraphicsSo.ColoredText(LocUtility.Instance.GetLocStringText("patientsMenu_recommendeLvl").Replace("{value}", recommendedLevel.ToString()), _uiGraphicsSo.titleWhite);
      }
      else if (diff >= 5 && diff < 10) {
         finalString = _uiGraphicsSo.ColoredText(LocUtility.Instance.GetLocStringText("patientsMenu_recommendeLvl").Replace("{value}", recommendedLevel.ToString()), _uiGraphicsSo.maintenanceYellow);
      }
      else {
         finalString = _uiGraphicsSo.ColoredText(LocUtility.Instance.GetLocStringText("patientsMenu_recommendeLvl").Replace("{value}", recommendedLevel.ToString()), _uiGraphicsSo.errorRed);
      }
      
      return finalString;
   }

   /// <summary>
   /// Hidden until the "Rare patients" unlock is completed. It then shows the area's reputation,
   /// coloured as the quality with the same integer value, and the chance of each of the five
   /// patient qualities.
   /// </summary>
   private void UpdateReputationDisplay() {
      if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Rare patients")) {
         _reputationTm.transform.parent.gameObject.SetActive(false);
         return;
      }
      _reputationTm.transform.parent.gameObject.SetActive(true);
      ReputationLevel reputationValue = _gameState.hubState.areaStates[_gameState.hubState.currentArea.Id].reputationLevel;
      
      string repLocKey = DescriptionParser.GetReputationLocKey(reputationValue);
      _reputationTm.text = DescriptionParser.QualityColoredText(LocUtility.Instance.GetLocStringText(repLocKey), (Quality) reputationValue);
      
      ReputationLevelData reputationData = _gameState.hubState.currentArea.ReputationLevelData[reputationValue];

      // One probability is asked for per quality that is not excluded: five minus the number of
      // excluded qualities.
      List<float> percents = _proceduralGenerationSO.GetPercentProbabilities(
         reputationData.patientQualityProbabiltyFactor,
         5 - (reputationData.excludedPatientQualityLevels?.Count ?? 0));

      // percents holds one entry per non-excluded quality slot, in slot order. Guaranteed
      // qualities show "100%" whatever their probability.
      int percentIndex = 0;
      for (int i = 0; i < 5; i++) {
         int index = i;
         Quality quality = (Quality) index;
         if (reputationData.minimumPatientCountPerQuality != null && reputationData.minimumPatientCountPerQuality.ContainsKey(quality)) {
            _qualityProbTms[i].text = "100%";
            _qualityProbTms[i].color = Color.white;
            percentIndex++;
         }
         else if (reputationData.excludedPatientQualityLevels != null && reputationData.excludedPatientQualityLevels.Contains(quality)) {
            _qualityProbTms[i].text = "-";
            _qualityProbTms[i].color = _uiGraphicsSo.labelGrey;
         }
         else {
            // Values that reach 100% after scaling show "100%". Others keep one decimal, so 0.1234
            // shows "12.3%".
            if (percents[percentIndex] * 100 >= 100) {
               _qualityProbTms[i].text = "100%";
            }
            else {
               _qualityProbTms[i].text = (percents[percentIndex] * 100).ToString("F1") + "%";
            }
            percentIndex++;

            _qualityProbTms[i].color = Color.white;
         }
      }
   }

   /// <summary>
   /// Opens the transposer log entry for the objective's boss, or for its first target entity. This
   /// requires the "Transposer log" unlock, unlocked input and neither the logs menu nor the header
   /// being locked. Other objective types do nothing.
   /// </summary>
   public void OnObjectiveClick() {
      if (_selectedPatient?.MapData?.mapObjective == null) {
         return;
      }
         
      if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Transposer log")) {
         return;
      }
      if (GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED || _menuHeader.IsMenuLocked(MenuHeader.eMenu.TRANSPOSER_LOGS) || _menuHeader.IsHeaderLocked) return;

      string objectiveEntity;
      if (_selectedPatient.MapData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillBossEntity) {
         objectiveEntity = _selectedPatient.MapData.mapObjective.bossId;
      } else if (_selectedPatient.MapData.mapObjective.objectiveType == TranspositionObjective.ObjectiveType.KillEntities) {
         objectiveEntity = _selectedPatient.MapData.mapObjective.targetEntities.First().Key;
      } else {
         return;
      }

      if (_logsMenu.TryDisplayEntry(objectiveEntity)) {
         // The entry was found, so the header switches to menu toggle 7. Otherwise an error is
         // shown.
         _menuHeader.ToggleMenuToggle(7);
      } else {
         _errorWidget.DisplayError("error_logEntryNotUnlocked");
      }
   }

   /// <summary>
   /// Uses the same gates as OnObjectiveClick, so the examine cursor and sound only appear when a
   /// click would do something.
   /// </summary>
   public void OnObjectivePointerEnter() {
      if (_selectedPatient?.MapData?.mapObjective == null) {
         return;
      }
         
      if (!_gameState.progressionState.progressionUnlocks.HasCompleted("Transposer log")) {
         return;
      }
      if (GameFlowManager.Instance.InputLockLevel != InputLockLevel.UNLOCKED || _menuHeader.IsMenuLocked(MenuHeader.eMenu.TRANSPOSER_LOGS) || _menuHeader.IsHeaderLocked) return;
      if (_selectedPatient.MapData.mapObjective.objectiveType != TranspositionObjective.ObjectiveType.KillBossEntity && _selectedPatient.MapData.mapObjective.objectiveType != TranspositionObjective.ObjectiveType.KillEntities) return;
      
      _cursorManager.SwapToCursor(CursorManager.CursorType.Examine);
      _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
   }

   public void OnObjectivePointerExit() {
      // Also called from Hide, so closing the menu never leaves the examine cursor in place.
      _cursorManager.SwapToCursor(CursorManager.CursorType.Default);
   }
   
   /// <summary>
   /// Replaces any callback observer already attached.
   /// </summary>
   public void Attach(ICallbackObserver observer) {
      callbackObserver = observer;
   }

   /// <summary>
   /// Clears the callback observer whatever argument is passed.
   /// </summary>
   public void Detach(ICallbackObserver observer) {
      callbackObserver = null;
   }

   /// <summary>
   /// Hands the tag, subject and callback to the callback observer when there is one; otherwise the
   /// call does nothing.
   /// </summary>
   public void CallbackNotify(string tag, object subject, System.Action callback) {
      if (callbackObserver != null) {
         callbackObserver.Update(tag, subject, callback);
      }
   }
   
   /// <summary>
   /// The observer list is created here on first use, and the same observer can be added more than
   /// once.
   /// </summary>
   public void Attach(IObserver observer) {
      if (observers == null) {
         observers = new List<IObserver>();
      }
      observers.Add(observer);
   }

   public void Detach(IObserver observer) {
      observers.Remove(observer);
   }

   /// <summary>
   /// Sends the tag and object to each attached observer in the order they were attached.
   /// </summary>
   public void Notify(string tag, object obj) {
      foreach (var observer in observers) {
         observer.ReceiveNotification(tag, obj);
      }
   }
}

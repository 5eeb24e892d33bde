/*
 * Drives the mind tree screen, where the player spends learning points on a graph of nodes,
 * previews and reverts unlocks, confirms them into character data, refunds them for ponder shards,
 * breaks seal nodes with neural keys, and keeps several named tree states (mind sets) to switch
 * between. Initialize must run first: it loads or clones the tree, checks hashes, builds node
 * states and creates the staged-change list that the other methods use. A click goes through
 * OnNodeClick to PreviewUnlockNode, which only changes node visuals, _changedNodeIds and
 * _cachedPoints. ConfirmNodeChanges then applies each staged id through UnlockNode and saves,
 * while RevertNodeChanges rolls the visuals back. UpdateNodeState spreads each state change to
 * neighbouring nodes and recolours links through SetLinkState.
 */
#define ENABLE_LOGS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DG.Tweening;

using Newtonsoft.Json;

using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

using static AudioManager;
using static AudioSettings;

public class ProgressionTreeMenu : Menu, ISubject
{
    /// <summary>
    /// Display and progress state of a tree node. It is stored on each tree node, and SetLinkState
    /// also uses it to pick one of three link materials.
    /// </summary>
    public enum NodeState
    {
        LOCKED = 0,
        AVAILABLE = 1,
        UNLOCKED = 2,
    }

    [SerializeField]
    SerializableProgressionTree _progressionTree;
    [SerializeField]
    UIGraphicsScriptableObject _uiGraphicsSo;
    [SerializeField]
    private IconsScriptableObject _iconsSo;
    [SerializeField]
    private TMP_Dropdown _mindTreeDropdown;
    [SerializeField]
    private TMP_Dropdown _mindTreeDropdownPatientMenu;

    /// <summary>
    /// Menu nodes keyed by node id, taken from the importer. Each menu node's nodeLinks maps a
    /// neighbouring node id to the line renderer that draws the link between them.
    /// </summary>
    ProgressionTreeImporter.StringProgressionTreeMenuNodeDict _menuNodes;
    /// <summary>
    /// Last state given to each link renderer. SetLinkState compares against it so an unchanged
    /// state does not reassign the material.
    /// </summary>
    Dictionary<UILineRenderer, NodeState> _linkStates;

    GameState _gameState;
    GameDataDatabase _gameDataDb;
    PostProcessManager _postProcessManager;
    StatsMenuDisplay _statsMenuDisplay;
    GearMenu _gearMenu;
    NeuralShapingSubMenu _neuralForgeMenu;
    AudioManager _audioManager;
    MenuHeader _menuHeader;

    UICameraMovementManager _cameraMovementManager;
    MenuMark _menuMark;

    [SerializeField]
    private GameObject _hudGameobject;
    [SerializeField]
    private GameObject _treeResetPopup;
    [SerializeField]
    private GameObject _mindSetPurchasePopup;
    [SerializeField]
    private GameObject _mindSetRenamePopup;

    [SerializeField]
    private Vector2 _cameraXBoundaries;
    [SerializeField]
    private Vector2 _cameraYBoundaries;

    [SerializeField]
    private CanvasGroup _treeCg;
    [SerializeField]
    private GameObject _cameraBackground;

    [SerializeField]
    private Material _availableLinkMat;
    [SerializeField]
    private Material _traversedLinkMat;
    [SerializeField]
    private Material _unavailableLinkMat;

    [SerializeField]
    private ErrorWidget _errorWidget;
    [SerializeField]
    private RectTransform _tooltipRT;
    private ProgressionTreeTooltipWidget _tooltipWidget;
    private UIUtility.AutoPositionParameters _tooltipAutoPoseParameters;

    private SimpleItemTooltipWidget _simpleItemTooltipWidget;

    [Header("Points")]
    [SerializeField]
    TextMeshProUGUI _availablePoints;
    [SerializeField]
    TextMeshProUGUI _availablePointsLabel;
    [SerializeField]
    Button _saveChangesButton;
    [SerializeField]
    Button _revertChangesButton;

    [Header("Display animation parameters")]
    [SerializeField]
    private float _displayZoomAnimationStartingOrthoSize;
    [SerializeField]
    private float _displayZoomAnimationDuration;
    [SerializeField]
    private float _displayZoomAnimationTargetOrthoSize;
    [SerializeField]
    private Ease _displayZoomAnimationEaseType;

    [Header("Respec")]
    [SerializeField]
    Button _refundAllButton;
    [SerializeField]
    GenericItemDraggable _ponderShardsDraggable;
    [SerializeField]
    private TextMeshProUGUI _refundAllCostText;
    [SerializeField]
    GameObject _refundConfirmationPopup;
    [SerializeField]
    private TextMeshProUGUI _refundConfirmationPopupWarning;
    [SerializeField]
    private GameObject _refundConfirmationPopupDismantleWarningGo;
    [SerializeField]
    private TextMeshProUGUI _refundConfirmationPopupDismantleWarningTm;
    [SerializeField]
    private List<string> _nodesThatDismantleSkills;

    [Header("New mind set")]
    [SerializeField]
    Button _addNewTreePage;
    [SerializeField]
    TextMeshProUGUI _addNewTreePageText;
    [SerializeField]
    TextMeshProUGUI _addNewTreePageWarningText;
    [SerializeField]
    Button _newTreePageConfirmationButton;
    [SerializeField]
    private Button _mindSetRenameConfirm;
    [SerializeField]
    private TextMeshProUGUI _mindSetRenameConfirmText;
    [SerializeField]
    protected TMP_InputField _mindSetRenameInputField;

    /// <summary>
    /// Used with Mathf.Min, so a paid refund costs at most this many shards. With refundCount 0,
    /// Min(0 + 1, 1) = 1, and with refundCount 5 it is still 1.
    /// </summary>
    private const int MAX_FULL_REFUND_SHARD_COST = 1;
    /// <summary>
    /// GetNewMindSetCost returns INITIAL_MIND_SET_COST + MIND_SET_COST_INCREASE * (setCount - 1).
    /// One existing set costs 3 shards for the next, two cost 5, three cost 7.
    /// </summary>
    private const int INITIAL_MIND_SET_COST = 3;
    private const int MIND_SET_COST_INCREASE = 2;
    /// <summary>
    /// ButtonPurchaseNewMindSet disables the confirm button once the list holds this many tree
    /// states.
    /// </summary>
    private const int MAX_MIND_SET_COUNT = 10;
    /// <summary>
    /// MindSetRenameInputFieldCallback disables confirmation above this length, so 16 characters
    /// are accepted and 17 are refused.
    /// </summary>
    private const int MIND_SET_NAME_MAX_CHAR_COUNT = 16;

    [Header("Mind seal")]
    [SerializeField]
    GameObject _mindSealBreakConfirmationPopup;
    [SerializeField]
    LocalizeStringEvent _mindSealBreakConfirmationPopupLs;
    [SerializeField]
    private Transform _neuralKeyDisplayParent;
    /// <summary>
    /// Filled from the children of _neuralKeyDisplayParent in child order. Index i is paired with
    /// _neuralKeyTypes[i], and lock tiers map to index 2 - tier.
    /// </summary>
    private List<GenericItemDraggable> _neuralKeyDraggables;
    /// <summary>
    /// Neural key item types sorted by descending tier, so they line up index for index with
    /// _neuralKeyDraggables.
    /// </summary>
    private List<SimpleItemizable> _neuralKeyTypes;

    [SerializeField]
    private RectTransform _simpleItemTooltipRt;

    /// <summary>
    /// Captured only while it is still zero. Display can then raise the camera's max zoom by 4, and
    /// Hide can restore this first value.
    /// </summary>
    float _originalMaxOrthoSize;

    /// <summary>
    /// Id of the seal node whose break popup is open. It is set in OnNodeClick, used by
    /// ConfirmLockNodeUnlock, and cleared by confirm, cancel and Hide.
    /// </summary>
    private string _pendingLockNodeUnlockId;

    /// <summary>
    /// Ids of previewed but unsaved unlocks, in click order. InitializeNodeStates also borrows this
    /// list to hold the unlock order while it replays a tree during a switch.
    /// </summary>
    private List<string> _changedNodeIds;
    /// <summary>
    /// Points left after previews. It is copied into CurrentTreeState.availablePoints only in
    /// ConfirmNodeChanges, and reset from it on revert, display and tree change.
    /// </summary>
    private int _cachedPoints;
    private int _cachedPonderShards;

    public bool IsMenuUp { get { return _menuObject.activeInHierarchy; } }
	/// <summary>
	/// True while the reset popup is active. Initialize shows that popup when a tree hash mismatch
	/// forced a full refund.
	/// </summary>
	public bool HasTreeBeenReset { get { return _treeResetPopup.activeSelf; } }

	List<IObserver> observers;

	/// <summary>
	/// Node totals and unlocked-node totals per tree section, keyed by the section's int value.
	/// GetTreeSectionCompletionValue reads both dictionaries.
	/// </summary>
	private Dictionary<int, int> _nodeCountBySection = new();
	private Dictionary<int, int> _unlockedNodeCountBySection = new();

	/// <summary>
	/// Depends on Initialize having set _cameraMovementManager and _tooltipWidget.
	/// </summary>
	private void Update()
	{
		// Each branch runs only on a change, because it checks blocksRaycasts against camera
		// movement. While the camera moves, the tree takes no raycasts and the tooltip is hidden,
		// so dragging over nodes does not open tooltips.
		if (_cameraMovementManager.isMoving && _treeCg.blocksRaycasts)
		{
			_treeCg.blocksRaycasts = false;
            if (_tooltipRT.gameObject.activeInHierarchy)
            {
                _tooltipWidget.ToggleTooltip(false);
            }
		}
		else if (!_cameraMovementManager.isMoving && !_treeCg.blocksRaycasts)
		{
			_treeCg.blocksRaycasts = true;
            PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute(null, pointerEventData, ExecuteEvents.pointerExitHandler);
        }
	}

	/// <summary>
	/// Must run before Display, Update or any node interaction, since it stores the collaborators
	/// and builds link state, tooltips, key displays, node states and _changedNodeIds. When the
	/// importer hash and the serialized hash differ, it returns before any node setup.
	/// </summary>
	public void Initialize(
        GameState gameState, 
        GameDataDatabase gameDataDb, 
        DescriptionParser descriptionParser,
        GameDataSaveManager saveManager, 
        PostProcessManager postProcessManager, 
        StatsMenuDisplay 
        statsMenuDisplay, 
        GearMenu gearMenu, 
        NeuralShapingSubMenu neuralForgeMenu, 
        AudioManager audioManager, 
        MenuHeader menuHeader,
        MenuMark menuMark)
	{
		_gameState = gameState;
		_gameDataDb = gameDataDb;
		// The camera manager is looked up in the scene instead of being passed in like the other
		// collaborators.
		_cameraMovementManager = FindObjectOfType<UICameraMovementManager>();
		_postProcessManager = postProcessManager;
		_statsMenuDisplay = statsMenuDisplay;
		_gearMenu = gearMenu;
		_neuralForgeMenu = neuralForgeMenu;
		_audioManager = audioManager;
		_menuHeader = menuHeader;
		_menuMark = menuMark;

        _tooltipAutoPoseParameters = new UIUtility.AutoPositionParameters();
        // Tooltips align to the left and lower axes relative to the hovered node;
        // OnNodePointerEnter sets the origin.
        _tooltipAutoPoseParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER);

        _linkStates = new Dictionary<UILineRenderer, NodeState>();

        _tooltipWidget = new ProgressionTreeTooltipWidget(_tooltipRT, descriptionParser, Vector2.zero, Vector2.zero);
        _simpleItemTooltipWidget = new SimpleItemTooltipWidget(_simpleItemTooltipRt, _uiGraphicsSo, Vector2.zero, Vector2.zero);

        // Builds the key draggables before anything calls UpdateNeuralKeyDisplay.
        // UpdateMindTreePages, called further down, does call it and would find an empty list
        // otherwise.
        InitializeNeuralKeyDisplay();
        InitializePonderShardsDisplay();

		// retrieve original max zoom level
		if (_originalMaxOrthoSize == 0)
		{
			_originalMaxOrthoSize = _cameraMovementManager.GetMaxZoomLevel();
		}

        ProgressionTreeImporter importer = GetComponent<ProgressionTreeImporter>();
		_menuNodes = importer.menuNodes;

        // Tree data is read from the save file only the first time. Later calls reuse the tree
        // already held by the game state and skip the hash and reset checks.
        if (_gameState.progressionTreeData == null)
        {
            Database <SerializableProgressionTree> progressiontreesData = saveManager.GetDataFromFile<SerializableProgressionTree>();
            _gameState.progressionTreeData = progressiontreesData.GetData(importer.treeid);

            // The importer's hash describes the menu nodes in the scene. If it differs from the
            // serialized tree, node ids may not match, so setup stops here.
            if (importer.treeHash != _gameState.progressionTreeData.hash)
            {
                WLog.LogError($"Menu node tree hash = {importer.treeHash} vs serialized tree hash = {_gameState.progressionTreeData.hash}. Update the tree through the Importer.", WLog.LogLevel.fundamental);
                return;
            }
            // The menu works on the object returned by Clone, and writes node states there rather
            // than on _gameState.progressionTreeData.
            _progressionTree = (SerializableProgressionTree)_gameState.progressionTreeData.Clone();

            // Check hash (aka check modifications to progression tree). If different, refund everything (aka clear progressionTreeUnlocks if not null) ; and replace current by new hash
            if (string.IsNullOrEmpty(_gameState.characterState.CurrentTreeState.progressionTreeHash) || _gameState.characterState.CurrentTreeState.progressionTreeHash != importer.treeHash)
            {
                // Uses > 1 because InitializeNodeStates always adds the root id to the unlocks. A
                // list holding only the root has nothing to refund, so the popup stays hidden.
                if (_gameState.characterState.CurrentTreeState.progressionTreeUnlocks?.Count > 1)
                {
                    WLog.LogWarning("TALENT TREE _gameState.characterState.progressionTreeState.progressionTreeHash = " + _gameState.characterState.CurrentTreeState.progressionTreeHash, WLog.LogLevel.fundamental);
                    WLog.LogWarning("TALENT TREE importer.treeHash = " + importer.treeHash, WLog.LogLevel.fundamental);
                    WLog.LogWarning("TALENT TREE _gameState.characterState.progressionTreeState.progressionTreeUnlocks?.Count = " + _gameState.characterState.CurrentTreeState.progressionTreeUnlocks?.Count, WLog.LogLevel.fundamental);
                    _treeResetPopup.SetActive(true);
                    RefundAllInternal();
                    // The current tree was just refunded by RefundAllInternal. Every other tree
                    // state is reset directly: points back to level minus one, unlocks and used
                    // keys cleared, and the new hash stamped.
                    for (int i = 0; i < _gameState.characterState.progressionTreeStates.Count; i++)
                    {
                        if (_gameState.characterState.progressionTreeStates[i] != null &&
                            _gameState.characterState.progressionTreeStates[i] != _gameState.characterState.CurrentTreeState)
                        {
                            // For example, a level 6 character gets 5 points on each reset tree.
                            _gameState.characterState.progressionTreeStates[i].availablePoints = _gameState.characterState.characterData.LevelData.Level - 1;
                            _gameState.characterState.progressionTreeStates[i].progressionTreeUnlocks?.Clear();
                            _gameState.characterState.progressionTreeStates[i].usedMindKeys?.Clear();
                            _gameState.characterState.progressionTreeStates[i].progressionTreeHash = importer.treeHash;
                        }
                    }
                    _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
                }
                else
                {
                    _treeResetPopup.SetActive(false);
                }
            }
            else
            {
                _treeResetPopup.SetActive(false);
            }

            // A mark on the header signals unspent points. DebugUpdatePoints and
            // ConfirmNodeChanges hide it again once points reach zero.
            if (_gameState.characterState.CurrentTreeState.availablePoints > 0)
            {
                _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
            }
        }

        else
        {
            _progressionTree = (SerializableProgressionTree)_gameState.progressionTreeData.Clone();

            if (_gameState.characterState.CurrentTreeState.availablePoints > 0)
            {
                _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
            }
        }

		foreach (var node in _menuNodes.Values)
		{
            node.Initialize(this, _audioManager);
		}

        // The order matters. The dropdowns and key display come first; InitializeNodeStates then
        // sets the node states, may unlock the root and save; and the section and trinket counts
        // read those node states.
        UpdateMindTreePages();

        InitializeNodeStates();
        InitializeNodeSectionsCount();
        UpdateUnlockedNodeCountBySection();
        UpdateTrinketsUnlockCount();

        _addNewTreePageText.text = "x" + GetNewMindSetCost().ToString();
        // Shows x0 for a free refund, otherwise Min(refundCount, 1). UpdatePonderShards later
        // shows Min(refundCount + 1, 1) instead.
        _refundAllCostText.text = _gameState.characterState.CurrentTreeState.IsFreeRefund() ? "x0" : "x" + Mathf.Min(_gameState.characterState.CurrentTreeState.refundCount, MAX_FULL_REFUND_SHARD_COST).ToString();

        // Created last, so nothing before this point depends on it in the non-switching path.
        _changedNodeIds = new List<string>();

	}

	/// <summary>
	/// Appends a fresh tree state and makes it current. Previews are reverted first so staged
	/// points from the old tree are not carried over.
	/// </summary>
	public void AddMindTreePage()
	{
        RevertNodeChanges();

		// add a new tree state to the _gameState.characterState.progressionTreeStates list
		_gameState.characterState.progressionTreeStates.Add(new ProgressionTreeState(
			$"New Mind set",
			new List<string>(),
            string.Empty,
			_gameState.characterState.characterData.LevelData.Level - 1,
			0,
			new Dictionary<string, int>()));

		// The new state is last in the list, so its index is Count - 1. ChangeToMindTree strips
		// the old tree's modifiers and replays the new one, which holds only the root after
		// InitializeNodeStates adds it.
		ChangeToMindTree(_gameState.characterState.progressionTreeStates.Count - 1);
		UpdateMindTreePages();

		UpdatePonderShards();
	}

	/// <summary>
	/// Dropdown option indices equal indices into progressionTreeStates, because names are added in
	/// list order.
	/// </summary>
	public void UpdateMindTreePages()
	{
		_mindTreeDropdown.ClearOptions();
        _mindTreeDropdownPatientMenu.ClearOptions();

        var treeStateNames = new List<string>();

		for (int i = 0; i < _gameState.characterState.progressionTreeStates.Count; i++)
		{
			treeStateNames.Add(_gameState.characterState.progressionTreeStates[i].treeName);
		}

		_mindTreeDropdown.AddOptions(treeStateNames);
        // SetValueWithoutNotify selects the current tree without raising onValueChanged.
        _mindTreeDropdown.SetValueWithoutNotify(_gameState.characterState.currentTreeIndex);
        
        _mindTreeDropdownPatientMenu.AddOptions(treeStateNames);
        _mindTreeDropdownPatientMenu.SetValueWithoutNotify(_gameState.characterState.currentTreeIndex);

        UpdateNeuralKeyDisplay();
    }

	/// <summary>
	/// Switches the active tree state. The old tree's effects are removed from character data, the
	/// new tree's unlocks are replayed through UnlockNode, and the dependent menus are rebuilt.
	/// </summary>
	public void ChangeToMindTree(int mindTreeIndex)
	{
        UnityEngine.Debug.Log("changing to mind tree index " + mindTreeIndex);
		// Only indices at or past the end of the list are rejected here.
		if (mindTreeIndex >= _gameState.characterState.progressionTreeStates.Count)
		{
			WLog.LogError("ERROR : Trying to load an inexisting mind tree", WLog.LogLevel.fundamental);
			return;
		}

		// Refund tree unlocks
		foreach (string nodeId in _gameState.characterState.CurrentTreeState.progressionTreeUnlocks)
		{
			RefundRevertModifiersInternal(nodeId);
		}

		_gameState.characterState.currentTreeIndex = mindTreeIndex;

		_mindTreeDropdown.SetValueWithoutNotify(mindTreeIndex);
        _mindTreeDropdownPatientMenu.SetValueWithoutNotify(mindTreeIndex);

		// Passing true makes InitializeNodeStates reapply each unlock of the new tree to character
		// data, not just its visuals.
		InitializeNodeStates(true);

        InitializeNodeSectionsCount();
        UpdateUnlockedNodeCountBySection();

        UpdateTrinketsUnlockCount();

        _changedNodeIds = new List<string>();
		// Skills and discipline are recomputed from the modifiers the new tree just applied.
		_neuralForgeMenu.ReforgeAllSkills();
		_gearMenu.UpdateDiscipline();

        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;
        UpdatePonderShards();
        UpdateNeuralKeyDisplay();

        _availablePoints.text = _cachedPoints.ToString();
        _saveChangesButton.interactable = false;
        _revertChangesButton.interactable = false;

		_statsMenuDisplay.UpdateStats();
    }

	/// <summary>
	/// Recomputes the trinket slot count from node states instead of adjusting it: a base of 2 plus
	/// one per unlocked trinket node. Three unlocked trinket nodes give 5. This overwrites the
	/// increments and decrements made by UnlockNode and RefundRevertModifiersInternal.
	/// </summary>
	void UpdateTrinketsUnlockCount()
	{
        int trinketNodeUnlocked = 0;

        // Count unlocked trinket slot nodes
        foreach (ProgressionTreeNode node in _progressionTree.nodesPerId.Values)
        {
            if (node.data.type == ProgressionTreeNodeType.TRINKET_SLOT && node.nodeState == NodeState.UNLOCKED)
            {
                trinketNodeUnlocked++;
            }
        }

		_gameState.characterState.gearInventory.trinketUnlocked = 2 + trinketNodeUnlocked;

		_gearMenu.UpdateAllGearSlots();
    }

    void InitializeNodeSectionsCount()
    {
        // Sections are tested with HasFlag, so one node can count toward several sections. If the
        // enum has a zero member, HasFlag returns true for it on every node.
        foreach (ProgressionTreeNodeData.TreeSection treeSection in Enum.GetValues(typeof(ProgressionTreeNodeData.TreeSection)))
        {
			// compute the amount of nodes on each tree section
            int nodeCount = 0;
            foreach (ProgressionTreeNode node in _progressionTree.nodesPerId.Values)
            {
                if (node.data.treeSections.HasFlag(treeSection))
                {
                    nodeCount++;
                }
            }

			// Assign values on dictionnary
            if (!_nodeCountBySection.ContainsKey((int)treeSection))
            {
                _nodeCountBySection.Add((int)treeSection, nodeCount);
            }
            else
            {
                _nodeCountBySection[(int)treeSection] = nodeCount;
            }
        }
    }

    /// <summary>
    /// Counts by nodeState. If called while previews are staged, previewed nodes count as unlocked
    /// too.
    /// </summary>
    public void UpdateUnlockedNodeCountBySection()
    {
        foreach(ProgressionTreeNodeData.TreeSection treeSection in Enum.GetValues(typeof(ProgressionTreeNodeData.TreeSection)))
        {
            // compute the amount of unlockeds nodes on each tree section
            int unlockedNodeCount = 0;
            foreach (ProgressionTreeNode node in _progressionTree.nodesPerId.Values)
            {
                if (node.data.treeSections.HasFlag(treeSection) && node.nodeState == NodeState.UNLOCKED)
                {
                    unlockedNodeCount++;
                }
            }

            // Assign values on dictionnary
            if (!_unlockedNodeCountBySection.ContainsKey((int)treeSection))
            {
                _unlockedNodeCountBySection.Add((int)treeSection, unlockedNodeCount);
            }
            else
            {
                _unlockedNodeCountBySection[(int)treeSection] = unlockedNodeCount;
            }
        }
    }

    /// <summary>
    /// Returns the unlocked share of a section between 0 and 1. Sections that are unknown or have
    /// no nodes give 0, which avoids dividing by zero.
    /// </summary>
    public float GetTreeSectionCompletionValue(ProgressionTreeNodeData.TreeSection treeSection)
    {
        if (!_nodeCountBySection.ContainsKey((int)treeSection))
        {
            return 0;
        }

        if (_nodeCountBySection[(int)treeSection] == 0)
        {
            return 0;
        }

        if (!_unlockedNodeCountBySection.ContainsKey((int)treeSection))
        {
            return 0;
        }

        // The float cast keeps the result from being truncated: 3 unlocked of 12 gives 0.25, where
        // integer division would give 0.
        return _unlockedNodeCountBySection[(int)treeSection] / (float)_nodeCountBySection[(int)treeSection];
    }

    //****Panel State Transitions****//

    public override void Display()
	{
		// Opening the menu discards nothing. It resyncs cached points from saved data and starts
		// with no staged changes.
		_menuObject.SetActive(true);
        _hudGameobject.SetActive(true);
		_cameraBackground.SetActive(true);

        _menuHeader.SetHeaderLock(true);
        _cameraMovementManager.RecoverFreeControl();
        _cameraMovementManager.SetCameraPositionBoundaries(_cameraXBoundaries, _cameraYBoundaries);

        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;
        UpdatePonderShards();
        UpdateNeuralKeyDisplay();

        _availablePoints.text = _cachedPoints.ToString();
        _saveChangesButton.interactable = false;
        _revertChangesButton.interactable = false;

        _changedNodeIds = new List<string>();

        _postProcessManager.FadeFromTo("", "Area map", 0.0f, Ease.Linear, false);

        _statsMenuDisplay.Display(true);
        _statsMenuDisplay.UpdateStats();
        _availablePointsLabel.text = $"Available learning points";

        _audioManager.FadeToMixerSnapshotData("Thought", 0.6f);
        _audioManager.PlaySound(SFXType.menuSFX, "Open mind tree");

        // Allows zooming 4 units further out than the original maximum while the menu is open;
        // Hide restores the original.
        _cameraMovementManager.ChangeMaxZoomLevel(_originalMaxOrthoSize + 4);
        // A zero duration makes this an instant jump to ortho size 8 before any animated zoom.
        _cameraMovementManager.AdjustZoomLevel(8, 0f);

        // Relocks the header at the end of the frame and releases it 0.5 seconds later, no matter
        // how Display ended.
        Singleton<CoroutineManager>.Instance.CallCoroutine(DelayedLockLift());

        // This count includes the root node, which InitializeNodeStates always adds.
        int nodesUnlocked = _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count;

        // Small trees get an animated zoom-in with camera control locked. The target is 4 + n - 1,
        // so 1 unlock zooms to 4 and 4 unlocks to 7, over 0.5 seconds.
        if (nodesUnlocked <= 4)
        {
            _animatingCamera = true;
            _cameraMovementManager.LockControl();
            _cameraMovementManager.AdjustZoomLevel(4 + nodesUnlocked - 1, 0.5f, callback: () =>
            {
                DisplayAnimationCallback();
            }, 
            ease: Ease.OutCubic);
        }


    }

    private IEnumerator DelayedLockLift()
    {
        yield return new WaitForEndOfFrame();
        _menuHeader.SetHeaderLock(true);
        yield return new WaitForSeconds(0.5f);
        _menuHeader.SetHeaderLock(false);
    }

    /// <summary>
    /// True from the start of the animated zoom until its callback runs. Hide uses it to release
    /// the header lock when the menu closes mid-animation.
    /// </summary>
    bool _animatingCamera;

	private void DisplayAnimationCallback()
	{
        _animatingCamera = false;
		_cameraMovementManager.RecoverFreeControl();
		_menuHeader.SetHeaderLock(false);
	}

	/// <summary>
	/// Closing the menu discards staged previews through RevertNodeChanges, and restores camera
	/// zoom limits and audio.
	/// </summary>
	public override void Hide()
	{
		_menuObject.SetActive(false);
        _hudGameobject.SetActive(false);
		_cameraBackground.SetActive(false);

        _simpleItemTooltipWidget.ToggleTooltip(false);
        // Any seal-break confirmation in progress is dropped along with its popup.
        _pendingLockNodeUnlockId = string.Empty;
        _mindSealBreakConfirmationPopup.SetActive(false);

		_cameraMovementManager.LockControl();
		_cameraMovementManager.ResetCamera();

		RevertNodeChanges();

        _postProcessManager.FadeFromTo("", "Hub", 0.0f, Ease.Linear, false);

		_statsMenuDisplay.Hide();

        _audioManager.FadeToMixerSnapshotData("Hub", 0.4f);

        if (_animatingCamera)
        {
            _animatingCamera = false;
            _menuHeader.SetHeaderLock(false);
        }

		_cameraMovementManager.ChangeMaxZoomLevel(_originalMaxOrthoSize);

    }

    /// <summary>
    /// Resyncs the menu after points or shards change outside it. Previews are reverted, cached
    /// points reloaded, and the header mark set from the saved point count.
    /// </summary>
    public void DebugUpdatePoints()
    {

        RevertNodeChanges();
        UpdatePonderShards();

        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;

        _availablePoints.text = _cachedPoints.ToString();
        _saveChangesButton.interactable = false;
        _revertChangesButton.interactable = false;

        _changedNodeIds = new List<string>();

        _postProcessManager.FadeFromTo("", "Area map", 0.0f, Ease.Linear, false);

        _statsMenuDisplay.Display(true);
        _statsMenuDisplay.UpdateStats();
        _availablePointsLabel.text = $"Available learning points";

        if (_gameState.characterState.CurrentTreeState.availablePoints == 0)
        {
            _menuMark.HideMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
        else
        {
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
    }

    //****Node Management****//

    #region Node interaction functions

    public void OnNodePointerEnter(string id, RectTransform nodeRT)
    {
        // The tooltip is anchored to the hovered node's rect and offset by 20 units on both axes.
        _tooltipAutoPoseParameters.Origin = nodeRT;
        _tooltipAutoPoseParameters.OriginOffset = new Vector2(20f, 20f);

        // The id must exist in the cloned tree, or the dictionary lookup throws.
        var node = _progressionTree.nodesPerId[id];
        _tooltipWidget.DisplayTooltip(node, _tooltipAutoPoseParameters);
    }

    public void OnNodePointerExit()
    {
        _tooltipWidget.ToggleTooltip(false);
    }

    /// <summary>
    /// Chooses an action from the node's state and type. An available seal node opens the key
    /// popup, an available ordinary node is previewed if points remain, and a previewed unlocked
    /// node is un-previewed. Every other case shows an error or plays the invalid sound.
    /// </summary>
    public void OnNodeClick(string id)
    {
        var node = _progressionTree.nodesPerId[id];
        if (node.nodeState == NodeState.AVAILABLE)
        {
            // Seal nodes cost no learning point. They are unlocked and saved immediately instead
            // of being staged.
            if (node.data.type == ProgressionTreeNodeType.LOCK)
            {
                var keyItem = ReturnProperKeyItem(node.data.lockTier);
                // A seal unlock saves character data at once, so it is refused while other
                // previews are staged.
                if (!CollectionsUtility.NullOrEmpty(_changedNodeIds))
                {
                    _errorWidget.DisplayError("mindTree_error_LockNodePendingChanges");
                }
                else if (keyItem.Count == 0)
                {
                    _errorWidget.DisplayError("mindTree_error_MissingKeyItem");
                }
                else
                {
                    LocUtility.Instance.UpdateLocVar(_mindSealBreakConfirmationPopupLs, "item", keyItem.GetDataName());
                    _mindSealBreakConfirmationPopup.SetActive(true);
                    _menuHeader.SetHeaderLock(true);
                    // Remembered for ConfirmLockNodeUnlock; the header stays locked until confirm
                    // or cancel.
                    _pendingLockNodeUnlockId = id;
                }
            }
            else if (_cachedPoints > 0)
            {
                PreviewUnlockNode(id);
            }
            else
            {
                _errorWidget.DisplayError("mindTree_error_NotEnoughPoints");
            }
        }
        else if (node.nodeState == NodeState.LOCKED)
        {
            _errorWidget.DisplayError("mindTree_error_UnavailableNode");
        }
        else if (node.nodeState == NodeState.UNLOCKED 
                 && node.data.type != ProgressionTreeNodeType.LOCK
                 && _changedNodeIds != null
                 && _changedNodeIds.Contains(id))
        {
            RevertPreviewUnlockNode(id);
        }
		else
		{
            _audioManager.PlaySound(SFXType.menuSFX, "Invalid click");
        }
    }

    /// <summary>
    /// Changes only visuals and cached values; character data is untouched until
    /// ConfirmNodeChanges. Setting UNLOCKED makes locked neighbours available through
    /// UpdateNodeState, so the next ring of nodes becomes clickable.
    /// </summary>
    private void PreviewUnlockNode(string id)
    {
        UpdateNodeState(id, NodeState.UNLOCKED);
        if (_changedNodeIds == null)
        {
            _changedNodeIds = new List<string>();
        }
        _changedNodeIds.Add(id);
        _saveChangesButton.interactable = true;
        _revertChangesButton.interactable = true;

        _cachedPoints -= 1;
        _availablePoints.text = _cachedPoints.ToString();

        _availablePointsLabel.text = $"Available learning points\n<b>{_changedNodeIds.Count} unsaved changes</b>";

        // Observers receive this tag after each preview and each revert.
        Notify("Clicked mind tree experience", null);
    }

    /// <summary>
    /// Depth-first search over staged nodes. It returns true when idA is staged and its parent or a
    /// linked node is a saved unlock, or when a staged neighbour not yet visited is itself
    /// connected that way. Unstaged nodes return false. The caller seeds ignore with the node being
    /// removed, so paths through it are not used.
    /// </summary>
    private bool IsAConnectedToUnlockedIfBIsRemoved(string idA, HashSet<string> ignore)
    {
		// The set is shared across the whole search, so each node is visited at most once. This
		// guarantees the recursion ends on cyclic links.
		ignore.Add(idA);

        if (_changedNodeIds == null || !_changedNodeIds.Contains(idA))
        {
            return false;
        }

        SerializableProgressionTreeNode nodeA = _progressionTree.serializableNodesPerId[idA];

        // Saved unlocks count as anchors. Staged nodes cannot be anchors, since they are not in
        // the saved list until confirmed.
        if (_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Contains(nodeA.parentNodeId))
        {
            return true;
        }

        foreach (var link in nodeA.linkedNodeIds)
        {
            if (_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Contains(link))
            {
                return true;
            }
        }

        // Example: root R saved, A staged with parent R, B staged with parent A. Removing A leaves
        // B's search with only R reachable through A, which is ignored, so B returns false and the
        // revert is refused.
        if (!ignore.Contains(nodeA.parentNodeId) && IsAConnectedToUnlockedIfBIsRemoved(nodeA.parentNodeId, ignore))
        {
            return true;
        }
        foreach (var link in nodeA.linkedNodeIds)
        {
            if (!ignore.Contains(link) && IsAConnectedToUnlockedIfBIsRemoved(link, ignore))
            {
                return true;
            }
        }

        return false;
	}

    /// <summary>
    /// Un-previews one staged node, but only if every other staged node still reaches a saved
    /// unlock without it. Otherwise it plays the invalid sound and changes nothing. Each check gets
    /// a new ignore set holding just the removed id.
    /// </summary>
    private void RevertPreviewUnlockNode(string id)
    {
		foreach (string nodeId in _changedNodeIds)
		{
			if (nodeId != id)
			{
                if (!IsAConnectedToUnlockedIfBIsRemoved(nodeId, new HashSet<string> { id }))
                {
                    _audioManager.PlaySound(SFXType.menuSFX, "Invalid click");
                    return;
				}
			}
		}

        _changedNodeIds.Remove(id);
        // Going back to AVAILABLE makes UpdateNodeState lock neighbours that no longer touch an
        // unlocked node.
        UpdateNodeState(id, NodeState.AVAILABLE);
        _cachedPoints += 1;
        _availablePoints.text = _cachedPoints.ToString();
        if (_changedNodeIds.Count == 0)
        {
            _availablePointsLabel.text = $"Available learning points";
            _saveChangesButton.interactable = false;
            _revertChangesButton.interactable = false;
        }
        else
        {
            _availablePointsLabel.text = $"Available learning points\n<b>{_changedNodeIds.Count} unsaved changes</b>";
        }

		Notify("Clicked mind tree experience", null);
    }

    /// <summary>
    /// Applies a node's effect to character data by type, then records the id in the current tree's
    /// unlocks. It does not change the node's display state; callers do that with UpdateNodeState.
    /// </summary>
    private void UnlockNode(string id)
    {
        var node = _progressionTree.nodesPerId[id];
        switch (node.data.type)
        {
            case ProgressionTreeNodeType.ATTRIBUTE:
                foreach (var mod in node.data.modifiers)
                {
                    // check if the current modifier is on discipline or on an other attribute
                    Mitevel.Attribute.RatioHandling RatioAddtionHandling = mod.modifiedAttribute == "Discipline" ?
                        Mitevel.Attribute.RatioHandling.CHARACTER_DISCIPLINE_RATIO : Mitevel.Attribute.RatioHandling.CHARACTER_ATTRIBUTE_RATIO;

                    // apply passive modifier, in order to add it in permanent modifiers
                    _gameState.characterState.characterData.ApplyPassiveModifier(id, mod, RatioAddtionHandling);
                }

                break;
            case ProgressionTreeNodeType.PASSIVE_EFFECT:
				for (int i = 0; i < node.data.passiveEffects.Count; i++)
				{
                    // Effect ids are the node id for the first effect and id_1, id_2 and so on
                    // after it. RefundRevertModifiersInternal builds the same ids to remove them.
                    string expIdSuffix = i == 0 ? string.Empty : $"_{i}";
					_gameState.characterState.characterData.AddMindTreePassiveEffect(node.id + expIdSuffix, node.data.passiveEffects[i]);
				}
				break;
            case ProgressionTreeNodeType.LOCK:
                // Draggable index 2 - lockTier maps tier 2 to index 0 and tier 0 to index 2,
                // matching the key types sorted by descending tier. The key is marked used on this
                // tree only, not taken from the inventory.
                var itemData = _gameDataDb.GetItemInstance(_neuralKeyDraggables[2 - node.data.lockTier].Item.GetDataId());
                var item = new SimpleItem(1, itemData);
                _gameState.characterState.CurrentTreeState.UseMindKey(item.ItemId);
                break;
            case ProgressionTreeNodeType.TRINKET_SLOT:
                WLog.Log("UPDATE TRINKET SLOT", WLog.LogLevel.fundamental);
                _gameState.characterState.gearInventory.trinketUnlocked++;
                break;
            default:
                break;
        }

        // Runs for every type, default included, so any node unlocked here ends up in the saved
        // list.
        _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Add(id);
    }

    /// <summary>
    /// Commits every staged preview to character data, saves, and refreshes the dependent menus. If
    /// applying any node throws, the whole tree is refunded instead.
    /// </summary>
    public void ConfirmNodeChanges()
    {
        _audioManager.PlaySound(SFXType.menuSFX, "Mind tree confirm points");

        StringBuilder sb = new StringBuilder();
        // Builds an analytics fragment such as "unlocked_mind_tree_nodes":["a","b"], with commas
        // only between entries.
        sb.Append("\"unlocked_mind_tree_nodes\":[");

        for (int i = 0; i < _changedNodeIds.Count; i++)
		{
			sb.Append($"\"{_changedNodeIds[i]}\"");
			if (i < _changedNodeIds.Count - 1)
			{
                sb.Append(",");
			}
		}
        sb.Append("]");

        Singleton<AnalyticsManager>.Instance.SendEvent("mind_tree_save", sb.ToString());

        bool unlockSucceeded = true;
        try
        {
            foreach (var nodeId in _changedNodeIds)
            {
                UnlockNode(nodeId);
            }
        }
        catch (Exception e)
        {
            unlockSucceeded = false;
            _errorWidget.DisplayError("mindTree_error_SomethingWentWrong");
            WLog.LogWarning("ProgressionTreeMenu.ConfirmNodeChanges() catch exception " + e?.Message + " " + e?.StackTrace, WLog.LogLevel.fundamental);
            // RefundAllPoints can charge a shard and then increments refundCount. The next line
            // credits Min(refundCount, 1), which is 1 once refundCount is at least 1.
            RefundAllPoints();
            _gameState.characterState.ponderShardCount += Mathf.Min(_gameState.characterState.CurrentTreeState.refundCount, MAX_FULL_REFUND_SHARD_COST);
        }

        // After a failed unlock the saved unlocks were already wiped by the refund, so none of the
        // commit steps below run.
        if (!unlockSucceeded)
        {
            return;
        }

        if (string.IsNullOrEmpty(_gameState.characterState.CurrentTreeState.progressionTreeHash) ||
            _gameState.characterState.CurrentTreeState.progressionTreeHash != _gameState.progressionTreeData.hash)
        {
            _gameState.characterState.CurrentTreeState.progressionTreeHash = _gameState.progressionTreeData.hash;
        }

        // Staged points become real only here, after every UnlockNode call succeeded.
        _gameState.characterState.CurrentTreeState.availablePoints = _cachedPoints;
        UpdatePonderShards();
        _changedNodeIds.Clear();

        _saveChangesButton.interactable = false;
        _revertChangesButton.interactable = false;

        _statsMenuDisplay.UpdateStats();
        _availablePointsLabel.text = $"Available learning points";
        _neuralForgeMenu.ReforgeAllSkills();
        _gearMenu.UpdateDiscipline();
        UpdateUnlockedNodeCountBySection();

        _gameState.SaveCharacterData(false);

        if (_gameState.characterState.CurrentTreeState.availablePoints == 0)
        {
            _menuMark.HideMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
        else
        {
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }

    }

    /// <summary>
    /// Sets every staged node back to AVAILABLE and reloads points from saved data. Character data
    /// is untouched, because previews never changed it.
    /// </summary>
    public void RevertNodeChanges()
    {
        if (_changedNodeIds != null && _changedNodeIds.Count > 0)
        {
            _audioManager.PlaySound(SFXType.menuSFX, "Mind tree revert points");
        }
        foreach (var nodeId in _changedNodeIds)
        {
            // Each staged node going back to AVAILABLE can lock available neighbours that have no
            // other unlocked neighbour.
            UpdateNodeState(nodeId, NodeState.AVAILABLE);
        }

        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;
        _availablePoints.text = _cachedPoints.ToString();
        UpdatePonderShards();

        _changedNodeIds.Clear();
        _saveChangesButton.interactable = false;
        _revertChangesButton.interactable = false;

        _availablePointsLabel.text = $"Available learning points";
    }

    /// <summary>
    /// Breaks the seal node remembered in _pendingLockNodeUnlockId and saves right away. No
    /// learning point is spent, so _cachedPoints is left alone.
    /// </summary>
    public void ConfirmLockNodeUnlock()
	{
        _audioManager.PlaySound(SFXType.menuSFX, "Mind tree confirm points");

        var node = _progressionTree.nodesPerId[_pendingLockNodeUnlockId];
        // UnlockNode records the key as used before the display refresh below, so the shown key
        // count drops by one.
        UnlockNode(node.id);
        UpdateNodeState(node.id, NodeState.UNLOCKED);

        if (string.IsNullOrEmpty(_gameState.characterState.CurrentTreeState.progressionTreeHash) ||
            _gameState.characterState.CurrentTreeState.progressionTreeHash != _gameState.progressionTreeData.hash)
        {
            _gameState.characterState.CurrentTreeState.progressionTreeHash = _gameState.progressionTreeData.hash;
        }

        UpdateNeuralKeyDisplay();
        _mindSealBreakConfirmationPopup.SetActive(false);
        _menuHeader.SetHeaderLock(false);
        _pendingLockNodeUnlockId = string.Empty;

        // save character data
        _gameState.SaveCharacterData(false);
    }

    public void CancelLockNodeUnlock()
	{
        _mindSealBreakConfirmationPopup.SetActive(false);
        _menuHeader.SetHeaderLock(false);
        _pendingLockNodeUnlockId = string.Empty;
	}

    #endregion

    //****Tree Management****//
    #region Tree Management

    public void ButtonRefundAll()
    {
        // Locks the header while the refund confirmation popup is open; ButtonRefundAllConfirm and
        // ButtonRefundAllCancel release it.
        _menuHeader.SetHeaderLock(true);
        var refundTm = _refundConfirmationPopupWarning;
        // The {value} placeholder becomes Min(refundCount + 1, 1) followed by x, which is 1x for
        // any non-negative refundCount.
        refundTm.text = LocUtility.Instance.GetLocStringTextWithInput(_gameState.characterState.CurrentTreeState.IsFreeRefund() ? "mindTree_refundConfirmationFree" : "mindTree_refundConfirmation")
                .Replace("{value}", $"{Mathf.Min(_gameState.characterState.CurrentTreeState.refundCount + 1, MAX_FULL_REFUND_SHARD_COST)}x");

        _refundConfirmationPopup.SetActive(true);
        // Collects saved unlocks listed in _nodesThatDismantleSkills, so the popup can name them
        // before the refund.
        List<string> usedDismantlingNodes = new List<string>();
        foreach (var nodeId in _gameState.characterState.CurrentTreeState.progressionTreeUnlocks) {
            if (_nodesThatDismantleSkills.Contains(nodeId))
            {
                usedDismantlingNodes.Add(nodeId);
            }
        }
        if (usedDismantlingNodes.Count > 0)
        {
            _refundConfirmationPopupDismantleWarningGo.SetActive(true);
            var warningList = "";
            foreach (var node in usedDismantlingNodes)
            {
                if (!string.IsNullOrEmpty(warningList)) warningList +=", ";
                var actualNode = _progressionTree.nodesPerId[node];
                // Each name is wrapped in a white colour tag and joined with commas, giving for
                // example "A, B".
                warningList += "<color=#FFFFFF>" + LocUtility.Instance.GetLocStringText("progressionTreeNodeName_" + actualNode.data.title) + "</color>";
            }
            _refundConfirmationPopupDismantleWarningTm.text =
                LocUtility.Instance.GetLocStringText("mindTree_refundSkillDismantle")
                    .Replace("{value}", warningList);
        }
        else
        {
            _refundConfirmationPopupDismantleWarningGo.SetActive(false);
        }
    }

    public void ButtonRefundAllConfirm()
    {
        _menuHeader.SetHeaderLock(false);
        _refundConfirmationPopup.SetActive(false);
        RefundAllPoints();
		SteamManager.UnlockAchievement("CHANGE_OF_MIND");
	}

    public void ButtonRefundAllCancel()
	{
        _menuHeader.SetHeaderLock(false);
        _refundConfirmationPopup.SetActive(false);
    }

    /// <summary>
    /// Full respec of the current tree. It charges shards unless the refund is free, removes all
    /// effects, clears unlocks, rebuilds node states (which re-unlocks the root), saves, and
    /// increments refundCount.
    /// </summary>
    public void RefundAllPoints()
    {
        // Refund shard only if first refund in period
        if (!_gameState.characterState.CurrentTreeState.IsFreeRefund())
        {
            // Charged before refundCount is incremented further down, so the cost uses the count
            // from before this refund.
            _gameState.characterState.ponderShardCount -= Mathf.Min(_gameState.characterState.CurrentTreeState.refundCount + 1, MAX_FULL_REFUND_SHARD_COST);
        }

        // Staged previews are dropped first, so _cachedPoints and the node visuals start from
        // saved data.
        RevertNodeChanges();
        RefundAllInternal();

        // With the unlock list now empty, this locks every node, then unlocks and saves the root
        // again.
        InitializeNodeStates();
        _availablePoints.text = _gameState.characterState.CurrentTreeState.availablePoints.ToString();

        _neuralForgeMenu.ReforgeAllSkills();
        _gearMenu.UpdateDiscipline();

        _gameState.characterState.CurrentTreeState.refundCount++;

        _gameState.SaveCharacterData(false);

		Singleton<AnalyticsManager>.Instance.SendEvent("mind_tree_reset", $"\"current_ponder_shards\":{_gameState.characterState.ponderShardCount},\"total_ponder_shards\":{_gameState.progressionState.playerStateMetadata.totalPonderShardsCollected}");

		if (_gameState.characterState.CurrentTreeState.availablePoints == 0)
        {
            _menuMark.HideMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
        else
        {
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }

        UpdateUnlockedNodeCountBySection();
        UpdatePonderShards();
    }

    /// <summary>
    /// Undoes only the most recently saved unlock, then rebuilds node states and dependent menus.
    /// Staged previews are discarded first.
    /// </summary>
    public void RefundLastPoint()
    {
        RevertNodeChanges();
        RefundLastInternal();

        InitializeNodeStates();
        _availablePoints.text = _gameState.characterState.CurrentTreeState.availablePoints.ToString();

        _neuralForgeMenu.ReforgeAllSkills();
        _gearMenu.UpdateDiscipline();

        _gameState.SaveCharacterData(false);

        if (_gameState.characterState.CurrentTreeState.availablePoints == 0)
        {
            _menuMark.HideMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
        else
        {
            _menuMark.DisplayMenuMarks(MenuHeader.eMenu.PROGRESSION_TREE);
        }
    }

    /// <summary>
    /// Removes the effects of every saved unlock and passive effect on the current tree and resets
    /// its points to level minus one: a level 10 character gets 9. It does not change node visuals;
    /// callers follow it with InitializeNodeStates.
    /// </summary>
    private void RefundAllInternal()
    {
		foreach (string nodeId in _gameState.characterState.CurrentTreeState.progressionTreeUnlocks)
		{
			RefundRevertModifiersInternal(nodeId);
		}

        if (!CollectionsUtility.NullOrEmpty(_gameState.characterState.characterData.MindTreePassiveEffects))
        {
            _gameState.characterState.characterData.MindTreePassiveEffects.Clear();
        }

        var startAvailablePoints = _gameState.characterState.characterData.LevelData.Level - 1;

        _gameState.characterState.CurrentTreeState.availablePoints = startAvailablePoints;
        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;

        _gameState.characterState.CurrentTreeState.progressionTreeHash = _progressionTree.hash;
        // The root id is cleared along with the rest; InitializeNodeStates adds it back.
        _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Clear();

        _gameState.SaveCharacterData(false);

        UpdateNeuralKeyDisplay();

        _statsMenuDisplay.UpdateStats();
        _availablePointsLabel.text = $"Available learning points";

    }

    private void RefundLastInternal()
    {
		// One entry or fewer means only the root remains, and the root is never refunded here.
		if (_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count <= 1)
		{
            return;
		}

        string nodeId = _gameState.characterState.CurrentTreeState.progressionTreeUnlocks[_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count - 1];
        RefundRevertModifiersInternal(nodeId);

        // Seal nodes cost no point, so removing one gives none back. Ids missing from the tree do
        // get a point back.
        if (!_progressionTree.nodesPerId.ContainsKey(nodeId) || _progressionTree.nodesPerId[nodeId].data.type != ProgressionTreeNodeType.LOCK)
        {
            _gameState.characterState.CurrentTreeState.availablePoints += 1;
        }
        _cachedPoints = _gameState.characterState.CurrentTreeState.availablePoints;

        _gameState.characterState.CurrentTreeState.progressionTreeHash = _progressionTree.hash;
        _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.RemoveAt(_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count - 1);

        _gameState.SaveCharacterData(false);
        // One shard is taken for every last-point refund. The save call above runs before this
        // decrement.
        _gameState.characterState.ponderShardCount--;
        UpdatePonderShards();

        UpdateNeuralKeyDisplay();

        _statsMenuDisplay.UpdateStats();
        _availablePointsLabel.text = $"Available learning points";

    }

	/// <summary>
	/// Reverses UnlockNode for a single node but leaves the unlock list alone; callers remove the
	/// id themselves. Ids missing from the current tree are skipped, as are nodes with no modifiers
	/// or effects.
	/// </summary>
	private void RefundRevertModifiersInternal(string nodeId)
	{
		if (!_progressionTree.nodesPerId.ContainsKey(nodeId))
		{
            return;
        }

		var node = _progressionTree.nodesPerId[nodeId];
        
        switch (node.data.type)
		{
			case ProgressionTreeNodeType.ATTRIBUTE:
                if (node.data.modifiers == null)
                {
                    return;
                }

                foreach (var modifier in node.data.modifiers)
				{
                    _gameState.characterState.characterData.RemovePassiveModifier(nodeId, modifier);
				}
				break;
			case ProgressionTreeNodeType.PASSIVE_EFFECT:
                if (node.data.passiveEffects == null)
                {
                    return;
                }

				for (int i = 0; i < node.data.passiveEffects.Count; i++)
				{
					string expIdSuffix = i == 0 ? string.Empty : $"_{i}";
					_gameState.characterState.characterData.RemoveMindTreePassiveEffect(node.id + expIdSuffix, node.data.passiveEffects[i]);
				}
				break;
            case ProgressionTreeNodeType.LOCK:
                // Uses the same 2 - lockTier mapping as UnlockNode, so the refund returns the same
                // key type that was used.
                var itemData = _gameDataDb.GetItemInstance(_neuralKeyDraggables[2 - node.data.lockTier].Item.GetDataId());
                var item = new SimpleItem(1, itemData);
                _gameState.characterState.CurrentTreeState.RefundMindKey(item.ItemId);
                break;
            case ProgressionTreeNodeType.TRINKET_SLOT:
                UnityEngine.Debug.Log("Reset trinket slots : " + _gameState.characterState.gearInventory.trinketUnlocked);
                // The count is decremented, then clamped to the range 2 to 6, so 3 becomes 2 and 2
                // stays 2.
                _gameState.characterState.gearInventory.trinketUnlocked  = UnityEngine.Mathf.Clamp(--_gameState.characterState.gearInventory.trinketUnlocked, 2, 6);
                break;
        }
	}

    #endregion

    //****New Mind Set****//
    #region New Mind Set

    public void ButtonPurchaseNewMindSet()
	{
        // The popup shows either the cap message or the cost. A cost the player cannot afford is
        // shown in red and disables the confirm button.
        _menuHeader.SetHeaderLock(true);

        _mindSetPurchasePopup.SetActive(true);

        if ((_gameState.characterState.progressionTreeStates?.Count ?? 0) >= MAX_MIND_SET_COUNT)
        {
            _newTreePageConfirmationButton.interactable = false;
            _addNewTreePageWarningText.text = LocUtility.Instance.GetLocStringText("mindTree_newMindSetLimit");
        }
        else
        {
            // With two existing sets the cost is 3 + 2 * 1 = 5, so a player holding 4 shards sees
            // the 5 in red.
            int shardCost = GetNewMindSetCost();
            var hasEnoughShards = _gameState.characterState.ponderShardCount >= shardCost;
            var resultCost = hasEnoughShards ? shardCost.ToString() : $"<color=#CD272D>{shardCost}</color>";
            _newTreePageConfirmationButton.interactable = hasEnoughShards;
            _addNewTreePageWarningText.text = 
                LocUtility.Instance.GetLocStringText("mindTree_newMindSetConfirmation")
                    .Replace("{value}", resultCost);
		}
    }

    public void ButtonPurchaseNewMindSetConfirm()
    {
        _menuHeader.SetHeaderLock(false);
        _mindSetPurchasePopup.SetActive(false);

        // The cost is computed before AddMindTreePage grows the list, so the charge matches the
        // price shown in the popup.
        _gameState.characterState.AddToPonderShards(-GetNewMindSetCost());
        AddMindTreePage();
    }

    public void ButtonPurchaseNewMindSetCancel()
    {
        _menuHeader.SetHeaderLock(false);
        _mindSetPurchasePopup.SetActive(false);
    }

    #endregion

    //****Mind Set Rename****//
    #region Mind Set Rename

    public void ButtonRenameMindSet()
    {
        // The confirm button starts labelled as cancel. Its label doubles as the mode flag read by
        // ConfirmRenameMindSet.
        _menuHeader.SetHeaderLock(true);

        _mindSetRenamePopup.SetActive(true);
        _mindSetRenameInputField.text = "";
        _mindSetRenameConfirmText.text = LocUtility.Instance.GetLocStringText("button_cancel");
        _mindSetRenameConfirm.interactable = true;
    }

    public void ConfirmRenameMindSet()
    {
        // Compares the button's label with the localized cancel text. The label is cancel only
        // when the input is empty, so an empty name closes the popup without renaming.
        if (_mindSetRenameConfirmText.text == LocUtility.Instance.GetLocStringText("button_cancel"))
        {
            CancelRenameMindSet();
            return;
        }

        // Pending previews are dropped before renaming.
        RevertNodeChanges();


        _gameState.characterState.CurrentTreeState.treeName = _mindSetRenameInputField.text;

        UpdateMindTreePages();

        _menuHeader.SetHeaderLock(false);
        _mindSetRenamePopup.SetActive(false);

    }

    void CancelRenameMindSet()
    {
        _menuHeader.SetHeaderLock(false);
        _mindSetRenamePopup.SetActive(false);
    }

    /// <summary>
    /// Updates the confirm button on each input change: empty means cancel, more than 16 characters
    /// shows "too long" and disables it, anything else means confirm.
    /// </summary>
    public void MindSetRenameInputFieldCallback()
    {
        if (string.IsNullOrEmpty(_mindSetRenameInputField.text))
        {
            _mindSetRenameConfirmText.text = LocUtility.Instance.GetLocStringText("button_cancel");
            _mindSetRenameConfirm.interactable = true;
        }
        else if (_mindSetRenameInputField.text.Length > MIND_SET_NAME_MAX_CHAR_COUNT)
        {
            _mindSetRenameConfirmText.text = LocUtility.Instance.GetLocStringText("label_tooLong");
            _mindSetRenameConfirm.interactable = false;
        }
        else
        {
            _mindSetRenameConfirm.interactable = true;
            _mindSetRenameConfirmText.text = LocUtility.Instance.GetLocStringText("button_confirm");
        }
    }

    #endregion

    //****Node States****//
    #region Node States

    private void UpdateNodeState(string id, NodeState state, bool overrideIdenticalState = false)
    {
        // Sets one node's state and spreads the change along its menu links. The recursion ends
        // because a call with the state a node already has returns at once, unless
        // overrideIdenticalState is set.
        var node = _progressionTree.nodesPerId[id];
        if (node.nodeState == state && !overrideIdenticalState)
        {
            return;
        }

        node.nodeState = state;
        ProgressionTreeMenuNode menuNode = _menuNodes[id];
        menuNode.SetState(state);

        foreach (var linkedNodeId in menuNode.nodeLinks.Keys)
        {
            var linkedNode = _progressionTree.nodesPerId[linkedNodeId];

            switch (state)
            {
                // Unlocking makes every non-unlocked neighbour AVAILABLE. A link to an unlocked
                // neighbour is drawn as traversed, and any other link as available.
                case NodeState.UNLOCKED:
                    if (linkedNode.nodeState == NodeState.UNLOCKED)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.UNLOCKED);
                    }
                    else
                    {
                        UpdateNodeState(linkedNodeId, NodeState.AVAILABLE);
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.AVAILABLE);
                    }
                    break;

                // Reverting to AVAILABLE: a link to an unlocked neighbour stays available, and an
                // available neighbour loses its link. If that neighbour has no unlocked neighbour
                // left, it is locked too. Example: A unlocked with B available only through A;
                // reverting A makes A available, so B is locked.
                case NodeState.AVAILABLE:
                    if (linkedNode.nodeState == NodeState.UNLOCKED)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.AVAILABLE);
                    }
                    else if (linkedNode.nodeState == NodeState.AVAILABLE)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.LOCKED);

                        bool allLinkedNodesAreLocked = true;
                        foreach (var linkedNodeId2 in _menuNodes[linkedNodeId].nodeLinks.Keys)
                        {
                            var linkedNode2 = _progressionTree.nodesPerId[linkedNodeId2];
                            if (linkedNode2.nodeState == NodeState.UNLOCKED)
                            {
                                allLinkedNodesAreLocked = false;
                                break;
                            }
                        }
                        if (allLinkedNodesAreLocked)
                        {
                            UpdateNodeState(linkedNodeId, NodeState.LOCKED);
                        }
                    }
                    else if (linkedNode.nodeState == NodeState.LOCKED)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.LOCKED);
                    }
                    break;

                // The same cascade as AVAILABLE, except that an unlocked neighbour only logs an
                // error and its link is left unchanged.
                case NodeState.LOCKED:
                    if (linkedNode.nodeState == NodeState.UNLOCKED)
                    {
                        WLog.LogError("Error: trying to lock node that's adjacent to an unlocked node, this shouldn't happen", WLog.LogLevel.fundamental);
                    }
                    else if (linkedNode.nodeState == NodeState.AVAILABLE)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.LOCKED);

                        bool allLinkedNodesAreLocked = true;
                        foreach (var linkedNodeId2 in _menuNodes[linkedNodeId].nodeLinks.Keys)
                        {
                            var linkedNode2 = _progressionTree.nodesPerId[linkedNodeId2];
                            WLog.Log("Linked linked node id = " + linkedNodeId2 + " and state = " + linkedNode2.nodeState, WLog.LogLevel.fundamental);
                            if (linkedNode2.nodeState == NodeState.UNLOCKED)
                            {
                                allLinkedNodesAreLocked = false;
                                break;
                            }
                        }
                        if (allLinkedNodesAreLocked)
                        {
                            UpdateNodeState(linkedNodeId, NodeState.LOCKED);
                        }
                    }
                    else if (linkedNode.nodeState == NodeState.LOCKED)
                    {
                        SetLinkState(menuNode.nodeLinks[linkedNodeId], NodeState.LOCKED);
                    }
                    break;

                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Updates the cache before choosing the material, so repeated calls with the same state return
    /// early.
    /// </summary>
    private void SetLinkState(UILineRenderer lineRenderer, NodeState state)
    {
        if (_linkStates.ContainsKey(lineRenderer) && _linkStates[lineRenderer] == state)
        {
            return;
        }
        if (!_linkStates.ContainsKey(lineRenderer))
        {
            _linkStates.Add(lineRenderer, state);
        }
        else
        {
            _linkStates[lineRenderer] = state;
        }

        switch (state)
        {
            case NodeState.LOCKED:
                lineRenderer.material = _unavailableLinkMat;
                break;
            case NodeState.AVAILABLE:
                lineRenderer.material = _availableLinkMat;
                break;
            case NodeState.UNLOCKED:
                lineRenderer.material = _traversedLinkMat;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Locks every node and link directly, without propagation, then unlocks the root and replays
    /// the current tree's unlocks. With switchingTree, each unlock is reapplied to character data
    /// through UnlockNode; otherwise only the visuals are restored.
    /// </summary>
    private void InitializeNodeStates(bool switchingTree = false)
    {
        foreach (var node in _menuNodes.Values)
        {
            _progressionTree.nodesPerId[node.nodeId].nodeState = NodeState.LOCKED;
            node.SetState(NodeState.LOCKED);
            foreach (var link in node.nodeLinks.Values)
            {
                SetLinkState(link, NodeState.LOCKED);
            }

        }
        
        // Add tree root if not added already
        if(!_gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Contains(_progressionTree.tree.id))
        {
            UpdateNodeState(_progressionTree.tree.id, NodeState.UNLOCKED);
            UnlockNode(_progressionTree.tree.id);
            _gameState.SaveCharacterData(false);
        }
        
        // Replay current tree unlocks
        if (switchingTree)
        {
            // Copies the unlock order into _changedNodeIds and clears the saved list, because
            // UnlockNode appends each id again as it replays. The list is rebuilt in the same
            // order.
            _changedNodeIds = _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.ToList();
            _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Clear();
            foreach (var nodeId in _changedNodeIds)
            {
                var node = _progressionTree.nodesPerId[nodeId];
                UpdateNodeState(nodeId, NodeState.UNLOCKED);
                UnlockNode(nodeId);
            }
            UpdateNeuralKeyDisplay();
            _changedNodeIds.Clear();
        }
		else
		{
            // Character effects are not touched here; they are already applied for this tree.
            foreach (var nodeId in _gameState.characterState.CurrentTreeState.progressionTreeUnlocks)
            {
                UpdateNodeState(nodeId, NodeState.UNLOCKED);
            }
        }

    }

    #endregion

    //****General Display Things****//
    #region General Display Things

    private void UpdatePonderShards()
    {
        // Refund cost is 0 when free, otherwise Min(refundCount + 1, 1), which is 1.
        int shardcost = _gameState.characterState.CurrentTreeState.IsFreeRefund() ? 0 : Mathf.Min(_gameState.characterState.CurrentTreeState.refundCount + 1, MAX_FULL_REFUND_SHARD_COST);

        _cachedPonderShards = _gameState.characterState.ponderShardCount;

        _addNewTreePage.interactable = _cachedPonderShards >= GetNewMindSetCost();
         // Refunding needs enough shards and more unlocks than the cost. A cost of 1 needs the
         // root plus at least one other node; a cost of 0 needs any unlock.
         _refundAllButton.interactable = _cachedPonderShards >= shardcost 
                                        && _gameState.characterState.CurrentTreeState.progressionTreeUnlocks.Count > shardcost;
        _refundAllCostText.text = "x" + shardcost;
        _addNewTreePageText.text = "x" + GetNewMindSetCost();
        _ponderShardsDraggable.AssignNewObject(new GenericItem(_gameDataDb.GetPonderShardItem(), _gameDataDb, _cachedPonderShards));
        if (_cachedPonderShards > 0)
        {
            _ponderShardsDraggable.GetCountTm().color = Color.white;
        }
        else
        {
            _ponderShardsDraggable.GetCountTm().color = _uiGraphicsSo.labelDarkGrey;
        }
    }

	void InitializeNeuralKeyDisplay()
	{
		_neuralKeyDraggables = new List<GenericItemDraggable>();

		// Creates one draggable per child, in child order, each sharing the simple item tooltip
		// widget.
		for (int i = 0; i < _neuralKeyDisplayParent.childCount; i++)
		{
            GameObject obj = _neuralKeyDisplayParent.GetChild(i).gameObject;
            var gid = obj.GetComponent<GenericItemDraggable>();
			gid.InitializeObject(obj, null, null, null, _simpleItemTooltipWidget, null, null, 
                _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
			_neuralKeyDraggables.Add(gid);
        }

        // Sorted by descending tier so index i matches the i-th child. There must be at least as
        // many key types as children for UpdateNeuralKeyDisplay's indexing.
        _neuralKeyTypes = _gameDataDb.GetNeuralKeyItems().OrderByDescending(x => x.Tier).ToList();

        UpdateNeuralKeyDisplay();
    }

    void UpdateNeuralKeyDisplay()
	{
		for (int i = 0; i < _neuralKeyDraggables.Count; i++)
		{
            var itemType = _neuralKeyTypes[i];
            // The shown count is keys owned of this type minus keys used on the current tree,
            // floored at 0. Owning 3 and having used 1 shows 2. Each tree tracks its own used
            // keys, so the same inventory serves every mind set.
            int keyCount = _gameState.characterState.neuralKeyInventory.ItemsPerItemId.ContainsKey(itemType.Id) ?
                            _gameState.characterState.neuralKeyInventory.ItemsPerItemId[itemType.Id].Count :
                            0;
            if (_gameState.characterState.CurrentTreeState.usedMindKeys.ContainsKey(itemType.Id))
            {
                keyCount -= _gameState.characterState.CurrentTreeState.usedMindKeys[itemType.Id];
            }
            if (keyCount < 0)
            {
                keyCount = 0;
            }

            var draggable = _neuralKeyDraggables[i];
			draggable.AssignNewObject(new GenericItem(itemType, _gameDataDb, keyCount));
            if (keyCount > 0)
            {
                draggable.GetCountTm().color = Color.white;
            }
            else
            {
                draggable.GetCountTm().color = _uiGraphicsSo.labelDarkGrey;
            }
		}
	}

    void InitializePonderShardsDisplay()
    {
        _ponderShardsDraggable.InitializeObject(_ponderShardsDraggable.gameObject, null, null, null, _simpleItemTooltipWidget,
            null, null, _iconsSo, _uiGraphicsSo, _audioManager, _gameState);
    }

    private GenericItem ReturnProperKeyItem(int lockTier)
    {
        // The same tier-to-index mapping as UnlockNode, so the key checked here is the one
        // consumed.
        return _neuralKeyDraggables[2 - lockTier].Item;
    }

    int GetNewMindSetCost()
    {
        // One mind set is treated as the free starting set. A null list counts as zero sets,
        // giving 3 + 2 * -1 = 1.
        int MindSets = (_gameState.characterState.progressionTreeStates?.Count ?? 0) - 1;
        return INITIAL_MIND_SET_COST + MIND_SET_COST_INCREASE * MindSets;
    }

    public void HideTreeResetPopup()
	{
        _treeResetPopup.SetActive(false);
    }

    #endregion

    //****Observer****//
    #region Observer Methods

    public void Attach(IObserver observer)
	{
		// The list is created on the first Attach, and Notify does nothing until then.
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
	/// Sends the tag and payload to each attached observer in attach order.
	/// </summary>
	public void Notify(string tag, object obj)
	{
		if (observers == null)
		{
			return;
		}

		foreach (IObserver o in observers)
		{
			o.ReceiveNotification(tag, obj);
		}
	}

	#endregion
}

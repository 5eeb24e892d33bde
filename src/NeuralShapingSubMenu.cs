/*
 * Runs the neural forge screen, where a form synapse, up to five effect synapses and an efficiency
 * synapse are dropped into slots and combined by NeuralShaper into a skill. Every slot change goes
 * through UpdateSlot or UpdateSlotItem, then UpdateSlotLinks and CalculateShapedSkill, which
 * rebuild the previewed SkillData, its icon, warnings and awareness, and turn the forge button on
 * or off. Forging runs ConfirmCrafting, which marks the synapses as used. ConfirmCraftingRoutine
 * then saves the skill and waits for CraftSkillCoroutine's hammer animation before it empties the
 * slots. The class also reforges, dismantles and edits stored skills, and it drives the synapse
 * collection popup, the tooltips and the icon picker. Initialize has to run before most other
 * methods, because it builds the NeuralShaper, the slots, the widgets and the observer list that
 * they read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DG.Tweening;
using JetBrains.Annotations;
using Spine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.FlowerEnums;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Unlockables;
using Mitevel.Utility;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Attribute = Mitevel.Attribute;
using Random = System.Random;
using SkillItem = Mitevel.Transposition.SkillItem;
using Action = System.Action;

public class NeuralShapingSubMenu : MonoBehaviour, ICallbackSubject, ISubject
{
    /// <summary>
    /// Prefix of the effect slot object names. FindAndUpdateSlot and FindAndSetSlotHoverFeedback
    /// add a space and a 1-based index, so the name matched for _effectSlots[2] is "Effect slot 3".
    /// </summary>
    private const string EFFECT_SLOT = "Effect slot";
    /// <summary>
    /// Uniform local scale given to each equipped-skill draggable in Initialize, and also stored
    /// there as its base scale.
    /// </summary>
    private const float EQUIPPED_SKILL_DRAGGABLE_SCALE = 0.85f;
    private const int SKILL_ICONS_PER_LINE = 9;
    
    /// <summary>
    /// Local scales of the item objects shown inside form, effect and efficiency slots.
    /// InitializeShapingSlots sets them as base scales, and ClearSlot writes them back when a slot
    /// is emptied, so each value is shared by both places.
    /// </summary>
    private readonly Vector2 FORM_SLOT_ITEM_OBJECT_SCALE = new Vector2(3.2f, 3.2f);
    private readonly Vector2 EFFECT_SLOT_ITEM_OBJECT_SCALE = new Vector2(1.7f, 1.7f);
    private readonly Vector2 EFFICIENCY_SLOT_ITEM_OBJECT_SCALE = new Vector2(2.6f, 2.6f);
    /// <summary>
    /// Layout of the icon picker grid in InitializeSkillIcons. The first icon sits at this anchored
    /// position, and columns are SKILL_ICON_SPACE.x apart. Rows are twice SKILL_ICON_SPACE.y apart,
    /// and odd columns drop by one more SKILL_ICON_SPACE.y to stagger the grid.
    /// </summary>
    private readonly Vector2 SKILL_ICON_ZERO_POS = new Vector2(-190, -50);
    private readonly Vector2 SKILL_ICON_SPACE = new Vector2(45, 45);
    private readonly Vector2 TOOLTIP_OFFSET = new Vector2(0f, 120f);
    /// <summary>
    /// Alpha given to a disabled effect slot. FindAndUpdateSlot, SetSlotDraggingHighlight and
    /// ChangeSynapseInventoryType treat an effect slot as usable only when its CanvasGroup alpha is
    /// exactly 1, so this value must stay below 1.
    /// </summary>
    private readonly float DISABLED_EFFECT_SLOT_OPACITY = 0.1f;

    /// <summary>
    /// Stripe images drawn between two slots. Entry i of formToEffectsSlotLinks and of
    /// efficiencyToEffectsSlotLinks belongs to effect slot i, so both lists need at least as many
    /// entries as there are effect slots.
    /// </summary>
    [Serializable]
    public class SlotLink
    {
        public List<Image> linkStripeImages = new List<Image>();
    }
    [SerializeField] private List<SlotLink> formToEffectsSlotLinks = new List<SlotLink>();
    [SerializeField] private List<SlotLink> efficiencyToEffectsSlotLinks = new List<SlotLink>();
    
    /// <summary>
    /// A stripe takes the enabled color when its form or efficiency slot and its effect slot are
    /// both filled and that effect slot is enabled. CraftSkillCoroutine picks out unlit stripes by
    /// exact equality with the disabled color. SkipCraftingAnimation and the end of the animation
    /// restore faded stripes to the disabled color's alpha.
    /// </summary>
    [SerializeField] private Color _slotLinkDisabledColor = new Color(0f, 0.949f, 1f, 0.156f);
    [SerializeField] private Color _slotLinkEnabledColor = new Color(0f, 0.949f, 1f, 1f);
    
    [Header("Inspector-set dependencies")]
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSO;
    [SerializeField] private IconsScriptableObject _iconsSO;
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField] 
    private SkillSubMenu _skillMenu;
    [SerializeField] private NeuralFusionSubMenu _neuralFusionMenu;
    [SerializeField] private Image _draggedItemIcon;
    [SerializeField] private RectTransform _skillTooltipTransform;
    [SerializeField] private RectTransform _craftedSkillTransform;
    [SerializeField] private TextMeshProUGUI _noSkillText;
    [SerializeField] private ErrorWidget _errorWidget;
    [SerializeField] private TextMeshProUGUI _editingSkillDisplayText;
    [SerializeField] private RectTransform _synapseTooltipTransform;
    [SerializeField] private SynapseInventoryUI _synapseInventory;
    [SerializeField] private SynapseInventoryUI _synapseCollectionItemsInventory;
    [SerializeField] private Image _synapseCollectionDarkener;
    [SerializeField] private ScrollRect _synapseCollectionScrollRect;
    /// <summary>
    /// Collection draggable currently lifted above the darkener by DisplaySynapseInventory. The
    /// next two fields hold the sibling index and parent it is put back under when it is
    /// deselected.
    /// </summary>
    private SynapseItemCollectionDraggable _currentCollectionSelected = null;
    private int _currentCollectionSelectedChildIndex = 0;
    private Transform _currentCollectionSelectedBaseParent;
    [SerializeField] private Toggle _synapseShowInUseInOtherSkillsetToggle;
    [SerializeField] private SynapseCollectionInventoryUI _synapseCollectionInventory;
    [SerializeField] private CanvasGroup _menuCg;

    [SerializeField] private GameObject _skillIconSelection;
    [SerializeField] private RectTransform _skillIconSelectionMobileRt;
    [SerializeField] private RectTransform _skillIconSelectionContentPanel;
    /// <summary>
    /// Anchored position of the mobile icon picker, captured once in InitializeSkillIcons.
    /// ToggleIconSelector snaps the picker back here on every toggle.
    /// </summary>
    private Vector2 _skillIconSelectionMobileRtCachedPos;
    
    // Fab slots
    [SerializeField] private RectTransform _sellSlotRt;
    [SerializeField] private RectTransform _dismantleSlotRt;
    [SerializeField] private RectTransform _editSlotRt;
    /// <summary>
    /// Scale tweens of the sell, dismantle and edit drop targets. They are kept so the Hide methods
    /// can kill them before resetting the scale to 1.
    /// </summary>
    private Tween _sellSlotHoverFeedbackTween;
    private Tween _dismantleSlotHoverFeedbackTween;
    private Tween _editSlotHoverFeedbackTween;
    /// <summary>
    /// Fade of the crafted-skill background. HideCraftedSkillTooltip kills it when the panel
    /// closes.
    /// </summary>
    private Tween _craftAnimFaderTween;
    
    // Skill renaming
    [SerializeField] private Toggle _skillIconTogglePrefab;
    
    // Neural shaper
    public NeuralShaper neuralShaper = null;
    public GameState GameState = null;
    [SerializeField] private Transform _formSlotTransform;
    [SerializeField] private Transform[] _effectSlotTransforms;
    /// <summary>
    /// Per effect slot, in the same index order as _effectSlots: its CanvasGroup, its running fade
    /// tween (null until the first ToggleEffectSlot), and the collider whose enabled flag marks the
    /// slot as usable.
    /// </summary>
    private List<CanvasGroup> _effectSlotCgs;
    private List<Tween> _effectSlotCgTweens;
    private List<Collider2D> _effectSlotColliders;
    [SerializeField] private Transform _efficiencySlotTransform;
    [SerializeField] private Button _forgeButton;
    [SerializeField] private Image _forgeButtonWarningIcon;
    [SerializeField] private TextMeshProUGUI _forgeWarningPopupTm;
    [SerializeField] private TextMeshProUGUI _forgeErrorPopupTm;
    /// <summary>
    /// True when the current preview shaped successfully but carries warnings.
    /// ForgeButtonOnPointerEnter opens the warning popup only while this is set.
    /// </summary>
    private bool _doesSkillHaveWarnings;
    // Data
    private GameDataDatabase _gameDatabase = null;
    
    // Dependencies
    private ShopMenu _shopMenu = null;
    private MenuHeader _header = null;
    private AudioManager _audioManager = null;
    private ParticleManager _particleManager = null;
    private InputManager _inputManager = null;
    private ForgeAndSkillMenu _forgeAndSkillMenu = null;

    private CraftedSkillTooltipWidget _skillTooltipWidget;
    private SynapseTooltipWidget _synapseTooltipWidget;
    private UIUtility.AutoPositionParameters _synapseTooltipAutoPoseParameters;
    private UIUtility.AutoPositionParameters _craftedSkillTooltipAutoPoseParameters;
    [SerializeField] private NeuralShapingConfirmationPopup _confirmationPopup;

    /// <summary>
    /// Awareness picked on the slider, and the lowest value the slotted synapses allow.
    /// CalculateShapedSkill raises the current value to the minimum whenever it falls below it.
    /// </summary>
    private int _currentAwareness;
    private int _minAwareness;
    /// <summary>
    /// Skill built from the slots. It is null whenever the slots cannot form a valid skill, which
    /// makes RequestCrafting and InputFieldCallback return without doing anything.
    /// </summary>
    private SkillData _previewedShapedSkill;
    private SynapseMenuSlot _formSlot;
    private List<SynapseMenuSlot> _effectSlots;
    private SynapseMenuSlot _efficiencySlot;
    /// <summary>
    /// Guards GetContainingSlot from searching before InitializeShapingSlots has created the slots.
    /// </summary>
    private bool _areSlotsInitialized;
    private Toggle _firstIconToggle;
    /// <summary>
    /// Icon picker toggles keyed by icon id. _iconFlaggedForReset asks ToggleIconSelector to
    /// reselect the current icon the next time the picker opens.
    /// </summary>
    private Dictionary<string, Toggle> _skillIconToggles;
    private bool _iconFlaggedForReset;
    /// <summary>
    /// Cleared at each CalculateShapedSkill call unless the matching preserve flag is set. While
    /// _skillIconOverride is non-empty, the derived icon is not applied to the preview.
    /// </summary>
    private string _skillNameOverride;
    private string _skillIconOverride;
    /// <summary>
    /// Stored data of the skill being edited. Its overridden name and icon are copied onto each new
    /// preview and onto the forged item.
    /// </summary>
    private SkillData _editedSkill;
    /// <summary>
    /// Last forged item, shown in the crafted-skill panel and equipped by EquipCraftedSkill.
    /// </summary>
    private SkillItem _craftedSkill;
    /// <summary>
    /// True while the crafted-skill panel is shown. A new successful preview or a failed shape
    /// triggers "hide" on its animator and clears this flag.
    /// </summary>
    private bool _isCraftedSkillUp;
    /// <summary>
    /// Public open flag. The input shortcuts accept either this or the fusion menu's flag being
    /// set.
    /// </summary>
    public bool isUp;

    [Header("Canvas groups")]
    [SerializeField] private CanvasGroup _synapseInventoryCg;
    [SerializeField] private CanvasGroup _separatorStripesCg;
    [SerializeField] private CanvasGroup _craftedSkillReminderCg;
    [SerializeField] private CanvasGroup _disciplinePoolCg;
    [SerializeField] private CanvasGroup _forgeButtonCg;
    [SerializeField] private CanvasGroup _mainTabs;
    [SerializeField] private CanvasGroup _craftedSkillCg;
    [SerializeField] private CanvasGroup _clearSlotsButtonCg;
    [SerializeField] private CanvasGroup _equippedSkillsCg;

    [Header("Skill tooltip")]
    [SerializeField] private SkillIconComponent _skillPreviewIcon;
    [SerializeField] private TMP_InputField _skillPreviewName;
    [SerializeField] private TextMeshProUGUI _skillPreviewAwareness;
    [SerializeField] private TextMeshProUGUI _skillPreviewAwareness2;
    [SerializeField] private TextMeshProUGUI _skillPreviewDiscipline;
    [SerializeField] private TextMeshProUGUI _skillPreviewInstantCost;
    [SerializeField] private TextMeshProUGUI _skillPreviewMaxHpCost;
    [SerializeField] private TextMeshProUGUI _skillPreviewInstabilityCost;
    [SerializeField] private TextMeshProUGUI _skillPreviewCooldown;
    [SerializeField] private GameObject _awarenessOutlineGo;
    [SerializeField] private TextMeshProUGUI _skillPreviewRange;
    [SerializeField] private Slider _skillAwarenessSlider;
    [SerializeField] private GameObject _skillPreviewFormSummonEffectGo;
    [SerializeField] private GameObject[] _skillPreviewEffectGos;
    [SerializeField] private SkillIconComponent _craftedSkillIcon;
    [SerializeField] private TextMeshProUGUI _craftedSkillName;
    [SerializeField] private TextMeshProUGUI _craftedSkillDiscCost;
    [SerializeField] private TMP_FontAsset _baseEffectTextFont;
    [SerializeField] private TMP_FontAsset _awarenessEffectTextFont;
    [SerializeField] private GameObject _lastCraftedSkillAwareness;
    
    [Header("Skill list")]
    [SerializeField] private Transform _equippedSkillsParent;
    [SerializeField] private GameObject _dismantleErrorPopup;
    /// <summary>
    /// One draggable per child of _equippedSkillsParent, indexed the same way as
    /// equippedSkillItemIds.
    /// </summary>
    private List<SkillItemDraggable> _equippedSkillDraggables;
    private UIUtility.AutoPositionParameters _equippedSkillTooltipAutoPoseParameters;
    [SerializeField] private RectTransform _equippedSkillTooltipRt;
    private SkillItemTooltipWidget _equippedSkillTooltipWidget;

    [Header("Discipline pool")]
    [SerializeField] private DisciplinePool _disciplinePool;

    [Header("Crafted skill tooltip")]
    [SerializeField] private GameObject _craftedSkillParent;
    [SerializeField] private RectTransform _craftedSkillRt;
    private SkillItemTooltipWidget _craftedSkillItemTooltip;
    [SerializeField] private Image _craftedSkillBackgroundFader;
    [SerializeField] private Image _craftedSkillBackgroundGradient;
    [SerializeField] private Image _craftedSkillBackgroundLine;
    [SerializeField] private Button _craftedSkillEquipButton;
    [SerializeField] private Button _craftedSkillSkillsMenuButton;
    [SerializeField] private TextMeshProUGUI _craftedSkillEscapeInputText;
    
    [Header("Skill vfx preview")]
    [SerializeField] private GameObject _skillVfxPreviewCamera;

    [Header("Skill craft animation")]
    [SerializeField] private float _craftAnimStartDelay;
    [SerializeField] private Vector3 _craftAnimSynapseHammerPunchScale;
    [SerializeField] private float _craftAnimSynapseHammerPunchScaleDur;
    [SerializeField] private float _craftAnimSynapseHammerDurationBetweenTypes;
    [SerializeField] private float _craftAnimSynapseHammerDurationBetweenEffects;
    [SerializeField] private float _craftAnimSynapseFadeOutDuration;
    [SerializeField] private float _craftAnimCraftedTooltipFaderFadeDuration;
    [SerializeField] private DG.Tweening.Ease _craftAnimCraftedTooltipFaderFadeEase;
    [SerializeField] private float _craftAnimCraftedTooltipGradientFadeDuration;
    [SerializeField] private DG.Tweening.Ease _craftAnimCraftedTooltipGradientFadeEase;
    [SerializeField] private float _craftAnimCraftedTooltipLineFadeDuration;
    [SerializeField] private DG.Tweening.Ease _craftAnimCraftedTooltipLineFadeEase;
    [SerializeField] private float _craftAnimCraftedTooltipFadeDuration;
    [SerializeField] private DG.Tweening.Ease _craftAnimCraftedTooltipFadeEase;
    /// <summary>
    /// _animatingCraft lets Update listen for skip keys. _skippingCraftAnim is polled by each timed
    /// wait in CraftSkillCoroutine after the first one.
    /// </summary>
    private bool _animatingCraft = false;
    private bool _skippingCraftAnim = false;
    
    [Header("Collection inventory anim")]
    [SerializeField] private RectTransform _collectionInventoryRt;
    [SerializeField] private CanvasGroup _collectionInventoryCg;
    [SerializeField] private float _collectionInventoryAnimDur;
    [SerializeField] private DG.Tweening.Ease _collectionInventoryAnimEase;
    [SerializeField] private Scrollbar[] _baseInventoryScrollbars;
    private Tween _collectionInventoryAlphaTween;
    private Tween _collectionInventorySizeTween;
    /// <summary>
    /// Full width of the collection popup. It is read once on the first animation, because each
    /// animation starts by collapsing the width to zero.
    /// </summary>
    private float _collectionInventoryRtSizeX;

    public bool IsCraftedSkillPanelUp => _craftedSkillParent.activeInHierarchy;
    public Image DraggedItemIcon => _draggedItemIcon;

    private Animator _skillPreviewAnimator;
    private Animator _craftedSkillAnimator;
    [SerializeField] private RectTransform _effectAffixTooltipRt;

    // Synapse inventory working list
    private List<SynapseItem> _editSynapseItems = new List<SynapseItem>();

    // Collection masks (needed to prevent getting collection items behind reveal tabs
    [SerializeField] private GameObject _neuralForgeCollectionMask;
    [SerializeField] private GameObject _inventoryCollectionMask;
    [SerializeField] private GameObject _neuralFusionCollectionMask;

    /// <summary>
    /// Wraps each slot transform in a SynapseMenuSlot carrying its type and index, sets base
    /// scales, and fills the CanvasGroup, tween and collider lists in slot order. Indexes 0 to 4
    /// are read directly, so _effectSlotTransforms needs at least five entries. Each effect slot
    /// transform needs a CanvasGroup and a child Collider2D.
    /// </summary>
    private void InitializeShapingSlots()
    {
        _formSlot = new SynapseMenuSlot(
            _synapseInventory.GetDraggableInstance(_formSlotTransform),
            SynapseType.FORM, 0);
        _effectSlots = new List<SynapseMenuSlot>()
        {
            new SynapseMenuSlot(_synapseInventory.GetDraggableInstance(_effectSlotTransforms[0]), SynapseType.EFFECT, 0),
            new SynapseMenuSlot(_synapseInventory.GetDraggableInstance(_effectSlotTransforms[1]), SynapseType.EFFECT, 1),
            new SynapseMenuSlot(_synapseInventory.GetDraggableInstance(_effectSlotTransforms[2]), SynapseType.EFFECT, 2),
            new SynapseMenuSlot(_synapseInventory.GetDraggableInstance(_effectSlotTransforms[3]), SynapseType.EFFECT, 3),
            new SynapseMenuSlot(_synapseInventory.GetDraggableInstance(_effectSlotTransforms[4]), SynapseType.EFFECT, 4),
        };
        _efficiencySlot = new SynapseMenuSlot(
            _synapseInventory.GetDraggableInstance(_efficiencySlotTransform),
            SynapseType.EFFICIENCY, 0);

        _formSlot.synapseItemDraggable.SetBaseScale(FORM_SLOT_ITEM_OBJECT_SCALE);
        _effectSlotCgs = new List<CanvasGroup>();
        _effectSlotCgTweens = new List<Tween>();
        _effectSlotColliders = new List<Collider2D>();
        
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            _effectSlots[i].synapseItemDraggable.SetBaseScale(EFFECT_SLOT_ITEM_OBJECT_SCALE);
            _effectSlotCgs.Add(_effectSlotTransforms[i].GetComponent<CanvasGroup>());
            // A null placeholder keeps _effectSlotCgTweens aligned with the slots.
            // ToggleEffectSlot calls IsActive on it before killing, and the DOTween extension
            // returns false for null.
            _effectSlotCgTweens.Add(null);
            _effectSlotColliders.Add(_effectSlotTransforms[i].GetComponentInChildren<Collider2D>());
        }

        _efficiencySlot.synapseItemDraggable.SetBaseScale(EFFICIENCY_SLOT_ITEM_OBJECT_SCALE);

        // Set last, so GetContainingSlot only searches once all three kinds of slot exist.
        _areSlotsInitialized = true;
    }


    /// <summary>
    /// Creates one toggle per skill icon in a staggered grid and wires each toggle to both this
    /// preview and the skill menu's edit handler. It then selects the first icon and sizes the
    /// scroll content to fit.
    /// </summary>
    private void InitializeSkillIcons()
    {
        _skillIconSelectionMobileRtCachedPos = _skillIconSelectionMobileRt.anchoredPosition;
        var spriteCount = 0;
        _skillIconToggles = new Dictionary<string, Toggle>();
        var iconToggleToolbar = _skillIconSelectionContentPanel.GetComponent<ToggleGroup>();
        var icons = _iconsSO.GetSkillIconsDict();
        foreach (var id in icons.Keys)
        {
            var iconToggle = Instantiate(_skillIconTogglePrefab, _skillIconSelectionContentPanel);
            _skillIconToggles.Add(id, iconToggle);
            iconToggle.gameObject.name = "Icon_" + id;
            iconToggle.transform.Find("Icon").GetComponent<Image>().sprite = icons[id];
            // Example: icon 10 sits in column 10 % 9 = 1 and row 10 / 9 = 1, and column 1 is odd.
            // It lands at x = -190 + 45 = -145 and y = -50 - 90 - 45 = -185.
            iconToggle.GetComponent<RectTransform>().anchoredPosition = SKILL_ICON_ZERO_POS + new Vector2((spriteCount % SKILL_ICONS_PER_LINE) * SKILL_ICON_SPACE.x, -(spriteCount / SKILL_ICONS_PER_LINE) * SKILL_ICON_SPACE.y * 2 - (OffsetSkillYPos(spriteCount) ? SKILL_ICON_SPACE.y : 0));
            iconToggle.group = iconToggleToolbar;
            // Both listeners fire on every value change, including a toggle switching off when
            // another one in the group turns on. ToggleSkillIcon ignores the off case itself.
            iconToggle.onValueChanged.AddListener((bool a) => { ToggleSkillIcon(iconToggle, id); });
            iconToggle.onValueChanged.AddListener((bool a) => { _skillMenu.EditSkillChangeIcon(iconToggle, id); });
            if (spriteCount == 0)
            {
                // Kept so that CalculateShapedSkill, ConfirmCraftingRoutine and ToggleIconSelector
                // can fall back to the first icon.
                _firstIconToggle = iconToggle;
            }
            spriteCount++;
        }
        // Switching off and then on forces a change event even if the first toggle was already on,
        // so the first icon is pushed to both listeners.
        _firstIconToggle.isOn = false;
        _firstIconToggle.isOn = true;
        _iconFlaggedForReset = true;
        // Height fits the rows plus a margin, with integer division for the row count. For 20
        // icons: (20 / 9 + 1.5) * 45 * 2 = (2 + 1.5) * 90 = 315.
        _skillIconSelectionContentPanel.sizeDelta = new Vector2(_skillIconSelectionContentPanel.sizeDelta.x, (spriteCount / SKILL_ICONS_PER_LINE + 1.5f) * SKILL_ICON_SPACE.y *2);
    }

    /// <summary>
    /// True for odd columns. Below 9 the index is its own column, and above that index % 9 is used,
    /// so both branches test the column's parity. Example: index 12 gives column 3, which is odd.
    /// </summary>
    private bool OffsetSkillYPos(int index)
    {
        return index < SKILL_ICONS_PER_LINE ? index % 2 != 0 : index % SKILL_ICONS_PER_LINE % 2 != 0 ;
    }

    /// <summary>
    /// Applies a chosen icon to the preview and to any edited skill, then closes the picker. It
    /// acts only for the toggle that was switched on, and only while this menu is active.
    /// </summary>
    private void ToggleSkillIcon(Toggle toggle, string iconId)
    {
        if (!toggle.isOn || !gameObject.activeInHierarchy)
        {
            return;
        }
        var skillIcon = _iconsSO.GetSkillIcon(iconId);
        _skillPreviewIcon.DisplayIcon(skillIcon);
        // Remembered so that ToggleIconSelector reselects this icon when the picker next reopens
        // after a reset.
        _currentSkillIconId = iconId;
        if (_previewedShapedSkill != null)
        {
            _previewedShapedSkill.IconId = iconId;
            _previewedShapedSkill.OverridenIconId = iconId;
            if (_editedSkill != null)
            {
                _editedSkill.OverridenIconId = iconId;
            }
        }
        _skillIconSelection.SetActive(false);
    }
    
    /// <summary>
    /// Single entry for dropping a synapse into a slot or emptying it. A null draggable empties the
    /// slot. Emptying the form slot re-enables every effect slot, because without a form there is
    /// no effect slot count to limit them.
    /// </summary>
    private void UpdateSlot(SynapseMenuSlot slot, SynapseItemDraggable synapseItemDraggable)
    {
        if (synapseItemDraggable == null)
        {
            ClearSlot(slot);
            UpdateSlotLinks();
            CalculateShapedSkill();
            
            if (slot == _formSlot)
            {
                for (int i = 0; i < _effectSlots.Count; i++)
                {
                    ToggleEffectSlot(i, true);
                }
            }
            
            return;
        }

        // The spark particle, the sound and the filled-slot feedback below play only when filling
        // a slot, not when emptying it.
        UpdateSlotItem(slot, synapseItemDraggable.Item);
        
        var newPos = new Vector3(slot.rt.position.x, slot.rt.position.y, 1f);
        _particleManager.DisplayParticleObject(
            ParticleManager.VFXType.misc,
            "Neural shaper slot spark",
            newPos,
            Vector3.zero,
            null,
            0f,
            false,
            1f,
            null,
            Quality.NORMAL,
            -1,
            "",
            0,
            -1
        );
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper slot synapse");

        TriggerFilledSlotFeedback(slot);
        
        UpdateSlotLinks();
        CalculateShapedSkill();
    }

    /// <summary>
    /// Resets every stripe to unlit. If a form is slotted, it lights the form-to-effect stripes of
    /// each filled and enabled effect slot, and it does the same for the efficiency slot. An effect
    /// slot whose collider is disabled, one beyond the form's count, stays unlit even when it holds
    /// an item.
    /// </summary>
    private void UpdateSlotLinks()
    {
        ClearAllSlotLinks();

        // Both halves are independent, so a form alone lights only its own links and an efficiency
        // alone lights only its own.
        if (!string.IsNullOrEmpty(_formSlot.ItemId))
        {
            for (int i = 0; i < _effectSlots.Count; i++)
            {
                if (!string.IsNullOrEmpty(_effectSlots[i].ItemId) && _effectSlotColliders[i].enabled)
                {
                    foreach (var linkStripeImage in formToEffectsSlotLinks[i].linkStripeImages)
                    {
                        linkStripeImage.color = _slotLinkEnabledColor;
                    }
                }
            }
        }
        
        if (!string.IsNullOrEmpty(_efficiencySlot.ItemId))
        {
            for (int i = 0; i < _effectSlots.Count; i++)
            {
                if (!string.IsNullOrEmpty(_effectSlots[i].ItemId) && _effectSlotColliders[i].enabled)
                {
                    foreach (var linkStripeImage in efficiencyToEffectsSlotLinks[i].linkStripeImages)
                    {
                        linkStripeImage.color = _slotLinkEnabledColor;
                    }        
                }
            }
        }
    }

    /// <summary>
    /// Puts a synapse item into a slot without the spark, sound or link refresh that UpdateSlot
    /// adds. Effect synapses swap or move between effect slots. A form may disable effect slots and
    /// shift their items down. Forms and efficiencies simply replace whatever the slot held.
    /// </summary>
    private void UpdateSlotItem(SynapseMenuSlot slot, SynapseItem synapseItem)
    {
        SynapseItem finalSynapseToSlot = synapseItem;
        
        if (synapseItem.StoredData.Type == SynapseType.EFFECT)
        {
            finalSynapseToSlot = synapseItem;
            // The item is already in another effect slot, so it was dragged from one slot to
            // another. If the target holds an item, that item goes to the source slot, which makes
            // a swap; otherwise the source is emptied, which makes a move. An item that is not in
            // any slot simply replaces the target's item.
            var otherContainingSlot = GetContainingSlot(synapseItem);
            if (otherContainingSlot != null)
            {
                if (slot.synapseItemDraggable.Item != null)
                {
                    otherContainingSlot.synapseItemDraggable.AssignNewObject(slot.synapseItemDraggable.Item);
                }
                else
                {
                    ClearSlot(otherContainingSlot);
                }
            }
            else
            {
                ClearSlot(slot);
            }
        }
        else
        {
            if (synapseItem.StoredData.Type == SynapseType.FORM)
            {
                // Effect slots usable with this form are its EffectSlotNumber plus the character's
                // "Effect slot count mod" attribute, truncated to int. Example: 3 plus 1 gives 4,
                // so slots 0 to 3 are enabled and slot 4 is disabled.
                var extraEffectSlots = (int)neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Effect slot count mod").CurrentValue;
                // Walks from the last slot downward. An item left in a now-disabled slot moves
                // into the lowest empty slot below it through the effect branch of this method,
                // which also clears its old slot. If no lower slot is empty, the item stays in the
                // disabled slot and is ignored for shaping.
                for (int i = _effectSlots.Count - 1; i >= 0; i--)
                {
                    if (i >= synapseItem.StoredData.EffectSlotNumber + extraEffectSlots)
                    {
                        ToggleEffectSlot(i, false);
                    }
                    else if (i < synapseItem.StoredData.EffectSlotNumber + extraEffectSlots)
                    {
                        ToggleEffectSlot(i, true);
                    }
                    
                    if (_effectSlots[i].synapseItemDraggable.Item != null)
                    {
                        if (i >= synapseItem.StoredData.EffectSlotNumber + extraEffectSlots)
                        {
                            for (int j = 0; j < i; j++)
                            {
                                if (_effectSlots[j].synapseItemDraggable.Item == null)
                                {
                                    UpdateSlotItem(_effectSlots[j], _effectSlots[i].synapseItemDraggable.Item);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Form and efficiency items are not tracked across slots. The old item's in-slot
            // markers are cleared before the new item is assigned.
            ClearSlot(slot);
        }
        
        slot.synapseItemDraggable.AssignNewObject(finalSynapseToSlot);
        // Refreshes the grid draggable of the newly slotted item so it shows as in a slot.
        // GetDraggable is given the id read after the assignment.
        UpdateSynapseObjectState(_synapseInventory.GetDraggable(slot.ItemId));
        
        // Observers receive the synapse type first and then its data id.
        Notify("Slotted synapse type", synapseItem.StoredData.Type);
        Notify("Slotted synapse", synapseItem.GetDataId());
    }
    /// <summary>
    /// Icon id of the current preview. It is emptied when the slots are incomplete, and
    /// ToggleIconSelector falls back to the first icon while it is empty.
    /// </summary>
    private string _currentSkillIconId;
    /// <summary>
    /// Rebuilds the preview from the slots after every slot, awareness or inventory change. It
    /// needs a form, at least one effect and an efficiency; otherwise it resets the preview state.
    /// With all three present, it gathers the enabled effects, derives the minimum awareness and an
    /// icon key from the first effect, and calls NeuralShaper.ShapeSkill. It then shows either the
    /// errors or the preview with its warnings.
    /// </summary>
    private void CalculateShapedSkill(bool preserveName = false, bool preserveIcon = false)
    {
        if (!preserveName)
        {
            _skillNameOverride = string.Empty;
        }
        if (!preserveIcon)
        {
            _skillIconOverride = string.Empty;
        }
        if (_formSlot.Synapse == null ||
            _effectSlots.Find(x => x.Synapse != null) == null ||
            _efficiencySlot.Synapse == null)
        {
            // Slots are incomplete: every popup is cleared, the preview is dropped, awareness goes
            // back to 0 and the icon picker returns to its first icon. The preview animation is
            // hidden if it is on screen.
            DisableWarningsAndErrors();

            _currentSkillIconId = "";
            HidePreviewedSkillDisc();
            if (!_isCraftedSkillUp)
            {
                _noSkillText.gameObject.SetActive(true);
            }

            _previewedShapedSkill = null;
            // Setting isOn raises an event only when the value changes. ToggleSkillIcon then
            // returns early unless this menu is active.
            _firstIconToggle.isOn = true;
            _iconFlaggedForReset = true;
            ChangeAwarenessTo(0);
            _forgeButton.interactable = false;

            if (gameObject.activeInHierarchy && _skillPreviewAnimator.gameObject.activeInHierarchy)
            {
                _skillPreviewAnimator.SetBool("show", false);
            }
        }
        else
        {
            // Kept so the slider range can be refreshed below even when the current awareness
            // already meets the new minimum.
            var previousMinAwareness = _minAwareness;
            _minAwareness = 0;
            var effectSynapses = new List<Synapse>();
            var allSynapses = new List<Synapse>()
            {
                _formSlot.Synapse,
                _efficiencySlot.Synapse
            };
            var skillSummonCreatureName = "";
            var skillEffectName = "";
            // Only the first filled, enabled effect slot sets the icon key and the alignment.
            var firstEffect = true;
            var skillAlignment = EffectAlignment.NONE;
            var extraEffectSlots = (int)neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Effect slot count mod").CurrentValue;
            for (int i = 0; i < _effectSlots.Count; i++)
            {
                var currentSynapse = _effectSlots[i];
                if (currentSynapse.Synapse != null)
                {
                    // Effects beyond the form's enabled count are left out of shaping, awareness
                    // and naming, even though they stay in their slots.
                    if (i < _formSlot.synapseItemDraggable.Item.StoredData.EffectSlotNumber + extraEffectSlots)
                    {
                        effectSynapses.Add(currentSynapse.Synapse);
                        allSynapses.Add(currentSynapse.Synapse);
                        // The minimum is the largest MinimumAwarenessCost among the enabled
                        // effects. Example: costs 1, 3 and 2 give 3.
                        if (currentSynapse.Synapse.MinimumAwarenessCost > _minAwareness)
                        {
                            _minAwareness = currentSynapse.Synapse.MinimumAwarenessCost;
                        }

                        if (firstEffect)
                        {
                            if (currentSynapse.Synapse.Effect.MethodName == "Push pull")
                            {
                                // A positive first application modifier gives the key "Pull"; zero
                                // or a negative value gives "Push".
                                skillEffectName = (long)currentSynapse.Synapse.Effect.OnApplicationModifiers[0].Value > 0 ? "Pull" : "Push";
                            }
                            else if (currentSynapse.Synapse.Effect.MethodName == "Instant damage" && currentSynapse.Synapse.AffixData != null)
                            {
                                var addDamageType = "";
                                // Finds the first affix that holds a damage type change modifier
                                // and reads its chosen value as a DamageType. If no affix has one,
                                // the switch value is null, no case matches and the key prefix
                                // stays empty.
                                switch ((DamageType?) currentSynapse.Synapse.AffixData.Find(x => x.affixModifiers != null && x.affixModifiers.Find(y=>y.aMod != null && y.aMod.ModifierType == AffixModifier.AffixModifierType.EffectChangeOnApplicationDamageType) != null)?.affixModifiers.Find(x=>x.aMod.ModifierType == AffixModifier.AffixModifierType.EffectChangeOnApplicationDamageType).chosenValue)
                                {
                                    case DamageType.pain:
                                        addDamageType = "Instant damage pain";
                                        break;
                                    case DamageType.fear:
                                        addDamageType = "Instant damage fear";
                                        break;
                                    case DamageType.grief:
                                        addDamageType = "Instant damage grief";
                                        break;
                                    case DamageType.pure:
                                        addDamageType = "Instant damage pure";
                                        break;
                                }
                                // The form adds a suffix to the damage key: " aoe" for area forms,
                                // " melee" for range 1, and nothing otherwise. Example: a grief
                                // effect on a single-target range 1 form gives "Instant damage
                                // grief melee".
                                if (_formSlot.Synapse.AoE.IsAoe)
                                {
                                    skillEffectName = addDamageType + " aoe";
                                }
                                else
                                {
                                    if (_formSlot.Synapse.Range == 1)
                                    {
                                        skillEffectName = addDamageType + " melee";
                                    }
                                    else
                                    {
                                        skillEffectName = addDamageType;
                                    }
                                }
                            }
                            else if (currentSynapse.Synapse.Effect.MethodName == "Create tile effect")
                            {
                                skillEffectName =
                                    (string) currentSynapse.Synapse.Effect.GetOnApplicationModifiers("Tile effect")[0].Value;
                            }
                            else if (currentSynapse.Synapse.Effect.MethodName == "Summoning")
                            {
                                // The summon name comes from the "Summon actor" modifier, falling
                                // back to "Summon entity" when the first is absent.
                                var summ = currentSynapse.Synapse.Effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Summon actor");
                                if (summ == null)
                                {
                                    summ = currentSynapse.Synapse.Effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Summon entity");
                                }
                                skillSummonCreatureName =
                                    (string) summ.Value;
                                skillEffectName = currentSynapse.Synapse.Effect.MethodName;
                            }
                            else
                            {
                                skillEffectName = currentSynapse.Synapse.Effect.MethodName;
                            }
                            skillAlignment = currentSynapse.Synapse.Effect.EffectAlignment;
                            firstEffect = false;
                        }
                    }
                }
            }
            // A SynapseMinSkillAwarenessOverride affix on any counted synapse replaces the minimum
            // outright, so it can lower the minimum as well as raise it. The break only leaves the
            // current affix's modifier list, so the last matching affix across all synapses
            // decides the value.
            foreach (Synapse synapse in allSynapses)
            {
                if (synapse.AffixData != null)
                {
                    foreach (AffixData affixData in synapse.AffixData)
                    {
                        foreach (var affixEntry in affixData.affixModifiers)
                        {
                            if (affixEntry.aMod.ModifierType == AffixModifier.AffixModifierType.SynapseMinSkillAwarenessOverride)
                            {
                                _minAwareness = affixEntry.chosenValue;
                                break;
                            }
                        }
                    }
                }
            }
            // ChangeAwarenessTo raises the awareness and runs CalculateShapedSkill itself with
            // both preserve flags set. This call then continues with the raised value, so the
            // preview is shaped twice in this case.
            if (_currentAwareness < _minAwareness)
            {
                ChangeAwarenessTo(_minAwareness);
            }
            else if (previousMinAwareness != _minAwareness)
            {
                WLog.LogWarning($"UPDATING AWARENESS SLIDER FROM MIN = {_skillAwarenessSlider.minValue}; CUR = {_skillAwarenessSlider.value} to MIN = {_minAwareness}; CUR = {_currentAwareness}");
                _skillAwarenessSlider.minValue = _minAwareness;
                _skillAwarenessSlider.value = _currentAwareness;
            }
            // Discipline already spent by equipped skills that are built from the slotted
            // synapses. It is passed to ShapeSkill and to the tooltip as a discount. Every slot
            // counts here, disabled effect slots included. Each skill counts once, so two synapses
            // from one equipped skill costing 4 add 4, not 8. Skills that are not equipped
            // (equippedSlot below 0) add nothing.
            var dismantledSkillsDisciplineCost = 0;
            var slottedSynapseItems = new List<string>();
            foreach (var slottedSynapse in GetAllSlottedSynapseItems())
            {
                var slotSynapseSkill = GameState.characterState.skillInventory.GetSkillItemFromSynapse(slottedSynapse.ItemId);
                if (slotSynapseSkill != null && !slottedSynapseItems.Contains(slotSynapseSkill.ItemId) && slotSynapseSkill.equippedSlot >= 0)
                {
                    dismantledSkillsDisciplineCost += slotSynapseSkill.StoredData.disciplineCost;
                    slottedSynapseItems.Add(slotSynapseSkill.ItemId);
                }
                
            }
            var result = neuralShaper.ShapeSkill(
                _formSlot.Synapse, 
                effectSynapses, 
                _efficiencySlot.Synapse, 
                _currentAwareness,
                dismantledSkillsDisciplineCost);
            // Failed shape: the preview and the crafted panel are hidden, the errors are shown,
            // and forging is blocked.
            if (!result.success)
            {
                _skillPreviewAnimator.SetBool("show", false);
                if (_isCraftedSkillUp)
                {
                    _craftedSkillAnimator.SetTrigger("hide");
                    _isCraftedSkillUp = false;
                }
                DisplayCraftingErrorText(result);
                _previewedShapedSkill = null;
                _forgeButton.interactable = false;
            }
            else
            {
                DisplaySkillCraftingWarning(result);
                _forgeButton.interactable = true;
                // Without an icon override, summon-impulse, totem and automaton forms use a form
                // key with an alignment suffix. Example: a defensive totem gives "Totem_defense".
                // Any other form uses the first effect's key. Alignments other than Defense and
                // Offense map to "_mixed".
                if (string.IsNullOrEmpty(_skillIconOverride))
                {
                    var typeTag = skillAlignment switch
                    {
                        EffectAlignment.Defense => "_defense",
                        EffectAlignment.Offense => "_offense",
                        _ => "_mixed"
                    };
                    if (_formSlot.Synapse.SynapseTags == ItemAffix.SynapseTags.SummonImpulse)
                    {
                        _currentSkillIconId = _iconsSO.GetEffectSkillIcon(
                            $"Impulse{typeTag}"
                        );
                    }
                    else if (
                        _formSlot.Synapse.FormSynapseType == AoeTargetingType.totem ||
                        _formSlot.Synapse.FormSynapseType == AoeTargetingType.totemDelayed)
                    {
                        _currentSkillIconId = _iconsSO.GetEffectSkillIcon(
                            $"Totem{typeTag}"
                        );
                    }
                    else if (_formSlot.Synapse.FormSynapseType == AoeTargetingType.automatonMelee ||
                             _formSlot.Synapse.FormSynapseType == AoeTargetingType.automatonRanged)
                    {
                        _currentSkillIconId = _iconsSO.GetEffectSkillIcon(
                            $"Automaton{typeTag}"
                        );
                    }
                    else
                    {
                        _currentSkillIconId = _iconsSO.GetEffectSkillIcon(skillEffectName);
                    }
                }

                // An edited skill's overridden name and icon take precedence over the derived
                // ones, so editing keeps the custom name and icon.
                _previewedShapedSkill = result.resultingSkillData;
                _previewedShapedSkill.IconId = _currentSkillIconId;
                if (_editedSkill != null && !_editedSkill.overridenName.NullOrEmpty())
                {
                    Debug.Log("OVERRIDINGNAME");
                    _previewedShapedSkill.name = _editedSkill.overridenName;
                    _previewedShapedSkill.overridenName = _editedSkill.overridenName;
                }
                if (_editedSkill != null && !_editedSkill.OverridenIconId.NullOrEmpty())
                {
                    _previewedShapedSkill.IconId = _editedSkill.OverridenIconId;
                    _previewedShapedSkill.OverridenIconId = _editedSkill.OverridenIconId;
                }
                _skillPreviewIcon.DisplayIconFull(_previewedShapedSkill.IconId, _previewedShapedSkill.awarenessCost);
                new Skill(_previewedShapedSkill, _gameDatabase);

                // The discount is set before DisplayTooltip, so the tooltip shows costs net of the
                // dismantled skills.
                _skillTooltipWidget.SetDismantledSkillItemDiscount(dismantledSkillsDisciplineCost);
                _skillTooltipWidget.DisplayTooltip(new Skill(_previewedShapedSkill, _gameDatabase), Vector2.zero, true);

                // Stat colors follow the modifier's sign. A higher range shows green, while a
                // higher discipline, cooldown or instant cost shows red.
                _skillPreviewDiscipline.color = GetModifiedSkillTextColor(result.disciplineMod, true, false);
                _skillPreviewCooldown.color = GetModifiedSkillTextColor(result.cooldownMod, false, false);
                _skillPreviewInstantCost.color = GetModifiedSkillTextColor(result.apCostMod, false, false);
                _skillPreviewRange.color = GetModifiedSkillTextColor(result.rangeMod, false, true);
                // The sound plays only when the preview goes from hidden to shown, not on every
                // refresh.
                if (!_skillPreviewAnimator.GetBool("show"))
                {
                    _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper skill preview");
                }
                _skillPreviewAnimator.SetBool("show", true);
                _noSkillText.gameObject.SetActive(false);
                if (_isCraftedSkillUp)
                {
                    _craftedSkillAnimator.SetTrigger("hide");
                    _isCraftedSkillUp = false;
                }

                Notify("Previewed skill", null);
            }
        }
    }

    /// <summary>
    /// Fills the error popup after a failed shape, one message per line. An unrecognized-synapse
    /// error instead hides every popup, shows the no-skill text and drops any messages built so
    /// far. A null warnings list leaves the popups as they are.
    /// </summary>
    private void DisplayCraftingErrorText(NeuralShapingResult result)
    {
        _doesSkillHaveWarnings = false;
        if (result.warnings == null)
        {
            Debug.Log("Null NeuralShapingResult warnings list");
            return;
        }

        var popupTm = string.Empty;
        
        // Counts the messages added; every message after the first gets a newline before it.
        var indentation = 0;
        foreach (var warning in result.warnings)
        {
            if (warning.type == NeuralShapingWarning.Type.ERROR_SYNAPSE_NOT_RECOGNIZED)
            {
                _noSkillText.gameObject.SetActive(true);
                _forgeErrorPopupTm.transform.parent.gameObject.SetActive(false);
                
                _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(false);
                _forgeWarningPopupTm.transform.parent.gameObject.SetActive(false);
                return;
            }
            if (indentation > 0)
            {
                popupTm += "\n";
            }

            switch (warning.type)
            {
                case NeuralShapingWarning.Type.ERROR_BELOW_MINIMUM_AWARENESS:
                    popupTm += "Awareness thingy thing awareness";
                    break;
                case NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS:
                    popupTm += "Aside from hit damage synapses, a skill cannot be composed of multiple identical effect synapses.";
                    break;
                case NeuralShapingWarning.Type.ERROR_MULTIPLE_MOVEMENT_TAGS:
                    popupTm += "A skill can only have 1 movement effect. Dash, Teleport and Swap are movement effects.";
                    break;
                case NeuralShapingWarning.Type.ERROR_ZERO_RANGE_PUSH_PULL:
                    popupTm += "A skill with range 0 cannot apply push or pull effects.";
                    break;
                case NeuralShapingWarning.Type.ERROR_MOVEMENT_AND_PUSH_PULL:
                    popupTm += "A single-target skill cannot apply both movement and push/pull effect.";
                    break;
                case NeuralShapingWarning.Type.ERROR_PUSH_AND_PULL:
                    popupTm += "A skill cannot simultaneously push and pull targets.";
                    break;
                case NeuralShapingWarning.Type.ERROR_ZERO_RANGE_MOVEMENT:
                    popupTm += "A skill with range 0 cannot apply movement effects - you need somewhere to move to.";
                    break;
                case NeuralShapingWarning.Type.ERROR_ZERO_RANGE_SUMMON:
                    popupTm += "A skill with range 0 cannot apply summon effects - you need space to summon on.";
                    break;
                case NeuralShapingWarning.Type.ERROR_POSITION_SWAP_AOE:
                    popupTm += "The Position swap effect can only be used with single target forms.";
                    break;
                case NeuralShapingWarning.Type.ERROR_SUMMON_MOVEMENT:
                    popupTm += "A skill cannot simultaneously have summons and movement effects.";
                    break;
                case NeuralShapingWarning.Type.ERROR_SUMMON_INCOMPATIBLE_EFFECT:
                    popupTm += "Some of your slotted effects are incompatible with summon forms and must be cast by yourself.";
                    break;
                case NeuralShapingWarning.Type.ERROR_SUMMON_SUMMON:
                    popupTm += "You're not trying to forge a summon that summons, are you?";
                    break;
                default:
                    _forgeErrorPopupTm.text = "ERROR " + warning.type;
                    break;
            }

            indentation++;
        }

        _forgeErrorPopupTm.text = popupTm;
        // The error popup takes the place of the no-skill text, the warning icon and the warning
        // popup.
        _noSkillText.gameObject.SetActive(false);
        
        _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(false);
        _forgeWarningPopupTm.transform.parent.gameObject.SetActive(false);
        _forgeErrorPopupTm.transform.parent.gameObject.SetActive(true);
    }

    /// <summary>
    /// Shows the warning icon and popup for a successful shape that has warnings. Messages come
    /// from localization and are separated by a blank line. With no warnings, both are hidden and
    /// the hover popup is disabled.
    /// </summary>
    private void DisplaySkillCraftingWarning(NeuralShapingResult result)
    {
        _forgeErrorPopupTm.transform.parent.gameObject.SetActive(false);
        if (result.warnings == null || result.warnings.Count == 0)
        {
            _doesSkillHaveWarnings = false;
            _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(false);
            _forgeWarningPopupTm.transform.parent.gameObject.SetActive(false);
            return;
        }
        _doesSkillHaveWarnings = true;
        _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(true);
        _forgeWarningPopupTm.transform.parent.gameObject.SetActive(true);
        
        var popupTm = string.Empty;
        var indentation = 0;
        foreach (var warning in result.warnings)
        {
            if (indentation > 0)
            {
                popupTm += "\n\n";
            }

            switch (warning.type)
            {
                case NeuralShapingWarning.Type.WARNING_FORM_AND_EFFECT_TARGET_MISMATCH:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_formTargetMismatch");
                    break;
                case NeuralShapingWarning.Type.WARNING_ONE_RANGE_MOVEMENT:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_oneRangeMovement");
                    break;
                case NeuralShapingWarning.Type.WARNING_SINGLE_TARGET_MULTIPLE_TARGET_TYPES:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_singleTargetMultiTargetTypes");
                    break;
                case NeuralShapingWarning.Type.WARNING_MULTIPLE_DAMAGE_NERF:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_multiDmgNerf");
                    break;
                case NeuralShapingWarning.Type.WARNING_ABOVE_MAX_DISC:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_aboveMaxDisc");
                    break;
                case NeuralShapingWarning.Type.WARNING_MIN_CD:
                    popupTm += Singleton<LocUtility>.Instance.GetLocStringText("forgeWarning_minimumCooldown");
                    break;
                default:
                    popupTm += "- ERROR " + warning.type;
                    break;
            }

            indentation++;
        }

        _forgeWarningPopupTm.text = popupTm;
    }

    /// <summary>
    /// Hides the error popup, the warning popup and the warning icon, and clears the flag read by
    /// the forge button hover.
    /// </summary>
    private void DisableWarningsAndErrors()
    {
        _doesSkillHaveWarnings = false;
        _forgeErrorPopupTm.transform.parent.gameObject.SetActive(false);

        _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(false);
        _forgeWarningPopupTm.transform.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Color for a stat changed by the shape. Zero gives the neutral color: white for discipline,
    /// light blue otherwise. A positive modifier is red, or green for range; a negative one is
    /// green, or red for range. Range therefore reads the opposite way to the costs.
    /// </summary>
    private Color GetModifiedSkillTextColor(int modifier, bool isDiscipline, bool isRange)
    {
        if (modifier == 0)
        {
            return isDiscipline ? _uiGraphicsSO.titleWhite : _uiGraphicsSO.lightBlue;
        }

        if (modifier > 0)
        {
            return isRange ? _uiGraphicsSO.positiveGreen : _uiGraphicsSO.errorRed;
        }

        return isRange ? _uiGraphicsSO.errorRed : _uiGraphicsSO.positiveGreen;
    }
    
    /// <summary>
    /// Finds the slot holding this exact item by ItemId, searching only slots of the item's own
    /// type. It returns null before the slots exist, when the item is not slotted, or for an
    /// unknown type, which is also logged.
    /// </summary>
    private SynapseMenuSlot GetContainingSlot(SynapseItem synapseItem)
    {
        if (!_areSlotsInitialized)
        {
            return null;
        }
        
        if (synapseItem.StoredData.Type == SynapseType.FORM)
        {
            if (!string.IsNullOrEmpty(_formSlot.ItemId) && _formSlot.ItemId == synapseItem.ItemId)
            {
                return _formSlot;
            }

            return null;

        }

        if (synapseItem.StoredData.Type == SynapseType.EFFECT)
        {
            foreach (SynapseMenuSlot effectSlot in _effectSlots)
            {
                if (!string.IsNullOrEmpty(effectSlot.ItemId) && effectSlot.ItemId == synapseItem.ItemId)
                {
                    return effectSlot;
                }
            }
            return null;

        }

        if (synapseItem.StoredData.Type == SynapseType.EFFICIENCY)
        {
            if (!string.IsNullOrEmpty(_efficiencySlot.ItemId) && _efficiencySlot.ItemId == synapseItem.ItemId)
            {
                return _efficiencySlot;
            }
            return null;

        }

        WLog.LogError("Error: unknown Synapse type detected in GetContainingSlot()", WLog.LogLevel.fundamental);
        return null;
    }

    /// <summary>
    /// Items that go into a forged skill: the filled effect slots within the form's enabled count,
    /// then the form, then the efficiency. It reads the form item's EffectSlotNumber, so the form
    /// slot must be filled.
    /// </summary>
    private List<SynapseItem> GetAllValidSlottedSynapseItems()
    {
        var result = new List<SynapseItem>();

        var extraEffectSlots = (int)neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Effect slot count mod").CurrentValue;
        
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            var currentSynapse = _effectSlots[i];
            if (!string.IsNullOrEmpty(currentSynapse.ItemId))
            {
                if (i < _formSlot.synapseItemDraggable.Item.StoredData.EffectSlotNumber + extraEffectSlots)
                {
                    result.Add(_synapseInventory.GetSynapseItem(currentSynapse.ItemId));
                }
            }
        }
        
        if (!string.IsNullOrEmpty(_formSlot.ItemId))
        {
            result.Add(_synapseInventory.GetSynapseItem(_formSlot.ItemId));
        }
        
        if (!string.IsNullOrEmpty(_efficiencySlot.ItemId))
        {
            result.Add(_synapseInventory.GetSynapseItem(_efficiencySlot.ItemId));
        }
        
        return result;
    }

    /// <summary>
    /// Same selection and order as GetAllValidSlottedSynapseItems, but it returns the slots, so
    /// CraftSkillCoroutine can animate them.
    /// </summary>
    private List<SynapseMenuSlot> GetAllValidSlotForCrafting()
    {
        var result = new List<SynapseMenuSlot>();

        var extraEffectSlots = (int)neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Effect slot count mod").CurrentValue;
        
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            var currentSynapse = _effectSlots[i];
            if (!string.IsNullOrEmpty(currentSynapse.ItemId))
            {
                if (i < _formSlot.synapseItemDraggable.Item.StoredData.EffectSlotNumber + extraEffectSlots)
                {
                    result.Add(currentSynapse);
                }
            }
        }
        
        if (!string.IsNullOrEmpty(_formSlot.ItemId))
        {
            result.Add(_formSlot);
        }
        
        if (!string.IsNullOrEmpty(_efficiencySlot.ItemId))
        {
            result.Add(_efficiencySlot);
        }
        
        return result;
    }
    
    /// <summary>
    /// Every filled slot's item, disabled effect slots included, in effect, form, efficiency order.
    /// CalculateShapedSkill uses this for the dismantled-skill discount.
    /// </summary>
    private List<SynapseItem> GetAllSlottedSynapseItems()
    {
        var result = new List<SynapseItem>();
        foreach (var currentSynapse in _effectSlots)
        {
            if (!string.IsNullOrEmpty(currentSynapse.ItemId))
            {
                result.Add(_synapseInventory.GetSynapseItem(currentSynapse.ItemId));
            }
        }
        
        if (!string.IsNullOrEmpty(_formSlot.ItemId))
        {
            result.Add(_synapseInventory.GetSynapseItem(_formSlot.ItemId));
        }
        
        if (!string.IsNullOrEmpty(_efficiencySlot.ItemId))
        {
            result.Add(_synapseInventory.GetSynapseItem(_efficiencySlot.ItemId));
        }
        
        return result;
    }
    
    /// <summary>
    /// All seven slots: the five effect slots, then the form slot, then the efficiency slot.
    /// </summary>
    private List<SynapseMenuSlot> GetAllSlots()
    {
        var result = new List<SynapseMenuSlot>();

        foreach (var effectSlot in _effectSlots)
        {
            result.Add(effectSlot);
        }

        result.Add(_formSlot);
        result.Add(_efficiencySlot);

        return result;
    }

    /// <summary>
    /// Empties a slot. An empty slot returns right after the feedback call. Otherwise the item's
    /// draggables in both grids lose their in-slot marker, and the slot object's scale is reset to
    /// its type's size before the item is cleared.
    /// </summary>
    private void ClearSlot(SynapseMenuSlot slot)
    {
        TriggerEmptySlotFeedback(slot);
        if (string.IsNullOrEmpty(slot.ItemId))
        {
            return;
        }
        // The ?. covers an item that has no draggable in that grid; the collection popup, for
        // example, holds only one collection's copies.
        _synapseInventory.GetDraggable(slot.ItemId)?.ToggleIsInSlot(false);
        _synapseCollectionItemsInventory.GetDraggable(slot.ItemId)?.ToggleIsInSlot(false);
        
        if (slot.slotType == SynapseType.EFFECT)
        {
            slot.synapseItemDraggable.RT.localScale = EFFECT_SLOT_ITEM_OBJECT_SCALE;
        }
        else if (slot.slotType == SynapseType.FORM)
        {
            slot.synapseItemDraggable.RT.localScale = FORM_SLOT_ITEM_OBJECT_SCALE;
        }
        else
        {
            slot.synapseItemDraggable.RT.localScale = EFFICIENCY_SLOT_ITEM_OBJECT_SCALE;
        }

        slot.synapseItemDraggable.ClearItem();
    }

    /// <summary>
    /// Clear button handler. It ends any edit, empties every slot and recalculates so the preview
    /// resets. It does nothing while an FTUE step locks actions.
    /// </summary>
    public void ClearAllSlotsButton()
    {
        if (FTUEActionManager.IsFtueActionLocked(new List<FTUEActionCheckParam>()))
        {
            return;
        }
        _editedSkill = null;
        _editingSkillDisplayText.gameObject.SetActive(false);
        ClearAllSlots();
        CalculateShapedSkill();
    }
    
    /// <summary>
    /// Empties every slot, re-enables every effect slot and unlights the stripes, without
    /// recalculating; callers run CalculateShapedSkill when they need it. Does nothing before
    /// Initialize finishes.
    /// </summary>
    private void ClearAllSlots()
    {
        if (!_initialized)
        {
            return;
        }
        for (var i = 0; i < _effectSlots.Count; i++)
        {
            ClearSlot(_effectSlots[i]);
            ToggleEffectSlot(i, true);
        }

        ClearSlot(_formSlot);
        ClearSlot(_efficiencySlot);

        ClearAllSlotLinks();
    }

    /// <summary>
    /// Sets every stripe in both link lists to the disabled color, indexing both lists by effect
    /// slot.
    /// </summary>
    private void ClearAllSlotLinks()
    {
        for (var i = 0; i < _effectSlots.Count; i++)
        {
            foreach (var linkStripeImage in formToEffectsSlotLinks[i].linkStripeImages)
            {
                linkStripeImage.color = _slotLinkDisabledColor;
            }

            foreach (var linkStripeImage in efficiencyToEffectsSlotLinks[i].linkStripeImages)
            {
                linkStripeImage.color = _slotLinkDisabledColor;
            }
        }
    }
    
    private void TriggerEmptySlotFeedback(SynapseMenuSlot slot, bool overrideEffectCondition = false)
    {
    }

    /// <summary>
    /// A filled slot drops its hover highlight.
    /// </summary>
    private void TriggerFilledSlotFeedback(SynapseMenuSlot slot)
    {
        slot.SetProperHoverFeedback(false);
    }

    private void TriggerDisabledSlotFeedback(SynapseMenuSlot slot)
    {
    }

    /// <summary>
    /// Sets the awareness from the slider or from code, then recalculates while keeping the name
    /// and icon overrides. An equal value returns at once. The float is truncated, so 2.9 becomes
    /// 2.
    /// </summary>
    public void ChangeAwarenessTo(float value)
    {
        if (_currentAwareness == value)
        {
            return;
        }
        _currentAwareness = (int) value;
        _skillAwarenessSlider.minValue = _minAwareness;
        // The slider is synced before the clamp below. Example: with a minimum of 2 and a value of
        // 1, the slider's own minimum is 2, and the stored awareness is then raised from 1 to 2 if
        // a preview exists.
        if (_currentAwareness != _skillAwarenessSlider.value)
        {
            _skillAwarenessSlider.value = _currentAwareness;
        }
        if (_previewedShapedSkill != null && _currentAwareness < _minAwareness)
        {
            _currentAwareness = _minAwareness;
        }

        CalculateShapedSkill(true, true);
    }

    /// <summary>
    /// Wires the dependencies and builds the NeuralShaper, the three synapse grids, the equipped
    /// row, the slots and the tooltip widgets. The order matters: slots exist before
    /// ChangeSynapseInventoryType highlights them, and the icon toggles and animators exist before
    /// the UpdateSlot loop at the end runs CalculateShapedSkill. It ends by reforging every skill
    /// when forced, or when the save predates the loaded data's reforge threshold.
    /// </summary>
    public void Initialize(GameState gameState, DescriptionParser descriptionParser, GameDataDatabase gameDatabase,
        ShopMenu shopMenu, MenuHeader header, GearMenu gearMenu, AffixInterpreter affixInterpreter, IconsScriptableObject iconsSo,
        AudioManager audioManager, ParticleManager particleManager, InputManager inputManager)
    {
        this.GameState = gameState;
        _gameDatabase = gameDatabase;
        _shopMenu = shopMenu;
        _header = header;
        _audioManager = audioManager;
        _particleManager = particleManager;
        
        _forgeAndSkillMenu = GetComponentInParent<ForgeAndSkillMenu>();
        _inputManager = inputManager;

        // Created here, before any Notify call, because Notify iterates the list without a null
        // check.
        observers = new List<IObserver>();
        
        _synapseTooltipAutoPoseParameters = new UIUtility.AutoPositionParameters();
        _synapseTooltipAutoPoseParameters.AxisGroup.SetAxis(
            UIUtility.AlignementAxis.Horizontal.LEFT,
            UIUtility.AlignementAxis.Vertical.LOWER
        );
        _craftedSkillTooltipAutoPoseParameters = new UIUtility.AutoPositionParameters();
        _craftedSkillTooltipAutoPoseParameters.AxisGroup.SetAxis(
            UIUtility.AlignementAxis.Horizontal.CENTER,
            UIUtility.AlignementAxis.Vertical.CENTER
        );
        _equippedSkillTooltipAutoPoseParameters = new UIUtility.AutoPositionParameters();
        _equippedSkillTooltipAutoPoseParameters.AxisGroup.SetAxis(
            UIUtility.AlignementAxis.Horizontal.LEFT,
            UIUtility.AlignementAxis.Vertical.LOWER
        );
        // The bottom margin scales with screen height: 70 at 1080 pixels high, 140 at 2160.
        _equippedSkillTooltipAutoPoseParameters.ScreenOffset = new Rect(10, 10, 10, 70 * Screen.height / 1080f);

        // UpdateSynapses runs before the grids are initialized with this shaper.
        neuralShaper = new NeuralShaper(gameState, gameDatabase, affixInterpreter, _procGenSo);
        neuralShaper.UpdateSynapses();
        
        _synapseInventory.Initialize(neuralShaper, iconsSo, _uiGraphicsSO, _audioManager, 
            new Vector2(95, 95), new Vector2(-189.9f, -48.10001f),
            5, 25);
        _synapseCollectionItemsInventory.Initialize(neuralShaper, iconsSo, _uiGraphicsSO, _audioManager, 
            new Vector2(95, 95), new Vector2(-93, -49.6f),
            3, 9);
        _synapseCollectionItemsInventory.AutoSelectOnEnable = true;
        _synapseCollectionInventory.Initialize(neuralShaper, iconsSo, _uiGraphicsSO, _audioManager, descriptionParser, gameDatabase,
            new Vector2(95, 115), new Vector2(-189.9f, -58.10001f),
            5, 25);
        
        _equippedSkillDraggables = new List<SkillItemDraggable>();
        var equippedSkillCount = _equippedSkillsParent.childCount;
        for (int i = 0; i < equippedSkillCount; i++)
        {
            // One draggable per child of the equipped row, shrunk to
            // EQUIPPED_SKILL_DRAGGABLE_SCALE and switched to forge behavior.
            var skillDraggable = _skillMenu.GetDraggableInstance(_equippedSkillsParent.GetChild(i));
            skillDraggable.BaseGameObject.transform.localScale = Vector3.one * EQUIPPED_SKILL_DRAGGABLE_SCALE;
            skillDraggable.SetBaseScale(skillDraggable.BaseGameObject.transform.localScale);
            skillDraggable.DraggableBehavior = SkillItemDraggableBehavior.FORGE_MENU;
            _equippedSkillDraggables.Add(skillDraggable);
        }
        // Fills the row just built; GameState was assigned above, so the null guard inside passes.
        UpdateEquippedSkills();
        InitializeShapingSlots();
        ChangeSynapseInventoryType(0);

        _equippedSkillTooltipWidget = new SkillItemTooltipWidget(
            _equippedSkillTooltipRt, 
            descriptionParser, 
            _gameDatabase,
            _skillMenu, true, 
            Vector2.zero, Vector2.zero
        );

        _skillTooltipWidget = new CraftedSkillTooltipWidget(
            _skillTooltipTransform, 
            descriptionParser, 
            gameState, 
            _gameDatabase, 
            _uiGraphicsSO,
            _skillPreviewName,
            _skillPreviewAwareness,
            _skillPreviewAwareness2,
            _skillPreviewInstantCost,
            _skillPreviewCooldown,
            _skillPreviewMaxHpCost,
            _skillPreviewInstabilityCost,
            _awarenessOutlineGo,
            _skillPreviewRange,
            _skillPreviewDiscipline, 
            _skillPreviewFormSummonEffectGo,
            _skillPreviewEffectGos,
            _effectAffixTooltipRt,
            _baseEffectTextFont,
            _awarenessEffectTextFont,
            Vector2.zero,
            Vector2.zero,
            _disciplinePool
        );

        _synapseTooltipWidget = new SynapseTooltipWidget(
            _synapseTooltipTransform, 
            descriptionParser, 
            _uiGraphicsSO, 
            _iconsSO,
            _gameDatabase, 
            GameState, 
            this, _shopMenu, 
            true,
            new Vector2(-730, 9999),
            Vector2.zero
        );
        _synapseTooltipWidget.TurnAutoVerticalScalingOn(20f, 50f);

        
        _craftedSkillItemTooltip = new SkillItemTooltipWidget(
            _craftedSkillRt, 
            descriptionParser, 
            _gameDatabase,
            _skillMenu, false, 
            Vector2.zero, Vector2.zero
        );

        _craftedSkillEscapeInputText.text = Singleton<LocUtility>.Instance.GetLocStringText("label_CloseCraftedSkill")
            .Replace("{input}", "[" + PlayerInput.GetPlayerByIndex(0).actions.FindAction("Pause").GetBindingDisplayString() + "]");
        
        InitializeSkillIcons();

        _skillPreviewAnimator = _skillTooltipTransform.GetComponent<Animator>();
        _craftedSkillAnimator = _craftedSkillTransform.GetComponent<Animator>();

        // _currentAwareness starts at 0, so this call returns at once. The UpdateSlot loop below
        // is what runs the first CalculateShapedSkill and resets every slot's visuals and links.
        ChangeAwarenessTo(0);
        foreach (var slot in GetAllSlots())
        {
            UpdateSlot(slot, null);
        }

        var currentlyLoadedGameVersion = gameState.GetCurrentlyLoadedVersion();
        var saveVersionWithoutLoading = gameState.GetSaveVersionWithoutLoading();
        // Set before ReforgeAllSkills, which does nothing while this flag is false.
        _initialized = true;
        // Reforges when ForceAllSkillsReforge was called, or when forceSkillReforgeUnder is at
        // least the save's build number, e.g. 120 against a save built at 118. Without a save
        // version, -1 is used, so any threshold of -1 or more triggers the reforge.
        if (_forceSkillsReforgeAtInitialization || 
            currentlyLoadedGameVersion.forceSkillReforgeUnder >= (saveVersionWithoutLoading?.buildNumber ?? -1))
        {
            ReforgeAllSkills();
        }
    }

    /// <summary>
    /// Shows the equipped-skill tooltip anchored to the hovered draggable, offset by a quarter of
    /// its size.
    /// </summary>
    public void DisplaySkillTooltip(SkillItemDraggable skillItemDraggable)
    {
        _equippedSkillTooltipWidget.SetIsForge(true);
        _equippedSkillTooltipWidget.AssociatedSkillDraggable = skillItemDraggable;
        _equippedSkillTooltipAutoPoseParameters.Origin = skillItemDraggable.RT;
        _equippedSkillTooltipAutoPoseParameters.OriginOffset = new Vector2(skillItemDraggable.RT.sizeDelta.x / 4f, skillItemDraggable.RT.sizeDelta.y / 4f);
        _equippedSkillTooltipWidget.DisplayTooltip(skillItemDraggable.Item.GetSkill(), _equippedSkillTooltipAutoPoseParameters);
    }
    
    /// <summary>
    /// Hides one frame later, and only if the tooltip still belongs to this draggable, so moving
    /// straight onto another skill does not close the new tooltip.
    /// </summary>
    public void HideSkillTooltip(SkillItemDraggable skillItemDraggable)
    {
        CoroutineManager.Instance.StartCoroutine(COR_HideSkillTooltip(skillItemDraggable));
    }

    public IEnumerator COR_HideSkillTooltip(SkillItemDraggable skillItemDraggable)
    {
        yield return null;
        if (skillItemDraggable == _equippedSkillTooltipWidget.AssociatedSkillDraggable)
        {
            _equippedSkillTooltipWidget.ToggleTooltip(false);
        }
    }

    /// <summary>
    /// Leaves edit mode without touching the slots, so a later forge creates a skill without the
    /// edited name or icon.
    /// </summary>
    public void UneditSkill()
    {
        _editedSkill = null;
        _editingSkillDisplayText.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Rebuilds the equipped row from the current skill inventory: it clears every entry, then
    /// equips each non-empty id at the same index. equippedSkillItemIds needs at least as many
    /// entries as the row has children, and every id in it must exist in ItemsPerItemId.
    /// </summary>
    public void UpdateEquippedSkills()
    {
        if (GameState == null)
        {
            return;
        }
        var equippedSkillCount = _equippedSkillsParent.childCount;
        for (int i = 0; i < equippedSkillCount; i++)
        {
            ClearEquippedSkill(i);
        }

        for (int i = 0; i < equippedSkillCount; i++)
        {
            var skillId = GameState.characterState.skillInventory.equippedSkillItemIds[i];
            if (!string.IsNullOrEmpty(skillId))
            {
                EquipSkill(i, GameState.characterState.skillInventory.ItemsPerItemId[skillId]);
            }
        }
    }

    private void EquipSkill(int index, SkillItem skillItem)
    {
        _equippedSkillDraggables[index].AssignNewObject(skillItem);
    }

    /// <summary>
    /// Clearing an occupied entry also destroys the awakened skill equipped at the same index. An
    /// empty entry returns without touching the awakened inventory.
    /// </summary>
    private void ClearEquippedSkill(int index)
    {
        if (_equippedSkillDraggables[index].Item == null)
        {
            return;
        }
        _equippedSkillDraggables[index].ClearItem();
        if (!GameState.characterState.awakenedSkillInventory.equippedSkillItemIds[index].NullOrEmpty())
        {
            GameState.characterState.awakenedSkillInventory.DestroySkillItem(GameState.characterState.awakenedSkillInventory.ItemsPerItemId[GameState.characterState.awakenedSkillInventory.equippedSkillItemIds[index]]);
        }
    }

    /// <summary>
    /// Rebuilds the awakened inventory so it mirrors the equipped skills index by index. Each
    /// equipped skill is reshaped into its augmented form, keeping its icon and name, or cloned
    /// unchanged when reshaping fails or returns null. Empty equipped entries become empty strings.
    /// </summary>
    public void ReshapeAugmentedSkills()
    {
        GameState.characterState.awakenedSkillInventory.Clear();
        for (var i = 0; i < GameState.characterState.skillInventory.equippedSkillItemIds.Count; i++)
        {
            var equippedSkillId = GameState.characterState.skillInventory.equippedSkillItemIds[i];
            if (equippedSkillId.NullOrEmpty())
            {
                GameState.characterState.awakenedSkillInventory.equippedSkillItemIds[i] = "";
                // The awakened list is written by index, so its equippedSkillItemIds must be at
                // least as long as the equipped list.
                continue;
            }

            var equippedSkill = GameState.characterState.skillInventory.ItemsPerItemId[equippedSkillId];
            var reshaped = neuralShaper.ShapeAugmentedSkill(equippedSkill, _gameDatabase);
            if (reshaped != null && reshaped.success)
            {
                reshaped.resultingSkillData.IconId = equippedSkill.GetIconId();
                reshaped.resultingSkillData.name = equippedSkill.GetDataName();
                var newSkill = new SkillItem(reshaped.resultingSkillData, _gameDatabase);
                GameState.characterState.awakenedSkillInventory.AddItem(newSkill);
                GameState.characterState.awakenedSkillInventory.equippedSkillItemIds[i] = newSkill.ItemId;
            }
            else
            {
                var unshapedSkill = (SkillItem)equippedSkill.Clone();
                unshapedSkill.UpdateCachedSkill(_gameDatabase);
                GameState.characterState.awakenedSkillInventory.AddItem(unshapedSkill);
                GameState.characterState.awakenedSkillInventory.equippedSkillItemIds[i] = unshapedSkill.ItemId;
            }
        }
    }

    /// <summary>
    /// Only sets a flag; the reforge itself runs at the end of the next Initialize.
    /// </summary>
    public void ForceAllSkillsReforge()
    {
        WLog.Log("Skills reforge", WLog.LogLevel.fundamental);
        _forceSkillsReforgeAtInitialization = true;
    }
    
    /// <summary>
    /// Reforges every skill set after Initialize, then saves. Decontaminate effect synapses are
    /// retargeted first: to allies and foes when the character has a positive "Decontaminate on
    /// enemies" attribute, to allies only otherwise. This happens before the skill sets are
    /// reshaped with them.
    /// </summary>
    public void ReforgeAllSkills()
    {
        if (!_initialized)
        {
            return;
        }
        // The slots are emptied first so no stale item stays slotted while skills are reshaped.
        ClearAllSlots();
        _forceSkillsReforgeAtInitialization = false;
        // A missing attribute counts as 0 and takes the allies-only branch.
        if ((GameState.characterState.characterData.ActualEntity.TryGetAttribute("Decontaminate on enemies")?.CurrentValue ?? 0) > 0)
        {
            GameState.characterState.synapseInventory.ItemList.ForEach(s =>
            {
                if (s.StoredData.Type == SynapseType.EFFECT && s.StoredData.Effect.MethodName == "Decontaminate")
                {
                    s.StoredData.OverrideEffectTargetType(EffectTargetType.ALLY | EffectTargetType.FOE);
                    s.StoredData.OverrideSkillTargetType(SkillTargetType.ALLY | SkillTargetType.FOE);
                    s.StoredData.Effect.SetTargetType(EffectTargetType.ALLY | EffectTargetType.FOE);
                }
            });
        }
        else
        {
            GameState.characterState.synapseInventory.ItemList.ForEach(s =>
            {
                if (s.StoredData.Type == SynapseType.EFFECT && s.StoredData.Effect.MethodName == "Decontaminate")
                {
                    s.StoredData.OverrideEffectTargetType(EffectTargetType.ALLY);
                    s.StoredData.OverrideSkillTargetType(SkillTargetType.ALLY);
                    s.StoredData.Effect.SetTargetType(EffectTargetType.ALLY);
                }
            });
        }
        foreach (var skillSet in GameState.characterState.skillSets)
        {
            ReforgeSkillSet(skillSet);
        }

        GameState.SaveCharacterData();
    }

    public void ReforgeCurrentSkillSet()
    {
        ClearAllSlots();
        ReforgeSkillSet(GameState.characterState.skillInventory);
    }

    /// <summary>
    /// Reshapes each skill in a set and removes those that no longer shape. Synapse usage is wiped
    /// first. Auto-attack is skipped and marked valid. A failed reshape is kept when its first
    /// warning is RESIZED or ERROR_MULTIPLE_IDENTICAL_EFFECTS; any other failure, or a null result,
    /// removes the skill from the set and from the current inventory.
    /// </summary>
    public void ReforgeSkillSet(SkillInventoryState skillSet)
    {
        ClearAllSynapsesInUse();
        var itemsToForget = new List<SkillItem>();
        foreach(var item in skillSet.ItemList)
        {
            if (item.GetSkill().Id == "Auto-attack")
            {
                item.IsInvalid = false;
                continue;
            }
            var reshaped = neuralShaper.ReshapeSkill(item, _gameDatabase);
            if (reshaped != null && !reshaped.success)
            {
                if (reshaped.warnings[0].type != NeuralShapingWarning.Type.RESIZED &&
                    reshaped.warnings[0].type != NeuralShapingWarning.Type.ERROR_MULTIPLE_IDENTICAL_EFFECTS)
                {
                    itemsToForget.Add(item);
                }
            }
            else if (reshaped == null)
            {
                itemsToForget.Add(item);
            }
        }

        // Collected first and destroyed in this second pass, after the loop over the set's
        // ItemList has finished.
        foreach (var i in itemsToForget)
        {
            skillSet.TryDestroySkillItem(i);
            GameState.characterState.skillInventory.TryDestroySkillItem(i);
        }
        // The synapse grid is rebuilt only while the forge menu is visible, and the equipped row
        // only when the reforged set is the active one.
        if (_menuCg.gameObject.activeInHierarchy)
        {
            _synapseInventory.ResetAndInstantiate();
        }

        if (GameState.characterState.skillInventory.skillsetId == skillSet.skillsetId)
        {
            UpdateEquippedSkills();
        }
    }
    
    /// <summary>
    /// Opens the popup listing every owned copy of the clicked collection's synapse. The previously
    /// lifted draggable is returned to its saved parent and index first. The clicked one is then
    /// moved under the darkener, which draws its children after itself, so the clicked tile stays
    /// above the dark layer.
    /// </summary>
    public void DisplaySynapseInventory(SynapseItemCollectionDraggable draggableClicked, string synapseId, RectTransform atPosition)
    {
        _synapseCollectionDarkener.gameObject.SetActive(true);
        
        // The three masks turn on together, whichever menu opened the popup, and
        // HideSynapseInventory turns them off together.
        _neuralForgeCollectionMask.SetActive(true);
        _inventoryCollectionMask.SetActive(true);
        _neuralFusionCollectionMask.SetActive(true);
        
        if (_currentCollectionSelected != null)
        {
            _currentCollectionSelected.RT.SetParent(_currentCollectionSelectedBaseParent);
            _currentCollectionSelected.RT.SetSiblingIndex(_currentCollectionSelectedChildIndex);
            _currentCollectionSelected.SetSelected(false);
        }

        _currentCollectionSelected = draggableClicked;
        _currentCollectionSelectedChildIndex = draggableClicked.RT.GetSiblingIndex();
        _currentCollectionSelectedBaseParent = draggableClicked.RT.parent;
        _currentCollectionSelected.RT.SetParent(_synapseCollectionDarkener.transform);
        _currentCollectionSelected.RT.SetSiblingIndex(0);
        _currentCollectionSelected?.SetSelected(true);

        // Copies are matched on data Id, so every instance of the same synapse appears in the
        // popup.
        _synapseCollectionItemsInventory.CustomListToPopulate = GameState.characterState.synapseInventory.ItemList
            .Where(synapse => synapse.StoredData.Id == draggableClicked.Item.StoredData.Id).ToList();
        _synapseCollectionItemsInventory.ResetAndInstantiate(true);
        AnimateSynapseInInventory();
        _synapseCollectionItemsInventory.gameObject.SetActive(true);
        // The alignment and offset depend on whether the clicked item is anchored left or right of
        // x = 50.
        if (atPosition.anchoredPosition.x > 50)
        {
            UIUtility.SetAutoPosition(
                _synapseCollectionItemsInventory.transform as RectTransform,
                atPosition, UIUtility.AlignementAxis.Horizontal.RIGHT,
                UIUtility.AlignementAxis.Vertical.UPPER,
                new Vector2(atPosition.sizeDelta.x / 2f + 40, -atPosition.sizeDelta.y / 2f - 18),
                true
            );
        }
        else
        {
            UIUtility.SetAutoPosition(
                _synapseCollectionItemsInventory.transform as RectTransform, 
                atPosition, UIUtility.AlignementAxis.Horizontal.LEFT,
                UIUtility.AlignementAxis.Vertical.UPPER, 
                new Vector2(atPosition.sizeDelta.x / 2f + 10, -atPosition.sizeDelta.y / 2f - 18),
                true
            );
        }

        // Scrolling and the base scrollbars stay locked until HideSynapseInventory.
        _synapseCollectionScrollRect.vertical = false;
        foreach (var scrollbar in _baseInventoryScrollbars)
        {
            scrollbar.interactable = false;
        }

        // Marks slotted items in whichever of this menu or the fusion menu is visible.
        if (gameObject.activeInHierarchy)
        {
            UpdateInSlotForAllSlot(true);
        }
        else if(_neuralFusionMenu.gameObject.activeInHierarchy)
        {
            _neuralFusionMenu.UpdateInSlotForAllSlot(true);
        }
        
        Notify("Opened synapse collection", draggableClicked.Item.StoredData.Id);
    }
    
    /// <summary>
    /// Undoes DisplaySynapseInventory: it unlocks scrolling, hides the masks and the darkener,
    /// returns the lifted draggable to its saved parent and sibling index, and hides the popup.
    /// With nothing lifted, only the hiding happens.
    /// </summary>
    public void HideSynapseInventory()
    {
        _synapseCollectionScrollRect.vertical = true;
        foreach (var scrollbar in _baseInventoryScrollbars)
        {
            scrollbar.interactable = true;
        }
        
        _neuralForgeCollectionMask.SetActive(false);
        _inventoryCollectionMask.SetActive(false);
        _neuralFusionCollectionMask.SetActive(false);
        
        _synapseCollectionDarkener.gameObject.SetActive(false);
        if (_currentCollectionSelected != null)
        {
            _currentCollectionSelected.RT.SetParent(_currentCollectionSelectedBaseParent);
            _currentCollectionSelected.RT.SetSiblingIndex(_currentCollectionSelectedChildIndex);
            _currentCollectionSelected.SetSelected(false);
        }
        _currentCollectionSelected = null;
        _synapseCollectionItemsInventory.gameObject.SetActive(false);
    }

    /// <summary>
    /// Opens the popup from zero width and zero alpha to full width and alpha. Running tweens are
    /// killed first, so a quick reopen starts again from zero. The full width is read only once,
    /// before any tween has collapsed it.
    /// </summary>
    private void AnimateSynapseInInventory()
    {
        if (_collectionInventoryRtSizeX == 0f)
        {
            _collectionInventoryRtSizeX = _collectionInventoryRt.sizeDelta.x;
        }
        Utility.TryKillTween(_collectionInventoryAlphaTween);
        Utility.TryKillTween(_collectionInventorySizeTween);
        _collectionInventoryRt.sizeDelta = new Vector2(0f, _collectionInventoryRt.sizeDelta.y);
        _collectionInventoryCg.alpha = 0f;
        _collectionInventorySizeTween = _collectionInventoryRt.DOSizeDelta(new Vector2(_collectionInventoryRtSizeX, _collectionInventoryRt.sizeDelta.y),
            _collectionInventoryAnimDur).SetEase(_collectionInventoryAnimEase);
        _collectionInventoryAlphaTween =
            _collectionInventoryCg.DOFade(1f, _collectionInventoryAnimDur)
                .SetEase(_collectionInventoryAnimEase);
    }

    /// <summary>
    /// Marks every owned synapse as unused and not part of any skill.
    /// </summary>
    public void ClearAllSynapsesInUse()
    {
        foreach(var synapse in GameState.characterState.synapseInventory.ItemList)
        {
            synapse.SetComposingSkillName("");
            synapse.SetComposingSkillId("");
            synapse.SetIsUsed(false);
        }
    }

    /// <summary>
    /// Clears the in-slot marker on every popup draggable, then sets each slotted item's marker in
    /// both grids.
    /// </summary>
    private void UpdateInSlotForAllSlot(bool inSlot)
    {
        foreach (var draggable in _synapseCollectionItemsInventory.GetAllDraggables())
        {
            draggable.ToggleIsInSlot(false);
        }
        if (_formSlot.synapseItemDraggable.Item != null)
        {
            _synapseInventory.GetDraggable(_formSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            _synapseCollectionItemsInventory.GetDraggable(_formSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
        }

        if (_efficiencySlot.synapseItemDraggable.Item != null)
        {
            _synapseInventory.GetDraggable(_efficiencySlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            _synapseCollectionItemsInventory.GetDraggable(_efficiencySlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
        }
        
        foreach (var effectSlot in _effectSlots)
        {
            if (effectSlot.synapseItemDraggable.Item != null)
            {
                _synapseInventory.GetDraggable(effectSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
                _synapseCollectionItemsInventory.GetDraggable(effectSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            }
        }
    }

    /// <summary>
    /// Same marking as UpdateInSlotForAllSlot, without first clearing the popup draggables. Display
    /// passes true and Hide passes false.
    /// </summary>
    private void ToggleInSlotForAllSlot(bool inSlot)
    {
        if (_formSlot.synapseItemDraggable.Item != null)
        {
            _synapseInventory.GetDraggable(_formSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            _synapseCollectionItemsInventory.GetDraggable(_formSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
        }

        if (_efficiencySlot.synapseItemDraggable.Item != null)
        {
            _synapseInventory.GetDraggable(_efficiencySlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            _synapseCollectionItemsInventory.GetDraggable(_efficiencySlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
        }
        
        foreach (var effectSlot in _effectSlots)
        {
            if (effectSlot.synapseItemDraggable.Item != null)
            {
                _synapseInventory.GetDraggable(effectSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
                _synapseCollectionItemsInventory.GetDraggable(effectSlot.synapseItemDraggable.Item.ItemId)?.ToggleIsInSlot(inSlot);
            }
        }
    }
    /// <summary>
    /// Highlights the collection tile for the dragged synapse's type; an empty draggable is
    /// ignored.
    /// </summary>
    public void HighlightCollection(SynapseItemDraggable synapseItemDraggable, bool displayHighlight)
    {
        if (synapseItemDraggable.Item == null)
        {
            return;
        }
        _synapseCollectionInventory.HighlightSpecificCollection(synapseItemDraggable.Item.StoredData.Id, displayHighlight);
    }

    /// <summary>
    /// Same, looked up by unique item id; an unknown id is ignored.
    /// </summary>
    public void HighlightCollection(string uniqueSynapseId, bool displayHighlight)
    {
        if (!GameState.characterState.synapseInventory.ItemsPerItemId.ContainsKey(uniqueSynapseId))
        {
            return;
        }

        var item = GameState.characterState.synapseInventory.ItemsPerItemId[uniqueSynapseId];
        _synapseCollectionInventory.HighlightSpecificCollection(item.StoredData.Id, displayHighlight);
    }
    /// <summary>
    /// Highlights the equipped-row draggable at this skill id's index; an empty or unequipped id is
    /// ignored.
    /// </summary>
    public void HighlightSkill(string skillId, bool displayHighlight)
    {
        if (string.IsNullOrEmpty(skillId))
        {
            return;
        }

        var skill = GameState.characterState.skillInventory.equippedSkillItemIds.IndexOf(skillId);
        if (skill < 0)
        {
            return;
        }
        _equippedSkillDraggables[skill].SetHiglight(displayHighlight);
    }
    /// <summary>
    /// Opens the forge. Synapses are refreshed before the equipped skills and the grids are
    /// rebuilt; a pending preview is then recalculated, keeping its name and icon. Features are
    /// switched on according to progression unlocks.
    /// </summary>
    public void Display()
    {
        _skillVfxPreviewCamera.SetActive(true);
        
        // Marks the slotted items again, since Hide cleared these markers.
        ToggleInSlotForAllSlot(true);
        // Need to get up to date version in case we've crafted skills elsewhere with clicked Synapses in collection view
        UpdateSynapseInventory();
        UpdateEquippedSkills();
        UpdateCurrentDiscipline();
        
        _synapseInventory.ResetAndInstantiate();
        _synapseCollectionInventory.ResetAndInstantiate();
        gameObject.SetActive(true);
        // Recalculated only when a preview exists, keeping its custom name and icon.
        if (_previewedShapedSkill != null)
        {
            CalculateShapedSkill(true, true);
        }

        isUp = true;
        Notify("Opened neural shaping submenu", AppState.SYNAPSE_FORGE);
        _equippedSkillsCg.gameObject.SetActive(GameState.progressionState.progressionUnlocks.HasCompleted("Forge skill display"));
        _craftedSkillEquipButton.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Equip forged skill");
        _craftedSkillSkillsMenuButton.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Show skills from forged");
        _skillPreviewName.interactable = GameState.progressionState.progressionUnlocks.HasCompleted("Rename skill");
    }

    /// <summary>
    /// Closes the forge. While the crafted-skill panel is up, a call closes only that panel and
    /// returns, so a second call is needed to close the menu. Otherwise it clears hover, drag and
    /// popup state, ends auto-equip, hides every tooltip and deactivates the object.
    /// </summary>
    public void Hide()
    {
        if (_craftedSkillParent.activeInHierarchy)
        {
            HideCraftedSkillTooltip();
            return;
        }
        _skillVfxPreviewCamera.SetActive(false);
        
        _draggedItemIcon.gameObject.SetActive(false);
        _forgeWarningPopupTm.transform.parent.parent.gameObject.SetActive(false);
        DisableAllSlotDraggingHighlights();
        HideSellSlotHoverFeedback();
        HideDismantleSlotHoverFeedback();
        HideEditSlotHoverFeedback();
        KillAllSlotHoverFeedback();
        
        ToggleInSlotForAllSlot(false);
        _autoEquipPreviewedCraftIfPossible = false;
        // A crafted panel left up from an earlier craft is reset here along with the no-skill
        // text.
        if (_isCraftedSkillUp)
        {
            HidePreviewedSkillDisc();
            _craftedSkillAnimator.SetTrigger("hide");
            _isCraftedSkillUp = false;
            _noSkillText.gameObject.SetActive(true);
            DisableWarningsAndErrors();
        }
        if (_skillIconSelection.activeInHierarchy)
        {
            ToggleIconSelector();
        }
        // Hides whichever synapse tooltip is currently shown.
        HideSynapseTooltip(_synapseTooltipWidget.AssociatedSynapseItem);
        _confirmationPopup.Disable();
        _skillTooltipWidget.SetDismantledSkillItemDiscount(0);
        _skillTooltipWidget.ToggleTooltip(false);
        _equippedSkillTooltipWidget.ToggleTooltip(false);
        gameObject.SetActive(false);
        isUp = false;
    }

    /// <summary>
    /// Forge button handler. If any valid slotted synapse already belongs to a skill, a
    /// confirmation popup lists those skills, since forging takes the synapses from them; otherwise
    /// it goes straight to ConfirmCrafting.
    /// </summary>
    public void RequestCrafting()
    {
        if (_previewedShapedSkill == null)
        {
            return;
        }

        if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Clicked forge button")))
        {
            return;
        }
        
        Notify("Clicked forge button", null);
        
        var slottedSynapses = GetAllValidSlottedSynapseItems();
        var hasUsedSynapseInSlot = false;
        var composingString = "";
        foreach (var synapseItem in slottedSynapses)
        {
            if (synapseItem.IsUsed)
            {
                hasUsedSynapseInSlot = true;
                if (!string.IsNullOrEmpty(synapseItem.ComposingSkillName) && !composingString.Contains(synapseItem.ComposingSkillName))
                {
                    // Names are bolded and joined. Skills A and B give "<b>A</b>, <b>B</b>, ", and
                    // the trailing ", " is removed below.
                    composingString += "<b>" + synapseItem.ComposingSkillName + "</b>, ";
                }
            }
        }
        if (!string.IsNullOrEmpty(composingString))
        {
            composingString = composingString.Remove(composingString.Length - 2, 2);
        }

        if (hasUsedSynapseInSlot)
        {
            _confirmationPopup.Display(_previewedShapedSkill.name, "Crafting this skill will disassemble the following skills: " + composingString);
            return;
        }
        
        ConfirmCrafting();
    }
    #region Slot dragging highlight

    /// <summary>
    /// Shows or hides the drop highlight on the slots a dragged synapse type can enter. Effect
    /// slots light up only when fully opaque, that is enabled, but every one of them is unlit on
    /// release.
    /// </summary>
    public void SetSlotDraggingHighlight(SynapseType type, bool state)
    {
        switch (type)
        {
            case SynapseType.FORM:
                _formSlot.SetDragHighlight(state);
                break;
            case SynapseType.EFFECT:
                foreach (var effectSlot in _effectSlots)
                {
                    if (!state || effectSlot.cg.alpha == 1)
                    {
                        effectSlot.SetDragHighlight(state);
                    }
                }

                break;
            case SynapseType.EFFICIENCY:
                _efficiencySlot.SetDragHighlight(state);
                break;
        }
    }

    public void DisableAllSlotDraggingHighlights()
    {
        _formSlot.SetDragHighlight(false);
        foreach (var effectSlot in _effectSlots)
        {
            effectSlot.SetDragHighlight(false);
        }
        _efficiencySlot.SetDragHighlight(false);
    }
    #endregion
    
    /// <summary>
    /// Switches the inventory tab (0 form, 1 effect, 2 efficiency) and highlights the matching
    /// slots. The collection popup is closed first. Effect slots whose alpha is not exactly 1 keep
    /// their highlight unchanged.
    /// </summary>
    public void ChangeSynapseInventoryType(int type)
    {
        HideSynapseInventory();
        
        switch (type)
        {
            case 0:
                _formSlot.SetTabHighlight(true);
                foreach (var effectSlot in _effectSlots)
                {
                    if (effectSlot.cg.alpha == 1)
                    {
                        effectSlot.SetTabHighlight(false);
                    }
                }
                _efficiencySlot.SetTabHighlight(false);
                break;
            case 1:
                _formSlot.SetTabHighlight(false);
                foreach (var effectSlot in _effectSlots)
                {
                    if (effectSlot.cg.alpha == 1)
                    {
                        effectSlot.SetTabHighlight(true);
                    }
                }
                _efficiencySlot.SetTabHighlight(false);
                break;
            case 2:
                _formSlot.SetTabHighlight(false);
                foreach (var effectSlot in _effectSlots)
                {
                    if (effectSlot.cg.alpha == 1)
                    {
                        effectSlot.SetTabHighlight(false);
                    }
                }
                _efficiencySlot.SetTabHighlight(true);
                break;
        }

        Notify("Opened synapse tab", type);
    }

    /// <summary>
    /// Forges the previewed skill from the valid slotted synapses. It builds the SkillItem, copies
    /// over the edited skill's name and icon, marks each synapse as used by the new item, refreshes
    /// every draggable, sends analytics and starts ConfirmCraftingRoutine. Effects in overflow
    /// slots are not part of the skill.
    /// </summary>
    public void ConfirmCrafting()
    {
        var synapseToCraftWith = GetAllValidSlottedSynapseItems();
        var numberOfEffectsSlot = 0;
        var composingSynapses = new List<string>();
        foreach (var synapse in synapseToCraftWith)
        {
            if (synapse.StoredData.Type == SynapseType.EFFECT)
            {
                numberOfEffectsSlot++;
            }
            composingSynapses.Add(synapse.ItemId);
        }

        // Three or more effects unlock an achievement.
        if (numberOfEffectsSlot >= 3)
        {
            SteamManager.UnlockAchievement("CREATIVITY");
        }

        var skillItem = new SkillItem(_previewedShapedSkill, composingSynapses, _gameDatabase);
        if (_editedSkill != null)
        {
            Debug.Log("EDITED SKILL OVERRIDEN NAME " + _editedSkill.overridenName);
        }
        else
        {
            Debug.Log("EDITED SKILL NULL");
        }
        if (_editedSkill != null && !_editedSkill.overridenName.NullOrEmpty())
        {
            Debug.Log("Overriden new skill name with " + _editedSkill.overridenName);
            skillItem.GetSkill().OverrideName(_editedSkill.overridenName, false);
            skillItem.StoredData.overridenName = _editedSkill.overridenName;
        }
        if (_editedSkill != null && !_editedSkill.OverridenIconId.NullOrEmpty())
        {
            skillItem.GetSkill().OverrideIcon(_iconsSO.GetSkillIcon(_editedSkill.OverridenIconId), _editedSkill.OverridenIconId);
            skillItem.StoredData.OverridenIconId = _editedSkill.OverridenIconId;
        }

        // Links each synapse to the new item's id and the preview name, which RequestCrafting,
        // DismantleSynapseSkill and EditSynapseSkill read later.
        foreach (var synapseItem in synapseToCraftWith)
        {
            synapseItem.SetIsUsed(true);
            synapseItem.SetComposingSkillName(_previewedShapedSkill.name);
            synapseItem.SetComposingSkillId(skillItem.ItemId);
            var previousDraggable = _synapseInventory.GetDraggable(synapseItem.ItemId);
            if (previousDraggable != null)
            {
                UpdateSynapseObjectState(previousDraggable);
            }
            previousDraggable = _synapseCollectionItemsInventory.GetDraggable(synapseItem.ItemId);
            if (previousDraggable != null)
            {
                UpdateSynapseObjectState(previousDraggable);
            }
        }

        // Builds a JSON fragment without braces. Form and efficiency ids are written as they come,
        // and effect ids are gathered into an array. Example: form F, efficiency E, discipline 4
        // and effects A, B give
        // "forged_form_id":"F","forged_efficiency_id":"E","forged_discipline":4,"forged_effects_ids":["A","B"].
        var sb = new StringBuilder();
        var effectSynapseIdStrings = new List<string>();
        foreach (var synapse in synapseToCraftWith)
        {
            switch (synapse.StoredData.Type)
            {
                case SynapseType.FORM:
                    sb.Append($"\"forged_form_id\":\"{synapse.GetDataId()}\",");
                    break;
                case SynapseType.EFFICIENCY:
                    sb.Append($"\"forged_efficiency_id\":\"{synapse.GetDataId()}\",");
                    break;
                case SynapseType.EFFECT:
                    effectSynapseIdStrings.Add(synapse.GetDataId());
                    break;
            }
        }

        sb.Append($"\"forged_discipline\":{_previewedShapedSkill.disciplineCost},");
        sb.Append("\"forged_effects_ids\":[");
        for (int i = 0; i < effectSynapseIdStrings.Count; i++)
        {
            sb.Append($"\"{effectSynapseIdStrings[i]}\"");
            if (i < effectSynapseIdStrings.Count - 1)
            {
                sb.Append(",");
            }
        }
        sb.Append("]");
        AnalyticsManager.Instance.SendEvent("skill_forged", sb.ToString());

        // All three grids are refreshed, so the new in-use markers show wherever these synapses
        // appear.
        foreach (var draggable in _synapseInventory.GetAllDraggables())
        {
            UpdateSynapseObjectState(draggable);
        }
        foreach (var draggable in _synapseCollectionItemsInventory.GetAllDraggables())
        {
            UpdateSynapseObjectState(draggable);
        }
        foreach (var draggable in _synapseCollectionInventory.GetAllDraggables())
        {
            UpdateSynapseObjectState(draggable);
        }

        // The crafted panel is filled now, because the routine clears the preview after the
        // animation.
        _craftedSkillName.text = _previewedShapedSkill.name;
        _craftedSkillDiscCost.text = _previewedShapedSkill.disciplineCost.ToString("N0");
        _craftedSkillIcon.DisplayIconFull(_previewedShapedSkill.IconId, _previewedShapedSkill.awarenessCost);
        _lastCraftedSkillAwareness.SetActive(_previewedShapedSkill.awarenessCost > 0);
        _confirmationPopup.Disable();
        _forgeButton.interactable = false;
        _forgeButtonWarningIcon.transform.parent.gameObject.SetActive(false);
        DisableWarningsAndErrors();
        HidePreviewedSkillDisc();
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Primary button");
        CoroutineManager.Instance.CallCoroutine(ConfirmCraftingRoutine(skillItem));

        _forgeAndSkillMenu.SetSkillToggleExclamationMark(true);
    }
    /// <summary>
    /// Saves the forged skill and saves again after an optional auto-equip into the first empty
    /// equipped slot, done when the edited skill was in use. It then waits for the craft animation
    /// before emptying the slots and resetting the preview.
    /// </summary>
    private IEnumerator ConfirmCraftingRoutine(SkillItem skillItem)
    {
        GameState.progressionState.playerStateMetadata.totalForgedSkillCount++;
        GameState.SaveProgressionData();
        neuralShaper.SaveNewSkillItem(skillItem);
        _skillMenu.UpdateDiscipline();
        if (_autoEquipPreviewedCraftIfPossible)
        {
            for (int i = 0; i < GameState.characterState.skillInventory.equippedSkillItemIds.Count; i++)
            {
                if (string.IsNullOrEmpty(GameState.characterState.skillInventory.equippedSkillItemIds[i]))
                {
                    GameState.characterState.skillInventory.EquipItem(i, skillItem);
                    break;
                }
            }
            _skillMenu.UpdateDiscipline();
        }
        _skillMenu.UpdateSkillInventory();
        _autoEquipPreviewedCraftIfPossible = false;
        GameState.SaveCharacterData();
        // Clear slots from overflow effect slots
        var extraEffectSlots = (int)neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Effect slot count mod").CurrentValue;
        // Leaves only enabled effect slots filled, so CraftSkillCoroutine hammers and shrinks
        // exactly the skill's synapses. extraEffectSlots is read once above and reused after the
        // wait.
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            var currentSynapse = _effectSlots[i];
            if (!string.IsNullOrEmpty(currentSynapse.ItemId))
            {
                if (i >= _formSlot.synapseItemDraggable.Item.StoredData.EffectSlotNumber + extraEffectSlots)
                {
                    ClearSlot(currentSynapse);
                }
            }
        }

        var isFeedbackFinished = false;
        CoroutineManager.Instance.CallCoroutine(CraftSkillCoroutine(skillItem, () => { isFeedbackFinished = true; }));

        // isFeedbackFinished is set by the callback, whether the animation ends normally or is
        // skipped.
        yield return new WaitUntil(() => isFeedbackFinished);
        
        _skillTooltipWidget.SetDismantledSkillItemDiscount(0);
        _skillTooltipWidget.ToggleTooltip(false);
        _previewedShapedSkill = null;
        _firstIconToggle.isOn = true;
        _iconFlaggedForReset = true;
        // Raycasts are turned back on for every slot before the remaining items are cleared and
        // every effect slot is re-enabled.
        foreach (var slot in GetAllSlots())
        {
            slot.cg.blocksRaycasts = true;
        }
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            var currentSynapse = _effectSlots[i];
            if (!string.IsNullOrEmpty(currentSynapse.ItemId))
            {
                if (i < _formSlot.synapseItemDraggable.Item.StoredData.EffectSlotNumber + extraEffectSlots)
                {
                    ClearSlot(currentSynapse);
                }
            }
            ToggleEffectSlot(i, true);
        }
        ClearSlot(_formSlot);
        // Form and efficiency slots fade back to full opacity over 0.3 seconds.
        _formSlot.cg.DOFade(1, 0.3f);
        ClearSlot(_efficiencySlot);
        _efficiencySlot.cg.DOFade(1, 0.3f);
        ClearAllSlotLinks();
        // Rebuilt so the grids show the synapses as used and no longer slotted.
        _synapseInventory.ResetAndInstantiate();
        _synapseCollectionItemsInventory.ResetAndInstantiate();
        foreach (var draggable in _synapseCollectionInventory.GetAllDraggables())
        {
            UpdateSynapseObjectState(draggable);
        }

        // Returns at once when the awareness is already 0, so no recalculation runs here in that
        // case.
        ChangeAwarenessTo(0);
        Notify("Crafted skill", skillItem);
    }
    
    public void CancelCrafting()
    {
        _confirmationPopup.Disable();
    }

    /// <summary>
    /// Drag-out handler: empties the slot holding this item. If no slot holds it, an error is shown
    /// unless silent is set.
    /// </summary>
    public void RemoveSynapseFromSlot(SynapseItemDraggable synapseItemDraggable, bool silent = false)
    {
        var slotContainingSynapse = GetContainingSlot(synapseItemDraggable.Item);
        if (slotContainingSynapse != null)
        {
            UpdateSlot(slotContainingSynapse, null);
        }
        else
        {
            if (!silent)
            {
                _errorWidget.DisplayError("neuralForge_error_wrongSlot");
            }
        }
    }

    /// <summary>
    /// Clears hover feedback on every slot the synapse's type could enter.
    /// </summary>
    public void KillSlotHoverFeedback(SynapseItemDraggable newSynapseItemDraggable)
    {
        var synapseType = newSynapseItemDraggable.Item.StoredData.Type;

        switch (synapseType)
        {
            case SynapseType.FORM:
                _formSlot.SetProperHoverFeedback(false);
                break;
            case SynapseType.EFFECT:
                
                foreach (var effectSlot in _effectSlots)
                {
                    effectSlot.SetProperHoverFeedback(false);
                }
                break;
            case SynapseType.EFFICIENCY:
                _efficiencySlot.SetProperHoverFeedback(false);
                break;
            default:
                break;
        }
    }
    
    public void KillAllSlotHoverFeedback()
    {
        _formSlot.SetProperHoverFeedback(false);
        
        foreach (var effectSlot in _effectSlots)
        {
            effectSlot.SetProperHoverFeedback(false);
        }
        
        _efficiencySlot.SetProperHoverFeedback(false);
    }
    
    /// <summary>
    /// Refreshes the popup draggables when the "show in use in other skill sets" toggle changes.
    /// UpdateSynapseObjectState reads the toggle's state directly, so isOn is not needed.
    /// </summary>
    public void ToggleShowUsedInOtherSkillSets(bool isOn)
    {
        if (_synapseCollectionItemsInventory.gameObject.activeInHierarchy)
        {
            foreach (var draggable in _synapseCollectionItemsInventory.GetAllDraggables())
            {
                UpdateSynapseObjectState(draggable);
            }
        }
    }
    
    /// <summary>
    /// Sets the three markers on a synapse draggable. isInAnySlot is true for the draggables that
    /// live inside the slots, which never show markers. A grid draggable shows in-slot while its
    /// item is slotted and in-use while its item belongs to a skill. It shows in-use-elsewhere only
    /// with the toggle on and when the item is not used in this skill set.
    /// </summary>
    public void UpdateSynapseObjectState(SynapseItemDraggable synapseItemDraggable)
    {
        if (synapseItemDraggable == null)
        {
            return;
        }
        var isInAnySlot = false;
        
        if (synapseItemDraggable == _formSlot.synapseItemDraggable)
        {
            isInAnySlot = true;
        }
        else if (synapseItemDraggable == _efficiencySlot.synapseItemDraggable)
        {
            isInAnySlot = true;
        }
        else
        {
            foreach (var effectSlot in _effectSlots)
            {
                if (synapseItemDraggable == effectSlot.synapseItemDraggable)
                {
                    isInAnySlot = true;
                    break;
                }
            }
        }
        synapseItemDraggable.ToggleIsInSlot(GetContainingSlot(synapseItemDraggable.Item) != null && !isInAnySlot);

        var isInDifferentSkillset = GameState.IsSynapseUsedInAnotherSkillset(synapseItemDraggable.Item.ItemId);
        synapseItemDraggable.ToggleIsInUseFeedback(synapseItemDraggable.Item.IsUsed && !isInAnySlot);
        if (_synapseShowInUseInOtherSkillsetToggle.isOn)
        {
            synapseItemDraggable.ToggleIsInUseInOtherSkillsetFeedback(!synapseItemDraggable.Item.IsUsed && isInDifferentSkillset && !isInAnySlot);
        }
        else
        {
            synapseItemDraggable.ToggleIsInUseInOtherSkillsetFeedback(false);
        }
    }

    /// <summary>
    /// A collection tile shows in-use only when every copy of its synapse is used.
    /// </summary>
    public void UpdateSynapseObjectState(SynapseItemCollectionDraggable synapseItemCollectionDraggable)
    {
        if (synapseItemCollectionDraggable == null)
        {
            return;
        }

        synapseItemCollectionDraggable.ToggleIsInUseFeedback(IsSynapseCollectionInUse(synapseItemCollectionDraggable));
    }

    /// <summary>
    /// Places a synapse by type; form and efficiency have one slot each. An effect with no target
    /// name goes to the first empty enabled slot. A name such as "Effect slot 3" picks slot index
    /// 2. A click with no match falls back to the first enabled slot, replacing its item. Returns
    /// false when no slot is found.
    /// </summary>
    public bool FindAndUpdateSlot(SynapseItemDraggable newSynapseItemDraggable, string gameObjectName = "", bool requestedByClick = false)
    {
        SynapseMenuSlot targetSlot = null;
        if (newSynapseItemDraggable.Item.StoredData.Type == SynapseType.FORM)
        {
            targetSlot = _formSlot;
        }
        else if (newSynapseItemDraggable.Item.StoredData.Type == SynapseType.EFFECT)
        {
            for (var i = 0; i < _effectSlots.Count; i++)
            {
                SynapseMenuSlot effectSlot = _effectSlots[i];
                // Effect slots mid-fade have an alpha below 1, so they are skipped until the fade
                // completes.
                if (string.IsNullOrEmpty(gameObjectName) && string.IsNullOrEmpty(effectSlot.ItemId) && effectSlot.cg.alpha == 1)
                {
                    targetSlot = effectSlot;
                    break;
                }
                if (gameObjectName == EFFECT_SLOT + " " + (i + 1))
                {
                    targetSlot = effectSlot;
                    break;
                }
            }
            if (targetSlot == null && requestedByClick)
            {
                for (var i = 0; i < _effectSlots.Count; i++) 
                {
                    SynapseMenuSlot effectSlot = _effectSlots[i];
                    if (effectSlot.cg.alpha == 1)
                    {
                        targetSlot = effectSlot;
                        break;
                    }
                }

                if (targetSlot == null)
                {
                    return false;
                }
            }
        }
        else
        {
            targetSlot = _efficiencySlot;
        }
        if (targetSlot == null)
        {
            return false;
        }
        UpdateSlot(targetSlot, newSynapseItemDraggable);
        return true;
    }
    
    /// <summary>
    /// Hover highlight while dragging over a slot; an effect highlights only the slot named by
    /// gameObjectName.
    /// </summary>
    public void FindAndSetSlotHoverFeedback(SynapseItemDraggable newsSynapseItemDraggable, string gameObjectName = "")
    {
        SynapseMenuSlot targetSlot = null;
        if (newsSynapseItemDraggable.Item.StoredData.Type == SynapseType.FORM)
        {
            targetSlot = _formSlot;
        }
        else if (newsSynapseItemDraggable.Item.StoredData.Type == SynapseType.EFFECT)
        {
            for (var i = 0; i < _effectSlots.Count; i++)
            {
                if (gameObjectName == EFFECT_SLOT + " " + (i + 1))
                {
                    targetSlot = _effectSlots[i];
                    break;
                }
            }
        }
        else
        {
            targetSlot = _efficiencySlot;
        }
        
        targetSlot?.SetProperHoverFeedback(true);
    }

    /// <summary>
    /// Switches the collection tab to the synapse's type and searches by the first word of its name
    /// in lowercase, e.g. "Burning Strike" becomes "burning".
    /// </summary>
    public void SetSynapseSearchField(SynapseItemDraggable synapseItemDraggable)
    {
        _synapseCollectionInventory.SwapSynapseTypeTab((int)synapseItemDraggable.Item.StoredData.Type);
        _synapseCollectionInventory.SetSearchFieldValue(synapseItemDraggable.Item.StoredData.Name.Split()[0].ToLowerInvariant());
    }
    
    /// <summary>
    /// Hovering the sell target grows it to 1.05 over 0.2 seconds; HideSellSlotHoverFeedback kills
    /// the tween and resets the scale to 1.
    /// </summary>
    public void SetSellSlotHoverFeedback()
    {
        _sellSlotHoverFeedbackTween = _sellSlotRt.DOScale(1.05f, 0.2f);
    }
    
    public void SetDismantleSlotHoverFeedback()
    {
        _dismantleSlotHoverFeedbackTween = _dismantleSlotRt.DOScale(1.05f, 0.2f);
    }
    public void SetEditSlotHoverFeedback()
    {
        _editSlotHoverFeedbackTween = _editSlotRt.DOScale(1.05f, 0.2f);
    }
    
    public void HideSellSlotHoverFeedback()
    {
        if (_sellSlotHoverFeedbackTween.IsActive())
        {
            _sellSlotHoverFeedbackTween.Kill();
        }
        _sellSlotRt.localScale = Vector3.one;
    }
    
    public void HideDismantleSlotHoverFeedback()
    {
        if (_dismantleSlotHoverFeedbackTween.IsActive())
        {
            _dismantleSlotHoverFeedbackTween.Kill();
        }
        
        _dismantleSlotRt.localScale = Vector3.one;
    }
    
    public void HideEditSlotHoverFeedback()
    {
        if (_editSlotHoverFeedbackTween.IsActive())
        {
            _editSlotHoverFeedbackTween.Kill();
        }
        
        _editSlotRt.localScale = Vector3.one;
    }

    /// <summary>
    /// Enables or disables one effect slot. The collider flips only on a real change, and its
    /// enabled flag is what UpdateSlotLinks checks. The fade goes to 1 or to
    /// DISABLED_EFFECT_SLOT_OPACITY over 0.3 seconds. The alpha == 1 checks elsewhere do not treat
    /// a re-enabled slot as usable until the fade ends.
    /// </summary>
    private void ToggleEffectSlot(int index, bool state)
    {
        if (_effectSlotColliders[index].enabled != state)
        {
            if (state)
            {
                TriggerEmptySlotFeedback(_effectSlots[index], true);
            }
            else
            {
                TriggerDisabledSlotFeedback(_effectSlots[index]);
            }
            _effectSlotColliders[index].enabled = state;
        }

        // A running fade is killed, so rapid toggles do not fight over the alpha.
        if (_effectSlotCgTweens[index].IsActive())
        {
            _effectSlotCgTweens[index].Kill();
        }

        if (state)
        {
            // A re-enabled slot gets the tab highlight back if the effect tab is selected.
            _effectSlots[index].SetTabHighlight(_synapseInventory.GetSelectedTabType() == SynapseType.EFFECT);
        }
        _effectSlotCgTweens[index] = _effectSlotCgs[index].DOFade(state ? 1f : DISABLED_EFFECT_SLOT_OPACITY, 0.3f);
    }

    /// <summary>
    /// Sends the character's current and maximum Discipline, truncated to int, to the pool display.
    /// Does nothing before Initialize.
    /// </summary>
    public void UpdateCurrentDiscipline()
    {
        if (!_initialized)
        {
            return;
        }
        var discipline = neuralShaper.GameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");
        _disciplinePool.UpdateCurrentDiscipline((int) discipline.CurrentValue, (int) discipline.MaxValue);
    }

    private void HidePreviewedSkillDisc()
    {
        _disciplinePool.CancelDisciplineChangeRaycast();
    }

    /// <summary>
    /// During the craft animation, Escape, Space or a right click request a skip, but only once the
    /// "Forge with used" unlock is completed. The mouse wheel scrolls the skill menu's tooltip
    /// whenever that tooltip is shown and scrollable.
    /// </summary>
    private void Update()
    {
        if (_animatingCraft)
        {
            if (Keyboard.current.escapeKey.wasPressedThisFrame 
                || Keyboard.current.spaceKey.wasPressedThisFrame
                || Mouse.current.rightButton.wasPressedThisFrame)
            {
                if (GameState.progressionState.progressionUnlocks.HasCompleted("Forge with used"))
                {
                    _skippingCraftAnim = true;
                }
            }
        }

        if (_skillMenu.SkillTooltip.RectTransform.gameObject.activeSelf)
        {
            if (_skillMenu.SkillTooltip.IsScrollable())
            {
                if (_inputManager.MouseWheelDelta != 0)
                {
                    _skillMenu.SkillTooltip.Scroll(_inputManager.MouseWheelDelta);
                }
            }
        }
    }
    
    /// <summary>
    /// Plays the forge animation with input hard-locked and the menu non-interactive. It fades out
    /// the surrounding UI, then hammers the form, each filled effect and the efficiency with pauses
    /// in between. It shrinks the slotted items, reveals the crafted panel, fades the UI back in,
    /// releases the lock and invokes the callback. Waits use real time, so they ignore
    /// Time.timeScale.
    /// </summary>
    private IEnumerator CraftSkillCoroutine(SkillItem skillItem, Action callback)
    {
        _animatingCraft = true;
        
        _menuCg.interactable = false;
        _menuCg.blocksRaycasts = false;
        _craftedSkillCg.interactable = false;
        _header.SetHeaderLock(true);
        // The lock id returned here is released at the end or in SkipCraftingAnimation.
        var lockId = GameFlowManager.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);

        _craftedSkill = skillItem;
        // The fade-out takes half the start delay. The wait below lasts the full delay and does
        // not check for skips, so a skip pressed now takes effect at the next wait.
        var fadeDur = _craftAnimStartDelay * 0.5f;
        _synapseInventoryCg.DOFade(0f, fadeDur);
        _separatorStripesCg.DOFade(0f, fadeDur);
        _craftedSkillReminderCg.DOFade(0f, fadeDur);
        _disciplinePoolCg.DOFade(0f, fadeDur);
        _forgeButtonCg.DOFade(0f, fadeDur);
        _mainTabs.DOFade(0f, fadeDur);
        _clearSlotsButtonCg.DOFade(0f, fadeDur);
        _equippedSkillsCg.DOFade(0f, fadeDur);
        // Only empty effect slots and unlit stripes fade out, leaving the filled slots and lit
        // links visible during the hammering.
        for (var i = 0; i < _effectSlots.Count; i++)
        {
            if (_effectSlots[i].Synapse == null)
            {
                _effectSlots[i].cg.DOFade(0f, fadeDur);
            }
        }
        foreach (var slotLink in formToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                if (stripe.color == _slotLinkDisabledColor)
                {
                    stripe.DOFade(0f, fadeDur);
                }
            }
        }
        foreach (var slotLink in efficiencyToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                if (stripe.color == _slotLinkDisabledColor)
                {
                    stripe.DOFade(0f, fadeDur);
                }
            }
        }
        
        var time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimStartDelay)
        {
            yield return null;
        }
        
        _skillPreviewAnimator.SetTrigger("craft");
        HammerSynapseSlot(_formSlot);
        SlotForgePulseGlow(_formSlot, _craftAnimSynapseHammerDurationBetweenTypes);
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimSynapseHammerDurationBetweenTypes)
        {
            if (_skippingCraftAnim)
            {
                SkipCraftingAnimation(callback, lockId);
                _skippingCraftAnim = false;
                yield break;
            }
            yield return null;
        }
        for (int i = 0; i < _effectSlots.Count; i++)
        {
            if (_effectSlots[i].Synapse != null)
            {
                // A pause comes before each filled effect slot above index 0, even when the lower
                // slots were empty.
                if (i > 0)
                {
                    time = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - time < _craftAnimSynapseHammerDurationBetweenEffects)
                    {
                        if (_skippingCraftAnim)
                        {
                            SkipCraftingAnimation(callback, lockId);
                            _skippingCraftAnim = false;
                            yield break;
                        }
                        yield return null;
                    }
                }
                HammerSynapseSlot(_effectSlots[i]);
                SlotForgePulseGlow(_effectSlots[i], _craftAnimSynapseHammerDurationBetweenEffects);
            }
        }
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimSynapseHammerDurationBetweenTypes)
        {
            if (_skippingCraftAnim)
            {
                SkipCraftingAnimation(callback, lockId);
                _skippingCraftAnim = false;
                yield break;
            }
            yield return null;
        }
        HammerSynapseSlot(_efficiencySlot);
        SlotForgePulseGlow(_efficiencySlot, _craftAnimSynapseHammerDurationBetweenTypes);
        
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimSynapseHammerDurationBetweenTypes)
        {
            if (_skippingCraftAnim)
            {
                SkipCraftingAnimation(callback, lockId);
                _skippingCraftAnim = false;
                yield break;
            }
            yield return null;
        }
        
        // From here on slot transforms change, so later skips pass this slot list for resetting.
        var slots = GetAllValidSlotForCrafting();
        var slotTweens = new List<Tween>();
        foreach (var slot in slots)
        {
            if (slot.Synapse != null)
            {
                // Only slots holding a synapse shrink, each over _craftAnimSynapseFadeOutDuration.
                slotTweens.Add(slot.synapseItemDraggable.RT.DOScale(0f, _craftAnimSynapseFadeOutDuration));
            }
        }
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper forge");
        _particleManager.DisplayParticleObject(
            ParticleManager.VFXType.misc,
            "Neural shaper forge",
            new Vector3(0, 0, 1),
            Vector3.zero,
            null,
            0f,
            false,
            1f,
            null,
            Quality.NORMAL,
            -1,
            "",
            0,
            -1
        );
        for (var i = 0; i < slots.Count; i++)
        {
            slots[i].forgeAnimationPulseGlow.gameObject.SetActive(false);
        }
        var actualCraftedSkillRtScale = _craftedSkillRt.localScale;
        // The crafted panel grows from zero back to the scale it had before.
        _craftedSkillRt.localScale = Vector3.zero;
        
        _craftedSkillItemTooltip.MaxHeightRatio = 0.3f;
        _craftedSkillItemTooltip.DisplayTooltip(skillItem.GetSkill(), _craftedSkillTooltipAutoPoseParameters);

        // The fader's authored alpha is captured, set to zero, and then tweened back to.
        var fadeValue = _craftedSkillBackgroundFader.color.a;
        _craftedSkillBackgroundFader.color = new Color(_craftedSkillBackgroundFader.color.r, _craftedSkillBackgroundFader.color.g, _craftedSkillBackgroundFader.color.b, 0);
        _craftAnimFaderTween = _craftedSkillBackgroundFader
            .DOFade(fadeValue, _craftAnimCraftedTooltipFaderFadeDuration)
            .SetEase(_craftAnimCraftedTooltipFaderFadeEase);
        _craftedSkillBackgroundGradient.rectTransform.localScale = new Vector3(0, 1, 1);
        _craftedSkillBackgroundGradient.color = new Color(_craftedSkillBackgroundGradient.color.r, _craftedSkillBackgroundGradient.color.g, _craftedSkillBackgroundGradient.color.b, 0);
        _craftedSkillBackgroundGradient
            .DOFade(1, _craftAnimCraftedTooltipGradientFadeDuration)
            .SetEase(_craftAnimCraftedTooltipGradientFadeEase);
        _craftedSkillBackgroundGradient.rectTransform
            .DOScaleX(1, _craftAnimCraftedTooltipGradientFadeDuration)
            .SetEase(_craftAnimCraftedTooltipGradientFadeEase);
        _craftedSkillBackgroundLine.rectTransform.localScale = new Vector3(0, 1, 1);
        _craftedSkillBackgroundLine.rectTransform
            .DOScaleX(1, _craftAnimCraftedTooltipLineFadeDuration)
            .SetEase(_craftAnimCraftedTooltipLineFadeEase);
        _craftedSkillRt
            .DOScale(actualCraftedSkillRtScale, _craftAnimCraftedTooltipFadeDuration)
            .SetEase(_craftAnimCraftedTooltipFadeEase);
        
        
        // The panel becomes active after its tweens are set up, so it first appears at zero scale
        // and alpha.
        _craftedSkillParent.SetActive(true);
        
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimCraftedTooltipFaderFadeDuration)
        {
            if (_skippingCraftAnim)
            {
                SkipCraftingAnimation(callback, lockId, slots);
                _skippingCraftAnim = false;
                yield break;
            }
            yield return null;
        }
        // The surrounding UI fades back in over the start delay, the same length as the wait
        // below.
        _synapseInventoryCg.DOFade(1f, _craftAnimStartDelay);
        _separatorStripesCg.DOFade(1f, _craftAnimStartDelay);
        _craftedSkillReminderCg.DOFade(1f, _craftAnimStartDelay);
        _disciplinePoolCg.DOFade(1f, _craftAnimStartDelay);
        _forgeButtonCg.DOFade(1f, _craftAnimStartDelay);
        _mainTabs.DOFade(1f, _craftAnimStartDelay);
        _clearSlotsButtonCg.DOFade(1f, _craftAnimStartDelay);
        _equippedSkillsCg.DOFade(1f, _craftAnimStartDelay);
        for (var i = 0; i < _effectSlots.Count; i++)
        {
            _effectSlots[i].cg.DOFade(1f, _craftAnimStartDelay);
        }
        foreach (var slotLink in formToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                // Stripes faded to zero earlier return to the disabled color's alpha.
                if (stripe.color.a == 0)
                {
                    stripe.DOFade(_slotLinkDisabledColor.a, _craftAnimStartDelay);
                }
            }
        }
        foreach (var slotLink in efficiencyToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                if (stripe.color.a == 0)
                {
                    stripe.DOFade(_slotLinkDisabledColor.a, _craftAnimStartDelay);
                }
            }
        }
        time = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - time < _craftAnimStartDelay)
        {
            if (_skippingCraftAnim)
            {
                SkipCraftingAnimation(callback, lockId, slots);
                _skippingCraftAnim = false;
                yield break;
            }
            yield return null;
        }
        // Activated if needed, so the show trigger is picked up.
        if (!_craftedSkillAnimator.gameObject.activeInHierarchy)
        {
            _craftedSkillAnimator.gameObject.SetActive(true);
        }
        _craftedSkillAnimator.SetTrigger("show");
        foreach (var slot in slots)
        {
            slot.rt.rotation = Quaternion.identity;
            slot.ResetAnchoredPos();
            slot.forgeAnimationPulseGlow.gameObject.SetActive(false);
        }
        _formSlot.synapseItemDraggable.BaseGameObject.SetActive(true);
        _formSlot.skillIcon.SetAlpha(0f);
        _formSlot.skillIconRt.localScale = Vector3.one;
        _formSlot.skillIconRt.anchoredPosition = Vector3.zero;
        _menuCg.interactable = true;
        _menuCg.blocksRaycasts = true;
        _craftedSkillCg.interactable = true;
        _isCraftedSkillUp = true;
        _animatingCraft = false;
        // The header lock set at the start stays on here until HideCraftedSkillTooltip releases
        // it.
        GameFlowManager.Instance.ReleaseLockLevel(lockId);
        callback?.Invoke();
    }

    /// <summary>
    /// Punch-scales a slot's item, plays the hammer sound and spawns the hammer particle at the
    /// slot's position.
    /// </summary>
    private void HammerSynapseSlot(SynapseMenuSlot slot)
    {
        slot.synapseItemDraggable.RT.DOPunchScale(_craftAnimSynapseHammerPunchScale, _craftAnimSynapseHammerPunchScaleDur);
        _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Neural shaper forge hammer");
        var newPos = new Vector3(slot.rt.position.x, slot.rt.position.y, 1f);
        _particleManager.DisplayParticleObject(
            ParticleManager.VFXType.misc,
            "Neural forge craft hammer",
            newPos,
            Vector3.zero,
            null,
            0f,
            false,
            1f,
            null,
            Quality.NORMAL,
            -1,
            "",
            0,
            -1
        );
    }

    /// <summary>
    /// Grows and fades in the slot's glow from zero over the given duration. It is hidden again
    /// once the items shrink or the animation is skipped.
    /// </summary>
    private void SlotForgePulseGlow(SynapseMenuSlot slot, float duration)
    {
        slot.forgeAnimationPulseGlow.rectTransform.localScale = Vector3.zero;
        slot.forgeAnimationPulseGlow.color = new Color(1, 1, 1, 0);
        slot.forgeAnimationPulseGlow.gameObject.SetActive(true);
        slot.forgeAnimationPulseGlow.rectTransform.DOScale(1f, duration);
        slot.forgeAnimationPulseGlow.DOFade(1, duration);
    }

    /// <summary>
    /// Snaps the animation to its end state: full UI alpha, glows off, stripes at the disabled
    /// alpha, crafted panel shown, input and header unlocked, and the callback invoked. slots is
    /// null when the skip comes before the items shrink, and then the slot transforms are left as
    /// they are.
    /// </summary>
    private void SkipCraftingAnimation(Action callback, int lockId, List<SynapseMenuSlot> slots = null)
    {
        _synapseInventoryCg.alpha = 1f;
        _separatorStripesCg.alpha = 1f;
        _craftedSkillReminderCg.alpha = 1f;
        _disciplinePoolCg.alpha = 1f;
        _forgeButtonCg.alpha = 1f;
        _mainTabs.alpha = 1f;
        _clearSlotsButtonCg.alpha = 1f;
        _equippedSkillsCg.alpha = 1f;
        for (var i = 0; i < _effectSlots.Count; i++)
        {
            _effectSlots[i].cg.alpha = 1f;
            _effectSlots[i].forgeAnimationPulseGlow.gameObject.SetActive(false);
        }
        _formSlot.forgeAnimationPulseGlow.gameObject.SetActive(false);
        _efficiencySlot.forgeAnimationPulseGlow.gameObject.SetActive(false);
        foreach (var slotLink in formToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                stripe.SetAlpha(_slotLinkDisabledColor.a);
            }
        }
        foreach (var slotLink in efficiencyToEffectsSlotLinks)
        {
            foreach (var stripe in slotLink.linkStripeImages)
            {
                stripe.SetAlpha(_slotLinkDisabledColor.a);
            }
        }
        if (!_craftedSkillAnimator.gameObject.activeInHierarchy)
        {
            _craftedSkillAnimator.gameObject.SetActive(true);
        }
        _craftedSkillAnimator.SetTrigger("show");
        if (slots != null)
        {
            for(var i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                slot.rt.rotation = Quaternion.identity;
                slot.ResetAnchoredPos();
                slot.forgeAnimationPulseGlow.gameObject.SetActive(false);
                Debug.Log("Slot " + i + " : " + slot.forgeAnimationPulseGlow.gameObject.activeSelf);
            }
        }
        
        _formSlot.synapseItemDraggable.BaseGameObject.SetActive(true);
        _formSlot.skillIcon.SetAlpha(0f);
        _formSlot.skillIconRt.localScale = Vector3.one;
        _formSlot.skillIconRt.anchoredPosition = Vector3.zero;
        _menuCg.interactable = true;
        _menuCg.blocksRaycasts = true;
        _craftedSkillCg.interactable = true;
        _isCraftedSkillUp = true;
        _header.SetHeaderLock(false);
        _animatingCraft = false;
        GameFlowManager.Instance.ReleaseLockLevel(lockId);
        callback?.Invoke();
    }
    
    /// <summary>
    /// Closes the crafted-skill panel, unlocks the header and forgets the crafted item. It does
    /// nothing while an FTUE step blocks "Closed forged skill".
    /// </summary>
    public void HideCraftedSkillTooltip()
    {
        if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Closed forged skill")))
        {
            return;
        }
        _header.SetHeaderLock(false);
        _craftedSkill = null;
        _craftedSkillParent.SetActive(false);
        Utility.TryKillTween(_craftAnimFaderTween);
        Notify("Closed forged skill", null);
    }
    public void DismantleSkillItem(SkillItem skillItem)
    {
        neuralShaper.DestroySkillItem(skillItem);
    }
    
    /// <summary>
    /// Destroys the skill and puts its synapses back into the slots in the returned order, with
    /// effects filling effect slots from index 0. It then recalculates with a fresh name and icon.
    /// </summary>
    public void DismantleToEditSkillItem(SkillItem skillItem)
    {
        _editSynapseItems.Clear();
        neuralShaper.DestroySkillItemAndRetrieveSynapses(skillItem, _editSynapseItems);
        ClearAllSlots();
        var effectIndex = 0;
        for (var i = 0; i < _editSynapseItems.Count; i++)
        {
            switch (_editSynapseItems[i].StoredData.Type)
            {
                case SynapseType.FORM:
                    UpdateSlotItem(_formSlot, _editSynapseItems[i]);
                    break;
                case SynapseType.EFFICIENCY:
                    UpdateSlotItem(_efficiencySlot, _editSynapseItems[i]);
                    break;
                case SynapseType.EFFECT:
                    UpdateSlotItem(_effectSlots[effectIndex++], _editSynapseItems[i]);
                    break;
            }
        }
        UpdateSlotLinks();
        CalculateShapedSkill();
    }
    
    /// <summary>
    /// Loads an existing skill's synapses into the slots for editing, without destroying the skill.
    /// With checkForValidity set, a skill without composing synapses opens an error popup instead.
    /// Items go in through UpdateSlotItem, so no sparks or sounds play. The preview starts as the
    /// stored data and, when displayImmediately is set, is recalculated keeping its name and icon.
    /// </summary>
    public void EditSkillItem(SkillItem skillItem, bool displayImmediately, bool checkForValidity=false)
    {
        if (checkForValidity)
        {
            if (skillItem.composingSynapseItemIds == null || skillItem.composingSynapseItemIds.Count == 0)
            {
                _dismantleErrorPopup.gameObject.SetActive(true);
                return;
            }
        }
        _editSynapseItems.Clear();
        neuralShaper.RetrieveSynapses(skillItem, _editSynapseItems);
        ClearAllSlots();
        var effectIndex = 0;
        for (var i = 0; i < _editSynapseItems.Count; i++)
        {
            switch (_editSynapseItems[i].StoredData.Type)
            {
                case SynapseType.FORM:
                    UpdateSlotItem(_formSlot, _editSynapseItems[i]);
                    break;
                case SynapseType.EFFICIENCY:
                    UpdateSlotItem(_efficiencySlot, _editSynapseItems[i]);
                    break;
                case SynapseType.EFFECT:
                    UpdateSlotItem(_effectSlots[effectIndex++], _editSynapseItems[i]);
                    break;
            }
        }

        _editedSkill = skillItem.StoredData;
        _editingSkillDisplayText.text = Singleton<LocUtility>.Instance.GetLocStringText("label_editingSkill")
            .Replace("{name}", _editedSkill.name);
        _editingSkillDisplayText.gameObject.SetActive(true);
        UpdateSlotLinks();
        _previewedShapedSkill = skillItem.StoredData;
        if (displayImmediately)
        {
            CalculateShapedSkill(true, true);
        }

        // Forging the edited version later auto-equips it when the original skill was in use.
        _autoEquipPreviewedCraftIfPossible = skillItem.GetIsUsed();
    }

    /// <summary>
    /// The warning popup appears on hover only when a valid preview has warnings and no FTUE step
    /// blocks the forge button.
    /// </summary>
    public void ForgeButtonOnPointerEnter()
    {
        if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Clicked forge button")))
        {
            return;
        }
        if (_previewedShapedSkill != null)
        {
            if (_doesSkillHaveWarnings)
            {
                _forgeWarningPopupTm.transform.parent.parent.gameObject.SetActive(true);
            }
        }
    }
    public void ForgeButtonOnPointerExit()
    {
        if (_previewedShapedSkill != null)
        {
            if (_doesSkillHaveWarnings)
            {
                _forgeWarningPopupTm.transform.parent.parent.gameObject.SetActive(false);
            }
        }
    }
    /// <summary>
    /// There is a single callback observer: Attach replaces it, Detach clears it whatever the
    /// argument, and with none attached CallbackNotify does nothing.
    /// </summary>
    public void CallbackNotify(string tag, object subject, Action callback)
    {
        if (callbackObserver == null)
        {
            return;
        }
        callbackObserver.Update(tag, subject, callback);
    }

    public void Attach(ICallbackObserver observer)
    {
        callbackObserver = observer;
    }
    
    public void Detach(ICallbackObserver observer)
    {
        callbackObserver = null;
    }

    /// <summary>
    /// The list is created here on demand or in Initialize; Notify needs it to exist.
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

    public void Notify(string tag, object obj)
    {
        foreach (IObserver o in observers)
        {
            o.ReceiveNotification(tag, obj);
        }
    }

    private ICallbackObserver callbackObserver;
    private List<IObserver> observers;
    /// <summary>
    /// Set by ForceAllSkillsReforge and reset by ReforgeAllSkills.
    /// </summary>
    private bool _forceSkillsReforgeAtInitialization = false;
    /// <summary>
    /// Set near the end of Initialize; guards ClearAllSlots, ReforgeAllSkills and
    /// UpdateCurrentDiscipline.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set by EditSkillItem from the edited skill's use, and cleared on Hide and after forging.
    /// </summary>
    private bool _autoEquipPreviewedCraftIfPossible = false;
    /// <summary>
    /// Last hovered grid draggable, the target of the input shortcuts below, and the last hovered
    /// collection draggable; UpdateSynapseTooltip redraws whichever is set.
    /// </summary>
    private SynapseItemDraggable _hoveredDraggable;
    private SynapseItemCollectionDraggable _hoveredCollectionDraggable;

    #region Forge inputs
    /// <summary>
    /// Sell shortcut for the hovered synapse. It works once "Unequipping" is completed, while the
    /// forge or the fusion menu is open.
    /// </summary>
    public void InputSellHovered()
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
        if (_hoveredDraggable == null || (!isUp && !_neuralFusionMenu.isUp))
        {
            return;
        }
        TriggerSynapseSale(_hoveredDraggable);
    }
    /// <summary>
    /// Edit shortcut, with the same gating as the sell shortcut.
    /// </summary>
    public void InputReforgeSkill()
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
        if (_hoveredDraggable == null || (!isUp && !_neuralFusionMenu.isUp))
        {
            return;
        }
        EditSynapseSkill(_hoveredDraggable);
    }
    /// <summary>
    /// Dismantle shortcut, with the same gating; it opens the confirmation popup.
    /// </summary>
    public void InputDismantleSkill()
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
        if (_hoveredDraggable == null || (!isUp && !_neuralFusionMenu.isUp))
        {
            return;
        }
        DismantleSynapseSkill(_hoveredDraggable);
    }
    #endregion
    
    #region Forge tooltips
    /// <summary>
    /// Tooltip anchored near the draggable's corner, at half its size minus 5, with a 50 pixel
    /// screen margin; it also records the draggable as hovered.
    /// </summary>
    public void DisplaySynapseTooltip(SynapseItemDraggable synapseDraggable)
    {
        _hoveredDraggable = synapseDraggable;
        _synapseTooltipAutoPoseParameters.Origin = synapseDraggable.RT;
        _synapseTooltipAutoPoseParameters.OriginOffset = new Vector2(synapseDraggable.RT.sizeDelta.x / 2f - 5,
            synapseDraggable.RT.sizeDelta.y / 2f - 5);
        _synapseTooltipAutoPoseParameters.ScreenOffset = new Rect(50, 50, 50, 50);
        _synapseTooltipWidget.SetSellable(true);
        _synapseTooltipWidget.SetIsForge(true);
        _synapseTooltipWidget.SetIsCollection(false);
        _synapseTooltipWidget.AssociatedSynapseItem = synapseDraggable.Item;
        _synapseTooltipWidget.DisplayTooltip(synapseDraggable.Item.StoredData, _synapseTooltipAutoPoseParameters);
    }

    /// <summary>
    /// Redraws the tooltip for whatever is currently hovered, for example after its data changed.
    /// </summary>
    public void UpdateSynapseTooltip()
    {
        if (_hoveredDraggable != null)
        {
            DisplaySynapseTooltip(_hoveredDraggable);
        }
        else if (_hoveredCollectionDraggable != null)
        {
            DisplaySynapseCollectionTooltip(_hoveredCollectionDraggable);
        }
    }

    public void DisplaySynapseCollectionTooltip(SynapseItemCollectionDraggable synapseCollectionDraggable)
    {
        _hoveredDraggable = null;
        _hoveredCollectionDraggable = synapseCollectionDraggable;
        _synapseTooltipAutoPoseParameters.Origin = synapseCollectionDraggable.RT;
        _synapseTooltipAutoPoseParameters.OriginOffset = new Vector2(synapseCollectionDraggable.RT.sizeDelta.x / 2f - 5,
            synapseCollectionDraggable.RT.sizeDelta.y / 2f - 5);
        _synapseTooltipAutoPoseParameters.ScreenOffset =
            new Rect(50, 50, 50, 50);
        _synapseTooltipWidget.SetSellable(true);
        _synapseTooltipWidget.SetIsForge(true);
        _synapseTooltipWidget.SetIsCollection(true);
        _synapseTooltipWidget.AssociatedSynapseItem = synapseCollectionDraggable.Item;
        _synapseTooltipWidget.DisplayTooltip(synapseCollectionDraggable.Item.StoredData, _synapseTooltipAutoPoseParameters);
    }
    
    /// <summary>
    /// Clears the hover state now and hides the tooltip one frame later, only if it still shows
    /// this item.
    /// </summary>
    public void HideSynapseTooltip(SynapseItem associatedSynapseItem)
    {
        _hoveredDraggable = null;
        _hoveredCollectionDraggable = null;
        CoroutineManager.Instance.StartCoroutine(COR_HideSynapseTooltipDelayed(associatedSynapseItem));
    }
    public IEnumerator COR_HideSynapseTooltipDelayed(SynapseItem associatedSynapseItem)
    {
        yield return null;
        if (_synapseTooltipWidget.AssociatedSynapseItem == associatedSynapseItem)
        {
            _synapseTooltipWidget.ToggleTooltip(false);
        }
    }
    #endregion

    /// <summary>
    /// Opens or closes the icon picker, unless an FTUE step locks actions. When opening after a
    /// reset was flagged, the current icon, or the first one when none is set, is reselected
    /// without notification, so ToggleSkillIcon does not run and close the picker. The list also
    /// scrolls back to the top.
    /// </summary>
    public void ToggleIconSelector()
    {
        if (FTUEActionManager.IsFtueActionLocked(new List<FTUEActionCheckParam>()))
        {
            return;
        }
        var currentState = _skillIconSelection.activeInHierarchy;
        _skillIconSelection.SetActive(!currentState);
        if (!currentState)
        {
            if (_iconFlaggedForReset)
            {
                _iconFlaggedForReset = false;
                if (string.IsNullOrEmpty(_currentSkillIconId))
                {
                    _firstIconToggle.SetIsOnWithoutNotify(true);
                }
                else
                {
                    _skillIconToggles[_currentSkillIconId].SetIsOnWithoutNotify(true);
                }
                _skillIconSelectionContentPanel.anchoredPosition = new Vector2(_skillIconSelectionContentPanel.anchoredPosition.x, 0);
            }
        }
        _skillIconSelectionMobileRt.anchoredPosition = _skillIconSelectionMobileRtCachedPos;
    }

    public void OnIconSelectorOutsideClick()
    {
        ToggleIconSelector();
    }
    
    public void SetSkillIconSelectorFlaggedForReset()
    {
        _iconFlaggedForReset = true;
    }
    
    public Toggle GetSkillIconSelectionToggle(string iconId)
    {
        return _skillIconToggles[iconId];
    }

    /// <summary>
    /// ChangeAwarenessTo recalculates keeping the overrides, and this second call then clears the
    /// name and icon overrides. With a preview, a sum below the minimum is raised to it.
    /// </summary>
    public void AddToAwarenessValue(int value)
    {
        ChangeAwarenessTo(_currentAwareness + value);
        CalculateShapedSkill();
    }

    /// <summary>
    /// Rebuilds the shaper's synapse data and all three grids, then refreshes the collection in-use
    /// and new markers.
    /// </summary>
    public void UpdateSynapseInventory()
    {
        neuralShaper.UpdateSynapses();
        _synapseInventory.ResetAndInstantiate();
        _synapseCollectionInventory.ResetAndInstantiate();
        _synapseCollectionItemsInventory.ResetAndInstantiate();
        UpdateSynapseCollectionInUseState();
        UpdateAllSynapseCollectionNewState();
    }

    /// <summary>
    /// True when any owned copy of the collection's synapse is flagged as new.
    /// </summary>
    public bool IsSynapseCollectionHavingNewSynapses(SynapseItemCollectionDraggable synapseItemCollectionDraggable)
    {
        foreach (var synapse in GameState.characterState.synapseInventory.ItemList.Where(synapse => synapse.StoredData.Id == synapseItemCollectionDraggable.Item.GetDataId()).ToList())
        {
            if (synapse.IsNew)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True only when at least one copy exists and every copy is used.
    /// </summary>
    public bool IsSynapseCollectionInUse(SynapseItemCollectionDraggable collection)
    {
        var synapses = GameState.characterState.synapseInventory.ItemList.Where(synapse => synapse.StoredData.Id == collection.Item.GetDataId()).ToList();
        if (synapses.NullOrEmpty())
        {
            return false;
        }
        foreach (var synapse in synapses)
        {
            if (!synapse.GetIsUsed())
            {
                return false;
            }
        }
        return true;
    }
    
    /// <summary>
    /// Stores and shows the in-use state of each non-empty collection tile; a tile is in use when
    /// every matching copy is used.
    /// </summary>
    public void UpdateSynapseCollectionInUseState()
    {
        foreach (var collection in _synapseCollectionInventory.GetAllDraggables())
        {
            if (collection.Item == null || collection.Item.Count == 0)
            {
                continue;
            }
            var synapses = GameState.characterState.synapseInventory.ItemList
                .Where(synapse => synapse.StoredData.Id == collection.Item.GetDataId()).ToList();
            var isCollectionInUse = true;
            foreach (var synapse in synapses)
            {
                if (!synapse.GetIsUsed())
                {
                    isCollectionInUse = false;
                    break;
                }
            }
            
            collection.Item.SetIsUsed(isCollectionInUse);
            collection.ToggleIsInUseFeedback(isCollectionInUse);
        }
    }
    
    public void UpdateAllSynapseCollectionNewState()
    {
        foreach (var collection in _synapseCollectionInventory.GetAllDraggables())
        {
            if (collection.Item == null)
            {
                continue;
            }
            collection.NewIndicator.SetActive(IsSynapseCollectionHavingNewSynapses(collection));
        }
    }
    /// <summary>
    /// Refreshes only the tile matching the draggable's synapse data id.
    /// </summary>
    public void UpdateSynapseCollectionNewState(SynapseItemDraggable draggable)
    {
        foreach (var collection in _synapseCollectionInventory.GetAllDraggables())
        {
            if (collection.Item == null || collection.Item.GetDataId() != draggable.Item.GetDataId())
            {
                continue;
            }
            collection.NewIndicator.SetActive(IsSynapseCollectionHavingNewSynapses(collection));
            break;
        }
    }

    /// <summary>
    /// Both overloads sell through the shop and finish in TriggerSynapseSaleCallback, which saves
    /// afterwards.
    /// </summary>
    public void TriggerSynapseSale(SynapseItemDraggable draggable)
    {
        _shopMenu.TriggerItemSale(draggable.Item, (List<IItem> items) => { TriggerSynapseSaleCallback(items, false); });
    }

    public void TriggerSynapseSale(SynapseItem item)
    {
        _shopMenu.TriggerItemSale(item, (List<IItem> a) => { TriggerSynapseSaleCallback(a, false); });
    }

    /// <summary>
    /// Name field handler: renames the preview and any edited skill. It is ignored when there is no
    /// preview or while an FTUE step locks actions.
    /// </summary>
    [UsedImplicitly]
    public void InputFieldCallback(string text)
    {
        if (_previewedShapedSkill == null)
        {
            return;
        }
        if (FTUEActionManager.IsFtueActionLocked(new List<FTUEActionCheckParam>()))
        {
            return;
        }
        _previewedShapedSkill.name = _skillPreviewName.text;
        _previewedShapedSkill.overridenName = _skillPreviewName.text;
        if (_editedSkill != null)
        {
            _editedSkill.overridenName = _skillPreviewName.text;
        }
    }
    
    /// <summary>
    /// Runs the per-item cleanup for each sold item.
    /// </summary>
    public void TriggerSynapseSaleCallback(List<IItem> items, bool ignoreSave)
    {
        foreach (var i in items)
        {
            if ((SynapseItem)i != null)
            {
                TriggerSynapseSaleCallback((SynapseItem)i, ignoreSave);
            }
        }
    }

    /// <summary>
    /// After a sale, empties the slot holding the item, destroys every skill built from it, removes
    /// it from the inventory and rebuilds the grids. The open collection popup is reopened, and the
    /// preview is recalculated keeping its name. ignoreSave skips the final save.
    /// </summary>
    public void TriggerSynapseSaleCallback(SynapseItem item, bool ignoreSave)
    {
        // Remove synapse from slot if it is in one
        if (_formSlot.ItemId == item.ItemId)
        {
            UpdateSlot(_formSlot, null);
        }
        else if (_efficiencySlot.ItemId == item.ItemId)
        {
            UpdateSlot(_efficiencySlot, null);
        }
        else
        {
            for (var i = 0; i < _effectSlots.Count; i++)
            {
                if (_effectSlots[i].ItemId == item.ItemId)
                {
                    UpdateSlot(_effectSlots[i], null);
                }
            }
        }
        
        // Decompose skills that use the sold synapse
        neuralShaper.DestroySkillItemsUsingItemIdRecursive(new List<string>() { item.ItemId });
        
        neuralShaper.GameState.characterState.synapseInventory.RemoveItem(item);
        neuralShaper.UpdateSynapses();
        _synapseInventory.ResetAndInstantiate();
        // Captured before HideSynapseInventory sets _currentCollectionSelected to null.
        var previouslySelectedCollection = _currentCollectionSelected;
        HideSynapseInventory();
        _synapseCollectionInventory.ResetAndInstantiate();
        // The popup's custom list still holds the sold item, so the item is removed before the
        // popup is rebuilt.
        if (_synapseCollectionItemsInventory.gameObject.activeInHierarchy)
        {
            _synapseCollectionItemsInventory.CustomListToPopulate.Remove(item);
            _synapseCollectionItemsInventory.ResetAndInstantiate();
        }
        if (previouslySelectedCollection != null)
        {
            DisplaySynapseInventory(previouslySelectedCollection, previouslySelectedCollection.Item.StoredData.Id,
                previouslySelectedCollection.RT);
            previouslySelectedCollection.SetSelected(true);
        }
        UpdateEquippedSkills();
        _skillTooltipWidget.SetDismantledSkillItemDiscount(0);
        _skillTooltipWidget.ToggleTooltip(false);

        CalculateShapedSkill(true);

        if (!ignoreSave)
        {
            neuralShaper.GameState.SaveCharacterData();
        }
    }

    /// <summary>
    /// Item remembered between DismantleSynapseSkill and ConfirmDismantle.
    /// </summary>
    private SynapseItem _cachedSynapseItemToDismantle = null;
    [SerializeField] private NeuralShapingConfirmationPopup _confirmationDismantlePopup;
    /// <summary>
    /// Asks for confirmation before dismantling the skill built with this synapse; an unused
    /// synapse shows an error instead.
    /// </summary>
    public void DismantleSynapseSkill(SynapseItemDraggable draggable)
    {
        _cachedSynapseItemToDismantle = draggable.Item;
        if (!draggable.Item.IsUsed)
        {
            _errorWidget.DisplayError("neuralForge_error_synapseNotInUse");
            return;
        }
        _confirmationDismantlePopup.Display(draggable.Item.ComposingSkillName, "Are you sure you want to dismantle this skill ?");
    }

    /// <summary>
    /// Confirmation handler: dismantles the cached item's skill and closes the popup.
    /// </summary>
    public void ConfirmDismantle()
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;
        if (_cachedSynapseItemToDismantle == null)
        {
            return;
        }
        DismantleSynapseSkill(_cachedSynapseItemToDismantle);
        _confirmationDismantlePopup.Disable();
    }

    public void CancelDismantle()
    {
        if (_cachedSynapseItemToDismantle == null)
        {
            return;
        }

        _cachedSynapseItemToDismantle = null;
        _confirmationDismantlePopup.Disable();
    }

    /// <summary>
    /// Destroys the skills using this synapse in the current skill set only, and notifies the
    /// callback observer with a null callback. It then refreshes the grids, discipline, skill
    /// inventory, preview and collection markers.
    /// </summary>
    public void DismantleSynapseSkill(SynapseItem item)
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

        neuralShaper.DestroySkillItemsUsingItemIdRecursive(new List<string>() { item.ItemId }, currentSkillSetOnly: true);

        CallbackNotify("Disassemble skill", null, null);

        _synapseInventory.ResetAndInstantiate();
        _synapseCollectionItemsInventory.ResetAndInstantiate();
        _skillMenu.UpdateDiscipline();
        _skillMenu.UpdateSkillInventory();
        CalculateShapedSkill();
        UpdateSynapseCollectionInUseState();
    }

    /// <summary>
    /// Edit shortcut. When the forge is not open, it switches the parent menu to tab 0 first.
    /// </summary>
    public void EditSynapseSkill(SynapseItemDraggable draggable)
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

        if (!isUp)
        {
            _forgeAndSkillMenu.ClickSubMenuTab(0);
        }
        EditSynapseSkill(draggable.Item);
    }

    /// <summary>
    /// Loads the skill built from this synapse for editing; an unused synapse shows an error
    /// instead.
    /// </summary>
    public void EditSynapseSkill(SynapseItem item)
    {
        if (!GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping")) return;

        if (!item.IsUsed)
        {
            _errorWidget.DisplayError("neuralForge_error_synapseNotInUse");
            return;
        }

        var gameItem = GameState.characterState.skillInventory.GetSkillItemFromSynapse(item.ItemId);
        if (gameItem != null)
        {
            EditSkillItem(gameItem, true);
        }
    }

    /// <summary>
    /// Equips the last forged skill through the skill menu; on success it closes the panel and
    /// saves.
    /// </summary>
    public void EquipCraftedSkill()
    {
        if (_skillMenu.AutoEquipSkill(_craftedSkill, false, true))
        {
            HideCraftedSkillTooltip();
            GameState.SaveCharacterData();
        }
    }
}

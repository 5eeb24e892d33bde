/*
 * Builds and runs a hotbar of eleven skill slots, plus an optional second hotbar for awakened
 * skills, each slot showing a skill's icon, hotkey, costs and cooldown. The constructor stores the
 * shared services, then Initialize copies a slot template eleven times and wraps every filled slot
 * in a nested UISkill. Button clicks send "Use skill N" commands to the input interpreter. The
 * public Update, UpdateAll, highlight and combat methods fan out to the UISkill objects of both
 * bars by slot index. Each awakened slot copies its state from the base slot at the same index.
 */
using DG.Tweening;
using FMODUnity;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class PlayerSkillWidget : Widget
{
    /// <summary>
    /// Both slot lists always hold exactly this many entries, filled or null, so one index names
    /// the same slot in both bars.
    /// </summary>
    private const int MAX_SKILL_COUNT = 11;

    /// <summary>
    /// Slot i sits at x = SKILL_START_X_POS + X_SPACE_BETWEEN_SKILLS * i, giving a row from -182.52
    /// (slot 0) to 182.48 (slot 10).
    /// </summary>
    private const float SKILL_START_X_POS = -182.52f;
    private const float X_SPACE_BETWEEN_SKILLS = 36.5f;
    /// <summary>
    /// Even slots use the low y and odd slots the high y, so the row zigzags: slot 3 lands at
    /// (-73.02, 36.5).
    /// </summary>
    private const float SKILL_Y_POS_LOW = 0f;
    private const float SKILL_Y_POS_HIGH = 36.5f;

    /// <summary>
    /// Canvas group of the base bar, dimmed as a whole by SetIsOutOfCombat.
    /// </summary>
    private CanvasGroup _cg;

    /// <summary>
    /// Input command names in slot order; AddSkillButtonDelegate sends the same strings from button
    /// clicks.
    /// </summary>
    private static readonly string[] USE_SKILL_INPUT_ARRAY = new string[]
    {
        "Use skill 1",
        "Use skill 2",
        "Use skill 3",
        "Use skill 4",
        "Use skill 5",
        "Use skill 6",
        "Use skill 7",
        "Use skill 8",
        "Use skill 9",
        "Use skill 10",
        "Use skill 11"
    };

    TranspositionInputInterpreter _inputInterpreter;
    SkillTooltipWidget _tooltipWidget;
    TranspositionErrorWidget _errorWidget;
    TranspositionActor _actor;
    UIGraphicsScriptableObject _uiGraphicsSo;
    AudioManager _audioManager;
    GameState _gameState;

    /// <summary>
    /// One instance is shared by every UISkill, and each hover rewrites its Origin and OriginOffset
    /// before showing the tooltip.
    /// </summary>
    UIUtility.AutoPositionParameters _tooltipAutoPositionParameters;
    private GameObject _skillTemplate;

    private List<UISkill> _uiSkills;
    private RectTransform _awakenedSkillGraphicTransform;
    private List<Skill> _augmentedSkills;
    private List<UISkill> _awakenedUISkills;
    /// <summary>
    /// Checks the base bar object itself, not the parent that ToggleDisplay switches, so it reads
    /// false while the awakened bar is shown.
    /// </summary>
    public bool Displayed => graphicTransform.gameObject.activeSelf;

    #region Initialization
    /// <summary>
    /// Builds only the base bar. The constructor must already have set _actor, _gameState and
    /// _skillTemplate, because they are read here.
    /// </summary>
    public override void Initialize(RectTransform baseGraphicTransform)
    {
        graphicTransform = baseGraphicTransform;

        _cg = baseGraphicTransform.GetComponent<CanvasGroup>();

        _tooltipAutoPositionParameters = new UIUtility.AutoPositionParameters();
        // Tooltips are placed to the left of and below the hovered slot, from the origin that
        // UISkill.OnPointerEnter sets.
        _tooltipAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER);

        InstantiateUISkills(ref _uiSkills, _actor.GetSkills(), _gameState.characterState.skillInventory, graphicTransform);

        ToggleDisplay(true);
    }

    /// <summary>
    /// Builds both bars: base skills from the actor, and awakened skills from the character state's
    /// augmented list with its own inventory.
    /// </summary>
    public void Initialize(RectTransform baseGraphicTransform, RectTransform awakenedSkillGraphicTransform)
    {
        graphicTransform = baseGraphicTransform;
        _awakenedSkillGraphicTransform = awakenedSkillGraphicTransform;

        _cg = baseGraphicTransform.GetComponent<CanvasGroup>();

        _tooltipAutoPositionParameters = new UIUtility.AutoPositionParameters();
        _tooltipAutoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.LOWER);

        InstantiateUISkills(ref _uiSkills, _actor.GetSkills(), _gameState.characterState.skillInventory, graphicTransform);
        InstantiateUISkills(ref _awakenedUISkills, _gameState.characterState.GetEntityAugmentedSkills(), _gameState.characterState.awakenedSkillInventory, _awakenedSkillGraphicTransform);

        // The awakened bar starts hidden; ToggleAwakening switches between the two bars.
        _awakenedSkillGraphicTransform.gameObject.SetActive(false);
        ToggleDisplay(true);
    }

    /// <summary>
    /// Replaces the list passed by ref with a new list of MAX_SKILL_COUNT entries. Every anchor is
    /// created even when fewer skills exist, and only slots that get a skill receive a UISkill. The
    /// rest stay null, and every caller skips them with the ?. operator.
    /// </summary>
    private void InstantiateUISkills(ref List<UISkill> uiSkillsList, List<Skill> skills, SkillInventoryState skillInventory, RectTransform parentTransform)
    {
        uiSkillsList = new List<UISkill>();
        var uiAnchors = new List<GameObject>();

        var skillCount = skills.Count;

        // First pass: create and place all eleven anchors before any skill is assigned, so a skill
        // can be put into any slot index.
        for (var i = 0; i < MAX_SKILL_COUNT; i++)
        {
            uiSkillsList.Add(null);
            var uiAnchor = UnityEngine.Object.Instantiate(_skillTemplate, parentTransform, false);
            uiAnchor.name = "PlayerSkill " + i;
            uiAnchor.GetComponent<RectTransform>().anchoredPosition = new Vector2(SKILL_START_X_POS + X_SPACE_BETWEEN_SKILLS * i, i % 2 == 0 ? SKILL_Y_POS_LOW : SKILL_Y_POS_HIGH);
            uiAnchors.Add(uiAnchor);
        }

        // Without an initialized game state, skill i goes straight to slot i. The list must then
        // hold at most MAX_SKILL_COUNT skills, because slot i indexes the eleven anchors directly.
        for (var i = 0; i < skillCount; i++)
        {
            if (skills[i] == null)
            {
                continue;
            }

            // With an initialized game state, a skill's slot comes from the inventory's equipped
            // list, so a skill equipped in slot 4 appears in slot 4 even if it is first in the
            // skill list.
            if (_gameState.isInitialized)
            {
                // For Awakened Self skills we want to preserve the equipment slot position !
                var slotSkills = skillInventory.equippedSkillItemIds;
                // Empty equip slots are skipped. The first equipped item whose skill Id matches
                // wins, and a skill that no equipped slot holds gets no UISkill at all.
                foreach (string slotSkillId in slotSkills)
                {
                    if (!string.IsNullOrEmpty(slotSkillId) && skillInventory.ItemsPerItemId[slotSkillId].GetSkill().Id == skills[i].Id)
                    {
                        // IndexOf returns the first position of this item id, which is also the
                        // hotkey label (index + 1) and the input command bound to the button.
                        var indexOfButton = slotSkills.IndexOf(slotSkillId);
                        uiSkillsList[indexOfButton] = new UISkill(
                            uiAnchors[indexOfButton],
                            skills[i],
                            _tooltipWidget,
                            _tooltipAutoPositionParameters,
                            _errorWidget,
                            _uiGraphicsSo,
                            (indexOfButton + 1).ToString(),
                            _actor,
                            _audioManager,
                            i,
                            _gameState);

                        AddSkillButtonDelegate(uiSkillsList, indexOfButton, indexOfButton);
                        break;
                    }
                }
            }
            else
            {
                uiSkillsList[i] = new UISkill(
                    uiAnchors[i],
                    skills[i],
                    _tooltipWidget,
                    _tooltipAutoPositionParameters,
                    _errorWidget,
                    _uiGraphicsSo,
                    (i + 1).ToString(),
                    _actor,
                    _audioManager,
                    i,
                    _gameState);

                AddSkillButtonDelegate(uiSkillsList, i, i);
            }
        }

        // Third pass: empty slots keep the bare template but hide their hotkey, cooldown and
        // details overlays, so nothing shows a number or label for an unused key. The template
        // must have children with these names.
        for (int i = 0; i < MAX_SKILL_COUNT; i++)
        {
            var uiAnchorRt = uiAnchors[i].GetComponent<RectTransform>();
            if (uiSkillsList[i] == null)
            {
                var hotkeyOverlay = uiAnchorRt.Find("Hotkey").gameObject;
                var cooldownOverlay = uiAnchorRt.Find("Cooldown").gameObject;
                var detailsOverlay = uiAnchorRt.Find("Details").gameObject;
                hotkeyOverlay.SetActive(false);
                cooldownOverlay.SetActive(false);
                detailsOverlay.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Binds a click on the slot button to the "Use skill N" command with N = indexOfButton + 1.
    /// Both callers pass the same value for both indices, and an index outside 0 to 10 binds
    /// nothing.
    /// </summary>
    private void AddSkillButtonDelegate(List<UISkill> uiSkills, int indexOfButton, int indexOfSkill)
    {
        switch (indexOfButton)
        {
            case 0:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 1"); });
                break;
            case 1:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 2"); });
                break;
            case 2:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 3"); });
                break;
            case 3:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 4"); });
                break;
            case 4:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 5"); });
                break;
            case 5:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 6"); });
                break;
            case 6:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 7"); });
                break;
            case 7:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 8"); });
                break;
            case 8:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 9"); });
                break;
            case 9:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 10"); });
                break;
            case 10:
                uiSkills[indexOfSkill].AddButtonFunction(delegate { _inputInterpreter.InterpretInput("Use skill 11"); });
                break;
        }
    }
    #endregion

    #region Update
    /// <summary>
    /// Every call first stops all pings and glows on both bars, so at most one slot is pinged at a
    /// time. A null skill, the default of Update, therefore only clears that feedback.
    /// </summary>
    private void UpdateSkill(Skill skill, bool isPing, bool limitedFeedback)
    {
        CancelSkillIconRaycastFeedback();

        if (skill == null)
        {
            return;
        }

        // Slots are matched by reference to the Skill object, not by Id, and the found index is
        // reused for the awakened bar.
        var index = _uiSkills.FindIndex(x => x?._referenceSkill == skill);

        if (index >= 0)
        {
            if (isPing)
            {
                _uiSkills[index]?.Ping(limitedFeedback);
                // The awakened slot at the same index is pinged too, so the feedback shows on
                // whichever bar is visible.
                _awakenedUISkills[index]?.Ping(limitedFeedback);
            }
            else
            {
                _uiSkills[index]?.Update(_actor);
                // The awakened slot copies the refreshed base slot rather than asking the actor
                // again, so the base slot must be updated first.
                _awakenedUISkills[index]?.Update(_uiSkills[index]);
            }
        }
    }

    /// <summary>
    /// Refreshes every slot index in order, base before awakened, for the reason given in
    /// UpdateSkill.
    /// </summary>
    public void UpdateAll()
    {
        for (var i = 0; i < _uiSkills.Count; i++)
        {
            _uiSkills[i]?.Update(_actor);
            _awakenedUISkills[i]?.Update(_uiSkills[i]);
        }
    }

    public void Update(Skill skill = null, bool isPing = false, bool limitedFeedback = false)
    {
        UpdateSkill(skill, isPing, limitedFeedback);
    }

    /// <summary>
    /// Stops ping and glow tweens on all slots of both bars and resets their scale and selection.
    /// </summary>
    public void CancelSkillIconRaycastFeedback()
    {
        foreach (var uiSkill in _uiSkills)
        {
            uiSkill?.KillTween();
        }

        foreach (var awakenUiSkill in _awakenedUISkills)
        {
            awakenUiSkill?.KillTween();
        }
    }

    /// <summary>
    /// Shows or hides the cost and cooldown details panel on each slot; each UISkill refuses to
    /// show it while out of combat.
    /// </summary>
    public void ToggleDetails(bool on)
    {
        foreach (var uiSkill in _uiSkills)
        {
            uiSkill?.ToggleDetails(on);
        }

        foreach (var awakenUiSkill in _awakenedUISkills)
        {
            awakenUiSkill?.ToggleDetails(on);
        }
    }
    #endregion

    #region Awakening
    /// <summary>
    /// The two bars are mutually exclusive: turning awakening on hides the base bar and shows the
    /// awakened one.
    /// </summary>
    public void ToggleAwakening(bool isOn)
    {
        graphicTransform.gameObject.SetActive(!isOn);
        _awakenedSkillGraphicTransform.gameObject.SetActive(isOn);
    }
    #endregion

    #region Out of combat
    /// <summary>
    /// Out of combat, the base bar's canvas group drops to 70% opacity, and each slot ends its
    /// tweens and blocks hover and ping effects.
    /// </summary>
    public void SetIsOutOfCombat(bool state)
    {
        _cg.alpha = state ? 0.7f : 1f;

        foreach (var uiSkill in _uiSkills)
        {
            uiSkill?.SetIsOutOfCombat(state);
        }

        foreach (var awakenUiSkill in _awakenedUISkills)
        {
            awakenUiSkill?.SetIsOutOfCombat(state);
        }
    }
    #endregion

    /// <summary>
    /// Affects only slots whose template has a "Highlight" child; the others ignore the call.
    /// </summary>
    public void ToggleAllSkillsHighlight(bool state)
    {
        foreach (var uiSkill in _uiSkills)
        {
            uiSkill?.SetHiglight(state);
        }

        foreach (var awakenUiSkill in _awakenedUISkills)
        {
            awakenUiSkill?.SetHiglight(state);
        }
    }

    /// <summary>
    /// Matches by skill Id, and only the first matching slot in each bar is changed.
    /// </summary>
    public void ToggleSkillHighlight(string skillId, bool state)
    {
        var index = _uiSkills.FindIndex(x => x?._referenceSkill.Id == skillId);
        if (index >= 0)
        {
            _uiSkills[index]?.SetHiglight(state);
        }

        index = _awakenedUISkills.FindIndex(x => x?._referenceSkill.Id == skillId);
        if (index >= 0)
        {
            _awakenedUISkills[index]?.SetHiglight(state);
        }
    }

    /// <summary>
    /// Switches the parent of the base bar, not the bar itself, so ToggleAwakening's choice of bar
    /// is kept across hide and show.
    /// </summary>
    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.parent.gameObject.SetActive(isOn);
    }

    /// <summary>
    /// Hiding also closes the skill tooltip, so a tooltip opened by a hover is not left on screen
    /// without its bar.
    /// </summary>
    public void Toggle(bool isOn)
    {
        ToggleDisplay(isOn);

        if (!isOn)
        {
            _tooltipWidget.ToggleTooltip(false);
        }
    }

    public override void DestroyWidget()
    {
    }

    public PlayerSkillWidget(TranspositionActor actor,
     TranspositionInputInterpreter inputInterpreter,
     SkillTooltipWidget tooltipWidget,
     GameObject skillTemplate,
     TranspositionErrorWidget errorWidget,
     UIGraphicsScriptableObject uiGraphicsSo,
     AudioManager audioManager,
     GameState gameState)
    {
        Type = "Player skill widget";
        _actor = actor;
        _inputInterpreter = inputInterpreter;
        _tooltipWidget = tooltipWidget;
        _skillTemplate = skillTemplate;
        _errorWidget = errorWidget;
        _uiGraphicsSo = uiGraphicsSo;
        _audioManager = audioManager;
        _gameState = gameState;
        // Augmented skills are read only when transposition data holds a patient; otherwise an
        // empty list is stored.
        _augmentedSkills = (_gameState?.transpositionData?.patient != null) ? _gameState.characterState.GetEntityAugmentedSkills() : new List<Skill>();
    }

    /// <summary>
    /// Drives one filled slot. It finds its parts by child name under the anchor, wires hover, exit
    /// and press through the anchor's EventTrigger, and keeps the animation and state flags used by
    /// Ping, KillTween and the pointer handlers.
    /// </summary>
    private class UISkill
    {
        const float MIN_X_POS = -3300f;
        const float MAX_X_POS = 5007f;
        /// <summary>
        /// Punch sizes: a grow for a usable skill, a negative punch (shrink) for an unusable one,
        /// then a smaller punch that loops while the slot stays selected.
        /// </summary>
        private readonly Vector2 ACTIVE_PUNCH_SCALE = new(0.25f, 0.25f);
        private readonly Vector2 INACTIVE_PUNCH_SCALE = new(-0.15f, -0.15f);
        private readonly float PUNCH_SCALE_DURATION = 0.15f;
        private readonly Vector3 PUNCH_SCALE = new(0.15f, 0.15f, 0f);
        private readonly Vector3 GLOW_SCALE = new(1.2f, 1.2f, 1.2f);
        private readonly float GLOW_SCALE_DURATION = 2f;
        private readonly float PUNCH_ROTATION_DURATION = 0.5f;

        private SkillTooltipWidget _tooltipWidget;
        private UIUtility.AutoPositionParameters _tooltipAutoPositionParameters;
        private TranspositionErrorWidget _errorWidget;
        private UIGraphicsScriptableObject _uiGraphicsSo;
        private AudioManager _audioManager;
        private GameState _gameState;
        private TranspositionActor _actor;

        /// <summary>
        /// Compared by reference in UpdateSkill and by Id in ToggleSkillHighlight.
        /// </summary>
        public readonly Skill _referenceSkill;
        private Animator _animator;
        private RectTransform _rt;
        private TextMeshProUGUI _currentCooldownText;
        private TextMeshProUGUI _inputText;
        private Transform _awarenessTransform;
        private Transform _hpCostTransform;
        private Transform _instabilityCostTransform;
        private Transform _autoAttackTransform;

        private RectTransform _detailsRt;
        private TextMeshProUGUI _detailsCostText;
        private Image _detailsCostOutline;
        private TextMeshProUGUI _cdCostText;
        private Transform _detailsAwarenessOutline;
        private Transform _detailsAwarenessBg;
        private TextMeshProUGUI _detailsAwarenessText;

        private Image _cooldownImage;
        private RectTransform _glowRt;
        private Button _skillButton;
        private CanvasGroup _cg;
        private EventTrigger _eventTrigger;
        private Tweener _highlightTween;
        private Tweener _glowTween;

        /// <summary>
        /// Set by a successful Ping and cleared by KillTween. While true, hover enter and exit
        /// leave the slot's scale, glow and draw order alone.
        /// </summary>
        private bool _selected;
        private Skill.SkillAvailability _currentSkillAvailability;
        /// <summary>
        /// -1 means no draw order has been saved yet; the first hover records it so exit can put
        /// the slot back.
        /// </summary>
        private int _originalSiblingIndex = -1;
        /// <summary>
        /// Message for why the skill cannot be used, refreshed by Update and shown by Ping on a
        /// failed attempt.
        /// </summary>
        private string _error;
        protected GameObject _highlighted;
        private bool _isOutOfCombat;
        public UISkill(GameObject gameObject,
         Skill referenceSkill,
         SkillTooltipWidget tooltipWidget,
         UIUtility.AutoPositionParameters tooltipAutoPositionParameters,
         TranspositionErrorWidget errorWidget,
         UIGraphicsScriptableObject uiGraphicsSo,
         string input,
         TranspositionActor actor,
         AudioManager audioManager,
         int index,
         GameState gameState)
        {
            _tooltipWidget = tooltipWidget;
            _tooltipAutoPositionParameters = tooltipAutoPositionParameters;
            _errorWidget = errorWidget;
            _referenceSkill = referenceSkill;
            _actor = actor;
            _uiGraphicsSo = uiGraphicsSo;
            _audioManager = audioManager;

            // The icon child is found even when inactive (the true argument) and is then switched
            // on, since empty template slots do not show it.
            var iconComponent = gameObject.transform.GetComponentInChildren<SkillIconComponent>(true);
            iconComponent.gameObject.SetActive(true);
            iconComponent.DisplayIconFull(referenceSkill.Icon, referenceSkill.AwarenessCost);

            _rt = gameObject.GetComponent<RectTransform>();
            var skillCg = _rt.Find("Skill cg");
            _cg = skillCg.GetComponent<CanvasGroup>();
            _glowRt = skillCg.Find("Glow").GetComponent<RectTransform>();
            _currentCooldownText = _rt.Find("Cooldown/Cooldown text").GetComponent<TextMeshProUGUI>();
            _currentCooldownText.text = "";
            _cooldownImage = _rt.Find("Cooldown/Cooldown bg").GetComponent<Image>();

            _skillButton = gameObject.GetComponent<Button>();
            _skillButton.interactable = true;

            _awarenessTransform = skillCg.Find("Awareness");
            _hpCostTransform = skillCg.Find("Health cost");
            _instabilityCostTransform = skillCg.Find("Instability cost");
            _autoAttackTransform = skillCg.Find("Auto-attack");

            _detailsRt = _rt.Find("Details").GetComponent<RectTransform>();
            _detailsCostText = _detailsRt.Find("Cost").GetComponent<TextMeshProUGUI>();
            _detailsCostOutline = _detailsRt.Find("Cost outline").GetComponent<Image>();
            _cdCostText = _detailsRt.Find("Cooldown").GetComponent<TextMeshProUGUI>();
            _detailsAwarenessOutline = _detailsRt.Find("Awareness outline");
            _detailsAwarenessBg = _detailsRt.Find("Awareness background");
            _detailsAwarenessText = _detailsRt.Find("Awareness").GetComponent<TextMeshProUGUI>();
            _detailsRt.gameObject.SetActive(false);

            // Cost shown in details: with no HP or instability cost it shows the instant cost in
            // white, and HP cost wins over instability. For example, MaxHpCost 2 and
            // InstabilityCost 3 shows "2" in the HP color.
            if (referenceSkill.MaxHpCost <= 0 && referenceSkill.InstabilityCost <= 0)
            {
                _detailsCostText.text = referenceSkill.InstantCost.ToString();
                _detailsCostText.color = Color.white;
                _detailsCostOutline.color = Color.white;
            }
            else if (referenceSkill.MaxHpCost > 0)
            {
                _detailsCostText.text = referenceSkill.MaxHpCost.ToString();
                _detailsCostText.color = _uiGraphicsSo.hpColor;
                _detailsCostOutline.color = _uiGraphicsSo.hpColor;
            }
            else if (referenceSkill.InstabilityCost > 0)
            {
                _detailsCostText.text = referenceSkill.InstabilityCost.ToString();
                _detailsCostText.color = _uiGraphicsSo.instabilityRed;
                _detailsCostOutline.color = _uiGraphicsSo.instabilityRed;
            }
            _cdCostText.text = referenceSkill.Cooldown.ToString();
            // The three awareness parts of the details panel appear only for a positive awareness
            // cost, though the text is always written.
            _detailsAwarenessOutline.gameObject.SetActive(referenceSkill.AwarenessCost > 0);
            _detailsAwarenessBg.gameObject.SetActive(referenceSkill.AwarenessCost > 0);
            _detailsAwarenessText.gameObject.SetActive(referenceSkill.AwarenessCost > 0);
            _detailsAwarenessText.text = referenceSkill.AwarenessCost.ToString();

            _inputText = gameObject.transform.Find("Hotkey/Hotkey text").GetComponent<TextMeshProUGUI>();
            _inputText.transform.parent.gameObject.SetActive(true);
            _inputText.text = input;
            _awarenessTransform.gameObject.SetActive(referenceSkill.AwarenessCost > 0);
            _hpCostTransform.gameObject.SetActive(referenceSkill.MaxHpCost > 0);
            _instabilityCostTransform.gameObject.SetActive(referenceSkill.InstabilityCost > 0);
            // The auto-attack marker depends on the exact Id string "Auto-attack".
            _autoAttackTransform.gameObject.SetActive(referenceSkill.Id == "Auto-attack");

            // Optional child: it may be absent, so _highlighted may be null and SetHiglight checks
            // for it.
            _highlighted = gameObject.transform.Find("Highlight")?.gameObject;

            Mathf.Clamp(_skillButton.transform.position.x + 0.3f * tooltipWidget.Width, MIN_X_POS, MAX_X_POS);

            // The anchor must already carry an EventTrigger; three entries are added to it here,
            // one per pointer event below.
            _eventTrigger = _skillButton.GetComponent<EventTrigger>();

            EventTrigger.Entry entryPointerEnter = new EventTrigger.Entry();
            entryPointerEnter.eventID = EventTriggerType.PointerEnter;
            entryPointerEnter.callback.AddListener(delegate (BaseEventData eventData) { OnPointerEnter(); });
            _eventTrigger.triggers.Add(entryPointerEnter);

            EventTrigger.Entry entryPointerExit = new EventTrigger.Entry();
            entryPointerExit.eventID = EventTriggerType.PointerExit;
            entryPointerExit.callback.AddListener(delegate (BaseEventData eventData) { OnPointerExit(); });
            _eventTrigger.triggers.Add(entryPointerExit);

            EventTrigger.Entry entryPointerDown = new EventTrigger.Entry();
            entryPointerDown.eventID = EventTriggerType.PointerDown;
            entryPointerDown.callback.AddListener(delegate (BaseEventData eventData) { OnPointerDown(); });
            _eventTrigger.triggers.Add(entryPointerDown);

            _gameState = gameState;
        }

        #region Events
        /// <summary>
        /// Adds a listener rather than replacing one, so each call adds another action to the same
        /// click.
        /// </summary>
        public void AddButtonFunction(UnityAction unityAction)
        {
            _skillButton.onClick.AddListener(unityAction);
        }

        public void SetInputText(string input)
        {
            _inputText.text = input;
        }

        /// <summary>
        /// Visual response to trying or picking a skill. It does nothing out of combat. An unusable
        /// slot shrinks briefly and, unless limitedFeedback is set, shows the stored error and
        /// plays the fail sound. A usable slot becomes the selected one, with a looping punch and
        /// glow, and is drawn on top.
        /// </summary>
        public void Ping(bool limitedFeedback)
        {
            if (_isOutOfCombat)
            {
                return;
            }

            // Any running punch is stopped first so a new one starts from the current state
            // instead of stacking.
            if (_highlightTween.IsActive())
            {
                _highlightTween.Kill();
            }
            if (!_skillButton.interactable)
            {
                _highlightTween = _skillButton.transform.DOPunchScale(INACTIVE_PUNCH_SCALE, PUNCH_SCALE_DURATION);
                if (!limitedFeedback)
                {
                    var errorMessage = _error;
                    if (!string.IsNullOrEmpty(_error))
                    {
                        _errorWidget.DisplayError(errorMessage);
                    }

                    _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Action fail");
                }
            }
            else
            {
                // When the first punch ends, its callback stores the looping punch in the same
                // field, so KillTween stops whichever one is running.
                _highlightTween = _skillButton.transform.DOPunchScale(ACTIVE_PUNCH_SCALE, PUNCH_SCALE_DURATION).OnComplete(() =>
                {
                    _highlightTween = _skillButton.transform.DOPunchScale(PUNCH_SCALE, PUNCH_ROTATION_DURATION, 1).SetLoops(-1, LoopType.Yoyo);
                });
                _glowRt.gameObject.SetActive(true);
                _glowTween = _glowRt.DOScale(GLOW_SCALE, GLOW_SCALE_DURATION).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.Linear);
                // Moves the slot to the end of its siblings so its enlarged glow draws over its
                // neighbours.
                _rt.SetAsLastSibling();
                _selected = true;
            }
        }

        /// <summary>
        /// Clears selection and puts the slot back to scale 1 with the glow hidden. The button and
        /// _rt share one object, so this also undoes the hover scale. The saved draw order is not
        /// restored here.
        /// </summary>
        public void KillTween()
        {
            _selected = false;
            _skillButton.transform.localScale = Vector3.one;
            _glowRt.localScale = Vector3.one;
            _glowRt.gameObject.SetActive(false);
            if (_highlightTween.IsActive())
            {
                _highlightTween.Kill();
            }
            if (_glowTween.IsActive())
            {
                _glowTween.Kill();
            }
        }

        /// <summary>
        /// Refreshes the slot from the actor. Availability decides clickability and opacity (0.4
        /// when blocked), and the stored error message. The cooldown label and radial fill are then
        /// worked out from the skill's counters.
        /// </summary>
        public void Update(TranspositionActor actor)
        {
            // The limitless flag is false when there is no transposition data.
            _currentSkillAvailability = actor.IsCurrentSkillCastable(_referenceSkill, _gameState.transpositionData?.IsSimulatorLimitless() ?? false);
            if (_currentSkillAvailability != Skill.SkillAvailability.available)
            {
                _error = DescriptionParser.GetSkillUnavailabilityError(_currentSkillAvailability);
                _skillButton.interactable = false;
                _cg.alpha = 0.4f;
            }
            else
            {
                _skillButton.interactable = true;
                _cg.alpha = 1f;
            }

            // In a limitless simulation no cooldown label is shown.
            if (_gameState.transpositionData?.IsSimulatorLimitless() ?? false)
            {
                _currentCooldownText.text = "";
            }
            else if (_referenceSkill.CurrentCooldown == 1 && !_referenceSkill.HasCooldownJustBeenSet ||
                    (_referenceSkill.CurrentCooldown == 0 && _referenceSkill.MaxNumberOfUsesPerTurn != -1 && _referenceSkill.NumberOfTimesUsedThisTurn >= _referenceSkill.MaxNumberOfUsesPerTurn && (!actor.StatusComponent.EnlightenedValue || _referenceSkill.HasRestoreApEffect())))
            {
                _currentCooldownText.text = LocUtility.Instance.GetLocStringText("playerSkillWidget_next");
            }
            else if (_referenceSkill.CurrentCooldown > 0)
            {
                // A cooldown set this turn gets a "+": CurrentCooldown 2 just set shows "2+", and
                // 2 in a later turn shows "2".
                _currentCooldownText.text = _referenceSkill.CurrentCooldown > 0 ? _referenceSkill.HasCooldownJustBeenSet ? _referenceSkill.CurrentCooldown.ToString() + "+" : _referenceSkill.CurrentCooldown.ToString() : "";
            }
            else
            {
                _currentCooldownText.text = "";
            }

            // A cooldown set this turn counts one extra turn. With Cooldown 3 and CurrentCooldown
            // 3 just set, the fill is (3+1)/(3+1) = 1; a turn later, at 2 and not just set, it is
            // 2/4 = 0.5. Fill is 0 for skills with no cooldown or that are usable now.
            var effectiveCooldown = _referenceSkill.HasCooldownJustBeenSet ? _referenceSkill.CurrentCooldown + 1 : _referenceSkill.CurrentCooldown;
            _cooldownImage.fillAmount = _referenceSkill.Cooldown == 0 || _currentSkillAvailability == Skill.SkillAvailability.available ? 0f : (float)effectiveCooldown / (_referenceSkill.Cooldown + 1);
        }

        /// <summary>
        /// Mirrors a base slot onto this awakened slot: availability, clickability, opacity, label
        /// and fill are copied, not recomputed. A null base leaves this slot as it was.
        /// </summary>
        public void Update(UISkill baseSkill)
        {
            if (baseSkill == null)
            {
                return;
            }

            _currentSkillAvailability = baseSkill._currentSkillAvailability;
            if (_currentSkillAvailability != Skill.SkillAvailability.available)
            {
                _error = DescriptionParser.GetSkillUnavailabilityError(_currentSkillAvailability);
                _skillButton.interactable = false;
                _cg.alpha = 0.4f;
            }
            else
            {
                _skillButton.interactable = true;
                _cg.alpha = 1f;
            }
            _currentCooldownText.text = baseSkill._currentCooldownText.text;
            _cooldownImage.fillAmount = baseSkill._cooldownImage.fillAmount;
        }

        public void SetInteractable(bool state)
        {
            _skillButton.interactable = state;
        }

        /// <summary>
        /// The tooltip opens even out of combat; only the hover grow and glow are skipped then. The
        /// offset is half the slot size minus 5, so a 36 by 36 slot gives (13, 13).
        /// </summary>
        private void OnPointerEnter()
        {
            _tooltipAutoPositionParameters.Origin = _rt;
            _tooltipAutoPositionParameters.OriginOffset = new Vector2(_rt.sizeDelta.x / 2 - 5, _rt.sizeDelta.y / 2 - 5);
            _tooltipWidget.DisplayTooltip(_referenceSkill, _tooltipAutoPositionParameters);
            if (_isOutOfCombat)
            {
                return;
            }

            // A selected slot already has its glow and scale from Ping, so hover leaves it alone.
            if (_skillButton.interactable && !_selected)
            {
                _glowRt.gameObject.SetActive(true);
                _rt.DOScale(1.2f, 0.1f);

                if (_originalSiblingIndex == -1)
                {
                    _originalSiblingIndex = _rt.GetSiblingIndex();
                }

                _rt.SetAsLastSibling();
            }
        }

        /// <summary>
        /// The tooltip always closes. A selected slot keeps its top draw order and effects until
        /// KillTween.
        /// </summary>
        private void OnPointerExit()
        {
            _tooltipWidget.ToggleTooltip(false);

            if(_selected)
            {
                return;
            }

            // Restores the draw order saved on first hover, undoing SetAsLastSibling.
            if (_originalSiblingIndex != -1)
            {
                _rt.SetSiblingIndex(_originalSiblingIndex);
            }

            // Only usable slots were grown on enter, so only they shrink back and lose the glow
            // here.
            if (_skillButton.interactable)
            {
                _rt.DOScale(1f, 0.1f);
                _glowRt.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// A usable slot's press is handled by the button's click listeners. Only an unusable one
        /// answers a press here, with full Ping feedback: shrink, error and fail sound.
        /// </summary>
        private void OnPointerDown()
        {
            if (_skillButton.interactable)
            {
                return;
            }//else we need to highlight uninteractable skill when mouse goes down

            Ping(false);
        }
        #endregion


        /// <summary>
        /// Details and hotkey badge take turns: showing details hides the hotkey. Showing is
        /// refused out of combat, but hiding is always allowed.
        /// </summary>
        public void ToggleDetails(bool on)
        {
            if(on && _isOutOfCombat)
            {
                return;
            }
            _detailsRt.gameObject.SetActive(on);
            _inputText.transform.parent.gameObject.SetActive(!on);
        }

        /// <summary>
        /// Also ends any ping or glow, so a slot does not stay selected once combat ends.
        /// </summary>
        public void SetIsOutOfCombat(bool state)
        {
            _isOutOfCombat = state;
            KillTween();
        }

        public void SetHiglight(bool highlighted)
        {
            if(_highlighted != null)
            {
                _highlighted.SetActive(highlighted);
            }
        }
    }

}

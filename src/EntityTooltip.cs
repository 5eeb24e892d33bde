/*
 * Fills and shows a hover tooltip for one entity: a name, quality and portrait header, HP, shield,
 * action points, researched abilities, active effects, resistances and rewards. Initialize must
 * run first, because it stores the services and the bounds and records the resistance area's
 * starting height. DisplayTooltipInternal stops any display still running and starts
 * DisplayRoutine, which sets every widget, resizes the panel and moves sections for one of three
 * layouts (player, other controlled actor, anything else), then enables the canvas.
 * SetDisplayDetails later shows or hides detail text on the rows already filled for the same
 * entity.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using TMPro;
using Newtonsoft.Json;
using System.Linq;

/// <summary>
/// The Canvas is required because Awake and OnValidate fetch it when unassigned, and ToggleTooltip
/// shows or hides the tooltip by setting its enabled flag.
/// </summary>
[RequireComponent(typeof(Canvas))]
public class EntityTooltip : TooltipBase<TranspositionEntity> {
    /// <summary>
    /// Panel height for a non-controlled entity before effect rows are added. For example, two
    /// effects give 265 + 27 * 2 = 319.
    /// </summary>
    private const float BASE_WIDGET_HEIGHT_ENTITY = 265;
    private const float BASE_WIDGET_HEIGHT_ACTOR = 420;

    /// <summary>
    /// Height added for each effect row or ability row when the panel is resized.
    /// </summary>
    private const float WIDGET_LINE_HEIGHT = 27;
    /// <summary>
    /// In the player layout the resistance area is placed this far below its recorded base Y, and
    /// the reward area is hidden.
    /// </summary>
    private const float REWARD_AREA_HEIGHT = 50;

    /// <summary>
    /// Controlled actors show a portrait, so their description starts at x 47 and is 256 wide;
    /// other entities use x 0 and a width of 350.
    /// </summary>
    private const float ACTOR_DESC_TEXT_X = 47;
    private const float ACTOR_DESC_TEXT_WIDTH = 256;
    private const float ENTITY_DESC_TEXT_X = 0;
    private const float ENTITY_DESC_TEXT_WIDTH = 350;

    #region Fields
    /// <summary>
    /// Its enabled flag is the only visibility switch used by ToggleTooltip.
    /// </summary>
    [SerializeField] private Canvas _tooltipCanvas;

    /// <summary>
    /// Pool of effect rows: row i shows the i-th gathered effect, and the pool's size caps how many
    /// effects fit. OnValidate rebuilds this list from the children of _entityEffectsDisplayRT.
    /// </summary>
    [SerializeField] private List<EntityTooltipEffectObject> _entityTooltipEffects = new List<EntityTooltipEffectObject>();
    /// <summary>
    /// Pool of ability rows, filled in the order of the sorted researched abilities.
    /// </summary>
    [SerializeField] private List<EntityTooltipAbilityObject> _entityTooltipAbilities = new List<EntityTooltipAbilityObject>();

    [Header("Offsets")]
    [SerializeField] private float _spaceBetweenEffectsAndAbilities = 15;
    #endregion
#region FieldsPrivate
    /// <summary>
    /// Entity currently shown, read by SetDisplayDetails to parse effect details. Hide sets it to
    /// null, so toggling details afterwards only changes the flag.
    /// </summary>
    private TranspositionEntity _displayedEntity;
    /// <summary>
    /// Resistance area Y captured in Initialize. Each layout places the area relative to this fixed
    /// value instead of its current position.
    /// </summary>
    private float _baseResistanceAreaY;
    private DescriptionParser _descriptionParser;
    private TransposerLogManager _transposerLogManager;
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;

    #region Header
    [Header("Header")]
    [SerializeField] private Image _headerIcon;
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] private TextMeshProUGUI _descText;
    [SerializeField] private RectTransform _descTextRt;
    [SerializeField] private Image _portrait;
    [SerializeField] private RectTransform _portraitParent;
    [SerializeField] private Image _qualityOutline;
    [SerializeField] private Image _qualityBanner;
    [SerializeField] private Image _headerBgOutline;

    [Header("AP")]
    [SerializeField] private Image _apImage;
    [SerializeField] private Image _chargedApImage;
    [SerializeField] private TextMeshProUGUI _availableAp;
    [SerializeField] private TextMeshProUGUI _chargedAp;

    [Header("HP")]
    [SerializeField] private TextMeshProUGUI _healthText;
    [SerializeField] private Image _healthGauge;

    [Header("Shield")]
    [SerializeField] private Transform _shieldTransform;
    [SerializeField] private TextMeshProUGUI _shieldText;
    [SerializeField] private Image _shieldGauge;
    #endregion

    #region Effects
    [Header("Effects")]
    [SerializeField] private GameObject _noEffectsApplied;
    [SerializeField] private RectTransform _entityEffectRt;
    [SerializeField] private RectTransform _entityEffectTitleRt;
    [SerializeField] private RectTransform _entityEffectsDisplayRT;
    [SerializeField] private UIUtility.GameObjectGroup _entityEffectsGroup;
    #endregion

    #region Abilities
    [Header("Abilities")]
    [SerializeField] private GameObject _noAbilitiesResearchedObject;
    [SerializeField] private RectTransform _entityAbilitiesRt;
    [SerializeField] private RectTransform _entityAbilitiesTitleRt;
    [SerializeField] private RectTransform _entityAbilitiesDisplayRT;
    [SerializeField] private UIUtility.GameObjectGroup _entityAbilitiesGroup;
    #endregion

    #region Resistance
    [Header("Resistances")]
    [SerializeField] private RectTransform _entityResistanceRt;
    [SerializeField] private UIUtility.GameObjectGroup _entityResistanceGroup;
    [SerializeField] private UIUtility.GraphicGroup _entityResistanceGraphicGroup;
    [SerializeField] private TextMeshProUGUI _entityHitResistanceValue;
    [SerializeField] private TextMeshProUGUI _entityAfflictionResistanceValue;
    /// <summary>
    /// Holds four texts, filled in order from the Pain, Fear, Grief and Pure resistance attributes.
    /// </summary>
    [SerializeField] private List<TextMeshProUGUI> _entityResistanceValues;
    #endregion

    #region Rewards
    [Header("Rewards")]
    [SerializeField] private Transform _entityRewardTransform;
    [SerializeField] private UIUtility.GameObjectGroup _entityRewardGroup;
    [SerializeField] private UIUtility.GraphicGroup _entityRewardGraphicGroup;
    /// <summary>
    /// Holds three texts: index 0 is XP value, 1 is awareness value, 2 is reward item count.
    /// </summary>
    [SerializeField] private List<TextMeshProUGUI> _entityRewardValues;
    #endregion

    /// <summary>
    /// Shown whenever detail mode is on, even when no entity is displayed.
    /// </summary>
    [SerializeField] private GameObject _detailsObj;
    /// <summary>
    /// Active exactly when the entity's scrambled status is set. Scrambled entities also never get
    /// detail text.
    /// </summary>
    [SerializeField] private GameObject _scrambledObj;
    #endregion

    #region Base
    /// <summary>
    /// Starts false. It changes only through SetDisplayDetails and is read again on every display.
    /// </summary>
    private bool _displayDetails;
    /// <summary>
    /// Handle of the running display routine, kept so that a newer display can break it before
    /// starting its own.
    /// </summary>
    private IEnumerator coroutineInProgress;

    private void Awake() {
        if (_tooltipCanvas == null) {
            _tooltipCanvas = GetComponent<Canvas>();
        }
    }

    /// <summary>
    /// Runs in the editor. It re-fetches the canvas, then rebuilds the effect list only when its
    /// count differs from the number of direct children of the display and from the number of
    /// effect components found.
    /// </summary>
    private void OnValidate() {
        if (_tooltipCanvas == null) {
            _tooltipCanvas = GetComponent<Canvas>();
        }

        if (_entityEffectsDisplayRT == null) {
            return;
        }

        if (_entityTooltipEffects != null && _entityTooltipEffects.Count == _entityEffectsDisplayRT.childCount) {
            return;
        }

        // GetComponentsInChildren with no argument searches all descendants, including the object
        // itself, and skips inactive objects, so this count can differ from childCount.
        EntityTooltipEffectObject[] trackedObjectTransforms = _entityEffectsDisplayRT.GetComponentsInChildren<EntityTooltipEffectObject>();

        if (_entityTooltipEffects.Count != trackedObjectTransforms.Length) {
            _entityTooltipEffects.Clear();
            _entityTooltipEffects.AddRange(trackedObjectTransforms);
        }
    }

    /// <summary>
    /// Stores the bounds in the base class fields and keeps the services used by every later
    /// display. Copies the configured detail character length into every effect row and ability
    /// row.
    /// </summary>
    public void Initialize(GameDataDatabase gameDataDb, GameState gameState, DescriptionParser descriptionParser, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, TransposerLogManager transposerLogManager, Vector2 hBounds, Vector2 vBounds) {
        _hBounds = hBounds;
        _vBounds = vBounds;

        _descriptionParser = descriptionParser;
        _uiGraphicsSo = uiGraphicsSo;
        _transposerLogManager = transposerLogManager;
        _iconsSo = iconsSo;
        _gameDataDb = gameDataDb;
        _gameState = gameState;

        // Read once here. The player and actor layouts later move the area to this value or 50
        // below it.
        _baseResistanceAreaY = _entityResistanceRt.anchoredPosition.y;

        foreach (EntityTooltipEffectObject effect in _entityTooltipEffects) {
            effect.characterLength = _uiGraphicsSo.entityTooltipDetailsCharacterLength;
        }
        foreach (EntityTooltipAbilityObject ability in _entityTooltipAbilities) {
            ability.characterLength = _uiGraphicsSo.entityTooltipDetailsCharacterLength;
        }
    }
    
    /// <summary>
    /// Clears _displayedEntity after hiding, so SetDisplayDetails stops refreshing rows for the old
    /// entity.
    /// </summary>
    public void Hide() {
        ToggleTooltip(false);
        _displayedEntity = null;
    }

    public override void ToggleTooltip(bool state) {
        _tooltipCanvas.enabled =  state;
    }

    /// <summary>
    /// Turning details on is ignored unless the settings option allows it; turning them off always
    /// passes. A repeated value is a no-op. With no entity shown, only the flag and _detailsObj
    /// change.
    /// </summary>
    public void SetDisplayDetails(bool on) {
        if (!_gameState.settingsState.altDetailsOnEntityTooltip && on) {
            return;
        }

        if (_displayDetails == on) {
            return;
        }
        _displayDetails = on;
        _detailsObj.SetActive(on);

        if (_displayedEntity == null) {
            return;
        }

        // Scrambled entities fall into the else branch, so switching details on still hides all
        // detail text for them.
        if (_displayDetails && !_displayedEntity.StatusComponent.ScrambledValue) {
            // The Find works as an "any row displayed" test; the loop below checks each row again.
            if (_entityTooltipAbilities.Find(x => x.displayed) != null) {
                foreach (EntityTooltipAbilityObject ability in _entityTooltipAbilities) {
                    if (ability.displayed) {
                        ability.DisplayDetails();
                    }
                }
            }

            if (_entityTooltipEffects.Find(x => x.displayed) != null) {
                foreach (EntityTooltipEffectObject effect in _entityTooltipEffects) {
                    if (!effect.displayed || effect.Effect == null) {
                        continue;
                    }

                    // Effect details are parsed again from the effect and the current entity, so
                    // they reflect present stacks and values rather than cached text.
                    effect.DisplayDetails(_descriptionParser.ParsePersistentEffect(effect.Effect, _displayedEntity));
                }
            }
        }
        else {
            // Hiding applies to every row, displayed or not.
            foreach (EntityTooltipEffectObject effect in _entityTooltipEffects) {
                effect.HideDetails();
            }
            foreach (EntityTooltipAbilityObject ability in _entityTooltipAbilities) {
                ability.HideDetails();
            }
        }
    }

    /// <summary>
    /// Breaking the previous routine keeps two displays from writing the same widgets in turns.
    /// _displayedEntity is set before the new routine starts, so SetDisplayDetails already targets
    /// the new entity.
    /// </summary>
    protected override void DisplayTooltipInternal(TranspositionEntity entity) {
        if (coroutineInProgress != null) {
            CoroutineManager.Instance.BreakCoroutine(coroutineInProgress);
        }
        _displayedEntity = entity;
        coroutineInProgress = CoroutineManager.Instance.CallCoroutine(DisplayRoutine(entity));
    }

    /// <summary>
    /// Has no waits before its final yield break. Every widget is set first, and the canvas is
    /// enabled only at the end.
    /// </summary>
    private IEnumerator DisplayRoutine(TranspositionEntity entity) {
        _scrambledObj.SetActive(entity.StatusComponent.ScrambledValue);

        // Normal quality keeps light blue and an empty label. It is also the base for the banner
        // tint below.
        Color qualityColor = _uiGraphicsSo.lightBlue;
        string qualityLabel = "";
        if (entity.Quality == Quality.NORMAL) {
            _qualityOutline.gameObject.SetActive(false);
            _headerBgOutline.color = _uiGraphicsSo.lightBlue;
            // A controlled entity on team 1 gets a pink header icon. The layout section later
            // overwrites this icon color for every kind of entity.
            _headerIcon.color = entity.IsControlled && entity.Team == 1 ? _uiGraphicsSo.highlightPink : Color.white;
            _nameText.color = Color.white;
        }
        else {
            _qualityOutline.gameObject.SetActive(true);

            // The quality label and a trailing space go before the name, coloured with the quality
            // color.
            qualityLabel = DescriptionParser.GetQualityLabel(entity.Quality) + " ";
            qualityColor = _uiGraphicsSo.GetQualityColor(entity.Quality);
            _qualityOutline.color = qualityColor;
            _headerBgOutline.color = qualityColor;
            _headerIcon.color = qualityColor;
            _nameText.color = qualityColor;
        }

        _nameText.text = qualityLabel + entity.Name;

        // The portrait sprite comes from the entity's portrait id, and the description is narrowed
        // to make room for it.
        if (entity.IsControlled) {
            _portrait.sprite = _iconsSo.GetEntityPortrait(entity.GraphicsComponent.PortraitId);
            _descTextRt.anchoredPosition = new Vector2(ACTOR_DESC_TEXT_X, _descTextRt.anchoredPosition.y);
            _descTextRt.sizeDelta = new Vector2(ACTOR_DESC_TEXT_WIDTH, _descTextRt.sizeDelta.y);
            _portraitParent.gameObject.SetActive(true);
        }
        else {
            _descTextRt.anchoredPosition = new Vector2(ENTITY_DESC_TEXT_X, _descTextRt.anchoredPosition.y);
            _descTextRt.sizeDelta = new Vector2(ENTITY_DESC_TEXT_WIDTH, _descTextRt.sizeDelta.y);
            _portraitParent.gameObject.SetActive(false);
        }

        if (entity.StatusComponent.SummonedValue) {
            // Added after the quality label and name, giving "label name (Summoned)".
            _nameText.text += $" (Summoned)";
        }

        // The banner uses the quality color at 0.18 alpha, so normal quality gives a faint
        // light-blue banner.
        Color color = qualityColor;
        color.a = 0.18f;
        _qualityBanner.color = color;

        if (entity.StatusComponent.UnlockCondition == null) {
            _descText.text = entity.Description;
        }
        else {
            // The unlock condition text comes first, then a blank line, then the description.
            _descText.text = UnlockConditionWidget.GetUnlockConditionText(entity.StatusComponent.UnlockCondition) + "\n\n" + entity.Description;
        }

        // Shows "current / max" with max inside a colour tag. The N0 format rounds to whole
        // numbers with group separators, so 1234 shows as "1,234" in an English culture.
        _healthText.text = entity.GetAttribute("Hp").CurrentValue.ToString("N0") + " / <color=#C8777B>" + entity.GetAttribute("Hp").MaxValue.ToString("N0") + "</color>";
        _healthGauge.fillAmount = entity.CurrentHpPercentage;

        Mitevel.Attribute shield = entity.GetAttribute("Shield");
        // A shield of zero or less hides the shield block. Otherwise the gauge is current / max as
        // a float, so 30 of 120 gives 0.25.
        if (shield.CurrentValue <= 0) {
            _shieldTransform.gameObject.SetActive(false);
        }
        else {
            _shieldText.text = shield.CurrentValue.ToString();
            _shieldGauge.fillAmount = shield.CurrentValue / (float)shield.MaxValue;
            _shieldTransform.gameObject.SetActive(true);
        }

        // Available and charged instants show only for controlled entities; otherwise all four AP
        // visuals are disabled.
        if (entity.IsControlled) {
            _availableAp.text = entity.GetAttribute("Available instants").CurrentValue.ToString();
            _chargedAp.text = entity.GetAttribute("Charged instants").CurrentValue.ToString();

            _apImage.enabled = _chargedApImage.enabled = _chargedAp.enabled = _availableAp.enabled = true;
        }
        else {
            _apImage.enabled = _chargedApImage.enabled = _chargedAp.enabled = _availableAp.enabled = false;
        }
        
        
        // Number of ability rows filled. It also drives the "no abilities" object and, in the
        // actor layout, the panel height.
        int skillToDisplayIndex = 0;
        // Abilities are filled only for controlled entities other than the player. The log entry
        // is looked up by SharedId when it is set, otherwise by Id.
        if (entity.IsControlled && entity.EID != PlayerEntityAccessor.Instance.GetPlayerEid()) {
            TransposerLogEntry d = _transposerLogManager.GetLogEntryById(string.IsNullOrEmpty(entity.SharedId) ? entity.Id : entity.SharedId);
            
            // display skills researched for this entity, even if they are not traced yet
            // because we have logged them in the LogEntry database
            if (d != null && d.ResearchedAbilities != null) {
                
                // offensive then defensive abilities
                List<ResearchGoalRewardData> researchWithAbilitiesGroupedByAlignment = new List<ResearchGoalRewardData>();
                // Skill rewards other than the on-death skill are ordered by the alignment of
                // their database skill instance. OrderBy is stable, so skills with the same
                // alignment keep their log order.
                researchWithAbilitiesGroupedByAlignment.AddRange(d.ResearchedAbilities.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId != x.rewardContent).OrderBy(x => _gameDataDb.GetSkillInstance(x.rewardContent).GetSkillAlignment()));
                // on death skill is displayed last
                researchWithAbilitiesGroupedByAlignment.AddRange(d.ResearchedAbilities.Where(x => x.rewardType == ResearchGoalRewardData.RewardType.SKILL && entity.OnDeathSkillId == x.rewardContent ));

                foreach (ResearchGoalRewardData abilityResearched in researchWithAbilitiesGroupedByAlignment) {
                    if (!entity.IsControlled) {
                        continue;
                    }

                    if (abilityResearched.rewardType == ResearchGoalRewardData.RewardType.SKILL) {
                        TranspositionActor actor = (TranspositionActor)entity;
                        // Uses the actor's own skill instance when the actor has the skill and it
                        // is not the on-death skill. Otherwise it uses a database instance, so
                        // researched skills that are not on the actor still show.
                        Skill skill = actor.OnDeathSkillId == abilityResearched.rewardContent || actor.GetSkills().Find(x => x.Id == abilityResearched.rewardContent) == null ? _gameDataDb.GetSkillInstance(abilityResearched.rewardContent) : actor.GetSkill(abilityResearched.rewardContent);
                        Sprite sprite;
                        Color color2;
                        EffectAlignment alignment = skill.GetSkillAlignment();

                        bool isOnDeathSkill = actor.OnDeathSkillId == abilityResearched.rewardContent;

                        // The on-death check comes first, so the on-death skill is always grey
                        // whatever its alignment. Any alignment other than pure Offense or Defense
                        // gets the mixed sprite and yellow.
                        if (isOnDeathSkill) {
                            sprite = _uiGraphicsSo.OnDeathSkillAlignmentSprite;
                            color2 = _uiGraphicsSo.labelGrey;
                        }
                        else if (alignment == EffectAlignment.Offense) {
                            sprite = _uiGraphicsSo.OffensiveSkillAlignmentSprite;
                            color2 = _uiGraphicsSo.highlightPink;
                        } else if (alignment == EffectAlignment.Defense) {
                            sprite = _uiGraphicsSo.DefensiveSkillAlignmentSprite;
                            color2 = _uiGraphicsSo.positiveGreen;
                        }
                        else {
                            sprite = _uiGraphicsSo.MixedSkillAlignmentSprite;
                            color2 = _uiGraphicsSo.neutralYellow;
                        }

                        // The row index is the position in the sorted list, so the on-death skill
                        // takes the last filled row.
                        _entityTooltipAbilities[skillToDisplayIndex].Display(skill, sprite, color2, gradientEnabled: true, isOnDeath: isOnDeathSkill);
                    } else if (abilityResearched.rewardType == ResearchGoalRewardData.RewardType.PASSIVE_EFFECT) {
                        Effect passiveEffect = _gameDataDb.GetEffectInstance(abilityResearched.rewardContent);
                        Sprite sprite = _iconsSo.GetEffectIcon(passiveEffect.MethodName);
                        Color color2 = _uiGraphicsSo.GetEffectAlignmentColor(passiveEffect.EffectAlignment);
                        _entityTooltipAbilities[skillToDisplayIndex].DisplayPassiveEffect(passiveEffect, sprite, color2, gradientEnabled: true);
                    }

                    skillToDisplayIndex++;
                }
            }

            // Filled rows follow the current detail flag and the scrambled state; leftover rows
            // from an earlier entity are hidden.
            for (int i = 0; i < _entityTooltipAbilities.Count; i++) {
                if (i < skillToDisplayIndex) {
                    if (_displayDetails && !entity.StatusComponent.ScrambledValue) { 
                        _entityTooltipAbilities[i].DisplayDetails();
                    }
                    else {
                        _entityTooltipAbilities[i].HideDetails();
                    }
                }
                // skills we cannot display
                else {
                    _entityTooltipAbilities[i].Hide();
                }
            }
        }

        // For the player and non-controlled entities the count stays 0, so this object turns on
        // even though those layouts hide the ability group.
        _noAbilitiesResearchedObject.SetActive(skillToDisplayIndex == 0);

        int effectToDisplayIndex = 0;
        bool tooManyEffects = false;

        List<Effect> displayedEffects = new List<Effect>();

        // Puts passives on top of all effects
        foreach (string key in entity.StatusComponent.ActiveLastingEffects.Keys) {
            Effect effect = entity.StatusComponent.ActiveLastingEffects[key].Parameters.Effect;
            if (effect.MethodName == "Replica") {
                continue;
            }

            // Checked before adding, so at most one effect per row is gathered and the overflow
            // flag is set on the first effect that does not fit.
            if (effectToDisplayIndex >= _entityTooltipEffects.Count) {
                tooManyEffects = true;
                WLog.LogWarning("Trying to display too many effects on Entity tooltip", WLog.LogLevel.fundamental);
                break;
            }

            if (effect.Duration == -1) {
                displayedEffects.Insert(0, effect);
            }
            else {
                displayedEffects.Add(effect);
            }
            effectToDisplayIndex++;
        }

        for (int i = 0; i < _entityTooltipEffects.Count; i++) {
            if (i < effectToDisplayIndex) {
                Effect effect = displayedEffects[i];
                if (effect.MethodName == "Replica") {
                    continue;
                }

                // On overflow the last row shows a "too many effects" label, leaving Count - 1
                // real effects visible.
                if (tooManyEffects && i == _entityTooltipEffects.Count - 1) {
                    _entityTooltipEffects[i].Display(null, Singleton<LocUtility>.Instance.GetLocStringText("label_tooManyEffects"), "", _uiGraphicsSo.MixedSkillAlignmentSprite, true);
                    _entityTooltipEffects[i].HideDetails();
                }
                else {
                    string name = "";
                    // Colours the name by alignment: Defense green, combined Offense and Defense
                    // yellow, Offense pink. Any other value leaves the name empty unless the
                    // effect is passive.
                    switch (effect.EffectAlignment) {
                        case EffectAlignment.Defense:
                            name = _uiGraphicsSo.ColoredText(_descriptionParser.ParsePersistentEffectNameWithStacks(effect, entity), _uiGraphicsSo.positiveGreen);
                            break;
                        case EffectAlignment.Offense | EffectAlignment.Defense:
                            name = _uiGraphicsSo.ColoredText(_descriptionParser.ParsePersistentEffectNameWithStacks(effect, entity), _uiGraphicsSo.neutralYellow);
                            break;
                        case EffectAlignment.Offense:
                            name = _uiGraphicsSo.ColoredText(_descriptionParser.ParsePersistentEffectNameWithStacks(effect, entity), _uiGraphicsSo.highlightPink);
                            break;
                    }
                    // Passive effects always get the title white color, overriding the alignment
                    // color above.
                    if (effect.IsPassive) {
                        name = _uiGraphicsSo.ColoredText(_descriptionParser.ParsePersistentEffectNameWithStacks(effect, entity), _uiGraphicsSo.titleWhite);
                    }

                    // The duration column reads "N turn(s)", or "Passive" when Duration is -1.
                    _entityTooltipEffects[i].Display(effect, name, effect.Duration != -1 ? effect.Duration + " turn(s)" : "Passive", _iconsSo.GetEffectIcon(effect.MethodName), true);
                    if (_displayDetails && !entity.StatusComponent.ScrambledValue) {
                        _entityTooltipEffects[i].DisplayDetails(_descriptionParser.ParsePersistentEffect(effect, _displayedEntity));
                    }
                    else {
                        _entityTooltipEffects[i].HideDetails();
                    }                    
                }
            }
            else {
                _entityTooltipEffects[i].Hide();
            }
        }

        _noEffectsApplied.SetActive(effectToDisplayIndex == 0);

        // At least one line is reserved so the "no effects" message gets its own height. For
        // example, zero effects on a plain entity gives 265 + 27 = 292.
        effectToDisplayIndex = Mathf.Max(effectToDisplayIndex, 1);

        if (entity.IsControlled) {
            // Each resistance is its attribute minus 100, capped at 75. For example, 130 gives 30,
            // 190 gives 75 and 80 gives -20. The hit and affliction values are truncated and have
            // only the upper cap; the other four are rounded and clamped to -999..75.
            int hitRes = Mathf.Min((int)entity.GetAttribute("Damage reduction").CurrentValue - 100, 75);
            int afflRes = Mathf.Min((int)entity.GetAttribute("Affliction res").CurrentValue - 100, 75);
            float some1Res = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Pain res").CurrentValue - 100), -999, 75);
            float some2Res = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Fear res").CurrentValue - 100), -999, 75);
            float some3Res = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Grief res").CurrentValue - 100), -999, 75);
            float some4Res = Mathf.Clamp(Mathf.RoundToInt(entity.GetAttribute("Pure res").CurrentValue - 100), -999, 75);

            // Negative values use the Enemy colour, zero stays plain and positive values use the
            // Ally colour, each followed by "%".
            _entityHitResistanceValue.text = hitRes < 0 ? DescriptionParser.ColoredText(hitRes.ToString() + "%", DescColorType.Enemy) : hitRes == 0 ? hitRes.ToString() + "%" : DescriptionParser.ColoredText(hitRes.ToString() + "%", DescColorType.Ally);
            _entityAfflictionResistanceValue.text = afflRes < 0 ? DescriptionParser.ColoredText(afflRes.ToString() + "%", DescColorType.Enemy) : afflRes == 0 ? afflRes.ToString() + "%" : DescriptionParser.ColoredText(afflRes.ToString() + "%", DescColorType.Ally);
            _entityResistanceValues[0].text = some1Res < 0 ? DescriptionParser.ColoredText(some1Res.ToString() + "%", DescColorType.Enemy) : some1Res == 0 ? some1Res.ToString() + "%" : DescriptionParser.ColoredText(some1Res.ToString() + "%", DescColorType.Ally);
            _entityResistanceValues[1].text = some2Res < 0 ? DescriptionParser.ColoredText(some2Res.ToString() + "%", DescColorType.Enemy) : some2Res == 0 ? some2Res.ToString() + "%" : DescriptionParser.ColoredText(some2Res.ToString() + "%", DescColorType.Ally);
            _entityResistanceValues[2].text = some3Res < 0 ? DescriptionParser.ColoredText(some3Res.ToString() + "%", DescColorType.Enemy) : some3Res == 0 ? some3Res.ToString() + "%" : DescriptionParser.ColoredText(some3Res.ToString() + "%", DescColorType.Ally);
            _entityResistanceValues[3].text = some4Res < 0 ? DescriptionParser.ColoredText(some4Res.ToString() + "%", DescColorType.Enemy) : some4Res == 0 ? some4Res.ToString() + "%" : DescriptionParser.ColoredText(some4Res.ToString() + "%", DescColorType.Ally);

            _entityRewardValues[0].text = entity.XpValue.ToString();
            _entityRewardValues[1].text = entity.AwarenessValue.ToString();
            // A missing reward counts as zero items.
            _entityRewardValues[2].text = entity.Reward != null ? entity.Reward.items.Count.ToString() : "0";
        }

        // Player layout: rewards and abilities are hidden and resistances shown. The height is 370
        // + 27 per effect line, and the effect rows are shifted by the gap between the ability
        // title and the effect title, both read at their current positions.
        if(entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid()) {
            _entityRewardGraphicGroup.SetActive(false);
            _entityResistanceGraphicGroup.SetActive(true);
            _entityEffectRt.gameObject.SetActive(true);
            _entityAbilitiesGroup.SetActive(false);

            _widgetRectTransform.sizeDelta = new Vector2(_widgetRectTransform.sizeDelta.x, 370 + WIDGET_LINE_HEIGHT * effectToDisplayIndex);
            float effectsAbilitiesSpacingDif = _entityAbilitiesTitleRt.anchoredPosition.y - _entityEffectTitleRt.anchoredPosition.y;
            for (int i = 0; i < _entityEffectsGroup.GameObjects.Length; i++) {
                UIUtility.OffsetVerticalAnchorPosition(_entityEffectsGroup.GameObjects[i].transform as RectTransform, effectsAbilitiesSpacingDif);
            }
            // The target Y is base minus 50. The area is set to it directly, and its group objects
            // are shifted by the same difference. For example, base -300 and current -300 give
            // target -350 and offset -50. A second player display finds offset 0 and shifts
            // nothing.
            float resistanceGroupOffset = (_baseResistanceAreaY - REWARD_AREA_HEIGHT) - _entityResistanceRt.anchoredPosition.y;
            _entityResistanceRt.anchoredPosition = new Vector2(_entityResistanceRt.anchoredPosition.x, _baseResistanceAreaY - REWARD_AREA_HEIGHT);
            if (resistanceGroupOffset != 0) {
                for (int i = 0; i < _entityResistanceGroup.GameObjects.Length; i++) {
                    UIUtility.OffsetVerticalAnchorPosition(_entityResistanceGroup.GameObjects[i].transform as RectTransform, resistanceGroupOffset);
                }
            }

            _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Player");
            _headerIcon.color = Color.white;
        }
        else if (entity.IsControlled) {
            _entityRewardGraphicGroup.SetActive(true);
            _entityResistanceGraphicGroup.SetActive(true);
            _entityEffectRt.gameObject.SetActive(true);
            _entityAbilitiesGroup.SetActive(true);

            // Actor layout: at least one ability line is reserved. The height is 447 + 27 *
            // effects + 27 * skills, so 2 effects and 3 skills give 447 + 54 + 81 = 582.
            skillToDisplayIndex = Mathf.Max(skillToDisplayIndex, 1);
            _widgetRectTransform.sizeDelta = new Vector2(_widgetRectTransform.sizeDelta.x, 447 + WIDGET_LINE_HEIGHT * effectToDisplayIndex + WIDGET_LINE_HEIGHT * skillToDisplayIndex);
            // Targets a spot below the ability list: the ability title Y minus the rows, one line
            // and the spacing. With title Y -200, 3 skills and spacing 15 that is -200 - 81 - 27 -
            // 15 = -323, minus the effect title's current Y.
            float effectsAbilitiesSpacingDif = _entityAbilitiesTitleRt.anchoredPosition.y - (WIDGET_LINE_HEIGHT * skillToDisplayIndex) - WIDGET_LINE_HEIGHT - _spaceBetweenEffectsAndAbilities - _entityEffectTitleRt.anchoredPosition.y;
            for (int i = 0; i < _entityEffectsGroup.GameObjects.Length; i++) {
                UIUtility.OffsetVerticalAnchorPosition(_entityEffectsGroup.GameObjects[i].transform as RectTransform, effectsAbilitiesSpacingDif);
            }
            // Returns the resistance area to the recorded base, shifting its group objects only
            // when it had moved, for example after a player display.
            float resistanceGroupOffset =  _baseResistanceAreaY - _entityResistanceRt.anchoredPosition.y;
            _entityResistanceRt.anchoredPosition = new Vector2(_entityResistanceRt.anchoredPosition.x, _baseResistanceAreaY);
            if (resistanceGroupOffset != 0) {
                for (int i = 0; i < _entityResistanceGroup.GameObjects.Length; i++) {
                    UIUtility.OffsetVerticalAnchorPosition(_entityResistanceGroup.GameObjects[i].transform as RectTransform, resistanceGroupOffset);
                }
            }

            // Team 0 gets the green ally icon. Other teams get boss, elite or enemy in that
            // priority, tinted pink at normal quality or with the quality color otherwise.
            if (entity.Team == 0) {
                _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Ally");
                _headerIcon.color = _uiGraphicsSo.positiveGreen;
            }
            else {
                if (entity.IsObjective) {
                    _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Boss");
                }
                else if (entity.IsElite) {
                    _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Elite");
                }
                else {
                    _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Enemy");
                }

                _headerIcon.color = entity.Quality == Quality.NORMAL ? _uiGraphicsSo.highlightPink : _uiGraphicsSo.GetQualityColor(entity.Quality);
            }
        }
        else {
            // Layout for non-controlled entities: only effects remain, shifted up to the ability
            // title's position. The icon is Memory when the memory tag bit is set and Destructible
            // otherwise.
            _entityRewardGraphicGroup.SetActive(false);
            _entityResistanceGraphicGroup.SetActive(false);
            _entityEffectRt.gameObject.SetActive(true);
            _entityAbilitiesGroup.SetActive(false);

            _widgetRectTransform.sizeDelta = new Vector2(_widgetRectTransform.sizeDelta.x, BASE_WIDGET_HEIGHT_ENTITY + WIDGET_LINE_HEIGHT * effectToDisplayIndex);
            float effectsAbilitiesSpacingDif = _entityAbilitiesTitleRt.anchoredPosition.y - _entityEffectTitleRt.anchoredPosition.y;
            for (int i = 0; i < _entityEffectsGroup.GameObjects.Length; i++) {
                UIUtility.OffsetVerticalAnchorPosition(_entityEffectsGroup.GameObjects[i].transform as RectTransform, effectsAbilitiesSpacingDif);
            }

            if ((entity.Tags & TranspositionEntity.EntityTags.memory) != 0) {
                _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Memory");
            }
            else {
                _headerIcon.sprite = _iconsSo.GetEntityTypeIcon("Destructible");
            }
            
            _headerIcon.color = Color.white;
        }

        // The canvas is enabled only after every widget and size is set.
        ToggleTooltip(true);

        yield break;
    }

    #endregion
}

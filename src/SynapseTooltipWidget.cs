/*
 * Fills a tooltip panel with one Synapse's details: name and quality colours, the
 * tier/type/quality label, sale price, held count, discipline grade, affix rows and a section that
 * depends on the synapse type (an area preview for forms, parsed text for effects, numbers for
 * efficiency). The constructor looks up every child UI element by hierarchy name once, then builds
 * a fixed pool of affix row widgets. It hides the panel and starts a coroutine that shows every
 * row for one frame. On each display, DisplayTooltipInternal resets the input prompts, colours and
 * affix rows, then takes rows from the pool in order until the pool runs out. SetIsCollection and
 * SetIsForge only store flags, so they must be called before a display for the prompts, price and
 * colours to reflect them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Coffee.UIEffects;
using Gameplay.SmartPowers;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Mitevel.Collections;
using Mitevel.Coroutines;
using Mitevel.Localization;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Debug = UnityEngine.Debug;

public class SynapseTooltipWidget : TooltipWidget<Synapse>
{
    /// <summary>
    /// Set from outside and cleared in HideTooltipInternal; OnSell acts only while it is non-null.
    /// </summary>
    public SynapseItem AssociatedSynapseItem { get; set; }
    
    /// <summary>
    /// Anchored X positions for the "show all affixes" panel: the right value is used when the
    /// tooltip's own anchored x is zero or negative, and the left value otherwise.
    /// </summary>
    private const float AFFIX_LIST_X_POS_RIGHT = 421.7f;
    private const float AFFIX_LIST_X_POS_LEFT  = -451.8f;

    private DescriptionParser _descriptionParser;
    private UIGraphicsScriptableObject _uiGraphicsSo;
    private IconsScriptableObject _iconsSo;
    private GameDataDatabase _gameDataDb;
    private GameState _gameState;
    /// <summary>
    /// When true, the optional "Input indicator" object is switched on at every display; otherwise
    /// it is switched off.
    /// </summary>
    private bool _showsInputIndicator;

    private RectTransform _commonParent,
        _contentParent,
        _affixParent,
        _formParent,
        _effectParent,
        _efficiencyParent,
        _usedFor;
    private GameObject _inputIndicator;

    private TextMeshProUGUI _nameText,
        _priceText,
        _qualityAndTypeText,
        _heldCountText,
        _disciplineValueTm;
    private Slider _disciplineCostGradeSlider;
    private Image _synapseHeaderBgOutline,
        _headerBgOutline,
        _panelBgOutline,
        _usedForQualityLine,
        _lineSeparation1,
        _lineSeparation2,
        _lineSeparation3,
        _lineSeparation4;

    /// <summary>
    /// Fixed pool of affix rows built once in the constructor; its size caps how many affix lines
    /// one display can show.
    /// </summary>
    private List<ItemTooltipAffix> _affixes;

    private RectTransform _effectSlotsParent;
    private TextMeshProUGUI _rangeText,
        _summonRangeText;
    private FormPreviewManager _formPreviewManager;

    private TextMeshProUGUI _effectText;

    private TextMeshProUGUI _instantCostText,
        _cooldownText,
        _powerBonusText;

    private Sprite[] _synapseTypeIcons;
    private TextMeshProUGUI _synapseTypeName;

    private float _panelHeight;

    private RectTransform _showAllAffixesRt;
    private TextMeshProUGUI _showAllAffixesTm;
    private Image _usedForIcon;
    private Image _usedForIconFrame;
    private TooltipInputPopup _tooltipInputPopup;
    private ShopMenu _shopMenu;
    private NeuralShapingSubMenu _neuralForge;
    
    /// <summary>
    /// Both flags are read only inside DisplayTooltipInternal, so a change takes effect at the next
    /// display.
    /// </summary>
    private bool _isCollection;
    private bool _isForge;

    /// <summary>
    /// Every child lookup here assumes the named object exists, except "Used for" and "Input
    /// indicator", which may be missing; a missing required child makes the chained GetComponent
    /// call throw.
    /// </summary>
    public SynapseTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, GameDataDatabase gameDataDb, GameState gameState, NeuralShapingSubMenu neuralForge = null, ShopMenu shopMenu = null, bool showsInputIndicator = false, Vector2 hBounds = default, Vector2 vBounds = default) : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;
        _gameDataDb = gameDataDb;
        _gameState = gameState;
        _neuralForge = neuralForge;
        _showsInputIndicator = showsInputIndicator;

        _synapseTypeIcons = uiGraphicsSo.synapseTypeIcons;

        _commonParent = rectTransform.Find("Common").GetComponent<RectTransform>();

        Transform commonHorizontalLayoutGrp = _commonParent.Find("Horizontal layout group");
        _nameText = commonHorizontalLayoutGrp.Find("Name").GetComponent<TextMeshProUGUI>();
        _synapseTypeName = commonHorizontalLayoutGrp.Find("Type").GetComponent<TextMeshProUGUI>();

        _panelBgOutline = rectTransform.Find("tooltip bg quality outline").GetComponent<Image>();

        _contentParent = rectTransform.Find("Content").GetComponent<RectTransform>();
        _qualityAndTypeText = _contentParent.Find("Quality and type").GetComponent<TextMeshProUGUI>();
        _disciplineValueTm = _contentParent.Find("DisciplineLine").Find("Discipline grade value").GetComponent<TextMeshProUGUI>();
        _disciplineCostGradeSlider = _contentParent.Find("DisciplineLine").Find("DisciplineSlider").GetComponent<Slider>();
        
        _priceText = _contentParent.Find("Footer").Find("Price").GetComponent<TextMeshProUGUI>();
        _heldCountText = _contentParent.Find("Footer").Find("HeldCount").GetComponent<TextMeshProUGUI>();

        _showAllAffixesRt = _contentParent.Find("Affix list").GetComponent<RectTransform>();
        _showAllAffixesTm = _showAllAffixesRt.Find("Affix list").Find("AffixList_content").GetComponent<TextMeshProUGUI>();

        rectTransform.Find("SynapseType").Find("Panel");

        _headerBgOutline = _commonParent.Find("Header bg quality outline").GetComponent<Image>();

        _affixes = new();
        _affixParent = _contentParent.Find("Affixes").GetComponent<RectTransform>();

        // Starts at index 1, so child 0 of "Affixes" is never pooled; every other child is wrapped
        // as an affix row with the palette's neutral, charged and engraved colours and the
        // engraved icon.
        for (int i = 1; i < _affixParent.childCount; i++)
        {
            _affixes.Add(new(_affixParent.GetChild(i).GetComponent<RectTransform>(), uiGraphicsSo.neutralYellow, uiGraphicsSo.chargedInstant, uiGraphicsSo.engraved,_uiGraphicsSo.engravedAffixSpriteIcon));
        }

        _lineSeparation1 = _contentParent.Find("Line1").GetComponent<Image>();
        _lineSeparation2 = _affixParent.Find("Line2").GetComponent<Image>();
        _lineSeparation3 = _contentParent.Find("Line3").GetComponent<Image>();
        _lineSeparation4 = rectTransform.Find("Line4").GetComponent<Image>();
        
        _formParent = _contentParent.Find("Form").GetComponent<RectTransform>();
        _effectSlotsParent = (RectTransform)_formParent.Find("Effect slots");
        _rangeText = _formParent.Find("Range").Find("Value").GetComponent<TextMeshProUGUI>();
        _summonRangeText = _formParent.Find("Summon casting range").Find("Value").GetComponent<TextMeshProUGUI>();
        _formPreviewManager = _formParent.GetComponentInChildren<FormPreviewManager>();

        _effectParent = _contentParent.Find("Effect").GetComponent<RectTransform>();
        _effectText = _effectParent.Find("Effect text").GetComponent<TextMeshProUGUI>();

        _efficiencyParent = _contentParent.Find("Efficiency").GetComponent<RectTransform>();
        _instantCostText = _efficiencyParent.Find("Instant cost").Find("Value").GetComponent<TextMeshProUGUI>();
        _cooldownText = _efficiencyParent.Find("Cooldown").Find("Value").GetComponent<TextMeshProUGUI>();
        _powerBonusText = _efficiencyParent.Find("Effect power").Find("Value").GetComponent<TextMeshProUGUI>();

        // Optional section: when it is absent, the skill diamond fields stay null and
        // DisplayTooltipInternal skips the whole "used for" block.
        _usedFor = rectTransform.Find("Used for")?.GetComponent<RectTransform>();

        if (_usedFor != null)
        {
            _usedForIconFrame = rectTransform.Find("Skill diamond").GetComponent<Image>();
            _usedForIcon = rectTransform.Find("Skill diamond").Find("Skill icon").GetComponent<Image>();
            _usedForQualityLine = _usedFor.Find("Line1").GetComponent<Image>();
        }

        _inputIndicator = rectTransform.Find("Input indicator")?.gameObject;
        
        // Passing true includes inactive children, so the popup is found even when it starts
        // disabled.
        _tooltipInputPopup = rectTransform.GetComponentInChildren<TooltipInputPopup>(true);
        _shopMenu = shopMenu;

        // The panel is hidden first, and then the coroutine briefly re-enables it together with
        // every affix row for a single frame.
        ToggleTooltip(false);
        Singleton<CoroutineManager>.Instance.CallCoroutine(BlinkToggleInitialize());
    }

    protected override void DisplayTooltipInternal(Synapse item)
    {
        _inputIndicator?.SetActive(_showsInputIndicator);

        // This colour is the default; it is replaced only outside collection view, for unique
        // items or for any quality other than NORMAL.
        Color qualityColor = _uiGraphicsSo.chargedInstant;

        // Unique items use their own localisation key instead of the quality key; a space is
        // appended so the label ends with a separator.
        string qualityLocKey = item.IsUnique ? "quality_unique" : DescriptionParser.GetQualityLocKey(item.Quality);
        string qualityLocText = Singleton<LocUtility>.Instance.GetLocStringText(qualityLocKey) + " ";

        string synapseTypeStr = DescriptionParser.GetSynapseTypePrefix(item.Type);
        
        // Outside the forge, every prompt is cleared. In the forge's shop or inventory view, Slot
        // and Sell are added, and Reforge/Dismantle are added only when the synapse composes a
        // skill. In the forge's collection view, ShowCollection is the only prompt.
        if (!_isForge)
        {
            _tooltipInputPopup.RemoveAllInputs();
            _lineSeparation4.gameObject.SetActive(false);
        }
        else
        {
            _lineSeparation4.gameObject.SetActive(true);
            if (!_isCollection) // shop & inventory
            {
                _tooltipInputPopup.RemoveInput(TooltipInputPopup.Input.ShowCollection);
                _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Slot);
                _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Sell);

                if (string.IsNullOrEmpty(item.ComposingSkill))
                {
                    _tooltipInputPopup.RemoveInput(TooltipInputPopup.Input.ReforgeSkill);
                    _tooltipInputPopup.RemoveInput(TooltipInputPopup.Input.DismantleSkill);
                }
                else
                {
                    _tooltipInputPopup.AddInput(TooltipInputPopup.Input.ReforgeSkill);
                    _tooltipInputPopup.AddInput(TooltipInputPopup.Input.DismantleSkill);
                }
            }
            else // collection
            {
                _tooltipInputPopup.RemoveAllInputs();
                _tooltipInputPopup.AddInput(TooltipInputPopup.Input.ShowCollection);
            }
        }

        // These three prompts are added after every branch above, so they appear in all views.
        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Glossary);
        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.AltInfo);
        _tooltipInputPopup.AddInput(TooltipInputPopup.Input.CtrlInfo);

        // In collection view, every synapse keeps the default colour whatever its quality.
        if (!_isCollection)
        {
            if (item.IsUnique)
            {
                qualityColor = _uiGraphicsSo.uniqueQuality;
                synapseTypeStr = synapseTypeStr.ToLower();
            }
            else if (item.Quality != Quality.NORMAL)
            {
                qualityColor = _uiGraphicsSo.GetQualityColor(item.Quality);
                synapseTypeStr = synapseTypeStr.ToLower();
            }
        }

        _lineSeparation1.color = qualityColor;
        _lineSeparation2.color = qualityColor;
        _lineSeparation3.color = qualityColor;

        _nameText.color = qualityColor;

        _nameText.text = item.Name;

        // Appends the enhance level to the name, e.g. level 3 turns "Name" into "Name +3"; level 0
        // adds nothing.
        if (item.EnhanceLevel > 0)
        {
            _nameText.text += " +" + item.EnhanceLevel;
        }

        // Produces "<tier> <type> - <quality> " using the localised labels; the trailing space
        // comes from qualityLocText.
        _qualityAndTypeText.text = DescriptionParser.GetLocalizedTierLabel(item.Tier) + " " +
                                   DescriptionParser.GetLocalizedSynapseTypeLabel(item.Type) + " - " + qualityLocText;

        if (!_isCollection)
        {
            // The localised template's "{value}" is replaced by the sale price that ShopMenu
            // derives from item.Value, formatted with "N0" (group separators, no decimals).
            _priceText.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_priceText");
            _priceText.text = _priceText.text.Replace("{value}", ShopMenu.ReturnSalePrice(item.Value).ToString("N0"));
            _priceText.gameObject.SetActive(true);
        }
        else
        {
            _priceText.gameObject.SetActive(false);
        }

        // Counts every inventory entry whose stored Id equals this synapse's Id, so duplicates of
        // the same synapse are all counted.
        _heldCountText.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_heldCount");
        _heldCountText.text = _heldCountText.text.Replace("{value}",
            _gameState.characterState.synapseInventory.ItemList.Count(x => x.StoredData.Id == item.Id).ToString());

        // The grade is truncated to an int, which serves both as the slider value and, cast to
        // SynapseDiscCostGrade, as the source of the label text.
        var disciplineGrade = (int)(item.GradeFromMultiplier());
        _disciplineCostGradeSlider.value = disciplineGrade;
        _disciplineValueTm.text = DescriptionParser.GetSynapseDiscCostGrade((SynapseDiscCostGrade)disciplineGrade);

        var synapseHeaderBgOutlineColor = qualityColor;
        synapseHeaderBgOutlineColor.a = 0.18f;

        _headerBgOutline.color = qualityColor;
        _panelBgOutline.color = qualityColor;
        _nameText.color = qualityColor;

        // Normal non-unique synapses get light blue here even though the name and outlines use the
        // default quality colour.
        _qualityAndTypeText.color =
            item.Quality == Quality.NORMAL && !item.IsUnique ? _uiGraphicsSo.lightBlue : qualityColor;

        if (_usedFor != null)
        {
            // The section appears only when ComposingSkill is set. The skill icon is hidden when
            // ComposingSkillId is empty, and it gets a sprite only when the character's skill
            // inventory holds that id.
            if (!string.IsNullOrEmpty(item.ComposingSkill))
            {
                _usedForIconFrame.color = qualityColor;
                _usedForQualityLine.color = qualityColor;

                _usedFor.gameObject.SetActive(true);
                _usedForIcon.transform.parent.gameObject.SetActive(true);
                
                if (string.IsNullOrEmpty(item.ComposingSkillId))
                {
                    _usedForIcon.transform.parent.gameObject.SetActive(false);
                    _usedForIcon.gameObject.SetActive(false);
                }
                else if (_gameState.characterState.skillInventory.ItemsPerItemId.ContainsKey(item.ComposingSkillId))
                {
                    _usedForIcon.sprite =
                        _iconsSo.GetSkillIcon(_gameState.characterState.skillInventory
                            .ItemsPerItemId[item.ComposingSkillId].GetIconId());
                    _usedForIcon.gameObject.SetActive(true);
                }
            }
            else
            {
                _usedFor.gameObject.SetActive(false);
                _usedForIcon.transform.parent.gameObject.SetActive(false);
            }
        }

        // The affix container is hidden and every pooled row is released before refilling; each
        // branch below re-shows the container only when it adds a row.
        _affixParent.gameObject.SetActive(false);
        ClearUsedAffixes();

        if (Obfuscate)
        {
            _affixParent.gameObject.SetActive(true);

            var affixUI = GetFirstAvailableSynapseAffix();

            if (affixUI == null)
            {
                WLog.LogError(
                    "Error: not enough ItemTooltipAffix prefabs in SynapseTooltipWidget hierarchy",
                    WLog.LogLevel.fundamental);

                // Returning here ends the whole display, so the type section and the
                // available-affix list are not refreshed.
                return;
            }

            affixUI.DisplayAffix("???", true);
        }
        else
        {

// MINIMUM COOLDOWN IF NO AWARENESS
            
            if (item.MinimumAwarenessCost > 0)
            {
                _affixParent.gameObject.SetActive(true);

                var affixUI = GetFirstAvailableSynapseAffix();

                if (affixUI == null)
                {
                    WLog.LogError(
                        "Error: not enough ItemTooltipAffix prefabs in SynapseTooltipWidget hierarchy",
                        WLog.LogLevel.fundamental);

                    return;
                }

                affixUI.DisplayAffix(
                    Singleton<LocUtility>.Instance.GetLocStringText("skillMinimumCooldownAffix")
                        .Replace("{cd}", item.MinimumAwarenessCost.ToString()), true);
            }

            if (item.MinimumCooldownIfNoAwareness > 0)
            {
                // Reads the character's "Min cd reduction" attribute and uses 0 when it is
                // missing; the long value is cast to int.
                var cdRed = (int)(_gameState.characterState.characterData.ActualEntity.TryGetAttribute("Min cd reduction")?.CurrentValue ?? 0L);
                
                // The row appears only when the reduced cooldown stays positive, e.g. 3 with a
                // reduction of 1 shows 2, while a reduction of 3 or more shows no row.
                if (item.MinimumCooldownIfNoAwareness - cdRed > 0)
                {
                    _affixParent.gameObject.SetActive(true);

                    var affixUI = GetFirstAvailableSynapseAffix();

                    if (affixUI == null)
                    {
                        WLog.LogError(
                            "Error: not enough ItemTooltipAffix prefabs in SynapseTooltipWidget hierarchy",
                            WLog.LogLevel.fundamental);

                        return;
                    }

                    affixUI.DisplayAffix(
                        Singleton<LocUtility>.Instance.GetLocStringText("skillMinimumCooldownAffix")
                            .Replace("{cd}", (item.MinimumCooldownIfNoAwareness - cdRed).ToString()), true);
                }
            }

        // AFFIXES
        
            if (!item.AffixData.NullOrEmpty())
            {
                // Rows are built only when at least one affix has displaysInTooltip; otherwise the
                // container stays as the rows above left it.
                if (item.AffixData.Find(x => x.displaysInTooltip) != null && !Obfuscate)
                {
                    _affixParent.gameObject.SetActive(true);

                    var affixTitles = _descriptionParser.ParseItemAffixes(item.AffixData,
                        GenericItem.eItemType.synapse, item.Tier, item.EnhanceLevel, _gameDataDb, item.UniqueItemId);

                    // Titles are matched to AffixData by the same index i, which is used to read
                    // the engraved flag, so the parsed list must line up with AffixData entry for
                    // entry; empty titles are skipped without using a row.
                    for (int i = 0; i < affixTitles.Count; i++)
                    {
                        var t = affixTitles[i];

                        if (!string.IsNullOrEmpty(t))
                        {
                            var affixUI = GetFirstAvailableSynapseAffix();

                            if (affixUI == null)
                            {
                                WLog.LogError(
                                    "Error: not enough ItemTooltipAffix prefabs in SynapseTooltipWidget hierarchy",
                                    WLog.LogLevel.fundamental);

                                return;
                            }

                            affixUI.DisplayAffix(t, isEngraved: item.AffixData[i].engraved);
                        }
                    }
                }
            }
        }

        // Shows only the section matching the synapse type before that section is filled below.
        ToggleTypeParent(item.Type);

// SYNAPSE TYPE

        if (item.Type == SynapseType.FORM)
        {
            _synapseTypeName.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_formTypeName");

            // Children 1 to 5 of "Effect slots" are slot markers, and child 0 is left alone; e.g.
            // EffectSlotNumber 2 shows children 1 and 2 and hides 3 to 5.
            for (int i = 0; i < 5; i++)
            {
                _effectSlotsParent.GetChild(i + 1).gameObject.SetActive(i < item.EffectSlotNumber);
            }

            var aoe = item.AoE;
            var range = item.Range;

            bool doesAoeFollowOrientation = item.DoesFollowAoeOrientation;

            FormPreviewManager.SpecialFormType formType;

            var castingDelay = 0;
            var retarget = false;

            // The summon tags are tested in the order totem, automaton, impulse, and the first
            // match wins; in every summon case the range text is fixed at "1" and the summoned
            // skill's range goes to the summon range line.
            if ((item.SynapseTags & ItemAffix.SynapseTags.SummonTotem) != 0)
            {
                formType = FormPreviewManager.SpecialFormType.Totem;

                // The preview comes from the actor named SummonedEntityId + "_offense", using its
                // first skill whose AI goal is not STOCKPILE.
                var offSkill = _gameDataDb.GetActorInstance(item.SummonedEntityId + "_offense").GetSkills()
                    .Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);

                if (offSkill == null)
                {
                    WLog.LogError("Couldn't find proper totem skill to form preview for synapse " + item.Name, WLog.LogLevel.fundamental);
                    // Returning here leaves the form preview and the available-affix list from the
                    // previous display in place.
                    return;
                }

                aoe = offSkill.AreaOfEffect;
                range = offSkill.Range;
                doesAoeFollowOrientation = offSkill.DoesAoeFollowOrientation;
                castingDelay = offSkill.CastingDelay;
                retarget = offSkill.DoesRetargetOnCast;

                _rangeText.text = 1.ToString();
                _summonRangeText.text = DescriptionParser.ParseSkillRange(offSkill);
                _summonRangeText.transform.parent.gameObject.SetActive(true);
            }
            else if ((item.SynapseTags & ItemAffix.SynapseTags.SummonAutomaton) != 0)
            {
                formType = FormPreviewManager.SpecialFormType.Automaton;

                var offSkill = _gameDataDb.GetActorInstance(item.SummonedEntityId + "_offense").GetSkills()
                    .Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);

                if (offSkill == null)
                {
                    WLog.LogError("Couldn't find proper automaton skill to form preview for synapse " + item.Name, WLog.LogLevel.fundamental);
                    return;
                }

                aoe = offSkill.AreaOfEffect;
                // A self-targeted automaton skill is previewed with range 0 instead of its own
                // range.
                range = offSkill.RequiredCenterTargetType == SkillTargetType.SELF ? 0 : offSkill.Range;
                doesAoeFollowOrientation = offSkill.DoesAoeFollowOrientation;
                castingDelay = offSkill.CastingDelay;
                retarget = offSkill.DoesRetargetOnCast;

                _rangeText.text = 1.ToString();
                _summonRangeText.text = DescriptionParser.ParseSkillRange(offSkill);
                _summonRangeText.transform.parent.gameObject.SetActive(true);
            }
            else if ((item.SynapseTags & ItemAffix.SynapseTags.SummonImpulse) != 0)
            {
                // Impulses reuse the totem preview style, but their area comes from the death
                // skill named by the summoned entity's OnDeathSkillId.
                formType = FormPreviewManager.SpecialFormType.Totem;

                var summonActor = _gameDataDb.GetEntityInstance(item.SummonedEntityId + "_offense");
                var deathSkill = _gameDataDb.GetSkillInstance(summonActor.OnDeathSkillId);
                
                if (deathSkill == null)
                {
                    WLog.LogError("Couldn't find proper impulse death skill to form preview for synapse " + item.Name, WLog.LogLevel.fundamental);
                    return;
                }

                aoe = deathSkill.AreaOfEffect;
                range = deathSkill.Range;
                doesAoeFollowOrientation = deathSkill.DoesAoeFollowOrientation;
                castingDelay = deathSkill.CastingDelay;
                retarget = deathSkill.DoesRetargetOnCast;

                _rangeText.text = 1.ToString();
                _summonRangeText.text = DescriptionParser.ParseSkillRange(deathSkill);
                _summonRangeText.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                formType = FormPreviewManager.SpecialFormType.Eiris;

                if (item.DoesFollowAoeOrientation)
                {
                    // For an orientation-following area, the range shown is the matrix's first
                    // dimension minus the centre's x, e.g. 5 rows with Center.x 2 gives "3"; the
                    // preview below still receives item.Range.
                    _rangeText.text = (item.AoE.AOEMatrix.GetLength(0) - item.AoE.Center.x).ToString();
                }
                else
                {
                    _rangeText.text = item.Range.ToString();
                }
                
                _summonRangeText.transform.parent.gameObject.SetActive(false);
            }

            // Receives either the synapse's own area values or those taken from a summoned skill
            // in the branches above; castingDelay and retarget stay 0/false for non-summon forms.
            _formPreviewManager.DisplayAoe(aoe, range, doesAoeFollowOrientation, formType, castingDelay, retarget);
        }
        else if (item.Type == SynapseType.EFFECT)
        {
            _synapseTypeName.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_effectTypeName");
            _effectText.text = Obfuscate
                ? "???"
                : _descriptionParser.ParseEffect(item.Effect, item.EffectSynapseTargetType,
                    showAffix: true);
            
            if (!Obfuscate && (DescriptionParser.ShowAltInfos || DescriptionParser.AlwaysShowItemRolls) && !item.IsUnique)
            {
                _effectText.text += _descriptionParser.ParseEffectAltInfos(item.Effect, item.AffixData, item.Tier, item.EnhanceLevel, _gameDataDb,GenericItem.eItemType.synapse);
            }
        }
        else
        {
            _synapseTypeName.text = Singleton<LocUtility>.Instance.GetLocStringText("synapseTooltip_efficiencyTypeName");

            _instantCostText.text = item.InstantCost.ToString();
            _cooldownText.text = item.Cooldown.ToString();

            // Converts the character's "Efficiency power mult" percentage to a factor, defaulting
            // to 100, which gives 1.0.
            var efficPowerMult = 0.01f * (_gameState.characterState.characterData.ActualEntity.TryGetAttribute("Efficiency power mult")?.CurrentValue ?? 100L);
            
            // Only the part of the multiplier above 1 is shown, scaled by that factor and rounded,
            // e.g. 1.25 with an attribute of 120 gives 0.25 × 1.2 × 100 = "+30%"; values of 1 or
            // less show "+0%".
            _powerBonusText.text = item.EffectPowerMultiplier <= 1f ? "+0%" : "+" + (Mathf.RoundToInt((item.EffectPowerMultiplier - 1f) * efficPowerMult * 100f)).ToString() + "%";
        }
        
        if (DescriptionParser.ShowAvailableAffixes && !item.IsUnique)
        {
            // Only the X position changes; Y keeps the panel's current value.
            _showAllAffixesRt.anchoredPosition = new Vector2(_rectTransform.anchoredPosition.x <= 0 ? AFFIX_LIST_X_POS_RIGHT : AFFIX_LIST_X_POS_LEFT, _showAllAffixesRt.anchoredPosition.y);
            
            _showAllAffixesTm.text = "";
                
            // Lists base affixes only (baseAffixTo 0) that can roll, have nonzero rarity, allow
            // this quality, fit the synapse type, tags and effect method name (null when there is
            // no effect), and have a tier starting at or below item.Tier + 2, e.g. tier 3 admits
            // affix tiers starting at 5 or below.
            foreach (var a in _gameDataDb.GetSynapseAffixesWithoutCloning()
                         .Where(x => x.baseAffixTo == 0 && x.canRoll &&
                                     x.minimumQuality <= item.Quality && x.rarity != 0 &&
                                     x.MatchesSynapseType(item.Type) && x.IsSynapseCompatible(item.Type,item.SynapseTags, item.Effect?.MethodName) &&
                                     x.affixTiers.Find(y => y.minTier <= item.Tier + 2) != null).ToList())
            {
                // The newline goes only between entries, so the text has no leading or trailing
                // line break.
                if (!string.IsNullOrEmpty(_showAllAffixesTm.text))
                {
                    _showAllAffixesTm.text += "\n";
                }
                
                // Each line is parsed from the affix Id alone, without rolled data, at enhance
                // level 0 and with an empty unique id.
                _showAllAffixesTm.text += "<sprite name=\"AffixBulletPoint\"> " + _descriptionParser.ParseItemAffix(null, GenericItem.eItemType.synapse, item.Tier, 0, _gameDataDb, "", a.Id);
            }

            _showAllAffixesRt.gameObject.SetActive(true);
        }
        else
        {
            _showAllAffixesRt.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Any type other than the three listed leaves all three sections as they were.
    /// </summary>
    private void ToggleTypeParent(SynapseType type)
    {
        switch (type)
        {
            case SynapseType.FORM:
                _formParent.gameObject.SetActive(true);
                _effectParent.gameObject.SetActive(false);
                _efficiencyParent.gameObject.SetActive(false);
                break;
            case SynapseType.EFFECT:
                _effectParent.gameObject.SetActive(true);
                _formParent.gameObject.SetActive(false);
                _efficiencyParent.gameObject.SetActive(false);
                break;
            case SynapseType.EFFICIENCY:
                _efficiencyParent.gameObject.SetActive(true);
                _formParent.gameObject.SetActive(false);
                _effectParent.gameObject.SetActive(false);
                break;
        }
    }

    protected override void HideTooltipInternal()
    {
        base.HideTooltipInternal();

        // Clearing the link after the base hide stops OnSell from acting on a synapse that is no
        // longer shown.
        AssociatedSynapseItem = null;
    }

    /// <summary>
    /// Linear scan in pool order that returns the first row whose isUsed flag is false, or null
    /// when every row is in use.
    /// </summary>
    private ItemTooltipAffix GetFirstAvailableSynapseAffix()
    {
        foreach (var aff in _affixes)
        {
            if (!aff.isUsed)
            {
                return aff;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Calls HideAffix on every pooled row, whether or not it was used in the last display.
    /// </summary>
    private void ClearUsedAffixes()
    {
        foreach (var aff in _affixes)
        {
            aff.HideAffix();
        }
    }

    /// <summary>
    /// Activates the panel and fills every row with "loading", keeps them through one rendered
    /// frame with WaitForEndOfFrame, then releases the rows and hides the panel again.
    /// </summary>
    private IEnumerator BlinkToggleInitialize()
    {
        ToggleTooltip(true);

        foreach (var aff in _affixes)
        {
            aff.DisplayAffix("loading");
        }
        
        yield return new WaitForEndOfFrame();

        ClearUsedAffixes();

        ToggleTooltip(false);
    }

    private void OnSell()
    {
        // Acts only while a synapse is displayed and an item is linked; the sale itself is handed
        // to the neural forge menu.
        if (DisplayedObject != null && AssociatedSynapseItem != null)
            _neuralForge.TriggerSynapseSale(AssociatedSynapseItem);
    }
    
    public void SetSellable(bool isSellable)
    {
    }

    public void SetIsCollection(bool isCollection)
    {
        _isCollection = isCollection;
    }

    public void SetIsForge(bool isForge)
    {
        _isForge = isForge;
    }
}

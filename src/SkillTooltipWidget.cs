/*
 * Fills a skill tooltip panel with a skill's name, icon, costs, range, affixes, area preview and
 * effect list, then resizes the panel to fit. The constructor finds every widget once by child
 * name, so the prefab hierarchy must keep those exact names. Each display starts with the panel
 * transparent and runs a coroutine that writes all texts, waits one end of frame, stacks the
 * effect rows using their measured heights, and only then sets the panel height, caps the scroll
 * area and restores opacity. `_currentEffectHeight` is the running total shared by the two effect
 * passes and the final sizing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using static Mitevel.Transposition.TranspositionEntity;
using TMPro;
using UnityEngine.UI;

public class SkillTooltipWidget : TooltipWidget<Skill>
{
    /// <summary>
    /// Panel height with no effects listed; the stacked effect heights are added to it when the
    /// panel is resized.
    /// </summary>
    private const float BASE_PANEL_HEIGHT = 252;
    /// <summary>
    /// Vertical space given to one regular effect row, before any affix text height is added.
    /// </summary>
    private const float EFFECT_HEIGHT = 60;
    /// <summary>
    /// Vertical space given to the summon effect row, which is taller than a regular row.
    /// </summary>
    private const float FORM_SUMMON_EFFECT_HEIGHT = 70;
    /// <summary>
    /// Padding added once per effect that has affixes, on top of that affix text's measured height.
    /// </summary>
    private const float AFFIX_BASE_HEIGHT = 10;

    private DescriptionParser _descriptionParser;
    private GameDataDatabase _gameDataDb;

    public float Width { get; private set; }

    // Panel background
    private CanvasGroup _cg;
    private TextMeshProUGUI _tooltipName;

    // Header
    private Image _skillIconImg;
    private TextMeshProUGUI _tooltipAwarenessCost;
    private Image _tooltipAwarenessIconFeedback;
    private Image _tooltipAwarenessIcon;
    private Image _tooltipAwarenessHeaderBg;

    // Costs
    private TextMeshProUGUI _tooltipInstantCost;
    private TextMeshProUGUI _tooltipCooldown;
    private TextMeshProUGUI _tooltipHpCost;
    private TextMeshProUGUI _tooltipInstabilityCost;
    private TextMeshProUGUI _tooltipAwarenessCostInner;

    // Scrollable part
    private LayoutElement _tooltipScrollLayoutElement;
    private RectTransform _tooltipScrollContentRt;
    private TextMeshProUGUI _tooltipSkillAffixes;

    // Effects
    private RectTransform _effectRt;
    /// <summary>
    /// Anchored position of the "Effects" container, added to the summon effect row so that row, a
    /// sibling of the container, lines up with the rows inside it.
    /// </summary>
    private Vector2 _formSummonEffectOffset;
    private SkillTooltipEffectObject _formSummonEffectTooltip;
    /// <summary>
    /// Fixed pool of effect rows, one per child of "Effects" in the prefab; a skill with more
    /// effects than children shows only the first ones.
    /// </summary>
    private List<SkillTooltipEffectObject> _tooltipEffects;

    private TextMeshProUGUI _tooltipRange;
    private TextMeshProUGUI _tooltipSummonRange;
    private FormPreviewManager _formPreviewManager;
    /// <summary>
    /// Running vertical offset while effect rows are stacked, reset to zero on every display.
    /// </summary>
    private float _currentEffectHeight;

    private RectTransform _buttonsLayoutRt;
    private TextMeshProUGUI _tooltipDisciplineCost;

    public SkillTooltipWidget(RectTransform rectTransform, DescriptionParser descriptionParser, GameDataDatabase gameDataDb, Vector2 hBounds, Vector2 vBounds) : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        _gameDataDb = gameDataDb;
        // Width is read once, from the size the panel has when built; later resizes change only
        // the height.
        Width = _rectTransform.sizeDelta.x;
        _cg = rectTransform.GetComponent<CanvasGroup>();
        _tooltipName = _rectTransform.Find("Header bg").Find("Name").GetComponent<TextMeshProUGUI>();

        _skillIconImg = _rectTransform.Find("Header icon background").Find("Header icon").GetComponent<Image>();
        _tooltipAwarenessCost = _rectTransform.Find("Header bg").Find("Awareness cost").GetComponent<TextMeshProUGUI>();
        _tooltipAwarenessHeaderBg = _rectTransform.Find("Header bg").Find("Awareness Bg").GetComponent<Image>();
        _tooltipAwarenessIcon = _rectTransform.Find("Header bg").Find("Awareness icon").GetComponent<Image>();
        // The awareness feedback image is the first child of "Bg", so its sibling order must stay
        // fixed.
        _tooltipAwarenessIconFeedback = _rectTransform.Find("Bg").GetChild(0).GetComponent<Image>();

        RectTransform contentRt = (RectTransform)_rectTransform.Find("Content");
        _tooltipInstantCost = contentRt.Find("Costs").Find("AP").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipCooldown = contentRt.Find("Costs").Find("CD").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipHpCost = contentRt.Find("Costs").Find("Hp").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipInstabilityCost = contentRt.Find("Costs").Find("Instability").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipAwarenessCostInner = contentRt.Find("Costs").Find("Awareness").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipRange = contentRt.Find("Range").Find("Value").GetComponent<TextMeshProUGUI>();
        _tooltipSummonRange = contentRt.Find("Summon casting range").Find("Value").GetComponent<TextMeshProUGUI>();
        _formPreviewManager = _rectTransform.GetComponentInChildren<FormPreviewManager>();

        RectTransform scrollViewRt = (RectTransform)contentRt.Find("Scroll View");
        _tooltipScrollLayoutElement = scrollViewRt.GetComponent<LayoutElement>();
        _tooltipScrollContentRt = (RectTransform)scrollViewRt.Find("Viewport").Find("Content");
        _tooltipSkillAffixes = _tooltipScrollContentRt.Find("Skill Affix text").GetComponent<TextMeshProUGUI>();
        _effectRt = _tooltipScrollContentRt.Find("Effects Label").GetComponent<RectTransform>();
        // The summon effect row sits apart from the pooled rows and is only used for skills with
        // custom summon parameters.
        _formSummonEffectTooltip = new SkillTooltipEffectObject(_tooltipScrollContentRt.Find("Form Effect").GetComponent<RectTransform>());
        _tooltipEffects = new List<SkillTooltipEffectObject>();
        RectTransform effectsRt = _tooltipScrollContentRt.Find("Effects").GetComponent<RectTransform>();
        _formSummonEffectOffset = effectsRt.anchoredPosition;
        // Each child of "Effects" becomes one pooled row, in sibling order, which is the order
        // effects are listed in.
        for (int i = 0; i < effectsRt.childCount; i++)
        {
            _tooltipEffects.Add(new SkillTooltipEffectObject(effectsRt.GetChild(i).GetComponent<RectTransform>()));
        }

        _buttonsLayoutRt = ((RectTransform)rectTransform.Find("ButtonsLayout").transform);
        // The buttons layout starts inactive; nothing in this class turns it back on.
        _buttonsLayoutRt?.gameObject.SetActive(false);
        
        _tooltipDisciplineCost = rectTransform.Find("Discipline").Find("Discipline value").GetComponent<TextMeshProUGUI>();

        ToggleTooltip(false);
    }

    /// <summary>
    /// Entry point from the base class; the real work is spread over frames by the coroutine below.
    /// </summary>
    protected override void DisplayTooltipInternal(Skill item)
    {
        // Hide canvas before showing text/image elements to not have a single flick of wrong data
        _cg.alpha = 0;

        // The coroutine sets alpha back to 1 as its last step, so the panel stays invisible until
        // sizing is done.
        CoroutineManager.Instance.CallCoroutine(DisplayTooltipInternalRoutine(item));
    }

    private IEnumerator DisplayTooltipInternalRoutine(Skill item)
    {
        _tooltipName.text = item.Name;
        _skillIconImg.sprite = item.Icon;
        // The discipline cost row is hidden on every display and never shown by this routine.
        _tooltipDisciplineCost.transform.parent.gameObject.SetActive(false);

        // Basic header elements
        if (item.AwarenessCost > 0)
        {
            _tooltipAwarenessCost.transform.gameObject.SetActive(true);
            _tooltipAwarenessCost.text = item.AwarenessCost.ToString();
            _tooltipAwarenessIconFeedback.gameObject.SetActive(true);
            _tooltipAwarenessHeaderBg.gameObject.SetActive(true);
            _tooltipAwarenessIcon.gameObject.SetActive(true);
        }
        else
        {
            _tooltipAwarenessCost.transform.gameObject.SetActive(false);
            _tooltipAwarenessIconFeedback.gameObject.SetActive(false);
            _tooltipAwarenessHeaderBg.gameObject.SetActive(false);
            _tooltipAwarenessIcon.gameObject.SetActive(false);
        }

        // Basic content elements
        if (item.InstantCost > 0)
        {
            _tooltipInstantCost.text = item.InstantCost.ToString();
            _tooltipInstantCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipInstantCost.transform.parent.gameObject.SetActive(false);
        }

        // Cooldown is written even when zero, unlike the other costs, which hide their row at
        // zero.
        _tooltipCooldown.text = item.Cooldown.ToString();

        if (item.MaxHpCost > 0)
        {
            // Max HP cost is shown as a percentage, for example 15 becomes "15%".
            _tooltipHpCost.text = item.MaxHpCost.ToString() + "%";
            _tooltipHpCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipHpCost.transform.parent.gameObject.SetActive(false);
        }

        if (item.InstabilityCost > 0)
        {
            _tooltipInstabilityCost.text = item.InstabilityCost.ToString();
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(false);
        }

        if (item.AwarenessCost > 0)
        {
            _tooltipAwarenessCostInner.text = item.AwarenessCost.ToString();
            _tooltipAwarenessCostInner.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipAwarenessCostInner.transform.parent.gameObject.SetActive(false);
        }

        _tooltipRange.text = DescriptionParser.ParseSkillRange(item).ToString();

        // Form summon section
        if (item.SkillCustomSummonParameters != null)
        {
            Skill summonSkill = null;
            TranspositionEntity actor = null;
            // An actor id yields the first of its skills whose AI goal is not STOCKPILE; any other
            // id is read as an entity and its on-death skill is used.
            if (_gameDataDb.ExistsActor(item.SkillCustomSummonParameters.summonId))
            {
                actor = _gameDataDb.GetActorInstance(item.SkillCustomSummonParameters.summonId);
                summonSkill = ((TranspositionActor)actor).GetSkills().Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
            }
            else
            {
                actor = _gameDataDb.GetEntityInstance(item.SkillCustomSummonParameters.summonId);
                summonSkill = _gameDataDb.GetSkillInstance(actor.OnDeathSkillId);
            }

            _tooltipSummonRange.text = DescriptionParser.ParseSkillRange(summonSkill).ToString();
            _tooltipSummonRange.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipSummonRange.transform.parent.gameObject.SetActive(false);
        }

        // Runs before the effects section, so the area preview is set even when the skill has no
        // effects.
        DisplayFormPreview(item);

        _tooltipSkillAffixes.text = _descriptionParser.ParseSkillAffixes(item);
        // The affix line is hidden when the parser returns null or an empty string.
        _tooltipSkillAffixes.gameObject.SetActive(!string.IsNullOrEmpty(_tooltipSkillAffixes.text));
        
        _currentEffectHeight = 0;

        // Effects section
        if (item.Effects != null)
        {
            List<Effect> displayedEffects = item.Effects;
            
            // Form summon first effect is a different boy
            if (item.SkillCustomSummonParameters != null)
            {
                // The first entry of `item.Effects` is taken as the summoned entity's effect and
                // drawn in the dedicated summon row; it is the only effect parsed with the skill
                // passed in.
                Effect summonedEntityEffect = item.Effects[0];
                _formSummonEffectTooltip.SetEffectText(_descriptionParser.ParseEffect(summonedEntityEffect, EffectTargetType.SELF, false, 0, true, item));
                if (summonedEntityEffect.EffectApplicationAttributes.HasAttributes)
                {
                    string effectAffixes = _descriptionParser.ParseEffectAffixes(summonedEntityEffect);
                    _formSummonEffectTooltip.SetAffixText(effectAffixes);
                }

                // The summon row is placed at the container offset, and its height, 70 plus 10 and
                // the affix height if it has affixes, is added first so the regular rows start
                // below it.
                _formSummonEffectTooltip.PositionEffect(new Vector2(0, -_currentEffectHeight) + _formSummonEffectOffset);
                _formSummonEffectTooltip.PositionAffixText();
                _currentEffectHeight += FORM_SUMMON_EFFECT_HEIGHT + (summonedEntityEffect.EffectApplicationAttributes.HasAttributes ? (AFFIX_BASE_HEIGHT + _formSummonEffectTooltip.affixText.rectTransform.sizeDelta.y) : 0);
                // From here the regular rows list the effects built from the summon override data,
                // not the rest of `item.Effects`.
                displayedEffects = Skill.EffectsFromEffectData(item.SkillCustomSummonParameters.summonSkillEffectOverride, _gameDataDb);
            }
            else
            {
                _formSummonEffectTooltip.Hide();
            }

            int tooltipEffectCount = _tooltipEffects.Count;

            // First pass sets texts only: rows past the last effect are hidden, the rest get their
            // description and, when present, affix text.
            for (int i = 0; i < tooltipEffectCount; i++)
            {
                SkillTooltipEffectObject effectObject = _tooltipEffects[i];
                if (i >= displayedEffects.Count)
                {
                    effectObject.Hide();
                    continue;
                }

                Effect effect = displayedEffects[i];
                effectObject.SetEffectText(_descriptionParser.ParseEffect(effect, EffectTargetType.SELF, false, 0, true, null));
                if (effect.EffectApplicationAttributes.HasAttributes)
                {
                    string effectAffixes = _descriptionParser.ParseEffectAffixes(effect);
                    effectObject.SetAffixText(effectAffixes);
                }
            }
            
            // Waits for the end of the frame so the affix texts written above have been laid out
            // before their heights are read in the next pass.
            yield return new WaitForEndOfFrame();

            // Second pass stacks the visible rows top to bottom; for example one row with a
            // 40-high affix text then a plain row gives 60 + 10 + 40 = 110, then 110 + 60 = 170.
            for (int i = 0; i < tooltipEffectCount; i++)
            {
                if (i >= displayedEffects.Count)
                {
                    continue;
                }
                
                SkillTooltipEffectObject effectObject = _tooltipEffects[i];
                effectObject.PositionEffect(new Vector2(0, -_currentEffectHeight));
                effectObject.PositionAffixText();

                Effect effect = displayedEffects[i];
                _currentEffectHeight += EFFECT_HEIGHT + (effect.EffectApplicationAttributes.HasAttributes ? (AFFIX_BASE_HEIGHT + effectObject.affixText.rectTransform.sizeDelta.y) : 0);
            }
        }

        // Additional tooltip calculations regarding height
        _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, BASE_PANEL_HEIGHT + _currentEffectHeight);
        // Moves the panel up by half the added height, 85 in the example above.
        _rectTransform.anchoredPosition += new Vector2(0, Mathf.Abs(_currentEffectHeight * 0.5f));

        // The scroll area grows with its content up to half the screen height; on a 1080-high
        // screen 300 of content gives 300 and 700 gives 540.
        _tooltipScrollLayoutElement.preferredHeight = _tooltipScrollContentRt.sizeDelta.y > Screen.height * 0.5f ? (Screen.height * 0.5f) : _tooltipScrollContentRt.sizeDelta.y;
        
        // Failsafe rebuild
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);

        // Reset content scroll position
        _tooltipScrollContentRt.anchoredPosition = new Vector2(_tooltipScrollContentRt.anchoredPosition.x, 0);

        // Called only after the size is final, so positioning uses the new height.
        AutoPose();

        _cg.alpha = 1;
    }

    /// <summary>
    /// Chooses what the area preview shows: the skill's own area and range by default, or those of
    /// the summoned actor's or entity's skill when the skill summons something by id.
    /// </summary>
    private void DisplayFormPreview(Skill skill)
    {
        FormPreviewManager.SpecialFormType specialType = FormPreviewManager.SpecialFormType.Eiris;

        AreaOfEffect previewAoe = skill.AreaOfEffect;
        // Self-targeted skills preview with range 0, whatever their Range value is.
        int range = skill.RequiredCenterTargetType == SkillTargetType.SELF ? 0 : skill.Range;
        int aoeRotation = 0;
        bool followOrientation = skill.DoesAoeFollowOrientation;
        bool retargetOnCast = false;

        // Unlike the display routine, this branch also needs a non-empty summon id before looking
        // up the summoned thing.
        if (skill.SkillCustomSummonParameters != null && !string.IsNullOrEmpty(skill.SkillCustomSummonParameters.summonId))
        {
            Skill summonSkill = null;
            TranspositionEntity actor = null;
            if (_gameDataDb.ExistsActor(skill.SkillCustomSummonParameters.summonId))
            {
                actor = _gameDataDb.GetActorInstance(skill.SkillCustomSummonParameters.summonId);
                summonSkill = ((TranspositionActor)actor).GetSkills().Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
            }
            else
            {
                actor = _gameDataDb.GetEntityInstance(skill.SkillCustomSummonParameters.summonId);
                summonSkill = _gameDataDb.GetSkillInstance(actor.OnDeathSkillId);
            }
            // Immobile summons preview as a Totem and others as an Automaton, decided before the
            // summon skill is checked.
            specialType = (actor.Tags & EntityTags.immobile) != 0 ? FormPreviewManager.SpecialFormType.Totem : FormPreviewManager.SpecialFormType.Automaton;
           
            // With no usable summon skill an error is logged and DisplayAoe is not called for this
            // skill.
            if (summonSkill == null)
            {
                WLog.LogError($"Couldn't find proper totem skill to form preview for skill {skill.Name}; id {skill.Id}", WLog.LogLevel.fundamental);
                return;
            }
            
            previewAoe = summonSkill.AreaOfEffect;
            range = summonSkill.RequiredCenterTargetType == SkillTargetType.SELF ? 0 : summonSkill.Range;
            followOrientation = summonSkill.DoesAoeFollowOrientation;
            // The summon skill's casting delay is passed in the rotation argument of DisplayAoe.
            aoeRotation = summonSkill.CastingDelay;
            retargetOnCast = summonSkill.DoesRetargetOnCast;

        }

        _formPreviewManager.DisplayAoe(previewAoe, range, followOrientation, specialType, aoeRotation, retargetOnCast);
    }

    /// <summary>
    /// Uses the same half-screen threshold as the scroll height cap, so it is true exactly when the
    /// scroll area is clamped.
    /// </summary>
    public bool IsScrollable()
    {
        return _tooltipScrollContentRt.sizeDelta.y > Screen.height * 0.5f;
    }

    /// <summary>
    /// Moves the scroll content by subtracting the amount from its y position; the x position is
    /// kept.
    /// </summary>
    public void Scroll(float scrollAmount)
    {
        _tooltipScrollContentRt.anchoredPosition =
            new Vector2(_tooltipScrollContentRt.anchoredPosition.x, _tooltipScrollContentRt.anchoredPosition.y - scrollAmount);
    }
}

/*
 * Fills a skill tooltip panel from a Skill: name, costs, range, summon range, input hints, an
 * area-of-effect preview, affixes and one row per effect, then sizes the scroll area to fit. The
 * constructor looks up every child UI element once by its hierarchy path and wraps each child of
 * the effects container in a SkillTooltipEffectObject, so the number of effect rows is set by the
 * prefab. Displaying first makes the panel transparent, then runs a coroutine that fills the
 * fields, waits a frame when effects exist so layout can measure the content, caps the scroll
 * height, rebuilds layout, resets the scroll and makes the panel visible again. The hasInteraction
 * flag and SetIsForge decide which input hints are listed, and hiding clears the associated
 * draggable.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Localization;
using Mitevel.Localization.Loaders;
using Mitevel.Patterns;
using Mitevel.Transposition;
using static Mitevel.Transposition.DamageTable;

/// <summary>
/// Skill tooltip.
/// </summary>
public class SkillItemTooltipWidget : TooltipWidget<Skill>
{
    private const float BASE_PANEL_HEIGHT = 252;
    private const float EFFECT_HEIGHT = 60;
    private const float FORM_SUMMON_EFFECT_HEIGHT = 65;
    private const float AFFIX_BASE_HEIGHT = 10;
    private DescriptionParser _descriptionParser;
    private GameDataDatabase _gameDataDb;

    /// <summary>
    /// Read once from sizeDelta.x in the constructor, so it does not follow later resizes of the
    /// panel.
    /// </summary>
    public float Width { get; private set; }

    // MANAGE SUB-WIDGETS

    CanvasGroup _cg;
    TextMeshProUGUI _tooltipName;
    Image _skillIconImg;
    TextMeshProUGUI _tooltipAwarenessCost;
    Image _tooltipAwarenessIconFeedback;
    Image _tooltipAwarenessIcon;
    Image _tooltipAwarenessHeaderBg;
    TextMeshProUGUI _tooltipInstantCost;
    TextMeshProUGUI _tooltipCooldown;
    TextMeshProUGUI _tooltipHpCost;
    TextMeshProUGUI _tooltipInstabilityCost;
    TextMeshProUGUI _tooltipAwarenessCostInner;
    TextMeshProUGUI _tooltipSkillAffixes;
    LayoutElement _tooltipScrollLayoutElement;
    RectTransform _tooltipScrollContentRt;
    TextMeshProUGUI _tooltipRange;
    TextMeshProUGUI _tooltipSummonRange;
    TextMeshProUGUI _tooltipDisciplineCost;
    /// <summary>
    /// Fraction of Screen.height that the scroll view may take up; with the default 0.5 on a 1080
    /// pixel screen the cap is 540.
    /// </summary>
    public float MaxHeightRatio { get; set; } = 0.5f;
    SkillTooltipEffectObject _formSummonEffectTooltip;
    List<SkillTooltipEffectObject> _tooltipEffects;
    FormPreviewManager _formPreviewManager;
    public SkillItemDraggable AssociatedSkillDraggable { get; set; }

    private SkillSubMenu _skillMenu;
    private TooltipInputPopup _tooltipInputPopup;
    private GameObject _postTooltipInputSpace;
    private bool _hasInteraction;
    private bool _isForge;

    /// <summary>
    /// Each Find chain assumes the prefab's child names exist: Find returns null for a missing
    /// name, and the next call on that null throws, so renaming a child in the prefab breaks
    /// construction.
    /// </summary>
    public SkillItemTooltipWidget(RectTransform rectTransform , DescriptionParser descriptionParser, GameDataDatabase gameDataDb, SkillSubMenu skillMenu = null, bool hasInteraction = false, Vector2 hBounds = default, Vector2 vBounds = default)
        : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        _gameDataDb = gameDataDb;
        _skillMenu = skillMenu;
        Width = _rectTransform.sizeDelta.x;

        // INITIALIZE WIDGET WORLD OBJECTS
        _cg = rectTransform.GetComponent<CanvasGroup>();
        _tooltipName = _rectTransform.Find("Header bg").Find("Name").GetComponent<TextMeshProUGUI>();
        _skillIconImg = _rectTransform.Find("Header icon background").Find("Header icon").GetComponent<Image>();
        _tooltipAwarenessCost = _rectTransform.Find("Header bg").Find("Awareness cost").GetComponent<TextMeshProUGUI>();
        _tooltipAwarenessHeaderBg = _rectTransform.Find("Header bg").Find("Awareness Bg").GetComponent<Image>();
        _tooltipAwarenessIcon = _rectTransform.Find("Header bg").Find("Awareness icon").GetComponent<Image>();
        // The awareness feedback image is taken as the first child of "Bg", so reordering that
        // child changes which image is toggled.
        _tooltipAwarenessIconFeedback = _rectTransform.Find("Bg").GetChild(0).GetComponent<Image>();
        RectTransform costsBox = (RectTransform)_rectTransform.Find("Content");
        _tooltipInstantCost = costsBox.Find("Costs").Find("AP").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipCooldown = costsBox.Find("Costs").Find("CD").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipHpCost = costsBox.Find("Costs").Find("Hp").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipInstabilityCost = costsBox.Find("Costs").Find("Instability").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipAwarenessCostInner = costsBox.Find("Costs").Find("Awareness").GetComponentInChildren<TextMeshProUGUI>();
        _tooltipRange = costsBox.Find("Range").Find("Value").GetComponent<TextMeshProUGUI>();
        _tooltipSummonRange = costsBox.Find("Summon casting range").Find("Value").GetComponent<TextMeshProUGUI>();

        _formPreviewManager = _rectTransform.GetComponentInChildren<FormPreviewManager>();

        RectTransform scrollView = (RectTransform)costsBox.Find("Scroll View");
        _tooltipScrollLayoutElement = scrollView.GetComponent<LayoutElement>();
        _tooltipScrollContentRt = (RectTransform)scrollView.Find("Viewport").Find("Content");
        _tooltipSkillAffixes = _tooltipScrollContentRt.Find("Skill Affix text").GetComponent<TextMeshProUGUI>();
        _formSummonEffectTooltip = new SkillTooltipEffectObject(_tooltipScrollContentRt.Find("Form Effect").GetComponent<RectTransform>());
        _tooltipEffects = new List<SkillTooltipEffectObject>();
        RectTransform effectsBox = _tooltipScrollContentRt.Find("Effects").GetComponent<RectTransform>();
        // One row is created per child of "Effects"; a skill with more effects than this has its
        // extra effects left undisplayed.
        for (int i = 0; i < effectsBox.childCount; i++)
        {
            _tooltipEffects.Add(new SkillTooltipEffectObject(effectsBox.GetChild(i).GetComponent<RectTransform>()));
        }

        _tooltipDisciplineCost = rectTransform.Find("Discipline").Find("Discipline value").GetComponent<TextMeshProUGUI>();
        // The discipline box is switched on here and is never hidden by this class.
        _tooltipDisciplineCost.transform.parent.gameObject.SetActive(true);

        // Passing true includes inactive children, so the popup is found even when disabled; it
        // may still be null, and later code checks for that.
        _tooltipInputPopup = rectTransform.GetComponentInChildren<TooltipInputPopup>(true);
        _postTooltipInputSpace = rectTransform.Find("Space").gameObject;

        _hasInteraction = hasInteraction;

        // Starts hidden until the first display request.
        ToggleTooltip(false);
    }

    // MANAGE OBJECTS

    protected override void DisplayTooltipInternal(Skill item)
    {
        // Transparency hides the half-filled and not yet sized panel during the frame the routine
        // may wait.
        _cg.alpha = 0;
        // The routine runs through CoroutineManager and can span a frame, so the panel fills in
        // only after this call returns.
        CoroutineManager.Instance.CallCoroutine(DisplayTooltipInternalRoutine(item));
    }

    private IEnumerator DisplayTooltipInternalRoutine(Skill item)
    {
        _tooltipName.text = item.Name;
        _tooltipDisciplineCost.text = item.DisciplineCost.ToString("N0");
        _skillIconImg.sprite = item.Icon;
        _tooltipRange.text = DescriptionParser.ParseSkillRange(item).ToString();

        // For a summon the range row shows the summoned thing's skill: for an actor, the first
        // skill whose AI goal is not STOCKPILE; for any other entity, the skill it casts on death.
        if (item.SkillCustomSummonParameters != null)
        {
            Skill summonSkill = null;
            TranspositionEntity summonEntity = null;
            if (_gameDataDb.ExistsActor(item.SkillCustomSummonParameters.summonId))
            {
                // It's an actor
                summonEntity = _gameDataDb.GetActorInstance(item.SkillCustomSummonParameters.summonId);
                summonSkill = ((TranspositionActor)summonEntity).GetSkills().Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
            }
            else
            {
                // It's probably a totem-type entity
                summonEntity = _gameDataDb.GetEntityInstance(item.SkillCustomSummonParameters.summonId);
                summonSkill = _gameDataDb.GetSkillInstance(summonEntity.OnDeathSkillId);
            }
            _tooltipSummonRange.text = DescriptionParser.ParseSkillRange(summonSkill).ToString();
            _tooltipSummonRange.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipSummonRange.transform.parent.gameObject.SetActive(false);
        }
        // Inputs are cleared before being added so repeated displays do not pile up hints.
        if (_hasInteraction && _tooltipInputPopup != null)
        {
            _tooltipInputPopup.RemoveAllInputs();
            // Forge mode lists only the click-to-reforge input; otherwise Equip is listed, plus
            // edit, reforge and dismantle once the "Unequipping" progression step is completed,
            // which needs _skillMenu to be set.
            if (_isForge)
            {
                _tooltipInputPopup.AddInput(TooltipInputPopup.Input.ClickReforgeSkill);
            }
            else
            {
                _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Equip);
                if (_skillMenu.GameState.progressionState.progressionUnlocks.HasCompleted("Unequipping"))
                {
                    _tooltipInputPopup.AddInput(TooltipInputPopup.Input.EditSkill);
                    _tooltipInputPopup.AddInput(TooltipInputPopup.Input.ReforgeSkill);
                    _tooltipInputPopup.AddInput(TooltipInputPopup.Input.DismantleSkill);
                }
            }
            // Glossary comes last in both modes.
            _tooltipInputPopup.AddInput(TooltipInputPopup.Input.Glossary);
            _postTooltipInputSpace.SetActive(true);
        }
        else
        {
            // Without interaction the popup is still cleared so hints from an earlier display do
            // not remain.
            if (_tooltipInputPopup != null)
            {
                _tooltipInputPopup.RemoveAllInputs();
            }
            _postTooltipInputSpace.SetActive(false);
        }

        // The whole awareness header group (cost text, feedback image, background, icon) appears
        // only for a positive cost.
        if (item.AwarenessCost > 0)
        {
            _tooltipAwarenessCost.transform.gameObject.SetActive(true);
            _tooltipAwarenessCost.text = "" + item.AwarenessCost;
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

        // Each cost row's parent object is hidden when the cost is zero or less; cooldown is
        // always shown.
        if (item.InstantCost > 0)
        {
            _tooltipInstantCost.text = "" + item.InstantCost;
            _tooltipInstantCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipInstantCost.transform.parent.gameObject.SetActive(false);
        }

        _tooltipCooldown.text = "" + item.Cooldown;
        if (item.MaxHpCost > 0)
        {
            // Shown as a percentage, e.g. a MaxHpCost of 10 reads "10%".
            _tooltipHpCost.text = "" + item.MaxHpCost + "%";
            _tooltipHpCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipHpCost.transform.parent.gameObject.SetActive(false);
        }
        if (item.InstabilityCost > 0)
        {
            _tooltipInstabilityCost.text = "" + item.InstabilityCost;
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(false);
        }

        // The awareness cost also appears in the inner costs row, under the same positive-cost
        // rule as the header.
        if (item.AwarenessCost > 0)
        {
            _tooltipAwarenessCostInner.text = "" + item.AwarenessCost;
            _tooltipAwarenessCostInner.transform.parent.gameObject.SetActive(true);
        }
        else
        {
            _tooltipAwarenessCostInner.transform.parent.gameObject.SetActive(false);
        }

        DisplayFormPreview(item);

        _tooltipSkillAffixes.text = _descriptionParser.ParseSkillAffixes(item);
        // The affix line is hidden when the parser returns null or an empty string.
        _tooltipSkillAffixes.gameObject.SetActive(!string.IsNullOrEmpty(_tooltipSkillAffixes.text));

        if (item.Effects != null)
        {
            List<Effect> loopedSkillEffects = item.Effects;
            int effectsCount;
            // For a summon, the skill's first effect is described in the dedicated form summon row
            // with the skill passed as context, and the rows below then describe the effects built
            // from the summon's effect override, not the skill's own list.
            if (item.SkillCustomSummonParameters != null)
            {
                Effect posSummoningEffect = item.Effects[0];
                // SetEffectText clears the affix text, so an affix appears only when the effect
                // has application attributes.
                _formSummonEffectTooltip.SetEffectText(_descriptionParser.ParseEffect(posSummoningEffect, default(EffectTargetType), false, 0, true, item));
                if (posSummoningEffect.EffectApplicationAttributes.HasAttributes)
                {
                    string posSummonEffectAffix = _descriptionParser.ParseEffectAffixes(posSummoningEffect);
                    _formSummonEffectTooltip.SetAffixText(posSummonEffectAffix);
                }

                loopedSkillEffects = Skill.EffectsFromEffectData(item.SkillCustomSummonParameters.summonSkillEffectOverride, _gameDataDb);
            }
            else
            {
                _formSummonEffectTooltip.Hide();
            }

            effectsCount = _tooltipEffects.Count;
            // Rows past the end of the effect list are hidden; e.g. 4 rows and 2 effects fill rows
            // 0 and 1 and hide rows 2 and 3.
            for (int i = 0; i < effectsCount; i++)
            {
                SkillTooltipEffectObject effectTooltip = _tooltipEffects[i];
                if (i >= loopedSkillEffects.Count)
                {
                    effectTooltip.Hide();
                    continue;
                }
                Effect skillEffect = loopedSkillEffects[i];
                effectTooltip.SetEffectText(_descriptionParser.ParseEffect(skillEffect, default(EffectTargetType), false, 0, true, null));
                if (skillEffect.EffectApplicationAttributes.HasAttributes)
                {
                    string skillEffectAffix = _descriptionParser.ParseEffectAffixes(skillEffect);
                    effectTooltip.SetAffixText(skillEffectAffix);
                }
            }

            // Waiting until the end of the frame lets the layout system measure the new text
            // before the content height is read; this wait happens only when the skill has
            // effects.
            yield return new WaitForEndOfFrame();
        }

        // The scroll view is given the content height capped at the screen fraction; e.g. with
        // ratio 0.5 on a 1080 pixel screen, 700 becomes 540 while 300 stays 300.
        _tooltipScrollLayoutElement.preferredHeight = (_tooltipScrollContentRt.sizeDelta.y > Screen.height * MaxHeightRatio) ? Screen.height * MaxHeightRatio : _tooltipScrollContentRt.sizeDelta.y;
        // Forcing the rebuild applies the new preferred height in this frame, before the panel
        // becomes visible.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        // Resets the scroll to the top so a new tooltip does not open at the previous scroll
        // offset.
        _tooltipScrollContentRt.anchoredPosition = new Vector2(_tooltipScrollContentRt.anchoredPosition.x,0);
        _cg.alpha = 1;
    }

    private void DisplayFormPreview(Skill skill)
    {
        FormPreviewManager.SpecialFormType specialType;
        AreaOfEffect skillAoe = skill.AreaOfEffect;
        // Self-targeted skills preview at range 0 whatever their Range value.
        int range = (skill.RequiredCenterTargetType == SkillTargetType.SELF) ? 0 : skill.Range;
        int castingDelay = 0;
        bool doesAoeFollowOrientation = skill.DoesAoeFollowOrientation;
        bool doesRetargetOnCast = false;

        // Summon skills preview the summoned thing's own skill, chosen the same way as for the
        // range row.
        if (skill.SkillCustomSummonParameters != null && !string.IsNullOrEmpty(skill.SkillCustomSummonParameters.summonId))
        {
            Skill summonSkill = null;
            TranspositionEntity summonEntity = null;
            if (_gameDataDb.ExistsActor(skill.SkillCustomSummonParameters.summonId))
            {
                // It's an actor
                summonEntity = _gameDataDb.GetActorInstance(skill.SkillCustomSummonParameters.summonId);
                summonSkill = ((TranspositionActor)summonEntity).GetSkills().Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
            }
            else
            {
                // It's probably a totem-type entity
                summonEntity = _gameDataDb.GetEntityInstance(skill.SkillCustomSummonParameters.summonId);
                summonSkill = _gameDataDb.GetSkillInstance(summonEntity.OnDeathSkillId);
            }

            // The form type is chosen before the null check: entities tagged immobile preview as
            // Totem, all others as Automaton.
            specialType = ((summonEntity.Tags & TranspositionEntity.EntityTags.immobile) != 0)
                ? FormPreviewManager.SpecialFormType.Totem : FormPreviewManager.SpecialFormType.Automaton;

            // With no usable summon skill the error is logged and DisplayAoe is not called, so the
            // preview still shows whatever it showed before.
            if (summonSkill == null)
            {
                WLog.LogError("Couldn't find proper totem skill to form preview for skill " + skill.Name + "; id " + skill.Id, WLog.LogLevel.fundamental);
                return;
            }

            // The preview takes the summon skill's area, range, orientation, casting delay and
            // retarget flag in place of the casting skill's.
            skillAoe = summonSkill.AreaOfEffect;
            range = (summonSkill.RequiredCenterTargetType == SkillTargetType.SELF) ? 0 : summonSkill.Range;
            doesAoeFollowOrientation = summonSkill.DoesAoeFollowOrientation;
            castingDelay = summonSkill.CastingDelay;
            doesRetargetOnCast = summonSkill.DoesRetargetOnCast;
        }
        else
        {
            // Non-summon skills preview as the Eiris form with their own area and range, no
            // casting delay and no retargeting.
            specialType = FormPreviewManager.SpecialFormType.Eiris;
        }
        _formPreviewManager.DisplayAoe(skillAoe, range, doesAoeFollowOrientation, specialType, castingDelay, doesRetargetOnCast);
    }

    public bool IsScrollable()
    {
        // True when the content is taller than half the screen height, a fixed half that does not
        // read MaxHeightRatio.
        return _tooltipScrollContentRt.sizeDelta.y > Screen.height * .5f;
    }

    public void Scroll(float scrollAmount)
    {
        // Subtracts the amount from the content's y position without clamping, so repeated calls
        // can move the content past either end.
        _tooltipScrollContentRt.anchoredPosition = new Vector2(_tooltipScrollContentRt.anchoredPosition.x, _tooltipScrollContentRt.anchoredPosition.y - scrollAmount);
    }

    public void SetIsForge(bool isForge)
    {
        // Read only when the next display fills the input hints, so it must be set before the
        // tooltip is shown.
        _isForge = isForge;
    }


    protected override void HideTooltipInternal()
    {
        base.HideTooltipInternal();
        // Cleared after the base hide so a later tooltip does not keep a reference to the previous
        // skill's draggable.
        AssociatedSkillDraggable = null;
    }
}

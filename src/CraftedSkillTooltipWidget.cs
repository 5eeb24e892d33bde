/*
 * Shows a crafted skill in a tooltip: its name, costs, cooldown, range and one text row per
 * effect, plus previews of the skill's VFX and of the discipline change while the tooltip is open.
 * The constructor wraps each supplied effect GameObject, plus one summon row, in a
 * CraftedSkillTooltipEffectObject. Each wrapper hooks pointer enter and exit on its affix marker
 * to open or close a nested affix tooltip. When the skill has custom summon parameters, its first
 * effect goes in the summon row and the other rows list the summon override effects, shifted down.
 * DisplayTooltipInternal stores the skill in _skill, which DisplayAffixTooltip later reads to find
 * the hovered row's effect.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

public class CraftedSkillTooltipWidget : TooltipWidget<Skill>
{
    /// <summary>
    /// Offset passed to every row; while the summon row is shown, rows sit 53 units below their
    /// base Y.
    /// </summary>
    private const float EFFECT_HEIGHT = 53;
    
    private DescriptionParser _descriptionParser;
    
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;
    private UIGraphicsScriptableObject _uiGraphicsSo;

    private EffectAffixTooltipWidget _effectAffixTooltipWidget;

    private DisciplinePool _discPool;
    
    private TMP_InputField _tooltipName;
    private TextMeshProUGUI _tooltipAwarenessCost;
    private TextMeshProUGUI _tooltipInstantCost;
    private TextMeshProUGUI _tooltipMaxHpCost;
    private TextMeshProUGUI _tooltipInstabilityCost;
    private TextMeshProUGUI _tooltipCooldown;
    private TextMeshProUGUI _tooltipAwarenessCost2;
    private TextMeshProUGUI _tooltipRange;
    private TextMeshProUGUI _tooltipDiscipline;
    private GameObject _awarenessOutlineGo;
    private TMP_FontAsset _baseEffectFont;
    private TMP_FontAsset _awarenessEffectFont;
    
    private FormPreviewManager _formPreviewManager;
    private SkillVFXPreviewManager _skillVfxPreviewManager;
    
    private CraftedSkillTooltipEffectObject _formSummonEffectObject;
    private List<CraftedSkillTooltipEffectObject> _effects;
    
    private Skill _skill;

    private UIUtility.AutoPositionParameters _affixAutoPositionParameters;

    /// <summary>
    /// Added to the previewed discipline change; for example, cost 10 with a discount of 3 previews
    /// a change of -7.
    /// </summary>
    private int _dismantledSkillsDiscount;

    
    /// <summary>
    /// Read from the rect's sizeDelta.x once, in the constructor.
    /// </summary>
    public float Width { get; private set; }


    #region PUBLIC METHODS

    public void SetDismantledSkillItemDiscount(int dismantledSkillsDiscount) => _dismantledSkillsDiscount = dismantledSkillsDiscount;

    #endregion
    

    /// <summary>
    /// Fills every field from the skill, starts the discipline and VFX previews, lays out the
    /// effect rows and then calls AutoPose.
    /// </summary>
    protected override void DisplayTooltipInternal(Skill item)
    {
        _skill = item;
        
        // set name
        _tooltipName.SetTextWithoutNotify(item.Name);

        // set discipline
        _tooltipDiscipline.text = item.DisciplineCost.ToString("N0");
        _gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");
        // Passes the cost and the signed change (-cost + discount) to the discipline pool preview.
        _discPool.RaycastDisciplineChange(item.DisciplineCost, -item.DisciplineCost + _dismantledSkillsDiscount, false);
        
        // set costs
        _tooltipAwarenessCost.text = item.AwarenessCost.ToString();
        // A positive awareness cost also shows the second awareness label and the outline;
        // otherwise both are hidden.
        if (item.AwarenessCost > 0)
        {
            _tooltipAwarenessCost2.text = item.AwarenessCost.ToString();
            _tooltipAwarenessCost2.transform.parent.gameObject.SetActive(true);

            _awarenessOutlineGo.SetActive(true);
        }
        else
        {
            _tooltipAwarenessCost2.transform.parent.gameObject.SetActive(false);
            _awarenessOutlineGo.SetActive(false);
        }

        // For instant, max HP and instability costs, the label's parent is hidden when the cost is
        // zero or below, and its text is left unchanged.
        if (item.InstantCost > 0)
        {
            _tooltipInstantCost.text = item.InstantCost.ToString();
            _tooltipInstantCost.transform.parent.gameObject.SetActive(true);
        }
        else
            _tooltipInstantCost.transform.parent.gameObject.SetActive(false);
        _tooltipCooldown.text = item.Cooldown.ToString();
        
        if (item.MaxHpCost > 0)
        {
            // Max HP cost shows as a percentage, so 15 shows as "15%".
            _tooltipMaxHpCost.text = item.MaxHpCost.ToString() + "%";
            _tooltipMaxHpCost.transform.parent.gameObject.SetActive(true);
        }
        else
            _tooltipMaxHpCost.transform.parent.gameObject.SetActive(false);
        
        if (item.InstabilityCost > 0)
        {
            _tooltipInstabilityCost.text = item.InstabilityCost.ToString();
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(true);
        }
        else
            _tooltipInstabilityCost.transform.parent.gameObject.SetActive(false);
        _tooltipCooldown.text = item.Cooldown.ToString();
        
        // set range
        _tooltipRange.text = DescriptionParser.ParseSkillRange(item).ToString();

        _skillVfxPreviewManager.DisplayVfx(item, item.SkillCustomSummonParameters);
        
        // set effects
        List<Effect> effects = item.Effects;
        // With summon parameters, Effects[0] is parsed with the skill passed in for the summon
        // row, and the list used for the regular rows becomes the summon override effects.
        bool hasSummon = item.SkillCustomSummonParameters != null;
        if (hasSummon)
        {
            Effect summonEffect = item.Effects[0];
            _formSummonEffectObject.effectText.text =
                _descriptionParser.ParseEffect(summonEffect, EffectTargetType.ALLY, false, 0, true, item);
            _formSummonEffectObject.effectText.font = item.AwarenessCost > 0 ? _awarenessEffectFont : _baseEffectFont;
            _formSummonEffectObject.go.SetActive(true);

            if (summonEffect.EffectApplicationAttributes.HasAttributes)
                _formSummonEffectObject.affixRt.gameObject.SetActive(true);
            else
                _formSummonEffectObject.affixRt.gameObject.SetActive(false);

            effects = Skill.EffectsFromEffectData(item.SkillCustomSummonParameters.summonSkillEffectOverride, _gameDataDb);
        }
        else
            _formSummonEffectObject.go.SetActive(false);
        
        // Rows beyond the effect count are hidden; for example, 4 rows and 2 effects hide rows 2
        // and 3. Effects beyond the row count are not shown.
        for (int i = 0; i < _effects.Count; i++)
        {
            CraftedSkillTooltipEffectObject effectObject = _effects[i];
            if (i >= effects.Count)
            {
                effectObject.go.SetActive(false);
                continue;
            }
            
            // Rows are reset to their base Y when there is no summon, so a previous summon layout
            // does not persist.
            effectObject.SetOffsetYPos(hasSummon);
            effectObject.effectText.text =
                _descriptionParser.ParseEffect(effects[i], EffectTargetType.ALLY, false, 0, false, null);
            // Awareness-cost skills use the awareness font for every effect row.
            effectObject.effectText.font = item.AwarenessCost > 0 ? _awarenessEffectFont : _baseEffectFont;
            effectObject.go.SetActive(true);

            // The affix marker is shown only when the effect has application attributes.
            if (effects[i].EffectApplicationAttributes.HasAttributes)
                effectObject.affixRt.gameObject.SetActive(true);
            else
                effectObject.affixRt.gameObject.SetActive(false);
        }
        
        AutoPose();
    }

    /// <summary>
    /// Stops the VFX preview and cancels the discipline change preview started in
    /// DisplayTooltipInternal.
    /// </summary>
    protected override void HideTooltipInternal()
    {
        _skillVfxPreviewManager.Hide();
        _gameState.characterState.characterData.ActualEntity.GetAttribute("Discipline");
        _discPool.CancelDisciplineChangeRaycast();
    }

    /// <summary>
    /// Called on pointer enter with the row's index, where -1 means the summon row. For -1, the
    /// skill's own Effects[0] is shown. For other indices, the override list is used when there is
    /// a summon, and the skill's effects otherwise.
    /// </summary>
    private void DisplayAffixTooltip(int index)
    {
        // Nothing has been displayed yet, so there is no effect to resolve.
        if (_skill == null) return;

        List<Effect> effects = _skill.Effects;
        bool hasSummon = _skill.SkillCustomSummonParameters != null;
        if (hasSummon && index >= 0)
            effects = Skill.EffectsFromEffectData(_skill.SkillCustomSummonParameters.summonSkillEffectOverride, _gameDataDb);
        
        CraftedSkillTooltipEffectObject obj = index >= 0? _effects[index] : _formSummonEffectObject;
        
        _affixAutoPositionParameters.Origin = obj.affixRt;
        // Places the affix tooltip half the marker's width plus 10 to the right; for a 20-wide
        // marker, the offset is 20.
        _affixAutoPositionParameters.OriginOffset = new Vector2(obj.affixRt.sizeDelta.x / 2 + 10, 0);
        
        _effectAffixTooltipWidget.DisplayTooltip(effects[index >= 0 ? index : 0], _affixAutoPositionParameters);
    }

    private void HideAffixTooltip()
    {
        _effectAffixTooltipWidget.ToggleTooltip(false);
    }

    public CraftedSkillTooltipWidget(
        RectTransform rectTransform,
        DescriptionParser descriptionParser,
        GameState gameState,
        GameDataDatabase gameDataDb,
        UIGraphicsScriptableObject uiGraphicsSo,
        TMP_InputField tooltipName,
        TextMeshProUGUI tooltipAwarenessCost,
        TextMeshProUGUI tooltipAwarenessCost2,
        TextMeshProUGUI tooltipInstantCost,
        TextMeshProUGUI tooltipCooldown,
        TextMeshProUGUI tooltipMaxHpCost,
        TextMeshProUGUI tooltipInstabilityCost,
        GameObject awarenessOutlineGo,
        TextMeshProUGUI tooltipRange,
        TextMeshProUGUI tooltipDiscipline,
        GameObject formSummonEffectObject,
        GameObject[] effectObjects,
        RectTransform affixTooltipRt,
        TMP_FontAsset baseEffectFont,
        TMP_FontAsset awarenessEffectFont,
        Vector2 hBounds,
        Vector2 vBounds,
        DisciplinePool discPool)
        : base(rectTransform, hBounds, vBounds)
    {
        _descriptionParser = descriptionParser;
        _gameState = gameState;
        _gameDataDb = gameDataDb;
        _uiGraphicsSo = uiGraphicsSo;
        
        _effectAffixTooltipWidget = new EffectAffixTooltipWidget(
                affixTooltipRt,
                descriptionParser,
                Vector2.zero,
                Vector2.zero);
        _effectAffixTooltipWidget.TurnAutoVerticalScalingOn(20, 25);
        _autopositionParameters = null;
        _affixAutoPositionParameters = new UIUtility.AutoPositionParameters();
        // The affix tooltip is aligned to the right of the marker and centered vertically.
        _affixAutoPositionParameters.AxisGroup.SetAxis(
                UIUtility.AlignementAxis.Horizontal.RIGHT,
                UIUtility.AlignementAxis.Vertical.CENTER);

        Width = _rectTransform.sizeDelta.x;
        _tooltipName = tooltipName;
        _tooltipAwarenessCost = tooltipAwarenessCost;
        _tooltipAwarenessCost2 = tooltipAwarenessCost2;
        _tooltipInstantCost = tooltipInstantCost;
        _tooltipMaxHpCost = tooltipMaxHpCost;
        _tooltipInstabilityCost = tooltipInstabilityCost;
        _tooltipCooldown = tooltipCooldown;
        _tooltipRange = tooltipRange;
        _tooltipDiscipline = tooltipDiscipline;
        _baseEffectFont = baseEffectFont;
        _awarenessEffectFont = awarenessEffectFont;
        _awarenessOutlineGo = awarenessOutlineGo;

        _discPool = discPool;
        
        _formPreviewManager = rectTransform.GetComponentInChildren<FormPreviewManager>();
        // Both preview managers are found among the tooltip's children, so the prefab must contain
        // a SkillVFXPreviewManager for the display and hide calls to work.
        _skillVfxPreviewManager = rectTransform.GetComponentInChildren<SkillVFXPreviewManager>();

        // The index -1 tells DisplayAffixTooltip that this is the summon row.
        _formSummonEffectObject = new CraftedSkillTooltipEffectObject(
                formSummonEffectObject,
                formSummonEffectObject.transform.Find("Text").GetComponent<TextMeshProUGUI>(),
                formSummonEffectObject.transform.Find("Affix feedback").gameObject.GetComponent<RectTransform>(),
                -1,
                DisplayAffixTooltip,
                HideAffixTooltip,
                EFFECT_HEIGHT);
        
        _effects = new List<CraftedSkillTooltipEffectObject>();
        int counter = 0;
        // Row indices follow the order of effectObjects, and each row's index is fixed at
        // construction.
        foreach (GameObject effectObject in effectObjects)
        {
            CraftedSkillTooltipEffectObject effect = new CraftedSkillTooltipEffectObject(
                effectObject,
                effectObject.transform.Find("Text").GetComponent<TextMeshProUGUI>(),
                effectObject.transform.Find("Affix feedback").gameObject.GetComponent<RectTransform>(),
                counter,
                DisplayAffixTooltip,
                HideAffixTooltip,
                EFFECT_HEIGHT);
            
            _effects.Add(effect);
            counter++;
        }

        // The tooltip starts hidden until DisplayTooltip is called.
        ToggleTooltip(false);
    }
}

/// <summary>
/// Wraps one effect row: its GameObject, text and affix marker, its base Y position, and the
/// pointer hooks on the marker.
/// </summary>
public class CraftedSkillTooltipEffectObject
{
    public GameObject go;
    public TextMeshProUGUI effectText;
    public RectTransform affixRt;
    
    private RectTransform _rt;
    private float _baseYPos;
    private float _yPosOffset;

    /// <summary>
    /// Moves the row to its base Y, or to base Y minus the offset; because it always starts from
    /// base Y, repeated calls do not add up.
    /// </summary>
    public void SetOffsetYPos(bool state)
    {
        if (state)
            _rt.anchoredPosition = new Vector2(_rt.anchoredPosition.x, _baseYPos - _yPosOffset);
        else
            _rt.anchoredPosition = new Vector2(_rt.anchoredPosition.x, _baseYPos);
    }
    
    public CraftedSkillTooltipEffectObject(
        GameObject go,
        TextMeshProUGUI effectText,
        RectTransform affixRt,
        int index,
        Action<int> pointerEnterCallback,
        Action pointerExitCallback,
        float yPosOffset)
    {
        this.go = go;
        this.effectText = effectText;
        this.affixRt = affixRt;

        _rt = go.GetComponent<RectTransform>();
        // The base Y is captured at construction, so it reflects the layout at that moment.
        _baseYPos = _rt.anchoredPosition.y;
        _yPosOffset = yPosOffset;
        
        // The affix marker must carry an EventTrigger, since its triggers list is used directly.
        EventTrigger trigger = affixRt.GetComponent<EventTrigger>();
        
        EventTrigger.Entry mouseEnterEventEntry = new EventTrigger.Entry()
        {
            eventID = EventTriggerType.PointerEnter
        };
        
        // The index is captured in the closure, so each row reports its own index on hover.
        mouseEnterEventEntry.callback.AddListener((eventData) => { pointerEnterCallback(index); });
        trigger.triggers.Add(mouseEnterEventEntry);

        EventTrigger.Entry mouseExitEventEntry = new EventTrigger.Entry()
        {
            eventID = EventTriggerType.PointerExit
        };
        
        mouseExitEventEntry.callback.AddListener((eventData) => { pointerExitCallback(); });
        trigger.triggers.Add(mouseExitEventEntry);
    }
}

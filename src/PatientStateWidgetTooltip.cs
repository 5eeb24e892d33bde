/*
 * Tooltip panel describing the patient: its name, a tier, quality and enhance line, affix
 * descriptions, item reward slots, currency and XP. The widget's Initialize calls
 * InitializeValues, which also resets the panel to its hidden position and to transparent when
 * fading is enabled. Toggle slides the panel between two x positions, optionally fading, on
 * unscaled time. Pointer handlers track whether the pointer is over the panel, and
 * ToggleOffIfNotRaycasting closes it only when it is not, so the portrait's delayed exit and the
 * panel's own exit follow one rule.
 */
using System.Collections.Generic;
using Mitevel.Patterns;
using Mitevel.Utility;
using Collections.Localization;
using DG.Tweening;
using JetBrains.Annotations;
using TMPro;
using MapRewards;
using UI;
using static UIUtility;
using UnityEngine;
using CollectionsUtility = Mitevel.Collections.CollectionsUtility;

public class PatientStateWidgetTooltip : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField]
    private ProceduralGenerationScriptableObject _procGenSo;
    [SerializeField]
    private CanvasGroup _cg;
    [SerializeField]
    private RectTransform _rt;

    [SerializeField]
    private TextMeshProUGUI _patientNameTm;
    [SerializeField]
    private TextMeshProUGUI _patientQualityTm;
    [SerializeField]
    private TextMeshProUGUI _affixesTm;
    [SerializeField]
    private TextMeshProUGUI _noAffixesTm;
    [SerializeField]
    private GraphicGroup _qualityColoredGraphics;
    [SerializeField]
    private GenericItemDraggable[] _patientItemRewards;
    [SerializeField]
    private TranspositionInventoryUI _inventoryUi;
    [SerializeField]
    private TextMeshProUGUI _currencyTm;
    [SerializeField]
    private TextMeshProUGUI _xpTm;

    [Header("Animation")]
    [SerializeField]
    private float _baseXPos;
    [SerializeField]
    private float _deployedXPos;
    [SerializeField]
    private float _animDuration;
    [SerializeField]
    private bool _doesAnimFade;

    private Tween _posAnimTween;
    private Tween _fadeAnimTween;

    /// <summary>
    /// True while the pointer is over the panel; set by this component's pointer enter and exit
    /// handlers.
    /// </summary>
    public bool IsAreaRaycasted { get; private set; }
    
    public void InitializeValues(Patient patient, GameDataDatabase gameDataDb, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, AudioManager audioManager, GameState gameState)
    {
        gameObject.SetActive(true);
        // Starts in the hidden state, transparent only when fading is used, so the first Toggle
        // animates from here.
        _cg.alpha = _doesAnimFade ? 0 : 1;
        _rt.anchoredPosition = new Vector2(_baseXPos, _rt.anchoredPosition.y);
        // Rewards are set before the null check. For a null patient, InitializeRewards returns at
        // once and the reward slots keep their previous contents.
        InitializeRewards(patient, uiGraphicsSo, iconsSo, audioManager, gameState);
        if (patient == null)
        {
            // For a null patient the name is the literal "Anonymous", both affix labels are
            // hidden, and the quality text and colour are left as they were.
            _patientNameTm.text = "Anonymous";
            _affixesTm.gameObject.SetActive(false);
            _noAffixesTm.gameObject.SetActive(false);
            return;
        }

        _patientNameTm.text = patient.IsUnique ? LocUtility.Instance.GetLocStringText(patient) : patient.Name;
        string tierText = DescriptionParser.GetTierVarLabel(_procGenSo.GetTier(patient.MapData.averageDifficultyScore));
        // The tier template has {tier} replaced, then " - " and the quality label are appended,
        // and a third " - " part is added only when the enhance level is above zero.
        string tierAndQualityText = LocUtility.Instance.GetLocStringText("tier").Replace("{tier}", tierText) + " - ";
        tierAndQualityText += LocUtility.Instance.GetLocStringText(patient.IsUnique ? "quality_unique" : DescriptionParser.GetQualityLocKey(patient.Quality));
        if (patient.MapData.neuralActivityEnhanceLevel > 0)
        {
            tierAndQualityText += " - " + LocUtility.Instance.GetLocStringText("label_enhanceLevelX").Replace("{value}", patient.MapData.neuralActivityEnhanceLevel.ToString());
        }
        _patientQualityTm.text = tierAndQualityText;
        // Unique patients use the charged colour, qualities above NORMAL use their quality colour,
        // and everything else uses light blue.
        var color = patient.IsUnique ? uiGraphicsSo.chargedInstant : patient.Quality > Quality.NORMAL ? uiGraphicsSo.GetQualityColor(patient.Quality) : uiGraphicsSo.lightBlue;
        _qualityColoredGraphics.SetColor(color);
        List<PatientAffixData> affixes = patient.GetAffixData(gameDataDb);
        // A null or empty affix list shows the "no affixes" label instead.
        if (CollectionsUtility.NullOrEmpty(affixes))
        {
            _affixesTm.gameObject.SetActive(false);
            _noAffixesTm.gameObject.SetActive(true);
            return;
        }

        _affixesTm.gameObject.SetActive(true);
        _noAffixesTm.gameObject.SetActive(false);
        string affixesText = "";
        // Each affix becomes a bold "Name:" line. Its description is picked in order: the
        // transposition-specific text if non-empty; for allRoomsHaveAffix, the room affix
        // description looked up by the "affixId" value at tier T0; otherwise the patient
        // description if non-empty; otherwise nothing.
        foreach (PatientAffixData patientAffixData in affixes)
        {
            affixesText += "<b>" + LocUtility.Instance.GetLocStringText("patientAffixName_" + patientAffixData.Id) + ":</b>";
            if (!string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText("patientAffixTranspoDesc_" + patientAffixData.Id)))
            {
                affixesText += " " + LocUtility.Instance.GetLocStringText("patientAffixTranspoDesc_" + patientAffixData.Id);
            }
            else
            {
                if (patientAffixData.affixType == PatientAffixData.PatientAffixType.allRoomsHaveAffix)
                {
                    RoomAffixData roomAffixData = gameDataDb.GetRoomAffixInstance((string)patientAffixData.GetAffixValue("affixId", Tier.T0).value);
                    affixesText += " " + roomAffixData.description;
                }
                else if (!string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText("patientAffixPatientDesc_" + patientAffixData.Id)))
                {
                    affixesText += " " + LocUtility.Instance.GetLocStringText("patientAffixPatientDesc_" + patientAffixData.Id);
                }
            }

            affixesText += "\n";
        }

        _affixesTm.text = affixesText;
    }

    private void InitializeRewards(Patient patient, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo, AudioManager audioManager, GameState gameState)
    {
        if (patient == null)
        {
            return;
        }
        // Every slot is initialized, and slot i shows reward item i if it exists or is cleared
        // otherwise; e.g. 2 items and 4 slots clear slots 2 and 3.
        for (int i = 0; i < _patientItemRewards.Length; i++)
        {
            _patientItemRewards[i].InitializeObject(_patientItemRewards[i].gameObject, _inventoryUi.synapseTooltip, null,
                _inventoryUi.currencyItemTooltip, _inventoryUi.simpleItemTooltip, _inventoryUi.gearTooltip,
                _inventoryUi.equippedGearTooltip, iconsSo, uiGraphicsSo, audioManager, gameState, null);
            if (patient.MapData?.mapReward?.items != null && patient.MapData.mapReward.items.Count > i)
            {
                _patientItemRewards[i].AssignNewObject(patient.MapData.mapReward.items[i]);
            }
            else
            {
                _patientItemRewards[i].ClearItem();
            }
        }
        // Currency and XP texts change only when a map reward exists. N0 gives no decimals and
        // adds group separators, e.g. 12000 as "12,000" in an English culture.
        if (patient.MapData?.mapReward == null) return;
        _currencyTm.text = patient.MapData.mapReward.currency.ToString("N0");
        _xpTm.text = patient.MapData.mapReward.experience.ToString("N0");
    }

    /// <summary>
    /// Killing the running tweens lets a quick enter then exit reverse from the current position.
    /// Independent update keeps the panel animating when the time scale is zero. Without fading,
    /// alpha is simply forced to 1.
    /// </summary>
    public void Toggle(bool isOn)
    {
        _posAnimTween.TryKillTween();
        _fadeAnimTween.TryKillTween();
        _posAnimTween = _rt.DOAnchorPosX(isOn ? _deployedXPos : _baseXPos, _animDuration)
            .SetUpdate(isIndependentUpdate: true);
        if (_doesAnimFade)
        {
            _fadeAnimTween = _cg.DOFade(isOn ? 1f : 0f, _animDuration)
                .SetUpdate(isIndependentUpdate: true);
        }
        else if (_cg.alpha != 1f)
        {
            _cg.alpha = 1f;
        }
    }

    [UsedImplicitly]
    public void OnPointerEnter()
    {
        IsAreaRaycasted = true;
    }

    [UsedImplicitly]
    public void OnPointerExit()
    {
        IsAreaRaycasted = false;
        ToggleOffIfNotRaycasting();
    }

    /// <summary>
    /// Shared close rule: the panel stays open while the pointer is over it.
    /// </summary>
    public void ToggleOffIfNotRaycasting()
    {
        if (IsAreaRaycasted) return;
        Toggle(false);
    }
}

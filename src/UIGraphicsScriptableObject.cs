using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Mitevel.Transposition;

/// <summary>
/// Scriptable object containing colors, notably in hexadecimal values.
/// Avoids hardcoding the graphics and makes it easier to edit later.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable objects/UI Graphics SO")]
public class UIGraphicsScriptableObject : ScriptableObject
{
    /// <summary>
    /// On a newly created asset, colour fields without an initializer start as (0, 0, 0, 0), which
    /// is fully transparent black, until they are set in the inspector. Text coloured with such a
    /// value through ColoredText is invisible, because the alpha is written into the tag.
    /// </summary>
    [Header("Colors")]

    public Color highlightBlue;
    public Color highlightPink;
    public Color enemyPortraitBg;
    public Color lightBlue;
    public Color labelGrey;
    public Color labelDarkGrey;
    public Color titleWhite;
    public Color backgroundBlue;
    public Color errorRed;
    public Color positiveGreen;
    public Color neutralYellow;
    public Color chargedInstant;
    public Color mitevelCyan;
    public Color insightOrange;
    public Color lightOrange;
    public Color objectiveGold;
    public Color maintenanceYellow;
    public Color instabilityRed;
    public Color depth1;
    public Color depth2;
    public Color depth3;
    public Color unreachableDepth;
    public Color markLigtherBlue;
    public Color engraved;


    [Header("Font assets")]

    public TMP_FontAsset oxaniumLight;
    public TMP_FontAsset oxaniumMedium;
    public TMP_FontAsset oxaniumBold;
    public TMP_FontAsset oxaniumLightDropShadow;
    public TMP_FontAsset oxaniumMediumDropShadow;
    public TMP_FontAsset oxaniumBoldTranspo;
    public TMP_FontAsset oxaniumBoldDamage;
    public TMP_FontAsset oxaniumBoldTextured;


    [Header("Text type parameters")]

    public float damageTextShakeStr;
    public float damageTextShakeDur;
    public int damageTextShakeVib;
    public float damageTextDur;
    public float damageTextFadeTime;
    public Vector2 damageTextVelocity;
    public Vector2 damageTextOffsetRange;
    public float damageTextZoomFadeDur;

    [Header("HUD")]

    public Color hpColor;
    public Color allyHpColor;
    public Color hpBackgroundColor;
    public float transpoObjectiveWidgetPunchScale;
    public float transpoObjectiveWidgetPunchDur;

    /// <summary>
    /// normalGrey through legendaryGold are shared by GetQualityColor, GetQualityHex and
    /// GetReputationColor, and partly by GetDoorColor. Changing one recolours item quality and
    /// reputation level together.
    /// </summary>
    [Header("Quality colors")]

    /// <summary>
    /// Color for "unwelcome" reputation and common items.
    /// </summary>
    public Color normalGrey;

    /// <summary>
    /// Color for "tolerated" reputation and uncommon items.
    /// </summary>
    public Color uncommonGreen;

    /// <summary>
    /// Color for "trusted" reputation and rare items.
    /// </summary>
    public Color rareBlue;

    /// <summary>
    /// Color for "esteemed" reputation and epic items.
    /// </summary>
    public Color epicPurple;

    /// <summary>
    /// Color for "renowned" reputation and legendary items.
    /// </summary>
    public Color legendaryGold;

    /// <summary>
    /// uniqueQuality and sacredQuality have no case in the quality lookups below, so those lookups
    /// never return them.
    /// </summary>
    public Color uniqueQuality;
    public Color sacredQuality;
    public Color insightRoomDoorPortal;
    public Gradient normalRoomTendrilColor;
    public Gradient uncommonRoomTendrilColor;
    public Gradient rareRoomTendrilColor;
    public Gradient epicRoomTendrilColor;
    public Gradient legendaryRoomTendrilColor;
    public Gradient bossRoomTendrilColor;
    public Gradient insightRoomTendrilColor;
    public Gradient[] roomTendrilColorPerDepth;
    // Hard coded hdr values interfere with alt colors (which override emissive base color with emissive override in a clumsy but functional way)
    [ColorUsage(true, true)]
    public Color normalDoorEmissiveGrey;
    [ColorUsage(true, true)]
    public Color uncommonDoorEmissiveGreen;
    [ColorUsage(true, true)]
    public Color rareDoorEmissiveBlue;
    [ColorUsage(true, true)]
    public Color epicDoorEmissivePurple;
    [ColorUsage(true, true)]
    public Color legendaryDoorEmissiveGold;
    [ColorUsage(true, true)]
    public Color insightDoorEmissivePurple;

    public Color itemQualityBgNormal;
    public Color itemQualityBgUncommon;
    public Color itemQualityBgRare;
    public Color itemQualityBgEpic;
    public Color itemQualityBgLegendary;
    public Color itemQualityBgUnique;
    public Color itemQualityBgSacred;

    public Color itemQualityOutlineNormal;
    public Color itemQualityOutlineUncommon;
    public Color itemQualityOutlineRare;
    public Color itemQualityOutlineEpic;
    public Color itemQualityOutlineLegendary;
    public Color itemQualityOutlineUnique;
    public Color itemQualityOutlineSacred;

    [Header("Oof marks")]

    public Material normalOofMarkGlow;
    public Material uncommonOofMarkGlow;
    public Material rareOofMarkGlow;
    public Material epicOofMarkGlow;
    public Material legendaryOofMarkGlow;
    public Material insightOofMarkGlow;
    public Material bossOofMarkGlow;
    public Material oofMarkGlowTeamAllies;
    public Material oofMarkGlowTeamNeutral;
    public Material oofMarkGlowTeamEnemies;


    public Material depth1OofMarkGlow;
    public Material depth2OofMarkGlow;
    public Material depth3OofMarkGlow;
    

    [Header("Damage type colors")]

    public Color painDamageColor;
    public Color fearDamageColor;
    public Color griefDamageColor;
    public Color pureDamageColor;


    [Header("Synapse disc cost grade colors")]

    public Color synapseDiscCostGradeSpecial;
    public Color synapseDiscCostGradeS;
    public Color synapseDiscCostGradeA;
    public Color synapseDiscCostGradeB;
    public Color synapseDiscCostGradeC;
    public Color synapseDiscCostGradeD;
    public Color synapseDiscCostGradeE;
    public Color synapseDiscCostGradeF;

    [Header("Mini map")]
    public Color completeRoom;

    [Header("Patients layout")]

    /// <summary>
    /// Expected UI position of the toggle of the first patient of the list.
    /// </summary>
    public Vector2 patientToggleZeroPos;
    public float patientToggleVerticalOffset;
    public float oddPatientTogglePortraitOffset;
    public float patientToggleBackgroundXPos;
    public float selectedPatientToggleOffset;
    public float selectedPatientToggleTweenDuration;
    public List<PatientQualityGraphics> patientToggleGraphicsPerQuality;
    public PatientQualityGraphics uniquePatientQualityGraphics;
    [Header("Patients hub tooltip")]
    public float hubPatientTooltipHOffset = 1f;
    public float hubPatientTooltipVOffset = 1.5f;
    public float hubPatientTooltipMaxY = 3.7f;
    [Header("Patients UI transpo animation")]
    public float transpoEnterAnimPortaitTargetScale;
    public float transpoEnterAnimPortraitGrowDuration;
    public float transpoEnterAnimPortraitFadeDuration;
    public float transpoEnterAnimFaderFadeDuration;
    public DG.Tweening.Ease victoryMenuTitleAnimationFadeToPositionEaseType;

    public Vector2 victoryMenuProwessGaugePos;
    [Header("Victory menu layout & animations")]
    public float victoryMenuTitleAnimationInitialScale = 2f;
    public float victoryMenuTitleAnimationSuccessInitialScaleTarget = 2.2f;
    public float victoryMenuTitleAnimationFailureInitialScaleTarget = 1.8f;
    public float victoryMenuTitleAnimationInitialScaleDuration = 2f;
    public float victoryMenuTitleAnimationFadeToPositionDuration = 0.5f;
    public Vector2 victoryMenuItemLootZeroPos = new(-387.7f, -46.1f);
    public Vector2 victoryMenuItemLootOffset = new(70f, 70f);
    public int victoryMenuItemLootPerLine = 13;
    public Vector2 victoryMenuCurrencyLootZeroPos = new(-134.6f, -46.1f);
    public Vector2 victoryMenuCurrencyLootOffset = new(66.1f, 65.7f);
    public int victoryMenuCurrencyLootPerLine = 11;
    public Vector2 victoryMenuProwessStuntsZeroPos = new(-134.6f, -46.1f);
    public float victoryMenuProwessStuntsYSpace = 1f;
    public float victoryMenuCurrencyItemFadeInDuration = 0.2f;
    public float victoryMenuCurrencyItemFadeInOffsetDelay = 0.1f;
    public Vector3 victoryMenuEarnedCurrencyMaxScale = new(1.1f, 1.1f, 1f);
    public float victoryMenuEarnedCurrencyBounceDuration = 0.5f;
    public float victoryMenuTotalCurrencyTweenToFinalValueDuration = 3f;
    public float victoryMenuEarnedExperienceTweenToFinalValueDuration = 3f;
    public Vector3 victoryMenuEarnedExperienceMaxScale = new(1.1f, 1.1f, 1f);
    public float victoryMenuEarnedExperienceBounceDuration = 0.5f;
    public float victoryMenuLevelUpMaxScale = 1.2f;
    public float victoryMenuLevelUpBounceDuration = 0.5f;
    public float victoryMenuLevelUpScaleInDuration = 0.15f;
    public float victoryMenuPatientReputationEarningsMaxScale = 1.08f;
    public float victoryMenuPatientReputationEarningsBounceDuration = 0.6f;
    public float victoryMenuPatientPortraitScaleInDuration = 0.4f;
    public DG.Tweening.Ease victoryMenuPatientPortraitScaleInEase = DG.Tweening.Ease.OutBounce;
    public float victoryMenuProceedButtonFadeDuration = 0.3f;
    public Gradient victoryMenuInsightBgGradient;
    public Color victoryMenuInsightFrameGlowColor;
    public Color victoryMenuInsightSuccessTitleColor;
    public Gradient victoryMenuRewardBgGradient;
    public Color victoryMenuRewardFrameGlowColor;
    public Color victoryMenuRewardSuccessTitleColor;
    public Gradient victoryMenuDefeatBgGradient;
    public Color victoryMenuDefeatFrameGlowColor;
    public Color victoryMenuDefeatSuccessTitleColor;
    public float victoryMenuProwessGaugeTweenDuration;
    public float victoryMenuProwessStuntFadeDuration;
    public float victoryMenuProwessEarningsFadeDuration;
    public float victoryMenuProwessKnowledgeShardsFadeDuration;
    [Header("Insight")]
    public float wayOfTheResoluteFadeInDur;
    public float wayOfTheResoluteStayDur;
    public float wayOfTheResoluteFadeOutDur;
    public Vector3 prowessGaugePunchScaleTarget;
    public float prowessGaugePunchScaleDuration;
    public Vector3 prowessGaugeIconPunchScaleTarget;
    public float prowessGaugeIconPunchScaleDuration;

    [Header("Synapses")]
    public Sprite[] synapseTypeIcons;
    public Vector2 actionTextWidgetOffset;
    public Vector2 dialogueWidgetOffset;
    public Vector2 eirisDialogueWidgetOffset;
    public Vector2 lastingEffectWidgetOffset;
    public Vector2 actionValidityWidgetOffset;
    public Vector2 unlockConditionWidgetOffset;

    [Header("Transposer log")]
    public Sprite TipIconSprite;
    public Sprite OffensiveSkillAlignmentSprite;
    public Sprite DefensiveSkillAlignmentSprite;
    public Sprite MixedSkillAlignmentSprite;
    public Sprite OnDeathSkillAlignmentSprite;
    [Header("Turn based information widget")]
    public Sprite enemyPortraitFrame;
    public Sprite eirisPortraitFrame;
    public Sprite allyPortraitFrame;
    public Vector3 actionValidityWidgetPunchScalePower;
    public Sprite engravedAffixSpriteIcon;
    public Vector3 roomExitButtonTriggerPunchScaleTarget;
    public float roomExitButtonTriggerPunchScaleDuration;

    /// <summary>
    /// Returns the color associated to this quality.
    /// </summary>
    public Color GetQualityColor(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL:
                return normalGrey;
            case Quality.UNCOMMON:
                return uncommonGreen;
            case Quality.RARE:
                return rareBlue;
            case Quality.EPIC:
                return epicPurple;
            case Quality.LEGENDARY:
                return legendaryGold;
            // Any quality without a case returns opaque black instead of throwing, so a missing
            // mapping shows up on screen rather than as an error.
            default:
                return Color.black;
        }
    }

    /// <summary>
    /// Matches GetQualityColor except for NORMAL, which uses chargedInstant rather than normalGrey.
    /// The other four share the quality colours, so editing those also recolours doors. Unmapped
    /// qualities give opaque black.
    /// </summary>
    public Color GetDoorColor(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL:
                return chargedInstant;
            case Quality.UNCOMMON:
                return uncommonGreen;
            case Quality.RARE:
                return rareBlue;
            case Quality.EPIC:
                return epicPurple;
            case Quality.LEGENDARY:
                return legendaryGold;
            default:
                return Color.black;
        }
    }

    /// <summary>
    /// Reputation levels reuse the item quality colours one for one, from unwelcome with normalGrey
    /// up to renowned with legendaryGold. Unknown levels give opaque black.
    /// </summary>
    public Color GetReputationColor(ReputationLevel rep)
    {
        switch (rep)
        {
            case ReputationLevel.unwelcome:
                return normalGrey;
            case ReputationLevel.tolerated:
                return uncommonGreen;
            case ReputationLevel.trusted:
                return rareBlue;
            case ReputationLevel.esteemed:
                return epicPurple;
            case ReputationLevel.renowned:
                return legendaryGold;
            default:
                return Color.black;
        }
    }


    /// <summary>
    /// Any quality outside the five listed returns null, not a fallback gradient, so callers must
    /// check before using the result. bossRoomTendrilColor and insightRoomTendrilColor are never
    /// returned here.
    /// </summary>
    public Gradient GetQualityDoorTendrilGradient(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL:
                return normalRoomTendrilColor;
            case Quality.UNCOMMON:
                return uncommonRoomTendrilColor;
            case Quality.RARE:
                return rareRoomTendrilColor;
            case Quality.EPIC:
                return epicRoomTendrilColor;
            case Quality.LEGENDARY:
                return legendaryRoomTendrilColor;
            default:
                return null;
        }
    }

    /// <summary>
    /// These are HDR colours, so components may exceed 1 and the returned value can carry intensity
    /// beyond the standard range. Unmapped qualities give opaque black, meaning no emissive glow.
    /// </summary>
    public Color GetQualityDoorEmissiveColor(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL:
                return normalDoorEmissiveGrey;
            case Quality.UNCOMMON:
                return uncommonDoorEmissiveGreen;
            case Quality.RARE:
                return rareDoorEmissiveBlue;
            case Quality.EPIC:
                return epicDoorEmissivePurple;
            case Quality.LEGENDARY:
                return legendaryDoorEmissiveGold;
            default:
                return Color.black;
        }
    }

    /// <summary>
    /// Mirrors GetQualityColor case by case but returns the colour as text, so the two switches
    /// must be kept in step. The result is eight uppercase hex digits, RRGGBBAA, with no leading
    /// '#'. An opaque pure red gives "FF0000FF".
    /// </summary>
    public string GetQualityHex(Quality quality)
    {
        switch (quality)
        {
            case Quality.NORMAL:
                return ColorUtility.ToHtmlStringRGBA(normalGrey);
            case Quality.UNCOMMON:
                return ColorUtility.ToHtmlStringRGBA(uncommonGreen);
            case Quality.RARE:
                return ColorUtility.ToHtmlStringRGBA(rareBlue);
            case Quality.EPIC:
                return ColorUtility.ToHtmlStringRGBA(epicPurple);
            case Quality.LEGENDARY:
                return ColorUtility.ToHtmlStringRGBA(legendaryGold);
            default:
                return ColorUtility.ToHtmlStringRGBA(Color.black);
        }
    }

    /// <summary>
    /// Each case compares the whole value, so the combined case matches only when exactly Defense
    /// and Offense are set. Any other combination, including no flags at all, falls through to
    /// black. Pink and yellow are also team colours in GetTeamColor, so editing them recolours
    /// teams as well.
    /// </summary>
    public Color GetEffectAlignmentColor(EffectAlignment alignment)
    {
        switch (alignment)
        {
            case EffectAlignment.Defense:
                return positiveGreen;
            case EffectAlignment.Offense:
                return highlightPink;
            case (EffectAlignment.Defense | EffectAlignment.Offense):
                return neutralYellow;
            default:
                return (Color.black);
        }
    }

    /// <summary>
    /// Teams are numbered 0, 1 and 2, and the order of the cases does not matter. This numbering
    /// must agree with GetTeamOofMarkMat, whose materials name 0 as allies, 1 as enemies and 2 as
    /// neutral. Any other number gives opaque black.
    /// </summary>
    public Color GetTeamColor(int team)
    {
        switch (team)
        {
            case 0:
                return mitevelCyan;
            case 2:
                return neutralYellow;
            case 1:
                return highlightPink;
            default:
                return (Color.black);
        }
    }

    /// <summary>
    /// Returns null for any team other than 0, 1 or 2, so callers assigning the result as a
    /// material must handle that case.
    /// </summary>
    public Material GetTeamOofMarkMat(int team)
    {
        switch (team)
        {
            case 0:
                return oofMarkGlowTeamAllies;
            case 2:
                return oofMarkGlowTeamNeutral;
            case 1:
                return oofMarkGlowTeamEnemies;
            default:
                return null;
        }
    }

    /// <summary>
    /// Alpha is always included, so the code is eight digits. Color(0, 1, 0, 1) gives "00FF00FF".
    /// </summary>
    public string GetColorCode(Color color)
    {
        return (ColorUtility.ToHtmlStringRGBA(color));
    }

    /// <summary>
    /// Adds tag + hexadecimal code of the color to add a color to a given string.
    /// </summary>
    public string ColoredText(string text, Color color)
    {
        // Produces TextMesh Pro rich text. For example, ColoredText("Hit", Color.red) gives
        // "<color=#FF0000FF>Hit</color>". The text is inserted unchanged, so any tags it already
        // holds are parsed as tags too.
        return ("<color=#" + GetColorCode(color) + ">" + text + "</color>");
    }

    [Header("Entity widgets")]
    /// <summary>
    /// Offset on world position for the widget container. Default = (0, 0).
    /// </summary>
    public Vector2 widgetContainerOffset = new(0f, 0f);

    /// <summary>
    /// Offset on world position for health widget. Default = (0, 0.7f).
    /// </summary>
    public Vector2 healthWidgetOffset = new(0f, 0.7f);

    /// <summary>
    /// Position of an entity's canvas on screen. Default: (-0.27f, 0.8f).
    /// </summary>
    public Vector2 instantWidgetOffset = new(-0.27f, 0.8f);

    /// <summary>
    /// Position of an entity's canvas on screen. Default: (0, 0).
    /// </summary>
    public Vector2 simulationWidgetOffset = new(0f, 0f);

    /// <summary>
    /// Multiplier applied to all action validity widgets position when raycasting entities.
    /// </summary>
    public Vector2 extraActionValidityWidgetOffsetIfRaycastingEntity = new(0f, 1f);

    /// <summary>
    /// Multiplier applied to all action validity widgets position when raycasting an item with a charging delay.
    /// </summary>
    public Vector2 extraActionValidityWidgetOffsetIfRaycastingDelayedCharged = new(0f, 1f);

    /// <summary>
    /// Multiplier applied to all action validity widgets position when raycasting  an unlockable item.
    /// </summary>
    public Vector2 extraActionValidityWidgetOffsetIfRaycastingUnlockable = new(0f, 1.5f);

    /// <summary>
    /// Factor by which widgets are multiplied for elite enemies. Simulation and instant widgets are multiplied twice as much. Default = 1.2f.
    /// </summary>
    public float eliteEnemyWidgetScaling = 1.2f;

    /// <summary>
    /// Multiplier applied to the alpha of a heal entity widgets when inactive. Default: 0.2f.
    /// </summary>
    public float inactiveWidgetContainerAlpha = 0.2f;

    /// <summary>
    /// Duration of the enlargement then shrinking animation played when a health widget is active.Default: 1f.
    /// </summary>
    public float healthWidgetActivityDuration = 1f;

    /// <summary>
    /// Duration of the enlargement then shrinking animation played when an instant widget is active.Default: 1f.
    /// </summary>
    public float instantWidgetActivityDuration = 1f;

    /// <summary>
    /// Duration of the enlargement then shrinking animation played when an effect widget is active.Default: 1f.
    /// </summary>
    public float effectWidgetActivityDuration = 1f;

    /// <summary>
    /// Duration of the enlargement then shrinking animation played when the dialogue is active.Default: 1f.
    /// </summary>
    public float dialogueActivityDuration = 1f;

    /// <summary>
    /// Duration of the enlargement then shrinking animation played when an entity is spawning.Default: 1f.
    /// </summary>
    public float entitySpawningActivityDuration = 1f;

    [Header("Out of focus marks")]
    public Vector2 oofMarkDistanceToScreenBorderMin = new(0.05f, 0.05f);
    public Vector2 oofMarkDistanceToScreenBorderMax = new(0.95f, 0.95f);

    [Header("Action validity widget")]
    /// <summary>
    /// Duration during which a widget cannot be replaced by an incoming widget. Default: 0.15f.
    /// </summary>

    public float actionValidtyWidgetLockDur = 0.15f;

    public float actionValidityWidgetFadeOutDur = 0.3f;

    [Header("Action text widget")]
    /// <summary>
    /// Duration during which a widget cannot be replaced by an incoming widget. Default: 0.15f.
    /// </summary>
    public float actionTextWidgetLockDur = 0.15f;

    public float actionTextWidgetFadeInDur = 0.5f;

    public float actionTextWidgetFadeOutDur = 0.2f;

    public float actionTextWidgetDisplayBlinkDur = 0.2f;

    public float actionTextWidgetDelayedSkillScaleFactor = 1.1f;
    public float actionTextWidgetDelayedSkillScaleDuration = 3f;

    [Header("Unlock condition widget")]
    public Vector3 unlockConditionUpdatePunchScaleFactor = new(0.1f, 0.1f, 0f); // only on x & y
    public float unlockConditionUpdatePunchScaleDuration = 0.3f;
    public float unlockConditionFailureFadeOutDuration = 2f;
    public float unlockConditionSuccessFadeOutDuration = 2f;

    [Header("Tooltips")]
    /// <summary>
    /// Offset for the skill tooltip. Default: (0, 100).
    /// </summary>
    public Vector2 playerSkillTooltip = new(0f, 100f);

    /// <summary>
    /// Offset for the skill tooltip. Default: (0, 200).
    /// </summary>
    public Vector2 skillItemTooltipOffset = new(0f, 200f);

    /// <summary>
    /// Offset for the item tooltip. Default: (0, 105).
    /// </summary>
    public Vector2 genericItemTooltipOffset = new(0f, 105f);

    /// <summary>
    /// Offset for the effect tooltip. Default: (0, 30).
    /// </summary>
    public Vector2 effectTooltipOffset = new(0, 30f);

    /// <summary>
    /// Offset for gear tooltips. Default: (0, 80).
    /// </summary>
    public Vector2 gearTooltipOffset = new(0, 80);

    public float entityTooltipDetailsCharacterLength = 6.16f;

    [Header("Item icons")]
    /// <summary>
    /// Size of the Ankh's world space sprite. Default: (1.4, 1.4, 1).
    /// </summary>
    public Vector3 ankhIconScale = new Vector3(1.4f, 1.4f, 1f);

    /// <summary>
    /// Size of the neural key's world space sprite. Default: (1.4, 1.4, 1).
    /// </summary>
    public Vector3 neuralKeyIconScale = new Vector3(1.4f, 1.4f, 1f);
    
    public Vector3 fusionCatalystIconScale = new Vector3(1.4f, 1.4f, 1f);

    public Vector3 evidenceIconScale = new Vector3(1.4f, 1.4f, 1f);

    /// <summary>
    /// Scale of simple item icons. Default: (1.4, 1.4, 1).
    /// </summary>
    public Vector3 simpleItemIconScale = new Vector3(1.4f, 1.4f, 1f);
    public Vector3 synapseItemIconScale = new Vector3(0.93f, 0.93f, 0.93f);
    public Vector3 gearIconScale = new Vector3(1f, 1f, 1f);
    public Vector3 gearGlovesIconScale = new Vector3(1f, 1f, 1f);
    public Vector3 gearCoatIconScale = new Vector3(1f, 1f, 1f);
    public Vector3 gearTrinketIconScale = new Vector3(1f, 1f, 1f);
    public Vector3 shardItemIconScale = new Vector3(1.4f, 1.4f, 1.4f);
    public Vector3 ponderShardItemIconScale = new Vector3(1.4f, 1.4f, 1.4f);
    
    [Header("Room exit tooltip widget")]
    public Vector2 roomExitTooltipOffset = new(0f, 200f);

}

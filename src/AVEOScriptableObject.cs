/*
 * Holds one asset's worth of combat-feedback tuning values: delays, durations, camera zoom levels,
 * probabilities, eases, colours and outline settings, grouped under inspector headers. Other code
 * reads the public fields directly. The private per-cost arrays are reached only through the two
 * methods at the end. Both methods clamp an instant cost into 1..8 and use it to pick an array
 * element. Each of those three arrays therefore needs at least eight entries to cover every
 * clamped cost.
 */
using System;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// The asset menu entry lets instances be created in the editor. Initializer values are only the
/// defaults for a newly created asset; the values saved on the asset take precedence at runtime.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable objects/AVEO SO")]
public class AVEOScriptableObject : ScriptableObject
{
    [Header("Main values")]
    public float playerTurnStartDelay = 1.5f;
    public float turnStartCameraToEntityMovementDuration = 0.3f;
    public float aiTurnStartDialogueDisplayDuration = 2f;
    public float turnStartLastingEffectFeedbackDelay = 0.4f;
    public float playerTurnStartDisableEffectFeedbackExtraDelay = 1f;
    public float skillCastMaxDezoomLevel = 12f;
    public float movementActionCameraMoveDurationPerTile = 0.25f;
    public float dashLineRendererChunkUnit = 1f;
    public float playerDashAnimTimeScaleMult = 3f;
    public float teleportOutDuration = 0.6f;

    [Header("Player skill casting feedback")]
    public float skillCastInMovementDuration;
    public float skillCastInMovementDurationWithZoom;
    public float skillCastInMovementDurationMultiplierForDelayed;
    public float skillCastOutMovementDuration;
    public float skillCastOutMovementDurationWithZoom;
    public bool skillCastInstantCameraZoomOut;
    public float skillCastCameraMovementRemainsSpeed;
    public float skillCastZoomRemainsSpeed;
    public bool disableCameraZoomDuringSkillCast;
    public float playerDashCameraMovementDuration;
    public float playerTeleportCameraMovementDuration;
    /// <summary>
    /// The Range attribute only limits the inspector slider to 0..0.5; assignments from code are
    /// not clamped.
    /// </summary>
    [Range(0.0f, 0.5f)] public float cameraMoveCenterDistThreshold;
    public bool cameraMovesBackToOriginalPos;
    public bool forceMoveCameraDuringSkillCast = false;
    public float skillCastMaxZoomLevel;

    [Header("Skill casting feedback")]
    public float damagingHitStopDuration;
    /// <summary>
    /// Indexed by instant cost minus one, so element 0 serves cost 1 and element 7 serves cost 8.
    /// The AI twin below is used when the player flag is false.
    /// </summary>
    [SerializeField] private float[] skillAnticipationTimeMultiplierPerInstantCost;
    [SerializeField] private float[] skillAnticipationTimeMultiplierPerInstantCostAI;
    /// <summary>
    /// Read only by GetSkillPostCastTimeScaleMultiplier, with the same cost-to-index mapping as the
    /// anticipation arrays.
    /// </summary>
    [SerializeField] private float[] playerSkillPostCastTimeScaleMultPerInstantCost;

    [Header("Jump feedback")]
    public float jumpOutDuration = 1.5f;
    public float jumpStrength = 4f;
    /// <summary>
    /// A DOTween easing type for the jump tween; it defaults to Linear when the asset is created.
    /// </summary>
    public Ease jumpEase = Ease.Linear;

    [Header("Movement feedback")]
    public float movementSpeed;
    public float eirisMoveDustParticleSpawnFrequency;
    public bool eirisMoveDustParticleEnable;
    public float movementFadeOutDur;
    public float movementFadeInDur;

    [Header("Dash/Push/Pull/Teleport feedback")]
    [Range(0, 1f)] public float dashObstacleTolerance;
    [Range(0, 1f)] public float aoeLineOfSightTolerance;
    public float forceMoveInterruptionShakeDur;
    public float forceMoveInterruptionShakeStr;
    public int forceMoveInterruptionShakeVib;
    public AnimationCurve playerDashLineRendererWidth;
    public Color playerDashLineRendererValidColor;
    public Color playerDashLineRendererInvalidColor;
    public float dashGhostAlpha;
    public AnimationCurve pushPullLineRendererWidth;
    public Color pushPullLineRendererValidColor;
    public float pushPullGhostAlpha;
    public Gradient pushPullDashLineRendererGradient;
    public Material pushPullDashLineRendererMat;
    public LineTextureMode pushPullDashLineTextureMode;
    public float dashPushPullFadeOutDur;
    public float dashPushPullFadeInDur;
    /// <summary>
    /// ColorUsage(true, true) shows alpha in the picker and allows HDR intensities above 1.
    /// </summary>
    [ColorUsage(true, true)] public Color doppelPhantomColor;

    [Header("Transposition intro")]
    public float transpoIntroCameraStartRotation;
    public float transpoIntroCameraTargetRotation;
    public float transpoIntroCameraRotationDuration;
    public Ease transpoIntroCameraRotationEaseType;
    public Color enemyDissolveColor;
    public Color eirisDissolveColor;
    public Color allyDissolveColor;
    public Color neutralDissolveColor;
    public float delayedSkillCastOutMovementDurationWithZoom;

    [Header("Special effects")]
    public float growthEffectScaleFactor = 1.06f;
    public float growthSpriteHeightScaleFactor = 1.07f;
    public float delayBeforeShadowedVfxDisplays = 0.2f;
    public float invisibilityFadeOutDuration = 0.3f;
    public float invisibilityFadeinDuration = 0.2f;
    public float hallucinationFadeInDuration = 0.3f;
    public float hallucinationFadeOutDuration = 0.3f;
    public float hallucinationStayDuration = 2f;
    public float allyInvisibilityOpacity = 0.5f;
    public float hiddenForVisibilityEntityOpacity = 0.3f;
    public float doppelPhantomValue = 2f;

    [Header("Death")]
    public float deathPostAnimEventDelayBeforeCallback = 0.5f;
    public float memoryDeathShadowFadeOutDur = 0.2f;
    public float eirisPartialDisconnectionDissolveDuration = 3f;
    public float eirisPartialDisconnectionDissolveTarget = 0.45f;
    public float eirisResurrectionReverseDissolveDuration = 1f;
    public float eirisResurrectionScreenEventFadeDuration = 2f;
    public float eirisFinalDeathFeedbackDuration = 4f;
    public float displayFailureMenuFadeDuration = 1f;
    public float postDisplayFailureMenuFadeDuration = 1f;
    public float aiDeathDissolveDuration = 2.5f;
    public float bossDeathDissolveDuration = 4f;
    public float uncontrolledEntityDeathDelayBeforeCallback = 0.1f;

    [Header("Room combat toggle")]
    public float delayBetweenEntityKillAndRoomCompletion = 0.3f;
    public float roomClearSfxSnapshotFadeDuration = 1f;
    public float roomClearPostPulseYieldDuration = 1.5f;

    [Header("AI skill casting feedback")]
    public float cameraToAiCasterMoveDuration = 0.1f;
    public float cameraToSkillTargetMoveDuration = 0.1f;
    public float cameraMoveThresholdDistance = 0.5f;
    public float aiPreActionChoiceDelay = 0.1f;
    public float bossPreActionChoiceDelay = 0.3f;
    public float aiPreCastDelay = 0.5f;
    public float bossPreCastDelay = 1f;
    public float aiPostDelayedCastDelay = 0.5f;
    public float aiPostSkillCastDelay = 0.2f;

    [Header("Room intro")]
    public float roomFadeOutDuration = 0.5f;
    public float roomFadeOutYieldDuration = 0.5f;
    public float roomFadeInDuration = 0.7f;
    public float roomFadeInCameraToPlayerDuration = 0.5f;
    public float roomFadeInMoveToPointOfInterestDuration = 0.5f;
    public float roomFadeIntroStayOnPointOfInterestDuration = 2.5f;
    public float postRoomEntitySpawnDelay = 0.8f;
    public float eirisInitialFadeInDuration = 3f;
    public float cameraDistanceFromEirisAtRoomStart = 5f;
    public float startRoomInitialCameraOrthoSize = 7f;
    public float bossRoomFadeInCameraMovementDuration = 1f;
    public float bossRoomIntroductionZoomOrthoSize = 3f;
    public float bossRoomIntroductionSecondZoomOrthoSize = 2.5f;
    public float bossRoomIntroductionSecondZoomDuration = 3f;
    public float bossRoomIntroductionEndDelay = 1f;
    public float bossRoomDezoomDuration = 0.3f;
    public float combatRoomMusicFadeInDuration = 5f;
    public float combatRoomSfxSnapshotFadeInDuration = 3f;
    public float combatRoomIntroInitialZoomDuration = 1f;
    public float startRoomIntroductionZoomOrthoSize = 5.5f;
    public float startRoomIntroductionZoomDuration = 2f;
    public float startRoomIntroductionZoomBackDuration = 0.5f;
    public float startRoomIntroductionPreEirisSpawnDelay = 0.5f;
    public float delayBetweenEntityFirstTimeEncounterFeedback = 0.2f;
    public float combatRoomIntroBaseCameraOrthoSize = 6f;
    public Ease startRoomIntroductionZoomBackEase;

    [Header("Victory")]
    public float preVictoryEventZoomTargetOrthoSize = 6f;
    public float preVictoryEventZoomDuration = 1f;
    public float victoryEventFadeDuration = 3f;
    public float victoryEventSnapshotFadeDuration = 2f;
    public float victoryEventMenuFadeInDuration = 0.5f;

    /// <summary>
    /// These five fields come after the Victory header and before the next one, so the inspector
    /// lists them under Victory.
    /// </summary>
    public float entitySpawnDissolveDuration = 1.5f;
    public float probabilityThatNormalEntityWillSpeakOnSpawn = 0.1f;
    public float probabilityThatNormalEntityWillSpeakOnBecomeAware = 0.5f;
    public float delayBeforeEntitySpawnTextDisplays = 2f;
    public float entitySpawnCameraMovementDuration = 0.5f;
    /// <summary>
    /// A Header is drawn above the field it decorates, so this heading starts at the spawn-VFX
    /// delay rather than at the dissolve fields above.
    /// </summary>
    [Header("Entity spawning")]
    public float delayBetweenEntitySpawnVfxAndEntitySpawn;
    public float delayBetweenPlayerSpawnVfxAndEntitySpawn;
    public float delayAfterEntitySpawn = 0.6f;
    public float delayBetweenEntitySpawns;

    [Header("Apparition spawning")]
    public float apparitionSpawnShakeDuration = 1f;
    public float apparitionSpawnPostProcessFadeDuration = 5f;
    public float apparitionSpawnFinalYieldDuration = 1.5f;
    public float apparitionDespawnPostProcessFadeDuration = 5f;

    [Header("Entity turn")]
    [Range(0, 1f)] public float entityTurnStartSfxProbability = 0.2f;
    public float specialEntityTurnStartDialogueProbability = 0.2f;
    public float playerDisableStartTurnAdditionalDelay = 1f;
    public float entityDisableStartTurnDelay = 0.1f;

    [Header("Entity quality colors")]
    public EntityQualityData[] entityQualityData;

    [Header("Entity ouline")]
    public float automaticOutlineOrthoSize;
    [ColorUsage(true, true)] public Color enemyEntityOutlineColor;
    [ColorUsage(true, true)] public Color allyEntityOutlineColor;
    [ColorUsage(true, true)] public Color neutralEntityOutlineColor;
    [ColorUsage(true, true)] public Color eirisEntityOutlineColor;
    /// <summary>
    /// Two outline presets: one for highlighting an entity and one for turning the outline off,
    /// both built from the OutlineData fields below.
    /// </summary>
    public OutlineData outlineDataEntityHighlight;
    public OutlineData outlineDataOff;

    /// <summary>
    /// Clamps the cost into 1..8 before indexing, so out-of-range costs reuse the edge entries. For
    /// example, cost 0 or -3 becomes 1 and reads element 0, cost 12 becomes 8 and reads element 7,
    /// and cost 3 reads element 2.
    /// </summary>
    public float GetSkillPostCastTimeScaleMultiplier(int instantCost)
    {
        if (instantCost <= 0)
            instantCost = 1;
        if (instantCost > 8)
            instantCost = 8;
        // The minus one turns the 1-based clamped cost into a 0-based array index.
        return playerSkillPostCastTimeScaleMultPerInstantCost[instantCost - 1];
    }
    /// <summary>
    /// Applies the same 1..8 clamp, then reads the player array when player is true and the AI
    /// array otherwise. For example, an AI caster with cost 5 reads element 4 of the AI array.
    /// </summary>
    public float GetSkillAnticipationTimeScaleMultiplier(int instantCost, bool player)
    {
        if (instantCost <= 0)
            instantCost = 1;
        if (instantCost > 8)
            instantCost = 8;
        return player ? skillAnticipationTimeMultiplierPerInstantCost[instantCost - 1] : skillAnticipationTimeMultiplierPerInstantCostAI[instantCost - 1];
    }
}

/// <summary>
/// Serializable lets Unity store instances inline inside the asset's entityQualityData array and
/// edit them in the inspector.
/// </summary>
[Serializable]
public class EntityQualityData
{
    public float scaleMultiplier;
    [ColorUsage(true, true)] public Color phantomColor;
    public float phantomFade;
}

/// <summary>
/// Serializable so both outline fields on the asset are saved inline with their width, alpha
/// threshold and smoothness.
/// </summary>
[Serializable]
public class OutlineData
{
    public float width;
    public float alphaThreshold;
    public float smoothness;
}

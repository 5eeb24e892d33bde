/*
 * Stores visual tuning values as a ScriptableObject asset made from the editor menu. The values
 * cover tile highlights, entity icons and their animations: colors, sprites, durations, offsets
 * and DOTween easings. The fields are grouped under inspector headers, and the class holds data
 * with no behavior of its own.
 */
using UnityEngine;
using DG.Tweening;

/// <summary>
/// The CreateAssetMenu attribute lists this type in the editor's Create menu under the given path,
/// so instances are made as project assets.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable objects/Transpo Raycast SO")]
public class TranspoRaycastScriptableObject : ScriptableObject
{
    /// <summary>
    /// Header attributes only add labels to the inspector layout and do not change how the fields
    /// are serialized.
    /// </summary>
    [Header("Exit tile")]
    public Color exitTileColor;
    public Color exitTileIconColor;
    /// <summary>
    /// No attribute enforces a minimum, so zero or negative durations can be entered here and in
    /// the other duration fields.
    /// </summary>
    public float exitTileFadeAnimationDur;
    /// <summary>
    /// Two alpha values are packed into the x and y components of one Vector2, and no attribute
    /// clamps them to the 0 to 1 range.
    /// </summary>
    public Vector2 exitTileAlphaRange;
    public Sprite exitTileSprite;
    public Sprite exitTileIcon;
    public Vector2 exitTileIconBaseOffset;
    public float exitTileIconBounceOffset;
    public float exitTileIconBouncedDur;
    [Header("Base raycasts")]
    public Color actionRaycastColor;
    public Color baseTileRaycastColor;
    
    public Sprite actionSprite;
    public Sprite baseTileRaycastSprite;
    public Sprite hoveredEntitySprite;
    public Sprite movementIcon;
    public Sprite lockedMovementSprite;
    public Color lockedMovementSpriteColor;
    public Vector2 movementIconBaseOffset;
    public float movementIconBounceOffset;
    public float movementIconBounceDur;
    [Header("Skill raycast range")]
    public Color skillRangeRaycastColor;
    public Sprite rangeSprite;
    [Header("Skill raycast")]
    public Sprite skillAoeSprite;
    public Color offenseSkillAoeRaycastColor;
    public Color offenseSkillIconColor; 
    public Sprite offenseIcon;
    public Color defenseSkillAoeRaycastColor; 
    public Color defenseSkillIconColor;
    public Sprite defenseIcon;
    public Color mixedSkillAoeRaycastColor;
    public Color mixedSkillIconColor;
    public Sprite mixedIcon;
    public Color resistantIconColor;
    public Sprite resistantIcon;
    public Color skillActivationFlashColor;
    public float skillActivationFlashDur;
    public Sprite activatedSkillAoeSprite;
    public float delayedSkillAoeAnimDur;
    public Vector2 delayedSkillAoeAnimAlphaRange;
    public Color invalidSkillRaycastColor;    
    public Vector2 skillIconBaseOffset;
    public float skillIconBounceOffset;
    public float skillIconBounceDur;
    /// <summary>
    /// Ease is DOTween's easing enum, so the inspector shows a drop-down of named curves rather
    /// than a number.
    /// </summary>
    public Ease skillIconBounceEase;    
    public float skillTileRaycastBounceOffset;
    public float skillTileRaycastBounceDur;  
    public Ease skillTileRaycastEase;
    public Color dashTileHighlightRaycastColor;
    public Sprite dashTileHighlightRaycastSprite;
    [Header("Push pull dash")]
    public Vector3 pushPullDashIconScale;
    [Header("In turn entity")]
    public Color playerInTurnColor;
    public Color enemyInTurnColor;
    public Color allyInTurnColor;
    public Sprite inTurnSprite;
    /// <summary>
    /// This header repeats the previous title, so the halo sprites appear under a second group of
    /// the same name.
    /// </summary>
    [Header("In turn entity")]
    public Sprite playerHaloSprite;
    public Sprite allyHaloSprite;
    public Sprite enemyHaloSprite;
    public Sprite eliteHaloSprite;
    public Sprite bossHaloSprite;
    [Header("Death")]
    public Sprite deathIcon;
    public float deathIconFadeInDur;
    public float deathIconFadeOutDur;
    public Color deathIconFadeColor;
    public float deathIconShakeStrength;
    public Vector2 deathIconBaseOffset;
    public Sprite onDeathSkillIcon;
    public Color onDeathSkillIconColor;
    [Header("Awareness")]
    public Sprite awarenessIcon;
    public float awarenessIconFadeOutDur;
    public Color awarenessIconColor;
    public Vector2 awarenessIconBaseOffset;
    [Header("Action")]
    public Sprite interactionIcon;
    public Sprite skillActionIcon;
    public Sprite skillActionIconAwareness;
    public Vector2 actionIconBaseOffset;
    public float actionIconBounceOffset;
    public float actionIconBounceDur;
    [Header("Tile effects")]
    public Vector2 tileEffectIconBaseScale;
    public Vector2 tileEffectIconBaseOffset;
    public float tileEffectIconBounceOffset;
    public float tileEffectIconBounceDur;
    public Ease tileEffectIconBounceEase;
    [Header("Cover")]
    public Sprite coverEffectSprite;
    public Color coverEffectColor;
    [Header("Restore AP")]
    public Sprite restoreApTileEffectSprite;
    public Sprite restoreApTileEffectIcon;
    public Color restoreApTileEffectColor;
    [Header("Enemy detection zone")]
    public Sprite enemyDetectionZoneTileEffectSprite;
    public Color enemyDetectionZoneTileEffectColor;
    [Header("Line of sight")]
    public Sprite lineOfSightSprite;
    public Color lineOfSightColor;
    /// <summary>
    /// Nothing here limits this opacity to the 0 to 1 range.
    /// </summary>
    public float offLineOfSightEntityOpacity;
}

/*
 * Shows coloured, often animated sprite markers over grid tiles, taking prefab instances from a
 * pool that only grows and returning them when a group is released. DisplayTileEffects hands a
 * tile list to a coroutine, which takes one pooled instance per tile and places it at the tile's
 * isometric position. Each instance gets a depth offset based on how many groups are live, and the
 * tiles are wrapped in a TileEffectGroup stored under an integer id and then activated. That id is
 * the caller's handle for moving, highlighting and releasing the group. Activation chooses the
 * sprite, sorting order, colour and an optional looping DOTween tween for each tile from the
 * effect type and the settings object passed to Initialize, which must run before any other call
 * because it creates the pool and the group table.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class TileVisualEffectManager : MonoBehaviour
{
    public const float DAMAGE_FADE_DURATION = 0.2f;
    public const float DAMAGE_FLASH_DURATION = 0.1f;
    public const float TURN_SELECTOR_FADED_DURATION = 0.4f;
    public const float RAYCAST_FADE_DURATION = 0.4f;
    public const float EXIT_FADE_DURATION = 1.0f;
    /// <summary>
    /// Length of one cycle of the looping scale punch used by LOCKED_MOVEMENT and
    /// ACTION_TILE_RAYCAST.
    /// </summary>
    public const float ACTION_RAYCAST_PUNCH_DURATION = 1.0f;

    public readonly Color DAMAGE = new Color(1f, 0.1f, 0.8f, 0.5f);
    public readonly Color DAMAGE_FLASH = new Color(1f, 1f, 1f, .6f);
    public readonly Color FADED_DAMAGE = new Color(1f, 0.1f, 0.8f, 0.3f);
    public readonly Color PLAYER_TURN = new Color(0, 0.85f, 1f, 1.6f);
    public readonly Color AI_TURN = new Color(1f, 0.1f, 0.3f, 1.6f);
    public readonly Color VALID_RAYCAST = new Color(1f, 1f, 1f, 0.5f);
    public readonly Color INVALID_RAYCAST = new Color(0.9f, 0.1f, 0.2f, 0.5f);
    public readonly Color FADED_VALID_RAYCAST = new Color(1f, 1f, 1f, .4f);
    public readonly Color FADED_INVALID_RAYCAST = new Color(0.9f, 0.1f, 0.2f, 0.3f);
    public readonly Color SKILL_RAYCAST_RANGE = new Color(1f, .7f, 0f, .5f);
    public readonly Color EXIT_TILE = new Color(1f, .45f, .1f, .7f);
    public readonly Color FADED_EXIT_TILE = new Color(1f, .45f, .1f, .5f);
    public readonly Color ENTITY_RAYCAST = new Color(1f, 1f, 1f, 0.5f);
    public readonly Color FADED_ENTITY_RAYCAST = new Color(1f, 1f, 1f, 0.3f);
    public readonly Color MOUSE_RAYCAST = new Color(1f, 1f, 1f, 0.7f);

    /// <summary>
    /// A negative punch shrinks the tile by up to a tenth on each axis before it springs back to
    /// its starting scale.
    /// </summary>
    public readonly Vector3 ACTION_RAYCAST_PUNCH_SCALE = new Vector3(-0.1f, -0.1f, -0.1f);
    /// <summary>
    /// Worked example: tiles placed while three groups are registered sit at z = -0.3, and tiles
    /// placed with none registered sit at z = 0.
    /// </summary>
    public const float Z_SHIFT_PER_ACTIVE_GROUP = -0.1f; // Fixes sorting issues for groups of different durations

    [SerializeField] GameObject tileEffectPrefab;
    TranspoRaycastScriptableObject transpoRaycastSo;

    public Sprite tileEffectSprite;
    public Sprite tinyTileEffectSprite;
    public Sprite hollowEffectSprite;
    public Sprite actionHollowEffectSprite;

    public Sprite movementActionSprite;
    public Sprite skillActionSprite;

    List<TileEffectType> noOverlapTypes;

    /// <summary>
    /// Live groups keyed by id. An entry is added when a group is shown and removed on release, so
    /// the count of this table sets the depth offset of the next group.
    /// </summary>
    Dictionary<int, TileEffectGroup> instantiatedTileEffectGroups;
    /// <summary>
    /// Idle pooled instances. The stack size always equals instantiatedEffectsCount minus
    /// usedEffects.
    /// </summary>
    Stack<GameObject> tileEffectPrefabInstances;

    Transform tileEffectParent;

    private const int INITIAL_INSTANCE_NUMBER = 50; // Temporairement a 50 pour etre sur que ca warmup au debut
    /// <summary>
    /// Base sorting order; each type draws at this plus 0 to 4. For example, skill raycasts (5)
    /// sort above the range tint (3), and the range tint sorts above exit tiles (1).
    /// </summary>
    private const int FEEDBACK_LAYER = 1;

    /// <summary>
    /// Number of instances currently handed out to groups.
    /// </summary>
    int usedEffects;
    /// <summary>
    /// Number of instances ever created; it never goes down, because instances are never destroyed.
    /// </summary>
    int instantiatedEffectsCount;
    /// <summary>
    /// Id the next group will receive. It only increases between Initialize calls, so a released id
    /// is not handed out again.
    /// </summary>
    int currentTileEffectGroupId;

    public enum TileEffectType
    {
        SKILL_ACTIVATION,
        DELAYED_OFFENSE_SKILL,
        DELAYED_DEFENSE_SKILL,
        DELAYED_NEUTRAL_SKILL,
        PLAYER_TURN_SELECTION,
        AI_TURN_SELECTION,
        ALLY_TURN_SELECTION,
        PLAYER_HALO,
        ALLY_HALO,
        ENEMY_HALO,
        ELITE_HALO,
        BOSS_HALO,
        VALID_MOV_RAYCAST,
        INVALID_MOV_RAYCAST,
        OFFENSE_SKILL_RAYCAST,
        DEFENSE_SKILL_RAYCAST,
        NEUTRAL_SKILL_RAYCAST,
        INVALID_SKILL_RAYCAST,
        SKILL_RAYCAST_RANGE,
        EXIT_TILE,
        ENTITY_RAYCAST,
        TILE_RAYCAST,
        ACTION_TILE_RAYCAST,
        TILE_EFFECT_COVER,
        TILE_EFFECT_RESTORE_AP,
        DASH_PASSAGE,
        DETECTION_ZONE,
        LINE_OF_SIGHT,
        ON_DEATH_SKILL,
        LOCKED_MOVEMENT,
        ENEMY_TARGETED_TILE,
        NONE
    }

    /// <summary>
    /// Returns 0 before Initialize has created the table.
    /// </summary>
    public int GetInstantiatedGroupCount => instantiatedTileEffectGroups?.Count ?? 0;

    public void Initialize(TranspoRaycastScriptableObject transpoRaycastSo)
    {
        this.transpoRaycastSo = transpoRaycastSo;
        // Reserves room for 1000 tweeners and 50 sequences up front, so DOTween does not have to
        // grow these during play when many tiles run looping tweens.
        DOTween.SetTweensCapacity(1000, INITIAL_INSTANCE_NUMBER);
        tileEffectParent = transform;
        instantiatedTileEffectGroups = new Dictionary<int, TileEffectGroup>();
        tileEffectPrefabInstances = new Stack<GameObject>();
        usedEffects = 0;
        currentTileEffectGroupId = 0;
        // Warmup
        for (int i = 0; i < INITIAL_INSTANCE_NUMBER; ++i)
        {
            // Fills the pool with 50 inactive instances, so the first groups are served from the
            // stack instead of calling Instantiate.
            InstantiateNewTileEffect();
        }

        noOverlapTypes = new List<TileEffectType> { TileEffectType.DETECTION_ZONE };
    }

    /// <summary>
    /// The current counter value is read here and passed to the coroutine, which registers the
    /// group under it and advances the counter. With displayTime above zero the group releases
    /// itself after that many seconds.
    /// </summary>
    public int DisplayTileEffects(List<Position2D> affectedTiles, TileEffectType type, int displayTime = 0)
    {
        int groupId = currentTileEffectGroupId;
        // Starts empty, so groups shown through this method have no highlight-only tiles.
        HashSet<Position2D> highlightOnlyPositions = new();
        CoroutineManager.Instance.CallCoroutine(DisplayTileEffectsRoutine(groupId, affectedTiles, highlightOnlyPositions, type, displayTime));
        return groupId;
    }

    public void ReleaseTileEffects(int id)
    {
        // Unknown or already released ids are ignored, so a timed release that comes after a
        // manual one does nothing.
        if (!instantiatedTileEffectGroups.ContainsKey(id)) return;
        // Deactivate returns every instance to the pool before the entry is dropped.
        instantiatedTileEffectGroups[id].Deactivate();
        instantiatedTileEffectGroups.Remove(id);
    }

    public void MoveTileEffect(int id, Position2D position)
    {
        // The dictionary indexer throws KeyNotFoundException for an id that is not registered.
        instantiatedTileEffectGroups[id].MoveTo(position);
    }

    public void ToggleTileEffectHighlight(int id, bool isOn)
    {
        // Throws for an unknown id. Calls with true and false should alternate, because each call
        // shifts the sorting order once.
        instantiatedTileEffectGroups[id].ToggleHighlight(isOn);
    }

    /// <summary>
    /// Maps an alignment to the pulsing delayed marker. A lone Defense or Offense flag gets its own
    /// colour, and both flags or all bits set get the neutral look. Any other value falls back to
    /// the one-shot SKILL_ACTIVATION flash.
    /// </summary>
    public TileEffectType GetDelayedTileEffectTypeFromEffectAligment(Mitevel.Transposition.EffectAlignment alignment)
    {
        return alignment switch
        {
            EffectAlignment.Defense => TileEffectType.DELAYED_DEFENSE_SKILL,
            EffectAlignment.Offense => TileEffectType.DELAYED_OFFENSE_SKILL,
            (EffectAlignment)~0 or (EffectAlignment.Defense | EffectAlignment.Offense) => TileEffectType.DELAYED_NEUTRAL_SKILL,
            _ => TileEffectType.SKILL_ACTIVATION
        };
    }

    /// <summary>
    /// Uses the same matching as the delayed variant but returns the bouncing raycast types.
    /// </summary>
    public TileEffectType GetTileEffectTypeFromEffectAligment(Mitevel.Transposition.EffectAlignment alignment)
    {
        return alignment switch
        {
            EffectAlignment.Defense => TileEffectType.DEFENSE_SKILL_RAYCAST,
            EffectAlignment.Offense => TileEffectType.OFFENSE_SKILL_RAYCAST,
            (EffectAlignment)~0 or (EffectAlignment.Defense | EffectAlignment.Offense) => TileEffectType.NEUTRAL_SKILL_RAYCAST,
            _ => TileEffectType.SKILL_ACTIVATION
        };
    }

    /// <summary>
    /// One displayed set of tiles sharing a type. activeTweeners is kept parallel to
    /// tileEffectCollection, with one entry (possibly null) per tile in the same order. Deactivate
    /// and ToggleHighlight index both lists with the same i, so Activate must have run before
    /// either is called.
    /// </summary>
    class TileEffectGroup
    {
        TileVisualEffectManager tileVisualEffectManager;
        HashSet<Position2D> affectedPositions;
        HashSet<Position2D> highlightOnlyPositions;
        List<TileEffect> tileEffectCollection;
        TileEffectType type;

        /// <summary>
        /// Colour restored when the highlight is switched off; Color.clear means nothing has been
        /// cached yet.
        /// </summary>
        Color _cachedTileEffectTint;
        List<Tweener> activeTweeners;

        /// <summary>
        /// Sorting-order bump applied while highlighted: 2 for delayed skills, 1 for detection
        /// zones and 0 for every other type.
        /// </summary>
        int _highlightLayerShift;

        public TileEffectGroup(List<TileEffect> tileEffectCollection, HashSet<Position2D> highlightOnlyPositions, TileEffectType type, TileVisualEffectManager tileVisualEffectManager)
        {
            this.tileEffectCollection = tileEffectCollection;
            this.highlightOnlyPositions = highlightOnlyPositions;
            // Holds the positions for ContainsPos lookups; duplicate positions in the input
            // collapse to one entry.
            affectedPositions = new();
            foreach (TileEffect te in tileEffectCollection)
            {
                affectedPositions.Add(te.position);
            }
            this.type = type;
            this.tileVisualEffectManager = tileVisualEffectManager;
            activeTweeners = new List<Tweener>();
        }

        /// <summary>
        /// Sets up every tile for the group's type and starts its tween. Tiles must already be at
        /// their world position, because the bounce types read the current y as the bottom of their
        /// motion.
        /// </summary>
        public void Activate()
        {
            // Needs to be reset each reactivation
            _cachedTileEffectTint = Color.clear;
            _highlightLayerShift = 0;

            for (int i = 0; i < tileEffectCollection.Count; ++i)
            {
                TileEffect tEf = tileEffectCollection[i];
                tEf.gameobject.SetActive(true);
                // Stays null for static types; the null is still stored below so the indices stay
                // aligned.
                Tweener pulseTweener = null;
                switch (type)
                {
                    case TileEffectType.SKILL_ACTIVATION:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.activatedSkillAoeSprite, FEEDBACK_LAYER + 2);
                        tEf.spriteRenderer.color = Color.clear;
                        // Fades from transparent to the flash colour and back once. After its two
                        // yoyo loops the tween completes on its own.
                        pulseTweener = tEf.spriteRenderer.DOColor(tileVisualEffectManager.transpoRaycastSo.skillActivationFlashColor, tileVisualEffectManager.transpoRaycastSo.skillActivationFlashDur).SetLoops(2, LoopType.Yoyo);
                        break;
                    case TileEffectType.DELAYED_OFFENSE_SKILL:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 1);
                        Color offDelColor = tileVisualEffectManager.transpoRaycastSo.offenseSkillAoeRaycastColor;
                        // Starts at the low alpha of the range and fades to the high one, looping
                        // forever, while keeping the offense colour's RGB. With a range of (0.2,
                        // 0.6), the tile breathes between 20% and 60% opacity.
                        tEf.spriteRenderer.color = new Color(offDelColor.r, offDelColor.g, offDelColor.b, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.x);
                        pulseTweener = tEf.spriteRenderer.DOFade(tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.y, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimDur).SetLoops(-1, LoopType.Yoyo);
                        // Delayed markers sit at order 2, so a highlight lifts them to 4, which is
                        // still under the raycast types at 5.
                        _highlightLayerShift = 2;
                        break;
                    case TileEffectType.DELAYED_DEFENSE_SKILL:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 1);
                        Color defDelColor = tileVisualEffectManager.transpoRaycastSo.defenseSkillAoeRaycastColor;
                        tEf.spriteRenderer.color = new Color(defDelColor.r, defDelColor.g, defDelColor.b, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.x);
                        pulseTweener = tEf.spriteRenderer.DOFade(tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.y, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimDur).SetLoops(-1, LoopType.Yoyo);
                        _highlightLayerShift = 2;
                        break;
                    case TileEffectType.DELAYED_NEUTRAL_SKILL:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 1);
                        Color mixDelColor = tileVisualEffectManager.transpoRaycastSo.mixedSkillAoeRaycastColor;
                        tEf.spriteRenderer.color = new Color(mixDelColor.r, mixDelColor.g, mixDelColor.b, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.x);
                        pulseTweener = tEf.spriteRenderer.DOFade(tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimAlphaRange.y, tileVisualEffectManager.transpoRaycastSo.delayedSkillAoeAnimDur).SetLoops(-1, LoopType.Yoyo);
                        _highlightLayerShift = 2;
                        break;
                    case TileEffectType.PLAYER_TURN_SELECTION:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.inTurnSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.playerInTurnColor;
                        break;
                    case TileEffectType.AI_TURN_SELECTION:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.inTurnSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.enemyInTurnColor;
                        break;
                    case TileEffectType.ALLY_TURN_SELECTION:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.inTurnSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.allyInTurnColor;
                        break;
                    case TileEffectType.PLAYER_HALO:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.playerHaloSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.playerInTurnColor;
                        break;
                    case TileEffectType.ENEMY_HALO:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.enemyHaloSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.enemyInTurnColor;
                        break;
                    case TileEffectType.ELITE_HALO:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.eliteHaloSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.enemyInTurnColor;
                        break;
                    case TileEffectType.BOSS_HALO:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.bossHaloSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.enemyInTurnColor;
                        break;
                    case TileEffectType.ALLY_HALO:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.allyHaloSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.allyInTurnColor;
                        break;
                    case TileEffectType.OFFENSE_SKILL_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 4);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.offenseSkillAoeRaycastColor;
                        float offBounceY = tEf.gameobject.transform.position.y;
                        // Bounces between the tile's placed height and that height plus the
                        // configured offset, forever, with the configured ease.
                        pulseTweener = tEf.gameobject.transform.DOMoveY(offBounceY + tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceOffset, tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceDur).SetLoops(-1, LoopType.Yoyo).SetEase(tileVisualEffectManager.transpoRaycastSo.skillTileRaycastEase);
                        break;
                    case TileEffectType.DEFENSE_SKILL_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 4);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.defenseSkillAoeRaycastColor;
                        float defBounceY = tEf.gameobject.transform.position.y;
                        pulseTweener = tEf.gameobject.transform.DOMoveY(defBounceY + tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceOffset, tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceDur).SetLoops(-1, LoopType.Yoyo).SetEase(tileVisualEffectManager.transpoRaycastSo.skillTileRaycastEase);
                        break;
                    case TileEffectType.NEUTRAL_SKILL_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 4);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.mixedSkillAoeRaycastColor;
                        float mixBounceY = tEf.gameobject.transform.position.y;
                        pulseTweener = tEf.gameobject.transform.DOMoveY(mixBounceY + tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceOffset, tileVisualEffectManager.transpoRaycastSo.skillTileRaycastBounceDur).SetLoops(-1, LoopType.Yoyo).SetEase(tileVisualEffectManager.transpoRaycastSo.skillTileRaycastEase);
                        break;
                    case TileEffectType.INVALID_SKILL_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.skillAoeSprite, FEEDBACK_LAYER + 3);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.invalidSkillRaycastColor;
                        break;

                    case TileEffectType.SKILL_RAYCAST_RANGE:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.rangeSprite, FEEDBACK_LAYER + 2);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.skillRangeRaycastColor;
                        break;
                    case TileEffectType.DETECTION_ZONE:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.enemyDetectionZoneTileEffectSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.enemyDetectionZoneTileEffectColor;
                        // A highlight lifts detection zones from order 2 to 3.
                        _highlightLayerShift = 1;
                        break;
                    case TileEffectType.LINE_OF_SIGHT:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.lineOfSightSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.lineOfSightColor;
                        break;
                    case TileEffectType.ON_DEATH_SKILL:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.onDeathSkillIcon, FEEDBACK_LAYER + 3);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.onDeathSkillIconColor;
                        break;
                    case TileEffectType.DASH_PASSAGE:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.dashTileHighlightRaycastSprite, FEEDBACK_LAYER + 2);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.dashTileHighlightRaycastColor;
                        break;
                    case TileEffectType.EXIT_TILE:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.exitTileSprite, FEEDBACK_LAYER + 0);
                        Color col = tileVisualEffectManager.transpoRaycastSo.exitTileColor;
                        tEf.spriteRenderer.color = new Color(col.r, col.g, col.b, tileVisualEffectManager.transpoRaycastSo.exitTileAlphaRange.x);
                        // Uses the same breathing fade as the delayed skills, between the two
                        // exitTileAlphaRange values.
                        pulseTweener = tEf.spriteRenderer.DOFade(tileVisualEffectManager.transpoRaycastSo.exitTileAlphaRange.y, tileVisualEffectManager.transpoRaycastSo.exitTileFadeAnimationDur).SetLoops(-1, LoopType.Yoyo);
                        break;
                    case TileEffectType.ENTITY_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.hoveredEntitySprite, FEEDBACK_LAYER + 2);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.actionRaycastColor;
                        break;
                    case TileEffectType.TILE_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.baseTileRaycastSprite, FEEDBACK_LAYER + 0);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.baseTileRaycastColor;
                        break;
                    case TileEffectType.LOCKED_MOVEMENT:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.lockedMovementSprite, FEEDBACK_LAYER + 0);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.lockedMovementSpriteColor;
                        // Scale is reset first so the punch is measured from normal size, not from
                        // a size left over from an earlier use of this pooled object.
                        tEf.gameobject.transform.localScale = Vector3.one;
                        pulseTweener = tEf.gameobject.transform.DOPunchScale(tileVisualEffectManager.ACTION_RAYCAST_PUNCH_SCALE, ACTION_RAYCAST_PUNCH_DURATION, 0, 1).SetLoops(-1, LoopType.Yoyo);
                        break;
                    case TileEffectType.ACTION_TILE_RAYCAST:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.actionSprite, FEEDBACK_LAYER + 2);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.actionRaycastColor;
                        tEf.gameobject.transform.localScale = Vector3.one;
                        pulseTweener = tEf.gameobject.transform.DOPunchScale(tileVisualEffectManager.ACTION_RAYCAST_PUNCH_SCALE, ACTION_RAYCAST_PUNCH_DURATION, 0, 1).SetLoops(-1, LoopType.Yoyo);
                        break;
                    case TileEffectType.TILE_EFFECT_COVER:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.coverEffectSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.coverEffectColor;
                        break;
                    case TileEffectType.TILE_EFFECT_RESTORE_AP:
                        tEf.SetSpriteAndLayer(tileVisualEffectManager.transpoRaycastSo.restoreApTileEffectSprite, FEEDBACK_LAYER + 1);
                        tEf.spriteRenderer.color = tileVisualEffectManager.transpoRaycastSo.restoreApTileEffectColor;
                        break;
                    default:
                        // Types with no look of their own (valid and invalid movement, enemy
                        // targeted tile, none) hide the pooled tile rather than show the sprite
                        // and colour of its last use.
                        tEf.spriteRenderer.color = Color.clear;
                        break;
                }

                // Highlight-only tiles stay invisible with a paused tween until
                // ToggleHighlight(true) shows them and resumes the tween.
                if (highlightOnlyPositions.Contains(tEf.position))
                {
                    if (pulseTweener != null) pulseTweener.Pause();
                    tEf.spriteRenderer.color = Color.clear;
                }

                // Added for every tile, nulls included, to keep activeTweeners the same length as
                // the tile list.
                activeTweeners.Add(pulseTweener);
            }
        }

        /// <summary>
        /// Stops tweens, resets scale, hides each instance and returns it to the pool. The group
        /// must not be used afterwards, because its objects may already belong to another group.
        /// </summary>
        public void Deactivate()
        {
            for (int i = 0; i < tileEffectCollection.Count; ++i)
            {
                // A finished tween, such as the completed skill flash, is no longer active and is
                // skipped.
                if (activeTweeners[i] != null && activeTweeners[i].IsActive())
                {
                    activeTweeners[i].Kill();
                }

                GameObject go = tileEffectCollection[i].gameobject;
                // A punch tween killed mid-cycle can leave the scale off, so the scale is reset
                // before the instance goes back to the pool.
                go.transform.localScale = Vector3.one;
                go.SetActive(false);

                tileVisualEffectManager.ReleasePrefabInstance(go);
            }

            // Cleared so that a later Activate rebuilds the list from index 0.
            activeTweeners.Clear();
        }

        public void MoveTo(Position2D position)
        {
            // Only single-tile groups can move; larger groups log an error and stay where they
            // are.
            if (tileEffectCollection.Count > 1)
            {
                WLog.LogError("Moving effect groups is not yet implemented", WLog.LogLevel.fundamental);
                return;
            }

            TileEffect tileEffect = tileEffectCollection[0];
            tileEffect.position = position;

            // The lookup set is replaced along with the tile's position, so ContainsPos reports
            // only the new tile.
            affectedPositions.Clear();
            affectedPositions.Add(position);

            // Update world position
            Vector3 iWP = new Vector3(0f, 0f, tileVisualEffectManager.GetInstantiatedGroupCount * Z_SHIFT_PER_ACTIVE_GROUP);
            tileEffect.gameobject.transform.position = IsometricWorldManager.Instance.CoordinatesToIsometricPos(position.x, position.y);
            tileEffect.gameobject.transform.position += iWP;
        }

        /// <summary>
        /// Switching on turns every tile white, keeping the first tile's alpha, and raises sorting
        /// by _highlightLayerShift. Switching off restores the cached tint and lowers sorting by
        /// the same amount.
        /// </summary>
        public void ToggleHighlight(bool isOn)
        {
            if (tileEffectCollection == null || tileEffectCollection.Count == 0)
                return;

            if (isOn)
            {
                var color = tileEffectCollection[0].spriteRenderer.color;
                // Only the first switch-on after Activate caches a tint, so repeated on calls do
                // not overwrite the saved tint with white.
                if (_cachedTileEffectTint == Color.clear) _cachedTileEffectTint = color;
                var newColor = Color.white;
                newColor.a = color.a;
                for (int i = 0; i < tileEffectCollection.Count; i++)
                {
                    var tileEffect = tileEffectCollection[i];
                    tileEffect.spriteRenderer.color = newColor;
                    tileEffect.spriteRenderer.sortingOrder += _highlightLayerShift;
                    // TogglePause resumes the paused tween of a highlight-only tile here, and the
                    // matching call in the off branch pauses it again.
                    if (highlightOnlyPositions.Contains(tileEffect.position) && activeTweeners[i] != null) activeTweeners[i].TogglePause();
                }
            }
            else
            {
                for (int i = 0; i < tileEffectCollection.Count; i++)
                {
                    var tileEffect = tileEffectCollection[i];
                    tileEffect.spriteRenderer.color = _cachedTileEffectTint;
                    tileEffect.spriteRenderer.sortingOrder -= _highlightLayerShift;
                    if (highlightOnlyPositions.Contains(tileEffect.position) && activeTweeners[i] != null) activeTweeners[i].TogglePause();
                }
            }
        }

        public bool ContainsPos(Position2D pos)
        {
            // True if the group covers pos; after MoveTo this is the new tile only.
            return affectedPositions.Contains(pos);
        }
    }

    /// <summary>
    /// Pairs one pooled instance with the grid position it marks and with its SpriteRenderer.
    /// </summary>
    class TileEffect
    {
        public Position2D position;
        public GameObject gameobject;
        public SpriteRenderer spriteRenderer;

        public void SetSpriteAndLayer(Sprite newSprite, int sortingOrder)
        {
            // Sorting order is set on every call, but the sprite is assigned only when it changes,
            // since pooled objects often come back with the same sprite.
            spriteRenderer.sortingOrder = sortingOrder;
            if (spriteRenderer.sprite != newSprite)
            {
                spriteRenderer.sprite = newSprite;
            }
        }

        public TileEffect(Position2D position, GameObject gameobject)
        {
            this.position = position;
            this.gameobject = gameobject;
            // Fetched once here; the prefab must carry a SpriteRenderer for every later colour and
            // sprite call.
            spriteRenderer = gameobject.GetComponent<SpriteRenderer>();
        }
    }

    private IEnumerator DisplayTileEffectsRoutine(int id, List<Position2D> affectedTiles, HashSet<Position2D> highlightOnlyPositions, TileEffectType type, int displayTime)
    {
        int affectedTilesCount = affectedTiles.Count;
        List<TileEffect> tEfList = new List<TileEffect>();

        // Computed once, before this group is registered, so every tile in the group shares one
        // depth. With no groups live it is 0; with four it is -0.4.
        Vector3 iWP = new Vector3(0f, 0f, GetInstantiatedGroupCount * Z_SHIFT_PER_ACTIVE_GROUP);
        for (int i = 0; i < affectedTilesCount; ++i)
        {
            GameObject tileEffectGameObject = GetPrefabInstance();
            tileEffectGameObject.transform.position = IsometricWorldManager.Instance.CoordinatesToIsometricPos(affectedTiles[i].x, affectedTiles[i].y);
            tileEffectGameObject.transform.position += iWP;
            tEfList.Add(new TileEffect(affectedTiles[i], tileEffectGameObject));
        }

        TileEffectGroup tileEffectGroup = new TileEffectGroup(tEfList, highlightOnlyPositions, type, this);

        // Dictionary.Add throws if the id is already present. The counter is advanced right after,
        // so the next group gets a new id.
        instantiatedTileEffectGroups.Add(id, tileEffectGroup);
        currentTileEffectGroupId++;

        // Activation comes after positioning so that bounce tweens start from each tile's placed
        // height.
        tileEffectGroup.Activate();

        // displayTime is in whole seconds; zero or less leaves the group up until it is released
        // by id.
        if (displayTime > 0)
        {
            yield return new WaitForSeconds(displayTime);

            // Does nothing if the group was already released by id during the wait.
            ReleaseTileEffects(id);
        }
    }

    GameObject GetPrefabInstance()
    {
        // Grows the pool by one when every created instance is in use. For example, with all 50
        // warm-up objects out, the 51st request instantiates one more before popping.
        if (usedEffects >= instantiatedEffectsCount)
        {
            InstantiateNewTileEffect();
        }
        ++usedEffects;
        return tileEffectPrefabInstances.Pop();
    }

    void ReleasePrefabInstance(GameObject prefabInstance)
    {
        // The pool never shrinks; returned instances wait on the stack for the next group.
        tileEffectPrefabInstances.Push(prefabInstance);
        --usedEffects;
    }

    void InstantiateNewTileEffect()
    {
        // Each instance is created inactive under this manager's transform and pushed as idle, and
        // it appears only when a group activates it.
        GameObject newTileEffect = Instantiate(tileEffectPrefab);
        newTileEffect.transform.SetParent(tileEffectParent);
        newTileEffect.SetActive(false);

        tileEffectPrefabInstances.Push(newTileEffect);
        ++instantiatedEffectsCount;
    }
}

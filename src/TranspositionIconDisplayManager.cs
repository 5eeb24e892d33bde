/*
 * Pools sprite icons shown over the isometric transposition grid and animates them with DOTween
 * according to their type. Initialize must run first: it stores the three configuration assets,
 * builds the per-type table of sprite, color, scale, offset and sorting order, and fills the pool.
 * DisplayIcon takes an instance, applies its table entry, starts type-specific tweens and records
 * them against the icon. ReleaseObject returns it, which kills those tweens, hides it and moves it
 * back under the manager. Death and awareness icons release themselves when their fade completes.
 */
using System.Collections.Generic;
using Mitevel.Patterns;
using UnityEngine;
using Mitevel.Basics;

using DG.Tweening;
using Mitevel.Transposition;

public class TranspositionIconDisplayManager : ObjectPool<TranspoIcon>
{
    /// <summary>
    /// Passed to InitializePool at the end of Initialize.
    /// </summary>
    [SerializeField] int _initialInstanceCount = 10;

    [SerializeField] private GameObject _iconTemplate;

    TranspoRaycastScriptableObject _transpoRaycastSo;
    UIGraphicsScriptableObject _uiGraphicsSo;
    IconsScriptableObject _iconsSo;

    /// <summary>
    /// Tweens started for each displayed icon, death icons having three. DisplayIcon adds the entry
    /// with Dictionary.Add, which throws if the icon already has one, so an icon must be released
    /// before it is shown again.
    /// </summary>
    Dictionary<TranspoIcon, List<Tween>> _iconTweens;

    /// <summary>
    /// Only types present in _iconData can be displayed; floatingEffect and None have no table
    /// entry, so DisplayIcon's lookup throws KeyNotFoundException for them.
    /// </summary>
    public enum TranspoIconType
    {
        movement, offense, defense, mixed, exit_right, exit_top, exit_left, exit_bot, death, awareness, skillAction, skillActionAwareness, interactionAction, effectOnTile, floatingTileEffect, floatingEffect, resistant, None
    }

    Dictionary<TranspoIconType, TranspoIconData> _iconData;

    public void Initialize( TranspoRaycastScriptableObject transpoRaycastSo, UIGraphicsScriptableObject uiGraphicsSo, IconsScriptableObject iconsSo )
    {
        _transpoRaycastSo = transpoRaycastSo;
        _uiGraphicsSo = uiGraphicsSo;
        _iconsSo = iconsSo;

        _iconTweens = new Dictionary<TranspoIcon, List<Tween>>();

        // Sorting orders layer the icons: effectOnTile at 2, movement and exits at 9, action and
        // floating tile-effect icons at 10, skill, death, awareness and resistant icons at 11. The
        // four exits share one sprite and differ only in scale sign, e.g. (-1,-1) mirrors it on
        // both axes for exit_left. The two effect types have no sprite here because DisplayIcon
        // picks it by effect name.
        _iconData = new Dictionary<TranspoIconType, TranspoIconData>()
        {
            { TranspoIconType.movement, new TranspoIconData( _transpoRaycastSo.movementIcon, _transpoRaycastSo.actionRaycastColor, Vector2.one, _transpoRaycastSo.movementIconBaseOffset, 9) },
            { TranspoIconType.offense, new TranspoIconData( _transpoRaycastSo.offenseIcon, _transpoRaycastSo.offenseSkillIconColor, Vector2.one, _transpoRaycastSo.skillIconBaseOffset, 11) },
            { TranspoIconType.defense, new TranspoIconData( _transpoRaycastSo.defenseIcon, _transpoRaycastSo.defenseSkillIconColor, Vector2.one, _transpoRaycastSo.skillIconBaseOffset, 11) },
            { TranspoIconType.mixed, new TranspoIconData( _transpoRaycastSo.mixedIcon, _transpoRaycastSo.mixedSkillIconColor, Vector2.one, _transpoRaycastSo.skillIconBaseOffset, 11) },
            { TranspoIconType.exit_right, new TranspoIconData( _transpoRaycastSo.exitTileIcon, _transpoRaycastSo.exitTileIconColor, Vector2.one, _transpoRaycastSo.exitTileIconBaseOffset, 9) },
            { TranspoIconType.exit_top, new TranspoIconData( _transpoRaycastSo.exitTileIcon, _transpoRaycastSo.exitTileIconColor, new Vector2(-1,1), _transpoRaycastSo.exitTileIconBaseOffset, 9) },
            { TranspoIconType.exit_left, new TranspoIconData( _transpoRaycastSo.exitTileIcon, _transpoRaycastSo.exitTileIconColor, new Vector2(-1,-1), _transpoRaycastSo.exitTileIconBaseOffset, 9) },
            { TranspoIconType.exit_bot, new TranspoIconData( _transpoRaycastSo.exitTileIcon, _transpoRaycastSo.exitTileIconColor, new Vector2(1,-1), _transpoRaycastSo.exitTileIconBaseOffset, 9) },
            { TranspoIconType.death, new TranspoIconData( _transpoRaycastSo.deathIcon, Color.white, Vector2.one, _transpoRaycastSo.deathIconBaseOffset, 11) },
            { TranspoIconType.awareness, new TranspoIconData( _transpoRaycastSo.awarenessIcon, _transpoRaycastSo.awarenessIconColor, Vector2.one, _transpoRaycastSo.awarenessIconBaseOffset, 11) },
            { TranspoIconType.skillAction, new TranspoIconData( _transpoRaycastSo.skillActionIcon, Color.clear, Vector2.one, _transpoRaycastSo.actionIconBaseOffset, 10) },
            { TranspoIconType.skillActionAwareness, new TranspoIconData( _transpoRaycastSo.skillActionIconAwareness, Color.clear, Vector2.one, _transpoRaycastSo.actionIconBaseOffset, 10) },
            { TranspoIconType.interactionAction, new TranspoIconData( _transpoRaycastSo.interactionIcon, Color.clear, Vector2.one, _transpoRaycastSo.actionIconBaseOffset, 10) },
            { TranspoIconType.effectOnTile, new TranspoIconData( null , Color.white, _transpoRaycastSo.pushPullDashIconScale, Vector2.zero, 2) },
            { TranspoIconType.floatingTileEffect, new TranspoIconData( null , Color.white, _transpoRaycastSo.tileEffectIconBaseScale, _transpoRaycastSo.tileEffectIconBaseOffset, 10) },
            { TranspoIconType.resistant, new TranspoIconData( _transpoRaycastSo.resistantIcon, _transpoRaycastSo.resistantIconColor, Vector2.one, _transpoRaycastSo.skillIconBaseOffset, 11) },
        };

        InitializePool(_initialInstanceCount);
    }

    /// <summary>
    /// Clones the template under this manager; its root needs a SpriteRenderer because TranspoIcon
    /// reads it with GetComponent. New icons start hidden.
    /// </summary>
    protected override TranspoIcon CreateNewInstanceInternal()
    {
        GameObject go = GameObject.Instantiate(_iconTemplate, transform);


        TranspoIcon newInstance = new TranspoIcon(go);
        newInstance.Toggle(false);

        return newInstance;
    }

    protected override void ReleaseInstanceInternal(TranspoIcon instance)
    {
        // Reparenting under the manager undoes any parent given to DisplayIcon, so destroying that
        // parent later does not destroy the pooled object.
        instance.sr.transform.SetParent(transform);

        instance.Toggle(false);

        // Kill any potential animations for this object
        if (_iconTweens.ContainsKey(instance))
        {
            // Completed non-looping tweens may already be killed by DOTween, hence the active
            // check; the infinite bounce loops would otherwise keep moving the hidden object.
            foreach (var tween in _iconTweens[instance])
            {
                if (tween.IsActive())
                {
                    tween.Kill();
                }
            }

            _iconTweens.Remove(instance);
        }

    }

    /// <summary>
    /// pos is a world position; the table offset and extraYOffset are added to it, e.g. pos (2,3)
    /// with offset (0,0.5) and extra 0.2 gives (2,3.7). effectName is read only by effectOnTile and
    /// floatingTileEffect.
    /// </summary>
    public TranspoIcon DisplayIcon(Vector2 pos, TranspoIconType type, float extraYOffset, Transform parent = null, string effectName = "")
    {
        TranspoIcon icon = GetInstance();

        TranspoIconData iconData = _iconData[type];

        icon.sr.sprite = iconData.iconSprite;
        icon.sr.color = iconData.iconColor;
        // The parent is set before the position, and position is world-space, so the icon lands at
        // pos whatever its parent.
        icon.sr.transform.SetParent(parent == null ? transform : parent);
        icon.sr.transform.position = pos + iconData.displayOffset + new Vector2(0, extraYOffset);
        icon.sr.sortingOrder = iconData.sortingOrder;

        icon.sr.transform.localScale = iconData.scale;

        List<Tween> tweens = new List<Tween>();

        // What extra effect we want to play if it's an action icon
        if (type == TranspoIconType.movement)
        {
            // Yoyo loops forever between the placed height and that height plus the bounce offset;
            // the target is computed from the position just applied.
            float origin = icon.sr.transform.position.y + _transpoRaycastSo.movementIconBounceOffset;
            tweens.Add(icon.sr.transform.DOMoveY(origin, _transpoRaycastSo.movementIconBounceDur).SetLoops(-1, LoopType.Yoyo));
        }
        else if (type == TranspoIconType.offense || type == TranspoIconType.defense || type == TranspoIconType.mixed)
        {
            float origin = icon.sr.transform.position.y + _transpoRaycastSo.skillIconBounceOffset;
            tweens.Add(icon.sr.transform.DOMoveY(origin, _transpoRaycastSo.skillIconBounceDur).SetLoops(-1, LoopType.Yoyo).SetEase(_transpoRaycastSo.skillIconBounceEase));
        }
        else if( type == TranspoIconType.exit_right || type == TranspoIconType.exit_top || type == TranspoIconType.exit_left || type == TranspoIconType.exit_bot )
        {
            float origin = icon.sr.transform.position.y + _transpoRaycastSo.exitTileIconBounceOffset;
            tweens.Add(icon.sr.transform.DOMoveY(origin, _transpoRaycastSo.exitTileIconBouncedDur).SetLoops(-1, LoopType.Yoyo));
        }
        else if (type == TranspoIconType.death)
        {
            // The color fade sets the lifetime: its completion releases the icon, and that release
            // kills the scale and shake tweens too.
            tweens.Add(
                icon.sr.DOColor(_transpoRaycastSo.deathIconFadeColor, _transpoRaycastSo.deathIconFadeOutDur).OnComplete (() => { ReleaseObject(icon); })
                );


            // Overrides the table scale just applied, so the icon grows from zero to 2 over the
            // fade-in time.
            icon.sr.transform.localScale = Vector3.zero;
            tweens.Add(icon.sr.transform.DOScale(2, _transpoRaycastSo.deathIconFadeInDur));
            tweens.Add(icon.sr.transform.DOShakePosition(_transpoRaycastSo.deathIconFadeOutDur, _transpoRaycastSo.deathIconShakeStrength));
        }
        else if (type == TranspoIconType.awareness)
        {
            // Fades from the table color to transparent, then releases itself.
            tweens.Add(
                icon.sr.DOFade(0, _transpoRaycastSo.awarenessIconFadeOutDur).OnComplete(() => { ReleaseObject(icon); })
                );
        }
        else if( type == TranspoIconType.skillAction || type == TranspoIconType.skillActionAwareness || type == TranspoIconType.interactionAction )
        {
            float origin = icon.sr.transform.position.y + _transpoRaycastSo.actionIconBounceOffset;
            tweens.Add(icon.sr.transform.DOMoveY(origin, _transpoRaycastSo.actionIconBounceDur).SetLoops(-1, LoopType.Yoyo));
        }
        else if (type == TranspoIconType.effectOnTile)
        {
            // The sprite comes from the effect name instead of the table, and no tween starts, so
            // the icon stays until released.
            icon.sr.sprite = _iconsSo.GetEffectIcon(effectName);
        }
        else if (type == TranspoIconType.floatingTileEffect)
        {
            WLog.Log("TranspoIconType.floatingEffect effect: " + effectName, WLog.LogLevel.fundamental);
            icon.sr.sprite = _iconsSo.GetTileEffectIcon(effectName);
            float origin = icon.sr.transform.position.y + _transpoRaycastSo.tileEffectIconBounceOffset;
            tweens.Add(icon.sr.transform.DOMoveY(origin, _transpoRaycastSo.tileEffectIconBounceDur).SetLoops(-1, LoopType.Yoyo).SetEase(_transpoRaycastSo.tileEffectIconBounceEase));
        }

        _iconTweens.Add(icon, tweens);

        icon.Toggle(true);

        return icon;
    }

    /// <summary>
    /// Converts grid coordinates to an isometric world position through the IsometricWorldManager
    /// singleton; effectName stays empty, so this overload is for types whose sprite comes from the
    /// table.
    /// </summary>
    public TranspoIcon DisplayIcon(Position2D pos, TranspoIconType type, float extraYOffset = 0f, Transform parent = null)
    {
        Vector3 posIso = Singleton<IsometricWorldManager>.Instance.CoordinatesToIsometricPos(pos.x, pos.y);
        return DisplayIcon(posIso, type, extraYOffset, parent);
    }

    /// <summary>
    /// Called by users of the manager and by the death and awareness completion callbacks.
    /// </summary>
    public void ReleaseObject(TranspoIcon instance)
    {
        ReleaseInstance(instance);
    }

    /// <summary>
    /// Alignment is treated as flags: Offense and Defense together map to mixed, while NONE and any
    /// other combination fall back to movement.
    /// </summary>
    public TranspoIconType GetIconTypeFromEffectAligment(EffectAlignment alignment)
    {
        switch( alignment )
        {
            case EffectAlignment.Defense: return TranspoIconType.defense;
            case EffectAlignment.Offense: return TranspoIconType.offense;
            case (EffectAlignment.Offense | EffectAlignment.Defense): return TranspoIconType.mixed;
            case EffectAlignment.NONE: return TranspoIconType.movement;
        }
        return TranspoIconType.movement;
    }

    private void OnDestroy()
    {
        // Null when Initialize never ran.
        if (_iconTweens == null)
            return;

        // Kill all active tweens
        foreach (List<Tween> list in _iconTweens.Values)
        {
            foreach (var tween in list)
            {
                if (tween.IsActive())
                {
                    tween.Kill();
                }
            }
        }

    }
}

/// <summary>
/// Wraps one pooled icon's SpriteRenderer; visibility is the active state of the renderer's
/// GameObject.
/// </summary>
public class TranspoIcon
{
    public SpriteRenderer sr;

    public void Toggle(bool state)
    {
        sr.gameObject.SetActive(state);
    }

    public TranspoIcon(GameObject go)
    {
        sr = go.GetComponent<SpriteRenderer>();
    }

    /// <summary>
    /// Leaves sr null, so Toggle and DisplayIcon cannot use this instance until sr is assigned.
    /// </summary>
    public TranspoIcon()
    {
        sr = null;
    }
}


/// <summary>
/// Per-type display settings read by DisplayIcon: scale becomes localScale and displayOffset is
/// added to the world position.
/// </summary>
[System.Serializable]
public class TranspoIconData
{
    public Sprite iconSprite;
    public Color iconColor;
    public Vector2 scale;
    public Vector2 displayOffset;
    public int sortingOrder;

    public TranspoIconData( Sprite iconSprite, Color iconColor, Vector2 scale, Vector2 displayOffset, int sortingOrder )
    {
        this.iconSprite = iconSprite;
        this.iconColor = iconColor;
        this.scale = scale;
        this.displayOffset = displayOffset;
        this.sortingOrder = sortingOrder;
    }
}

/*
 * Keeps one highlight state per entity and drives its tint, flat colour and emission through that
 * entity's animation object. Initialize must run first, since it creates the per-entity map.
 * SetEntityHighlight creates an entity's state on first use, and EntityHighlight then decides what
 * shows. Short temporary flashes (TakeDamage, Charge) run first-in first-out and win over the
 * lasting types. The lasting types stay queued, and the most recently set one resumes when no
 * flash is left. Base colours are a separate layer: they are multiplied together into the resting
 * tint that every reset returns to.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Mitevel.Patterns;
using Mitevel.Transposition;

public class EntityHighlightManager : MonoBehaviour
{
    
    private UIGraphicsScriptableObject uiGraphicsSo;
    private AnimationManager animationManager;
    
    /// <summary>
    /// HDR colours, so components above 1 are allowed. This lets the hover tint of 2 brighten the
    /// sprite instead of being clamped.
    /// </summary>
    [SerializeField][ColorUsage(true, true)] private Color _takeDamage = Color.white;
    [SerializeField][ColorUsage(true, true)] private Color _charge = new Color(0.6f, 0, 1f, 1f);
    [SerializeField][ColorUsage(true, true)] private Color _hoverHighlight = new Color(2f,2f,2f, 1f);
    [ColorUsage(true, true)] public Color doorHover = Color.white;
    [SerializeField] private float _takeDamageDuration = 0.15f;
    [SerializeField] private float _chargeDuration = 0.8f;
    
    /// <summary>
    /// Filled lazily by SetEntityHighlight and emptied per entity by DestroyEntityHighlight.
    /// </summary>
    private Dictionary<EntityID, EntityHighlight> activeHighlights;
    /// <summary>
    /// Values are single bits, so callers can OR several types together for Deactivate. None is bit
    /// 0, not zero.
    /// </summary>
    [System.Flags]
    public enum HighlightType
    {
        None = 1 << 0,
        AiHover = 1 << 1,
        PlayerHover = 1 << 2,
        TakeDamage = 1 << 3,
        Charge = 1 << 4,
        OffenseSkillTarget = 1 << 5,
        DefenseSkillTarget = 1 << 6,
        MixedSkillTarget = 1 << 7,
        DoorHover = 1 << 8
    }

    public void Initialize(AnimationManager animationManager, UIGraphicsScriptableObject uiGraphicsSo)
    {
        this.animationManager = animationManager;
        this.uiGraphicsSo = uiGraphicsSo;
        activeHighlights = new Dictionary<EntityID, EntityHighlight>();
    }

    
    /// <summary>
    /// The first call for an entity fetches its animation object once and keeps it for the lifetime
    /// of the entry.
    /// </summary>
    public void SetEntityHighlight(EntityID entityId, HighlightType type)
    {
        if (!activeHighlights.ContainsKey(entityId))
        {
            activeHighlights.Add(entityId, new EntityHighlight(this, animationManager.GetAnimationObject(entityId)));
        }
        activeHighlights[entityId].SetHighlight(type);
    }

    public void RemoveBaseColor(EntityID entityId, HighlightType type)
    {
        activeHighlights[entityId].RemoveBaseHighlight(type);
    }

    
    /// <summary>
    /// With the default None, everything on the entity is cleared and its queues are emptied.
    /// Otherwise each set bit is removed on its own. Unknown or unreal ids are ignored.
    /// </summary>
    public void DisableEntityHighlight(EntityID entityId, HighlightType typeToRemove = HighlightType.None)
    {
        if (!entityId.IsReal())
        {
            return;
        }
        if (!activeHighlights.ContainsKey(entityId))
        {
            return;
        }
        activeHighlights[entityId].Deactivate(typeToRemove);
    }

    public bool HasActiveHighlight(EntityID entityId, HighlightType type)
    {
        if (!activeHighlights.ContainsKey(entityId))
        {
            return false;
        }

        return activeHighlights[entityId].HasHighlight(type);
    }

    /// <summary>
    /// Returns null when the entity has no entry, otherwise a new array of the base-colour keys.
    /// </summary>
    public HighlightType[] GetEntityBaseHighlights(EntityID entityId)
    {
        if (!activeHighlights.ContainsKey(entityId))
        {
            return null;
        }

        if (activeHighlights[entityId].baseColorMap == null)
        {
            return null;
        }

        return activeHighlights[entityId].baseColorMap.Keys.ToArray();
    }

    /// <summary>
    /// Clears graphics and queues before dropping the entry, so a later SetEntityHighlight starts
    /// from a fresh state.
    /// </summary>
    public void DestroyEntityHighlight(EntityID entityId)
    {
        if (!entityId.IsReal())
        {
            return;
        }
        if (!activeHighlights.ContainsKey(entityId))
        {
            return;
        }
        
        activeHighlights[entityId].Deactivate(HighlightType.None);
        activeHighlights.Remove(entityId);
    }

    /// <summary>
    /// Defense combined with Offense maps to MixedSkillTarget. Any other value returns the zero
    /// value, which matches no declared member.
    /// </summary>
    public HighlightType GetHighlightTypeFromEffectAlignment(EffectAlignment alignment)
    {
        switch (alignment)
        {
            case EffectAlignment.Defense:
                return HighlightType.DefenseSkillTarget;
            case EffectAlignment.Offense:
                return HighlightType.OffenseSkillTarget;
            case EffectAlignment.Defense | EffectAlignment.Offense:
                return HighlightType.MixedSkillTarget;
            default:
                return default(HighlightType);
        }
    }
    
    private class EntityHighlight
    {
        /// <summary>
        /// Static cache of every enum value, shared by all instances and filled by the first
        /// constructor. Deactivate uses it to split a combined flag value.
        /// </summary>
        private static HighlightType[] _allHighlightTypes;
        private EntityHighlightManager _manager;
        private EntityAnimation _entityAnimation;
        public Dictionary<HighlightType, Color> baseColorMap;
        /// <summary>
        /// Product of all base colours, white when there are none. The reset and the Charge tween
        /// both return to it.
        /// </summary>
        private Color _currentBaseColor;
        /// <summary>
        /// Only the latest tween is kept, so ResetHighlightGraphics can stop it.
        /// </summary>
        private Tweener _activeTweener;
        
        /// <summary>
        /// Each active slot holds at most one type, and None means the slot is empty.
        /// </summary>
        private HighlightType _activeTemporaryHighlight = HighlightType.None;
        private HighlightType _activePermanentHighlight = HighlightType.None;
        private List<HighlightType> _temporaryHighlightQueue;
        private List<HighlightType> _permanentHighlightQueue;
        
        private int TemporaryHighlightCount => _temporaryHighlightQueue.Count;
        private int PermanentHighlightCount => _permanentHighlightQueue.Count;

        public EntityHighlight(EntityHighlightManager highlightManager,EntityAnimation entityAnimation)
        {
            _manager = highlightManager;
            _entityAnimation = entityAnimation;
            baseColorMap = new Dictionary<HighlightType, Color>();
            _currentBaseColor = Color.white;
            _temporaryHighlightQueue = new List<HighlightType>();
            _permanentHighlightQueue = new List<HighlightType>();
            if (_allHighlightTypes == null)
            {
                _allHighlightTypes = System.Enum.GetValues(typeof(HighlightType)) as HighlightType[];
            }
        }

        /// <summary>
        /// Each slot holds a single type, so for a single-bit type this is true when either slot
        /// equals it.
        /// </summary>
        public bool HasHighlight(HighlightType type)
        {
            return _activePermanentHighlight.HasFlag(type) || _activeTemporaryHighlight.HasFlag(type);
        }
        
        /// <summary>
        /// Temporary types are appended to their queue and only start if no temporary is showing.
        /// Otherwise they wait for the current one to finish.
        /// </summary>
        public void SetHighlight(HighlightType type)
        {
            if (IsTemporaryHighlight(type))
            {
                _temporaryHighlightQueue.Add(type);
                if (_activeTemporaryHighlight == HighlightType.None)
                {
                    ActivateHighlight(true, 0);
                }

            }
            else
            {
                //If present, remove previous
                if (_permanentHighlightQueue.Contains(type))
                {
                    _permanentHighlightQueue.Remove(type);
                }
                _permanentHighlightQueue.Add(type);
                if (_activeTemporaryHighlight == HighlightType.None)
                {
                    ActivateHighlight(false, PermanentHighlightCount - 1);
                }
            }
        }

        private void ActivateHighlight(bool isTemporary, int index)
        {
            Color tweenedColor;
            // A temporary entry leaves its queue while active; a permanent one stays in its queue,
            // so it can resume once a temporary highlight ends.
            HighlightType activatedHighlight = isTemporary ? _temporaryHighlightQueue[index] : _permanentHighlightQueue[index];
            if (isTemporary)
            {
                _temporaryHighlightQueue.RemoveAt(index);
                _activeTemporaryHighlight = activatedHighlight;
            }
            else
            {
                _activePermanentHighlight = activatedHighlight;
            }

            // None, and any type without a case, changes no graphics but still fills a slot.
            switch (activatedHighlight)
            {
                case HighlightType.None:
                    break;
                case HighlightType.AiHover:
                case HighlightType.PlayerHover:
                    _entityAnimation.SetTint(_manager._hoverHighlight);
                    break;
                // Sets a flat colour that fades to white over _takeDamageDuration, 0.15 s by
                // default, then ends itself.
                case HighlightType.TakeDamage:
                    _entityAnimation.SetFlatColor(_manager._takeDamage);
                    tweenedColor = _manager._takeDamage;
                    _activeTweener = DOTween.To(() => tweenedColor, x => tweenedColor = x, Color.white, _manager._takeDamageDuration)
                        .OnUpdate(() =>
                        {
                            _entityAnimation.SetFlatColor(tweenedColor);
                        })
                        .OnComplete(() =>
                        {
                            DeactivateCurrentTemporaryHighlight();
                        });
                    break;
                // Tints from the charge colour to the base colour and back again, because Yoyo
                // with 2 loops plays the tween twice. With the default 0.8 s that takes 1.6 s
                // before it ends itself.
                case HighlightType.Charge:
                    tweenedColor = _manager._charge;
                    _activeTweener = DOTween.To(()=> tweenedColor, x=> tweenedColor = x, _currentBaseColor, _manager._chargeDuration)
                        .OnUpdate(() =>
                        {
                            _entityAnimation.SetTint(tweenedColor);
                        })
                        .SetLoops(2, LoopType.Yoyo)
                        .OnComplete(() =>
                        {
                            DeactivateCurrentTemporaryHighlight();
                        });
                    break;
                // The UI palette colours are scaled by 3 (2 for mixed) to give HDR brightness,
                // just like the hover colour.
                case HighlightType.OffenseSkillTarget:
                    _entityAnimation.SetTint(_manager.uiGraphicsSo.highlightPink*3f);
                    break;
                case HighlightType.DefenseSkillTarget:
                    _entityAnimation.SetTint(_manager.uiGraphicsSo.positiveGreen * 3f);
                    break;
                case HighlightType.MixedSkillTarget:
                    _entityAnimation.SetTint(_manager.uiGraphicsSo.neutralYellow * 2f);
                    break;
                case HighlightType.DoorHover:
                    _entityAnimation.SetEmissionColor(_manager.doorHover);
                    break;
            }
        }

        /// <summary>
        /// Reached from a tween's OnComplete. After the reset, the next queued flash (front of the
        /// queue) wins. If none is queued, the newest lasting type (end of the queue) resumes.
        /// </summary>
        private void DeactivateCurrentTemporaryHighlight()
        {
            // Guards against running after the slot was already cleared by another path.
            if (_activeTemporaryHighlight == HighlightType.None)
            {
                return;
            }
            
            ResetHighlightGraphics();
            if (TemporaryHighlightCount > 0)
            {
                ActivateHighlight(true, 0);
                return;
            }

            if (PermanentHighlightCount > 0)
            {
                ActivateHighlight(false, PermanentHighlightCount - 1);
            }
        }

        /// <summary>
        /// Splits a combined value into its single flags so each one is removed by
        /// DeactivateInternal.
        /// </summary>
        public void Deactivate(HighlightType multiType)
        {
            if (multiType == HighlightType.None)
            {
                ResetHighlightGraphics();
                _temporaryHighlightQueue.Clear();
                _permanentHighlightQueue.Clear();
                return;
            }
            foreach (var singleType in _allHighlightTypes)
            {
                if ((multiType & singleType) != 0)
                {
                    DeactivateInternal(singleType);
                }
            }
        }

        /// <summary>
        /// Graphics are reset only if the removed type is what is showing. A lasting type shows
        /// only when no flash is active. Afterwards the next highlight is chosen the same way as in
        /// DeactivateCurrentTemporaryHighlight.
        /// </summary>
        private void DeactivateInternal(HighlightType type)
        {
            if (IsTemporaryHighlight(type))
            {
                if (_activeTemporaryHighlight == type)
                {
                    ResetHighlightGraphics();
                }
                _temporaryHighlightQueue.RemoveAll(x => x == type);
                
            }
            else
            {
                if (_activeTemporaryHighlight == HighlightType.None && _activePermanentHighlight == type)
                {
                    ResetHighlightGraphics();
                }
                _permanentHighlightQueue.RemoveAll(x => x == type);
            }
            if (TemporaryHighlightCount > 0)
            {
                ActivateHighlight(true, 0);
                return;
            }

            if (PermanentHighlightCount > 0)
            {
                ActivateHighlight(false, PermanentHighlightCount-1);
            }
        }

        private void ResetHighlightGraphics()
        {
            
            _activeTemporaryHighlight = HighlightType.None;
            _activePermanentHighlight = HighlightType.None;
            // DOTween's Kill does not complete by default, so the OnComplete deactivation of the
            // killed tween does not run.
            if (_activeTweener != null && _activeTweener.IsActive())
            {
                _activeTweener.Kill();
            }
            _entityAnimation.ResetHighlight();
            _entityAnimation.SetTint(_currentBaseColor);
        }

        /// <summary>
        /// Adding a type that already exists is ignored, so its colour cannot be replaced this way.
        /// </summary>
        private void AddBaseHighlight(HighlightType type, Color color)
        {
            if (baseColorMap.ContainsKey(type))
            {
                return;
            }

            baseColorMap.Add(type, color);
            // The resting tint is rebuilt as a componentwise product starting from white. For
            // example, (1,0.5,1,1) times (0.5,1,1,1) gives (0.5,0.5,1,1).
            _currentBaseColor = Color.white;
            foreach (var baseColor in baseColorMap.Values)
            {
                _currentBaseColor *= baseColor;
            }
            _entityAnimation.SetTint(_currentBaseColor);
        }

        /// <summary>
        /// Rebuilds the product from the remaining colours, so removing the last one restores
        /// white.
        /// </summary>
        public void RemoveBaseHighlight(HighlightType type)
        {
            if (!baseColorMap.ContainsKey(type))
            {
                WLog.LogWarning("Highlight not present");
                return;
            }
            baseColorMap.Remove(type);
            _currentBaseColor = Color.white;
            foreach (var baseColor in baseColorMap.Values)
            {
                _currentBaseColor *= baseColor;
            }
            _entityAnimation.SetTint(_currentBaseColor);
        }
        
        /// <summary>
        /// Only TakeDamage and Charge are temporary. Every other value, DoorHover included, is
        /// treated as lasting.
        /// </summary>
        private bool IsTemporaryHighlight(HighlightType type)
        {
            switch (type)
            {
                case HighlightType.TakeDamage:
                case HighlightType.Charge:
                    return true;
                case HighlightType.PlayerHover:
                case HighlightType.AiHover:
                case HighlightType.OffenseSkillTarget:
                case HighlightType.DefenseSkillTarget:
                case HighlightType.MixedSkillTarget:
                    return false;
            }

            return false;
        }
    }
}

/*
 * Batches visual, audio and text feedback for effects applied during a turn, so that many hits
 * landing together produce one combined reaction. RegisterFeedback files each effect twice. It
 * goes under its target's position in an EffectWrappersAndTimer, and under a kind key (damage,
 * heal, or the effect's method name) in an EffectStats that accumulates totals and resistance
 * flags. Update counts down a two-frame timer on every entry; at zero it starts
 * TriggerEffectFeedback for a key (sound and screen shake) or TriggerEntityFeedback for a position
 * (particles, highlight, hit animation, floating text, widget refresh). Those coroutines queue
 * their entry for removal, which Update performs after its loops, and Initialize must run before
 * any of this.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Basics;
using Mitevel.BattleScene;
using Mitevel.Transposition;
using Mitevel.Patterns;

/* Description :
 * This class is responsible for registering all effects applied to all entities during the turn
 * and to apply juice
 * on them when they reach their end of life cycle
 * The updates work as following 
 * 1. First keeps a track of how many effects are applied on each position with a timer: We keep track of that
 * in the cachedAffectedPositions dictionary.
 * Each position is assigned its effect wrappers grouped by key, along with the entity it contained
 * 2. When the count down timer reaches 0, we then check how many effects of same type
 * are contained in the cached dictionary, then execute the feedback, before removing the effect from the cache
 */
public class EffectFeedbackManager : MonoBehaviour
{
    #region CONSTANTS
    /// <summary>
    /// Cache keys for the damage and heal batches; every other effect is keyed by its method name,
    /// so an effect whose method name equalled one of these strings would be batched and handled as
    /// damage or heal.
    /// </summary>
    private const string DAMAGE_KEY = "dmg";
    private const string HEAL_KEY = "heal";
    /// <summary>
    /// Spacing of the floating-text slots built in Initialize: rows are 0.23 apart vertically and
    /// the side columns sit 1.2 to the left and right of centre.
    /// </summary>
    private const float EFFECT_TEXT_OFFSET_MULT = 0.23f;
    private const float EFFECT_TEXT_X_OFFSET_MULT = 1.2f;
    /// <summary>
    /// Despite its name, holds every text slot with both x and y: 36 offsets filled by Initialize
    /// and indexed round-robin by TriggerEntityFeedback.
    /// </summary>
    private List<Vector2> EFFECT_TEXT_Y_OFFSETS;
    private List<Vector2> EFFECT_TEXT_X_OFFSETS;
    /// <summary>
    /// Screen-shake settings for a damage batch, passed to ShakeParams in this order.
    /// </summary>
    private const float DAMAGE_SCREEN_SHAKE_DUR = 0.5f;
    private const float DAMAGE_SCREEN_SHAKE_POW = 0.04f;
    private const int DAMAGE_SCREEN_SHAKE_VIB = 50;
    private const float DAMAGE_SCREEN_SHAKE_RAND = 50;
    #endregion
    /* Effect wrappers cached per affected position, and effect stats cached per key
     * (damage, heal, or effect method name for other effects)
     */

    private Dictionary<Position2D, EffectWrappersAndTimer> _cachedAffectedPositions;
    
    /// <summary>
    /// Keyed by batch kind, so every target hit by the same kind of effect in one window shares a
    /// single EffectStats and a single countdown.
    /// </summary>
    private Dictionary<string, EffectStats> _cachedEffects;

    private ParticleManager _particleManager;
    private UIManager _uiManager;
    private EntityHighlightManager _entityHighlightManager;
    private OnScreenEventManager _onScreenEventManager;
    private AnimationManager _animationManager;
    private AVEOScriptableObject _aveoSo;
    private IconsScriptableObject _iconsSo;
    private AudioManager _audioManager;
    private GameState _gameState;
    /// <summary>
    /// Running average damage per instance over all damage ever registered, plus the count behind
    /// it; Initialize does not reset them, so they span batches.
    /// </summary>
    private long _averageDamageDealt;
    private long _totalDamageInstancesDealt;
    /// <summary>
    /// Keys and positions whose feedback has started; removal is deferred to the end of Update
    /// because removing from a dictionary while enumerating its Keys throws
    /// InvalidOperationException.
    /// </summary>
    private List<string> _effectsToRemove;
    private List<Position2D> _positionsToRemove;

    /// <summary>
    /// Drives the batching clock: each frame every pending key and position loses one frame, and
    /// reaching exactly zero starts its feedback coroutine, which queues the entry so the Contains
    /// checks skip it and it is dropped after the loop. Registrations for an existing key or
    /// position do not reset its counter, so they join the batch already counting down; with the
    /// starting value 2, an entry fires on the second Update after it was created.
    /// </summary>
    private void Update()
    {
        // Nothing to do until Initialize has created the caches.
        if (_cachedAffectedPositions == null || _cachedEffects == null) return;

        foreach(string key in _cachedEffects.Keys)
        {
            if (_effectsToRemove.Contains(key)) continue;
            // EffectStats is a class, so this decrements the stored object in place without
            // writing to the dictionary during enumeration.
            _cachedEffects[key].remainingFramesBeforeApplication--;
            if (_cachedEffects[key].remainingFramesBeforeApplication == 0)
            {
                // Apply juice
                CoroutineManager.Instance.CallCoroutine(TriggerEffectFeedback(key));
            }
        }
        // Removals happen only here, after the enumeration has finished.
        if(_effectsToRemove.Count > 0)
        {
            foreach (string effect in _effectsToRemove)
            {
                _cachedEffects.Remove(effect);
            }
            _effectsToRemove.Clear();
        }

        foreach (Position2D pos in _cachedAffectedPositions.Keys)
        {
            if (_positionsToRemove.Contains(pos)) continue;
            _cachedAffectedPositions[pos].remainingFramesBeforeApplication--;
            if (_cachedAffectedPositions[pos].remainingFramesBeforeApplication == 0)
            {
                // Positions are timed independently of keys: a position's texts and animations and
                // a key's sounds and shake each fire when their own counter reaches zero.
                CoroutineManager.Instance.CallCoroutine(TriggerEntityFeedback(pos));
            }
        }

        if(_positionsToRemove.Count > 0)
        {
            foreach (Position2D pos in _positionsToRemove)
            {
                _cachedAffectedPositions.Remove(pos);
            }
            _positionsToRemove.Clear();
        }
    }
    /// <summary>
    /// Must be called before RegisterFeedback or Update can do anything: it stores the
    /// collaborators and creates the caches, the offset table and the removal lists. Calling it
    /// again discards anything still pending.
    /// </summary>
    public void Initialize(UIManager uiManager, EntityHighlightManager entityHighlightManager, OnScreenEventManager onScreenEventManager, AnimationManager animationManager, AVEOScriptableObject aveoSo, ParticleManager particleManager, AudioManager audioManager, IconsScriptableObject iconsSo, GameState gameState)
    {
        _uiManager = uiManager;
        _entityHighlightManager = entityHighlightManager;
        _onScreenEventManager = onScreenEventManager;
        _animationManager= animationManager;
        _aveoSo = aveoSo;
        _particleManager = particleManager;
        _audioManager= audioManager;
        _iconsSo = iconsSo;
        _gameState = gameState;
        _cachedAffectedPositions = new Dictionary<Position2D, EffectWrappersAndTimer>();
        _cachedEffects = new Dictionary<string, EffectStats>();
        // Three columns of 12 rows each: indices 0-11 centred, 12-23 shifted right by 1.2, 24-35
        // shifted left by 1.2, each rising by 0.23 per row. For example, index 15 is row 3 of the
        // right column, giving (1.2, 0.69).
        EFFECT_TEXT_Y_OFFSETS = new List<Vector2>();
        // Populate offsets for effect text with a bunch of increasing multiplier to not always modify the same text while
        // Ideally it should still be less than the number of random texts we have in the key-value pair in the UI manager
        for (int i = 0; i < 12; i++)
        {
            float yOffset = i * EFFECT_TEXT_OFFSET_MULT;
            EFFECT_TEXT_Y_OFFSETS.Add(new Vector2(0, yOffset));
        }
        for (int i = 0; i < 12; i++)
        {
            float yOffset = i * EFFECT_TEXT_OFFSET_MULT;
            EFFECT_TEXT_Y_OFFSETS.Add(new Vector2(EFFECT_TEXT_X_OFFSET_MULT, yOffset));
        }
        for (int i = 0; i < 12; i++)
        {
            float yOffset = i * EFFECT_TEXT_OFFSET_MULT;
            EFFECT_TEXT_Y_OFFSETS.Add(new Vector2(-EFFECT_TEXT_X_OFFSET_MULT, yOffset));
        }
        _effectsToRemove = new List<string>();
        _positionsToRemove = new List<Position2D>();
    }
    /// <summary>
    /// Plays the batch-wide sound and shake for one key, using the totals EffectStats gathered from
    /// every target. Heals produce nothing here and non-damage effects produce at most one sound;
    /// per-target visuals come from TriggerEntityFeedback.
    /// </summary>
    private IEnumerator TriggerEffectFeedback(string key)
    {
        // Queued first so that Update drops the key even when a branch below exits early.
        _effectsToRemove.Add(key);

        EffectStats stats = _cachedEffects[key];

        // Damage case
        if (key == DAMAGE_KEY)
        {
            // Immune case
            if(stats.totalValue <= 0)
            {
                // A damage batch totalling zero or less plays only the immune sound and skips the
                // screen shake.
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit immune", 0f, 1f);
                yield break;
            }
            // Both audio feedback and screen shake only if the amount of damage is > 0
            if (stats.shieldCount > 0) // at least one damage instance hit a shield or barrier
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit shield", 0f, 1f);
            
            // The hit sound is skipped only when every instance in the batch hit a shield or
            // barrier. For example, 3 instances with shieldCount 3 give the shield sound alone,
            // while shieldCount 2 gives both sounds.
            if(stats.shieldCount != stats.numberOfInstances) // This number of instances is checked after damage reduction is applied
            {
                if (stats.dmgType == DamageType.pure)
                {
                    _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit pure", 0f, 1f);
                }
                else
                {
                    // If different instances set both flags, the weakness sound wins over the
                    // resisted one.
                    if (stats.isWeakness)
                    {
                        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit strong", 0f, 1f);
                    }
                    else if (stats.isResisted)
                    {
                        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit weak", 0f, 1f);
                    }
                    else
                    {
                        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit normal", 0f, 1f);
                    }
                }
            }
            
            // Reached by every damage batch with a positive total, whichever sounds were played
            // above.
            _onScreenEventManager.ShakeScreen(new ShakeParams(DAMAGE_SCREEN_SHAKE_DUR, DAMAGE_SCREEN_SHAKE_POW, DAMAGE_SCREEN_SHAKE_VIB, DAMAGE_SCREEN_SHAKE_RAND, false, true));

            
        }

        // Else we check the alignment (heals have no feedback here)
        else if (key != HEAL_KEY)
        {
            // Passive and heal batches make no sound here; among the remaining effects, only
            // offensive alignment plays one.
            if (stats.isPassive)
            {
                // No vfx for passives
                yield break;
            }
            if (stats.alignment == EffectAlignment.Offense)
            {
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit weak", 0f, 1f);
            }
            // We do not do anything otherwise (buffs or debuffs)
        }
    }
    /// <summary>
    /// Files one applied effect into both caches: it is stored under its target's position for
    /// per-entity feedback and folded into the stats for its kind for batch-wide feedback. Damage
    /// wrappers also update the global running average, the shield count and the resistance flags.
    /// </summary>
    public void RegisterFeedback(GenericEffectParameterWrapper effectWrapper)
    {
        WLog.Log($"Registering effect {effectWrapper.Effect.Name} on entity {effectWrapper.Target.Name}_{effectWrapper.Target.EID.Value} at time {Time.time}", WLog.LogLevel.verbose);
        string key = "";

        // Picks the batch key: one shared key for all damage and one for all heals, and the
        // effect's method name for anything else, so different effects are batched apart.
        switch (effectWrapper.WrapperType)
        {
            case GenericEffectParameterWrapper.EffectWrapperType.damage:
                key = DAMAGE_KEY;
                break;
            case GenericEffectParameterWrapper.EffectWrapperType.heal:
                key = HEAL_KEY;
                break;
            
            case GenericEffectParameterWrapper.EffectWrapperType.other:
                key = effectWrapper.Effect.MethodName;
                break;
        }

        // Cache the effect per position
        if (!_cachedAffectedPositions.ContainsKey(effectWrapper.Target.Position))
        {
            EffectWrappersAndTimer effectWrappers = new EffectWrappersAndTimer();
            effectWrappers.containedEntityAtEffectApplicationTime = effectWrapper.Target;
            _cachedAffectedPositions.Add(effectWrapper.Target.Position, effectWrappers);
        }
        _cachedAffectedPositions[effectWrapper.Target.Position].AddEffectWrapper(key, effectWrapper);

        // Check if effect is already in cache, if not, we add it
        if (!_cachedEffects.ContainsKey(key))
        {
            _cachedEffects.Add(key, new EffectStats());
        }

        // Update the existing effect stats
        EffectStats stats = _cachedEffects[key];
        // Passive and alignment are overwritten by the most recent wrapper for this key, while the
        // counters below accumulate.
        stats.isPassive = effectWrapper.Effect.IsPassive;
        stats.alignment = effectWrapper.Effect.EffectAlignment;
        stats.AddToEntityvalue(effectWrapper.Target.EID, effectWrapper.Value);
        stats.numberOfInstances++;
        stats.totalValue += effectWrapper.Value;
        // highestValue starts at 0, so a batch made only of negative values leaves it at 0.
        if (effectWrapper.Value > stats.highestValue) stats.highestValue = effectWrapper.Value;
        // For damage instances, we just check the resistance
        if (key == DAMAGE_KEY)
        {
            // Damage wrappers are expected to be DamageParameterWrapper; any other type that
            // carries the damage wrapper type throws here.
            DamageParameterWrapper wrapper = (DamageParameterWrapper)effectWrapper;

            // Incremental mean in integer arithmetic, truncating at each step: an average of 10
            // over 2 instances plus a hit of 15 gives (20 + 15) / 3 = 11.
            _averageDamageDealt = (_averageDamageDealt * _totalDamageInstancesDealt + effectWrapper.Value) / (_totalDamageInstancesDealt + 1);
            _totalDamageInstancesDealt++;
            

            // If the shield broke, we register that as a shield count for feedback
            if (wrapper.HitBarrier || wrapper.HitShield)
            {
                stats.shieldCount++;
            }

            // Resistance is the damage type's attribute scaled by Damage reduction as a
            // percentage, then rounded; pure damage ignores Damage reduction. For example, Pain
            // res 120 with Damage reduction 100 gives 120 and marks the batch resisted, Pain res
            // 80 gives 80 and marks a weakness, and exactly 100 sets neither flag.
            float damRed = effectWrapper.Target.GetAttribute("Damage reduction").CurrentValue;
            float StatVal = 0f;
            stats.dmgType = wrapper.DamageType;
            switch (wrapper.DamageType)
            {
                
                case DamageType.pain:
                    StatVal = Mathf.RoundToInt(effectWrapper.Target.GetAttribute("Pain res").CurrentValue * damRed * 0.01f);
                    break;
                case DamageType.fear:
                    StatVal = Mathf.RoundToInt(effectWrapper.Target.GetAttribute("Fear res").CurrentValue * damRed * 0.01f);
                    break;
                case DamageType.grief:
                    StatVal = Mathf.RoundToInt(effectWrapper.Target.GetAttribute("Grief res").CurrentValue * damRed * 0.01f);
                    break;
                case DamageType.pure:
                    StatVal = Mathf.RoundToInt(effectWrapper.Target.GetAttribute("Pure res").CurrentValue);
                    break;

            }
            // Flags are only ever set, never cleared, so one resisted or weak instance marks the
            // whole key's batch.
            if (StatVal > 100)
            {
                stats.isResisted = true;
                return; // return as resistance is more valuable
            }
            else if (StatVal < 100)
            {
                stats.isWeakness = true;
            }
        }
        
    }
    /// <summary>
    /// Shows per-entity feedback for one cached position: particles, highlight, hit animation and
    /// floating numbers or labels for every wrapper stored there, then refreshes the entity's
    /// effect and health widgets. It uses the entity recorded when the position was first hit, not
    /// whoever stands there now.
    /// </summary>
    private IEnumerator TriggerEntityFeedback(Position2D pos)
    {
        // Queued first so that the position is removed even if the coroutine exits early.
        _positionsToRemove.Add(pos);

        Dictionary<string, List<GenericEffectParameterWrapper>> effects = _cachedAffectedPositions[pos].effectWrappers;

        TranspositionEntity entity = _cachedAffectedPositions[pos].containedEntityAtEffectApplicationTime;        
        Transform entityAnimationTransform = _animationManager.GetSkeletonAnimationTransform(entity.EID);
        
        WLog.Log($"About to trigger effect feedback on entity {entity?.Name} at time {Time.time}", WLog.LogLevel.verbose);

        // Without an entity or its skeleton transform, no feedback is shown and the widgets are
        // not refreshed.
        if (entity == null || entityAnimationTransform == null) yield break;
        // Shared by every key at this position, so texts from damage, heals and effects fill
        // successive offset slots instead of stacking on one spot.
        int effectFeedbackCount = 0;
        // Stays true only if the position received no damage, no heal and no effect that displayed
        // a label; the result is then passed to UpdateEffectsWidget.
        bool canDisplayNoEffect = true;
        // Different for damage, heal and other effects
        foreach(string key in effects.Keys)
        {
            List<GenericEffectParameterWrapper> effectWrappers = effects[key];
            if(key == DAMAGE_KEY)
            {
                

                canDisplayNoEffect = false;

                // VFX + Animation trigger
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "On hit", entityAnimationTransform.position, Vector3.zero, entityAnimationTransform.parent, 0, false, 1f);
                _entityHighlightManager.SetEntityHighlight(entity.EID, EntityHighlightManager.HighlightType.TakeDamage);
                
                // Only a dead player skips the hit animation; dead non-player entities still play
                // it.
                if(!entity.IsDead || entity.EID != PlayerEntityAccessor.Instance.GetPlayerEid() )
                {
                    if(entity.EID == PlayerEntityAccessor.Instance.GetPlayerEid())
                        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit Eiris", 0f, 1f);

                    long totalDamageForEntity = 0;

                    foreach(DamageParameterWrapper wrap in effectWrappers)
                    {
                        totalDamageForEntity += wrap.Value;
                    }
                    
                    // A batch totalling zero for this entity, such as fully absorbed hits, gets no
                    // hit animation.
                    if (totalDamageForEntity > 0)
                        CoroutineManager.Instance.CallCoroutine(PlayHitAnimation(entity));
                }


                // Each instance gets its own particles and number, so three hits show three texts.
                foreach (GenericEffectParameterWrapper wrapper in effectWrappers)
                {
                    DamageParameterWrapper damageWrapper = (DamageParameterWrapper)wrapper;

                    // VFX for barrier / shield
                    if (damageWrapper.HitBarrier) _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Hit barrier", entityAnimationTransform.position, Vector3.zero, entityAnimationTransform.parent, 0, false, 1f, wrapper.Target.GraphicsComponent, wrapper.Target.Quality);
                    else if (damageWrapper.HitShield || damageWrapper.HitThorns) _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Hit shield", entityAnimationTransform.position, Vector3.zero, entityAnimationTransform.parent, 0, false, 1f, wrapper.Target.GraphicsComponent, wrapper.Target.Quality);

                    // UI feedback
                    TextSpawningManager.TextType correctDamageType = TextSpawningManager.TextType.STUN;

                    // Damage types not listed here keep the STUN text style.
                    switch (damageWrapper.DamageType)
                    {
                        case DamageType.pain:
                            correctDamageType = TextSpawningManager.TextType.PAIN_DAMAGE;
                            break;
                        case DamageType.fear:
                            correctDamageType = TextSpawningManager.TextType.FEAR_DAMAGE;
                            break;
                        case DamageType.grief:
                            correctDamageType = TextSpawningManager.TextType.GRIEF_DAMAGE;
                            break;
                        case DamageType.pure:
                            correctDamageType = TextSpawningManager.TextType.PURE_DAMAGE;
                            break;
                    }
                    // Numbers are shown only on controlled targets, but the slot index below still
                    // advances for every instance.
                    if(wrapper.Target.IsControlled)
                        _uiManager.textSpawningManager.DisplayText($"{wrapper.Value}", correctDamageType, wrapper.Target, EFFECT_TEXT_Y_OFFSETS[effectFeedbackCount]);
                    
                    // Round-robin over the 36 slots: after index 35, the next text goes back to
                    // slot 0.
                    if(effectFeedbackCount < EFFECT_TEXT_Y_OFFSETS.Count-1)
                    {
                        effectFeedbackCount++;

                    }
                    else
                    {
                        effectFeedbackCount= 0;
                    }
                }
            }
            else if(key == HEAL_KEY)
            {
                canDisplayNoEffect = false;

                // Played once per position however many heals landed, while each heal still gets
                // its own number.
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On heal", 0f, 1f);
                
                //    VFX handled on effect application level, here only UI feedback
                foreach (GenericEffectParameterWrapper wrapper in effectWrappers)
                {
                    _uiManager.textSpawningManager.DisplayText($"{wrapper.Value}", TextSpawningManager.TextType.HEAL, wrapper.Target, EFFECT_TEXT_Y_OFFSETS[effectFeedbackCount]);
                    if (effectFeedbackCount < EFFECT_TEXT_Y_OFFSETS.Count - 1)
                    {
                        effectFeedbackCount++;

                    }
                    else
                    {
                        effectFeedbackCount = 0;
                    }
                }
            }
            else // Effect case
            {
                foreach (GenericEffectParameterWrapper wrapper in effectWrappers)
                {
                    // The key here is the effect's method name, so this looks up the same info for
                    // every wrapper in the list.
                    EffectInfo effectSo = DescriptionParser.GetEffectInfo(key);
                    // VFX / anim trigger
                    if (effectSo.appliesOnHitFeedback && !wrapper.Effect.IsPassive)
                    {
                        // Non-passive effects flagged for on-hit feedback get the damage highlight
                        // and, unless the target is the dead player, the hit animation.
                        _entityHighlightManager.SetEntityHighlight(entity.EID, EntityHighlightManager.HighlightType.TakeDamage);
                        
                        if (!entity.IsDead || entity.EID != PlayerEntityAccessor.Instance.GetPlayerEid())
                        {
                            CoroutineManager.Instance.CallCoroutine(PlayHitAnimation(entity));
                        }
                        
                    }
                    
                    // UI feedback
                    if (!string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText(effectSo.displayedTranspoLabel)) && !wrapper.Effect.IsPassive && wrapper.DisplayText)
                    {
                        // The label is shown with the effect's icon when the setting is on;
                        // otherwise it is prefixed with a plus sign.
                        if(_gameState.settingsState.displayEffectIconOnApplication)
                            _uiManager.textSpawningManager.DisplayText($"<size=19><sprite name=\"{_iconsSo.GetEffectIcon(wrapper.Effect.MethodName).name}\"></size>{LocUtility.Instance.GetLocStringText(effectSo.displayedTranspoLabel)}", effectSo.textType, entity, EFFECT_TEXT_Y_OFFSETS[effectFeedbackCount]);
                        else
                            _uiManager.textSpawningManager.DisplayText($"+{LocUtility.Instance.GetLocStringText(effectSo.displayedTranspoLabel)}", effectSo.textType, entity, EFFECT_TEXT_Y_OFFSETS[effectFeedbackCount]);

                        // Only effects that actually displayed a label count against the no-effect
                        // indicator.
                        canDisplayNoEffect = false;
                    }
                    

                    if (effectFeedbackCount < EFFECT_TEXT_Y_OFFSETS.Count - 1)
                    {
                        effectFeedbackCount++;

                    }
                    else
                    {
                        effectFeedbackCount = 0;
                    }
                }
                    
            }
        }
        // Both widgets are refreshed after all keys are processed, so they reflect the whole batch
        // for this entity.
        _uiManager.UpdateEffectsWidget(entity, canDisplayNoEffect);
        _uiManager.UpdateHealthWidget(entity);
    }

    /// <summary>
    /// Plays the on-hit animation and, optionally, freezes game time for a hit stop. It then waits
    /// for the animation to end before requesting the next animation for living entities.
    /// </summary>
    private IEnumerator PlayHitAnimation(TranspositionEntity entity)
    {
        Spine.TrackEntry animationTrack;
        animationTrack = _animationManager.PlayAnimation(entity.EID, AnimationManager.ANIMATION_ON_HIT, false, false, 1f, true);
        _animationManager.GetAnimationState(entity.EID);

        // The hit stop applies only to controlled entities, and only when a positive duration is
        // configured.
        if (_aveoSo.damagingHitStopDuration > 0 && entity.IsControlled) // freeze frame if damaging
        {
            // The multiplier to restore afterwards: the current one if positive, otherwise the
            // Transposition one in that scene or 1 elsewhere, so a zero left by an overlapping hit
            // stop is not written back.
            float mult = GameFlowManager.Instance.TimeFlowMultiplier > 0 ? GameFlowManager.Instance.TimeFlowMultiplier :
                            (SceneLoader.Instance.LoadedScene == SceneLoader.eScene.Transposition ? GameFlowManager.Instance.TranspositionTimeFlowMultiplier : 1);
            GameFlowManager.Instance.SetTimeFlowMultiplier(0);
            // Waits in real time, so the pause is unaffected by Unity's time scale.
            yield return new WaitForSecondsRealtime(_aveoSo.damagingHitStopDuration);
            GameFlowManager.Instance.SetTimeFlowMultiplier(mult);
        }

        // End animation
        if (animationTrack != null && animationTrack.Animation != null && animationTrack.Animation.Name == AnimationManager.ANIMATION_ON_HIT)
        {
            // Waits for completion only if the returned track is still the on-hit animation;
            // otherwise it moves on at once.
            var onHitCompleteAnimationTrack = new Spine.Unity.WaitForSpineAnimationComplete(animationTrack);
            yield return onHitCompleteAnimationTrack;
        }
        // Dead entities are left on their current animation.
        if(!entity.IsDead)
            _animationManager.PlayAnimation(entity.EID, "", true, true, 1f, false);
    }
}

/// <summary>
/// Aggregate for one batch key across all targets. A fresh one is created when a key appears again
/// after its previous batch was removed, so its counts cover a single batch.
/// </summary>
public class EffectStats
{
    public int numberOfInstances;
    public long totalValue;
    /* Describing if the highest value is a positive or negative value. Use with care
     * when evaluating numbers of instances, etc. where negative values can negate positive ones
     */
    public long highestValue;
    public bool isWeakness;
    public bool isResisted;
    /// <summary>
    /// Number of damage instances that hit a shield or barrier; compared with numberOfInstances to
    /// decide whether a hit sound plays.
    /// </summary>
    public int shieldCount;
    /// <summary>
    /// Holds the type of the most recently registered damage instance, which selects the
    /// pure-damage sound.
    /// </summary>
    public DamageType dmgType;
    /// <summary>
    /// Sum of values per target entity for this key.
    /// </summary>
    public Dictionary<EntityID, long> valuePerEntity;
    public EffectAlignment alignment;
    public bool isPassive; 
    public int remainingFramesBeforeApplication; // we need to add by two frames for the effects to not register too early in the statuses

    /// <summary>
    /// Adds to the entity's running sum, creating the entry on first use: 5 then 7 gives 12.
    /// </summary>
    public void AddToEntityvalue(EntityID entity, long value)
    {
        if (!valuePerEntity.ContainsKey(entity))
        {
            valuePerEntity.Add(entity, value);
        }
        else
        {
            valuePerEntity[entity] += value;
        }
    }
    /// <summary>
    /// Starts the two-frame countdown that Update decrements.
    /// </summary>
    public EffectStats()
    {
        valuePerEntity = new Dictionary<EntityID, long>();
        remainingFramesBeforeApplication = 2;
    }

}

/// <summary>
/// Per-position bucket of wrappers grouped by batch key, holding the entity recorded at the first
/// hit and its own two-frame countdown.
/// </summary>
public class EffectWrappersAndTimer
{
    public Dictionary<string, List<GenericEffectParameterWrapper>> effectWrappers;
    public TranspositionEntity containedEntityAtEffectApplicationTime;
    /// <summary>
    /// Counts every wrapper added at this position, across all keys.
    /// </summary>
    public int totalNumberOfEffects;
    public int remainingFramesBeforeApplication; // we need to add by two frames for the effects to not register too early in the statuses

    public void AddEffectWrapper(string key, GenericEffectParameterWrapper wrapper)
    {
        if (!effectWrappers.ContainsKey(key))
        {
            effectWrappers.Add(key, new List<GenericEffectParameterWrapper>());
        }
        effectWrappers[key].Add(wrapper);
        totalNumberOfEffects++;
    }

    public EffectWrappersAndTimer()
    {
        effectWrappers = new Dictionary<string, List<GenericEffectParameterWrapper>>();
        totalNumberOfEffects = 0;
        remainingFramesBeforeApplication = 2;
    }
}

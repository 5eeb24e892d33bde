/*
 * Plays a looping preview of a skill's visual effects on a small isometric stage. It puts a caster
 * at an anchor computed from the skill's area-of-effect matrix and range, marks the in-range tiles
 * with pooled markers and zooms the render camera for long ranges. It then repeatedly plays the
 * cast animation and spawns particles for each effect, wave by wave. DisplayVfx starts or replaces
 * the preview coroutine and Hide stops it; every loop ends once _currentlyDisplayedSkill no longer
 * refers to its skill. Optional summon parameters replace the default caster with a loaded prefab,
 * whose Addressables handle is released when the next preview starts.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMODUnity;
using UnityEngine;
using Spine.Unity;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Utility;
using System.Linq;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class SkillVFXPreviewManager : ObjectPool<SKillVFXPreviewRangeTileFeedback>
{
    /// <summary>
    /// Realtime seconds waited after the stage is set up and before the first cast.
    /// </summary>
    [SerializeField]
    private float _initialDelay = .5f;
    
    /// <summary>
    /// Camera size used while the range is at most _maxBaseOrthoSizeRange; each point of range
    /// beyond that adds _extraOrthoSizePerExtraRange.
    /// </summary>
    [SerializeField]
    private float _baseOrthoSize = 5.4f;
    [SerializeField]
    private float _extraOrthoSizePerExtraRange = 1.5f;
    [SerializeField]
    private int _maxBaseOrthoSizeRange = 5;

    [SerializeField]
    private VFXScriptableObject _vfxSo;
    [SerializeField]
    private UIGraphicsScriptableObject _uiGraphicsSo;

    /// <summary>
    /// Realtime seconds waited after each cast loop before the skill is replayed.
    /// </summary>
    [SerializeField]
    private float _vfxSpawnCooldown = 6f;

    /// <summary>
    /// World width and height of one isometric tile; its halves are the scale factors used by
    /// GetIsoPos.
    /// </summary>
    [SerializeField]
    private Vector2 _tileSize = new(1.8f, 0.9f);

    [SerializeField]
    private Camera _renderCamera;

    [SerializeField]
    private Transform _vfxParent;

    [SerializeField]
    private Transform _tileFeedbackParent;

    [SerializeField]
    private GameObject _rangeTileFeedbackPrefab;

    /// <summary>
    /// Default caster, moved through its parent transform; the parent's parent also receives every
    /// temporary summon instance.
    /// </summary>
    [SerializeField]
    private SkeletonAnimation _eirisSkeletonAnim;

    /// <summary>
    /// Both lookups are filled in Initialize, so they stay null until the first DisplayVfx call.
    /// </summary>
    private ParticleManager _particleManager;
    private GameDataDatabase _gameDataDb;

    /// <summary>
    /// Half tile sizes cached from _tileSize; they are recomputed at the start of each preview.
    /// </summary>
    private float _halfTileW;
    private float _halfTileH;

    /// <summary>
    /// Guards Initialize so the scene lookups and pool creation run only on the first DisplayVfx
    /// call.
    /// </summary>
    private bool _initialized = false;

    // ReSharper disable once InconsistentNaming
    private const string entityPrefabPath = "Prefabs/Entities/";

    /// <summary>
    /// Shared stop signal: the main loop and every wave coroutine keep running only while this
    /// still refers to their skill.
    /// </summary>
    private Skill _currentlyDisplayedSkill = null;

    /// <summary>
    /// The caster summon replaces the default caster for custom summon previews; the summoned
    /// summon is a tinted ghost shown at the target for Summoning effects.
    /// </summary>
    private GameObject _temporaryCasterSummon;
    private GameObject _temporarySummonedSummon;

    /// <summary>
    /// Enumerator passed to CoroutineManager, kept so a later DisplayVfx or Hide can break it.
    /// </summary>
    private IEnumerator _routineInProgress;

    /// <summary>
    /// Load handles kept so Addressables.Release can be called when the matching instance is
    /// destroyed.
    /// </summary>
    private AsyncOperationHandle<GameObject> _temporaryCasterSummonHandle;
    private AsyncOperationHandle<GameObject> _temporarySummonedSummonHandle;

    /// <summary>
    /// Puts the default caster into a looping idle animation, finds the scene's particle manager
    /// and game data, caches half tile sizes and pre-creates 50 range markers.
    /// </summary>
    private void Initialize()
    {
        _eirisSkeletonAnim.AnimationState.SetAnimation(0, AnimationManager.ANIMATION_IDLE, true);
        _particleManager = FindObjectOfType<ParticleManager>();
        _gameDataDb = FindObjectOfType<GameDataDatabase>();
        _halfTileW = _tileSize.x * 0.5f;
        _halfTileH = _tileSize.y * 0.5f;
        _initialized = true;

        InitializePool(50);
    }

    /// <summary>
    /// Breaks only the main preview routine; wave coroutines it already started are not broken here
    /// and stop on their own once _currentlyDisplayedSkill changes.
    /// </summary>
    public void DisplayVfx(Skill skill, SkillCustomSummonParameters customSummonParams = null)
    {
        if (!_initialized)
        {
            Initialize();
        }

        if (_routineInProgress != null)
        {
            CoroutineManager.Instance.BreakCoroutine(_routineInProgress);
        }

        _routineInProgress = CoroutineManager.Instance.CallCoroutine(DisplayVfxRoutine(skill, customSummonParams));
    }

    //Find the caster anchor position, assuming that the matrix of positions will be based upon the caster, NOT the aoe center.
    //=> The caster is centered on the x axis horizontally, and placed below the aoe grid, at a distance corresponding to the skill's range.
    //The only exception is for inline AoE, where the caster should be assumed to be placed at 0,-1 from the central position. 
    private Position2D ReturnCasterPosition(int aoeWidth, int aoeHeight, int range, bool isInlineAoe, Position2D aoeCenter)
    {
        if (isInlineAoe)
        {
            // Example: an AoE center of (2,1) puts the caster at (2,0).
            return aoeCenter + new Position2D(0, -1);
        }
        else
        {
            // Both divisions are integer divisions. Example: a 5 by 3 grid with range 4 gives (2,
            // -4 + 1) = (2, -3), which is four rows below the grid's middle row.
            return new Position2D(Mathf.FloorToInt(aoeWidth / 2), -range + Mathf.FloorToInt(aoeHeight / 2));
        }
    }

    /// <summary>
    /// Returns the coordinates of every true cell in matrix space, walking column by column.
    /// Example: a 2 by 2 matrix with only [0,1] and [1,0] set yields (0,1) then (1,0).
    /// </summary>
    private List<Position2D> ReturnAffectedPositions(int aoeWidth, int aoeHeight, bool[,] aoeMatrix)
    {
        var affectedPositions = new List<Position2D>();
        for (var i = 0; i < aoeWidth; i++)
        {
            for (var j = 0; j < aoeHeight; j++)
            {
                if (!aoeMatrix[i, j])
                {
                    continue;
                }

                var actualPos = new Position2D(i, j);
                affectedPositions.Add(actualPos);
            }
        }

        return affectedPositions;
    }

    private IEnumerator DisplayVfxRoutine(Skill skill, SkillCustomSummonParameters customSummonParams)
    {
        // The summon load callback reassigns this local, so every step that runs before the load
        // completes still acts on the default caster.
        var casterSkeletonAnim = _eirisSkeletonAnim;
        // Clears the previous preview's temporary instances and releases their handles before new
        // ones are loaded.
        if (_temporaryCasterSummon != null)
        {
            Destroy(_temporaryCasterSummon);
            Addressables.Release(_temporaryCasterSummonHandle);
        }
        if (_temporarySummonedSummon != null)
        {
            Destroy(_temporarySummonedSummon);
            Addressables.Release(_temporarySummonedSummonHandle);
        }

        // Returns every range marker from the previous preview to the pool, hidden.
        ReleaseAll();
        // Only read for custom summons; the default caster picks its animation from
        // skill.SkillAnimation.
        var animType = Skill.SkillAnim.Attack;

        // Replaces the requested skill with the summon's own skill. For an actor this is its first
        // skill whose AI goal is not STOCKPILE; for an entity it is its on-death skill. The
        // summon's effects are then overridden from the parameters.
        if (customSummonParams != null)
        {
            TranspositionEntity summoned = null;
            if (_gameDataDb.ExistsActor(customSummonParams.summonId))
            {
                summoned = _gameDataDb.GetActorInstance(customSummonParams.summonId);
                skill = ((TranspositionActor)summoned).GetSkills().Find(x => x.SkillAIInformation.SkillAiGoal != AIGoal.STOCKPILE);
            }
            else
            {
                summoned = _gameDataDb.GetEntityInstance(customSummonParams.summonId);
                skill = _gameDataDb.GetSkillInstance(summoned.OnDeathSkillId);
            }

            var effsAndModifs = Skill.EffectsFromEffectData(customSummonParams.summonSkillEffectOverride, _gameDataDb);

            skill.OverrideEffects(effsAndModifs);
            
            animType = skill.SkillAnimation;

            var assetId = summoned.GraphicsComponent.AssetId;
            // The prefab address is the entity folder plus AssetId, an underscore, SkinId and
            // ".prefab". The callback places the instance at the caster slot's local origin, loops
            // idle and negates the x scale to mirror it.
            var ao = Addressables.LoadAssetAsync<GameObject>(entityPrefabPath + summoned.GraphicsComponent.AssetId + "_" + summoned.GraphicsComponent.SkinId + ".prefab");
            ao.Completed += loadedAssetInMemory =>
            {
                _temporaryCasterSummonHandle = loadedAssetInMemory;
                var summonPrefab = loadedAssetInMemory.Result;
                _temporaryCasterSummon = Instantiate(summonPrefab, _eirisSkeletonAnim.transform.parent.parent);
                _temporaryCasterSummon.transform.localPosition = Vector3.zero;
                casterSkeletonAnim = _temporaryCasterSummon.GetComponentInChildren<SkeletonAnimation>();
                casterSkeletonAnim.AnimationState.SetAnimation(0, AnimationManager.ANIMATION_IDLE, true);
                _temporaryCasterSummon.transform.localScale = new Vector3(-_temporaryCasterSummon.transform.localScale.x, _temporaryCasterSummon.transform.localScale.y, _temporaryCasterSummon.transform.localScale.z);
            };
        }

        // With range 0 the caster anchor becomes (w/2, h/2), the grid's middle cell, rather than a
        // cell below the grid.
        if (skill.RequiredCenterTargetType == SkillTargetType.SELF)
        {
            skill.OverrideRange(0);
        }

        // Set before the first yield. Any wave coroutine still running for an earlier skill sees
        // the mismatch and exits at its next wave.
        _currentlyDisplayedSkill = skill;

        // Inline and orientation-following shapes use an axis-reversed matrix, and the center's x
        // and y are swapped so that it indexes that reversed matrix.
        var inlineAoe = skill.AoeTargetingType == AoeTargetingType.inline || skill.AoeTargetingType == AoeTargetingType.tripeInline || skill.AoeTargetingType == AoeTargetingType.twinHeaded || skill.DoesAoeFollowOrientation;
        var aoeMatrix = inlineAoe ? GridUtility.ReturnAxisReversedMatrix(skill.AreaOfEffect.AOEMatrix) : skill.AreaOfEffect.AOEMatrix;
        var aoeCenter = inlineAoe ? new Position2D(skill.AreaOfEffect.Center.y, skill.AreaOfEffect.Center.x) : skill.AreaOfEffect.Center;

        var w = aoeMatrix.GetLength(0);
        var h = aoeMatrix.GetLength(1);

        //Anchor position
        var casterPosition = ReturnCasterPosition(w, h, skill.Range, inlineAoe, aoeCenter);
        var affectedPositions = ReturnAffectedPositions(w, h, aoeMatrix);
        // Groups the affected cells into timed waves, using the AoE center, the caster anchor and
        // the targeting type.
        var waves = SkillVFXManager.ReturnSkillCastingPositionsByWave(affectedPositions, aoeCenter, casterPosition, skill.AoeTargetingType, _vfxSo);

        _halfTileW = _tileSize.x * .5f;
        _halfTileH = _tileSize.y * .5f;
        // These offsets put the middle of the grid at _vfxParent. Example: w = 5 gives halfW = 2,
        // so column 2 maps to horizontal offset 0.
        var halfW = (w - 1) * .5f;
        var halfH = (h - 1) * .5f;
        
        // Example: an inline grid with h = 4 gives halfH = 1.5 - 0.5 = 1.
        if (inlineAoe && h % 2 == 0)
        {
            halfH -= .5f;
        }

        // The target position is the AoE center's world point; teleports, dashes and summon ghosts
        // use it.
        var casterWorldPosition = _vfxParent.position + (Vector3)GetIsoPos(casterPosition.x - halfW, casterPosition.y - halfH);
        var targetPos = _vfxParent.position + (Vector3)GetIsoPos(aoeCenter.x - halfW, aoeCenter.y - halfH);
        casterSkeletonAnim.transform.parent.position = casterWorldPosition;
        casterSkeletonAnim.transform.parent.gameObject.SetActive(true);

        // With a custom summon in the caster slot, the default caster stands one row below it, at
        // a z one lower than the summon's.
        if (customSummonParams != null)
        {
            var eiriPos = _vfxParent.position + (Vector3)GetIsoPos(casterPosition.x - halfW, casterPosition.y - 1 - halfH);
            eiriPos.z = casterWorldPosition.z - 1;
            _eirisSkeletonAnim.transform.parent.position = eiriPos;
        }
        

        // Skills with a push or pull effect start all their effect VFX together; other skills
        // space them by the configured delay.
        var delayBetweenVfxDisplay = skill.Effects.Find(x => x.MethodName == "Push pull") != null ? 0f : _vfxSo.delayBetweenEffectVfxDisplay;

        // These effects move the caster in the loop below and are skipped when particles are
        // spawned.
        var tpEffect = skill.Effects.Find(x => x.MethodName == "Teleport" || x.MethodName == "Position swap");
        var dashEffect = skill.Effects.Find(x => x.MethodName == "Dash");

        // Places one pooled marker on each position returned for the caster's range, using the
        // same centering offsets as the VFX.
        foreach (var pos in GridUtility.GetPositionsInRange(casterPosition, skill.Range))
        {
            var instance = GetInstance();
            instance.t.position = _vfxParent.position + (Vector3)GetIsoPos(pos.x - halfW, pos.y - halfH);
            instance.t.gameObject.SetActive(true);
        }

        // Example with the defaults: range 7 gives 5.4 + 1.5 * (7 - 5) = 8.4, and any range of 5
        // or less keeps 5.4.
        _renderCamera.orthographicSize = _baseOrthoSize + _extraOrthoSizePerExtraRange * Mathf.Max(0, skill.Range - _maxBaseOrthoSizeRange);

        // Realtime waits ignore Time.timeScale, so the preview keeps running while the game is
        // paused.
        yield return new WaitForSecondsRealtime(_initialDelay);

        // Replays until Hide or another DisplayVfx changes _currentlyDisplayedSkill.
        while (skill == _currentlyDisplayedSkill)
        {
            // Removes the previous loop's summon ghost, and resets the caster to its anchor after
            // the previous teleport or dash moved it.
            if (_temporarySummonedSummon != null)
            {
                Destroy(_temporarySummonedSummon);
            }
            casterSkeletonAnim.transform.parent.position = casterWorldPosition;
            var hasMoveEffect = (tpEffect != null || dashEffect != null);

            // Teleport sequence: wait 0.2 s, hide the caster with an out particle, wait 0.6 s,
            // then reappear at the target with an in particle.
            if (tpEffect != null)
            {
                yield return new WaitForSecondsRealtime(.2f);
                casterSkeletonAnim.transform.parent.gameObject.SetActive(false);
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Eiris teleport out", casterWorldPosition, Vector3.zero, _vfxParent);
                yield return new WaitForSecondsRealtime(.6f);
                casterSkeletonAnim.transform.parent.position = targetPos;
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Eiris teleport in", targetPos, Vector3.zero, _vfxParent);
                casterSkeletonAnim.transform.parent.gameObject.SetActive(true);
            }
            else if (dashEffect != null)
            {
                // The tween lasts 0.2 * range / 5 seconds, while the wait is slightly shorter,
                // after which the caster snaps to the target. Example: range 5 gives a 0.2 s
                // tween, a 0.18 s wait, then the snap.
                yield return new WaitForSecondsRealtime(.2f);
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Eiris dash out", casterWorldPosition, Vector3.zero, _vfxParent);
                casterSkeletonAnim.transform.parent.DOMove(targetPos, (.2f * skill.Range / 5));
                yield return new WaitForSecondsRealtime(.18f * skill.Range / 5);
                casterSkeletonAnim.transform.parent.position = targetPos ;
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Eiris dash in", targetPos, Vector3.zero, _vfxParent);
            }

            var isImpulse = false;
            // Impulse summons play no cast animation and wait one scaled second instead. The flag
            // also lifts their summon ghost one row.
            if (customSummonParams != null && customSummonParams.summonEffectId.Contains("Impulse_"))
            {
                isImpulse = true;
                yield return new WaitForSeconds(1);
            }
            else
            {
                // Particles are held until the caster's Spine animation fires the matching event,
                // so they line up with the hit; idle is queued to resume afterwards.
                var animEvent4Assistant = AnimationManager.ANIMATION_CAST;

                if (customSummonParams == null)
                {
                    casterSkeletonAnim.AnimationState.SetAnimation(0, skill.SkillAnimation == Skill.SkillAnim.Attack ? AnimationManager.ANIMATION_ATTACK_LIGHT : AnimationManager.ANIMATION_CAST_LIGHT, false);
                    animEvent4Assistant = AnimationManager.ANIMATION_CAST;
                }
                else
                {
                    casterSkeletonAnim.AnimationState.SetAnimation(0, AnimationManager.GetAnimStringFromAnimType(animType), false);
                    animEvent4Assistant = AnimationManager.GetAnimEventFromAnimType(animType);
                    
                }

                casterSkeletonAnim.AnimationState.AddAnimation(0,AnimationManager.ANIMATION_IDLE, true,0);

                yield return new WaitForSpineEvent(casterSkeletonAnim,animEvent4Assistant);
            }

            // particleId starts as the method name and is only refined when the case finds the
            // data it needs.
            foreach (var effect in skill.Effects)
            {
                if (effect.MethodName == "Dash" || effect.MethodName == "Teleport" || effect.MethodName == "Position swap")
                {
                    continue;
                }

                var particleId = effect.MethodName;
                switch (particleId)
                {
                    // Damage types 0 to 3 select a suffixed particle; any other value, or a
                    // missing modifier, which is logged, keeps the plain method name.
                    case "Instant damage" :
                    case "Instant lifesteal":
                        var instantDamageTypeMod =
                            effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
                        if (instantDamageTypeMod is null)
                        {
                            WLog.LogError("Instant damage VFX display requested with no damage type",WLog.LogLevel.fundamental);
                            break;
                        }

                        switch ((long)instantDamageTypeMod.Value)
                        {
                            case 0:
                                particleId = "Instant damage pain";
                                break;
                            case 1:
                                particleId = "Instant damage fear";
                                break;
                            case 2:
                                particleId = "Instant damage grief";
                                break;
                            case 3:
                                particleId = "Instant damage pure";
                                break;
                        }
                        break;
                    
                    case "Blood burst" :
                        var bloodBurstInstantDamageTypeMod =
                            effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
                        if (bloodBurstInstantDamageTypeMod is null)
                        {
                            WLog.LogError("Instant damage VFX display requested with no damage type",WLog.LogLevel.fundamental);
                            break;
                        }

                        switch ((long)bloodBurstInstantDamageTypeMod.Value)
                        {
                            case 0:
                                particleId = "Blood burst pain";
                                break;
                            case 1:
                                particleId = "Blood burst fear";
                                break;
                            case 2:
                                particleId = "Blood burst grief";
                                break;
                            case 3:
                                particleId = "Blood burst pure";
                                break;
                        }
                        break;
                    
                    case "Shield bash" : //Same as above (same modifier name), with shield bash specific particle names.
                        var shieldBashDamageTypeMod =
                            effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Dmg type");
                        if (shieldBashDamageTypeMod is null)
                        {
                            WLog.LogError("Instant damage VFX display requested with no damage type",WLog.LogLevel.fundamental);
                            break;
                        }

                        switch ((long)shieldBashDamageTypeMod.Value)
                        {
                            case 0:
                                particleId = "Shield bash pain";
                                break;
                            case 1:
                                particleId = "Shield bash fear";
                                break;
                            case 2:
                                particleId = "Shield bash grief";
                                break;
                            case 3:
                                particleId = "Shield bash pure";
                                break;
                        }
                        break;

                    // The particle name is the first tile effect modifier's value plus "_spawn".
                    case "Create tile effect":
                        particleId = (string)effect.GetOnApplicationModifiers("Tile effect")[0].Value + "_spawn";
                        break;

                    // A negative move value gives "Push" and any other gives "Pull". Unlike the
                    // damage cases, a missing modifier ends the whole preview routine.
                    case "Push pull":
                        var pushPullMod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Move");
                        if (pushPullMod is null)
                        {
                            WLog.LogError("Push/Pull VFX display requested with no move value",WLog.LogLevel.fundamental);
                            yield break;
                        }
                        particleId = (long)pushPullMod.Value < 0 ? "Push" : "Pull";
                        break;
                    // Reads "Summon actor", or "Summon entity" if it is absent. It loads that
                    // prefab asynchronously and shows it at the target as a half-faded, tinted and
                    // mirrored ghost, one row higher for impulse summons.
                    case "Summoning":
                        var mod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Summon actor");
                        if (mod == null)
                        {
                            mod = effect.OnApplicationModifiers.FirstOrDefault(x => x.ModifiedAttribute == "Summon entity");
                        }

                        var summonId = (string)mod.Value;
                        var summoned = _gameDataDb.GetEntityOrActorInstance(summonId);
                        var assetId = summoned.GraphicsComponent.AssetId;
                        var ao = Addressables.LoadAssetAsync<GameObject>(entityPrefabPath + summoned.GraphicsComponent.AssetId + "_" + summoned.GraphicsComponent.SkinId + ".prefab");
                        ao.Completed += loadedAssetInMemory =>
                        {
                            _temporarySummonedSummonHandle = loadedAssetInMemory;
                            var summonPrefab = loadedAssetInMemory.Result;
                            _temporarySummonedSummon = Instantiate(summonPrefab, _eirisSkeletonAnim.transform.parent.parent);
                            if (isImpulse)
                            {
                                _temporarySummonedSummon.transform.position = targetPos + (Vector3) GetIsoPos(0, 1);
                            }
                            else
                            {
                                _temporarySummonedSummon.transform.position = targetPos;
                            }

                            var skeletonAnimation = _temporarySummonedSummon.GetComponentInChildren<SkeletonAnimation>();
                            skeletonAnimation.AnimationState.SetAnimation(0, AnimationManager.ANIMATION_IDLE, true);
                            var meshRenderer = skeletonAnimation.GetComponent<MeshRenderer>();
                            var propBlock = new MaterialPropertyBlock();
                            propBlock.SetFloat("_PhantomFade",.5f);
                            propBlock.SetColor("_PhantomColor",_uiGraphicsSo.chargedInstant);
                            meshRenderer.SetPropertyBlock(propBlock);
                            _temporarySummonedSummon.transform.localScale = new Vector3(-_temporarySummonedSummon.transform.localScale.x, _temporarySummonedSummon.transform.localScale.y, _temporarySummonedSummon.transform.localScale.z);
                        };
                        
                        break;
                }
                
                
                // Each effect's waves run in their own coroutine, so effects overlap unless a
                // delay follows.
                CoroutineManager.Instance.CallCoroutine(DisplayEffectWaves(skill, casterPosition, effect, waves,particleId, halfW, halfH, hasMoveEffect));

                if (delayBetweenVfxDisplay > 0)
                {
                    yield return new WaitForSeconds(delayBetweenVfxDisplay);
                }
            }

            yield return new WaitForSecondsRealtime(_vfxSpawnCooldown);
        }
    }

    /// <summary>
    /// Walks the waves in order, checking before each one that its skill is still displayed, and
    /// starts a VFX coroutine per wave. The tile list is cleared and refilled for each wave.
    /// </summary>
    private IEnumerator DisplayEffectWaves(Skill skill, Position2D casterPosition, Effect effect, List<SkillCastWave> waves,string particleId, float halfW, float halfH, bool hasMoveEffect)
    {
        var affectedTiles = new List<Position2D>();
        foreach (var wave in waves)
        {
            if (skill != _currentlyDisplayedSkill)
            {
                yield break;
            }

            affectedTiles.Clear();
            foreach (var affectedPosition in wave.wavePositions)
            {
                affectedTiles.Add(affectedPosition);
            }

            // When the skill teleports or dashes, pre-wave delays are skipped and the waves start
            // back to back.
            if (!hasMoveEffect) 
            {
                if (wave.actualPreWaveDelay > 0f)
                {
                    yield return new WaitForSeconds(wave.actualPreWaveDelay);
                }
            }

            CoroutineManager.Instance.CallCoroutine(
                DisplayEffectVFX(
                effect, 
                affectedTiles,
                particleId, 
                halfW, 
                halfH));
        }

    }

    /// <summary>
    /// Spawns one particle per tile at its centered isometric position, with z forced to 0. It has
    /// no yield before its end, so all particles of a wave appear in the same step.
    /// </summary>
    private IEnumerator DisplayEffectVFX(Effect effect, List<Position2D> tiles, string particleId, float halfW, float halfH)
    {
        foreach (var pos in tiles)
        {
            var flatIsoPos = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(pos.x,pos.y, 1);
            var particlePos = _vfxParent.position + (Vector3)GetIsoPos(pos.x - halfW, pos.y - halfH);
            particlePos.z=0;
            _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, particleId, particlePos, Vector3.zero, _vfxParent);
        }
        yield break;
    }

    /// <summary>
    /// Diamond projection: x - y sets the horizontal offset and x + y the vertical one. With the
    /// default 1.8 by 0.9 tile, (1,0) maps to (0.9, 0.45) and (1,1) maps to (0, 0.9).
    /// </summary>
    private Vector2 GetIsoPos(float x, float y)
    {
        var isoPosition = Vector2.zero;
        isoPosition.x = (x - y) * _halfTileW;
        isoPosition.y = (x + y) * _halfTileH;
        return isoPosition;
    }

    /// <summary>
    /// Clears the shared skill first, so wave coroutines exit at their next wave. It then breaks
    /// the main routine and hides all range markers.
    /// </summary>
    public void Hide()
    {
        _currentlyDisplayedSkill = null;
        
        if (_routineInProgress != null)
        {
            CoroutineManager.Instance.BreakCoroutine(_routineInProgress);
        }
        ReleaseAll();
    }

    /// <summary>
    /// Releasing a marker only deactivates it, so the pool can reuse it without destroying it.
    /// </summary>
    protected override void ReleaseInstanceInternal(SKillVFXPreviewRangeTileFeedback instance)
    {
        instance.t.gameObject.SetActive(false);
    }

    /// <summary>
    /// Each new marker is created under _tileFeedbackParent and stays inactive until the preview
    /// places and shows it.
    /// </summary>
    protected override SKillVFXPreviewRangeTileFeedback CreateNewInstanceInternal()
    {
        var instance = new SKillVFXPreviewRangeTileFeedback();
        instance.t = Instantiate(_rangeTileFeedbackPrefab, _tileFeedbackParent).transform;
        instance.t.gameObject.SetActive(false);
        return instance;
    }
}

/// <summary>
/// Pool item that wraps the transform of one range marker instance.
/// </summary>
public class SKillVFXPreviewRangeTileFeedback
{
    public Transform t;
}

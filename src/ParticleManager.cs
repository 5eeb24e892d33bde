/*
 * Plays particle effects from pools. A caller passes a VFX category and a name. The manager looks
 * up the VFXData, takes a GameObject from the ParticleGameObjectPool for that prefab and a
 * reusable ParticleObject wrapper, then places and scales the effect and returns an integer id.
 * Update counts down each active effect's duration and then its post-emission delay, and releases
 * it, which sends both the GameObject and the wrapper back to their pools. Effects with in or out
 * movement are driven by DOTween tweens from CoroutineManager coroutines, reading live positions
 * from VFXTargetingData or MovingVFXTargetingData. Initialize must run before any display call,
 * because it builds the pools and the quality scale table.
 */
using System.Collections;
using System.Collections.Generic;
using Mitevel;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using UnityEngine;
using System;
using UnityEngine.SceneManagement;
using DG.Tweening;

public class ParticleManager : MonoBehaviour
{
    /// <summary>
    /// Supplies the VFXData for each category and name, and the base z offset added to every
    /// effect.
    /// </summary>
    [SerializeField] VFXScriptableObject _vfxSo;
    /// <summary>
    /// Read only in Initialize, for the per-quality scale multipliers.
    /// </summary>
    [SerializeField] AVEOScriptableObject _aveoSo;

    /// <summary>
    /// Each value's integer is an index into particleObjectPools, so that list holds one pool
    /// dictionary per value, in declaration order.
    /// </summary>
    public enum VFXType
    {
        effectApplication,
        effectLasting,
        tileEffect,
        misc,
        entityAnim,
        effectTick
    }

    /// <summary>
    /// Wraps one displayed effect. Display borrows a pooled GameObject, and DisableObject gives
    /// that object back and pushes the wrapper onto the manager's instance stack. Because wrappers
    /// are reused, Display sets the id, timers, type and object again on each use.
    /// </summary>
    public class ParticleObject
    {
        /// <summary>
        /// Stays -1 until the first Display.
        /// </summary>
        public int Id { get; private set; } = -1;
        /// <summary>
        /// A value of -1 makes Update skip this effect's timers, so it lives until it is released
        /// by id.
        /// </summary>
        public float Duration { get; private set; }
        public float DelayBeforeDestruction { get; private set; }

        public GameObject mainObject = null;
        public float remainingDuration = 0f;
        /// <summary>
        /// Counted down by the manager's Update only after remainingDuration reaches 0, while
        /// already emitted particles play out.
        /// </summary>
        public float remainingDelayBeforeDestruction = 0f;
        /// <summary>
        /// Cleared by StopEmission, so Update stops the particle system only once per use.
        /// </summary>
        public bool emitting = false;
        /// <summary>
        /// The pooled object's local scale before Display multiplies it. DisableObject restores it
        /// so the next use starts from the prefab's scale again.
        /// </summary>
        public Vector3 baseScale;

        private ParticleManager _particleManager = null;
        private bool _hasBeenModified = false;

        private ParticleSystem _particleSystem = null;
        private VFXType _vfxType;
        private string _type = "";

        private bool _isMoving = false;
        /// <summary>
        /// Kept so KillAllMovement can break the outer loop and the current in/out iteration.
        /// </summary>
        private IEnumerator _movementRoutine = null;
        private IEnumerator _individualMovementRoutine = null;
        private List<Tween> _movementTweens = null;

        public ParticleObject(ParticleManager particleManager)
        {
            _particleManager = particleManager;
            _movementTweens = new List<Tween>();
        }

        /// <summary>
        /// Takes the GameObject from the pool keyed by type, which is the prefab name. It sets
        /// position, rotation, scale and timers, activates the object and, for moving targeting
        /// data, starts the movement coroutine.
        /// </summary>
        public void Display(VFXType vfxType, string type, int id, VFXTargetingData vfxTargetingData, Vector3 eulerRotation, float duration, Transform parent, float delayBeforeDestruction, float zOffset, bool zSorted, VFXData vfxData, bool reversed, float meshScaleMultiplier, float parentScaleFactor)
        {
            emitting = true;
            _vfxType = vfxType;
            _type = type;
            Id = id;

            this.mainObject = _particleManager.GetParticleInstanceInternal(vfxType, type);
            baseScale = mainObject.transform.localScale;
            mainObject.transform.SetParent(parent);

            _isMoving = vfxTargetingData.IsMoving();

            Vector3 fixedPosition = Vector3.zero;
            if (_isMoving)
            {
                // A moving effect with an in-movement starts at the origin and travels out.
                // Without an in-movement, it starts at the target.
                if (vfxData.vfxMovementData.inMovementType != VFXMovementData.MovementType.None)  fixedPosition = vfxTargetingData.GetOriginPosition();
                else                                                                               fixedPosition = vfxTargetingData.GetTargetPosition();
            }
            else
            {
                fixedPosition = vfxTargetingData.GetTargetPosition();
            }

            // Set world position at first. Prevents spawning everywhere when using local.
            mainObject.transform.position = fixedPosition;
            if (parent != null) // Applies base transform and then rectify position
            {
                var localPos = mainObject.transform.localPosition;
                // Only the local z is reset, so the effect sits on the parent's plane while
                // keeping the world x and y just set.
                mainObject.transform.localPosition = new Vector3(localPos.x, localPos.y, 0);
            }
            // The offset is applied after parenting, in world space.
            mainObject.transform.position += (Vector3)vfxData.offset;
            if (zSorted)
            {
                // The sorting depth comes from fixedPosition, so vfxData.offset does not change
                // how the effect sorts.
                mainObject.transform.position = new Vector3(mainObject.transform.position.x, mainObject.transform.position.y, Singleton<IsometricWorldManager>.Instance.GetDynamicZSorting(fixedPosition));
            }
            // Added after z-sorting as well, so it still shifts a sorted effect. Its value is the
            // VFX's extraZOffset plus the shared baseVfxOffset.
            mainObject.transform.position = mainObject.transform.position + new Vector3(0, 0, zOffset);

            mainObject.transform.rotation = Quaternion.Euler(eulerRotation);

            //Scaling
            mainObject.transform.localScale = new Vector3(reversed ? -mainObject.transform.localScale.x * vfxData.scaleMultiplier.x : mainObject.transform.localScale.x * vfxData.scaleMultiplier.x, mainObject.transform.localScale.y * vfxData.scaleMultiplier.y, 1);
            // Example: with baseScale (1,1,1), scaleMultiplier (2,1), reversed and
            // parentScaleFactor 0.5, the previous line gives (-2,1,1) and this one gives
            // (-1,0.5,1). Here z is forced to 1 and not scaled.
            mainObject.transform.localScale = new Vector3(mainObject.transform.localScale.x * parentScaleFactor, mainObject.transform.localScale.y * parentScaleFactor, 1);
            // meshScaleMultiplier is the sprite height times the quality multiplier, or 0 without
            // an entity. For example, entityMeshScaleMultiplier 0.5 with a sprite height of 2 and
            // a multiplier of 1 gives a factor of 2. This factor multiplies all three axes, z
            // included.
            mainObject.transform.localScale *= (1 + vfxData.entityMeshScaleMultiplier * meshScaleMultiplier);

            Duration = duration;
            remainingDuration = duration;

            DelayBeforeDestruction = delayBeforeDestruction;
            remainingDelayBeforeDestruction = delayBeforeDestruction;

            // Activated only after placement and scaling, so it first appears already in place.
            mainObject.SetActive(true);

            if (_isMoving)
            {
                // The first tween starts from the position set above.
                SetMovement(vfxTargetingData, vfxData);
            }
        }

        /// <summary>
        /// Stops movement first, so no tween or coroutine keeps driving a GameObject that has gone
        /// back to its pool.
        /// </summary>
        public void DisableObject()
        {
            KillAllMovement();

            // Unity's null check is also true for a destroyed GameObject, for example one
            // destroyed along with its parent. In that case nothing goes back to either pool and
            // usedParticles is not decremented.
            if (mainObject == null)
            {
                WLog.Log($"Trying to destroy particle that's already been destroyed. type = {_type}; vfxType = {_vfxType} (Note: it's fine if it's an onHit vfx cuz the parent transform might have been destroyed before the vfx timer elapsed, especially on destructibles)", WLog.LogLevel.fundamental);

                return;
            }

            if (_hasBeenModified == false)
            {
                // The pool re-parents the object under the manager and deactivates it. The wrapper
                // then goes back onto the instance stack.
                _particleManager.ReleaseParticleInstanceInternal(_vfxType, _type, mainObject);
                _particleManager.ReleasePrefabInstance(this);

                mainObject.transform.localScale = this.baseScale;
            }
            else
            {
                // A modified object is destroyed instead of pooled, and the wrapper is not pushed
                // back.
                Destroy(mainObject);
            }
        }

        private void KillAllMovement()
        {
            if (_movementRoutine != null)
            {
                CoroutineManager.Instance.BreakCoroutine(_movementRoutine);
            }
            if (_individualMovementRoutine != null)
            {
                CoroutineManager.Instance.BreakCoroutine(_individualMovementRoutine);
            }

            // If the list changes size while tweens are being killed, the scan restarts at index 0
            // with the new count, then the list is emptied.
            int tweenCount = _movementTweens.Count;
            for (int i = 0; i < tweenCount; i++)
            {
                if (_movementTweens.Count != tweenCount)
                {
                    i = 0;
                    tweenCount = _movementTweens.Count;
                }

                _movementTweens[i].Kill();
            }
            _movementTweens.Clear();
        }

        public void SetMovement(VFXTargetingData vfxTargetingData, VFXData vfxData)
        {
            // The outer routine is stored so KillAllMovement can break it.
            _movementRoutine = CoroutineManager.Instance.CallCoroutine(SetMovementRoutine(vfxTargetingData, vfxData));
        }

        /// <summary>
        /// A loopCount of -1 repeats in/out iterations while mainObject exists. Because a pooled
        /// object is not null, only KillAllMovement ends this loop. A positive count runs that many
        /// iterations, and 0 runs none. Each iteration runs as its own coroutine, and this one
        /// waits for its callback before starting the next.
        /// </summary>
        IEnumerator SetMovementRoutine(VFXTargetingData vfxTargetingData, VFXData vfxData)
        {
            bool iterationComplete = false;
            
            if (vfxData.vfxMovementData.loopCount == -1)
            {
                while (mainObject != null)
                {
                    iterationComplete = false;

                    // The flag is reset before each iteration. The lambda captures this local, so
                    // the callback releases the wait below.
                    _individualMovementRoutine = CoroutineManager.Instance.CallCoroutine(MovementIteration(vfxTargetingData, vfxData, () => { iterationComplete = true;}));

                    yield return new WaitUntil(() =>{ return iterationComplete; });
                }
            }
            else
            {
                for (int i = 0; i < vfxData.vfxMovementData.loopCount; i++)
                {
                    iterationComplete = false;

                    _individualMovementRoutine = CoroutineManager.Instance.CallCoroutine(MovementIteration(vfxTargetingData, vfxData, () => { iterationComplete = true;}));

                    yield return new WaitUntil(() =>{ return iterationComplete; });
                }
            }
        }

        /// <summary>
        /// The in leg tweens toward the target over inMovementDuration, then the out leg tweens
        /// back to the origin over outMovementDuration, then the callback fires. For Parabola or
        /// None no tween is made. DOTween's IsActive returns false for a null tween, so the wait
        /// for that leg ends at once and the Remove does nothing.
        /// </summary>
        IEnumerator MovementIteration(VFXTargetingData vfxTargetingData, VFXData vfxData, Action callback)
        {
            Tween inTween = null;

            switch(vfxData.vfxMovementData.inMovementType)
            {
                case VFXMovementData.MovementType.CasterToTargetStraight:
                    inTween = mainObject.transform.DOMove(vfxTargetingData.GetTargetPosition(), vfxData.vfxMovementData.inMovementDuration).SetEase(vfxData.vfxMovementData.inEase);
                    // On each update, the current target position is written into the tween's
                    // target field.
                    inTween.OnUpdate(() => {inTween.target = vfxTargetingData.GetTargetPosition();});
                    _movementTweens.Add(inTween);
                break;

                case VFXMovementData.MovementType.CasterToTargetParabola:
                break;
            }

            // Ends when the tween completes or is killed. Only then is it dropped from the list
            // that KillAllMovement scans.
            yield return new WaitUntil(() => {return inTween.IsActive() == false;});
            _movementTweens.Remove(inTween);

            Tween outTween = null;

            switch(vfxData.vfxMovementData.outMovementType)
            {
                case VFXMovementData.MovementType.CasterToTargetStraight:
                    outTween = mainObject.transform.DOMove(vfxTargetingData.GetOriginPosition(), vfxData.vfxMovementData.outMovementDuration).SetEase(vfxData.vfxMovementData.outEase);
                    outTween.OnUpdate(() => {outTween.target = vfxTargetingData.GetOriginPosition();});
                    _movementTweens.Add(outTween);
                break;

                case VFXMovementData.MovementType.CasterToTargetParabola:
                break;
            }

            yield return new WaitUntil(() => {return outTween.IsActive() == false;});
            _movementTweens.Remove(outTween);

            if(callback != null)    callback();
        }

        /// <summary>
        /// Unlike StopEmission, this has no null check on mainObject.
        /// </summary>
        public void ToggleVisual(bool state)
        {
            this.mainObject.SetActive(state);
        }

        /// <summary>
        /// Stop halts emission, and already emitted particles play out during the destruction
        /// delay. A destroyed object is skipped.
        /// </summary>
        public void StopEmission()
        {
            if (mainObject == null) return;

            emitting = false;
            mainObject.GetComponent<ParticleSystem>().Stop();
        }

        /// <summary>
        /// The Vector2 becomes a Vector3 with z = 0, which replaces any z set by sorting or offsets
        /// in Display.
        /// </summary>
        public void MoveTo(Vector2 position)
        {
            mainObject.transform.position = position;
        }

        public void Restart()
        {
            // The ParticleSystem is looked up once per displayed object and kept for later restarts.
            if (_particleSystem == null || _particleSystem.gameObject != this.mainObject)
                _particleSystem = this.mainObject.GetComponent<ParticleSystem>();

            _particleSystem.Play();
        }
    }

    /// <summary>
    /// Effect names passed as the name argument of DisplayParticleObject. GetQualityVfxId returns
    /// four of them.
    /// </summary>
    public const string STUNNED = "Stunned";
    public const string DELAYED_SKILL_CHARGE = "Delayed skill charge";
    public const string TARGETED_DELAYED_MARK = "Targeted by delayed skill";
    public const string BLOCKS_LINE_OF_SIGHT = "Blocks line of sight";
    public const string REWARD_ENTITY = "Reward entity";
    public const string ENTITY_SPAWN = "Entity spawn";
    public const string ENTITY_DEATH = "Entity death";
    public const string ALLY_DEATH = "Ally death";
    public const string BOSS_DEATH = "Boss death";
    public const string PLAYER_SPAWN = "Player spawn";
    public const string PLAYER_IN_TURN_PARTICLES = "Player in turn";
    public const string ENTITY_IN_TURN_PARTICLES = "Entity in turn";
    public const string AWARENESS_GAIN = "Awareness gain";
    public const string AWARENESS_POINT_GAIN = "Awareness point gain";
    public const string AWARENESS_GAIN_TRAIL = "Awareness gain trail";
    public const string REPLICA_SPAWN = "Replica spawn";
    public const string TARGETED_TILE = "Targeted tile";
    public const string AWAKANED_LOOP = "Awakened loop";
    public const string TILE_COVER = "Tile cover";
    public const string TILE_RESTORE_AP = "Tile restore ap";
    public const string ROOM_COMPLETION_SHOCKWAVE = "Room completion shockwave";
    public const string EIRIS_MOVEMENT_DUST = "Eiris movement dust";
    public const string TRANSPO_LOOT_NORMAL = "Transpo loot normal";
    public const string TRANSPO_LOOT_UNCOMMON = "Transpo loot uncommon";
    public const string TRANSPO_LOOT_RARE = "Transpo loot rare";
    public const string TRANSPO_LOOT_EPIC = "Transpo loot epic";
    public const string TRANSPO_LOOT_LEGENDARY = "Transpo loot legendary";
    public const string ENTITY_LOOT_DROP = "Entity loot drop";
    public const string ENTITY_QUALITY_UNCOMMON = "Entity quality uncommon";
    public const string ENTITY_QUALITY_RARE = "Entity quality rare";
    public const string ENTITY_QUALITY_EPIC = "Entity quality epic";
    public const string ENTITY_QUALITY_LEGENDARY = "Entity quality legendary";
    public const string HIT_SHIELD = "Hit shield";
    public const string HIT_BARRIER = "Hit barrier";
    public const string ON_HIT = "On hit";
    public const string RESTORE_AP = "Restore AP";
    public const string THORNS = "Thorns";
    public const string VENGEFUL = "Vengeful";
    public const string HYPEREMPATHY_REFLECT = "Hyper-empathy reflect";
    public const string REFLECTIVE = "Reflective";
    public const string MOVEMENT_VFX_EIRIS = "Movement vfx Eiris";
    public const string MOVEMENT_VFX_ENTITY = "Movement vfx entity";
    public const string MOVEMENT_VFX_ALLY = "Movement vfx ally";
    public const string MOVEMENT_START_EIRIS = "Movement start Eiris";
    public const string MOVEMENT_STOP_EIRIS = "Movement stop Eiris";
    public const string MOVEMENT_START_ENTITY = "Movement start entity";
    public const string MOVEMENT_STOP_ENTITY = "Movement stop entity";
    public const string MOVEMENT_START_ALLY = "Movement start ally";
    public const string MOVEMENT_STOP_ALLY = "Movement stop ally";
    public const string DETAILS_OUTLINE_ENEMY = "Details outline enemy";
    public const string DETAILS_OUTLINE_ALLY = "Details outline ally";
    public const string DETAILS_OUTLINE_EIRIS = "Details outline eiris";
    public const string FTUE_OBJ_TILE_HIGHLIGHT = "Ftue objective tile highlight";
    public const string FTUE_OBJ_DOOR_HIGHLIGHT = "Ftue objective door highlight";
    public const string NEURAL_SHAPER_HAMMER_SPARK = "Neural forge craft hammer";
    public const string NEURAL_SHAPER_FORGE = "Neural shaper forge";
    public const string NEURAL_SHAPER_SLOT_SPARK = "Neural shaper slot spark";
    public const string NEURAL_SHAPER_FUSE = "Neural shaper fuse";

    public const string DEBUG_AUTO_ATTACK = "Auto-attack pain_T0";

    /// <summary>
    /// Maps each id returned by DisplayParticleObject to its wrapper until release.
    /// </summary>
    private Dictionary<int, ParticleObject> activeParticles = null;
    /// <summary>
    /// Free wrappers. usedParticles counts those handed out, and instantiatedParticleCount counts
    /// all that were ever created.
    /// </summary>
    private Stack<ParticleObject> particleInstances;
    private Transform baseParent;

    /// <summary>
    /// Number of wrappers created in Initialize. Beyond that, GetParticleObjectInstance makes one
    /// more whenever all are in use.
    /// </summary>
    private const int INITIAL_INSTANCE_NUMBER = 200;
    private int usedParticles = 0;
    private int instantiatedParticleCount = 0;
    /// <summary>
    /// The next id to hand out. It only grows, so ids are never reused while the manager lives.
    /// </summary>
    private int currentId = 0;
    private bool initialized = false;

    #region Pool
    /// <summary>
    /// Indexed first by (int)VFXType, then by prefab name.
    /// </summary>
    public List<Dictionary<string, ParticleGameObjectPool>> particleObjectPools = null;
    #endregion

    private Dictionary<Quality, float> _qualityScaleMultipliers;

    /// <summary>
    /// Update does nothing until this finishes. Calling DisplayParticleObject earlier would index a
    /// null pool list.
    /// </summary>
    public void Initialize()
    {     
        baseParent = this.transform;

        activeParticles = new Dictionary<int, ParticleObject>();
        particleInstances = new Stack<ParticleObject>();

        usedParticles = 0;
        currentId = 0;

        #region Pool
        particleObjectPools = new List<Dictionary<string, ParticleGameObjectPool>>();
        // One null slot per enum value is added first, so each category's dictionary can be stored
        // at its (int) index.
        VFXType[] vfxTypes = (VFXType[])Enum.GetValues(typeof(VFXType));
        foreach(VFXType vFXType in vfxTypes)
            particleObjectPools.Add(null);

        int poolSize = 0;
        int effectApplicationPoolSize = 0;
        // Pool sizes depend on the active scene. In any scene other than these two both sizes are
        // 0, so the pools create GameObjects lazily on first use.
        if (SceneManager.GetActiveScene().name == "Prototype")
        {
            poolSize = 5;
            effectApplicationPoolSize = 64;
        }
        else if (SceneManager.GetActiveScene().name == "Hub")
        {
            poolSize = 5;
            effectApplicationPoolSize = 10;
        }

        for (int i = 0; i < vfxTypes.Length; i++)
        {
            VFXType vType = vfxTypes[i];

            List<VFXData> vfxDatas = _vfxSo.GetAllVFX(vType);

            Dictionary<string, ParticleGameObjectPool> pools = new Dictionary<string, ParticleGameObjectPool>();
            foreach (VFXData vfxData in vfxDatas)
            {
                if (vfxData.prefab == null)
                    continue;

                // Pools are keyed by prefab name. When several VFXData share a prefab, the first
                // one provides the pool's Data.
                if (pools.ContainsKey(vfxData.prefab.name) == false)
                {
                    pools.Add(vfxData.prefab.name, new ParticleGameObjectPool(vfxData, vType == VFXType.effectApplication ? effectApplicationPoolSize : poolSize, baseParent));
                }
            }

            particleObjectPools[(int)vType] = pools;
        }
        #endregion

        for(int i = 0; i < INITIAL_INSTANCE_NUMBER; i++)
        {
            InstantiateNewParticle();
        }

        // Needs both the GameObject pools and the wrappers built above.
        PreInstantiateAll();

        initialized = true;

        // Requires at least five entries, read as NORMAL through LEGENDARY by index. It is built
        // after PreInstantiateAll, whose calls pass no EntityGraphicsComponent and so never read
        // this table.
        _qualityScaleMultipliers = new Dictionary<Quality, float>()
        {
            {Quality.NORMAL, _aveoSo.entityQualityData[0].scaleMultiplier},
            {Quality.UNCOMMON, _aveoSo.entityQualityData[1].scaleMultiplier},
            {Quality.RARE, _aveoSo.entityQualityData[2].scaleMultiplier},
            {Quality.EPIC, _aveoSo.entityQualityData[3].scaleMultiplier},
            {Quality.LEGENDARY, _aveoSo.entityQualityData[4].scaleMultiplier},
        };
    }

    /// <summary>
    /// Shows one effect for each pool at the world origin and releases it right away, so each
    /// pooled prefab goes through Display once during loading. Each call uses up one id.
    /// </summary>
    void PreInstantiateAll()
    {
        List<int> preInstantiatedParticles = new List<int>();

        for(int i = 0; i < particleObjectPools.Count; i++)
        {
            foreach (ParticleGameObjectPool particleGameObjectPool in particleObjectPools[i].Values)
            {
                // The first overload returns -1 without registering anything when the prefab is
                // null. Those results are skipped below.
                preInstantiatedParticles.Add(DisplayParticleObject((VFXType)i, particleGameObjectPool.Data.id, Vector3.zero, Vector3.zero));
            }
        }

        foreach (int preInstantiatedParticle in preInstantiatedParticles)
        {
            if(preInstantiatedParticle != -1)
            {
                ReleaseParticleObject(preInstantiatedParticle);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (initialized == false) return;

        foreach (ParticleObject particle in activeParticles.Values)
        {
            // Example: with duration 1 and delay 0.5, the effect emits for about 1 second, stops
            // emitting, and is released about 0.5 seconds later. With both values at 0, it is
            // released on the first frame this branch is reached.
            if (particle.Duration != -1)
            {
                if (particle.remainingDuration > 0)
                {
                    particle.remainingDuration -= Time.deltaTime;
                }
                else if (particle.remainingDelayBeforeDestruction > 0)  // For end VFX
                {
                    if (particle.emitting)
                    {
                        particle.StopEmission();
                    }

                    particle.remainingDelayBeforeDestruction -= Time.deltaTime;
                }
                else
                {
                    // Release removes the entry from activeParticles, and the foreach cannot
                    // continue over a changed Dictionary. So the method returns, and at most one
                    // effect is released per frame while the rest wait for the next frame.
                    ReleaseParticleObject(particle.Id);
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Shows a non-moving effect at position and returns its id, or -1 when the prefab is not
    /// available. Example: with currentId 5, the effect is stored under 5, currentId becomes 6 and
    /// 5 is returned. A -1 result leaves currentId unchanged.
    /// </summary>
    public int DisplayParticleObject(VFXType type, string name, Vector3 position, Vector3 eulerRotation = default, Transform parent = null, float delayBeforeDestruction = 0, bool reversed = false, float parentScaleFactor = 1, EntityGraphicsComponent entityGraphicsComponentForScaleMultiplier = null, Quality quality = Quality.NORMAL, int overrideScalingMode = -1, string overrideSortingLayer = "", float overrideDuration = 0f, int overrideZSorting = -1)
    {
        var vfxData = _vfxSo.GetVFX(type, name);
        GameObject vfx = vfxData.prefab;

        //If we can't get Prefab since addressable as not been loaded yet.
        if (vfx == null)    return -1;

        VFXTargetingData vfxTargetingData = new VFXTargetingData(position);

        // The origin is passed as zero. The effect still moves if its VFXData has movement types,
        // and it then starts from that zero origin.
        DisplayParticleObjectInternal(vfxData, vfx, type, name, Vector3.zero, position, eulerRotation, null, null, null, parent, delayBeforeDestruction, reversed, parentScaleFactor, entityGraphicsComponentForScaleMultiplier, quality, overrideDuration, overrideZSorting);

        currentId++;
        return currentId - 1;
    }
    /// <summary>
    /// Whether the effect moves is decided inside DisplayParticleObjectInternal from the VFXData
    /// movement types, not by which overload was called. Ids are handed out as in the other
    /// overload.
    /// </summary>
    public int DisplayParticleObject(VFXType type, string name, Vector3 origin, Vector3 target, Vector3 eulerRotation, Transform originTransform = null, Transform targetTransform = null, Vector3[] path = null, Transform parent = null, float delayBeforeDestruction = 0, bool reversed = false, float parentScaleFactor = 1, EntityGraphicsComponent entityGraphicsComponentForScaleMultiplier = null, Quality quality = Quality.NORMAL, int overrideScalingMode = -1, string overrideSortingLayer = "", float overrideDuration = 0f, int overrideZSorting = -1)
    {
        VFXData vfxData = _vfxSo.GetVFX(type, name);
        GameObject vfx = vfxData.prefab;

        if (vfx == null)    return -1;

        MovingVFXTargetingData vfxTargetingData = new MovingVFXTargetingData(origin, target, originTransform, targetTransform, path);

        DisplayParticleObjectInternal(vfxData, vfx, type, name, origin, target, eulerRotation, originTransform, targetTransform, path, parent, delayBeforeDestruction, reversed, parentScaleFactor, entityGraphicsComponentForScaleMultiplier, quality, overrideDuration, overrideZSorting);

        currentId++;
        return currentId - 1;
    }

    ParticleObject DisplayParticleObjectInternal(VFXData vfxData, GameObject prefab, VFXType type, string name, Vector3 origin, Vector3 target, Vector3 eulerRotation, Transform originTransform = null, Transform targetTransform = null, Vector3[] path = null, Transform parent = null, float delayBeforeDestruction = 0, bool reversed = false, float parentScaleFactor = 1, EntityGraphicsComponent entityGraphicsComponentForScaleMultiplier = null, Quality quality = Quality.NORMAL, float overrideDuration = 0f, int overrideZSorting = -1)
    {
        // In case the prefab is new and we forgot to register it properly, we add it
        string vfxName = prefab.name;
        // Prefabs not registered in Initialize get a pool of 10, created synchronously here.
        if (particleObjectPools[(int)type].ContainsKey(vfxName) == false)
        {
            WLog.LogWarning($"Adding new vfx prefab {vfxName} to particle manager, expect hiccups for initial instantiation", WLog.LogLevel.fundamental);
            particleObjectPools[(int)type].Add(vfxName, new ParticleGameObjectPool(vfxData, 10, baseParent));
        }

        ParticleObject particleObject = GetParticleObjectInstance();
        // Keyed by currentId, which the public callers increment only after this returns.
        activeParticles.Add(currentId, particleObject);

        bool zSorted = false;
        // 0 forces z-sorting off, 1 forces it on, and any other value uses vfxData.zSorted.
        if(overrideZSorting == 0)
        {
            zSorted = false;
        }
        else if(overrideZSorting == 1)
        {
            zSorted = true;
        }
        else
        {
            zSorted = vfxData.zSorted;
        }

        VFXTargetingData vfxtargetingData = null;
        // Either movement type makes the targeting data live, with transforms read each time they
        // are queried.
        if (vfxData.vfxMovementData.inMovementType != VFXMovementData.MovementType.None || vfxData.vfxMovementData.outMovementType != VFXMovementData.MovementType.None)
        {
            vfxtargetingData = new MovingVFXTargetingData(origin, target, originTransform, targetTransform, path);
        }
        else
        {
            vfxtargetingData = new VFXTargetingData(target);
        }

        // An overrideDuration of 0 means the VFXData duration is used. A null parent means the
        // manager's own transform.
        particleObject.Display(type, vfxName, currentId, vfxtargetingData, eulerRotation, overrideDuration == 0 ? vfxData.duration : overrideDuration, parent == null ? baseParent : parent, delayBeforeDestruction, vfxData.extraZOffset + _vfxSo.baseVfxOffset, zSorted, vfxData, reversed, entityGraphicsComponentForScaleMultiplier == null ? 0f : entityGraphicsComponentForScaleMultiplier.SpriteHeight * _qualityScaleMultipliers[quality], parentScaleFactor);

        return particleObject;
    }

    /// <summary>
    /// An unknown id only logs, so a second release of the same id changes nothing.
    /// </summary>
    public void ReleaseParticleObject(int id)
    {
        if (activeParticles.ContainsKey(id) == false)
        {
            WLog.Log("Trying to release VFX with non-existant ID " + id + ", might happen when an enemy chains jump and movement quickly", WLog.LogLevel.fundamental);
            return;
        }

        activeParticles[id].DisableObject();
        activeParticles.Remove(id);
    }

    public void ToggleParticleObjectVisuals(int id, bool state)
    {
        if (activeParticles.ContainsKey(id) == false)
        {
            WLog.LogWarning("Trying to hide VFX with non-existant ID " + id, WLog.LogLevel.fundamental);
            return;
        }

        activeParticles[id].ToggleVisual(state);
    }

    public void ReleaseParticleObject(ParticleObject particleObject)
    {
        int id = particleObject.Id;
        ReleaseParticleObject(id);
    }

    /// <summary>
    /// Uses the indexer directly, so an unknown id throws KeyNotFoundException instead of logging.
    /// </summary>
    public void MoveVFX(int id, Position2D position)
    {
        activeParticles[id].MoveTo(position);
    }

    /// <summary>
    /// Returns an empty string for NORMAL and any other quality not listed.
    /// </summary>
    public string GetQualityVfxId(Quality quality)
    {
        switch (quality)
        {
            case Quality.UNCOMMON: return ENTITY_QUALITY_UNCOMMON;
            case Quality.RARE: return ENTITY_QUALITY_RARE;
            case Quality.EPIC: return ENTITY_QUALITY_EPIC;
            case Quality.LEGENDARY: return ENTITY_QUALITY_LEGENDARY;
            default: return "";
        }
    }

    #region Pool
    internal GameObject GetParticleInstanceInternal(VFXType vfxType, string id)
    {
        // Throws KeyNotFoundException for an unregistered prefab name. Display registers missing
        // ones before calling this.
        return particleObjectPools[(int)vfxType][id].GetParticleObject();
    }

    internal VFXData GetVFXData(VFXType vfxType, string id)
    {
        return particleObjectPools[(int)vfxType][id].Data;
    }

    internal void ReleaseParticleInstanceInternal(VFXType vfxType, string id, GameObject go)
    {
        particleObjectPools[(int)vfxType][id].ReleaseParticleObject(go);
    }
    #endregion

    #region Instance Pool
    // Pooled instances of ParticleObject
    ParticleObject GetParticleObjectInstance()
    {
        // When every wrapper is handed out, one more is pushed first, so the Pop below always
        // finds one.
        if (usedParticles >= instantiatedParticleCount)
        {
            InstantiateNewParticle();
        }

        usedParticles++;

        return particleInstances.Pop();
    }

    void ReleasePrefabInstance(ParticleObject particleInstance)
    {
        particleInstances.Push(particleInstance);
        usedParticles--;
    }

    void InstantiateNewParticle()
    {
        particleInstances.Push(new ParticleObject(this));
        instantiatedParticleCount++;
    }
    #endregion
}

/// <summary>
/// A stack of inactive instances of one prefab, parented under _parent. _instanceCount counts the
/// GameObjects it owns and _usedInstances those handed out. When all are out, GetParticleObject
/// creates one more. Example: created with 5, a sixth Get without releases makes a sixth instance.
/// </summary>
public class ParticleGameObjectPool
{
    private Transform _parent = null;
    private Stack<GameObject> _objectStack;
    private int _usedInstances;
    private int _instanceCount;
    public VFXData Data { get; private set; }
    
    public ParticleGameObjectPool(VFXData data, int initialCount, Transform parent)
    {
        Data = data;
        this._parent = parent;
        _objectStack = new Stack<GameObject>();
        for (int i = 0; i < initialCount; i++)
        {
            InstantiateParticleObject();
        }
    }

    public GameObject GetParticleObject()
    {
        if (_usedInstances >= _instanceCount)
        {
            InstantiateParticleObject();
        }
        _usedInstances++;
        return _objectStack.Pop();
    }

    public void ReleaseParticleObject(GameObject go)
    {
        // A null object was destroyed elsewhere, so the pool stops counting it as owned as well as
        // in use.
        if (go == null)
        {
            _usedInstances--;
            _instanceCount--;
            return;
        }
        _objectStack.Push(go);
        // Re-parented so the instance no longer follows the transform it was displayed under.
        go.transform.SetParent(_parent);
        go.SetActive(false);
        _usedInstances--;
    }

    void InstantiateParticleObject()
    {
        // Instantiated inactive and placed straight onto the stack, so it counts as available.
        GameObject go = GameObject.Instantiate(Data.prefab, _parent);
        go.SetActive(false);
        _objectStack.Push(go);
        _instanceCount++;
    }
}

/// <summary>
/// Targeting for a fixed point. The origin is always the zero vector and there is no path.
/// </summary>
public class VFXTargetingData
{
    protected Vector3 target;

    public virtual bool IsMoving()
    {
        return false;
    }

    public virtual Vector3 GetTargetPosition()
    {
        return target;
    }

    public virtual Vector3 GetOriginPosition()
    {
        return Vector3.zero;
    }

    public virtual Vector3[] GetPath()
    {
        return null;
    }

    public VFXTargetingData(Vector3 target)
    {
        this.target = target;
    }
}

/// <summary>
/// Origin and target transforms take precedence over the stored vectors and are read live. Unity's
/// null check treats a destroyed transform as null, so the stored vector is used then.
/// </summary>
public class MovingVFXTargetingData : VFXTargetingData
{
    private Vector3 origin;
    private Transform originTransform;
    private Transform targetTransform;
    private Vector3[] targetPath;

    public override bool IsMoving()
    {
        return true;
    }

    public override Vector3 GetTargetPosition()
    {
        if (targetTransform != null)
            return targetTransform.position;
        else
            return target;
    }

    public override Vector3 GetOriginPosition()
    {
        if(originTransform != null)
            return originTransform.position;
        else
            return origin;
    }

    public override Vector3[] GetPath()
    {
        return targetPath;
    }

    public MovingVFXTargetingData(Vector3 origin, Vector3 target) : base(target)
    {
        this.origin = origin;
        this.originTransform = null;
        this.targetTransform = null;
        this.targetPath = null;
    }

    /// <summary>
    /// The stored target is zero and is used only if targetTransform is null or destroyed.
    /// </summary>
    public MovingVFXTargetingData(Vector3 origin, Transform targetTransform) : base(Vector3.zero)
    {
        this.origin = origin;
        this.targetTransform = targetTransform;
        this.originTransform = null;
        this.targetPath = null;
    }

    /// <summary>
    /// origin keeps its default zero, which is used only if originTransform is null or destroyed.
    /// </summary>
    public MovingVFXTargetingData(Transform originTransform, Vector3 target) : base(target)
    {
        this.originTransform = originTransform;
        this.targetTransform = null;
        this.targetPath = null;
    }

    public MovingVFXTargetingData(Transform originTransform, Transform targetTransform) : base(Vector3.zero)
    {
        this.originTransform = originTransform;
        this.targetTransform = targetTransform;
        this.targetPath = null;
    }

    public MovingVFXTargetingData(Vector3 origin, Vector3[] targetPath) : base(Vector3.zero)
    {
        this.origin = origin;
        this.targetPath = targetPath;
        this.originTransform = null;
        this.targetTransform = null;
    }

    public MovingVFXTargetingData(Transform originTransform, Vector3[] targetPath) : base(Vector3.zero)
    {
        this.originTransform = originTransform;
        this.targetPath = targetPath;
        this.targetTransform = null;
    }

    /// <summary>
    /// The constructor the manager uses. It keeps both vectors as fallbacks for the transforms.
    /// </summary>
    public MovingVFXTargetingData(Vector3 origin, Vector3 target, Transform originTransform, Transform targetTransform, Vector3[] targetPath) : base(target)
    {
        this.origin = origin;
        this.originTransform = originTransform;
        this.targetTransform = targetTransform;
        this.targetPath = targetPath;
    }
}

/// <summary>
/// Holds an effect's category, name and grid position. The parameterless constructor gives
/// effectApplication, an empty name and Position2D.invalid.
/// </summary>
public class VfxInstanceData
{
    public ParticleManager.VFXType vfxType;
    public string vfxId;
    public Position2D targetPos;

    public VfxInstanceData(ParticleManager.VFXType vfxType, string vfxId, Position2D targetPos)
    {
        this.vfxType = vfxType;
        this.vfxId = vfxId;
        this.targetPos = targetPos;
    }

    public VfxInstanceData()
    {
        this.vfxType = ParticleManager.VFXType.effectApplication;
        this.vfxId = "";
        this.targetPos = Position2D.invalid;
    }
}

/*
 * Plays Spine skeleton animations for encounter entities, adds particle and sound feedback to each
 * animation, and keeps a layered playback speed per entity. AnimationManager holds one
 * EntityAnimation per EntityID. AddEntity builds each one from the entity's first transform child
 * and from the feedback entries for its asset, and Populate must run before any call that indexes
 * that dictionary. Skeleton speed is base timescale × forced multiplier × per-animation multiplier
 * × global scale, and the speed setters recompute this product. EntityAnimation also writes shader
 * parameters through one MaterialPropertyBlock. CurrentAnimation records the playing animation's
 * name, loop flag and feedback handles, so a replaced looping animation can release them.
 */
using System;
using System.Collections.Generic;
using FMOD.Studio;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Mitevel.Patterns;
using Mitevel.Transposition;
using static Mitevel.Transposition.Skill;

public class AnimationManager
{
	/// <summary>
	/// Names are looked up both in the skeleton data and in the entity's feedback dictionary. If
	/// the skeleton lacks a name, PlayAnimation falls back to the entity's idle.
	/// </summary>
	public static readonly string ANIMATION_IDLE = "idle";
	
	public static readonly string ANIMATION_IDLE_STEALTH = "idle_stealth";
	public static readonly string ANIMATION_IDLE_DISABLED = "idle_disabled";
	
	
	public static readonly string ANIMATION_MOVE = "move";
	public static readonly string ANIMATION_MOVE_IN = "move_in";
	public static readonly string ANIMATION_MOVE_OUT = "move_out";
	public static readonly string ANIMATION_MOVE_OUT_STEALTH = "move_out_stealth";
	
	public static readonly string ANIMATION_CAST = "cast";
	public static readonly string ANIMATION_ATTACK = "attack";
	public static readonly string ANIMATION_SLOW_ATTACK = "slow_attack";
	public static readonly string ANIMATION_CHANNELING_ATTACK = "channeling_attack";
	public static readonly string ANIMATION_CHANNELING_CAST = "channeling_cast";
	public static readonly string ANIMATION_SLOW_CAST = "slow_cast";
	
	public static readonly string BOSS_INTRO = "boss_intro";
	public static readonly string ANIMATION_CHANNELING_CAST_AWARENESS = "channeling_cast_awareness";
	public static readonly string ANIMATION_ON_HIT = "onHit";
	public static readonly string DEATH = "death";
	public static readonly string ANIMATION_INTERACT = "interact";
	/// <summary>
	/// This has the same value as ANIMATION_IDLE, so EntityAnimation.IsIdle also reports true for a
	/// door in this state.
	/// </summary>
	public static readonly string DOOR_INACTIVE = "idle";
	public static readonly string DOOR_ACTIVE = "active";
	public static readonly string DOOR_OPEN = "open";
	
	public static readonly string ANIMATION_ATTACK_LIGHT = "attack_light";
	public static readonly string ANIMATION_ATTACK_HEAVY = "attack_heavy";
	public static readonly string ANIMATION_CAST_LIGHT = "cast_light";
	public static readonly string ANIMATION_CAST_HEAVY = "cast_heavy";
	public static readonly string ANIMATION_CAST_AWARENESS = "cast_awareness";
	
	public static readonly string DEZOOM_EVENT = "dezoom";
	public static readonly string ANIMATION_RESURRECT = "resurrect";
	public static readonly string ANIMATION_DOWN = "down";

	public static readonly string SPECIAL_1 = "special_1";
	public static readonly string SPECIAL_2 = "special_2";
	public static readonly string SPECIAL_3 = "special_3";
	public static readonly string SPECIAL_4 = "special_4";
	public static readonly string SPECIAL_5 = "special_5";
	public static readonly string ANIMATION_CHANNELING_SPECIAL_1 = "channeling_special_1";
	public static readonly string ANIMATION_CHANNELING_SPECIAL_2 = "channeling_special_2";
	
	/// <summary>
	/// Supplies the per-asset feedback entries, which AddEntity reads once for each entity.
	/// </summary>
	private EntityAnimationScriptableObject _entityAnimSo;

	private ParticleManager _particleManager;
	private AudioManager _audioManager;
	private PatientStabilityManager _stabilityManager;
	private TurnBasedEncounterManager _tbeManager;
	/// <summary>
	/// Stays null until Populate runs. Indexing it with an unknown id throws KeyNotFoundException.
	/// </summary>
	private Dictionary<EntityID, EntityAnimation> _animationObjects;

	/// <summary>
	/// Maps each track entry started with a non-1 speed multiplier to its entity.
	/// RestoreAnimationTimeScale receives only the TrackEntry and uses this map to find the entity.
	/// </summary>
	private Dictionary<TrackEntry, EntityID> _timeScaledEntities;
	
	public void Initialize(TurnBasedEncounterManager tbeManager)
	{
		_tbeManager = tbeManager;
	}
	
	/// <summary>
	/// Recreates both dictionaries, which discards entries from any earlier call. It then registers
	/// each entity and reapplies the current global scale.
	/// </summary>
	public void Populate(List<TranspositionEntity> entities)
	{
		_animationObjects = new Dictionary<EntityID, EntityAnimation>();
		_timeScaledEntities = new Dictionary<TrackEntry, EntityID>();
		foreach (var entity in entities)
			AddEntity(entity);
		SetAnimationTimescale(currentTimeScale);
	}

	/// <summary>
	/// Picks the entity's idle name and loops it on track 0. It records that name as both the
	/// current and the cached idle animation, then starts the idle's vfx and sfx if feedback data
	/// defines them. Nothing changes if the skeleton has no such animation.
	/// </summary>
	private void SetDefaultAnim(EntityAnimation e, EntityID entityId)
	{
		SkeletonAnimation skeletonAnimation = e.SkeletonAnimation;
		string entityIdle = GetEntityIdle(entityId);
		var idleAnimation = skeletonAnimation.Skeleton.Data.FindAnimation(entityIdle);
		if (idleAnimation != null)
		{
			e.currentAnimation.name = idleAnimation.Name;
			e.currentAnimation.loops = true;
			e.cachedIdleAnimation = entityIdle;
			skeletonAnimation.AnimationState.SetAnimation(0, idleAnimation, true);
			if (e.AnimationData.ContainsKey(entityIdle))
			{
				var data = e.AnimationData[entityIdle];
				string vfxIdle = data.vfxId;
				if (!string.IsNullOrEmpty(vfxIdle))
				{
					// The last argument is true when the skeleton is mirrored (negative ScaleX),
					// so the particle matches the facing.
					e.currentAnimation.vfxId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.entityAnim, vfxIdle,skeletonAnimation.transform.position, Vector3.zero,skeletonAnimation.transform, 0f, skeletonAnimation.skeleton.ScaleX<0);
				}

				string sfxIdle = data.sfxId;
				if (!string.IsNullOrEmpty(sfxIdle))
				{
					e.currentAnimation.soundObject = _audioManager.PlaySound(AudioManager.SFXType.entityAnim, sfxIdle);
				}
			}

			// A random start 0–1 seconds into the loop desynchronises identical entities. For
			// example, two copies start 0.2 s and 0.7 s in.
			TrackEntry currentTrack = skeletonAnimation.AnimationState.GetCurrent(0);
			currentTrack.TrackTime = UnityEngine.Random.Range(0f, 1f);
			currentTrack.TimeScale = currentTimeScale;
		}
	}

	/// <summary>
	/// A global multiplier shared by every entity. It starts at 1, and SetAnimationTimescale never
	/// sets it to 0.
	/// </summary>
	private float currentTimeScale = 1;
	public void SetAnimationTimescale(float newTimeScale)
	{
		if(_animationObjects == null) return;
		// A zero request is ignored and the previous value is kept, so the global factor cannot
		// zero the product below.
		if (newTimeScale == 0)
		{
			return;
		}
		
		currentTimeScale = newTimeScale;
		
		foreach (EntityID entityId in _animationObjects.Keys)
		{
			var e = _animationObjects[entityId];
			var skeletonAnimation = e.SkeletonAnimation;
			// Skeletons whose timeScale is already 0 stay frozen. For example, with a global 2 and
			// all entity factors 1, a running skeleton gets 2 and a stopped one stays at 0.
			if (skeletonAnimation.timeScale != 0)
			{
				skeletonAnimation.timeScale = e.GetEntityTimescale() * currentTimeScale;
			}
		}
	}

	/// <summary>
	/// The multiplier applies to the initial base, not the current one, so calls don't compound.
	/// With an initial base of 1.5, ×2 and then ×3 gives 4.5, not 9.
	/// </summary>
	public void MultiplyEntityBaseTimeScaleBy(EntityID id, float multiplier)
	{
		EntityAnimation entityData = _animationObjects[id];
		entityData.MultiplyBaseTimescaleBy(multiplier);
		entityData.SkeletonAnimation.timeScale = entityData.GetEntityTimescale() * currentTimeScale;
	}
	
	/// <summary>
	/// Replaces the forced multiplier rather than multiplying it. For example, base 1, forced 0.5,
	/// animation 2 and global 1 give a speed of 1.0.
	/// </summary>
	public void ForceEntityTimescale(float newTimeScale, EntityID id)
	{
		EntityAnimation entityData = _animationObjects[id];
		entityData.cachedTimeScaleMultiplier = newTimeScale;
		entityData.SkeletonAnimation.timeScale = entityData.GetEntityTimescale() * currentTimeScale;
	}

	public void RestoreEntityTimescale(EntityID id)
	{
		var entityData = _animationObjects[id];
		// When the forced multiplier is 0, this logs a warning and returns, so that value is kept.
		// Any other forced value is reset to 1.
		if (entityData.cachedTimeScaleMultiplier == 0)
		{
			WLog.LogWarning("Trying to restore entity " + id.Value + " to timescale to " + entityData.cachedTimeScaleMultiplier, WLog.LogLevel.fundamental);
			
			return;
		}
		entityData.cachedTimeScaleMultiplier = 1f;
		// Writes out the same product as GetEntityTimescale() * currentTimeScale.
		entityData.SkeletonAnimation.timeScale = entityData.BaseTimescale * entityData.cachedTimeScaleMultiplier * entityData.cachedAnimationMultiplier * currentTimeScale;
	}

	/// <summary>
	/// The entity's transform must have a child at index 0 carrying both a SkeletonAnimation and a
	/// MeshRenderer.
	/// </summary>
	public void AddEntity(TranspositionEntity entity)
	{
		var t = Singleton<IsometricWorldManager>.Instance.GetEntityTransform(entity.EID);
		var entityObject = t.GetTransform().GetChild(0);
		var skeletonAnimation = entityObject.GetComponent<SkeletonAnimation>();
		var meshRenderer = entityObject.GetComponent<MeshRenderer>();

		Dictionary<string, AnimationData> animationData = new Dictionary<string, AnimationData>();
		foreach (var animationDatum in _entityAnimSo.GetEntityAnimationFeedbackData(entity.GraphicsComponent.AssetId).animationVfx)
		{
			// Dictionary.Add throws if two feedback entries share an animationId.
			animationData.Add(animationDatum.animationId, animationDatum);
		}

		var entityAnimObject = new EntityAnimation(skeletonAnimation, meshRenderer, animationData, entity.GraphicsComponent.BaseAnimationTimescale);
		// Registering the same EID twice throws here.
		_animationObjects.Add(entity.EID, entityAnimObject);
		// A default mix of 0 makes animation changes snap without crossfading, unless a specific
		// mix pair is defined.
		skeletonAnimation.state.Data.DefaultMix = 0;
		skeletonAnimation.skeleton.SetSkin(entity.GraphicsComponent.SkinId);
		skeletonAnimation.timeScale = entityAnimObject.GetEntityTimescale() * currentTimeScale;
		SetDefaultAnim(entityAnimObject, entity.EID);
		// The player entity returns here and skips the wetness and base-emission writes below.
		var isEiris = entity.EID == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid();
		if (isEiris)
			return;

		// Without a stability manager, wetness is set to 0.
		if (_stabilityManager != null)
			entityAnimObject.SetWetness(_stabilityManager.GetEntityShaderWetness());
		else
			entityAnimObject.SetWetness(0);

		entityAnimObject.SetBaseEmissionColor(Color.black);
	}

	/// <summary>
	/// An empty name resolves to the cached idle, and an unknown one to the entity's current idle.
	/// Stale feedback bookkeeping is cleared, then the animation is queued or set on track 0. An
	/// optional speed multiplier lasts until the entry ends. Returns null when onlyInterruptsIdle
	/// blocks the change.
	/// </summary>
	public TrackEntry PlayAnimation(EntityID id, string animationName, bool loops = false, bool queue = false, float timeScaleMultiplier = 1f, bool onlyInterruptsIdle = false)
	{
		var entityAnim = _animationObjects[id];
		var skeletonAnimation = entityAnim.SkeletonAnimation;
		if (string.IsNullOrEmpty(animationName))
		{
			animationName = entityAnim.cachedIdleAnimation;
		}
		var skeletonAnimationAnimation = skeletonAnimation.Skeleton.Data.FindAnimation(animationName);

		if (skeletonAnimationAnimation == null)
		{
			// Only the clip falls back. animationName keeps the requested string, so the feedback
			// lookup and the recorded current name use it.
			skeletonAnimationAnimation = skeletonAnimation.Skeleton.Data.FindAnimation(GetEntityIdle(id));
		}

		TrackEntry trackEntry = null;

		// Runs when track 0 no longer plays the recorded animation. Looping feedback is released,
		// and both handles are cleared in every case, so the start callback cannot release them a
		// second time.
		if (skeletonAnimation.state.Tracks.Items[0].Animation.Name != entityAnim.currentAnimation.name)
		{
			if (entityAnim.currentAnimation.loops)
			{
				if (entityAnim.currentAnimation.vfxId != -1)
				{
					_particleManager.ReleaseParticleObject(entityAnim.currentAnimation.vfxId);
					entityAnim.currentAnimation.vfxId = -1;
				}
			
				if (entityAnim.currentAnimation.soundObject != null)
				{
					_audioManager.ReleaseSoundObject(entityAnim.currentAnimation.soundObject, 0.1f);
					entityAnim.currentAnimation.soundObject = null;
				}
			}
			entityAnim.currentAnimation.vfxId = -1;
			entityAnim.currentAnimation.soundObject = null;
		}
		
		if (queue)
		{
			// A delay of 0 starts the entry when the current entry reaches its animation end.
			// Feedback waits for the entry's Start event, so vfx and sound begin when the
			// animation actually plays.
			trackEntry = skeletonAnimation.AnimationState.AddAnimation(0, skeletonAnimationAnimation, loops, 0);
			Spine.AnimationState.TrackEntryDelegate onStartDelegate = (track =>
			{
				AnimationStartCallback(id, entityAnim, skeletonAnimation, animationName, loops);
			});
			trackEntry.Start += onStartDelegate;
		}
		else
		{
			// With onlyInterruptsIdle set, the animation plays only while track 0 shows the cached
			// idle; otherwise trackEntry stays null. The callback runs before SetAnimation.
			if (!onlyInterruptsIdle || skeletonAnimation.AnimationState.GetCurrent(0).Animation.Name == entityAnim.cachedIdleAnimation)
			{
				AnimationStartCallback(id, entityAnim, skeletonAnimation, animationName, loops);
				trackEntry = skeletonAnimation.AnimationState.SetAnimation(0, skeletonAnimationAnimation, loops);
			}
		}

		// The multiplier changes the whole skeleton's timeScale. For example, 2 with base 1 and
		// global 1.5 gives 3 until the entry ends. A value of exactly 1 skips this block.
		if (timeScaleMultiplier != 1f)
		{
			if (trackEntry != null)
			{
				_timeScaledEntities.Add(trackEntry, id);
				entityAnim.cachedAnimationMultiplier = timeScaleMultiplier;
				skeletonAnimation.timeScale = entityAnim.GetEntityTimescale() * currentTimeScale;
				// Whichever of the three events fires first restores the speed and unsubscribes
				// all three. On a looping entry, Complete at the end of its first loop already
				// does this.
				trackEntry.End += RestoreAnimationTimeScale;
				trackEntry.Complete += RestoreAnimationTimeScale;
				trackEntry.Interrupt += RestoreAnimationTimeScale;
			}
		}
		
		return trackEntry;
	}

	public bool DoesEntityHaveAnimation(EntityID eid, string animId)
	{
		// Throws for an eid that was never added.
		var entityAnim = GetAnimationObject(eid);
		var skeletonAnimation = entityAnim.SkeletonAnimation;
		return skeletonAnimation.Skeleton.Data.FindAnimation(animId) != null;
	}

	/// <summary>
	/// Releases the previous looping animation's vfx and sound, starts the new animation's feedback
	/// from its data, and may hide child lights. It then records the new name and loop flag.
	/// Handles from a non-looping previous animation are not released here.
	/// </summary>
	private void AnimationStartCallback(EntityID id, EntityAnimation animation, SkeletonAnimation skeletonAnimation, string animationName, bool loops)
	{
		if (animation.currentAnimation.loops && animation.currentAnimation.vfxId != -1)
		{
			_particleManager.ReleaseParticleObject(animation.currentAnimation.vfxId);
			animation.currentAnimation.vfxId = -1;
		}
	
		if (animation.currentAnimation.loops && animation.currentAnimation.soundObject != null)
		{
			_audioManager.ReleaseSoundObject(animation.currentAnimation.soundObject,0.1f);
			animation.currentAnimation.soundObject = null;
		}

		if (animation.AnimationData.ContainsKey(animationName))
		{
			AnimationData data = animation.AnimationData[animationName];
			string vfxId = data.vfxId;
			if (!string.IsNullOrEmpty(vfxId))
			{
				animation.currentAnimation.vfxId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.entityAnim, vfxId,skeletonAnimation.transform.position, Vector3.zero,skeletonAnimation.transform, 0f, skeletonAnimation.skeleton.ScaleX<0);
			}

			string sfxId = data.sfxId;
			if (!string.IsNullOrEmpty(sfxId))
			{
				animation.currentAnimation.soundObject = _audioManager.PlaySound(AudioManager.SFXType.entityAnim,sfxId);
			}

			if (data.disablesChildrenLights)
			{
				// Only active child Light2D components are found. Nothing in this class
				// reactivates them.
				var lights = skeletonAnimation.transform.transform.GetComponentsInChildren<UnityEngine.Experimental.Rendering.Universal.Light2D>();
				if (lights != null)
				{
					foreach (var l in lights)
					{
						l.gameObject.SetActive(false);
					}
				}
			}
		}
		animation.currentAnimation.name = animationName;
		animation.currentAnimation.loops = loops;
	}

	public Spine.AnimationState GetAnimationState(EntityID id)
	{
		var e = _animationObjects[id];
		return e.SkeletonAnimation.AnimationState;
	}

	/// <summary>
	/// Sets the skeleton's ScaleX to -1 or 1, and gives the graphics wrapper's x scale the same
	/// sign with its magnitude kept. For example, x 1.2 becomes -1.2 when reversed.
	/// </summary>
	public void SetEntityAxis(EntityID id, bool isReversed)
	{
		EntityAnimation entity = _animationObjects[id];
		entity.SkeletonAnimation.skeleton.ScaleX = isReversed ? -1 : 1;
		if (entity.GraphicsWrapper != null)
		{
			entity.GraphicsWrapper.transform.localScale = new Vector3(Mathf.Abs(entity.GraphicsWrapper.transform.localScale.x) * entity.SkeletonAnimation.skeleton.ScaleX, entity.GraphicsWrapper.transform.localScale.y, entity.GraphicsWrapper.transform.localScale.z);
		}
	}

	public EntityAnimation GetAnimationObject(EntityID entityId)
	{
		return _animationObjects[entityId];
	}
	
	public Transform GetSkeletonAnimationTransform(EntityID entityId)
	{
		// Returns null for an unknown id instead of throwing, unlike the other lookups.
		if (!_animationObjects.ContainsKey(entityId)) return null;

		var skeletonAnimatioon = _animationObjects[entityId].SkeletonAnimation;
		return skeletonAnimatioon == null ? null : skeletonAnimatioon.transform;
	}

	/// <summary>
	/// Only the player can get a non-default idle; every other entity uses "idle".
	/// </summary>
	public string GetEntityIdle(EntityID entityId)
	{
		var isEiris = entityId == Singleton<PlayerEntityAccessor>.Instance.GetPlayerEid();
		if (isEiris)
		{
			return GetEirisIdle();
		}
		return ANIMATION_IDLE;
	}

	/// <summary>
	/// Checks in priority order. A fully disabled player gets the disabled idle; otherwise an
	/// unaware patient or an invisible player gets the stealth idle.
	/// </summary>
	public string GetEirisIdle()
	{
		var isEirisDisabled = Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity().IsFullyDisabled();
		if (isEirisDisabled)
		{
			return ANIMATION_IDLE_DISABLED;
		}

		var isPatientUnaware = Singleton<TranspositionPatientState>.Instance?.IsUnaware ?? false;
		if (isPatientUnaware || (Singleton<PlayerEntityAccessor>.Instance.GetPlayerEntity()?.StatusComponent.InvisibleValue ?? false))
		{
			return ANIMATION_IDLE_STEALTH;
		}

		return ANIMATION_IDLE;
		
	}

	/// <summary>
	/// Resets the entity's per-animation multiplier to 1 and recomputes its speed. It then removes
	/// the map entry and unsubscribes all three handlers, so later events on the same entry can't
	/// look up a removed key.
	/// </summary>
	private void RestoreAnimationTimeScale(TrackEntry trackEntry)
	{
		EntityID entityId = _timeScaledEntities[trackEntry];
		var entityData = _animationObjects[entityId];
		entityData.cachedAnimationMultiplier = 1f;
		entityData.SkeletonAnimation.timeScale = entityData.GetEntityTimescale() * currentTimeScale;
		_timeScaledEntities.Remove(trackEntry);
		trackEntry.End -= RestoreAnimationTimeScale;
		trackEntry.Complete -= RestoreAnimationTimeScale;
		trackEntry.Interrupt -= RestoreAnimationTimeScale;
	}

	/// <summary>
	/// Special_4 and Special_5 play the plain cast, and None plays attack. Unlisted values return
	/// "", which PlayAnimation resolves to the cached idle.
	/// </summary>
	public static string GetAnimStringFromAnimType(SkillAnim skillAnim)
	{
		switch (skillAnim)
		{
			case SkillAnim.Attack:
			case SkillAnim.None:
				return AnimationManager.ANIMATION_ATTACK;
			case SkillAnim.Cast:
				return AnimationManager.ANIMATION_CAST;
			case SkillAnim.Special_1:
				return AnimationManager.SPECIAL_1;
			case SkillAnim.Special_2:
				return AnimationManager.SPECIAL_2;
			case SkillAnim.Special_3:
				return AnimationManager.SPECIAL_3;
			case SkillAnim.Special_4:
			case SkillAnim.Special_5:
				return AnimationManager.ANIMATION_CAST;
			case SkillAnim.SlowAttack:
				return AnimationManager.ANIMATION_SLOW_ATTACK;
			case SkillAnim.SlowCast:
				return AnimationManager.ANIMATION_SLOW_CAST;
			case SkillAnim.BossIntro:
				return AnimationManager.BOSS_INTRO;
			default:
				return "";
		}
	}

	/// <summary>
	/// Collapses every skill type to one of two event names: attack-like types give attack, and the
	/// other listed types give cast.
	/// </summary>
	public static string GetAnimEventFromAnimType(SkillAnim skillAnim)
	{
		switch (skillAnim)
		{
			case SkillAnim.Attack:
			case SkillAnim.None:
			case SkillAnim.SlowAttack:
				return AnimationManager.ANIMATION_ATTACK;
			case SkillAnim.Cast:
			case SkillAnim.Special_1:
			case SkillAnim.Special_2:
			case SkillAnim.Special_3:
			case SkillAnim.Special_4:
			case SkillAnim.Special_5:
			case SkillAnim.SlowCast:
			case SkillAnim.BossIntro:
				return AnimationManager.ANIMATION_CAST;
			default:
				return "";
		}
	}

	/// <summary>
	/// Only Special_1 and Special_2 have their own channeling animation. The other cast-like types
	/// share channeling_cast.
	/// </summary>
	public static string GetChannelingAnimStringFromAnimType(SkillAnim skillAnim)
	{
		switch (skillAnim)
		{
			case SkillAnim.Attack:
			case SkillAnim.None:
			case SkillAnim.SlowAttack:
				return AnimationManager.ANIMATION_CHANNELING_ATTACK;
			case SkillAnim.Special_1:
				return AnimationManager.ANIMATION_CHANNELING_SPECIAL_1;
			case SkillAnim.Special_2:
				return AnimationManager.ANIMATION_CHANNELING_SPECIAL_2;
			case SkillAnim.Cast:
			case SkillAnim.Special_3:
			case SkillAnim.Special_4:
			case SkillAnim.Special_5:
			case SkillAnim.SlowCast:
			case SkillAnim.BossIntro:
				return AnimationManager.ANIMATION_CHANNELING_CAST;
			default:
				return "";
		}
	}

	

	/// <summary>
	/// The stability manager is optional. Until Populate runs, _animationObjects stays null, so
	/// SetAnimationTimescale returns early.
	/// </summary>
	public AnimationManager( ParticleManager particleManager, AudioManager audioManager, EntityAnimationScriptableObject entityAnimSo, PatientStabilityManager stabilityManager = null)
	{
		_animationObjects = null;
		_particleManager = particleManager;
		_audioManager = audioManager;
		_entityAnimSo = entityAnimSo;
		_stabilityManager = stabilityManager;
	}

	internal bool IsEntityFacingTarget(EntityID eID, bool isReversed)
	{
		var entityAnimation = _animationObjects[eID];
		// True when the facing sign matches isReversed; for example, ScaleX -1 with isReversed
		// true gives true. A ScaleX of 0 gives false either way.
		return entityAnimation.SkeletonAnimation.skeleton.ScaleX < 0 & isReversed || entityAnimation.SkeletonAnimation.skeleton.ScaleX > 0 & !isReversed;
	}
}

/// <summary>
/// Holds one entity's skeleton, renderer, optional child objects, timescale factors and shader
/// overrides.
/// </summary>
public class EntityAnimation
{
	public SkeletonAnimation SkeletonAnimation { get; private set; }
	public MeshRenderer MeshRenderer { get; private set; }
	public Material OriginalMaterial { get; private set; }
	public SpriteRenderer ShadowSr { get; private set; }
	public UnityEngine.Experimental.Rendering.Universal.Light2D EntityLight { get; private set; }
	public MeshFilter MeshFilter { get; private set; }
	/// <summary>
	/// One block is shared by every setter. Each write reapplies the whole block, so earlier
	/// overrides persist.
	/// </summary>
	private MaterialPropertyBlock block = new MaterialPropertyBlock();
	/// <summary>
	/// Names already written to the block. The getters check it to choose between the block value
	/// and the material value.
	/// </summary>
	private HashSet<string> _blockProperties = new HashSet<string>();
	public Dictionary<string, AnimationData> AnimationData { get; private set; }
	public GameObject MovementVfx { get; private set; }
	public ChildRendererFader GraphicsWrapper { get; private set; }

	public float BaseTimescale { get; private set; }
	public float baseShadowXPos;
	/// <summary>
	/// Fixed at construction. MultiplyBaseTimescaleBy always scales from this value.
	/// </summary>
	private float _initialBaseTimescale;
	private float _baseLightIntensity;
	public string cachedIdleAnimation;
	public float cachedTimeScaleMultiplier;
	public float cachedAnimationMultiplier;
	public CurrentAnimation currentAnimation;
	private Color _baseEmissiveColor;

	public const string FLAT_COLOR = "_FlatColor";
	public const string TINT = "_Tint";
	public const string DISSOLVE = "_Dissolve";
	public const string DISSOLVE_COLOR = "_DissolveColor";
	public const string DISSOLVE_ORIGIN = "_DissolveOrigin";
	public const string DISSOLVE_SCALE = "_DissolveScale";
	public const string DISSOLVE_OFFSET = "_DissolveOffset";
	public const string EMISSION_COLOR = "_EmissiveColor";
	public const string ALPHA_MULTIPLIER = "_AlphaMultiplier";
	public const string WETNESS = "_Wetness";
	public const string PHANTOM_COLOR = "_PhantomColor";
	public const string PHANTOM_FADE = "_PhantomFade";
	public const string OUTLINE_COLOR = "_OutlineColor";
	public const string OUTLINE_WIDTH = "_OutlineWidth";
	public const string OUTLINE_ALPHA_THRESHOLD = "_ThresholdEnd";
	public const string OUTLINE_SMOOTHNESS = "_OutlineSmoothness";
	

	/// <summary>
	/// Compares the recorded name, not the track's actual clip, against the three idle names.
	/// </summary>
	public bool IsIdle()
	{
		return currentAnimation.name == AnimationManager.ANIMATION_IDLE
		       || currentAnimation.name == AnimationManager.ANIMATION_IDLE_STEALTH
		       || currentAnimation.name == AnimationManager.ANIMATION_IDLE_DISABLED;
		
	}

	public TrackEntry GetAnimationTrack()
	{
		return SkeletonAnimation.AnimationState.Tracks.Items[0];
	}

	/// <summary>
	/// Excludes the global scale. For example, base 1.5, forced 0.5 and animation 2 give 1.5.
	/// </summary>
	public float GetEntityTimescale()
	{
		return BaseTimescale * cachedTimeScaleMultiplier * cachedAnimationMultiplier;
	}
	public void MultiplyBaseTimescaleBy(float multiplier)
	{
		BaseTimescale = _initialBaseTimescale * multiplier;
	}
	
	public void SetPhantom(float value, Color color)
	{
		SetHdrColor(PHANTOM_COLOR, color);
		SetFloat(PHANTOM_FADE, value);
	}

	public void SetTint(Color color)
	{
		SetHdrColor(TINT, color);
	}

	public void SetFlatColor(Color color)
	{
		SetHdrColor(FLAT_COLOR, color);
	}

	public void SetOutlineColor(Color color)
	{
		SetHdrColor(OUTLINE_COLOR, color);
	}

	public void SetOutlineWidth(float width)
	{
		SetFloat(OUTLINE_WIDTH, width);
	}
	
	public void SetOutlineAlphaThreshold(float value)
	{
		SetFloat(OUTLINE_ALPHA_THRESHOLD, value);
	}
	
	public void SetOutlineSmoothness(float value)
	{
		SetFloat(OUTLINE_SMOOTHNESS, value);
	}
	
	public void SetAlphaMultiplier(float mult)
	{
		SetFloat(ALPHA_MULTIPLIER, mult);
	}

	public float GetDissolve()
	{
		return block.GetFloat(DISSOLVE);
	}
	public void SetDissolve(float value)
	{
		SetFloat(DISSOLVE, value);
	}

	public void SetDissolveColor(Color color)
	{
		SetHdrColor(DISSOLVE_COLOR, color);
	}

	public void SetDissolveScale(float value)
	{
		SetFloat(DISSOLVE_SCALE, value);
	}
	
	public void SetDissolveOffset(Vector2 offset)
	{
		SetVector2(DISSOLVE_OFFSET, offset);
	}

	/// <summary>
	/// Keeps the colour so ResetHighlight can return to it after highlight changes.
	/// </summary>
	public void SetBaseEmissionColor(Color color)
	{
		_baseEmissiveColor = color;
		SetEmissionColor(_baseEmissiveColor);
	}

	public void SetEmissionColor(Color color)
	{
		SetHdrColor(EMISSION_COLOR, color);
	}

	public Color GetEmissionColor()
	{
		// Reads the block override if one was written; otherwise it reads the shared material,
		// converting the Vector4 to a Color.
		if (_blockProperties.Contains(EMISSION_COLOR))
		{
			return block.GetVector(EMISSION_COLOR);
		}
		return MeshRenderer.sharedMaterial.GetVector(EMISSION_COLOR);
	}

	public void SetWetness(float value)
	{
		SetFloat(WETNESS, value);
	}

	/// <summary>
	/// Restores tint, flat colour and emission only. Outline, dissolve, phantom and alpha overrides
	/// are left as they are.
	/// </summary>
	public void ResetHighlight()
	{
		SetTint(Color.white);
		SetFlatColor(Color.clear);
		SetEmissionColor(_baseEmissiveColor);
	}

	public float GetAlphaMultiplier()
	{
		if (_blockProperties.Contains(ALPHA_MULTIPLIER))
		{
			return block.GetFloat(ALPHA_MULTIPLIER);
		}
		else
		{
			// Reading MeshRenderer.material gives this renderer its own material instance in
			// Unity.
			return MeshRenderer.material.GetFloat(ALPHA_MULTIPLIER);
		}
		
	}
	
	/// <summary>
	/// Does nothing without a light. It scales from the intensity captured at construction, so base
	/// 2 × 0.5 gives 1 whatever multiplier was set before.
	/// </summary>
	public void SetLightIntensityMultiplier(float multiplier)
	{
		if(EntityLight == null) return;
		EntityLight.intensity = _baseLightIntensity * multiplier;
	}

	/// <summary>
	/// Colours go through SetVector, so Unity applies no sRGB-to-linear conversion to them, which
	/// SetColor would do. Like the other two writers, it returns silently when there is no
	/// renderer.
	/// </summary>
	private void SetHdrColor(string param, Color target)
	{
		if (MeshRenderer == null) return;
		if (!_blockProperties.Contains(param))
		{
			_blockProperties.Add(param);
		}
		block.SetVector(param, target);
		MeshRenderer.SetPropertyBlock(block);
	}

	private void SetFloat(string param, float value)
	{
		if (MeshRenderer == null) return;
		if (!_blockProperties.Contains(param))
		{
			_blockProperties.Add(param);
		}
		block.SetFloat(param, value);
		MeshRenderer.SetPropertyBlock(block);
	}

	private void SetVector2(string param, Vector2 value)
	{
		if (MeshRenderer == null) return;
		if (!_blockProperties.Contains(param))
		{
			_blockProperties.Add(param);
		}
		block.SetVector(param, value);
		MeshRenderer.SetPropertyBlock(block);
	}

	/// <summary>
	/// The mesh renderer is required because MeshFilter is fetched from it. The Graphics child and
	/// its Shadow and Movement vfx children are optional. Defaults are a white tint, a dissolve
	/// origin of -0.1, and multipliers of 1.
	/// </summary>
	public EntityAnimation(SkeletonAnimation skeletonAnimation, MeshRenderer meshRenderer, Dictionary<string, AnimationData> animationData, float baseAnimationTimescale)
	{
		SkeletonAnimation = skeletonAnimation;
		MeshRenderer = meshRenderer;
		MeshFilter = meshRenderer.GetComponent<MeshFilter>();
		OriginalMaterial = MeshRenderer.sharedMaterial;
		GraphicsWrapper = skeletonAnimation.transform.Find("Graphics")?.GetComponent<ChildRendererFader>();
		ShadowSr = GraphicsWrapper?.transform.Find("Shadow")?.GetComponent<SpriteRenderer>();
		EntityLight = skeletonAnimation.GetComponentInChildren<UnityEngine.Experimental.Rendering.Universal.Light2D>();
		MovementVfx = GraphicsWrapper?.transform.Find("Movement vfx")?.gameObject;
		AnimationData = animationData;
		SetTint(Color.white);
		SetFloat(DISSOLVE_ORIGIN, -0.1f);
		cachedIdleAnimation = AnimationManager.ANIMATION_IDLE;
		currentAnimation = new CurrentAnimation();
		BaseTimescale = baseAnimationTimescale;
		_initialBaseTimescale = baseAnimationTimescale;
		if (ShadowSr != null)
		{
			baseShadowXPos = ShadowSr.transform.localPosition.x;
		}

		if (EntityLight != null)
		{
			_baseLightIntensity = EntityLight.intensity;
		}

		cachedTimeScaleMultiplier = 1;
		cachedAnimationMultiplier = 1;
	}
}

/// <summary>
/// A vfxId of -1 means no particle object is held, and a null soundObject means no sound is held.
/// </summary>
public class CurrentAnimation
{
	public string name;
	public int vfxId;
	public SoundObject soundObject;
	public bool loops;
	public CurrentAnimation()
	{
		name = "";
		vfxId = -1;
		soundObject = null;
		loops = false;
	}
}

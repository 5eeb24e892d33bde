/*
 * Drives the sound, particles, tile markers, animations, camera moves and widget updates for one
 * TranspositionEntity. It turns encounter events such as turn start and end, path movement, skill
 * casts, effect application and removal, death and spawn into calls on the manager objects handed
 * to the constructor. Coroutine handlers like OnSkillAction and OnTeleportEffect yield until
 * animations, camera moves or timed delays finish, which lets their caller run feedback in
 * sequence. Long-lived feedback is tracked in handle fields where -1 or null means nothing is
 * shown, and the TryRelease helpers reset a handle after releasing it. Tether lines between two
 * entities are recorded on both entities' instances, so creating or removing one touches both
 * sides.
 */
#define ENABLE_LOGS

using Mitevel.Comms;
using Mitevel.Comms.Interfaces;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using System;
using FMODUnity;
using Spine;
using Spine.Unity;
using Mitevel.FundamentalWidgets;
using Mitevel.Patterns;
using Mitevel.Utility;
using Mitevel.Coroutines;
using Mitevel.Transposition;
using Mitevel.Transposition.AI;
using Mitevel.Arena;
using Mitevel.Settings;
using Mitevel.Debugging;
using Mitevel.ScriptableObjects;
using Mitevel;
using Mitevel.Configuration;
using Mitevel.Transposition.Inventory;
using Mitevel.Transposition.Interaction;
using Mitevel.Basics;
using Mitevel.Collections;
using Mitevel.Logging;
using Mitevel.Graphics;
using Mitevel.Transposition.Interface;
using Action = System.Action;

/// <summary>
/// One instance per entity. The constructor looks up the entity's transform and animation object at
/// once, so the entity must already be known to IsometricWorldManager and to the AnimationManager
/// before construction. Many members are virtual or protected, so subclasses can replace single
/// handlers.
/// </summary>
public class EntityAudioVisualState
{
	protected TranspositionEntity _entity;
	protected TranspositionActor _actor;
	protected EntityID _entityId;
	protected IsometricTransform _isoTransform;
	protected Transform _transform;
	protected EntityAnimation _entityAnimation;
	/// <summary>
	/// True when the memory bit is set in the entity's tag flags. Death handling uses it to decide
	/// whether the death sound plays and whether the loot-drop vfx is shown for entities that are
	/// not actors.
	/// </summary>
	protected bool IsMemory => (_entity.Tags & TranspositionEntity.EntityTags.memory) != 0;

	/// <summary>
	/// _isPlayer is set to false in the constructor and is not assigned anywhere else in this
	/// class; the Eiris-specific branches test it. _isAlly is true for Team 0, which the handlers
	/// treat as the allied side, with 1 as enemy and 2 as neutral.
	/// </summary>
	protected bool _isPlayer;
	protected bool _isAlly;

	/// <summary>
	/// Particle handles returned by ParticleManager. The value -1 means nothing is displayed.
	/// TryReleaseVfx releases a handle and writes -1 back, so releasing the same handle twice does
	/// nothing the second time.
	/// </summary>
	protected int _vfxId_DelayedSkillCharge = -1;
	protected int _vfxId_TargetedDelayedSkill = -1;
	protected int _vfxId_MovementTargetedTile = -1;
	protected int _vfxId_Quality = -1;
	protected int _vfxId_MovementLoop = -1;
	protected int _vfxId_TileOutline = -1;

	/// <summary>
	/// Tile-effect handles from TileVisualEffectManager. They follow the same -1 convention and are
	/// released through TryReleaseTileVfx.
	/// </summary>
	protected int _tileVfxId_DelayedSkill = -1;
	protected int _tileVfxId_InTurn = -1;
	protected int _tileVfxId_DetectionZone = -1;
	protected int _tileVfxId_LineOfSight = -1;
	protected int _tileVfxId_OnDeath = -1;

	/// <summary>
	/// Handle of the movement or raycast preview line. The dictionary maps a partner entity's ID to
	/// a map from line kind ("Targeted", "Flesh bond", "Soul bound") to a line renderer handle. The
	/// partner's instance keeps a mirror entry under this entity's ID with the same handle.
	/// </summary>
	protected int _lrId_movementRaycast = -1;
	protected Dictionary<EntityID, Dictionary<string, int>> _lrId_entityBoundLineRenderers = new();

	protected AVEOScriptableObject _aveoSo;
	protected VFXScriptableObject _vfxSo;
	protected SFXScriptableObject _sfxSo;
	protected IconsScriptableObject _iconsSo;
	protected UIGraphicsScriptableObject _uiGraphicsSo;
	protected TranspoRaycastScriptableObject _raycastSo;

	protected ParticleManager _particleManager;
	protected UIManager _uiManager;
	protected AnimationManager _animationManager;
	protected AudioManager _audioManager;
	protected TurnBasedEncounterManager _tbeManager;
	protected AudioVisualEventOrchestrator _audioVisualEventOrchestrator;
	protected TileVisualEffectManager _tileVfxManager;
	protected CameraMovementManager _cameraMovementManager;
	protected TranspositionEntityTextManager _entityTextManager;
	protected EntityMovementManager _entityMovementManager;
	protected SkillVFXManager _skillVFXManager;
	protected LineRenderingManager _lineRenderingManager;
	protected GhostEntityManager _ghostEntityManager;
	protected TranspositionIconDisplayManager _iconManager;
	protected EntityHighlightManager _highlightManager;
	protected OutOfFocusMarksManager _outOfFocusMarksManager;
	protected GridFunctions _gridFunctions;
	protected PatientStabilityManager _patientStabilityManager;
	protected TranspositionSkinSwapper _skinSwapper;
	protected GameDataDatabase _gameDataDb;

	protected EntityLastingEffectVfxFeedback _lastingEffectVfxFeedback;

	protected TranspoIcon _iconObj_movementSkillTileProjectedIcon;
	protected TranspoIcon _iconObj_targetedByRaycastedActionIcon;

	/// <summary>
	/// Kept so that each new fade can kill the previous tween before it starts. Otherwise two
	/// tweens would write the shadow alpha, the mesh alpha or the dissolve value on the same frame.
	/// </summary>
	protected Tween _shadowTween;
	protected Tween _meshOpacityTween;
	protected Tween _dissolveTween;

	/// <summary>
	/// Ghost previews of a projected movement. SetGhostMovementFeedback and SetMovementFeedback
	/// replace the list, and TryReleaseMovementGhostProjection returns each ghost to its manager
	/// and empties the list.
	/// </summary>
	protected List<GhostEntity> _movementProjectionGhostEntityObjects;
	protected SoundObject _sfxObj_MovementLoop;

	protected OutOfFocusMark _outOfFocusMark;

	/// <summary>
	/// True from the start of OnMovementAction until the entity arrives alive. Removing
	/// invisibility reads it to restart the movement loop vfx and sound in the middle of a path.
	/// </summary>
	protected bool _IsMoving;
	/// <summary>
	/// Running count of growth stacks applied to the visuals. It starts at -1 and each Growth
	/// application adds its signed stack count. Removal of Growth scales down by the difference to
	/// StatusComponent.GrowthValue and then sets the count to that value.
	/// </summary>
	protected int _growthStacksCount = -1;
	/// <summary>
	/// Stays clear until OnEntitySpawnUniversal assigns a colour by role or team.
	/// </summary>
	protected Color _outlineColor = Color.clear;
	/// <summary>
	/// Entity tethered by a pending retargeting delayed skill. TryReleaseAllDelayedSkillFeedback
	/// uses it to remove the "Targeted" line from both instances and then sets it back to null.
	/// </summary>
	protected EntityID _pendingActionTargetEid = null;
	/// <summary>
	/// Set whenever the mesh is dissolved or faded below full opacity. While it is set,
	/// ToggleHighlightOutline refuses to turn the outline on; DissolveEntityInCallback clears it.
	/// </summary>
	protected bool _dissolved;
	protected bool _outlineOn;
	/// <summary>
	/// While true, FadeEntityTo and FadeInEntity never raise opacity above
	/// hiddenForVisibilityEntityOpacity.
	/// </summary>
	protected bool _hiddenForVisibility;
	/// <summary>
	/// Emission colour that the entity returns to when the DoorHover highlight is removed.
	/// SetupQualityFeedback resets it to black.
	/// </summary>
	protected Color _baseEmissive;
	/// <summary>
	/// Tiles seen from the entity's position, refreshed by UpdateEntityLineOfSight and drawn by
	/// ToggleLineOfSight.
	/// </summary>
	protected List<Position2D> _lineOfSight;
	/// <summary>
	/// Pending coroutine that ends the movement loop after a delay. It is kept so that a new
	/// movement can cancel it before it kills the new loop.
	/// </summary>
	protected IEnumerator _delayedKillMovementParticlesRoutine;

	public EntityAudioVisualState(TranspositionEntity entity, AVEOScriptableObject aveoSo, VFXScriptableObject vfxSo, SFXScriptableObject sfxSo, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, TranspoRaycastScriptableObject raycastSo, ParticleManager particleManager, UIManager uiManager, AnimationManager animationManager, AudioManager audioManager, TurnBasedEncounterManager tbeManager, TileVisualEffectManager tileVfxManager, CameraMovementManager cameraMovementManager, TranspositionEntityTextManager entityTextManager, EntityMovementManager entityMovementManager, SkillVFXManager skillVFXManager, LineRenderingManager lineRenderingManager, GhostEntityManager ghostEntityManager, TranspositionIconDisplayManager iconManager, EntityHighlightManager highlightManager, OutOfFocusMarksManager outOfFocusMarksManager, GridFunctions gridFunctions, PatientStabilityManager patientStabilityManager, TranspositionSkinSwapper skinSwapper, GameDataDatabase gameDataDb, AudioVisualEventOrchestrator audioVisualEventOrchestrator)
	{
		_entity = entity;
		// Only controlled entities get an actor. Many handlers test _actor for null to skip
		// widgets, animations and outlines for plain objects.
		_actor = entity.IsControlled ? (TranspositionActor)entity : null;
		_entityId = entity.EID;
		// The transform is resolved once here. Later methods read _transform.position as the
		// entity's visual location, which can differ from _entity.Position during a move.
		_isoTransform = IsometricWorldManager.Instance.GetEntityTransform(_entityId);
		_transform = _isoTransform.GetTransform();
		_isPlayer = false;
		_isAlly = _entity.Team == 0;
		_entityAnimation = animationManager.GetAnimationObject(_entityId);

		_aveoSo = aveoSo;
		_vfxSo = vfxSo;
		_sfxSo = sfxSo;
		_iconsSo = iconsSo;
		_uiGraphicsSo = uiGraphicsSo;
		_raycastSo = raycastSo;

		_particleManager = particleManager;
		_uiManager = uiManager;
		_animationManager = animationManager;
		_audioManager = audioManager;
		_tbeManager = tbeManager;
		_tileVfxManager = tileVfxManager;
		_cameraMovementManager = cameraMovementManager;
		_entityTextManager = entityTextManager;
		_skillVFXManager = skillVFXManager;
		_lineRenderingManager = lineRenderingManager;
		_ghostEntityManager = ghostEntityManager;
		_iconManager = iconManager;
		_highlightManager = highlightManager;
		_entityMovementManager = entityMovementManager;
		_outOfFocusMarksManager = outOfFocusMarksManager;
		_gridFunctions = gridFunctions;
		_patientStabilityManager = patientStabilityManager;
		_skinSwapper = skinSwapper;
		_gameDataDb = gameDataDb;
		_audioVisualEventOrchestrator = audioVisualEventOrchestrator;

		_movementProjectionGhostEntityObjects = new List<GhostEntity>();
		_lastingEffectVfxFeedback = new EntityLastingEffectVfxFeedback();

		// Runs last because it reads _entityAnimation, _aveoSo and _isPlayer, which are only set
		// above.
		SetDissolveColor();
	}

	/// <summary>
	/// Shows the in-turn tile marker and switches the widget to its in-turn state. If the entity
	/// has any instants left, available plus charged, it may play the turn-start sound and then
	/// waits for the camera to centre on the entity. The AP widget is refreshed at the end.
	/// </summary>
	public virtual IEnumerator OnTurnStart()
	{
		// An invisible enemy (Team 1) gets no tile marker, so its tile is not shown. Allies,
		// neutrals and visible enemies do get one.
		if (!_entity.StatusComponent.InvisibleValue || _entity.Team != 1)
		{
			_tileVfxId_InTurn = _tileVfxManager.DisplayTileEffects(new List<Position2D>() { _entity.Position }, _isAlly ? TileVisualEffectManager.TileEffectType.ALLY_TURN_SELECTION : TileVisualEffectManager.TileEffectType.AI_TURN_SELECTION);
		}

		_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.inTurn, true, -1);

		// Example: 0 available and 0 charged instants skip both the sound and the camera move, so
		// an entity with nothing left to spend ends its turn start without moving the camera.
		if (_entity.GetAttribute("Available instants").CurrentValue + _entity.GetAttribute("Charged instants").CurrentValue > 0)
		{
			// Random.value lies in [0,1], so a probability of 0.3 plays the sound on about three
			// turns in ten. Objectives, replicas and entities with no turn-start sound id never
			// play it.
			if (UnityEngine.Random.value <= _aveoSo.entityTurnStartSfxProbability
				&& !_entity.IsObjective && !_entity.StatusComponent.ReplicaValue
				&& !String.IsNullOrEmpty(_entity.GraphicsComponent.TurnStartSfxId))
			{
				_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.TurnStartSfxId);
			}
			yield return YieldForMoveCameraToEntity(_aveoSo.turnStartCameraToEntityMovementDuration, true, true);
		}

		TryUpdateAPWidget();
	}

	/// <summary>
	/// The AP widget is refreshed before the in-turn tile marker is released and the in-turn widget
	/// state is turned off.
	/// </summary>
	public virtual void OnTurnEnd()
	{
		TryUpdateAPWidget();
		ReleaseInTurnFeedback();
		_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.inTurn, false, -1);
	}

	/// <summary>
	/// Walks the active lasting effects and shows a label for the disabling ones and for Maturity.
	/// The delay is assigned, not added up, so three disabling effects still wait
	/// turnStartLastingEffectFeedbackDelay only once. Maturity alone sets no delay, so no wait
	/// happens.
	/// </summary>
	public virtual IEnumerator OnTurnStartLastingEffectFeedback()
	{
		float waitForSecondsDelay = 0;
		foreach (var effect in _entity.StatusComponent.ActiveLastingEffects.Values)
		{
			switch (effect.Parameters.Effect.MethodName)
			{
				case "Stun":
				case "Disarm":
				case "Silence":
				case "Root":
				{
					var effectInfo = DescriptionParser.GetEffectInfo(effect.Parameters.Effect.MethodName);
					_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText(effectInfo.persistentEffectLabel), effectInfo.textType, _entity, Vector2.zero, true);

					// Only Stun adds a particle at the entity; Disarm, Silence and Root show just
					// the label.
					if (effect.Parameters.Effect.MethodName == "Stun")
					{
						var entityTransform = IsometricWorldManager.Instance.GetEntityTransform(_entityId).GetTransform();
						_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Stun", entityTransform.position, entityTransform.position, Vector3.zero);
					}

					// All four disabling effects share the "Stun" sound id.
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Stun");

					waitForSecondsDelay = _aveoSo.turnStartLastingEffectFeedbackDelay;
					break;
				}

				case "Berzerk":
				{
					// Berzerk reuses the Silence effect info for its label, and the Stun sound.
					var effectInfo = DescriptionParser.GetEffectInfo("Silence");
					_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText(effectInfo.persistentEffectLabel), effectInfo.textType, _entity, Vector2.zero, true);

					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Stun");

					waitForSecondsDelay = _aveoSo.turnStartLastingEffectFeedbackDelay;
					break;
				}

				case "Maturity":
				{
					var effectInfo = DescriptionParser.GetEffectInfo(effect.Parameters.Effect.MethodName);
					_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText(effectInfo.persistentEffectLabel), effectInfo.textType, _entity, Vector2.zero, true);
					break;
				}
			}
		}

		// No wait when none of the delaying effects were active, so the caller continues on the
		// same frame.
		if (waitForSecondsDelay > 0)
		{
			yield return new WaitForSeconds(waitForSecondsDelay);
		}
	}

	/// <summary>
	/// Turn-end reminders for countdown effects. Effects other than Fleeting and Doom are ignored.
	/// </summary>
	public void OnTurnEndLastingEffectFeedback()
	{
		foreach (var effect in _entity.StatusComponent.ActiveLastingEffects.Values)
		{
			switch (effect.Parameters.Effect.MethodName)
			{
				case "Fleeting":
				{
					// Builds a rich-text label from an inline sprite tag of size 19 naming the
					// effect's icon, followed by the localised text with {value} replaced by the
					// effect's remaining Duration. For a Duration of 2 the placeholder becomes
					// "2".
					_uiManager.textSpawningManager.DisplayText("<size=19><sprite name=\"" + _iconsSo.GetEffectIcon(effect.Parameters.Effect.MethodName).name + "\"></size>" + LocUtility.Instance.GetLocStringText("specialTranspoTextFeedback_Fleeting").Replace("{value}", effect.Parameters.Effect.Duration.ToString()), TextSpawningManager.TextType.MIXED, _entity, Vector2.zero, true);
					break;
				}

				case "Doom":
				{
					_uiManager.textSpawningManager.DisplayText("<size=19><sprite name=\"" + _iconsSo.GetEffectIcon(effect.Parameters.Effect.MethodName).name + "\"></size>" + LocUtility.Instance.GetLocStringText("specialTranspoTextFeedback_Doom").Replace("{value}", effect.Parameters.Effect.Duration.ToString()), TextSpawningManager.TextType.DEBUFF, _entity, Vector2.zero, true);
					// Doom also plays its countdown sound. Fleeting shows only the text, as a
					// MIXED type instead of DEBUFF.
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Time bomb kill");
					break;
				}
			}
		}
	}

	/// <summary>
	/// Plays a path movement. The mesh dissolves out, looping movement particles and sound start,
	/// and the in-turn marker moves to the destination. The method then waits until both the path
	/// move and the camera follow report done, or the caster dies. Afterwards it stops the loop
	/// sound, dissolves the mesh back in and schedules the particles to end after a delay.
	/// </summary>
	public IEnumerator OnMovementAction(MovementAction action)
	{
		_IsMoving = true;

		//Visual feedback
		string movementStartVfxId = _isPlayer ? "Movement start Eiris" : _isAlly ? "Movement stop ally" : "Movement start entity";
		// The vfx and sound ids are chosen by role: the player, an ally, or any other entity. The
		// sound has only two variants.
		string movementLoopVfxId = _isPlayer ? "Movement vfx Eiris" : _isAlly ? "Movement vfx ally" : "Movement vfx entity";
		string movementSfxId = _isPlayer ? "Movement loop Eiris" : "Movement loop entity";
		string movementStopVfxId = _isPlayer ? "Movement stop Eiris" : _isAlly ? "Movement stop ally" : "Movement stop entity";

		//Update widgets
		if (!_isPlayer)
		{
			// Entities other than the player refresh AP now and drop any delayed-skill tiles and
			// tethers drawn from their starting tile.
			TryUpdateAPWidget();
			TryReleaseAllDelayedSkillFeedback();
		}

		// The out-dissolve and the start vfx fire together, at the start of the path.
		DissolveEntityOut(_aveoSo.movementFadeOutDur);
		DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, movementStartVfxId, false);

		// Any earlier loop handle is released first so it is not overwritten while still shown.
		// Invisible enemies get neither loop particles nor loop sound.
		TryReleaseVfx(ref _vfxId_MovementLoop);
		if (!_entity.StatusComponent.InvisibleValue || _entity.Team != 1)
		{
			_vfxId_MovementLoop = DisplayLoopingMovementParticles(movementLoopVfxId);

			TryReleaseSoundObject(ref _sfxObj_MovementLoop, _sfxSo.movementLoopFadeOut);
			_sfxObj_MovementLoop = _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, movementSfxId, _sfxSo.movementLoopFadeIn);
		}

		// The marker jumps to the destination at once instead of following the path.
		if (_tileVfxId_InTurn != -1)
		{
			_tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, action.TargetPosition);
		}

		bool isCharacterMovementDone = false;
		// Each flag is set by its own completion callback. The wait below needs both flags.
		_entityMovementManager.MoveEntityAlongPath(action.Caster, action.Path.GetPositions(), () => { isCharacterMovementDone = true; });

		bool isCameraMovementDone = false;
		if (_isPlayer)
		{
			isCameraMovementDone = true; //Player uses in-track event to move camera
		}
		else
		{
			//Camera transition
			MoveCameraToEntity(_aveoSo.movementActionCameraMoveDurationPerTile * action.Path.Length, true, true, () => { isCameraMovementDone = true; });
		}

		// Also ends if the caster dies on the way, so a killed mover does not stall the sequence.
		yield return new WaitUntil(() => action.Caster.IsDead || (isCharacterMovementDone && isCameraMovementDone));

		// Kills the out-dissolve and shadow tweens before fading back in, so the old tween cannot
		// keep writing its value over the new one.
		KillEntityFadeTweens();
		TryReleaseSoundObject(ref _sfxObj_MovementLoop, _sfxSo.movementLoopFadeOut);

		// A dead entity stops here. It gets no fade-in and no stop vfx, and _IsMoving stays true.
		if (_entity.IsDead)
		{
			yield break;
		}

		//Update widgets
		if (_isPlayer)
		{
			UpdateSkillWidget();
		}

		//Visual feedback
		DissolveEntityIn(_aveoSo.movementFadeInDur);
		DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, movementStopVfxId, false);

		// If the move ended short of the target, for example after an interruption, the marker
		// placed at the destination earlier is moved back to where the caster stands.
		if (_entity.Position != action.TargetPosition && _tileVfxId_InTurn != -1)
		{
			_tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, action.Caster.Position);
		}

		_IsMoving = false;
		// _IsMoving is cleared before line of sight is recomputed from the new tile.
		UpdateEntityLineOfSight(true);

		// The loop particles linger for delayBeforeMovementParticlesDisappear after arrival. A new
		// movement starting sooner cancels this timer through DisplayLoopingMovementParticles.
		KillMovementParticlesAfterDelay(_vfxSo.delayBeforeMovementParticlesDisappear);

		if (_isPlayer)
		{
			// The exit animation plays at 1.5 times speed, and the default loop is queued after
			// it.
			PlayInstantAnimation(TranspositionPatientState.Instance.IsUnaware ? AnimationManager.ANIMATION_MOVE_OUT_STEALTH : AnimationManager.ANIMATION_MOVE_OUT, 1.5f);
			PlayDefaultLoopingAnimation(true);
		}
	}

	/// <summary>
	/// Runs a skill cast in phases keyed by SkillAVETime: announcement, an optional introduction
	/// and camera framing, the cast animation, then the cast moment where the skill vfx is shown
	/// and the callback fires, then a cast-out that waits for the animation, zooms back and pauses.
	/// The callback is invoked twice on every path, once at the cast moment and once at the end.
	/// </summary>
	public virtual IEnumerator OnSkillAction(SkillAction action, Action callback)
	{
		WLog.Log($"Entity {_entity.Id} OnSkillAction {action.Name} - start cast at time {Time.time}", WLog.LogLevel.fundamental);

		// A skill whose only effect is a dash, teleport or swap is a pure movement skill. It is a
		// quick cast, as are on-death skills, autocasts and any cast by an entity without an
		// actor; quick casts skip the intro, camera framing, cast animation and cast-out.
		bool doesSkillHaveMovementEffect = action.HasDash || action.HasTeleport || action.HasSwap;
		var isPureMovementSkill = doesSkillHaveMovementEffect && action.Effects.Count == 1;
		var isQuickCast = action.OnDeath || _actor == null || action.AutoCast || isPureMovementSkill;

		PlaySkillCasterSfx(SkillAIInformation.SkillSfxPlayTime.skillAnnouncement, action.Skill);
		yield return PlaySkillAudioVisualEvents(SkillAudioVisualEvent.SkillAVETime.skillAnnouncement, action.Skill);

		//Cancel delayed info
		_uiManager.ToggleEntityWidgetCg(action.Caster, EntityWidgetContainer.EntityActivity.delayedSkill, false);

		// Cast intro

		if (!isQuickCast)
		{
			// Slow casts face the target tile first. Skills with a movement effect skip the
			// introduction here, because OnTeleportEffect, OnJumpEffect and the dash branch of
			// OnStraightMovementEffect run their own.
			TryFlipEntityTowardTarget(action.TargetPosition);

			if (!doesSkillHaveMovementEffect)
			{
				yield return YieldForSkillCastingIntroduction(action);
			}
		}
		else if (isPureMovementSkill && action.Skill.CastingDelay > 0)
		{
			//We hide the text for aesthetics - eg Nether casting telehop
			TryHideActionTextWidget();
			//A sequence of teleports for example need to be processed instantly so we'll reduce the animation playing duration
			_entityAnimation.cachedIdleAnimation = AnimationManager.ANIMATION_IDLE;
			// For a quick pure-movement skill with a casting delay, the cast animation still
			// plays, but the intro, the camera framing and the pause are skipped.
			yield return YieldForSkillCastingAnimation(action);
			PlayDefaultLoopingAnimation(true);
		}
		WLog.Log($"Entity {_entity.Id} OnSkillAction {action.Name} - past animation setup at time {Time.time}", WLog.LogLevel.verbose);

		//The delayed skill has launched and its feedback is removed;
		TryReleaseAllDelayedSkillFeedback();

		//AoE feedback
		_entityAnimation.cachedIdleAnimation = AnimationManager.ANIMATION_IDLE;
		// Activation tiles stay on screen through the framing and the animation, and are released
		// just before the skill vfx appears.
		int skillAnnouncementTileVfxId = _tileVfxManager.DisplayTileEffects(action.AffectedTiles, TileVisualEffectManager.TileEffectType.SKILL_ACTIVATION);
		bool hasCameraZoomShifted = false;
		// Saved so the cast-out can tell whether the framing zoomed out and restore this exact
		// size.
		float initialCameraOrthoSize = _cameraMovementManager.mainCamera.orthographicSize;
		if (!isQuickCast && !doesSkillHaveMovementEffect)
		{
			yield return SetupCameraForSkillActionCasting(action);

			// An exact float comparison: any change made by SetupCameraForSkillActionCasting
			// counts as a zoom shift.
			hasCameraZoomShifted = (_cameraMovementManager.mainCamera.orthographicSize != initialCameraOrthoSize);
			WLog.Log($"Entity {_entity.Id} OnSkillAction {action.Name} - past camera setup at time {Time.time}", WLog.LogLevel.verbose);

			//Anticipating effect sfx and aves

			PlaySkillCasterSfx(SkillAIInformation.SkillSfxPlayTime.skillAnimStart, action.Skill);
			yield return PlaySkillAudioVisualEvents(SkillAudioVisualEvent.SkillAVETime.skillAnimStart, action.Skill);

			//Cast anim

			yield return YieldForSkillCastingAnimation(action);
		}
		WLog.Log($"Entity {_entity.Id} OnSkillAction {action.Name} - past anim yield at time {Time.time}", WLog.LogLevel.verbose);

		//Effect vfx and sfx
		PlaySkillCasterSfx(SkillAIInformation.SkillSfxPlayTime.skillCast, action.Skill);
		yield return PlaySkillAudioVisualEvents(SkillAudioVisualEvent.SkillAVETime.skillCast, action.Skill);

		TryReleaseTileVfx(ref skillAnnouncementTileVfxId);
		// The skill vfx appears only after the cast-time events, including any blocking ones, have
		// finished.
		_skillVFXManager.DisplaySkillVFX(action);

		// Unannounced skills never showed the action text, so there is nothing to hide for them.
		if (!isQuickCast && !action.Skill.SkillAIInformation.Unannounced)
		{
			TryHideActionTextWidget();
		}

		callback?.Invoke();

		// Cast out

		if (!isQuickCast)
		{
			WLog.Log($"OnSkillAction - anim event triggered at time {Time.time}", WLog.LogLevel.verbose);

			// The wait is skipped when the idle is already playing; otherwise it waits for the
			// current track to finish.
			if (_entityAnimation.currentAnimation.name != _entityAnimation.cachedIdleAnimation)
			{
				yield return YieldForCurrentAnimationEnd(_entityAnimation.GetAnimationTrack());
			}

			PlayDefaultLoopingAnimation(true);
			WLog.Log($"OnSkillAction - anim complete at time {Time.time}", WLog.LogLevel.verbose);

			if (hasCameraZoomShifted)
			{
				// Zooms back over skillCastOutMovementDurationWithZoom and waits that long.
				yield return CameraZoom(initialCameraOrthoSize, _aveoSo.skillCastOutMovementDurationWithZoom, null);
			}

			WLog.Log($"OnSkillAction - camera zoom back complete {Time.time}", WLog.LogLevel.verbose);

			// A last pause before control returns. Quick casts skip the whole cast-out and invoke
			// the second callback at once.
			yield return new WaitForSeconds(_aveoSo.aiPostSkillCastDelay);
			WLog.Log($"OnSkillAction - final delay done {Time.time}", WLog.LogLevel.verbose);
		}
		callback?.Invoke();
	}

	/// <summary>
	/// Shows only the skill vfx, with no sound, animation or camera work. The callback fires twice
	/// in a row, matching the two invocations OnSkillAction makes.
	/// </summary>
	public virtual void OnAutoCastSkillAction(SkillAction action, Action callback)
	{
		_skillVFXManager.DisplaySkillVFX(action);
		callback?.Invoke();
		callback?.Invoke();
	}

	/// <summary>
	/// Telegraphs a skill that resolves later. It shows the delayed-skill widget state and the
	/// action text, then either tethers the caster to a target entity (retargeting skills) or
	/// paints the affected tiles in a colour picked from the skill's alignment. Dash and teleport
	/// skills also mark the landing tile. After the channeling animation and the camera framing it
	/// pauses and zooms back if the framing changed the zoom.
	/// </summary>
	public virtual IEnumerator OnDelayedSkillAction(SkillAction action)
	{
		TryUpdateAPWidget();

		// Faces the targeted entity when there is one, otherwise the target tile.
		TryFlipEntityTowardTarget(action.DelayedSkillTargetEntity != null ? action.DelayedSkillTargetEntity.Position : action.TargetPosition);

		// Clears feedback from any earlier delayed cast before drawing the new one.
		TryReleaseAllDelayedSkillFeedback();

		_uiManager.ToggleEntityWidgetCg(action.Caster, EntityWidgetContainer.EntityActivity.delayedSkill, true);
		// The cast to TranspositionActor assumes the caster is a controlled entity.
		_uiManager.ShowActionTextWidget((TranspositionActor)action.Caster, action, action.IsDelayed);

		PlaySkillCasterSfx(SkillAIInformation.SkillSfxPlayTime.delayedSkillPrep, action.Skill);
		yield return PlaySkillAudioVisualEvents(SkillAudioVisualEvent.SkillAVETime.delayedSkillPrep, action.Skill);

		var targetPosition = action.DelayedSkillTargetEntity != null ? action.DelayedSkillTargetEntity.Position : action.TargetPosition;

		// Only one targeting tether exists at a time. If a retargeting skill already shows one,
		// neither branch runs and the existing tether stays. The branch reads
		// DelayedSkillTargetEntity without a null test, so a retargeting skill needs a target
		// entity here.
		if (_vfxId_TargetedDelayedSkill == -1 && action.Skill.DoesRetargetOnCast)
		{
			_pendingActionTargetEid = action.DelayedSkillTargetEntity.EID;
			_vfxId_TargetedDelayedSkill = DisplayVfxOnTargetEntity(ParticleManager.VFXType.misc, "Targeted by delayed skill", action.DelayedSkillTargetEntity, true);

			// The line runs from this entity to the target, each end raised by its own half sprite
			// height plus the line offset. The handle is recorded on both instances under
			// "Targeted".
			var targetedAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(action.DelayedSkillTargetEntity.EID);
			int tetheringLrId = _lineRenderingManager.DisplayEffectTransformBoundLineRenderer(_transform, targetedAVState.GetTransform(), GetEntityHalfHeightOffsetPlusLineRendererOffset(), targetedAVState.GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Targeted");

			AddEntityBoundLineRendererId(action.DelayedSkillTargetEntity.EID, "Targeted", tetheringLrId);
			targetedAVState.AddEntityBoundLineRendererId(_entityId, "Targeted", tetheringLrId);
		}
		else if (!action.Skill.DoesRetargetOnCast)
		{
			var skillAlignment = action.Skill.GetSkillAlignment();
			_tileVfxId_DelayedSkill = _tileVfxManager.DisplayTileEffects(action.AffectedTiles, _tileVfxManager.GetDelayedTileEffectTypeFromEffectAligment(skillAlignment));
		}

		//If skill has dash OR teleport
		if (action.HasTeleport || action.HasDash)
		{
			// The landing marker goes on the target tile's isometric position, not on an entity.
			var skillTileTransform = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(action.TargetPosition.x, action.TargetPosition.y);
			_vfxId_MovementTargetedTile = _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Targeted tile", skillTileTransform);
		}

		// Switches to the skill's channeling loop if the skeleton has one.
		TryPlaySkillChannelingAnimation(action);

		float initialCameraOrthoSize = _cameraMovementManager.mainCamera.orthographicSize;
		yield return SetupCameraForSkillActionCasting(action);

		// The zoom comparison is exact. If the framing changed the zoom, the method waits
		// aiPostDelayedCastDelay and then zooms back to the saved size.
		if (_cameraMovementManager.mainCamera.orthographicSize != initialCameraOrthoSize)
		{
			yield return new WaitForSeconds(_aveoSo.aiPostDelayedCastDelay);
			yield return CameraZoom(initialCameraOrthoSize, _aveoSo.delayedSkillCastOutMovementDurationWithZoom, null);
		}
	}

	/// <summary>
	/// Redraws the delayed-skill tiles and the landing marker after the action's tiles or target
	/// have moved. Unlike OnDelayedSkillAction it always uses tile effects, whatever
	/// DoesRetargetOnCast says.
	/// </summary>
	public void UpdateDelayedActionPositioning(SkillAction action)
	{
		TryReleaseTileVfx(ref _tileVfxId_DelayedSkill);
		var skillAlignment = action.Skill.GetSkillAlignment();
		_tileVfxId_DelayedSkill = _tileVfxManager.DisplayTileEffects(action.AffectedTiles, _tileVfxManager.GetDelayedTileEffectTypeFromEffectAligment(skillAlignment));

		TryReleaseVfx(ref _vfxId_MovementTargetedTile);
		//If skill has dash OR teleport
		if (action.HasTeleport || action.HasDash)
		{
			var skillTileTransform = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(action.TargetPosition.x, action.TargetPosition.y);
			_vfxId_MovementTargetedTile = _particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, "Targeted tile", skillTileTransform);
		}
	}

	/// <summary>
	/// Releases each tracked lasting vfx and empties the map. The null check on the map allows this
	/// to run during cleanup before any lasting effect was added.
	/// </summary>
	protected void ReleaseAllLastingEffectVfx()
	{
		if (_lastingEffectVfxFeedback?.vfxIdDict is not null)
		{
			foreach (var vfxId in _lastingEffectVfxFeedback.vfxIdDict.Values)
			{
				_particleManager.ReleaseParticleObject(vfxId);
			}
			_lastingEffectVfxFeedback.vfxIdDict.Clear();
		}
	}

	protected void ReleaseLastingEffectVfx(string methodName)
	{
		// A negative id means no vfx is tracked for this method name, so nothing is released and
		// the map is left unchanged.
		var vfxId = _lastingEffectVfxFeedback.GetVFXId(methodName);
		if (vfxId >= 0)
		{
			_particleManager.ReleaseParticleObject(vfxId);
			_lastingEffectVfxFeedback.vfxIdDict.Remove(methodName);
		}
	}

	/// <summary>
	/// Shows at most one lasting vfx per effect method name, so a second application of the same
	/// effect keeps the first vfx. Effects whose VFX entry has no prefab show nothing.
	/// </summary>
	protected void AddLastingEffectVfx(EffectParameterWrapper parameterWrapper)
	{
		var vfxDataExists = _vfxSo.GetVFX(ParticleManager.VFXType.effectLasting, parameterWrapper.Effect.MethodName).prefab != null;
		var effectAlreadyHasVfx = _lastingEffectVfxFeedback.ContainsVFX(parameterWrapper.Effect.MethodName);
		if (vfxDataExists && !effectAlreadyHasVfx)
		{
			// The caster transform is null when there is no caster, the caster has no transform,
			// or it is dead. The vfx then starts from this entity's own position.
			var casterTransform = (parameterWrapper.caster != null && !parameterWrapper.caster.IsNoTransformEntity && !parameterWrapper.caster.IsDead) ? IsometricWorldManager.Instance.GetEntityTransform(parameterWrapper.caster.EID)?.GetTransform() : null;

			var vfxId = _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectLasting, parameterWrapper.Effect.MethodName, 
				casterTransform != null ? casterTransform.position : _transform.position, 
				_transform.position, 
				Vector3.zero, 
				casterTransform, 
				_transform,
				null, 
				_entityAnimation.GraphicsWrapper == null ? _entityAnimation.SkeletonAnimation.transform : _entityAnimation.GraphicsWrapper.transform,
				0f,
				false,
				1f,
				parameterWrapper.Target.GraphicsComponent,
				parameterWrapper.Target.Quality);
			// The stored id is what ReleaseLastingEffectVfx and ReleaseAllLastingEffectVfx later
			// release.
			_lastingEffectVfxFeedback.AddVFX(parameterWrapper.Effect.MethodName, vfxId);
		}
	}

	public void OnEffectApplication(EffectParameterWrapper parameterWrapper)
	{
		// Only Lasting and Ticking effects get a persistent vfx. Every effect, whatever its type,
		// then goes through the ad-hoc switch.
		if (parameterWrapper.Effect.EffectType == EffectType.Lasting
			|| parameterWrapper.Effect.EffectType == EffectType.Ticking)
		{
			AddLastingEffectVfx(parameterWrapper);
		}

		OnEffectApplicationAdHocFeedback(parameterWrapper);
	}

	/// <summary>
	/// One-shot feedback keyed by the effect's method name. Names not listed here produce nothing
	/// in this step.
	/// </summary>
	protected virtual void OnEffectApplicationAdHocFeedback(EffectParameterWrapper parameterWrapper)
	{
		switch (parameterWrapper.Effect.MethodName)
		{
			case "Restore AP":
			{
				TryUpdateAPWidget();
				break;
			}

			case "Charge":
			{
				_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On ap restore");
				TryUpdateAPWidget();
				break;
			}

			case "Teleport":
			case "Teleport to center":
			case "Position swap":
			{
				// Teleport-type effects are not shown here. Their visuals come from the
				// instant-movement coroutines, so reaching this case only logs an error.
				WLog.LogError("Error: call specific teleport effect application routine for teleportation");
				break;
			}

			case "Doomcaster":
			case "Ankh":
			{
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, parameterWrapper.Effect.MethodName, _transform.position);
				break;
			}

			case "Tearpool":
			{
				if ((_entity.Faction & Faction.mushrooms) == 0 || (_entity.Faction & Faction.constructs) == 0)
				{
					_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Tearpool", _transform.position);
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Infect");
				}
				break;
			}

			case "Clear water":
			{
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Clear water", _transform.position);
				_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Clear water");
				break;
			}

			case "Carcass":
			{
				// Only entities outside Team 1 get the Carcass particle and sound; Team 1 hears
				// the Growth sound instead.
				if (_entity.Team != 1)
				{
					_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Carcass", _transform.position);
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Carcass");
				}
				else
				{
					//So that it doesn't play on seed spawn
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Growth");
				}

				break;
			}

			case "Corruption":
			{
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Corruption", _transform.position);
				_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Corruption");
				break;
			}

			case "Haze":
			case "Thick haze":
			{
				if (_entity.Team != 1)
				{
					_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Haze");
				}
				break;
			}

			case "Root":
			{
				// Root shows its particle here only when there is no caster with a transform.
				if (parameterWrapper.caster == null || parameterWrapper.caster.IsNoTransformEntity)
				{
					_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Root", _transform.position);
				}
				break;
			}

			case "In sight":
			{
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "In sight", _transform.position);
				break;
			}

			// Each stack scales both the recorded sprite height and the transform by a fixed
			// factor, so stacks compound. With a factor of 1.1 and 2 stacks the transform becomes
			// 1.21 times larger; -1 stack divides once by the factor instead.
			case "Growth":
			{
				// First throws if the effect has no application modifier on the Growth attribute.
				// The modifier value is truncated to a whole number of stacks.
				var growthStacks = (long)parameterWrapper.Effect.OnApplicationModifiers.First(x => x.ModifiedAttribute == "Growth").Value;
				if (growthStacks > 0)
				{
					for (int i = 0; i < growthStacks; i++)
					{
						parameterWrapper.Target.GraphicsComponent.SetSpriteHeight(parameterWrapper.Target.GraphicsComponent.SpriteHeight * _aveoSo.growthSpriteHeightScaleFactor);
						_transform.localScale *= _aveoSo.growthEffectScaleFactor;
					}
				}
				else
				{
					for (int i = 0; i < Mathf.Abs(growthStacks); i++)
					{
						parameterWrapper.Target.GraphicsComponent.SetSpriteHeight(parameterWrapper.Target.GraphicsComponent.SpriteHeight / _aveoSo.growthSpriteHeightScaleFactor);
						_transform.localScale /= _aveoSo.growthEffectScaleFactor;
					}
				}

				// The signed stack count is added so that OnRemoveLastingEffect can later undo the
				// right number of steps.
				_growthStacksCount += (int)growthStacks;

				var casterTransform = (parameterWrapper.caster != null && !parameterWrapper.caster.IsDead && !parameterWrapper.caster.IsNoTransformEntity) ? IsometricWorldManager.Instance.GetEntityTransform(parameterWrapper.caster.EID)?.GetTransform() : null;
				// Uses the target's animation object, not this entity's, for the graphics wrapper
				// the vfx follows.
				var entityAnimationArgument = _animationManager.GetAnimationObject(parameterWrapper.Target.EID);
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, parameterWrapper.Effect.MethodName,
					casterTransform != null ? casterTransform.position : _transform.position,
					_transform.position,
					Vector3.zero,
					casterTransform,
					_transform,
					null,
					entityAnimationArgument.GraphicsWrapper.transform,
					0f,
					false,
					1f,
					parameterWrapper.Target.GraphicsComponent,
					parameterWrapper.Target.Quality);

				_audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Growth");
				break;
			}

			case "Invisible":
			{
				// For an enemy, the mesh fades out and its widgets fade too unless it is an
				// objective. Its renderers are then switched off, its in-turn marker is removed
				// and its detection zone is hidden.
				if (_entity.Team == 1)
				{
					FadeOutEntity(_aveoSo.invisibilityFadeOutDuration);
					_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.invisible, true);

					if (!_entity.IsObjective)
					{
						_uiManager.FadeDynamicWidgets(_isoTransform, 0, _aveoSo.invisibilityFadeOutDuration);
					}
					_entityAnimation.GraphicsWrapper.ToggleRenderers(false);

					TryReleaseTileVfx(ref _tileVfxId_InTurn);

					if (!_isAlly)
					{
						// Non-allies also refresh their portrait in the turn info widget.
						_uiManager.TurnInfoWidget.UpdatePortrait(_entityId);
					}
					UpdateDetectionZone();
				}
				else if (_entity.Team == 0)
				{
					// An invisible ally stays on screen at the reduced allyInvisibilityOpacity
					// instead of vanishing.
					FadeEntityTo(_aveoSo.allyInvisibilityOpacity);
				}
				break;
			}

			case "Scrambled":
			{
				_uiManager.SetWidgetsScrambled(_entity, true);
				break;
			}

			case "Flesh bond":
			{
				// The tether is created only if none of this kind exists toward the caster, so
				// applying the effect again does not stack lines. The handle is stored on both
				// instances, so removal from either side can find it.
				if (!_lrId_entityBoundLineRenderers.ContainsKey(parameterWrapper.caster.EID) || !_lrId_entityBoundLineRenderers[parameterWrapper.caster.EID].ContainsKey("Flesh bond"))
				{
					var soulCasterAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
					int tetheringLrId = _lineRenderingManager.DisplayEffectTransformBoundLineRenderer(_transform, soulCasterAVState.GetTransform(), GetEntityHalfHeightOffsetPlusLineRendererOffset(), soulCasterAVState.GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Flesh bond");

					AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Flesh bond", tetheringLrId);
					soulCasterAVState.AddEntityBoundLineRendererId(_entityId, "Flesh bond", tetheringLrId);
				}
				break;
			}

			case "Soul bound":
			{
				if (!_lrId_entityBoundLineRenderers.ContainsKey(parameterWrapper.caster.EID) || !_lrId_entityBoundLineRenderers[parameterWrapper.caster.EID].ContainsKey("Soul bound"))
				{
					var soulCasterAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
					int tetheringLrId = _lineRenderingManager.DisplayEffectTransformBoundLineRenderer(_transform, soulCasterAVState.GetTransform(), GetEntityHalfHeightOffsetPlusLineRendererOffset(), soulCasterAVState.GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Soul bound");

					AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Soul bound", tetheringLrId);
					soulCasterAVState.AddEntityBoundLineRendererId(_entityId, "Soul bound", tetheringLrId);
				}
				break;
			}

			// Soul screened draws the line from the caster to this entity, the opposite direction
			// from Soul bound. It is recorded under the "Soul bound" key on both sides.
			case "Soul screened":
			{
				if (!_lrId_entityBoundLineRenderers.ContainsKey(parameterWrapper.caster.EID) || !_lrId_entityBoundLineRenderers[parameterWrapper.caster.EID].ContainsKey("Soul bound"))
				{
					var soulCasterAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
					int tetheringLrId = _lineRenderingManager.DisplayEffectTransformBoundLineRenderer(soulCasterAVState.GetTransform(), _transform, soulCasterAVState.GetEntityHalfHeightOffsetPlusLineRendererOffset(), GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Soul bound");

					AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Soul bound", tetheringLrId);
					soulCasterAVState.AddEntityBoundLineRendererId(_entityId, "Soul bound", tetheringLrId);
				}
				break;
			}

			case "Towering":
			{
				// Towering changes what the entity can see, so line of sight is recomputed for all
				// entities.
				UpdateEntityLineOfSight(true);
				break;
			}

			case "Doppel":
			{
				// Doppel tints the mesh with the configured phantom value and colour; removal
				// resets it to 0 and black.
				_entityAnimation.SetPhantom(_aveoSo.doppelPhantomValue, _aveoSo.doppelPhantomColor);
				break;
			}
		}
	}

	/// <summary>
	/// Releases the effect's persistent vfx, then undoes the effect-specific visuals. It ends by
	/// showing a "-label" text coloured by the effect's alignment and refreshing the effects and
	/// health widgets. That last step runs for every removed effect, listed in the switch or not.
	/// </summary>
	public void OnRemoveLastingEffect(Effect effect)
	{
		ReleaseLastingEffectVfx(effect.MethodName);

		switch (effect.MethodName)
		{
			case "Silence":
			case "Disarm":
			case "Root":
			case "Numb":
			case "Berzerk":
			case "Trance":
			case "Avatar":
			case "Apotheosis":
			{
				if (_isPlayer)
				{
					UpdateSkillWidget();
				}
				break;
			}

			case "Growth":
			{
				var growthTransform = IsometricWorldManager.Instance.GetEntityTransform(_entityId).GetTransform();
				// Example: a count of 3 with a remaining GrowthValue of 1 divides twice. When the
				// remaining value is equal or higher, the loop runs zero times and only the count
				// is updated.
				for (int i = 0; i < _growthStacksCount - _entity.StatusComponent.GrowthValue; i++)
				{
					_entity.GraphicsComponent.SetSpriteHeight(_entity.GraphicsComponent.SpriteHeight / _aveoSo.growthSpriteHeightScaleFactor);
					growthTransform.localScale /= _aveoSo.growthEffectScaleFactor;
				}

				_growthStacksCount = _entity.StatusComponent.GrowthValue;
				break;
			}

			case "Invisible":
			{
				// An enemy coming out of invisibility fades in and gets its widgets and renderers
				// back. A health-change flash shows for healthWidgetActivityDuration.
				if (_entity.Team == 1)
				{
					FadeInEntity(_aveoSo.invisibilityFadeinDuration);
					if (!_entity.IsObjective)
					{
						_uiManager.FadeDynamicWidgets(_isoTransform, 1, 0);
					}
					_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.invisible, false);
					_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.healthChange, true, _uiGraphicsSo.healthWidgetActivityDuration);
					_entityAnimation.GraphicsWrapper.ToggleRenderers(true);

					// The in-turn marker is recreated only if this actor is the one currently in
					// turn.
					if (_actor != null && _tbeManager.IsEntityInTurn(_actor))
					{
						_tileVfxId_InTurn = _tileVfxManager.DisplayTileEffects(new List<Position2D>() { _entity.Position }, _isAlly ? TileVisualEffectManager.TileEffectType.ALLY_TURN_SELECTION : TileVisualEffectManager.TileEffectType.AI_TURN_SELECTION);
					}

					// If the reveal happens in the middle of a path, the loop particles and sound
					// that were skipped at movement start are started now.
					if (_IsMoving)
					{
						string movementVfxId = _isPlayer ? "Movement vfx Eiris" : _isAlly ? "Movement vfx ally" : "Movement vfx entity";
						string movementSfxId = _isPlayer ? "Movement loop Eiris" : "Movement loop entity";

						_vfxId_MovementLoop = DisplayLoopingMovementParticles(movementVfxId);

						TryReleaseSoundObject(ref _sfxObj_MovementLoop, _sfxSo.movementLoopFadeOut);
						_sfxObj_MovementLoop = _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, movementSfxId, _sfxSo.movementLoopFadeIn);
					}

					if (!_isAlly)
					{
						_uiManager.TurnInfoWidget.UpdatePortrait(_entityId);
					}
				}
				else if (_entity.Team == 0)
				{
					// An aware player drops the attention overlay and gets the idle from
					// GetEirisIdle back before regaining full opacity.
					if (_isPlayer && TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware)
					{
						_uiManager.gameplayUiOverlayManager.HideOverlay(GameplayUIOverlayManager.GameplayUiOverlayType.PatientAttention);
						_entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
					}
					FadeEntityTo(1);
				}

				// Detection zones are recomputed whichever team lost invisibility;
				// UpdateDetectionZone itself returns early for entities that are not controlled
				// enemies.
				UpdateDetectionZone();
				break;
			}

			case "Scrambled":
			{
				_uiManager.SetWidgetsScrambled(_entity, false);
				break;
			}

			case "Flesh bond":
			case "Flesh bond protector":
			{
				// Partner IDs are copied into a list first, because
				// TryReleaseEntityBoundLineRenderer edits the inner maps. The outer keys are kept,
				// so an emptied inner map can remain for a partner.
				var fleshBondedEids = _lrId_entityBoundLineRenderers.Keys.Where(x => _lrId_entityBoundLineRenderers[x].ContainsKey("Flesh bond")).ToList();

				if (!fleshBondedEids.NullOrEmpty())
				{
					foreach (var fleshBondedEid in fleshBondedEids)
					{
						var bondedAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(fleshBondedEid);
						TryReleaseEntityBoundLineRenderer(fleshBondedEid, "Flesh bond");
						if (bondedAVState == null)
						{
							break;
						}
						bondedAVState.TryReleaseEntityBoundLineRenderer(_entityId, "Flesh bond");
					}
				}

				break;
			}

			case "Soul bound":
			{
				// Only the first entry of SoulBoundValue is read as the caster.
				var soulBoundCasterId = EntityID.FromString(_entity.StatusComponent.SoulBoundValue[0]);
				var soulCasterAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(soulBoundCasterId);
				TryReleaseEntityBoundLineRenderer(soulBoundCasterId, "Soul bound");
				if (soulCasterAVState == null)
				{
					break;
				}
				soulCasterAVState.TryReleaseEntityBoundLineRenderer(_entityId, "Soul bound");
				break;
			}

			case "Soul screened":
			{
				_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Soul screen shatter");
				// Each soul-screened partner is released in turn. A partner without an instance is
				// skipped with continue, so later partners are still handled.
				foreach (var soulLinkedPlayerEidString in _entity.StatusComponent.SoulScreenedValue)
				{
					var soulLinkedPlayerId = EntityID.FromString(soulLinkedPlayerEidString);
					var soulCasterAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(soulLinkedPlayerId);
					TryReleaseEntityBoundLineRenderer(soulLinkedPlayerId, "Soul bound");
					if (soulCasterAVState == null)
					{
						continue;
					}
					soulCasterAVState.TryReleaseEntityBoundLineRenderer(_entityId, "Soul bound");
				}
				break;
			}

			case "Stun":
			case "Dormant":
			{
				// For the player the cached idle is reset, replacing any stunned or dormant idle.
				if (_isPlayer)
				{
					_entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
				}
				break;
			}

			case "Doppel":
			{
				_entityAnimation.SetPhantom(0, Color.black);
				break;
			}
		}

		// The removal text is looked up again through DescriptionParser, separately from the
		// switch above.
		var effectInfo = DescriptionParser.GetEffectInfo(effect.MethodName);
		var textType = _uiManager.textSpawningManager.GetTextTypeFromAlignment(effect.EffectAlignment);
		_uiManager.textSpawningManager.DisplayText("-" + LocUtility.Instance.GetLocStringText(effectInfo.displayedTranspoLabel), textType, _entity, Vector2.zero, true);
		_uiManager.UpdateEffectsWidget(_entity);
		_uiManager.UpdateHealthWidget(_entity);
	}

	/// <summary>
	/// Chooses the jump sequence or the teleport sequence and yields until it ends.
	/// </summary>
	public IEnumerator OnInstantMovementEffect(Position2D targetPos, SkillAction action, bool isJump)
	{
		if (isJump)
		{
			yield return OnJumpEffect(targetPos, action);
		}
		else
		{
			yield return OnTeleportEffect(targetPos, action);
		}
	}

	/// <summary>
	/// Teleport sequence: face the destination from the mesh position, announce the skill when it
	/// belongs to an action that is not on-death, dissolve out with the out vfx and sound, and wait
	/// teleportOutDuration. The entity is then moved at once, dissolves in with the in vfx and
	/// sound, refreshes line of sight, and the method waits for the camera.
	/// </summary>
	public virtual IEnumerator OnTeleportEffect(Position2D targetPos, SkillAction action)
	{
		TryFlipEntityTowardTargetUsingMeshPosition(targetPos);

		var isPartOfAValidAction = action != null && !action.OnDeath;
		var skillAnnouncementTileVfxId = -1;
		if (isPartOfAValidAction)
		{
			yield return YieldForSkillCastingIntroduction(action);
			skillAnnouncementTileVfxId = DisplaySkillAnnouncementTileVfx(action);
		}

		// A teleport-out override switches both ids to the entity's own values, played as misc vfx
		// and transpo sound. Without it the default enemy ids play as entity-animation vfx and
		// sound. Only the out override is tested.
		bool isVfxOverriden = !String.IsNullOrEmpty(_entity.GraphicsComponent.TeleportOutVfxOverride);

		var teleportOutVfx = isVfxOverriden ? _entity.GraphicsComponent.TeleportOutVfxOverride : "Enemy teleport out";
		var teleportInVfx = isVfxOverriden ? _entity.GraphicsComponent.TeleportInVfxOverride : "Enemy teleport in";

		//Visual Feedback
		FadeOutEntityBeforeInstantMovement(_aveoSo.movementFadeOutDur, teleportOutVfx, isVfxOverriden);
		yield return new WaitForSeconds(_aveoSo.teleportOutDuration);

		KillEntityFadeTweens();

		if (isPartOfAValidAction)
		{
			TryReleaseTileVfx(ref skillAnnouncementTileVfxId);
		}

		// If the entity died during the out phase, it stays dissolved and is not moved.
		if (_entity.IsDead)
		{
			yield break;
		}

		// The tile position changes only after the out fade, so the in vfx plays at the new spot.
		_entityMovementManager.TeleportEntity(_entity, targetPos);

		//Visual Feedback
		FadeInEntityAfterInstantMovement(_aveoSo.movementFadeInDur, teleportInVfx, targetPos, isVfxOverriden);
		UpdateEntityLineOfSight(true);

		//Camera transition
		yield return YieldForMoveCameraToEntity(_aveoSo.playerTeleportCameraMovementDuration, true, true);
	}

	/// <summary>
	/// Jump sequence: face the target, announce if it is part of an action, dissolve out, start
	/// loop particles, then launch the jump tween toward the target. Particles end after a delay
	/// once the entity has landed and faded in.
	/// </summary>
	public virtual IEnumerator OnJumpEffect(Position2D targetPos, SkillAction action)
	{
		TryFlipEntityTowardTargetUsingMeshPosition(targetPos);

		var isPartOfAValidAction = action != null && !action.OnDeath;
		var skillAnnouncementTileVfxId = -1;
		if (isPartOfAValidAction)
		{
			yield return YieldForSkillCastingIntroduction(action);
			skillAnnouncementTileVfxId = DisplaySkillAnnouncementTileVfx(action);
		}

		//Visual Feedback
		FadeOutEntityBeforeInstantMovement(_aveoSo.movementFadeOutDur, "Jump out", false);
		TryReleaseVfx(ref _vfxId_MovementLoop);
		_vfxId_MovementLoop = DisplayLoopingMovementParticles(_isAlly? "Movement vfx ally" : "Movement vfx entity");

		//Jump
		_entityMovementManager.JumpEntity(_entity, targetPos, _aveoSo.jumpStrength, _aveoSo.jumpOutDuration, _aveoSo.jumpEase);
		UpdateEntityLineOfSight(true);

		//Visual Feedback
		yield return YieldForMoveCameraToEntity(_aveoSo.jumpOutDuration, true, true);
		KillEntityFadeTweens();

		if (isPartOfAValidAction)
		{
			TryReleaseTileVfx(ref skillAnnouncementTileVfxId);
		}

		if (_entity.IsDead)
		{
			yield break;
		}

		FadeInEntityAfterInstantMovement(_aveoSo.movementFadeInDur, "Jump in", targetPos, false);

		KillMovementParticlesAfterDelay(_vfxSo.delayBeforeMovementParticlesDisappear);
	}

	/// <summary>
	/// Shows a dash or a push/pull along a straight line. Dashes that belong to an action face the
	/// target, are announced for entities other than the player, move the camera and dissolve out.
	/// Push/pull plays a hit reaction and sound. Both slide the entity with a shaking rotation
	/// until the movement manager reports done.
	/// </summary>
	public IEnumerator OnStraightMovementEffect(MoveEffectParameterWrapper parameterWrapper)
	{
		// Nothing moved, so the only feedback is the adjacent-invisible reveal, run as if the move
		// had been interrupted.
		if (!parameterWrapper.moved)
		{
			RevealAdjacentInvisibleAfterForcedMovement(true);
			yield break;
		}

		int skillAnnouncementTileVfxId = -1;

		switch (parameterWrapper.movementType)
		{
			case MovementType.dash:
			{
				var targetPosition = parameterWrapper.param.Target.Position;

				var isPartOfAValidAction = parameterWrapper.param.action != null && !parameterWrapper.param.action.OnDeath;
				if (isPartOfAValidAction)
				{
					TryFlipEntityTowardTargetUsingMeshPosition(targetPosition);

					// The player's dash skips the introduction and the announcement tiles.
					if (!_isPlayer)
					{
						yield return YieldForSkillCastingIntroduction(parameterWrapper.param.action);
						skillAnnouncementTileVfxId = DisplaySkillAnnouncementTileVfx(parameterWrapper.param.action);
					}

					//Visual Feedback for dash
					MoveCameraToEntity(_aveoSo.playerDashCameraMovementDuration, true, true, null);
					PlayInstantAnimation(AnimationManager.ANIMATION_MOVE);
					_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Dash");

					DissolveEntityOut(_aveoSo.dashPushPullFadeOutDur);
				}
				break;
			}
			case MovementType.pushPull:
			{
				if (!_entity.IsDead)
				{
					PlayInstantAnimation(AnimationManager.ANIMATION_ON_HIT);
				}

				//Visual Feedback for push pull
				_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Push pull");
				if (_isPlayer)
				{
					// Only the player's push/pull moves the camera, without locking control.
					MoveCameraToEntity(_aveoSo.playerDashCameraMovementDuration, false, true, null);
				}
				break;
			}
		}

		PlayDefaultLoopingAnimation(true);
		// An endless rotation shake (loops -1) runs during the slide. It is killed and the
		// rotation reset to identity after movement ends, also when the entity dies.
		var shakeTween = _transform.DOShakeRotation(1f, 10, 10, 90, true).SetLoops(-1);

		// Movement
		bool isMovementDone = false;
		_entityMovementManager.MoveEntityInAStraightLine(_isoTransform, _entity, _entity.Position, () => { isMovementDone = true; }, parameterWrapper.movementType == MovementType.dash, parameterWrapper.param.caster, parameterWrapper.param);
		// Also ends on death, so a killed entity does not keep the coroutine waiting.
		yield return new WaitUntil(() => { return isMovementDone || _entity.IsDead; });

		shakeTween.TryKillTween();
		_transform.rotation = Quaternion.identity;

		// The in-turn marker follows only during combat.
		if (!_tbeManager.IsOutOfCombat && _tileVfxId_InTurn != -1)
		{
			_tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, _entity.Position);
		}

		TryReleaseTileVfx(ref skillAnnouncementTileVfxId);
		// Reveals nearby invisible non-allies only when the movement was interrupted.
		RevealAdjacentInvisibleAfterForcedMovement(parameterWrapper.wasMovementInterrupted);

		if (_entity.IsDead)
		{
			yield break;
		}

		UpdateEntityLineOfSight(true);

		switch (parameterWrapper.movementType)
		{
			case MovementType.dash:
			{
				// A dash kills the out-dissolve before fading in; push/pull never dissolved, so it
				// has nothing to restore.
				KillEntityFadeTweens();
				DissolveEntityIn(_aveoSo.dashPushPullFadeInDur);
				break;
			}
			case MovementType.pushPull:
			{
				break;
			}
		}
	}

	/// <summary>
	/// Draws the tiles within the patient's base detection range around a controlled enemy. Nothing
	/// is drawn once the patient is Aware or while the enemy is invisible. Any old zone is released
	/// first, so calling this again redraws the zone instead of stacking a second one.
	/// </summary>
	public virtual void UpdateDetectionZone()
	{
		if (!_entity.IsControlled || _entity.Team != 1)
		{
			return;
		}

		TryReleaseTileVfx(ref _tileVfxId_DetectionZone);

		if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware || _entity.StatusComponent.InvisibleValue)
		{
			return;
		}

		// Uses the mesh position converted back to grid coordinates, so during a slide the zone
		// follows where the entity is drawn.
		var entityPos = IsometricWorldManager.Instance.IsometricPosToCoordinates((Vector2)_transform.position);
		var tilesInRange = _gridFunctions.ReturnTilesInRange(entityPos, TranspositionPatientState.Instance.BaseDetectionRange, true, 1, false, true);

		_tileVfxId_DetectionZone = _tileVfxManager.DisplayTileEffects(tilesInRange, TileVisualEffectManager.TileEffectType.DETECTION_ZONE);
	}

	/// <summary>
	/// Refreshes AP and shows "+AP" text, the restore vfx and sound. OnApBurnEffect shows only
	/// "-AP" text.
	/// </summary>
	public void OnApRestoreEffect()
	{
		TryUpdateAPWidget();
		_uiManager.textSpawningManager.DisplayText("+AP", TextSpawningManager.TextType.BUFF, _entity, Vector2.zero, true);
		DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Restore AP", false);
		_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On ap restore");
	}

	public void OnApBurnEffect()
	{
		_uiManager.textSpawningManager.DisplayText("-AP", TextSpawningManager.TextType.DEBUFF, _entity, Vector2.zero, true);
	}

	/// <summary>
	/// Does nothing for entities without an actor. UpdateAwareness reports whether a whole
	/// awareness point was gained. When waitForTrail is set, the method first waits the configured
	/// duration of the trail vfx.
	/// </summary>
	public IEnumerator OnAddAwarenessEffect(bool waitForTrail)
	{
		if (_actor == null) yield break;

		var gainedAwarenessPoint = _uiManager.AwarenessWidget.UpdateAwareness(_actor);

		if (waitForTrail)
		{
			//VFX Data of transpo-linked vfx is accessed to synchronize the coin's trail disappearance during teleport
			var vfxData = _vfxSo.GetVFX(ParticleManager.VFXType.misc, "Awareness gain trail");
			yield return new WaitForSeconds(vfxData.duration);
		}

		if (gainedAwarenessPoint)
		{
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Awareness point gain", true);
			_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Awareness point gain");
			// Gaining a full point also sends the "Earned awareness" notification through the
			// orchestrator.
			_audioVisualEventOrchestrator.RequestNotify("Earned awareness");
		}
		else
		{
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Awareness gain", true);
		}

		if (_isPlayer)
		{
			UpdateSkillWidget();
		}
	}

	/// <summary>
	/// Dead entities are skipped so their widgets are not refreshed.
	/// </summary>
	public void OnEffectTurnDecreased()
	{
		if (_entity.IsDead) return;

		_uiManager.UpdateEffectsWidget(_entity);
		_uiManager.UpdateHealthWidget(_entity);
	}

	/// <summary>
	/// Plays the tick vfx and sound under the effect's method name. Text appears only when the
	/// localised label is not empty, the text type is not NONE and the effect does not hide tick
	/// text.
	/// </summary>
	public void OnEffectTicked(EffectParameterWrapper wrapper)
	{
		DisplayVfxOnEntityMesh(ParticleManager.VFXType.effectTick, wrapper.Effect.MethodName, true);
		_audioManager.PlaySound(AudioManager.SFXType.effectTickSFX, wrapper.Effect.MethodName);

		// Set text source
		var effectInfo = DescriptionParser.GetEffectInfo(wrapper.Effect.MethodName);

		// Display text
		if (!string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText(effectInfo.persistentEffectLabel)) && effectInfo.textType != TextSpawningManager.TextType.NONE && !effectInfo.hideTickText)
		{
			// A random offset of up to half a unit on each axis scatters repeated tick labels.
			_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText(effectInfo.persistentEffectLabel), effectInfo.textType, wrapper.Target, new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f)), true);
		}

		// For specific cases
		switch (wrapper.Effect.MethodName)
		{
			case "Awake":
			{
				TryUpdateAPWidget();
				break;
			}

			case "Corruption":
			{
				_particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication, "Corruption", _transform.position);
				break;
			}
		}
	}

	/// <summary>
	/// Reasons are checked in order: impervious or invulnerable first, then resisted, otherwise
	/// failed. The immune sound plays in all three cases.
	/// </summary>
	public void OnEffectMissed(bool resisted)
	{
		if (_entity.StatusComponent.ImperviousValue || _entity.StatusComponent.InvulnerableValue)
		{
			_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText("label_effectInvulnerable"), TextSpawningManager.TextType.MISS, _entity, Vector2.zero, true);
		}
		else if (resisted)
		{
			_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText("label_effectResisted"), TextSpawningManager.TextType.MISS, _entity, Vector2.zero, true);
		}
		else
		{
			_uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText("label_effectFailed"), TextSpawningManager.TextType.MISS, _entity, Vector2.zero, true);
		}

		_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit immune");
	}

	/// <summary>
	/// Maps the reflecting effect to a vfx id and a sound id. Reflective also shows "REFLECTED"
	/// text. Names not listed keep the empty strings, which are still passed on.
	/// </summary>
	public void OnEffectReflected(string effectMethod)
	{
		var vfxId = "";
		var sfxId = "";
		switch (effectMethod)
		{
			case "Thorned":
			{
				vfxId = "Thorns";
				sfxId = "On hit thorns";
				break;
			}

			case "Vengeful":
			{
				vfxId = "Vengeful";
				sfxId = "On hit reflect";
				break;
			}

			case "Hyper-empathy":
			{
				vfxId = "Hyper-empathy reflect";
				sfxId = "On hit thorns";
				break;
			}

			case "Reflective":
			{
				vfxId = "Reflective";
				sfxId = "On hit reflect";
				_uiManager.textSpawningManager.DisplayText("REFLECTED", TextSpawningManager.TextType.BUFF, _entity, Vector2.zero, true);
				break;
			}
		}

		DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, vfxId, true);
		_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, sfxId);
	}

	/// <summary>
	/// Clears the pending cast's tiles, tethers, action text and widget state. It then shows
	/// "INTERRUPTED", plays a hit sound and the on-hit animation, and returns to the idle loop.
	/// </summary>
	public IEnumerator OnDelayedSkillCastInterruption()
	{
		if (_actor == null) yield break;

		TryReleaseAllDelayedSkillFeedback();
		_uiManager.HideActionTextWidget(_actor);
		_uiManager.ToggleEntityWidgetCg(_actor, EntityWidgetContainer.EntityActivity.delayedSkill, false);
		_uiManager.textSpawningManager.DisplayText("INTERRUPTED", TextSpawningManager.TextType.MISS, _entity, Vector2.zero, true);
		_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On hit strong");
		// Setting the cached idle before the hit animation makes the loop played afterwards the
		// plain idle, which drops any channeling loop.
		_entityAnimation.cachedIdleAnimation = AnimationManager.ANIMATION_IDLE;
		yield return YieldForAnimationEnd(AnimationManager.ANIMATION_ON_HIT);
		PlayDefaultLoopingAnimation(false);
	}

	/// <summary>
	/// First stage of death. It clears the entity's feedback, highlights it unless it is a memory,
	/// and plays its death particles and sound. Actors then play the on-hit animation until its
	/// death event, freeze the skeleton and play the death vfx and sound. OnEntityDeathPart2
	/// handles the dissolve afterwards.
	/// </summary>
	public virtual IEnumerator OnEntityDeath()
	{
		ReleaseAllEntityFeedback();

		if (!this.IsMemory)
		{
			SetEntityHighlight(EntityHighlightManager.HighlightType.TakeDamage);
		}

		//Visual Feedback
		if (!DebugParameters.Instance.ShouldExcludeVFX(_entity.GraphicsComponent.OnDeathParticles)
			&& !String.IsNullOrEmpty(_entity.GraphicsComponent.OnDeathParticles))
		{
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, _entity.GraphicsComponent.OnDeathParticles, false);
		}

		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.DeathSfxId))
		{
			// A memory whose interaction has reached its trigger limit stays silent. Every other
			// entity with a death sound id plays it.
			if (!this.IsMemory || _entity.Interaction == null || !_entity.Interaction.HasReachedTriggerLimit)
			{
				_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.DeathSfxId);
			}
		}

		//For controlled entities only
		if (_actor != null)
		{
			//Death animation is expressed by the spine death event, not the tweened dissolve
			_entityAnimation.SetAlphaMultiplier(1);
			_uiManager.PortraitDeathFeedback(_entityId); //No await
			// Waits for the death event of the on-hit animation. Setting the timescale to 0 then
			// freezes the skeleton in that pose until OnEntityDeathPart2 dissolves it.
			yield return YieldForAnimationEvent(AnimationManager.ANIMATION_ON_HIT, AnimationManager.DEATH);
			_animationManager.ForceEntityTimescale(0, _entityId);

			// The loot-drop vfx shows only when the reward has items and LootItem is set.
			if (_entity.Reward?.items != null && _entity.Reward.items.Count > 0 && _entity.StatusComponent.LootItem)
			{
  				DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Entity loot drop", false);
			}

			_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Enemy death");
			
			string deathVfxId = _entity.IsObjective ? "Boss death" : _isAlly ? "Ally death" : "Entity death";
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, deathVfxId, false);

			yield return new WaitForSeconds(_aveoSo.deathPostAnimEventDelayBeforeCallback);
		}
		else if (_entity.Reward?.items != null && _entity.Reward.items.Count > 0 && _entity.StatusComponent.LootItem)
		{
			//For objects only, we play the fx immediately
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Entity loot drop", false);
		}
		else if (IsMemory && _entity.Interaction.HasReachedTriggerLimit)
		{
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Entity loot drop", false);
		}
	}

	/// <summary>
	/// Actors fade their widgets and dissolve over the boss or standard death duration and wait
	/// that long. Objects only wait uncontrolledEntityDeathDelayBeforeCallback.
	/// </summary>
	public IEnumerator OnEntityDeathPart2()
	{
		if (_actor != null)
		{
			float dissolveDuration = _entity.IsObjective ? _aveoSo.bossDeathDissolveDuration : _aveoSo.aiDeathDissolveDuration;
			_uiManager.FadeDynamicWidgets(_isoTransform, 0, dissolveDuration);
			DissolveEntityOut(dissolveDuration);
			yield return new WaitForSeconds(dissolveDuration);
		}
		else
		{
			//For objects we skip dissolve completely
			yield return new WaitForSeconds(_aveoSo.uncontrolledEntityDeathDelayBeforeCallback);
		}
	}

	/// <summary>
	/// Dissolve without a death animation. Feedback is cleared, the death sound plays if one is
	/// set, the skeleton freezes and the mesh and widgets fade together.
	/// </summary>
	public IEnumerator OnEntityDissolve()
	{
		ReleaseAllEntityFeedback();

		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.DeathSfxId))
		{
			_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.DeathSfxId);
		}
		
		_animationManager.ForceEntityTimescale(0, _entityId);
		float dissolveDuration = _entity.IsObjective ? _aveoSo.bossDeathDissolveDuration : _aveoSo.aiDeathDissolveDuration;
		_uiManager.FadeDynamicWidgets(_isoTransform, 0, dissolveDuration);
		DissolveEntityOut(dissolveDuration);
		yield return new WaitForSeconds(dissolveDuration);
	}

	/// <summary>
	/// Prepares a spawn: the mesh dissolves out at once and the base widgets are hidden while
	/// health and effects widgets update. Invisible enemies are also faded to zero, and the light
	/// intensity follows the current instability level.
	/// </summary>
	public void OnActorSetupBeforeSpawn()
	{
		DissolveEntityOut(0);
		_uiManager.ToggleEntityBaseWidgets(_entity, false);
		_uiManager.UpdateHealthWidget(_entity, true);
		_uiManager.UpdateEffectsWidget(_entity, true);

		if (_entity.StatusComponent.InvisibleValue && _entity.Team == 1)
		{
			_uiManager.ToggleEntityWidgetCg(_entity, EntityWidgetContainer.EntityActivity.invisible, true);
			FadeOutEntity(0);
		}

		_entityAnimation.SetLightIntensityMultiplier(_patientStabilityManager.GetCurrentInstabilityLevelParameters().entityLightIntensityMultiplier);
	}

	/// <summary>
	/// Sets the animation timescale (slowed when the patient is Unaware) and the detection zone,
	/// then reveals the entity. A silent spawn dissolves in instantly and returns. A normal spawn
	/// plays the spawn vfx and sound, sets the phantom tint, waits, dissolves in and may speak.
	/// </summary>
	public IEnumerator OnActorSpawn(bool silentSpawn)
	{
		_animationManager.ForceEntityTimescale(TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Unaware ? TranspositionPatientState.Instance.UnawareEntityTimescale : 1.0f, _entityId);
		UpdateDetectionZone();

		if (silentSpawn)
		{
			// Base widgets come back only when the dissolve tween completes.
			DissolveEntityIn(0, () =>
			{
				_uiManager.ToggleEntityBaseWidgets(_entity, true);
			});
			if (_entity.Team == 1)
			{
				// Enemies turn to face the player's tile on spawn.
				TryFlipEntityTowardTarget(PlayerEntityAccessor.Instance.GetPlayerEntity().Position);
			}
			yield break;
		}
		else
		{
			//visual feedback
			if (!_entity.StatusComponent.InvisibleValue || _entity.Team != 1)
			{
				string EntitySpawnVfxId = String.IsNullOrEmpty(_entity.GraphicsComponent.SpawnVfxOverride) ? "Entity spawn" : _entity.GraphicsComponent.SpawnVfxOverride;
				DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, EntitySpawnVfxId, true);
				_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, EntitySpawnVfxId);
			}

			if (_entity.Team == 1)
			{
				TryFlipEntityTowardTarget(PlayerEntityAccessor.Instance.GetPlayerEntity().Position);
			}

			// Doppel entities keep the tint set by their Doppel effect. Others get the phantom
			// tint when IsPhantom is set and have it cleared otherwise.
			if (!_entity.StatusComponent.DoppelValue)
			{
				if (_entity.StatusComponent.IsPhantom)
				{
					_entityAnimation.SetPhantom(0.5f, _uiGraphicsSo.chargedInstant);
				}
				else
				{
					_entityAnimation.SetPhantom(0, Color.black);
				}
			}

			yield return new WaitForSeconds(_aveoSo.delayBetweenEntitySpawnVfxAndEntitySpawn);

			//display on entity spawn
			DissolveEntityIn(_aveoSo.entitySpawnDissolveDuration, () =>
			{
				_uiManager.ToggleEntityBaseWidgets(_entity, true);
			});
		}

		// Non-normal quality entities always get a line. Normal ones speak with the configured
		// probability, and invisible entities never do.
		if (_entity.Quality != Quality.NORMAL ||
			UnityEngine.Random.value <= _aveoSo.probabilityThatNormalEntityWillSpeakOnSpawn)
		{
			//After entity spawn has faded in
			if (!_entity.StatusComponent.InvisibleValue)
			{
				_entityTextManager.DisplayRandomDialogue(_entity, _aveoSo.delayBeforeEntitySpawnTextDisplays);
			}
		}
	}

	/// <summary>
	/// Forces a full dissolve-out followed by a dissolve-in. The spawn vfx and sound play only when
	/// the entity has an override id.
	/// </summary>
	public void OnEntitySpawn()
	{
		//state change
		DissolveEntityOut(0);
		DissolveEntityIn(_aveoSo.entitySpawnDissolveDuration, () =>
		{
			_uiManager.ToggleEntityBaseWidgets(_entity, true);
		});

		//visual feedback
		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.SpawnVfxOverride))
		{
			DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, _entity.GraphicsComponent.SpawnVfxOverride, true);
			_audioManager.PlaySound(AudioManager.SFXType.transpoSFX, _entity.GraphicsComponent.SpawnVfxOverride);
		}
	}

	/// <summary>
	/// Only enemies react. They face the player, may speak by the same rules as on spawn, return to
	/// normal animation speed, and their detection zone is cleared because the patient is now
	/// aware.
	/// </summary>
	public virtual void OnBecomeAware()
	{
		if (_entity.Team != 1)
		{
			return;
		}

		TryFlipEntityTowardTarget(PlayerEntityAccessor.Instance.GetPlayerEntity().Position);

		//common with spawn
		if (_entity.Quality != Quality.NORMAL ||
			UnityEngine.Random.value <= _aveoSo.probabilityThatNormalEntityWillSpeakOnBecomeAware)
		{
			//After entity spawn has faded in
			if (!_entity.StatusComponent.InvisibleValue)
			{
				_entityTextManager.DisplayRandomDialogue(_entity, _aveoSo.delayBeforeEntitySpawnTextDisplays);
			}
		}

		_animationManager.ForceEntityTimescale(1.0f, _entityId);

		UpdateDetectionZone();
	}

	/// <summary>
	/// Enemies slow to UnawareEntityTimescale and redraw their detection zone.
	/// </summary>
	public virtual void OnBecomeUnaware()
	{
		if (_entity.Team != 1)
		{
			return;
		}

		_animationManager.ForceEntityTimescale(TranspositionPatientState.Instance.UnawareEntityTimescale, _entityId);
		UpdateDetectionZone();
	}

	/// <summary>
	/// Setup that runs for each spawn path. An out-of-focus mark is created when an icon id is set,
	/// in gold for chests and white otherwise, with team colours. Controlled entities compute line
	/// of sight and AP. The outline colour is picked by role or team, the outline is turned off and
	/// quality visuals are applied.
	/// </summary>
	public void OnEntitySpawnUniversal()
	{
		if (!string.IsNullOrEmpty(_entity.GraphicsComponent.OutOfFocusMarkIconId))
		{
			Color teamColor = _uiGraphicsSo.GetTeamColor(_entity.Team);
			_outOfFocusMark = _outOfFocusMarksManager.DisplayOutOfFocusMark(_transform, _iconsSo.GetOutOfFocusMarkIcon(_entity.GraphicsComponent.OutOfFocusMarkIconId), (_entity.Tags & TranspositionEntity.EntityTags.chest) != 0 ? _uiGraphicsSo.objectiveGold : Color.white, Color.black, teamColor, teamColor, _uiGraphicsSo.GetTeamOofMarkMat(_entity.Team));
		}

		if (_entity.IsControlled)
		{
			UpdateEntityLineOfSight(true);
			TryUpdateAPWidget();
		}

		//Variations
		if (_isPlayer)
		{
			_outlineColor = _aveoSo.eirisEntityOutlineColor;
			if (_entity.StatusComponent.InvisibleValue)
			{
				FadeEntityTo(_aveoSo.allyInvisibilityOpacity);
			}
		}
		else
		{
			switch (_entity.Team)
			{
				case 0:
				{
					_outlineColor = _aveoSo.eirisEntityOutlineColor;
					break;
				}

				case 1:
				{
					_outlineColor = _aveoSo.enemyEntityOutlineColor;
					break;
				}

				case 2:
				{
					_outlineColor = _aveoSo.neutralEntityOutlineColor;
					break;
				}
			}
		}

		// Forces the outline off, so it is only shown again once a highlight or a completed
		// fade-in turns it on.
		ToggleHighlightOutline(false);
		SetupQualityFeedback();
	}

	/// <summary>
	/// The intro sound plays before or after the animation depending on
	/// PlayIntroSfxBeforeAnimation. The boss intro animation is used when the skeleton has one,
	/// otherwise SlowCast. The boss name panel then fades from 0 to 1 over one second and the
	/// method waits bossRoomIntroductionEndDelay.
	/// </summary>
	public IEnumerator OnBossIntroduction()
	{
		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.TurnStartSfxId) && _entity.GraphicsComponent.PlayIntroSfxBeforeAnimation)
		{
			_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.TurnStartSfxId);
		}

		if (_entityAnimation.AnimationData.ContainsKey(AnimationManager.BOSS_INTRO))
		{
			yield return YieldForAnimationEvent(Skill.SkillAnim.BossIntro);
		}
		else
		{
			yield return YieldForAnimationEvent(Skill.SkillAnim.SlowCast);
		}

		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.TurnStartSfxId) && !_entity.GraphicsComponent.PlayIntroSfxBeforeAnimation)
		{
			_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.TurnStartSfxId);
		}

		PlayDefaultLoopingAnimation(true);
		_uiManager.GetBossNameTextMesh().text = _entity.Name;
		var bossCg = _uiManager.GetBossCg();
		bossCg.alpha = 0;
		bossCg.gameObject.SetActive(true);
		DOTweenModuleUI.DOFade(bossCg, 1, 1f);
		yield return new WaitForSeconds(_aveoSo.bossRoomIntroductionEndDelay);
	}

	/// <summary>
	/// Reuses the entity's death sound id as the unpacify sound.
	/// </summary>
	public void OnUnpacify()
	{
		if (!String.IsNullOrEmpty(_entity.GraphicsComponent.DeathSfxId))
		{
			_audioManager.PlaySound(AudioManager.SFXType.entitySFX, _entity.GraphicsComponent.DeathSfxId);
		}
	}

	/// <summary>
	/// Updates the instants widget only for a living actor while combat is running.
	/// </summary>
	public void TryUpdateAPWidget()
	{
		if (_actor == null) return;

		if (!_tbeManager.IsOutOfCombat && !_actor.IsDead)
		{
			_uiManager.UpdateInstantsWidget(_actor);
		}
	}

	/// <summary>
	/// The previous ghosts are returned to the manager before the new list is stored.
	/// </summary>
	public void SetGhostMovementFeedback(List<GhostEntity> ghostProjections)
	{
		TryReleaseMovementGhostProjection();
		_movementProjectionGhostEntityObjects = ghostProjections;
	}

	/// <summary>
	/// Replaces all movement preview state with the given line, ghost and icon. The on-death tile
	/// preview is then redrawn from the projected target tile instead of the current one.
	/// </summary>
	public void SetMovementFeedback(int lineRendererId, GhostEntity ghostProjectionObj, TranspoIcon projectedIconObj, Position2D targetPos)
	{
		TryReleaseMovementFeedback(false);

		_lrId_movementRaycast = lineRendererId;
		_movementProjectionGhostEntityObjects.Add(ghostProjectionObj);
		_iconObj_movementSkillTileProjectedIcon = projectedIconObj;
		ToggleOnDeathFeedback(true, targetPos);
	}

	public void SetMovementFeedback(int lineRendererId, List<GhostEntity> ghostProjectionObj, TranspoIcon projectedIconObj, Position2D targetPos)
	{
		TryReleaseMovementFeedback(false);

		_lrId_movementRaycast = lineRendererId;
		_movementProjectionGhostEntityObjects = ghostProjectionObj;
		_iconObj_movementSkillTileProjectedIcon = projectedIconObj;

		ToggleOnDeathFeedback(true, targetPos);
	}

	/// <summary>
	/// Clears the line, ghosts and projected icon, and hides the on-death preview. With
	/// moveOnDeathFeedback, the preview is redrawn from the entity's current tile; this works
	/// because the line handle is already -1, which avoids the keep-existing early return in
	/// ToggleOnDeathFeedback.
	/// </summary>
	public void TryReleaseMovementFeedback(bool moveOnDeathFeedback)
	{
		TryReleaseMovementLineRenderer();
		TryReleaseMovementGhostProjection();
		TryReleaseMovementRaycastTileProjectedIcon();
		ToggleOnDeathFeedback(false, Position2D.invalid);

		if (moveOnDeathFeedback)
		{
			ToggleOnDeathFeedback(true, Position2D.invalid);
		}
	}

	public void TryReleaseMovementLineRenderer()
	{
	    TryReleaseLineRenderer(ref _lrId_movementRaycast);
	}

	/// <summary>
	/// Asks each partner to drop its entry pointing back at this entity. The partner's release
	/// hides the shared line handle. This instance's map is then cleared as a whole. Partners
	/// without an instance are skipped.
	/// </summary>
	public void TryReleaseEntityBoundLineRenderers()
	{
		var allEids = _lrId_entityBoundLineRenderers.Keys;
		//Only release my linerenderers
		foreach (var eid in allEids)
		{
			var eidLrDict = _lrId_entityBoundLineRenderers[eid];

			var targetAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(eid);
			if (targetAVState != null)
			{
				foreach (var id in eidLrDict.Keys)
				{
					targetAVState.TryReleaseEntityBoundLineRenderer(_entityId, id);
				}
			}
		}
		_lrId_entityBoundLineRenderers.Clear();
	}

	/// <summary>
	/// Removes one tether of the given kind toward a partner and hides its line. If no such entry
	/// exists, nothing happens.
	/// </summary>
	public void TryReleaseEntityBoundLineRenderer(EntityID eid, string id)
	{
		if (!_lrId_entityBoundLineRenderers.ContainsKey(eid))
		{
			return;
		}

		var lrDict = _lrId_entityBoundLineRenderers[eid];
		if (!lrDict.ContainsKey(id))
		{
			return;
		}

		var lrId = lrDict[id];
		lrDict.Remove(id);
		TryReleaseLineRenderer(ref lrId);
	}

	/// <summary>
	/// Creates the partner's inner map on first use. A duplicate kind keeps the first handle and
	/// ignores the new one.
	/// </summary>
	public void AddEntityBoundLineRendererId(EntityID boundEntityEid, string id, int lrId)
	{
		if (!_lrId_entityBoundLineRenderers.ContainsKey(boundEntityEid))
		{
			_lrId_entityBoundLineRenderers.Add(boundEntityEid, new Dictionary<string, int>());
		}

		var lrBoundEidDict = _lrId_entityBoundLineRenderers[boundEntityEid];
		if (lrBoundEidDict.ContainsKey(id))
		{
			return;
		}
		lrBoundEidDict.Add(id, lrId);
	}

	/// <summary>
	/// Null ghosts in the list are skipped but still cleared.
	/// </summary>
	public void TryReleaseMovementGhostProjection()
	{
		if (_movementProjectionGhostEntityObjects == null)
		{
			return;
		}

		foreach (var ghostEntityObj in _movementProjectionGhostEntityObjects)
		{
			if (ghostEntityObj != null)
			{
				_ghostEntityManager.ReleaseObject(ghostEntityObj);
			}
		}
		_movementProjectionGhostEntityObjects.Clear();
	}

	public void TryReleaseMovementRaycastTileProjectedIcon()
	{
		TryReleaseIcon(ref _iconObj_movementSkillTileProjectedIcon, true);
	}

	public void TryHideActionTextWidget()
	{
		if (_actor == null || _actor.IsDead)
		{
			return;
		}

		_uiManager.HideActionTextWidgetOnCast(_actor);
	}

	/// <summary>
	/// Compares the entity's current facing with the axis it would need to face the target from its
	/// grid position.
	/// </summary>
	public bool IsEntityFacingTarget(Position2D target)
	{
		return _animationManager.IsEntityFacingTarget(_entity.EID, _audioVisualEventOrchestrator.IsEntityAxisReversed(_entity.Position, target));
	}

	/// <summary>
	/// No flip when the target is the entity's own tile, since no direction can be derived.
	/// </summary>
	public void TryFlipEntityTowardTarget(Position2D target)
	{
		if (_entity.Position != target)
		{
			_animationManager.SetEntityAxis(_entity.EID, _audioVisualEventOrchestrator.IsEntityAxisReversed(_entity.Position, target));
		}
	}

	/// <summary>
	/// Does nothing for entities without a shadow renderer. A zero or negative duration sets the
	/// alpha at once instead of tweening.
	/// </summary>
	public void FadeEntityShadow(float target, float duration)
	{
		if (_entityAnimation.ShadowSr == null)
		{
			return;
		}

		Utility.TryKillTween(_shadowTween);

		if (duration <= 0)
		{
			var col = _entityAnimation.ShadowSr.color;
			col.a = target;
			_entityAnimation.ShadowSr.color = col;
			return;
		}

		_shadowTween = _entityAnimation.ShadowSr?.DOFade(target, duration);
	}

	/// <summary>
	/// Tweens the dissolve value from 1 (fully drawn) to -0.1 (fully dissolved) and fades the
	/// shadow to 0. It marks the entity dissolved and turns its outline off. With a duration of 0
	/// the end state is set at once, and the zero-length tween that follows ends on the same -0.1.
	/// </summary>
	public void DissolveEntityOut(float duration)
	{
		if (_dissolveTween.IsActive())
		{
			_dissolveTween.Kill();
		}

		if (duration <= 0)
		{
			_entityAnimation.SetDissolve(-0.1f);
			if (_entityAnimation.ShadowSr != null)
				_entityAnimation.ShadowSr.color = new Color(1, 1, 1, 0);
		}

		ToggleHighlightOutline(false);
		_dissolved = true;
		FadeEntityShadow(0, duration);

		float dissolveValue = 1.0f;
		_dissolveTween = DOTween.To(() => dissolveValue, x => dissolveValue = x, -0.1f, duration).OnUpdate(() => _entityAnimation.SetDissolve(dissolveValue));
	}

	/// <summary>
	/// Starts from the current alpha multiplier, so a partial fade continues from where it is
	/// instead of jumping to 1.
	/// </summary>
	public void FadeOutEntity(float duration)
	{
		FadeEntityShadow(0, duration);

		Utility.TryKillTween(_meshOpacityTween);
		var tweenedAlpha = _entityAnimation.GetAlphaMultiplier();

		ToggleHighlightOutline(false);
		_dissolved = true;
		_meshOpacityTween = DOTween.To(() => tweenedAlpha, x => tweenedAlpha = x, 0, duration).OnUpdate(() => _entityAnimation.SetAlphaMultiplier(tweenedAlpha));
	}

	/// <summary>
	/// Sets opacity instantly, capped while hidden for visibility. Example: a cap of 0.3 turns a
	/// request for 1 into 0.3. Any value other than 1 counts as dissolved and hides the outline;
	/// exactly 1 runs the fade-in completion, which may turn the outline back on.
	/// </summary>
	public void FadeEntityTo(float opacity)
	{
		if (_hiddenForVisibility && opacity > _aveoSo.hiddenForVisibilityEntityOpacity)
		{
			opacity = _aveoSo.hiddenForVisibilityEntityOpacity;
		}

		FadeEntityShadow(opacity, 0);

		Utility.TryKillTween(_meshOpacityTween);

		_entityAnimation.SetAlphaMultiplier(opacity);
		_dissolved = opacity != 1;
		if (_dissolved)
		{
			ToggleHighlightOutline(false);
		}
		else
		{
			DissolveEntityInCallback(null);
		}
	}

	/// <summary>
	/// Returns early when the state is unchanged. Hiding lowers opacity to the cap only if the
	/// entity is above it. Unhiding restores opacity only if the entity is at the cap, to the ally
	/// invisibility level for invisible allies and to 1 otherwise.
	/// </summary>
	public void ToggleHiddenForVisibility(bool state)
	{
		if (_hiddenForVisibility == state)
		{
			return;
		}

		_hiddenForVisibility = state;

		if (_hiddenForVisibility && _entityAnimation.GetAlphaMultiplier() > _aveoSo.hiddenForVisibilityEntityOpacity)
		{
			FadeEntityTo(_aveoSo.hiddenForVisibilityEntityOpacity);
			return;
		}

		if (!_hiddenForVisibility && Mathf.Approximately(_entityAnimation.GetAlphaMultiplier(), _aveoSo.hiddenForVisibilityEntityOpacity))
		{
			if (_entity.Team == 0 && _entity.StatusComponent.InvisibleValue)
			{
				FadeEntityTo(_aveoSo.allyInvisibilityOpacity);
			}
			else
			{
				FadeEntityTo(1);
			}
		}
	}

	/// <summary>
	/// Clears the delayed-skill, quality, lasting-effect, tether, in-turn, out-of-focus,
	/// detection-zone, loop-sound and outline feedback, then hides the dialogue and, for actors,
	/// the action text and delayed-skill widget state. Death and dissolve start with this.
	/// </summary>
	public void ReleaseAllEntityFeedback()
	{
		//Relevant for claimed soul, but does nothing otherwise;
		_entity.StatusComponent.TryRemoveInvisible();

		TryReleaseAllDelayedSkillFeedback();
		TryReleaseQualityVfxFeedback();
		ReleaseAllLastingEffectVfx();
		TryReleaseEntityBoundLineRenderers();
		ReleaseInTurnFeedback();
		TryReleaseOutOfFocusMark();
		TryReleaseTileVfx(ref _tileVfxId_DetectionZone);
		TryReleaseSoundObject(ref _sfxObj_MovementLoop, _sfxSo.movementLoopFadeOut);
		ToggleHighlightOutline(false);

		_uiManager.HideDialogueWidget(_entity);

		if (_actor != null)
		{
			_uiManager.HideActionTextWidget(_actor);
			_uiManager.ToggleEntityWidgetCg(_actor, EntityWidgetContainer.EntityActivity.delayedSkill, false, -1);
		}
	}

	public void SetEntityHighlight(EntityHighlightManager.HighlightType type)
	{
		_highlightManager.SetEntityHighlight(_entityId, type);
	}
	public bool HasActiveHighlight(EntityHighlightManager.HighlightType type)
	{
		return _highlightManager.HasActiveHighlight(_entityId, type);
	}

	/// <summary>
	/// DoorHover also restores the base emission colour after the highlight is disabled.
	/// </summary>
	public void DisableEntityHighlight(EntityHighlightManager.HighlightType type)
	{
		_highlightManager.DisableEntityHighlight(_entityId, type);
		if (type.HasFlag(EntityHighlightManager.HighlightType.DoorHover))
		{
			_entityAnimation.SetEmissionColor(_baseEmissive);
		}
	}

	/// <summary>
	/// The icon sits at half the sprite height above the tile, and any earlier target icon is
	/// released first.
	/// </summary>
	public void SetRaycastedSkillTargetIcon(TranspositionIconDisplayManager.TranspoIconType type )
	{
		float iconHeight = _entity.GraphicsComponent.SpriteHeight * 0.5f;
		TryReleaseIcon(ref _iconObj_targetedByRaycastedActionIcon, true);
		_iconObj_targetedByRaycastedActionIcon = _iconManager.DisplayIcon(_entity.Position, type, iconHeight);
	}

	/// <summary>
	/// Disables the three skill-target highlight flags in one call by combining them with bitwise
	/// OR.
	/// </summary>
	public void ReleaseRaycastedSkillTargetFeedback()
	{
		TryReleaseIcon(ref _iconObj_targetedByRaycastedActionIcon, true);
		_highlightManager.DisableEntityHighlight(_entityId, EntityHighlightManager.HighlightType.OffenseSkillTarget | EntityHighlightManager.HighlightType.DefenseSkillTarget | EntityHighlightManager.HighlightType.MixedSkillTarget);
	}

	public void ReleaseRaycastedInteractionTargetFeedback()
	{
		TryReleaseIcon(ref _iconObj_targetedByRaycastedActionIcon, true);
	}

	/// <summary>
	/// With useHeight, the point is raised by half the converted sprite height, roughly the middle
	/// of the figure.
	/// </summary>
	public Vector2 ReturnEntityWorldPosition(bool useHeight)
	{
		if (useHeight)
		{
			return ((Vector2)_transform.position) + new Vector2(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);
		}
		else
		{
			return _transform.position;
		}
	}

	/// <summary>
	/// Camera target is the entity's grid tile, not its mesh, optionally raised by half the sprite
	/// height. The coroutine ends when the camera reports completion.
	/// </summary>
	public IEnumerator YieldForMoveCameraToEntity(float duration, bool doesLockControl, bool useEntityHeight)
	{
		var destination = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(_entity.Position.x, _entity.Position.y);
		if (useEntityHeight)
		{
			destination += new Vector3(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);
		}

		bool isMovementFinished = false;
		_cameraMovementManager.MoveToTargetPosition(destination, duration, doesLockControl, () => { isMovementFinished = true; });
		yield return new WaitUntil(() => { return isMovementFinished; });
	}

	public void ReleaseInTurnFeedback()
	{
		TryReleaseTileVfx(ref _tileVfxId_InTurn);
	}

	/// <summary>
	/// Moves the in-turn marker to the entity's current tile, only in combat and only if a marker
	/// exists.
	/// </summary>
	public void MoveInTurnFeedback()
	{
		if (!_tbeManager.IsOutOfCombat && _tileVfxId_InTurn != -1)
		{
			_tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, _entity.Position);
		}
	}

	/// <summary>
	/// Releases the mark once and sets the field to null so a second call does nothing.
	/// </summary>
	public void TryReleaseOutOfFocusMark()
	{
		if (_outOfFocusMark == null)
		{
			return;
		}

		_outOfFocusMarksManager.ReleaseMark(_outOfFocusMark);
		_outOfFocusMark = null;
	}

	public void SetDissolve(float dissolve)
	{
		_entityAnimation.SetDissolve(dissolve);
	}

	public void PlayRandomDialogueLine(float displayDuration)
	{
		_entityTextManager.DisplayRandomDialogue(_entity, displayDuration);
	}
    
    /// <summary>
    /// Turning on is refused while the entity is dissolved, is an invisible enemy, or is scrambled.
    /// Repeating the current state does nothing, and entities without an actor never get an
    /// outline. The vfx id depends on role: player, Team 0 ally, or enemy.
    /// </summary>
    public void ToggleHighlightOutline(bool isOn)
	{
		if (isOn)
		{
			if (_dissolved || (_entity.StatusComponent.InvisibleValue && _entity.Team == 1) || _entity.StatusComponent.ScrambledValue)
			{
				return;
			}
		}

		if (isOn == _outlineOn)
		{
			return;
		}

		if (_actor == null)
		{
			return;
		}

		_outlineOn = isOn;

		if (isOn)
		{
			string id = "Details outline enemy";
			if (_isPlayer)
			{
				id = "Details outline eiris";
			}
			else if (_entity.Team == 0)
			{
				id = "Details outline ally";
			}
			_vfxId_TileOutline = DisplayLoopingVfxOnEntityMesh(ParticleManager.VFXType.misc, id);
		}
		else
		{
			TryReleaseVfx(ref _vfxId_TileOutline);
		}
	}

	public Transform GetTransform()
	{
		return _transform;
	}

	/// <summary>
	/// Half the converted sprite height as a vertical offset. The line variant adds the entity's
	/// own LineRendererYOffset so tethers attach at a chosen height.
	/// </summary>
	public Vector3 GetEntityHalfHeightOffset()
	{
		return new Vector3(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);
	}

	public Vector3 GetEntityHalfHeightOffsetPlusLineRendererOffset()
	{
		return new Vector3(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f + _entity.GraphicsComponent.LineRendererYOffset);
	}

	/// <summary>
	/// Both toggles do nothing when no zone is displayed.
	/// </summary>
	public void ToggleDelayedSkillHighlight(bool isOn)
	{
		if (_tileVfxId_DelayedSkill == -1)
		{
			return;
		}

		_tileVfxManager.ToggleTileEffectHighlight(_tileVfxId_DelayedSkill, isOn);
	}

	public void ToggleDetectionZoneHighlight(bool isOn)
	{
		if (_tileVfxId_DetectionZone == -1)
		{
			return;
		}

		_tileVfxManager.ToggleTileEffectHighlight(_tileVfxId_DetectionZone, isOn);
	}

	/// <summary>
	/// Turning on draws this entity's line of sight and fades each living visible entity without a
	/// clear line from here to offLineOfSightEntityOpacity. Turning off restores those entities to
	/// full opacity, or to the ally invisibility level. Invisible enemies are never touched, so
	/// they stay hidden. Turning off when nothing is drawn returns at once.
	/// </summary>
	public void ToggleLineOfSight(bool isOn)
	{
		if (!DebugParameters.Instance.EnableLineOfSight)
		{
			return;
		}

		if (!isOn && _tileVfxId_LineOfSight == -1)
		{
			return;
		}

		TryReleaseTileVfx(ref _tileVfxId_LineOfSight);

		if (isOn && _lineOfSight != null && _lineOfSight.Count > 0)
		{
			_tileVfxId_LineOfSight = _tileVfxManager.DisplayTileEffects(_lineOfSight, TileVisualEffectManager.TileEffectType.LINE_OF_SIGHT);

			foreach (var entity in _tbeManager.GetAllEntities())
			{
				if (entity.IsDead)
					continue;
				if (entity.EID == _entityId)
					continue;
				if (entity.StatusComponent.InvisibleValue && entity.Team == 1)
					continue;
				if (!_gridFunctions.HasClearLineOfSight(_entity.Position, entity.Position))
				{
					_audioVisualEventOrchestrator.GetEntityAVStatePublic(entity.EID).FadeEntityTo(_raycastSo.offLineOfSightEntityOpacity);
				}
			}
		}
		else
		{
			foreach (var entity in _tbeManager.GetAllEntities())
			{
				if (entity.IsDead)
					continue;
				if (entity.EID == _entityId)
					continue;
				if (entity.StatusComponent.InvisibleValue && entity.Team == 1)
					continue;

				var targetAVState = _audioVisualEventOrchestrator.GetEntityAVStatePublic(entity.EID);
				
				float opacity = (entity.Team == 0 && entity.StatusComponent.InvisibleValue) ? _aveoSo.allyInvisibilityOpacity : 1; 
				
				targetAVState.FadeEntityTo(opacity);
			}
		}
	}

	/// <summary>
	/// With updateAllIfTowering and a Towering entity, the orchestrator recomputes all entities
	/// instead, and this entity's own list is not set here. Otherwise the full line of sight from
	/// the grid tile is stored for ToggleLineOfSight.
	/// </summary>
	public void UpdateEntityLineOfSight(bool updateAllIfTowering = false)
	{
		if (!DebugParameters.Instance.EnableLineOfSight)
		{
			return;
		}

		if (updateAllIfTowering && _entity.StatusComponent.Towering)
		{
			_audioVisualEventOrchestrator.UpdateAllLineOfSight();
			return;
		}

		_lineOfSight = _gridFunctions.ReturnFullLineOfSight(_entity.Position);
	}

	/// <summary>
	/// Shows the tiles that the entity's on-death skills would hit, from fromPos or its current
	/// tile. Turning on with no position keeps an existing preview while a movement line is active,
	/// so the projected preview is not reset. The old preview is released first, and nothing is
	/// drawn when the entity hides on-death feedback or has no on-death, cast-on-death or
	/// interaction cast skill.
	/// </summary>
	public void ToggleOnDeathFeedback(bool isOn, Position2D fromPos)
	{
		if (!isOn && _tileVfxId_OnDeath == -1)
		{
			return;
		}

		if (isOn && fromPos == Position2D.invalid && _tileVfxId_OnDeath != -1 && _lrId_movementRaycast != -1)
		{
			return;
		}

		TryReleaseTileVfx(ref _tileVfxId_OnDeath);

		if (_entity.HideOnDeathFeedback)
		{
			return;
		}

        // An interaction of type CAST with a skill also counts as an on-death skill here, so only
        // entities with none of the three sources stop.
        if(string.IsNullOrEmpty(_entity.OnDeathSkillId) && _entity.StatusComponent.CastSkillOnDeathValue.NullOrEmpty())
        {
			//Early exit if there is no skill of any kind
			if(_entity.Interaction?.Skill is not null && _entity.Interaction.Type == InteractionType.CAST)
			{
                //Skill via interactions reset to normal
            }
			else
			{
                return;
            }     
        }

		if (isOn)
		{
			if (fromPos == Position2D.invalid)
			{
				fromPos = _entity.Position;
			}

			var allTilesSet = new List<Position2D>();

			if (!string.IsNullOrEmpty(_entity.OnDeathSkillId))
			{
				var skillGo = _gameDataDb.GetSkillInstance(_entity.OnDeathSkillId);
				AddOnDeathSkillPositionsToSet(allTilesSet, fromPos, skillGo);
			}
			
            if(!_entity.StatusComponent.CastSkillOnDeathValue.NullOrEmpty())
            {
                foreach (var skillId in _entity.StatusComponent.CastSkillOnDeathValue)
                {
					var skillGo = _gameDataDb.GetSkillInstance(skillId);
					AddOnDeathSkillPositionsToSet(allTilesSet, fromPos, skillGo);
				}
            }

			if(_entity.Interaction?.Skill is not null && _entity.Interaction.Type == InteractionType.CAST)
			{
                AddOnDeathSkillPositionsToSet(allTilesSet, fromPos, _entity.Interaction.Skill);
            }

			//Remove self from tiles
			if (allTilesSet.Contains(fromPos))
			{
				allTilesSet.Remove(fromPos);
			}

			if(allTilesSet.Count == 0)
			{
				return;
			}

			_tileVfxId_OnDeath = _tileVfxManager.DisplayTileEffects(allTilesSet, TileVisualEffectManager.TileEffectType.ON_DEATH_SKILL);
		}
	}

	/// <summary>
	/// Adds the skill's area, placed at fromPos, to the list, skipping tiles already in it, so
	/// overlapping skills do not draw a tile twice.
	/// </summary>
	protected void AddOnDeathSkillPositionsToSet(List<Position2D> set, Position2D fromPos, Skill skill)
	{
        var affectedPositions = GridUtility.ReturnPositionedAOE(_gridFunctions.GridManager, fromPos, skill.AreaOfEffect, fromPos, false, 0);
        foreach (var pos in affectedPositions.affectedPos)
        {
	        if (!set.Contains(pos))
	        {
		        set.Add(pos);
	        }
        }
    }

	/// <summary>
	/// Empty here; player-specific subclasses can override it to refresh skill widgets.
	/// </summary>
	protected virtual void UpdateSkillWidget()
	{
	}

	/// <summary>
	/// Resets the cached idle so the default loop that follows is the plain idle.
	/// </summary>
	public void ResetToIdleAnim()
	{
		_entityAnimation.cachedIdleAnimation = AnimationManager.ANIMATION_IDLE;
		PlayDefaultLoopingAnimation(false);
	}

	/// <summary>
	/// Releases the delayed tiles, charge, targeting, outline and landing vfx. For actors with a
	/// real pending target, the "Targeted" tether is then removed from both sides and the pending
	/// target is forgotten.
	/// </summary>
	public void TryReleaseAllDelayedSkillFeedback()
	{
		TryReleaseTileVfx(ref _tileVfxId_DelayedSkill);
		TryReleaseVfx(ref _vfxId_DelayedSkillCharge);
		TryReleaseVfx(ref _vfxId_TargetedDelayedSkill);
		TryReleaseVfx(ref _vfxId_TileOutline);
		TryReleaseVfx(ref _vfxId_MovementTargetedTile);

		if (_actor == null)
		{
			return;
		}

		if (_pendingActionTargetEid == null || !_pendingActionTargetEid.IsReal())
		{
			return;
		}

		_audioVisualEventOrchestrator.GetEntityAVStatePublic(_pendingActionTargetEid).TryReleaseEntityBoundLineRenderer(_entityId, "Targeted");
		TryReleaseEntityBoundLineRenderer(_pendingActionTargetEid, "Targeted");
		_pendingActionTargetEid = null;
	}

	protected void TryReleaseQualityVfxFeedback()
	{
		TryReleaseVfx(ref _vfxId_Quality);
	}

	/// <summary>
	/// The three release helpers share the -1 convention: they release through their manager and
	/// write -1 back through the ref.
	/// </summary>
	protected void TryReleaseTileVfx(ref int id)
	{
		if (id == -1)
		{
			return;
		}

		_tileVfxManager.ReleaseTileEffects(id);
		id = -1;
	}

	protected void TryReleaseVfx(ref int id)
	{
		if (id == -1)
		{
			return;
		}

		_particleManager.ReleaseParticleObject(id);
		id = -1;
	}

	protected void TryReleaseLineRenderer(ref int id)
	{
		if (id == -1)
		{
			return;
		}

		_lineRenderingManager.HideLine(id);
		id = -1;
	}

	/// <summary>
	/// When setToNull is false the caller's variable keeps a reference to the released object.
	/// </summary>
	protected void TryReleaseGhostEntity(ref GhostEntity ghostEntityObj, bool setToNull)
	{
		if (ghostEntityObj == null)
		{
			return;
		}

		_ghostEntityManager.ReleaseObject(ghostEntityObj);
		if (setToNull)
		{
			ghostEntityObj = null;
		}
	}

	protected void TryReleaseIcon(ref TranspoIcon iconObj, bool setToNull)
	{
		if (iconObj == null)
		{
			return;
		}

		_iconManager.ReleaseObject(iconObj);
		if (setToNull)
		{
			iconObj = null;
		}
	}

	/// <summary>
	/// Fades the sound out over the given duration and sets the caller's field to null.
	/// </summary>
	protected void TryReleaseSoundObject(ref SoundObject soundObj, float duration)
	{
		if (soundObj == null)
		{
			return;
		}

		_audioManager.ReleaseSoundObject(soundObj, duration);
		soundObj = null;
	}

	/// <summary>
	/// Does nothing if no loop is shown. A previous pending release is cancelled first, so only the
	/// latest timer decides when the particles end.
	/// </summary>
	protected void KillMovementParticlesAfterDelay(float delay)
	{
		if (_vfxId_MovementLoop == -1)
		{
			return;
		}

		CancelDelayedMovementParticleRelease();
		_delayedKillMovementParticlesRoutine = CoroutineManager.Instance.CallCoroutine(KillMovementParticlesAfterDelayRoutine(delay));
	}

	protected void CancelDelayedMovementParticleRelease()
	{
		if (_delayedKillMovementParticlesRoutine != null)
		{
			CoroutineManager.Instance.BreakCoroutine(_delayedKillMovementParticlesRoutine);
		}
	}

	/// <summary>
	/// After the delay, both the loop particles and any loop sound still playing are released.
	/// </summary>
	protected IEnumerator KillMovementParticlesAfterDelayRoutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		TryReleaseVfx(ref _vfxId_MovementLoop);
		TryReleaseSoundObject(ref _sfxObj_MovementLoop, _sfxSo.movementLoopFadeOut);
	}

	/// <summary>
	/// Resets the base emission to black for all entities. Actors with a quality other than NORMAL
	/// are then scaled up, their recorded sprite height grows, they get the quality's phantom tint
	/// and a looping quality vfx.
	/// </summary>
	private void SetupQualityFeedback()
	{
		_baseEmissive = Color.black;
		_entityAnimation.SetBaseEmissionColor(_baseEmissive);

		if (_entity.Quality == Quality.NORMAL || _actor == null) return;

		// The table is indexed by the numeric value of Quality, so it needs an entry for each
		// quality value used.
		EntityQualityData qualityData = _aveoSo.entityQualityData[(int)_entity.Quality];

		_entityAnimation.SkeletonAnimation.transform.localScale *= qualityData.scaleMultiplier;
		// The extra 1.1 factor makes the recorded height grow a little more than the skeleton. For
		// a scaleMultiplier of 1.2 the height becomes 1.32 times the old value.
		_entity.GraphicsComponent.SetSpriteHeight(_entity.GraphicsComponent.SpriteHeight * qualityData.scaleMultiplier * 1.1f);
		_entityAnimation.SetPhantom(qualityData.phantomFade, qualityData.phantomColor);

		TryReleaseVfx(ref _vfxId_Quality);
		_vfxId_Quality = DisplayLoopingVfxOnEntityMesh(ParticleManager.VFXType.misc, _particleManager.GetQualityVfxId(_entity.Quality));
	}

	public void SetBaseHighlightEmissionColor(Color emissionColor)
	{
		_baseEmissive = emissionColor;
	}

	/// <summary>
	/// The dissolve edge colour is picked by team: enemy for 1, neutral for 2, and for other teams
	/// the player or ally colour.
	/// </summary>
	protected void SetDissolveColor()
	{
		if (_entity.Team == 1)
		{
			_entityAnimation.SetDissolveColor(_aveoSo.enemyDissolveColor);
		}
		else if (_entity.Team == 2)
		{
			_entityAnimation.SetDissolveColor(_aveoSo.neutralDissolveColor);
		}
		else
		{

			if (_isPlayer)
			{
				_entityAnimation.SetDissolveColor(_aveoSo.eirisDissolveColor);
			}
			else
			{
				_entityAnimation.SetDissolveColor(_aveoSo.allyDissolveColor);
			}
		}
	}

	/// <summary>
	/// Kills the shadow and dissolve tweens only; the mesh opacity tween is left running.
	/// </summary>
	protected void KillEntityFadeTweens()
	{
		_shadowTween.TryKillTween();
		_dissolveTween.TryKillTween();
	}

	/// <summary>
	/// The same id names both the vfx and the sound. An override plays them as misc vfx and transpo
	/// sound, otherwise as entity-animation vfx and sound.
	/// </summary>
	protected void FadeOutEntityBeforeInstantMovement(float duration, string particlesAndAudioId, bool isVfxOverriden)
	{
		DissolveEntityOut(duration);
		DisplayVfxOnEntityMesh(isVfxOverriden ? ParticleManager.VFXType.misc : ParticleManager.VFXType.entityAnim, particlesAndAudioId, false);
		_audioManager.PlaySound(isVfxOverriden ? AudioManager.SFXType.transpoSFX : AudioManager.SFXType.entityAnim, particlesAndAudioId);
	}

	/// <summary>
	/// The in-turn marker is moved to the target tile during combat.
	/// </summary>
	protected void FadeInEntityAfterInstantMovement(float duration, string particlesAndAudioId, Position2D targetPos, bool isVfxOverriden)
	{
		DissolveEntityIn(duration);
		DisplayVfxOnEntityMesh(isVfxOverriden ? ParticleManager.VFXType.misc : ParticleManager.VFXType.entityAnim, particlesAndAudioId, false);
		_audioManager.PlaySound(isVfxOverriden ? AudioManager.SFXType.transpoSFX : AudioManager.SFXType.entityAnim, particlesAndAudioId);

		if (!_tbeManager.IsOutOfCombat && _tileVfxId_InTurn != -1)
		{
			_tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, targetPos);
		}
	}

	/// <summary>
	/// Fades the shadow to 1 and the mesh alpha from its current value to 1, or to the
	/// hidden-for-visibility cap. The completion handler then clears the dissolved flag and may
	/// restore the outline.
	/// </summary>
	protected void FadeInEntity(float duration)
	{
		FadeEntityShadow(1, duration);

		Utility.TryKillTween(_meshOpacityTween);
		var tweenedAlpha = _entityAnimation.GetAlphaMultiplier();
		var targetAlpha = _hiddenForVisibility ? _aveoSo.hiddenForVisibilityEntityOpacity : 1;

		_meshOpacityTween = DOTween.To(() => tweenedAlpha, x => tweenedAlpha = x, targetAlpha, duration).OnUpdate(() => _entityAnimation.SetAlphaMultiplier(tweenedAlpha)).OnComplete(() => DissolveEntityInCallback(null));
	}

	/// <summary>
	/// Tweens the dissolve value from -0.1 (fully dissolved) to 1 (fully drawn). The shadow is
	/// cleared first and faded back in with the same duration. The callback runs on completion,
	/// before the dissolved flag is cleared.
	/// </summary>
	protected void DissolveEntityIn(float duration, Action callback = null)
	{
		if (_dissolveTween.IsActive())
		{
			_dissolveTween.Kill();
		}

		if (_entityAnimation.ShadowSr != null)
		{
			_entityAnimation.ShadowSr.color = Color.clear;
			FadeEntityShadow(1, duration);
		}

		float dissolveValue = -0.1f;
		_dissolveTween = DOTween.To(() => dissolveValue, x => dissolveValue = x, 1, duration).OnUpdate(() => _entityAnimation.SetDissolve(dissolveValue)).OnComplete(() => DissolveEntityInCallback(callback));
	}

	/// <summary>
	/// The outline comes back on only in details mode or when the camera is zoomed out to at least
	/// automaticOutlineOrthoSize.
	/// </summary>
	protected void DissolveEntityInCallback(Action callback)
	{
		callback?.Invoke();
		_dissolved = false;
		ToggleHighlightOutline(_audioVisualEventOrchestrator.DetailsModeOn || _cameraMovementManager.mainCamera.orthographicSize >= _aveoSo.automaticOutlineOrthoSize);
	}

	/// <summary>
	/// Refreshes AP and, for announced skills, shows the action text and waits the boss or standard
	/// pre-cast delay. The camera move to the caster runs as a separate coroutine so it overlaps
	/// the wait.
	/// </summary>
	private IEnumerator YieldForSkillCastingIntroduction(SkillAction action)
	{
		TryUpdateAPWidget();

		if (!action.Skill.SkillAIInformation.Unannounced)
		{
			// Reads _actor, so callers reach this only for controlled entities, or for announced
			// skills that need it.
			float castIntroductionDelay = _actor.IsObjective ? _aveoSo.bossPreCastDelay : _aveoSo.aiPreCastDelay;
			if (action.Skill.SkillAIInformation.CenterCameraOnCasterOnSkillAnouncement)
			{
				CoroutineManager.Instance.CallCoroutine(YieldForMoveCameraToEntity(castIntroductionDelay, false, true));
			}

			_uiManager.ShowActionTextWidget(_actor, action, action.IsDelayed);
			yield return new WaitForSeconds(castIntroductionDelay);
		}
	}

	/// <summary>
	/// Returns a tile-effect handle that the caller must release after the movement.
	/// </summary>
	private int DisplaySkillAnnouncementTileVfx(SkillAction action)
	{
		//AoE feedback
		var skillAlignment = action.Skill.GetSkillAlignment();
		return _tileVfxManager.DisplayTileEffects(action.AffectedTiles, _tileVfxManager.GetDelayedTileEffectTypeFromEffectAligment(skillAlignment));
	}

	/// <summary>
	/// Invisible enemies skip vfx that are not parented to them. Parented vfx still play, because
	/// they follow the entity's transform.
	/// </summary>
	protected void DisplayVfxOnEntityMesh(ParticleManager.VFXType vfxType, string vfxId, bool parented = false)
	{
		if (_entity.StatusComponent.InvisibleValue && _entity.Team == 1 && !parented)
		{
			return;
		}
		_particleManager.DisplayParticleObject(vfxType, vfxId, _transform.position, Vector3.zero, parented ? _transform : null);
	}

	/// <summary>
	/// Looping vfx are parented to the graphics wrapper and get the entity's graphics and quality.
	/// The returned handle must be released by the caller.
	/// </summary>
	protected int DisplayLoopingVfxOnEntityMesh(ParticleManager.VFXType vfxType, string vfxId)
	{
		return _particleManager.DisplayParticleObject(vfxType, vfxId, _entityAnimation.GraphicsWrapper.transform.position, Vector3.zero, _entityAnimation.GraphicsWrapper.transform, 0, false, 1,  _entity.GraphicsComponent, _entity.Quality);
	}

	/// <summary>
	/// Cancels any pending delayed release first, so an older timer cannot kill the new loop.
	/// </summary>
	protected int DisplayLoopingMovementParticles(string vfxId)
    {
		CancelDelayedMovementParticleRelease();
		return DisplayLoopingVfxOnEntityMesh(ParticleManager.VFXType.misc, vfxId);
    }

	/// <summary>
	/// Spawns at the target's grid tile and parents to its transform only when parented is true.
	/// </summary>
	protected int DisplayVfxOnTargetEntity(ParticleManager.VFXType vfxType, string vfxId, TranspositionEntity entity, bool parented)
	{
		var entityTransform = parented ? IsometricWorldManager.Instance.GetEntityTransform(entity.EID).GetTransform() : null;
		var position = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(entity.Position.x, entity.Position.y);
		return _particleManager.DisplayParticleObject(vfxType, vfxId, position, Vector3.zero, entityTransform, 0, false, 1, entity.GraphicsComponent, entity.Quality);
	}

	/// <summary>
	/// The non-blocking form of YieldForMoveCameraToEntity; completion is reported through the
	/// optional callback.
	/// </summary>
	protected void MoveCameraToEntity(float duration, bool doesLockControl, bool useEntityHeight, Action callback)
	{
		var destination = (Vector3)IsometricWorldManager.Instance.CoordinatesToIsometricPos(_entity.Position.x, _entity.Position.y);
		if (useEntityHeight)
		{
			destination += new Vector3(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);
		}
		_cameraMovementManager.MoveToTargetPosition(destination, duration, doesLockControl, () => { callback?.Invoke(); });
	}


	/// <summary>
	/// Starts a linear zoom and waits the same duration instead of waiting for the callback.
	/// </summary>
	protected IEnumerator CameraZoom(float targetOrthoSize, float duration, Action callback)
	{
		_cameraMovementManager.AdjustZoomLevel(targetOrthoSize, duration, callback, 0f, 0f, Ease.Linear, false);
		yield return new WaitForSeconds(duration);
	}

	/// <summary>
	/// Plays the skill's caster sound only at its configured play time, so calling this at each
	/// phase plays it once.
	/// </summary>
	protected void PlaySkillCasterSfx(SkillAIInformation.SkillSfxPlayTime playTime, Skill skill)
	{
		if (skill.SkillAIInformation.SfxPlayTime == playTime && !string.IsNullOrEmpty(skill.SkillAIInformation.SfxId))
		{
			_audioManager.PlaySound(AudioManager.SFXType.skillSFX, skill.SkillAIInformation.SfxId);
		}
	}

	/// <summary>
	/// Runs, in list order, each event scheduled for this play time. Blocking orchestrator events
	/// and wait events hold the coroutine; skin swaps, vfx and sounds fire at once. A skill with no
	/// event list returns immediately.
	/// </summary>
	protected IEnumerator PlaySkillAudioVisualEvents(SkillAudioVisualEvent.SkillAVETime playTime, Skill skill)
	{
		if (skill.SkillAudioVisualEvents == null)
		{
			yield break;
		}
		foreach (var skillAudioVisualEvent in skill.SkillAudioVisualEvents)
		{
			if (skillAudioVisualEvent.time == playTime)
			{
				switch (skillAudioVisualEvent.type)
				{
					case SkillAudioVisualEvent.SkillAVEType.aveoEvent:
					{
						var eventId = Utility.StringFromStringParam("id", skillAudioVisualEvent.stringParams);
						var inEventDuration = Utility.FloatFromStringParam("duration", skillAudioVisualEvent.stringParams);

						if (skillAudioVisualEvent.blocking)
						{
							bool isEventComplete = false;
							// The completion callback sets the flag that the WaitUntil below
							// polls.
							_audioVisualEventOrchestrator.Update(eventId, inEventDuration, () => { isEventComplete = true; });
							yield return new WaitUntil(() => isEventComplete);
						}
						else
						{
							_audioVisualEventOrchestrator.Update(eventId, inEventDuration);
						}
						break;
					}

					case SkillAudioVisualEvent.SkillAVEType.swapSkin:
					{
						var skinId = Utility.StringFromStringParam("id", skillAudioVisualEvent.stringParams);
						_skinSwapper.SwapSkin(_entity, skinId);
						break;
					}

					case SkillAudioVisualEvent.SkillAVEType.displayVfx:
					{
						var vfxId = Utility.StringFromStringParam("id", skillAudioVisualEvent.stringParams);
						var vfxPos = Utility.Vector2FromStringParam("position", skillAudioVisualEvent.stringParams);
						_particleManager.DisplayParticleObject(ParticleManager.VFXType.misc, vfxId, vfxPos);
						break;
					}

					case SkillAudioVisualEvent.SkillAVEType.playSfx:
					{
						var sfxId = Utility.StringFromStringParam("id", skillAudioVisualEvent.stringParams);
						_audioManager.PlaySound(AudioManager.SFXType.skillSFX, sfxId);
						break;
					}

					case SkillAudioVisualEvent.SkillAVEType.wait:
					{
						var inEventDuration = Utility.FloatFromStringParam("duration", skillAudioVisualEvent.stringParams);
						yield return new WaitForSeconds(inEventDuration);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Frames caster and target. The zoom is widened if the needed size exceeds the current one,
	/// and the camera moves to their midpoint when it is too far from it. The coroutine waits the
	/// move duration only if either happened. Delayed casts scale that duration by a multiplier.
	/// </summary>
	protected IEnumerator SetupCameraForSkillActionCasting(SkillAction action)
	{
		//Camera transitions
		var casterWorldPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(_entity.Position.x, _entity.Position.y) + new Vector2(0, _entity.GraphicsComponent.ConvertedSpriteHeight * 0.5f);
		var skillTileWorldPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(action.TargetPosition.x, action.TargetPosition.y);

		// Example: caster and tile 4 world units apart with an area reach of 2 give
		// (max(4,2)+2)*0.5 = 3, then clamped to the configured range. Zoom is widened only if this
		// exceeds the current orthographic size.
		var castZoom = Mathf.Clamp((Mathf.Max((skillTileWorldPos - casterWorldPos).magnitude, action.AoEMaxManhattanDist) + 2) * 0.5f, _aveoSo.skillCastMaxZoomLevel, _aveoSo.skillCastMaxDezoomLevel);
		var isSkillAoeTooFarToInclude = castZoom > _cameraMovementManager.mainCamera.orthographicSize;
		// When the target lies mostly above or below the caster, 2 more units of zoom are added.
		if (isSkillAoeTooFarToInclude && Mathf.Abs(skillTileWorldPos.y - casterWorldPos.y) > Mathf.Abs(skillTileWorldPos.x - casterWorldPos.x))
		{
			castZoom += 2;
		}
		var cameraMoveDuration = isSkillAoeTooFarToInclude ? _aveoSo.skillCastInMovementDurationWithZoom : _aveoSo.skillCastInMovementDuration;
		if (action.IsDelayed)
		{
			cameraMoveDuration *= _aveoSo.skillCastInMovementDurationMultiplierForDelayed;
		}

		if (isSkillAoeTooFarToInclude)
		{
			_cameraMovementManager.AdjustZoomLevel(castZoom, cameraMoveDuration, null, 0f, 0f, Ease.InOutExpo, false);
		}

		var cameraCoordinatesPos = IsometricWorldManager.Instance.IsometricPosToFloatCoordinates((Vector2)_cameraMovementManager.mainCamera.transform.position);
		var averagePos = Utility.GetAveragePosition(_entity.Position, action.TargetPosition);
		// The midpoint and the camera position are compared in grid coordinates with a Manhattan
		// distance.
		var isCameraMoveThresholdReached = GridUtility.GetManhattanDistance(averagePos, cameraCoordinatesPos) > _aveoSo.cameraMoveThresholdDistance;

		if (isCameraMoveThresholdReached)
		{
			// A self-targeted skill centres on the caster raised by half its height instead of the
			// midpoint.
			var destination = (Vector3)(action.Caster.Position == action.TargetPosition
				? casterWorldPos
				: IsometricWorldManager.Instance.CoordinatesToIsometricPos(averagePos.x, averagePos.y));
			_cameraMovementManager.MoveToTargetPosition(destination, cameraMoveDuration, true);
		}

		if (isSkillAoeTooFarToInclude || isCameraMoveThresholdReached)
		{
			yield return new WaitForSeconds(cameraMoveDuration);
		}
	}

	/// <summary>
	/// Plays the skill's cast animation and waits for its skill event or for the animation to
	/// change. A timescale override is applied for the wait. With no animation configured it
	/// returns at once.
	/// </summary>
	protected virtual IEnumerator YieldForSkillCastingAnimation(SkillAction action)
	{
		if (action.Skill.SkillAnimation == Skill.SkillAnim.None)
		{
			yield break;
		}

		string animationId = AnimationManager.GetAnimStringFromAnimType(action.Skill.SkillAnimation);
		var track = _animationManager.PlayAnimation(action.Caster.EID, animationId, false, false);

		var animationTimescale = action.Skill.SkillAIInformation.SkillPreparationTimescaleOverride > 0 ? action.Skill.SkillAIInformation.SkillPreparationTimescaleOverride : 1;
		if (!Mathf.Approximately(_entityAnimation.SkeletonAnimation.timeScale, animationTimescale))
		{
			_animationManager.ForceEntityTimescale(animationTimescale, action.Caster.EID);
		}

		//The id is registered to the __listener__ track entry, so when the anim is canceled, need to use __current__ track entry
		AnimEventHandler eventHandler = new AnimEventHandler();
		eventHandler.SetupAnimEventHandler(AnimationManager.GetAnimEventFromAnimType(action.Skill.SkillAnimation), track, false);

		yield return new WaitUntil(() => eventHandler.EventFiredOrAnimChanged());

		// The timescale is restored whenever the override differs from 1, even if no change was
		// needed before playing.
		if (!Mathf.Approximately(animationTimescale, 1))
		{
			_animationManager.RestoreEntityTimescale(action.Caster.EID);
		}
	}

	/// <summary>
	/// Plays an animation on another entity and waits for it to end. It also stops waiting if that
	/// entity dies or cannot be found.
	/// </summary>
	protected IEnumerator YieldForAnimationEndOnTargetEntity(EntityID entityId, string animationId)
	{
		var track = _animationManager.PlayAnimation(entityId, animationId, false, false);
		TranspositionEntity entity = _tbeManager.GetEntity(entityId);
		AnimEventHandler eventHandler = new AnimEventHandler();
		eventHandler.SetupAnimEventHandler("", track, true);
		yield return new WaitUntil(() => eventHandler.EventFiredOrAnimChanged() || (entity?.IsDead ?? true));
	}

	/// <summary>
	/// An empty event id with the end flag set makes the handler wait for the animation's end
	/// rather than a named event.
	/// </summary>
	protected IEnumerator YieldForAnimationEnd(string animationId)
	{
		var track = _animationManager.PlayAnimation(_entityId, animationId, false, false);
		AnimEventHandler eventHandler = new AnimEventHandler();
		eventHandler.SetupAnimEventHandler("", track, true);
		yield return new WaitUntil(() => eventHandler.EventFiredOrAnimChanged());
	}

	/// <summary>
	/// Converts the skill animation type to its animation and event names. None returns at once.
	/// </summary>
	protected IEnumerator YieldForAnimationEvent(Skill.SkillAnim animType)
	{
		if (animType == Skill.SkillAnim.None)
		{
			yield break;
		}
		else
		{
			yield return YieldForAnimationEvent(AnimationManager.GetAnimStringFromAnimType(animType), AnimationManager.GetAnimEventFromAnimType(animType));
		}
	}

	/// <summary>
	/// Plays the animation once without queueing and waits for the named event or for the animation
	/// to be replaced.
	/// </summary>
	protected IEnumerator YieldForAnimationEvent(string animationId, string eventId)
	{
		var track = _animationManager.PlayAnimation(_entityId, animationId, false, false);
		AnimEventHandler eventHandler = new AnimEventHandler();
		eventHandler.SetupAnimEventHandler(eventId, track, false);
		yield return new WaitUntil(() => eventHandler.EventFiredOrAnimChanged());
	}

	protected IEnumerator YieldForCurrentAnimationEnd(TrackEntry animationTrack)
	{
		AnimEventHandler eventHandler = new AnimEventHandler();
		eventHandler.SetupAnimEventHandler("", animationTrack, true);
		yield return new WaitUntil(() => eventHandler.EventFiredOrAnimChanged());
	}

	/// <summary>
	/// Plays once without queueing, at the given speed.
	/// </summary>
	protected void PlayInstantAnimation(string animationId, float speedMult = 1)
	{
		_animationManager.PlayAnimation(_entityId, animationId, false, false, speedMult);
	}

	protected void PlayLoopingAnimation(string id, bool queue = false)
	{
		_animationManager.PlayAnimation(_entityId, id, true, queue);
	}

	/// <summary>
	/// An empty animation id plays the cached idle, which can be a channeling loop.
	/// </summary>
	protected void PlayDefaultLoopingAnimation(bool queue)
	{
		PlayLoopingAnimation("", queue);
	}

	/// <summary>
	/// Switches the cached idle to the skill's channeling loop only if the skeleton has that
	/// animation and it is not already set. Playing the empty id then starts it at once.
	/// </summary>
	protected void TryPlaySkillChannelingAnimation(SkillAction action)
	{
		//Channeling = preliminary loop animation prior to skill execution
		var channelingAnimation = AnimationManager.GetChannelingAnimStringFromAnimType(action.Skill.SkillAnimation);

		if (_entityAnimation.AnimationData.Values.FirstOrDefault(x => x.animationId == channelingAnimation) != null
			&& _entityAnimation.cachedIdleAnimation != channelingAnimation)
		{
			_entityAnimation.cachedIdleAnimation = channelingAnimation;
			//plays the channeling anim;
			_animationManager.PlayAnimation(action.Caster.EID, "", true, false);
		}
	}

	/// <summary>
	/// Uses the mesh's grid position instead of _entity.Position, so facing follows where the
	/// entity is drawn.
	/// </summary>
	protected void TryFlipEntityTowardTargetUsingMeshPosition(Position2D target)
	{
		var entityPos = IsometricWorldManager.Instance.IsometricPosToCoordinates((Vector2)_transform.position);
		if (entityPos != target)
		{
			_animationManager.SetEntityAxis(_entity.EID, _audioVisualEventOrchestrator.IsEntityAxisReversed(entityPos, target));
		}
	}

	/// <summary>
	/// After an interrupted forced move, reveals invisible non-allies next to the entity. Allies
	/// keep their invisibility.
	/// </summary>
	private void RevealAdjacentInvisibleAfterForcedMovement(bool interrupted)
	{
		if (!interrupted)
		{
			return;
		}

		var allAdjacentTiles = _gridFunctions.ReturnTilesInRange(_entity.Position, 2, true, 1, false, false);

		if (allAdjacentTiles == null)
		{
			return;
		}

		// Drops tiles two steps away in a straight line. For a Manhattan range of 2 this keeps the
		// four orthogonal and four diagonal neighbours.
		allAdjacentTiles.RemoveAll(pos => GridUtility.GetManhattanDistance(_entity.Position, pos) == 2 && (pos.x == _entity.Position.x || pos.y == _entity.Position.y));

		foreach (var adjacentTile in allAdjacentTiles)
		{
			var heldEid = _gridFunctions.GetTileHeldEntity(adjacentTile);

			// Skips empty tiles, unreal IDs and holders not marked invisible.
			if (heldEid == null || !heldEid.IsReal() || !heldEid.invisible)
			{
				continue;
			}

			var entity = _tbeManager.GetEntity(heldEid);

			if (entity.Team == 0)
			{
				continue;
			}

			entity.StatusComponent.TryRemoveInvisible();
		}
	}
}

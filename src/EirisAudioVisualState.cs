/*
 * Drives the on-screen and audio presentation of the player entity, reacting to turn, skill,
 * interaction, movement, death, room and effect events with animations, particles, sounds, camera
 * moves and widget refreshes. Most handlers are coroutines, so the caller waits for their visuals
 * before moving on. They share inherited cached references (_transform, _entityAnimation, the
 * in-turn tile effect id) with a few handles of their own: the awakened-loop VFX id, the down-loop
 * sound object and the highlight types saved between rooms. Some calls come in pairs. OnExitRoom
 * saves highlights and releases lasting VFX, and OnEnterNewRoom rebuilds them. OnEntityDeath
 * starts the down loop, which OnEirisFinalDeath or OnEirisResurrection later releases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Spine;
using UnityEngine;
using UnityEngine.Events;
using Mitevel.Basics;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Action = System.Action;

public class EirisAudioVisualState : EntityAudioVisualState
{

    /// <summary>
    /// A value of -1 means no awakened-loop VFX is held. ToggleAwakenedLoop always passes this id
    /// by ref to TryReleaseVfx before it may display a new loop.
    /// </summary>
    protected int _vfxId_AwakenedLoop = -1;

    private PlayerTranspositionDialogueManager _playerTranspoDialogueManager;
    /// <summary>
    /// Looping sound started at the end of OnEntityDeath. It is released with a fade in
    /// OnEirisFinalDeath, or in OnEirisResurrection.
    /// </summary>
    private SoundObject _sfxObj_EirisDownLoop = null;
    /// <summary>
    /// Holds the highlight types saved by CacheBaseHighlightTypes on room exit. Null means nothing
    /// is pending. RestoreBaseHighlightTypes reapplies them once and sets the field back to null.
    /// </summary>
    private EntityHighlightManager.HighlightType[] _eirisBaseHighlightTypes = null;

    #region Main state flow

    public EirisAudioVisualState(TranspositionEntity entity, AVEOScriptableObject aveoSo,
        VFXScriptableObject vfxSo, SFXScriptableObject sfxSo, IconsScriptableObject iconsSo,
        UIGraphicsScriptableObject uiGraphicsSo, TranspoRaycastScriptableObject raycastSo, ParticleManager particleManager,
        UIManager uiManager, AnimationManager animationManager, AudioManager audioManager, TurnBasedEncounterManager tbeManager,
        TileVisualEffectManager tileVfxManager, CameraMovementManager cameraMovementManager,
        TranspositionEntityTextManager entityTextManager, EntityMovementManager movementManager,
        SkillVFXManager skillVFXManager, LineRenderingManager lineRenderingManager, GhostEntityManager ghostEntityManager,
        TranspositionIconDisplayManager iconDisplayManager, EntityHighlightManager entityHighlightManager, OutOfFocusMarksManager outOfFocusMarksManager,
        PlayerTranspositionDialogueManager playerTranspositionDialogueManager, GridFunctions gridFunctions,
        PatientStabilityManager patientStabilityManager, TranspositionSkinSwapper skinSwapper, GameDataDatabase gameDataDb,
        AudioVisualEventOrchestrator audioVisualEventOrchestrator)
        : base(entity, aveoSo, vfxSo, sfxSo, iconsSo, uiGraphicsSo, raycastSo, particleManager, uiManager, animationManager,
            audioManager, tbeManager, tileVfxManager, cameraMovementManager, entityTextManager, movementManager,
            skillVFXManager, lineRenderingManager, ghostEntityManager, iconDisplayManager, entityHighlightManager, outOfFocusMarksManager,
            gridFunctions, patientStabilityManager, skinSwapper, gameDataDb, audioVisualEventOrchestrator)
    {
        // Flags the inherited state as the player's. The dialogue manager kept here is used only
        // for the room-clear dialogue.
        _isPlayer = true;
        _playerTranspoDialogueManager = playerTranspositionDialogueManager;
    }

    public override IEnumerator OnTurnStart()
    {
        UpdateSkillWidget();

        // The turn tile effect is created only when no id is held, so a second turn start does not
        // stack a duplicate. While the id is not -1, death and resurrection move this same effect
        // instead of creating one.
        if (_tileVfxId_InTurn == -1)
        {
            _tileVfxId_InTurn = _tileVfxManager.DisplayTileEffects(
                new List<Position2D> {_entity.Position},
                TileVisualEffectManager.TileEffectType.PLAYER_TURN_SELECTION);
        }
        
        // The camera move comes last and is yielded on, so the caller resumes only once the camera
        // has reached the entity.
        yield return YieldForMoveCameraToEntity(_aveoSo.turnStartCameraToEntityMovementDuration, true, true);
    }


    public override void OnTurnEnd()
    {
        ReleaseInTurnFeedback();

        // Re-reads the idle animation name from the animation manager before the default loop
        // plays, so the loop uses whichever idle is current.
        _entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
        PlayDefaultLoopingAnimation(false);
        
        #region Update UI

        UpdateSkillWidget();
        #endregion
    }

    public override IEnumerator OnSkillAction(SkillAction action, Action callback)
    {
        #region Update UI

        UpdateSkillWidget();

        // Only actions that spend awareness refresh the awareness widget and play the awareness
        // sound.
        if (action.AwarenessCost > 0)
        {
            _uiManager.AwarenessWidget.UpdateAwareness(_actor);
            _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Awareness skill use");
        }
        #endregion

        TryFlipEntityTowardTarget(action.TargetPosition);
        _skillVFXManager.DisplaySkillVFX(action);

        // When the caster is shadowed, the same skill VFX is displayed a second time after the
        // configured delay.
        if (action.Caster.StatusComponent.ShadowedValue)
        {
            _skillVFXManager.DisplaySkillVFX(action, _aveoSo.delayBeforeShadowedVfxDisplays);
        }

        // The action counts as a hit when any entity is affected or any effect has the TILE flag
        // set. For example, a tile-only effect with zero affected entities is still a hit and gets
        // camera framing.
        bool hit = action.AffectedEntities.Count > 0 ||
                   action.Effects.Find(x => (x.TargetType & EffectTargetType.TILE) != 0) != null;
        
        // No track entry exists only for a skill with no animation cast out of combat. In combat,
        // a skill with no animation still plays the light attack through
        // PlayEirisSkillCastingAnimation.
        TrackEntry trackEntry = action.Skill.SkillAnimation == Skill.SkillAnim.None && _tbeManager.IsOutOfCombat
            ? null
            : PlayEirisSkillCastingAnimation(action);

        // The handler is always created, but it is set up only when there is a track. Every wait
        // on it below is guarded by trackEntry != null, so an unset handler is never waited on.
        AnimEventHandler animEventHandler = new AnimEventHandler();
        if (trackEntry != null)
        {
            animEventHandler.SetupAnimEventHandler(AnimationManager.ANIMATION_CAST, trackEntry, false);
        }

        
        // Hit branch: frame the targets, fade the vignette in, wait for the cast event, invoke the
        // callback, then restore zoom and position and fade the vignette out.
        if (hit)
        {
            // The camera rig's position (the camera's parent) and the zoom are captured before any
            // framing, so they can be restored after the callback.
            Vector3 initialCameraPosition = _cameraMovementManager.mainCamera.transform.parent.position;
            float initialCameraZoom = _cameraMovementManager.mainCamera.orthographicSize;
            SetupCameraForPlayerSkillActionCasting(action, initialCameraPosition);
            Tween vignetteTween = _uiManager.skillCastingVignette.DOFade(1, _aveoSo.skillCastInMovementDuration);

            if (trackEntry != null)
            {
                // The gameplay callback is delayed until the cast animation fires its event or
                // changes, so the effects resolve in step with the animation.
                yield return new WaitUntil(() => animEventHandler.EventFiredOrAnimChanged());
            }

            callback?.Invoke();
            
            // Zoom is restored only if framing actually changed it. The restore is instant when
            // skillCastInstantCameraZoomOut is set, and otherwise takes the out-movement duration.
            if (_cameraMovementManager.mainCamera.orthographicSize != initialCameraZoom)
            {
                _cameraMovementManager.AdjustZoomLevel(initialCameraZoom, _aveoSo.skillCastInstantCameraZoomOut ? 0 : _aveoSo.skillCastOutMovementDuration);
            }
            
            if (_aveoSo.cameraMovesBackToOriginalPos &&
                _cameraMovementManager.mainCamera.transform.parent.position != initialCameraPosition)
            {
                _cameraMovementManager.MoveToTargetPosition(initialCameraPosition, _aveoSo.skillCastOutMovementDuration,
                    true, null, false, Ease.Linear);
            }
            
            // A still-running fade-in is killed so it cannot keep raising the vignette while the
            // fade-out lowers it.
            if (vignetteTween.IsActive()) vignetteTween.Kill();
            _uiManager.skillCastingVignette.DOFade(0, _aveoSo.skillCastOutMovementDuration);
            // Waiting for the out duration makes the coroutine end only after the camera and
            // vignette have returned.
            yield return new WaitForSeconds(_aveoSo.skillCastOutMovementDuration);
        }
        else
        {
            if (trackEntry != null)
            {
                yield return new WaitUntil(() => animEventHandler.EventFiredOrAnimChanged());
            }
            
            callback?.Invoke();
        }

        // Only a living caster gets the follow-up looping animation call.
        if (!action.Caster.IsDead)
        {
            _animationManager.PlayAnimation(action.Caster.EID, "", true, true);
        }

        // Without a track entry there is nothing more to wait on, so the coroutine ends here.
        if (trackEntry == null) yield break;
        
        // The same handler is re-armed on the same track entry, with an empty event name and the
        // flag set to true, and is then waited on a second time.
        animEventHandler.SetupAnimEventHandler("", trackEntry, true);
        
        yield return new WaitUntil(() => animEventHandler.EventFiredOrAnimChanged());
    }

    /// <summary>
    /// Auto-cast skills get only their VFX and an immediate callback, with no animation, camera
    /// work or waiting.
    /// </summary>
    public override void OnAutoCastSkillAction(SkillAction action, Action callback)
    {
        _skillVFXManager.DisplaySkillVFX(action);
        callback?.Invoke();
    }

    /// <summary>
    /// For any interaction other than KILL, the player turns toward the target, and the target
    /// loses its out-of-focus mark. A target with the memory tag also fades its shadow. A
    /// controlled target turns to face the player. The coroutine waits for the target's interact
    /// animation when the target has one. A KILL interaction only turns the player.
    /// </summary>
    public IEnumerator OnInteractionAction(InteractionAction action)
    {
        #region Update UI

        UpdateSkillWidget();

        #endregion
        
        TryFlipEntityTowardTarget(action.TargetPosition);

        TranspositionEntity targetEntity = action.Interaction.ReferenceEntity;
        // The target's presentation state is looked up through the orchestrator by entity id.
        EntityAudioVisualState targetEntityAV = _audioVisualEventOrchestrator.GetEntityAVStatePublic(targetEntity.EID);

        if (action.Interaction.Type != InteractionType.KILL)
        {
            targetEntityAV.TryReleaseOutOfFocusMark();
            
            if ((action.Interaction.ReferenceEntity.Tags & TranspositionEntity.EntityTags.memory) != 0)
            {
                targetEntityAV.FadeEntityShadow(0, _aveoSo.memoryDeathShadowFadeOutDur);
            }

            if (targetEntity.IsControlled)
            {
                targetEntityAV.TryFlipEntityTowardTarget(_entity.Position);
            }

            if (_animationManager.DoesEntityHaveAnimation(targetEntity.EID,
                AnimationManager.ANIMATION_INTERACT))
            {
                yield return YieldForAnimationEndOnTargetEntity(targetEntity.EID, AnimationManager.ANIMATION_INTERACT);
            }
        }
    }

    /// <summary>
    /// Teleport runs in this order: face the target using the mesh position, fade out, wait
    /// teleportOutDuration, move on the grid, fade in at the destination, refresh line of sight,
    /// then move the camera.
    /// </summary>
    public override IEnumerator OnTeleportEffect(Position2D targetPos, SkillAction action)
    {
        #region Stop possibility of having dash animation

        TryFlipEntityTowardTargetUsingMeshPosition(targetPos);
        
        FadeOutEntityBeforeInstantMovement(_aveoSo.movementFadeOutDur, "Eiris teleport out", false);

        yield return new WaitForSeconds(_aveoSo.teleportOutDuration);

        // Fade tweens are killed before the death check, so a player who died during the fade-out
        // stays faded and is never moved.
        KillEntityFadeTweens();

        if (_entity.IsDead)
        {
            yield break;
        }

        #endregion

        // The entity is moved to a new Position2D built from the target's x and y.
        _entityMovementManager.TeleportEntity(_entity, new Position2D(targetPos.x, targetPos.y), false);

        #region Stop possibility of having dash animation

        FadeInEntityAfterInstantMovement(_aveoSo.movementFadeInDur, "Eiris teleport in", targetPos, false);

        UpdateEntityLineOfSight(false);

        yield return YieldForMoveCameraToEntity(_aveoSo.playerTeleportCameraMovementDuration, true, true);

        #endregion
    }

    /// <summary>
    /// The fade-out, the movement particles and the jump all start together. The camera follow then
    /// runs over jumpOutDuration, the same length as the jump, so the yield on it also waits out
    /// the jump.
    /// </summary>
    public override IEnumerator OnJumpEffect(Position2D targetPos, SkillAction action)
    {
        FadeOutEntityBeforeInstantMovement(_aveoSo.movementFadeOutDur, "Jump out", false);

        // Any previous movement loop is released before the id is overwritten, so an earlier loop
        // is not left orphaned.
        TryReleaseVfx(ref _vfxId_MovementLoop);
        _vfxId_MovementLoop = DisplayLoopingMovementParticles("Movement vfx Eiris");

        _entityMovementManager.JumpEntity(_entity, targetPos, _aveoSo.jumpStrength, _aveoSo.jumpOutDuration,
            _aveoSo.jumpEase, null);

        yield return YieldForMoveCameraToEntity(_aveoSo.jumpOutDuration, true, true);
        
        KillEntityFadeTweens();

        if (_entity.IsDead)
        {
            yield break;
        }
        
        FadeInEntityAfterInstantMovement(_aveoSo.movementFadeInDur, "Jump in", targetPos, false);
        UpdateEntityLineOfSight(false);
        // The movement particles are not cut immediately; they linger for the configured delay
        // after landing.
        KillMovementParticlesAfterDelay(_vfxSo.delayBeforeMovementParticlesDisappear);
    }

    /// <summary>
    /// Each active lasting effect in the disabling list shows its label, plays the Stun sound and
    /// sets the delay. The delay is assigned, not summed, so Root plus Stun still waits only
    /// turnStartLastingEffectFeedbackDelay + playerDisableStartTurnAdditionalDelay, once.
    /// </summary>
    public override IEnumerator OnTurnStartLastingEffectFeedback()
    {
        float extraDelay = 0;

        foreach (EffectPackage package in _entity.StatusComponent.ActiveLastingEffects.Values)
        {
            switch (package.Parameters.Effect.MethodName)
            {
                case "Dormant":
                case "Slumber":
                case "Root":
                case "Stun":
                case "Disarm":
                case "Enthrall":
                case "Silence":

                    EffectInfo persistentEffectInfo = DescriptionParser.GetEffectInfo(package.Parameters.Effect.MethodName);
                    _uiManager.textSpawningManager.DisplayText(LocUtility.Instance.GetLocStringText(persistentEffectInfo.persistentEffectLabel), persistentEffectInfo.textType, _entity);

                    if (package.Parameters.Effect.MethodName == "Stun" || package.Parameters.Effect.MethodName == "Dormant")
                    {
                        // For Stun and Dormant the particle position comes from the world
                        // manager's entity transform rather than the cached _transform.
                        IsometricTransform isoTransform = IsometricWorldManager.Instance.GetEntityTransform(_entityId);
                        Transform transform = isoTransform.GetTransform();

                        _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                            "Stun", transform.position, transform.position, Vector3.zero);
                    }

                    // All seven disabling effects share the same Stun sound.
                    _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Stun");

                    extraDelay =
                        _aveoSo.turnStartLastingEffectFeedbackDelay + _aveoSo.playerDisableStartTurnAdditionalDelay;
                    break;
            }
        }

        if (extraDelay > 0)
        {
            yield return new WaitForSeconds(extraDelay);
        }
    }

    public override void UpdateDetectionZone()
    {
        // No enemy detection zone stuff needed for player
    }

    #endregion

    #region Misc

    /// <summary>
    /// Loot quality picks both labels. Uncommon and rare share one sound, as do epic and legendary,
    /// while each quality has its own VFX label.
    /// </summary>
    public void OnLootItemInTranspo(Quality quality)
    {
        string vfxLabel = "";
        string sfxLabel = "";
        switch (quality)
        {
            case Quality.NORMAL:
                vfxLabel = "Transpo loot normal";
                sfxLabel = "Loot normal";
                break;
            
            case Quality.UNCOMMON:
                vfxLabel = "Transpo loot uncommon";
                sfxLabel = "Loot uncommon rare";
                break;
            
            case Quality.RARE:
                vfxLabel = "Transpo loot rare";
                sfxLabel = "Loot uncommon rare";
                break;
            
            case Quality.EPIC:
                vfxLabel = "Transpo loot epic";
                sfxLabel = "Loot epic legendary";
                break;
            
            case Quality.LEGENDARY:
                vfxLabel = "Transpo loot legendary";
                sfxLabel = "Loot epic legendary";
                break;
        }

        DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, vfxLabel);
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, sfxLabel);
    }

    /// <summary>
    /// Player death is a partial disconnection. The in-turn tile effect is kept at the current
    /// tile, the down animation plays, and the shadow fades. Dissolve tweens from 1 to the partial
    /// target while the camera centres. The down loop starts last, with a third argument of target
    /// × 0.6; for example, a target of 0.5 passes 0.3.
    /// </summary>
    public override IEnumerator OnEntityDeath()
    {
        if (_tileVfxId_InTurn != -1)
        {
            _tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, _entity.Position);
        }
        
        PlayInstantAnimation(AnimationManager.ANIMATION_DOWN);
        
        FadeEntityShadow(0, _aveoSo.eirisPartialDisconnectionDissolveDuration);
        float dissolveValue = 1f;
        // DOTween drives the local float through the getter/setter closures, and OnUpdate pushes
        // each step into the animation's dissolve.
        DOTween.To(() => dissolveValue, x => dissolveValue = x, _aveoSo.eirisPartialDisconnectionDissolveTarget,
                _aveoSo.eirisPartialDisconnectionDissolveDuration)
            .OnUpdate(() => _entityAnimation.SetDissolve(dissolveValue));
        
        ToggleHighlightOutline(false);

        yield return YieldForMoveCameraToEntity(_aveoSo.eirisPartialDisconnectionDissolveDuration, true, true);
        
        _sfxObj_EirisDownLoop = _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Eiris down loop",
            _aveoSo.eirisPartialDisconnectionDissolveTarget * 0.6f);
    }

    /// <summary>
    /// Final death continues the dissolve from the partial target used in OnEntityDeath down to
    /// -0.1 over the given duration. It first releases in-turn feedback, lasting-effect VFX and
    /// bound line renderers, and fades out the down loop over the same duration.
    /// </summary>
    public IEnumerator OnEirisFinalDeath(float duration)
    {
        ReleaseInTurnFeedback();
        ReleaseAllLastingEffectVfx();
        TryReleaseEntityBoundLineRenderers();
        
        FadeEntityShadow(0, duration);
        
        // Starts from the configured partial target rather than reading the current dissolve, so
        // the two phases join only if the death tween has finished.
        float dissolveValue = _aveoSo.eirisPartialDisconnectionDissolveTarget;
        DOTween.To(() => dissolveValue, x => dissolveValue = x, -0.1f, duration).OnUpdate(() =>
            _entityAnimation.SetDissolve(dissolveValue));
            
        TryReleaseSoundObject(ref _sfxObj_EirisDownLoop, duration);

        yield return new WaitForSeconds(duration);
    }

    /// <summary>
    /// The accessor's resurrecting flag is set for the whole sequence and cleared at the end. The
    /// dissolve restarts from the negated current value; for example, a current 0.4 tweens from
    /// -0.4 up to 1.
    /// </summary>
    public IEnumerator OnEirisResurrection(EffectParameterWrapper param)
    {
        PlayerEntityAccessor.Instance.isPlayerResurrecting = true;
        // The entity is teleported onto its own position.
        _entityMovementManager.TeleportEntity(_entity, _entity.Position, false, null);
        UpdateSkillWidget();
        _uiManager.AwarenessWidget.UpdateAwareness(_actor);
            
        if (_tileVfxId_InTurn != -1)
        {
            _tileVfxManager.MoveTileEffect(_tileVfxId_InTurn, _entity.Position);
        }
        
        float dissolveValue = -_entityAnimation.GetDissolve();
        FadeEntityShadow(1, _aveoSo.eirisResurrectionReverseDissolveDuration);
        DOTween.To(() => dissolveValue, x => dissolveValue = x, 1f, _aveoSo.eirisResurrectionReverseDissolveDuration)
            .OnUpdate(() =>  _entityAnimation.SetDissolve(dissolveValue));
        
        // The down loop fades out over the same duration as the reverse dissolve.
        _audioManager.ReleaseSoundObject(_sfxObj_EirisDownLoop, _aveoSo.eirisResurrectionReverseDissolveDuration);
            
        // The default loop plays only after the resurrect animation has ended.
        yield return YieldForAnimationEnd(AnimationManager.ANIMATION_RESURRECT);

        PlayDefaultLoopingAnimation(true);

        // Free camera control comes back only when the effect carries no "Move" on-application
        // modifiers.
        if (param.Effect.GetOnApplicationModifiers("Move").Count == 0)
        {
            _cameraMovementManager.RecoverFreeControl();
        }
        
        PlayerEntityAccessor.Instance.isPlayerResurrecting = false;
    }

    /// <summary>
    /// An input of -1 returns to the default loop, but only if the current track is not already the
    /// cached idle, so an idle is not restarted.
    /// </summary>
    public void OnPlayerSkillInput(int skillInput)
    {
        if (skillInput == -1 && _entityAnimation.GetAnimationTrack().Animation.Name != _entityAnimation.cachedIdleAnimation)
        {
            PlayDefaultLoopingAnimation(false);
        }
    }

    /// <summary>
    /// While aiming, skills without an awareness cost use the normal channeling cast and others use
    /// the awareness variant. The channeling animation starts only if it is not already playing, so
    /// repeated raycasts do not restart it. Auto-attack instead falls back to idle when not idle.
    /// </summary>
    public void OnSkillRaycast(SkillAction action)
    {
        TryFlipEntityTowardTarget(action.TargetPosition);
        
        string castingAnim = action.Skill.AwarenessCost == 0
            ? AnimationManager.ANIMATION_CHANNELING_CAST
            : AnimationManager.ANIMATION_CHANNELING_CAST_AWARENESS;
            
        if (action.Skill.Id != "Auto-attack" && _entityAnimation.currentAnimation.name != castingAnim)
        {                
            PlayLoopingAnimation(castingAnim);                
        }
        else if (action.Skill.Id == "Auto-attack" && !_entityAnimation.IsIdle())
        {
            PlayLoopingAnimation(_animationManager.GetEirisIdle());                
        }
    }

    public void OnMovementRaycast()
    {
        if (_entityAnimation.GetAnimationTrack().Animation.Name == _entityAnimation.cachedIdleAnimation) return;
        
        // The default loop is requested unless already idle. The argument is true exactly when the
        // current animation does not loop.
        PlayDefaultLoopingAnimation(!_entityAnimation.currentAnimation.loops);
    }

    public void OnInteractionRaycast(InteractionAction action)
    {
    }
    #endregion

    #region NewRoom
    
    /// <summary>
    /// Cached graphics are re-resolved before anything else touches _transform or _entityAnimation.
    /// Highlights saved at exit are restored, and lasting-effect VFX released at exit are re-added.
    /// The entity axis is true for TOP or LEFT exits and false otherwise.
    /// </summary>
    public void OnEnterNewRoom(MapRoom.Exits exitDirection)
    {
        _uiManager.UpdateEffectsWidget(_entity, false);
        _uiManager.AwarenessWidget.UpdateAwareness(_actor);
        TryUpdateAPWidget();
        ResetCachedGraphics();
        RestoreBaseHighlightTypes();

        foreach (EffectPackage package in _entity.StatusComponent.ActiveLastingEffects.Values)
        {
            AddLastingEffectVfx(package.Parameters);
        }

        _animationManager.SetEntityAxis(_entityId, exitDirection == MapRoom.Exits.TOP_EXIT || exitDirection == MapRoom.Exits.LEFT_EXIT);
        UpdateEntityLineOfSight(false);
    }

    public IEnumerator OnEnterStartRoom()
    {
        // The player is hidden instantly (duration 0), so the spawn VFX appears on an empty tile
        // before the fade-in.
        DissolveEntityOut(0);
        
        yield return new WaitForSeconds(_aveoSo.startRoomIntroductionPreEirisSpawnDelay);

        DisplayVfxOnEntityMesh(ParticleManager.VFXType.misc, "Player spawn");
        _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "Entity spawn");
        
        yield return new WaitForSeconds(_aveoSo.delayBetweenPlayerSpawnVfxAndEntitySpawn);
        
        DissolveEntityIn(_aveoSo.eirisInitialFadeInDuration);
    }

    /// <summary>
    /// The player faces one tile toward the exit: RIGHT is +x, TOP is +y, LEFT is -x, BOT is -y. It
    /// then saves base highlights and releases turn and lasting-effect visuals, which
    /// OnEnterNewRoom rebuilds.
    /// </summary>
    public void OnExitRoom(MapRoom.Exits exitDirection)
    {
        switch (exitDirection)
        {
            case MapRoom.Exits.RIGHT_EXIT:
                TryFlipEntityTowardTarget(_entity.Position + new Position2D(1, 0));
                break;
            case MapRoom.Exits.TOP_EXIT:
                TryFlipEntityTowardTarget(_entity.Position + new Position2D(0, 1));
                break;
            case MapRoom.Exits.LEFT_EXIT:
                TryFlipEntityTowardTarget(_entity.Position + new Position2D(-1, 0));
                break;
            case MapRoom.Exits.BOT_EXIT:
                TryFlipEntityTowardTarget(_entity.Position + new Position2D(0, -1));
                break;
        }
        
        CacheBaseHighlightTypes();
        ReleaseInTurnFeedback();
        ReleaseAllLastingEffectVfx();
    }
    
    #endregion

    #region Transpo Events

    public void OnCombatStart()
    {
        UpdateSkillWidget();
    }

    public void OnCombatRoomClear()
    {
        _playerTranspoDialogueManager.DisplayRoomClearDialogue();
    }
    
    #endregion

    /// <summary>
    /// The idle is refreshed, but it is replayed only when currently idle, so a skill or movement
    /// animation in progress is not cut off.
    /// </summary>
    public override void OnBecomeAware()
    {
        _entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
        if (_entityAnimation.IsIdle())
        {
            _animationManager.PlayAnimation(_entityId, "", true, false);
        }
    }

    /// <summary>
    /// Same handling as OnBecomeAware: the idle refreshes and replays only if currently idle.
    /// </summary>
    public override void OnBecomeUnaware()
    {
        _entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
        if (_entityAnimation.IsIdle())
        {
            _animationManager.PlayAnimation(_entityId, "", true, false);
        }
    }

    public void RestoreBaseHighlightTypes()
    {
        if (_eirisBaseHighlightTypes == null)
        {
            return;
        }
        
        foreach (EntityHighlightManager.HighlightType highType in _eirisBaseHighlightTypes)
        {
            SetEntityHighlight(highType);
        }

        _eirisBaseHighlightTypes = null;
    }
    
    public void HideDialogueWidget()
    {
        _uiManager.HideDialogueWidget(_entity);
    }
    
    /// <summary>
    /// Releasing first means switching on twice still leaves one loop.
    /// </summary>
    public void ToggleAwakenedLoop(bool state)
    {
        TryReleaseVfx(ref _vfxId_AwakenedLoop);

        if (state)
        {
            _vfxId_AwakenedLoop = DisplayVfxOnTargetEntity(ParticleManager.VFXType.misc, "Awakened loop", _entity, true);
        }
    }

    /// <summary>
    /// Pushes every skill from the actor into the player skill widget.
    /// </summary>
    protected override void UpdateSkillWidget()
    {
        foreach (Skill skill in _actor?.GetSkills())
        {
            _uiManager.UpdatePlayerSkillWidget(skill);
        }
    }

    /// <summary>
    /// Feedback is chosen by effect method name; names with no case produce no feedback here.
    /// </summary>
    protected override void OnEffectApplicationAdHocFeedback(EffectParameterWrapper parameterWrapper)
    {
        switch (parameterWrapper.Effect.MethodName)
        {
            case "Add awareness":
                // Started on the coroutine manager because this method is void and cannot yield.
                CoroutineManager.Instance.StartCoroutine(OnAddAwarenessEffect(false));
                
                break;
            
            case "Charge":
                
                _audioManager.PlaySound(AudioManager.SFXType.transpoSFX, "On ap restore");
                TryUpdateAPWidget();

                break;
            
            case "Restore AP":

                TryUpdateAPWidget();

                break;

            case "Trance":
            case "Avatar":
                
                UpdateSkillWidget();

                break;
            
            case "Numb":
            case "Berzerk":
            
                UpdateSkillWidget();

                break;

            case "Reduce cds":
                
                UpdateSkillWidget();
                
                break;

            case "Silence":
            case "Disarm":
                
                UpdateSkillWidget();
                
                break;
            
            case "Teleport":
            case "Position swap":
            case "Teleport to center":
                
                // Teleport-type effects are reported as errors here because their visuals go
                // through OnTeleportEffect instead.
                WLog.LogError("Error: call specific teleport effect application routine for teleportation", WLog.LogLevel.fundamental);

                break;
            
            case "Doomcaster":
            case "Ankh":

                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    parameterWrapper.Effect.MethodName, _transform.position, Vector3.zero);
                
                break;

            case "Growth":

                // The stack count is the value of the first "Growth" modifier. A positive count
                // multiplies sprite height and scale once per stack. A zero or negative count
                // divides |n| times; zero loops nothing. For example, -2 with both factors at 1.1
                // divides height and scale by 1.21.
                long growthStacksCnt = (long) parameterWrapper.Effect.OnApplicationModifiers.First(x => x.ModifiedAttribute == "Growth").Value;

                if (growthStacksCnt > 0)
                {
                    for (int i = 0; i < growthStacksCnt; ++i)
                    {
                        parameterWrapper.Target.GraphicsComponent.SetSpriteHeight(parameterWrapper.Target.GraphicsComponent
                            .SpriteHeight * _aveoSo.growthSpriteHeightScaleFactor);
                        _transform.localScale *= _aveoSo.growthEffectScaleFactor;
                    }
                }
                else
                {
                    for (int i = 0; i < Mathf.Abs(growthStacksCnt); ++i)
                    {
                        parameterWrapper.Target.GraphicsComponent.SetSpriteHeight(parameterWrapper.Target.GraphicsComponent
                            .SpriteHeight / _aveoSo.growthSpriteHeightScaleFactor);
                        _transform.localScale /= _aveoSo.growthEffectScaleFactor;
                    }
                }

                // The inherited running total takes the signed count, so shrink stacks reduce it.
                _growthStacksCount += (int) growthStacksCnt;

                // The caster's transform is used only when the caster exists, is alive and has a
                // transform. Otherwise the particle both starts and ends at this entity.
                Transform growthCasterTransform = parameterWrapper.caster != null
                                             && !parameterWrapper.caster.IsDead
                                             && !parameterWrapper.caster.IsNoTransformEntity
                    ? IsometricWorldManager.Instance.GetEntityTransform(parameterWrapper.caster.EID)?.GetTransform()
                    : null;
                    
                EntityAnimation animation = _animationManager.GetAnimationObject(parameterWrapper.Target.EID);
                
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    parameterWrapper.Effect.MethodName, growthCasterTransform != null ? growthCasterTransform.position : _transform.position,
                    _transform.position, Vector3.zero, growthCasterTransform, _transform, null, animation.GraphicsWrapper.transform, 0,
                    false, 1, parameterWrapper.Target.GraphicsComponent,
                    parameterWrapper.Target.Quality);
                
                break;

            case "Tearpool":
                
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    "Tearpool", _transform.position, Vector3.zero);
                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Infect");
                
                break;
            
            case "Clear water":

                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    "Clear water", _transform.position, Vector3.zero);
                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Clear water");
                
                break;
            
            case "Thick haze":
            case "Haze":

                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Haze");
                
                break;
            
            case "Carcass":

                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    "Carcass", _transform.position, Vector3.zero);
                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Carcass");

                break;
            
            case "Corruption":

                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    "Corruption", _transform.position, Vector3.zero);
                _audioManager.PlaySound(AudioManager.SFXType.effectSFX, "Corruption");

                break;
            
            case "Root":

                // The Root particle plays only when there is no caster, or the caster has no
                // transform.
                if (parameterWrapper.caster == null || parameterWrapper.caster.IsNoTransformEntity)
                {
                    _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                        "Root", _transform.position, Vector3.zero);
                }

                break;

            case "Stun":
            case "Dormant":
                
                // Stun and Dormant swap to the current idle immediately, like OnTurnEnd does.
                _entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
                PlayDefaultLoopingAnimation(false);
                break;

            case "In sight":
                
                _particleManager.DisplayParticleObject(ParticleManager.VFXType.effectApplication,
                    "In sight", _transform.position, Vector3.zero);
                
                break;
            
            case "Flesh bond":

                // A Flesh bond line is drawn only if this caster has no "Flesh bond" line
                // registered yet. The id is stored on both entities so either side can release it.
                if (!_lrId_entityBoundLineRenderers.ContainsKey(parameterWrapper.caster.EID)
                    || !_lrId_entityBoundLineRenderers[parameterWrapper.caster.EID].ContainsKey("Flesh bond"))
                {
                    EntityAudioVisualState targetAV =
                        _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
                    
                    int lineRendererId = _lineRenderingManager
                        .DisplayEffectTransformBoundLineRenderer(_transform, targetAV.GetTransform(),
                            GetEntityHalfHeightOffsetPlusLineRendererOffset(),
                            targetAV.GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Flesh bond");

                    AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Flesh bond", lineRendererId);
                    targetAV.AddEntityBoundLineRendererId(_entityId, "Flesh bond", lineRendererId);
                }

                break;
            
            // Soul bound always draws a new line from this entity to the caster and registers it
            // on both.
            case "Soul bound":
                
                // target is the bond caster
                EntityAudioVisualState targetAV1 =
                    _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
                    
                int lineRendererId1 = _lineRenderingManager
                    .DisplayEffectTransformBoundLineRenderer(_transform, targetAV1.GetTransform(),
                        GetEntityHalfHeightOffsetPlusLineRendererOffset(),
                        targetAV1.GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Soul bound");

                AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Soul bound", lineRendererId1);
                targetAV1.AddEntityBoundLineRendererId(_entityId, "Soul bound", lineRendererId1);
                    
                break;

            case "Soul screened":
                
                // caster is soul screen caster (agent)
                EntityAudioVisualState targetAV2 =
                    _audioVisualEventOrchestrator.GetEntityAVStatePublic(parameterWrapper.caster.EID);
                    
                int lineRendererId2 = _lineRenderingManager
                    .DisplayEffectTransformBoundLineRenderer(targetAV2.GetTransform(), _transform,
                        targetAV2.GetEntityHalfHeightOffsetPlusLineRendererOffset(),
                        GetEntityHalfHeightOffsetPlusLineRendererOffset(), "Soul bound");

                AddEntityBoundLineRendererId(parameterWrapper.caster.EID, "Soul bound", lineRendererId2);
                targetAV2.AddEntityBoundLineRendererId(_entityId, "Soul bound", lineRendererId2);

                break;

            case "Invisible":
                
                _entityAnimation.cachedIdleAnimation = _animationManager.GetEirisIdle();
                // Invisibility fades to the ally opacity. The attention overlay is shown only
                // while the patient's attention level is Aware.
                FadeEntityTo(_aveoSo.allyInvisibilityOpacity);

                if (TranspositionPatientState.Instance.AttentionLevel == PatientAttention.Aware)
                {
                    _uiManager.gameplayUiOverlayManager.DisplayOverlay(
                        GameplayUIOverlayManager.GameplayUiOverlayType.PatientAttention,
                        1, 0.5f, 0.75f, 2);
                }

                break;
            
            case "Shed skin":

                UpdateSkillWidget();

                break;
        }
        
    }

    /// <summary>
    /// A skill with no animation plays the light attack, and every other animation plays the light
    /// cast. It plays without looping, and the returned track entry is what OnSkillAction waits on.
    /// </summary>
    private TrackEntry PlayEirisSkillCastingAnimation(SkillAction action)
    {
        string skillAnimName = AnimationManager.ANIMATION_CAST_LIGHT;
        
        switch (action.Skill.SkillAnimation)
        {
            case Skill.SkillAnim.None:
                skillAnimName = AnimationManager.ANIMATION_ATTACK_LIGHT;
                break;
            
            default:
                skillAnimName = AnimationManager.ANIMATION_CAST_LIGHT;
                break;
        }

        return _animationManager.PlayAnimation(action.Caster.EID, skillAnimName, false,
            false);
    }

    /// <summary>
    /// Each affected entity's isometric point is its tile plus the widget x offset and half the
    /// sprite height. The centre is their mean, or the target tile when none are affected. maxDist
    /// is the farthest point from the centre and drives the zoom.
    /// </summary>
    protected void SetupCameraForPlayerSkillActionCasting(SkillAction action, Vector3 initialCameraPosition)
    {
        // Skills that move the caster skip both camera movement and zoom.
        bool moveDuringSkillCast = action.HasDash || action.HasTeleport || action.HasSwap;

        List<Vector3> entityIsoPositions = new List<Vector3>();
        Vector3 totalIsoPos = Vector3.zero;
        foreach (EntityAndPosition entityAndPosition in action.AffectedEntities)
        {
            Vector3 isoPos = (Vector3) (IsometricWorldManager.Instance.CoordinatesToIsometricPos(
                entityAndPosition.pos.x,
                entityAndPosition.pos.y, 1) +
                                        new Vector2(entityAndPosition.entity.GraphicsComponent.WidgetXOffset,
                                            entityAndPosition.entity.GraphicsComponent.SpriteHeight * 0.5f));

            entityIsoPositions.Add(isoPos);
            totalIsoPos += isoPos;
        }

        Vector3 center = entityIsoPositions.Count > 0
            ? totalIsoPos / entityIsoPositions.Count
            : (Vector3) IsometricWorldManager.Instance.CoordinatesToIsometricPos(action.TargetPosition.x, action.TargetPosition.y, 1);

        float maxDist = 0;
        foreach (Vector3 isoPos in entityIsoPositions)
        {
            float dist = (center - isoPos).magnitude;
            if (dist > maxDist)
            {
                maxDist = dist;
            }
        }

        Vector3 centerViewPos = Camera.main.WorldToViewportPoint(center);

        // The camera moves when forced, or when the centre lies off the viewport middle by more
        // than the threshold. For example, a centre at x 0.8 is 0.3 off, which exceeds a threshold
        // of 0.2, so the camera moves.
        if (!moveDuringSkillCast &&
            (_aveoSo.forceMoveCameraDuringSkillCast ||
             Mathf.Abs(centerViewPos.x - 0.5f) > _aveoSo.cameraMoveCenterDistThreshold ||
             Mathf.Abs(centerViewPos.y - 0.5f) > _aveoSo.cameraMoveCenterDistThreshold))
        {
            Vector3 targetCameraPos = center;

            _cameraMovementManager.MoveToTargetPosition(targetCameraPos, _aveoSo.skillCastInMovementDuration,
                true, null, false, Ease.InOutExpo);
            // The direction from the initial position lets the camera keep drifting after the move
            // when a remains speed is set.
            Vector3 dir = (targetCameraPos - initialCameraPosition).normalized;
            if (_aveoSo.skillCastCameraMovementRemainsSpeed > 0)
            {
                _cameraMovementManager.MoveInDirection(dir, _aveoSo.skillCastCameraMovementRemainsSpeed);
            }
        }

        if (!moveDuringSkillCast && !_aveoSo.disableCameraZoomDuringSkillCast)
        {
            // The target is maxDist + 3, clamped to the configured range, and the camera only ever
            // zooms out. For example, maxDist 5 in a 5–9 range gives 8; at a current size of 6 it
            // zooms, and at 9 it stays.
            float targetZoom = Mathf.Clamp(maxDist + 3, _aveoSo.skillCastMaxZoomLevel, _aveoSo.skillCastMaxDezoomLevel);

            if (targetZoom > _cameraMovementManager.mainCamera.orthographicSize)
            {
                // With a remains speed, the last two arguments become targetZoom - 1 and 100 /
                // speed; for example, a speed of 50 passes 2. Without one, both are 0.
                _cameraMovementManager.AdjustZoomLevel(targetZoom, _aveoSo.skillCastInMovementDuration, null,
                    _aveoSo.skillCastZoomRemainsSpeed > 0 ? targetZoom - 1 : 0,
                    _aveoSo.skillCastZoomRemainsSpeed > 0 ? (100f / _aveoSo.skillCastZoomRemainsSpeed) : 0);
            }
        }
    }

    /// <summary>
    /// Re-resolves the transform and animation object by entity id, replacing the inherited
    /// references that the other handlers use.
    /// </summary>
    protected void ResetCachedGraphics()
    {
        _isoTransform = IsometricWorldManager.Instance.GetEntityTransform(_entityId);
        _transform = _isoTransform.GetTransform();
        _entityAnimation = _animationManager.GetAnimationObject(_entityId);
    }

    private void CacheBaseHighlightTypes()
    {
        // Stores the current base highlights for RestoreBaseHighlightTypes to reapply after the
        // room change.
        _eirisBaseHighlightTypes = _highlightManager.GetEntityBaseHighlights(_entityId);
    }
}

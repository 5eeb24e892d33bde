/*
 * Swaps the Spine skin on an entity's skeleton at runtime, finding the skeleton by entity id
 * through the AnimationManager, which Initialize must supply before SwapSkin is called.
 */
using Spine;
using Spine.Unity;
using UnityEngine;
using AnimationState = Spine.AnimationState;
using Event = Spine.Event;
using Mitevel.Transposition;

public class TranspositionSkinSwapper : MonoBehaviour
{
    private EntityInstantiator _entityInstantiator;
    private AnimationManager _animationManager;

    public void Initialize( EntityInstantiator entityInstantiator, AnimationManager animationManager )
    {
        _entityInstantiator = entityInstantiator;
        _animationManager = animationManager;
    }


    public void SwapSkin( TranspositionEntity entity, string skinId )
    {
        SkeletonAnimation anim = _animationManager.GetAnimationObject(entity.EID).SkeletonAnimation;
        // Storing the name as initialSkinName keeps this skin if the component reinitializes
        // later.
        anim.initialSkinName = skinId;
        anim.skeleton.SetSkin(skinId);
        // Resetting slots lets them take their attachments from the new skin; reapplying the
        // animation state then restores the current animation pose.
        anim.skeleton.SetSlotsToSetupPose();
        anim.AnimationState.Apply(anim.skeleton);
        anim.skeleton.UpdateCache();

    }

}

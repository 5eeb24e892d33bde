// Stand-in for the Spine runtime (Spine): Skeleton and SkeletonData. There are no skeleton files here, so a skeleton's data is a blank placeholder: any animation asked for exists, lasts one second and keys nothing.
using System.Collections.Generic;

namespace Spine
{
    public class SkeletonData
    {
        internal const float PlaceholderAnimationDuration = 1f;

        readonly Dictionary<string, Animation> animations = new Dictionary<string, Animation>();

        public Animation FindAnimation(string animationName)
        {
            if (string.IsNullOrEmpty(animationName))
                return null;
            if (!animations.TryGetValue(animationName, out Animation animation))
                animations[animationName] = animation = new Animation(animationName, PlaceholderAnimationDuration);
            return animation;
        }
    }

    public class Skeleton
    {
        string skinName;

        public Skeleton(SkeletonData data)
        {
            Data = data;
        }

        public SkeletonData Data { get; }
        public float ScaleX { get; set; } = 1f;

        public void SetSkin(string skinName) => this.skinName = skinName;

        public void SetSlotsToSetupPose()
        {
        }

        public void UpdateCache()
        {
        }
    }
}

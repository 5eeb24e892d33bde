// Stand-in for the Spine Unity runtime (Spine.Unity): SkeletonDataAsset, SkeletonRenderer and SkeletonAnimation, whose AnimationState runs on the engine stand-in's Update with Time.deltaTime times timeScale; nothing is drawn.
using Spine;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        public float defaultMix = 0.2f;

        SkeletonData skeletonData;

        internal SkeletonData GetSkeletonData() => skeletonData ??= new SkeletonData();

        internal AnimationStateData GetAnimationStateData() => new AnimationStateData(GetSkeletonData()) { DefaultMix = defaultMix };
    }

    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;

        public Skeleton skeleton;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return skeleton;
            }
        }

        protected bool valid => skeleton != null;

        public virtual void Awake() => Initialize(false);

        public virtual void ClearState()
        {
        }

        // Builds the skeleton from skeletonDataAsset (again if overwrite), with initialSkinName as its skin.
        public virtual void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite)
                return;
            // A scene gives each skeleton its data asset; with the art missing, a blank placeholder stands in.
            if (skeletonDataAsset == null)
                skeletonDataAsset = ScriptableObject.CreateInstance<SkeletonDataAsset>();
            skeleton = new Skeleton(skeletonDataAsset.GetSkeletonData());
            if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default")
                skeleton.SetSkin(initialSkinName);
        }
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public float timeScale = 1f;
        public bool loop;

        public AnimationState state;

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return state;
            }
        }

        // Setting a name plays it on track 0 (with loop); an empty one clears the tracks.
        public string AnimationName
        {
            get => AnimationState?.GetCurrent(0)?.Animation?.Name;
            set
            {
                if (AnimationState == null || value == AnimationName) return;
                if (string.IsNullOrEmpty(value))
                    state.ClearTracks();
                else
                    state.SetAnimation(0, value, loop);
            }
        }

        public override void ClearState()
        {
            base.ClearState();
            state?.ClearTracks();
        }

        public override void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite)
                return;
            base.Initialize(overwrite, quiet);
            state = valid ? new AnimationState(skeletonDataAsset.GetAnimationStateData()) : null;
        }

        protected virtual void Update()
        {
            if (state == null) return;
            state.Update(Time.deltaTime * timeScale);
            state.Apply(skeleton);
        }
    }
}

/*
 * Pools Spine-animated effect objects and plays them by type name. Initialize maps each prefab
 * under Resources/Prefabs/VFX to its SkeletonDataAsset by prefab name, then pre-instantiates 100
 * copies of one generic prefab onto a stack. DisplaVFX pops an instance, gives it the next id,
 * registers it in activeVFX and has it swap in the asset for the requested type and play its
 * "play" animation. Non-looping effects return to the pool when Spine reports the animation
 * complete. Looping ones with a duration are counted down in Update and released through
 * ReleaseVFX, while loops with duration -1 stay until ReleaseVFX is called.
 */
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;
using Mitevel.Basics;

public class VFXManager : MonoBehaviour {
    private const string VFX_PREFAB_PATH = "Prefabs/VFX/";

    public const string EFFECT_DAMAGE   = "Damage effect";
    public const string BLOOD_SPLATTER  = "Blood splatter";

    /// <summary>
    /// Wraps one pooled GameObject with the components Display needs. Its id is its key in the
    /// owner's activeVFX while it is shown.
    /// </summary>
    class VFX {
        public const string PLAY_ANIMATION = "play";

        private VFXManager vfxManager;

        private string vfxType;

        private GameObject       vfxObject;
        private SkeletonAnimation skeletonAnimation;
        private MeshRenderer     meshRenderer;
        public  bool             Loops { get; private set; }
        public  float Duration          { get; private set; }

        public float remainingDuration;

        public int id;

        public void Display(string vfxType, Vector2 position, bool loops, int layer, float duration) {
            this.vfxType = vfxType;
            vfxObject.transform.position  = position;
            meshRenderer.sortingOrder     = layer;
            Loops                         = loops;
            Duration                      = duration;
            remainingDuration             = duration;

            // Throws KeyNotFoundException when no prefab named vfxType was loaded in Initialize.
            skeletonAnimation.skeletonDataAsset =  vfxManager.skeletonDataAssets[vfxType];
            
            //null check is for some reason not enough to detect if this SkeletonAnimation has been properly initialized
            skeletonAnimation.ClearState();
            skeletonAnimation.Initialize(true, false);

            var skelAnim = skeletonAnimation.skeleton.Data.FindAnimation(PLAY_ANIMATION);

            // Without a "play" animation the object stays hidden but keeps its entry in activeVFX
            // until ReleaseVFX is called.
            if (skelAnim == null) {
                return;
            }

            vfxObject.SetActive(true);
            skeletonAnimation.AnimationState.SetAnimation(0, skelAnim, loops);

            if (!loops)
                skeletonAnimation.AnimationState.Complete += Hide;
        }

        /// <summary>
        /// Completion handler for non-looping effects. It drops the activeVFX registration before
        /// returning the instance to the pool.
        /// </summary>
        void Hide(TrackEntry trackEntry) {
            vfxManager.activeVFX.Remove(id);
            Hide();
        }

        public void Hide() {
            vfxObject.SetActive(false);
            vfxManager.ReleasePrefabInstance(this);
        }

        public void MoveTo(Vector2 position) {
            vfxObject.transform.position = position;
        }

        public VFX(GameObject vfxObject, VFXManager vfxManager) {
            this.vfxObject     = vfxObject;
            this.vfxManager    = vfxManager;
            skeletonAnimation  = vfxObject.GetComponent<SkeletonAnimation>();
            meshRenderer       = vfxObject.GetComponent<MeshRenderer>();

            this.vfxObject.SetActive(false);
        }

    }

    [SerializeField] private GameObject                   vfxPrefab;
    private                  Dictionary<int, VFX>         activeVFX;
    private                  Dictionary<string, SkeletonDataAsset> skeletonDataAssets;
    private                  Stack<VFX>                   vfxInstances;
    private                  Transform                    vfxParent;
    private const            int                          INITIAL_INSTANCE_NUMBER = 100;
    private const            int                          VFX_LAYER               = 3;
    private                  int                          usedVFX;
    private                  int                          instantiatedVFXCount;
    private                  int                          currentId;

    private void Start() {
        Initialize();
    }

    public void Initialize() {
        vfxParent    = transform;
        activeVFX    = new Dictionary<int, VFX>();
        vfxInstances = new Stack<VFX>();
        usedVFX      = 0;
        currentId    = 0;
        skeletonDataAssets = new Dictionary<string, SkeletonDataAsset>();
        
        var vfxPrefabs = Resources.LoadAll<GameObject>(VFX_PREFAB_PATH);

        for (int i = 0; i < vfxPrefabs.Length; i++) {
            // Dictionary.Add throws if two prefabs share a name, and each prefab needs a
            // SkeletonAnimation component for this lookup.
            skeletonDataAssets.Add(vfxPrefabs[i].name, vfxPrefabs[i].GetComponent<SkeletonAnimation>().skeletonDataAsset);
        }

        for (int i = 0; i < INITIAL_INSTANCE_NUMBER; i++) {
            InstantiateNewVFX();
        }
    }

    private void Update() {
        // Expired ids are gathered first and released after the loop, because ReleaseVFX removes
        // entries and a Dictionary cannot be changed while it is being enumerated.
        List<int> expired = null;
        foreach (var pair in activeVFX) {
            var vfx = pair.Value;
            // Non-looping effects end through the Complete event instead, and -1 marks a loop with
            // no time limit.
            if (vfx.Loops && vfx.Duration != -1) {
                vfx.remainingDuration -= Time.deltaTime;

                if (vfx.remainingDuration <= 0) {
                    if (expired == null)
                        expired = new List<int>();
                    expired.Add(pair.Key);
                }
            }
        }

        if (expired != null) {
            foreach (var id in expired)
                ReleaseVFX(id);
        }
    }

    /// <param name="duration">-1 for infinite loop</param>
    /// <returns>The effect's id, for MoveVFX and ReleaseVFX.</returns>
    public int DisplaVFX(string vfxType, Vector2 position, bool loops, int layer, float duration = -1) {
        var vfx = GetVFXInstance();
        vfx.id = currentId;
        // Ids increase by one per call, so an id released earlier is not handed out again by the
        // next calls.
        activeVFX.Add(currentId, vfx);
        currentId++;
        vfx.Display(vfxType, position, loops, layer, duration);
        return vfx.id;
    }

    public void ReleaseVFX(int id) {
        if (!activeVFX.ContainsKey(id))
            return;

        activeVFX[id].Hide();
        activeVFX.Remove(id);
    }
    
    /// <summary>
    /// The Dictionary indexer throws KeyNotFoundException for an id that is unknown or already
    /// released.
    /// </summary>
    public void MoveVFX(int id, Position2D position) {
        activeVFX[id].MoveTo(position);
    }

    private VFX GetVFXInstance() {
        // When usedVFX equals instantiatedVFXCount the stack is empty, so the pool grows by one
        // instance before popping.
        if (usedVFX >= instantiatedVFXCount) {
            InstantiateNewVFX();
        }

        usedVFX++;
        return vfxInstances.Pop();
    }

    // reset the vfx instance and make it available for reuse
    private void ReleasePrefabInstance(VFX vfxInstance) {
        vfxInstances.Push(vfxInstance);
        usedVFX--;
    }

    private void InstantiateNewVFX() {
        var vfxObj = Instantiate(vfxPrefab);
        vfxObj.transform.SetParent(vfxParent);
        vfxObj.SetActive(false);
        vfxInstances.Push(new VFX(vfxObj, this));
        instantiatedVFXCount++;
    }
}

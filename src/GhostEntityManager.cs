/*
 * Keeps a pool of ghost objects built from a template and shows them on request, copying the
 * current mesh and texture of an entity's animation object. Initialize must be called first, since
 * it sets the animation source and the tween dictionary before filling the pool. Released ghosts
 * are hidden, put back under the manager, and lose any tweens recorded for them in _ghostTweens.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class GhostEntityManager : ObjectPool<GhostEntity>
{
    [SerializeField]
    private GameObject _ghostEntityTemplate;
    [SerializeField]
    private int _initialInstanceCount = 10;

    private AnimationManager _animationManager;
    private Dictionary<GhostEntity, List<Tween>> _ghostTweens;

    public void Initialize(AnimationManager animationManager)
    {
        _animationManager = animationManager;
        _ghostTweens = new Dictionary<GhostEntity, List<Tween>>();

        InitializePool(_initialInstanceCount);
    }

    protected override GhostEntity CreateNewInstanceInternal()
    {
        GameObject go = Instantiate(_ghostEntityTemplate, this.transform, false);
        GhostEntity ge = go.GetComponent<GhostEntity>();
        ge.Initialize();

        ge.gameObject.SetActive(false);

        return ge;
    }

    protected override void ReleaseInstanceInternal(GhostEntity instance)
    {
        instance.gameObject.SetActive(false);
        instance.transform.SetParent(this.transform);

        if (_ghostTweens.ContainsKey(instance))
        {
            foreach (var tween in _ghostTweens[instance])
            {
                // Tweens that already finished or were killed are skipped, and the whole list is
                // dropped afterwards.
                if (tween.IsActive())
                {
                    tween.Kill();
                }
            }
            _ghostTweens.Remove(instance);
        }
    }

    public GhostEntity DisplayGhost(Vector3 pos, EntityID id, float ghostAlpha)
    {
        GhostEntity ghost = GetInstance();

        ghost.transform.position = pos;

        EntityAnimation entityAnimation = _animationManager.GetAnimationObject(id);
        ghost.UpdateMesh(entityAnimation.MeshFilter, entityAnimation.MeshRenderer, ghostAlpha);

        // The ghost is activated only after its mesh and texture are copied, so it is never seen
        // with stale content.
        ghost.gameObject.SetActive(true);

        return ghost;
    }

    public void ReleaseObject(GhostEntity instance)
    {
        ReleaseInstance(instance);
    }
}

/*
 * Makes random child sprites of a parent flicker with a dissolve effect. UpdatePropsMats collects
 * every child SpriteRenderer, gives each material a random DissolveOffset and switches the manager
 * on. Update then starts a batch of DOTween yoyo tweens on the DissolveFade float at random
 * intervals. Indexes of props that are mid-animation are kept in _animatingIndexes so a prop is
 * never picked twice at once, and each tween's completion frees its index. Disable must run at
 * least once before UpdatePropsMats, because only Disable creates _animatingIndexes, which Update
 * reads.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class PropsDissolveManager : MonoBehaviour {
    [SerializeField] private Transform _propsParent;
    [SerializeField] private Vector2 _frequencyRange;
    [SerializeField] private Vector2 _dissolveValueRange;
    [SerializeField] private Vector2 _dissolveDurationRange;
    [SerializeField] private Vector2 _dissolveOffsetRange;
    [SerializeField] private Vector2Int _numberOfPropsRange;
    /// <summary>
    /// Countdown in seconds to the next batch. While every prop is busy it keeps falling below
    /// zero, so a new batch starts on the first frame a prop is free.
    /// </summary>
    private float                _currentFrequency;
    private bool                 _active;
    private List<SpriteRenderer> _propsSrs;
    private List<Tween>          _activeTweens;
    private List<int>            _animatingIndexes;

    public void Disable() {
        _active           = false;
        _animatingIndexes = new List<int>();

        if (_activeTweens == null) {
            _activeTweens = new List<Tween>();
            return;
        }

        foreach (var tween in _activeTweens) {
            if (tween.IsActive())
                tween.Kill();
        }
    }

    public void UpdatePropsMats() {
        _activeTweens = new List<Tween>();

        _propsSrs = new List<SpriteRenderer>();

        for (int i = 0; i < _propsParent.childCount; i++) {
            var is_ = _propsParent.GetChild(i).GetComponent<SpriteRenderer>();

            if (is_ != null) {
                _propsSrs.Add(is_);

                // Reading material gives this renderer its own material instance, so each prop
                // keeps its own random offset.
                var x = Random.Range(_dissolveOffsetRange.x, _dissolveOffsetRange.y);
                var y = Random.Range(_dissolveOffsetRange.x, _dissolveOffsetRange.y);

                is_.material.SetVector("DissolveOffset", new Vector4(x, y));
            }
        }

        _active = true;
    }

    private void Update() {
        if (!_active)
            return;

        if (_currentFrequency <= 0) {
            if (_propsSrs.Count - _animatingIndexes.Count > 0)
            {
                // Random.Range on ints excludes the upper bound, hence the +1. The result is
                // capped at (count - 1) / 2, so 7 props allow at most 3 per batch and a single
                // prop allows none.
                var propsToDisplay = Mathf.Clamp(Random.Range(_numberOfPropsRange.x, _numberOfPropsRange.y + 1), 0,
                                                 (_propsSrs.Count - 1) / 2);

                for (int i = 0; i < propsToDisplay; i++) {
                    if (_propsSrs.Count - _animatingIndexes.Count <= 0)
                        break;

                    // Retries random picks until a free index comes up. The loop ends because the
                    // check above guarantees at least one prop is free.
                    int index = Random.Range(0, _propsSrs.Count);

                    while (_animatingIndexes.Contains(index)) {
                        index = Random.Range(0, _propsSrs.Count);
                    }

                    _animatingIndexes.Add(index);
                    AnimateDissolve(_propsSrs[index], index);
                }

                _currentFrequency = Random.Range(_frequencyRange.x, _frequencyRange.y);
            }
        }

        _currentFrequency -= Time.deltaTime;
    }

    private void AnimateDissolve(SpriteRenderer sr, int index) {
        var value    = Random.Range(_dissolveValueRange.x, _dissolveValueRange.y);
        var duration = Random.Range(_dissolveDurationRange.x, _dissolveDurationRange.y);

        float curDissolveValue = sr.material.GetFloat("DissolveFade");

        MaterialPropertyBlock block = new MaterialPropertyBlock();

        // Tweens a local copy of the fade from its current value to the random target, and the
        // second yoyo loop brings it back. OnComplete fires only after both loops, which frees the
        // index.
        var tween = DOTween
                   .To(() => curDissolveValue, x => curDissolveValue = x, value, duration)
                   .OnUpdate(() => { SetProperty(block, curDissolveValue, sr); })
                   .OnComplete(() => { ReleaseIndex(index); })
                   .SetLoops(2, LoopType.Yoyo);
        
        _activeTweens.Add(tween);
    }

    private void SetProperty(MaterialPropertyBlock propertyBlock, float value, SpriteRenderer sr) {
        sr.material.SetFloat("DissolveFade", value);
    }

    private void ReleaseIndex(int index) {
        if (_animatingIndexes.Contains(index))
            _animatingIndexes.Remove(index);
    }
}

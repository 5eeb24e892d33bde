/*
 * Moves pooled effect objects along preset point paths so a pulse appears to travel through a
 * pipe, and can stop every running pulse at once. PulseDisc starts a routine through
 * CoroutineManager and keeps the handle it returns. The routine records each segment tween in a
 * second list, so HideVfx can break the routines, kill the tweens and deactivate all effects. A
 * pulse needs a free effect object, meaning one not active in the hierarchy; when all are busy the
 * request is dropped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Mitevel.Coroutines;
using Mitevel.Patterns;
using Mitevel.Utility;

public class DisciplinePipesAnim : MonoBehaviour
{
    [SerializeField] private List<LineRendererPoints> _lrTrajectories;
    [SerializeField] private GameObject[] _vfx;
    [SerializeField] private float _pulseDurationPerPoint;
    [SerializeField] private float _movementCompletionDurationPercent;

    private List<IEnumerator> _activeRoutines;
    private List<Tween> _activeTweens;
    
    /// <summary>
    /// Both lists are created together, so testing one of them is enough.
    /// </summary>
    void LazyInitialize()
    {
        if (_activeRoutines == null)
        {
            _activeRoutines = new List<IEnumerator>();
            _activeTweens = new List<Tween>();
        }
    }

    public void PulseDisc(int index, bool reverse)
    {
        LazyInitialize();
        _activeRoutines.Add(CoroutineManager.Instance.CallCoroutine(PulseDiscRoutine(index, reverse)));
    }

    /// <summary>
    /// Time is shared out by segment length. The whole run lasts _pulseDurationPerPoint times the
    /// segment count. Each segment's tween gets its share scaled by
    /// _movementCompletionDurationPercent, and the remainder becomes a final pause before the
    /// effect hides. For 3 points with segment lengths 2 and 6, 0.5 per point and 0.8: total 1.0,
    /// shares 0.25 and 0.75, tweens 0.2 and 0.6, then 0.2 idle.
    /// </summary>
    private IEnumerator PulseDiscRoutine(int index, bool reverse)
    {
        var vfx = GetAvailableVfx();

        if (vfx == null)
            yield break;
        
        var trajectory = _lrTrajectories[index];
        var points = trajectory.points.Select(go => go.transform.position).ToArray();

        // Reversing the copied positions runs the pulse from the last point to the first.
        if (reverse)
            points = points.Reverse().ToArray();
            
        vfx.transform.position = points[0];
        vfx.SetActive(true);

        var totalDuration = _pulseDurationPerPoint * (points.Length - 1);
        var totalMagnitude = 0f;
        
        for (int i = 0; i < points.Length - 1; i++)
            totalMagnitude += (points[i + 1] - points[i]).magnitude;
        
        for (int i = 0; i < points.Length - 1; i++)
        {
            var localMagnitude = (points[i + 1] - points[i]).magnitude;
            var individualDuration = localMagnitude / totalMagnitude * totalDuration;
            var tween = vfx.transform.DOMove(points[i + 1], individualDuration * _movementCompletionDurationPercent);
            _activeTweens.Add(tween);
            yield return new WaitForSeconds(individualDuration * _movementCompletionDurationPercent);
            _activeTweens.Remove(tween);
        }
        
        yield return new WaitForSeconds(totalDuration * (1f-_movementCompletionDurationPercent));
        vfx.SetActive(false);
    }

    public void HideVfx()
    {
        LazyInitialize(); 
        foreach (var routine in _activeRoutines)
        {
            if (routine == null) continue;
            CoroutineManager.Instance.BreakCoroutine(routine);
        }
        
        _activeRoutines.Clear();
        
        foreach (var tween in _activeTweens)
            tween.TryKillTween();
        
        _activeTweens.Clear();
        
        foreach (var go in _vfx)
            go.SetActive(false);
    }

    GameObject GetAvailableVfx()
    {
        foreach (var go in _vfx)
        {
            if (go.activeInHierarchy)
                continue;
            return go;
        }

        return null;
    }
}

[System.Serializable]
public class LineRendererPoints
{
    public GameObject[] points;
}

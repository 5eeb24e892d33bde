/*
 * In edit mode, keeps UI line endpoints attached to a moving node: Update compares the
 * RectTransform's anchored position with the last one seen, and when it differs, moves each line's
 * endpoint that sat at the old position and marks the line dirty so it redraws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI.Extensions;

[ExecuteInEditMode]
public class ProgressionTreeNodeEditorBehavior : MonoBehaviour
{
    public List<UILineRenderer> uiLineRenderers = new List<UILineRenderer>();
    public RectTransform rt;
    private Vector2 _lastKnownPosition;

    private void OnEnable()
    {
    }

    void Update()
    {
        if (rt == null)
        {
            return;
        }

        if (rt.anchoredPosition != _lastKnownPosition)
        {
            UpdateLineRendererPositions();
            _lastKnownPosition = rt.anchoredPosition;
        }
    }

    private void UpdateLineRendererPositions()
    {
        var numberOfRenderers = uiLineRenderers.Count;
        for (var i = 0; i < numberOfRenderers; i++)
        {
            var uiLineRenderer = uiLineRenderers[i];
            if (uiLineRenderer == null || uiLineRenderer.Points == null)
            {
                continue;
            }

            var points = uiLineRenderer.Points;
            // An endpoint follows only if it exactly equals the old position; the first point
            // wins, so the last point is left alone when both match.
            if (points[0] == _lastKnownPosition)
            {
                points[0] = rt.anchoredPosition;
            }
            else if (points[uiLineRenderer.Points.Length - 1] == _lastKnownPosition)
            {
                points[uiLineRenderer.Points.Length - 1] = rt.anchoredPosition;
            }

            uiLineRenderer.SetAllDirty();
        }
    }
}

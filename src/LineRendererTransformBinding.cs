using UnityEngine;

/// <summary>
/// Keeps the LineRenderer on the same object stretched between two transforms (each with its own
/// offset) while they move, every point spread evenly between them. With fadeOutTips, the line's
/// alpha falls to zero at both ends.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class LineRendererTransformBinding : MonoBehaviour
{
    private LineRenderer _lr;
    private Transform _targetA;
    private Transform _targetB;
    private Vector3 _offsetA;
    private Vector3 _offsetB;

    public void EnableTransformBinding(Transform targetA, Transform targetB, Vector3 offsetA, Vector3 offsetB, bool fadeOutTips)
    {
        _lr = GetComponent<LineRenderer>();
        _targetA = targetA;
        _targetB = targetB;
        _offsetA = offsetA;
        _offsetB = offsetB;

        if (_lr.positionCount < 2)
        {
            _lr.positionCount = 2;
        }

        Gradient gradient = new Gradient();
        GradientAlphaKey[] alphaKeys = fadeOutTips
            ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) }
            : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        gradient.SetKeys(_lr.colorGradient.colorKeys, alphaKeys);
        _lr.colorGradient = gradient;

        UpdatePositions();
    }

    private void LateUpdate()
    {
        UpdatePositions();
    }

    private void OnDisable()
    {
        _targetA = null;
        _targetB = null;
    }

    private void UpdatePositions()
    {
        if (_lr == null || _targetA == null || _targetB == null) return;

        Vector3 start = _targetA.position + _offsetA;
        Vector3 end = _targetB.position + _offsetB;
        int count = _lr.positionCount;
        for (int i = 0; i < count; i++)
        {
            _lr.SetPosition(i, Vector3.Lerp(start, end, (float)i / (count - 1)));
        }
    }
}

/*
 * A menu line drawn between two named areas. A child LineRenderer draws it. Toggle shows or hides
 * the line, and SetGradient colours it. Its points can be read in the line's local space or offset
 * into the parent's anchored UI space.
 */
using UnityEngine;

public class AreaMenuLink : MonoBehaviour
{
    public enum AreaLinkDir { a_b, b_a, both }
    [HideInInspector] public RectTransform rt;
    public string areaA;
    public string areaB;
    public AreaLinkDir linkDir;

    public bool isEnabled = true;

    private LineRenderer _lr;
    private LineRendererMove _lrMove;
    private RectTransform _lrRt;

    private void Awake()
    {
        _lr = GetComponentInChildren<LineRenderer>();
        _lrMove = GetComponentInChildren<LineRendererMove>();
        _lrRt = _lr.GetComponent<RectTransform>();
        rt = GetComponent<RectTransform>();
    }

    private void Update()
    {
    }

    public void Toggle(bool isOn)
    {
        // Toggle can run before Awake has cached the components, so they are fetched here and the
        // mover is initialized before first use.
        if (_lr == null || _lrMove == null)
        {
            _lr = GetComponentInChildren<LineRenderer>();
            _lrMove = GetComponentInChildren<LineRendererMove>();
            _lrMove.Initialize();
        }

        _lr.enabled = isOn;
    }

    public void SetGradient(Gradient gradient)
    { _lr.colorGradient = gradient; }

    public Vector3[] GetLineRendererLocalPositions()
    {
        var result = new Vector3[_lr.positionCount];
        _lr.GetPositions(result);
        return result;
    }

    public Vector3[] GetLineRendererAbsPositions()
    {
        var result = new Vector3[_lr.positionCount];
        _lr.GetPositions(result);

        for(int i = 0; i < result.Length; i++)
        { result[i] = (Vector2)result[i] + (_lrRt.anchoredPosition + rt.anchoredPosition); }
        
        return result;
    }
}

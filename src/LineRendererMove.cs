using UnityEngine;

/// <summary>
/// Scrolls the texture of the LineRenderer on the same object along the line, so a repeated
/// texture (dashes, arrows) seems to travel from the first point to the last.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class LineRendererMove : MonoBehaviour
{
    private const string MAIN_TEX_ST = "_MainTex_ST";

    [SerializeField] private float _speed = 1f;

    private LineRenderer _lr;
    private float _offset;

    private void Awake()
    {
        Initialize();
    }

    public void Initialize()
    {
        _lr = GetComponent<LineRenderer>();
        _offset = 0f;
    }

    private void Update()
    {
        if (_lr == null || _lr.material == null) return;

        _offset = Mathf.Repeat(_offset - _speed * Time.deltaTime, 1f);
        _lr.material.SetVector(MAIN_TEX_ST, new Vector4(1f, 1f, _offset, 0f));
    }
}

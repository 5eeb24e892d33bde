using UnityEngine;

/// <summary>
/// Single-line version of the manager's path display. It keeps its own colors and last-node
/// multiplier.
/// </summary>
public class PathLineRenderer : MonoBehaviour
{
    #region Serialized Variables

    [GradientUsage(true)]
    [SerializeField] private Gradient _validColor;
    [GradientUsage(true)]
    [SerializeField] private Gradient _invalidColor;
    [GradientUsage(true)]
    [SerializeField] private Gradient _inProgressColor;
    [GradientUsage(true)]
    [SerializeField] private Gradient _triggersDetectionColor;
    [SerializeField] private LineRenderer _lr;
    [Range(0, 1)]
    [SerializeField] private float _lastNodeMult;

    #endregion

    #region Public Methods

    /// <summary>
    /// Displays the path stored in the Wander's path list on the game
    /// </summary>
    /// <param name="path"></param>
    /// <param name="isValid"></param>
    /// <param name="triggersDetection"></param>
    public void DisplayPath(Vector3[] path, bool isValid, bool triggersDetection)
    {
        _lr.colorGradient = isValid ? triggersDetection ? _triggersDetectionColor : _validColor : _invalidColor;
        // Changes the caller's array in place, shortening the last segment by _lastNodeMult, which
        // ranges from 0 to 1. At least two nodes are needed.
        path[path.Length - 1] = path[path.Length - 2] + (path[path.Length - 1] - path[path.Length - 2]) * _lastNodeMult;

        //If there are only two nodes, add a third node in the middle so it appears as a straight line
        if (path.Length == 2)
        {
            var pathPositions = new Vector3[] { path[0], (path[1] + path[0]) * 0.5f, path[1] };
            _lr.positionCount = pathPositions.Length;
            _lr.SetPositions(pathPositions);
        }
        else
        {
            _lr.positionCount = path.Length;
            _lr.SetPositions(path);
        }
    }

    /// <summary>
    /// Colors the displayed path as an in-progress path
    /// </summary>
    public void ValidatePath()
    {
        _lr.colorGradient = _inProgressColor;
    }

    /// <summary>
    /// Hides the Path from the LineRenderer
    /// </summary>
    public void Hide()
    {
        // Hides by clearing the points. The renderer component stays enabled.
        _lr.positionCount = 0;
    }

    #endregion
}

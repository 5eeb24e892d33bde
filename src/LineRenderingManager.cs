/*
 * Pools prefab line renderer instances and hands out integer ids for lines drawn as paths, as
 * polylines, or as segments bound to two transforms. Initialize must run first: it creates the
 * dictionary and the stack and pre-fills the pool. Every display call pops a wrapper through
 * GetLineRenderer, styles it through SetupLineRendererBaseParameters, stores it under the next id
 * and activates it. Callers keep that id to recolor, toggle or hide the line, and HideLine is the
 * only step that pushes the wrapper back to the pool and frees the id. Named styles are fetched
 * from the serialized scriptable object with the string keys below.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

#pragma warning disable CS0618 // Type or member is obsolete

public class LineRenderingManager : MonoBehaviour
{
    /// <summary>
    /// Number of instances Initialize creates up front. GetLineRenderer instantiates more, one at a
    /// time, when the pool runs empty, so this is a starting size, not a cap.
    /// </summary>
    const int DEFAULT_LINE_POOL_COUNT = 20;

    /// <summary>
    /// These are lookup keys passed to the scriptable object's GetEffectLRParameters to fetch a
    /// named line style.
    /// </summary>
    public static string MOVEMENT_PATH_EFFECT = "Movement Path";
    public static string LOCKED_MOVEMENT_PATH_EFFECT = "Locked movement path";
    public static string NORMAL_EXIT = "Normal exit";
    public static string DEPTH_1_EXIT = "Depth 1 exit";
    public static string DEPTH_2_EXIT = "Depth 2 exit";
    public static string DEPTH_3_EXIT = "Depth 3 exit";
    public static string UNCOMMON_EXIT = "Uncommon exit";
    public static string RARE_EXIT = "Rare exit";
    public static string EPIC_EXIT = "Epic exit";
    public static string LEGENDARY_EXIT = "Legendary exit";
    public static string BOSS_EXIT = "Boss exit";
    public static string CHEST_EXIT = "Chest exit";
    public static string CHEST = "Chest";
    public static string SKILL_CAST_BORDER = "Skill cast border";
    public static string ENRAPT_LISTENER_BORDER = "Enrapt listener border";

    public static string HUB_SYNAPSE_FUSION_LINK = "Synapse fusion link";

    #region Serialized Variables

    /// <summary>
    /// Source of the path gradients and of the named effect styles used by every overload that
    /// takes an effect key.
    /// </summary>
    [SerializeField] private LineRendererScriptableObject _lrSo;


    [SerializeField] private GameObject _lineRendererPrefab;
    /// <summary>
    /// Applied whenever a call passes no material override, which also resets a pooled renderer
    /// that an earlier line styled with an override.
    /// </summary>
    [SerializeField] private Material _defaultMat;

    #endregion

    #region Private Variables

    /// <summary>
    /// Holds the lines currently handed out, keyed by the id returned to callers. An entry stays
    /// here while its line is merely disabled and is removed only by HideLine.
    /// </summary>
    private Dictionary<int, LineRendererWrapper> _activeLineRenderers;
    /// <summary>
    /// Idle wrappers; the last one pushed is the first one reused.
    /// </summary>
    private Stack<LineRendererWrapper> _lineRendererPool;

    /// <summary>
    /// Incremented before each use, so the first id is 0. Ids keep rising and are never reused
    /// after HideLine.
    /// </summary>
    private int _currentId = -1;

    #endregion

    #region MonoBehaviour Callbacks

    /// <summary>
    /// Initializes the line poll
    /// </summary>
    public void Initialize()
    {
        // The collections are created here rather than in field initializers, so Initialize must
        // run before any display call.
        _activeLineRenderers = new Dictionary<int, LineRendererWrapper>();
        _lineRendererPool = new Stack<LineRendererWrapper>();

        for (int i = 0; i < DEFAULT_LINE_POOL_COUNT; i++)
        {
            InstantiateLineRenderer();
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Displays the path stored in the Wander's path list on the game
    /// </summary>
    /// <param name="path"></param>
    /// <param name="isValid"></param>
    /// <param name="triggersDetection"></param>
    public int DisplayPath(Vector3[] path, bool isValid, bool triggersDetection, float lastNodeMult, LineRendererParameters lineParameters, bool customColor)
    {
        var lrWrapper = GetLineRenderer();
        var lr = lrWrapper.lineRenderer;
        SetupLineRendererBaseParameters(lr, lineParameters);

        // When customColor is true, the gradient from lineParameters applied just above is kept.
        // Otherwise the path state picks the gradient: invalid takes precedence over everything,
        // then detection, then plain valid.
        if(!customColor)
            lr.colorGradient = isValid ? triggersDetection ? _lrSo.triggersDetectionPathColor : _lrSo.validPathColor : _lrSo.invalidPathColor;
        // Shortens or stretches the final segment by lastNodeMult, writing into the caller's
        // array. For a last pair of (0,0,0) and (4,0,0) with 0.5, the end becomes (2,0,0). The
        // path needs at least two points.
        path[path.Length - 1] = path[path.Length - 2] + (path[path.Length - 1] - path[path.Length - 2]) * lastNodeMult;

        //If there are only two nodes, add a third node in the middle so it appears as a straight line
        if (path.Length == 2)
        {
            var pathPositions = new Vector3[] { path[0], (path[1] + path[0]) * 0.5f, path[1] };
            lr.positionCount = pathPositions.Length;
            lr.SetPositions(pathPositions);
        }
        else
        {
            lr.positionCount = path.Length;
            lr.SetPositions(path);
        }

        // Only the move component is switched on here. A wrapper returned by HideLine had both
        // helper components disabled, so the transform binding stays off for this line.
        lrWrapper.lineRendererMove.enabled = true;

        // Every display method follows this same sequence: increment the id, register the wrapper,
        // then activate the object.
        _currentId++;
        _activeLineRenderers.Add(_currentId, lrWrapper);
        lr.gameObject.SetActive(true);

        return _currentId;
    }

    /// <summary>
    /// Effect-keyed overload. customColor defaults to false, so the state-based gradient replaces
    /// the effect's own colors unless the caller asks otherwise.
    /// </summary>
    public int DisplayPath(Vector3[] path, bool isValid, bool triggersDetection, float lastNodeMult, string effectMethodName, bool customColor = false)
    {
        var lineParameter = _lrSo.GetEffectLRParameters(effectMethodName);

        return DisplayPath(path, isValid, triggersDetection, lastNodeMult, lineParameter, customColor);
    }

    /// <summary>
    /// Colors the displayed path with the given id as an in-progress path
    /// </summary>
    /// <param name="id"></param>
    public void ValidatePath(int id)
    {
        // An id already freed by HideLine only logs a warning and changes nothing.
        if (!_activeLineRenderers.ContainsKey(id))
        {
            WLog.LogWarning("Trying to change color of a released path with id " + id, WLog.LogLevel.fundamental);
            return;
        }

        // Only the gradient changes; positions and the rest of the styling stay as they were.
        _activeLineRenderers[id].lineRenderer.colorGradient = _lrSo.inProgressPathColor;
    }

    /// <summary>
    /// Draws the style registered under lrId with one point per given position, because the
    /// chunkUnit of -1 selects that mode.
    /// </summary>
    public int DisplayLine(List<Vector2> positions, string lrId)
    {
        var lineParameter = _lrSo.GetEffectLRParameters(lrId);

        return DisplayLine(positions, lineParameter.widthCurve, lineParameter.color, lineParameter.lineGradient,
            -1, lineParameter.lineTextureMode, lineParameter.materialOverride, 
            lineParameter.sortingOrder, lineParameter.sortingLayerOverride);
    }

    /// <summary>
    /// Positions are 2D and are placed at z = 0. A chunkUnit of -1 is the sentinel for using the
    /// given points as they are.
    /// </summary>
    public int DisplayLine(List<Vector2> positions, AnimationCurve widthCurve, Color color, Gradient gradient = null, float chunkUnit = -1, 
                            LineTextureMode textureMode = LineTextureMode.Stretch, Material matOverride = null, int sortingOrder = 1, string sortingLayerOverride = "")
    {
        var lrWrapper = GetLineRenderer();
        var lr = lrWrapper.lineRenderer;

        //Get the positions set
        if (chunkUnit == -1)
        {
            lr.positionCount = positions.Count;
            for (int i = 0; i < lr.positionCount; i++)
            {
                lr.SetPosition(i, new Vector3(positions[i].x, positions[i].y, 0));
            }
        }
        else //Chunk the position count to a fixed unit
        {
            // Chunk mode keeps only the first and last positions and resamples the straight
            // segment between them into evenly spaced points, clamped to at least two. With a
            // distance of 10 and a chunkUnit of 2, the count is 5, giving points at 0, 2.5, 5, 7.5
            // and 10 along the segment.
            float distance = (positions[positions.Count - 1] - positions[0]).magnitude;
            lr.positionCount = Mathf.RoundToInt(Mathf.Clamp(distance / chunkUnit, 2, 999999));
            for (int i = 0; i < lr.positionCount; i++)
            {
                // The fraction i / (positionCount - 1) runs from 0 to 1 across the points, and the
                // resulting Vector2 gains z = 0.
                lr.SetPosition(i, positions[0] + (positions[positions.Count - 1] - positions[0]) * i / (lr.positionCount - 1));
            }
        }

        SetupLineRendererBaseParameters(lr, widthCurve, color, gradient, textureMode, matOverride, sortingOrder, sortingLayerOverride);
        lrWrapper.lineRendererMove.enabled = true;

        _currentId++;
        _activeLineRenderers.Add(_currentId, lrWrapper);
        lr.gameObject.SetActive(true);

        return _currentId;
    }

    /// <summary>
    /// Draws a line whose ends follow targetA and targetB plus their offsets. No positions are set
    /// here; the targets are handed to the binding component instead.
    /// </summary>
    public int DisplayTransformBoundLineRenderer(Transform targetA, Transform targetB, Vector3 offsetA, Vector3 offsetB, bool fadeOutTips,
                                                AnimationCurve widthCurve, Color color, Gradient gradient = null, 
                            LineTextureMode textureMode = LineTextureMode.Stretch, Material matOverride = null, int sortingOrder = 1, string sortingLayerOverride = "")
    {
        var lrWrapper = GetLineRenderer();
        var lr = lrWrapper.lineRenderer;

        SetupLineRendererBaseParameters(lr, widthCurve, color, gradient, textureMode, matOverride, sortingOrder, sortingLayerOverride);

        // Only the binding component is enabled by this method; lineRendererMove is left as the
        // pooled wrapper had it.
        lrWrapper.lineRendererTransformBinding.enabled = true;
        lrWrapper.lineRendererTransformBinding.EnableTransformBinding(targetA, targetB, offsetA, offsetB, fadeOutTips);

        _currentId++;
        _activeLineRenderers.Add(_currentId, lrWrapper);
        lr.gameObject.SetActive(true);

        return _currentId;
    }

    public int DisplayEffectTransformBoundLineRenderer(Transform targetA, Transform targetB, Vector3 offsetA, Vector3 offsetB, string effectMethodName)
    {
        var lineParameter = _lrSo.GetEffectLRParameters(effectMethodName);

        // Black is passed as the fallback color, which is used only when the effect has no
        // gradient. The empty sorting layer means SetupLineRendererBaseParameters keeps whatever
        // layer the pooled renderer already had.
        return DisplayTransformBoundLineRenderer(targetA, targetB, offsetA, offsetB, lineParameter.fadeOutTips, lineParameter.widthCurve, Color.black, lineParameter.lineGradient,
            lineParameter.lineTextureMode, lineParameter.materialOverride, 
            lineParameter.sortingOrder, "");
    }

    /// <summary>
    /// Disables the LineRenderer with the given id
    /// </summary>
    public void DisableLine(int id)
    {
        if (!_activeLineRenderers.ContainsKey(id))
        {
            WLog.LogWarning("Trying to release already released LineRenderer with id " + id, WLog.LogLevel.fundamental);
            return;
        }

        // Hides the object and turns off both helper components, but keeps the id registered so
        // EnableLine can show the same line again.
        _activeLineRenderers[id].Disable();
    }

    public void EnableLine(int id)
    {
        if (!_activeLineRenderers.ContainsKey(id))
        {
            WLog.LogWarning("Trying to release already released LineRenderer with id " + id, WLog.LogLevel.fundamental);
            return;
        }

        // Turns on the object and both helper components, including the one the original display
        // call did not enable.
        _activeLineRenderers[id].Enable();
    }

    /// <summary>
    /// Hides the line and returns its LineRenderer to the pool
    /// The id connected to the said line will get released
    /// </summary>
    public void HideLine(int id)
    {
        if (!_activeLineRenderers.ContainsKey(id))
        {
            WLog.LogWarning("Trying to release already released LineRenderer with id " + id, WLog.LogLevel.fundamental);
            return;
        }

        // The wrapper is disabled before it goes back to the pool, so popped wrappers start
        // inactive, as freshly instantiated ones do.
        var lrSet = _activeLineRenderers[id];

        lrSet.Disable();
        _lineRendererPool.Push(lrSet);
        _activeLineRenderers.Remove(id);
    }


    /// <summary>
    /// Depths 1, 2 and 3 map to their own exit styles. Any other depth, such as 0 or 4, uses
    /// NORMAL_EXIT.
    /// </summary>
    public static string GetExitLineRendererId(MapRoom room)
    {
        if (room.RoomDepth == 1)
            return LineRenderingManager.DEPTH_1_EXIT;
        else if (room.RoomDepth == 2)
            return LineRenderingManager.DEPTH_2_EXIT;
        else if (room.RoomDepth == 3)
            return LineRenderingManager.DEPTH_3_EXIT;
        else
            return LineRenderingManager.NORMAL_EXIT;
    }

    #endregion

    #region Private Methods

    private void SetupLineRendererBaseParameters(LineRenderer lr, AnimationCurve animCurve, Color color, Gradient gradient, LineTextureMode textureMode, Material matOverride, 
                                                    int sortingOrder, string sortingLayerOverride)
    {
        lr.textureMode = textureMode;
        lr.widthCurve = animCurve;
        // A non-null gradient replaces the colors entirely; start and end color are set only when
        // there is no gradient.
        if (gradient == null)
        {
            lr.startColor = color;
            lr.endColor = color;
        }
        else
            lr.colorGradient = gradient;

        lr.sortingOrder = sortingOrder;
        // The material is reassigned on every call, so an override from a previous use of a pooled
        // renderer does not carry over.
        lr.material = matOverride != null ? matOverride : _defaultMat;
        // The sorting layer is changed only when an override is given; both the name and the
        // matching id are written.
        if(!string.IsNullOrEmpty(sortingLayerOverride))
        {
            lr.sortingLayerName = sortingLayerOverride;
            lr.sortingLayerID = SortingLayer.NameToID(sortingLayerOverride);
        }
    }

    /// <summary>
    /// Unpacks a parameters object into the full overload, including its sorting layer override.
    /// </summary>
    private void SetupLineRendererBaseParameters(LineRenderer lr, LineRendererParameters lineRendererParameters)
    {
        SetupLineRendererBaseParameters(lr, lineRendererParameters.widthCurve, lineRendererParameters.color, lineRendererParameters.lineGradient,
            lineRendererParameters.lineTextureMode,lineRendererParameters.materialOverride, 
            lineRendererParameters.sortingOrder, lineRendererParameters.sortingLayerOverride);
    }

    private LineRendererWrapper GetLineRenderer()
    {
        //See if there is at least one LineRenderer available in the pool or instantiate one right now
        if (_lineRendererPool.Count == 0)
        {
            InstantiateLineRenderer();
        }

        // The stack is guaranteed non-empty here, because the branch above refills an empty pool.
        return _lineRendererPool.Pop();
    }

    private void InstantiateLineRenderer()
    {
        var instantiation = Instantiate(_lineRendererPrefab);
        // Parented under the manager, so pooled lines follow its transform and are destroyed along
        // with it.
        instantiation.transform.SetParent(transform);
        // The prefab is expected to carry all three components, because the wrapper's Enable and
        // Disable touch each of them.
        var lrWrapper = new LineRendererWrapper(instantiation.GetComponent<LineRenderer>(), instantiation.GetComponent<LineRendererMove>(), instantiation.GetComponent<LineRendererTransformBinding>());
        _lineRendererPool.Push(lrWrapper);
        // Deactivated after being pushed, so idle instances render nothing until a display call
        // activates them.
        instantiation.SetActive(false);
    }
    
    #endregion
}

/// <summary>
/// Keeps the three components of one pooled prefab instance together, so they are always toggled as
/// a unit.
/// </summary>
public class LineRendererWrapper
{
    public LineRenderer lineRenderer;
    public LineRendererMove lineRendererMove;
    public LineRendererTransformBinding lineRendererTransformBinding;

    public void Enable()
    {
        lineRenderer.gameObject.SetActive(true);
        lineRendererMove.enabled = true;
        lineRendererTransformBinding.enabled = true;
    }

    public void Disable()
    {
        lineRenderer.gameObject.SetActive(false);
        lineRendererMove.enabled = false;
        lineRendererTransformBinding.enabled = false;
    }

    public LineRendererWrapper(LineRenderer lineRenderer, LineRendererMove lineRendererMove, LineRendererTransformBinding lineRendererTransformBinding)
    {
        this.lineRenderer = lineRenderer;
        this.lineRendererMove = lineRendererMove;
        this.lineRendererTransformBinding = lineRendererTransformBinding;
    }
}

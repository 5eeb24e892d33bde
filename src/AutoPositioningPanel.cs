/*
 * Places its own RectTransform once, at Start, relative to an origin transform, passing the
 * serialized alignments, center offset and auto-repose flag to UIUtility.SetAutoPosition.
 */
using UnityEngine;
using static UIUtility.AlignementAxis;

public class AutoPositioningPanel : MonoBehaviour
{
    [SerializeField]
    private Vector2 _centerOffset = Vector2.zero;

    [SerializeField]
    private RectTransform _originTransform;

    [SerializeField]
    private Horizontal _horizontalAlignment;

    [SerializeField]
    private Vertical _verticalAlignement;

    [SerializeField]
    private bool _autoRepose;

    //-----------------------------------------------------------------------

    public void Start()
    {
        UIUtility.SetAutoPosition(transform as RectTransform, _originTransform, _horizontalAlignment, _verticalAlignement, _centerOffset, _autoRepose);
    }
}

/*
 * Turns UI pointer drags into a camera direction for the UICameraMovementManager found at Start.
 * OnDrag sends the unit vector from the pointer back toward the last anchor and resets a shared
 * idle timer. Update zeroes the direction once that timer reaches the idle limit, and ending or
 * dropping a drag zeroes it at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ClickAndDragCameraMovement : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    [SerializeField] float _cursorDistMoveThreshold = 1f;
    [SerializeField] float _cursorMovementMinimumAmplitude = 0.2f;
    [SerializeField] float _idleDurationBeforeEndDrag = 0.2f;

    UICameraMovementManager _uiCameraMovementManager;

    float _currentCursorIdleDuration = 0;

    Vector2 _dragStartMousePos;
    Vector2 _previousFrameMousePos;

    private void Start()
    {
        _uiCameraMovementManager = FindObjectOfType<UICameraMovementManager>();
    }

    private void Update()
    {
        // The timer stops counting once it reaches the limit, so the zero direction is sent once
        // per idle period rather than every frame.
        if (_currentCursorIdleDuration < _idleDurationBeforeEndDrag)
        {
            _currentCursorIdleDuration += Time.deltaTime;
            if (_currentCursorIdleDuration >= _idleDurationBeforeEndDrag)
            {
                _uiCameraMovementManager.SetVectorCameraDirection(Vector2.zero);
            }
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _dragStartMousePos = eventData.position;
        _previousFrameMousePos = eventData.position;

    }
    public void OnDrag(PointerEventData eventData)
    {
        // Points from the pointer back to the anchor, so dragging right moves the camera left;
        // e.g. anchor (100,0) and pointer (103,0) give (-3,0), normalized to (-1,0).
        Vector2 amplitude = _dragStartMousePos - eventData.position;

        if (amplitude.magnitude < _cursorDistMoveThreshold)
            return;

        if ((eventData.position - _previousFrameMousePos).magnitude < _cursorMovementMinimumAmplitude)
            return;

        _currentCursorIdleDuration = 0;
        _previousFrameMousePos = eventData.position;

        _uiCameraMovementManager.SetVectorCameraDirection(amplitude.normalized);
        _dragStartMousePos = eventData.position;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _uiCameraMovementManager.SetVectorCameraDirection(Vector2.zero);
    }

    public void OnDrop(PointerEventData eventData)
    {
        _uiCameraMovementManager.SetVectorCameraDirection(Vector2.zero);
    }
}

/*
 * Lets a RectTransform follow the cursor while it is dragged. The offset between the cursor and
 * the rect is captured when the drag begins, so the rect does not jump, and while LockedInPlace is
 * set both handlers do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Mitevel.InputManaging;

public class DragAndDroppable : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
	[SerializeField]
	private RectTransform _draggedRt;

	[SerializeField]
	private Vector2 _dragOffset;

	private Vector2 _initialMousePositionToRtOffset;

	public bool LockedInPlace;

	public void OnBeginDrag(PointerEventData eventData)
	{
		if (LockedInPlace)
		{
			return;
		}

		// The offset is kept so the grab point stays under the cursor for the rest of the drag.
		_initialMousePositionToRtOffset = (Vector2)((Vector3)InputManager.CursorWorldPosition - _draggedRt.position);
	}

	public void OnDrag(PointerEventData eventData)
	{
		if (LockedInPlace)
		{
			return;
		}

		// Example: a cursor at (5,5) with a stored offset of (1,0) and a _dragOffset of (0,0.5)
		// places the rect at (4,5.5).
		var dragPos = InputManager.CursorWorldPosition - _initialMousePositionToRtOffset + _dragOffset;
		_draggedRt.position = dragPos;
		// Local z is reset to 0 after the world position is set, so the rect stays on its canvas
		// plane.
		_draggedRt.localPosition =
			new Vector3(_draggedRt.localPosition.x, _draggedRt.localPosition.y, 0.0f);
	}

	public void OnEndDrag(PointerEventData eventData)
	{
	}
}

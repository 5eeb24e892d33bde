// Stand-in for Unity UI's UnityEngine.UI.GraphicRaycaster: finds the raycast-target graphics of its canvas whose rectangle holds a screen position.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas m_Canvas;

        private Canvas canvas
        {
            get
            {
                if (m_Canvas == null)
                    m_Canvas = GetComponent<Canvas>();
                return m_Canvas;
            }
        }

        /// <summary>The canvas's camera; null for a canvas drawn in screen space.</summary>
        public override Camera eventCamera => canvas != null ? canvas.worldCamera : null;

        /// <summary>
        /// Adds the graphics under eventData.position, topmost (last drawn) first: active and enabled graphics of this
        /// canvas that are raycast targets, that no CanvasGroup stops from blocking raycasts, and whose rectangle holds
        /// the position.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (canvas == null)
                return;

            Camera camera = eventCamera;
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            List<RaycastResult> hits = new List<RaycastResult>();
            for (int depth = 0; depth < graphics.Length; depth++)
            {
                Graphic graphic = graphics[depth];
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || graphic.canvas != canvas)
                    continue;
                if (!BlocksRaycasts(graphic.transform) || !Contains(graphic.rectTransform, eventData.position, camera))
                    continue;

                hits.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    depth = depth
                });
            }

            hits.Reverse();
            for (int i = 0; i < hits.Count; i++)
            {
                RaycastResult hit = hits[i];
                hit.index = resultAppendList.Count;
                resultAppendList.Add(hit);
            }
        }

        // A CanvasGroup with blocksRaycasts off lets the pointer through its graphics, up to a group that ignores its parents.
        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled)
                    continue;
                if (!group.blocksRaycasts)
                    return false;
                if (group.ignoreParentGroups)
                    break;
            }
            return true;
        }

        private static bool Contains(RectTransform rectTransform, Vector2 screenPosition, Camera camera)
        {
            if (rectTransform == null)
                return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPosition, camera, out Vector2 local))
                return false;
            Rect rect = rectTransform.rect;
            return local.x >= rect.x && local.x <= rect.x + rect.width && local.y >= rect.y && local.y <= rect.y + rect.height;
        }
    }
}

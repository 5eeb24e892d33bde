// Stand-in for Unity's UnityEngine.Canvas, CanvasGroup and RectTransformUtility: canvas settings kept as state; a canvas with no camera is drawn
// in screen space, where a world position is a pixel position.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }

        public bool isRootCanvas
        {
            get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null; }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = (Canvas)t.gameObject.FindComponent(typeof(Canvas));
                    if (c != null)
                        root = c;
                }
                return root;
            }
        }

    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }

        /// <summary>
        /// This always returns true and puts the point on the rectangle's z. Unity casts a ray from
        /// the camera at the rectangle's plane and returns false when the ray misses it.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = cam == null ? (Vector3)screenPoint : cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            worldPoint.z = rect.position.z;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world);
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }
    }
}

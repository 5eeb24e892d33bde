// Stand-in for Unity's UnityEngine.RectTransform: a Transform placed in its parent's rectangle by anchors, pivot, anchoredPosition and sizeDelta.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 engineAnchoredPosition;
        float engineZ;
        Vector2 engineAnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 engineAnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 enginePivot = new Vector2(0.5f, 0.5f);
        Vector2 engineSizeDelta = new Vector2(100f, 100f);

        internal RectTransform()
        {
        }

        // The parent's rectangle; a root stands in a screen-sized canvas.
        Rect ParentRect
        {
            get
            {
                if (engineParent is RectTransform parentRect)
                    return parentRect.rect;
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        // Where, in the parent's space, anchoredPosition is measured from.
        Vector2 AnchorReference
        {
            get
            {
                if (engineParent == null)
                    return Vector2.zero;
                Rect p = ParentRect;
                Vector2 anchor = engineAnchorMin + Vector2.Scale(engineAnchorMax - engineAnchorMin, enginePivot);
                return p.min + Vector2.Scale(p.size, anchor);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 p = AnchorReference + engineAnchoredPosition;
            return new Vector3(p.x, p.y, engineZ);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            engineAnchoredPosition = (Vector2)value - AnchorReference;
            engineZ = value.z;
        }

        public Vector2 anchoredPosition
        {
            get { return engineAnchoredPosition; }
            set { engineAnchoredPosition = value; }
        }

        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(engineAnchoredPosition.x, engineAnchoredPosition.y, engineZ); }
            set
            {
                engineAnchoredPosition = value;
                engineZ = value.z;
            }
        }

        public Vector2 anchorMin
        {
            get { return engineAnchorMin; }
            set { engineAnchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return engineAnchorMax; }
            set { engineAnchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return enginePivot; }
            set { enginePivot = value; }
        }

        public Vector2 sizeDelta
        {
            get { return engineSizeDelta; }
            set { engineSizeDelta = value; }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = engineSizeDelta;
                if (engineAnchorMin != engineAnchorMax)
                    size += Vector2.Scale(ParentRect.size, engineAnchorMax - engineAnchorMin);
                return new Rect(-enginePivot.x * size.x, -enginePivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return engineAnchoredPosition - Vector2.Scale(engineSizeDelta, enginePivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                engineSizeDelta -= offset;
                engineAnchoredPosition += Vector2.Scale(offset, Vector2.one - enginePivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return engineAnchoredPosition + Vector2.Scale(engineSizeDelta, Vector2.one - enginePivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                engineSizeDelta += offset;
                engineAnchoredPosition += Vector2.Scale(offset, enginePivot);
            }
        }

        // Corners in the order bottom-left, top-left, top-right, bottom-right.
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null or short array is reported with the GetLocalCorners message, where Unity
            // reports it under GetWorldCorners.
            GetLocalCorners(fourCornersArray);
            if (fourCornersArray == null || fourCornersArray.Length < 4)
                return;
            for (int i = 0; i < 4; i++)
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        internal void CopyRectFrom(RectTransform other)
        {
            engineAnchoredPosition = other.engineAnchoredPosition;
            engineZ = other.engineZ;
            engineAnchorMin = other.engineAnchorMin;
            engineAnchorMax = other.engineAnchorMax;
            enginePivot = other.enginePivot;
            engineSizeDelta = other.engineSizeDelta;
        }
    }
}

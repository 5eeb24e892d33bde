/*
 * Static Unity UI helpers for RectTransforms. It provides anchor presets, groups that toggle
 * objects or graphics, anchor changes that keep an element in place, and clamping or offsets
 * against bounds. It also places a panel relative to an origin, optionally pushing it back inside
 * the screen. The SetAutoPosition overloads that take a Vector2 origin create a temporary
 * RectTransform under the panel's parent, call the matching RectTransform overload, then destroy
 * it. That overload reparents the panel under the origin, sets its pivot and a signed offset from
 * the alignment axes, measures its overflow with GetScreenOffset, restores the parent and
 * optionally shifts the panel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static UIUtility;
using static UIUtility.AlignementAxis;

public static class UIUtility
{
    public enum Anchor
    {
        TOP_LEFT,
        TOP_MID,
        TOP_RIGHT,
        MID_LEFT,
        MID_MID,
        MID_RIGHT,
        BOT_LEFT,
        BOT_MID,
        BOT_RIGTH
    }

    /// <summary>
    /// Maps each of the nine anchors to normalized coordinates, (0,0) being bottom-left and (1,1)
    /// top-right; SetAnchors uses these for anchors and pivot.
    /// </summary>
    public static Dictionary<Anchor, Vector2> UIAnchorToVector = new Dictionary<Anchor, Vector2>()
    {
        {Anchor.TOP_LEFT, new Vector2(0f, 1f)},
        {Anchor.TOP_MID, new Vector2(0.5f, 1f)},
        {Anchor.TOP_RIGHT, new Vector2(1f, 1f)},
        {Anchor.MID_LEFT, new Vector2(0f, 0.5f)},
        {Anchor.MID_MID, new Vector2(0.5f, 0.5f)},
        {Anchor.MID_RIGHT, new Vector2(1f, 0.5f)},
        {Anchor.BOT_LEFT, new Vector2(0f, 0f)},
        {Anchor.BOT_MID, new Vector2(0.5f, 0f)},
        {Anchor.BOT_RIGTH, new Vector2(1f, 0f)}
    };

    [Serializable]
    public class GameObjectGroup
    {
        public GameObject[] GameObjects;

        /// <summary>
        /// A null array is a no-op; otherwise every object gets the same active state.
        /// </summary>
        public void SetActive(bool isActive)
        {
            if (GameObjects == null)
                return;

            for (int i = 0; i < GameObjects.Length; i++)
                GameObjects[i].SetActive(isActive);
        }
    }
    [Serializable]
    public class GraphicGroup
    {
        public Graphic[] Graphics;

        public void SetColor(Color color)
        {
            if (Graphics == null)
                return;

            for (int i = 0; i < Graphics.Length; i++)
                Graphics[i].color = color;
        }
        /// <summary>
        /// Toggles each Graphic's enabled flag rather than its GameObject, so the graphic stops
        /// drawing while its object stays active.
        /// </summary>
        public void SetActive(bool isActive)
        {
            if (Graphics == null)
                return;

            for (int i = 0; i < Graphics.Length; i++)
                Graphics[i].enabled = isActive;
        }
    }

    /// <summary>
    /// The rect size is read first because collapsing anchorMin and anchorMax to one point makes
    /// sizeDelta equal the size; writing it back keeps the dimensions, and the saved world position
    /// keeps the element from jumping.
    /// </summary>
    public static void SetAnchors(this RectTransform transform, Anchor anchor, bool alsoSetPivot = false)
    {
        Vector2 finalPivot = transform.rect.size;
        Vector3 originalWorldPos = transform.position;

        transform.anchorMin = UIAnchorToVector[anchor];
        transform.anchorMax = UIAnchorToVector[anchor];

        transform.sizeDelta = finalPivot;
        transform.position = originalWorldPos;

        // Changing the pivot moves the rect around its position, so the shift of the bottom-left
        // world corner (index 0) before and after is added back to keep the rectangle where it
        // was.
        if (alsoSetPivot)
        {
            Vector3[] cornersBefore = new Vector3[4];
            transform.GetWorldCorners(cornersBefore);
            transform.pivot = UIAnchorToVector[anchor];
            Vector3[] cornersAfter = new Vector3[4];
            transform.GetWorldCorners(cornersAfter);
            transform.position += cornersBefore[0] - cornersAfter[0];
        }
    }
    /// <summary>
    /// Keeps the size like the Anchor overload, but does not restore the world position or offset a
    /// pivot change, so the element can move on screen.
    /// </summary>
    public static void SetAnchors(this RectTransform transform, Vector2 anchors, bool alsoSetPivot = false)
    {
        Vector2 finalPivot = transform.rect.size;

        transform.anchorMin = anchors;
        transform.anchorMax = anchors;

        transform.sizeDelta = finalPivot;

        if (alsoSetPivot)
        {
            transform.pivot = anchors;
        }
    }
    public static void OffsetVerticalAnchorPosition(this RectTransform transform, float offset)
    {
        transform.anchoredPosition = new Vector2(transform.anchoredPosition.x, transform.anchoredPosition.y + offset);
    }

    /// <summary>
    /// Projects from's world position to the screen with Camera.main, then into to's local space,
    /// and adds to's anchoredPosition to the result.
    /// </summary>
    public static Vector2 SwitchToRectTransform(RectTransform from, RectTransform to)
    {
        Vector2 screenP = RectTransformUtility.WorldToScreenPoint(Camera.main, from.position);
        Vector2 localPos;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(to, screenP, Camera.main, out localPos);

        return to.anchoredPosition + localPos;
    }

    /// <summary>
    /// Bounds are (min, max) pairs, and Vector2.zero turns clamping off for that axis, so a real
    /// (0,0) range can't be expressed. E.g. (5, 300) with hBounds (10, 200) and zero vBounds gives
    /// (10, 300).
    /// </summary>
    public static Vector2 ClampPositionByBounds(this Vector2 position, Vector2 hBounds, Vector2 vBounds)
    {
        if (hBounds != Vector2.zero)
            position.x = Mathf.Clamp(position.x, hBounds.x, hBounds.y);

        if (vBounds != Vector2.zero)
            position.y = Mathf.Clamp(position.y, vBounds.x, vBounds.y);

        return position;
    }
    /// <summary>
    /// Returns the shift that would bring the position inside the bounds, with the same
    /// zero-means-none rule. E.g. x 250 with hBounds (10, 200) gives -50; x 5 gives 5; inside gives
    /// 0.
    /// </summary>
    public static Vector2 ReturnBoundsOffset(this Vector2 position, Vector2 hBounds, Vector2 vBounds)
    {
        float offsetX = 0f;
        float offsetY = 0f;

        if(hBounds != Vector2.zero)
        {
            if (position.x < hBounds.x || position.x > hBounds.y)
            {
                offsetX = position.x < hBounds.x ? hBounds.x - position.x : hBounds.y - position.x;
            }
        }
        if (vBounds != Vector2.zero)
        {
            if (position.y < vBounds.x || position.y > vBounds.y)
            {
                offsetY = position.y < vBounds.x ? vBounds.x - position.y : vBounds.y - position.y;
            }
        }

        return new Vector2(offsetX, offsetY);
    }

    [Serializable]
    public class AutoPositionParameters
    {
        public RectTransform Origin;
        public AlignementAxisGroup AxisGroup = new AlignementAxisGroup();

        //en pixels
        public Vector2 OriginOffset = Vector2.zero;

        public bool AutoRepose = true;
        /// <summary>
        /// Margins from each screen edge, read as GetScreenOffset reads its screenOffsets: x left,
        /// y bottom, width right, height top; 10 by default.
        /// </summary>
        public Rect ScreenOffset = new Rect(10, 10, 10, 10);

        public AutoPositionParameters()
        {
        }
        public AutoPositionParameters(AlignementAxisGroup axisGroup)
        {
            AxisGroup = axisGroup;
        }
        /// <summary>
        /// The copy gets its own AlignementAxisGroup, so changing its axes leaves the source alone;
        /// Origin still refers to the same RectTransform.
        /// </summary>
        public AutoPositionParameters(AutoPositionParameters parameters)
        {
            AxisGroup = new AlignementAxisGroup(parameters.AxisGroup);
            Origin = parameters.Origin;
            OriginOffset = parameters.OriginOffset;
            AutoRepose = parameters.AutoRepose;
            ScreenOffset = parameters.ScreenOffset;
        }

        public override string ToString()
        {
            return $"AxisGroup: {AxisGroup.HorizontalAxis} {AxisGroup.VerticalAxis} | Origin: {Origin} | OriginOffset: {OriginOffset} | AutoRepose: {AutoRepose} | ScreenOffset: {ScreenOffset}";
        }
    }
    [Serializable]
    public class AlignementAxisGroup
    {
        /// <summary>
        /// field: SerializeField lets Unity serialize the auto-property backing fields while the
        /// setters stay private; the SetAxis methods are the only way to change them.
        /// </summary>
        [field: SerializeField]
        public Horizontal HorizontalAxis { get; private set; }

        [field: SerializeField]
        public Vertical VerticalAxis { get; private set; }

        public AlignementAxisGroup()
        {
        }
        public AlignementAxisGroup(AlignementAxisGroup axisGroup)
        {
            HorizontalAxis = axisGroup.HorizontalAxis;
            VerticalAxis = axisGroup.VerticalAxis;
        }
        public AlignementAxisGroup(Horizontal horizontalAxis, Vertical verticalAxis)
        {
            HorizontalAxis = horizontalAxis;
            VerticalAxis = verticalAxis;
        }
        public void SetAxis(Horizontal horizontal)
        {
            HorizontalAxis = horizontal;
        }
        public void SetAxis(Vertical vertical)
        {
            VerticalAxis = vertical;
        }
        public void SetAxis(Horizontal horizontal, Vertical vertical)
        {
            HorizontalAxis = horizontal;
            VerticalAxis = vertical;
        }
    }

    public static class AlignementAxis
    {
        public enum Vertical { UPPER, CENTER, LOWER }
        public enum Horizontal { LEFT, CENTER, RIGHT }

        /// <summary>
        /// Pivot x is LEFT 0, CENTER 0.5, RIGHT 1; the default branch is reached only by values
        /// outside the enum.
        /// </summary>
        public static float GetHorizontalPivotValue(Horizontal horizontalAlignment)
        {
            float x = 0;

            switch (horizontalAlignment)
            {
                case Horizontal.LEFT: x = 0; break;
                case Horizontal.CENTER: x = .5f; break;
                case Horizontal.RIGHT: x = 1; break;
                default: x = 0; break;
            }

            return x;
        }
        /// <summary>
        /// Pivot y is UPPER 1, CENTER 0.5, LOWER 0, matching Unity's bottom-up y axis.
        /// </summary>
        public static float GetVerticalPivotValue(Vertical verticalAlignment)
        {
            float y = 0;

            switch (verticalAlignment)
            {
                case Vertical.UPPER: y = 1; break;
                case Vertical.CENTER: y = .5f; break;
                case Vertical.LOWER: y = 0; break;
                default: y = 0; break;
            }

            return y;
        }
        public static Vector2 GetPivotVector(Horizontal horizontalAlignment, Vertical verticalAlignement)
        {
            return new Vector2(GetHorizontalPivotValue(horizontalAlignment), GetVerticalPivotValue(verticalAlignement));
        }

        /// <summary>
        /// Sign applied to the horizontal offset: a RIGHT pivot gets -1, so the panel shifts left
        /// of the origin; LEFT and CENTER get +1.
        /// </summary>
        public static float GetHorizontalAlignmentFactor(Horizontal horizontalAlignment)
        {
            float x = 0;

            switch (horizontalAlignment)
            {
                case Horizontal.LEFT: x = 1; break;
                case Horizontal.CENTER: x = 1; break;
                case Horizontal.RIGHT: x = -1; break;
                default: x = 0; break;
            }

            return x;
        }
        /// <summary>
        /// UPPER gets -1 and the others +1. E.g. offset (20, 15) with RIGHT and UPPER places the
        /// pivot at (-20, -15) from the origin.
        /// </summary>
        public static float GetVerticalAlignmentFactor(Vertical verticalAlignment)
        {
            float y = 0;

            switch (verticalAlignment)
            {
                case Vertical.UPPER: y = -1; break;
                case Vertical.CENTER: y = 1; break;
                case Vertical.LOWER: y = 1; break;
                default: y = 0; break;
            }

            return y;
        }
    }

    /// <summary>
    /// Same as the RectTransform overload with the out parameter, but takes the origin as a world
    /// position.
    /// </summary>
    public static Vector2 SetAutoPosition(this RectTransform panelTransform, Vector2 origin, Horizontal horizontalPivot,
        Vertical verticalPivot, Vector2 pivotOffset, out Vector2 currentScreenBorderInducedOffset, bool autoRepose = false, Rect screenOffsets = new())
    {
        // Creating dummy transform as origin
        GameObject go = new GameObject("dummy", typeof(RectTransform));
        go.transform.SetParent(panelTransform.parent); // Move it to the same parent as the target rect to ensure the same scales are applied
        go.transform.localScale = Vector3.one;
        RectTransform originTransform = go.transform as RectTransform;
        // The Vector2 is assigned as a world position; the dummy's unit scale under the same
        // parent makes local offsets match the panel's scale.
        originTransform.position = origin;

        Vector2 currentScreenBorderInducedOffsetRTN = SetAutoPosition(panelTransform, originTransform, horizontalPivot, verticalPivot,
            pivotOffset, out currentScreenBorderInducedOffset, autoRepose, screenOffsets);

        // Destroy dummy origin transform
        UnityEngine.Object.Destroy(go);

        // Destroy takes effect at the end of the frame, and the panel has already been reparented
        // back by then, so it is not destroyed with the dummy.
        return currentScreenBorderInducedOffsetRTN;
    }
    public static Vector2 SetAutoPosition(this RectTransform panelTransform, RectTransform originTransform, Horizontal horizontalPivot,
        Vertical verticalPivot, Vector2 pivotOffset, out Vector2 currentScreenBorderInducedOffset, bool autoRepose = false, Rect screenOffsets = new())
    {
        RectTransform parentTransform = panelTransform.parent as RectTransform;
        // worldPositionStays keeps the panel in place during reparenting; the next two lines then
        // set the pivot and position relative to the origin's pivot point.
        panelTransform.SetParent(originTransform, true);

        panelTransform.pivot = UIUtility.AlignementAxis.GetPivotVector(horizontalPivot, verticalPivot);
        panelTransform.localPosition = new Vector2(pivotOffset.x * UIUtility.AlignementAxis.GetHorizontalAlignmentFactor(horizontalPivot), pivotOffset.y * UIUtility.AlignementAxis.GetVerticalAlignmentFactor(verticalPivot));

        // The out parameter receives the measured overflow even when autoRepose is false, though
        // the return value is then zero.
        Vector2 offset = panelTransform.GetScreenOffset(screenOffsets);
        currentScreenBorderInducedOffset = offset;

        panelTransform.SetParent(parentTransform, true);
        // Only the vertical offset is scaled by 1080 / Screen.height, e.g. an offset.y of 40 at
        // 2160 pixels high becomes 20; the overload without the out parameter adds both components
        // unscaled.
        panelTransform.localPosition = autoRepose ? (panelTransform.localPosition + new Vector3(offset.x, offset.y * 1080f / Screen.height)) : panelTransform.localPosition;

        if (!autoRepose)
            return Vector2.zero;

        return offset;
    }

    public static Vector2 SetAutoPosition(this RectTransform panelTransform, Vector2 origin, Horizontal horizontalPivot, Vertical verticalPivot, Vector2 pivotOffset,
        bool autoRepose = false, Rect screenOffsets = new())
    {
        // Creating dummy transform as origin
        GameObject go = new GameObject("dummy", typeof(RectTransform));
        go.transform.SetParent(panelTransform.parent); // Move it to the same parent as the target rect to ensure the same scales are applied
        go.transform.localScale = Vector3.one;
        RectTransform originTransform = go.transform as RectTransform;
        originTransform.position = origin;

        Vector2 rtn = SetAutoPosition(panelTransform, originTransform, horizontalPivot, verticalPivot, pivotOffset, autoRepose, screenOffsets);

        // Destroy dummy origin transform
        UnityEngine.Object.Destroy(go);

        return rtn;
    }
    public static Vector2 SetAutoPosition(this RectTransform panelTransform, RectTransform originTransform, Horizontal horizontalPivot,
        Vertical verticalPivot, Vector2 pivotOffset, bool autoRepose = false, Rect screenOffsets = new())
    {
        RectTransform parentTransform = panelTransform.parent as RectTransform;
        panelTransform.SetParent(originTransform, true);

        panelTransform.pivot = UIUtility.AlignementAxis.GetPivotVector(horizontalPivot, verticalPivot);
        panelTransform.localPosition = new Vector2(pivotOffset.x * UIUtility.AlignementAxis.GetHorizontalAlignmentFactor(horizontalPivot), pivotOffset.y * UIUtility.AlignementAxis.GetVerticalAlignmentFactor(verticalPivot));

        // Measured while the panel is still a child of the origin, at its new pivot and offset, so
        // it reflects the final screen placement.
        Vector2 offset = panelTransform.GetScreenOffset(screenOffsets);
        panelTransform.SetParent(parentTransform, true);
        panelTransform.localPosition = autoRepose ? (panelTransform.localPosition + new Vector3(offset.x, offset.y)) : panelTransform.localPosition;

        if (!autoRepose)
            return Vector2.zero;

        return offset;
    }

    /// <summary>
    /// Returns the shift that brings the rect inside the screen minus margins; screenRect's width
    /// and height are used as the right and top limits, not as a size. E.g. width 1920 with margins
    /// 10 allows x from 10 to 1910, and a corner at 1950 gives offset.x -40.
    /// </summary>
    public static Vector2 GetScreenOffset(this RectTransform rect, Rect screenOffsets = new())
    {
        Rect screenRect = new Rect(0 + screenOffsets.x, 0 + screenOffsets.y, Screen.width - screenOffsets.width, Screen.height - screenOffsets.height);
        Vector3[] worldSpaceCorners = RectTransformToScreenSpace(rect, GetUICamera(), false);
        Vector2 offset = new Vector2(0, 0);

        // Corners run bottom-left, top-left, top-right, bottom-right, and later corners overwrite
        // earlier ones on the same axis. So a rect wider than the screen gets the right-edge
        // correction, and one taller gets the bottom-edge correction.
        for (int i = 0; i < worldSpaceCorners.Length; i++)
        {
            if (worldSpaceCorners[i].x < screenRect.x)
            {
                offset.x = screenRect.x - worldSpaceCorners[i].x;
            }
            if (worldSpaceCorners[i].x > screenRect.width)
            {
                offset.x = screenRect.width - worldSpaceCorners[i].x;
            }
            if (worldSpaceCorners[i].y < screenRect.y)
            {
                offset.y = screenRect.y - worldSpaceCorners[i].y;
            }
            if (worldSpaceCorners[i].y > screenRect.height)
            {
                offset.y = screenRect.height - worldSpaceCorners[i].y;
            }
        }

        return offset;
    }
    /// <summary>
    /// Converts a RectTransform to its corners in screen space. Useful for measurements. 
    /// </summary>
    /// <param name="transform">The RectTransform to convert.</param>
    /// <param name="cam">The camera rendering the UI.</param>
    /// <param name="cutDecimals">Flag to enable cutting decimal values. Default: false.</param>
    /// <returns>The four corners in screen space.</returns>
    public static Vector3[] RectTransformToScreenSpace(RectTransform transform, Camera cam, bool cutDecimals = false)
    {
        Vector3[] corners = new Vector3[4];
        Vector3[] screenSpaceCorners = new Vector3[4]; // 0 = bottom left, 1 = top left, 2 = top right, 3 = bottom right

        transform.GetWorldCorners(corners); // Get the corners in world space

        for (int i = 0; i < 4; i++)
        {
            // WorldToScreenPoint puts the distance from the camera in z; x and y are pixels.
            screenSpaceCorners[i] = cam.WorldToScreenPoint(corners[i]);

            if (cutDecimals) // Round the numbers towards zero
            {
                // The int cast truncates toward zero, e.g. 12.7 becomes 12 and -3.4 becomes -3.
                screenSpaceCorners[i].x = (int)screenSpaceCorners[i].x;
                screenSpaceCorners[i].y = (int)screenSpaceCorners[i].y;
            }
        }

        return screenSpaceCorners;
    }

    /// <summary>
    /// Returns the first camera in Camera.allCameras tagged "UICamera", or falls back to
    /// Camera.main, which is null when no camera carries the MainCamera tag.
    /// </summary>
    public static Camera GetUICamera()
    {
        Camera resultCam = Camera.main;

        for (int i = 0; i < Camera.allCameras.Length; i++)
        {
            if (Camera.allCameras[i].tag.CompareTo("UICamera") == 0)
                return Camera.allCameras[i];
        }

        return resultCam;
    }

    /// <summary>
    /// Returns null when there is no current EventSystem or nothing is selected.
    /// </summary>
    public static GameObject GetFocusedElement()
    {
        var eventSystem = EventSystem.current;

        if (eventSystem == null)
            return null;

        GameObject go = eventSystem.currentSelectedGameObject;

        if (go == null)
            return null;

        return go;
    }
}

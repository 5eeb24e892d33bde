// Stand-in for Unity's 2D physics as far as the game calls it (Collider2D, Physics2D.Raycast and OverlapPoint, RaycastHit2D): a collider's shape is its object's
// rectangle (its RectTransform's rect, in world space); nothing moves or collides.
using System;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        // The rectangle's lower and upper world corners.
        internal void WorldBox(out Vector2 min, out Vector2 max)
        {
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            min = Vector2.Min(corners[0], corners[2]);
            max = Vector2.Max(corners[0], corners[2]);
        }

        internal bool Holds(Vector2 point)
        {
            WorldBox(out Vector2 min, out Vector2 max);
            return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            WorldBox(out Vector2 min, out Vector2 max);
            return new Vector2(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y));
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }

        public static implicit operator bool(RaycastHit2D hit)
        {
            return hit.collider != null;
        }
    }

    public static class Physics2D
    {
        static bool Candidate(Collider2D collider, int layerMask)
        {
            return collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0;
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask)
        {
            foreach (Object o in EngineLoop.FindAll(typeof(Collider2D), false))
            {
                var collider = (Collider2D)o;
                if (Candidate(collider, layerMask) && collider.Holds(point))
                    return collider;
            }
            return null;
        }

        // The nearest enabled collider on an active object of the layer mask along the ray (a zero direction tests the origin alone).
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            var best = new RaycastHit2D();
            float bestDistance = float.PositiveInfinity;
            Vector2 dir = direction.normalized;
            foreach (Object o in EngineLoop.FindAll(typeof(Collider2D), false))
            {
                var collider = (Collider2D)o;
                if (!Candidate(collider, layerMask))
                    continue;
                collider.WorldBox(out Vector2 min, out Vector2 max);
                if (!Enter(min, max, origin, dir, out float hit) || hit > distance || hit >= bestDistance)
                    continue;
                bestDistance = hit;
                best = new RaycastHit2D { collider = collider, point = origin + dir * hit, distance = hit };
            }
            return best;
        }

        // Where a ray enters a box (the slab method); 0 when it starts inside.
        static bool Enter(Vector2 min, Vector2 max, Vector2 origin, Vector2 dir, out float enter)
        {
            float near = 0f, far = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                if (Math.Abs(dir[axis]) < 1e-9f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis])
                    {
                        enter = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / dir[axis], t2 = (max[axis] - origin[axis]) / dir[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            enter = near;
            return near <= far;
        }
    }
}

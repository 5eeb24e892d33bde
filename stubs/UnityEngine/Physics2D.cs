// Stand-in for Unity's 2D physics as far as the game calls it (Collider2D, Physics2D.Raycast/OverlapPoint, RaycastHit2D): a collider's shape is its
// object's rectangle (its RectTransform's rect, in world space); nothing moves or collides.
using System;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                var corners = new Vector3[4];
                ((RectTransform)transform).GetWorldCorners(corners);
                Vector3 min = Vector3.Min(corners[0], corners[2]), max = Vector3.Max(corners[0], corners[2]);
                Vector3 shift = offset;
                return new Bounds((min + max) / 2f + shift, max - min);
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            Bounds b = bounds;
            return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }

        public static implicit operator bool(RaycastHit2D hit)
        {
            return hit.collider != null;
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;

        static bool Candidate(Collider2D collider, int layerMask)
        {
            return collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0;
        }

        public static Collider2D OverlapPoint(Vector2 point)
        {
            return OverlapPoint(point, DefaultRaycastLayers);
        }

        public static Collider2D OverlapPoint(Vector2 point, int layerMask)
        {
            foreach (Object o in EngineLoop.FindAll(typeof(Collider2D), false))
            {
                var collider = (Collider2D)o;
                if (Candidate(collider, layerMask) && collider.OverlapPoint(point))
                    return collider;
            }
            return null;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction)
        {
            return Raycast(origin, direction, Mathf.Infinity, DefaultRaycastLayers);
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance)
        {
            return Raycast(origin, direction, distance, DefaultRaycastLayers);
        }

        // The nearest collider along the ray (a zero direction tests the origin alone).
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
                float hit;
                if (collider.OverlapPoint(origin))
                    hit = 0f;
                else if (dir == Vector2.zero || !Enter(collider.bounds, origin, dir, out hit) || hit > distance)
                    continue;
                if (hit < bestDistance)
                {
                    bestDistance = hit;
                    best = new RaycastHit2D { collider = collider, point = origin + dir * hit, distance = hit };
                }
            }
            return best;
        }

        // Where a ray enters a box (the slab method).
        static bool Enter(Bounds box, Vector2 origin, Vector2 dir, out float enter)
        {
            float near = 0f, far = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float lo = box.min[axis], hi = box.max[axis];
                if (Math.Abs(dir[axis]) < 1e-9f)
                {
                    if (origin[axis] < lo || origin[axis] > hi)
                    {
                        enter = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo - origin[axis]) / dir[axis], t2 = (hi - origin[axis]) / dir[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            enter = near;
            return near <= far;
        }
    }
}

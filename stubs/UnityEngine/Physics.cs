// Stand-in for Unity's engine: Physics, RaycastHit, LayerMask, Ray, Rigidbody and BoxCollider. The
// only collision geometry is the scene's box colliders, as axis-aligned boxes (their rotation and
// scale are not applied); with none, a ray hits nothing.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 min => transform.position + center - size * 0.5f;
        internal Vector3 max => transform.position + center + size * 0.5f;
    }

    public static class Physics
    {
        // The nearest box of the mask's layers that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            bool hit = false;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Boxes(layerMask))
            {
                float enter = 0f, exit = best;
                Vector3 normal = Vector3.zero;
                bool through = true;
                for (int axis = 0; axis < 3 && through; axis++)
                {
                    float o = Axis(origin, axis), d = Axis(dir, axis), lo = Axis(box.min, axis), hi = Axis(box.max, axis);
                    if (Mathf.Abs(d) < 1e-8f) { through = o >= lo && o <= hi; continue; }
                    float t0 = (lo - o) / d, t1 = (hi - o) / d;
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > enter) { enter = t0; normal = Vector3.zero; SetAxis(ref normal, axis, -Mathf.Sign(d)); }
                    exit = Mathf.Min(exit, t1);
                    through = enter <= exit;
                }
                // A ray that starts inside a box hits it here at its origin with a zero normal,
                // since enter stays 0; Unity does not detect colliders that contain the ray's
                // origin.
                if (!through || enter >= best) continue;
                best = enter;
                hit = true;
                hitInfo = new RaycastHit { point = origin + dir * enter, normal = normal };
            }
            return hit;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored, here and in CheckCapsule, so every box on the mask's
        /// layers counts; in Unity, Ignore leaves trigger colliders out.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask);

        // Whether a box of the mask's layers comes within radius of the segment from point0 to
        // point1. The distance to a box along the segment is convex, so its least is searched.
        public static bool CheckCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (BoxCollider box in Boxes(layerMask))
            {
                float a = 0f, b = 1f;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = a + (b - a) / 3f, m2 = b - (b - a) / 3f;
                    if (Distance(box, Vector3.LerpUnclamped(point0, point1, m1)) < Distance(box, Vector3.LerpUnclamped(point0, point1, m2))) b = m2;
                    else a = m1;
                }
                if (Distance(box, Vector3.LerpUnclamped(point0, point1, a)) <= radius) return true;
            }
            return false;
        }

        static BoxCollider[] Boxes(int layerMask)
            => Array.FindAll(Object.FindObjectsOfType<BoxCollider>(), b => (layerMask & (1 << b.gameObject.layer)) != 0);

        static float Distance(BoxCollider box, Vector3 p) => (Vector3.Max(box.min, Vector3.Min(box.max, p)) - p).magnitude;

        static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        static void SetAxis(ref Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
        }
    }

    public struct LayerMask
    {
        // Unity's built-in layers, then the game's.
        static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "World" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = Array.IndexOf(layers, name);
                if (layer >= 0 && name != "") mask |= 1 << layer;
            }
            return mask;
        }
    }
}

// Stand-in for Unity's engine: Physics, RaycastHit, LayerMask, Ray and Rigidbody. The stand-in world has no
// collision geometry, so a ray hits nothing.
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
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask);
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

// Stand-in for the game: screen shake, and sounds at a point (not played).
using UnityEngine;

namespace RoR2
{
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;

        /// <summary>
        /// Ignores scaleShakeRadiusWithLocalScale, which the game keeps on the emitter; no camera
        /// is shaken here.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            ShakeEmitter e = go.AddComponent<ShakeEmitter>();
            e.wave = wave;
            e.duration = duration;
            e.radius = radius;
            Destroy(go, duration);
            return e;
        }
    }
}

namespace RoR2.Audio
{
    public static class PointSoundManager
    {
        // Sounds are not played.
        public static void EmitSoundLocal(string soundEvent, Vector3 position) { }
    }
}

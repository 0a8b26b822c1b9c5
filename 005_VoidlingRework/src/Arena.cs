using UnityEngine;

namespace VoidlingRework {
    /// <summary>
    /// The fight's ring: a donut between inner and outer around center, with its floor at groundY.
    /// </summary>
    public class Arena {
        public Vector3 center;
        public float groundY;
        public float inner;
        public float outer;
        /// <summary>
        /// The ring's middle radius.
        /// </summary>
        public float Mid => (inner + outer) * 0.5f;
        /// <summary>
        /// The outer edge, where beams are clipped.
        /// </summary>
        public float Rim => outer;
        public Vector3 CenterAt(float y) { return new Vector3(center.x, y, center.z); }
    }
}

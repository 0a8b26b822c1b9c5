// Stand-in for Unity's engine: UnityEngine.SceneManagement.Scene, the scene a GameObject is in
// (one unnamed scene; none for an asset), and the primitives.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public string name => valid ? "" : null;

        public bool IsValid() => valid;
    }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}

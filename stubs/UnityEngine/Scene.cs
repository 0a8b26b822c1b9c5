// Stand-in for Unity's engine: UnityEngine.SceneManagement.Scene, the scene a GameObject is in
// (none for an asset).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() => valid;
    }
}

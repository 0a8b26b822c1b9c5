// Stand-in for Unity's engine: UnityEngine.Networking; the host plays as the server, and Spawn and Destroy act locally.
namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        public static void Spawn(GameObject obj) { }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}

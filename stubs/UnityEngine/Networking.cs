// Stand-in for Unity's engine: UnityEngine.Networking; the host plays as the server, and Spawn and Destroy act locally.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active = true;

        public static void Spawn(GameObject obj) { }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public class NetworkIdentity : MonoBehaviour
    {
    }

    public static class ClientScene
    {
        // The prefabs that clients can create when the server spawns their instances.
        public static readonly HashSet<GameObject> prefabs = new HashSet<GameObject>();

        public static void RegisterPrefab(GameObject prefab) => prefabs.Add(prefab);
    }
}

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

namespace UnityEngine.Networking
{
    // Values written are read back in order.
    public class NetworkWriter
    {
        internal readonly System.Collections.Generic.List<object> values = new System.Collections.Generic.List<object>();

        public void Write(int value) => values.Add(value);
    }

    public class NetworkReader
    {
        readonly System.Collections.Generic.Queue<object> values;

        public NetworkReader(NetworkWriter writer) { values = new System.Collections.Generic.Queue<object>(writer.values); }

        public int ReadInt32() => (int)values.Dequeue();
    }
}

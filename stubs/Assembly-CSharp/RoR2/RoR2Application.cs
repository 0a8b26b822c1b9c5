// Stand-in for the game: the application, its load and fixed-update events, and the availability of a catalog.
using System;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        // Raised once the game has loaded; the host raises it after the plug-ins start.
        public static Action onLoad;
        public static Action onFixedUpdate;

        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        public void FixedUpdate() => onFixedUpdate?.Invoke();
    }

    public struct ResourceAvailability
    {
        event Action onAvailable;

        public bool available { get; private set; }

        // Runs at once when already available, else when MakeAvailable is called.
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }
}

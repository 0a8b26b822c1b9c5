// Stand-in for the game: what a stage offers to open, buy or clear (chests, barrels, shrines, drones, void seeds' camps).
using UnityEngine;

namespace RoR2
{
    public class BarrelInteraction : MonoBehaviour
    {
        public bool opened;
    }

    public class ChestBehavior : MonoBehaviour
    {
    }

    public class RouletteChestController : MonoBehaviour
    {
    }

    public class OptionChestBehavior : MonoBehaviour
    {
    }

    public class SummonMasterBehavior : MonoBehaviour
    {
    }

    public class ShrineBehavior : MonoBehaviour
    {
        public bool pingable = true;

        public void CallRpcSetPingable(bool isPingable) => pingable = isPingable;
    }

    // A void seed's camp: the monsters it spawns stand around its centre.
    public class CampDirector : MonoBehaviour
    {
        // Raised on the server when the camp's monsters are all killed; a test raises it.
        public static System.Action<CampDirector> onCampClearedServer;

        public Transform campCenterTransform;
        public float campMaximumRadius;
    }
}

// Stand-in for the LocationsOfPrecipitation mod: the plug-in, and the prefab of an Access Node
// mission's controller that it makes for maps that have none.
using BepInEx;
using RoR2;
using UnityEngine;

namespace LOP
{
    [BepInPlugin("JaceDaDorito.LocationsOfPrecipitation", "LocationsOfPrecipitation", "1.0.0")]
    public class LocationsOfPrecipitationPlugin : BaseUnityPlugin
    {
        void Awake() => SetupDLC3AccessNode.Init();
    }

    public static class SetupDLC3AccessNode
    {
        public static GameObject accessNodeMissionController;

        // The prefab sits under an inactive holder, out of the scene until it is copied.
        public static void Init()
        {
            var holder = new GameObject("LOPPrefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            accessNodeMissionController = new GameObject("AccessCodesMissionController");
            accessNodeMissionController.transform.SetParent(holder.transform, false);
            accessNodeMissionController.AddComponent<AccessCodesMissionController>();
        }
    }
}

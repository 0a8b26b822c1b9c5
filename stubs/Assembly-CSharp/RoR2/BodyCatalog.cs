// Stand-in for the game: the body catalog, empty until SetBodyPrefabs fills it.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];

        public static ResourceAvailability availability;

        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            availability.MakeAvailable();
        }
    }
}

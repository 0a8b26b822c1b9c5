// Stand-in for the game: the points of interest of a map and their manager.
using UnityEngine;

namespace RoR2.PointOfInterest
{
    public class PointOfInterest : MonoBehaviour
    {
    }

    public class PointOfInterestManager : MonoBehaviour
    {
        public static PointOfInterestManager Singleton { get; set; }

        public PointOfInterest[] PointsOfInterest { get; set; }
    }
}

// Stand-in for the game: pickups and CHEF's food.
using UnityEngine;

namespace RoR2
{
    public class HealthPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public float flatHealing;
        public float fractionalHealing;

        public void OnTriggerStay(Collider other) { }
    }

    public class ChefFoodPickController : MonoBehaviour
    {
    }
}

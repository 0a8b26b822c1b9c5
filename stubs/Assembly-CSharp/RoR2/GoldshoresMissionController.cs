// Stand-in for the game: the Gilded Coast's mission (where Aurelionite spawns).
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class GoldshoresMissionController : MonoBehaviour
    {
        public static GoldshoresMissionController instance;

        public Transform bossSpawnPosition;
        public ExpansionDef requiredExpansion;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}

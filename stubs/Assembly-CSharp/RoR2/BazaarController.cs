// Stand-in for the game: the bazaar and its Lunar Seers, each of which offers one next stage.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class BazaarController : MonoBehaviour
    {
        public SeerStationController[] seerStations = new SeerStationController[0];
        public Xoroshiro128Plus rng;

        // The seers keep the targets they were given.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUpSeerStations() { }
    }

    public class SeerStationController : MonoBehaviour
    {
        public int targetSceneDefIndex = -1;

        public void SetTargetScene(SceneDef sceneDef) => targetSceneDefIndex = (int)sceneDef.sceneDefIndex;
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;

        public void SetAvailable(bool newAvailable) => available = newAvailable;
    }
}

// Stand-in for the game: the bazaar and its Lunar Seers, each of which offers one next stage; purchases.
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

        public int ReturnTargetSceneDefIndex() => targetSceneDefIndex;

        public void SetTargetScene(SceneDef sceneDef) => targetSceneDefIndex = (int)sceneDef.sceneDefIndex;
    }

    public enum CostTypeIndex { None = -1, Money, LunarCoin }

    // An interactable bought with a cost (money, Lunar Coins), which can be made unavailable.
    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;

        // The SyncVar's setter: the host plays as the server, so it sets the cost locally.
        public int Networkcost { get => cost; set => cost = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
    }
}

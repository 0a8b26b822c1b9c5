// Stand-in for the FathomlessVoidling mod: its plug-in, and the mission controller whose phase 017 reads by name.
using BepInEx;
using UnityEngine;

namespace FathomlessVoidling
{
    [BepInPlugin("com.Nuxlar.FathomlessVoidling", "FathomlessVoidling", "1.0.0")]
    public class FathomlessVoidlingPlugin : BaseUnityPlugin
    {
    }
}

namespace FathomlessVoidling.Controllers
{
    // The Voidling fight's mission; its phase counts from 0.
    public class FathomlessMissionController : MonoBehaviour
    {
        public static FathomlessMissionController instance { get; private set; }

        public int currentPhase;

        public void OnEnable() => instance = this;

        public void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public int GetCurrentPhase() => currentPhase;
    }
}

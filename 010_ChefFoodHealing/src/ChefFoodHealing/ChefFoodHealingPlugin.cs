/*
 * Adds a Harmony prefix to HealthPickup.OnTriggerStay that multiplies the flat and fractional
 * healing of CHEF's food drops by a configured factor. Awake stores the logger and config entry in
 * static fields before patching, because the static prefix reads them. Each pickup gets a Boosted
 * marker on its first check, so its healing is scaled at most once.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ChefFoodHealing
{
    [BepInPlugin("custom.ChefFoodHealing", "ChefFoodHealing", "1.0.0")]
    public class ChefFoodHealingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Marker component whose presence means this pickup has already been checked.
        /// </summary>
        class Boosted : MonoBehaviour { }

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> Mult;

        void Awake()
        {
            Log = Logger;
            Mult = Config.Bind("General", "HealingMultiplier", 5f,
                "Multiplier for the healing of CHEF's passive food drops.");
            new Harmony("custom.ChefFoodHealing").Patch(
                AccessTools.Method(typeof(HealthPickup), "OnTriggerStay"),
                prefix: new HarmonyMethod(typeof(ChefFoodHealingPlugin), "Prefix"));
        }

        static void Prefix(HealthPickup __instance)
        {
            // Errors are only logged, so a failure here never stops the pickup's own trigger
            // logic.
            try
            {
                if (!__instance || __instance.GetComponent<Boosted>()) return;

                GameObject go = __instance.baseObject
                    ? __instance.baseObject
                    : __instance.transform.root.gameObject;
                // A drop counts as food if a ChefFoodPickController is found below or above it, or
                // its name has the prefix.
                bool isFoodDrop = go.GetComponentInChildren<ChefFoodPickController>(true)
                               || go.GetComponentInParent<ChefFoodPickController>()
                               || go.name.StartsWith("ChefFoodPickup", StringComparison.OrdinalIgnoreCase);

                // The marker is added before the food test, so non-food pickups also skip these
                // lookups on later trigger calls.
                __instance.gameObject.AddComponent<Boosted>();
                if (!isFoodDrop) return;

                float multiplier = Mult.Value;
                float flat = __instance.flatHealing, frac = __instance.fractionalHealing;
                // Flat healing 10 with multiplier 5 becomes 50.
                __instance.flatHealing *= multiplier;
                __instance.fractionalHealing *= multiplier;
                Log.LogDebug($"Chef food healing {flat} flat / {frac} fraction -> x{multiplier}");
            }
            catch (Exception e) { Log.LogWarning(e.Message); }
        }
    }
}

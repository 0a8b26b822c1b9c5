/*
 * Loads a BepInEx plugin that binds two config switches and uses Harmony to patch False Son
 * controller methods and the Tampered Heart bonus on CharacterBody. Prefixes on the controller's
 * setup methods overwrite its growth cost fields, a prefix on SetGrowthLevel caps requested levels
 * at 0, and a postfix stops level 0 from being reported as dirty. Result postfixes zero the laser
 * bonus duration, and also the Tampered Heart bonus when the second switch is on. Each patch
 * checks Enabled.Value when it runs, but cost values already overwritten stay in place after it is
 * turned off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System.Reflection;

// Remove False Son's growth effects.
//
// growthStartCost / growthLevelTotalCosts / defaultGrowthLevelCostIncrease are set
// to a value the bank can never reach, so no growth level is ever paid for.
// The growth laser bonus duration is forced to 0.
namespace NoFalseSonGrowth
{
    [BepInPlugin("custom.NoFalseSonGrowth", "NoFalseSonGrowth", "1.0.0")]
    public class NoFalseSonGrowthPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static Harmony patch methods can reach the logger.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> RemoveTamperedHeart;

        //Effectively "never": so far above any plausible bank that a growth level can never be afforded
        private const float Never = 1e30f;

        private void Awake()
        {
            // Must be assigned before the Patch calls below, which log through it.
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "False Son never gains growth levels from bonus max health (no extra Lunar Spike stocks, no longer Laser of the Father, no growth visuals).");
            RemoveTamperedHeart = Config.Bind("General", "AlsoRemoveTamperedHeartBonuses", false,
                "Also remove the Tampered Heart bonus regen / move speed / attack speed / armor.");

            var harmony = new Harmony("custom.NoFalseSonGrowth");
            var controllerType = typeof(FalseSonController);

            // The same prefix runs before three entry points, so the cost fields are overwritten
            // whenever any of them runs.
            Patch(harmony, AccessTools.Method(controllerType, "ExpandGrowthLevelTotalCosts"), nameof(CostsPrefix), null);
            Patch(harmony, AccessTools.Method(controllerType, "OnEnable"), nameof(CostsPrefix), null);
            Patch(harmony, AccessTools.Method(controllerType, "Start"), nameof(CostsPrefix), null);
            Patch(harmony, AccessTools.Method(controllerType, "GetGrowthLaserBonusDuration"), null, nameof(ZeroFloatPostfix));
            Patch(harmony, AccessTools.Method(controllerType, "SetGrowthLevel"), nameof(SetLevelPrefix), null);
            Patch(harmony, AccessTools.Method(controllerType, "IsGrowthLevelDirty"), null, nameof(DirtyPostfix));
            Patch(harmony, AccessTools.Method(typeof(CharacterBody), "ComputeTamperedHeartBonus"), null, nameof(HeartPostfix));
        }

        private static void Patch(Harmony h, MethodInfo original, string pre, string post)
        {
            // A target that is not found is skipped with a warning, labelled by the prefix name
            // or, when there is no prefix, the postfix name.
            if (original == null) { Log.LogWarning("Missing target for " + (pre ?? post)); return; }
            try
            {
                // Errors are caught per patch, so one failed patch does not stop the remaining
                // ones from being applied.
                h.Patch(original,
                    prefix: pre == null ? null : new HarmonyMethod(typeof(NoFalseSonGrowthPlugin), pre),
                    postfix: post == null ? null : new HarmonyMethod(typeof(NoFalseSonGrowthPlugin), post));
            }
            catch (System.Exception e) { Log.LogError("Patch " + original.Name + ": " + e.Message); }
        }

        private static void CostsPrefix(FalseSonController __instance)
        {
            if (!Enabled.Value || !__instance) return;
            __instance.growthStartCost = Never;
            __instance.defaultGrowthLevelCostIncrease = Never;
            // The list may be null; an empty list is left unchanged.
            if (__instance.growthLevelTotalCosts != null)
            {
                for (int i = 0; i < __instance.growthLevelTotalCosts.Count; i++)
                    __instance.growthLevelTotalCosts[i] = Never;
            }
        }

        private static void SetLevelPrefix(FalseSonController __instance, ref int newGrowthLevel)
        {
            if (!Enabled.Value) return;
            // Only positive levels are capped, so a request for 3 becomes 0 while 0 or a negative
            // value passes through.
            if (newGrowthLevel > 0) newGrowthLevel = 0;
        }

        private static void DirtyPostfix(FalseSonController __instance, ref bool __result)
        {
            // Forced false only at level 0; a controller still at level 2 keeps the original
            // result.
            if (Enabled.Value && __instance && __instance.growthLevel == 0) __result = false;
        }

        private static void ZeroFloatPostfix(ref float __result)
        {
            if (Enabled.Value) __result = 0f;
        }

        private static void HeartPostfix(ref float __result)
        {
            // Both switches must be on before the heart bonus is zeroed.
            if (Enabled.Value && RemoveTamperedHeart.Value) __result = 0f;
        }
    }
}

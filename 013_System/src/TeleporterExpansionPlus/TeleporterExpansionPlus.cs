/*
 * Makes a teleporter's charging zone grow exponentially once its boss is dead, with settings read
 * from a config file. The plugin's Awake binds shared static settings and patches
 * HoldoutZoneController.OnEnable so that a ZoneExpander is added to any zone on the same object as
 * a TeleporterInteraction. While enabled, the expander hooks the zone's calcRadius delegate. Its
 * Update checks every gate each frame until all pass, then records a start time and radius once.
 * From then on, CalcRadius scales that radius by a multiplier that grows with time.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace TeleporterExpansionPlus
{
    [BepInPlugin("custom.TeleporterExpansionPlus", "TeleporterExpansionPlus", "1.0.0")]
    public class TeleporterExpansionPlusPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        /// <summary>
        /// Shared with ZoneExpander and null until Awake binds them, so the patch must not run
        /// before this plugin's Awake.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllowEclipse;
        internal static ConfigEntry<bool> BlockWithFocus;
        internal static ConfigEntry<float> SecondsTo8x;
        internal static ConfigEntry<float> MinCharge;
        internal static ConfigEntry<float> MaxMultiplier;
        internal static ConfigEntry<string> DisabledStages;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "After the teleporter boss is killed, the charging teleporter zone keeps expanding.");
            SecondsTo8x = Config.Bind("General", "SecondsTo8x", 42.857143f,
                "Seconds for the zone to grow to 8x its size (original mod: 30; 30% slower: 42.86). Growth continues past that.");
            // CalcRadius applies the cap only when it is above zero, so zero or any negative value
            // means no limit.
            MaxMultiplier = Config.Bind("General", "MaxMultiplier", 0f, "Maximum size multiplier. 0 = no limit.");
            // The original mod starts after 5% of the charge is done.
            MinCharge = Config.Bind("General", "MinimumCharge", 0.05f, "Charge fraction required before expansion can start (original: 0.05).");
            DisabledStages = Config.Bind("General", "DisabledStages", "2",
                "Comma-separated stage numbers (1-5, loop-independent) where the teleporter never expands.");
            AllowEclipse = Config.Bind("General", "AllowInEclipse", false, "Allow expansion on Eclipse difficulties (original default: off).");
            BlockWithFocus = Config.Bind("General", "DisableWithFocusedConvergence", true,
                "No expansion while the team has Focused Convergence (original behaviour).");

            var harmony = new Harmony("custom.TeleporterExpansionPlus");
            // Only a postfix is given, so this runs after every OnEnable, including when a zone is
            // enabled again.
            harmony.Patch(AccessTools.Method(typeof(HoldoutZoneController), "OnEnable"), null,
                new HarmonyMethod(typeof(TeleporterExpansionPlusPlugin), nameof(OnEnablePostfix)));
        }

        // Attach the expander to every charging zone on the teleporter object.
        private static void OnEnablePostfix(HoldoutZoneController __instance)
        {
            // Checking for an existing expander stops a second one from being added when the zone
            // is re-enabled.
            if (!__instance || __instance.GetComponent<ZoneExpander>()) return;
            if (!__instance.GetComponent<TeleporterInteraction>()) return;
            __instance.gameObject.AddComponent<ZoneExpander>();
        }

        internal static bool StageAllowed()
        {
            if (!Run.instance) return false;
            // Maps the count onto 1-5 regardless of loop. For example, stageClearCount 6 gives 6 %
            // 5 + 1 = 2, so the second stage of the second loop matches "2".
            int stageInLoop = Run.instance.stageClearCount % 5 + 1;
            foreach (string s in (DisabledStages.Value ?? string.Empty).Split(','))
            {
                // Entries that do not parse, such as blanks or words, are skipped, so an empty
                // setting disables no stage.
                if (int.TryParse(s.Trim(), out int n) && n == stageInLoop) return false;
            }
            return true;
        }

    }

    public class ZoneExpander : MonoBehaviour
    {
        private HoldoutZoneController zone;
        private TeleporterInteraction tp;
        /// <summary>
        /// Latches at the start of expansion and is never cleared, so the gates in Update stop
        /// being checked once growth begins.
        /// </summary>
        private bool started;
        private float startTime;
        private float startRadius;
        /// <summary>
        /// Guards against a double subscription or an unmatched removal across enable and disable
        /// cycles.
        /// </summary>
        private bool subscribed;

        /// <summary>
        /// Cached once for every instance. If the field is not found it stays null, and BossCleared
        /// falls back to the boss squad check even on the server.
        /// </summary>
        private static FieldInfo monstersClearedField;

        private void Awake()
        {
            zone = GetComponent<HoldoutZoneController>();
            tp = GetComponent<TeleporterInteraction>();
            if (monstersClearedField == null)
                monstersClearedField = AccessTools.Field(typeof(TeleporterInteraction), "monstersCleared");
        }

        private void OnEnable()
        {
            if (zone && !subscribed)
            {
                zone.calcRadius += CalcRadius;
                subscribed = true;
            }
        }

        private void OnDisable()
        {
            if (zone && subscribed)
            {
                zone.calcRadius -= CalcRadius;
                subscribed = false;
            }
        }

        // The server holds the authoritative flag; clients read the replicated
        // boss squad. Either one flips when the last boss is killed.
        private bool BossCleared()
        {
            if (NetworkServer.active && monstersClearedField != null)
            {
                // If the reflective read or the cast throws, control falls through to the squad
                // check below.
                try { return (bool)monstersClearedField.GetValue(tp); }
                catch { }
            }
            try
            {
                return tp.bossGroup && tp.bossGroup.combatSquad && tp.bossGroup.combatSquad.memberCount == 0;
            }
            catch { return false; }
        }

        private void Update()
        {
            if (started || !TeleporterExpansionPlusPlugin.Enabled.Value || !tp || !zone || !Run.instance) return;
            // Expansion needs the charge to be strictly above MinimumCharge.
            if (!tp.isCharging || tp.chargeFraction <= TeleporterExpansionPlusPlugin.MinCharge.Value) return;
            if (!TeleporterExpansionPlusPlugin.StageAllowed()) return;
            // Blocks Eclipse1 and every difficulty index above it.
            if (!TeleporterExpansionPlusPlugin.AllowEclipse.Value && Run.instance.selectedDifficulty >= DifficultyIndex.Eclipse1) return;
            if (TeleporterExpansionPlusPlugin.BlockWithFocus.Value &&
                Util.GetItemCountForTeam(zone.chargingTeam, RoR2Content.Items.FocusConvergence.itemIndex, true, true) > 0) return;
            if (!BossCleared()) return;

            started = true;
            startTime = Time.time;
            // The floor keeps startRadius * mult from being zero when the zone starts with no
            // radius.
            startRadius = Mathf.Max(0.01f, zone.currentRadius);
        }

        // size(t) = 8^(t/SecondsTo8x), so the 8x point lands at SecondsTo8x seconds.
        private void CalcRadius(ref float radius)
        {
            if (!started) return;

            float t = Time.time - startTime;
            // The floor stops a division by zero or by a negative setting.
            float secondsTo8x = Mathf.Max(0.1f, TeleporterExpansionPlusPlugin.SecondsTo8x.Value);
            // This is 8^(t/secondsTo8x). For example, with 42.857 seconds, t = 21.43 gives about 2.83x
            // and t = 85.71 gives 64x.
            float mult = Mathf.Exp(Mathf.Log(8f) * t / secondsTo8x);

            float cap = TeleporterExpansionPlusPlugin.MaxMultiplier.Value;
            // For example, with cap 4, the multiplier of 8 reached at secondsTo8x is held at 4.
            if (cap > 0f) mult = Mathf.Min(mult, cap);
            // Stops Exp from reaching float infinity as t grows without bound.
            mult = Mathf.Min(mult, 100000f); // safety cap

            // The handler only enlarges the radius: any larger value already produced for this
            // call is kept.
            radius = Mathf.Max(radius, startRadius * mult);
        }
    }
}

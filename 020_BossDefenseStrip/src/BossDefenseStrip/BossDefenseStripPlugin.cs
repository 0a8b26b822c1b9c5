/*
 * Removes barrier, and optionally shield, from player bodies at two boss moments, acting only on
 * the server. Harmony postfixes on EntityStateMachine.SetState and CharacterBody.RecalculateStats
 * drive it. SetState sets or clears a Providence-fight flag from encounter state names. When
 * Mithrix enters SpellChannelExitState, it strips every living player at once and again 0.3 and
 * 1.0 seconds later. RecalculateStats compares each player's cursePenalty with the value stored at
 * that body's previous recalculation and, on a rise during the Providence fight, strips that body
 * one frame later. Each stage start clears the flag and the stored penalties.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.ProvidenceBossEncounter;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BossDefenseStrip
{
    [BepInPlugin("custom.BossDefenseStrip", "BossDefenseStrip", "1.0.0")]
    public class BossDefenseStripPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static BossDefenseStripPlugin Instance;

        internal static ConfigEntry<bool> EchoEnabled;
        internal static ConfigEntry<bool> EchoShield;
        internal static ConfigEntry<bool> EchoBarrier;
        internal static ConfigEntry<bool> MithrixEnabled;
        internal static ConfigEntry<bool> MithrixShield;

        // Echo of Providence fight detection
        private static bool providenceFight = false;

        // cursePenaltyGetter via reflection (in case accessors aren't publicized)
        private static MethodInfo cursePenaltyGetter;
        /// <summary>
        /// Last cursePenalty seen per body; a body's first recalculation only records a baseline
        /// and never strips.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastCurse = new Dictionary<CharacterBody, float>();

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            EchoEnabled = Config.Bind("EchoOfProvidence", "StripOnCurse", true,
                "During the Echo of Providence fight, every time a player is cursed (loses max HP) their defenses below are removed.");
            EchoBarrier = Config.Bind("EchoOfProvidence", "RemoveBarrier", true, "Remove all barrier.");
            EchoShield = Config.Bind("EchoOfProvidence", "RemoveShield", true, "Remove all shield.");

            MithrixEnabled = Config.Bind("Mithrix", "StripBarrierAfterItemSteal", true,
                "Mithrix (and Umbral Mithrix) removes all barrier from players right after he takes their items in phase 4.");
            MithrixShield = Config.Bind("Mithrix", "AlsoRemoveShield", false, "Also remove shield at that moment.");

            var harmony = new Harmony("custom.BossDefenseStrip");
            harmony.Patch(AccessTools.Method(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState)),
                postfix: new HarmonyMethod(typeof(BossDefenseStripPlugin), nameof(SetStatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(BossDefenseStripPlugin), nameof(RecalcPostfix)));

            // May be null if the property is not found; RecalcPostfix then uses a constant 1, so
            // it never sees a rise.
            cursePenaltyGetter = AccessTools.PropertyGetter(typeof(CharacterBody), "cursePenalty");

            // Resets per stage so penalties stored for old bodies or a finished fight don't carry
            // over.
            Stage.onStageStartGlobal += _ => { providenceFight = false; lastCurse.Clear(); };
        }

        private static void SetStatePostfix(EntityState newState)
        {
            // Only the server changes health values; clients return at once.
            if (newState == null || !NetworkServer.active) return;
            var fn = newState.GetType().FullName;

            // Providence encounter detection
            if (fn.StartsWith("EntityStates.Missions.ProvidenceBossEncounter.", System.StringComparison.Ordinal))
            {
                // Example: a state named ProvidenceBossEncounter.Phase2 leaves "Phase2" and sets
                // the flag; the four listed names clear it; any other name in that namespace
                // leaves the flag unchanged.
                string sub = fn.Substring("EntityStates.Missions.ProvidenceBossEncounter.".Length);
                if (sub.StartsWith("Phase", System.StringComparison.Ordinal)) providenceFight = true;
                else if (sub == "BossDeath" || sub == "EncounterFinished" || sub == "PreEncounter" || sub == "MapStart")
                    providenceFight = false;
                return;
            }

            // Mithrix: item thief animation ends
            if (fn == "EntityStates.BrotherMonster.SpellChannelExitState" && MithrixEnabled.Value)
            {
                // MithrixEnabled.Value is always true here, so barrier is stripped; shield follows
                // its own setting.
                StripAllPlayers(MithrixEnabled.Value, MithrixShield.Value);
                // also a bit later in case the thievery is visually delayed
                if (Instance) Instance.StartCoroutine(DelayedStrip());
            }
        }

        private static IEnumerator DelayedStrip()
        {
            yield return new WaitForSeconds(0.3f);
            StripAllPlayers(true, MithrixShield.Value);
            // The waits add up, so the two delayed strips land 0.3 and 1.0 seconds after the state
            // change.
            yield return new WaitForSeconds(0.7f);
            StripAllPlayers(true, MithrixShield.Value);
        }

        private static void StripAllPlayers(bool barrier, bool shield)
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                // Only bodies on the player team are touched; destroyed entries are skipped.
                if (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) continue;
                Strip(body, barrier, shield);
            }
        }

        private static void Strip(CharacterBody body, bool barrier, bool shield)
        {
            var hc = body ? body.healthComponent : null;
            if (!hc || !hc.alive) return;
            // Each value is written only when positive, through the Network-prefixed setters
            // rather than the plain fields.
            if (barrier && hc.barrier > 0f) hc.Networkbarrier = 0f;
            if (shield && hc.shield > 0f) hc.Networkshield = 0f;
        }

        /// <summary>
        /// Backup for a missed encounter flag: true if any living body's catalog name starts with
        /// Providence and contains neither Shadow nor Mine.
        /// </summary>
        private static bool ProvidenceAlive()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                var name = BodyCatalog.GetBodyName(body.bodyIndex);
                if (name != null && name.StartsWith("Providence", System.StringComparison.Ordinal)
                    && name.IndexOf("Shadow", System.StringComparison.Ordinal) < 0
                    && name.IndexOf("Mine", System.StringComparison.Ordinal) < 0)
                    return true;
            }
            return false;
        }

        private static void RecalcPostfix(CharacterBody __instance)
        {
            // Needs the server, the Echo option and a player-team body before any curse is read.
            if (!NetworkServer.active || !EchoEnabled.Value || !__instance ||
                !__instance.teamComponent || __instance.teamComponent.teamIndex != TeamIndex.Player) return;
            try
            {
                // With no getter, curse stays 1 and no increase is ever seen.
                float curse = cursePenaltyGetter != null ? (float)cursePenaltyGetter.Invoke(__instance, null) : 1f;
                // The new value is stored before the comparison, so each call compares with the
                // previous one. Example: prev 1.0 and curse 1.25 gives 1.25 > 1.0001, so a strip
                // follows; a repeat 1.25 does nothing.
                bool had = lastCurse.TryGetValue(__instance, out var prev);
                lastCurse[__instance] = curse;
                // only react to increases (losses)
                if (!had || curse <= prev + 0.0001f) return;
                // only in Echo fight
                if (!providenceFight && !ProvidenceAlive()) return;

                // defer to the next frame
                if (Instance) Instance.StartCoroutine(StripNextFrame(__instance));
            }
            catch (System.Exception e) { Log.LogWarning(e.Message); }
        }

        /// <summary>
        /// Strips one frame after the recalculation, reading the barrier and shield options at that
        /// time.
        /// </summary>
        private static IEnumerator StripNextFrame(CharacterBody body)
        {
            yield return null;
            Strip(body, EchoBarrier.Value, EchoShield.Value);
        }
    }
}

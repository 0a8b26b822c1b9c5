/*
 * A per-body component that keeps a capped, decaying amount in extra: Add raises it, FixedUpdate
 * drains it at a configured rate, and Refresh records the pushed value and asks the body to
 * recalculate stats.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using RoR2;
using RoR2.Mecanim;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace BossSuperArmor
{
    // Accumulate-and-decay extra armor. Stats are recalculated when the stored amount changes.
    public class StormboundArmor : MonoBehaviour {
        public float extra;
        /// <summary>
        /// Value of extra at the last Refresh, used to limit how often stats are recalculated.
        /// </summary>
        float applied;
        CharacterBody body;
        bool disabled;
        void Awake() {
            body = GetComponent<CharacterBody>();
        }
        public void Add(float v) {
            if (disabled) return;
            // The configured cap clamps the sum; with cap 100, extra 90 and v 20, extra becomes
            // 100.
            extra = Mathf.Min(Stormbound.ExtraCap.Value, extra + v);
            Refresh();
        }
        /// <summary>
        /// Add is ignored until Enable runs; Enable does not restore the cleared amount.
        /// </summary>
        public void Disable() { disabled = true; extra = 0f; Refresh(); }
        public void Enable() { disabled = false; }
        void FixedUpdate() {
            if (extra <= 0f) {
                if (applied != 0f) Refresh();
                return;
            }
            extra = Mathf.Max(0f, extra - Stormbound.ExtraDecay.Value * Time.fixedDeltaTime);
            // Stats are only recalculated after extra drifts at least 4 from the last pushed
            // value, or reaches zero. With decay 10 per second and a 0.02 step, that is every 20
            // ticks.
            if (Mathf.Abs(extra - applied) >= 4f || extra == 0f) Refresh();
        }
        void Refresh() {
            applied = extra;
            if (body) body.RecalculateStats();
        }
    }
}

/*
 * Holds a decaying armor value for a weak-point group: Add raises it from health lost, FixedUpdate
 * drains it, and Refresh makes weak-point bodies recalculate stats.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.SolusWing;
using UnityEngine;
namespace BossSuperArmor {
    public class WeakPointArmorPool : MonoBehaviour {
        public float value;
        float applied;
        SolusWingWeakPointsController controller;
        public float Total { get { return value; } }
        void Awake() { controller = GetComponent<SolusWingWeakPointsController>(); }
        public float GroupMaxHealth(HealthComponent fallback) {
            float sum = 0f; int n = 0;
            if (controller) {
                List<CharacterBody> ws = controller.WeakpointBodies;
                for (int i = 0; i < ws.Count; i++) { CharacterBody b = ws[i]; if (b && b.healthComponent) { sum += b.healthComponent.fullCombinedHealth; n++; } }
                // Scales up when fewer bodies are live than totalWeakPoints; e.g. two of four at
                // 500 each gives 1000 × 2 = 2000.
                if (n > 0 && controller.totalWeakPoints > n) sum *= controller.totalWeakPoints / (float)n;
            }
            if (sum <= 0f && fallback) sum = fallback.fullCombinedHealth;
            return sum;
        }
        public void Add(float percentLost) {
            if (percentLost <= 0f) return;
            // Adds 30 per stack per unit lost, clamped to the non-negative cap; e.g. 0.1 with 2
            // stacks adds 6.
            value = Mathf.Min(Mathf.Max(0f, Stormbound.AdaptiveCap.Value), value + percentLost * 30f * Mathf.Max(0, Stormbound.AdaptiveStacks.Value));
            Refresh();
        }
        void FixedUpdate() {
            if (value <= 0f) { if (applied != 0f) Refresh(); return; }
            value = Mathf.Max(0f, value - 40f * Time.fixedDeltaTime);
            // Drains 40 per second but recalculates only once drift from applied reaches 4, or at
            // zero.
            if (Mathf.Abs(value - applied) >= 4f || value == 0f) Refresh();
        }
        void Refresh() {
            applied = value;
            if (!controller) return;
            List<CharacterBody> ws = controller.WeakpointBodies;
            for (int i = 0; i < ws.Count; i++) { CharacterBody b = ws[i]; if (b) b.RecalculateStats(); }
        }
    }
}

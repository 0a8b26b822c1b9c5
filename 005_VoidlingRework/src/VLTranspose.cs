/*
 * Two boss entity states that hide the body and move it with teleports. In VLTranspose, the server
 * picks hop points on the arena donut around the target, marks each with a timed sphere, then
 * teleports through them on a fixed schedule while the model and hurtboxes are off, each landing
 * adding an implosion burst. Optional SelfPizza barrages can follow. Only hops and pizzas are
 * serialized, so clients derive the same hide and show times. VLTeleportCenter hides the boss,
 * moves it to the arena center at 0.5 s and ends at 0.9 s.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace VoidlingRework
{
    //Arena hops and optional pizza barrage.
    public class VLTranspose : BaseState
    {
        /// <summary>
        /// Number of teleports; values below 1 are raised to 1 in OnEnter.
        /// </summary>
        public int hops;
        /// <summary>
        /// Number of SelfPizza barrages fired after the last hop; 0 or less fires none.
        /// </summary>
        public int pizzas;

        /// <summary>
        /// Hop positions in visit order; filled only on the server, so it stays empty on clients.
        /// </summary>
        private List<Vector3> points = new List<Vector3>();
        private int pizzasFired;
        private float lastHopTime;
        private CharacterModel model;
        private HurtBoxGroup hurtBoxes;
        private Animator animator;
        private bool hidden;
        private float hideAt;
        private float showAt;
        private float duration;
        private int hopsDone;

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(hops);
            writer.Write(pizzas);
        }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            hops = reader.ReadInt32();
            pizzas = reader.ReadInt32();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Clamping keeps the timing math and the hop loop valid; with 1 hop, points holds only
            // the spot near the target.
            if (hops < 1) hops = 1;

            Transform mt = GetModelTransform();
            if (mt)
            {
                model = mt.GetComponent<CharacterModel>();
                hurtBoxes = mt.GetComponent<HurtBoxGroup>();
                animator = mt.GetComponent<Animator>();
            }

            float telegraph = VoidlingReworkPlugin.THopTelegraph.Value;
            float iv = VoidlingReworkPlugin.THopInterval.Value;
            hideAt = Mathf.Max(0f, telegraph - 0.15f);
            // Worked example with telegraph 1, interval 0.5 and 3 hops: hideAt 0.85, last hop at
            // 2, showAt 2.35, duration 2.45. Adding 2 pizzas with delay 0.5 and interval 0.3
            // stretches the duration to 2 + 0.5 + 0.3 + 0.5 = 3.3.
            showAt = telegraph + (hops - 1) * iv + 0.35f;
            duration = showAt + 0.1f;
            lastHopTime = telegraph + (hops - 1) * iv;
            if (pizzas > 0)
                duration = Mathf.Max(duration, lastHopTime + VoidlingReworkPlugin.TPizzaDelay.Value
                                              + (pizzas - 1) * VoidlingReworkPlugin.TPizzaInterval.Value + 0.5f);

            if (NetworkServer.active)
            {
                VLController ctrl = GetComponent<VLController>();
                if (ctrl) ctrl.RefreshArena();
                // The fallback arena spans 0 to 1000 around the feet, so the picks are barely
                // limited.
                Arena a = ctrl ? ctrl.arena : new Arena { center = characterBody.footPosition, groundY = characterBody.footPosition.y, inner = 0, outer = 1000 };

                CharacterBody target = VoidlingReworkPlugin.PickTarget(characterBody);
                Vector3 tgt = target ? target.footPosition : characterBody.footPosition;
                float far = VoidlingReworkPlugin.TFarDistance.Value;
                float near = VoidlingReworkPlugin.TNearDistance.Value;

                List<Vector3> pos = new List<Vector3>();
                // The position at near distance is picked first but appended last to points, so
                // the final landing is the one close to the target. The other hops are passed the
                // positions already chosen.
                Vector3 firstPos = VoidlingReworkPlugin.PickOnDonut(a, tgt, near);
                pos.Add(firstPos);
                for (int i = 0; i < hops - 1; i++)
                {
                    Vector3 p = VoidlingReworkPlugin.PickOnDonut(a, tgt, far * UnityEngine.Random.Range(0.6f, 1.6f), pos);
                    pos.Add(p);
                    points.Add(p);
                }
                points.Add(firstPos);

                for (int i = 0; i < points.Count; i++)
                    VoidlingReworkPlugin.FxSphere(points[i], VoidlingReworkPlugin.TImplosionRadius.Value, telegraph + i * iv);
            }

            Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
        }

        //Fade boss out
        private void Hide()
        {
            // The hidden flag pairs each counter increment with exactly one decrement in Show,
            // even when Show runs again from OnExit.
            if (hidden) return;
            hidden = true;
            if (model) model.invisibilityCount++;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter++;
            if (rigidbodyMotor) rigidbodyMotor.enabled = false;
        }

        //Fade boss back in
        private void Show()
        {
            if (!hidden) return;
            hidden = false;
            if (model) model.invisibilityCount--;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter--;
            if (rigidbodyMotor) rigidbodyMotor.enabled = true;
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);

            // The dissolve overlay is cosmetic, so any failure building it is swallowed.
            if (animator && VoidlingReworkPlugin.DissolveMat)
            {
                try
                {
                    TemporaryOverlayInstance ov = TemporaryOverlayManager.AddOverlay(animator.gameObject);
                    ov.duration = 1f;
                    ov.destroyComponentOnEnd = true;
                    ov.originalMaterial = VoidlingReworkPlugin.DissolveMat;
                    ov.inspectorCharacterModel = model;
                    ov.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                    ov.animateShaderAlpha = true;
                    if (model) ov.AddToCharacterModel(model);
                }
                catch { }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Runs on server and client alike, since both compute hideAt and showAt from the
            // serialized hop count.
            if (!hidden && fixedAge >= hideAt && fixedAge < showAt) Hide();

            if (NetworkServer.active && points.Count > 0)
            {
                float telegraph = VoidlingReworkPlugin.THopTelegraph.Value;
                float iv = VoidlingReworkPlugin.THopInterval.Value;
                VLHazards hz = GetComponent<VLHazards>();
                // A while loop rather than an if lets one slow frame perform every hop whose
                // scheduled time has already passed.
                while (hopsDone < points.Count && fixedAge >= telegraph + hopsDone * iv)
                {
                    Vector3 p = points[hopsDone];
                    VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.BlinkEffect, characterBody.corePosition, 40f);
                    VoidlingReworkPlugin.Teleport(characterBody, p);
                    float r = VoidlingReworkPlugin.TImplosionRadius.Value;
                    VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.ImplosionEffect, p, r);
                    if (hz) hz.AddBurst(0f, p, r, null);
                    hopsDone++;
                }
            }

            if (hidden && fixedAge >= showAt) Show();

            // Pizzas wait until every hop is done. Each fires at last hop + delay + n * interval,
            // and pizzasFired is raised before the call, so a throwing barrage is logged and not
            // retried.
            if (NetworkServer.active && pizzas > 0 && hopsDone >= points.Count)
                while (pizzasFired < pizzas && fixedAge >= lastHopTime + VoidlingReworkPlugin.TPizzaDelay.Value
                                                       + pizzasFired * VoidlingReworkPlugin.TPizzaInterval.Value)
                {
                    pizzasFired++;
                    try { VLLib.SelfPizza(Ctx.For(characterBody), (int)VoidlingReworkPlugin.TPizzaLines.Value); }
                    catch (System.Exception ex) { VoidlingReworkPlugin.Log.LogWarning("Transpose pizza: " + ex.Message); }
                }

            if (NetworkServer.active && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Show here restores visibility, hurtboxes and motor if the state ends while still hidden.
        /// </summary>
        public override void OnExit() { Show(); base.OnExit(); }
        /// <summary>
        /// Only death-priority interrupts can cut the sequence short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }

    //Skips to the center, hidden, phased
    public class VLTeleportCenter : BaseState
    {
        private CharacterModel model;
        private HurtBoxGroup hurtBoxes;
        private bool done;
        private bool hidden;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform mt = GetModelTransform();
            if (mt) { model = mt.GetComponent<CharacterModel>(); hurtBoxes = mt.GetComponent<HurtBoxGroup>(); }
            // Hiding starts at entry unconditionally, and OnExit undoes the counters once through
            // this flag.
            hidden = true;
            if (model) model.invisibilityCount++;
            if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter++;
            if (rigidbodyMotor) rigidbodyMotor.enabled = false;
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
            if (NetworkServer.active)
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.BlinkEffect, characterBody.corePosition, 75f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The done flag makes the single center teleport happen at the first server frame at
            // or after 0.5 s.
            if (NetworkServer.active && !done && fixedAge >= 0.5f)
            {
                done = true;
                VLController c = GetComponent<VLController>();
                if (c)
                {
                    c.RefreshArena();
                    // Without a VLController, the boss stays where it was but is still hidden
                    // until exit.
                    VoidlingReworkPlugin.Teleport(characterBody, c.arena.CenterAt(c.arena.groundY));
                }
            }
            if (NetworkServer.active && fixedAge >= 0.9f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (hidden)
            {
                hidden = false;
                if (model) model.invisibilityCount--;
                if (hurtBoxes) hurtBoxes.hurtBoxesDeactivatorCounter--;
            }
            // The motor is re-enabled whether or not the counters were still held.
            if (rigidbodyMotor) rigidbodyMotor.enabled = true;
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", gameObject);
            if (NetworkServer.active)
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.BlinkEffect, characterBody.corePosition, 75f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}

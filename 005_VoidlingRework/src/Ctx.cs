/*
 * Gathers what a boss action needs from one CharacterBody: its VLHazards, the arena from its
 * VLController, and its team. The arena is read once in For, while the other members read live
 * body state on each call.
 */
using RoR2;
using UnityEngine;

namespace VoidlingRework
{
    //Snapshot of state actions need.
    public class Ctx
    {
        public CharacterBody body;
        public GameObject go { get { return body.gameObject; } }
        public VLHazards hz;
        public Arena arena;
        public float BeamY { get { return arena.groundY + VoidlingReworkPlugin.BeamHeight.Value; } } 
        public TeamIndex team { get { return body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Void; } }
        public static Ctx For(CharacterBody b)
        {
            Ctx c = new Ctx { body = b, hz = b.GetComponent<VLHazards>() };
            VLController ctrl = b.GetComponent<VLController>();
            // Without a VLController, the arena is a fallback donut centered on the body's feet,
            // 60 to 220 units out.
            c.arena = ctrl ? ctrl.arena : new Arena { center = b.footPosition, groundY = b.footPosition.y, inner = 60, outer = 220 };
            return c;
        }
        //Projectile origin at eye
        public Vector3 EyePos()
        {
            try
            {
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                ChildLocator loc = model ? model.GetComponent<ChildLocator>() : null;
                Transform t = loc ? loc.FindChild("EyeProjectileCenter") : null;
                if (t) return t.position;
            }
            catch { }
            // A missing model, locator or child, or an exception while looking them up, falls back
            // to the body's core position.
            return body.corePosition;
        }
        //Horizontal facing
        public Vector3 Forward()
        {
            Vector3 f = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // Flatten the aim. A nearly vertical aim leaves almost nothing, so the body's
            // flattened forward is used instead, and world forward if that is also degenerate.
            f.y = 0; if (f.sqrMagnitude < 0.01f) f = body.transform.forward; f.y = 0;
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }
        public CharacterBody Target() { return VoidlingReworkPlugin.PickTarget(body); }
        public Vector3 TargetFoot() { CharacterBody t = Target(); return t ? t.footPosition : arena.center + VoidlingReworkPlugin.Dir(UnityEngine.Random.Range(0f, 360f)) * arena.Mid; }
        //Random point on donut
        public Vector3 RandomOnDonut(float margin)
        {
            float ang = UnityEngine.Random.Range(0f, 360f);
            // The upper bound is kept at least 1 above the lower. With inner 60, outer 220 and
            // margin 10, the radius is 70 to 210. With margin 100, it is 160 to max(161, 120) =
            // 161.
            float r = UnityEngine.Random.Range(arena.inner + margin, Mathf.Max(arena.inner + margin + 1f, arena.outer - margin));
            return VoidlingReworkPlugin.Ground(arena.center + VoidlingReworkPlugin.Dir(ang) * r, arena.groundY);
        }
    }
}

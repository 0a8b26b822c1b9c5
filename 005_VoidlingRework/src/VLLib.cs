/*
 * Static helpers that build the boss's attack shapes. Each reads its tuning from config entries
 * through P at call time, picks ground points from the target, the body or the arena geometry
 * carried by the Ctx, and spawns telegraph visuals through VoidlingReworkPlugin's Fx methods. When
 * the context's hz is present, the same shape is also registered there as a laser or a delayed
 * burst, and the visuals for the moment of impact go in the burst's delegate. Pizza and summon
 * helpers fire projectiles through ProjectileManager or spawn masters through DirectorCore, so
 * they need those singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

using RoR2.Navigation;

namespace VoidlingRework
{
    public static class VLLib
    {
        /// <summary>
        /// Reads the entry's Value on every call, so a changed config setting applies to the next
        /// ability use without caching.
        /// </summary>
        private static float P(ConfigEntry<float> c) => c.Value;

        // ---------- visual helpers ----------

        public static void Portal(Vector3 p, float s) => VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.PortalEffect, p, s);

        /// <summary>
        /// FxLaser and AddLaser receive identical arguments with motion 0, one sweep and no extra,
        /// so the drawn beam and the registered one stay in step; note that `to` is passed before
        /// `from` in both.
        /// </summary>
        public static void StaticLaser(Ctx c, Vector3 from, Vector3 to, float radius, float warn, float fire, bool sounds)
        {
            VoidlingReworkPlugin.FxLaser(0, to, from, radius, warn, fire, sounds, false, 1, false, 0f);
            if (c.hz) c.hz.AddLaser(0, to, from, radius, warn, fire, 1, 0f);
        }

        /// <summary>
        /// Builds a vertical beam from 300 above g to 40 below it, e.g. g.y = 10 gives a beam from
        /// y 310 down to y -30.
        /// </summary>
        public static void Pillar(Ctx c, Vector3 g, float radius, float warn, float fire, bool sounds)
            => StaticLaser(c, g + Vector3.up * 300f, g + Vector3.up * -40f, radius, warn, fire, sounds);

        /// <summary>
        /// The motion number selects the path kind, and the meaning of start and extra depends on
        /// it: Grid, Wander, Spiral and GiantPizza pass packed parameter vectors in start rather
        /// than points.
        /// </summary>
        public static void Motion(Ctx c, int motion, Vector3 origin, Vector3 start,
                                  float radius, float warn, float fire, bool sounds,
                                  int sweeps = 1, bool hideWarn = false, float extra = 0f)
        {
            VoidlingReworkPlugin.FxLaser(motion, origin, start, radius, warn, fire, sounds, false, sweeps, hideWarn, extra);
            if (c.hz) c.hz.AddLaser(motion, origin, start, radius, warn, fire, sweeps, extra);
        }

        // ---------- shared ability shapes ----------

        public static void RainShot(Ctx c, int v)
        {
            Vector3 fwd = c.Forward();
            // Sideways axis for scattering the spawn point; if fwd were vertical this cross
            // product would be zero and the sideways spread would vanish.
            Vector3 perp = Vector3.Cross(Vector3.up, fwd).normalized;
            // The shot origin floats 40 to 60 units ahead of the eye, up to 75 to either side and
            // up to 30 up or down.
            Vector3 o = c.EyePos() + fwd * UnityEngine.Random.Range(40f, 60f) + perp * UnityEngine.Random.Range(-75f, 75f)
                        + Vector3.up * UnityEngine.Random.Range(-30f, 30f);

            CharacterBody t = c.Target();
            Vector3 dest;
            if (t)
            {
                // Only variant 0 can aim straight at the target's core; otherwise the shot lands
                // on ground within RainVariance of the target's feet.
                if (v == 0 && UnityEngine.Random.value < P(VoidlingReworkPlugin.RainDirectChance))
                    dest = t.corePosition;
                else
                {
                    Vector2 e = UnityEngine.Random.insideUnitCircle * P(VoidlingReworkPlugin.RainVariance);
                    dest = VoidlingReworkPlugin.Ground(t.footPosition + new Vector3(e.x, 0f, e.y), c.arena.groundY);
                }
            }
            else dest = c.arena.center;

            float warn = P(VoidlingReworkPlugin.RainDelay);
            float rr = P(VoidlingReworkPlugin.RainRadius);

            VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.SmallPortalEffect, o, 1f);
            VoidlingReworkPlugin.FxSphere(dest, rr, warn, true);
            // A thin 2-unit beam from the portal to the landing point plays over the same warn
            // time as the sphere, linking the two telegraphs.
            VoidlingReworkPlugin.FxLaser(0, dest, o, 2f, warn, 0.15f, false, true, 1, false, 0f);

            // The burst uses the same warn, point and radius as the sphere telegraph; without hz
            // only the visuals play.
            if (c.hz) c.hz.AddBurst(warn, dest, rr, delegate
            {
                VoidlingReworkPlugin.FxTracer(o, dest);
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.RainExplosion, dest, rr);
            });
        }

        public static void CrushMeteor(Ctx c)
        {
            CharacterBody t = c.Target();
            Vector3 baseP = t ? t.footPosition : c.arena.center;
            bool onTarget = UnityEngine.Random.value < P(VoidlingReworkPlugin.CrushTargetChance);
            // A hit roll scatters within a quarter of CrushSpread (e.g. 20 gives at most 5 units);
            // a miss scatters within CrushMissSpread.
            Vector2 e = UnityEngine.Random.insideUnitCircle * (onTarget ? P(VoidlingReworkPlugin.CrushSpread) * 0.25f : P(VoidlingReworkPlugin.CrushMissSpread));
            Vector3 ground = VoidlingReworkPlugin.Ground(baseP + new Vector3(e.x, 0f, e.y), c.arena.groundY);

            // The rock starts 50 to 75 above the eye and up to 100 away on each horizontal axis.
            Vector3 fall = c.EyePos() + new Vector3(UnityEngine.Random.Range(-100f, 100f), UnityEngine.Random.Range(50f, 75f), UnityEngine.Random.Range(-100f, 100f));
            float travel = P(VoidlingReworkPlugin.CrushTravel);
            float rr = P(VoidlingReworkPlugin.CrushRadius);

            Portal(fall, 8f);
            // Rock flight time, telegraph lifetime and burst delay all equal CrushTravel, so the
            // impact lands as the warning ends.
            VoidlingReworkPlugin.FxRock(fall, ground, travel, P(VoidlingReworkPlugin.CrushRockScale), false);
            VoidlingReworkPlugin.FxSphere(ground, rr, travel, false);

            if (c.hz) c.hz.AddBurst(travel, ground, rr, delegate { VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.ImplosionEffect, ground, rr); });
        }

        public static void LaserBurstShot(Ctx c, bool finale, float radiusMult, float minOff, float maxOff)
        {
            CharacterBody t = c.Target();
            Vector3 dest;
            if (t)
            {
                // With maxOff above 0 the point sits on a ring between minOff and maxOff from the
                // feet (min 5, max 10 gives 5 to 10 units); otherwise it scatters within 3 units.
                Vector2 e = maxOff > 0f ? UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(minOff, maxOff) : UnityEngine.Random.insideUnitCircle * 3f;
                dest = VoidlingReworkPlugin.Ground(t.footPosition + new Vector3(e.x, 0f, e.y), c.arena.groundY);
            }
            else dest = c.RandomOnDonut(10f);

            Vector3 from = c.EyePos();
            float warn = P(VoidlingReworkPlugin.LBTelegraph);
            float rr = (finale ? P(VoidlingReworkPlugin.LBFinaleRadius) : P(VoidlingReworkPlugin.LBRadius)) * radiusMult;

            VoidlingReworkPlugin.FxSphere(dest, rr, warn, false);
            VoidlingReworkPlugin.FxLaser(0, dest, from, finale ? 6f : 3f, warn, 0.05f, false, false, 1, false, 0f);

            // Owner and damage are captured now, so the delegate uses the cast-time damage even if
            // the body's damage changes during the telegraph.
            GameObject owner = c.go;
            float dmg = c.body.damage;

            // Unlike RainShot this returns early, but only after the telegraph visuals have
            // already spawned.
            if (!c.hz) return;
            c.hz.AddBurst(warn, dest, rr, delegate
            {
                GameObject tracer = (finale && VoidlingReworkPlugin.TracerBig) ? VoidlingReworkPlugin.TracerBig : VoidlingReworkPlugin.TracerEffect;
                // Each effect call in the delegate is wrapped separately, so one failing effect
                // does not stop the explosion, flash or puddle that follow.
                if (tracer) { try { EffectManager.SpawnEffect(tracer, new EffectData { origin = dest, start = from }, true); } catch { } }
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.RainExplosion, dest, rr);

                if (VoidlingReworkPlugin.MultiBeamMuzzle && owner) { try { EffectManager.SimpleMuzzleFlash(VoidlingReworkPlugin.MultiBeamMuzzle, owner, "EyeProjectileCenter", true); } catch { } }

                // The puddle needs the finale shot, the LBPuddle setting, the prefab, the manager
                // and a live owner; its damage is floored at 1.
                if (finale && VoidlingReworkPlugin.LBPuddle.Value && VoidlingReworkPlugin.PuddlePrefab && ProjectileManager.instance && owner)
                {
                    try
                    {
                        ProjectileManager.instance.FireProjectile(VoidlingReworkPlugin.PuddlePrefab, dest + Vector3.up,
                            Quaternion.identity, owner, Mathf.Max(1f, dmg), 0f, false, DamageColorIndex.Default, null);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Lanes run parallel to dir, spaced Maze2Spacing apart sideways and centred on the target
        /// shifted by shift lanes. Count 5 gives k from -2 to 2, while count 4 gives -2 to 1, one
        /// extra lane on the negative side. Lanes whose line misses the rim circle are skipped, and
        /// only lane 0 plays sounds, so a skipped lane 0 means a silent set.
        /// </summary>
        public static void MazeSet(Ctx c, Vector3 dir, float warn, float fire, float shift, int count, bool sounds)
        {
            // Every lane is flattened to c.BeamY, not to c.arena.groundY.
            float groundY = c.BeamY; Vector3 cen = c.arena.CenterAt(groundY); float rr = c.arena.Rim;
            Vector3 tp = c.TargetFoot(); tp.y = groundY;
            // dir turned 90 degrees in the horizontal plane, the axis along which lanes are
            // spaced.
            Vector3 side = new Vector3(-dir.z, 0f, dir.x);
            float spacing = P(VoidlingReworkPlugin.Maze2Spacing), beam = P(VoidlingReworkPlugin.MazeRadius);
            int half = count / 2;
            for (int k = -half; k < count - half; k++)
            {
                Vector3 p = tp + side * (spacing * (k + shift));
                if (!VoidlingReworkPlugin.Chord(cen, rr, p, dir, out Vector3 a, out Vector3 b)) continue;
                a.y = groundY; b.y = groundY;
                Portal(a, 12f);
                StaticLaser(c, a, b, beam, warn, fire, sounds && k == 0);
            }
        }

        // Pizza lines from `centers` points around the target. Line angles randomised
        // per point so overlapping bursts do not interleave into dead gaps.
        public static void PizzaBurst(Ctx c, GameObject prefab, int lines, int centers)
        {
            CharacterBody t = c.Target();
            // Returns silently without a target, prefab or projectile manager.
            if (!t || !prefab || !ProjectileManager.instance) return;
            Vector3 cen = VoidlingReworkPlugin.Ground(t.footPosition, c.arena.groundY);
            float off = P(VoidlingReworkPlugin.PizzaOffset);
            // The first four offsets are square corners, then the target point itself, then three
            // points at 1.4 times the offset.
            Vector3[] offs =
            {
                new Vector3(-off, 0f, -off), new Vector3(off, 0f, -off), new Vector3(-off, 0f, off), new Vector3(off, 0f, off),
                new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1.4f * off), new Vector3(0f, 0f, -1.4f * off), new Vector3(1.4f * off, 0f, 0f)
            };
            // Centers are taken from the front of the table, so 3 uses only three corners and 5
            // adds the target point; values are clamped to 1 through 8.
            centers = Mathf.Clamp(centers, 1, offs.Length);
            lines = Mathf.Max(1, lines);
            // Lines spread evenly from the body's forward direction, e.g. 6 lines are 60 degrees
            // apart.
            float step = 360f / lines;
            Vector3 baseFwd = c.Forward();
            float dmg = c.body.damage * P(VoidlingReworkPlugin.PizzaDamage);
            for (int i = 0; i < centers; i++)
            {
                Vector3 at = cen + offs[i];
                // One jitter is drawn per centre and shared by all its lines, so each fan rotates
                // as a whole.
                float jitter = UnityEngine.Random.Range(-10f, 10f);
                for (int k = 0; k < lines; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(step * k + jitter, Vector3.up) * baseFwd;
                    ProjectileManager.instance.FireProjectile(prefab, at, Util.QuaternionSafeLookRotation(dir),
                        c.go, dmg, 300f, false, DamageColorIndex.Default, null);
                }
            }
        }

        // Rotating ult pizza lines fired out from the body's feet.
        public static void SelfPizza(Ctx c, int lines)
        {
            // One randomly chosen rotating prefab is used for every line of this call.
            GameObject pz = RotatingPizza();
            if (!pz || !ProjectileManager.instance) return;
            Vector3 origin = VoidlingReworkPlugin.Ground(c.body.footPosition, c.arena.groundY);
            lines = Mathf.Max(1, lines);
            float step = 360f / lines;
            // A random base yaw with even steps, e.g. 4 lines at base 30 fire at 30, 120, 210 and
            // 300 degrees.
            float baseYaw = UnityEngine.Random.Range(0f, 360f);
            float dmg = c.body.damage * P(VoidlingReworkPlugin.PizzaDamage);
            for (int k = 0; k < lines; k++)
            {
                Vector3 dir = VoidlingReworkPlugin.Dir(baseYaw + step * k);
                ProjectileManager.instance.FireProjectile(pz, origin, Util.QuaternionSafeLookRotation(dir),
                    c.go, dmg, 300f, false, DamageColorIndex.Default, null);
            }
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", c.go);
        }

        /// <summary>
        /// Even odds between the left-turning and right-turning prefabs.
        /// </summary>
        public static GameObject RotatingPizza() => UnityEngine.Random.value < 0.5f ? VoidlingReworkPlugin.UltLeft : VoidlingReworkPlugin.UltRight;

        // Static pizza line in a random direction through a random arena point.
        public static void RandomPizzaLine(Ctx c)
        {
            // Needs the static prefab and the manager; the line passes through a random point from
            // RandomOnDonut(5f) with a random heading.
            if (!VoidlingReworkPlugin.UltStatic || !ProjectileManager.instance) return;
            Vector3 pos = c.RandomOnDonut(5f);
            Vector3 dir = VoidlingReworkPlugin.Dir(UnityEngine.Random.Range(0f, 360f));
            ProjectileManager.instance.FireProjectile(VoidlingReworkPlugin.UltStatic, pos, Util.QuaternionSafeLookRotation(dir),
                c.go, c.body.damage * P(VoidlingReworkPlugin.PizzaDamage), 300f, false, DamageColorIndex.Default, null);
        }

        // ---------- summons ----------

        // Tops the living summons up to n on the arena mid ring, all team-forced.
        public static void Summon(Ctx c, SpawnCard card, int n)
        {
            // Dead or null masters are pruned first, then only the shortfall is spawned: n 4 with
            // 1 alive runs i from 0 to 2, three spawns. Without a VLController nothing is counted
            // or tracked, so each call spawns all n.
            if (!card || !DirectorCore.instance) return;
            var ctrl = c.body.GetComponent<VLController>();
            int current = 0;
            if (ctrl)
            {
                ctrl.summons.RemoveAll(m => !m || !m.GetBody());
                current = ctrl.summons.Count;
            }
            float baseYaw = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < n && current + i < n; i++)
            {
                // Ring slots are spaced by 360/n even when fewer are spawned, so a partial top-up
                // fills only the first slots from a random start angle.
                Vector3 at = VoidlingReworkPlugin.Ground(c.arena.center + VoidlingReworkPlugin.Dir(baseYaw + i * 360f / n) * c.arena.Mid, c.arena.groundY);
                // The portal plays whether or not the spawn then succeeds.
                Portal(at, 8f);
                try
                {
                    var req = new DirectorSpawnRequest(card,
                        new DirectorPlacementRule
                        { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = at, minDistance = 0f, maxDistance = 25f },
                        RoR2Application.rng)
                    { teamIndexOverride = c.team, ignoreTeamMemberLimit = true };
                    GameObject spawned = DirectorCore.instance.TrySpawnObject(req);
                    if (spawned && ctrl) ctrl.summons.Add(spawned.GetComponent<CharacterMaster>());
                }
                catch (Exception e) { VoidlingReworkPlugin.Log.LogWarning("Summon: " + e.Message); }
            }
            // Plays even when no summon was needed.
            Util.PlaySound("Play_voidRaid_snipe_shoot_final", c.go);
        }

        // ---------- meteor helpers ----------

        // Telegraph circle + falling rock. shake adds extra impact effects on landing.
        public static void GiantMeteorAt(Ctx c, Vector3 pp, float r, float warn, bool shake)
        {
            VoidlingReworkPlugin.FxSphere(pp, r, warn, false);
            // The rock starts 350 above the point, offset up to 120 horizontally.
            Vector2 e = UnityEngine.Random.insideUnitCircle * 120f;
            Vector3 from = pp + new Vector3(e.x, 350f, e.y);
            // Rock size follows r/240 clamped to 0.4 through 1: r 120 gives half scale, r 60 is
            // raised to 0.4.
            VoidlingReworkPlugin.FxRock(from, pp, warn, P(VoidlingReworkPlugin.MeteorRockScale) * Mathf.Clamp(r / 240f, 0.4f, 1f), shake);
            Portal(from, 30f);
            if (!c.hz) return;
            c.hz.AddBurst(warn, pp, r, delegate
            {
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.ImplosionEffect, pp, r);
                VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.MeteorImpact, pp, r);
                // MeteorBoomCount is truncated to an int, so 2.9 plays two extra impacts.
                if (shake)
                    for (int k = 0; k < (int)P(VoidlingReworkPlugin.MeteorBoomCount); k++)
                        VoidlingReworkPlugin.FxVanilla(VoidlingReworkPlugin.DiabloImpact, pp, r);
            });
        }

        // Pillar centred on the arena mid-ring; fireMult scales its fire time.
        public static void CirclePillar(Ctx c, float ang, float fireMult, bool sounds)
        {
            // Half the ring width plus margin, times the size multiplier: inner 50, outer 150,
            // margin 10, mult 1 gives radius 60.
            float radius = ((c.arena.outer - c.arena.inner) * 0.5f + P(VoidlingReworkPlugin.CircleMargin)) * P(VoidlingReworkPlugin.CircleSizeMult);
            Vector3 g = c.arena.center + VoidlingReworkPlugin.Dir(ang) * c.arena.Mid; g.y = c.arena.groundY;
            Pillar(c, g, radius, P(VoidlingReworkPlugin.CircleWarn), P(VoidlingReworkPlugin.CirclePillarTime) * fireMult, sounds);
        }

        public static void GiantLaser(Ctx c, Vector3 d, float warn, float fire, bool sounds)
        {
            Vector3 side = new Vector3(-d.z, 0f, d.x);
            // The beam's radius is half the outer value plus 12 (outer 200 gives 112), and its
            // axis is offset sideways by half the outer value from the centre.
            float outerW = c.arena.outer, radius = outerW * 0.5f + 12f;
            Vector3 cen = c.arena.CenterAt(c.arena.groundY), chord = cen + side * (outerW * 0.5f);
            // Clipped against a circle enlarged by the beam radius so the ends clear the arena; if
            // that fails, endpoints are placed outer + radius along d on both sides of the axis
            // point.
            if (!VoidlingReworkPlugin.Chord(cen, c.arena.Rim + radius, chord, d, out Vector3 a, out Vector3 b))
            { a = chord - d * (outerW + radius); b = chord + d * (outerW + radius); }
            a.y = c.arena.groundY; b.y = c.arena.groundY;
            Portal(a, 40f); Portal(b, 40f);
            StaticLaser(c, a, b, radius, warn, fire, sounds);
        }

        // Crossing parallel-lane sweeps; rotating lanes also turn at the configured rate.
        public static void Grid(Ctx c, bool rotating, int sweeps, float warn, float perSweep)
        {
            int n = Mathf.Max(1, (int)P(VoidlingReworkPlugin.GridLanes));
            // 2n lanes span -w to w with pitch w/n; each lane's half width is the larger of half
            // GridWidth and 0.6 pitch, times GridSizeMult. With w 100 and n 4, pitch is 25 and
            // lanes sit at -87.5, -62.5 through 87.5.
            float w = c.arena.outer, pitch = 2f * w / (2 * n), g = Mathf.Max(P(VoidlingReworkPlugin.GridWidth) * 0.5f, pitch * 0.6f) * P(VoidlingReworkPlugin.GridSizeMult), far = w + g + 10f;
            float total = perSweep * sweeps;
            float ang = rotating ? UnityEngine.Random.Range(0f, 360f) : 0f;
            // Rotating grids start at a random angle and turn at GridRotate in a random direction.
            float rot = rotating ? P(VoidlingReworkPlugin.GridRotate) * (UnityEngine.Random.value < 0.5f ? -1f : 1f) : 0f;
            Vector3 cy = c.arena.CenterAt(c.arena.groundY);
            bool first = true;
            for (int i = 0; i < 2 * n; i++)
            {
                float p = -w + pitch * (i + 0.5f);
                // Even and odd lanes start from opposite sides, so neighbouring lanes sweep in
                // opposite directions.
                bool fa = i % 2 == 0;
                if (rotating)
                {
                    // Motion 5 packs the lane offset, the signed far value and the angle into
                    // start; the second call uses -p and ang + 90 so its set crosses the first.
                    Motion(c, 5, cy, new Vector3(p, fa ? -far : far, ang), g, warn, total, first, sweeps, false, rot);
                    Motion(c, 5, cy, new Vector3(-p, fa ? -far : far, ang + 90f), g, warn, total, false, sweeps, false, rot);
                }
                else
                {
                    // Static lanes: one runs along z at x = p, its partner along x at z = p, each
                    // for the whole sweeps duration; only the very first call plays sounds.
                    Motion(c, 4, cy + new Vector3(p, 0, fa ? -far : far), cy + new Vector3(p, 0, fa ? far : -far), g, warn, total, first, sweeps);
                    Motion(c, 4, cy + new Vector3(fa ? -far : far, 0, p), cy + new Vector3(fa ? far : -far, 0, p), g, warn, total, false, sweeps);
                }
                first = false;
            }
        }

        // n lasers wandering in the mid-arena band, each firing for the full duration.
        public static void Wander(Ctx c, int n, float warn, float fire, float radius)
        {
            Vector3 center = c.arena.CenterAt(c.arena.groundY);
            for (int i = 0; i < n; i++)
            {
                float g = UnityEngine.Random.Range(0f, 1000f);
                // Motion 6 gets the band bounds inner + 0.3 radius and outer - 0.3 radius plus a
                // random third value drawn per laser; only the first laser plays sounds.
                Motion(c, 6, center, new Vector3(c.arena.inner + radius * 0.3f, c.arena.outer - radius * 0.3f, g),
                    radius, warn, fire, i == 0);
            }
        }

        // n spiral lasers evenly spaced around center
        public static void Spiral(Ctx c, Vector3 center, int n, float a0, float sign, float warn, float dur)
        {
            Vector3 away = c.arena.center - center; away.y = 0;
            // Adding the centre's distance from the arena centre keeps the end beyond the boundary
            // even for an off-centre spiral.
            float far = c.arena.outer + away.magnitude + 10f; // land well past the boundary
            // Total sweep in degrees, e.g. 1.5 turns with sign -1 gives -540.
            float turns = P(VoidlingReworkPlugin.SpiralTurns) * 360f * sign;
            for (int k = 0; k < n; k++)
                Motion(c, 2, center, new Vector3(far, a0 + k * 360f / n, turns), P(VoidlingReworkPlugin.SpiralRadius), warn, dur, k == 0, hideWarn: k != 0);
        }

        // Evenly spaced rotating giant lasers around the arena centre.
        public static void GiantPizza(Ctx c, bool reverse)
        {
            float warn = P(VoidlingReworkPlugin.GPizzaWarn);
            float rot = P(VoidlingReworkPlugin.GPizzaRotationTime);
            // Degrees per second, e.g. rotation time 10 gives 36; a non-positive time gives no
            // rotation.
            float deg = rot > 0 ? 360f / rot : 0f;
            float ramp = Mathf.Max(0f, P(VoidlingReworkPlugin.GPizzaRamp));
            // The reverse variant uses motion 8 with the ramp as extra and runs two rotations plus
            // two ramps (rot 10, ramp 2 gives 24); otherwise it lasts GPizzaDuration.
            float duration = reverse ? (rot * 2 + ramp * 2) : P(VoidlingReworkPlugin.GPizzaDuration);

            int n = Mathf.Max(1, (int)P(VoidlingReworkPlugin.GPizzaCount));
            float ang = UnityEngine.Random.Range(0f, 360f);
            Vector3 cen = c.arena.CenterAt(c.BeamY);
            float rr = c.arena.Rim;

            int motion = reverse ? 8 : 3;
            int sweeps = 1;
            for (int i = 0; i < n; i++)
            {
                float g = ang + i * 360f / n;
                Portal(cen + VoidlingReworkPlugin.Dir(g) * rr, 12f);
                Motion(c, motion, cen, new Vector3(rr, g, deg), P(VoidlingReworkPlugin.GPizzaRadius),
                    warn, duration, i == 0, sweeps, false,
                    reverse ? ramp : 0f);
            }
        }
        // Average ground position of the enemies in the most crowded 45 degree sector of the arena.
        public static Vector3 BestSector(Ctx c)
        {
            List<CharacterBody> live = VoidlingReworkPlugin.Enemies(c.team, true);
            // Falls back to the second enemy query when the first finds none, and to a random
            // arena point when both are empty.
            if (live.Count == 0) live = VoidlingReworkPlugin.Enemies(c.team, false);
            if (live.Count == 0) return c.RandomOnDonut(10f);
            var sectors = new List<CharacterBody>[8];
            for (int i = 0; i < 8; i++) sectors[i] = new List<CharacterBody>();
            foreach (CharacterBody e in live)
            {
                Vector3 r = e.footPosition - c.arena.center;
                // Bearing from +z toward +x in degrees, so an enemy at x 1, z 1 is at 45 and falls
                // in sector 1; the clamp keeps a bearing of exactly 360 in range.
                float y = Mathf.Atan2(r.x, r.z) * Mathf.Rad2Deg; if (y < 0) y += 360f;
                sectors[Mathf.Clamp((int)(y / 45f), 0, 7)].Add(e);
            }
            int max = sectors.Max(x => x.Count);
            List<int> best = Enumerable.Range(0, 8).Where(sector => sectors[sector].Count == max).ToList();
            // Ties between equally crowded sectors are broken at random; the chosen list is never
            // empty because max is at least 1.
            List<CharacterBody> list = sectors[best[UnityEngine.Random.Range(0, best.Count)]];
            Vector3 avg = Vector3.zero;
            foreach (CharacterBody x in list) avg += x.footPosition;
            avg /= list.Count;
            return VoidlingReworkPlugin.Ground(avg, c.arena.groundY);
        }
    }
}

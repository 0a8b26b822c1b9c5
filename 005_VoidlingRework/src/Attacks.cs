/*
 * Runs a boss's attack patterns and its end-of-fight sequence. VLAttack is an entity state that
 * turns its networked kind into an Atk and plays charge and release animations and sounds on every
 * peer. Only on the server does it set a duration and launch one-shot effects in Begin, then fire
 * timed volleys from Tick until fixedAge reaches that duration. An exception in Begin or Tick is
 * logged and cuts the duration short, so the state still ends. The three game-over states run in a
 * chain: a 3 second wait, a stage change to the "voidoutro" scene behind a black fade, then a wait
 * for the outro cutscene to finish.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.GameOver;
using HG;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;
namespace VoidlingRework
{
/// <summary>
/// The member's integer value is what kind carries across the network, so moving members changes
/// which attack a given kind selects.
/// </summary>
public enum Atk
{
    /// <summary>
    /// Members with no case in Begin, such as Disillusion, the Transpose entries and the Vacuum
    /// entries, get the default 0.1 second duration, and Tick fires nothing for them.
    /// </summary>
    Disillusion, Transpose1, Transpose2, Transpose3, LaserBurst, SpinBeam, Vacuum, Crush, PortalBeams, Maze, GiantMeteor, LaserCircle, Maze2, Spiral, Pizza, SpinBeam2, GiantMeteor2, LaserCircle2, PortalBeams2, GiantLaserPizza, Pizza2, LaserGrid, LaserCircle3, SummonJailers, PortalBeams3, Pizza3, LaserBurst2, LaserBurst3, Vacuum2, Vacuum3, Crush2, Crush3, Maze3, SpinBeam3, Spiral2, Summon, GiantLaser, GiantLaser2, LaserGrid2, GiantLaserPizza2, SafeZone, RandomPizza, Singularity, NeedleBurst, SuperLaserBurst, QuadMeteors, RandomLasers, SpinBeamPizza, VanillaLaserBurst
}

/// <summary>
/// One attack as an entity state: kind picks the pattern, and the same class drives both the
/// animations seen by clients and the spawning done on the server.
/// </summary>
public class VLAttack : BaseState
{
    /// <summary>
    /// Must be set before OnEnter, which casts it to Atk without a range check; a value with no
    /// matching case ends up in Begin's default branch.
    /// </summary>
    public int kind;
    /// <summary>
    /// Begin can rewrite this, turning Summon into SummonJailers, so later checks see the upgraded
    /// attack.
    /// </summary>
    Atk atk;
    /// <summary>
    /// Assigned only on the server, in OnEnter.
    /// </summary>
    Ctx ctx;
    bool server;
    /// <summary>
    /// Begin replaces this default with each attack's total length; FixedUpdate returns to the main
    /// state once fixedAge reaches it.
    /// </summary>
    float duration = 1f;
    /// <summary>
    /// count is how many volleys Tick has fired, and each Tick loop fires while count is below its
    /// total and t has passed the next scheduled time, so a long frame fires several catch-up
    /// volleys at once; animCount indexes the laser burst's charge and fire steps, two per shot.
    /// </summary>
    int count, count2, animCount;
    bool released;
    /// <summary>
    /// a0 holds the random start angle for LaserCircle and Spiral but the second meteor's drop time
    /// for GiantMeteor2; sign is a rotation direction of +1 or -1; v0 is the chosen sector point
    /// for GiantMeteor2 and the spiral center for Spiral.
    /// </summary>
    float a0, sign;
    Vector3 v0;

    bool IsLB => atk == Atk.LaserBurst || atk == Atk.LaserBurst2 || atk == Atk.LaserBurst3;
    bool IsCrush => atk == Atk.Crush || atk == Atk.Crush2 || atk == Atk.Crush3;
    bool IsRain => atk == Atk.PortalBeams || atk == Atk.PortalBeams2 || atk == Atk.PortalBeams3;
    bool IsPizza => atk == Atk.Pizza || atk == Atk.Pizza2 || atk == Atk.Pizza3;
    float MazeWarnFor => atk == Atk.Maze3 ? P(VoidlingReworkPlugin.Maze3Warn) : atk == Atk.Maze2 ? P(VoidlingReworkPlugin.Maze2Warn) : P(VoidlingReworkPlugin.MazeWarn);
    /// <summary>
    /// The multiplier scales both the number of crush meteors and the length of the crush window;
    /// tier 1 uses 1.
    /// </summary>
    float CrushMult => atk == Atk.Crush3 ? P(VoidlingReworkPlugin.Crush3Mult) : atk == Atk.Crush2 ? P(VoidlingReworkPlugin.Crush2Mult) : 1f;

    /// <summary>
    /// OnDeserialize must read kind in the same place, after the base data, for the stream to line
    /// up.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(kind); }
    public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); kind = reader.ReadInt32(); }
    /// <summary>
    /// Reads the live config value on every call, so editing an entry during an attack changes
    /// timings computed afterwards.
    /// </summary>
    static float P(ConfigEntry<float> c) => c.Value;

    public override void OnEnter()
    {
        base.OnEnter();
        atk = (Atk)kind;
        server = NetworkServer.active;
        // The charge time is passed as the length the suck animation is stretched to, so the
        // release in FixedUpdate lands when the animation finishes.
        if (IsCrush) PlayAnimation("Body", "SuckEnter", "Suck.playbackRate", P(VoidlingReworkPlugin.CrushCharge), 0f);
        if (IsRain) { PlayAnimation("Gesture", "ChargeMultiBeam", "MultiBeam.playbackRate", P(VoidlingReworkPlugin.RainCharge), 0f); Util.PlaySound("Play_voidRaid_snipe_chargeUp", gameObject); }
        if (IsPizza || atk == Atk.RandomPizza) Util.PlaySound("Play_moonBrother_blueWall_active_loop", gameObject);
        // Clients stop here, so ctx stays unset on them; Begin and Tick must only run where server
        // is true.
        if (!server) return;
        ctx = Ctx.For(characterBody);
        // When Begin throws, a 0.1 second duration makes the state end almost at once instead of
        // running an attack with no setup.
        try { Begin(); } catch (Exception e) { VoidlingReworkPlugin.Log.LogError($"Begin {atk}: {e}"); duration = 0.1f; }
    }

    public override void OnExit()
    {
        // Stops the loop started in OnEnter; the Summon rewrite in Begin never touches the pizza
        // attacks, so start and stop stay paired.
        if (IsPizza || atk == Atk.RandomPizza) Util.PlaySound("Stop_moonBrother_blueWall_active_loop", gameObject);
        base.OnExit();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // released makes the release animation and sound play only once, on the first tick after the
        // charge time.
        if (IsCrush && !released && fixedAge >= P(VoidlingReworkPlugin.CrushCharge)) { released = true; PlayAnimation("Body", "SuckExit", "Suck.playbackRate", 3.3f, 0f); Util.PlaySound("Play_voidRaid_snipe_shoot", gameObject); }
        if (IsLB)
        {
            // Shot count is truncated from the config value and kept at least 1, the same as in
            // Begin and Tick.
            int shots = Mathf.Max(1, (int)P(VoidlingReworkPlugin.LBShots));
            float tele = P(VoidlingReworkPlugin.LBTelegraph), per = tele + P(VoidlingReworkPlugin.LBDelay);
            // Steps alternate charge then fire. With telegraph 1 and delay 0.5, per is 1.5, so the
            // steps play at 0, 1.0, 1.5, 2.5 and so on; several steps can play in one frame if
            // time has jumped.
            while (animCount < shots * 2)
            {
                int n = animCount / 2; bool fire = (animCount & 1) == 1;
                float when = n * per + (fire ? tele : 0f);
                if (fixedAge < when) break;
                if (fire) { PlayAnimation("Gesture", "FireMultiBeamFinale", "MultiBeam.playbackRate", 1f, 0f); Util.PlaySound("Play_voidRaid_snipe_shoot", gameObject); }
                else { PlayAnimation("Gesture", "ChargeMultiBeam", "MultiBeam.playbackRate", tele, 0f); Util.PlaySound("Play_voidRaid_snipe_chargeUp", gameObject); }
                animCount++;
            }
        }
        if (server)
        {
            // A Tick exception sets duration to 0, so the check below ends the state on the same
            // frame.
            try { Tick(fixedAge); } catch (Exception e) { VoidlingReworkPlugin.Log.LogError($"Tick {atk}: {e}"); duration = 0f; }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Only a Death-level interrupt can break the attack off before its duration runs out.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

    /// <summary>
    /// Sets the duration for every attack as the sum of its timings plus a short tail, fires the
    /// attacks that need one call up front, and picks the random values Tick reuses.
    /// </summary>
    void Begin()
    {
        Arena arena = ctx.arena;
        switch (atk)
        {
            case Atk.LaserBurst:
            case Atk.LaserBurst2:
            case Atk.LaserBurst3:
                // With 3 shots, telegraph 1 and delay 0.5 this gives 3 * 1.5 + 0.5 = 5 seconds,
                // covering the last fire step at 4.0.
                duration = Mathf.Max(1, (int)P(VoidlingReworkPlugin.LBShots)) * (P(VoidlingReworkPlugin.LBTelegraph) + P(VoidlingReworkPlugin.LBDelay)) + 0.5f;
                break;
            case Atk.Crush:
            case Atk.Crush2:
            case Atk.Crush3:
                // Covers the charge, the meteor window that Tick spreads CrushCount meteors
                // across, and the travel time of the last meteor.
                duration = P(VoidlingReworkPlugin.CrushCharge) + P(VoidlingReworkPlugin.CrushDuration) * CrushMult + P(VoidlingReworkPlugin.CrushTravel) + 0.5f;
                break;
            case Atk.PortalBeams:
            case Atk.PortalBeams2:
            case Atk.PortalBeams3:
                duration = P(VoidlingReworkPlugin.RainCharge) + P(VoidlingReworkPlugin.RainDuration) + P(VoidlingReworkPlugin.RainDelay) + 0.3f;
                break;
            case Atk.Maze:
            case Atk.Maze2:
            case Atk.Maze3:
                duration = P(VoidlingReworkPlugin.MazeWaves) * (MazeWarnFor + P(VoidlingReworkPlugin.MazeFire)) + 0.5f;
                break;
            case Atk.GiantMeteor:
            {
                float w = P(VoidlingReworkPlugin.MeteorWarn);
                duration = w + 0.8f;
                // Single meteor placed at once at the sector BestSector returns; Tick has no case
                // for it.
                VLLib.GiantMeteorAt(ctx, VLLib.BestSector(ctx), P(VoidlingReworkPlugin.MeteorRadius), w, true);
                VoidlingReworkPlugin.FxTimer(arena.center, 0f, w, 2);
                Util.PlaySound("Play_voidRaid_snipe_shoot", gameObject);
                break;
            }
            case Atk.GiantMeteor2:
            {
                float w = P(VoidlingReworkPlugin.MeteorWarn);
                v0 = VLLib.BestSector(ctx);
                VLLib.GiantMeteorAt(ctx, v0, P(VoidlingReworkPlugin.MeteorRadius), w, true);
                // a0 is when Tick drops the mirrored second meteor. With warn 4 and lead 1, a0 is
                // 3 and duration is 3 + 4 + 0.8 = 7.8, matching the timer's a0 + w.
                duration = (a0 = Mathf.Max(0f, w - P(VoidlingReworkPlugin.Meteor2Lead))) + w + 0.8f;
                VoidlingReworkPlugin.FxTimer(arena.center, 0f, a0 + w, 3);
                Util.PlaySound("Play_voidRaid_snipe_shoot", gameObject);
                break;
            }
            case Atk.QuadMeteors:
            {
                // Warning time never drops below 1 second. With warn 4, reduce 1.5, 3 sets and
                // interval 2, w is 2.5 and duration is 2 * 2 + 2.5 + 0.8 = 7.3, since the last set
                // starts at (sets - 1) * interval.
                float w = Mathf.Max(1f, P(VoidlingReworkPlugin.MeteorWarn) - P(VoidlingReworkPlugin.QuadWarnReduce));
                duration = (Mathf.Max(1f, P(VoidlingReworkPlugin.QuadSets)) - 1f) * P(VoidlingReworkPlugin.QuadInterval) + w + 0.8f;
                break;
            }
            case Atk.LaserCircle:
            case Atk.LaserCircle2:
                // The start angle and direction are kept for Tick, so every pillar of this attack
                // steps from the same place the same way.
                a0 = UnityEngine.Random.Range(0f, 360f); sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                duration = P(VoidlingReworkPlugin.CircleLapTime) * Mathf.Max(1f, P(VoidlingReworkPlugin.CircleLaps)) + P(VoidlingReworkPlugin.CircleWarn) + P(VoidlingReworkPlugin.CirclePillarTime) + 0.5f;
                break;
            case Atk.Spiral:
            case Atk.Spiral2:
            {
                a0 = UnityEngine.Random.Range(0f, 360f); sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // The spiral center is fixed at the boss's feet, flattened to arena ground height,
                // so every set shares it even if the body moves.
                v0 = new Vector3(characterBody.footPosition.x, arena.groundY, characterBody.footPosition.z);
                float sets = atk == Atk.Spiral2 ? P(VoidlingReworkPlugin.Spiral2Sets) : P(VoidlingReworkPlugin.SpiralSets);
                float delay = atk == Atk.Spiral2 ? P(VoidlingReworkPlugin.Spiral2Delay) : P(VoidlingReworkPlugin.SpiralSecondDelay);
                // The last set starts (sets - 1) * delay after the first; warn and duration then
                // cover that set.
                duration = (Mathf.Max(1f, sets) - 1f) * delay + P(VoidlingReworkPlugin.SpiralWarn) + P(VoidlingReworkPlugin.SpiralDuration) + 0.5f;
                break;
            }
            case Atk.Pizza:
            case Atk.Pizza2:
            case Atk.Pizza3:
            case Atk.RandomPizza:
                // Pizza3 runs two passes, which Tick also uses, so its time is doubled.
                duration = P(VoidlingReworkPlugin.PizzaDuration) * (atk == Atk.Pizza3 ? 2f : 1f) + 1f;
                break;
            case Atk.SummonJailers:
            case Atk.Summon:
            {
                VLController ctrl = GetComponent<VLController>();
                // In controller phase 3 or later, a plain summon is upgraded; because atk itself
                // changes, both the card and the count below switch to the jailer values.
                if (atk == Atk.Summon && ctrl && ctrl.phase >= 3) atk = Atk.SummonJailers;
                VLLib.Summon(ctx, atk == Atk.Summon ? VoidlingReworkPlugin.SummonCard : VoidlingReworkPlugin.JailerCard, (int)P(atk == Atk.Summon ? VoidlingReworkPlugin.SummonCount : VoidlingReworkPlugin.JailerCount));
                duration = 2f;
                break;
            }
            case Atk.GiantLaser:
            case Atk.GiantLaser2:
            {
                Vector3 d = VoidlingReworkPlugin.Dir(UnityEngine.Random.Range(0f, 360f));
                float w = P(VoidlingReworkPlugin.GLWarn), f = P(VoidlingReworkPlugin.GLFire);
                VLLib.GiantLaser(ctx, d, w, f, true);
                // (-d.z, 0, d.x) is d turned 90 degrees about the vertical axis, so GiantLaser2
                // fires a cross.
                if (atk == Atk.GiantLaser2) VLLib.GiantLaser(ctx, new Vector3(-d.z, 0, d.x), w, f, false);
                duration = w + f + 0.5f;
                break;
            }
            case Atk.GiantLaserPizza:
            case Atk.GiantLaserPizza2:
                VLLib.GiantPizza(ctx, atk == Atk.GiantLaserPizza2);
                // The second variant's length is two rotation times plus two ramp times, where a
                // negative ramp counts as zero.
                duration = P(VoidlingReworkPlugin.GPizzaWarn) + (atk == Atk.GiantLaserPizza2 ? 2f * P(VoidlingReworkPlugin.GPizzaRotationTime) + 2f * Mathf.Max(0f, P(VoidlingReworkPlugin.GPizzaRamp)) : P(VoidlingReworkPlugin.GPizzaDuration)) + 0.5f;
                break;
            case Atk.LaserGrid:
            case Atk.LaserGrid2:
            {
                float w = P(VoidlingReworkPlugin.GridWarn);
                int sweeps = Mathf.Max(1, (int)P(VoidlingReworkPlugin.GridSweeps));
                float dur = P(VoidlingReworkPlugin.GridDuration);
                VLLib.Grid(ctx, atk == Atk.LaserGrid2, sweeps, w, dur);
                // Warning once, then every sweep lasts dur; sweeps is truncated and kept at least
                // 1.
                duration = w + dur * sweeps + 0.5f;
                break;
            }
            case Atk.SafeZone:
            {
                float r = P(VoidlingReworkPlugin.SafeRadius), ft = P(VoidlingReworkPlugin.SafeTime);
                Vector3 c = ctx.RandomOnDonut(r * 0.5f);
                VoidlingReworkPlugin.FxTimer(c, r, ft);
                // Without a zone controller only the timer effect appears; when it exists, it gets
                // the same center, radius and time as the timer.
                if (ctx.hz) ctx.hz.AddOutsideBurst(ft, c, r, null);
                duration = ft + 1f;
                break;
            }
            case Atk.Singularity:
                FireSingularity();
                // The same config value also goes to ExtendSingularity inside FireSingularity.
                duration = P(VoidlingReworkPlugin.SingDuration);
                break;
            case Atk.NeedleBurst:
            {
                float w = P(VoidlingReworkPlugin.NeedleWindup);
                Vector3 eye = ctx.EyePos(), to = ctx.TargetFoot();
                // The aim is fixed here from the target's foot position; the needles themselves
                // start in Tick once the windup w has passed.
                VoidlingReworkPlugin.FxLaser(0, eye + (to - eye).normalized * 400f, eye, 8f, w, 0.05f, true);
                duration = w + P(VoidlingReworkPlugin.NeedleDuration) + 0.3f;
                break;
            }
            case Atk.RandomLasers:
                VLLib.Wander(ctx, (int)P(VoidlingReworkPlugin.RLCount), 1.5f, P(VoidlingReworkPlugin.RLDuration), P(VoidlingReworkPlugin.RLRadius));
                // The 1.5 added here is the same 1.5 passed to Wander above.
                duration = 1.5f + P(VoidlingReworkPlugin.RLDuration) + 0.3f;
                break;
            default:
                duration = 0.1f;
                break;
        }
    }

    /// <summary>
    /// t is fixedAge. Every case works out its totals from config on each call and uses count to
    /// carry on where the previous frame stopped.
    /// </summary>
    void Tick(float t)
    {
        Arena arena = ctx.arena;
        switch (atk)
        {
            case Atk.LaserBurst:
            case Atk.LaserBurst2:
            case Atk.LaserBurst3:
            {
                int shots = Mathf.Max(1, (int)P(VoidlingReworkPlugin.LBShots));
                float per = P(VoidlingReworkPlugin.LBTelegraph) + P(VoidlingReworkPlugin.LBDelay);
                // Shot k fires at k * per, when its charge animation starts. LaserBurst3 adds a
                // second shot whose offsets are 0.9 and 1.1 times LB3FarOffset.
                while (count < shots && t >= count * per)
                {
                    bool last = count == shots - 1;
                    if (atk == Atk.LaserBurst) VLLib.LaserBurstShot(ctx, last, P(VoidlingReworkPlugin.LB1RadiusMult), 0f, 0f);
                    else if (atk == Atk.LaserBurst3)
                    {
                        float off = P(VoidlingReworkPlugin.LB3FarOffset);
                        VLLib.LaserBurstShot(ctx, last, P(VoidlingReworkPlugin.LB3RadiusMult), 0f, 0f);
                        VLLib.LaserBurstShot(ctx, last, P(VoidlingReworkPlugin.LB3RadiusMult), off * 0.9f, off * 1.1f);
                    }
                    else VLLib.LaserBurstShot(ctx, last, P(VoidlingReworkPlugin.LB2RadiusMult), P(VoidlingReworkPlugin.LB2MinOff), P(VoidlingReworkPlugin.LB2MaxOff));
                    count++;
                }
                break;
            }
            case Atk.Crush:
            case Atk.Crush2:
            case Atk.Crush3:
            {
                float ch = P(VoidlingReworkPlugin.CrushCharge), mult = CrushMult;
                // With CrushCount 10 and multiplier 1.5, 15 meteors fall tw / 15 apart starting at
                // the end of the charge.
                int n = Mathf.Max(1, Mathf.RoundToInt(P(VoidlingReworkPlugin.CrushCount) * mult));
                float tw = P(VoidlingReworkPlugin.CrushDuration) * mult;
                while (count < n && t >= ch + count * (tw / n)) { VLLib.CrushMeteor(ctx); count++; }
                break;
            }
            case Atk.PortalBeams:
            case Atk.PortalBeams2:
            case Atk.PortalBeams3:
            {
                float ch = P(VoidlingReworkPlugin.RainCharge), rr = Mathf.Max(0.1f, P(VoidlingReworkPlugin.RainRate));
                // The rate is kept at least 0.1 so count / rr stays finite. With duration 3 and
                // rate 4 there are 12 volleys 0.25 seconds apart, each firing from 1, 2 or 4
                // portals by tier.
                int n = Mathf.Max(1, Mathf.RoundToInt(P(VoidlingReworkPlugin.RainDuration) * rr));
                while (count < n && t >= ch + count / rr)
                {
                    int portals = atk == Atk.PortalBeams3 ? 4 : atk == Atk.PortalBeams2 ? 2 : 1;
                    for (int p = 0; p < portals; p++) VLLib.RainShot(ctx, p);
                    count++;
                }
                break;
            }
            case Atk.Maze:
            case Atk.Maze2:
            case Atk.Maze3:
            {
                float w = MazeWarnFor, f = P(VoidlingReworkPlugin.MazeFire);
                int n = Mathf.Max(1, (int)P(VoidlingReworkPlugin.MazeWaves));
                // Wave k starts at k * (w + f), each in a new random direction.
                while (count < n && t >= count * (w + f)) { VLLib.MazeSet(ctx, VoidlingReworkPlugin.Dir(UnityEngine.Random.Range(0f, 360f)), w, f, 0f, 3, true); count++; }
                break;
            }
            case Atk.GiantMeteor2:
                // count serves only as a flag here so the second meteor drops once.
                if (count == 0 && t >= a0)
                {
                    count = 1;
                    // off is the first meteor's flat offset from the center, so center - off is
                    // the opposite point; a first meteor at center + (10, 0, 0) makes the second
                    // land at center - (10, 0, 0).
                    Vector3 off = v0 - arena.center; off.y = 0;
                    VLLib.GiantMeteorAt(ctx, VoidlingReworkPlugin.Ground(arena.center - off, arena.groundY), P(VoidlingReworkPlugin.MeteorRadius), P(VoidlingReworkPlugin.MeteorWarn), true);
                }
                break;
            case Atk.QuadMeteors:
            {
                int n = Mathf.Max(1, (int)P(VoidlingReworkPlugin.QuadSets));
                float w = Mathf.Max(1f, P(VoidlingReworkPlugin.MeteorWarn) - P(VoidlingReworkPlugin.QuadWarnReduce));
                float r = P(VoidlingReworkPlugin.MeteorRadius) * P(VoidlingReworkPlugin.QuadRadiusMult);
                while (count < n && t >= count * P(VoidlingReworkPlugin.QuadInterval))
                {
                    float yaw = UnityEngine.Random.Range(0f, 360f);
                    // Distance runs from inner + r/2 to outer - r/2, with the upper bound kept at
                    // least 1 above the lower so the range stays valid in a narrow ring; the four
                    // meteors sit 90 degrees apart at that distance.
                    float dist = UnityEngine.Random.Range(arena.inner + r * 0.5f, Mathf.Max(arena.inner + r * 0.5f + 1f, arena.outer - r * 0.5f));
                    for (int i = 0; i < 4; i++) VLLib.GiantMeteorAt(ctx, VoidlingReworkPlugin.Ground(arena.center + VoidlingReworkPlugin.Dir(yaw + i * 90f) * dist, arena.groundY), r, w, false);
                    count++;
                }
                break;
            }
            case Atk.LaserCircle:
            case Atk.LaserCircle2:
            {
                // At least 3 pillars per lap. With 12 pillars and a 6 second lap, pillar k appears
                // at k * 0.5 seconds, stepped 30 degrees by sign from a0; LaserCircle2 adds a
                // second ring 180 degrees ahead.
                int perRing = Mathf.Max(3, (int)P(VoidlingReworkPlugin.CirclePillars));
                int laps = Mathf.Max(1, Mathf.RoundToInt(P(VoidlingReworkPlugin.CircleLaps)));
                float lap = P(VoidlingReworkPlugin.CircleLapTime);
                int total = perRing * laps, rings = atk == Atk.LaserCircle2 ? 2 : 1;
                while (count < total && t >= count * lap / perRing)
                {
                    for (int r = 0; r < rings; r++)
                        VLLib.CirclePillar(ctx, a0 + r * 360f / rings + sign * 360f * count / perRing, 1f, r == 0);
                    count++;
                }
                break;
            }
            case Atk.Spiral:
            case Atk.Spiral2:
            {
                bool twin = atk == Atk.Spiral2;
                int sets = Mathf.Max(1, (int)(twin ? P(VoidlingReworkPlugin.Spiral2Sets) : P(VoidlingReworkPlugin.SpiralSets)));
                float dlay = twin ? P(VoidlingReworkPlugin.Spiral2Delay) : P(VoidlingReworkPlugin.SpiralSecondDelay);
                int n = Mathf.Max(1, (int)(twin ? P(VoidlingReworkPlugin.Spiral2Count) : P(VoidlingReworkPlugin.SpiralCount)));
                while (count < sets && t >= count * dlay)
                {
                    // Odd-numbered sets spin the opposite way from even ones.
                    VLLib.Spiral(ctx, v0, n, a0, count % 2 != 0 ? -sign : sign, P(VoidlingReworkPlugin.SpiralWarn), P(VoidlingReworkPlugin.SpiralDuration));
                    count++;
                }
                break;
            }
            case Atk.Pizza:
            case Atk.Pizza2:
            case Atk.Pizza3:
            {
                int passes = atk == Atk.Pizza3 ? 2 : 1;
                int n = Mathf.Max(1, (int)P(VoidlingReworkPlugin.PizzaBursts)) * passes;
                float dur = P(VoidlingReworkPlugin.PizzaDuration) * passes;
                while (count < n && t >= count * (dur / n))
                {
                    // Pizza uses the static prefab; Pizza2 and Pizza3 request a rotating prefab
                    // for each burst.
                    GameObject pref = atk == Atk.Pizza ? VoidlingReworkPlugin.UltStatic : VLLib.RotatingPizza();
                    VLLib.PizzaBurst(ctx, pref, (int)P(atk == Atk.Pizza3 ? VoidlingReworkPlugin.Pizza3Lines : VoidlingReworkPlugin.PizzaLines), (int)P(VoidlingReworkPlugin.PizzaCenters));
                    count++;
                }
                break;
            }
            case Atk.RandomPizza:
            {
                float dur = P(VoidlingReworkPlugin.PizzaDuration);
                // The total lines equal bursts * centers * lines, spread evenly; with 3, 2 and 4
                // over 6 seconds, a random line fires every 0.25 seconds.
                int n = Mathf.Max(1, (int)(P(VoidlingReworkPlugin.PizzaBursts) * P(VoidlingReworkPlugin.PizzaCenters) * P(VoidlingReworkPlugin.PizzaLines)));
                while (count < n && t >= count * (dur / n)) { VLLib.RandomPizzaLine(ctx); count++; }
                break;
            }
            case Atk.NeedleBurst:
            {
                float w = P(VoidlingReworkPlugin.NeedleWindup);
                float rate = Mathf.Max(1f, P(VoidlingReworkPlugin.NeedleRate));
                int n = Mathf.RoundToInt(P(VoidlingReworkPlugin.NeedleDuration) * rate);
                // The rate is at least 1 per second, and needle k fires at windup + k / rate.
                while (count < n && t >= w + count / rate) { FireNeedle(); count++; }
                break;
            }
        }
    }

    void FireNeedle()
    {
        // If the prefab or projectile manager is missing, nothing spawns, but Tick still counts
        // the needle.
        if (VoidlingReworkPlugin.NeedlePrefab && ProjectileManager.instance)
        {
            Vector3 eye = ctx.EyePos();
            CharacterBody target = ctx.Target();
            // Aims at the target's core, or straight ahead when there is no target.
            Vector3 aim = target ? (target.corePosition - eye).normalized : ctx.Forward();
            float spread = P(VoidlingReworkPlugin.NeedleSpread);
            // Turns the aim by random angles about the world X and Y axes, each within plus or
            // minus spread degrees.
            aim = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * aim;
            ProjectileManager.instance.FireProjectile(VoidlingReworkPlugin.NeedlePrefab, eye, Util.QuaternionSafeLookRotation(aim), gameObject, damageStat * 1f, 0f, false);
            // count is still the index of the needle being fired, so the sound plays on the first
            // needle and every fifth after it.
            if (count % 5 == 0) Util.PlaySound("Play_moonBrother_m1_laser_shoot", gameObject);
        }
    }

    void FireSingularity()
    {
        if (VoidlingReworkPlugin.SingularityPrefab && ProjectileManager.instance)
        {
            CharacterBody target = ctx.Target();
            Vector3 eye = ctx.EyePos();
            Vector3 dir = target ? (target.corePosition - eye).normalized : ctx.Forward();
            // Spawns 20 units ahead of the eye along the aim and hands over the target's object
            // when there is one.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = VoidlingReworkPlugin.SingularityPrefab, position = eye + dir * 20f, rotation = Util.QuaternionSafeLookRotation(dir), owner = gameObject, damage = damageStat * 1f, force = 0f, crit = false, target = target ? target.gameObject : null });
            VLController ctrl = GetComponent<VLController>();
            if (ctrl) ctrl.ExtendSingularity(P(VoidlingReworkPlugin.SingDuration));
        }
    }
}

/// <summary>
/// Starts the end sequence: after 3 seconds the server moves to the scene-change state.
/// </summary>
public class VLEndStart : BaseGameOverControllerState
{
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (NetworkServer.active && fixedAge >= 3f) outer.SetNextState(new VLEndSetScene());
    }
}

public class VLEndSetScene : BaseGameOverControllerState
{
    SceneDef desired;
    public override void OnEnter()
    {
        base.OnEnter();
        FadeToBlackManager.ForceFullBlack();
        // Holds the screen black for as long as this state runs; OnExit undoes the count.
        FadeToBlackManager.fadeCount++;
        desired = SceneCatalog.GetSceneDefFromSceneName("voidoutro");
        // Only the server advances the stage, and only when the scene name resolves.
        if (NetworkServer.active && Run.instance && desired) Run.instance.AdvanceStage(desired);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (NetworkServer.active)
        {
            // If the outro scene was not found, the chain ends here.
            if (!desired) { outer.SetNextStateToMain(); return; }
            // Waits until every participating user is ready and the outro scene has become the
            // most recent scene.
            if (NetworkUser.AllParticipatingNetworkUsersReady() && SceneCatalog.mostRecentSceneDef == desired) outer.SetNextState(new VLEndPlay());
        }
    }

    public override void OnExit()
    {
        FadeToBlackManager.fadeCount--;
        base.OnExit();
    }
}

public class VLEndPlay : BaseGameOverControllerState
{
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Ends the chain once the outro cutscene reports it has finished.
        if (NetworkServer.active && OutroCutsceneController.instance && OutroCutsceneController.instance.cutsceneIsFinished)
        {
            outer.SetNextStateToMain();
        }
    }

    public override void OnExit()
    {
        try
        {
            OutroCutsceneController ctrl = OutroCutsceneController.instance;
            // Moves the cutscene timeline to its end when the state exits; any exception is
            // swallowed so base.OnExit still runs.
            if (ctrl && ctrl.playableDirector)
                ctrl.playableDirector.time = ctrl.playableDirector.duration;
        }
        catch { }
        base.OnExit();
    }
}
}

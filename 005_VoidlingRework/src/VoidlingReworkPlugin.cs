/*
 * Reworks the Voidling boss fight as a BepInEx plug-in. At load it binds its settings, loads game
 * assets, builds its own effect and projectile prefabs, registers them through a content pack, and
 * patches damage, the boss health bar and projectile start with Harmony. Each Voidling body is
 * recognised by name prefix: on the server it gets extra skill slots, a health multiplier and a
 * VLController, and on every peer a VLVisual. Fight state reaches clients through hidden stackable
 * buffs whose counts carry numbers, and through networked effects whose EffectData fields pack
 * parameters that VLFx unpacks on each peer. Beam positions come from Segment, a pure function of
 * time, so every peer draws the same lasers, and boss bar hiding is a shared count each hider must
 * release.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates.VoidRaidCrab;
using EntityStates;
using HarmonyLib;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine.AddressableAssets;
using Random = UnityEngine.Random;

namespace VoidlingRework {
    [BepInPlugin("custom.VoidlingRework", "VoidlingRework", "1.0.0")]
    public class VoidlingReworkPlugin : BaseUnityPlugin {
        /// <summary>
        /// Set first thing in Awake, so the rest of the plug-in, VLFx warnings included, can log
        /// through it.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        // ---- state shared with the fight ----
        public static bool CheckpointStartPhase9;
        public static bool CheckpointStartPhase12;
        /// <summary>
        /// Read by InP3Arena and RegisterFogZone. InP3Arena only trusts this arena for 2 seconds
        /// after P3ArenaTime, so whoever sets it must keep refreshing that time.
        /// </summary>
        public static Arena P3Arena;
        /// <summary>
        /// Starting at -100 makes InP3Arena answer false from the outset: at Time.time 0 the arena
        /// is already 100 seconds old, far past the 2-second limit.
        /// </summary>
        public static float P3ArenaTime = -100f;
        /// <summary>
        /// Filled in BindConfig with one toggle per Atk value, each under the Attacks section and
        /// on by default, keyed by the enum value itself.
        /// </summary>
        public static readonly Dictionary<Atk, ConfigEntry<bool>> AtkEnabled = new Dictionary<Atk, ConfigEntry<bool>>();
        /// <summary>
        /// The native diameter of the sphere templates, which VLFx scales from.
        /// </summary>
        public static float SphereBaseDiameter = 4f;

        // ---- content ----
        public static BuffDef StageBuff, AddBuff, ArmorBuff;
        public static EquipmentDef VoidEliteEquip;
        public static ItemDef OobItem;
        public static SpawnCard SummonCard, JailerCard, DevastatorCard, HalcyoniteCard, AlloyHunterCard;
        /// <summary>
        /// All of these are game assets loaded once in MakeContent, except SingularityPrefab, which
        /// is the plug-in's own tagged copy kept under the inactive holder.
        /// </summary>
        public static GameObject BombPrefab, MissilePrefab, NeedlePrefab, SingularityPrefab, PuddlePrefab, UltLeft, UltRight, UltStatic;
        public static GameObject BlinkEffect, PortalEffect, SmallPortalEffect, RainExplosion, ImplosionEffect, MeteorImpact, DiabloImpact, TracerEffect, TracerBig, MultiBeamMuzzle, MissileMuzzle, PortalBombMuzzle;
        public static GameObject SphereTemplate, SphereTemplateGrey, WarnTemplate, LaserTemplate, RockTemplate, CountdownPanelPrefab;
        public static Material DissolveMat;
        /// <summary>
        /// Indexed by effect kind: slot k holds the VLFx prefab whose kind is k, so Fx(k, ...)
        /// spawns the matching handler (0 sphere, 1 laser, 2 falling rock, 3 countdown, 4 screen
        /// message).
        /// </summary>
        static GameObject[] fxPrefabs = new GameObject[5];

        // ---- settings ----
        public static ConfigEntry<float> StartDelay, AttackGap, GapFinal, BeamHeight;
        public static ConfigEntry<bool> ThresholdSummons;
        public static ConfigEntry<float> SummonCount, JailerCount, P2HealthMult, P3HealthMult, AddHealthFraction, P10AddHealthFraction, P10AddsEach, P10Delay, P11Delay;
        public static ConfigEntry<float> UltIntroDelay, UltPizzaFactor, UltRainFactor, UltMazeDowntime, UltRandomLasers, UltCrushFactor, FinalBarrageRate;
        public static ConfigEntry<bool> RemoveP3Fog, HideSafeZone;
        public static ConfigEntry<float> MazePizzaInterval, WaveInterval, WaveDevastators, WaveJailers, WaveReavers;
        public static ConfigEntry<float> P4BlackoutDelay, P4FadeIn, P4MessageDelay, P4MessageTime, P4FadeOut, P4MeteorDelay, SurviveTime, P4MeteorTime, P4Meteors, P4MeteorRadiusMult, P4MazeTime;
        public static ConfigEntry<string> P4Message, P4MessageColor;
        public static ConfigEntry<float> P12BlackoutDelay, P12CheckpointDelay, P12ReturnDelay, P12FadeIn, P12MessageDelay, P12MessageTime, P12FadeOut, P12MessageSize;
        public static ConfigEntry<string> P12Message, P12MessageColor, FinalColor;
        public static ConfigEntry<bool> P12Spirals, SeedDoublesHealth;
        public static ConfigEntry<float> MessageFontSize, TimerOffsetY, SafeDarken, SafeBeaconRadius, MeteorShake;
        public static ConfigEntry<string> TimerColor, SafeText, MeteorText, Meteor2Text, SurviveText, HideText, PizzaColor;
        public static ConfigEntry<float> THopTelegraph, THopInterval, TPizzaDelay, TPizzaInterval, TImplosionRadius, TFarDistance, TNearDistance, TPizzaLines, T3Pizzas;
        public static ConfigEntry<float> DisBaseDuration, DisWaves, DisBombInterval, DisBombDamage, DisMissiles;
        public static ConfigEntry<float> LBShots, LBTelegraph, LBDelay, LBRadius, LBFinaleRadius, LB1RadiusMult, LB2RadiusMult, LB2MinOff, LB2MaxOff, LB3RadiusMult, LB3FarOffset, SuperLBTimer;
        public static ConfigEntry<bool> LBPuddle;
        public static ConfigEntry<float> CrushCharge, CrushDuration, CrushCount, CrushTravel, CrushRadius, CrushRockScale, CrushSpread, CrushMissSpread, CrushTargetChance, Crush2Mult, Crush3Mult;
        public static ConfigEntry<float> RainCharge, RainDuration, RainDelay, RainRate, RainRadius, RainVariance, RainDirectChance, VacRainFactor;
        public static ConfigEntry<float> MazeWaves, MazeWarn, Maze2Warn, Maze3Warn, MazeFire, MazeRadius, Maze2Spacing;
        public static ConfigEntry<float> MeteorWarn, MeteorRadius, MeteorRockScale, MeteorBoomCount, Meteor2Lead, QuadSets, QuadInterval, QuadWarnReduce, QuadRadiusMult;
        public static ConfigEntry<float> CirclePillars, CircleLaps, CircleLapTime, CircleWarn, CirclePillarTime, CircleMargin, CircleSizeMult;
        public static ConfigEntry<float> SpiralSets, Spiral2Sets, SpiralCount, Spiral2Count, SpiralSecondDelay, Spiral2Delay, SpiralWarn, SpiralDuration, SpiralRadius, SpiralTurns;
        public static ConfigEntry<float> PizzaDuration, PizzaBursts, PizzaLines, Pizza3Lines, PizzaCenters, PizzaOffset, PizzaDamage, SidePizzaLines;
        public static ConfigEntry<float> GLWarn, GLFire, GPizzaWarn, GPizzaDuration, GPizzaRotationTime, GPizzaRamp, GPizzaCount, GPizzaRadius;
        public static ConfigEntry<float> GridWarn, GridSweeps, GridDuration, GridLanes, GridWidth, GridSizeMult, GridRotate;
        public static ConfigEntry<float> SafeRadius, SafeTime, SingDuration, SingCoreRadius, NeedleWindup, NeedleDuration, NeedleRate, NeedleSpread, RLCount, RLDuration, RLRadius;

        /// <summary>
        /// A body's phase is its index here plus one. PhaseOf matches by name prefix, so
        /// instantiated copies whose names carry a suffix still match.
        /// </summary>
        static readonly string[] PhaseBodies = { "MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyPhase2", "MiniVoidRaidCrabBodyPhase3" };
        /// <summary>
        /// Registered as entity state types through the content pack. This includes VLEndStart,
        /// which OnLoad sets as the void ending's game over state.
        /// </summary>
        static readonly Type[] States = { typeof(VLAttack), typeof(VLTranspose), typeof(VLTeleportCenter), typeof(VLLeave), typeof(VLHidden), typeof(VLReappear), typeof(VLBlinkOut), typeof(VLBlinkIn), typeof(VLFakeDeath), typeof(VLDisillusion), typeof(VLEndStart), typeof(VLEndSetScene), typeof(VLEndPlay) };
        /// <summary>
        /// The number of current hiders. BossBarPostfix switches the boss bar container off on
        /// every frame while this is above zero.
        /// </summary>
        static int bossBarHiders;
        static int notedStage;
        static GameObject fogZone;
        /// <summary>
        /// Per-body arena cache, filled on a body's first ComputeArena call. Entries for destroyed
        /// bodies are pruned whenever a new body is added.
        /// </summary>
        static readonly Dictionary<CharacterBody, Arena> arenas = new Dictionary<CharacterBody, Arena>();
        /// <summary>
        /// Each body's baseMaxHealth as ApplyStageStats first saw it, so later calls scale from
        /// that value instead of compounding.
        /// </summary>
        static readonly Dictionary<CharacterBody, float> baseHealth = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// Binds settings and builds content first. The provider registered next copies those
        /// fields into its pack when the game later collects content, and OnBodyStart reads the
        /// bound settings.
        /// </summary>
        private void Awake() {
            Log = Logger;
            BindConfig();
            MakeContent();
            ContentManager.collectContentPackProviders += add => add(new ContentProvider());
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            RoR2Application.onLoad += OnLoad;
            Harmony h = new Harmony("custom.VoidlingRework");
            // The damage postfix goes on TakeDamageProcess when HealthComponent has that method,
            // else on TakeDamage. Both take a single DamageInfo, which matches TakeDamagePostfix's
            // parameters.
            MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) })
                                 ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
            h.Patch(takeDamage, postfix: new HarmonyMethod(typeof(VoidlingReworkPlugin), nameof(TakeDamagePostfix)));
            // Runs after the controller's own LateUpdate each frame, so the hide and tint applied
            // here override whatever the controller has just set.
            h.Patch(AccessTools.Method(typeof(RoR2.UI.HUDBossHealthBarController), "LateUpdate"), postfix: new HarmonyMethod(typeof(VoidlingReworkPlugin), nameof(BossBarPostfix)));
            // Runs after each projectile's Start, so the Voidling's singularity and line
            // projectiles can be picked out once they exist.
            h.Patch(AccessTools.Method(typeof(ProjectileController), "Start"), postfix: new HarmonyMethod(typeof(VoidlingReworkPlugin), nameof(ProjectileStartPostfix)));
        }

        // ---- settings ----

        ConfigEntry<float> F(string section, string key, float value, string text) { return Config.Bind(section, key, value, text); }
        ConfigEntry<bool> B(string section, string key, bool value, string text) { return Config.Bind(section, key, value, text); }
        ConfigEntry<string> S(string section, string key, string value, string text) { return Config.Bind(section, key, value, text); }

        /// <summary>
        /// Binds the general, summon, phase and interface settings, then the per-attack tuning,
        /// then one on/off toggle per attack. The section constants become the config file's
        /// section headings.
        /// </summary>
        private void BindConfig() {
            const string G = "General", SU = "Summons and Adds", U = "Ultimate and Barrage", P3 = "Phases 6 to 8", P9 = "Phases 9 and 10", P12 = "Phases 11 and 12", UI = "Interface";
            StartDelay = F(G, "StartDelay", 3f, "Seconds before the first attack, and after each return.");
            AttackGap = F(G, "AttackGap", 2f, "Seconds between attacks.");
            GapFinal = F(G, "GapFinal", 1f, "Seconds between attacks in phase 12.");
            BeamHeight = F(G, "BeamHeight", 4f, "Height of the maze and giant pizza beams above the arena floor.");
            ThresholdSummons = B(SU, "ThresholdSummons", true, "Summon Void Reavers at 75, 50 and 25% health in phase 1, and Void Jailers at 80, 60, 40 and 20% in phase 2.");
            SummonCount = F(SU, "SummonCount", 3f, "Void Reavers kept alive by a phase 1 summon.");
            JailerCount = F(SU, "JailerCount", 2f, "Void Jailers kept alive by a phase 2 summon.");
            P2HealthMult = F(SU, "P2HealthMult", 2f, "Health multiplier of the Voidling's second body.");
            P3HealthMult = F(SU, "P3HealthMult", 3f, "Health multiplier of the Voidling's third body.");
            AddHealthFraction = F(SU, "AddHealthFraction", 0.1f, "Health of each phase 4 add, as a fraction of the second body's health before its multiplier.");
            P10AddHealthFraction = F(SU, "P10AddHealthFraction", 0.1f, "Health of each phase 10 add, as a fraction of the third body's health before its multiplier.");
            P10AddsEach = F(SU, "P10AddsEach", 2f, "Voidtouched Halcyon Knights and Alloy Hunters each in phase 10.");
            P10Delay = F(SU, "P10Delay", 3f, "Seconds from the end of phase 9's timer to the phase 10 adds.");
            P11Delay = F(SU, "P11Delay", 3f, "Seconds from the last phase 10 add's death to phase 11.");
            UltIntroDelay = F(U, "UltIntroDelay", 2f, "Seconds between the ultimate's layers switching on; also the first barrage crush's delay.");
            UltPizzaFactor = F(U, "UltPizzaFactor", 2f, "Ultimate pizza bursts come this many times slower than in the pizza attack.");
            UltRainFactor = F(U, "UltRainFactor", 2f, "Ultimate and barrage rain volleys come this many times slower than the rain rate.");
            UltMazeDowntime = F(U, "UltMazeDowntime", 1f, "Seconds between the ultimate's mazes.");
            UltRandomLasers = F(U, "UltRandomLasers", 3f, "Wandering lasers of the ultimate.");
            UltCrushFactor = F(U, "UltCrushFactor", 2f, "Ultimate and barrage crush meteors come this many times slower than in the crush attack.");
            FinalBarrageRate = F(U, "FinalBarrageRate", 2f, "Tempo of the barrage in phase 12.");
            RemoveP3Fog = B(P3, "RemoveP3Fog", true, "Clear the void fog inside the third arena.");
            HideSafeZone = B(P3, "HideSafeZone", true, "Hide the safe zone visuals around the third body.");
            MazePizzaInterval = F(P3, "MazePizzaInterval", 4f, "Seconds between pizza bursts in phase 7.");
            WaveInterval = F(P3, "WaveInterval", 20f, "Seconds between void reinforcement waves (at least 5).");
            WaveDevastators = F(P3, "WaveDevastators", 1f, "Void Devastators kept alive by the waves.");
            WaveJailers = F(P3, "WaveJailers", 2f, "Void Jailers kept alive by the waves.");
            WaveReavers = F(P3, "WaveReavers", 3f, "Void Reavers kept alive by the waves.");
            P4BlackoutDelay = F(P9, "P4BlackoutDelay", 1f, "Seconds from the Voidling's leave to the phase 9 message.");
            P4FadeIn = F(P9, "P4FadeIn", 1f, "Seconds the phase 9 message's blackout takes to fade in.");
            P4MessageDelay = F(P9, "P4MessageDelay", 0.5f, "Seconds of black before the phase 9 message.");
            P4MessageTime = F(P9, "P4MessageTime", 4f, "Seconds the phase 9 message shows.");
            P4FadeOut = F(P9, "P4FadeOut", 1f, "Seconds the phase 9 blackout takes to fade out.");
            P4MeteorDelay = F(P9, "P4MeteorDelay", 1f, "Seconds from the end of the message to the survive timer.");
            SurviveTime = F(P9, "SurviveTime", 30f, "Seconds to survive in phase 9.");
            P4MeteorTime = F(P9, "P4MeteorTime", 6f, "Seconds over which phase 9's giant meteors fall.");
            P4Meteors = F(P9, "P4Meteors", 3f, "Giant meteors at the start of phase 9.");
            P4MeteorRadiusMult = F(P9, "P4MeteorRadiusMult", 1f, "Radius multiplier of phase 9's giant meteors.");
            P4MazeTime = F(P9, "P4MazeTime", 10f, "Seconds of mazes and spirals after phase 9's meteors.");
            P4Message = S(P9, "P4Message", "You cannot escape the void.", "The phase 9 message.");
            P4MessageColor = S(P9, "P4MessageColor", "#B04DFF", "Colour of the phase 9 message.");
            P12BlackoutDelay = F(P12, "P12BlackoutDelay", 2f, "Seconds from the fake death to the phase 12 message.");
            P12CheckpointDelay = F(P12, "P12CheckpointDelay", 1f, "Seconds from the blink-out to the blackout when starting at phase 12.");
            P12ReturnDelay = F(P12, "P12ReturnDelay", 1f, "Seconds from the end of the phase 12 message to the Voidling's return.");
            P12FadeIn = F(P12, "P12FadeIn", 1f, "Seconds the phase 12 blackout takes to fade in.");
            P12MessageDelay = F(P12, "P12MessageDelay", 0.5f, "Seconds of black before the phase 12 message.");
            P12MessageTime = F(P12, "P12MessageTime", 4f, "Seconds the phase 12 message shows.");
            P12FadeOut = F(P12, "P12FadeOut", 1f, "Seconds the phase 12 blackout takes to fade out.");
            P12MessageSize = F(P12, "P12MessageSize", 1.5f, "Size of the phase 12 message, relative to MessageFontSize.");
            P12Message = S(P12, "P12Message", "The void answers.", "The phase 12 message.");
            P12MessageColor = S(P12, "P12MessageColor", "#6B1C99", "Colour of the phase 12 message.");
            P12Spirals = B(P12, "P12Spirals", true, "Spiral lasers throughout phase 12.");
            SeedDoublesHealth = B(P12, "SeedDoublesHealth", true, "With the Halcyon Seed held, phase 12 has double health and Aurelionite answers at half health.");
            FinalColor = S(P12, "FinalColor", "#B04DFF", "Colour of the boss bar in phase 12.");
            MessageFontSize = F(UI, "MessageFontSize", 48f, "Font size of the screen messages.");
            TimerColor = S(UI, "TimerColor", "#B34DFF", "Colour of the countdowns and the safe zone beacon.");
            TimerOffsetY = F(UI, "TimerOffsetY", 120f, "Distance of the countdown from the top of the screen.");
            SafeText = S(UI, "SafeText", "Reach the safe zone", "Countdown text of the safe zone.");
            MeteorText = S(UI, "MeteorText", "Meteor incoming", "Countdown text of the giant meteor.");
            Meteor2Text = S(UI, "Meteor2Text", "Meteors incoming", "Countdown text of the twin giant meteors.");
            SurviveText = S(UI, "SurviveText", "Survive", "Countdown text of phase 9.");
            HideText = S(UI, "HideText", "Laser burst incoming", "Countdown text of the other countdowns.");
            SafeDarken = F(UI, "SafeDarken", 0.6f, "How dark the screen gets while a safe zone counts down (0 to 1).");
            SafeBeaconRadius = F(UI, "SafeBeaconRadius", 1.5f, "Radius of the safe zone's beacon beam.");
            MeteorShake = F(UI, "MeteorShake", 20f, "Screen shake of a giant meteor landing.");
            PizzaColor = S(UI, "PizzaColor", "#9933FF", "Colour of the pizza lines.");
            BindAttacks();
            // Enum.GetValues yields every Atk value, so a new enum member gets its own toggle with
            // no other change here.
            foreach (Atk a in Enum.GetValues(typeof(Atk)))
                AtkEnabled[a] = B("Attacks", a.ToString(), true, "Use the " + a + " attack.");
        }

        /// <summary>
        /// Binds the per-attack tuning with one config section per attack family. Other Attacks
        /// holds the safe zone, singularity, needles and wandering lasers.
        /// </summary>
        private void BindAttacks() {
            const string T = "Transpose", D = "Disillusion", L = "Laser Burst", C = "Crush", R = "Portal Beams", M = "Maze", ME = "Meteors", CI = "Laser Circle", SP = "Spiral", PZ = "Pizza", GL = "Giant Lasers", GR = "Laser Grid", O = "Other Attacks";
            THopTelegraph = F(T, "THopTelegraph", 1.5f, "Seconds from the hop markers to the first hop.");
            THopInterval = F(T, "THopInterval", 0.6f, "Seconds between hops.");
            TPizzaDelay = F(T, "TPizzaDelay", 0.5f, "Seconds from the last hop to the first pizza burst.");
            TPizzaInterval = F(T, "TPizzaInterval", 0.5f, "Seconds between the pizza bursts after the hops.");
            TImplosionRadius = F(T, "TImplosionRadius", 15f, "Radius of the implosion where the Voidling lands.");
            TFarDistance = F(T, "TFarDistance", 80f, "Distance from the target of the far hops and of the returns.");
            TNearDistance = F(T, "TNearDistance", 30f, "Distance from the target of the last hop.");
            TPizzaLines = F(T, "TPizzaLines", 8f, "Pizza lines in each burst after the hops.");
            T3Pizzas = F(T, "T3Pizzas", 3f, "Pizza bursts after the hops from phase 6 on.");
            DisBaseDuration = F(D, "DisBaseDuration", 6f, "Seconds the attack lasts at attack speed 1.");
            DisWaves = F(D, "DisWaves", 4f, "Missile volleys.");
            DisBombInterval = F(D, "DisBombInterval", 1f, "Seconds between the bombs at the target's path.");
            DisBombDamage = F(D, "DisBombDamage", 1f, "Bomb damage, as a multiple of the Voidling's damage.");
            DisMissiles = F(D, "DisMissiles", 6f, "Missiles in a volley.");
            LBShots = F(L, "LBShots", 3f, "Shots in a laser burst.");
            LBTelegraph = F(L, "LBTelegraph", 1f, "Seconds from a shot's warning to its hit.");
            LBDelay = F(L, "LBDelay", 0.5f, "Seconds between a hit and the next shot.");
            LBRadius = F(L, "LBRadius", 8f, "Radius of a shot's blast.");
            LBFinaleRadius = F(L, "LBFinaleRadius", 16f, "Radius of the last shot's blast.");
            LB1RadiusMult = F(L, "LB1RadiusMult", 1f, "Blast radius multiplier of the phase 1 laser burst.");
            LB2RadiusMult = F(L, "LB2RadiusMult", 1f, "Blast radius multiplier of the phase 2 laser burst.");
            LB2MinOff = F(L, "LB2MinOff", 10f, "Least distance of a phase 2 shot from the target.");
            LB2MaxOff = F(L, "LB2MaxOff", 25f, "Greatest distance of a phase 2 shot from the target.");
            LB3RadiusMult = F(L, "LB3RadiusMult", 1.25f, "Blast radius multiplier of the phase 3 laser burst.");
            LB3FarOffset = F(L, "LB3FarOffset", 40f, "Distance from the target of the phase 3 burst's second shot.");
            LBPuddle = B(L, "LBPuddle", true, "The last shot leaves a puddle.");
            SuperLBTimer = F(L, "SuperLBTimer", 3f, "Seconds of countdown before the super laser burst.");
            CrushCharge = F(C, "CrushCharge", 1.5f, "Seconds of charge before the meteors.");
            CrushDuration = F(C, "CrushDuration", 10f, "Seconds over which the meteors fall.");
            CrushCount = F(C, "CrushCount", 10f, "Meteors in a crush.");
            CrushTravel = F(C, "CrushTravel", 1.5f, "Seconds a meteor falls.");
            CrushRadius = F(C, "CrushRadius", 12f, "Radius of a meteor's blast.");
            CrushRockScale = F(C, "CrushRockScale", 1f, "Size of the falling rocks.");
            CrushSpread = F(C, "CrushSpread", 20f, "Scatter of a meteor aimed at the target (a quarter of this).");
            CrushMissSpread = F(C, "CrushMissSpread", 60f, "Scatter of a meteor that misses on purpose.");
            CrushTargetChance = F(C, "CrushTargetChance", 0.6f, "Chance that a meteor is aimed at the target.");
            Crush2Mult = F(C, "Crush2Mult", 1.5f, "Meteor count and time multiplier of the phase 2 crush.");
            Crush3Mult = F(C, "Crush3Mult", 2f, "Meteor count and time multiplier of the phase 3 crush.");
            RainCharge = F(R, "RainCharge", 1.5f, "Seconds of charge before the beams.");
            RainDuration = F(R, "RainDuration", 3f, "Seconds the beams rain.");
            RainDelay = F(R, "RainDelay", 1f, "Seconds from a beam's warning to its hit.");
            RainRate = F(R, "RainRate", 4f, "Volleys a second.");
            RainRadius = F(R, "RainRadius", 8f, "Radius of a beam's blast.");
            RainVariance = F(R, "RainVariance", 10f, "Scatter of the beams around the target.");
            RainDirectChance = F(R, "RainDirectChance", 0.3f, "Chance that a beam is aimed straight at the target.");
            VacRainFactor = F(R, "VacRainFactor", 0.5f, "Rain rate during the vacuum, as a fraction of RainRate.");
            MazeWaves = F(M, "MazeWaves", 3f, "Waves of maze lasers.");
            MazeWarn = F(M, "MazeWarn", 2f, "Seconds of warning of the phase 1 maze.");
            Maze2Warn = F(M, "Maze2Warn", 1.75f, "Seconds of warning of the phase 2 maze.");
            Maze3Warn = F(M, "Maze3Warn", 1.5f, "Seconds of warning of the phase 3 maze.");
            MazeFire = F(M, "MazeFire", 1f, "Seconds a maze laser fires.");
            MazeRadius = F(M, "MazeRadius", 10f, "Radius of a maze laser.");
            Maze2Spacing = F(M, "Maze2Spacing", 40f, "Distance between the maze lanes.");
            MeteorWarn = F(ME, "MeteorWarn", 4f, "Seconds of warning of a giant meteor.");
            MeteorRadius = F(ME, "MeteorRadius", 120f, "Radius of a giant meteor.");
            MeteorRockScale = F(ME, "MeteorRockScale", 3f, "Size of a giant meteor's rock.");
            MeteorBoomCount = F(ME, "MeteorBoomCount", 3f, "Extra explosions when a giant meteor lands.");
            Meteor2Lead = F(ME, "Meteor2Lead", 1f, "Seconds the second twin meteor's warning starts before the first lands.");
            QuadSets = F(ME, "QuadSets", 3f, "Sets of four meteors.");
            QuadInterval = F(ME, "QuadInterval", 2f, "Seconds between the sets of four meteors.");
            QuadWarnReduce = F(ME, "QuadWarnReduce", 1f, "Seconds less warning for the sets of four meteors (at least 1 s stays).");
            QuadRadiusMult = F(ME, "QuadRadiusMult", 0.4f, "Radius of the sets of four meteors, as a fraction of MeteorRadius.");
            CirclePillars = F(CI, "CirclePillars", 8f, "Pillars in a lap (at least 3).");
            CircleLaps = F(CI, "CircleLaps", 1f, "Laps of the pillars.");
            CircleLapTime = F(CI, "CircleLapTime", 8f, "Seconds a lap takes.");
            CircleWarn = F(CI, "CircleWarn", 1.5f, "Seconds of warning of a pillar.");
            CirclePillarTime = F(CI, "CirclePillarTime", 1f, "Seconds a pillar fires.");
            CircleMargin = F(CI, "CircleMargin", 5f, "Radius added to half the ring's width.");
            CircleSizeMult = F(CI, "CircleSizeMult", 1f, "Pillar radius multiplier.");
            SpiralSets = F(SP, "SpiralSets", 2f, "Sets of the spiral attack.");
            Spiral2Sets = F(SP, "Spiral2Sets", 3f, "Sets of the phase 3 spiral attack.");
            SpiralCount = F(SP, "SpiralCount", 3f, "Lasers in a spiral.");
            Spiral2Count = F(SP, "Spiral2Count", 4f, "Lasers in a phase 3 spiral.");
            SpiralSecondDelay = F(SP, "SpiralSecondDelay", 4f, "Seconds between spiral sets.");
            Spiral2Delay = F(SP, "Spiral2Delay", 3f, "Seconds between phase 3 spiral sets.");
            SpiralWarn = F(SP, "SpiralWarn", 1.5f, "Seconds of warning of a spiral.");
            SpiralDuration = F(SP, "SpiralDuration", 6f, "Seconds a spiral fires.");
            SpiralRadius = F(SP, "SpiralRadius", 6f, "Radius of a spiral laser.");
            SpiralTurns = F(SP, "SpiralTurns", 0.5f, "Turns a spiral makes while it fires.");
            PizzaDuration = F(PZ, "PizzaDuration", 6f, "Seconds of the pizza attack.");
            PizzaBursts = F(PZ, "PizzaBursts", 3f, "Bursts in the pizza attack.");
            PizzaLines = F(PZ, "PizzaLines", 6f, "Lines in a burst.");
            Pizza3Lines = F(PZ, "Pizza3Lines", 8f, "Lines in a phase 3 burst.");
            PizzaCenters = F(PZ, "PizzaCenters", 1f, "Points around the target that each fire a burst (1 to 8).");
            PizzaOffset = F(PZ, "PizzaOffset", 20f, "Distance of those points from the target.");
            PizzaDamage = F(PZ, "PizzaDamage", 1f, "Line damage, as a multiple of the Voidling's damage.");
            SidePizzaLines = F(PZ, "SidePizzaLines", 4f, "Lines in the bursts beside the vacuum and spin beam.");
            GLWarn = F(GL, "GLWarn", 2f, "Seconds of warning of the giant laser.");
            GLFire = F(GL, "GLFire", 1.5f, "Seconds the giant laser fires.");
            GPizzaWarn = F(GL, "GPizzaWarn", 2f, "Seconds of warning of the giant pizza.");
            GPizzaDuration = F(GL, "GPizzaDuration", 12f, "Seconds the giant pizza fires.");
            GPizzaRotationTime = F(GL, "GPizzaRotationTime", 12f, "Seconds a giant pizza takes for a turn (0 for none).");
            GPizzaRamp = F(GL, "GPizzaRamp", 2f, "Seconds the phase 3 giant pizza takes to reverse.");
            GPizzaCount = F(GL, "GPizzaCount", 3f, "Lasers in the giant pizza.");
            GPizzaRadius = F(GL, "GPizzaRadius", 8f, "Radius of a giant pizza laser.");
            GridWarn = F(GR, "GridWarn", 2f, "Seconds of warning of the grid.");
            GridSweeps = F(GR, "GridSweeps", 2f, "Sweeps of the grid.");
            GridDuration = F(GR, "GridDuration", 4f, "Seconds a sweep takes.");
            GridLanes = F(GR, "GridLanes", 4f, "Lanes on each side of the centre.");
            GridWidth = F(GR, "GridWidth", 20f, "Width of a lane (at least 1.2 lane pitches).");
            GridSizeMult = F(GR, "GridSizeMult", 1f, "Lane width multiplier.");
            GridRotate = F(GR, "GridRotate", 10f, "Degrees a second the phase 3 grid turns.");
            SafeRadius = F(O, "SafeRadius", 25f, "Radius of the safe zone; everything outside is hit.");
            SafeTime = F(O, "SafeTime", 6f, "Seconds to reach the safe zone.");
            SingDuration = F(O, "SingDuration", 8f, "Seconds the singularity lasts.");
            SingCoreRadius = F(O, "SingCoreRadius", 10f, "Radius of the singularity's core.");
            NeedleWindup = F(O, "NeedleWindup", 1f, "Seconds of warning before the needles.");
            NeedleDuration = F(O, "NeedleDuration", 3f, "Seconds the needles fire.");
            NeedleRate = F(O, "NeedleRate", 10f, "Needles a second.");
            NeedleSpread = F(O, "NeedleSpread", 8f, "Degrees of needle scatter.");
            RLCount = F(O, "RLCount", 3f, "Wandering lasers.");
            RLDuration = F(O, "RLDuration", 6f, "Seconds the wandering lasers fire.");
            RLRadius = F(O, "RLRadius", 8f, "Radius of a wandering laser.");
        }

        // ---- content ----

        static T Load<T>(string key) { return Addressables.LoadAssetAsync<T>(key).WaitForCompletion(); }

        /// <summary>
        /// Creates a hidden, stackable buff. Stacking lets the fight use a buff's stack count as a
        /// number that every peer can see: OnBodyStart reads AddBuff's count as an add's max
        /// health, and the boss bar code and VLVisual read StageBuff's count as the fight stage,
        /// where 45 and 46 mean the final battle.
        /// </summary>
        static BuffDef Buff(string name) {
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.canStack = true;
            b.isHidden = true;
            return b;
        }

        /// <summary>
        /// Loads game assets synchronously through Load, which blocks on WaitForCompletion, then
        /// builds the plug-in's own prefabs. It runs in Awake, ahead of content collection, because
        /// the provider only copies these fields.
        /// </summary>
        private void MakeContent() {
            StageBuff = Buff("bdVoidlingReworkStage");
            AddBuff = Buff("bdVoidlingReworkAdd");
            ArmorBuff = Load<BuffDef>("RoR2/Base/Brother/bdBrotherSuperArmor.asset");
            VoidEliteEquip = Load<EquipmentDef>("RoR2/DLC1/EliteVoid/EliteVoidEquipment.asset");
            OobItem = Load<ItemDef>("RoR2/Base/TeleportWhenOob/TeleportWhenOob.asset");
            SummonCard = Load<SpawnCard>("RoR2/DLC1/Nullifier/cscNullifier.asset");
            JailerCard = Load<SpawnCard>("RoR2/DLC1/VoidJailer/cscVoidJailer.asset");
            DevastatorCard = Load<SpawnCard>("RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset");
            HalcyoniteCard = Load<SpawnCard>("RoR2/DLC2/Halcyonite/cscHalcyonite.asset");
            AlloyHunterCard = Load<SpawnCard>("RoR2/DLC3/AlloyHunter/cscAlloyHunter.asset");
            BombPrefab = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMissileBomb.prefab");
            MissilePrefab = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMissileProjectile.prefab");
            NeedlePrefab = Load<GameObject>("RoR2/Base/LunarWisp/LunarWispTrackingBomb.prefab");
            PuddlePrefab = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamDotZone.prefab");
            UltLeft = Load<GameObject>("RoR2/Base/Brother/BrotherUltLineProjectileRotateLeft.prefab");
            UltRight = Load<GameObject>("RoR2/Base/Brother/BrotherUltLineProjectileRotateRight.prefab");
            UltStatic = Load<GameObject>("RoR2/Base/Brother/BrotherUltLineProjectileStatic.prefab");
            BlinkEffect = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabBlinkEffect.prefab");
            PortalEffect = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabSpawnPortalEffect.prefab");
            SmallPortalEffect = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamPortalEffect.prefab");
            RainExplosion = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamExplosion.prefab");
            ImplosionEffect = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabImplosionEffect.prefab");
            MeteorImpact = Load<GameObject>("RoR2/Base/Grandparent/GrandparentBossRockImpact.prefab");
            DiabloImpact = Load<GameObject>("RoR2/Base/Captain/CaptainAirstrikeAltImpact.prefab");
            TracerEffect = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamTracer.prefab");
            TracerBig = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamTracerFinale.prefab");
            MultiBeamMuzzle = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMultiBeamMuzzleFlash.prefab");
            MissileMuzzle = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabMissileMuzzleFlash.prefab");
            PortalBombMuzzle = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabPortalBombMuzzleFlash.prefab");
            SphereTemplate = Load<GameObject>("RoR2/Base/Common/VFX/SphereIndicator.prefab");
            SphereTemplateGrey = Load<GameObject>("RoR2/Base/Common/VFX/SphereIndicatorGrey.prefab");
            WarnTemplate = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabSpinBeamWarning.prefab");
            LaserTemplate = Load<GameObject>("RoR2/DLC1/VoidRaidCrab/VoidRaidCrabSpinBeamVFX.prefab");
            RockTemplate = Load<GameObject>("RoR2/Base/Grandparent/GrandparentBossRockGhost.prefab");
            CountdownPanelPrefab = Load<GameObject>("RoR2/Base/UI/HudCountdownPanel.prefab");
            DissolveMat = Load<Material>("RoR2/DLC1/VoidRaidCrab/matVoidRaidCrabDissolve.mat");
            // The plug-in's own prefabs sit under an inactive holder, so they never run as scene
            // objects; their copies do.
            GameObject holder = new GameObject("VoidlingReworkPrefabs");
            holder.SetActive(false);
            // DontDestroyOnLoad keeps the holder, and with it the registered prefabs, alive across
            // scene changes.
            DontDestroyOnLoad(holder);
            // The singularity is a copy of a game gravity sphere projectile, tagged with
            // VLSingularityTag so ProjectileStartPostfix can tell it apart and hand it to its
            // owner's VLController.
            GameObject sing = Instantiate(Load<GameObject>("RoR2/Base/Grandparent/GrandparentGravSphere.prefab"), holder.transform);
            sing.name = "VLSingularity";
            sing.AddComponent<VLSingularityTag>();
            SingularityPrefab = sing;
            // Each effect prefab gets an EffectComponent, which supplies the EffectData that VLFx
            // reads in Start, and a VLFx whose kind equals its slot in fxPrefabs.
            for (int k = 0; k < fxPrefabs.Length; k++) {
                GameObject fx = new GameObject("VLFx" + k);
                fx.transform.SetParent(holder.transform, false);
                fx.AddComponent<EffectComponent>();
                fx.AddComponent<VLFx>().kind = k;
                fxPrefabs[k] = fx;
            }
        }

        /// <summary>
        /// Fills its pack once in LoadStaticContentAsync and copies it to the game's output in
        /// GenerateContentPackAsync, so everything it lists must already exist when loading starts.
        /// </summary>
        private class ContentProvider : IContentPackProvider {
            private readonly ContentPack pack = new ContentPack();
            public string identifier => "custom.VoidlingRework";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
                pack.buffDefs.Add(new[] { StageBuff, AddBuff });
                // Each VLFx prefab becomes an EffectDef, because EffectManager can only spawn and
                // network effects that are registered this way.
                pack.effectDefs.Add(fxPrefabs.Select(p => new EffectDef(p)).ToArray());
                // Registered as a projectile prefab so it can be fired and replicated like the
                // game's own projectiles.
                pack.projectilePrefabs.Add(new[] { SingularityPrefab });
                pack.entityStateTypes.Add(States);
                args.ReportProgress(1f);
                yield break;
            }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }

        /// <summary>
        /// Runs once the game has loaded. It sets the final form's English display name and swaps
        /// the void ending's game over state for VLEndStart.
        /// </summary>
        private static void OnLoad() {
            Language.english.SetStringByToken("VOIDLINGREWORK_FINAL_NAME", "Voidling, Final Form");
            // The void ending runs the reworked outro.
            GameEndingDef ending = Load<GameEndingDef>("RoR2/DLC1/GameModes/EndingDefs/VoidEnding.asset");
            // The asset is tested with Unity's bool conversion, so if the load gives nothing, the
            // ending stays unchanged.
            if (ending) ending.gameOverControllerState = new SerializableEntityStateType(typeof(VLEndStart));
        }

        // ---- hooks ----

        private static void OnBodyStart(CharacterBody body) {
            // Runs for every body on every peer. Only bodies whose names match a phase body get
            // the Voidling setup, but the add-health step below applies to any body carrying
            // AddBuff.
            int phase = PhaseOf(body);
            if (phase > 0) {
                // Server only, and once per body: the VLController added at the end also marks
                // that the slots and the health change were already applied.
                if (NetworkServer.active && !body.GetComponent<VLController>()) {
                    // Adds three extra skill slots holding the game's spin beam, vacuum and
                    // multi-beam skills. Each slot is named so other code can find it by
                    // skillName.
                    AddSlot(body, "VLSpinBeam", Load<SkillDef>("RoR2/DLC1/VoidRaidCrab/RaidCrabSpinBeam.asset"));
                    AddSlot(body, "VLVacuum", Load<SkillDef>("RoR2/DLC1/VoidRaidCrab/RaidCrabVacuumAttack.asset"));
                    AddSlot(body, "VLMultiBeam", Load<SkillDef>("RoR2/DLC1/VoidRaidCrab/RaidCrabMultiBeam.asset"));
                    // Example: a phase 2 body with baseMaxHealth 2000 and P2HealthMult 2 gets
                    // 4000, and its per-level growth doubles too, so the ratio holds at every
                    // level. Phase 1 keeps 1 and skips the block.
                    float mult = phase == 2 ? P2HealthMult.Value : phase == 3 ? P3HealthMult.Value : 1f;
                    if (mult != 1f && body.healthComponent) {
                        body.baseMaxHealth *= mult; body.levelMaxHealth *= mult;
                        body.RecalculateStats();
                        // RecalculateStats raises the cap only. Current health is then set to the
                        // new full health so the body does not start partly hurt.
                        body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                    }
                    body.gameObject.AddComponent<VLController>().phase = phase;
                }
                // Added on every peer, clients included, because it only reads buffs and changes
                // local visuals.
                if (!body.GetComponent<VLVisual>()) body.gameObject.AddComponent<VLVisual>();
            }
            // An add's health is the count of its add buff, set once.
            int hp = AddBuff ? body.GetBuffCount(AddBuff) : 0;
            // Example: an add spawned with 800 AddBuff stacks gets baseMaxHealth 800 and
            // levelMaxHealth 0, so its level adds nothing. VLAddInit marks the body so a later
            // start event cannot refill its health.
            if (NetworkServer.active && hp > 0 && !body.GetComponent<VLAddInit>() && body.healthComponent) {
                body.gameObject.AddComponent<VLAddInit>();
                body.baseMaxHealth = hp; body.levelMaxHealth = 0f;
                body.RecalculateStats();
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            }
        }

        /// <summary>
        /// Wraps one skill def in a fresh single-variant family and attaches it to the body as a
        /// new GenericSkill. The slot's skillName is the only thing that tells the added slots
        /// apart.
        /// </summary>
        static void AddSlot(CharacterBody body, string name, SkillDef def) {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
            GenericSkill slot = body.gameObject.AddComponent<GenericSkill>();
            slot.skillName = name;
            slot.skillFamily = family;
        }

        // Health stays at 1 while the fight holds off death; the thresholds see the hit at once.
        static void TakeDamagePostfix(HealthComponent __instance, DamageInfo damageInfo) {
            // Only bodies with a VLController are affected, so every other damaged body costs just
            // one component lookup.
            VLController c = __instance ? __instance.GetComponent<VLController>() : null;
            if (!c) return;
            // Hits without an attacker keep the previously recorded lastAttacker.
            if (damageInfo != null && damageInfo.attacker) c.lastAttacker = damageInfo.attacker;
            if (c.NoDeath && __instance.health < 1f) __instance.Networkhealth = 1f;
            // Thresholds are checked after every damage event, not only killing blows, and after
            // the health clamp above.
            c.CheckThresholds();
        }

        /// <summary>
        /// Hides the bar's container while bossBarHiders is above zero. It then marks the bar final
        /// if any member of the shown squad has 45 or 46 StageBuff stacks, and tints or untints the
        /// bar to match.
        /// </summary>
        static void BossBarPostfix(RoR2.UI.HUDBossHealthBarController __instance) {
            // This only hides the container; nothing here switches it back on.
            if (bossBarHiders > 0 && __instance.container) __instance.container.SetActive(false);
            bool final = false;
            CombatSquad squad = __instance.currentBossGroup ? __instance.currentBossGroup.combatSquad : null;
            if (squad && StageBuff)
                foreach (CharacterMaster m in squad.membersList) {
                    CharacterBody b = m ? m.GetBody() : null;
                    int s = b ? b.GetBuffCount(StageBuff) : 0;
                    if (s == 45 || s == 46) final = true;
                }
            VLBarTint tint = __instance.GetComponent<VLBarTint>();
            // The tint component is added the first time a final stage shows, and kept afterwards
            // so it can restore the saved colours when the stage ends.
            if (!tint && final) tint = __instance.gameObject.AddComponent<VLBarTint>();
            // Called every frame, but Set returns at once unless the final state has changed.
            if (tint) tint.Set(__instance, final);
        }

        static void ProjectileStartPostfix(ProjectileController __instance) {
            VLController c = __instance.owner ? __instance.owner.GetComponent<VLController>() : null;
            if (!c) return;
            // The tagged singularity copy is handed to the owner's controller.
            if (__instance.GetComponent<VLSingularityTag>()) c.singularity = __instance.gameObject;
            // Spawned objects are named after their prefab, so a name starting with one of the
            // three line projectile prefab names marks a line projectile to recolour. The
            // component check keeps VLRecolor from being added twice.
            string n = __instance.name;
            foreach (GameObject pz in new[] { UltStatic, UltLeft, UltRight })
                if (pz && n.StartsWith(pz.name) && !__instance.GetComponent<VLRecolor>()) __instance.gameObject.AddComponent<VLRecolor>().controller = __instance;
        }

        // ---- helpers ----

        public static Component GhostOf(ProjectileController pc) { return pc && pc.ghost ? pc.ghost : null; }

        /// <summary>
        /// Reads "#RRGGBB", "RRGGBBAA" or "r, g, b[, a]" (0 to 1); anything else gives the fallback.
        /// </summary>
        public static Color ParseColor(string s, Color fallback) {
            // Examples: "#B04DFF" and "B04DFF" give alpha 1, "B04DFF80" gives alpha 128/255, and
            // "0.7, 0.3, 1" gives (0.7, 0.3, 1, 1).
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Trim();
            try {
                // In the comma form, each part is parsed in the invariant culture, so the decimal
                // mark is always a dot. A wrong part count returns the fallback directly, and a
                // bad number reaches it through the catch.
                if (s.Contains(",")) {
                    float[] v = s.Split(',').Select(x => float.Parse(x.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (v.Length == 3 || v.Length == 4) return new Color(v[0], v[1], v[2], v.Length == 4 ? v[3] : 1f);
                    return fallback;
                }
                string h = s.TrimStart('#');
                if (h.Length != 6 && h.Length != 8) return fallback;
                uint x = Convert.ToUInt32(h, 16);
                // Six digits are shifted up one byte with FF filled in as alpha, so both lengths
                // share the RRGGBBAA unpacking below. Example: B04DFF becomes B04DFFFF, giving
                // 176/255, 77/255, 255/255 and alpha 1.
                if (h.Length == 6) x = x << 8 | 0xFF;
                return new Color((x >> 24 & 0xFF) / 255f, (x >> 16 & 0xFF) / 255f, (x >> 8 & 0xFF) / 255f, (x & 0xFF) / 255f);
            } catch { return fallback; }
        }

        /// <summary>
        /// Sets the colour on every renderer material and light under the object, inactive ones
        /// included, keeping each material's own alpha. Reading Renderer.material gives each
        /// renderer its own material copy, so other objects sharing the material are unchanged.
        /// </summary>
        public static void Recolor(GameObject go, Color c) {
            if (!go) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) if (r && r.material) r.material.color = new Color(c.r, c.g, c.b, r.material.color.a);
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) if (l) l.color = c;
        }

        /// <summary>
        /// A count: the bars stay hidden while any caller still hides them.
        /// </summary>
        public static void HideBossBars(bool hide) { bossBarHiders = Mathf.Max(0, bossBarHiders + (hide ? 1 : -1)); }

        /// <summary>
        /// A unit beam: 1 wide, 1 long along +Z from its pivot at z = 0.
        /// </summary>
        public static GameObject MakeBeamObject(bool warning) {
            // The empty root acts as the pivot. Place scales the root by diameter and length, and
            // because the child spans one unit, those scale numbers become the beam's world size.
            GameObject root = new GameObject(warning ? "VLBeamWarn" : "VLBeam");
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Collider col = core.GetComponent<Collider>();
            // The primitive's collider is removed so the beam cannot block movement or shots.
            if (col) Destroy(col);
            core.transform.SetParent(root.transform, false);
            // The primitive is 2 tall along Y: laid along Z and halved, it spans z 0 to 1.
            core.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            core.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            core.transform.localScale = new Vector3(1f, 0.5f, 1f);
            // The colour is read from the config on each call. The warning copy uses the same hue
            // at alpha 0.25.
            Color c = ParseColor(PizzaColor.Value, new Color(0.6f, 0.2f, 1f));
            Renderer r = core.GetComponent<Renderer>();
            if (r) r.material.color = warning ? new Color(c.r, c.g, c.b, 0.25f) : c;
            return root;
        }

        /// <summary>
        /// Where a beam is at t seconds into its fire time, the same on every peer.
        /// </summary>
        public static void Segment(int motion, Vector3 origin, Vector3 start, float fire, float t, out Vector3 p0, out Vector3 p1, int sweeps, float extra) {
            // Clamps t into [0, fire] and derives u, the fraction of the fire time elapsed. The
            // 0.0001 floor keeps a zero fire time from dividing by zero.
            t = Mathf.Clamp(t, 0f, Mathf.Max(0.0001f, fire));
            float u = t / Mathf.Max(0.0001f, fire);
            Vector3 foot;
            switch (motion) {
                // Motion 2 is a beam rotating from origin: start.x is its length, start.y its
                // starting yaw, and start.z the total yaw turned over the fire time. Example:
                // start (100, 0, 90) at half the fire time points along yaw 45.
                case 2:
                    p0 = origin; p1 = origin + Dir(start.y + start.z * u) * start.x; return;
                // Motion 3 works like motion 2, but start.z is degrees per second, so the turn
                // grows with elapsed time rather than with the fraction.
                case 3:
                    p0 = origin; p1 = origin + Dir(start.y + start.z * t) * start.x; return;
                case 8: {
                    // One turn forward, a reversal over 2 ramps, one turn back.
                    float rot = Mathf.Max(0f, (fire - 2f * extra) * 0.5f), ramp = Mathf.Max(0.0001f, extra), w = start.z, a;
                    // Example with fire 12, extra 2 and w 30: rot is 4, so the yaw offset reaches
                    // 120 at t 4, peaks at 150 at t 6, is back to 120 at t 8, and falls to 0 at t
                    // 12, ending where it began.
                    if (t <= rot) a = w * t;
                    else if (t <= rot + 2f * extra) { float v = t - rot; a = w * rot + w * (v - v * v / (2f * ramp)); }
                    else a = w * rot - w * (t - rot - 2f * extra);
                    p0 = origin; p1 = origin + Dir(start.y + a) * start.x; return;
                }
                // Motion 4 is a vertical pillar sweeping between origin and start, back and forth,
                // sweeps times over the fire time.
                case 4:
                    foot = Sweep(origin, start, u, sweeps); break;
                case 5: {
                    // Motion 5 turns the sweep line at extra degrees a second from yaw start.z.
                    // Both ends sit start.x to the side and start.y ahead of and behind origin, so
                    // the pillar crosses a rotating lane.
                    Vector3 along = Dir(start.z + extra * t), side = new Vector3(along.z, 0f, -along.x);
                    Vector3 a = origin + side * start.x + along * start.y, b = origin + side * start.x - along * start.y;
                    foot = Sweep(a, b, u, sweeps); break;
                }
                case 6: {
                    // Motion 6 is a wandering pillar. start.z seeds the angle and phase, the
                    // distance from origin swings between start.x and start.y, and the angle
                    // drifts 25 degrees a second plus a wobble of up to 60 degrees.
                    float g = start.z, mid = (start.x + start.y) * 0.5f, half = (start.y - start.x) * 0.5f;
                    float r = mid + half * Mathf.Sin(g + t * 0.9f);
                    float ang = g * 57.3f + 60f * Mathf.Sin(g * 1.7f + t * 0.35f) + 25f * t;
                    foot = origin + Dir(ang) * r; break;
                }
                default:
                    // Any other motion is a fixed beam from start to origin.
                    p0 = start; p1 = origin; return;
            }
            // Moving pillars run from high above down into the floor.
            p0 = foot + Vector3.up * 300f; p1 = foot + Vector3.up * -40f;
        }

        /// <summary>
        /// Splits u into sweeps legs, running a to b on even legs and b to a on odd ones. Example
        /// with sweeps 2: u 0.75 gives s 1.5, leg 1 and f 0.5, halfway back toward a; u 1 is held
        /// in leg 1 with f 1, so it ends at a.
        /// </summary>
        static Vector3 Sweep(Vector3 a, Vector3 b, float u, int sweeps) {
            float s = u * Mathf.Max(1, sweeps);
            int k = Mathf.Min(Mathf.FloorToInt(s), Mathf.Max(1, sweeps) - 1);
            float f = Mathf.Clamp01(s - k);
            return k % 2 == 0 ? Vector3.Lerp(a, b, f) : Vector3.Lerp(b, a, f);
        }

        /// <summary>
        /// Returns the distance from p to the closest point of segment a to b. The projection is
        /// clamped to the ends, and a segment with squared length under 1e-6 counts as the point a.
        /// </summary>
        public static float DistToSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            float t = l < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Living bodies not of the team; playersOnly keeps those of the player team.
        /// </summary>
        public static List<CharacterBody> Enemies(TeamIndex team, bool playersOnly) {
            List<CharacterBody> list = new List<CharacterBody>();
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList) {
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                TeamIndex t = b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
                // A body with no team component counts as team None. With playersOnly, only Player
                // team bodies remain.
                if (t == team || (playersOnly && t != TeamIndex.Player)) continue;
                list.Add(b);
            }
            return list;
        }

        /// <summary>
        /// The nearest living player, else the nearest enemy, else null.
        /// </summary>
        public static CharacterBody PickTarget(CharacterBody boss) {
            if (!boss) return null;
            // Falls back to team Void when the boss has no team component. Squared core distance
            // ranks bodies the same way as distance, without square roots.
            TeamIndex team = boss.teamComponent ? boss.teamComponent.teamIndex : TeamIndex.Void;
            List<CharacterBody> list = Enemies(team, true);
            if (list.Count == 0) list = Enemies(team, false);
            return list.OrderBy(b => (b.corePosition - boss.corePosition).sqrMagnitude).FirstOrDefault();
        }

        /// <summary>
        /// Yaw 0 points along +Z and yaw 90 along +X, so yaws run clockwise when seen from above.
        /// </summary>
        public static Vector3 Dir(float yawDegrees) {
            float r = yawDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        public static Vector3 Ground(Vector3 p, float groundY) {
            // Casts down from 50 above the higher of p.y and groundY, for up to 300 units, against
            // world geometry only. With no hit, the point keeps its x and z at groundY. Example: p
            // at y 10 with groundY 0 casts from y 60 down to y -240.
            if (Physics.Raycast(new Vector3(p.x, Mathf.Max(p.y, groundY) + 50f, p.z), Vector3.down, out RaycastHit hit, 300f, LayerIndex.world.mask)) return hit.point;
            return new Vector3(p.x, groundY, p.z);
        }

        /// <summary>
        /// Where the line p + s * dir meets the circle, in the horizontal plane; a comes first along dir.
        /// </summary>
        public static bool Chord(Vector3 center, float radius, Vector3 p, Vector3 dir, out Vector3 a, out Vector3 b) {
            // Both outputs start at p, so a false return leaves them equal to p. Example: centre
            // at the origin, radius 10, p (0, 0, -20) and dir +Z give along 20, closest at the
            // centre and h 10, so a is (0, 0, -10) and b is (0, 0, 10).
            a = b = p;
            Vector2 d = new Vector2(dir.x, dir.z).normalized, o = new Vector2(p.x - center.x, p.z - center.z);
            // A vertical or zero dir has no horizontal heading, so it gives false.
            if (d.sqrMagnitude < 1e-6f) return false;
            float along = -(o.x * d.x + o.y * d.y);
            Vector2 closest = o + d * along;
            float h2 = radius * radius - closest.sqrMagnitude;
            // A line that misses the circle, or only touches it, gives false.
            if (h2 <= 0f) return false;
            float h = Mathf.Sqrt(h2);
            Vector3 d3 = new Vector3(d.x, 0f, d.y);
            a = p + d3 * (along - h); b = p + d3 * (along + h);
            return true;
        }

        /// <summary>
        /// A point on the ring about dist from around, as far as can be from the avoided points.
        /// </summary>
        public static Vector3 PickOnDonut(Arena a, Vector3 around, float dist, List<Vector3> avoid = null) {
            Vector3 best = a.CenterAt(a.groundY) + Dir(Random.Range(0f, 360f)) * a.Mid;
            float bestScore = float.MinValue;
            // Makes up to 16 random tries. Each point lies dist from around, is pushed radially
            // into the ring between inner and outer, and is scored by its horizontal distance to
            // the nearest avoided point.
            for (int i = 0; i < 16; i++) {
                Vector3 p = around + Dir(Random.Range(0f, 360f)) * dist;
                Vector3 off = p - a.center; off.y = 0f;
                float r = Mathf.Clamp(off.magnitude, a.inner, a.outer);
                p = a.CenterAt(a.groundY) + (off.sqrMagnitude > 1e-4f ? off.normalized : Dir(Random.Range(0f, 360f))) * r;
                float score = avoid == null || avoid.Count == 0 ? 0f : avoid.Min(v => { Vector3 x = v - p; x.y = 0f; return x.magnitude; });
                if (score > bestScore) { bestScore = score; best = p; }
                // Stops at the first try at least half of dist from every avoided point, or after
                // one try when avoid is null. With an empty list every score is 0, so all 16 tries
                // run and the first is kept.
                if (score >= dist * 0.5f || avoid == null) break;
            }
            // Grounded only after the pick, so the tries are compared by horizontal position
            // alone.
            return Ground(best, a.groundY);
        }

        /// <summary>
        /// The ring around where the body first stood: each Voidling body fights in its own arena.
        /// </summary>
        public static Arena ComputeArena(CharacterBody body) {
            if (!arenas.TryGetValue(body, out Arena a)) {
                // Keys of destroyed bodies compare as false under Unity's null check, so they are
                // dropped before the new entry is added.
                foreach (CharacterBody gone in arenas.Keys.Where(k => !k).ToList()) arenas.Remove(gone);
                Vector3 f = body.footPosition;
                // The body's first foot position fixes its arena for good: a ring from 60 to 220
                // around it, with groundY taken from a ground raycast.
                arenas[body] = a = new Arena { center = f, groundY = Ground(f, f.y).y, inner = 60f, outer = 220f };
            }
            // Returns a copy, so callers can change their arena without altering the cached one.
            return new Arena { center = a.center, groundY = a.groundY, inner = a.inner, outer = a.outer };
        }

        public static bool InP3Arena(CharacterBody b) {
            // False when no third arena is set, the body is missing, or P3ArenaTime is more than 2
            // seconds old. Otherwise it compares the horizontal distance of the body's feet with
            // the arena's Rim.
            if (P3Arena == null || !b || Time.time - P3ArenaTime > 2f) return false;
            Vector3 off = b.footPosition - P3Arena.center; off.y = 0f;
            return off.magnitude <= P3Arena.Rim;
        }

        /// <summary>
        /// The third arena becomes a safe zone of every void fog.
        /// </summary>
        public static void RegisterFogZone() {
            // Repeat calls reuse one SphereZone object, only moving and resizing it. A fog
            // controller gets the zone only if it does not already list it.
            if (P3Arena == null) return;
            if (!fogZone) fogZone = new GameObject("VLFogZone", typeof(SphereZone));
            SphereZone zone = fogZone.GetComponent<SphereZone>();
            fogZone.transform.position = P3Arena.center;
            zone.radius = P3Arena.Rim;
            // Only fog controllers present at the time of the call get the zone; any that appear
            // later need another call.
            foreach (FogDamageController fog in FindObjectsOfType<FogDamageController>())
                if (!fog.safeZones.Contains(zone)) fog.AddSafeZone(zone);
        }

        public static void Teleport(CharacterBody body, Vector3 footPosition) {
            if (!body) return;
            // Keeps the offset between the body's transform and its feet, so the feet land on
            // footPosition. The rigidbody is moved too, so the physics body goes with the
            // transform.
            Vector3 p = footPosition + (body.transform.position - body.footPosition);
            Rigidbody rb = body.GetComponent<Rigidbody>();
            if (rb) rb.position = p;
            body.transform.position = p;
        }

        public static void ProtectPlayers(float seconds) {
            // Gives each Player team body a timed hidden invincibility buff for the given number
            // of seconds.
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player) b.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, seconds);
        }

        public static int PhaseOf(CharacterBody b) {
            if (!b) return 0;
            // Returns 1 to 3 for the three phase bodies and 0 for anything else, including null.
            for (int i = 0; i < PhaseBodies.Length; i++) if (b.name.StartsWith(PhaseBodies[i])) return i + 1;
            return 0;
        }

        public static void NoteStage(int stage) { notedStage = stage; }

        /// <summary>
        /// Maps StageBuff counts from 10 to 46 to readable phase names. Any other count is shown as
        /// "stage" plus its number.
        /// </summary>
        public static string StageName(int stage) {
            switch (stage) {
                case 10: return "phase 1";
                case 20: return "phase 2";
                case 21: return "phase 3 (ultimate)";
                case 22: return "phase 4 (adds)";
                case 23: return "phase 5";
                case 30: return "phase 6";
                case 31: return "phase 7";
                case 32: return "phase 8";
                case 40: return "phase 9";
                case 41: return "phase 9 (survive)";
                case 42: return "phase 10 (adds)";
                case 43: return "phase 11";
                case 44: return "fake death";
                case 45: return "phase 12 (final battle)";
                case 46: return "phase 12 (final battle, Halcyon Seed)";
                default: return "stage " + stage;
            }
        }

        /// <summary>
        /// The health of the returns: phase 11 and 12 as the body was, doubled with the Halcyon
        /// Seed. Repeated calls give the same stats.
        /// </summary>
        public static void ApplyStageStats(CharacterBody body, int stage) {
            if (!body) return;
            // Example: a body first seen with baseMaxHealth 5000 gets 10000 at stage 46 and 5000
            // at any other stage, however often this is called.
            if (!baseHealth.TryGetValue(body, out float b)) baseHealth[body] = b = body.baseMaxHealth;
            body.baseMaxHealth = b * (stage == 46 ? 2f : 1f);
            body.RecalculateStats();
        }

        public static void DarkenIfFinal(CharacterBody body) {
            // Only acts at stages 45 and 46. Each base renderer gets the final colour at 35%
            // brightness with alpha set back to 1. Example: #B04DFF gives about (0.24, 0.11,
            // 0.35).
            int s = body && StageBuff ? body.GetBuffCount(StageBuff) : 0;
            if (s != 45 && s != 46) return;
            CharacterModel cm = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (!cm || cm.baseRendererInfos == null) return;
            Color c = ParseColor(FinalColor.Value, new Color(0.69f, 0.3f, 1f)) * 0.35f;
            foreach (CharacterModel.RendererInfo ri in cm.baseRendererInfos)
                if (ri.renderer) ri.renderer.material.color = new Color(c.r, c.g, c.b, 1f);
        }

        public static void RefreshOverlays(CharacterModel cm) { if (cm) cm.UpdateOverlays(); }

        public static void FxVanilla(GameObject prefab, Vector3 pos, float scale) {
            // Passes transmit true, so the effect goes to the other peers as well as playing here.
            if (prefab) EffectManager.SpawnEffect(prefab, new EffectData { origin = pos, scale = scale }, true);
        }

        /// <summary>
        /// Every custom effect passes through here. The kind picks the prefab, the EffectData is
        /// sent to the other peers, and each spawned VLFx reads it back.
        /// </summary>
        static void Fx(int kind, EffectData d) { if (fxPrefabs[kind]) EffectManager.SpawnEffect(fxPrefabs[kind], d, true); }

        public static void FxSphere(Vector3 pos, float radius, float duration, bool grey = false) {
            // For kind 0, the radius rides in scale, the lifetime in genericFloat, and the grey
            // template choice in genericUInt.
            Fx(0, new EffectData { origin = pos, scale = radius, genericFloat = duration, genericUInt = grey ? 1u : 0u });
        }

        public static void FxLaser(int motion, Vector3 origin, Vector3 start, float radius, float warn, float fire, bool sounds, bool legacy = false, int sweeps = 1, bool hideWarn = false, float extra = 0f) {
            // Packs genericUInt as follows: motion in bits 0-3; sounds, legacy and hideWarn in
            // bits 4-6; warn in hundredths of a second in bits 8-23; sweeps in bits 24-31.
            // Example: motion 2, sounds on, warn 1.5 and 3 sweeps give 2 | 16 | 150 << 8 | 3 <<
            // 24. Warn tops out at 655.35 s, sweeps at 255 and motion at 15.
            uint bits = (uint)(motion & 0xF) | (sounds ? 16u : 0u) | (legacy ? 32u : 0u) | (hideWarn ? 64u : 0u)
                      | ((uint)Mathf.RoundToInt(warn * 100f) & 0xFFFF) << 8 | ((uint)sweeps & 0xFF) << 24;
            // extra travels in the colour's red byte as extra / 2 + 128, so it has steps of 2
            // between -256 and 254, and VLFx reads it back as (r - 128) * 2. Example: extra 10 is
            // sent as 133 and read as 10, while 9 rounds to 132 and is read as 8.
            byte r = (byte)Mathf.Clamp(Mathf.RoundToInt(extra / 2f + 128f), 0, 255);
            Fx(1, new EffectData { origin = origin, start = start, scale = radius, genericFloat = fire, genericUInt = bits, color = new Color32(r, 0, 0, 255) });
        }

        public static void FxRock(Vector3 from, Vector3 to, float travel, float scale, bool shake) {
            // For kind 2, the rock falls from "from" to "to" over travel seconds. A shake value of
            // 1 makes the landing shake the screen.
            Fx(2, new EffectData { start = from, origin = to, genericFloat = travel, scale = scale, genericUInt = shake ? 1u : 0u });
        }

        public static void FxTracer(Vector3 from, Vector3 to) {
            if (TracerEffect) EffectManager.SpawnEffect(TracerEffect, new EffectData { origin = to, start = from }, true);
        }

        public static void FxTimer(Vector3 pos, float radius, float duration, int mode = 0) {
            // For kind 3, mode 0 is the safe zone countdown with its sphere, beacon and screen
            // darkening. Modes 2, 3 and 4 pick the meteor, twin meteor and survive texts, and any
            // other mode uses HideText.
            Fx(3, new EffectData { origin = pos, scale = radius, genericFloat = duration, genericUInt = (uint)mode });
        }

        /// <summary>
        /// For kind 4, a value of 1 shows the phase 9 message and 2 the phase 12 message; other
        /// values show nothing.
        /// </summary>
        public static void FxScreen(int which) { Fx(4, new EffectData { genericUInt = (uint)which }); }
    }

    public class VLScaleMark : MonoBehaviour {
        public float x;
        public float y;
    }

    /// <summary>
    /// Marks the singularity prefab copy, which ProjectileStartPostfix looks for.
    /// </summary>
    public class VLSingularityTag : MonoBehaviour { }

    /// <summary>
    /// After Init, waits each frame for the projectile's ghost, multiplies the ghost's scale by
    /// mult once, and removes itself. With no ghost after 3 seconds, it gives up.
    /// </summary>
    public class VLScaleGhost : MonoBehaviour {
        private ProjectileController pc;
        private float mult;
        private float t = 0f;
        public void Init(ProjectileController c, float m) { pc = c; mult = m; }
        private void Update() {
            t += Time.deltaTime;
            Component ghost = !pc ? null : VoidlingReworkPlugin.GhostOf(pc);
            if (ghost) {
                ghost.transform.localScale *= mult;
                Destroy(this);
            } else if (t > 3f) {
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// Colours the projectile object itself on its first Update, then colours the ghost as soon as
    /// the projectile has one and removes itself. It stops trying after 2 seconds without a ghost.
    /// </summary>
    public class VLRecolor : MonoBehaviour {
        public ProjectileController controller;
        private float t = 0f;
        private bool selfDone = false;
        private void Update() {
            t += Time.deltaTime;
            Color c = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.PizzaColor.Value, new Color(0.6f,0.2f,1f));
            if (!selfDone) {
                selfDone = true;
                VoidlingReworkPlugin.Recolor(this.gameObject, c);
            }
            Component ghost = !controller ? null : VoidlingReworkPlugin.GhostOf(controller);
            if (ghost) {
                VoidlingReworkPlugin.Recolor(ghost.gameObject, c);
                Destroy(this);
            } else if (t > 2f) {
                Destroy(this);
            }
        }
    }

    /// <summary>
    /// One VLFx runs per spawned custom effect on each peer. Start unpacks the EffectData by kind
    /// and builds local objects, Update animates them until age reaches total, and OnDestroy
    /// removes everything it made and releases its boss bar hide.
    /// </summary>
    public class VLFx : MonoBehaviour {
        public int kind;
        private List<GameObject> panels = new List<GameObject>();
        private List<RoR2.UI.TimerText> timers = new List<RoR2.UI.TimerText>();
        /// <summary>
        /// The EffectData taken from the EffectComponent. When it is null, the instance destroys
        /// itself in Start and Update does nothing.
        /// </summary>
        private EffectData d;
        private float age;
        private float total;
        /// <summary>
        /// The visuals this instance owns. For lasers, a is the warning beam and b the firing beam;
        /// for safe zone countdowns, a is the sphere and b the beacon; for spheres and rocks, a is
        /// the model root.
        /// </summary>
        private GameObject a;
        private GameObject b;
        private int motion;
        private int sweeps = 1;
        private bool sounds;
        private bool fired;
        private float warn;
        private float fire;
        private float radius;
        private bool aWarn;
        private bool legacy;
        private bool hideWarn;
        private float timerDur;
        private int timerMode;
        /// <summary>
        /// One 1x1 black texture shared by all instances, created on first use in OnGUI.
        /// </summary>
        private static Texture2D blackTex;
        /// <summary>
        /// Sets the text and color properties by reflection, so any text component type with those
        /// properties works. A null text leaves the text alone but still sets the colour, and
        /// errors are ignored.
        /// </summary>
        private static void SetText(Component c, string txt, Color col) {
            try {
                System.Type t = c.GetType();
                System.Reflection.PropertyInfo p = t.GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (txt != null && p != null) p.SetValue(c, txt, null);
                System.Reflection.PropertyInfo pc = t.GetProperty("color", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pc != null) pc.SetValue(c, col, null);
            } catch { }
        }

        /// <summary>
        /// Puts one countdown panel under each HUD's main container, at the top centre TimerOffsetY
        /// below the edge, with the mode's text and the TimerColor tint. It then hides the boss
        /// bars while the panel shows.
        /// </summary>
        private void MakePanels() {
            if (!VoidlingReworkPlugin.CountdownPanelPrefab) return;
            Color tint = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.TimerColor.Value, new Color(0.7f, 0.3f, 1f));
            string txt;
            switch (timerMode) {
                case 0: txt = VoidlingReworkPlugin.SafeText.Value; break;
                case 2: txt = VoidlingReworkPlugin.MeteorText.Value; break;
                case 3: txt = VoidlingReworkPlugin.Meteor2Text.Value; break;
                case 4: txt = VoidlingReworkPlugin.SurviveText.Value; break;
                default: txt = VoidlingReworkPlugin.HideText.Value; break;
            }
            foreach (RoR2.UI.HUD hud in RoR2.UI.HUD.readOnlyInstanceList) {
                if (!hud) continue;
                Transform parent = hud.mainContainer ? hud.mainContainer.transform : hud.transform;
                GameObject p = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.CountdownPanelPrefab, parent);
                p.transform.SetAsLastSibling();
                try {
                    // LayoutElement is found by name and set to ignoreLayout, so layout on the
                    // parent does not move the panel from the anchored spot set below.
                    System.Type le = System.Type.GetType("UnityEngine.UI.LayoutElement, UnityEngine.UI");
                    if (le != null) { Component lec = p.GetComponent(le) ?? p.AddComponent(le); le.GetProperty("ignoreLayout").SetValue(lec, true, null); }
                } catch { }
                RectTransform pr = p.GetComponent<RectTransform>();
                if (pr) {
                    pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
                    pr.pivot = new Vector2(0.5f, 1f);
                    pr.anchoredPosition = new Vector2(0f, -VoidlingReworkPlugin.TimerOffsetY.Value);
                    pr.localScale = Vector3.one;
                }
                RoR2.UI.TimerText tt = p.GetComponentInChildren<RoR2.UI.TimerText>(true);
                Component tc = null;
                // The TimerText starts at the full duration, and Update counts it down. Its
                // targetLabel is fetched so the text pass below only recolours that label and
                // keeps its digits.
                if (tt) { timers.Add(tt); tt.seconds = timerDur;
                    try { tc = (Component)typeof(RoR2.UI.TimerText).GetField("targetLabel").GetValue(tt); } catch { }
                }
                RoR2.UI.LanguageTextMeshController[] ltc = p.GetComponentsInChildren<RoR2.UI.LanguageTextMeshController>(true);
                // Localisation controllers are switched off so they do not write their own text
                // back over the text set here.
                foreach (RoR2.UI.LanguageTextMeshController x in ltc) x.enabled = false;
                Component[] comps = p.GetComponentsInChildren<Component>(true);
                foreach (Component cp in comps) {
                    if (!cp) continue;
                    string tn = cp.GetType().Name;
                    // Text components are matched by type name, and every match except the timer's
                    // label gets the mode's text.
                    if (tn == "TextMeshProUGUI" || tn == "HGTextMeshProUGUI" || tn == "TextMeshPro") {
                        SetText(cp, cp == tc ? null : txt, tint);
                    } else if (tn == "Image") {
                        try {
                            System.Reflection.PropertyInfo cprop = cp.GetType().GetProperty("color");
                            Color cur = (Color)cprop.GetValue(cp, null);
                            float hh, ss, vv;
                            Color.RGBToHSV(cur, out hh, out ss, out vv);
                            if (ss > 0.15f) { Color tc2 = tint; tc2.a = cur.a; cprop.SetValue(cp, tc2, null); }
                        } catch { }
                    }
                }
                panels.Add(p);
            }
            // Alpha 0 takes this instance's single hide on the boss bars.
            SetBossBars(0);
        }

        private bool hiding;
        /// <summary>
        /// The hiding flag lets each instance add at most one hide to the shared count and remove
        /// only the one it added, so the call in OnDestroy cannot release another hider's hide.
        /// </summary>
        private void SetBossBars(float alpha) {
            if (alpha < 1f) { if (!hiding) { hiding = true; VoidlingReworkPlugin.HideBossBars(true); } }
            else if (hiding) { hiding = false; VoidlingReworkPlugin.HideBossBars(false); }
        }

        private void OnGUI() {
            // Only safe zone countdowns darken the screen. Example with timerDur 6 and SafeDarken
            // 0.6: the overlay alpha is 0.3 at age 3, 0.6 at age 6, 0.3 at age 6.4, and 0 at age
            // 6.8, when the instance ends.
            if (kind != 3 || d == null) return;
            try {
                if (!blackTex) { blackTex = new Texture2D(1, 1); blackTex.SetPixel(0, 0, Color.black); blackTex.Apply(); }
                Color old = GUI.color;
                if (timerMode == 0) {
                    float dim = (age < timerDur ? Mathf.Clamp01(age / timerDur) : Mathf.Clamp01(1f - (age - timerDur) / 0.8f)) * VoidlingReworkPlugin.SafeDarken.Value;
                    GUI.color = new Color(0f, 0f, 0f, dim);
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), blackTex);
                }
                GUI.color = old;
            } catch { }
        }

        /// <summary>
        /// Reads the EffectData and builds visuals by kind. Any exception is logged and the
        /// instance destroyed, so one bad effect does not keep running.
        /// </summary>
        private void Start() {
            EffectComponent ec = GetComponent<EffectComponent>();
            d = ec ? ec.effectData : null;
            if (d == null) { Destroy(this.gameObject); return; }
            try {
                if (kind == 0) {
                    total = Mathf.Max(0.05f, d.genericFloat);
                    GameObject tpl = d.genericUInt == 1 ? VoidlingReworkPlugin.SphereTemplateGrey : VoidlingReworkPlugin.SphereTemplate;
                    if (!tpl) { Destroy(this.gameObject); return; }
                    a = new GameObject("VLSphere");
                    a.transform.position = d.origin;
                    // The template is SphereBaseDiameter across, so scaling by 2 * radius /
                    // diameter gives the wanted size. Example: radius 25 with diameter 4 gives
                    // scale 12.5, a sphere 50 across.
                    a.transform.localScale = Vector3.one * (2f * d.scale / Mathf.Max(0.01f, VoidlingReworkPlugin.SphereBaseDiameter));
                    GameObject m = UnityEngine.Object.Instantiate(tpl, a.transform);
                    m.transform.localPosition = Vector3.zero;
                    m.transform.localRotation = Quaternion.identity;
                } else if (kind == 1) {
                    // Undoes the packing done in FxLaser. Sweeps below 1 are raised to 1.
                    motion = (int)(d.genericUInt & 0xF);
                    sounds = (d.genericUInt & 16) != 0;
                    legacy = (d.genericUInt & 32) != 0;
                    warn = (d.genericUInt >> 8 & 0xFFFF) / 100f;
                    sweeps = (int)Mathf.Max(1, d.genericUInt >> 24);
                    hideWarn = (d.genericUInt & 64) != 0;
                    extra = (d.color.r - 128) * 2f;
                    // The fire time gets a 0.02 s floor, and total covers the warning plus the
                    // firing.
                    fire = Mathf.Max(0.02f, d.genericFloat);
                    radius = d.scale;
                    total = warn + fire;
                    // A warning beam is made only when there is a warning time and hideWarn is
                    // off, and for legacy beams only if the warning template loaded. Otherwise a
                    // stays null and Place ignores it.
                    if (warn > 0f && !hideWarn && (!legacy || VoidlingReworkPlugin.WarnTemplate)) {
                        a = legacy ? MakeBeam(VoidlingReworkPlugin.WarnTemplate) : VoidlingReworkPlugin.MakeBeamObject(true);
                        aWarn = true;
                        if (sounds) Util.PlaySound("Play_voidRaid_superLaser_chargeUp", this.gameObject);
                    }
                    // Placing the warning here puts it at its start position before the first
                    // frame.
                    UpdateLaser();
                } else if (kind == 4) {
                    // The message is handed to VLScreen.Show, and this instance is destroyed at
                    // once since it has nothing left to animate.
                    if (d.genericUInt == 2) VLScreen.Show(VoidlingReworkPlugin.P12Message.Value, VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.P12MessageColor.Value, new Color(0.42f, 0.11f, 0.6f)), false, VoidlingReworkPlugin.P12FadeIn.Value, VoidlingReworkPlugin.P12MessageDelay.Value, VoidlingReworkPlugin.P12MessageTime.Value, VoidlingReworkPlugin.P12FadeOut.Value, VoidlingReworkPlugin.P12MessageSize.Value);
                    if (d.genericUInt == 1) VLScreen.Show(VoidlingReworkPlugin.P4Message.Value, VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.P4MessageColor.Value, new Color(0.69f, 0.3f, 1f)), false, VoidlingReworkPlugin.P4FadeIn.Value, VoidlingReworkPlugin.P4MessageDelay.Value, VoidlingReworkPlugin.P4MessageTime.Value, VoidlingReworkPlugin.P4FadeOut.Value, 1f);
                    Destroy(this.gameObject);
                } else if (kind == 3) {
                    timerDur = Mathf.Max(0.1f, d.genericFloat);
                    timerMode = (int)d.genericUInt;
                    // Safe zone countdowns live 0.8 s past the timer so the darkening can fade
                    // out.
                    total = timerDur + (timerMode == 0 ? 0.8f : 0f);
                    // If panel setup fails, the failure is logged and the countdown continues
                    // without panels.
                    try { MakePanels(); } catch (Exception pe) { VoidlingReworkPlugin.Log.LogWarning("Countdown panel: " + pe.Message); }
                    if (timerMode == 0) {
                        if (VoidlingReworkPlugin.SphereTemplate) {
                            a = new GameObject("VLSafeZone");
                            a.transform.position = d.origin;
                            a.transform.localScale = Vector3.one * (2f * d.scale / Mathf.Max(0.01f, VoidlingReworkPlugin.SphereBaseDiameter));
                            GameObject sp = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.SphereTemplate, a.transform);
                            sp.transform.localPosition = Vector3.zero;
                        }
                        // The beacon is a warning-style beam from 400 above the zone down to its
                        // centre, SafeBeaconRadius wide, with a point light 8 above the centre
                        // marking the spot.
                        b = VoidlingReworkPlugin.MakeBeamObject(true);
                        radius = VoidlingReworkPlugin.SafeBeaconRadius.Value;
                        // radius is set before this call because Place reads it for the beam's
                        // width.
                        Place(b, d.origin + Vector3.up * 400f, d.origin, true);
                        GameObject lg = new GameObject("VLBeaconLight");
                        lg.transform.SetParent(b.transform, false);
                        Light lgl = lg.AddComponent<Light>();
                        lgl.type = LightType.Point;
                        lgl.range = 60f;
                        lgl.intensity = 6f;
                        lgl.color = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.TimerColor.Value, new Color(0.7f, 0.3f, 1f));
                        lg.transform.position = d.origin + Vector3.up * 8f;
                    }
                } else {
                    total = Mathf.Max(0.05f, d.genericFloat);
                    if (!VoidlingReworkPlugin.RockTemplate) { Destroy(this.gameObject); return; }
                    // The rock starts at d.start with a random rotation; Update moves it to
                    // d.origin.
                    a = new GameObject("VLRockRoot");
                    a.transform.position = d.start;
                    a.transform.rotation = UnityEngine.Random.rotation;
                    a.transform.localScale = Vector3.one * Mathf.Max(0.1f, d.scale);
                    GameObject m = UnityEngine.Object.Instantiate(VoidlingReworkPlugin.RockTemplate, a.transform);
                    m.transform.localPosition = Vector3.zero;
                    m.transform.localRotation = Quaternion.identity;
                }
            } catch (Exception e) {
                VoidlingReworkPlugin.Log.LogWarning("VLFx: " + e.Message);
                Destroy(this.gameObject);
            }
        }

        /// <summary>
        /// Wraps a game template under a new root, so Place can scale and turn the root without
        /// touching the template's own transform.
        /// </summary>
        private GameObject MakeBeam(GameObject tpl) {
            GameObject r = new GameObject("VLBeam");
            GameObject m = UnityEngine.Object.Instantiate(tpl, r.transform);
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;
            return r;
        }

        /// <summary>
        /// Turns and scales a beam so its +Z runs from p0 to p1. Near-vertical beams use +Z as the
        /// up hint, because LookRotation with the default up is ill-defined when dir almost matches
        /// it. Own beams become 2 * radius across and len long; legacy beams use the template's own
        /// size constants. Lines shorter than 0.01 leave the object as it was.
        /// </summary>
        private void Place(GameObject go, Vector3 p0, Vector3 p1, bool warning) {
            if (!go) return;
            Vector3 dir = (p1 - p0);
            float len = dir.magnitude;
            if (len < 0.01f) return;
            dir /= len;
            Quaternion rot = Mathf.Abs(dir.y) > 0.98f ? Quaternion.LookRotation(dir, Vector3.forward) : Quaternion.LookRotation(dir);
            if (legacy) {
                float th = radius / 24f;
                go.transform.position = p0;
                go.transform.rotation = rot;
                go.transform.localScale = new Vector3(th, th, len / 100.32f);
            } else {
                float d = radius * 2f;
                go.transform.rotation = rot;
                go.transform.position = p0;
                go.transform.localScale = new Vector3(d, d, len);
            }
        }

        /// <summary>
        /// During the warning, the beam holds its time-zero position. On the first frame past warn,
        /// the warning beam is swapped for a firing beam, which then follows Segment at age - warn.
        /// Example: with warn 1.5, age 2 places the fire beam at t 0.5.
        /// </summary>
        private void UpdateLaser() {
            Vector3 p0, p1;
            if (age < warn) {
                VoidlingReworkPlugin.Segment(motion, d.origin, d.start, fire, 0f, out p0, out p1, sweeps, extra);
                Place(a, p0, p1, aWarn);
            } else {
                if (!fired) {
                    fired = true;
                    if (a) Destroy(a);
                    a = null;
                    b = legacy ? (VoidlingReworkPlugin.LaserTemplate ? MakeBeam(VoidlingReworkPlugin.LaserTemplate) : null) : VoidlingReworkPlugin.MakeBeamObject(false);
                    if (sounds) Util.PlaySound("Play_voidRaid_superLaser_start", this.gameObject);
                }
                VoidlingReworkPlugin.Segment(motion, d.origin, d.start, fire, age - warn, out p0, out p1, sweeps, extra);
                Place(b, p0, p1, false);
                // With sounds on, the effect object follows the beam's midpoint so its sounds come
                // from the beam.
                if (sounds) this.transform.position = (p0 + p1) * 0.5f;
            }
        }

        private float extra;
        /// <summary>
        /// Ends the effect once age reaches total, first playing the laser end sound or the meteor
        /// shake. Otherwise, by kind, it updates the countdown, the laser position or the falling
        /// rock.
        /// </summary>
        private void Update() {
            if (d == null) return;
            age += Time.deltaTime;
            if (age >= total) {
                if (kind == 1 && sounds && fired) Util.PlaySound("Play_voidRaid_superLaser_end", this.gameObject);
                // A shaking rock shakes when age reaches total, which is the end of its travel,
                // where it lands.
                if (kind == 2 && d.genericUInt == 1u) {
                    try {
                        ShakeEmitter.CreateSimpleShakeEmitter(d.origin, new Wave { amplitude = VoidlingReworkPlugin.MeteorShake.Value, frequency = 25f, cycleOffset = 0f }, 1.5f, 2000f, true);
                    } catch { }
                }
                Destroy(this.gameObject);
                return;
            }
            if (kind == 3) {
                float rem = Mathf.Max(0f, timerDur - age);
                foreach (RoR2.UI.TimerText t in timers) if (t) t.seconds = rem;
                // Panels and the boss bar hide end at timerDur, while the safe zone darkening
                // keeps the object alive for 0.8 s more.
                if (age >= timerDur && panels.Count > 0) {
                    foreach (GameObject p in panels) if (p) UnityEngine.Object.Destroy(p);
                    panels.Clear();
                    SetBossBars(1f);
                }
            }
            if (kind == 1) UpdateLaser();
            else if (kind == 2 && a) {
                // Squaring t makes the rock speed up as it falls. Example: with travel 1.5, the
                // rock is a quarter of the way at age 0.75.
                float t = Mathf.Clamp01(age / total);
                a.transform.position = Vector3.Lerp(d.start, d.origin, t * t);
                a.transform.Rotate(Vector3.one * (90f * Time.deltaTime), Space.Self);
            }
        }

        /// <summary>
        /// Cleans up panels and visuals however the effect ends, and releases the boss bar hide if
        /// this instance still holds it.
        /// </summary>
        private void OnDestroy() {
            foreach (GameObject p in panels) if (p) Destroy(p);
            SetBossBars(1f);
            if (a) Destroy(a);
            if (b) Destroy(b);
        }
    }

    /// <summary>
    /// Runs on each peer on every Voidling body, ticking every 0.1 s. It notes the current stage
    /// and applies the final form's name, health and darkening from the StageBuff count. It also
    /// hides nearby safe zone visuals on the third body when HideSafeZone is on, and refreshes
    /// overlays when the armour buff comes or goes.
    /// </summary>
    public class VLVisual : MonoBehaviour {
        private float zoneTimer = 0f;
        /// <summary>
        /// Called on each 0.1 s tick, it counts its own timer down by 0.1, so the scene scan runs
        /// about every half second. Zones under the same root or within 60 horizontal units count
        /// as this body's, and their range indicator and renderers are switched off, except
        /// renderers belonging to the body.
        /// </summary>
        private void HideZones() {
            zoneTimer -= 0.1f;
            if (zoneTimer > 0f) return;
            zoneTimer = 0.5f;
            try {
            foreach (SphereZone z in UnityEngine.Object.FindObjectsOfType<SphereZone>()) {
                if (!z) continue;
                bool mine = z.transform.root == this.transform.root;
                if (!mine) { Vector3 off = z.transform.position - this.transform.position; off.y = 0f; mine = off.magnitude < 60f; }
                if (!mine) continue;
                if (z.rangeIndicator && z.rangeIndicator.gameObject.activeSelf) z.rangeIndicator.gameObject.SetActive(false);
                Renderer[] rs = z.GetComponentsInChildren<Renderer>();
                foreach (Renderer r in rs) if (r && r.enabled && !r.transform.IsChildOf(this.transform)) r.enabled = false;
            }
            } catch { }
        }

        private int last = -1;
        private CharacterBody body;
        private float timer = 0f;
        private int statsStage = 0;
        private void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// A dead phase body is noted as 15, 25 or 50 for phases 1, 2 and 3 instead of its buff
        /// count. The stage actions below read the buff count again, so a death does not trigger
        /// them.
        /// </summary>
        private void SyncStage() {
            int phase = VoidlingReworkPlugin.PhaseOf(body);
            int buffStage = VoidlingReworkPlugin.StageBuff ? body.GetBuffCount(VoidlingReworkPlugin.StageBuff) : 0;
            bool alive = body.healthComponent && body.healthComponent.alive;
            if (!alive && phase > 0) buffStage = phase == 1 ? 15 : (phase == 2 ? 25 : 50);
            if (buffStage > 0) VoidlingReworkPlugin.NoteStage(buffStage);
            int stage = VoidlingReworkPlugin.StageBuff ? body.GetBuffCount(VoidlingReworkPlugin.StageBuff) : 0;
            // Stage 43 only applies stats; stages 45 and 46 also set the final name and darken the
            // model on every tick.
            if (stage == 43 || stage == 45 || stage == 46) {
                if (stage != 43 && body.baseNameToken != "VOIDLINGREWORK_FINAL_NAME") body.baseNameToken = "VOIDLINGREWORK_FINAL_NAME";
                // statsStage makes the health change run once per stage change rather than on
                // every tick.
                if (statsStage != stage) { statsStage = stage; VoidlingReworkPlugin.ApplyStageStats(body, stage); }
                if (stage != 43) VoidlingReworkPlugin.DarkenIfFinal(body);
            }
        }

        private void Update() {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = 0.1f;
            if (!body) return;
            try { SyncStage(); } catch { }
            if (VoidlingReworkPlugin.HideSafeZone.Value && VoidlingReworkPlugin.PhaseOf(body) == 3) HideZones();
            // Overlays are refreshed only when the armour buff turns on or off. last starts at -1,
            // so the first tick refreshes too.
            int now = (VoidlingReworkPlugin.ArmorBuff && body.HasBuff(VoidlingReworkPlugin.ArmorBuff)) ? 1 : 0;
            if (now != last) {
                last = now;
                CharacterModel cm = (body.modelLocator && body.modelLocator.modelTransform) ? body.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                VoidlingReworkPlugin.RefreshOverlays(cm);
            }
        }
    }

    /// <summary>
    /// Marks that an add's health was already set from its AddBuff count.
    /// </summary>
    public class VLAddInit : MonoBehaviour { }

    /// <summary>
    /// Saves the bar's original colours and fill sprite the first time it is tinted, then switches
    /// between the FinalColor tint and those saved values, keeping each part's original alpha. When
    /// the saved fill is pale (saturation under 0.25, value over 0.6), its sprite is also swapped
    /// for a plain white one while tinted and restored afterwards.
    /// </summary>
    public class VLBarTint : MonoBehaviour {
        private bool saved;
        private bool tinted;
        private Color nameColor;
        private Color subColor;
        private Color fillColor;
        private Sprite fillSprite;
        /// <summary>
        /// One white sprite shared by all bars, made when first needed from Texture2D.whiteTexture.
        /// </summary>
        private static Sprite whiteSprite;
        public void Set(RoR2.UI.HUDBossHealthBarController c, bool on) {
            if (on == tinted) return;
            if (!saved) {
                saved = true;
                nameColor = c.bossNameLabel ? c.bossNameLabel.color : Color.white;
                subColor = c.bossSubtitleLabel ? c.bossSubtitleLabel.color : Color.white;
                fillColor = c.fillRectImage ? c.fillRectImage.color : Color.white;
                fillSprite = c.fillRectImage ? c.fillRectImage.sprite : null;
            }
            tinted = on;
            Color d = VoidlingReworkPlugin.ParseColor(VoidlingReworkPlugin.FinalColor.Value, new Color(0.69f, 0.3f, 1f));
            if (c.bossNameLabel) c.bossNameLabel.color = on ? new Color(d.r, d.g, d.b, nameColor.a) : nameColor;
            if (c.bossSubtitleLabel) c.bossSubtitleLabel.color = on ? new Color(d.r, d.g, d.b, subColor.a) : subColor;
            if (!c.fillRectImage) return;
            if (on) {
                float h, s, v;
                Color.RGBToHSV(fillColor, out h, out s, out v);
                if (s < 0.25f && v > 0.6f) {
                    if (!whiteSprite) whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                    c.fillRectImage.sprite = whiteSprite;
                }
                c.fillRectImage.color = new Color(d.r, d.g, d.b, fillColor.a);
            } else {
                c.fillRectImage.sprite = fillSprite;
                c.fillRectImage.color = fillColor;
            }
        }
    }
}

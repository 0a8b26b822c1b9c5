/*
 * Makes selected boss attacks lethal on the server by raising the damage of matching hits in a
 * Harmony prefix on HealthComponent's damage method. Awake reads the config, splits the comma
 * lists once into arrays, and patches specific attack methods with counters: each prefix adds one
 * and each finalizer takes one away, so any damage dealt while one of those methods runs can be
 * recognised. A postfix on EntityStateMachine.SetState tracks the Reaper phase flag and which
 * Reaper state machines are in a storm-keyword state. TakeDamagePrefix runs an ordered chain of
 * checks and then inflates the damage. A matching postfix restores the PermanentCurse buff count
 * captured just before the lethal hit.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace InstakillBossAttacks
{
    /// <summary>
    /// GUID is also the Harmony instance id used in Awake.
    /// </summary>
    [BepInPlugin(GUID, "InstakillBossAttacks", "1.5.3")]
    public class InstakillBossAttacksPlugin : BaseUnityPlugin
    {
        public const string GUID = "custom.InstakillBossAttacks";

        /// <summary>
        /// Static so the static Harmony patch methods can log; assigned first in Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static because every patch method is static and reads these directly through .Value on
        /// each hit.
        /// </summary>
        internal static ConfigEntry<bool> LaserGridEnabled, HarvesterEnabled, PlayersTeamOnly, MalachiteAlwaysPhase2, BypassDefenses, SolusOrbsEnabled, ProvLasersEnabled, MithrixWavesEnabled, GazeEnabled, Stage4BossEnabled;
        internal static ConfigEntry<string> SolusOrbNames, MithrixWaveNames, GazeStateKeywords, MithrixPizzaNames, MithrixPizzaExclude, StormKeywords, StormProjNames;
        internal static ConfigEntry<bool> StormEnabled, LogBossHits, BlueWallsEnabled, RedWallsEnabled;
        internal static ConfigEntry<string> BlueWallNames, RedWallNames;
        /// <summary>
        /// Parsed once in Awake, so editing the string entries at runtime has no effect until the
        /// next load.
        /// </summary>
        static string[] blueWallNames, redWallNames;
        /// <summary>
        /// Per-thread nesting count of the overheat beam method: above zero means damage is being
        /// dealt from inside it on this thread.
        /// </summary>
        [ThreadStatic] static int beamDepth;
        internal static ConfigEntry<bool> BeamEnabled;
        internal static ConfigEntry<float> StormGrace;
        internal static ConfigEntry<bool> MithrixPizzaEnabled, AurelioniteEnabled, AllyAurelioniteEnabled;
        static string[] solusOrbNames, mithrixWaveNames, gazeKeywords, mithrixPizzaNames, mithrixPizzaExclude, stormKeywords, stormProjNames;
        /// <summary>
        /// Filled on RoR2Application.onLoad with every body whose name contains TitanGold; empty
        /// before that, so IsAurelionite then falls back to the name check.
        /// </summary>
        static readonly HashSet<BodyIndex> aurelioniteBodies = new HashSet<BodyIndex>();
        /// <summary>
        /// Reaper state machines currently in a storm-keyword state; added and removed by
        /// SetStatePostfix and cleared at every stage start.
        /// </summary>
        static readonly HashSet<EntityStateMachine> stormEsms = new HashSet<EntityStateMachine>();
        /// <summary>
        /// Time.time when a tracked machine last left a storm state. The -999 start keeps the grace
        /// check false at first, e.g. at Time.time 10 the gap is 1009, far above the default 4.
        /// </summary>
        static float lastStormEnd = -999f;
        /// <summary>
        /// Keys of boss hits already logged, so each attacker/inflictor/state combination prints
        /// only once.
        /// </summary>
        static readonly HashSet<string> loggedHits = new HashSet<string>();
        /// <summary>
        /// Counter for the laser grid methods, used the same way as beamDepth.
        /// </summary>
        [ThreadStatic] static int laserGridDepth;
        [ThreadStatic] static int provLaserDepth;
        [ThreadStatic] static int gazeDepth;
        /// <summary>
        /// Set or cleared only by exact state names in SetStatePostfix, and reset to false at each
        /// stage start.
        /// </summary>
        internal static bool harvesterPhase2;
        /// <summary>
        /// Stay BodyIndex.None until onLoad resolves them; IsFalseSonBoss rejects a None index so
        /// unresolved fields never match.
        /// </summary>
        static BodyIndex fsBoss = BodyIndex.None, fsShard = BodyIndex.None, fsBroken = BodyIndex.None;
        static BodyIndex reaperBody = BodyIndex.None, reaperMalachite = BodyIndex.None, reaperSoul = BodyIndex.None;
        /// <summary>
        /// Per-body PermanentCurse count taken just before a forced lethal hit; CursePostfix uses
        /// it to undo any curse added by that hit.
        /// </summary>
        static readonly Dictionary<CharacterBody, int> curseSnap = new Dictionary<CharacterBody, int>();
        Harmony harmony;

        /// <summary>
        /// Order matters: config entries must be bound and split before the patches are installed,
        /// because the patched methods read those arrays.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            LaserGridEnabled = Config.Bind("SolusWing", "LaserGridInstakill", true, "The Solus Wing fight laser grid kills instantly on contact.");
            HarvesterEnabled = Config.Bind("AnimaHarvester", "Phase2InstakillV2", false, "Every Anima Harvester attack during phase 2 kills instantly.");
            StormEnabled = Config.Bind("AnimaHarvester", "LightningStormInstakill", true, "The Anima Harvester lightning attack that spawns AoE telegraphs around the arena (Bramble Storm) kills instantly, both phases.");
            StormKeywords = Config.Bind("AnimaHarvester", "LightningStateKeywords", "BrambleStorm", "Comma-separated keywords; Anima Harvester states containing one of these count as the lightning attack.");
            StormProjNames = Config.Bind("AnimaHarvester", "LightningProjectileNames", "BrambleStormSpike", "Comma-separated projectile name prefixes fired by the lightning attack.");
            StormGrace = Config.Bind("AnimaHarvester", "LightningGraceSeconds", 4f, "Projectiles from the lightning attack still kill for this many seconds after the attack state ends.");
            LogBossHits = Config.Bind("General", "LogBossHits", true, "Log the projectile and attacker state names (once each) when the Anima Harvester, Solus Heart or Solus Wing hits a player. Use to identify attack names.");
            MalachiteAlwaysPhase2 = Config.Bind("AnimaHarvester", "MalachiteFormCountsAsPhase2", true, "Attacks from the malachite Anima Harvester body always count as phase 2, even if the phase change was not detected.");
            Stage4BossEnabled = Config.Bind("Stage4", "TeleporterBossInstakill", true, "Every attack from the stage 4 teleporter boss(es) kills instantly (also stages 9, 14, ... on loops).");
            PlayersTeamOnly = Config.Bind("General", "PlayerTeamOnly", true, "Only the player team (survivors, drones, allies) is instakilled.");
            BypassDefenses = Config.Bind("General", "BypassDefensiveItems", true, "Instakill ignores armor, block chance (Tougher Times, Safer Spaces), shields, barrier and vanilla one-shot protection. Revive items still work. OneShotRework protection still triggers.");
            BlueWallsEnabled = Config.Bind("SolusWing", "BlueWallRingInstakill", true, "The ring of blue walls (Grav Pulse projectiles) kills instantly. The central pulse blast does not.");
            BlueWallNames = Config.Bind("SolusWing", "BlueWallProjectileNames", "SolusWingGravPulseProjectileThin,SolusWingGravPulseProjectile(", "Comma-separated projectile name prefixes counted as the blue walls.");
            RedWallsEnabled = Config.Bind("SolusWing", "RedWallInstakill", true, "The uneven red walls (glitched Grav Pulse projectiles) kill instantly. The central pulse blast does not.");
            RedWallNames = Config.Bind("SolusWing", "RedWallProjectileNames", "SolusWingGravPulseProjectileGlitched", "Comma-separated projectile name prefixes counted as the red walls.");
            BeamEnabled = Config.Bind("SolusWing", "GiantLaserInstakill", true, "The giant overheat laser (normal and glitched) kills instantly.");
            SolusOrbsEnabled = Config.Bind("SolusHeart", "RedOrbInstakill", false, "Solus Heart red orb (DDOS) projectiles kill instantly.");
            SolusOrbNames = Config.Bind("SolusHeart", "RedOrbProjectileNamesV2", "TeleportComboLaserProjectile", "Comma-separated projectile name prefixes counted as the red orbs (fired while dashing around the arena). The blue orb cluster is SolusHeart_DDOSProjectile.");
            ProvLasersEnabled = Config.Bind("EchoOfProvidence", "VerticalLaserInstakill", true, "The thin vertical lasers in the Echo of Providence fight (every phase that uses them) kill instantly.");
            MithrixWavesEnabled = Config.Bind("Mithrix", "ShockwaveInstakillV2", false, "Grounded shockwaves from Mithrix and Umbral Mithrix (hammer slams, leap landings, every phase) kill instantly.");
            MithrixWaveNames = Config.Bind("Mithrix", "ShockwaveProjectileNames", "BrotherSunderWave,UmbralLeapWave", "Comma-separated projectile name prefixes counted as grounded shockwaves.");
            MithrixPizzaEnabled = Config.Bind("Mithrix", "PizzaLaserInstakill", true, "Mithrix's rotating pizza laser lines (ultimate) kill instantly, every phase, including Umbral Mithrix versions.");
            MithrixPizzaNames = Config.Bind("Mithrix", "PizzaLaserProjectileNames", "BrotherUltLineProjectile,UmbralUltLine,P4UltLine,StaticUltLine", "Comma-separated projectile name prefixes counted as pizza laser lines.");
            MithrixPizzaExclude = Config.Bind("Mithrix", "PizzaLaserExcludedNames", "BrotherUltLineProjectileStatic", "Comma-separated projectile name prefixes never counted as pizza lasers (default: the random lines during the arena detonation after Mithrix is defeated).");
            GazeEnabled = Config.Bind("FalseSon", "StatueLaserInstakill", true, "The Lunar Gaze laser (fired from the Providence statue) in the False Son fight kills instantly, including the Stormbound False Son version. Hits that deal no damage (e.g. before lock-on) stay harmless.");
            GazeStateKeywords = Config.Bind("FalseSon", "LaserStateKeywords", "LunarGaze", "Comma-separated keywords; a damaging direct hit from the False Son boss while any of its states contains one of these counts as the laser.");
            AurelioniteEnabled = Config.Bind("Aurelionite", "AllAttacksInstakill", true, "Every attack from an Aurelionite fighting against you kills instantly: the Gilded Coast boss and the one that joins False Son in phase 3, including StormboundFalseSon's versions of her attacks (laser, crown, rocks, beams). An Aurelionite on your side never instakills anything.");
            AllyAurelioniteEnabled = Config.Bind("Aurelionite", "AllyAttacksKillEnemies", true, "Every attack from an Aurelionite on your side (summoned by the Halcyon Seed) instantly kills any enemy it hits, bosses included. Enemies that are currently immune (e.g. during a scripted phase) stay immune.");
            // A null or empty entry gives an empty array, and NameMatches and HasKeyword treat
            // that as no match.
            solusOrbNames = Split(SolusOrbNames.Value);
            mithrixWaveNames = Split(MithrixWaveNames.Value);
            gazeKeywords = Split(GazeStateKeywords.Value);
            mithrixPizzaNames = Split(MithrixPizzaNames.Value);
            mithrixPizzaExclude = Split(MithrixPizzaExclude.Value);
            stormKeywords = Split(StormKeywords.Value);
            blueWallNames = Split(BlueWallNames.Value);
            redWallNames = Split(RedWallNames.Value);
            stormProjNames = Split(StormProjNames.Value);

            harmony = new Harmony(GUID);
            // Each call resolves the type by name; if the type or method is absent it logs or
            // skips, and the plugin keeps loading.
            PatchDepth("RoR2.Projectile.ProvidenceLaserController", new[] { "FireLaser", "FixedUpdate" }, "ProvEnter", "ProvExit");
            PatchDepth("EntityStates.PrimeMeridian.LunarGazeLaserFire", new[] { "FixedUpdate", "OnEnter" }, "GazeEnter", "GazeExit");
            PatchDepth("EntityStates.PrimeMeridian.LunarGazeLaserFirePlus", new[] { "FixedUpdate", "OnEnter" }, "GazeEnter", "GazeExit");
            PatchDepth("EntityStates.SolusWing.SolusWingOverheatBeam", new[] { "FireBeamBulletAuthority" }, "BeamEnter", "BeamExit");

            // Patched inline with AccessTools.Method, which also finds inherited methods, unlike
            // the DeclaredMethod lookup in PatchDepth.
            var gridState = AccessTools.TypeByName("EntityStates.Missions.SolutionalHaunt.SolusWingBossEncounter.LaserGrid.FireLaserGridState");
            if (gridState != null)
                foreach (var m in new[] { "FireLaser", "FixedUpdate" })
                {
                    var mi = AccessTools.Method(gridState, m);
                    if (mi == null) continue;
                    try { harmony.Patch(mi, prefix: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), "GridEnter"), finalizer: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), "GridExit")); }
                    catch (Exception e) { Log.LogError("Patch " + m + ": " + e); }
                }
            else Log.LogWarning("FireLaserGridState not found.");

            // Prefers TakeDamageProcess and falls back to TakeDamage, whichever is declared with a
            // single DamageInfo parameter.
            var takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) })
                ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
            // The prefix runs before damage is applied and may inflate it. The postfix runs
            // afterwards to restore the curse count captured by the prefix.
            harmony.Patch(takeDamage,
                prefix: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), "TakeDamagePrefix"),
                postfix: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), "CursePostfix"));
            // Postfix sees every state change of every machine and so drives both the storm
            // tracking and the phase flag.
            harmony.Patch(AccessTools.Method(typeof(EntityStateMachine), "SetState"),
                postfix: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), "SetStatePostfix"));

            // Clears the per-stage state so a phase flag or storm timestamp from an earlier stage
            // never carries over.
            Stage.onStageStartGlobal += _ => { harvesterPhase2 = false; stormEsms.Clear(); lastStormEnd = -999f; };
            // Body indices are looked up only here, once the catalog has loaded; before that the
            // fields stay None.
            RoR2Application.onLoad += () =>
            {
                reaperBody = BodyCatalog.FindBodyIndex("ReaperBossBody");
                reaperMalachite = BodyCatalog.FindBodyIndex("ReaperBossMalachiteBody");
                reaperSoul = BodyCatalog.FindBodyIndex("ReaperBossSoulBody");
                fsBoss = BodyCatalog.FindBodyIndex("FalseSonBossBody");
                fsShard = BodyCatalog.FindBodyIndex("FalseSonBossBodyLunarShard");
                fsBroken = BodyCatalog.FindBodyIndex("FalseSonBossBodyBrokenLunarShard");
                aurelioniteBodies.Clear();
                // Scans every catalog index, so any body whose name contains TitanGold, in any
                // letter case, is counted.
                for (var i = 0; i < BodyCatalog.bodyCount; i++)
                {
                    var n = BodyCatalog.GetBodyName((BodyIndex)i);
                    if (n != null && n.IndexOf("TitanGold", StringComparison.OrdinalIgnoreCase) >= 0) aurelioniteBodies.Add((BodyIndex)i);
                }
                Log.LogInfo("Aurelionite bodies: " + aurelioniteBodies.Count + ".");
            };
        }

        /// <summary>
        /// Splits on commas, trims each part and drops empty ones, e.g. "a, ,b " becomes ["a","b"].
        /// </summary>
        static string[] Split(string v) => string.IsNullOrEmpty(v) ? new string[0] : Array.FindAll(Array.ConvertAll(v.Split(','), x => x.Trim()), x => x.Length > 0);

        /// <summary>
        /// Warns and returns if the type is missing. Otherwise it patches each declared method with
        /// the given prefix and finalizer, silently skips absent methods, and logs any patch error
        /// without stopping the remaining methods.
        /// </summary>
        void PatchDepth(string typeName, string[] methods, string pre, string fin)
        {
            var t = AccessTools.TypeByName(typeName);
            if (t == null) { Log.LogWarning(typeName + " not found."); return; }
            foreach (var m in methods)
            {
                var mi = AccessTools.DeclaredMethod(t, m);
                if (mi == null) continue;
                try { harmony.Patch(mi, prefix: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), pre), finalizer: new HarmonyMethod(typeof(InstakillBossAttacksPlugin), fin)); }
                catch (Exception e) { Log.LogError("Patch " + typeName + "." + m + ": " + e); }
            }
        }

        /// <summary>
        /// The finalizer runs even when the original throws, so the counter always comes back down;
        /// returning __exception passes it on unchanged, and the &gt;0 guard keeps the count from
        /// going negative.
        /// </summary>
        static void BeamEnter() { beamDepth++; }
        static Exception BeamExit(Exception __exception) { if (beamDepth > 0) beamDepth--; return __exception; }

        /// <summary>
        /// Same counter pattern as the beam, for the Providence laser controller.
        /// </summary>
        static void ProvEnter() { provLaserDepth++; }
        static Exception ProvExit(Exception __exception) { if (provLaserDepth > 0) provLaserDepth--; return __exception; }
        /// <summary>
        /// Same counter pattern, shared by both Lunar Gaze laser states.
        /// </summary>
        static void GazeEnter() { gazeDepth++; }
        static Exception GazeExit(Exception __exception) { if (gazeDepth > 0) gazeDepth--; return __exception; }

        /// <summary>
        /// Case-insensitive prefix test on the object's name, e.g. a clone named
        /// "BrotherSunderWave(Clone)" matches the prefix "BrotherSunderWave". A destroyed or null
        /// object, or an empty list, never matches.
        /// </summary>
        static bool NameMatches(GameObject go, string[] prefixes)
        {
            if (!go || prefixes == null || prefixes.Length == 0) return false;
            string n = go.name;
            foreach (var p in prefixes) if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Used to exclude pizza-line hits whose attacker name contains BrotherHaunt.
        /// </summary>
        static bool FromHaunt(GameObject attacker) => attacker && attacker.name.IndexOf("BrotherHaunt", StringComparison.OrdinalIgnoreCase) >= 0;

        static bool IsFalseSonBoss(CharacterBody b)
        {
            if (!b) return false;
            var id = b.bodyIndex;
            return id != BodyIndex.None && (id == fsBoss || id == fsShard || id == fsBroken);
        }

        /// <summary>
        /// Checks the full type name of the current state on every state machine of the body for a
        /// keyword substring.
        /// </summary>
        static bool InGazeState(CharacterBody b)
        {
            if (gazeKeywords == null || gazeKeywords.Length == 0) return false;
            foreach (var esm in b.GetComponents<EntityStateMachine>())
            {
                if (!esm || esm.state == null) continue;
                var n = esm.state.GetType().FullName;
                foreach (var k in gazeKeywords) if (n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Counter for the laser grid state, with the same finalizer guarantees as BeamExit.
        /// </summary>
        static void GridEnter() { laserGridDepth++; }
        static Exception GridExit(Exception __exception) { if (laserGridDepth > 0) laserGridDepth--; return __exception; }

        /// <summary>
        /// Substring test, ignoring case; a null key list or an empty name gives false.
        /// </summary>
        static bool HasKeyword(string n, string[] keys)
        {
            if (keys == null || string.IsNullOrEmpty(n)) return false;
            foreach (var k in keys) if (n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Runs after every state change and does two things: it tracks storm states on Reaper
        /// machines, then sets or clears the phase 2 flag from exact state names.
        /// </summary>
        static void SetStatePostfix(EntityStateMachine __instance, EntityState newState)
        {
            if (newState == null) return;
            var fn = newState.GetType().FullName;
            try
            {
                // A state counts if its type is in the ChampRushReaper namespace or its machine
                // belongs to a Reaper body.
                if (fn.StartsWith("EntityStates.ChampRushReaper.", StringComparison.Ordinal) || (__instance && IsReaper(__instance.GetComponent<CharacterBody>())))
                {
                    // Entering a storm-keyword state adds the machine. Any other state removes it,
                    // and only a removal that actually happened stamps lastStormEnd, which starts
                    // the projectile grace window.
                    if (HasKeyword(fn, stormKeywords)) stormEsms.Add(__instance);
                    else if (stormEsms.Remove(__instance)) lastStormEnd = Time.time;
                }
            }
            catch { }

            // Exact full-name matches only; every other state leaves harvesterPhase2 as it was.
            switch (fn)
            {
                case "EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase":
                case "EntityStates.Missions.ChampRush.ReaperFightSecondPhase":
                case "EntityStates.ChampRushReaper.PhaseTransitionSpawnState":
                case "EntityStates.ChampRushReaper.ReaperSecondPhaseSpawnTransition":
                    harvesterPhase2 = true;
                    break;
                case "EntityStates.Missions.ChampRush.ReaperSpawn":
                case "EntityStates.Missions.ChampRush.ReaperFight":
                case "EntityStates.Missions.ChampRush.StartChampRush":
                case "EntityStates.Missions.ChampRush.Aftermath":
                case "EntityStates.Missions.ChampRush.Finished":
                case "EntityStates.Missions.ChampRush.FailChampRush":
                    harvesterPhase2 = false;
                    break;
            }
        }

        /// <summary>
        /// Lists every state machine as customName=StateName, builds a key from attacker, inflictor
        /// and states, and logs only keys not seen before.
        /// </summary>
        static void LogHit(CharacterBody atk, GameObject inf)
        {
            try
            {
                var states = string.Empty;
                foreach (var esm in atk.GetComponents<EntityStateMachine>())
                    if (esm && esm.state != null) states += esm.customName + "=" + esm.state.GetType().Name + " ";
                var key = atk.name + "|" + (inf ? inf.name : "null") + "|" + states;
                // Logging stops once the set grows past 201 entries, which keeps the set and the
                // log bounded.
                if (loggedHits.Count <= 200 && loggedHits.Add(key)) Log.LogInfo("[BossHit] attacker=" + atk.name + " inflictor=" + (inf ? inf.name : "null") + " states: " + states);
            }
            catch { }
        }

        /// <summary>
        /// Checks the catalog set first, then falls back to the object name for bodies not in the
        /// set.
        /// </summary>
        static bool IsAurelionite(CharacterBody b)
        {
            if (!b) return false;
            if (b.bodyIndex != BodyIndex.None && aurelioniteBodies.Contains(b.bodyIndex)) return true;
            return b.name.IndexOf("TitanGold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The None guard stops bodies with no index from matching fields that are still
        /// unresolved.
        /// </summary>
        static bool IsReaper(CharacterBody b)
        {
            if (!b) return false;
            var id = b.bodyIndex;
            return id != BodyIndex.None && (id == reaperBody || id == reaperMalachite || id == reaperSoul);
        }

        /// <summary>
        /// Stores a value only when none is already stored, so repeated hits before the postfix
        /// keep the first, pre-hit count.
        /// </summary>
        static void SnapCurse(CharacterBody b) { if (b && RoR2Content.Buffs.PermanentCurse && !curseSnap.ContainsKey(b)) curseSnap[b] = b.GetBuffCount(RoR2Content.Buffs.PermanentCurse); }
        /// <summary>
        /// Consumes the snapshot and only ever lowers the count back to it, e.g. snapshot 3 and
        /// current 5 sets it to 3, while a current count of 2 is left as is.
        /// </summary>
        static void RestoreCurse(HealthComponent hc)
        {
            try { var b = hc ? hc.body : null; int v; if (b && curseSnap.TryGetValue(b, out v)) { curseSnap.Remove(b); if (b.GetBuffCount(RoR2Content.Buffs.PermanentCurse) > v) b.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, v); } } catch { }
        }

        static void CursePostfix(HealthComponent __instance) { RestoreCurse(__instance); }

        /// <summary>
        /// Server only, and hits already rejected are left alone. Each check below runs only while
        /// nothing earlier has matched, and a match then turns the hit into a lethal one.
        /// </summary>
        static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null || !__instance || damageInfo.rejected) return;
            try
            {
                var body = __instance.body;
                // Checked before the player-team filter: it concerns non-player victims hit by a
                // player-team Aurelionite, and it returns whether or not the kill happens.
                if (AllyAurelioniteEnabled.Value && damageInfo.attacker && body && body.teamComponent && body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    var src = damageInfo.attacker.GetComponent<CharacterBody>();
                    if (src && src != body && src.teamComponent && src.teamComponent.teamIndex == TeamIndex.Player && IsAurelionite(src))
                    {
                        // The hit is rejected so its normal damage is not also applied, and
                        // Suicide kills the victim directly. An immune victim is left untouched,
                        // so the hit goes through as a normal one.
                        if (__instance.alive && !body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && !body.HasBuff(RoR2Content.Buffs.Immune)) { damageInfo.rejected = true; __instance.Suicide(damageInfo.attacker, damageInfo.inflictor, damageInfo.damageType); }
                        return;
                    }
                }

                // With the filter off, victims of any team, including bodyless ones, go on to the
                // checks below.
                if (PlayersTeamOnly.Value && (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player)) return;

                bool match = false;
                // Counter checks match damage dealt while a patched attack method is on this
                // thread's call stack.
                if (LaserGridEnabled.Value && laserGridDepth > 0) match = true;
                if (!match && ProvLasersEnabled.Value && provLaserDepth > 0) match = true;
                // The beam counts only for hits with positive damage.
                if (!match && BeamEnabled.Value && beamDepth > 0 && damageInfo.damage > 0f) match = true;

                var inflictor = damageInfo.inflictor;
                if (!match && inflictor)
                {
                    // Red walls are tested before blue, and the blue test also excludes red names,
                    // so a glitched projectile never counts as a blue wall even with red walls
                    // disabled. Pizza lines must also miss the exclude list and not come from a
                    // BrotherHaunt attacker.
                    if (SolusOrbsEnabled.Value && NameMatches(inflictor, solusOrbNames)) match = true;
                    else if (RedWallsEnabled.Value && NameMatches(inflictor, redWallNames)) match = true;
                    else if (BlueWallsEnabled.Value && NameMatches(inflictor, blueWallNames) && !NameMatches(inflictor, redWallNames)) match = true;
                    else if (MithrixWavesEnabled.Value && NameMatches(inflictor, mithrixWaveNames)) match = true;
                    else if (MithrixPizzaEnabled.Value && NameMatches(inflictor, mithrixPizzaNames) && !NameMatches(inflictor, mithrixPizzaExclude) && !FromHaunt(damageInfo.attacker)) match = true;
                }

                // Zero-damage hits are skipped. Otherwise it matches inside a patched gaze method,
                // or on a direct hit from a False Son body (no inflictor, or the attacker itself)
                // while it is in a gaze-keyword state.
                if (!match && GazeEnabled.Value && damageInfo.damage > 0f)
                {
                    if (gazeDepth > 0) match = true;
                    else if (damageInfo.attacker)
                    {
                        var ab = damageInfo.attacker.GetComponent<CharacterBody>();
                        if (IsFalseSonBoss(ab) && (!inflictor || inflictor == damageInfo.attacker) && InGazeState(ab)) match = true;
                    }
                }

                // Logging happens before the remaining checks, whether or not this hit goes on to
                // match.
                var atk = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                if (LogBossHits.Value && atk && (IsReaper(atk) || atk.name.StartsWith("SolusHeart", StringComparison.OrdinalIgnoreCase) || atk.name.StartsWith("SolusWing", StringComparison.OrdinalIgnoreCase))) LogHit(atk, inflictor);

                // Storm check, limited to Reaper attackers hitting something other than
                // themselves.
                if (!match && StormEnabled.Value && IsReaper(atk) && atk != body)
                {
                    bool inStorm = false;
                    // Drops machines whose objects were destroyed before the tracked set is read.
                    stormEsms.RemoveWhere(e => !e);
                    foreach (var esm in stormEsms) if (esm.gameObject == atk.gameObject) { inStorm = true; break; }
                    // Falls back to the attacker's current states in case a storm state was
                    // entered without passing through the tracked set.
                    if (!inStorm) foreach (var esm in atk.GetComponents<EntityStateMachine>()) if (esm && esm.state != null && HasKeyword(esm.state.GetType().FullName, stormKeywords)) { inStorm = true; break; }
                    // A storm projectile is a named projectile other than the attacker itself, so
                    // the name test never applies to direct hits.
                    bool stormProjectile = inflictor && inflictor != damageInfo.attacker && NameMatches(inflictor, stormProjNames);
                    // During the storm, both storm projectiles and direct hits match. After it,
                    // projectiles still match inside the grace window, e.g. storm ended at 100 and
                    // grace 4: a hit at 103 matches, one at 105 does not.
                    if (inStorm && (stormProjectile || !inflictor || inflictor == damageInfo.attacker)) match = true;
                    else if (stormProjectile && Time.time - lastStormEnd <= StormGrace.Value) match = true;
                }

                // Every Reaper hit matches once phase 2 is flagged, and malachite Reaper hits
                // match anyway when that option is on.
                if (!match && HarvesterEnabled.Value && damageInfo.attacker)
                {
                    if (IsReaper(atk) && atk != body)
                    {
                        if (harvesterPhase2 || (MalachiteAlwaysPhase2.Value && atk.bodyIndex == reaperMalachite))
                            match = true;
                    }
                }

                // stageClearCount 3, 8, 13 and so on satisfy % 5 == 3. The attacker's master must
                // belong to the current teleporter boss group's combat squad.
                if (!match && Stage4BossEnabled.Value && damageInfo.attacker && Run.instance && Run.instance.stageClearCount % 5 == 3)
                {
                    var ab = damageInfo.attacker.GetComponent<CharacterBody>();
                    var ti = TeleporterInteraction.instance;
                    if (ab && ab.master && ti && ti.bossGroup && ti.bossGroup.combatSquad)
                    {
                        try { if (ti.bossGroup.combatSquad.readOnlyMembersList.Contains(ab.master)) match = true; } catch { }
                    }
                }

                // Matches only a non-player Aurelionite hitting a different team, e.g. a
                // monster-team one hitting a player. A player-team Aurelionite never matches here.
                if (!match && AurelioniteEnabled.Value && atk && atk != body && IsAurelionite(atk))
                {
                    var atkTeam = atk.teamComponent ? atk.teamComponent.teamIndex : TeamIndex.None;
                    var myTeam = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                    if (atkTeam != TeamIndex.Player && atkTeam != myTeam) match = true;
                }

                // Self-damage never becomes lethal, even if an earlier check matched.
                if (!match || (body && damageInfo.attacker == body.gameObject)) return;
                if (body)
                {
                    // A matching hit on an invincible or immune body is rejected outright instead
                    // of passing through at normal damage.
                    if (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune))
                    {
                        damageInfo.rejected = true;
                        return;
                    }
                }
                // The curse count is captured before the damage is applied so CursePostfix can
                // restore it afterwards.
                SnapCurse(__instance.body);
                // Keeps the larger value, e.g. full combined health 500 gives 500*10+1000000 =
                // 1005000.
                damageInfo.damage = Mathf.Max(damageInfo.damage, __instance.fullCombinedHealth * 10f + 1000000f);
                if (BypassDefenses.Value)
                {
                    // Adds the armor, block and one-shot protection bypass flags and clears
                    // VoidDeath from the hit.
                    damageInfo.damageType.damageType |= DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection;
                    damageInfo.damageType.damageType &= ~DamageType.VoidDeath;
                }
            }
            catch (Exception e) { Log.LogWarning("TakeDamagePrefix: " + e.Message); }
        }
    }
}

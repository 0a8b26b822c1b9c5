/*
 * Gives selected boss bodies a timed damage-reduction buff each time they lose a configured share
 * of their health, and removes adaptive armor from bosses that stay in one phase too long. Config
 * rules are bound in Awake and keyed by body name, then resolved to BodyIndex once the catalog
 * loads. A Harmony prefix and postfix around HealthComponent's damage method pass a HitState
 * between them: the prefix measures the allowance left, and the postfix counts the loss, refunds
 * anything past the allowance and applies the buff. A SetState postfix records each encounter's
 * phase, which picks the per-phase rule and restarts the fixed-update clock that strips adaptive
 * armor. Mithrix's own buff, karma requirement and effect are read from his prefab, and his
 * vanilla controller is skipped while this mod's rule for him is enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BossSuperArmor
{
    /// <summary>
    /// Unity component loaded by BepInEx; Awake does all of the setup, and the static Harmony
    /// patches reach this object through Instance.
    /// </summary>
    [BepInPlugin(GUID, NAME, "1.7.2")]
    public class BossSuperArmorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony instance id for every patch applied in
        /// Awake.
        /// </summary>
        public const string GUID = "custom.BossSuperArmor";
        public const string NAME = "BossSuperArmor";
        public const string VERSION = "1.7.1";

        /// <summary>
        /// Addressables key of Mithrix's prefab, loaded once in Awake so ReadMithrixArmor can copy
        /// the buff, karma requirement and effect from his BrotherSuperArmorController.
        /// </summary>
        private const string BrotherBodyPath = "RoR2/Base/Brother/BrotherBody.prefab";

        /// <summary>
        /// Set in Awake before any hook is installed; the static patches return early while
        /// Instance is still null.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BossSuperArmorPlugin Instance;

        /// <summary>
        /// Stays null until the Mithrix prefab load completes, and the damage prefix does nothing
        /// while it is null; ReadMithrixArmor falls back to DLC4's DamageReduction buff when none
        /// is found.
        /// </summary>
        internal static BuffDef ArmorBuff;
        internal static GameObject ApplicationEffect;
        /// <summary>
        /// Karma level compared against the run's effective karma in KarmaAllows; starts at 1 and
        /// is overwritten from the Mithrix prefab.
        /// </summary>
        internal static int RequiredKarma = 1;

        /// <summary>
        /// Case-insensitive name lookup filled in Awake; Map overwrites an existing entry, but
        /// extra BodyNames are only added for names not already present, so built-in mappings win.
        /// </summary>
        private readonly Dictionary<string, ArmorRule> bodyNameToRule = new Dictionary<string, ArmorRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved table read on every hit; filled at catalog load and added to by TryGetRule's
        /// late lookups.
        /// </summary>
        private readonly Dictionary<BodyIndex, ArmorRule> bodyRules = new Dictionary<BodyIndex, ArmorRule>();
        /// <summary>
        /// These index sets tag a body with its encounter, which PhaseKey, PhaseStart and
        /// ResolveRule use to choose a phase and a rule.
        /// </summary>
        private readonly HashSet<BodyIndex> providenceBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> wurmBodies = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> falseSonIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> mithrixIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> voidlingIdx = new HashSet<BodyIndex>();
        private readonly HashSet<BodyIndex> aurelioniteIdx = new HashSet<BodyIndex>();
        /// <summary>
        /// Indices already looked up by name in TryGetRule, so a body with no rule costs one
        /// catalog lookup rather than one per hit.
        /// </summary>
        private readonly HashSet<BodyIndex> lateChecked = new HashSet<BodyIndex>();

        /// <summary>
        /// These arrays feed both Map and the Array.IndexOf membership tests that fill the index
        /// sets, so a name added here reaches both.
        /// </summary>
        private static readonly string[] FalseSonBodies = { "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard" };
        private static readonly string[] SolusWingBodies = { "SolusWingBody" };
        private static readonly string[] SolusHeartBodies = { "SolusHeartBody", "SolusHeartBody_Offering" };
        private static readonly string[] AnimaHarvesterBodies = { "ReaperBossBody", "ReaperBossMalachiteBody", "ReaperBossSoulBody" };
        private static readonly string[] MithrixBodies = { "BrotherBody", "BrotherHurtBody", "BrotherHurtBodyP3" };
        private static readonly string[] VoidlingBodies = { "MiniVoidRaidCrabBodyBase", "MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyPhase2", "MiniVoidRaidCrabBodyPhase3", "VoidRaidCrabBody", "VoidRaidCrabJointBody" };
        private static readonly string[] ProvidenceBodyNames = { "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody" };
        private static readonly string[] WurmBodyNames = { "GildedWurmLaserBody", "GildedWurmOrbBody" };
        private static readonly string[] AurelioniteBodies = { "TitanGoldBody" };
        internal static readonly string[] HalcyoniteBodies = { "HalcyoniteBody" };

        /// <summary>
        /// Concatenates two name arrays, a first then b; the four Providence names and two wurm
        /// names give a six-entry array for the Echo of Providence group.
        /// </summary>
        private static string[] JoinNames(string[] a, string[] b)
        {
            string[] result = new string[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        private ConfigEntry<bool> requireKarma;
        private ConfigEntry<string> extraBodies;
        /// <summary>
        /// Per-phase Providence rules chosen by ResolveRule from providencePhase, or from the body
        /// name when no phase was seen.
        /// </summary>
        private ArmorRule provP1, provP2, provP3, provP4;
        private ArmorRule[] falseSonRules, mithrixRules, voidlingRules;

        /// <summary>
        /// Handles to an optional controller's static instance property and GetCurrentPhase method;
        /// they stay null when that type is not loaded, and VoidlingPhase then falls back to phase
        /// 1.
        /// </summary>
        private static System.Reflection.PropertyInfo fathomlessInstance;
        private static System.Reflection.MethodInfo fathomlessGetPhase;

        // Each boss fight's phase, read from its encounter entity states, and when that phase started
        internal static Run.FixedTimeStamp mithrixPhaseStart;
        internal static Run.FixedTimeStamp falseSonPhaseStart;
        internal static Run.FixedTimeStamp providencePhaseStart;

        // 0 = no phase seen on this stage
        internal static int falseSonPhase = 0;
        /// <summary>
        /// Encounter phases parsed by SetStatePostfix and reset to 0 on every stage start.
        /// </summary>
        internal static int mithrixPhase = 0;
        internal static int providencePhase = 0;
        /// <summary>
        /// The adds rule applies to bodies Stormbound.IsVoidlingAdd accepts; the final rule
        /// replaces the phase rules when the Voidling stage reads 45 or 46.
        /// </summary>
        private ArmorRule voidlingAddsRule, voidlingFinalRule;

        /// <summary>
        /// Unity's bool conversion makes this false for a null or destroyed body.
        /// </summary>
        internal bool IsProvidenceBody(CharacterBody b)
        {
            return b && providenceBodies.Contains(b.bodyIndex);
        }

        /// <summary>
        /// Rules must exist before Map runs, and Map runs before the extra names so built-in bodies
        /// keep their own rule; each Harmony patch sits in its own try block, so one failed hook
        /// does not stop the others.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // When on, KarmaAllows gates every hit on the run's karma; when off, armor applies
            // whatever the karma.
            requireKarma = Config.Bind("Super Armor", "RequireKarma", true,
                "Super armor only applies when the run's Karma meets Mithrix's requirement (Karma 1). Off = always.");

            // Only the first of these is mapped to the False Son bodies; it marks them as tracked,
            // and ResolveRule swaps in the rule for the current phase at hit time.
            falseSonRules = new[]
            {
                Rule("False Son Phase 1"),
                Rule("False Son Phase 2"),
                Rule("False Son Phase 3")
            };
            ArmorRule solusWingRule = Rule("Solus Wing");
            ArmorRule solusHeartRule = Rule("Solus Heart");
            ArmorRule animaRule = Rule("Anima Harvester", "both phases");
            ArmorRule aurRule = Rule("Aurelionite", "hostile Aurelionite: Gilded Coast boss and Aurelionite on False Son's side");
            ArmorRule halcRule = Rule("Halcyonite", "only the Halcyonites a Halcyon Shrine spawns, not normal ones");
            voidlingAddsRule = Rule("Voidling Adds", "the Voidtouched Halcyon Knights and Alloy Hunters of VoidlingRework's phases 4 and 10");

            provP1 = Rule("Echo of Providence Phase 1");
            provP2 = Rule("Echo of Providence Phase 2", "both worms");
            provP3 = Rule("Echo of Providence Phase 3");
            // Phase 4 defaults to a 10% threshold, against the 20% default that Rule gives the
            // other phases.
            provP4 = Rule("Echo of Providence Phase 4", threshold: 10f);

            // Phase 4 defaults to disabled with a 5 s duration, so by default VanillaArmorPrefix
            // lets Mithrix's vanilla controller run in that phase.
            mithrixRules = new[]
            {
                Rule("Mithrix Phase 1", "replaces Mithrix's vanilla super armor values"),
                Rule("Mithrix Phase 2", "replaces Mithrix's vanilla super armor values"),
                Rule("Mithrix Phase 3", "replaces Mithrix's vanilla super armor values", 10f),
                Rule("Mithrix Phase 4", "replaces Mithrix's vanilla super armor values", 10f, 5f, false)
            };

            voidlingRules = new[]
            {
                Rule("Voidling Phase 1", "vanilla, OldFathomlessVoidling, Nuxlar FathomlessVoidling; VoidlingRework's phase 1"),
                Rule("Voidling Phase 2", "vanilla, OldFathomlessVoidling, Nuxlar FathomlessVoidling; VoidlingRework's phases 2 to 5"),
                Rule("Voidling Phase 3", "vanilla, OldFathomlessVoidling, Nuxlar FathomlessVoidling; VoidlingRework's phases 6 to 11")
            };
            // Picked by ResolveRule in place of the three phase rules when
            // Stormbound.VoidlingStage returns 45 or 46.
            voidlingFinalRule = Rule("Voidling Final Battle", "VoidlingRework's phase 12", 10f);

            // TypeByName returns null when the optional assembly is absent, which leaves both
            // reflection handles null.
            Type fathomless = AccessTools.TypeByName("FathomlessVoidling.Controllers.FathomlessMissionController");
            if (fathomless != null)
            {
                fathomlessInstance = AccessTools.Property(fathomless, "instance");
                fathomlessGetPhase = AccessTools.Method(fathomless, "GetCurrentPhase");
            }

            extraBodies = Config.Bind("Super Armor - Extra Bodies", "BodyNames", string.Empty,
                "Comma-separated extra body names (e.g. BeetleQueen2Body) that also get super armor.");
            // One shared rule for every name listed in BodyNames, with a 10% default threshold.
            ArmorRule extraRule = Rule("Extra Bodies", "the bodies listed in BodyNames", 10f);

            // Only the first rule of each phased group is mapped here; ResolveRule replaces it per
            // phase.
            Map(falseSonRules[0], FalseSonBodies);
            Map(solusWingRule, SolusWingBodies);
            Map(solusHeartRule, SolusHeartBodies);
            Map(animaRule, AnimaHarvesterBodies);
            Map(aurRule, AurelioniteBodies);
            Map(halcRule, HalcyoniteBodies);
            Map(mithrixRules[0], MithrixBodies);
            Map(voidlingRules[0], VoidlingBodies);
            Map(provP1, ProvidenceBodyNames);
            Map(provP2, WurmBodyNames);

            // "A, B,,C" yields A, B and C: blank pieces are skipped, each name is trimmed, and
            // names already mapped keep their earlier rule.
            foreach (string raw in extraBodies.Value.Split(','))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string name = raw.Trim();
                if (!bodyNameToRule.ContainsKey(name)) bodyNameToRule[name] = extraRule;
            }

            // Passes Stormbound each section label with its body names; "Voidling Adds" gets an
            // empty array, so its bodies are identified some other way.
            Stormbound.Setup(Config, new[]
            {
                new KeyValuePair<string, string[]>("Voidling Adds", new string[0]),
                new KeyValuePair<string, string[]>("Aurelionite", AurelioniteBodies),
                new KeyValuePair<string, string[]>("Halcyonite", HalcyoniteBodies),
                new KeyValuePair<string, string[]>("Solus Wing", SolusWingBodies),
                new KeyValuePair<string, string[]>("Solus Heart", SolusHeartBodies),
                new KeyValuePair<string, string[]>("Anima Harvester", AnimaHarvesterBodies),
                new KeyValuePair<string, string[]>("Echo of Providence", JoinNames(ProvidenceBodyNames, WurmBodyNames)),
                new KeyValuePair<string, string[]>("Mithrix", MithrixBodies),
                new KeyValuePair<string, string[]>("Voidling", VoidlingBodies)
            });

            // Asynchronous load; until Completed fires, ArmorBuff is null and the damage prefix
            // skips every hit.
            AsyncOperationHandle<GameObject> brotherLoad = Addressables.LoadAssetAsync<GameObject>(BrotherBodyPath);
            brotherLoad.Completed += (handle) => { ReadMithrixArmor(handle.Result); };

            // BodyCatalog indices only exist after the game finishes loading, so name resolution
            // waits for onLoad.
            RoR2Application.onLoad += ResolveBodyIndices;
            // Clears every encounter phase and phase stamp per stage, so a phase from an earlier
            // stage cannot pick a rule or start a clock here; zero stamps make PhaseStart use its
            // fallback.
            Stage.onStageStartGlobal += (stg) => { providencePhase = 0; falseSonPhase = 0; mithrixPhase = 0; providencePhaseStart = Run.FixedTimeStamp.zero; falseSonPhaseStart = Run.FixedTimeStamp.zero; mithrixPhaseStart = Run.FixedTimeStamp.zero; };
            RoR2Application.onLoad += FixStormboundPhases;
            // Runs AllBossesTick every fixed update; the tick itself returns at once off the
            // server.
            RoR2Application.onFixedUpdate += AllBossesTick;

            Harmony harmony = new Harmony(GUID);
            try
            {
                // Prefers TakeDamageProcess and falls back to TakeDamage when that method is
                // absent; the prefix and postfix share one HitState through Harmony's __state.
                MethodInfo process = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) })
                                  ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
                harmony.Patch(
                    process,
                    prefix: new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(TakeDamagePrefix)),
                    postfix: new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(TakeDamagePostfix)));
            }
            catch (Exception e) { Log.LogError("Could not hook damage: " + e); }

            try { Stormbound.Hook(harmony); }
            catch (Exception e) { Log.LogError("Could not hook Stormbound defenses: " + e); }

            try
            {
                // Lets VanillaArmorPrefix skip Mithrix's built-in super armor so the two systems
                // do not both react to the same hit.
                harmony.Patch(
                    AccessTools.Method(typeof(BrotherSuperArmorController), nameof(BrotherSuperArmorController.OnDamageDealtServer)),
                    prefix: new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(VanillaArmorPrefix)));
            }
            catch (Exception e) { Log.LogError("Could not hook vanilla super armor: " + e); }

            try
            {
                // Patch SetState to read each boss's own phase, which this mod cannot otherwise see

                MethodInfo setState = AccessTools.Method(typeof(EntityStateMachine), "SetState", new[] { typeof(EntityStates.EntityState) });
                // The postfix sees every state change on every state machine, and SetStatePostfix
                // filters them by type name.
                HarmonyMethod postfix = new HarmonyMethod(typeof(BossSuperArmorPlugin), nameof(SetStatePostfix));
                harmony.Patch(setState, postfix: postfix);
            }
            catch (Exception e) { Log.LogError("Could not hook state machine: " + e); }
        }

        /// <summary>
        /// Binds three entries in section "Super Armor - &lt;section&gt;"; Rule("Aurelionite",
        /// note) yields that section with description "Give Aurelionite (note) super armor." and
        /// defaults of 20%, 1 s and enabled.
        /// </summary>
        private ArmorRule Rule(string section, string note = "", float threshold = 20f, float duration = 1f, bool enabledByDefault = true)
        {
            string detail = string.IsNullOrEmpty(note) ? string.Empty : " (" + note + ")";
            var rule = new ArmorRule { name = section };
            string key = "Super Armor - " + section;
            rule.enabled = Config.Bind(key, "Enabled", enabledByDefault, "Give " + section + detail + " super armor.");
            rule.thresholdPercent = Config.Bind(key, "HealthThresholdPercent", threshold,
                "Super armor starts every time this percent of max HP is lost (VoidlingRework's phases 2 to 8: of the current part's third of the bar, counted again from zero each part).");
            rule.duration = Config.Bind(key, "Duration", duration, "Super armor duration in seconds.");
            return rule;
        }

        /// <summary>
        /// Later calls overwrite earlier ones for the same name, so the order of Map calls decides
        /// the rule a shared name ends up with.
        /// </summary>
        private void Map(ArmorRule rule, string[] names)
        {
            for (int i = 0; i < names.Length; i++) bodyNameToRule[names[i]] = rule;
        }

        /// <summary>
        /// Rebuilds the resolved table and index sets from scratch; names missing from the catalog
        /// are logged and skipped, and a name can join several index sets at once.
        /// </summary>
        private void ResolveBodyIndices()
        {
            bodyRules.Clear();
            providenceBodies.Clear();
            wurmBodies.Clear();
            falseSonIdx.Clear();
            mithrixIdx.Clear();
            voidlingIdx.Clear();
            aurelioniteIdx.Clear();
            foreach (KeyValuePair<string, ArmorRule> pair in bodyNameToRule)
            {
                BodyIndex index = BodyCatalog.FindBodyIndex(pair.Key);
                if (index == BodyIndex.None)
                {
                    Log.LogInfo("Body not found (DLC/mod not installed?): " + pair.Key);
                    continue;
                }
                bodyRules[index] = pair.Value;
                if (Array.IndexOf(ProvidenceBodyNames, pair.Key) >= 0) providenceBodies.Add(index);
                if (Array.IndexOf(WurmBodyNames, pair.Key) >= 0) wurmBodies.Add(index);
                if (Array.IndexOf(FalseSonBodies, pair.Key) >= 0) falseSonIdx.Add(index);
                if (Array.IndexOf(MithrixBodies, pair.Key) >= 0) mithrixIdx.Add(index);
                if (Array.IndexOf(VoidlingBodies, pair.Key) >= 0) voidlingIdx.Add(index);
                if (Array.IndexOf(AurelioniteBodies, pair.Key) >= 0) aurelioniteIdx.Add(index);
            }
            Log.LogInfo("Super armor targets resolved: " + bodyRules.Count);
        }

        /// <summary>
        /// Reads private fields through Traverse and searches inactive children too; the buff is
        /// replaced only when non-null, while karma and effect are always overwritten when the
        /// controller is found.
        /// </summary>
        private static void ReadMithrixArmor(GameObject brotherPrefab)
        {
            try
            {
                BrotherSuperArmorController armor = brotherPrefab ? brotherPrefab.GetComponentInChildren<BrotherSuperArmorController>(true) : null;
                if (armor != null)
                {
                    Traverse t = Traverse.Create(armor);
                    BuffDef buff = t.Field("buffToApply").GetValue<BuffDef>();
                    if (buff) ArmorBuff = buff;
                    RequiredKarma = t.Field("requiredKarma").GetValue<int>();
                    ApplicationEffect = t.Field("applicationEffectPrefab").GetValue<GameObject>();
                    Log.LogInfo("Using Mithrix super armor buff=" + (ArmorBuff ? ArmorBuff.name : "null") + " karma=" + RequiredKarma);
                }
                else
                {
                    Log.LogWarning("BrotherSuperArmorController not found on Mithrix; using defaults.");
                }
            }
            catch (Exception e) { Log.LogError(e); }
            // Sits outside the try, so the fallback buff is set even when reading the prefab
            // threw.
            if (!ArmorBuff)
            {
                ArmorBuff = DLC4Content.Buffs.DamageReduction;
                Log.LogWarning("Falling back to DLC4 DamageReduction buff.");
            }
        }

        // Reads the encounter phase from the last digit of the new entity state's type name
        private static void SetStatePostfix(EntityStates.EntityState newState)
        {
            if (newState == null) return;
            // For a state type named "EntityStates.Missions.BrotherEncounter.Phase3", the last
            // character "3" parses as 3 and sets mithrixPhase; a name ending in a non-digit fails
            // TryParse and changes nothing.
            string name = newState.GetType().FullName;
            if (name == null) return;

            int number;
            if (name.StartsWith("EntityStates.Missions.ProvidenceBossEncounter.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out number))
                {
                    // The start stamp moves only on a real change, so re-entering the same phase
                    // keeps the original start time.
                    if (number != providencePhase) providencePhaseStart = Run.FixedTimeStamp.now;
                    providencePhase = number;
                }
            }
            else if (name.StartsWith("EntityStates.MeridianEvent.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out number))
                {
                    if (number != falseSonPhase) falseSonPhaseStart = Run.FixedTimeStamp.now;
                    falseSonPhase = number;
                }
            }
            else if (name.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal))
            {
                if (int.TryParse(name.Substring(name.Length - 1), out number))
                {
                    if (number != mithrixPhase) mithrixPhaseStart = Run.FixedTimeStamp.now;
                    mithrixPhase = number;
                }
            }
        }

        // Strips adaptive armor from bosses that have stayed in one phase for RemoveAfter seconds

        private void AllBossesTick()
        {
            if (!NetworkServer.active || !Run.instance || Stormbound.RemoveAfter == null) return;
            float seconds = Stormbound.RemoveAfter.Value;
            if (seconds <= 0f) return;
            try
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                // Walks the list from the end, so bodies that leave it during the loop do not
                // shift the indices still to be visited.
                for (int i = bodies.Count - 1; i >= 0; i--)
                {
                    CharacterBody b = bodies[i];
                    if (!b || !b.hasStarted || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player) continue;
                    // Bosses, bodies Stormbound applies to, and bodies with a super armor rule
                    ArmorRule check;
                    // Player-team bodies never reach this test; a body qualifies if it is a boss,
                    // Stormbound applies to it, or it has a super armor rule.
                    if (!(b.isBoss || Stormbound.Applies(b)) && !TryGetRule(b, out check)) continue;
                    int key = PhaseKey(b);
                    BossPhaseClock clock = b.GetComponent<BossPhaseClock>();
                    if (!clock)
                    {
                        clock = b.gameObject.AddComponent<BossPhaseClock>();
                        clock.phase = key;
                        // On first sighting, an encounter phase already under way uses its
                        // recorded start, so a body spawning mid-phase is not given a fresh clock;
                        // phase 0 uses the body's own start time.
                        clock.start = PhaseStart(b, key, b.localStartTime);
                    }
                    else if (clock.phase != key)
                    {
                        // new phase, new clock, restored to adaptive, the clock runs on from here
                        clock.phase = key;
                        // The restore happens on the tick that sees the change, and the continue
                        // stops the elapsed check from running until the next tick.
                        clock.start = PhaseStart(b, key, Run.FixedTimeStamp.now);
                        if (b.GetComponent<Stormbound.AdaptiveStripped>()) Stormbound.Restore(b);
                        continue;
                    }
                    // The small epsilon counts an elapsed time a hair under the limit as reached:
                    // with 60 s, 59.99995 + 0.0001 passes the check.
                    if (clock.start.timeSince + 0.0001f < seconds) continue;
                    if (!b.GetComponent<Stormbound.AdaptiveStripped>()) Stormbound.StripAdaptive(b);
                    else Stormbound.KeepStripped(b);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Removing boss adaptive armor: " + e.Message);
            }
        }

        // One number per phase, so a phase change restarts the clock

        private int PhaseKey(CharacterBody b)
        {
            // Bodies outside every group return 0, which never changes, so their clock runs from
            // spawn; Aurelionite follows False Son's phase only while that encounter has a phase
            // above 0.
            BodyIndex i = b.bodyIndex;
            if (mithrixIdx.Contains(i)) return mithrixPhase;
            if (falseSonIdx.Contains(i) || (aurelioniteIdx.Contains(i) && falseSonPhase > 0)) return falseSonPhase;
            if (providenceBodies.Contains(i) || wurmBodies.Contains(i)) return providencePhase;
            // Voidling: the Stormbound stage if known, otherwise the phase from the body
            if (voidlingIdx.Contains(i))
            {
                // A positive Stormbound stage wins over the phase read from the body name or
                // controller.
                int stage = Stormbound.VoidlingStage(b);
                return stage > 0 ? stage : VoidlingPhase(b);
            }
            if (Stormbound.IsAnima(b)) return Stormbound.harvesterPhase2 ? 2 : 1;
            return 0;
        }

        /// <summary>
        /// Phase 0 always uses the fallback; otherwise a recorded stamp is used only if it is set
        /// (t &gt; 0) and not later than now.
        /// </summary>
        private Run.FixedTimeStamp PhaseStart(CharacterBody b, int phase, Run.FixedTimeStamp fallback)
        {
            if (phase <= 0) return fallback;
            BodyIndex i = b.bodyIndex;
            Run.FixedTimeStamp stamped;
            if (mithrixIdx.Contains(i)) stamped = mithrixPhaseStart;
            else if (falseSonIdx.Contains(i) || aurelioniteIdx.Contains(i)) stamped = falseSonPhaseStart;
            else if (providenceBodies.Contains(i) || wurmBodies.Contains(i)) stamped = providencePhaseStart;
            else if (Stormbound.IsAnima(b)) stamped = Stormbound.harvesterPhaseStart;
            else return fallback;
            return stamped.t > 0f && stamped.t <= Run.FixedTimeStamp.now.t ? stamped : fallback;
        }

        // Puts StormboundFalseSon's phase 3 values on the broken shard body and phase 2's on the shard body
        // Numbers are read from its own settings
        private static void FixStormboundPhases()
        {
            // Runs once at catalog load and edits the shard prefabs' CharacterBody values, so
            // every later spawn of those bodies carries the result.
            try
            {
                if (!Stormbound.FixStormboundPhase3.Value) return;
                Type configs = AccessTools.TypeByName("StormboundFalseSon.Configs");
                // A null type means the optional Configs class is not loaded, so there is nothing
                // to adjust.
                if (configs == null) return; // StormboundFalseSon not installed

                // Reads a static field and converts it to float; a missing field returns NaN,
                // which the check below treats as not found.
                Func<string, float> cfg = (field) =>
                {
                    FieldInfo f = AccessTools.Field(configs, field);
                    return f != null ? Convert.ToSingle(f.GetValue(null)) : float.NaN;
                };
                float hp2 = cfg("fsBaseHP2"), lhp2 = cfg("fsLevelHP2");
                float hp3 = cfg("fsBaseHP3"), lhp3 = cfg("fsLevelHP3");
                float armor = cfg("fsBaseArmor"), larmor = cfg("fsLevelArmor");
                if (float.IsNaN(hp2) || float.IsNaN(lhp2) || float.IsNaN(hp3) || float.IsNaN(lhp3) || float.IsNaN(armor) || float.IsNaN(larmor))
                {
                    Log.LogWarning("Stormbound False Son phase fix: its settings weren't found, nothing changed.");
                    return;
                }

                GameObject shardPrefab = BodyCatalog.FindBodyPrefab("FalseSonBossBodyLunarShard");
                GameObject brokenPrefab = BodyCatalog.FindBodyPrefab("FalseSonBossBodyBrokenLunarShard");
                CharacterBody shard = shardPrefab ? shardPrefab.GetComponent<CharacterBody>() : null;
                CharacterBody broken = brokenPrefab ? brokenPrefab.GetComponent<CharacterBody>() : null;
                if (!shard || !broken) return;

                // Already right: the broken shard carrying phase 3's values
                if (broken.baseMaxHealth == hp3 && broken.levelMaxHealth == lhp3
                    && broken.baseArmor == armor && broken.levelArmor == larmor)
                {
                    Log.LogInfo("Stormbound False Son already sets up phase 3 correctly; nothing changed.");
                    return;
                }

                // The shard body carries phase 3's values: give it phase 2's back and undo its x1.15 speed
                if (shard.baseMaxHealth == hp3 && shard.levelMaxHealth == lhp3)
                {
                    shard.baseMaxHealth = hp2;
                    shard.levelMaxHealth = lhp2;
                    shard.baseMoveSpeed /= 1.15f;
                }

                // The broken shard always gets phase 3's health and armor and 1.15× move speed: a
                // base speed of 10 becomes 11.5.
                broken.baseMaxHealth = hp3;
                broken.levelMaxHealth = lhp3;
                broken.baseArmor = armor;
                broken.levelArmor = larmor;
                broken.baseMoveSpeed *= 1.15f;

                Log.LogInfo("Stormbound False Son phases fixed: phase 2 " + hp2 + " HP (+" + lhp2 + "/level), phase 3 "
                    + hp3 + " HP (+" + lhp3 + "/level), " + armor + " armor, x1.15 speed each.");
            }
            catch (Exception e) { Log.LogWarning("Stormbound False Son phase fix failed: " + e.Message); }
        }

        // Skips Mithrix's vanilla super armor while this mod's rule for the body is enabled

        private static bool VanillaArmorPrefix(BrotherSuperArmorController __instance)
        {
            // Returning false skips the vanilla handler; any failure to find a body, or any
            // exception, returns true so vanilla behaviour runs.
            try
            {
                if (Instance == null || __instance == null) return true;
                // Reads the controller's private body field first and falls back to a
                // CharacterBody component on the same object.
                CharacterBody body = Traverse.Create(__instance).Field("body").GetValue<CharacterBody>();
                if (!body) body = __instance.GetComponent<CharacterBody>();
                if (!body) return true;
                ArmorRule rule;
                if (Instance.TryGetRule(body, out rule) && Instance.ResolveRule(body, rule).enabled.Value) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The wurm check comes before the Providence check, so both worms always use the phase 2
        /// rule; bodies outside every phased group keep the rule they were mapped to.
        /// </summary>
        private ArmorRule ResolveRule(CharacterBody body, ArmorRule rule)
        {
            if (wurmBodies.Contains(body.bodyIndex)) return provP2;
            // A seen encounter phase wins over the body name: with no phase seen,
            // FalseSonBossBodyBrokenLunarShard gives 3, which Pick turns into the third False Son
            // rule.
            if (falseSonIdx.Contains(body.bodyIndex)) return Pick(falseSonRules, falseSonPhase > 0 ? falseSonPhase : FalseSonPhaseFromBody(body));
            if (mithrixIdx.Contains(body.bodyIndex)) return Pick(mithrixRules, mithrixPhase > 0 ? mithrixPhase : MithrixPhaseFromBody(body));
            if (voidlingIdx.Contains(body.bodyIndex))
            {
                int stage = Stormbound.VoidlingStage(body);
                // Stages 45 and 46 override the phase rules whenever the final rule exists.
                if ((stage == 45 || stage == 46) && voidlingFinalRule != null) return voidlingFinalRule;
                return Pick(voidlingRules, VoidlingPhase(body));
            }
            if (!providenceBodies.Contains(body.bodyIndex)) return rule;

            // Phase comes from the encounter's state, with the body name as a fallback
            switch (providencePhase)
            {
                case 1: return provP1;
                case 2: return provP2;
                case 3: return provP3;
                case 4: return provP4;
                // With no encounter phase, ProvDesperationBody maps to phase 3, ProvFinalBody to
                // phase 4, and any other Providence body to phase 1.
                default:
                    string name = BodyCatalog.GetBodyName(body.bodyIndex);
                    if (name == "ProvDesperationBody") return provP3;
                    if (name == "ProvFinalBody") return provP4;
                    return provP1;
            }
        }

        /// <summary>
        /// Clamps the phase into range before indexing: phase 0 picks rules[0], and phase 7 with
        /// three rules picks rules[2].
        /// </summary>
        private static ArmorRule Pick(ArmorRule[] rules, int phase)
        {
            return rules[Mathf.Clamp(phase, 1, rules.Length) - 1];
        }

        /// <summary>
        /// BrotherHurtBodyP3 gives phase 3, BrotherHurtBody gives phase 4, and any other Mithrix
        /// body gives phase 1.
        /// </summary>
        private static int MithrixPhaseFromBody(CharacterBody body)
        {
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name == "BrotherHurtBodyP3") return 3;
            if (name == "BrotherHurtBody") return 4;
            return 1;
        }

        private bool TryGetRule(CharacterBody body, out ArmorRule rule)
        {
            // Ordinary Halcyonites never get super armor; Voidling adds use their own rule
            if (Stormbound.IsOrdinaryHalcyonite(body)) { rule = null; return false; }
            // Voidling adds get their own rule even when their body name has a mapping of its own.
            if (Stormbound.IsVoidlingAdd(body)) { rule = voidlingAddsRule; return rule != null; }
            if (bodyRules.TryGetValue(body.bodyIndex, out rule)) return true;
            // BodyIndex.None and already-checked indices end here, so a body with no mapping is
            // looked up by name only once.
            if (body.bodyIndex == BodyIndex.None || lateChecked.Contains(body.bodyIndex)) return false;
            lateChecked.Add(body.bodyIndex); // one lookup per body
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name == null || !bodyNameToRule.TryGetValue(name, out rule)) return false;
            // Caches the rule and fills the index sets the same way ResolveBodyIndices does, so
            // bodies registered after load take the same phase paths.
            bodyRules[body.bodyIndex] = rule;
            if (Array.IndexOf(MithrixBodies, name) >= 0) mithrixIdx.Add(body.bodyIndex);
            if (Array.IndexOf(FalseSonBodies, name) >= 0) falseSonIdx.Add(body.bodyIndex);
            if (Array.IndexOf(VoidlingBodies, name) >= 0) voidlingIdx.Add(body.bodyIndex);
            if (Array.IndexOf(ProvidenceBodyNames, name) >= 0) providenceBodies.Add(body.bodyIndex);
            if (Array.IndexOf(WurmBodyNames, name) >= 0) wurmBodies.Add(body.bodyIndex);
            if (Array.IndexOf(AurelioniteBodies, name) >= 0) aurelioniteIdx.Add(body.bodyIndex);
            Log.LogInfo("Late-resolved super armor target: " + name);
            return true;
        }

        // Phase read from the body name, used when no encounter phase was seen
        private static int FalseSonPhaseFromBody(CharacterBody body)
        {
            // Uses the name on the body's BodyIndex, so each shard body maps to the phase it
            // belongs to.
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name == "FalseSonBossBodyBrokenLunarShard") return 3;
            if (name == "FalseSonBossBodyLunarShard") return 2;
            return 1;
        }

        /// <summary>
        /// A name ending in Phase1, Phase2 or Phase3 gives that phase; base bodies ask the optional
        /// controller, whose zero-based phase 2 becomes 3; anything else, including errors, gives
        /// 1.
        /// </summary>
        private static int VoidlingPhase(CharacterBody body)
        {
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (name.EndsWith("Phase1")) return 1;
            if (name.EndsWith("Phase2")) return 2;
            if (name.EndsWith("Phase3")) return 3;

            // Base bodies depend on Fathomless phase
            try
            {
                if (fathomlessInstance != null && fathomlessGetPhase != null)
                {
                    object controller = fathomlessInstance.GetValue(null, null);
                    if (controller is UnityEngine.Object && (UnityEngine.Object)controller)
                    {
                        int phase = Convert.ToInt32(fathomlessGetPhase.Invoke(controller, null));
                        if (phase >= 0) return phase + 1;
                    }
                }
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// With RequireKarma off this is always true; with it on, a missing KarmaManager or
        /// disabled karma blocks the armor.
        /// </summary>
        private bool KarmaAllows()
        {
            if (!requireKarma.Value) return true;
            KarmaManager km = KarmaManager.instance;
            if (!km || !km.IsKarmaEnabled()) return false;
            return km.GetEffectiveKarma() >= RequiredKarma;
        }

        // Health, shield and barrier before the hit, and how much may be lost before super armor starts

        private struct HitState
        {
            /// <summary>
            /// The default value has tracked false, which makes the postfix a no-op for hits the
            /// prefix skipped.
            /// </summary>
            public bool tracked, addedNonLethal;
            public float preHealth, preShield, preBarrier, allowed, duration;
        }

        /// <summary>
        /// Skips clients, dead or player bodies, bodies with no rule or a disabled rule, blocked
        /// karma, and bodies already under the buff, so damage taken while the buff is active is
        /// never counted.
        /// </summary>
        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo, out HitState __state)
        {
            __state = new HitState();
            try
            {
                if (!NetworkServer.active || Instance == null || damageInfo == null
                    || !__instance || !__instance.alive) return;
                CharacterBody body = __instance.body;
                ArmorRule rule;
                if (!body || (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player) || !Instance.TryGetRule(body, out rule)) return;

                rule = Instance.ResolveRule(body, rule);
                if (!rule.enabled.Value || !ArmorBuff || !Instance.KarmaAllows() || body.HasBuff(ArmorBuff)) return;

                SuperArmorTracker tracker = body.GetComponent<SuperArmorTracker>();
                if (!tracker) tracker = body.gameObject.AddComponent<SuperArmorTracker>();
                // A new Voidling part number zeroes the accumulated damage, so each part's
                // allowance is counted again from zero.
                int partNow = Stormbound.VoidlingStage(body);
                if (partNow != tracker.part)
                {
                    tracker.part = partNow;
                    tracker.damageAccumulated = 0f;
                }
                // With a 20% rule, a part health of 10000 and 1500 already accumulated, allowed is
                // 0.2 × 10000 − 1500 = 500.
                float allowed = rule.Threshold * Stormbound.PartHealth(__instance) - tracker.damageAccumulated;

                __state.tracked = true;
                __state.allowed = Mathf.Max(0f, allowed);
                // Floors the duration at 0.05 s, so a zero or negative setting still gives a short
                // buff.
                __state.duration = Mathf.Max(0.05f, rule.duration.Value);
                __state.preHealth = __instance.health;
                __state.preShield = __instance.shield;
                __state.preBarrier = __instance.barrier;
                float preTotal = __state.preHealth + __state.preShield + __state.preBarrier;

                // NonLethal is added only when the pool is larger than the allowance, so the hit
                // cannot kill; a hit that was already NonLethal is left alone, and the postfix
                // does not remove that flag.
                if (__state.allowed < preTotal && (damageInfo.damageType.damageType & DamageType.NonLethal) == 0)
                {
                    damageInfo.damageType.damageType |= DamageType.NonLethal;
                    __state.addedNonLethal = true;
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Adds up the loss across health, shield and barrier; if it stays below the allowance it
        /// is stored, otherwise the excess is refunded, the count is zeroed and the buff and effect
        /// are applied.
        /// </summary>
        private static void TakeDamagePostfix(HealthComponent __instance, DamageInfo damageInfo, HitState __state)
        {
            if (!__state.tracked) return;
            try
            {
                // Remove the NonLethal flag added in the prefix
                if (__state.addedNonLethal) damageInfo.damageType.damageType &= ~DamageType.NonLethal;
                // The added flag is cleared before this check, so the DamageInfo always leaves
                // with the flags it came in with.
                if (!__instance) return;

                CharacterBody body = __instance.body;
                SuperArmorTracker tracker = body ? body.GetComponent<SuperArmorTracker>() : null;
                if (!tracker) return;

                // Each pool's loss is floored at zero, so a pool that grew during the hit adds
                // nothing to the total.
                float lostHealth = Mathf.Max(0f, __state.preHealth - __instance.health);
                float lostShield = Mathf.Max(0f, __state.preShield - __instance.shield);
                float lostBarrier = Mathf.Max(0f, __state.preBarrier - __instance.barrier);
                float dealt = lostHealth + lostShield + lostBarrier;
                if (dealt <= 0f) return;

                // Below the threshold the damage is only counted
                if (dealt < __state.allowed)
                {
                    tracker.damageAccumulated += dealt;
                    return;
                }

                // Past the threshold the excess is refunded: health first, then shield, then barrier
                float refund = dealt - __state.allowed;
                if (__instance.alive && refund > 0f)
                {
                    float h = Mathf.Min(refund, lostHealth);
                    refund -= h;
                    float s = Mathf.Min(refund, lostShield);
                    refund -= s;
                    float b = Mathf.Min(refund, lostBarrier);
                    // Network setters so clients see the refund
                    if (h > 0f) __instance.Networkhealth = __instance.health + h;
                    // Refunds go through the network setters so clients see the restored values.
                    if (s > 0f) __instance.Networkshield = __instance.shield + s;
                    if (b > 0f) __instance.Networkbarrier = __instance.barrier + b;
                }

                // Also runs when dealt exactly equals the allowance, which applies the buff with a
                // refund of zero.
                tracker.damageAccumulated = 0f;
                if (__instance.alive && body)
                {
                    // The effect is spawned with the body as root and scaled by its radius, and is
                    // transmitted to clients.
                    body.AddTimedBuff(ArmorBuff, __state.duration);
                    if (ApplicationEffect) EffectManager.SpawnEffect(ApplicationEffect, new EffectData
                    {
                        origin = body.corePosition,
                        rootObject = body.gameObject,
                        scale = body.radius
                    }, true);
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Holds one config section's three entries; Threshold turns the percent into a fraction,
        /// so 20 becomes 0.2.
        /// </summary>
        private class ArmorRule
        {
            public string name;
            public ConfigEntry<bool> enabled;
            public ConfigEntry<float> thresholdPercent;
            public ConfigEntry<float> duration;
            /// <summary>
            /// The floor keeps a zero or negative percent at 0.001 (0.1% of health), so the
            /// allowance never drops to nothing.
            /// </summary>
            public float Threshold { get { return Mathf.Max(0.001f, thresholdPercent.Value / 100f); } }
        }

        /// <summary>
        /// Attached to a boss's game object by AllBossesTick; phase holds the key PhaseKey last
        /// returned and start holds when that phase began.
        /// </summary>
        internal class BossPhaseClock : MonoBehaviour
        {
            public int phase;
            public Run.FixedTimeStamp start;
        }
    }
}

/*
 * Gives chosen bosses in Risk of Rain 2 stronger defenses through Harmony patches and game events.
 * Setup binds the config entries and maps body names to per-group toggles, and Hook installs the
 * patches that read them, so Setup has to run first. When a body starts, it may get weak point
 * links, Anima Harvester phase 2 or Echo of Providence extra HP, and topped-up Adaptive Armor
 * stacks. Each hit passes through Prefix, which soft-caps the damage and records health and
 * adaptive armor, and then through Postfix, which raises adaptive armor from the health lost.
 * Marker components on bodies and masters, plus static caches and phase flags, carry the state
 * between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using EntityStates;

namespace BossSuperArmor {
    internal static class Stormbound {
        /// <summary>
        /// Null until Setup binds them. VoidlingAddsToggle stays null when no group is named
        /// "Voidling Adds", and Applies then treats those adds as switched on.
        /// </summary>
        internal static ConfigEntry<bool> AdaptiveEnabled, SoftCap, FixSharedSuffering, FixStormboundPhase3, AnimaP2NoHeal;
        internal static ConfigEntry<int> AdaptiveStacks;
        internal static ConfigEntry<float> AdaptiveCap, RemoveAfter, CapPercent, ExcessMult, EchoHpMult, AnimaP2HpMult;
        internal static ConfigEntry<float> ExtraCap, ExtraDecay;
        internal static ConfigEntry<bool> VoidlingAddsToggle;
        internal static ConfigEntry<bool> WeakPointAdaptive, WeakPointSoftCap;
        /// <summary>
        /// Body indexes seen with a DestructibleWeakPoint when they started; RecalcPostfix and
        /// PoolFor ignore every other body.
        /// </summary>
        private static readonly HashSet<BodyIndex> weakPointIdx = new HashSet<BodyIndex>();
        /// <summary>
        /// Marker components whose presence alone is the state: EchoHpGiven sits on a master so its
        /// HP boost is given once, and ShrineSpawned tags a shrine's masters.
        /// </summary>
        private class EchoHpGiven : MonoBehaviour { }
        /// <summary>
        /// Added to a body while its adaptive armor is removed; removedItems keeps how many stacks
        /// were taken so Restore can give them back.
        /// </summary>
        internal class AdaptiveStripped : MonoBehaviour { public int removedItems; }
        internal class ShrineSpawned : MonoBehaviour { }
        /// <summary>
        /// Put on a shrine's CombatDirector so its spawn listener is added only once, however often
        /// the shrine activates.
        /// </summary>
        private class ShrineDirectorHooked : MonoBehaviour { }
        /// <summary>
        /// Compared with BodyCatalog body names, so these must match the catalog names exactly.
        /// </summary>
        private static readonly string[] AnimaBodies = { "ReaperBossBody", "ReaperBossMalachiteBody", "ReaperBossSoulBody" };
        private static readonly string[] EchoHpBodies = { "ProvBody", "ProvDesperationBody", "ProvFinalBody", "ProvStationaryBody", "GildedWurmLaserBody", "GildedWurmOrbBody" };
        /// <summary>
        /// Stamped when an Anima Harvester phase begins and reset to zero at every stage start.
        /// </summary>
        internal static Run.FixedTimeStamp harvesterPhaseStart;
        private static bool sharedSufferingErrorLogged = false;
        internal static bool harvesterPhase2 = false;
        /// <summary>
        /// Put on both the master and the body; noHeal stays false for the first second after phase
        /// 2 begins.
        /// </summary>
        private class AnimaP2 : MonoBehaviour { public bool noHeal; }

        /// <summary>
        /// Undoes StripAdaptive: it reads the stored count, removes the marker, and gives stacks
        /// back only when the body now holds none. DestroyImmediate takes the marker off at once,
        /// so later checks in the same frame, such as in SetupAdaptive and Postfix, already treat
        /// the body as not stripped.
        /// </summary>
        internal static void Restore(CharacterBody b) {
            AdaptiveStripped st = b ? b.GetComponent<AdaptiveStripped>() : null;
            if (!st) return;
            int n = st.removedItems;
            UnityEngine.Object.DestroyImmediate(st);
            // If the body already holds stacks again, none are added, but the marker is still
            // gone.
            if (b.inventory && RoR2Content.Items.AdaptiveArmor && b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor) <= 0) {
                // Example: 1 stack was removed and Stacks is 2, so 2 come back; a body that no
                // longer applies gets only what it lost.
                if (Applies(b) && AdaptiveEnabled.Value) n = Mathf.Max(n, AdaptiveStacks.Value);
                if (n > 0) b.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, n);
            }
            // Recalculates stats so the body's armor reflects the restored items straight away.
            b.RecalculateStats();
            BossSuperArmorPlugin.Log.LogInfo("New phase: adaptive armor given back to " + BodyCatalog.GetBodyName(b.bodyIndex) + ".");
        }

        /// <summary>
        /// Keeps a stripped body without adaptive armor by removing any stacks it holds again and
        /// zeroing its current value. It recalculates stats only when something changed.
        /// </summary>
        internal static void KeepStripped(CharacterBody b) {
            if (!b) return;
            bool changed = false;
            if (b.inventory && RoR2Content.Items.AdaptiveArmor) {
                int held = b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
                if (held > 0) {
                    b.inventory.RemoveItemPermanent(RoR2Content.Items.AdaptiveArmor, held);
                    changed = true;
                    AdaptiveStripped st = b.GetComponent<AdaptiveStripped>();
                    // Max means a later, smaller regrant never lowers the count Restore will give
                    // back.
                    if (st) st.removedItems = Mathf.Max(st.removedItems, held);
                }
            }
            // The stored value stays on the health component even with no items, so it is zeroed
            // here as well.
            if (b.healthComponent && b.healthComponent.adaptiveArmorValue != 0f) {
                b.healthComponent.adaptiveArmorValue = 0f;
                changed = true;
            }
            if (changed) b.RecalculateStats();
        }

        /// <summary>
        /// Each group key becomes one Bosses toggle, with spaces removed from the key; every body
        /// name in that group points to that toggle. A name listed in two groups ends up with the
        /// later group's toggle.
        /// </summary>
        internal static void Setup(ConfigFile cfg, KeyValuePair<string, string[]>[] groups) {
            AdaptiveEnabled = cfg.Bind("Adaptive Armor", "Enabled", true,
                "Give the bosses in [Bosses] Stormbound False Son's adaptive armor (vanilla Adaptive Armor with extra stacks and a higher cap).");
            AdaptiveStacks = cfg.Bind("Adaptive Armor", "Stacks", 2,
                "Adaptive Armor stacks each boss has. Every stack gives +30 armor per 1% of max HP lost (VoidlingRework's phases 2 to 8: 1% of " +
                "the current part's third of the bar); it all decays at 40 armor per second. Stormbound False Son gives him 2.");
            AdaptiveCap = cfg.Bind("Adaptive Armor", "Cap", 500f,
                "Maximum adaptive armor. Vanilla is 400; Stormbound False Son raises it to 400 x (1 + 0.25 per extra stack) = 500 with 2 stacks.");
            ExtraCap = cfg.Bind("Adaptive Armor", "ExtraCap", 500f, "Maximum extra armor a StormboundArmor body stores.");
            ExtraDecay = cfg.Bind("Adaptive Armor", "ExtraDecay", 40f, "Extra armor a StormboundArmor body loses per second.");
            RemoveAfter = cfg.Bind("Adaptive Armor", "RemovedAfterSeconds", 200f,
                "Every boss (all of them, including False Son and teleporter bosses) loses all adaptive armor once the current " +
                "phase of its fight has lasted this many seconds. Every phase starts again with its armor (Echo of Providence phase 4 counts from when its music starts). Paused time doesn't count. 0 = never.");
            WeakPointAdaptive = cfg.Bind("Adaptive Armor", "SolusWingWeakPoints", false,
                "Give Solus Wing's weak points adaptive armor: damage to any weak point builds one shared pool (measured against the weak " +
                "points' combined HP) that protects all of them. Off = weak points have none. Solus Wing's core always has its own.");
            SoftCap = cfg.Bind("Soft Damage Cap", "Enabled", true,
                "Damage from a single hit above CapPercent of the boss's max HP is reduced, for the bosses in [Bosses]. Checked after armor.");
            CapPercent = cfg.Bind("Soft Damage Cap", "CapPercent", 5f, "Soft cap threshold, percent of max HP (Stormbound False Son uses 15).");
            ExcessMult = cfg.Bind("Soft Damage Cap", "ExcessMultiplier", 0.5f, "Multiplier for the part of a hit above the cap (0.5 = halved).");
            WeakPointSoftCap = cfg.Bind("Soft Damage Cap", "SolusWingWeakPoints", true,
                "Also cap hits on Solus Wing's weak points, measured against the weak points' combined HP (so CapPercent 5 = 20% of one weak point when there are four).");
            EchoHpMult = cfg.Bind("Boss Health", "EchoOfProvidenceMultiplier", 8f,
                "Max HP multiplier for every phase of the Echo of Providence fight (Providence and both worms; not the phase 3 shadow clones). 1 = vanilla.");
            AnimaP2HpMult = cfg.Bind("Boss Health", "AnimaHarvesterPhase2Multiplier", 8f,
                "Max HP multiplier for the Anima Harvester's second phase. 1 = vanilla.");
            AnimaP2NoHeal = cfg.Bind("Boss Health", "AnimaHarvesterPhase2NoHealing", true,
                "The Anima Harvester's second phase can't recover HP by any means (healing, regen, lifesteal...).");
            FixSharedSuffering = cfg.Bind("Fixes", "SharedSufferingPool", true,
                "Fixes a vanilla Shared Suffering bug: when its pooled damage kills an enemy mid-tick, the game errors out and never " +
                "empties the pool, so it keeps growing and is dealt again (ignoring armor) every few seconds. With this on, each tick " +
                "deals the pool once and then resets it.");
            FixStormboundPhase3 = cfg.Bind("Fixes", "StormboundFalseSonPhase3", true,
                "Stormbound False Son puts its phase 3 HP, armor and speed on the phase 2 body by mistake (phase 2 also gets its speed " +
                "boost twice) and leaves phase 3 vanilla. This gives each phase its intended values. Needs a restart.");
            foreach (var g in groups) {
                // Two group keys get a longer description; any other key is shown as it is.
                string shown = g.Key == "Halcyonite" ? "the Halcyonites a Halcyon Shrine spawns (not normal ones)" :
                               g.Key == "Voidling Adds" ? "the Voidtouched Halcyon Knights and Alloy Hunters of VoidlingRework's phases 4 and 10" : g.Key;
                ConfigEntry<bool> toggle = cfg.Bind("Bosses", g.Key.Replace(" ", ""), true,
                    "Give " + shown + " the adaptive armor and the soft damage cap (False Son has Stormbound False Son's own).");
                if (g.Key == "Voidling Adds") VoidlingAddsToggle = toggle;
                // Names are matched without regard to case, because nameToToggle uses
                // OrdinalIgnoreCase.
                foreach (string n in g.Value) nameToToggle[n] = toggle;
            }
        }

        private static readonly Dictionary<string, ConfigEntry<bool>> nameToToggle = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled lazily by Applies, so each body index looks up its name only once.
        /// </summary>
        private static readonly Dictionary<BodyIndex, ConfigEntry<bool>> indexToToggle = new Dictionary<BodyIndex, ConfigEntry<bool>>();
        /// <summary>
        /// Body indexes already looked up, including those with no toggle, so a failed lookup is
        /// not repeated.
        /// </summary>
        private static readonly HashSet<BodyIndex> checkedIdx = new HashSet<BodyIndex>();
        private static BodyIndex halcyoniteIndex = BodyIndex.None;
        private static bool halcyoniteResolved = false;
        /// <summary>
        /// Finds the index from the first name in HalcyoniteBodies once the body catalog has
        /// entries. Until then it returns false and tries again on the next call. If the name is
        /// not found, the index stays None and nothing ever matches.
        /// </summary>
        internal static bool IsHalcyonite(CharacterBody b) {
            if (!halcyoniteResolved && BodyCatalog.bodyCount > 0) {
                halcyoniteResolved = true;
                halcyoniteIndex = BodyCatalog.FindBodyIndex(BossSuperArmorPlugin.HalcyoniteBodies[0]);
            }
            return b && halcyoniteIndex != BodyIndex.None && b.bodyIndex == halcyoniteIndex;
        }
        // A Halcyonite whose master was spawned by a Halcyon Shrine's director.
        internal static bool IsShrineHalcyonite(CharacterBody b) {
            // Only the master carries the ShrineSpawned tag, so a body without a master never
            // counts.
            return IsHalcyonite(b) && b.master && b.master.GetComponent<ShrineSpawned>();
        }
        // A Halcyonite that neither a Halcyon Shrine nor VoidlingRework spawned: it keeps its own values.
        internal static bool IsOrdinaryHalcyonite(CharacterBody b) {
            return IsHalcyonite(b) && !IsShrineHalcyonite(b) && !IsVoidlingAdd(b);
        }

        // Hooks the director of a Halcyon Shrine once, so every master it spawns gets tagged.
        private static void ShrineActivationPostfix(CombatDirector __instance) {
            try {
                if (!NetworkServer.active || !__instance || __instance.GetComponent<ShrineDirectorHooked>()) return;
                __instance.gameObject.AddComponent<ShrineDirectorHooked>();
                if (__instance.onSpawnedServer == null) __instance.onSpawnedServer = new CombatDirector.OnSpawnedServer();
                __instance.onSpawnedServer.AddListener(new UnityAction<GameObject>(OnShrineSpawned));
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Halcyon Shrine hook: " + e.Message); }
        }
        /// <summary>
        /// Tags the spawned master and gives its Halcyonite the boss defenses.
        /// </summary>
        private static void OnShrineSpawned(GameObject spawned) {
            try {
                CharacterMaster master = spawned ? spawned.GetComponent<CharacterMaster>() : null;
                if (!master) return;
                if (!master.GetComponent<ShrineSpawned>()) master.gameObject.AddComponent<ShrineSpawned>();
                CharacterBody b = master.GetBody();
                if (IsHalcyonite(b)) {
                    BossSuperArmorPlugin.Log.LogInfo("Halcyon Shrine Halcyonite spawned: gets the boss defenses.");
                    // If the body has already started, OnBodyStart ran SetupAdaptive before the
                    // tag existed, and Applies turned it down as an ordinary Halcyonite, so it
                    // runs again here. A body that has not started yet is handled by OnBodyStart.
                    if (b.hasStarted) SetupAdaptive(b);
                }
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Halcyon Shrine spawn: " + e.Message); }
        }

        /// <summary>
        /// Installs every patch and event handler. The shrine and Shared Suffering patches are each
        /// wrapped in their own try, so if one is missing, only that feature is lost.
        /// </summary>
        internal static void Hook(Harmony h) {
            try {
                MethodInfo shrine = AccessTools.Method(typeof(CombatDirector), "HalcyoniteShrineActivation", new Type[] { typeof(float), typeof(DirectorCard), typeof(int), typeof(Transform) });
                if (shrine != null) h.Patch(shrine, postfix: new HarmonyMethod(typeof(Stormbound), nameof(ShrineActivationPostfix)));
                else BossSuperArmorPlugin.Log.LogWarning("Halcyon Shrine spawns not found; Halcyonites get no boss defenses.");
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Halcyon Shrine hook failed: " + e.Message); }
            // Patches TakeDamageProcess when the game has it and falls back to TakeDamage
            // otherwise; both take a single DamageInfo.
            MethodInfo takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new Type[] { typeof(DamageInfo) })
                                 ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new Type[] { typeof(DamageInfo) });
            // Harmony runs higher-priority prefixes first; 800 puts the soft cap ahead of
            // default-priority prefixes on the same method.
            h.Patch(takeDamage, new HarmonyMethod(typeof(Stormbound), nameof(Prefix)) { priority = 800 }, new HarmonyMethod(typeof(Stormbound), nameof(Postfix)));
            h.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(Stormbound), nameof(RecalcPostfix)));
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            // Patches every EntityStateMachine's SetState, so each state change of every entity
            // reaches PhasePostfix.
            h.Patch(AccessTools.Method(typeof(EntityStateMachine), "SetState", new Type[] { typeof(EntityState) }), postfix: new HarmonyMethod(typeof(Stormbound), nameof(PhasePostfix)));
            h.Patch(AccessTools.Method(typeof(HealthComponent), "Heal"), new HarmonyMethod(typeof(Stormbound), nameof(HealPrefix)));
            try {
                MethodInfo dealDamage = AccessTools.Method(typeof(SharedSufferingManager), "DealDamage");
                if (dealDamage != null) h.Patch(dealDamage, new HarmonyMethod(typeof(Stormbound), nameof(SharedSufferingDealDamagePrefix)));
                else BossSuperArmorPlugin.Log.LogWarning("Shared Suffering fix: DealDamage not found, fix not applied.");
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Shared Suffering fix not applied: " + e.Message); }
            // Each stage starts outside Anima Harvester phase 2, with the phase timestamp cleared.
            Stage.onStageStartGlobal += stage => { harvesterPhase2 = false; harvesterPhaseStart = Run.FixedTimeStamp.zero; };
        }

        // VoidlingRework's add marker buff, used to tell its own spawns apart from Halcyon Shrine Halcyonites.
        internal static bool IsVoidlingAdd(CharacterBody b) {
            // Resolves the marker buffs first; while the buff is unknown, no body counts as an
            // add.
            ResolveMarkers();
            return b && addMarker != BuffIndex.None && b.HasBuff(addMarker);
        }
        // VoidlingRework stages 20 to 21, 23 and 30 to 32 count a third of the bar as one part;
        // every other stage counts the whole bar.
        internal static float PartHealth(HealthComponent hc) {
            float thirdOrWhole = hc.fullCombinedHealth;
            int stage = VoidlingStage(hc.body);
            if ((stage >= 20 && stage <= 21) || stage == 23 || (stage >= 30 && stage <= 32)) return Mathf.Max(1f, thirdOrWhole / 3f);
            return Mathf.Max(1f, thirdOrWhole);
        }
        // The VoidlingRework stage is the count of its stage buff.
        internal static int VoidlingStage(CharacterBody b) {
            // Gives 0 when the stage buff does not exist, so stage-based rules then use the whole
            // bar.
            ResolveMarkers();
            if (!b || stageMarker == BuffIndex.None) return 0;
            return b.GetBuffCount(stageMarker);
        }
        /// <summary>
        /// Looks both buffs up once, after BuffCatalog has entries; before that it keeps retrying
        /// on each call.
        /// </summary>
        private static void ResolveMarkers() {
            if (!markersResolved && BuffCatalog.buffCount > 0) {
                markersResolved = true;
                addMarker = BuffCatalog.FindBuffIndex("bdVoidlingReworkAdd");
                stageMarker = BuffCatalog.FindBuffIndex("bdVoidlingReworkStage");
            }
        }

        // ---- Anima Harvester phase 2 ---------------------------------------
        internal static bool IsAnima(CharacterBody b) {
            // Player-team copies of these bodies are excluded.
            return b && Array.IndexOf(AnimaBodies, BodyCatalog.GetBodyName(b.bodyIndex)) >= 0 &&
                   (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
        }
        // Watches every state change by the entered type's full name.
        private static void PhasePostfix(EntityState newState) {
            if (newState == null || !NetworkServer.active) return;
            switch (newState.GetType().FullName) {
                case "EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase":
                case "EntityStates.Missions.ChampRush.ReaperFightSecondPhase":
                case "EntityStates.ChampRushReaper.PhaseTransitionSpawnState":
                case "EntityStates.ChampRushReaper.ReaperSecondPhaseSpawnTransition":
                    if (!harvesterPhase2) { harvesterPhase2 = true; harvesterPhaseStart = Run.FixedTimeStamp.now; BossSuperArmorPlugin.Log.LogInfo("Anima Harvester phase 2 started."); foreach (CharacterBody a in CharacterBody.readOnlyInstancesList) if (IsAnima(a)) ApplyAnimaP2(a); } break;
                case "EntityStates.Missions.ChampRush.ReaperSpawn": harvesterPhase2 = false; harvesterPhaseStart = Run.FixedTimeStamp.now; break;
                case "EntityStates.Missions.ChampRush.ReaperFight":
                case "EntityStates.Missions.ChampRush.StartChampRush":
                case "EntityStates.Missions.ChampRush.Finished":
                case "EntityStates.Missions.ChampRush.FailChampRush":
                    harvesterPhase2 = false; break;
            }
        }
        // BoostHp adds 10% max health per stack, so the needed count is (multiplier - 1) x 10.
        // Each boss is marked on its master so it gets this once.
        private static void ApplyAnimaP2(CharacterBody b) {
            if (!b || !b.master || !b.inventory) return;
            AnimaP2 m = b.master.GetComponent<AnimaP2>();
            // The master was already handled, for instance when a new body of the same master
            // starts; it only gets the body marker, with the master's current noHeal, and no more
            // HP.
            if (m) {
                if (!b.GetComponent<AnimaP2>()) b.gameObject.AddComponent<AnimaP2>().noHeal = m.noHeal;
                return;
            }
            m = b.master.gameObject.AddComponent<AnimaP2>();
            int stacks = Mathf.RoundToInt((AnimaP2HpMult.Value - 1f) * 10f);
            if (stacks > 0) b.inventory.GiveItem(RoR2Content.Items.BoostHp, stacks);
            BossSuperArmorPlugin.Log.LogInfo("Anima Harvester phase 2: HP x" + AnimaP2HpMult.Value + " on " + BodyCatalog.GetBodyName(b.bodyIndex));
            // The healing lock starts a second later.
            if (BossSuperArmorPlugin.Instance) BossSuperArmorPlugin.Instance.StartCoroutine(LockHealing(b, m));
        }
        /// <summary>
        /// Waits one second, so heals in that second still go through. It then sets noHeal on the
        /// master marker and on the body marker, adding the body marker if it is missing. If the
        /// master marker is gone by then, nothing changes.
        /// </summary>
        private static IEnumerator LockHealing(CharacterBody b, AnimaP2 m) {
            yield return new WaitForSeconds(1f);
            if (m) { m.noHeal = true; if (b && !b.GetComponent<AnimaP2>()) b.gameObject.AddComponent<AnimaP2>().noHeal = true; else if (b) b.GetComponent<AnimaP2>().noHeal = true; }
        }
        // Blocks every heal on a locked body.
        private static bool HealPrefix(HealthComponent __instance, ref float __result) {
            // When the config is off, every heal goes through, even on marked bodies.
            if (!AnimaP2NoHeal.Value || !__instance || !__instance.body) return true;
            AnimaP2 m = __instance.body.GetComponent<AnimaP2>();
            // Falls back to the master's marker when the body has none of its own.
            if (!m && __instance.body.master) m = __instance.body.master.GetComponent<AnimaP2>();
            // Returning false skips the game's Heal, and the amount healed is reported as 0.
            if (m && m.noHeal) { __result = 0f; return false; }
            return true;
        }

        // ---- applies ------------------------------------------------------
        internal static bool Applies(CharacterBody b) {
            if (!b || b.bodyIndex == BodyIndex.None) return false;
            if (IsOrdinaryHalcyonite(b)) return false;
            if (IsVoidlingAdd(b)) return (VoidlingAddsToggle == null || VoidlingAddsToggle.Value) && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
            if (!indexToToggle.TryGetValue(b.bodyIndex, out ConfigEntry<bool> toggle)) {
                // A body index with no toggle is settled as false on its first lookup and is not
                // checked again.
                if (checkedIdx.Contains(b.bodyIndex)) return false;
                checkedIdx.Add(b.bodyIndex);
                string n = BodyCatalog.GetBodyName(b.bodyIndex);
                if (n == null || !nameToToggle.TryGetValue(n, out toggle)) return false;
                indexToToggle[b.bodyIndex] = toggle;
            }
            return toggle.Value && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
        }

        // ---- Shared Suffering fix -----------------------------------------
        private static bool SharedSufferingDealDamagePrefix(SharedSufferingManager __instance) {
            if (FixSharedSuffering == null || !FixSharedSuffering.Value || !__instance) return true;
            ProcChainMask mask = default; mask.AddProc((ProcType)24);
            float[] pools = __instance.damagePools;
            List<CharacterBody>[] afflicted = __instance.afflictedBodyPools;
            for (int p = 0; p < pools.Length && p < afflicted.Length; p++) {
                float amt = pools[p];
                // Empty pools, and pools with no afflicted bodies, are cleared without dealing
                // damage.
                if (amt <= 0f || afflicted[p] == null || afflicted[p].Count == 0) { pools[p] = 0f; continue; }
                // ToArray takes a snapshot, so if a hit changes the list, the loop does not break.
                foreach (CharacterBody b in afflicted[p].ToArray()) {
                    try {
                        if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                        if (__instance.damageEffectPrefab) EffectManager.SpawnEffect(__instance.damageEffectPrefab, new EffectData { origin = b.corePosition, start = b.corePosition, rotation = Quaternion.identity, scale = b.radius }, true);
                        DamageInfo d = new DamageInfo { attacker = null, damage = amt, procChainMask = mask, damageColorIndex = (DamageColorIndex)16, damageType = DamageType.BypassArmor, procCoefficient = 0f, position = b.corePosition };
                        b.healthComponent.TakeDamage(d);
                    } catch (Exception e) { if (!sharedSufferingErrorLogged) { sharedSufferingErrorLogged = true; BossSuperArmorPlugin.Log.LogWarning("Shared Suffering tick on one enemy failed (others still hit): " + e.Message); } }
                }
                pools[p] = 0f;
            }
            // Fires once per tick, after all the pools are done.
            __instance.onDamageDealt?.Invoke();
            return false;
        }

        // ---- removing adaptive armor --------------------------------------
        internal static void StripAdaptive(CharacterBody b) {
            if (!b || b.GetComponent<AdaptiveStripped>()) return;
            AdaptiveStripped marker = b.gameObject.AddComponent<AdaptiveStripped>();
            if (b.inventory && RoR2Content.Items.AdaptiveArmor) {
                int c = b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
                if (c > 0) {
                    b.inventory.RemoveItemPermanent(RoR2Content.Items.AdaptiveArmor, c);
                    marker.removedItems = c;
                }
            }
            if (b.healthComponent) b.healthComponent.adaptiveArmorValue = 0f;
            b.RecalculateStats();
            BossSuperArmorPlugin.Log.LogInfo("Adaptive armor removed from " + BodyCatalog.GetBodyName(b.bodyIndex) + ".");
        }

        // ---- body start ---------------------------------------------------
        private static void OnBodyStart(CharacterBody b) {   // weak points, Anima phase 2, Echo HP, and adaptive armor
            try {
                if (NetworkServer.active && b) {
                    var w = b.GetComponent<DestructibleWeakPoint>();
                    // The link keeps the body's weak point component for PoolFor.
                    if (w) { weakPointIdx.Add(b.bodyIndex); if (!b.GetComponent<WeakPointLink>()) b.gameObject.AddComponent<WeakPointLink>().dwp = w; }
                }
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Weak point setup: " + e.Message); }
            try {   // bodies that start while phase 2 is active get it too
                    if (NetworkServer.active && harvesterPhase2 && IsAnima(b)) ApplyAnimaP2(b);
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Anima P2: " + e.Message); }
            try {   // Echo of Providence: extra HP on every phase body, once per master.
                    // The inventory belongs to the master, so the marker on the master keeps a
                    // second body of that master from getting the boost twice. Example: a
                    // multiplier of 8 gives 70 BoostHp stacks. With a multiplier of 1, no marker
                    // is added, so later bodies are checked again.
                    if (NetworkServer.active && b && b.master && b.inventory && Array.IndexOf(EchoHpBodies, BodyCatalog.GetBodyName(b.bodyIndex)) >= 0 && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player)
                        && !b.master.GetComponent<EchoHpGiven>()) {
                        int stacks = Mathf.RoundToInt((EchoHpMult.Value - 1f) * 10f);
                        if (stacks > 0) { b.master.gameObject.AddComponent<EchoHpGiven>(); b.inventory.GiveItem(RoR2Content.Items.BoostHp, stacks); BossSuperArmorPlugin.Log.LogInfo("Echo of Providence HP x" + EchoHpMult.Value + " for " + BodyCatalog.GetBodyName(b.bodyIndex)); }
                    }
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Echo HP: " + e.Message); }
            SetupAdaptive(b);
        }

        // Tops a boss's Adaptive Armor up to the configured stacks.
        internal static void SetupAdaptive(CharacterBody b) {
            try {
                if (NetworkServer.active && Applies(b) && AdaptiveEnabled.Value && b.inventory && RoR2Content.Items.AdaptiveArmor && !b.GetComponent<AdaptiveStripped>()) {
                    int have = b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor), want = Mathf.Max(0, AdaptiveStacks.Value);
                    if (have < want) b.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, want - have);
                    BossSuperArmorPlugin.Log.LogInfo("Adaptive armor on " + BodyCatalog.GetBodyName(b.bodyIndex) + ": " + Mathf.Max(have, want) + " stacks, cap " + AdaptiveCap.Value + ".");
                }
            } catch (Exception e) { BossSuperArmorPlugin.Log.LogWarning("Adaptive armor setup: " + e.Message); }
        }

        /// <summary>
        /// Lazy cache of the two marker buff indexes, filled by ResolveMarkers.
        /// </summary>
        private static bool markersResolved = false;
        private static BuffIndex addMarker = BuffIndex.None, stageMarker = BuffIndex.None;
        /// <summary>
        /// Since the game sets armor again on each recalculation, the pool total is added fresh
        /// each time and does not pile up; a new pool total only shows after the weak point's next
        /// RecalculateStats.
        /// </summary>
        private static void RecalcPostfix(CharacterBody __instance) {
            if (__instance && NetworkServer.active && WeakPointAdaptive.Value && weakPointIdx.Contains(__instance.bodyIndex)) { WeakPointArmorPool p = PoolFor(__instance); if (p && p.Total > 0f) __instance.armor += p.Total; }  // after the game has set the body's armor
        }

        // The weak points of one Solus Wing core share one pool, kept on the core.
        internal static WeakPointArmorPool PoolFor(CharacterBody wp) {
            if (!wp || (WeakPointAdaptive == null || (!WeakPointAdaptive.Value && !(WeakPointSoftCap.Value)))) return null;
            if (!weakPointIdx.Contains(wp.bodyIndex)) return null;
            WeakPointLink link = wp.GetComponent<WeakPointLink>();
            if (!link || !link.dwp) return null;
            CharacterBody core = link.dwp.referencedBody;
            if (!core || !Applies(core)) return null;
            // Reuses the pool already cached on the link while it still belongs to the same core.
            if (link.pool && link.pool.gameObject == core.gameObject) return link.pool;
            if (!core.GetComponent<RoR2.SolusWing.SolusWingWeakPointsController>()) return null;
            var p = core.GetComponent<WeakPointArmorPool>();
            // One pool is created lazily on the core and shared by all its weak points; the
            // settings are logged when it is made.
            if (!p) { p = core.gameObject.AddComponent<WeakPointArmorPool>(); BossSuperArmorPlugin.Log.LogInfo(BodyCatalog.GetBodyName(core.bodyIndex) + " weak points: adaptive armor " + (WeakPointAdaptive.Value ? "on (shared)" : "off") + ", soft damage cap " + (SoftCap.Value ? (WeakPointSoftCap.Value ? "on (combined HP)" : "off") : "off") + "."); }
            link.pool = p;
            return p;
        }

        /// <summary>
        /// An hp of -1 tells Postfix to do nothing for this hit.
        /// </summary>
        private struct HitState { public float hp, adaptive; }
        // adaptive: +30 on every stack of adaptive armor per 1% of max HP lost from a hit (VoidlingRework
        // parts: 1% of the current part's third of the bar), capped. On weak points, both measure
        // against the weak points' combined HP, not against one weak point's.
        private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out HitState __state) {
            __state = new HitState { hp = -1f, adaptive = 0f };
            try {
                if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || !__instance || !__instance.alive) return;
                CharacterBody b = __instance.body;
                float fhp;
                bool wpBody = false;
                // A body for which Applies is false, such as a Solus Wing weak point, takes the
                // weak point path below.
                bool wp = !Applies(b);
                if (!wp) {
                    // Attacker-less hits of this extended damage type on Solus Wing only record the state
                    // (when weak points have no adaptive armor) and skip the soft cap.
                    if (((int)damageInfo.damageType.damageTypeExtended & 262144) != 0 && damageInfo.attacker == null && b.GetComponent<RoR2.SolusWing.SolusWingWeakPointsController>()) {
                            // When weak points have their own shared pool, these hits are not
                            // recorded for adaptive armor at all.
                            if (!WeakPointAdaptive.Value) {
                                __state.hp = __instance.health + __instance.shield + __instance.barrier;
                                __state.adaptive = __instance.adaptiveArmorValue;
                            }
                            return;
                    }
                    fhp = __instance.fullCombinedHealth;
                } else {
                    WeakPointArmorPool pool = PoolFor(b);
                    if (!pool) return;
                    fhp = pool.GroupMaxHealth(__instance);   // measured against the whole group
                    wpBody = true;
                }
                // The pre-hit state is recorded for main bodies always, and for weak points only
                // when they build adaptive armor.
                if (!wpBody || WeakPointAdaptive.Value) {
                    __state.hp = __instance.health + __instance.shield + __instance.barrier;
                    __state.adaptive = __instance.adaptiveArmorValue;
                }
                // Soft cap: filter the hit against HP (main layer) or the weak points' combined HP.
                if (SoftCap.Value && (!wpBody || WeakPointSoftCap.Value) && damageInfo.damage > 0f) {
                        float mitigated = 1f;
                        if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) {
                            float armor = b.armor + __instance.adaptiveArmorValue;
                            // Current adaptive armor counts too. Negative armor raises the
                            // multiplier above 1, and BypassArmor hits keep it at 1.
                            mitigated = armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
                        }
                        float eff = damageInfo.damage * mitigated;
                        // A negative CapPercent counts as 0, which gives no cap at all.
                        float cap = fhp * Mathf.Max(0f, CapPercent.Value) / 100f;
                        if (cap > 0f && eff > cap && mitigated > 0f) {
                            float effNew = cap + (eff - cap) * Mathf.Clamp01(ExcessMult.Value);
                        damageInfo.damage = effNew / mitigated;
                    }
                }
            } catch { }
        }
        /// <summary>
        /// lost is the fall in health plus shield plus barrier across the hit.
        /// </summary>
        private static void Postfix(HealthComponent __instance, HitState __state) {
            if (__state.hp < 0f || !__instance) return;
            try {
                float lost = __state.hp - (__instance.health + __instance.shield + __instance.barrier);
                CharacterBody body = __instance.body;
                if (!Applies(body)) {   // weak point: count the hit for the core's shared pool
                    WeakPointArmorPool wpp = lost > 0f ? PoolFor(body) : null;
                    // A weak point adds the percent of its group's combined HP that was lost to
                    // the core's pool. Example: a group of 8000 HP losing 400 adds 5.
                    if (wpp && WeakPointAdaptive.Value) { float hp = wpp.GroupMaxHealth(__instance); if (hp > 0f) wpp.Add(lost / hp * 100f); }
                    return;
                }
                // Stripped bodies, bodies without stacks, and bodies with zero HP gain nothing.
                if (!AdaptiveEnabled.Value || !__instance.body.inventory || !RoR2Content.Items.AdaptiveArmor || __instance.fullCombinedHealth <= 0f || __instance.body.GetComponent<AdaptiveStripped>()) return;
                int stacks = __instance.body.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor);
                if (stacks <= 0) return;
                float armor = __instance.adaptiveArmorValue;
                // Each percent of a part's HP lost adds 30 per stack to the value held before the
                // hit. Example: a 10000 HP part losing 200 is 2%, which gives 2 x 30 x 2 stacks =
                // 120, so a pre-hit 50 becomes 170. Taking the max with the current value keeps
                // whichever is higher, the game's own result or this one.
                if (lost > 0f) armor = Mathf.Max(armor, __state.adaptive + lost / PartHealth(__instance) * 100f * 30f * stacks);
                // The cap applies even when nothing was lost, so any higher value is pulled down
                // to it; a negative cap counts as 0.
                armor = Mathf.Min(armor, Mathf.Max(0f, AdaptiveCap.Value));
                // The value is only written when it actually changes.
                if (armor != __instance.adaptiveArmorValue) __instance.adaptiveArmorValue = armor;
            } catch { }
        }
    }
}

/*
 * Server-side plugin that guarantees, blocks and gates the Shrine of Halcyon according to the
 * stage's position in the run. After a scene is populated, it spawns a shrine on positions 0, 1
 * and 4, or destroys shrines on blocked positions. A Harmony prefix on DirectorCore.TrySpawnObject
 * also rejects shrine spawns on blocked positions. Teleporter prefixes report ConditionsNotMet
 * until the shrine's state machine finishes or a marked Gilded Halcyonite dies, and the shared
 * flags reset at each stage start. Monsters from the shrine's directors are marked, may receive
 * extra HP and a damage multiplier that a RecalculateStats postfix reapplies, and on position 4
 * their hits on players are lethal.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GuaranteedHalcyonShrine
{
    /// <summary>
    /// A soft dependency only orders loading after that plugin when it is installed; this plugin
    /// still loads without it.
    /// </summary>
    [BepInDependency("Onyx.HalcyonKnight", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("custom.GuaranteedHalcyonShrine", "GuaranteedHalcyonShrine", "1.2.3")]
    public class GuaranteedHalcyonShrinePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static callbacks such as OnShrineSpawnedMonster have no instance, so they use this one
        /// to start coroutines.
        /// </summary>
        internal static GuaranteedHalcyonShrinePlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are read at each use, so edits made during a run apply at the next check;
        /// SpawnCardPath is the exception, read once in Awake.
        /// </summary>
        internal static ConfigEntry<bool> GuaranteeStage1, GuaranteeStage2, GuaranteeStage5, ApplyOnLoops;
        internal static ConfigEntry<bool> LockStage1, LockStage2, LockStage5;
        internal static ConfigEntry<bool> Stage5Instakill;
        internal static ConfigEntry<string> LockedText;
        internal static ConfigEntry<string> SpawnCardPath;
        internal static ConfigEntry<bool> BuffEnabled, GildedOnly;
        internal static ConfigEntry<float> HealthMultiplier, DamageMultiplier;

        /// <summary>
        /// Latch that unlocks the teleporter for the rest of the stage; set by OnDeath or by
        /// TeleporterLocked when the shrine finishes, and cleared by the stage-start handler.
        /// </summary>
        private static bool shrineDefeated;
        /// <summary>
        /// Cache used by Shrine(); shrineSearched becomes true only when a shrine was actually
        /// found.
        /// </summary>
        private static HalcyoniteShrineInteractable stageShrine;
        private static bool shrineSearched;
        private static FieldInfo fShrineEsm;
        /// <summary>
        /// Per-body PermanentCurse counts taken just before a forced lethal hit; the damage postfix
        /// removes each entry and restores the count.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<CharacterBody, int> curseSnap = new System.Collections.Generic.Dictionary<CharacterBody, int>();
        internal static ConfigEntry<bool> BlockStage3, BlockStage4;

        private static InteractableSpawnCard shrineCard;
        /// <summary>
        /// Stays None until the catalog finishes loading, so body-index comparisons made before
        /// then never match.
        /// </summary>
        private static BodyIndex halcyoniteBodyIndex = BodyIndex.None;

        // Cached setter caller for CharacterBody.damage.
        private static Action<CharacterBody, float> setDamage;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            GuaranteeStage1 = Config.Bind("Spawn", "GuaranteeStage1", true, "Guarantee a Shrine of Halcyon on stage 1.");
            GuaranteeStage2 = Config.Bind("Spawn", "GuaranteeStage2", true, "Guarantee a Shrine of Halcyon on stage 2.");
            GuaranteeStage5 = Config.Bind("Spawn", "GuaranteeStage5", true, "Guarantee a Shrine of Halcyon on stage 5.");
            LockStage1 = Config.Bind("Teleporter", "LockStage1", true, "The stage 1 teleporter cannot be activated until the shrine's Halcyonite is defeated.");
            LockStage2 = Config.Bind("Teleporter", "LockStage2", true, "The stage 2 teleporter cannot be activated until the shrine's Halcyonite is defeated.");
            LockStage5 = Config.Bind("Teleporter", "LockStage5", true, "The stage 5 primordial teleporter cannot be activated until the shrine's Halcyonite is defeated.");
            LockedText = Config.Bind("Teleporter", "LockedPrompt", "Defeat the Halcyonite first", "Prompt shown on a locked teleporter.");
            Stage5Instakill = Config.Bind("Halcyonite", "Stage5Instakill", true, "Every attack from the stage 5 shrine Halcyonite kills instantly (ignores armor, block, shields, barrier and vanilla one-shot protection; revives and OneShotRework still work).");
            BlockStage3 = Config.Bind("Spawn", "BlockStage3", true, "The Shrine of Halcyon never spawns on stage 3.");
            BlockStage4 = Config.Bind("Spawn", "BlockStage4", true, "The Shrine of Halcyon never spawns on stage 4.");
            ApplyOnLoops = Config.Bind("Spawn", "ApplyOnLoops", false, "If true, also guarantee on stages 6/7, 11/12, ...");
            SpawnCardPath = Config.Bind("Spawn", "SpawnCardPath", "RoR2/DLC2/iscShrineHalcyonite.asset", "Addressable path of the shrine spawn card. Alternative: RoR2/DLC2/iscShrineHalcyoniteTier1.asset");

            BuffEnabled = Config.Bind("Halcyonite", "Enabled", true, "Buff the Gilded Halcyonite spawned by the Shrine of Halcyon.");
            GildedOnly = Config.Bind("Halcyonite", "GildedOnly", true, "If true, only shrine-spawned Halcyonites with the Gilded (Aurelionite) elite affix are buffed. If false, every Halcyonite spawned by the shrine is buffed.");
            HealthMultiplier = Config.Bind("Halcyonite", "HealthMultiplier", 2.0f, "Max health multiplier (2 = double).");
            DamageMultiplier = Config.Bind("Halcyonite", "DamageMultiplier", 3.0f, "Damage multiplier (3 = triple). Applied as an exact multiplier on top of all other damage bonuses.");

            // Load the spawn card via Addressables.
            var handle = Addressables.LoadAssetAsync<InteractableSpawnCard>(SpawnCardPath.Value);
            // The load is asynchronous, so shrineCard is null until it completes, and
            // OnPostPopulateScene does nothing in the meantime.
            handle.Completed += h =>
            {
                shrineCard = h.Result;
                if (!shrineCard)
                    Log.LogError("Shrine spawn card not found: " + SpawnCardPath.Value);
            };

            RoR2Application.onLoad += () =>
            {
                // Body indices are resolved only after the game's catalogs have loaded, which is
                // why this lookup waits for onLoad.
                halcyoniteBodyIndex = BodyCatalog.FindBodyIndex("HalcyoniteBody");
            };

            SceneDirector.onPostPopulateSceneServer += OnPostPopulateScene;

            var harmony = new Harmony("custom.GuaranteedHalcyonShrine");

            // A direct delegate avoids reflection on every stat recalculation; if the cast fails,
            // a slower Invoke wrapper is used instead. If the setter is missing, setDamage stays
            // null, which disables only the damage multiplier and not the HP bonus.
            var dmgSetter = AccessTools.PropertySetter(typeof(CharacterBody), "damage");
            if (dmgSetter != null)
            {
                try { setDamage = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), dmgSetter); }
                catch { setDamage = (b, v) => dmgSetter.Invoke(b, new object[] { v }); }
            }
            else Log.LogError("CharacterBody.damage setter not found; damage multiplier disabled.");

            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(RecalculateStatsPostfix)));
            harmony.Patch(AccessTools.Method(typeof(HalcyoniteShrineInteractable), "Start"),
                postfix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(ShrineStartPostfix)));

            harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "GetInteractability"),
                prefix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(TeleporterInteractabilityPrefix)));
            harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "GetContextString"),
                prefix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(TeleporterContextPrefix)));

            // TakeDamageProcess is preferred and TakeDamage is the fallback; the same prefix and
            // postfix pair wraps whichever is found, so the curse snapshot and its restore bracket
            // one call.
            var takeDamage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new System.Type[] { typeof(DamageInfo) })
                ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new System.Type[] { typeof(DamageInfo) });
            harmony.Patch(takeDamage,
                prefix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(TakeDamagePrefix)),
                postfix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(CursePostfix)));

            harmony.Patch(AccessTools.Method(typeof(DirectorCore), "TrySpawnObject", new System.Type[] { typeof(DirectorSpawnRequest) }),
                prefix: new HarmonyMethod(typeof(GuaranteedHalcyonShrinePlugin), nameof(TrySpawnPrefix)));

            // Clearing stageShrine and shrineSearched here makes Shrine() search the new scene
            // instead of returning the previous stage's object.
            Stage.onStageStartGlobal += s => { shrineDefeated = false; stageShrine = null; shrineSearched = false; };
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }


        // ---------- Spawning ----------

        private static void OnPostPopulateScene(SceneDirector director)
        {
            try
            {
                // Only the server places objects, and nothing can be spawned until the
                // Addressables load has produced a card.
                if (!NetworkServer.active || !Run.instance || !shrineCard)
                    return;

                var scene = SceneCatalog.mostRecentSceneDef;
                if (!scene || scene.sceneType != SceneType.Stage)
                    return;

                // A position of -1 (looping with ApplyOnLoops off) is neither blocked nor wanted,
                // so the scene is left as the game populated it.
                int pos = StagePos();
                if (Blocked(pos))
                {
                    // NetworkServer.Destroy also removes the shrines from clients.
                    foreach (var existing in UnityEngine.Object.FindObjectsOfType<HalcyoniteShrineInteractable>())
                        if (existing)
                            NetworkServer.Destroy(existing.gameObject);
                    return;
                }

                bool wantedStage = (pos == 0 && GuaranteeStage1.Value)
                                || (pos == 1 && GuaranteeStage2.Value)
                                || (pos == 4 && GuaranteeStage5.Value);
                if (!wantedStage)
                    return;

                // Skipping when a shrine already exists keeps the stage at one shrine at most from
                // this path.
                if (UnityEngine.Object.FindObjectOfType<HalcyoniteShrineInteractable>())
                    return; // vanilla already spawned one

                // Random placement driven by stageRng makes the chosen spot follow the run's stage
                // seed.
                var request = new DirectorSpawnRequest(shrineCard, new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Random
                }, Run.instance.stageRng);

                var result = DirectorCore.instance.TrySpawnObject(request);
                Log.LogInfo(result ? "Spawned guaranteed Shrine of Halcyon." : "Failed to place Shrine of Halcyon.");
            }
            catch (Exception ex) { Log.LogError(ex); }
        }

        /// <summary>
        /// Maps the cleared-stage count to a position from 0 to 4 within a loop. Examples: 0
        /// cleared gives 0 (stage 1), 4 gives 4 (stage 5), and 6 gives 1 (stage 7) with
        /// ApplyOnLoops on, or -1 with it off.
        /// </summary>
        private static int StagePos()
        {
            if (!Run.instance) return -1;
            int cleared = Run.instance.stageClearCount;
            if (cleared >= 5 && !ApplyOnLoops.Value) return -1;
            return cleared % 5;
        }

        private static bool Blocked(int pos)
        {
            // Position 2 is stage 3 and position 3 is stage 4; -1 is never blocked.
            return (pos == 2 && BlockStage3.Value) || (pos == 3 && BlockStage4.Value);
        }

        // Block spawning on stages 3/4: no shrine object is spawned at all.
        private static bool TrySpawnPrefix(DirectorSpawnRequest directorSpawnRequest, ref GameObject __result)
        {
            // Any failure in this prefix returns true, so the original spawn logic runs unchanged.
            try
            {
                var card = directorSpawnRequest?.spawnCard;
                if (!card || !Run.instance)
                    return true;

                // Matching on either the card name or a prefab component also catches other shrine
                // cards, such as the Tier1 variant.
                bool isShrine = card.name.IndexOf("ShrineHalcyonite", StringComparison.OrdinalIgnoreCase) >= 0
                             || (card.prefab && card.prefab.GetComponent<HalcyoniteShrineInteractable>());
                if (!isShrine)
                    return true;

                var scene = SceneCatalog.mostRecentSceneDef;
                if (!scene || scene.sceneType != SceneType.Stage)
                    return true;

                if (!Blocked(StagePos()))
                    return true;

                // Returning false makes Harmony skip TrySpawnObject, and the null result reads to
                // the caller like a failed placement.
                __result = null;
                return false;
            }
            catch { return true; }
        }

        // ---------- Shrine / Halcyonite helpers ----------

        private static HalcyoniteShrineInteractable Shrine()
        {
            // Unity's overloaded null check treats a destroyed shrine as missing. When no shrine
            // is found, shrineSearched stays false, so later calls keep searching until one
            // appears.
            if (!stageShrine && !shrineSearched)
            {
                stageShrine = UnityEngine.Object.FindObjectOfType<HalcyoniteShrineInteractable>();
                shrineSearched = (bool)stageShrine;
            }
            // If a cached shrine has since been destroyed, the flag resets so the next call
            // searches again.
            if (!stageShrine) shrineSearched = false;
            return stageShrine;
        }

        private static bool ShrineFinished(HalcyoniteShrineInteractable shrine)
        {
            try
            {
                // The field lookup is cached after the first call; if the field does not exist,
                // the code falls back to an EntityStateMachine component on the shrine.
                if (fShrineEsm == null)
                    fShrineEsm = AccessTools.Field(typeof(HalcyoniteShrineInteractable), "stateMachine");
                var esm = fShrineEsm != null ? fShrineEsm.GetValue(shrine) as EntityStateMachine : null;
                if (!esm)
                    esm = shrine.GetComponent<EntityStateMachine>();
                // Comparing the state's full type name avoids a compile-time reference to the
                // finished-state class.
                return esm && esm.state != null && esm.state.GetType().FullName == "EntityStates.ShrineHalcyonite.ShrineHalcyoniteFinished";
            }
            catch { return false; }
        }

        // ---------- Teleporter lock ----------

        internal static bool TeleporterLocked()
        {
            // The latch is checked first so that, once the shrine is beaten, no scene or shrine
            // lookup happens on later calls.
            if (shrineDefeated) return false;

            var scene = SceneCatalog.mostRecentSceneDef;
            if (!scene || scene.sceneType != SceneType.Stage)
                return false;

            int pos = StagePos();
            bool wanted = (pos == 0 && LockStage1.Value)
                       || (pos == 1 && LockStage2.Value)
                       || (pos == 4 && LockStage5.Value);
            if (!wanted)
                return false;

            var shrine = Shrine();
            // A stage with no shrine stays unlocked, so a failed placement cannot block the
            // teleporter.
            if (!shrine)
                return false;

            if (ShrineFinished(shrine))
            {
                // Latching here means the state machine is inspected only until the shrine first
                // reports finished.
                shrineDefeated = true;
                return false;
            }
            return true;
        }

        private static bool TeleporterInteractabilityPrefix(ref Interactability __result)
        {
            try
            {
                if (TeleporterLocked())
                {
                    // Returning false skips the original method, so the teleporter reports
                    // ConditionsNotMet whatever its own state.
                    __result = Interactability.ConditionsNotMet;
                    return false;
                }
            }
            catch (Exception ex) { Log.LogError(ex); }
            return true;
        }

        private static bool TeleporterContextPrefix(ref string __result)
        {
            try
            {
                if (TeleporterLocked())
                {
                    // The configured prompt replaces the teleporter's usual context string while
                    // it is locked.
                    __result = LockedText.Value;
                    return false;
                }
            }
            catch { }
            return true;
        }

        // ---------- Gilded detection ----------

        private static bool IsGilded(CharacterBody body)
        {
            // Either the elite buff or the elite equipment counts as Gilded; each definition is
            // null-checked before use.
            BuffDef gildedBuff = DLC2Content.Buffs.EliteAurelionite;
            EquipmentDef gildedEquip = DLC2Content.Equipment.EliteAurelioniteEquipment;
            return (gildedBuff && body.HasBuff(gildedBuff))
                || (gildedEquip && body.inventory && body.inventory.currentEquipmentIndex == gildedEquip.equipmentIndex);
        }

        // ---------- Halcyonite death -> unlock ----------

        private static void OnDeath(DamageReport report)
        {
            try
            {
                if (!NetworkServer.active || report == null || !report.victimBody || !report.victimMaster)
                    return;
                // The check on the victim's body index limits this handler to Halcyonite deaths.
                if (report.victimBody.bodyIndex != halcyoniteBodyIndex)
                    return;

                // Only Halcyonites marked by OnShrineSpawnedMonster count, so Halcyonites from
                // other sources never unlock the teleporter.
                var spawnMarker = report.victimMaster.GetComponent<HalcyonShrineSpawn>();
                if (!spawnMarker)
                    return;

                // The stored gilded flag covers a body that lost its affix before dying; the live
                // check covers a death before BuffWhenReady ran.
                if (spawnMarker.gilded || IsGilded(report.victimBody))
                {
                    shrineDefeated = true;
                    Log.LogInfo("Shrine Halcyonite defeated; teleporter unlocked.");
                }
            }
            catch (Exception ex) { Log.LogError(ex); }
        }

        // ---------- Stage 5 thousand-cut instakill ----------

        private static void SnapCurse(CharacterBody b) { if (b && RoR2Content.Buffs.PermanentCurse) if (!curseSnap.ContainsKey(b)) curseSnap[b] = b.GetBuffCount(RoR2Content.Buffs.PermanentCurse); }
        /// <summary>
        /// Removes the snapshot taken in the prefix and, if PermanentCurse rose during the damage
        /// call, sets it back to the snapshot count; a lower count is left as it is.
        /// </summary>
        private static void RestoreCurse(HealthComponent hc) { try { var b = hc ? hc.body : null; if (!b || !curseSnap.TryGetValue(b, out int v)) return; curseSnap.Remove(b); if (b.GetBuffCount(RoR2Content.Buffs.PermanentCurse) > v) b.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, v); } catch { } }
        /// <summary>
        /// Runs after every damage call, and returns at once when the body has no snapshot.
        /// </summary>
        private static void CursePostfix(HealthComponent __instance) { RestoreCurse(__instance); }

        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null || !__instance || !Stage5Instakill.Value)
                return;

            try
            {
                if (!damageInfo.attacker)
                    return;
                var victim = __instance.body;
                if (!victim || !victim.teamComponent || victim.teamComponent.teamIndex != TeamIndex.Player)
                    return;

                var att = damageInfo.attacker.GetComponent<CharacterBody>();
                // Only a Halcyonite whose master carries a stage-5 shrine marker can trigger the
                // instakill; a body hitting itself is ignored.
                if (!att || att == victim || att.bodyIndex != halcyoniteBodyIndex || !att.master)
                    return;
                var marker = att.master.GetComponent<HalcyonShrineSpawn>();
                if (!marker || !marker.stage5)
                    return;

                // Keep i-frames / immunity intact.
                if (victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victim.HasBuff(RoR2Content.Buffs.Immune))
                {
                    // Rejecting the hit keeps invincible or immune players from taking any damage
                    // from it.
                    damageInfo.rejected = true;
                    return;
                }

                // The curse count is captured before the oversized hit so that the postfix can
                // undo any curse that hit adds.
                SnapCurse(__instance.body);

                // Example: with a full combined health of 500, damage becomes at least 1,005,000;
                // a larger incoming value is kept.
                damageInfo.damage = Mathf.Max(damageInfo.damage, __instance.fullCombinedHealth * 10f + 1e6f);
                damageInfo.damageType.damageType |= DamageType.BypassArmor | DamageType.BypassBlock | DamageType.BypassOneShotProtection;
                damageInfo.damageType.damageType &= ~DamageType.VoidDeath;
            }
            catch (Exception ex) { Log.LogWarning(ex.Message); }
        }

        // ---------- Buffing ----------


        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            // With no setter available, damage multipliers are skipped entirely.
            if (setDamage == null || !__instance || !__instance.master)
                return;
            var marker = __instance.master.GetComponent<HalcyonBuffed>();
            // This postfix runs after each recalculation, so the multiplier is applied to freshly
            // computed damage every time and never compounds. Example: base 20 with a multiplier
            // of 3 gives 60, and the next recalculation gives 60 again.
            if (marker && Mathf.Abs(marker.damageMult - 1f) > 0.0001f)
                setDamage(__instance, __instance.damage * marker.damageMult);
        }

        private static void ShrineStartPostfix(HalcyoniteShrineInteractable __instance)
        {
            if (!NetworkServer.active || !__instance)
                return;

            // Both of the shrine's directors are read by reflection; if a field is missing, the
            // result is null, which Hook ignores.
            Hook(AccessTools.Field(typeof(HalcyoniteShrineInteractable), "combatDirector")?.GetValue(__instance) as CombatDirector);
            Hook(AccessTools.Field(typeof(HalcyoniteShrineInteractable), "activationDirector")?.GetValue(__instance) as CombatDirector);
        }

        private static void Hook(CombatDirector director)
        {
            // The null check on onSpawnedServer keeps AddListener from being called on a director
            // that has no event.
            if (!director || director.onSpawnedServer == null)
                return;
            director.onSpawnedServer.AddListener(OnShrineSpawnedMonster);
        }

        private static void OnShrineSpawnedMonster(GameObject masterObject)
        {
            if (!masterObject)
                return;

            // The marker is added only once, and stage5 is fixed by the stage position at the
            // moment of spawning.
            if (!masterObject.GetComponent<HalcyonShrineSpawn>())
            {
                var marker = masterObject.AddComponent<HalcyonShrineSpawn>();
                marker.stage5 = StagePos() == 4;
            }

            // The buff is deferred to a coroutine on the plugin instance instead of being applied
            // inside the spawn callback.
            Instance.StartCoroutine(BuffWhenReady(masterObject));
        }

        private static IEnumerator BuffWhenReady(GameObject masterObject)
        {
            // The half-second wait means the body, inventory and Gilded status are inspected after
            // the delay, not at spawn.
            yield return new WaitForSeconds(0.5f);

            if (!masterObject)
                yield break;

            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master || !master.inventory)
                yield break;

            CharacterBody body = master.GetBody();
            if (!body || body.bodyIndex != halcyoniteBodyIndex)
                yield break;

            bool isGilded = IsGilded(body);
            // Remember Gilded even when the buff multiplier is disabled, so teleporter unlock still works.
            var spawnMarker = master.GetComponent<HalcyonShrineSpawn>();
            // The gilded flag is stored on the marker so OnDeath can still unlock even if the buff
            // below is skipped.
            if (spawnMarker && isGilded) spawnMarker.gilded = true;

            if (!BuffEnabled.Value)
                yield break;
            if (GildedOnly.Value && !isGilded)
                yield break;
            // A HalcyonBuffed component means this master was already buffed, which prevents
            // stacking HP items twice.
            if (master.GetComponent<HalcyonBuffed>())
                yield break;

            var marker = master.gameObject.AddComponent<HalcyonBuffed>();

            // Max health via BoostHp items.
            int hpStacks = Mathf.Max(0, Mathf.RoundToInt((HealthMultiplier.Value - 1f) * 10f));
            if (hpStacks > 0)
                master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hpStacks);

            // Damage is applied directly AFTER RecalculateStats so Nemesis/BoostDamage can't clobber it.
            float before = body.damage;
            // Negative multipliers are clamped to 0.
            marker.damageMult = Mathf.Max(0f, DamageMultiplier.Value);
            // Recalculating runs RecalculateStatsPostfix, which applies the newly set damage
            // multiplier.
            body.RecalculateStats();

            Log.LogInfo("Buffed shrine Halcyonite: +" + (hpStacks * 10) + "% HP, damage " + before + " -> " + body.damage + " (x" + marker.damageMult + ").");
        }
    }

    /// <summary>
    /// Marker added to shrine-spawned masters: stage5 is set at spawn, and gilded is set later by
    /// BuffWhenReady.
    /// </summary>
    public class HalcyonShrineSpawn : MonoBehaviour
    {
        public bool stage5;
        public bool gilded;
    }

    /// <summary>
    /// The default of 1 makes RecalculateStatsPostfix a no-op until BuffWhenReady sets the real
    /// multiplier.
    /// </summary>
    public class HalcyonBuffed : MonoBehaviour
    {
        public float damageMult = 1f;
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Local declaration of an attribute the runtime looks up by name; assembly-level uses name an
    /// assembly whose non-public members may be accessed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) => AssemblyName = assemblyName;
        public string AssemblyName { get; }
    }
}

/*
 * Changes each configured stage's teleporter boss and its teleporter drops. Awake adds one
 * StageRule per stage to the static rules list. It then patches the boss director's boss pick and
 * BossGroup.DropRewards. Both patches find the current stage's rule by scene name. Spawn cards
 * load in the background into rule.card, so a boss is only forced once its card has loaded. Bodies
 * of the Lurid Basilica scavengers start a coroutine that marks their BossGroup with
 * SanctumBossMarker. The drop patch reads that marker to double the rewards once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace StageBosses
{
    /// <summary>
    /// Marker component that MarkSanctumGroup adds to a sanctum scavenger's BossGroup.
    /// DropRewardsPrefix sets applied so the reward count is doubled only on the first DropRewards
    /// call for that group.
    /// </summary>
    public class SanctumBossMarker : MonoBehaviour
    {
        public bool applied;
    }

    [BepInPlugin("custom.StageBosses", "StageBosses", "1.1.0")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public class StageBossesPlugin : BaseUnityPlugin
    {
        public const string QualityGUID = "com.Gorakh.ItemQualities";

        internal static StageBossesPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        static ConfigEntry<bool> noHordes, sanctumDoubleReds;

        /// <summary>
        /// Settings for one stage, matched by any of its scene names. A null bossEnabled or
        /// dropsEnabled entry means that stage never gets the matching feature, because both
        /// patches treat null as off.
        /// </summary>
        class StageRule
        {
            public string[] scenes;
            public ConfigEntry<bool> bossEnabled;
            public ConfigEntry<bool> dropsEnabled;
            public string cardPath;
            /// <summary>
            /// Stays null until the Addressables load completes, and SetNextSpawnAsBossPostfix
            /// skips boss forcing while it is null.
            /// </summary>
            public CharacterSpawnCard card;
            public string[] items;
            /// <summary>
            /// When true, drops cycle through items in order from a random start instead of picking
            /// each drop at random.
            /// </summary>
            public bool alternate;
            /// <summary>
            /// When set, DropRewardsPrefix builds the drop pool from this tier and ignores items.
            /// </summary>
            public ConfigEntry<string> tierDrop;
            /// <summary>
            /// A value of -1 leaves pickups unchanged; any other value is passed to the Quality
            /// plugin as its tier enum.
            /// </summary>
            public int qualityTier = -1;
        }
        /// <summary>
        /// Order matters. RuleForScene returns the first rule that matches, and AddTierRule changes
        /// whichever rule was added last.
        /// </summary>
        static readonly List<StageRule> rules = new List<StageRule>();

        void Awake()
        {
            Instance = this;
            Log = Logger;
            noHordes = Config.Bind("General", "DisableHordeOfMany", true, "The teleporter boss is never a Horde of Many on any stage.");
            sanctumDoubleReds = Config.Bind("LuridBasilica", "DoubleRedDrops", true, "The special scavenger boss in Lurid Basilica (sanctum) drops two red items per player instead of one.");

            // Arguments are the config section, scene names, spawn card path, item names,
            // alternate flag, quality tier, then the boss and drop descriptions. A null
            // description creates no config entry for that feature.
            AddRule("AbyssalDepths", new[] { "dampcavesimple" }, "RoR2/Base/MagmaWorm/cscMagmaWorm.asset", new[] { "FireballsOnHit" }, false, -1,
                "Magma Worm teleporter boss", "Molten Perforator teleporter drops");

            AddRule("SunderedGrove", new[] { "rootjungle" }, "RoR2/Base/Vagrant/cscVagrant.asset", new[] { "NovaOnLowHealth" }, false, 0,
                "Wandering Vagrant teleporter boss", "Genesis Loop teleporter drops (Uncommon quality if Quality is installed)");

            AddRule("RepurposedCrater", new[] { "repurposedcrater" }, "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset",
                new[] { "ExtraEquipment", "RoboBallBuddy" }, true, -1,
                "Solus Control Unit teleporter boss", "Functional Coupler and Empathy Cores teleporter drops (alternating)");

            AddRule("SunkenTombs", new[] { "sunkentombs_wormsworms" }, "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset",
                new[] { "ChainLightningVoid", "MissileVoid", "BearVoid" }, false, -1,
                "Void Devastator teleporter boss", "Polylute / Plasma Shrimp / Safer Spaces teleporter drops (random per drop)");

            // The empty item list is never used here, because the AddTierRule call right after
            // makes drops come from the tier.
            AddRule("StagnantPipeworks", new[] { "swampybog_winslow" }, "RoR2/Base/Scav/cscScav.asset", new string[0], false, -1,
                "Scavenger teleporter boss (bag drop unchanged)", "Red (legendary) item teleporter drops");
            AddTierRule("StagnantPipeworks", "Tier3");

            // No card path and no boss description: these stages only get guaranteed drops.
            AddRule("SirensCall", new[] { "shipgraveyard" }, null, new string[0], false, -1, null, "Meal item teleporter drops");
            AddTierRule("SirensCall", "FoodTier");
            AddRule("ConduitCanyon", new[] { "conduitcanyon" }, null, new string[0], false, -1, null, "Meal item teleporter drops");
            AddTierRule("ConduitCanyon", "FoodTier");
            AddRule("LucidBasilica", new[] { "sanctum" }, null, new string[0], false, -1, null, "Hallowed item teleporter drops");
            AddTierRule("LucidBasilica", "Cursed");

            AddRule("Tropics", new[] { "tropics_wormsworms", "tropicsnight_wormsworms" }, "RoR2/Base/ElectricWorm/cscElectricWorm.asset",
                new[] { "LightningStrikeOnHit" }, false, -1, "Overloading Worm teleporter boss (Sunset and Midnight Tropics)",
                "Charged Perforator teleporter drops");

            // A postfix on SetNextSpawnAsBoss changes the boss the director has just picked. A
            // prefix on DropRewards can replace the whole reward drop.
            Harmony harmony = new Harmony("custom.StageBosses");
            harmony.Patch(
                AccessTools.Method(typeof(CombatDirector), "SetNextSpawnAsBoss"),
                postfix: new HarmonyMethod(typeof(StageBossesPlugin), nameof(SetNextSpawnAsBossPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(BossGroup), "DropRewards"),
                prefix: new HarmonyMethod(typeof(StageBossesPlugin), nameof(DropRewardsPrefix)));
            // Every body start goes through OnBodyStart, which watches for the sanctum scavengers.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
        }

        void AddRule(string section, string[] scenes, string cardPath, string[] items, bool alternate, int quality,
            string bossDesc, string dropDesc)
        {
            StageRule r = new StageRule();
            r.scenes = scenes;
            r.cardPath = cardPath;
            r.items = items;
            r.alternate = alternate;
            r.qualityTier = quality;
            // Every section uses the same key names, so the section name is what tells the stages
            // apart.
            r.bossEnabled = bossDesc == null ? null : Config.Bind(section, "GuaranteeBoss", true, bossDesc);
            r.dropsEnabled = dropDesc == null ? null : Config.Bind(section, "GuaranteeDrops", true, dropDesc);
            // The lambda captures r, so the loaded card ends up on this rule whenever loading
            // finishes.
            if (cardPath != null) Addressables.LoadAssetAsync<CharacterSpawnCard>(cardPath).Completed += handle => r.card = handle.Result;
            rules.Add(r);
        }

        void AddTierRule(string section, string tier)
        {
            // Must run right after the AddRule for the same stage. If rules were empty, indexing
            // would throw.
            StageRule r = rules[rules.Count - 1];
            r.tierDrop = Config.Bind(section, "DropTier", tier, "Item tier the teleporter drops (Tier1, Tier2, Tier3, Boss, Lunar, VoidTier1-3, FoodTier = meals, Cursed = hallowed, ...). Items not normally available in the run are only used if the tier has no available items.");
        }

        /// <summary>
        /// Returns pickups for a tier name, matched without regard to case. An unknown name logs an
        /// error and returns an empty pool, which makes DropRewardsPrefix leave the normal drop
        /// alone.
        /// </summary>
        static List<PickupIndex> TierPool(string tierName)
        {
            List<PickupIndex> pool = new List<PickupIndex>();
            ItemTier tier;
            try { tier = (ItemTier)Enum.Parse(typeof(ItemTier), tierName.Trim(), true); }
            catch { Log.LogError("Unknown item tier: " + tierName); return pool; }
            // For Tier3, the run's own available red drop list is used directly whenever it has
            // entries.
            if (tier == ItemTier.Tier3 && Run.instance.availableTier3DropList != null && Run.instance.availableTier3DropList.Count > 0)
                return new List<PickupIndex>(Run.instance.availableTier3DropList);
            List<PickupIndex> all = new List<PickupIndex>();
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                // Skips null, other-tier, hidden and index-less items, then names containing
                // "Consumed" and items without a name token.
                if (!def || def.tier != tier || def.hidden || def.itemIndex == ItemIndex.None) continue;
                if (def.name.IndexOf("Consumed", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (string.IsNullOrEmpty(def.nameToken)) continue;
                PickupIndex pi = PickupCatalog.FindPickupIndex(def.itemIndex);
                if (pi == PickupIndex.none) continue;
                all.Add(pi);
                bool avail = true;
                // If the availability check throws, the item counts as available.
                try { avail = Run.instance.availableItems.Contains(def.itemIndex); } catch { }
                if (avail) pool.Add(pi);
            }
            // Available items are preferred. If none of the tier are available, every item of the
            // tier that passed the filters is used instead.
            return pool.Count > 0 ? pool : all;
        }

        static string SceneName()
        {
            SceneDef sd = SceneCatalog.mostRecentSceneDef;
            // Falls back to an empty name when no scene has been recorded.
            return sd ? sd.cachedName : string.Empty;
        }
        static StageRule RuleForScene()
        {
            string scene = SceneName();
            // Returns null when no rule lists the scene.
            return rules.FirstOrDefault(r => r.scenes.Contains(scene));
        }

        /// <summary>
        /// Follows the chain spawn card → master prefab → body prefab → isChampion. Any missing
        /// link or any exception counts as not a champion.
        /// </summary>
        static bool IsChampion(DirectorCard card)
        {
            try
            {
                SpawnCard sc = card != null ? card.GetSpawnCard() : null;
                if (!sc || !sc.prefab) return false;
                CharacterMaster cm = sc.prefab.GetComponent<CharacterMaster>();
                if (!cm || !cm.bodyPrefab) return false;
                CharacterBody cb = cm.bodyPrefab.GetComponent<CharacterBody>();
                return cb && cb.isChampion;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs only on the server and only for the teleporter's own boss director. A loaded,
        /// enabled forced card wins. Otherwise, if noHordes is on and the director's current card
        /// is not a champion, it is swapped for a random available champion card from the
        /// director's selection.
        /// </summary>
        static void SetNextSpawnAsBossPostfix(CombatDirector __instance)
        {
            try
            {
                if (!NetworkServer.active) return;
                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (!tp || tp.bossDirector != __instance) return;
                StageRule rule = RuleForScene();

                if (rule != null && rule.bossEnabled != null && rule.bossEnabled.Value && rule.card)
                {
                    __instance.OverrideCurrentMonsterCard(new DirectorCard { spawnCard = rule.card, selectionWeight = 1 });
                    EnsureAffordable(__instance, rule.card);
                    Log.LogInfo("Teleporter boss forced to " + rule.card.name);
                    return;
                }

                if (noHordes.Value)
                {
                    // currentMonsterCard is read through reflection. A missing field gives null,
                    // which IsChampion treats as not a champion, so a replacement is sought.
                    object cur = AccessTools.Field(typeof(CombatDirector), "currentMonsterCard")?.GetValue(__instance);
                    if (!IsChampion(cur as DirectorCard))
                    {
                        WeightedSelection<DirectorCard> sel = null;
                        // The final selection method is tried first; the monsterCardsSelection
                        // field is used if it returns nothing.
                        MethodInfo mi = AccessTools.Method(typeof(CombatDirector), "GetFinalMonsterCardSelection");
                        if (mi != null) sel = mi.Invoke(__instance, null) as WeightedSelection<DirectorCard>;
                        if (sel == null) sel = AccessTools.Field(typeof(CombatDirector), "monsterCardsSelection")?.GetValue(__instance) as WeightedSelection<DirectorCard>;
                        List<DirectorCard> champs = new List<DirectorCard>();
                        if (sel != null)
                        {
                            for (int i = 0; i < sel.Count; i++)
                            {
                                DirectorCard dc = sel.choices[i].value;
                                if (dc != null && IsChampion(dc) && dc.IsAvailable()) champs.Add(dc);
                            }
                        }
                        if (champs.Count > 0)
                        {
                            DirectorCard pick = champs[UnityEngine.Random.Range(0, champs.Count)];
                            __instance.OverrideCurrentMonsterCard(pick);
                            EnsureAffordable(__instance, pick.GetSpawnCard());
                            Log.LogInfo("Horde of Many replaced with " + pick.GetSpawnCard().name);
                        }
                        else
                        {
                            Log.LogWarning("Horde of Many could not be replaced: no champion available on this stage.");
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Raises the director's credit to 110% of the card's cost when it is below that, and never
        /// lowers it. Example: a cost of 600 sets the credit to 660 if it was under 660.
        /// </summary>
        static void EnsureAffordable(CombatDirector director, SpawnCard card)
        {
            if (!director || !card) return;
            float cost = card.directorCreditCost * 1.1f;
            if (director.monsterCredit < cost)
            {
                Log.LogInfo("Boss director credit raised from " + director.monsterCredit + " to " + cost + " for " + card.name);
                director.monsterCredit = cost;
            }
        }

        static PickupIndex ItemPickup(string name)
        {
            ItemIndex ii = ItemCatalog.FindItemIndex(name);
            return ii == ItemIndex.None ? PickupIndex.none : PickupCatalog.FindPickupIndex(ii);
        }

        // Quality optional dependency: returns the quality variant of the pickup, or the original if unavailable
        static PickupIndex ToQuality(PickupIndex idx, int tier)
        {
            // The pickup is returned unchanged for a negative tier, when the Quality plugin is not
            // loaded, or for PickupIndex.none.
            if (tier < 0 || !Chainloader.PluginInfos.ContainsKey(QualityGUID) || idx == PickupIndex.none) return idx;
            try
            {
                // The Quality types are found by name at runtime, so this assembly needs no
                // compile-time reference to that plugin.
                Type catalog = Type.GetType("ItemQualities.QualityCatalog, ItemQualities");
                Type qtype = Type.GetType("ItemQualities.QualityTier, ItemQualities");
                MethodInfo mi = catalog?.GetMethod("GetPickupIndexOfQuality", new Type[] { typeof(PickupIndex), qtype });
                return mi != null ? (PickupIndex)mi.Invoke(null, new object[] { idx, Enum.ToObject(qtype, tier) }) : idx;
            }
            catch (Exception e) { Log.LogError(e); return idx; }
        }

        /// <summary>
        /// Uses participatingPlayerCount through reflection, else the count of player controllers.
        /// Either way the result is at least 1.
        /// </summary>
        static int PlayerCount()
        {
            try
            {
                PropertyInfo pi = AccessTools.Property(typeof(Run), "participatingPlayerCount");
                if (pi != null) return Math.Max(1, (int)pi.GetValue(Run.instance, null));
            }
            catch { }
            return Math.Max(1, PlayerCharacterMasterController.instances.Count);
        }

        /// <summary>
        /// Scales by player count unless the field can be read and is false.
        /// </summary>
        static bool ScaleByPlayers(BossGroup group)
        {
            try { FieldInfo fi = AccessTools.Field(typeof(BossGroup), "scaleRewardsByPlayerCount"); if (fi != null) return (bool)fi.GetValue(group); }
            catch { }
            return true;
        }

        static Transform DropPosition(BossGroup group)
        {
            try { FieldInfo fi = AccessTools.Field(typeof(BossGroup), "dropPosition"); if (fi != null) return fi.GetValue(group) as Transform; }
            catch { }
            return null;
        }

        /// <summary>
        /// Returning true lets the original DropRewards run; returning false replaces it.
        /// </summary>
        static bool DropRewardsPrefix(BossGroup __instance)
        {
            try
            {
                if (!NetworkServer.active || !__instance || !Run.instance) return true;

                SanctumBossMarker marker = __instance.GetComponent<SanctumBossMarker>();
                if (marker && !marker.applied && sanctumDoubleReds.Value)
                {
                    marker.applied = true;
                    int bonus = __instance.bonusRewardCount;
                    // Doubles the total reward count of 1 + bonus. Example: bonus 0 becomes 1 (2
                    // rewards), and bonus 2 becomes 5 (6 rewards). The vanilla drop then runs with
                    // the new count.
                    __instance.bonusRewardCount = 2 * (bonus + 1) - 1;
                    Log.LogInfo("Lurid Basilica scavenger rewards doubled.");
                    return true;
                }

                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (!tp || tp.bossGroup != __instance) return true;
                StageRule rule = RuleForScene();
                if (rule == null || rule.dropsEnabled == null || !rule.dropsEnabled.Value) return true;

                // A tier rule takes precedence over the fixed item names. Names that fail to
                // resolve are dropped from the pool.
                List<PickupIndex> pool = rule.tierDrop != null
                    ? TierPool(rule.tierDrop.Value)
                    : rule.items.Select(ItemPickup).Where(p => p != PickupIndex.none).ToList();
                if (pool.Count == 0) { Log.LogWarning("No items for teleporter drop pool on " + SceneName()); return true; }

                int scale = ScaleByPlayers(__instance) ? PlayerCount() : 1;
                // Example: 3 players with bonusRewardCount 1 give 3 × 2 = 6 drops. A negative
                // bonus counts as 0.
                int total = scale * (1 + Math.Max(0, __instance.bonusRewardCount));

                Transform dp = DropPosition(__instance);
                Vector3 point = dp ? dp.position : tp.transform.position + Vector3.up * 3f;
                // Droplets fan out evenly around the vertical axis. With 6 drops, each launch is
                // rotated 60° from the one before.
                float angle = 360f / total;
                Vector3 force = Vector3.up * 20f + (dp ? dp.forward : Vector3.forward) * 2f;
                Quaternion rotation = Quaternion.AngleAxis(angle, Vector3.up);

                int startIndex = UnityEngine.Random.Range(0, pool.Count);
                for (int i = 0; i < total; i++)
                {
                    // When alternating with 2 items and a start of 1, the drops use indices 1, 0,
                    // 1, 0, and so on.
                    PickupIndex idx = rule.alternate ? pool[(startIndex + i) % pool.Count] : pool[UnityEngine.Random.Range(0, pool.Count)];
                    idx = ToQuality(idx, rule.qualityTier);
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(idx), point, force, false, false);
                    force = rotation * force;
                }
                Log.LogInfo("Teleporter dropped " + total + " guaranteed item(s) on " + SceneName());
                // Returns false so the original DropRewards adds no drops of its own.
                return false;
            }
            catch (Exception e) { Log.LogError(e); return true; }
        }

        static readonly string[] sanctumScavs = { "ScavSanctum1Body", "ScavSanctum2Body", "ScavSanctum3Body" };
        void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;
            // Only bodies whose catalog name is one of the three sanctum scavengers start the
            // search for a boss group.
            if (BodyCatalog.GetBodyName(body.bodyIndex) is string name && sanctumScavs.Contains(name))
                StartCoroutine(MarkSanctumGroup(body));
        }
        /// <summary>
        /// Checks every 0.5 s, up to 20 times (about 10 s), for the BossGroup that holds the body.
        /// It stops early if the body is destroyed, the lookup throws, or a group is found.
        /// </summary>
        System.Collections.IEnumerator MarkSanctumGroup(CharacterBody body)
        {
            for (int i = 0; i < 20 && body; i++)
            {
                yield return new WaitForSeconds(0.5f);
                if (!body) yield break;
                BossGroup group = null;
                try
                {
                    MethodInfo findBossGroup = AccessTools.Method(typeof(BossGroup), "FindBossGroup");
                    if (findBossGroup != null) group = findBossGroup.Invoke(null, new object[] { body }) as BossGroup;
                }
                catch (Exception e) { Log.LogError(e); yield break; }
                if (group)
                {
                    // Several scavengers can share one group, so a marker is only added if the
                    // group has none yet.
                    if (!group.GetComponent<SanctumBossMarker>()) group.gameObject.AddComponent<SanctumBossMarker>();
                    Log.LogInfo("Tracking Lurid Basilica scavenger boss group.");
                    yield break;
                }
            }
        }
    }
}

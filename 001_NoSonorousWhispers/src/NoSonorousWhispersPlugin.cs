using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NoSonorousWhispers
{
    // Ban Sonorous Whispers (DLC2 ItemDropChanceOnKill) from EVERYTHING. Purges every
    // item-parented copy: crafting recipes, shops, monster inventories, loot rolls, and
    // command choices, so the item becomes immaterial.

    [BepInPlugin("custom.NoSonorousWhispers", "NoSonorousWhispers", "1.0.0")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public class NoSonorousWhispersPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        // Banned item index -> quality tier it was counted at (-1 = plain). Only that exact
        // tiered copy is removed; other tiers of the same base item stay fully droppable.
        private static readonly Dictionary<ItemIndex, int> bannedItems = new Dictionary<ItemIndex, int>();
        // Every pickup of a banned item: the plain pickup plus the quality pickups of the
        // parent, i.e. every in-game way the item can be obtained.
        private static readonly HashSet<PickupIndex> bannedPickups = new HashSet<PickupIndex>();
        /// <summary>
        /// Set only after a complete Resolve. IsBanned calls Resolve lazily while this is false.
        /// </summary>
        private static bool resolved;

        // ItemQualities reflection (resolved softly, never a hard reference)
        private static MethodInfo qGetItemOfQuality;
        private static MethodInfo qGetPickupOfQuality;
        private static Type qTierType;

        /// <summary>
        /// Unseeded, so replacement picks do not follow the run seed.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        // Recipe tables and RecipeEntry / IngredientSlotEntry members on CraftableCatalog,
        // reached through field reflection.
        private static readonly FieldInfo fAllRecipes =
            AccessTools.Field(typeof(CraftableCatalog), "allRecipes");
        private static readonly FieldInfo fCraftableDefs =
            AccessTools.Field(typeof(CraftableCatalog), "craftableDefs");
        private static readonly FieldInfo fIngredientTable =
            AccessTools.Field(typeof(CraftableCatalog), "pickupToIngredientSearchTable");
        private static readonly FieldInfo fResultTable =
            AccessTools.Field(typeof(CraftableCatalog), "resultToRecipeSearchTable");
        private static readonly FieldInfo fEntryResult =
            AccessTools.Field(typeof(CraftableCatalog.RecipeEntry), "result");
        private static readonly FieldInfo fEntrySlots =
            AccessTools.Field(typeof(CraftableCatalog.RecipeEntry), "possibleIngredients");
        private static readonly FieldInfo fSlotPickups =
            AccessTools.Field(typeof(CraftableCatalog.IngredientSlotEntry), "pickups");

        private void Awake()
        {
            Log = Logger;
            var harmony = new Harmony("custom.NoSonorousWhispers");

            // run drop lists: often built after load, so Run hook + load + run start.
            Postfix(harmony, AccessTools.Method(typeof(Run), "BuildDropTable"), nameof(BuildDropTablePostfix));

            Prefix(harmony, AccessTools.Method(typeof(GenericPickupController), "CreatePickup"), nameof(CreatePickupPrefix));
            Prefix(harmony, AccessTools.Method(typeof(PickupPickerController), "SetOptionsServer"), nameof(PickerOptionsPrefix));
            Prefix(harmony, AccessTools.Method(typeof(PickupPickerController), "SetOptionsInternal"), nameof(PickerOptionsPrefix));

            // Shops / terminals: swap a banned pickup on whichever SetPickup path the shop uses.
            foreach (var m in typeof(ShopTerminalBehavior).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var prms = m.GetParameters();
                // Both overload shapes are matched by first-parameter type, so whichever path a
                // shop uses gets swapped.
                if (m.Name == "SetPickupIndex" && prms.Length > 0 && prms[0].ParameterType == typeof(PickupIndex))
                    Prefix(harmony, m, nameof(ShopPickupIndexPrefix));
                else if (m.Name == "SetPickup" && prms.Length > 0 && prms[0].ParameterType == typeof(UniquePickup))
                    Prefix(harmony, m, nameof(ShopUniquePickupPrefix));
            }

            // monster/player actually RECEIVING the item (loot-table inclusion isn't
            // guaranteed enforced, but GrantItem-style calls are the single choke point).
            foreach (var m in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var prms = m.GetParameters();
                // Every Inventory method whose name starts with GiveItem and whose first parameter
                // is an ItemIndex is hooked, not just one overload.
                if (m.Name.StartsWith("GiveItem", StringComparison.Ordinal) && prms.Length > 0 && prms[0].ParameterType == typeof(ItemIndex))
                    Prefix(harmony, m, nameof(GiveItemPrefix));
            }

            // material forging AND the "material on my item → its crafted variant" prompt are both
            // craftableCatalog recipe queries, so postfix the static CraftableCatalog family
            // and filter whatever they return.
            var catalog = typeof(CraftableCatalog);
            Postfix(harmony, AccessTools.Method(catalog, "Init"), nameof(PurgeCraftingPostfix));
            Postfix(harmony, AccessTools.Method(catalog, "SetCraftableDefs"), nameof(PurgeCraftingPostfix));
            foreach (var query in new[] { "FindApplicableRecipesByIngredients", "FindRecipesThatCanAcceptIngredients", "FindAllRelatedRecipes", "GetAllRecipes" })
                Postfix(harmony, AccessTools.Method(catalog, query), nameof(FilterRecipeArrayPostfix));

            // Catalogs initialise AFTER plugins Awake and the forging tables are built after
            // that, so register, Resolve at load, and purge crafting once that's done
            RoR2.RoR2Application.onLoad += new Action(delegate() { Resolve(); PurgeCrafting(); });
            // Order matters here: the ban sets are resolved first, then crafting is purged, then
            // the run's drop lists are purged.
            Run.onRunStartGlobal += delegate(Run run) { Resolve(); PurgeCrafting(); PurgeRun(run); };
        }

        private void Prefix(Harmony h, MethodBase m, string name)
        {
            // A missing target is logged and skipped, so one absent method does not stop the
            // remaining hooks from being applied.
            if (m == null) { Log.LogWarning("Hook target missing for " + name); return; }
            try { h.Patch(m, prefix: new HarmonyMethod(typeof(NoSonorousWhispersPlugin), name)); }
            catch (Exception e) { Log.LogError("Hook failed " + m.DeclaringType + "." + m.Name + ": " + e.Message); }
        }

        private void Postfix(Harmony h, MethodBase m, string name)
        {
            if (m == null) { Log.LogWarning("Hook target missing for " + name); return; }
            try { h.Patch(m, postfix: new HarmonyMethod(typeof(NoSonorousWhispersPlugin), name)); }
            catch (Exception e) { Log.LogError("Hook failed " + m.DeclaringType + "." + m.Name + ": " + e.Message); }
        }

        // Populate the ban set once everything (incl. ItemQualities' items) exists.
        private static void Resolve()
        {
            try
            {
                var def = DLC2Content.Items.ItemDropChanceOnKill;
                if (def == null || def.itemIndex == ItemIndex.None) return;
                // Returns early only once resolved and more than one item is banned. While only
                // the plain item is banned, each call clears and rebuilds both sets, so quality
                // copies registered later still get picked up.
                if (resolved && bannedItems.Count > 1) return;
                bannedItems.Clear(); bannedPickups.Clear();

                Ban(def.itemIndex, -1);

                // Ban the item at EVERY in-game obtainment: the plain pickup PLUS the
                // quality copies of the parent (ItemQualities). The item becomes
                // pickup-immaterial wherever it can drop, shop, or be crafted.
                var qType = AccessTools.TypeByName("ItemQualities.QualityCatalog");
                qTierType = AccessTools.TypeByName("ItemQualities.QualityTier");
                if (qType != null && qTierType != null)
                {
                    qGetItemOfQuality = AccessTools.Method(qType, "GetItemIndexOfQuality", new[] { typeof(ItemIndex), qTierType });
                    qGetPickupOfQuality = AccessTools.Method(qType, "GetPickupIndexOfQuality", new[] { typeof(PickupIndex), qTierType });
                    if (qGetItemOfQuality != null)
                    {
                        // Tier values 0 through 3 are tried in turn. A tier that throws, maps to
                        // None or maps back to the base item is skipped, so one bad tier does not
                        // stop the others.
                        for (int t = 0; t <= 3; t++)
                        {
                            try
                            {
                                var item = (ItemIndex)qGetItemOfQuality.Invoke(null, new object[] { def.itemIndex, Enum.ToObject(qTierType, t) });
                                if (item != ItemIndex.None && item != def.itemIndex) Ban(item, t);
                            }
                            catch { }
                        }
                    }
                }

                // Defensive name-prefix net for any other parented copy not caught above.
                foreach (var itemDef in ItemCatalog.allItemDefs)
                {
                    if (!itemDef || itemDef.itemIndex == ItemIndex.None) continue;
                    if (bannedItems.ContainsKey(itemDef.itemIndex)) continue;
                    if (itemDef.name == null) continue;
                    // Ordinal, case-insensitive prefix match. Copies caught here are stored at -1,
                    // so their replacements never get a quality tier applied.
                    if (itemDef.name.StartsWith("ItemDropChanceOnKill", StringComparison.OrdinalIgnoreCase))
                        Ban(itemDef.itemIndex, -1);
                }

                resolved = true;
                Log.LogInfo("Banned " + bannedItems.Count + " Sonorous Whispers item(s).");
            }
            catch (Exception e) { Log.LogError(e); }
        }

        private static void Ban(ItemIndex idx, int quality)
        {
            bannedItems[idx] = quality;
            // The pickup is added only when the catalog has one. The item index is banned
            // regardless, so grants are still caught.
            var p = PickupCatalog.FindPickupIndex(idx);
            if (p != PickupIndex.none) bannedPickups.Add(p);
        }

        private static bool IsBanned(PickupIndex p)
        {
            if (!resolved) Resolve();
            return p != PickupIndex.none && bannedPickups.Contains(p);
        }

        private static bool IsBanned(ItemIndex i)
        {
            if (!resolved) Resolve();
            return i != ItemIndex.None && bannedItems.ContainsKey(i);
        }

        // The run's drop list for a tier; unknown tiers fall back to the red list.
        private static List<PickupIndex> ListForTier(Run run, ItemTier tier)
        {
            // A null or destroyed run yields null, which Replacement turns into "no replacement".
            if (!run) return null;
            switch (tier)
            {
                case ItemTier.Tier1: return run.availableTier1DropList;
                case ItemTier.Tier2: return run.availableTier2DropList;
                case ItemTier.Tier3: return run.availableTier3DropList;
                case ItemTier.Boss: return run.availableBossDropList;
                case ItemTier.Lunar: return run.availableLunarItemDropList;
                case ItemTier.VoidTier1: return run.availableVoidTier1DropList;
                case ItemTier.VoidTier2: return run.availableVoidTier2DropList;
                case ItemTier.VoidTier3: return run.availableVoidTier3DropList;
                case ItemTier.VoidBoss: return run.availableVoidBossDropList;
                default: return run.availableTier3DropList;
            }
        }

        // Tier-appropriate replacement, preserving the original quality tier when possible.
        private static PickupIndex Replacement(ItemIndex banned)
        {
            try
            {
                var def = DLC2Content.Items.ItemDropChanceOnKill;
                // The replacement tier always comes from the base item's def, not from the banned
                // copy. If the def is missing, the red tier is used.
                ItemTier tier = def ? def.tier : ItemTier.Tier3;
                var list = ListForTier(Run.instance, tier);
                if (list == null) return PickupIndex.none;

                // Banned pickups are excluded from the pool. An empty pool or a missing list
                // yields PickupIndex.none, and every caller treats that as "no replacement".
                var pool = list.Where(p => !IsBanned(p)).ToList();
                if (pool.Count == 0) return PickupIndex.none;
                var pick = pool[rng.Next(pool.Count)];

                // keep quality tier if the picked default item maps to one
                int quality;
                // The tier is kept only for copies banned at tier 0 or above and only when
                // ItemQualities resolved. A -1 entry always yields the plain pick.
                if (bannedItems.TryGetValue(banned, out quality) && quality >= 0 && qGetPickupOfQuality != null)
                {
                    try
                    {
                        var swapped = (PickupIndex)qGetPickupOfQuality.Invoke(null, new object[] { pick, Enum.ToObject(qTierType, quality) });
                        // Falls back to the plain pick when the quality lookup gives none or gives
                        // a banned pickup.
                        if (swapped != PickupIndex.none && !IsBanned(swapped)) pick = swapped;
                    }
                    catch { }
                }
                return pick;
            }
            catch { return PickupIndex.none; }
        }

        private static ItemIndex ItemOf(PickupIndex p)
        {
            var def = PickupCatalog.GetPickupDef(p);
            // A pickup with no def, or one that is not an item, maps to ItemIndex.None.
            return def != null ? def.itemIndex : ItemIndex.None;
        }

        // ========================= RUN =========================

        private static void BuildDropTablePostfix(Run __instance) { PurgeRun(__instance); }

        private static void PurgeRun(Run run)
        {
            if (!run) return;
            Resolve();
            // Nothing to remove if Resolve found no item, for instance when the DLC item is
            // absent.
            if (bannedItems.Count == 0) return;
            try
            {
                // every List<PickupIndex> field on Run (covers the per-tier drop lists
                // across vanilla + DLC lunar/void)
                foreach (var fi in typeof(Run).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Matches only fields of exactly List<PickupIndex>. Other collection types on
                    // Run are handled by the index removal below.
                    if (fi.FieldType != typeof(List<PickupIndex>)) continue;
                    var list = fi.GetValue(run) as List<PickupIndex>;
                    if (list != null) list.RemoveAll(p => bannedPickups.Contains(p));
                }

                // remove by index (covers any list we didn't itemize)
                foreach (var item in bannedItems.Keys)
                {
                    try { run.availableItems.Remove(item); } catch { }
                }

                // rebuild weighted drop tables from the (now filtered) component lists
                try { RoR2.PickupDropTable.RegenerateAll(run); } catch { }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        // ========================= PICKUPS / SHOPS / LOOT =========================

        // Swap a banned pickup for its replacement before it is created; skip the drop
        // entirely when no replacement is available.
        private static bool CreatePickupPrefix(ref GenericPickupController.CreatePickupInfo createPickupInfo)
        {
            try
            {
                var p = createPickupInfo.pickupIndex;
                if (!IsBanned(p)) return true;
                PickupIndex repl = Replacement(ItemOf(p));
                // Returning false skips the original CreatePickup, so the drop vanishes instead of
                // spawning the banned item. If an exception is thrown, the original still runs.
                if (repl == PickupIndex.none) return false;

                createPickupInfo.pickupIndex = repl;
            }
            catch (Exception e) { Log.LogError(e); }
            return true;
        }

        private static void ShopPickupIndexPrefix(ref PickupIndex __0)
        {
            // When no replacement exists, the shop receives PickupIndex.none.
            if (IsBanned(__0)) __0 = Replacement(ItemOf(__0));
        }

        private static void ShopUniquePickupPrefix(ref UniquePickup __0)
        {
            if (IsBanned(__0.pickupIndex)) __0.pickupIndex = Replacement(ItemOf(__0.pickupIndex));
        }

        private static void PickerOptionsPrefix(ref PickupPickerController.Option[] __0)
        {
            if (__0 == null) return;
            // A new array is allocated only when some option is banned. The result may be empty if
            // every option was banned.
            if (__0.Any(o => IsBanned(o.pickup.pickupIndex)))
                __0 = __0.Where(o => !IsBanned(o.pickup.pickupIndex)).ToArray();
        }

        private static bool GiveItemPrefix(ref ItemIndex __0)
        {
            // Only the server swaps grants. Clients pass through untouched so they do not roll
            // their own random replacement.
            if (!NetworkServer.active || !IsBanned(__0)) return true;
            ItemIndex repl = ItemOf(Replacement(__0));
            // A replacement that is not an item (ItemOf gives None) cancels the grant entirely.
            if (repl == ItemIndex.None) return false;
            __0 = repl;
            return true;
        }

        // ========================= CRAFTING =========================

        private static void PurgeCraftingPostfix() { PurgeCrafting(); }

        // Drop any returned recipe(s) that produce or consume a banned pickup.
        // Covers interactables handing off recipe sets and both sync/async query
        // paths, since all of them run through the craftableCatalog family.
        private static void FilterRecipeArrayPostfix(ref CraftableCatalog.RecipeEntry[] __result)
        {
            // Resolve is not called here; it happens inside RecipeBanned through IsBanned.
            if (__result == null || bannedPickups.Count == 0) return;
            if (__result.Any(RecipeBanned))
                __result = __result.Where(r => !RecipeBanned(r)).ToArray();
        }

        private static bool RecipeBanned(CraftableCatalog.RecipeEntry r)
        {
            // Null entries count as banned, so filtering removes them. A reflection failure below
            // keeps the recipe.
            if (r == null) return true;
            try
            {
                if (IsBanned((PickupIndex)fEntryResult.GetValue(r))) return true;
                if (!(fEntrySlots.GetValue(r) is CraftableCatalog.IngredientSlotEntry[] slots)) return false;
                foreach (var s in slots)
                {
                    var pk = s != null ? fSlotPickups.GetValue(s) as PickupIndex[] : null;
                    if (pk == null) continue;
                    // a recipe dies if ANY slot can only be filled by banned pickups
                    // keeps borderline slots alive when mixed sources exist
                    if (pk.Length > 0 && pk.All(IsBanned)) return true;
                }
            }
            catch { }
            return false;
        }

        private static void PurgeCrafting()
        {
            Resolve();
            if (bannedPickups.Count == 0) return;
            int removed = 0;
            try
            {
                // 1) recipes whose result or any ingredient pickup is banned
                var all = fAllRecipes?.GetValue(null) as List<CraftableCatalog.RecipeEntry>;
                if (all != null)
                {
                    // Must run before step 2. Otherwise all-banned slots would be stripped to
                    // empty arrays and their recipes would survive.
                    removed += all.RemoveAll(RecipeBanned);

                    // 2) strip banned variants from slots that use MIXED sources
                    //    (slots that are banned-only were removed in step 1)
                    foreach (var r in all)
                    {
                        // Each slot's pickups array is replaced with a new filtered array rather
                        // than edited in place.
                        if (!(fEntrySlots.GetValue(r) is CraftableCatalog.IngredientSlotEntry[] slots)) continue;
                        foreach (var s in slots)
                        {
                            var pk = s != null ? fSlotPickups.GetValue(s) as PickupIndex[] : null;
                            if (pk == null) continue;
                            if (pk.Any(IsBanned))
                                fSlotPickups.SetValue(s, pk.Where(p => !IsBanned(p)).ToArray());
                        }
                    }

                    // 3) rebuild the two lookup dictionaries from the surviving set
                    var keep = new HashSet<CraftableCatalog.RecipeEntry>(all);
                    // The keep set is built after removal. Banned keys are dropped first, then
                    // every remaining list loses entries that are no longer in allRecipes.
                    foreach (var f in new[] { fIngredientTable, fResultTable })
                    {
                        var dict = f?.GetValue(null) as Dictionary<PickupIndex, List<CraftableCatalog.RecipeEntry>>;
                        if (dict == null) continue;
                        foreach (var p in bannedPickups) dict.Remove(p);
                        foreach (var kv in dict) kv.Value.RemoveAll(e => !keep.Contains(e));
                    }
                }

                // 4) strip recipes tied to the banned item from craftableDefs, so the
                //    card no longer offers it in the crafted (forged) state
                var defs = fCraftableDefs?.GetValue(null) as CraftableDef[];
                if (defs != null)
                {
                    // Null defs are dropped too. Surviving defs still have their own recipes
                    // filtered even when the array length is unchanged.
                    var newDefs = defs.Where(d => d && !IsBanned(d.itemIndex)).ToArray();
                    foreach (var cd in newDefs)
                    {
                        if (cd.recipes == null) continue;
                        cd.recipes = cd.recipes.Where(r => r == null || r.ingredients == null
                            || !r.ingredients.Any(i => i != null && IsBanned(i.pickupIndex))).ToArray();
                    }
                    if (newDefs.Length != defs.Length)
                    {
                        fCraftableDefs.SetValue(null, newDefs);
                        // The count mixes removed defs with removed recipes, so it is a total of
                        // both.
                        removed += defs.Length - newDefs.Length;
                    }
                }
            }
            catch (Exception e) { Log.LogError("Crafting purge failed: " + e); }
            if (removed > 0) Log.LogInfo("Removed " + removed + " Sonorous Whispers recipe(s).");
        }
    }
}

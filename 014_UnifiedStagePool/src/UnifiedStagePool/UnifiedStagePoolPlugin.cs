/*
 * At startup the plugin loads the five normal and five loop stage pools through Addressables and
 * hands them to StageBans. It can then merge each stage's normal and loop entries into both pools.
 * Next it adds the configured extra scenes to both pools of their stage and can point those
 * scenes' exits at the next stage's pools. Finally it logs every pool. Pools are edited by reading
 * and replacing their private entry array through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnifiedStagePool
{
    // Every stage contains both its normal and its loop variant, and the scenes that are
    // missing from your game can be added back: Reformed Altar, Treeborn Colony,
    // Conduit Canyon, or any extra scene by name.
    [BepInPlugin("custom.UnifiedStagePool", "UnifiedStagePool", "2.1.0")]
    [BepInDependency("com.ExampleAuthor.StageFilter", BepInDependency.DependencyFlags.SoftDependency)]
    public class UnifiedStagePoolPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static helpers can log; it is assigned in Awake before Apply runs.
        /// </summary>
        internal static ManualLogSource Log;

        ConfigEntry<bool> addReformedAltar, addTreebornColony, addConduitCanyon, mergeLoopVariants, routeNormalExit;
        ConfigEntry<float> addedWeight;
        ConfigEntry<string> extraStages;
        private ConfigEntry<bool> stageFilter;
        /// <summary>
        /// If this lookup fails, Raw yields empty arrays and MergeEntries and Add return early, so
        /// no pool is changed.
        /// </summary>
        static readonly FieldInfo entriesField = typeof(SceneCollection).GetField("_sceneEntries",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        void Awake()
        {
            Log = Logger;
            addReformedAltar = Config.Bind("Stages", "ReformedAltar", true, "Add Reformed Altar (lemuriantemple) to the stage 2 pool, before and after looping.");
            addTreebornColony = Config.Bind("Stages", "TreebornColony", true, "Add Treeborn Colony (habitat) and its loop variant (habitatfall) to the stage 3 pool, before and after looping.");
            addConduitCanyon = Config.Bind("Stages", "ConduitCanyon", true, "Add Conduit Canyon (conduitcanyon) to the stage 4 pool, before and after looping.");
            extraStages = Config.Bind("Stages", "ExtraStages", "", "Extra scenes as name:stage pairs, comma separated (e.g. mymap:3).");
            mergeLoopVariants = Config.Bind("Loops", "MergeLoopVariants", true, "Every stage pool contains both the normal and the loop-variant stages, before and after looping (villagenight, lakesnight, etc.).");
            addedWeight = Config.Bind("Stages", "AddedStageWeight", 1f, "Selection weight for added stages (vanilla stages are 1).");
            routeNormalExit = Config.Bind("Routes", "RouteStagesUseNormalExit", true, "Added route stages lead into the normal pool of the next stage instead of continuing their route.");
            stageFilter = Config.Bind("Stage Filter", "Enabled", true, "Adds a Stages category to the lobby (Classic and Eclipse runs) where every player, host or not, can vote stages off. It lists every stage in the pools, including Reformed Altar, Treeborn Colony, Golden Dieback, Conduit Canyon, the loop variants and modded stages. Banned stages are skipped by normal stage picks, Random stage order, Bazaar seers and the Reincarnation ritual; if every option for a pick is banned, that pick ignores the bans. The pause menu gets a Banned Stages list. This replaces the StageFilter mod: while StageFilter is installed, this category is not added. All players need this mod.");
            // Separate try blocks keep a failure in Apply from stopping StageBans.Init, and the
            // reverse.
            try { Apply(); }
            catch (Exception e) { Log.LogError(e); }
            try { StageBans.Init(stageFilter, new Harmony("custom.UnifiedStagePool")); }
            catch (Exception e) { Log.LogError("Stage filter failed to start: " + e); }
        }

        // The scene entries of a collection
        static SceneCollection.SceneEntry[] Raw(SceneCollection collection)
        {
            if (collection == null || entriesField == null) return new SceneCollection.SceneEntry[0];
            // Returns the collection's own array reference, so callers that need a stable snapshot
            // copy it with ToArray.
            return (SceneCollection.SceneEntry[])entriesField.GetValue(collection) ?? new SceneCollection.SceneEntry[0];
        }

        static T Load<T>(string path) where T : UnityEngine.Object
        {
            try
            {
                var handle = Addressables.LoadAssetAsync<T>(path);
                // Blocks until the asset is loaded; any exception becomes a warning and a null
                // result.
                return handle.WaitForCompletion();
            }
            catch (Exception e) { Log.LogWarning("Could not load " + path + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Lookup order is the fixed DLC path table, then the scene catalog, then a guessed path in
        /// each content folder. For example "mymap" tries the catalog first, then
        /// "RoR2/Base/mymap/mymap.asset" and so on through DLC4, and returns null with a warning if
        /// nothing loads.
        /// </summary>
        internal static SceneDef Scene(string name)
        {
            // Stages in DLCs
            var dlc = new Dictionary<string, string>
            {
                {"lemuriantemple", "RoR2/DLC2/lemuriantemple/lemuriantemple.asset"},
                {"habitat", "RoR2/DLC2/habitat/habitat.asset"},
                {"habitatfall", "RoR2/DLC2/habitatfall/habitatfall.asset"},
                {"conduitcanyon", "RoR2/DLC3/conduitcanyon/conduitcanyon.asset"},
            };
            if (dlc.TryGetValue(name, out var path))
            {
                var sd = Load<SceneDef>(path);
                // Unity's bool conversion is false for null and for destroyed objects, so a failed
                // table load falls through to the catalog.
                if (sd) return sd;
            }
            var found = SceneCatalog.FindSceneDef(name);
            if (found) return found;
            // Otherwise try each content folder
            foreach (var folder in new[] { "Base", "DLC1", "DLC2", "DLC3", "DLC4" })
            {
                SceneDef sd = null;
                // Unlike Load, failures here are swallowed silently so that every folder is tried.
                try { sd = Addressables.LoadAssetAsync<SceneDef>("RoR2/" + folder + "/" + name + "/" + name + ".asset").WaitForCompletion(); } catch { }
                if (sd) return sd;
            }
            Log.LogWarning("Scene not found: " + name);
            return null;
        }

        void Apply()
        {
            // The arrays are sized 6 so the index equals the stage number 1–5; index 0 is unused.
            var normal = new SceneCollection[6];
            var looped = new SceneCollection[6];
            for (int i = 1; i <= 5; i++)
            {
                normal[i] = Load<SceneCollection>("RoR2/Base/SceneGroups/sgStage" + i + ".asset");
                looped[i] = Load<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage" + i + ".asset");
            }

            // Let the Stage Filter category and the pause menu list every stage
            StageBans.normalCollections = normal;
            StageBans.loopCollections = looped;

            // Give every stage pool both the normal and the loop-variant stage (before and
            // after looping). Entries without a weight get the added stage weight.
            if (mergeLoopVariants.Value)
            {
                for (int i = 1; i <= 5; i++)
                {
                    // Stages whose normal or loop pool failed to load are not merged.
                    if (!normal[i] || !looped[i]) continue;
                    // Both snapshots are taken before either merge, so the loop pool receives only
                    // the stage's original normal entries.
                    var normalEntries = Raw(normal[i]).ToArray();
                    var loopEntries = Raw(looped[i]).ToArray();
                    MergeEntries(normal[i], loopEntries);
                    MergeEntries(looped[i], normalEntries);
                }
            }

            var extra = new List<KeyValuePair<SceneDef, int>>();
            // Scene may return null; such entries stay in the list and are skipped with a warning
            // later.
            if (addReformedAltar.Value) extra.Add(new KeyValuePair<SceneDef, int>(Scene("lemuriantemple"), 2));
            if (addTreebornColony.Value)
            {
                extra.Add(new KeyValuePair<SceneDef, int>(Scene("habitat"), 3));
                extra.Add(new KeyValuePair<SceneDef, int>(Scene("habitatfall"), 3));
            }
            if (addConduitCanyon.Value) extra.Add(new KeyValuePair<SceneDef, int>(Scene("conduitcanyon"), 4));
            // An empty setting splits into one empty part, which fails the pair check and adds
            // nothing. For "mymap:3, other:9", mymap goes to stage 3 and other is dropped because
            // 9 is outside 1–5.
            foreach (var part in extraStages.Value.Split(','))
            {
                var kv = part.Trim().Split(':');
                // A name containing a colon, such as "a:b:3", splits into three parts and is
                // skipped.
                if (kv.Length != 2) continue;
                // The range check keeps the stage usable as an index into normal, looped and the
                // next stage's pools.
                if (!int.TryParse(kv[1], out int stage) || stage < 1 || stage > 5) continue;
                var sd = Scene(kv[0].Trim());
                extra.Add(new KeyValuePair<SceneDef, int>(sd, stage));
                // So the Stage Filter category and the pause menu list it
                if (sd) StageBans.extraScenes.Add(new KeyValuePair<SceneDef, int>(sd, stage));
            }

            foreach (var kv in extra)
            {
                // Checks both a null reference and a destroyed Unity object.
                if (kv.Key == null || !kv.Key)
                {
                    Log.LogWarning("Skipping a stage that failed to load.");
                    continue;
                }
                Add(kv.Key, normal[kv.Value]);
                Add(kv.Key, looped[kv.Value]);

                // Route stages: let this one lead into the next stage
                if (routeNormalExit.Value && kv.Value < 5)
                {
                    // This changes the shared SceneDef asset, so the new exit affects every later
                    // use of the scene in the session.
                    if (normal[kv.Value + 1]) kv.Key.destinationsGroup = normal[kv.Value + 1];
                    if (looped[kv.Value + 1])
                    {
                        // The loop destination field is found by reflection and is set only if the
                        // lookup succeeds.
                        var loopedField = typeof(SceneDef).GetField("loopedDestinationsGroup", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (loopedField != null) loopedField.SetValue(kv.Key, looped[kv.Value + 1]);
                    }
                }
            }

            for (int i = 1; i <= 5; i++)
            {
                if (normal[i]) Log.LogInfo("sgStage" + i + ": " + string.Join(", ", Raw(normal[i]).Select(Describe)));
                if (looped[i]) Log.LogInfo("loopSgStage" + i + ": " + string.Join(", ", Raw(looped[i]).Select(Describe)));
            }
        }

        // Adds the source entries the collection lacks and gives a weight to those it holds at zero.
        void MergeEntries(SceneCollection collection, SceneCollection.SceneEntry[] source)
        {
            if (collection == null || entriesField == null || source == null) return;
            // Entries with a null scene are left out, but they are removed from the pool only if
            // something else changes.
            var existing = Raw(collection).Where(e => e.sceneDef != null).ToList();
            bool changed = false;
            foreach (var sourceEntry in source)
            {
                if (sourceEntry.sceneDef == null) continue;
                // A source weight of 2 is kept, while a weight of 0 becomes the configured added
                // weight (default 1).
                float weight = sourceEntry.weight > 0f ? sourceEntry.weight : addedWeight.Value;
                // Entries are matched by SceneDef reference, not by name.
                int index = existing.FindIndex(e => e.sceneDef == sourceEntry.sceneDef);
                if (index < 0)
                {
                    var entry = sourceEntry;
                    // The added copy gets the resolved weight, so merged entries are never stored
                    // at zero.
                    entry.weight = weight;
                    existing.Add(entry);
                    changed = true;
                }
                else if (existing[index].weight <= 0f)
                {
                    var entry = existing[index];
                    entry.weight = weight;
                    // The existing fallback wins, and the source's fallback is used only to fill a
                    // missing one.
                    if (entry.fallbackSceneDef == null) entry.fallbackSceneDef = sourceEntry.fallbackSceneDef;
                    // The modified copy is stored back so the change reaches the list.
                    existing[index] = entry;
                    changed = true;
                }
            }
            // The pool's array is replaced only when an entry was added or reweighted.
            if (changed) entriesField.SetValue(collection, existing.ToArray());
        }

        // For the log: which stages are in a pool, with non-default weights
        static string Describe(SceneCollection.SceneEntry e)
        {
            if (e.sceneDef == null) return "NULL";
            var name = e.sceneDef.name;
            // Weights close to 1 are left out of the log. A weight of 2.5 prints as "name (weight
            // 2.5)" and 0.333 prints as "0.33".
            if (Mathf.Approximately(e.weight, 1f)) return name;
            return name + " (weight " + e.weight.ToString("0.##") + ")";
        }

        /// <summary>
        /// A scene already in the pool with a positive weight is left as is. At zero weight it gets
        /// the added weight. Otherwise it is appended with the added weight.
        /// </summary>
        void Add(SceneDef scene, SceneCollection collection)
        {
            if (scene == null || collection == null || entriesField == null) return;
            var entries = (SceneCollection.SceneEntry[])entriesField.GetValue(collection) ?? new SceneCollection.SceneEntry[0];
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].sceneDef == scene)
                {
                    // Already in the pool; give it a weight if it has none.
                    if (entries[i].weight <= 0f)
                    {
                        entries[i].weight = addedWeight.Value;
                        // The array element was already changed in place; writing the same array
                        // back keeps the field set explicitly.
                        entriesField.SetValue(collection, entries);
                    }
                    return;
                }
            }
            var entry = new SceneCollection.SceneEntry { sceneDef = scene, weight = addedWeight.Value };
            // Entries with a null scene are dropped only when a new scene is appended.
            var list = entries.Where(x => x.sceneDef != null).ToList();
            list.Add(entry);
            entriesField.SetValue(collection, list.ToArray());
        }
    }
}

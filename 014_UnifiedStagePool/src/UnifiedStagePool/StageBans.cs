/*
 * Keeps lobby-banned stages out of a run by patching, through Harmony, the game methods that
 * choose or show a next stage. Init installs the patches, and a transpiler makes RuleCatalog.Init
 * call CreateCategory. CreateCategory runs BuildGroups, which gathers scenes from the tier
 * collections, a few named scenes, extraScenes and the scene catalog into StageGroup objects and
 * then gives each group an On/Off rule. The groups and their lookup dictionaries are shared state
 * for every later hook: until they are built, groups is empty, Active returns false and each
 * run-time hook does nothing. At run time the server-side hooks ask IsBanned, which reads the
 * group's Off choice from the run's rule book, and then remove or replace a banned scene; the
 * language prefix supplies the mod's text, and the pause hook lists the active bans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace UnifiedStagePool
{
    // Ban individual stages from a run from the lobby. Banned stages are kept out of the
    // next-stage pick, the Random stage order, the Lunar Seers at the bazaar and
    // Reincarnation's next stage, and are listed on the pause menu.
    //
    // The stage groups are built from the game's own scene collections and the scene
    // catalog, and every group gets its own On/Off rule in a Stages lobby category.
    public static class StageBans
    {
        /// <summary>
        /// Plugin GUID that Init looks up in the chainloader; if a plugin with this GUID is loaded,
        /// no patch is installed at all.
        /// </summary>
        private const string StageFilterGuid = "com.ExampleAuthor.StageFilter";

        /// <summary>
        /// Also used as the category's header token, so the lobby title comes from staticStrings
        /// through LanguagePrefix.
        /// </summary>
        private const string HeaderToken = "USP_RULE_HEADER_STAGES";
        /// <summary>
        /// Each rule's name token is this prefix plus the group key, and LanguagePrefix removes the
        /// prefix again to find the group for that key.
        /// </summary>
        private const string StageTokenPrefix = "USP_STAGE_";

        // The game's stage collections by tier (index 1 = stage 1), before and after looping.
        internal static SceneCollection[] normalCollections = new SceneCollection[6];
        /// <summary>
        /// Read only through RawEntries, where a null array or a null slot yields no entries; slot
        /// 0 is never read, because the tier loops start at 1.
        /// </summary>
        internal static SceneCollection[] loopCollections = new SceneCollection[6];

        // Further scenes to list, with the tier they are shown at.
        internal static readonly List<KeyValuePair<SceneDef, int>> extraScenes =
            new List<KeyValuePair<SceneDef, int>>();

        /// <summary>
        /// Read by CategoryHidden and Active; while it is null or false the category is hidden and
        /// every run-time hook returns early.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// The category that CreateCategory registers; the lobby hooks compare against it so they
        /// touch only this category's controller.
        /// </summary>
        private static RuleCategoryDef category;
        /// <summary>
        /// Groups in display order after the sort at the end of BuildGroups; rules are added in
        /// this order, and the ban list is built in it.
        /// </summary>
        private static readonly List<StageGroup> groups = new List<StageGroup>();
        /// <summary>
        /// Keyed by the unique group key; LanguagePrefix resolves USP_STAGE_&lt;key&gt; tokens
        /// through it, and BuildGroups uses it to keep keys from colliding.
        /// </summary>
        private static readonly Dictionary<string, StageGroup> groupsByKey =
            new Dictionary<string, StageGroup>();
        /// <summary>
        /// Maps every SceneDef instance collected into a group back to that group; FindGroup tries
        /// this before the name lookup.
        /// </summary>
        private static readonly Dictionary<SceneDef, StageGroup> groupByScene =
            new Dictionary<SceneDef, StageGroup>();
        /// <summary>
        /// Fallback lookup by scene name, for a SceneDef object that is not itself in groupByScene
        /// but has the same name as one that is.
        /// </summary>
        private static readonly Dictionary<string, StageGroup> groupBySceneName =
            new Dictionary<string, StageGroup>(); // first one wins on a duplicate name

        // The mod's own lobby and pause menu strings, looked up by token.
        private static readonly Dictionary<string, string> staticStrings =
            new Dictionary<string, string>
            {
                { HeaderToken, "Stages" },
                { "USP_RULE_HEADER_STAGES_SUBTITLE", "Turn stages off to keep them out of the run." },
                { "USP_RULE_HEADER_STAGES_EDIT", "Enable or disable stages." },
                { "USP_STAGE_ON_DESC", "This stage <style=cArtifact><b>may</b></style> appear in this run." },
                { "USP_STAGE_OFF_DESC", "This stage is <color=red><b>banned</b></color> from this run." },
                { "USP_PAUSE_BANNED_STAGES", "Banned Stages" },
                { "USP_BANLIST_HEADER", "Banned Stages" },
                { "USP_BANLIST_NONE", "No stages are banned in this run." },
            };

        // A group of scenes that share a name token. Banning the group bans all of them.
        public sealed class StageGroup
        {
            /// <summary>
            /// Unique per group, made from the first scene name in ordinal order; it forms both the
            /// rule's global name and its name token.
            /// </summary>
            public string key;
            /// <summary>
            /// May be null or empty; DisplayName then shows the key instead of a localized name.
            /// </summary>
            public string nameToken;
            /// <summary>
            /// Stage order of the first scene that created the group; used for the tier label and
            /// sort only when neither tier set has an entry.
            /// </summary>
            public int stageOrder;
            /// <summary>
            /// Taken from the first scene that has a required expansion; CreateCategory uses it to
            /// make the On choice require that expansion and its entitlement.
            /// </summary>
            public ExpansionDef expansion;
            /// <summary>
            /// Sorted by scene name at the end of BuildGroups, so scenes[0] is the one the key is
            /// made from.
            /// </summary>
            public readonly List<SceneDef> scenes = new List<SceneDef>();
            /// <summary>
            /// Set by CreateCategory together with on and off; off stays null if the category was
            /// never built, and every ban check treats that as not banned.
            /// </summary>
            public RuleDef rule;
            public RuleChoiceDef on;
            public RuleChoiceDef off;

            // The main-loop tiers the group can be picked at, before and after looping.
            public readonly SortedSet<int> tiers = new SortedSet<int>();
            /// <summary>
            /// Only tiers 1 to 5 from entries with positive weight, the fixed list or extraScenes
            /// are recorded; scenes found only in the catalog leave both sets empty.
            /// </summary>
            public readonly SortedSet<int> loopTiers = new SortedSet<int>();

            // Only picked after looping.
            public bool LoopOnly
            {
                // A group with tiers {2} and loopTiers {2} is not loop-only, because the normal
                // tier set is checked first.
                get { return tiers.Count == 0 && loopTiers.Count > 0; }
            }

            /// <summary>
            /// The lowest normal tier, otherwise the lowest tier after looping, otherwise the stage
            /// order; for example tiers {} with loopTiers {3,4} gives 3.
            /// </summary>
            public int SortTier
            {
                get
                {
                    if (tiers.Count > 0) return tiers.Min;
                    if (loopTiers.Count > 0) return loopTiers.Min;
                    return stageOrder;
                }
            }
        }

        /// <summary>
        /// Forwards to the plugin's shared logger so every message of this class goes to the same
        /// source.
        /// </summary>
        private static ManualLogSource Log
        {
            get { return UnifiedStagePoolPlugin.Log; }
        }

        /// <summary>
        /// Must be called once with the Harmony instance before RuleCatalog.Init runs, otherwise
        /// the transpiler cannot add the category.
        /// </summary>
        internal static void Init(ConfigEntry<bool> enabledEntry, Harmony harmony)
        {
            enabled = enabledEntry;
            // Returning here leaves enabled set but installs no patch, so the whole ban feature
            // stays off.
            if (Chainloader.PluginInfos.ContainsKey(StageFilterGuid))
            {
                // StageFilter adds its own stages category; stacking a second one would put
                // two categories for the same thing in the lobby.
                Log.LogWarning(
                    "StageFilter is installed, so UnifiedStagePool's own Stages lobby " +
                    "category is not added. Remove StageFilter to use it (it also covers " +
                    "Reformed Altar, Treeborn Colony, Golden Dieback and Conduit Canyon, and " +
                    "works for every player, not only the host).");
                return;
            }

            // Each Patch call stands alone: a missing or failing target is logged and skipped, and
            // the other hooks are still installed.
            Patch(harmony, AccessTools.Method(typeof(RuleCatalog), "Init", Type.EmptyTypes),
                null, null, "RuleInitTranspiler");
            // Prefix on the one-argument token lookup, so the mod's USP_ tokens resolve without
            // any language file.
            Patch(harmony, AccessTools.Method(typeof(Language), "GetLocalizedStringByToken", new[] { typeof(string) }),
                "LanguagePrefix");
            // The prefix builds the preview sprites before the buttons read them, and the postfix
            // adjusts the popout after the game has filled it.
            Patch(harmony, AccessTools.Method(typeof(RuleCategoryController), "SetData",
                    new[] { typeof(RuleCategoryDef), typeof(RuleChoiceMask), typeof(RuleBook) }),
                "SetDataPrefix", "SetDataPostfix");

            // The next-stage pick the game itself makes.
            Patch(harmony, AccessTools.Method(typeof(Run), "PickNextStageScene",
                    new[] { typeof(WeightedSelection<SceneDef>) }),
                "PickPrefix", "PickPostfix");
            // The Lunar Seers and Reincarnation pick their next stage themselves.
            Patch(harmony, AccessTools.Method(typeof(BazaarController), "SetUpSeerStations", Type.EmptyTypes),
                null, "SeerPostfix", priority: Priority.Last);
            // Priority.Last makes these postfixes run after postfixes with a higher priority on
            // the same methods, so they check the final seer targets and the final scene.
            Patch(harmony, AccessTools.Method(typeof(CursedBookSacrificeZone), "GetNextScene", Type.EmptyTypes),
                null, "BookPostfix", priority: Priority.Last);

            // Adds the ban list button each time a pause screen is created.
            Patch(harmony, AccessTools.Method(typeof(PauseScreenController), "Awake", Type.EmptyTypes),
                null, "PausePostfix");
        }

        /// <summary>
        /// A priority of -1 keeps Harmony's default priority; any value of 0 or more is applied to
        /// every given hook method.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase target, string prefix,
            string postfix = null, string transpiler = null, int priority = -1)
        {
            // The first given hook name, used only to name the hook in the error log.
            var hook = prefix ?? postfix ?? transpiler;
            if (target == null)
            {
                Log.LogError("Stage filter: hook target missing for " + hook +
                             "; that part is off.");
                return;
            }

            try
            {
                // Names that are null turn into null HarmonyMethods, which Harmony treats as not
                // supplied.
                harmony.Patch(target, ToHarmonyMethod(prefix, priority), ToHarmonyMethod(postfix, priority),
                    ToHarmonyMethod(transpiler, priority));
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter: could not hook " + target.DeclaringType?.Name + "." +
                             target.Name + ": " + ex);
            }
        }

        /// <summary>
        /// Builds the HarmonyMethod for a private static method of this class by name; a null name
        /// gives null.
        /// </summary>
        private static HarmonyMethod ToHarmonyMethod(string name, int priority)
        {
            if (name == null)
            {
                return null;
            }

            var method = new HarmonyMethod(typeof(StageBans), name);
            if (priority >= 0)
            {
                method.priority = priority;
            }

            return method;
        }

        /// <summary>
        /// Transpiler on RuleCatalog.Init that adds one call to CreateCategory, so the category is
        /// registered during the game's own rule setup.
        /// </summary>
        private static IEnumerable<CodeInstruction> RuleInitTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            // Looked up without argument types, so the match depends on RuleCatalog having one
            // method with this name.
            var addRule = AccessTools.Method(typeof(RuleCatalog), "AddRule");

            // Keeps the index of the last AddRule call, so the category comes after every rule the
            // game adds.
            int last = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(addRule))
                {
                    last = i;
                }
            }

            // With no AddRule call found, the instructions are returned unchanged and
            // CreateCategory is never called.
            if (last < 0)
            {
                Log.LogError("Stage filter: could not find where to add the Stages lobby category; the filter is off.");
                return code;
            }

            // Built and added right after the last rule the game adds itself.
            var builder = new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(StageBans), "CreateCategory"));
            // Moving the labels makes any branch that jumped to the instruction after the last
            // AddRule land on the new call, so that path runs CreateCategory as well.
            if (last + 1 < code.Count)
            {
                builder.MoveLabelsFrom(code[last + 1]);
            }

            // The inserted call takes no arguments and returns nothing, so the stack stays
            // balanced.
            code.Insert(last + 1, builder);
            return code;
        }

        /// <summary>
        /// Runs inside RuleCatalog.Init; any exception is caught and logged, so a failure leaves
        /// the category out without stopping the game's rule setup.
        /// </summary>
        public static void CreateCategory()
        {
            try
            {
                // Groups have to exist before the category is added, because CategoryHidden hides
                // an empty category and the loop below needs one rule per group.
                BuildGroups();

                // Plain grey squares used until BuildSprites replaces them with scene previews;
                // Off is darker than On.
                placeholderOn = SolidSprite(new Color(0.42f, 0.42f, 0.46f, 1f));
                placeholderOff = SolidSprite(new Color(0.13f, 0.13f, 0.14f, 1f));

                // CategoryHidden is passed as the visibility check, so the category is shown only
                // for the Classic and Eclipse modes while the config entry is on.
                category = RuleCatalog.AddCategory(HeaderToken, "USP_RULE_HEADER_STAGES_SUBTITLE",
                    new Color32(196, 143, 51, 255), null, "USP_RULE_HEADER_STAGES_EDIT",
                    CategoryHidden, RuleCatalog.RuleCategoryType.StripVote, null);

                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    StageGroup group = groups[groupIndex];
                    // For example, a group keyed "abc" gets the token "USP_STAGE_abc" and the rule
                    // name "USP.Stage.abc".
                    string token = StageTokenPrefix + group.key;

                    var rule = new RuleDef("USP.Stage." + group.key, token);

                    // A stage from an expansion needs that expansion.
                    var on = rule.AddChoice("On", group, excludeByDefault: false);
                    on.sprite = placeholderOn;
                    on.tooltipNameToken = token;
                    on.tooltipBodyToken = "USP_STAGE_ON_DESC";
                    on.tooltipNameColor = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Artifact);
                    on.selectionUISound = "Play_UI_artifactSelect";
                    on.onlyShowInGameBrowserIfNonDefault = true;
                    if (group.expansion)
                    {
                        on.requiredExpansionDef = group.expansion;
                        on.requiredEntitlementDef = group.expansion.requiredEntitlement;
                    }

                    // Called right after On is added so that On becomes the default; Off, added
                    // after it, is therefore never the default.
                    rule.MakeNewestChoiceDefault();

                    // The group is passed as the choice's extra data on both choices, just as with
                    // On.
                    var off = rule.AddChoice("Off", group, excludeByDefault: false);
                    off.sprite = placeholderOff;
                    off.tooltipNameToken = token;
                    // The Off tooltip title is derived from the same stage token through the
                    // game's off-name helper.
                    off.getTooltipName = RuleChoiceDef.GetOffTooltipNameFromToken;
                    off.tooltipBodyToken = "USP_STAGE_OFF_DESC";
                    off.tooltipNameColor = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Unaffordable);
                    off.selectionUISound = "Play_UI_artifactDeselect";
                    off.onlyShowInGameBrowserIfNonDefault = true;

                    // The references are stored before the rule is added, because IsBanned and the
                    // ban list find the Off choice through the group.
                    group.rule = rule;
                    group.on = on;
                    group.off = off;
                    // Adding the rule here, while RuleCatalog.Init is still running, puts it in
                    // the catalog's normal list of rules.
                    RuleCatalog.AddRule(rule);
                }

                // Lists every key on one line so the built groups can be checked in the log.
                Log.LogInfo("Stage filter: " + groups.Count + " stages in the Stages lobby category: " +
                            string.Join(", ", groups.Select(g => g.key).ToArray()));
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter: could not build the Stages lobby category: " + ex);
            }
        }

        /// <summary>
        /// Returns null for a null or destroyed scene, otherwise cachedName, with the object name
        /// used when cachedName is empty.
        /// </summary>
        private static string SceneName(SceneDef scene)
        {
            if (!scene)
            {
                return null;
            }

            string name = scene.cachedName;
            return string.IsNullOrEmpty(name) ? scene.name : name;
        }

        // Groups every stage scene found in the collections, the fixed list, the extra
        // scenes and the scene catalog.
        private static void BuildGroups()
        {
            // Clearing first means a second call rebuilds everything instead of adding to old
            // groups.
            groups.Clear();
            groupsByKey.Clear();
            groupByScene.Clear();
            groupBySceneName.Clear();

            // Groups are found through identity, either a name token or "#" plus the scene name,
            // during gathering; keys are given only afterwards.
            var byIdentity = new Dictionary<string, StageGroup>(StringComparer.Ordinal);
            var ordered = new List<StageGroup>();

            // Adds one scene to the group for its identity, creating the group the first time that
            // identity is seen, and records the tier unless catalogOnly is set.
            void Found(SceneDef scene, int tier, bool loop, bool catalogOnly)
            {
                string sceneName = SceneName(scene);
                // Scenes without any usable name are skipped, so every stored scene has a
                // non-empty name for keys and name lookups.
                if (string.IsNullOrEmpty(sceneName))
                {
                    return;
                }

                // One group per name token; the scene name stands in for a stage without
                // a name token.
                var identity = string.IsNullOrEmpty(scene.nameToken) ? "#" + sceneName : scene.nameToken;
                // Scenes that share a name token, such as two variants of one stage, end up in the
                // same group and share one ban.
                StageGroup group;
                // A new group takes its stage order and expansion from the first scene seen; later
                // scenes add only their expansion when the group has none yet.
                if (!byIdentity.TryGetValue(identity, out group))
                {
                    group = new StageGroup
                    {
                        nameToken = scene.nameToken,
                        stageOrder = scene.stageOrder,
                        expansion = scene.requiredExpansion,
                    };
                    byIdentity[identity] = group;
                    ordered.Add(group);
                }

                // The same scene can be reached from several sources, but it is stored once.
                if (!group.scenes.Contains(scene))
                {
                    group.scenes.Add(scene);
                }

                // Unity's bool conversion on ExpansionDef counts a destroyed or missing expansion
                // as none.
                if (!group.expansion && scene.requiredExpansion)
                {
                    group.expansion = scene.requiredExpansion;
                }

                // Scenes only found in the catalog, or with no weight, get no tier.
                if (!catalogOnly && tier >= 1 && tier <= 5)
                {
                    (loop ? group.loopTiers : group.tiers).Add(tier);
                }
            }

            // 1. The main loop's collections, before and after looping.
            for (int tier = 1; tier <= 5; tier++)
            {
                // Entries with zero or negative weight are passed as catalogOnly, so they join a
                // group but give it no tier.
                foreach (var entry in RawEntries(normalCollections, tier))
                {
                    Found(entry.sceneDef, tier, false, entry.weight <= 0f);
                }
                foreach (var entry in RawEntries(loopCollections, tier))
                {
                    Found(entry.sceneDef, tier, true, entry.weight <= 0f);
                }
            }

            // 2. Stages listed at a fixed tier.
            Found(UnifiedStagePoolPlugin.Scene("lemuriantemple"), 2, false, false);
            // Each fixed scene counts as a normal, pre-loop tier; a name the plugin cannot resolve
            // gives a null scene, which Found skips.
            Found(UnifiedStagePoolPlugin.Scene("habitat"), 3, false, false);
            Found(UnifiedStagePoolPlugin.Scene("habitatfall"), 3, false, false);
            Found(UnifiedStagePoolPlugin.Scene("conduitcanyon"), 4, false, false);

            // 3. The extra scenes.
            foreach (var extra in extraScenes)
            {
                // The pair's value is the tier; a value outside 1 to 5 still adds the scene but
                // records no tier.
                Found(extra.Key, extra.Value, false, false);
            }

            // 4. Every other stage in the scene catalog, without a tier.
            try
            {
                // Runs last, so the catalog adds scenes the earlier sources missed but never gives
                // a tier to one they already covered.
                foreach (var scene in SceneCatalog.allSceneDefs)
                {
                    // Only stage scenes with a stage order of 1 to 5 that are not locked before
                    // looping are listed.
                    if (scene && scene.sceneType == SceneType.Stage && scene.stageOrder >= 1 &&
                        scene.stageOrder <= 5 && !scene.isLockedBeforeLooping)
                    {
                        Found(scene, scene.stageOrder, false, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Stage filter: could not read the scene catalog: " + ex.Message);
            }

            // Groups get their keys in the order they were found.
            foreach (var group in ordered)
            {
                // Ordinal sort, so the group's key does not depend on the order the scenes were
                // found in.
                group.scenes.Sort((a, b) => string.CompareOrdinal(SceneName(a), SceneName(b)));

                // The key is the first scene's name without a trailing number.
                string baseName = SceneName(group.scenes[0]);
                // For example "abc12" becomes "abc"; a name made only of digits becomes empty, and
                // then the full name is kept.
                string stripped = baseName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                string key = stripped.Length > 0 ? stripped : baseName;
                // If the shortened key is taken, the full scene name is tried, e.g. "abc12"; if
                // that is taken too, the loop below tries "abc12_2", "abc12_3" and so on.
                if (groupsByKey.ContainsKey(key))
                {
                    key = baseName;
                }

                for (int i = 2; groupsByKey.ContainsKey(key); i++)
                {
                    key = baseName + "_" + i;
                }

                // Keys follow the order of finding, so earlier sources win the shorter keys.
                group.key = key;
                groupsByKey[key] = group;
                groups.Add(group);
                foreach (var scene in group.scenes)
                {
                    // Both maps are written for every scene of the group, so a scene name shared
                    // by two groups ends up with the group processed later.
                    groupByScene[scene] = group;
                    groupBySceneName[SceneName(scene)] = group;
                }
            }

            // By tier, regular stages before the after-looping ones, then by key.
            groups.Sort((a, b) =>
            {
                // Lower tier first; for example tier 2 groups come before tier 3 groups, whatever
                // their keys.
                int cmp = a.SortTier.CompareTo(b.SortTier);
                if (cmp != 0)
                {
                    return cmp;
                }

                // false sorts before true, so at the same tier the normal groups come before the
                // loop-only ones, then ties are broken by key.
                cmp = a.LoopOnly.CompareTo(b.LoopOnly);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.key, b.key);
            });
        }

        // The collection's scene entries, read from its private field.
        private static IEnumerable<SceneCollection.SceneEntry> RawEntries(
            SceneCollection[] collections, int index)
        {
            // An index past the array or an empty slot gives an empty list instead of throwing.
            if (collections == null || index >= collections.Length || !collections[index])
            {
                return Enumerable.Empty<SceneCollection.SceneEntry>();
            }

            // Fetched by reflection on each call; if the field is not found, the collection reads
            // as empty.
            var field = typeof(SceneCollection).GetField("_sceneEntries",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var entries = field != null
                ? (SceneCollection.SceneEntry[])field.GetValue(collections[index])
                : null;
            return entries ?? Enumerable.Empty<SceneCollection.SceneEntry>();
        }

        /// <summary>
        /// Compares catalog names, so any other game mode, including modded ones, counts as not
        /// valid.
        /// </summary>
        private static bool IsValidGameMode(GameModeIndex index)
        {
            // Vanilla run modes: Classic and Eclipse.
            string modeName = GameModeCatalog.GetGameModeName(index);
            return modeName == "ClassicRun" || modeName == "EclipseRun";
        }

        /// <summary>
        /// Any exception counts as hidden, so a failure never shows a half-working category.
        /// </summary>
        private static bool CategoryHidden()
        {
            try
            {
                // Hidden while the feature is off or no group was built.
                if (enabled == null || !enabled.Value || groups.Count == 0)
                {
                    return true;
                }

                // The lobby's game mode is checked first; inside a run, the run's mode is checked
                // instead.
                if (PreGameController.instance)
                {
                    return !IsValidGameMode(PreGameController.instance.gameModeIndex);
                }

                if (Run.instance)
                {
                    return !IsValidGameMode(Run.instance.gameModeIndex);
                }

                // Outside both the lobby and a run there is no mode to check, so the category
                // stays hidden.
                return true;
            }
            catch
            {
                return true;
            }
        }

        // Every token of this mod starts with USP_, so only those are looked at. Two families:
        //   USP_STAGE_<key>  - a choice's name tag
        //   USP_PAUSE_* / USP_BANLIST_* / the category labels - the pause menu and the lobby
        private static bool LanguagePrefix(string token, ref string __result)
        {
            // Cheap checks come before StartsWith, since this runs on every string lookup; a token
            // of just "USP_" is also passed through.
            if (token == null || token.Length < 5 || token[0] != 'U' ||
                !token.StartsWith("USP_", StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                string fixedText;
                // Returning false skips the game's lookup, so __result is the string shown.
                if (staticStrings.TryGetValue(token, out fixedText))
                {
                    __result = fixedText;
                    return false;
                }

                StageGroup group;
                // A stage token whose key has no group falls through, so the game's own lookup
                // runs.
                if (token.StartsWith(StageTokenPrefix, StringComparison.Ordinal) &&
                    groupsByKey.TryGetValue(token.Substring(StageTokenPrefix.Length), out group))
                {
                    // For example a group with tiers {4,5} shows as its localized name followed by
                    // " - Stages 4/5".
                    __result = DisplayName(group) + " - " + TierLabel(group);
                    return false;
                }
            }
            catch (Exception)
            {
            }

            // Reached for unknown USP_ tokens and after any exception, leaving the original lookup
            // in charge.
            return true;
        }

        /// <summary>
        /// A group without a name token shows its key, since it has nothing to localize.
        /// </summary>
        private static string DisplayName(StageGroup group)
        {
            return string.IsNullOrEmpty(group.nameToken)
                ? group.key
                : Language.GetString(group.nameToken);
        }

        // "Stage 3", "Stages 4/5", the after-looping tiers, or the scene's own stage order.
        private static string TierLabel(StageGroup group)
        {
            // The normal tiers always win over the loop tiers; for example tiers {3} with
            // loopTiers {4} gives "Stage 3".
            if (group.tiers.Count > 1)
            {
                return "Stages " + string.Join("/", group.tiers.Select(t => t.ToString()).ToArray());
            }

            if (group.tiers.Count == 1)
            {
                return "Stage " + group.tiers.Min;
            }

            if (group.loopTiers.Count > 0)
            {
                return "Stage " + string.Join("/",
                    group.loopTiers.Select(t => t.ToString()).ToArray()) + " (after looping)";
            }

            // Only groups found in the catalog alone, with no tier set, get here, and they show
            // the stage order of their first scene.
            return "Stage " + group.stageOrder;
        }

        /// <summary>
        /// Runs before the controller fills its buttons, so the preview sprites are already on the
        /// choices the buttons read.
        /// </summary>
        private static void SetDataPrefix(RuleCategoryDef categoryDef)
        {
            if (categoryDef != null && categoryDef == category)
            {
                BuildSprites();
            }
        }

        /// <summary>
        /// Runs only for this mod's category; other categories are left untouched.
        /// </summary>
        private static void SetDataPostfix(RuleCategoryController __instance, RuleCategoryDef categoryDef)
        {
            if (categoryDef == null || categoryDef != category)
            {
                return;
            }

            try
            {
                // Hides the popout's random button for this category only.
                if (__instance.popoutRandomButtonContainer)
                {
                    __instance.popoutRandomButtonContainer.SetActive(false);
                }

                var buttons = __instance.popoutButtonIconAllocator;
                if (buttons == null || buttons.elements == null)
                {
                    return;
                }

                // Each button is refreshed from the current votes after the game's SetData has
                // filled it.
                foreach (var button in buttons.elements)
                {
                    if (button && button.choiceDef != null)
                    {
                        button.UpdateFromVotes();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Stage filter: lobby refresh: " + ex.Message);
            }
        }

        // Preview pictures for the choice buttons, built once when the category is first shown.
        private static bool spritesBuilt;
        /// <summary>
        /// Set by CreateCategory and used as the choice sprites when no preview can be made for a
        /// group.
        /// </summary>
        private static Sprite placeholderOn;
        private static Sprite placeholderOff;

        /// <summary>
        /// Runs once at most; the flag is set before any work, so an exception in one group does
        /// not cause another attempt later.
        /// </summary>
        private static void BuildSprites()
        {
            if (spritesBuilt)
            {
                return;
            }

            // The thumbnails are a nicety: never retry on a failed read.
            spritesBuilt = true;

            // Each group is tried on its own, so one bad preview only leaves that group with its
            // placeholder.
            foreach (var group in groups)
            {
                try
                {
                    Texture texture = null;
                    // Takes the preview of the first scene in name order that has one.
                    foreach (var scene in group.scenes)
                    {
                        texture = Preview(scene);
                        if (texture)
                        {
                            break;
                        }
                    }

                    // Groups whose rule was never made are skipped.
                    if (texture && group.on != null)
                    {
                        // Both sprites come from the same 128-pixel square; Off uses a copy
                        // darkened to 30 percent.
                        Texture2D picture = SquareCopy(texture, 128);
                        group.on.sprite = MakeSprite(picture);
                        group.off.sprite = MakeSprite(Darkened(picture, 0.3f));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Stage filter: no preview picture for " + group.key + ": " + ex.Message);
                }
            }
        }

        // The scene's preview texture, loaded from its asset reference when not set directly.
        private static Texture Preview(SceneDef scene)
        {
            // Reading the preview texture directly can throw; that case is treated as no texture.
            Texture texture = null;
            try
            {
                texture = scene.previewTexture;
            }
            catch (Exception)
            {
            }

            // The asset reference is used only when the direct texture is missing and its key is
            // valid.
            if (!texture && scene.previewTextureReference != null &&
                scene.previewTextureReference.RuntimeKeyIsValid())
            {
                try
                {
                    // WaitForCompletion blocks until the asset has loaded, so this can stall the
                    // lobby the first time the category is shown.
                    texture = Addressables.LoadAssetAsync<Texture>(
                        scene.previewTextureReference.RuntimeKey).WaitForCompletion();
                }
                catch (Exception)
                {
                }
            }

            return texture;
        }

        /// <summary>
        /// Centre-crops the source to a square and scales it to size by size pixels, returning a
        /// readable Texture2D.
        /// </summary>
        private static Texture2D SquareCopy(Texture source, int size)
        {
            // For a 1920 by 1080 source, edge is 1080, scale is (0.5625, 1) and offset is
            // (0.21875, 0), so the middle 1080 pixels of width are kept.
            int edge = Mathf.Min(source.width, source.height);
            var scale = new Vector2((float)edge / source.width, (float)edge / source.height);
            var offset = new Vector2((1f - scale.x) * 0.5f, (1f - scale.y) * 0.5f);

            // A temporary render target is needed because the source may not be CPU-readable;
            // ReadPixels copies from the active render texture.
            var target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            // The previous active target is put back in finally, so other rendering is not left
            // drawing into this temporary texture.
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target, scale, offset);
                RenderTexture.active = target;
                var copy = new Texture2D(size, size, TextureFormat.RGBA32, false);
                // Reads the whole square from the render target that was made active above.
                copy.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                copy.Apply();
                return copy;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Scales each colour channel by factor and keeps alpha; for example with 0.3 a red value
        /// of 200 becomes 60.
        /// </summary>
        private static Texture2D Darkened(Texture2D source, float factor)
        {
            var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                // The byte cast truncates, so a factor between 0 and 1 can never overflow a
                // channel.
                pixels[i] = new Color32((byte)(pixel.r * factor), (byte)(pixel.g * factor),
                    (byte)(pixel.b * factor), pixel.a);
            }

            copy.SetPixels32(pixels);
            copy.Apply();
            return copy;
        }

        /// <summary>
        /// The pivot is the centre and the sprite uses 100 pixels per unit.
        /// </summary>
        private static Sprite MakeSprite(Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// An 8 by 8 texture of a single colour, made into a sprite for the placeholders.
        /// </summary>
        private static Sprite SolidSprite(Color color)
        {
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            var pixels = new Color[64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return MakeSprite(texture);
        }

        /// <summary>
        /// The shared gate for all run-time hooks: feature on, groups built, a live run with a rule
        /// book, and a Classic or Eclipse mode.
        /// </summary>
        private static bool Active(Run run)
        {
            return enabled != null && enabled.Value && groups.Count > 0 &&
                run && run.ruleBook != null && IsValidGameMode(run.gameModeIndex);
        }

        /// <summary>
        /// Matches by object first and then by scene name, so a different SceneDef object with the
        /// same name still finds its group.
        /// </summary>
        private static StageGroup FindGroup(SceneDef scene)
        {
            if (!scene)
            {
                return null;
            }

            StageGroup group;
            if (groupByScene.TryGetValue(scene, out group))
            {
                return group;
            }

            // A scene that fits neither lookup has no group and so can never count as banned.
            string name = SceneName(scene);
            return name != null && groupBySceneName.TryGetValue(name, out group) ? group : null;
        }

        /// <summary>
        /// True only when the group's Off choice is active in this run's rule book; an unknown
        /// scene, a missing rule or a missing run gives false.
        /// </summary>
        public static bool IsBanned(Run run, SceneDef scene)
        {
            StageGroup group = FindGroup(scene);
            return group != null && group.off != null && run && run.ruleBook != null &&
                run.ruleBook.IsChoiceActive(group.off);
        }

        /// <summary>
        /// Scenes without a required expansion always pass.
        /// </summary>
        private static bool ExpansionOk(Run run, SceneDef scene)
        {
            return scene.requiredExpansion == null || run.IsExpansionEnabled(scene.requiredExpansion);
        }

        // Normal stage order: the banned stages are removed from the choices before the
        // pick, unless nothing allowed would be left. The scene the run was going to before
        // the pick is kept for the postfix.
        private static void PickPrefix(Run __instance, WeightedSelection<SceneDef> choices,
            out SceneDef __state)
        {
            // The scene the run was headed to before the pick is saved first, so the postfix can
            // keep it out of the Random replacement pool.
            __state = __instance ? __instance.nextStageScene : null;

            try
            {
                // Only the server filters, and only in Normal order; Random order is handled by
                // the postfix.
                if (!NetworkServer.active || choices == null || choices.Count == 0 || !Active(__instance) ||
                    __instance.ruleBook.stageOrder != StageOrder.Normal)
                {
                    return;
                }

                // Anything banned is removed from the pick, so a banned stage can never
                // start loading.
                int banned = 0;
                float allowedWeight = 0f;
                // A first pass counts the bans and sums the allowed weight, so nothing is removed
                // if the filter would leave an empty pick.
                for (int i = 0; i < choices.Count; i++)
                {
                    if (IsBanned(__instance, choices.choices[i].value))
                    {
                        banned++;
                    }
                    else
                    {
                        allowedWeight += choices.choices[i].weight;
                    }
                }

                // Without any ban the choices stay untouched.
                if (banned == 0)
                {
                    return;
                }

                // Nothing valid left at all: keep the original pick rather than error out
                // the run.
                if (banned >= choices.Count || allowedWeight <= 0f)
                {
                    Log.LogWarning("Stage filter: every stage that could come next is banned; " +
                                   "ignoring the bans for this pick.");
                    return;
                }

                // Removes from the end so that the indices of choices not yet visited do not
                // shift; for example with three choices and the second banned, only index 1 is
                // removed and the game picks from two.
                for (int i = choices.Count - 1; i >= 0; i--)
                {
                    if (IsBanned(__instance, choices.choices[i].value))
                    {
                        choices.RemoveChoice(i);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter (next stage): " + ex);
            }
        }

        // Random stage order: a banned pick is swapped for a random allowed stage from the
        // scene catalog.
        private static void PickPostfix(Run __instance, WeightedSelection<SceneDef> choices, SceneDef __state)
        {
            // Runs after the game's pick; in Normal order the prefix has already kept banned
            // scenes out.
            try
            {
                if (!NetworkServer.active || choices == null || choices.Count == 0 || !Active(__instance) ||
                    __instance.ruleBook.stageOrder == StageOrder.Normal)
                {
                    return;
                }

                // Only a banned pick is replaced; an allowed pick is kept.
                SceneDef picked = __instance.nextStageScene;
                if (!picked || !IsBanned(__instance, picked))
                {
                    return;
                }

                var allowed = new List<SceneDef>();
                // The replacement pool is every stage scene in the catalog, filtered below, not
                // only the choices given to the pick.
                foreach (var scene in SceneCatalog.allStageSceneDefs)
                {
                    if (!scene || IsBanned(__instance, scene))
                    {
                        continue;
                    }

                    // Not the stage the run was at before the pick.
                    if (__state && __state.baseSceneName == scene.baseSceneName)
                    {
                        continue;
                    }

                    // A scene must have destinations, allow random selection, and have its
                    // expansion enabled in this run.
                    if (!scene.hasAnyDestinations || !scene.validForRandomSelection ||
                        !ExpansionOk(__instance, scene))
                    {
                        continue;
                    }

                    // Not a stage the run may not start on.
                    if (__instance.stageClearCount == 0 && __instance.blacklistedScenesForFirstScene != null &&
                        Array.IndexOf(__instance.blacklistedScenesForFirstScene, scene) >= 0)
                    {
                        continue;
                    }

                    allowed.Add(scene);
                }

                // With nothing allowed, the banned pick stays so the run can still move on.
                if (allowed.Count == 0)
                {
                    Log.LogWarning("Stage filter: Random stage order picked banned " +
                                   SceneName(picked) + " and nothing else is allowed; keeping it.");
                    return;
                }

                // Each allowed scene has the same chance; the run's next-stage RNG is used.
                __instance.nextStageScene = allowed[__instance.nextStageRng.RangeInt(0, allowed.Count)];
                Log.LogInfo("Stage filter: Random stage order picked banned " + SceneName(picked) +
                            "; using " + SceneName(__instance.nextStageScene) + " instead.");
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter (random order): " + ex);
            }
        }

        // Lunar Seers at the bazaar: a seer showing a banned stage is given another allowed
        // stage of the same stage order that no other seer shows, or is turned off when
        // there is none.
        private static void SeerPostfix(BazaarController __instance)
        {
            try
            {
                // Uses the current run, since the bazaar controller does not carry one.
                Run run = Run.instance;
                // Only the server changes seers; each seer's target is checked on its own.
                if (!NetworkServer.active || !Active(run) || !__instance || __instance.seerStations == null)
                {
                    return;
                }

                var seers = __instance.seerStations;
                foreach (var seer in seers)
                {
                    // Seers without a valid catalog index are skipped.
                    if (!seer || seer.targetSceneDefIndex < 0 || seer.targetSceneDefIndex >= SceneCatalog.sceneDefCount)
                    {
                        continue;
                    }

                    // Only a seer showing a banned stage is changed.
                    SceneDef target = SceneCatalog.GetSceneDef((SceneIndex)seer.targetSceneDefIndex);
                    if (!target || !IsBanned(run, target))
                    {
                        continue;
                    }

                    // The stage order the run goes to next.
                    int order = run.nextStageScene ? run.nextStageScene.stageOrder : target.stageOrder;
                    // Candidates must be a different, non-banned scene allowed in the bazaar with
                    // the same stage order and an enabled expansion, and not of scene type 6.
                    var pool = new List<SceneDef>();
                    foreach (var scene in SceneCatalog.allSceneDefs)
                    {
                        if (!scene || scene == target || scene.filterOutOfBazaar ||
                            scene.sceneType == (SceneType)6 || scene.stageOrder != order ||
                            !ExpansionOk(run, scene))
                        {
                            continue;
                        }

                        // Before four stage clears, a scene locked before looping is allowed only
                        // if a pre-loop collection gives it weight.
                        if (run.stageClearCount < 4 && scene.isLockedBeforeLooping && !InPreLoopPool(scene))
                        {
                            continue;
                        }

                        // A scene already shown by any seer is left out, and that includes
                        // replacements made earlier in this loop, so no two seers end up showing
                        // the same stage.
                        if (!IsBanned(run, scene) && !SeerShows(seers, scene))
                        {
                            pool.Add(scene);
                        }
                    }

                    if (pool.Count > 0)
                    {
                        // Falls back to a new generator seeded from the run seed XOR the stage
                        // clear count when the bazaar has no RNG of its own.
                        var rng = __instance.rng ?? new Xoroshiro128Plus(run.seed ^ (ulong)run.stageClearCount);
                        SceneDef replacement = pool[rng.RangeInt(0, pool.Count)];
                        // The seer keeps working, but now points at the replacement stage.
                        seer.SetTargetScene(replacement);
                        Log.LogInfo("Stage filter: a Lunar Seer showed banned " + SceneName(target) +
                                    "; it now shows " + SceneName(replacement) + ".");
                    }
                    else
                    {
                        // With no candidate, the seer's purchase is made unavailable, so it cannot
                        // send players to the banned stage.
                        PurchaseInteraction purchase = seer.GetComponent<PurchaseInteraction>();
                        if (purchase)
                        {
                            purchase.SetAvailable(false);
                        }

                        Log.LogInfo("Stage filter: a Lunar Seer showed banned " + SceneName(target) +
                                    " and no other stage is allowed; turned it off.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter (seers): " + ex);
            }
        }

        // Whether the scene has weight in the main loop's collections before looping.
        private static bool InPreLoopPool(SceneDef scene)
        {
            // Only the pre-loop collections for tiers 1 to 5 are checked, and only entries with
            // positive weight count.
            for (int tier = 1; tier <= 5; tier++)
            {
                foreach (var entry in RawEntries(normalCollections, tier))
                {
                    if (entry.sceneDef == scene && entry.weight > 0f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Whether a seer already shows the scene.
        private static bool SeerShows(SeerStationController[] seers, SceneDef scene)
        {
            // Compares catalog indices, so it only finds seers whose current target is the same
            // scene.
            foreach (var seer in seers)
            {
                if (seer && seer.targetSceneDefIndex == (int)scene.sceneDefIndex)
                {
                    return true;
                }
            }

            return false;
        }

        // Cursed book: Reincarnation. The zone picks the next stage itself, not through
        // PickNextStageScene; a forced next stage or an explicit scene is left as it is.
        private static void BookPostfix(CursedBookSacrificeZone __instance, ref SceneDef __result)
        {
            try
            {
                // Only the server changes the result, and only when there is a result to check.
                if (!NetworkServer.active || !__result || !__instance)
                {
                    return;
                }

                Run run = Run.instance;
                if (!Active(run) || !IsBanned(run, __result))
                {
                    return;
                }

                // Stays null when no allowed option exists, and then the banned result is kept.
                SceneDef replacement = null;
                // The reroll path picks among scenes with the same stage order as the most recent
                // scene, leaving that scene out.
                if (__instance.useRerollSceneInstead)
                {
                    // Another stage of the same stage order as the current one.
                    SceneDef mostRecent = SceneCatalog.mostRecentSceneDef;
                    if (!mostRecent)
                    {
                        return;
                    }

                    // Any scene in the catalog with a matching stage order is allowed here, not
                    // only those with weight in a collection.
                    var options = new List<SceneDef>();
                    foreach (var scene in SceneCatalog.allSceneDefs)
                    {
                        if (scene && scene != mostRecent && scene.stageOrder == mostRecent.stageOrder &&
                            ExpansionOk(run, scene) && !IsBanned(run, scene))
                        {
                            options.Add(scene);
                        }
                    }

                    if (options.Count > 0)
                    {
                        // Each option has the same chance, drawn from the run's next-stage RNG.
                        replacement = options[run.nextStageRng.RangeInt(0, options.Count)];
                    }
                }
                else if (!__instance.useNextSceneInstead && !__instance.useExplicitSceneInstead)
                {
                    // The tier collection for the next stage in the current loop is used when one
                    // is set; otherwise the zone's own fixed collection.
                    SceneCollection collection = __instance.sceneTierCollection
                        ? __instance.sceneTierCollection.GetSceneCollection(
                            run.stageClearCountInCurrentLoop + 1)
                        : __instance.sceneCollection;

                    if (collection)
                    {
                        // After looping, a scene is judged and used by its looped version.
                        bool looped = run.loopClearCount > 0;
                        // Starts with a capacity of 8; the filter drops scenes whose expansion is
                        // off and those banned in the form that would be loaded.
                        var selection = new WeightedSelection<SceneDef>(8);
                        collection.AddToWeightedSelection(selection, s => s &&
                            ExpansionOk(run, s) && !IsBanned(run, looped && s.loopedSceneDef
                                ? s.loopedSceneDef : s));

                        if (selection.Count > 0 && selection.GetTotalWeight() > 0f)
                        {
                            // Weighted pick with the run's next-stage RNG; after looping, the
                            // picked scene is swapped for its looped version, as in the filter.
                            SceneDef picked = selection.Evaluate(run.nextStageRng.nextNormalizedFloat);
                            if (picked && looped && picked.loopedSceneDef)
                            {
                                picked = picked.loopedSceneDef;
                            }

                            replacement = picked;
                        }
                    }
                }
                else
                {
                    // A forced next stage or an explicit scene is left as it is.
                    return;
                }

                // Only a replacement found by one of the branches changes the result.
                if (replacement)
                {
                    Log.LogDebug("Stage filter: Reincarnation rolled banned " + SceneName(__result) + "; using " +
                                 SceneName(replacement) + ".");
                    __result = replacement;
                }
                else
                {
                    Log.LogDebug("Stage filter: Reincarnation rolled banned " + SceneName(__result) +
                                 " and nothing else is allowed; keeping it.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Stage filter (Reincarnation): " + ex);
            }
        }

        // A read-only list of what is banned, on the pause menu of runs with bans: the
        // menu's second button is copied and given its own label and action.
        private static void PausePostfix(PauseScreenController __instance)
        {
            try
            {
                Run run = Run.instance;
                // No button in the lobby, in runs where the feature is off, or in runs with no
                // active ban.
                if (!run || PreGameController.instance || !Active(run) ||
                    !groups.Any(g => g.off != null && run.ruleBook.IsChoiceActive(g.off)))
                {
                    return;
                }

                // The layout is found by position: the first child of the main panel holds the
                // buttons.
                if (!__instance.mainPanel || __instance.mainPanel.transform.childCount == 0)
                {
                    return;
                }

                // Needs at least two buttons, because the second one is copied as the template.
                Transform buttons = __instance.mainPanel.transform.GetChild(0);
                if (buttons.childCount < 2)
                {
                    return;
                }

                // The copy is created under the same parent, so it takes on that panel's layout.
                Transform button = UnityEngine.Object.Instantiate(buttons.GetChild(1), buttons);
                button.name = "USP_BannedStagesButton";

                // If the copy has no Button, it is destroyed so no dead button stays on the menu.
                var uiButton = button.GetComponent<Button>();
                if (!uiButton)
                {
                    UnityEngine.Object.Destroy(button.gameObject);
                    return;
                }

                // The copy carries the original button's listeners; replace them.
                uiButton.onClick = new Button.ButtonClickedEvent();
                // The only action of the new button is to open the ban list.
                uiButton.onClick.AddListener(ShowBanList);

                // Give the copy's label its own token, or its own text when it has no
                // language controller.
                string label = Language.GetString("USP_PAUSE_BANNED_STAGES");
                // Inactive children are included so every label is found, whether it is shown or
                // not.
                var controllers = button.GetComponentsInChildren<LanguageTextMeshController>(true);
                foreach (var controller in controllers)
                {
                    controller.token = "USP_PAUSE_BANNED_STAGES";
                }

                // The plain text is set only when no language controller exists, because a
                // controller sets the text from its token.
                if (controllers.Length == 0)
                {
                    foreach (var text in button.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                    {
                        text.text = label;
                    }
                }

                // Placed fourth, or last when there are fewer buttons.
                button.SetSiblingIndex(Mathf.Min(3, buttons.childCount - 1));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Stage filter: could not add the Banned Stages pause button: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a dialog with the ban list and an OK button; nothing happens when no run is
        /// active.
        /// </summary>
        private static void ShowBanList()
        {
            try
            {
                Run run = Run.instance;
                if (run)
                {
                    SimpleDialogBox dialog = SimpleDialogBox.Create(
                        EventSystem.current as MPEventSystem);
                    dialog.headerToken = new SimpleDialogBox.TokenParamsPair("USP_BANLIST_HEADER");
                    // The built text is passed in as the description token.
                    dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(BanListText(run));
                    dialog.AddCancelButton(CommonLanguageTokens.ok);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Stage filter: could not show the Banned Stages list: " + ex.Message);
            }
        }

        /// <summary>
        /// Groups the active bans into lines by tier and returns the text with markup, or the
        /// "none" string when no ban is active.
        /// </summary>
        private static string BanListText(Run run)
        {
            // One line per tier, with the after-looping stages on their own line.
            var lines = new SortedDictionary<int, List<string>>();
            var headers = new Dictionary<int, string>();
            foreach (var group in groups)
            {
                if (group.off == null || !run.ruleBook.IsChoiceActive(group.off))
                {
                    continue;
                }

                // Normal and loop-only groups get separate lines: tier 3 gives key 6, loop-only
                // tier 3 gives 7, and tier 4 gives 8, so the lines sort in that order.
                int lineKey = group.SortTier * 2 + (group.LoopOnly ? 1 : 0);
                List<string> names;
                if (!lines.TryGetValue(lineKey, out names))
                {
                    names = lines[lineKey] = new List<string>();
                    // The header is set by the first group on a line; later groups on that line
                    // only add their names.
                    headers[lineKey] = "Stage " + group.SortTier + (group.LoopOnly ? " (after looping)" : "");
                }

                names.Add(DisplayName(group));
            }

            // An empty dictionary means no Off choice is active.
            if (lines.Count == 0)
            {
                return Language.GetString("USP_BANLIST_NONE");
            }

            var text = new StringBuilder();
            // SortedDictionary gives the lines in ascending key order, so lower tiers come first.
            foreach (var line in lines)
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                text.Append("<style=cIsUtility>").Append(headers[line.Key]).Append(":</style> ")
                    .Append(string.Join(", ", line.Value.ToArray()));
            }

            return text.ToString();
        }
    }
}

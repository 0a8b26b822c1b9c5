/*
 * Keeps the teleporter unusable on ordinary stage scenes until the Access Node mission is done.
 * Harmony prefixes on the teleporter's interactability and prompt both ask Locked. Locked either
 * reads the game's AccessCodesMissionController progress through NodesComplete or, on configured
 * custom maps without a controller, reads CustomNodes. Prefixes on the controller's OnEnable and
 * OnStartServer force the mission to appear on chosen scenes. On custom maps the server coroutine
 * picks spots and tries to spawn a real mission through reflection, falling back to CustomNodes
 * walk-up nodes. A static completed latch is set from several paths, cleared at each stage start,
 * and checked first everywhere.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.PointOfInterest;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Stage3AccessNodes
{
    [BepInPlugin(GUID, "Stage3AccessNodes", "2.3.0")]
    [BepInDependency("JaceDaDorito.LocationsOfPrecipitation", BepInDependency.DependencyFlags.SoftDependency)]
    public class Stage3AccessNodesPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ForceAll;
        internal static ConfigEntry<bool> LockTeleporter;
        internal static ConfigEntry<bool> ApplyOnLoops;
        internal static ConfigEntry<string> ForceScenes;
        internal static ConfigEntry<string> LockedText;
        internal static ConfigEntry<string> CustomScenes;
        internal static ConfigEntry<int> CustomCount;
        internal static ConfigEntry<float> CustomRadius;

        internal static Stage3AccessNodesPlugin Instance;

        /// <summary>
        /// Inactive, scene-persistent parent for the stripped node templates and the effect prefab,
        /// so the templates stay hidden and survive scene loads.
        /// </summary>
        internal static GameObject Holder;
        internal static GameObject FxPrefab;
        internal static GameObject OffTemplate;
        internal static GameObject OnTemplate;
        internal static GameObject SuccessVfx;
        internal const string GUID = "custom.Stage3AccessNodes";

        void Awake()
        {
            Log = Logger;

            // Everything below depends on Enabled at startup: with it off, no assets, patches or
            // stage hooks are installed.
            Enabled = Config.Bind("General", "Enabled", true, "Enable the mod.");
            ForceAll = Config.Bind("Spawn", "GuaranteeOnAllMaps", true,
                "Every map that can have the Access Node mission always has it.");
            ForceScenes = Config.Bind("Spawn", "GuaranteeScenes", "habitat;habitatfall", "Scenes (internal names) where the Access Node mission is always present even if GuaranteeOnAllMaps is off. habitat = Treeborn Colony, habitatfall = Golden Dieback.");
            LockTeleporter = Config.Bind("Teleporter", "LockUntilNodesComplete", true,
                "On stage 3 (and any map with the Access Node mission) the teleporter cannot be activated until every Access Node has been hit and the code completed.");
            ApplyOnLoops = Config.Bind("Teleporter", "ApplyOnLoops", true, "Also lock on stages 8, 13, ...");
            LockedText = Config.Bind("Teleporter", "LockedPrompt", "Activate all the Access Nodes first",
                "Prompt shown on the locked teleporter.");
            CustomScenes = Config.Bind("CustomNodes", "Scenes", "habitat;habitatfall",
                "Maps without built-in Access Nodes that get one added (a real Access Node mission, exactly like the built-in ones: press the interact key, Solus Amalgamator boss fight; needs LocationsOfPrecipitation, otherwise a simple walk-up node). Placed at a Newt Altar spot or a random ground spot. habitat = Treeborn Colony, habitatfall = Golden Dieback.");
            CustomCount = Config.Bind("CustomNodes", "Count", 1, "Number of custom Access Nodes.");
            CustomRadius = Config.Bind("CustomNodes", "ActivationRadius", 6f, "Walk within this many metres of a custom node to activate it.");

            Instance = this;

            if (Enabled.Value)
            {
                try { MakeAssets(); }
                catch (Exception e) { Log.LogError("Assets: " + e); }

                // Registers the provider that adds FxPrefab as an effect definition to the game's
                // content.
                ContentManager.collectContentPackProviders += add => { add(new Provider()); };
                Stage.onStageStartGlobal += OnStageStart;

                var harmony = new Harmony(GUID);
                // The same ForcePrefix runs before both OnEnable and OnStartServer, so the force
                // flag is already set when either original method runs.
                harmony.Patch(AccessTools.Method(typeof(AccessCodesMissionController), "OnEnable"),
                    prefix: new HarmonyMethod(typeof(Stage3AccessNodesPlugin), "ForcePrefix"));
                harmony.Patch(AccessTools.Method(typeof(AccessCodesMissionController), "OnStartServer"),
                    prefix: new HarmonyMethod(typeof(Stage3AccessNodesPlugin), "ForcePrefix"));
                harmony.Patch(AccessTools.Method(typeof(AccessCodesMissionController), "ActivateCode"),
                    postfix: new HarmonyMethod(typeof(Stage3AccessNodesPlugin), "ActivateCodePostfix"));
                // Both teleporter prefixes return false when locked, which makes Harmony skip the
                // original method and keep the value the prefix wrote.
                harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "GetInteractability"),
                    prefix: new HarmonyMethod(typeof(Stage3AccessNodesPlugin), "InteractPrefix"));
                harmony.Patch(AccessTools.Method(typeof(TeleporterInteraction), "GetContextString"),
                    prefix: new HarmonyMethod(typeof(Stage3AccessNodesPlugin), "ContextPrefix"));

                if (ForceAll.Value)
                {
                    AccessCodesMissionController.forceAccessNode = true;
                }

                // Subscribed after OnStageStart, so this reset runs second. That does not matter
                // here because OnStageStart only starts a coroutine that waits three seconds
                // before reading any state.
                Stage.onStageStartGlobal += delegate (Stage _)
                {
                    completed = false;
                    listened = false;
                    CustomNodes.Reset();
                };
            }
        }

        /// <summary>
        /// Runs on every ActivateCode call. The unlock latches for the rest of the stage once the
        /// activated code is the final one.
        /// </summary>
        private static void ActivateCodePostfix(AccessCodesMissionController __instance)
        {
            // A final code of 0 never counts, so a controller whose code is not set cannot unlock
            // the teleporter through this path.
            if (!__instance || __instance._finalCode == 0 || __instance._currentCode != __instance._finalCode)
            {
                return;
            }

            // The log line appears only on the first unlock of a stage, although the latch is
            // written on every matching call.
            if (!completed)
            {
                Log.LogInfo("Access code activated - teleporter unlocked.");
            }

            completed = true;
        }

        /// <summary>
        /// Stage-wide latch: once true, Locked returns false until the next stage start clears it.
        /// </summary>
        private static bool completed;
        /// <summary>
        /// Ensures only one listener is added to the controller's alternate-fight event per stage.
        /// </summary>
        private static bool listened;
        /// <summary>
        /// Per-instance countdown that throttles Update to one poll every 0.25 s. At 60 fps that is
        /// roughly one poll every 15 frames.
        /// </summary>
        private float pollTimer;
        private string lastStates;

        private void Update()
        {
            pollTimer -= Time.deltaTime;
            if (pollTimer > 0f)
            {
                return;
            }

            pollTimer = 0.25f;

            try
            {
                var mc = AccessCodesMissionController.instance;
                if (!mc)
                {
                    return;
                }

                // The return value is ignored. The call is made for its side effects: adding the
                // server listener and setting the latch as early as possible.
                NodesComplete(mc);

                // Builds a summary of the code progress and each node's current state type name,
                // for example "code 2/3 nodes: Idle". It is logged only when the text changes, so
                // a steady state produces no repeated log lines.
                string summary = "code " + mc._currentCode + "/" + mc._finalCode + " nodes:";
                if (mc.nodes != null)
                {
                    foreach (var n in mc.nodes)
                    {
                        if (!n.node)
                        {
                            summary += " (missing)";
                            continue;
                        }

                        var esm = n.node.GetComponentInChildren<EntityStateMachine>(true);
                        summary += " " + (esm != null && esm.state != null ? esm.state.GetType().Name : "?");
                    }
                }

                if (summary != lastStates)
                {
                    lastStates = summary;
                    Log.LogInfo("Access nodes: " + summary + (completed ? " [complete]" : ""));
                }
            }
            catch { }
        }

        /// <summary>
        /// ForceAll wins outright. Otherwise the scene must match one ';'-separated entry, trimmed
        /// and compared case-insensitively, so " HabitatFall" in the config matches "habitatfall".
        /// A null config value becomes an empty entry that never matches a non-empty name.
        /// </summary>
        private static bool SceneForced(string scene)
        {
            if (ForceAll.Value)
            {
                return true;
            }

            if (string.IsNullOrEmpty(scene))
            {
                return false;
            }

            return (ForceScenes.Value ?? "").Split(';').Any(s => s.Trim().Equals(scene, StringComparison.OrdinalIgnoreCase));
        }

        private static void ForcePrefix(AccessCodesMissionController __instance)
        {
            try
            {
                // The controller's own scene name is preferred. The most recent scene definition
                // is used only when that name is empty.
                var go = __instance ? __instance.gameObject : null;
                string scene = go ? go.scene.name : null;

                if (string.IsNullOrEmpty(scene) && SceneCatalog.mostRecentSceneDef)
                {
                    scene = SceneCatalog.mostRecentSceneDef.cachedName;
                }

                if (SceneForced(scene))
                {
                    AccessCodesMissionController.forceAccessNode = true;
                }
            }
            catch (Exception e) { Log.LogWarning("ForcePrefix: " + e.Message); }
        }

        /// <summary>
        /// Allows a lock only during a run and only on scenes of type Stage. Once five stages are
        /// cleared it also needs ApplyOnLoops, so with that option off the sixth and later stages
        /// stay unlocked.
        /// </summary>
        private static bool LockStageAllowed()
        {
            if (!Run.instance)
            {
                return false;
            }

            if (Run.instance.stageClearCount >= 5 && !ApplyOnLoops.Value)
            {
                return false;
            }

            var sd = SceneCatalog.mostRecentSceneDef;
            return sd && sd.sceneType == SceneType.Stage;
        }

        /// <summary>
        /// Checks run in order, and each one that passes returns at once. First the latch; then a
        /// completed code with a non-zero final value, which latches. A missing node array counts
        /// as complete, as does every node being missing or inactive. Finally, every live node must
        /// have a state machine in a state named "Complete", which also latches. With two live
        /// nodes and only one complete, done is 1 against live 2, so the result is false.
        /// </summary>
        private static bool NodesComplete(AccessCodesMissionController mc)
        {
            if (completed)
            {
                return true;
            }

            // Server-only and once per stage: the alternate-fight trigger also sets the latch,
            // covering completion that is not seen through the code fields.
            if (NetworkServer.active && !listened && mc.onTriggerAlternateFightServer != null)
            {
                listened = true;
                mc.onTriggerAlternateFightServer.AddListener(delegate
                {
                    completed = true;
                    Log.LogInfo("Access nodes completed - teleporter unlocked.");
                });
            }

            try
            {
                if (mc._finalCode != 0 && mc._currentCode == mc._finalCode)
                {
                    completed = true;
                    Log.LogInfo("Access code complete (" + mc._currentCode + ") - teleporter unlocked.");
                    return true;
                }
            }
            catch { }

            if (mc.nodes == null)
            {
                return true;
            }

            // Unlike the count below, this test also treats present but inactive nodes as absent.
            if (mc.nodes.All(n => !n.node || !n.node.activeInHierarchy))
            {
                return true;
            }

            int live = 0, done = 0;
            foreach (var n in mc.nodes)
            {
                if (!n.node)
                {
                    continue;
                }

                live++;
                // The stage unlocks once every live node's state machine reaches a state named
                // "Complete".
                foreach (var esm in n.node.GetComponentsInChildren<EntityStateMachine>(true))
                {
                    if (esm.state != null && esm.state.GetType().Name == "Complete")
                    {
                        done++;
                        break;
                    }
                }
            }

            if (live > 0 && done == live)
            {
                completed = true;
                return true;
            }

            // Reached only when some live node is not yet complete. Its only effect is to return
            // true when no node object exists at all.
            return live == 0;
        }

        /// <summary>
        /// Order matters. Config and latch checks come first. A custom map without a controller
        /// defers to CustomNodes. A map with a real controller locks only while that controller is
        /// enabled, the run has its required expansion, and NodesComplete reports unfinished work.
        /// </summary>
        internal static bool Locked()
        {
            if (!LockTeleporter.Value || completed)
            {
                return false;
            }

            if (!LockStageAllowed())
            {
                return false;
            }

            var mc = AccessCodesMissionController.instance;
            // When SpawnRealMission succeeded on a custom map, a controller exists, so that map
            // falls through to the normal controller checks below.
            if (IsCustomScene() && !mc)
            {
                return !CustomNodes.AllActive();
            }

            if (!mc || !mc.isActiveAndEnabled)
            {
                return false;
            }

            try
            {
                // If this check throws, the exception is swallowed and the lock decision moves on
                // to NodesComplete.
                if (!mc.RunHasRequiredExpansion())
                {
                    return false;
                }
            }
            catch { }

            return !NodesComplete(mc);
        }

        private static bool InteractPrefix(ref Interactability __result)
        {
            try
            {
                if (Locked())
                {
                    // ConditionsNotMet keeps the teleporter from being used while its prompt still
                    // shows the locked text.
                    __result = Interactability.ConditionsNotMet;
                    return false;
                }
            }
            catch (Exception e) { Log.LogError(e); }

            return true;
        }

        private static bool ContextPrefix(ref string __result)
        {
            try
            {
                if (Locked())
                {
                    __result = LockedText.Value;
                    return false;
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Same matching rules as SceneForced but against CustomScenes, with no catch-all option. A
        /// missing scene name never matches.
        /// </summary>
        internal static bool IsCustomScene()
        {
            var sd = SceneCatalog.mostRecentSceneDef;
            string scene = sd ? sd.cachedName : null;
            if (string.IsNullOrEmpty(scene))
            {
                return false;
            }

            return (CustomScenes.Value ?? "").Split(';').Any(x => x.Trim().Equals(scene, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a visual-only copy: every script and network identity is removed immediately, so
        /// nothing runs or networks when the copy is later cloned. Parenting under the inactive
        /// Holder keeps the template itself hidden. A null prefab gives null.
        /// </summary>
        private static GameObject StripCopy(GameObject prefab, string name)
        {
            if (!prefab)
            {
                return null;
            }

            var g = UnityEngine.Object.Instantiate(prefab, Holder.transform);
            g.name = name;
            foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(mb);
            }

            foreach (var ni in g.GetComponentsInChildren<NetworkIdentity>(true))
            {
                UnityEngine.Object.DestroyImmediate(ni);
            }

            return g;
        }

        private static void MakeAssets()
        {
            // Must exist before StripCopy is called, because StripCopy parents every template
            // under it.
            Holder = new GameObject("Stage3AccessNodesPrefabs");
            Holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Holder);

            // A bare effect prefab, built in code, that Provider registers as an EffectDef.
            FxPrefab = new GameObject("S3NodeFx");
            FxPrefab.transform.SetParent(Holder.transform, false);
            var ec = FxPrefab.AddComponent<EffectComponent>();
            ec.applyScale = false;
            ec.positionAtReferencedTransform = false;
            ec.parentToReferencedTransform = false;
            var attrs = FxPrefab.AddComponent<VFXAttributes>();
            attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            attrs.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            FxPrefab.AddComponent<S3NodeFx>();

            // Each asset loads in its own try block with a blocking wait, so one missing asset
            // leaves the others and their templates usable.
            try
            {
                var offA = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/AccessCodesNode/AccessCodesNodeOFF.prefab");
                OffTemplate = StripCopy(offA.WaitForCompletion(), "S3NodeOff");
            }
            catch (Exception e) { Log.LogWarning("Node OFF model: " + e.Message); }

            try
            {
                var onA = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/AccessCodesNode/AccessCodesNodeON.prefab");
                OnTemplate = StripCopy(onA.WaitForCompletion(), "S3NodeOn");
            }
            catch (Exception e) { Log.LogWarning("Node ON model: " + e.Message); }

            try
            {
                var vfxA = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/AccessCodesNode/NodeSuccessVFX.prefab");
                // Used as-is, not stripped, because it is passed to EffectManager as an effect. On
                // failure it stays null, which Activate checks.
                SuccessVfx = vfxA.WaitForCompletion();
            }
            catch { }
        }

        private void OnStageStart(Stage st)
        {
            // Only the server builds nodes, and only on configured custom maps where a lock would
            // apply.
            if (NetworkServer.active && IsCustomScene() && LockStageAllowed())
            {
                StartCoroutine(ServerNodes());
            }
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Casts from 30 m above the point, straight down for 200 m, against world geometry
            // only, ignoring triggers. For a point at y = 10 the ray covers y = 40 down to y =
            // -160. If nothing is hit, the unadjusted point is returned.
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            return p;
        }

        private static bool SpawnRealMission(Vector3 position)
        {
            try
            {
                // The mission controller prefab is read by reflection from a static field on
                // another mod's type. If the type, the field or its value is missing, the method
                // returns false and the caller uses walk-up nodes.
                var setup = AccessTools.TypeByName("LOP.SetupDLC3AccessNode");
                var f = setup == null ? null : AccessTools.Field(setup, "accessNodeMissionController");
                var mcPrefab = f == null ? null : f.GetValue(null) as GameObject;
                if (!mcPrefab)
                {
                    Log.LogWarning("LocationsOfPrecipitation's Access Node mission isn't available; using a simple walk-up node instead.");
                    return false;
                }

                var nodeLoad = Addressables.LoadAssetAsync<GameObject>("383d1a1eefe41db4eb8708719f86fc03");
                var nodePrefab = nodeLoad.WaitForCompletion();
                if (!nodePrefab)
                {
                    Log.LogWarning("Access Node prefab not found; using a simple walk-up node instead.");
                    return false;
                }

                var rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // Runs before the node is created, so a point-of-interest manager exists when the
                // mission spawns.
                EnsurePointOfInterest(position, rot);

                var node = UnityEngine.Object.Instantiate(nodePrefab, position, rot);
                NetworkServer.Spawn(node);

                var go = UnityEngine.Object.Instantiate(mcPrefab);
                var mc = go.GetComponent<AccessCodesMissionController>();
                // The node list is assigned before NetworkServer.Spawn, so the controller already
                // holds its single node, with id 0, when it is spawned.
                mc.nodes = new AccessCodesNodeData[]
                {
                    new AccessCodesNodeData
                    {
                        node = node,
                        id = 0
                    }
                };
                NetworkServer.Spawn(go);

                Log.LogInfo("Added a real Access Node mission to this map.");
                return true;
            }
            catch (Exception e)
            {
                Log.LogError("Access Node mission: " + e);
                return false;
            }
        }

        private static void EnsurePointOfInterest(Vector3 position, Quaternion rotation)
        {
            var manager = PointOfInterestManager.Singleton;
            // The existing manager is kept only if it has at least one entry and every entry is
            // still alive. Otherwise a new single-point manager replaces the singleton.
            if (manager && manager.PointsOfInterest != null && manager.PointsOfInterest.Count(p => p) >= 1 &&
                manager.PointsOfInterest.All(p => p))
            {
                return;
            }

            var root = new GameObject("S3AccessNodePointsOfInterest");
            var point = new GameObject("S3AccessNodePoint");
            point.transform.SetParent(root.transform, false);
            point.transform.SetPositionAndRotation(position, rotation);
            var poi = point.AddComponent<PointOfInterest>();
            var managerObject = root.AddComponent<PointOfInterestManager>();
            managerObject.PointsOfInterest = new[] { poi };
            PointOfInterestManager.Singleton = managerObject;
        }

        private IEnumerator ServerNodes()
        {
            // Gives the freshly loaded scene three seconds before any objects are searched.
            yield return new WaitForSeconds(3f);

            int want = Mathf.Max(1, CustomCount.Value);
            var spots = new List<Vector3>();

            // FindObjectsOfTypeAll also returns assets that are not in a scene, so the IsValid
            // check keeps only statues placed in the loaded scene. Shop-type statues are shuffled
            // randomly so repeated visits can choose different ones.
            var portals = UnityEngine.Resources.FindObjectsOfTypeAll<PortalStatueBehavior>()
                .Where(a => a && a.gameObject.scene.IsValid() && a.portalType == PortalStatueBehavior.PortalType.Shop)
                .OrderBy(a => UnityEngine.Random.value)
                .ToList();
            foreach (var p in portals)
            {
                if (spots.Count >= want)
                {
                    break;
                }

                // The statue's facing is flattened to horizontal. The spot is 6 m in front of the
                // statue, dropped to the ground. A near-vertical facing falls back to world
                // forward.
                var fwd = p.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f)
                {
                    fwd = Vector3.forward;
                }

                spots.Add(Ground(p.transform.position + fwd.normalized * 6f));
            }

            try
            {
                var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                var graphNodes = graph ? AccessTools.Field(typeof(NodeGraph), "nodes")?.GetValue(graph) as Array : null;
                if (graphNodes != null && graphNodes.Length > 0)
                {
                    FieldInfo pf = null;
                    // Fills any remaining spots from random ground-graph nodes, read by
                    // reflection. A candidate is kept only if it is more than 60 m from every spot
                    // chosen so far. After 400 tries the search stops with whatever it has: for
                    // example, if three spots are wanted and one statue was found, it may end with
                    // only one or two.
                    for (int tries = 0; spots.Count < want && tries < 400; tries++)
                    {
                        var n = graphNodes.GetValue(UnityEngine.Random.Range(0, graphNodes.Length));
                        if (pf == null)
                        {
                            pf = n.GetType().GetField("position");
                        }

                        Vector3 p = (Vector3)pf.GetValue(n);
                        if (spots.All(s => Vector3.Distance(s, p) > 60f))
                        {
                            spots.Add(p);
                        }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Ground nodes: " + e.Message); }

            // Checked after the spot search so that a mission created during the three-second wait
            // is respected and nothing is added.
            if (AccessCodesMissionController.instance)
            {
                Log.LogInfo("This map already has an Access Node mission.");
                yield break;
            }

            // A real mission uses only the first spot. Any extra spots apply only to the walk-up
            // fallback.
            if (spots.Count > 0 && SpawnRealMission(spots[0]))
            {
                yield break;
            }

            // The statue count in the log is min(statues found, wanted), which matches the order
            // in which spots were filled.
            Log.LogInfo("Placed " + spots.Count + " custom Access Node(s) (" + Mathf.Min(portals.Count, want) + " at Newt Altars).");
            CustomNodes.ServerInit(spots);

            // Ticks every quarter second until CustomNodes.Reset at the next stage start clears
            // ServerActive.
            while (CustomNodes.ServerActive)
            {
                CustomNodes.ServerTick();
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Supplies a content pack whose only added content is the FxPrefab effect definition,
        /// built during static loading and copied out when the game asks for the pack.
        /// </summary>
        private class Provider : IContentPackProvider
        {
            public string identifier
            {
                get
                {
                    return GUID;
                }
            }

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                try
                {
                    // Set by reflection and ignored on failure, so the pack's identifier matches
                    // the provider's GUID when the property is writable.
                    AccessTools.Property(typeof(ContentPack), "identifier")?.SetValue(pack, GUID, null);
                }
                catch {}

                if (FxPrefab)
                {
                    var def = new EffectDef(FxPrefab);
                    try
                    {
                        // Turns pooling off for this effect when the field exists; if the field is
                        // missing, the effect keeps its default.
                        AccessTools.Field(typeof(EffectDef), "shouldPool")?.SetValue(def, false);
                    }
                    catch {}

                    pack.effectDefs.Add(new[] { def });
                }

                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // Copies the already built pack into the game's output; there is no other work to
                // do here.
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }

            private readonly ContentPack pack = new ContentPack();
        }
    }
}

/*
 * Adds portals through BepInEx hooks. When a teleporter finishes charging on the fourth stage, or
 * on the fourth stage of each loop if that option is on, the server places a preloaded Haunt
 * portal card near the teleporter. At startup it can also rewrite the Commencement frog prefab's
 * PortalSpawner, so the frog opens either a Void portal or a Null Portal whose custom card leads
 * to the arena scene. In the arena, Harmony postfixes on PortalSpawner.Start and on the
 * mission-completed state force the void portal to spawn and disable Null Portal exits. Those
 * exits are also checked again on every stage start.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Addr = UnityEngine.AddressableAssets.Addressables;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ChatMessage = RoR2.Chat.SimpleChatMessage;

namespace HauntPortalOnStage4
{
    // Spawns the Solutional Haunt portal on the 4th stage of a run.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("milalor.VoidLocusAfterMithrix", BepInDependency.DependencyFlags.SoftDependency)]
    public class HauntPortalPlugin : BaseUnityPlugin
    {
        public const string GUID = "custom.HauntPortalOnStage4";
        public const string NAME = "HauntPortalOnStage4";
        public const string VERSION = "1.3.0";

        // iscHardwareProgPortal_Haunt.asset lives in the DLC3 content pack.
        private const string SpawnCardPath = "RoR2/DLC3/iscHardwareProgPortal_Haunt.asset";

        /// <summary>
        /// Filled asynchronously from Awake and stays null until the load completes or if it fails,
        /// which OnTeleporterCharged checks before spawning.
        /// </summary>
        private static RoR2.InteractableSpawnCard hauntPortalCard;

        private ConfigEntry<bool> applyOnLoops;

        private ConfigEntry<string> frogPortal;
        private const string NullPortalPath = "RoR2/Base/PortalArena/PortalArena.prefab";
        private const string NullPortalMessage = "<style=cIsUtility>A Null Portal has opened...</style>";
        /// <summary>
        /// Set by SetupFrog only in NullPortal mode.
        /// </summary>
        private static GameObject nullPortalPrefab;
        private const string FrogPath = "RoR2/Base/moon/FrogInteractable.prefab";
        private const string VoidPortalCardPath = "RoR2/DLC1/PortalVoid/iscVoidPortal.asset";
        private static ConfigEntry<bool> noNullPortal;
        private static ConfigEntry<bool> alwaysVoidPortal;

        internal static ManualLogSource Log;
        
        private void Awake()
        {
            applyOnLoops = Config.Bind("General", "ApplyOnLoops", false,
                "If true, also spawns the portal on the 4th stage of every loop (stage 9, 14, ...).");

            // Preload the card so it's ready at stage 4.
            Addr.LoadAssetAsync<RoR2.InteractableSpawnCard>(SpawnCardPath).Completed += handle =>
            {
                hauntPortalCard = handle.Result;
                if (hauntPortalCard == null)
                    Logger.LogError("Failed to load RoR2/DLC3/iscHardwareProgPortal_Haunt.asset");
            };

            // Hooked on a static global event, which OnDestroy unhooks again.
            RoR2.TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            
            // AcceptableValueList restricts this entry to the three listed values.
            frogPortal = Config.Bind("Commencement Frog", "Portal", "NullPortal",
                new ConfigDescription(
                    "Which portal Commencement's frog opens: NullPortal (to the Void Fields), VoidLocus, or Vanilla (its usual portal).",
                    new AcceptableValueList<string>("NullPortal", "VoidLocus", "Vanilla")));
            // Vanilla leaves the frog prefab untouched, and of the other two values only VoidLocus
            // passes true.
            if (frogPortal.Value != "Vanilla")
                SetupFrog(frogPortal.Value == "VoidLocus");

            // Static, like alwaysVoidPortal, because the static Harmony postfixes and the
            // stage-start hook read them.
            noNullPortal = Config.Bind("Void Fields", "NoNullPortal", true,
                "The Null Portal (to the next stage) never opens in the Void Fields: " +
                "the only way out is the void portal that opens once every cell is breached.");
            alwaysVoidPortal = Config.Bind("Void Fields", "AlwaysVoidPortal", true,
                "The void portal always opens once every cell in the Void Fields is breached, " +
                "Eclipse included (Eclipse normally blocks it).");
            // Set before patching because the static postfixes log through it.
            Log = Logger;
            try
            {
                var h = new Harmony(GUID);
                // AccessTools resolves the target methods by name. If one is missing or patching
                // throws, patching stops at that hook and the error is logged, but the stage-start
                // hook below is still added.
                h.Patch(AccessTools.Method(typeof(PortalSpawner), "Start"),
                    postfix: new HarmonyMethod(typeof(HauntPortalPlugin), "PortalSpawnerStartPostfix"));
                h.Patch(AccessTools.Method(typeof(ArenaMissionController.MissionCompleted), "OnEnter"),
                    postfix: new HarmonyMethod(typeof(HauntPortalPlugin), "ArenaCompletedPostfix"));
            }
            catch (Exception e) { Logger.LogError("Void Fields hooks: " + e); }
            // Catches Null Portals already present when the arena scene loads. HideNullPortals
            // rechecks the scene and the NoNullPortal option itself.
            Stage.onStageStartGlobal += st => { if (InArena()) HideNullPortals(); };
        }

        private static bool InArena()
        {
            // Uses the most recently loaded scene definition and returns false when none is set.
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene && scene.cachedName == "arena";
        }

        private static void PortalSpawnerStartPostfix(PortalSpawner __instance)
        {
            try
            {
                // Returns early on clients, when the option is off, when the spawner already plans
                // to spawn, or outside the arena, so only an arena spawner that declined is
                // changed.
                if (!NetworkServer.active || !alwaysVoidPortal.Value || !__instance ||
                    __instance.WillSpawn || !InArena())
                    return;
                var card = __instance.portalSpawnCard;
                // Only spawners whose card name contains "void" in any letter case are forced, and
                // all others are left alone.
                if (!card || card.name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                // Respects a required expansion that the current run has disabled. Having no run
                // or no required expansion lets the spawner through.
                if (__instance.requiredExpansion && Run.instance &&
                    !Run.instance.IsExpansionEnabled(__instance.requiredExpansion))
                    return;
                // WillSpawn is flipped after Start has already run, and the spawner's own preview
                // token, if set, is broadcast to all players.
                __instance.WillSpawn = true;
                if (!string.IsNullOrEmpty(__instance.spawnPreviewMessageToken))
                    Chat.SendBroadcastChat(new ChatMessage { baseToken = __instance.spawnPreviewMessageToken });
                Log.LogInfo("The Void Fields' void portal will open when every cell is breached.");
            }
            catch (Exception e) { Log.LogWarning("Void Fields void portal: " + e.Message); }
        }

        private static void ArenaCompletedPostfix()
        {
            // Passes the mission controller's clearedEffect when a controller exists, so exits
            // under that object are caught as well.
            try { HideNullPortals(ArenaMissionController.instance ? ArenaMissionController.instance.clearedEffect : null); }
            catch (Exception e) { Log.LogWarning("Void Fields null portal: " + e.Message); }
        }

        /// <summary>
        /// Turns off arena exits that are named like PortalArena, or that sit under clearedEffect
        /// and use the run's next stage. With no clearedEffect, only the name test applies.
        /// </summary>
        private static void HideNullPortals(GameObject clearedEffect = null)
        {
            if (!noNullPortal.Value || !InArena()) return;
            // FindObjectsOfType skips disabled scene objects, which is exactly
            // the clearedEffect case this is here to catch.
            foreach (var sec in Resources.FindObjectsOfTypeAll<SceneExitController>())
            {
                // Prefab assets have no valid scene; skip them.
                if (!sec || !sec.gameObject.scene.IsValid()) continue;
                bool named = sec.name.StartsWith("PortalArena", StringComparison.OrdinalIgnoreCase);
                bool child = clearedEffect && sec.transform.IsChildOf(clearedEffect.transform) &&
                             sec.useRunNextStageScene;
                if (named || child)
                {
                    // An active object is switched off. An already inactive one only has its exit
                    // component disabled, so that component stays off if the object is activated
                    // later.
                    if (sec.gameObject.activeSelf)
                    {
                        sec.gameObject.SetActive(false);
                        Log.LogInfo("Closed the Void Fields' Null Portal.");
                    }
                    else
                        sec.enabled = false;
                }
            }
        }

        // The frog is a vanilla PortalSpawner, so swapping which portal it
        // spawns is just swapping its card.
        private void SetupFrog(bool voidLocus)
        {
            // Only a warning, and the swap below still happens.
            if (Chainloader.PluginInfos.ContainsKey("milalor.VoidLocusAfterMithrix"))
                Logger.LogWarning(
                    "The VoidLocusAfterMithrix mod is still installed. Its change is part of " +
                    "HauntPortalOnStage4, so remove it or it may fight over the frog.");
            try
            {
                // Loads synchronously during Awake and edits the shared prefab asset, so each frog
                // instantiated afterwards carries the changed spawner.
                var frog = Addr.LoadAssetAsync<GameObject>(FrogPath).WaitForCompletion();
                var voidCard = Addr.LoadAssetAsync<RoR2.InteractableSpawnCard>(VoidPortalCardPath).WaitForCompletion();
                var spawner = frog ? frog.GetComponent<PortalSpawner>() : null;
                // The void card is needed in both modes: VoidLocus uses it directly and NullPortal
                // copies its settings.
                if (!spawner || !voidCard)
                {
                    Logger.LogWarning("Could not find the frog or a portal spawn card; the frog is unchanged.");
                    return;
                }

                if (voidLocus)
                {
                    spawner.portalSpawnCard = voidCard;
                    Logger.LogInfo("Commencement frog now opens a Void Locus portal.");
                    return;
                }

                nullPortalPrefab = FindNullPortal();
                if (!nullPortalPrefab)
                {
                    Logger.LogWarning("Could not find the Null Portal; the frog is unchanged.");
                    return;
                }
                // The destination fix needs a card type that overrides Spawn.
                var card = ScriptableObject.CreateInstance<NullPortalSpawnCard>();
                // Copies every instance field declared on InteractableSpawnCard and on SpawnCard
                // from the void card, so the new card inherits its spawn settings. DeclaredOnly
                // keeps fields of base Unity types out of the copy, and the name and prefab are
                // overwritten right after.
                foreach (var t in new[] { typeof(RoR2.InteractableSpawnCard), typeof(RoR2.SpawnCard) })
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        f.SetValue(card, f.GetValue(voidCard));
                card.name = "iscNullPortalFrog";
                card.prefab = nullPortalPrefab;
                spawner.portalSpawnCard = card;
                spawner.spawnMessageToken = NullPortalMessage;
                // Registers the prefab with the client scene only when it is networked, so clients
                // can create the portal the server spawns.
                if (nullPortalPrefab.GetComponent<NetworkIdentity>())
                    ClientScene.RegisterPrefab(nullPortalPrefab);
                Logger.LogInfo("Commencement frog now opens a Null Portal (" + nullPortalPrefab.name + ").");
            }
            catch (Exception e) { Logger.LogError("Commencement frog: " + e); }
        }

        private GameObject FindNullPortal()
        {
            // Tries three sources in turn: the known address, any Addressables key ending in
            // /PortalArena.prefab, and then a legacy Resources path. It returns null if all of
            // them fail.
            var go = TryLoadPrefab(NullPortalPath);
            if (go) return go;
            try
            {
                foreach (var locator in Addr.ResourceLocators)
                    foreach (var key in locator.Keys)
                    {
                        var path = key as string;
                        // Keys that are not strings are skipped.
                        if (path != null && path.EndsWith("/PortalArena.prefab", StringComparison.OrdinalIgnoreCase))
                        {
                            go = TryLoadPrefab(path);
                            if (go)
                            {
                                Logger.LogInfo("Null Portal found at " + path);
                                return go;
                            }
                        }
                    }
            }
            catch (Exception e) { Logger.LogWarning("Null Portal search: " + e.Message); }
            // Exceptions here are swallowed, leaving go null from the failed searches.
            try { go = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/PortalArena"); }
            catch (Exception) { }
            return go;
        }

        private static GameObject TryLoadPrefab(string key)
        {
            try
            {
                // Checks that the key maps to at least one GameObject location before loading, so
                // an unknown key returns null instead of failing the load. Any exception also
                // returns null.
                var locs = Addr.LoadResourceLocationsAsync(key, typeof(GameObject)).WaitForCompletion();
                if (locs == null || locs.Count == 0) return null;
                return Addr.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            }
            catch (Exception) { return null; }
        }
        
        private void OnDestroy()
        {
            RoR2.TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
        }

        private void OnTeleporterCharged(RoR2.TeleporterInteraction teleporter)
        {
            // Spawn only on stage 4 (and its loop stages when ApplyOnLoops is on), on the server.
            if (!NetworkServer.active || Run.instance == null || teleporter == null)
                return;

            // Counts the stages cleared before this one, so stage 5 gives 4.
            int stageCount = Run.instance.stageClearCount; // 0-based: stage 4 => 3, stage 9 => 8
            // With ApplyOnLoops, a count of 4 gives 4 % 5 = 4 and is skipped, while 13 gives 3 and
            // qualifies.
            bool applies = applyOnLoops.Value
                ? (stageCount % 5 == 3)   // stages 4, 9, 14, ...
                : (stageCount == 3);      // just stage 4

            if (!applies) return;

            if (hauntPortalCard == null)
            {
                Logger.LogError("Haunt portal spawn card not loaded; cannot spawn portal.");
                return;
            }

            // Spawn it on the ground near the teleporter.
            var placement = new DirectorPlacementRule
            {
                minDistance = 10f,
                maxDistance = 40f,
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                position = teleporter.transform.position
            };

            // Draws placement randomness from the run's stage RNG.
            var request = new DirectorSpawnRequest(hauntPortalCard, placement, Run.instance.stageRng);

            // A missing DirectorCore is treated like a failed spawn.
            GameObject portal = DirectorCore.instance != null ? DirectorCore.instance.TrySpawnObject(request) : null;

            if (portal == null)
            {
                // Fallback: try near the teleporter's forward position on the ground.
                Vector3 pos = teleporter.transform.position + teleporter.transform.forward * 12f + Vector3.up * 5f;
                // Casts 50 units down from 5 units above a point 12 units ahead of the teleporter.
                // With no World-layer hit, the position stays at that raised point.
                if (Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 50f, LayerMask.GetMask("World")))
                    pos = hit.point;

                // The same request is retried with the rule switched to Direct at the new
                // position.
                placement.placementMode = DirectorPlacementRule.PlacementMode.Direct;
                placement.position = pos;
                portal = DirectorCore.instance != null ? DirectorCore.instance.TrySpawnObject(request) : null;
            }

            if (portal != null)
            {
                // Sends a literal styled string as baseToken, the same way NullPortalMessage is
                // used for the frog.
                Chat.SendBroadcastChat(new ChatMessage
                {
                    baseToken = "<style=cIsUtility>An Encrypted Portal has opened...</style>"
                });
                Logger.LogInfo("Spawned Solutional Haunt portal at " + portal.transform.position);
            }
            else
                Logger.LogError("Failed to spawn Solutional Haunt portal.");
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// A local definition of this attribute lets assembly-level IgnoresAccessChecksTo declarations
    /// compile. The runtime matches it by name to relax access checks against the named assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
            AssemblyName = assemblyName;
        }

        public string AssemblyName { get; }
    }
}

namespace HauntPortalOnStage4
{
    // Null Portal spawn card that points the spawned portal at the Void Fields.
    public class NullPortalSpawnCard : RoR2.InteractableSpawnCard
    {
        /// <summary>
        /// Lets the base card spawn the portal first, then retargets its SceneExitController from
        /// the run's next stage to the arena scene. If the instance, the controller or the scene
        /// definition is missing, only a warning is logged and the portal keeps its own
        /// destination.
        /// </summary>
        protected override void Spawn(UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
            RoR2.DirectorSpawnRequest directorSpawnRequest, ref RoR2.SpawnCard.SpawnResult result)
        {
            base.Spawn(position, rotation, directorSpawnRequest, ref result);
            try
            {
                var go = result.spawnedInstance;
                var exit = go ? go.GetComponent<RoR2.SceneExitController>() : null;
                var scene = RoR2.SceneCatalog.FindSceneDef("arena");
                if (exit && scene)
                {
                    exit.useRunNextStageScene = false;
                    exit.destinationScene = scene;
                }
                else
                    UnityEngine.Debug.LogWarning(
                        "[HauntPortalOnStage4] Couldn't point the Null Portal at the Void Fields.");
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[HauntPortalOnStage4] Null Portal destination: " + e.Message);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ProperSave;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace SaveSlots
{
    /// <summary>
    /// The start: a "Save Slots" button in the lobby opens SlotMenu, a starting run closes it, and
    /// each stage start writes the run to its slot (the active one, else the one chosen for the next
    /// new run, else the first empty one) with ProperSave's data and the players' backups; a Halcyon
    /// Shrine activated, the teleporter starting to charge, the Mithrix and False Son fights and
    /// VoidlingRework's phases starting write a checkpoint there. A loaded slot's backups are checked
    /// against the players once ProperSave has put the run back, and its checkpoint is put back
    /// once the stage is populated.
    /// </summary>
    [BepInPlugin(GUID, "SaveSlots", "1.0.0")]
    [BepInDependency(ProperSavePlugin.GUID)]
    [BepInDependency("custom.VoidlingRework", BepInDependency.DependencyFlags.SoftDependency)]
    public class SaveSlotsPlugin : BaseUnityPlugin
    {
        internal const string GUID = "custom.SaveSlots";

        internal static ManualLogSource Log;
        internal static string Folder;
        /// <summary>The slot the next new run is written to; -1 for none chosen.</summary>
        internal static int nextNewRunSlot = -1;
        /// <summary>The slot the current run is written to; -1 for none yet.</summary>
        internal static int activeSlot = -1;

        private static List<PlayerBackup> loadedBackups;
        /// <summary>The loaded slot's checkpoint, put back once its stage is populated.</summary>
        private static Restore restore;
        private static bool loading;
        private static TooltipProvider lobbyTooltip;

        private void Awake()
        {
            Log = Logger;
            Folder = Path.Combine(Paths.ConfigPath, "SaveSlots");
            var harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(SaveSlotsPlugin).Assembly);
            var setStage = AccessTools.Method("VoidlingRework.VLController:SetStage");
            if (setStage != null) harmony.Patch(setStage, postfix: new HarmonyMethod(typeof(SaveSlotsPlugin), nameof(VoidlingPhase)));
            CampDirector.onCampClearedServer += camp => Interactables.MarkVoidSeedCleared(camp.gameObject);
            Run.onRunStartGlobal += run =>
            {
                SlotMenu.Close();
                // A new run starts without a slot of its own; a loaded one keeps the slot it came from.
                if (!loading) activeSlot = -1;
                loading = false;
            };
            Stage.onStageStartGlobal += stage =>
            {
                Interactables.Reset();
                // A stage that is about to get its checkpoint back keeps the checkpoint in its slot.
                if (NetworkServer.active && Run.instance && restore == null) WriteRun(null);
            };
            SceneDirector.onPostPopulateSceneServer += director =>
            {
                Interactables.Scan();
                if (restore != null) RestoreCheckpoint();
            };
            TeleporterInteraction.onTeleporterBeginChargingGlobal += tp => WriteCheckpoint(CpKind.Teleporter, tp.gameObject);
            Loading.OnLoadingEnded += () =>
            {
                PlayerBackup.Verify(loadedBackups, "after loading slot " + (activeSlot + 1));
                loadedBackups = null;
            };
        }

        /// <summary>The lobby's "Save Slots" button, added to the character select screen.</summary>
        [HarmonyPatch(typeof(CharacterSelectController), nameof(CharacterSelectController.Awake))]
        private static class LobbyButton
        {
            private static void Postfix(CharacterSelectController __instance) => AddLobbyButton(__instance);
        }

        /// <summary>A Halcyon Shrine activated, or the Mithrix or False Son fight starting: a checkpoint at its state machine.</summary>
        [HarmonyPatch]
        private static class Starts
        {
            private static readonly Dictionary<Type, CpKind> kinds = new Dictionary<Type, CpKind>
            {
                [typeof(EntityStates.ShrineHalcyonite.ShrineHalcyoniteActivatedState)] = CpKind.Shrine,
                [typeof(EntityStates.Missions.BrotherEncounter.Phase1)] = CpKind.Mithrix,
                [typeof(EntityStates.MeridianEvent.Phase1)] = CpKind.FalseSon,
            };
            private static IEnumerable<MethodBase> TargetMethods() => kinds.Keys.Select(t => t.GetMethod(nameof(EntityStates.EntityState.OnEnter)));
            private static void Postfix(EntityStates.EntityState __instance) => WriteCheckpoint(kinds[__instance.GetType()], __instance.outer.gameObject);
        }

        /// <summary>
        /// VoidlingRework's fight reaching phase 2, 6, 9 or 12 (its stages 20, 30, 40, 45 and up):
        /// a checkpoint at the Voidling, its phase stored as the arena Checkpoint labels (2 to 5).
        /// </summary>
        private static void VoidlingPhase(MonoBehaviour __instance, int s)
        {
            var arena = s == 20 ? 2 : s == 30 ? 3 : s == 40 ? 4 : s >= 45 ? 5 : 0;
            if (arena > 0) WriteCheckpoint(CpKind.Voidling, __instance.gameObject, arena);
        }

        private static void AddLobbyButton(CharacterSelectController characterSelect)
        {
            var go = new GameObject("SaveSlotsButton", typeof(RectTransform));
            go.transform.SetParent(characterSelect.transform, false);
            var button = go.AddComponent<MPButton>();
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "Save Slots";
            button.onClick.AddListener(SlotMenu.Open);
            lobbyTooltip = go.AddComponent<TooltipProvider>();
            lobbyTooltip.titleToken = "Save Slots";
            RefreshLobbyTooltip();
        }

        internal static void RefreshLobbyTooltip()
        {
            if (!lobbyTooltip) return;
            lobbyTooltip.overrideBodyText = nextNewRunSlot >= 0
                ? "The next new run is saved in slot " + (nextNewRunSlot + 1) + "."
                : "The next new run is saved in the first empty slot.";
        }

        internal static bool IsLobbyHost() => NetworkServer.active;

        /// <summary>"Classic" for the classic run: the game mode's name without its "Run".</summary>
        internal static string ModeName(GameModeIndex mode)
        {
            var name = GameModeCatalog.GetGameModeName(mode) ?? string.Empty;
            return name.EndsWith("Run") ? name.Substring(0, name.Length - 3) : name;
        }

        internal static string UserKey(PlayerCharacterMasterController pc) => pc.networkUser ? pc.networkUser.id.ToString() : null;

        /// <summary>
        /// Copies ProperSave's own save into the first empty slot when it is newer than every
        /// slot, as it is after a run played without SaveSlots. Returns the status line, or null.
        /// </summary>
        internal static string ImportProperSaveFile()
        {
            try
            {
                if (!File.Exists(Saving.SavePath)) return null;
                var when = File.GetLastWriteTimeUtc(Saving.SavePath);
                var recent = SlotStore.MostRecent();
                if (recent >= 0 && SlotStore.Read(recent, false).savedUtc >= when) return null;
                var slot = SlotStore.FirstEmpty();
                if (slot < 0) return "All slots are taken: ProperSave's save wasn't imported.";
                var bytes = File.ReadAllBytes(Saving.SavePath);
                SlotStore.Write(slot, SlotInfo.FromHeader(slot, SaveFile.FromBytes(bytes).Header, when), null, bytes);
                return "Imported ProperSave's save into slot " + (slot + 1) + ".";
            }
            catch (Exception e)
            {
                Log.LogWarning("Importing ProperSave's save: " + e.Message);
                return "ProperSave's save couldn't be imported (see the log).";
            }
        }

        internal static bool LoadSlot(int slot)
        {
            var info = SlotStore.Read(slot, true);
            if (!info.exists || info.blob == null || info.blob.Length == 0)
            {
                SlotMenu.ShowStatus("Slot " + (slot + 1) + " couldn't be loaded: " + (info.error ?? "it holds no run") + ".");
                return false;
            }
            try
            {
                loading = true;
                Loading.Load(info.blob);
            }
            catch (Exception e)
            {
                loading = false;
                Log.LogError("Loading slot " + (slot + 1) + ": " + e);
                SlotMenu.ShowStatus("Slot " + (slot + 1) + " couldn't be loaded (see the log).");
                return false;
            }
            activeSlot = slot;
            loadedBackups = info.backups;
            restore = info.checkpoint != null && info.checkpoint.kind != CpKind.None ? new Restore { cp = info.checkpoint } : null;
            SlotMenu.Close();
            return true;
        }

        /// <summary>
        /// A checkpoint at the object that starts it: where each player stands, what the stage
        /// has used so far (the object itself left out), the teleporter's stacks and portals, the
        /// portals standing and the Access Node mission.
        /// </summary>
        private static void WriteCheckpoint(CpKind kind, GameObject at, int phase = 0)
        {
            if (!NetworkServer.active || !Run.instance) return;
            var tp = TeleporterInteraction.instance;
            var cp = new Checkpoint
            {
                kind = kind, phase = phase, shopPortal = tp && tp.shouldAttemptToSpawnShopPortal,
                goldPortal = tp && tp.shouldAttemptToSpawnGoldshoresPortal, msPortal = tp && tp.shouldAttemptToSpawnMSPortal, scene = (SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : null) ?? string.Empty,
                anchor = at.transform.position, spot = at.transform.position, objectPath = at.name, exclude = at,
                nextScene = Run.instance.nextStageScene ? Run.instance.nextStageScene.cachedName : string.Empty,
                shrineStacks = tp ? tp.shrineBonusStacks : 0, hiddenPortal = UnityEngine.Object.FindObjectsOfType<PortalSpawner>().Any(s => s.WillSpawn),
            };
            foreach (var exit in UnityEngine.Object.FindObjectsOfType<SceneExitController>())
                cp.portals.Add(new KeyValuePair<string, Vector3>(Interactables.Clean(exit.name), exit.transform.position));
            // The Access Node mission: the nodes already switched off (hit or gone), and whether its code is complete.
            var mc = AccessCodesMissionController.instance;
            if (mc && mc.nodes != null)
            {
                cp.accessNodes = mc.nodes.Where(n => !n.node || !n.node.activeInHierarchy).Select(n => n.id).ToList();
                cp.accessDone = mc._finalCode != 0 && mc._currentCode == mc._finalCode;
            }
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc && pc.master ? pc.master.GetBody() : null;
                if (body) cp.players.Add(new KeyValuePair<string, Vector3>(UserKey(pc) ?? string.Empty, body.transform.position));
            }
            cp.used = Interactables.Used(cp.exclude);
            WriteRun(cp);
        }

        /// <summary>
        /// Puts the players back where they stood, shuts what was used, sets the next stage, gives
        /// the teleporter its Mountain stacks and portals back, opens the portals that stood, sets the
        /// Access Node mission as it was, and has VoidlingRework start at phase 9 or 12 (arena 4 or 5).
        /// </summary>
        private static void RestoreCheckpoint()
        {
            var r = restore;
            restore = null;
            r.stage = UnityEngine.Object.FindObjectOfType<Stage>();
            Interactables.Apply(r.cp.used);
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc && pc.master ? pc.master.GetBody() : null;
                var key = UserKey(pc) ?? string.Empty;
                foreach (var p in r.cp.players) { if (body && p.Key == key) body.transform.position = p.Value; }
            }
            var next = SceneCatalog.GetSceneDefFromSceneName(r.cp.nextScene);
            if (next && Run.instance) Run.instance.nextStageScene = next;
            var tp = TeleporterInteraction.instance;
            if (tp)
            {
                tp.shouldAttemptToSpawnShopPortal |= r.cp.shopPortal;
                tp.shouldAttemptToSpawnGoldshoresPortal |= r.cp.goldPortal;
                tp.shouldAttemptToSpawnMSPortal |= r.cp.msPortal;
                tp.shrineBonusStacks = r.cp.shrineStacks;
            }
            var spawners = UnityEngine.Object.FindObjectsOfType<PortalSpawner>();
            foreach (var spawner in spawners) spawner.WillSpawn |= r.cp.hiddenPortal;
            // A portal that stood there and isn't on the reloaded stage is opened again from the stage's spawner of its kind.
            foreach (var p in r.cp.portals)
            {
                if (UnityEngine.Object.FindObjectsOfType<SceneExitController>().Any(e => Interactables.Clean(e.name) == p.Key && (e.transform.position - p.Value).sqrMagnitude < 2.25f)) continue;
                var card = spawners.Select(s => s.portalSpawnCard).FirstOrDefault(c => c && c.prefab && c.prefab.name == p.Key);
                if (card && DirectorCore.instance) DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = p.Value }, Run.instance.stageRng));
                else Log.LogWarning("The portal " + p.Key + " couldn't be opened again.");
            }
            var mc = AccessCodesMissionController.instance;
            if (mc && mc.nodes != null)
            {
                foreach (var n in mc.nodes) { if (n.node && r.cp.accessNodes.Contains(n.id)) n.node.SetActive(false); }
                if (r.cp.accessDone) mc._currentCode = mc._finalCode;
            }
            if (r.cp.kind == CpKind.Voidling && r.cp.phase >= 4)
                AccessTools.Field(AccessTools.TypeByName("VoidlingRework.VoidlingReworkPlugin"), r.cp.phase == 4 ? "CheckpointStartPhase9" : "CheckpointStartPhase12")?.SetValue(null, true);
            r.done = true;
            Log.LogInfo("Checkpoint restored: " + r.cp.Label() + ".");
        }

        private static void WriteRun(Checkpoint cp)
        {
            var slot = activeSlot >= 0 ? activeSlot : nextNewRunSlot >= 0 ? nextNewRunSlot : SlotStore.FirstEmpty();
            if (slot < 0) { Log.LogWarning("All slots are taken: the run isn't saved."); return; }
            try
            {
                var save = SaveFile.Capture();
                SlotStore.Write(slot, SlotInfo.FromCurrentRun(slot, save.Header, cp), cp, save.ToBytes(), PlayerBackup.CaptureAll());
                activeSlot = slot;
                if (nextNewRunSlot == slot) nextNewRunSlot = -1;
            }
            catch (Exception e) { Log.LogError("Saving into slot " + (slot + 1) + ": " + e); }
        }
    }
}

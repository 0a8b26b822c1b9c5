// Stand-in for the ProperSave mod: saves the run to its own file at each stage start, loads a save
// back into a new run (the players get their items and money at the stage start), and gives a
// save's header and the hash of the mod list.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine.Networking;

namespace ProperSave
{
    [BepInPlugin(GUID, "ProperSave", "2.9.0")]
    public class ProperSavePlugin : BaseUnityPlugin
    {
        public const string GUID = "com.KingEnderBrine.ProperSave";

        public static string SavesDirectory { get; private set; }

        // The loaded plug-ins and their versions, hashed.
        public static string ContentHash
        {
            get
            {
                var mods = string.Join(";", Chainloader.PluginInfos.Values.Select(p => p.Metadata.GUID + " " + p.Metadata.Version).OrderBy(m => m, StringComparer.Ordinal));
                using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(mods))).Replace("-", "");
            }
        }

        void Awake()
        {
            var folder = Config.Bind("Main", "SavesFolder", "", "Folder of the save file; empty for ProperSave beside the config files.").Value;
            SavesDirectory = folder.Length > 0 ? folder : Path.Combine(Paths.ConfigPath, "ProperSave");
            Stage.onStageStartGlobal += stage =>
            {
                if (!NetworkServer.active || !Run.instance) return;
                if (Loading.IsLoading) Loading.Finish();
                Saving.Save();
            };
        }
    }

    public static class Saving
    {
        public static string SavePath => Path.Combine(ProperSavePlugin.SavesDirectory, "Save.psv");

        public static void Save()
        {
            Directory.CreateDirectory(ProperSavePlugin.SavesDirectory);
            File.WriteAllBytes(SavePath, SaveFile.Capture().ToBytes());
        }
    }

    public static class Loading
    {
        public static bool IsLoading { get; private set; }
        public static SaveFile CurrentSave { get; private set; }
        public static event Action OnLoadingEnded;

        // Starts a new run from the save; its players are restored when its stage starts.
        public static void Load(byte[] data)
        {
            var save = SaveFile.FromBytes(data);
            CurrentSave = save;
            IsLoading = true;
            var run = new UnityEngine.GameObject("Run").AddComponent<Run>();
            run.stageClearCount = save.Header.StageClearCount;
            run.selectedDifficulty = save.Header.Difficulty;
            run.gameModeIndex = save.Header.GameMode;
            run.SetRunStopwatch(save.Header.Time);
        }

        internal static void Finish()
        {
            CurrentSave.Restore();
            IsLoading = false;
            OnLoadingEnded?.Invoke();
        }
    }
}

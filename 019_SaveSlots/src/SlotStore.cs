/*
 * Keeps up to 100 save slots as files in the plugin folder and converts between those files and
 * SlotInfo. Write lays out a magic string, a format version, the summary, an optional checkpoint,
 * the save blob and the players' inventory copy, going through a temporary file. Read walks the
 * same layout and handles older versions by skipping or deriving the fields they lack. ReadBytes
 * and WriteBytes move whole files to copy and paste slots, and FirstEmpty and MostRecent scan
 * every slot index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using RoR2;

namespace SaveSlots
{
    internal static class SlotStore
    {
        /// <summary>
        /// A file whose first string differs is rejected as not a slot.
        /// </summary>
        private const string Magic = "SAVESLOT";
        /// <summary>
        /// Read accepts files up to this version; newer ones are refused with an error, and older
        /// ones are read with defaults.
        /// </summary>
        private const int FormatVersion = 4;

        public static string PathFor(int slot)
        {
            // Slot indices start at zero but file names start at one: slot 0 is slot01.sav and
            // slot 99 is slot100.sav.
            return Path.Combine(SaveSlotsPlugin.Folder, "slot" + (slot + 1).ToString("00") + ".sav");
        }

        public static bool Exists(int slot)
        {
            // Indices outside 0 to 99 and file system errors both count as absent.
            try { return slot >= 0 && slot < 100 && File.Exists(PathFor(slot)); } catch { return false; }
        }

        public static int FirstEmpty()
        {
            for (var i = 0; i < 100; i++) { if (!Exists(i)) { return i; } }
            // Reached only when all 100 slots have files.
            return -1;
        }

        public static int MostRecent()
        {
            // Reads only each slot's header, without the blob, and returns the latest saved one,
            // or -1 when none can be read.
            var best = -1; var when = DateTime.MinValue;
            for (var i = 0; i < 100; i++)
            {
                var info = Read(i, false);
                if (info != null && info.exists && info.savedUtc > when) { when = info.savedUtc; best = i; }
            }
            return best;
        }

        /// <summary>
        /// blob must not be null, since its length is written; a null backups list is stored as
        /// zero entries.
        /// </summary>
        public static void Write(int slot, SlotInfo info, Checkpoint cp, byte[] blob, List<PlayerBackup> backups = null)
        {
            Directory.CreateDirectory(SaveSlotsPlugin.Folder);
            var path = PathFor(slot);
            // The existing slot file is only deleted after the new one has been fully written to
            // this temporary path.
            var tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
            using (var w = new BinaryWriter(fs, System.Text.Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(FormatVersion);
                w.Write(info.savedUtc.Ticks);
                w.Write(info.scene ?? string.Empty);
                w.Write(info.sceneLabel ?? string.Empty);
                w.Write(info.stage);
                w.Write(info.time);
                w.Write(info.difficulty ?? string.Empty);
                w.Write(info.mode ?? string.Empty);
                w.Write(info.kindLabel ?? string.Empty);
                w.Write(info.contentHash ?? string.Empty);
                w.Write(info.players.Count);
                foreach (var p in info.players) { w.Write(p ?? string.Empty); }
                w.Write(info.hostBody ?? string.Empty);
                w.Write(info.hostSurvivor ?? string.Empty);
                // A flag comes before the checkpoint so Read knows whether one follows.
                w.Write(cp != null);
                if (cp != null) { cp.Write(w); }
                // The length prefix lets Read take exactly the blob's bytes before the backups
                // begin.
                w.Write(blob.Length);
                w.Write(blob);
                PlayerBackup.WriteList(w, backups);
            }
            if (File.Exists(path)) { File.Delete(path); }
            File.Move(tmp, path);
        }

        public static SlotInfo Read(int slot, bool withBlob)
        {
            var info = new SlotInfo { slot = slot };
            // Missing slots come back with exists false and no error.
            if (!Exists(slot)) { return info; }
            try
            {
                using (var fs = File.OpenRead(PathFor(slot)))
                using (var r = new BinaryReader(fs, System.Text.Encoding.UTF8))
                {
                    // A wrong magic or a newer version returns early with exists false and an
                    // error message.
                    if (r.ReadString() != Magic) { info.error = "not a save slot file"; return info; }
                    var version = r.ReadInt32();
                    if (version > FormatVersion) { info.error = "made by a newer version of SaveSlots"; return info; }
                    info.savedUtc = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
                    info.scene = r.ReadString();
                    info.sceneLabel = r.ReadString();
                    info.stage = r.ReadInt32();
                    info.time = r.ReadInt32();
                    info.difficulty = r.ReadString();
                    info.mode = r.ReadString();
                    info.kindLabel = r.ReadString();
                    info.contentHash = r.ReadString();
                    var n = r.ReadInt32();
                    for (var i = 0; i < n; i++) { info.players.Add(r.ReadString()); }
                    // The host fields exist from version 3; older files derive hostSurvivor from
                    // the first player's display text instead.
                    if (version >= 3)
                    {
                        info.hostBody = r.ReadString();
                        info.hostSurvivor = r.ReadString();
                    }
                    else if (info.players.Count > 0)
                    {
                        // Version 2 files kept only the "Name (Survivor)" display strings.
                        var display = info.players[0]; var open = display.LastIndexOf('(');
                        // Takes the text inside the last brackets, so Player 1 (Huntress) gives
                        // Huntress; without a closing bracket at the end, hostSurvivor stays
                        // empty.
                        if (open >= 0 && display.EndsWith(")")) { info.hostSurvivor = display.Substring(open + 1, display.Length - open - 2); }
                    }
                    if (r.ReadBoolean()) { info.checkpoint = Checkpoint.Read(r, version); }
                    // Without the blob, reading stops after the checkpoint, which is enough for
                    // listing slots.
                    if (withBlob)
                    {
                        var blobLen = r.ReadInt32();
                        info.blob = r.ReadBytes(blobLen);
                        // A failure reading the inventory copy is logged and leaves backups null,
                        // but the slot still counts as existing.
                        if (version >= 4) { try { info.backups = PlayerBackup.ReadList(r); } catch (Exception e) { SaveSlotsPlugin.Log.LogWarning("Slot " + (slot + 1) + " inventory copy couldn't be read: " + e.Message); } }
                    }
                    info.exists = true;
                }
            }
            catch (Exception e)
            {
                // Any other read failure, including a truncated file, marks the slot as not
                // existing and keeps the message.
                info.exists = false; info.error = e.Message;
                SaveSlotsPlugin.Log.LogWarning("Slot " + (slot + 1) + " couldn't be read: " + e.Message);
            }
            return info;
        }

        // Whole slot files, for copying and pasting.
        public static byte[] ReadBytes(int slot)
        {
            try { return Exists(slot) ? File.ReadAllBytes(PathFor(slot)) : null; }
            catch (Exception e) { SaveSlotsPlugin.Log.LogWarning("Copying slot " + (slot + 1) + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Stores the bytes as given, using the same temporary-file-then-move steps as Write, and
        /// returns false after logging if any step throws.
        /// </summary>
        public static bool WriteBytes(int slot, byte[] data)
        {
            try
            {
                Directory.CreateDirectory(SaveSlotsPlugin.Folder);
                var path = PathFor(slot); var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { SaveSlotsPlugin.Log.LogWarning("Pasting into slot " + (slot + 1) + ": " + e.Message); return false; }
        }

        public static void Delete(int slot)
        {
            // A missing slot is ignored, and errors are logged rather than thrown.
            try { if (Exists(slot)) { File.Delete(PathFor(slot)); } }
            catch (Exception e) { SaveSlotsPlugin.Log.LogWarning("Deleting slot " + (slot + 1) + ": " + e.Message); }
        }
    }
}

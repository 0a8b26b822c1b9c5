/*
 * Describes where a saved run stands and what each player carried, and moves both into and out of
 * a binary stream. Checkpoint records the kind of resume point, its scene, positions and portal
 * flags, and serializes them field by field. SlotInfo builds a slot's summary either from the live
 * run or from a ProperSave header, and renders it as one line of text. PlayerBackup captures every
 * player's items, equipment and money and writes and reads that copy. On the server it compares
 * live inventories with the copy and overwrites them where they differ. Each Write has a matching
 * Read that must consume fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using ProperSave;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace SaveSlots
{
    /// <summary>
    /// A resume point inside a stage; only the fields that Write emits survive a save.
    /// </summary>
    internal class Checkpoint
    {
        /// <summary>
        /// Chooses the label and is written as its int value, so reordering CpKind members changes
        /// what existing files decode to.
        /// </summary>
        public CpKind kind;
        public string scene = string.Empty;

        /// <summary>
        /// For Voidling checkpoints this is the arena value that VoidlingPhaseNumber turns into the
        /// phase shown in the label.
        /// </summary>
        public int phase;

        public Vector3 anchor;
        public Vector3 spot;

        public int shrineStacks;
        /// <summary>
        /// These four flags share a single byte in the file: shop 1, gold 2, ms 4, hidden 8.
        /// </summary>
        public bool shopPortal;
        public bool goldPortal;
        public bool msPortal;
        public bool hiddenPortal;
        public string objectPath = string.Empty;

        /// <summary>
        /// Pairs of a string key and a position; Write stores each key, with null as empty,
        /// followed by three floats.
        /// </summary>
        public List<KeyValuePair<string, Vector3>> players = new List<KeyValuePair<string, Vector3>>();
        public List<KeyValuePair<string, Vector3>> used = new List<KeyValuePair<string, Vector3>>();

        /// <summary>
        /// nextScene, portals, accessNodes and accessDone are only read from files of version 2 or
        /// later, so older files leave them at these defaults.
        /// </summary>
        public string nextScene = string.Empty;
        public List<KeyValuePair<string, Vector3>> portals = new List<KeyValuePair<string, Vector3>>();

        public List<int> accessNodes = new List<int>();
        public bool accessDone;

        /// <summary>
        /// Not serialized by Write, so it is always null on a checkpoint produced by Read.
        /// </summary>
        public GameObject exclude;

        /// <summary>
        /// Any value up to 2, including negatives, gives 2; 3 gives 6, 4 gives 9, and anything
        /// higher gives 12.
        /// </summary>
        public static int VoidlingPhaseNumber(int arena)
        {
            if (arena <= 2) { return 2; }
            switch (arena)
            {
                case 3: return 6;
                case 4: return 9;
                default: return 12;
            }
        }

        /// <summary>
        /// Any kind not listed here, including the default, reads as a stage start; a Voidling
        /// checkpoint with phase 3 reads as Voidling phase 6.
        /// </summary>
        public string Label()
        {
            switch (kind)
            {
                case CpKind.Shrine: return "Halcyon Shrine";
                case CpKind.Teleporter: return "Teleporter";
                case CpKind.Mithrix: return "Mithrix";
                case CpKind.FalseSon: return "False Son";
                case CpKind.Voidling: return "Voidling phase " + VoidlingPhaseNumber(phase);
                default: return "Stage start";
            }
        }

        /// <summary>
        /// Fields are written in exactly the order Read consumes them, so a change here needs the
        /// same change there and a version check. Null strings are written as empty and come back
        /// as empty strings.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write((int)kind);
            w.Write(scene ?? string.Empty);
            w.Write(phase);
            WriteV(w, anchor);
            WriteV(w, spot);
            w.Write(shrineStacks);
            // Packs the four portal flags into one byte; with shop and hidden set it is 1 | 8 = 9.
            w.Write((byte)((shopPortal ? 1 : 0) | (goldPortal ? 2 : 0) | (msPortal ? 4 : 0) | (hiddenPortal ? 8 : 0)));
            w.Write(objectPath ?? string.Empty);
            WriteList(w, players);
            WriteList(w, used);
            w.Write(nextScene ?? string.Empty); WriteList(w, portals);
            // The node list is length-prefixed so Read knows how many ints follow.
            w.Write(accessNodes.Count);
            foreach (int node in accessNodes) { w.Write(node); }
            w.Write(accessDone);
        }

        // v2 added the field tail.
        public static Checkpoint Read(BinaryReader r, int version)
        {
            // version is the slot file's format version, passed in by SlotStore.Read; fields are
            // consumed in the order Write produced them.
            var cp = new Checkpoint();
            cp.kind = (CpKind)r.ReadInt32();
            cp.scene = r.ReadString();
            cp.phase = r.ReadInt32();
            cp.anchor = ReadV(r);
            cp.spot = ReadV(r);
            cp.shrineStacks = r.ReadInt32();
            // Unpacks the byte written by Write; bits above 0x08 are ignored.
            var flags = r.ReadByte();
            cp.shopPortal = (flags & 0x01) != 0;
            cp.goldPortal = (flags & 0x02) != 0;
            cp.msPortal = (flags & 0x04) != 0;
            cp.hiddenPortal = (flags & 0x08) != 0;
            cp.objectPath = r.ReadString();
            cp.players = ReadList(r);
            cp.used = ReadList(r);
            // Files before version 2 end here, so the tail fields keep their defaults and the
            // reader stays right after the used list.
            if (version >= 2)
            {
                cp.nextScene = r.ReadString();
                cp.portals = ReadList(r);
                var nodeCount = r.ReadInt32();
                for (var i = 0; i < nodeCount; i++) { cp.accessNodes.Add(r.ReadInt32()); }
                cp.accessDone = r.ReadBoolean();
            }
            return cp;
        }

        /// <summary>
        /// Vectors are stored as three floats in x, y, z order.
        /// </summary>
        private static void WriteV(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 ReadV(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Writes the count first, then each key and its vector; a null key is written as empty.
        /// </summary>
        private static void WriteList(BinaryWriter w, List<KeyValuePair<string, Vector3>> list)
        {
            w.Write(list.Count);
            foreach (var e in list) { w.Write(e.Key ?? string.Empty); WriteV(w, e.Value); }
        }

        private static List<KeyValuePair<string, Vector3>> ReadList(BinaryReader r)
        {
            var n = r.ReadInt32();
            // The clamp only limits the initial capacity, and the loop still reads n entries; a
            // zero or negative n yields an empty list.
            var list = new List<KeyValuePair<string, Vector3>>(Mathf.Clamp(n, 0, 4096));
            for (var i = 0; i < n; i++) { var key = r.ReadString(); list.Add(new KeyValuePair<string, Vector3>(key, ReadV(r))); }
            return list;
        }
    }

    // What a slot file holds about itself without loading the run in it.
    internal class SlotInfo
    {
        public int slot;
        /// <summary>
        /// Set by the two builders and by SlotStore.Read after a successful read; left false when a
        /// file is missing or unreadable.
        /// </summary>
        public bool exists;
        /// <summary>
        /// Filled by SlotStore.Read when the file has the wrong magic, comes from a newer format or
        /// throws while being read.
        /// </summary>
        public string error;
        public DateTime savedUtc;
        public string scene = string.Empty;
        public string sceneLabel = string.Empty;
        public int stage;                  // the stage being played: stages cleared + 1
        /// <summary>
        /// Run time in seconds, shown through Clock.
        /// </summary>
        public int time;
        public string difficulty = string.Empty;
        public string mode = string.Empty;
        public string kindLabel = string.Empty;
        public List<string> players = new List<string>();
        /// <summary>
        /// Body prefab name of the local or first player; FromHeader uses the catalog body name of
        /// the first header user instead.
        /// </summary>
        public string hostBody = string.Empty;
        public string hostSurvivor = string.Empty;
        public string contentHash = string.Empty;
        /// <summary>
        /// Null for stage starts and for summaries built from a ProperSave header.
        /// </summary>
        public Checkpoint checkpoint;
        /// <summary>
        /// Raw save bytes, filled by SlotStore.Read only when asked for the blob.
        /// </summary>
        public byte[] blob;

        /// <summary>
        /// SlotStore.Read fills this only for version 4 or later files read together with the blob.
        /// </summary>
        public List<PlayerBackup> backups;

        /// <summary>
        /// Builds a summary from the live run: the header gives scene, stage, time, hash and mode,
        /// and the player list comes from each player controller that has a master. A null
        /// checkpoint is labelled as a stage start.
        /// </summary>
        public static SlotInfo FromCurrentRun(int slot, SaveFileHeader header, Checkpoint cp)
        {
            var info = new SlotInfo
            {
                slot = slot, exists = true, savedUtc = DateTime.UtcNow,
                scene = header.SceneName ?? string.Empty, stage = header.StageClearCount + 1,
                time = header.Time, contentHash = header.ContentHash ?? string.Empty,
                checkpoint = cp, kindLabel = cp == null ? "Stage start" : cp.Label(),
                mode = SaveSlotsPlugin.ModeName(header.GameMode),
            };
            // If a catalog or language lookup throws, sceneLabel and difficulty stay empty instead
            // of failing the save; a scene without a SceneDef shows its raw name.
            try
            {
                var sd = SceneCatalog.GetSceneDefFromSceneName(info.scene);
                info.sceneLabel = sd != null ? Language.GetString(sd.nameToken) : info.scene;
                var dd = DifficultyCatalog.GetDifficultyDef(header.Difficulty);
                info.difficulty = dd != null ? Language.GetString(dd.nameToken) : string.Empty;
            }
            catch { }
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                // Controllers without a master are skipped and get no line in the player list.
                if (!pc || !pc.master) { continue; }
                var user = pc.networkUser ? pc.networkUser.userName : "Player";
                var survivorName = string.Empty;
                try
                {
                    var survivor = SurvivorCatalog.FindSurvivorDefFromBody(pc.master.bodyPrefab);
                    survivorName = survivor != null ? Language.GetString(survivor.displayNameToken) : string.Empty;
                }
                catch { }
                // Each line is the user name with the survivor in brackets, or only the user name
                // when no survivor was found.
                info.players.Add(string.IsNullOrEmpty(survivorName) ? user : user + " (" + survivorName + ")");
                var local = pc.networkUser && pc.networkUser.isLocalPlayer;
                // The local player always takes the host fields; otherwise only the first listed
                // player does. A remote first player is therefore replaced by a local second one.
                if (local || string.IsNullOrEmpty(info.hostBody))
                {
                    if (local || info.players.Count == 1) { info.hostBody = (pc.master.bodyPrefab ? pc.master.bodyPrefab.name : string.Empty); info.hostSurvivor = survivorName; }
                }
            }
            return info;
        }

        /// <summary>
        /// Builds a summary from a ProperSave header alone, with no checkpoint. The header carries
        /// no player names, so players are listed as Player 1, Player 2 and so on, and the first
        /// entry supplies the host fields.
        /// </summary>
        public static SlotInfo FromHeader(int slot, SaveFileHeader header, DateTime savedUtc)
        {
            var info = new SlotInfo
            {
                slot = slot, exists = true, savedUtc = savedUtc,
                scene = header.SceneName ?? string.Empty, stage = header.StageClearCount + 1,
                time = header.Time, contentHash = header.ContentHash ?? string.Empty,
                checkpoint = null, kindLabel = "ProperSave save", mode = SaveSlotsPlugin.ModeName(header.GameMode),
            };
            try
            {
                var sd = SceneCatalog.GetSceneDefFromSceneName(info.scene);
                info.sceneLabel = sd != null ? Language.GetString(sd.nameToken) : info.scene;
                var dd = DifficultyCatalog.GetDifficultyDef(header.Difficulty);
                info.difficulty = dd != null ? Language.GetString(dd.nameToken) : string.Empty;
            }
            catch { }
            // A missing user array counts as empty, which gives an empty player list.
            var users = header.Users ?? new ProperSave.Data.HeaderUserData[0];
            for (var i = 0; i < users.Length; i++)
            {
                var entry = users[i];
                var survivorName = string.Empty; var body = string.Empty;
                try
                {
                    // Null entries and entries with no body still get a numbered player line, with
                    // no survivor and an empty body.
                    if (entry != null && entry.Body != BodyIndex.None)
                    {
                        body = BodyCatalog.GetBodyName(entry.Body) ?? string.Empty;
                        var survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(entry.Body));
                        survivorName = survivor != null ? Language.GetString(survivor.displayNameToken) : string.Empty;
                    }
                }
                catch { }
                var pl = "Player " + (i + 1);
                info.players.Add(string.IsNullOrEmpty(survivorName) ? pl : pl + " (" + survivorName + ")");
                if (i == 0) { info.hostBody = body; info.hostSurvivor = survivorName; }
            }
            return info;
        }

        /// <summary>
        /// Formats seconds as mm:ss, or as h:mm:ss from one hour up: 125 gives 02:05, 3725 gives
        /// 1:02:05, and negative values show as 00:00.
        /// </summary>
        public static string Clock(int seconds)
        {
            seconds = Mathf.Max(0, seconds);
            return seconds >= 3600
                ? (seconds / 3600) + ":" + ((seconds / 60) % 60).ToString("00") + ":" + (seconds % 60).ToString("00")
                : (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Joins the summary fields with commas; the save time is converted from UTC to local time
        /// in the short general format.
        /// </summary>
        public string OneLine()
        {
            return sceneLabel + ", stage " + stage + ", " + Clock(time) + ", " + difficulty + ", " + kindLabel + ", " + string.Join(", ", players.ToArray()) + ", saved " + savedUtc.ToLocalTime().ToString("g");
        }
    }

    // What one player was carrying when a save was made.
    internal class PlayerBackup
    {
        /// <summary>
        /// Compared with SaveSlotsPlugin.UserKey when restoring; when empty, the backup can only be
        /// matched by name or by position.
        /// </summary>
        public string key = string.Empty;
        public string name = string.Empty;           // display name, for the message a restore writes
        public uint money;
        public uint voidCoins;
        public uint infusion;                        // permanent Infusion gains
        /// <summary>
        /// Stores item definition names with their permanent counts, and Wanted turns them back
        /// into indices through the catalog.
        /// </summary>
        public List<KeyValuePair<string, int>> items = new List<KeyValuePair<string, int>>();
        public List<EquipEntry> equipment = new List<EquipEntry>();

        /// <summary>
        /// One equipment position, as slot and set, with the equipment name and its charges.
        /// </summary>
        internal struct EquipEntry { public uint slot; public uint set; public string name; public byte charges; }

        /// <summary>
        /// Backs up each player controller whose master has an inventory, in controller order.
        /// </summary>
        public static List<PlayerBackup> CaptureAll()
        {
            var list = new List<PlayerBackup>();
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                if (!pc || !pc.master || !pc.master.inventory) { continue; }
                list.Add(Capture(pc));
            }
            return list;
        }

        private static PlayerBackup Capture(PlayerCharacterMasterController pc)
        {
            var master = pc.master; var inv = master.inventory;
            var b = new PlayerBackup
            {
                key = SaveSlotsPlugin.UserKey(pc) ?? string.Empty,
                name = (pc.networkUser ? pc.networkUser.userName : master.name) ?? string.Empty,
                money = master.money, voidCoins = master.voidCoins, infusion = inv.infusionBonus,
            };
            foreach (var ii in inv.itemAcquisitionOrder)
            {
                var count = inv.GetItemCountPermanent(ii);
                var def = ItemCatalog.GetItemDef(ii);
                // Only items with a positive permanent count and a known definition are kept.
                if (count > 0 && def) { b.items.Add(new KeyValuePair<string, int>(def.name, count)); }
            }
            var slots = inv.GetEquipmentSlotCount(); var sets = inv.GetEquipmentSetCount();
            // Every slot and set pair is visited, and each filled one is recorded with its
            // position so Apply can put it back in the same place.
            for (uint s = 0u; s < slots; s++) for (uint t = 0u; t < sets; t++)
            {
                var state = inv.GetEquipment(s, t);
                var def = state.equipmentIndex == EquipmentIndex.None ? null : EquipmentCatalog.GetEquipmentDef(state.equipmentIndex);
                if (def) { b.equipment.Add(new EquipEntry { slot = s, set = t, name = def.name, charges = state.charges }); }
            }
            return b;
        }

        /// <summary>
        /// Runs only on the server and only when backups exist. Pairs each live player with a
        /// backup; where items or equipment differ, it overwrites that player's inventory and money
        /// from the backup and logs a warning that includes when.
        /// </summary>
        public static void Verify(List<PlayerBackup> backups, string when)
        {
            if (backups == null || backups.Count == 0 || !UnityEngine.Networking.NetworkServer.active) { return; }
            var players = RoR2.PlayerCharacterMasterController.instances.Where(p => p && p.master && p.master.inventory).ToList();
            var left = new List<PlayerBackup>(backups);
            var pairs = new List<KeyValuePair<RoR2.PlayerCharacterMasterController, PlayerBackup>>();
            // Matching runs in two passes, first by a non-empty user key and then by a non-empty
            // user name; each match removes both sides, so nobody is paired twice.
            foreach (var find in new Func<RoR2.PlayerCharacterMasterController, PlayerBackup>[]
            {
                p => left.FirstOrDefault(b => b.key.Length > 0 && b.key == SaveSlotsPlugin.UserKey(p)),
                p => left.FirstOrDefault(b => p.networkUser && b.name.Length > 0 && b.name == p.networkUser.userName),
            })
            {
                // Iterates a copy because matched players are removed from the list inside the
                // loop.
                foreach (var p in players.ToArray())
                {
                    var b = find(p);
                    if (b == null) { continue; }
                    pairs.Add(new KeyValuePair<RoR2.PlayerCharacterMasterController, PlayerBackup>(p, b));
                    left.Remove(b); players.Remove(p);
                }
            }
            // Players and backups still unmatched are paired by position, and extras on either
            // side are left alone: two leftover players and one leftover backup pair only the
            // first player.
            for (var i = 0; i < players.Count && i < left.Count; i++) { pairs.Add(new KeyValuePair<RoR2.PlayerCharacterMasterController, PlayerBackup>(players[i], left[i])); }
            foreach (var pair in pairs)
            {
                // Errors are logged per player, so one failed restore does not stop the others.
                try
                {
                    var dif = Differences(pair.Key.master, pair.Value);
                    // Money is not compared, so a player whose items and equipment all match keeps
                    // their current money.
                    if (dif == null) { continue; }
                    Apply(pair.Key.master, pair.Value);
                    var who = pair.Key.networkUser ? pair.Key.networkUser.userName : pair.Value.name;
                    SaveSlotsPlugin.Log.LogWarning("Restored " + who + "'s items, equipment and money from SaveSlots' own copy (" + when + "; " + dif + ").");
                }
                catch (Exception e) { SaveSlotsPlugin.Log.LogError("Restoring a player's items: " + e); }
            }
        }

        // Saved counts by item index; names the game no longer knows are counted in unknown.
        private static Dictionary<ItemIndex, int> Wanted(PlayerBackup b, out int unknown)
        {
            // When a name appears twice in the backup, the later count wins.
            var wanted = new Dictionary<ItemIndex, int>(); unknown = 0;
            foreach (var e in b.items)
            {
                var ii = ItemCatalog.FindItemIndex(e.Key);
                if (ii == ItemIndex.None) { unknown++; continue; }
                wanted[ii] = e.Value;
            }
            return wanted;
        }

        // What is wrong with a body's items against what was saved; null if nothing is.
        private static string Differences(CharacterMaster master, PlayerBackup b)
        {
            // Counts item types whose permanent count differs from the saved one, plus held types
            // the backup lacks. For example, saved A 3 and B 1 against held A 2 and C 1 gives off
            // 3: A differs, B is missing and C is extra.
            var inv = master.inventory;
            int unknown;
            var wanted = Wanted(b, out unknown);
            var off = 0;
            foreach (var e in wanted) { if (inv.GetItemCountPermanent(e.Key) != e.Value) { off++; } }
            foreach (var ii in inv.itemAcquisitionOrder)
            {
                if (!wanted.ContainsKey(ii) && inv.GetItemCountPermanent(ii) > 0) { off++; }
            }
            var gear = 0;
            foreach (var e in b.equipment)
            {
                var ei = EquipmentCatalog.FindEquipmentIndex(e.name);
                // Saved equipment the catalog no longer knows is skipped and not counted.
                if (ei == EquipmentIndex.None) { continue; }
                // An out-of-range slot or set, or different equipment in that place, counts as one
                // mismatch.
                if (e.slot >= inv.GetEquipmentSlotCount() || e.set >= inv.GetEquipmentSetCount() || inv.GetEquipment(e.slot, e.set).equipmentIndex != ei) { gear++; }
            }
            // Unknown item names only add to the message; on their own they never make the result
            // non-null.
            return off == 0 && gear == 0 ? null : off + " item type(s) and " + gear + " equipment off" + (unknown > 0 ? ", " + unknown + " saved item type(s) no longer exist" : string.Empty);
        }

        /// <summary>
        /// Makes the inventory match the backup. It removes held item types the backup lacks,
        /// raises or lowers the rest to the saved counts, puts back mismatched equipment, and sets
        /// money and void coins.
        /// </summary>
        private static void Apply(CharacterMaster master, PlayerBackup b)
        {
            var inv = master.inventory;
            int unknown;
            var wanted = Wanted(b, out unknown);
            // A copy is iterated because removing an item type changes the acquisition order list.
            foreach (var ii in inv.itemAcquisitionOrder.ToArray())
            {
                if (wanted.ContainsKey(ii)) { continue; }
                var count = inv.GetItemCountPermanent(ii);
                if (count > 0) { inv.RemoveItemPermanent(ii, count); }
            }
            foreach (var e in wanted)
            {
                var have = inv.GetItemCountPermanent(e.Key);
                if (have < e.Value) { inv.GiveItemPermanent(e.Key, e.Value - have); }
                else if (have > e.Value) { inv.RemoveItemPermanent(e.Key, have - e.Value); }
            }
            // Equipment that already matches is left alone, and positions the backup never
            // recorded are not cleared.
            foreach (var e in b.equipment)
            {
                var ei = EquipmentCatalog.FindEquipmentIndex(e.name);
                if (ei == EquipmentIndex.None) { continue; }
                if (e.slot >= inv.GetEquipmentSlotCount() || e.set >= inv.GetEquipmentSetCount() || inv.GetEquipment(e.slot, e.set).equipmentIndex != ei)
                {
                    // A saved charge count of zero is raised to one.
                    inv.SetEquipment(new EquipmentState(ei, Run.FixedTimeStamp.positiveInfinity, (byte)Math.Max(1, (int)e.charges), false), e.slot, e.set);
                }
            }
            // Infusion is only raised to the saved value, never lowered.
            if (inv.infusionBonus < b.infusion) { inv.AddInfusionBonus(b.infusion - inv.infusionBonus); }
            master.money = b.money; master.voidCoins = b.voidCoins;
        }

        /// <summary>
        /// A null list is written as a count of zero. Each backup then writes its strings, the
        /// three amounts, its items and its equipment in the order ReadList reads them.
        /// </summary>
        public static void WriteList(BinaryWriter w, List<PlayerBackup> list)
        {
            w.Write(list?.Count ?? 0);
            if (list == null) { return; }
            foreach (var b in list)
            {
                w.Write(b.key ?? string.Empty); w.Write(b.name ?? string.Empty);
                w.Write(b.money); w.Write(b.voidCoins); w.Write(b.infusion);
                w.Write(b.items.Count);
                foreach (var e in b.items) { w.Write(e.Key ?? string.Empty); w.Write(e.Value); }
                w.Write(b.equipment.Count);
                foreach (var e in b.equipment) { w.Write(e.slot); w.Write(e.set); w.Write(e.name ?? string.Empty); w.Write(e.charges); }
            }
        }

        public static List<PlayerBackup> ReadList(BinaryReader r)
        {
            var n = r.ReadInt32();
            // A negative count gives an empty list, since both the capacity and the loop drop to
            // zero.
            var list = new List<PlayerBackup>(Math.Max(0, n));
            for (var i = 0; i < n; i++)
            {
                var b = new PlayerBackup { key = r.ReadString(), name = r.ReadString(), money = r.ReadUInt32(), voidCoins = r.ReadUInt32(), infusion = r.ReadUInt32() };
                var items = r.ReadInt32();
                for (var j = 0; j < items; j++) { b.items.Add(new KeyValuePair<string, int>(r.ReadString(), r.ReadInt32())); }
                var equips = r.ReadInt32();
                for (var j = 0; j < equips; j++) { b.equipment.Add(new EquipEntry { slot = r.ReadUInt32(), set = r.ReadUInt32(), name = r.ReadString(), charges = r.ReadByte() }); }
                list.Add(b);
            }
            return list;
        }
    }


}

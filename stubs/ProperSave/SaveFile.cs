// Stand-in for the ProperSave mod: a save (its header, then each player's items and money) and its file form.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProperSave.Data;
using RoR2;

namespace ProperSave
{
    public class SaveFileHeader
    {
        public string SceneName { get; set; } = "";
        public int StageClearCount { get; set; }
        public int Time { get; set; }
        public string ContentHash { get; set; } = "";
        public GameModeIndex GameMode { get; set; }
        public DifficultyIndex Difficulty { get; set; }
        public HeaderUserData[] Users { get; set; } = new HeaderUserData[0];
    }

    public class SaveFile
    {
        public SaveFileHeader Header = new SaveFileHeader();
        public List<PlayerData> Players = new List<PlayerData>();

        public static SaveFile Capture()
        {
            var run = Run.instance;
            var save = new SaveFile();
            var players = PlayerCharacterMasterController.instances.Where(p => p && p.master && p.master.inventory).ToList();
            save.Header = new SaveFileHeader
            {
                SceneName = (SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : null) ?? "",
                StageClearCount = run.stageClearCount, Time = (int)run.GetRunStopwatch(), ContentHash = ProperSavePlugin.ContentHash,
                GameMode = run.gameModeIndex, Difficulty = run.selectedDifficulty,
                Users = players.Select(p => new HeaderUserData { Body = p.master.bodyPrefab ? BodyCatalog.FindBodyIndex(p.master.bodyPrefab.name) : BodyIndex.None }).ToArray(),
            };
            foreach (var p in players)
            {
                var inv = p.master.inventory;
                save.Players.Add(new PlayerData
                {
                    UserName = p.networkUser ? p.networkUser.userName : "", Money = p.master.money,
                    Items = inv.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i)).Select(i => new KeyValuePair<string, int>(ItemCatalog.GetItemDef(i).name, inv.GetItemCountPermanent(i))).ToList(),
                });
            }
            return save;
        }

        // Each player gets the saved items and money of the save's player with their name, else of the one in their place.
        public void Restore()
        {
            var players = PlayerCharacterMasterController.instances.Where(p => p && p.master && p.master.inventory).ToList();
            for (var i = 0; i < players.Count; i++)
            {
                var name = players[i].networkUser ? players[i].networkUser.userName : "";
                var data = Players.FirstOrDefault(d => d.UserName.Length > 0 && d.UserName == name) ?? (i < Players.Count ? Players[i] : null);
                if (data == null) continue;
                var inv = players[i].master.inventory;
                foreach (var item in inv.itemAcquisitionOrder.ToArray()) inv.RemoveItemPermanent(item, inv.GetItemCountPermanent(item));
                foreach (var item in data.Items)
                {
                    var index = ItemCatalog.FindItemIndex(item.Key);
                    if (index != ItemIndex.None) inv.GiveItemPermanent(index, item.Value);
                }
                players[i].master.money = data.Money;
            }
        }

        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                w.Write(Header.SceneName); w.Write(Header.StageClearCount); w.Write(Header.Time); w.Write(Header.ContentHash);
                w.Write((int)Header.GameMode); w.Write((int)Header.Difficulty);
                w.Write(Header.Users.Length);
                foreach (var user in Header.Users) w.Write((int)user.Body);
                w.Write(Players.Count);
                foreach (var player in Players)
                {
                    w.Write(player.UserName); w.Write(player.Money); w.Write(player.Items.Count);
                    foreach (var item in player.Items) { w.Write(item.Key); w.Write(item.Value); }
                }
                w.Flush();
                return stream.ToArray();
            }
        }

        public static SaveFile FromBytes(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                var save = new SaveFile();
                save.Header = new SaveFileHeader
                {
                    SceneName = r.ReadString(), StageClearCount = r.ReadInt32(), Time = r.ReadInt32(), ContentHash = r.ReadString(),
                    GameMode = (GameModeIndex)r.ReadInt32(), Difficulty = (DifficultyIndex)r.ReadInt32(),
                };
                save.Header.Users = new HeaderUserData[r.ReadInt32()];
                for (var i = 0; i < save.Header.Users.Length; i++) save.Header.Users[i] = new HeaderUserData { Body = (BodyIndex)r.ReadInt32() };
                var n = r.ReadInt32();
                for (var i = 0; i < n; i++)
                {
                    var player = new PlayerData { UserName = r.ReadString(), Money = r.ReadUInt32() };
                    var items = r.ReadInt32();
                    for (var j = 0; j < items; j++) player.Items.Add(new KeyValuePair<string, int>(r.ReadString(), r.ReadInt32()));
                    save.Players.Add(player);
                }
                return save;
            }
        }
    }
}

namespace ProperSave.Data
{
    public class HeaderUserData
    {
        public BodyIndex Body;
    }

    public class PlayerData
    {
        public string UserName = "";
        public uint Money;
        public List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
    }
}

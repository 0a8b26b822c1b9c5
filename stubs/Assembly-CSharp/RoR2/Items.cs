// Stand-in for the game: teams, items, buffs, inventories, masters and bodies.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class RoR2Content
    {
        // Each def is a blank one named after its field, with no index until a test gives it one.
        public static class Items
        {
            public static ItemDef FocusConvergence;
            static Items() => Blank(typeof(Items));
        }

        public static class Buffs
        {
            public static BuffDef PermanentCurse, HiddenInvincibility, Immune;
            static Buffs() => Blank(typeof(Buffs));
        }

        static void Blank(System.Type holder)
        {
            foreach (FieldInfo f in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var def = ScriptableObject.CreateInstance(f.FieldType);
                def.name = f.Name;
                f.SetValue(null, def);
            }
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex itemIndex) => itemStacks.TryGetValue(itemIndex, out int n) ? n : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1) => itemStacks[itemIndex] = GetItemCount(itemIndex) + count;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public TeamIndex teamIndex;
        public Inventory inventory => GetComponent<Inventory>();

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);
    }

    public class CharacterBody : MonoBehaviour
    {
        public float tamperedHeartBonus;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        readonly Dictionary<BuffIndex, int> buffCounts = new Dictionary<BuffIndex, int>();

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public int GetBuffCount(BuffDef buffDef) => buffCounts.TryGetValue(buffDef.buffIndex, out int n) ? n : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount) => buffCounts[buffType] = newCount;

        public float ComputeTamperedHeartBonus() => tamperedHeartBonus;
    }

    public static class Util
    {
        public static int GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected = true)
        {
            int count = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master.teamIndex == teamIndex && master.inventory) count += master.inventory.GetItemCount(itemIndex);
            return count;
        }
    }
}

// Stand-in for the game: teams, items, buffs, equipment, inventories, masters and bodies with their stats.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public string nameToken;
        public string descriptionToken;
        public string pickupToken;
        public bool canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
    }

    public enum EquipmentIndex { None = -1 }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    // The item catalog, empty until SetItemDefs fills it.
    public static class ItemCatalog
    {
        static ItemDef[] itemDefs = new ItemDef[0];

        // Gives each def its index in the catalog.
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = newItemDefs;
            for (int i = 0; i < itemDefs.Length; i++) itemDefs[i].itemIndex = (ItemIndex)i;
        }

        public static ItemIndex FindItemIndex(string itemName)
        {
            foreach (ItemDef def in itemDefs)
                if (def.name == itemName) return def.itemIndex;
            return ItemIndex.None;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;

        public static IEnumerable<ItemDef> allItemDefs => itemDefs;
    }

    public static class RoR2Content
    {
        // Each def is a blank one named after its field, with no index until a test gives it one.
        public static class Items
        {
            public static ItemDef FocusConvergence, AdaptiveArmor, ShieldOnly;
            public static ItemDef BoostHp;
            public static ItemDef TitanGoldDuringTP;
            public static ItemDef PercentMaxHealth;
            static Items() => Blank(typeof(Items));
        }

        public static class Buffs
        {
            public static BuffDef PermanentCurse, HiddenInvincibility, Immune, PowerBuff, MercExpose, VoidFogMild, VoidFogStrong;
            static Buffs() => Blank(typeof(Buffs));
        }

        internal static void Blank(System.Type holder)
        {
            foreach (FieldInfo f in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var def = ScriptableObject.CreateInstance(f.FieldType);
                def.name = f.Name;
                f.SetValue(null, def);
            }
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef ItemDropChanceOnKill;
            static Items() => RoR2Content.Blank(typeof(Items));
        }

        public static class Buffs
        {
            public static BuffDef EliteAurelionite, ChakraBuff, HiddenRejectAllDamage, lunarruin;
            static Buffs() => RoR2Content.Blank(typeof(Buffs));
        }

        public static class Equipment
        {
            public static EquipmentDef EliteAurelioniteEquipment;
            static Equipment() => RoR2Content.Blank(typeof(Equipment));
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef Blindness;
            public static ItemDef LowerHealing;
            public static ItemDef ConvertHealingToAttackSpeed;
            static Items() => RoR2Content.Blank(typeof(Items));
        }

        public static class Buffs
        {
            public static BuffDef DamageReduction;
            static Buffs() => RoR2Content.Blank(typeof(Buffs));
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public uint infusionBonus;
        // Equipment by slot, then set.
        readonly List<List<EquipmentState>> equipment = new List<List<EquipmentState>>();

        public int GetItemCount(ItemIndex itemIndex) => itemStacks.TryGetValue(itemIndex, out int n) ? n : 0;

        public int GetItemCountPermanent(ItemIndex itemIndex) => GetItemCount(itemIndex);

        // An item enters the acquisition order when first given and leaves it when none is left; an
        // item with no index (ItemIndex.None) is not held.
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None) return;
            if (GetItemCount(itemIndex) <= 0 && count > 0) itemAcquisitionOrder.Add(itemIndex);
            itemStacks[itemIndex] = GetItemCount(itemIndex) + count;
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int countToRemove)
        {
            itemStacks[itemIndex] = System.Math.Max(0, GetItemCount(itemIndex) - countToRemove);
            if (itemStacks[itemIndex] == 0) itemAcquisitionOrder.Remove(itemIndex);
        }

        public void AddInfusionBonus(uint value) => infusionBonus += value;

        public int GetEquipmentSlotCount() => equipment.Count;

        public int GetEquipmentSetCount() => equipment.Count == 0 ? 0 : equipment[0].Count;

        public EquipmentState GetEquipment(uint slot, uint set)
            => slot < equipment.Count && set < equipment[(int)slot].Count ? equipment[(int)slot][(int)set] : EquipmentState.empty;

        // Slots and sets grow to hold what is set.
        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set)
        {
            while (equipment.Count <= slot) equipment.Add(new List<EquipmentState>());
            foreach (List<EquipmentState> sets in equipment)
                while (sets.Count <= set) sets.Add(EquipmentState.empty);
            equipment[(int)slot][(int)set] = equipmentState;
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int countToAdd) => GiveItem(itemIndex, countToAdd);

        public void GiveItemPermanent(ItemDef itemDef, int countToAdd) => GiveItem(itemDef.itemIndex, countToAdd);

        // Turning one item into another (scrapping, corruption and the like).
        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;

            public struct CanTakeResult
            {
                public int takenCount;
            }

            // One can be taken while the inventory holds the original.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                result = new CanTakeResult { takenCount = Math.Min(1, inventory.GetItemCount(originalItemIndex)) };
                return result.takenCount > 0;
            }
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) => currentEquipmentIndex = newEquipmentIndex;

        // The stand-in holds no temporary items: the permanent and effective counts are the same.
        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCount(itemDef.itemIndex);

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCount(itemDef.itemIndex);

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef.itemIndex, count);

        public void RemoveItemPermanent(ItemDef itemDef, int countToRemove) => GiveItem(itemDef.itemIndex, -countToRemove);

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCount(itemIndex);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public TeamIndex teamIndex;
        public GameObject bodyPrefab;
        public uint money, voidCoins;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody body;

        public CharacterBody GetBody() => body;

        // The master's body, on its team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            if (!body) return null;
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            return body;
        }

        // Kills the body at once.
        public void TrueKill()
        {
            if (body && body.healthComponent) body.healthComponent.health = 0f;
        }

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public NetworkUser networkUser;

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1, Mechanical = 2, ImmuneToExecutes = 1024, ImmuneToVoidDeath = 8192 }

        public static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        // Raised when a body starts.
        public static Action<CharacterBody> onBodyStartGlobal;

        public float tamperedHeartBonus;
        public bool isChampion;
        public Texture portraitIcon;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public string baseNameToken;
        public string subtitleNameToken;
        public float baseArmor;
        readonly Dictionary<BuffIndex, int> buffCounts = new Dictionary<BuffIndex, int>();
        public float cursePenalty { get; set; } = 1f;
        public float baseMaxHealth, baseDamage;
        public float damage { get; set; }
        public float armor { get; set; }
        public float maxHealth { get; set; }
        readonly List<(BuffIndex buffIndex, float end)> timedBuffs = new List<(BuffIndex, float)>();
        public bool hasStarted;
        public Run.FixedTimeStamp localStartTime;
        public bool isBoss;
        public float levelMaxHealth, levelArmor, baseMoveSpeed;
        public float radius;
        public float attackSpeed { get; set; } = 1f;
        public float crit { get; set; }
        public BodyFlags bodyFlags;

        public float level = 1f, levelDamage;
        public float maxShield, aimTimer;
        public bool statsDirty;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        public BuffIndex[] activeBuffsList => buffCounts.Where(b => b.Value > 0).Select(b => b.Key).ToArray();
        public int activeBuffsListCount => activeBuffsList.Length;

        public void OnEnable() => instancesList.Add(this);
        public void OnDisable() => instancesList.Remove(this);

        // A body with no health yet starts at full health.
        public void Start()
        {
            if (healthComponent && healthComponent.health <= 0f)
            {
                RecalculateStats();
                healthComponent.health = healthComponent.fullHealth;
            }
            hasStarted = true;
            localStartTime = Run.FixedTimeStamp.now;
            onBodyStartGlobal?.Invoke(this);
        }

        // A timed buff's stack ends when its time is up.
        public void FixedUpdate()
        {
            foreach (var timed in timedBuffs.ToArray())
                if (timed.end <= Time.fixedTime)
                {
                    timedBuffs.Remove(timed);
                    SetBuffCount(timed.buffIndex, GetBuffCount(timed.buffIndex) - 1);
                }
        }

        public int GetBuffCount(BuffDef buffDef) => GetBuffCount(buffDef.buffIndex);

        public int GetBuffCount(BuffIndex buffType) => buffCounts.TryGetValue(buffType, out int n) ? n : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        /// <summary>
        /// Each call adds a stack with its own end time here, even for a buff that can't stack,
        /// unlike the game, which refreshes that buff's single stack.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + 1);
            timedBuffs.Add((buffDef.buffIndex, Time.fixedTime + duration));
        }

        public void SetBuffCount(BuffIndex buffType, int newCount) => buffCounts[buffType] = newCount;

        // The stack with the least time left.
        public void RemoveOldestTimedBuff(BuffDef buffDef)
        {
            var stacks = timedBuffs.Where(t => t.buffIndex == buffDef.buffIndex).OrderBy(t => t.end).ToList();
            if (stacks.Count == 0) return;
            timedBuffs.Remove(stacks[0]);
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);
        }

        public void SetTimedBuffDurationIfPresent(BuffDef buffDef, float duration, bool maxDuration = true)
        {
            for (int i = 0; i < timedBuffs.Count; i++)
                if (timedBuffs[i].buffIndex == buffDef.buffIndex) timedBuffs[i] = (buffDef.buffIndex, Time.fixedTime + duration);
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        public void SetAimTimer(float duration) => aimTimer = duration;

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            foreach (var timed in timedBuffs.FindAll(t => t.buffIndex == buffDef.buffIndex))
            {
                timedBuffs.Remove(timed);
                SetBuffCount(timed.buffIndex, GetBuffCount(timed.buffIndex) - 1);
            }
        }

        // A buff without an index (not registered) is ignored; one that can't stack is added once.
        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef.buffIndex == BuffIndex.None || (!buffDef.canStack && HasBuff(buffDef))) return;
            SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (HasBuff(buffDef)) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);
        }

        public float ComputeTamperedHeartBonus() => tamperedHeartBonus;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSubtitle() => Language.GetString(subtitleNameToken);

        // Health, damage and armor from the base and per-level values; each BoostHp adds a tenth of
        // the health and each PercentMaxHealth a hundredth, and the curse, as it was set, divides it;
        // Transcendence (ShieldOnly) turns the health into shield, +50% for the first and +25% for each more, leaving 1 HP.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // attackSpeed and crit are left as they were set, unlike the game, which recomputes
            // them here along with the other stats.
            statsDirty = false;
            int boostHp = inventory ? inventory.GetItemCount(RoR2Content.Items.BoostHp.itemIndex) : 0;
            int percent = inventory ? inventory.GetItemCount(RoR2Content.Items.PercentMaxHealth.itemIndex) : 0;
            maxHealth = (baseMaxHealth + levelMaxHealth * (level - 1f)) * (1f + 0.1f * boostHp + 0.01f * percent) / cursePenalty;
            damage = baseDamage + levelDamage * (level - 1f);
            // Armor is the base value alone here, unlike the game, which also adds levelArmor for
            // each level past the first.
            armor = baseArmor;
            maxShield = 0f;
            int shieldOnly = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.ShieldOnly) : 0;
            if (shieldOnly > 0)
            {
                maxShield = maxHealth * (1.25f + 0.25f * shieldOnly);
                maxHealth = 1f;
            }
        }
    }

    public static class Util
    {
        public class GetTotalItemCountFromTeamArgs
        {
            public ItemIndex itemIndex;
            public TeamIndex? requiredTeam;
            public bool requiresAlive;
            public bool requiresConnected;
            public GetTotalItemCountFromTeamArgs(ItemIndex itemIndex) { this.itemIndex = itemIndex; }
        }

        /// <summary>
        /// requiresConnected is ignored here, unlike the game, which skips players who are not
        /// connected.
        /// </summary>
        public static int GetTotalItemCountFromTeam(GetTotalItemCountFromTeamArgs args)
        {
            int count = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (args.requiredTeam.HasValue && master.teamIndex != args.requiredTeam) continue;
                CharacterBody body = master.GetBody();
                if (args.requiresAlive && !(body && body.healthComponent && body.healthComponent.alive)) continue;
                if (master.inventory) count += master.inventory.GetItemCount(args.itemIndex);
            }
            return count;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
            => forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        /// <summary>
        /// The master is ignored here, unlike the game, which rerolls according to the master's
        /// luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => UnityEngine.Random.value * 100f < percentChance;

        /// <summary>
        /// requiresAlive and requiresConnected are ignored here, so every master on the team
        /// counts, dead or not, unlike the game, which honours both.
        /// </summary>
        public static int GetItemCountForTeam(TeamIndex teamIndex, ItemIndex itemIndex, bool requiresAlive, bool requiresConnected = true)
        {
            int count = 0;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
                if (master.teamIndex == teamIndex && master.inventory) count += master.inventory.GetItemCount(itemIndex);
            return count;
        }

        // The Karma events triggered so far, by identifier.
        public static readonly List<string> karmaEvents = new List<string>();

        public static bool KarmaEventTrigger(string identifier)
        {
            karmaEvents.Add(identifier);
            return true;
        }

        // Sound is not played in the stand-in.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
    }
}

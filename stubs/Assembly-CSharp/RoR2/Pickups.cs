// Stand-in for the game: pickups, the pickup catalog (empty until SetEntries fills it), droplets, pickers,
// shop terminals and CHEF's food.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class HealthPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public float flatHealing;
        public float fractionalHealing;
        public bool alive = true;
        public TeamFilter teamFilter;

        /// <summary>
        /// Does nothing here, unlike the game, where a body of the pickup's team touching it is
        /// healed and the pickup removed.
        /// </summary>
        public void OnTriggerStay(Collider other) { }
    }

    public class ChefFoodPickController : MonoBehaviour
    {
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) { this.value = value; }

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => "PickupIndex(" + value + ")";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class PickupCatalog
    {
        static PickupDef[] entries = new PickupDef[0];

        // Each def's pickup index is its place in the catalog.
        public static void SetEntries(PickupDef[] pickupDefs)
        {
            entries = pickupDefs;
            for (int i = 0; i < entries.Length; i++) entries[i].pickupIndex = new PickupIndex(i);
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < entries.Length ? entries[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            PickupDef def = Array.Find(entries, d => d.itemIndex == itemIndex && itemIndex != ItemIndex.None);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    // A dropped pickup on its way to the ground, where it is placed.
    public class PickupDropletController : MonoBehaviour
    {
        public UniquePickup pickup;
        public Vector3 velocity;
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isCommand, bool isVoid)
            => CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position }, position, velocity);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
            => CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position }, position, velocity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.pickup = pickupInfo.pickup;
            droplet.velocity = velocity;
            droplet.createPickupInfo = pickupInfo;
        }
    }

    public class PickupDropTable : ScriptableObject
    {
        // The stand-in's drop tables draw from the run's lists as they are.
        public static void RegenerateAll(Run run) { }
    }

    // A pickup lying in the world.
    public class GenericPickupController : MonoBehaviour
    {
        // COMMAND makes the pickup a Command Essence.
        public enum PickupArtifactFlag { NONE, COMMAND }

        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupIndex pickupIndex { get => pickup.pickupIndex; set => pickup.pickupIndex = value; }
            public Vector3 position;
            public Quaternion rotation;
            public PickupArtifactFlag artifactFlag;
        }

        public UniquePickup pickup;

        public static GenericPickupController CreatePickup(CreatePickupInfo createPickupInfo)
        {
            // Position, rotation and artifact flag are ignored here, so the object stays at the
            // world origin; the game spawns the pickup at the given position.
            var controller = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            return controller;
        }
    }

    // The choices a picker (such as a Command cube) offers.
    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
        }

        public Option[] options = new Option[0];

        public void SetOptionsServer(Option[] newOptions) => SetOptionsInternal(newOptions);

        public void SetOptionsInternal(Option[] newOptions) => options = newOptions;
    }

    // A shop terminal (a printer's or a shop's), holding the pickup it sells.
    public class ShopTerminalBehavior : MonoBehaviour
    {
        public ItemTier itemTier;
        public UniquePickup pickup = new UniquePickup(PickupIndex.none);

        public PickupIndex CurrentPickupIndex() => pickup.pickupIndex;

        // A pickup drawn from the run's drop list of the terminal's tier.
        public void GenerateNewPickupServer()
        {
            List<PickupIndex> drops = itemTier == ItemTier.Tier1 ? Run.instance.availableTier1DropList
                : itemTier == ItemTier.Tier2 ? Run.instance.availableTier2DropList
                : itemTier == ItemTier.Tier3 ? Run.instance.availableTier3DropList : Run.instance.availableBossDropList;
            if (drops.Count > 0) SetPickupIndex(drops[UnityEngine.Random.Range(0, drops.Count)]);
        }

        public void SetPickupIndex(PickupIndex newPickupIndex) => SetPickup(new UniquePickup(newPickupIndex));

        public void SetPickup(UniquePickup newPickup) => pickup = newPickup;
    }
}

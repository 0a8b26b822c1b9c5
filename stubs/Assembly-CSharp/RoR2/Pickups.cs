// Stand-in for the game: pickups, the pickup catalog (empty until SetEntries fills it), droplets, pickers,
// shop terminals and CHEF's food.
using System;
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

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isCommand, bool isVoid)
        {
            var droplet = new GameObject("PickupDroplet").AddComponent<PickupDropletController>();
            droplet.transform.position = position;
            droplet.pickup = pickup;
            droplet.velocity = velocity;
        }
    }

    public static class PickupDropTable
    {
        // The stand-in's drop tables draw from the run's lists as they are.
        public static void RegenerateAll(Run run) { }
    }

    // A pickup lying in the world.
    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupIndex pickupIndex { get => pickup.pickupIndex; set => pickup.pickupIndex = value; }
        }

        public UniquePickup pickup;

        public static GenericPickupController CreatePickup(CreatePickupInfo createPickupInfo)
        {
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

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public UniquePickup pickup;

        public void SetPickupIndex(PickupIndex newPickupIndex) => SetPickup(new UniquePickup(newPickupIndex));

        public void SetPickup(UniquePickup newPickup) => pickup = newPickup;
    }
}

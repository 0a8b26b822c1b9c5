// Stand-in for the ItemQualities mod: the quality versions of items and pickups, found in the
// game's catalogs. An item's version of a tier is the item named after it and the tier (for
// "Bear", "BearRare"); an item without that version stands for itself. Once the game has loaded,
// each item with versions shares a group with them.
using System;
using System.Linq;
using RoR2;

namespace ItemQualities
{
    public enum ItemQualityGroupIndex { Invalid = -1 }

    public static class QualityCatalog
    {
        public static ResourceAvailability Availability;
        public static ItemQualityGroupIndex[] _itemIndexToQualityGroupIndex = new ItemQualityGroupIndex[0];

        public static void Init()
        {
            ItemDef[] defs = ItemCatalog.allItemDefs.ToArray();
            _itemIndexToQualityGroupIndex = Enumerable.Repeat(ItemQualityGroupIndex.Invalid, defs.Length).ToArray();
            int groups = 0;
            foreach (ItemDef def in defs)
            {
                var versions = Enum.GetValues(typeof(QualityTier)).Cast<QualityTier>()
                    .Select(t => GetItemIndexOfQuality(def.itemIndex, t)).Where(i => i != def.itemIndex).ToList();
                if (versions.Count == 0) continue;
                foreach (ItemIndex i in versions.Prepend(def.itemIndex)) _itemIndexToQualityGroupIndex[(int)i] = (ItemQualityGroupIndex)groups;
                groups++;
            }
            Availability.MakeAvailable();
        }

        public static ItemIndex GetItemIndexOfQuality(ItemIndex itemIndex, QualityTier qualityTier)
        {
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            ItemIndex version = def ? ItemCatalog.FindItemIndex(def.name + qualityTier) : ItemIndex.None;
            return version != ItemIndex.None ? version : itemIndex;
        }

        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, QualityTier qualityTier)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return pickupIndex;
            return PickupCatalog.FindPickupIndex(GetItemIndexOfQuality(def.itemIndex, qualityTier));
        }
    }
}

// Stand-in for the ItemQualities mod: the quality versions of items and pickups, found in the
// game's catalogs. An item's version of a tier is the item named after it and the tier (for
// "Bear", "BearRare"); an item without that version stands for itself.
using RoR2;

namespace ItemQualities
{
    public static class QualityCatalog
    {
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

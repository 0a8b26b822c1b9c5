// Stand-in for the game: item tiers and item masks.
using System.Collections.Generic;

namespace RoR2
{
    /// <summary>
    /// Numbered from 0 in this order, with no NoTier value, so VoidTier1 is 5 here, unlike the
    /// game's enum, where NoTier comes first.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier, Cursed }

    public class ItemMask
    {
        readonly HashSet<ItemIndex> items = new HashSet<ItemIndex>();

        public bool Contains(ItemIndex itemIndex) => items.Contains(itemIndex);
        public void Add(ItemIndex itemIndex) => items.Add(itemIndex);
        public void Remove(ItemIndex itemIndex) => items.Remove(itemIndex);
    }
}

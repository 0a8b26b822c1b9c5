// Stand-in for the game: the thief of items (a filter decides which items) and what it took from an inventory.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class ItemStealController : MonoBehaviour
    {
        public Func<ItemIndex, bool> itemStealFilter;

        public class StolenInventoryInfo
        {
            public ItemStealController owner;
            public Inventory victimInventory;
            public Inventory stolenItems;

            // Takes up to maxStackToSteal of an item the filter allows; gives the count taken.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int StealItem(ItemIndex itemIndex, int maxStackToSteal, bool? useOrbOverride = null)
            {
                if (owner.itemStealFilter != null && !owner.itemStealFilter(itemIndex)) return 0;
                int before = victimInventory.GetItemCount(itemIndex);
                victimInventory.GiveItemPermanent(itemIndex, -Math.Min(before, maxStackToSteal));
                int taken = before - victimInventory.GetItemCount(itemIndex);
                if (stolenItems) stolenItems.GiveItemPermanent(itemIndex, taken);
                return taken;
            }
        }
    }
}

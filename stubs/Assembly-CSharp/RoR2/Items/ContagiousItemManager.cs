// Stand-in for the game: the void items' infection, which takes an item away for its void version (not modelled).
using System.Runtime.CompilerServices;

namespace RoR2.Items
{
    public static class ContagiousItemManager
    {
        // One stack of the original goes; false when there is none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool StepInventoryInfection(Inventory inventory, ItemIndex originalItem, int limit, bool isForced)
        {
            if (inventory.GetItemCount(originalItem) <= 0) return false;
            inventory.GiveItemPermanent(originalItem, -1);
            return true;
        }
    }
}

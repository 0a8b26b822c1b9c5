// Stand-in for the game: the orb that carries an item to an inventory; it arrives at once.
using UnityEngine;

namespace RoR2.Orbs
{
    public class ItemTransferOrb
    {
        public struct DispatchArgs
        {
            public Vector3 origin;
            public Inventory inventoryToGrantTo;
            public ItemIndex itemIndex;
            public int permanentCount;
            public bool isPickup;
            public float travelDuration;
        }

        public static void DispatchItemTransferOrb(DispatchArgs dispatchArgs)
            => dispatchArgs.inventoryToGrantTo.GiveItemPermanent(dispatchArgs.itemIndex, dispatchArgs.permanentCount);
    }
}

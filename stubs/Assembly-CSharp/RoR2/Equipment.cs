// Stand-in for the game: the equipment catalog, empty until SetEquipmentDefs fills it, and an inventory's equipment slot.
using UnityEngine;

namespace RoR2
{
    public static class EquipmentCatalog
    {
        static EquipmentDef[] equipmentDefs = new EquipmentDef[0];

        // Gives each def its index in the catalog.
        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs)
        {
            equipmentDefs = newEquipmentDefs;
            for (int i = 0; i < equipmentDefs.Length; i++) equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentIndex FindEquipmentIndex(string equipmentName)
        {
            foreach (EquipmentDef def in equipmentDefs)
                if (def.name == equipmentName) return def.equipmentIndex;
            return EquipmentIndex.None;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
            => equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
    }

    /// <summary>
    /// The game's struct also carries the looked-up EquipmentDef, set in its constructor; this one
    /// keeps only the index.
    /// </summary>
    public struct EquipmentState
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.negativeInfinity, 0, false);

        public EquipmentIndex equipmentIndex;
        public Run.FixedTimeStamp chargeFinishTime;
        public byte charges;
        public bool isDisabled;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges, bool isDisabled)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
            this.isDisabled = isDisabled;
        }
    }
}

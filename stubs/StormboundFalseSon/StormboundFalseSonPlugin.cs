// Stand-in for the StormboundFalseSon mod: its plug-in and GUID, and the settings of False Son's phases that 017 reads by name.
using BepInEx;

namespace StormboundFalseSon
{
    [BepInPlugin("com.ModAuthorOne.StormboundFalseSon", "StormboundFalseSon", "1.0.0")]
    public class StormboundFalseSonPlugin : BaseUnityPlugin
    {
    }

    // Phase 2's and phase 3's health, and the armor, as the mod's settings give them.
    public static class Configs
    {
        public static float fsBaseHP2, fsLevelHP2, fsBaseHP3, fsLevelHP3, fsBaseArmor, fsLevelArmor;
    }
}

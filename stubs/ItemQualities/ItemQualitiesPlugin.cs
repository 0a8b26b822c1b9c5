// Stand-in for the ItemQualities mod: its plug-in, so that BepInEx lists it under its GUID.
using BepInEx;

namespace ItemQualities
{
    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
    }
}

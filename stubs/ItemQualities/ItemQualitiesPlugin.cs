// Stand-in for the ItemQualities mod: its plug-in, so that BepInEx lists it under its GUID; it builds the quality catalog once the game has loaded.
using BepInEx;
using RoR2;

namespace ItemQualities
{
    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        public void Awake() => RoR2Application.onLoad += QualityCatalog.Init;
    }
}

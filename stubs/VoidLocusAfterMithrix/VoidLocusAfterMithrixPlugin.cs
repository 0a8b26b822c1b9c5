// Stand-in for the VoidLocusAfterMithrix mod: only its plug-in and GUID, which 011 looks for.
using BepInEx;

namespace VoidLocusAfterMithrix
{
    [BepInPlugin("milalor.VoidLocusAfterMithrix", "VoidLocusAfterMithrix", "1.0.0")]
    public class VoidLocusAfterMithrixPlugin : BaseUnityPlugin
    {
    }
}

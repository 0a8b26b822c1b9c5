// Stand-in for the OverexposedMercenary mod: only its plug-in and GUID, which 007 looks for.
using BepInEx;

namespace OverexposedMercenary
{
    [BepInPlugin("jaldevan.OverexposedMercenary", "OverexposedMercenary", "1.0.0")]
    public class OverexposedMercenaryPlugin : BaseUnityPlugin
    {
    }
}

// Stand-in for the StageFilter mod: only its plug-in and GUID, which 014 looks for.
using BepInEx;

namespace StageFilter
{
    [BepInPlugin("com.ExampleAuthor.StageFilter", "StageFilter", "1.0.0")]
    public class StageFilterPlugin : BaseUnityPlugin
    {
    }
}

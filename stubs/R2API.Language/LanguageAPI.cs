// Stand-in for R2API's language module: its plug-in, and the language overlays that 007 adds by
// name through reflection; an overlay stays in the list until it is removed.
using System.Collections.Generic;
using BepInEx;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")]
    public class LanguagePlugin : BaseUnityPlugin
    {
    }

    public static class LanguageAPI
    {
        public static readonly List<LanguageOverlay> overlays = new List<LanguageOverlay>();

        public static LanguageOverlay AddOverlay(string key, string value, string language)
        {
            var overlay = new LanguageOverlay { key = key, value = value, language = language };
            overlays.Add(overlay);
            return overlay;
        }
    }

    public class LanguageOverlay
    {
        public string key, value, language;

        public void Remove() => LanguageAPI.overlays.Remove(this);
    }
}

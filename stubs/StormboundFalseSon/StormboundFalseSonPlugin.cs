// Stand-in for the StormboundFalseSon mod: its plug-in and GUID, the settings of False Son's phases that 017 reads by name, and its content pack with the Eye of the Storm item, which 015 looks up by name.
using System.Collections;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace StormboundFalseSon
{
    [BepInPlugin("com.ModAuthorOne.StormboundFalseSon", "StormboundFalseSon", "1.0.0")]
    public class StormboundFalseSonPlugin : BaseUnityPlugin, IContentPackProvider
    {
        public string identifier => "StormboundFalseSon";

        public void Awake() => ContentManager.collectContentPackProviders += add => add(this);

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            var eye = ScriptableObject.CreateInstance<ItemDef>();
            eye.name = "EyeOfTheStorm_Stormbound";
            args.output.itemDefs.Add(new[] { eye });
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    // Phase 2's and phase 3's health, and the armor, as the mod's settings give them.
    public static class Configs
    {
        public static float fsBaseHP2, fsLevelHP2, fsBaseHP3, fsLevelHP3, fsBaseArmor, fsLevelArmor;
    }
}

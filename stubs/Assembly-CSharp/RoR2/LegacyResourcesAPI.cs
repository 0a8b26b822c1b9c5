// Stand-in for the game: the legacy resource paths, served from the same registry as Addressables.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }
}

// Stand-in for the game: content packs, their providers, and the loading that collects them into the catalogs (an item's pickup too).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();

        public void ReportProgress(float progress) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> assets = new List<T>();

        public void Add(T[] newAssets) => assets.AddRange(newAssets);

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; set; }
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public struct ReadOnlyContentPack
    {
        readonly ContentPack src;

        public ReadOnlyContentPack(ContentPack contentPack) => src = contentPack;

        public string identifier => src.identifier;
        public IEnumerable<SurvivorDef> survivorDefs => src.survivorDefs;
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static ReadOnlyContentPack[] allLoadedContentPacks { get; private set; } = new ReadOnlyContentPack[0];

        // The game's content loading, which the host runs after the plug-ins start: each provider
        // loads, gives its pack and finishes, then the catalogs take the packs' content.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers) Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            allLoadedContentPacks = packs.Select(p => new ReadOnlyContentPack(p)).ToArray();
            EffectCatalog.SetEntries(packs.SelectMany(p => p.effectDefs).ToArray());
            BuffCatalog.SetBuffDefs(packs.SelectMany(p => p.buffDefs).ToArray());
            ItemCatalog.SetItemDefs(packs.SelectMany(p => p.itemDefs).ToArray());
            PickupCatalog.SetEntries(ItemCatalog.allItemDefs.Select(d => new PickupDef { itemIndex = d.itemIndex }).ToArray());
            foreach (Type stateType in packs.SelectMany(p => p.entityStateTypes)) EntityStateCatalog.Register(stateType);
        }

        /// <summary>
        /// Runs a routine, and any enumerator it yields, to the end in this one call, so loading
        /// never spans frames as the game's does.
        /// </summary>
        static void Drain(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested) Drain(nested);
        }
    }
}

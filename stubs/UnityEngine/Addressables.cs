// Stand-in for Unity's Addressables: what was registered under a key, else a blank placeholder of
// the asked type, named after the key; only registered keys have locations. Register is the
// stand-in's own way to add an asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // Loads finish at once.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }

        public TObject Result { get; }
        public bool IsDone => true;
        public AsyncOperationStatus Status => AsyncOperationStatus.Succeeded;
        public TObject WaitForCompletion() => Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value(this);
            remove { }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    // A reference to an asset by its key; an empty key is no reference.
    public class AssetReference
    {
        public AssetReference(string guid) => RuntimeKey = guid;

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(RuntimeKey as string);
    }

    public class AssetReferenceTexture : AssetReference
    {
        public AssetReferenceTexture(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        static readonly HashSet<string> registered = new HashSet<string>();

        // A registered GameObject is an asset (a prefab), out of the scene.
        public static void Register(string key, object asset)
        {
            assets[key] = asset;
            registered.Add(key);
            if (asset is GameObject go) go.isAsset = true;
        }

        // One locator, holding the registered keys.
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { new Locator() };

        // A registered key of that type has one location; any other key none.
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type)
        {
            var found = new List<IResourceLocation>();
            if (registered.Contains(key.ToString()) && type.IsInstanceOfType(assets[key.ToString()]))
                found.Add(new Location());
            return new AsyncOperationHandle<IList<IResourceLocation>>(found);
        }

        class Locator : IResourceLocator
        {
            public IEnumerable<object> Keys => registered.ToArray();
        }

        class Location : IResourceLocation
        {
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>((TObject)Asset(typeof(TObject), key.ToString()));

        // A placeholder is made once per key and type, and kept until a scene clear destroys it.
        internal static object Asset(Type type, string key)
        {
            if (assets.TryGetValue(key, out object found) && type.IsInstanceOfType(found) && !(found is Object kept && !kept)) return found;
            object made;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(key) { isAsset = true, isPlaceholder = true };
                made = type == typeof(GameObject) ? go : (object)go.AddComponent(type);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) made = ScriptableObject.CreateInstance(type);
            else made = Activator.CreateInstance(type, true);
            if (made is Object o) o.name = key;
            assets[key] = made;
            return made;
        }
    }
}

// Stand-in for Unity's Addressables: what was registered under a key, else a blank placeholder of
// the asked type, named after the key. Register is the stand-in's own way to add an asset.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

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

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

        public static void Register(string key, object asset) => assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>((TObject)Asset(typeof(TObject), key.ToString()));

        // A placeholder is made once per key and type, and kept.
        internal static object Asset(Type type, string key)
        {
            if (assets.TryGetValue(key, out object found) && type.IsInstanceOfType(found)) return found;
            object made;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(key) { isAsset = true };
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

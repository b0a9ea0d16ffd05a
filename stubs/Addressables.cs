// Stand-in for Unity's Addressables package: the assets that the stand-in game registers under
// their keys, loaded at once. A key that holds nothing, or an asset of another type, loads null.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            assets.TryGetValue(key, out var asset);
            return new AsyncOperationHandle<T>(asset as T);
        }
    }

    public class AssetReferenceT<T> where T : Object
    {
        public AssetReferenceT(string key)
        {
            RuntimeKey = key;
        }

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(RuntimeKey as string);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}

// Stand-in for Unity's Addressables: an in-memory table from asset paths to the assets the game builds.
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;

    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }

    public static class Addressables
    {
        class TableLocator : IResourceLocator
        {
            public IEnumerable<object> Keys => table.Keys;
        }

        internal static readonly Dictionary<string, Object> table = new Dictionary<string, Object>();
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { new TableLocator() };

        // An unknown path, or an asset of another type, loads null.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object =>
            new AsyncOperationHandle<T>(table.TryGetValue(key, out var asset) ? asset as T : null);

        // The table keeps every asset, so there is nothing to unload.
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
    }
}

// Stand-in for Unity's Addressables (keyed asset loads and their operation handles): only what this plug-in calls, in plain form.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>Loads come from the assets the game stand-in registered under their keys; a load completes at once.</summary>
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AsyncOperation<TObject>();
            if (key is AssetReference reference) key = reference.AssetGUID;
            if (key != null && assets.TryGetValue(key.ToString(), out var asset) && asset && asset is TObject result) op.Finish(result);
            else op.Finish(default);
            return new AsyncOperationHandle<TObject>(op);
        }
    }

    /// <summary>A reference to an addressable asset by its GUID, which is also its load key.</summary>
    public class AssetReference
    {
        public AssetReference(string guid) { AssetGUID = guid ?? ""; }
        public string AssetGUID { get; private set; }
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    internal sealed class AsyncOperation<T>
    {
        internal T result;
        internal bool done;
        internal void Finish(T value) { result = value; done = true; }
    }

    /// <summary>A handle on a load; a coroutine can yield it.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly AsyncOperation<TObject> op;
        internal AsyncOperationHandle(AsyncOperation<TObject> op) { this.op = op; }
        public bool IsDone => op != null && op.done;
        public TObject Result => op != null ? op.result : default;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

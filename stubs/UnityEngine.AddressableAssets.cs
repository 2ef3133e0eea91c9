// Stand-in for Unity's Addressables (keyed asset loads and their operation handles): only what this plug-in calls, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>Loads come from the assets the game stand-in registered under their keys; a load completes at once.</summary>
    public static class Addressables
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static void Register(string key, Object asset) => assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AsyncOperation<TObject>();
            if (key is AssetReference reference) key = reference.AssetGUID;
            if (key != null && assets.TryGetValue(key.ToString(), out var asset) && asset && asset is TObject result) op.Finish(result, AsyncOperationStatus.Succeeded);
            else op.Finish(default, AsyncOperationStatus.Failed);
            return new AsyncOperationHandle<TObject>(op);
        }
    }

    /// <summary>A reference to an addressable asset by its GUID, which is also its load key.</summary>
    public class AssetReference
    {
        public AssetReference() : this("") { }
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
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    internal sealed class AsyncOperation<T>
    {
        internal T result;
        internal AsyncOperationStatus status;
        internal bool done;
        internal Action<AsyncOperationHandle<T>> completed;
        internal void Finish(T value, AsyncOperationStatus outcome)
        {
            result = value; status = outcome; done = true;
            var callbacks = completed; completed = null;
            callbacks?.Invoke(new AsyncOperationHandle<T>(this));
        }
    }

    /// <summary>A handle on a load; a coroutine can yield it, and Completed added after the load has finished is called at once.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly AsyncOperation<TObject> op;
        internal AsyncOperationHandle(AsyncOperation<TObject> op) { this.op = op; }
        public bool IsDone => op != null && op.done;
        public TObject Result => op != null ? op.result : default;
        public AsyncOperationStatus Status => op?.status ?? AsyncOperationStatus.None;
        public TObject WaitForCompletion() => Result;
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (op == null) return; if (op.done) value(this); else op.completed += value; }
            remove { if (op != null) op.completed -= value; }
        }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets) and the operation
// handles of UnityEngine.ResourceManagement. Loading looks a key (an asset GUID or address) up in a
// registry that the host fills with Addressables.Registrar; the load completes at once and hands
// back the registered asset itself (a prefab stays a prefab). An unknown key, or an asset of the
// wrong type, fails the handle with a null result, as a failed load does.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal TObject resultado;
        internal AsyncOperationStatus estado;
        internal System.Exception erro;
        internal bool valido;

        public TObject Result => resultado;
        public AsyncOperationStatus Status => estado;
        public bool IsDone => valido;
        public float PercentComplete => valido ? 1f : 0f;
        public System.Exception OperationException => erro;
        public string DebugName => typeof(TObject).Name;
        public bool IsValid() => valido;
        public TObject WaitForCompletion() => resultado;
        /// <summary>The load is already over, so a handler added here runs at once.</summary>
        public event System.Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value?.Invoke(this);
            remove { }
        }
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) =>
            new AsyncOperationHandle { resultado = h.resultado, estado = h.estado, erro = h.erro, valido = h.valido };
    }

    public struct AsyncOperationHandle
    {
        internal object resultado;
        internal AsyncOperationStatus estado;
        internal System.Exception erro;
        internal bool valido;
        public object Result => resultado;
        public AsyncOperationStatus Status => estado;
        public bool IsDone => valido;
        public System.Exception OperationException => erro;
        public bool IsValid() => valido;
        public object WaitForCompletion() => resultado;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T> { resultado = resultado is T t ? t : default, estado = estado, erro = erro, valido = valido };
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : System.Exception
    {
        public object Key { get; }
        public System.Type Type { get; }
        public InvalidKeyException(object key, System.Type type)
            : base($"No Location found for Key={key}, Type={type?.FullName}") { Key = key; Type = type; }
    }

    public static class Addressables
    {
        private static readonly Dictionary<string, Object> registro = new();
        /// <summary>How many loads were asked for (for tests).</summary>
        public static int Carregamentos { get; private set; }

        /// <summary>For the host: puts an asset behind a key (GUID or address).</summary>
        public static void Registrar(string chave, Object asset) { lock (registro) registro[chave] = asset; }
        public static void Esquecer(string chave) { lock (registro) registro.Remove(chave); }
        public static void LimparRegistro() { lock (registro) registro.Clear(); }

        private static string Chave(object key) => key switch
        {
            null => null,
            string s => s,
            Il2CppSystem.String s => s.Valor,
            AssetReference r => r.RuntimeKey?.ToString(),
            _ => key.ToString(),
        };

        private static AsyncOperationHandle<T> Carregar<T>(object key)
        {
            Carregamentos++;
            var chave = Chave(key);
            Object asset = null;
            if (chave != null) lock (registro) registro.TryGetValue(chave, out asset);
            if (asset is T t && asset != null)
                return new AsyncOperationHandle<T> { resultado = t, estado = AsyncOperationStatus.Succeeded, valido = true };
            var e = new InvalidKeyException(chave, typeof(T));
            Debug.LogError(e.Message);
            return new AsyncOperationHandle<T> { estado = AsyncOperationStatus.Failed, erro = e, valido = true };
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(Il2CppSystem.Object key) => Carregar<TObject>(key);
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(string key) => Carregar<TObject>(key);
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(AssetReference key) => Carregar<TObject>(key);

        public static AsyncOperationHandle<GameObject> InstantiateAsync(Il2CppSystem.Object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var h = Carregar<GameObject>(key);
            if (h.estado == AsyncOperationStatus.Succeeded) h.resultado = Object.Instantiate(h.resultado, parent);
            return h;
        }
        public static AsyncOperationHandle<GameObject> InstantiateAsync(string key, Transform parent = null, bool instantiateInWorldSpace = false) =>
            InstantiateAsync(new Il2CppSystem.String(key), parent, instantiateInWorldSpace);

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
        public static void Release(AsyncOperationHandle handle) { }
        public static void Release<TObject>(TObject obj) { }
        public static bool ReleaseInstance(GameObject instance) { if (instance == null) return false; Object.Destroy(instance); return true; }
    }

    public class AssetReference : Il2CppSystem.Object
    {
        public string m_AssetGUID = "";
        public string m_SubObjectName;
        private Object carregado;

        public AssetReference() { }
        public AssetReference(IntPtr pointer) : base(pointer) { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual string AssetGUID => m_AssetGUID;
        public string SubObjectName { get => m_SubObjectName; set => m_SubObjectName = value; }
        /// <summary>The GUID, with "[subobject]" when there is one.</summary>
        public virtual Il2CppSystem.Object RuntimeKey =>
            new Il2CppSystem.String(string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]");
        public bool RuntimeKeyIsValid() => Guid.TryParseExact(m_AssetGUID, "N", out _);
        public Object Asset => carregado;
        public bool IsValid() => carregado != null;
        public bool IsDone => true;

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            var h = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            carregado = h.Result as Object;
            return h;
        }
        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) =>
            Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);
        public virtual void ReleaseAsset() => carregado = null;
        public virtual bool ValidateAsset(Object obj) => true;
        public virtual bool ValidateAsset(string path) => true;
        public override string ToString() => $"[{m_AssetGUID}]";
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT() { }
        public AssetReferenceT(IntPtr pointer) : base(pointer) { }
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
        public override bool ValidateAsset(Object obj) => obj is TObject;
        public new TObject Asset => base.Asset as TObject;
    }

    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject() { }
        public AssetReferenceGameObject(IntPtr pointer) : base(pointer) { }
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    public class AssetReferenceTexture2D : AssetReferenceT<Texture2D>
    {
        public AssetReferenceTexture2D() { }
        public AssetReferenceTexture2D(IntPtr pointer) : base(pointer) { }
        public AssetReferenceTexture2D(string guid) : base(guid) { }
    }
}

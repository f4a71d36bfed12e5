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

        public TObject WaitForCompletion() => resultado;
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

        /// <summary>Gives a loaded asset back; the registry keeps its assets, so nothing is unloaded.</summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }

    public class AssetReference : Il2CppSystem.Object
    {
        public string m_AssetGUID = "";
        public string m_SubObjectName;

        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual string AssetGUID => m_AssetGUID;
        /// <summary>The GUID, with "[subobject]" when there is one.</summary>
        public virtual Il2CppSystem.Object RuntimeKey =>
            new Il2CppSystem.String(string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]");

        public override string ToString() => $"[{m_AssetGUID}]";
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}

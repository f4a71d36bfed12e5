/*
 * Finds another BepInEx plugin in the IL2CPP chainloader by its GUID, borrows its ConfigFile, and
 * drives its behaviour type only through reflection, so no compile-time reference to that plugin
 * is needed. Config() must run first, because it fills both the cached config and the behaviour
 * Type that Remontar and Tirar depend on. Remontar always restores, then rescans and rebuilds
 * unless Manager/Enabled is off. Tirar only restores. Reflection failures are logged as warnings,
 * never thrown.
 */
#nullable disable
using System;
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using FM.ClothManager;
using FM.Database;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.Builder;
using FM.UI;
using FM.UI.CentralizedInstantiation;
using FM.UI.CharacterClothingCustomization;
using FM.UI.Match;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace ManagerSuite
{
    // ponte para o MyHead ja instalado: le a config dele e remonta ou tira a cabeca por reflexao
    internal static class MyHeadPonte
    {
        private const string Guid = "com.fmconsole.myhead";
        private static ConfigFile config;
        private static Type comportamento;
        /// <summary>
        /// This is set on the first call even when the lookup fails, so a missing plugin is not
        /// searched for again; a plugin that appears later in the session is never picked up.
        /// </summary>
        private static bool procurou;
        /// <summary>
        /// Private and static members are included because the Inst field and the behaviour methods
        /// are looked up regardless of visibility.
        /// </summary>
        private const BindingFlags F = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // le a config do MyHead ja carregado (procura uma vez so)
        internal static ConfigFile Config()
        {
            if (config != null || procurou) return config;
            procurou = true;
            try
            {
                if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(Guid, out PluginInfo info) ||
                    !(info.Instance is BasePlugin plugin)) return null;
                config = plugin.Config;
                // The type is looked up by full name in the plugin's own assembly; when it is
                // null, Remontar and Tirar do nothing.
                comportamento = plugin.GetType().Assembly.GetType("ManagerHeads.ManagerHeadsBehaviour");
                Plugin.Registro.LogInfo($"myhead (aba): MyHead achado{(comportamento == null ? " (sem ManagerHeadsBehaviour: a cabeca so muda na proxima varredura dele)" : "")}");
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"myhead (aba): config do MyHead: {e.Message}"); }
            return config;
        }

        /// <summary>
        /// Returns null when the config is missing or has no entry under that section and key.
        /// </summary>
        internal static ConfigEntry<T> Opcao<T>(string secao, string chave) =>
            Config() != null && Config().TryGetEntry(secao, chave, out ConfigEntry<T> e) ? e : null;

        /// <summary>
        /// Reads the static field Inst; the result is null when the type or field is absent or the
        /// field is unset.
        /// </summary>
        private static object Inst() => comportamento == null ? null : comportamento.GetField("Inst", F)?.GetValue(null);

        // reconstroi a cabeca no personagem em campo. Le o perfil do disco (pacote novo), volta o original e monta de novo
        internal static void Remontar()
        {
            try
            {
                if (Config() == null || comportamento == null) return;
                object mh = Inst();
                if (mh == null) { Plugin.Registro.LogWarning("myhead (aba): MyHead ainda sem comportamento ativo"); return; }
                // The restore runs before the enabled check, so a disabled option still takes the
                // current head off.
                comportamento.GetMethod("RestoreAll", F, null, Type.EmptyTypes, null)?.Invoke(mh, null);
                ConfigEntry<bool> on = Opcao<bool>("Manager", "Enabled");
                if (on != null && !on.Value) return;
                comportamento.GetMethod("ScanProfile", F, null, Type.EmptyTypes, null)?.Invoke(mh, null);
                // Scan must take exactly one bool parameter; any other signature makes GetMethod
                // return null, and the call is silently skipped.
                comportamento.GetMethod("Scan", F, null, new[] { typeof(bool) }, null)?.Invoke(mh, new object[] { false });
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"myhead (aba): remontar a cabeca: {(e.InnerException ?? e).Message}"); }
        }

        internal static void Tirar()
        {
            try
            {
                // Config() runs first because it is what fills comportamento, so a non-null Inst()
                // result guarantees comportamento is non-null on the next line.
                object mh = Config() != null ? Inst() : null;
                if (mh != null) comportamento.GetMethod("RestoreAll", F, null, Type.EmptyTypes, null)?.Invoke(mh, null);
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"myhead (aba): tirar a cabeca: {(e.InnerException ?? e).Message}"); }
        }
    }
}

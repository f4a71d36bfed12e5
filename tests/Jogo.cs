// The tests' host: plays BepInEx once per test run. The plug-in DLL is copied into a fresh
// BepInEx/plugins folder under a temporary game root and loaded from there by the stand-in
// chainloader, so Plugin.Pasta is that folder, as in the game; then the stand-in world is built.
// Log holds the plug-in's lines and the errors thrown by Update methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerSuite.Tests;

internal static class Jogo
{
    internal static readonly List<string> Log = new();

    // The tests name the plug-in's types; the first such use loads it, through the chainloader.
    [ModuleInitializer]
    internal static void Iniciar() => AssemblyLoadContext.Default.Resolving += (_, nome) =>
        nome.Name == "ManagerSuite" && Pasta != null
            ? AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "ManagerSuite") : null;
    private static readonly Lazy<string> pasta = new(Carregar);

    /// <summary>The plug-in's folder, after Plugin.Load ran.</summary>
    internal static string Pasta => pasta.Value;

    private static string Carregar()
    {
        var raiz = Path.Combine(Path.GetTempPath(), "managersuite-tests-" + Environment.ProcessId);
        if (Directory.Exists(raiz)) Directory.Delete(raiz, true);
        Paths.DefinirRaiz(raiz);
        var destino = Path.Combine(Paths.PluginPath, "FMManagerSuite");
        Directory.CreateDirectory(destino);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "plugin", "ManagerSuite.dll"), Path.Combine(destino, "ManagerSuite.dll"));
        BepInEx.Logging.Logger.LinhaRecebida += e => { lock (Log) Log.Add($"[{e.Level}] {e.Data}"); };
        UnityEngine.Quadros.Erro += s => { lock (Log) Log.Add("[Error] " + s); };
        // The MyHead stand-in is installed too, switched off until a test turns Manager/Enabled on.
        myHead = ((BasePlugin)IL2CPPChainloader.Instance.Carregar(typeof(ManagerHeads.MyHeadPlugin)).Instance).Config;
        myHead.Bind("Manager", "Enabled", true).Value = false;
        IL2CPPChainloader.Instance.CarregarPasta(Paths.PluginPath);
        // the hair list and the loose pieces are read when the world's registries are first prepared
        Pacotes.Fios(Path.Combine(destino, "wardrobe"));
        Pacotes.Soltas(Path.Combine(destino, "wardrobe"));
        GameStubs.Mundo.Construir();
        return destino;
    }

    private static ConfigFile myHead;
    /// <summary>The stand-in MyHead's config.</summary>
    internal static ConfigFile MyHead { get { _ = Pasta; return myHead; } }

    internal static string[] Linhas(string trecho) { lock (Log) return Log.Where(l => l.Contains(trecho)).ToArray(); }
}

/*
 * Sets up the suite when BepInEx loads it. It stores the logger and the suite's folder in static
 * fields that the rest of the suite reads, creates the cache and clothing folders and adds the
 * Vigia component. It then applies each patch set in turn, logging the exception of any that
 * throws without stopping the ones after it. Registro and Pasta are only assigned inside Load, so
 * anything reading them depends on Load having run first. Diagnostico is a throttled check for a
 * marker file, and while it is on it also makes sure the dump folder exists.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace ManagerSuite;

[BepInPlugin(Guid, "FM Manager Suite", Versao)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Also the id of the first Harmony instance; the other instances below use literal ids that
    /// extend it with a suffix.
    /// </summary>
    public const string Guid = "tellaren.managersuite";
    public const string Versao = "0.1.49";

    /// <summary>
    /// Null until Load assigns it; every Plugin.Registro call elsewhere relies on that order.
    /// </summary>
    internal static ManualLogSource Registro;
    internal static string Pasta;
    // Diagnostics are opt-in: create a file named diagnostico.txt in
    //  the suite's folder to switch them on, delete it to switch off.
    internal static bool Diagnostico
    {
        get
        {
            // The file check is cheap but the switch is read per frame by several panels;
            //  re-check it every two seconds instead of per call.
            var agora = Time.realtimeSinceStartup;
            // diagnosticoEm starts at -10, so the very first read always sees more than two
            // seconds elapsed and checks the file at once.
            if (agora - diagnosticoEm > 2f)
            {
                diagnosticoEm = agora;
                diagnostico = File.Exists(Caminhos.C(Pasta, "diagnostico.txt"));
                if (diagnostico)
                {
                    // A failure to create the dump folder is swallowed, so the getter never throws
                    // into the caller.
                    try { Directory.CreateDirectory(Path.Combine(Pasta, "dump")); } catch { }
                }
            }
            return diagnostico;
        }
    }
    static float diagnosticoEm = -10f;
    static bool diagnostico;

    public override void Load()
    {
        Registro = Log;
        // The suite's folder is the DLL's own: a new version arrives putting the files straight over the
        //  folder the installer created, without moving anything between folders.
        Pasta = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        // Assembly.Location can be empty, for instance when an assembly is loaded from bytes; the
        // folder then falls back to a fixed name under BepInEx's plugin path.
        if (string.IsNullOrEmpty(Pasta))
        {
            Pasta = Path.Combine(Paths.PluginPath, "FMManagerSuite");
        }
        // CreateDirectory does nothing when the folder already exists, so these calls are no-ops
        // on later starts.
        Directory.CreateDirectory(Path.Combine(Pasta, "cache"));
        Directory.CreateDirectory(Caminhos.C(Pasta, "roupas"));
        AddComponent<Vigia>();

        // Each patch set has its own Harmony instance: one that fails to apply leaves the others in place.
        try { Catalogo.Aplicar(new Harmony(Guid)); }
        catch (Exception e) { Log.LogError($"catalogo: {e}"); }

        try { Secoes.Aplicar(new Harmony("tellaren.managersuite.secoes")); }
        catch (Exception e) { Log.LogError($"secoes: {e}"); }

        try { Categorias.Aplicar(new Harmony("tellaren.managersuite.categorias")); }
        catch (Exception e) { Log.LogError($"categorias: {e}"); }

        try { Fios.Aplicar(new Harmony("tellaren.managersuite.fios")); }
        catch (Exception e) { Log.LogError($"fios: {e}"); }

        try { Closeup.Aplicar(new Harmony("tellaren.managersuite.closeup")); }
        catch (Exception e) { Log.LogError($"closeup: {e}"); }

        try { Retrato.Aplicar(new Harmony("tellaren.managersuite.retrato")); }
        catch (Exception e) { Log.LogError($"retrato: {e}"); }

        try { CabeloSave.Aplicar(new Harmony("tellaren.managersuite.cabelosave")); }
        catch (Exception e) { Log.LogError($"cabelo do save: {e}"); }

        try { DiagCabelo.Aplicar(new Harmony("tellaren.managersuite.diagcabelo")); }
        catch (Exception e) { Log.LogError($"diag cabelo: {e}"); }

        // Reached even when every patch set failed, since each failure is caught above.
        Log.LogInfo($"FM Manager Suite {Versao} carregado; despejos em {Path.Combine(Pasta, "dump")}");
    }
}

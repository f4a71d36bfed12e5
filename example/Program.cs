// The host: plays BepInEx and starts the stand-in game, nothing more. BepInEx's folders point at a
// game folder (the build's game/, or --game DIR, which gets copies of the DLL and shader bundle in
// BepInEx/plugins/FMManagerSuite, and no bundle when the build has none); the chainloader loads the
// plug-ins from there (and the MyHead stand-in with --myhead); the world is built and run. Commands
// come from standard input, one per line (see the README); the log is printed as it comes.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameStubs;
using UnityEngine;

int g = Array.IndexOf(args, "--game");
var propria = Path.Combine(AppContext.BaseDirectory, "game");
var raiz = Path.GetFullPath(g >= 0 && g + 1 < args.Length ? args[g + 1] : propria);
Paths.DefinirRaiz(raiz);
var pasta = Path.Combine(Paths.PluginPath, "FMManagerSuite");
if (raiz != Path.GetFullPath(propria))
{
    Directory.CreateDirectory(pasta);
    foreach (var f in new[] { "ManagerSuite.dll", "fmms_shaders.bundle" })
    {
        var daBuild = Path.Combine(propria, "BepInEx", "plugins", "FMManagerSuite", f);
        if (File.Exists(daBuild)) File.Copy(daBuild, Path.Combine(pasta, f), true); else File.Delete(Path.Combine(pasta, f));
    }
}
BepInEx.Logging.Logger.LinhaRecebida += e => Console.WriteLine(e);
Quadros.Erro += s => Console.WriteLine("[Error:Unity] " + s);
Debug.Mensagem += s => Console.WriteLine("[Unity] " + s);
if (Array.IndexOf(args, "--myhead") >= 0) IL2CPPChainloader.Instance.Carregar(typeof(ManagerHeads.MyHeadPlugin));
IL2CPPChainloader.Instance.CarregarPasta(Paths.PluginPath);
Mundo.Construir();
Quadros.Rodar(5);
Console.WriteLine($"game running; plug-in folder {pasta}");

string linha;
while ((linha = Console.ReadLine()) != null)
{
    var p = linha.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (p.Length == 0 || p[0].StartsWith('#')) continue;
    Console.WriteLine("> " + linha.Trim());
    string resto = linha.Trim().Substring(p[0].Length).Trim();
    float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
    string Rodar(int n, double segundos = 0)
    {
        // with segundos, the frames are spread over that much real time, for the plug-in's background work
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 1; i <= n; i++)
        {
            Quadros.Rodar(1);
            var falta = TimeSpan.FromSeconds(segundos * i / n) - relogio.Elapsed;
            if (falta > TimeSpan.Zero) Thread.Sleep(falta);
        }
        return $"{n} frames; game time {Time.time:0.00} s";
    }
    try
    {
        string r = p[0] switch
        {
            "frames" => Rodar(int.Parse(p[1])),
            "wait" => Rodar(Math.Max(1, (int)Math.Ceiling(F(1) / Quadros.Passo)), F(1)),
            "key" => Mundo.Tecla(p[1]),
            "editor" => Mundo.AbrirEditor(),
            "menu" => Mundo.Menu(),
            "open" => Mundo.Abrir(resto),
            "pick" => Mundo.Escolher(int.Parse(p[1]), p.Length > 2 ? int.Parse(p[2]) : 1),
            "color" => Mundo.Cor(p[1] == "beard", F(2), F(3), F(4)),
            "click" => Mundo.Clicar(resto),
            "slider" => Mundo.Barra(string.Join(' ', p[1..^1]), F(p.Length - 1)),
            "confirm" => Mundo.Confirmar(),
            "save" => Mundo.Carregar(p[1], p[2], string.Join(' ', p[3..])),
            "leave" => Mundo.Sair(),
            "weight" => Mundo.Peso(F(1)),
            "match" => Mundo.Partida(),
            "portrait" => Mundo.Retrato(),
            "closeup" => Mundo.Closeup(),
            "avatar" => Mundo.Boneco(),
            "lang" => Mundo.Idioma(p[1] == "pt"),
            "quit" => null,
            _ => $"unknown command '{p[0]}'",
        };
        if (r == null) break;
        Console.WriteLine(r);
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        Console.WriteLine($"{p[0]}: bad arguments ({e.Message})");
    }
}

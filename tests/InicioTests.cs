/*
 * Checks start-up: reading Jogo.Pasta runs the one-time load, after which the plug-in's cache and
 * wardrobe folders exist, its load line was logged exactly once, and Harmony holds patches under
 * three owner ids; a second test runs 60 frames and expects no error or fatal line.
 */
using System.IO;
using System.Linq;
using FM.Graphics.CharacterBuilder.AppearanceController;
using HarmonyLib;
using SI.Bindable;
using Xunit;

namespace ManagerSuite.Tests;

public class InicioTests
{
    [Fact]
    public void LoadCriaAsPastasEAplicaOsPatches()
    {
        var pasta = Jogo.Pasta;
        Assert.Equal(pasta, Plugin.Pasta);
        Assert.True(Directory.Exists(Path.Combine(pasta, "cache")));
        Assert.True(Directory.Exists(Path.Combine(pasta, "wardrobe")));
        Assert.Single(Jogo.Linhas("FM Manager Suite 0.1.49 carregado; despejos em " + Path.Combine(pasta, "dump")));

        // True only when Harmony has patch info for the method and the given owner id is among its
        // owners; a null from GetPatchInfo gives false.
        bool Patchado(System.Reflection.MethodBase m, string dono) =>
            Harmony.GetPatchInfo(m)?.Owners.Contains(dono) == true;
        Assert.True(Patchado(AccessTools.Method(typeof(AppearanceController), "SanitiseAppearanceData"), Plugin.Guid));
        Assert.True(Patchado(AccessTools.Method(typeof(GridSelector), "SetList"), "tellaren.managersuite.categorias"));
        Assert.True(Patchado(AccessTools.Method(typeof(AppearanceController), "SetHairIndex"), "tellaren.managersuite.diagcabelo"));
    }

    [Fact]
    public void OInicioRodaQuadrosSemErro()
    {
        _ = Jogo.Pasta;
        UnityEngine.Quadros.Rodar(60);
        // Lines caused by the placeholders (NotImplementedException) aside.
        var erros = Jogo.Linhas("").Where(l => (l.StartsWith("[Error]") || l.StartsWith("[Fatal]")) && !l.Contains("NotImplementedException"));
        Assert.Empty(erros);
    }
}

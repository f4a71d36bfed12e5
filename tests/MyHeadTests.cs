// The MyHead panel (Head > MyHead, with MyHead on): shown alone on the face-paint page, its head
// sliders write MyHead's config and rebuild its head, and its EA FC sliders write the save's
// myhead_fit.txt.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FM.Graphics.CharacterBuilder.AppearanceController;
using GameStubs;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ManagerSuite.Tests;

public class MyHeadTests : IDisposable
{
    private readonly ConfigEntry<bool> ligado = Jogo.MyHead.Bind("Manager", "Enabled", true);

    public void Dispose()
    {
        ligado.Value = false;
        MyHeadPonte.Tirar();
        AjusteMyHead.Cabelo = null;
    }

    // The editor's Head > MyHead with MyHead on; returns the panel, on the given tab.
    private VisualElement Abrir(string aba)
    {
        ligado.Value = true;
        Mundo.AbrirEditor();
        Quadros.Segundos(1f);   // MyHead's own scan, once a second
        Assert.Contains("page ManagerCreationFacePaintPage", Mundo.Abrir("Head/MyHead"));
        var painel = UnityEngine.Object.FindObjectsOfType<UIDocument>().Select(d => d.rootVisualElement.Q("FMManagerSuite_MyHeadAba")).Single(e => e != null);
        painel.Query<Button>().ToList().First(b => b.Query<TextElement>().ToList().Any(t => t.text == aba)).Clicar();
        return painel;
    }

    private static Transform Cabeca(AppearanceController ac) =>
        ac.GetComponentsInChildren<Transform>(true).SingleOrDefault(t => t.name.StartsWith("MH_Head_"));

    [Fact]
    public void AsBarrasDaCabecaGravamAConfigDoMyHeadERemontamACabeca()
    {
        var painel = Abrir("Head");
        var antes = Cabeca(Mundo.Avatar);
        Assert.NotNull(antes);
        var outros = painel.hierarchy.parent.hierarchy.Children().Where(e => e != painel).ToList();
        Assert.All(outros, e => Assert.Equal(DisplayStyle.None, e.resolvedStyle.display));

        Assert.Equal("slider 'Height' = 12", Mundo.Barra("Height", 12));   // mm
        Quadros.Segundos(0.5f);
        Assert.Equal(0.012f, Jogo.MyHead.Bind("Overlay", "OffY", 0f).Value, 5);
        Assert.True(antes == null);
        Assert.Equal(0.102f, Cabeca(Mundo.Avatar).localPosition.y, 4);

        Mundo.Abrir("Head/Face Paint");
        Assert.Equal(DisplayStyle.None, painel.resolvedStyle.display);
        Assert.All(outros, e => Assert.Equal(DisplayStyle.Flex, e.resolvedStyle.display));
    }

    [Fact]
    public void OAjusteDoCabeloDoEaFcVaiParaOMyheadFitDoSave()
    {
        AjusteMyHead.Cabelo = "hair_fc/curto";   // the worn EA FC hair, as the dressing names it
        Abrir("EA FC Accessories");
        Assert.Equal("slider 'Height' = 5", Mundo.Barra("Height", 5));   // mm
        Quadros.Segundos(0.5f);
        Assert.Contains("_cabelo|5|0|100|2|0|100|0|0", File.ReadAllLines(Saves.Arquivo("myhead_fit.txt")));
    }
}

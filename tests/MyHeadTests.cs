// The MyHead panel (Head > MyHead, with MyHead on): shown alone on the face-paint page, its head
// sliders write MyHead's config and rebuild its head, and its EA FC sliders write the save's
// myhead_fit.txt and move the worn hair and glasses.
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
    }

    // The editor's Head > MyHead with MyHead on; returns the panel, on the given tab.
    private VisualElement Abrir(string aba)
    {
        ligado.Value = true;
        Mundo.AbrirEditor();
        Quadros.Segundos(1f);   // MyHead's own scan, once a second
        Assert.Contains("page ManagerCreationFacePaintPage", Mundo.Abrir("Head/MyHead"));
        var painel = UnityEngine.Object.FindObjectsOfType<UIDocument>().Select(d => d.rootVisualElement.Q("FMManagerSuite_MyHeadAba")).Single(e => e != null);
        Botao(painel, aba).Clicar();
        return painel;
    }

    private static Button Botao(VisualElement painel, string texto) =>
        painel.Query<Button>().ToList().First(b => b.Query<TextElement>().ToList().Any(t => t.text == texto));

    // the height of the worn piece's mesh (null while none is worn)
    private static float? Y(string nome) => (VestirTests.Todos(Mundo.Avatar, nome).FirstOrDefault() as SkinnedMeshRenderer)?.sharedMesh.bounds.center.y;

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

    // A MyHead head put on the avatar after the worn hair was built: the hair is rebuilt once, fitted to it.
    [Fact]
    public void UmaCabecaQueChegaDepoisDoCabeloORemontaUmaVezEncaixado()
    {
        var myHead = ManagerHeads.ManagerHeadsBehaviour.Inst;
        myHead.enabled = false;   // its once-a-second scan waits
        try
        {
            ligado.Value = true;
            MyHeadPonte.Tirar();
            string[] Montados() => Jogo.Linhas("vigia: cabelo 'teste_cabelo' montado em 'ManagerAvatar'");
            int n = Montados().Length;
            Mundo.AbrirEditor();
            Mundo.Abrir("Hair");
            Mundo.Escolher(5);
            VestirTests.Ate(() => Montados().Length > n);
            Quadros.Segundos(3f);   // past the start's own re-dressing (the save's bindings come at 3 s)
            Assert.Contains("MyHead: cabeca dele ainda nao esta no boneco", Montados()[^1]);
            n = Montados().Length;
            myHead.enabled = true;
            VestirTests.Ate(() => Montados().Length > n);
            Quadros.Segundos(2f);
            Assert.Equal(n + 1, Montados().Length);
            Assert.Contains("pontos do cabelo postos fora da cabeca", Montados()[^1]);
        }
        finally
        {
            myHead.enabled = true;
            Mundo.Abrir("Hair");
            Mundo.Escolher(2);
        }
    }

    [Fact]
    public void UmAjusteDoEaFcVaiParaOMyheadFitDoSaveEMoveOCabeloEOsOculosVestidos()
    {
        ligado.Value = true;
        Mundo.Escolher(AcessoriosTests.Linha("Accessories/Glasses", "FMManagerSuite_Acess_aro"));
        Mundo.Abrir("Hair");
        Mundo.Escolher(5);
        VestirTests.Ate(() => Y("FMManagerSuite_Cabelo_Hair") != null && Y("FMManagerSuite_Acess_oculos") != null);
        var painel = Abrir("EA FC Accessories");
        foreach (var (peca, nome, linha) in new[] { ("Hair", "FMManagerSuite_Cabelo_Hair", "_cabelo|5|0|100|2|0|100|0|0"),
                     ("Glasses", "FMManagerSuite_Acess_oculos", "_oculos|5|0|100|1.5|0|100|0|0") })
        {
            Assert.StartsWith($"click '{peca}'", Mundo.Clicar(peca));   // the panel's button, not the menu's
            float antes = Y(nome).Value;
            Assert.Equal("slider 'Height' = 5", Mundo.Barra("Height", 5));   // mm
            VestirTests.Ate(() => Y(nome) is float y && Math.Abs(y - antes - 0.005f) < 1e-4f);
            Assert.Contains(linha, File.ReadAllLines(Saves.Arquivo("myhead_fit.txt")));
        }
        Mundo.Abrir("Hair");
        Mundo.Escolher(2);
        Mundo.Abrir("Accessories/Glasses");
        Mundo.Escolher(1);
    }

    // a save's myhead_fit.txt that could not be read (held by another program) loses no fit on the next write
    [Fact]
    public void UmMyheadFitQueNaoSeLeuNaoPerdeOsAjustesNaProximaGravacao()
    {
        _ = Jogo.Pasta;
        Saves.Treinador("1004"); Saves.Clube("57");
        var arq = Saves.Arquivo("myhead_fit.txt");
        try
        {
            File.WriteAllText(arq, "_cabelo|5|0|100|2|0|100|0|0\n");
            using (new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(AjusteMyHead.GolaForcaPadrao, AjusteMyHead.GolaForca);
            AjusteMyHead.GolaFaixa = 30f;
            var linhas = File.ReadAllLines(arq);
            Assert.Contains("_cabelo|5|0|100|2|0|100|0|0", linhas);
            Assert.Contains(linhas, l => l.StartsWith("_pescoco|30|"));
        }
        finally { File.Delete(arq); Saves.Treinador(null); Saves.Clube(null); }
    }
}

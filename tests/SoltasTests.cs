// Loose pieces through the stand-in world's editor: the packages of wardrobe/pieces/ that
// Pacotes.Soltas makes are rows with their thumbnails in the grid of their place and, picked, are
// built on the avatar in place of the game's part, which comes back when a game item is picked
// again; packages of another kind or without info.txt are left out with their reason.
using System.IO;
using System.Text.RegularExpressions;
using FM.Graphics.CharacterBuilder.AppearanceController;
using GameStubs;
using UnityEngine;
using Xunit;
using static ManagerSuite.Tests.VestirTests;

namespace ManagerSuite.Tests;

public class SoltasTests
{
    private static AppearanceController Avatar => Mundo.Avatar;
    private static Renderer[] Soltas => Todos(Avatar, "FMManagerSuite_Tronco");

    // the row showing that image on the page, clicked
    internal static void Escolher(string pagina, string imagem)
    {
        _ = Jogo.Pasta;
        if (!Mundo.Editor.m_panelOpen) Mundo.AbrirEditor();
        var m = Regex.Match(Mundo.Abrir(pagina), $@"(\d+)\. \S+ -> '{imagem}'");
        Assert.True(m.Success, imagem);
        Mundo.Escolher(int.Parse(m.Groups[1].Value));
    }

    [Fact]
    public void CadaSoltaTemUmaLinhaComMiniaturaNaGradeDoSeuLugar()
    {
        _ = Jogo.Pasta;
        Mundo.AbrirEditor();
        foreach (var (pagina, chave) in new[] { ("Tops", "camisa_solta"), ("Bottoms", "bottom_1"), ("Shoes", "shoe_1") })
            Assert.Single(Regex.Matches(Mundo.Abrir(pagina), $"-> 'FMManagerSuite_Solta_{chave}' 4x4"));
    }

    [Fact]
    public void AsSoltasSaoVestidasNoLugarDasPecasDoJogoQueVoltamNaTroca()
    {
        File.WriteAllText(Path.Combine(Jogo.Pasta, "wardrobe", "bottom.ini"), "dy=0.05");
        Escolher("Tops", "FMManagerSuite_Solta_camisa_solta");
        Ate(() => Soltas.Length == 1);
        // the game's parts the rows carry (T-Shirt 01, Shorts 01, Boots 01) are hidden; the neck's skin stays
        Assert.False(R(Avatar, "Top_TShirt_01_LOD0").isVisible);
        Assert.True(R(Avatar, "Top_TShirt_01_Skin_LOD0").isVisible);
        Escolher("Bottoms", "FMManagerSuite_Solta_bottom_1");
        Escolher("Shoes", "FMManagerSuite_Solta_shoe_1");
        Ate(() => Soltas.Length == 3);
        Assert.False(R(Avatar, "Shorts_01_Legs_LOD0").isVisible);
        Assert.False(R(Avatar, "Boots_01_Feet_LOD0").isVisible);
        // bottom.ini moved the bottom's boxes (centre 0.73) up by 5 cm; its logos are the shorts'
        var calca = (SkinnedMeshRenderer)R(R(Avatar, "Shorts_01_Legs_LOD0").transform.parent.gameObject.GetComponent<AppearanceOutfitObject>(), "FMManagerSuite_Tronco");
        Assert.InRange(calca.sharedMesh.bounds.center.y, .77f, .79f);
        Assert.NotEmpty(Jogo.Linhas("logos (calca,"));

        foreach (var pagina in new[] { "Tops", "Bottoms", "Shoes" }) { Mundo.Abrir(pagina); Mundo.Escolher(1); }
        Ate(() => Soltas.Length == 0);
        Assert.True(R(Avatar, "Top_TShirt_01_LOD0").isVisible);
        Assert.True(R(Avatar, "Trousers_01_Legs_LOD0").isVisible);
        Assert.True(R(Avatar, "Shoes_01_Feet_LOD0").isVisible);
    }

    // with the suite's torso on, a loose bottom still hides the game's at the swap, before its build
    [Fact]
    public void ComOTroncoDoPacoteACalcaSoltaEscondeADoJogoNaTroca()
    {
        Pacotes.Tronco(Path.Combine(Jogo.Pasta, "wardrobe", "body.fmcloth"), "camisa_e_calca");
        Escolher("Tops", Catalogo.NomeImagem);
        Ate(() => Soltas.Length == 1);
        Vigia.Instancia.enabled = false;   // no build yet
        try
        {
            Escolher("Bottoms", "FMManagerSuite_Solta_bottom_1");
            Assert.False(R(Avatar, "Shorts_01_Legs_LOD0").isVisible);
        }
        finally { Vigia.Instancia.enabled = true; }
        Ate(() => Soltas.Length == 2);
        foreach (var pagina in new[] { "Tops", "Bottoms" }) { Mundo.Abrir(pagina); Mundo.Escolher(1); }
        Ate(() => Soltas.Length == 0);
    }

    [Fact]
    public void PacoteDeOutroTipoOuSemInfoFicaDeForaComOMotivo()
    {
        _ = Jogo.Pasta;
        Assert.NotEmpty(Jogo.Linhas("soltas: boina fica de fora (tipo 'chapeu': nem top, nem calca, nem sapato)"));
        Assert.NotEmpty(Jogo.Linhas("soltas: sem_info fica de fora (sem info.txt)"));
        Assert.NotEmpty(Jogo.Linhas("soltas: 1 top(s), 1 calca(s) e 1 sapato(s)"));
    }
}

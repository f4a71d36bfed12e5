// Accessories through the stand-in world's editor: a hat and glasses from packages made
// by Pacotes show in their grids with thumbnails, are worn when picked (the hat from the hair grid,
// its hair in place of the game's, the glasses with a lens) and come off, as does a bracelet from
// the wrist grid; then the rules: the hair squeezed under a hat without hair of its own, the hat's
// field, the hair kept off the MyHead head, meshes read through the GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FM.Graphics.CharacterBuilder.AppearanceController;
using GameStubs;
using UnityEngine;
using Xunit;

namespace ManagerSuite.Tests;

public class AcessoriosTests
{
    private static string Roupas => Path.Combine(Jogo.Pasta, "wardrobe");
    private static AppearanceController Avatar => Mundo.Avatar;

    // A hat (bone: a box over the head) and glasses (aro: a frame box, then a lens box) with their
    // lists, read when the editor opens.
    private static readonly Lazy<bool> guarda = new(() =>
    {
        var pasta = Path.Combine(Roupas, "accessories");
        Pacotes.Gravar(Path.Combine(pasta, "bone.fmcloth"), "peca=chapeu\norigem=bone\nespaco=fm", ("Character_Head", 0, 1.86f, 0, .24f, .1f, .26f));
        Pacotes.Gravar(Path.Combine(pasta, "aro.fmcloth"), "peca=oculos\norigem=aro\nespaco=fm\ntransp_tri=12",
            ("Character_Head", 0, 1.76f, .12f, .16f, .02f, .01f), ("Character_Head", 0, 1.74f, .125f, .14f, .04f, .002f));
        File.WriteAllText(Path.Combine(pasta, "hats.txt"), "bone.fmcloth\n");
        File.WriteAllText(Path.Combine(pasta, "glasses.txt"), "aro.fmcloth|Aro\n");
        Pacotes.Gravar(Path.Combine(pasta, "pulseira.fmcloth"), "peca=pulso_d\norigem=pulseira\nespaco=fm", ("Character_RightForeArm", .64f, 1.5f, 0, .04f, .08f, .08f));
        File.WriteAllText(Path.Combine(pasta, "right_wrist.txt"), "pulseira.fmcloth\n");
        Mundo.AbrirEditor();
        return true;
    });

    // The page opened, and the row (from 1) showing that image.
    internal static int Linha(string pagina, string imagem)
    {
        _ = guarda.Value;
        if (!Mundo.Editor.m_panelOpen) Mundo.AbrirEditor();
        var grades = Mundo.Abrir(pagina);
        Assert.Contains($"-> '{imagem}' 4x4", grades);
        return int.Parse(Regex.Match(grades, @"(\d+)\. [^\n]*" + imagem).Groups[1].Value);
    }

    private static Renderer[] Todos(string nome) => VestirTests.Todos(Avatar, nome);

    [Fact]
    public void ChapeuEOculosNasGradesVestidosETirados()
    {
        var cabeloDoChapeu = Path.Combine(Roupas, "hat_hair", "bone.fmcloth");
        Pacotes.Fio(cabeloDoChapeu, "cabelo", 1.8f);
        try
        {
            int chapeu = Linha("Hair", "FMManagerSuite_Acess_bone");
            var hats = Avatar.OutfitsRegistry.OutfitsHat.m_assets.ToArray();
            Assert.Equal(new[] { "None", "FMManagerSuite Acess bone" }, hats.Select(h => h.m_name));
            Assert.Equal(0f, hats[1].ChanceWeight);

            // o chapeu, escolhido na grade de cabelo, fica com o cabelo dele no lugar do cabelo do jogo
            Mundo.Escolher(2);
            Mundo.Escolher(chapeu);
            Assert.Equal(1, Avatar.HairIndex);
            VestirTests.Ate(() => Todos("FMManagerSuite_Acess_chapeu").Length == 1 && Todos("FMManagerSuite_Cabelo").Length == 1);
            Assert.False(Todos("Short_01_LOD0").Single().isVisible);

            Mundo.Escolher(Linha("Accessories/Glasses", "FMManagerSuite_Acess_aro"));
            VestirTests.Ate(() => Todos("FMManagerSuite_Acess_oculos").Length == 1);
            var lente = Todos("FMManagerSuite_Acess_oculos")[0].sharedMaterials[1];
            Assert.Equal(("FMManagerSuite_Lente", 3000), (lente.name, lente.renderQueue));

            // um cabelo da grade tira o chapeu; a primeira linha dos oculos, os oculos
            Mundo.Escolher(1);
            Mundo.Abrir("Hair");
            Mundo.Escolher(2);
            VestirTests.Ate(() => Todos("FMManagerSuite_Acess_chapeu").Length + Todos("FMManagerSuite_Acess_oculos").Length + Todos("FMManagerSuite_Cabelo").Length == 0);
            Assert.True(Todos("Short_01_LOD0").Single().isVisible);
            Assert.Null(Acessorios.ArquivoChapeu(Avatar));
        }
        finally { File.Delete(cabeloDoChapeu); }
    }

    // a pick in the right wrist grid sets the avatar's index: the piece is worn; row 1 takes it off
    [Fact]
    public void APulseiraEscolhidaNaGradeDoPulsoEVestidaEALinha1ATira()
    {
        Mundo.Escolher(Linha("Accessories/Wristwear", "FMManagerSuite_Acess_pulseira"), 2);
        VestirTests.Ate(() => Todos("FMManagerSuite_Acess_pulso_d").Length == 1);
        Mundo.Escolher(1, 2);
        VestirTests.Ate(() => Todos("FMManagerSuite_Acess_pulso_d").Length == 0);
    }

    [Fact]
    public void ChapeuSemCabeloDeleApertaOCabeloDebaixoDele()
    {
        _ = guarda.Value;
        var d = Avatar.m_currentAppearanceData;
        d.OutfitHatIndex = 1;
        Avatar.SetAppearanceData(d);
        try
        {
            Assert.Null(Acessorios.CabeloDoChapeu(Avatar));
            Assert.Null(Acessorios.CabeloCurtoChapeu(Avatar));
            // um ponto acima do chapeu (topo em 1.91) entra; um abaixo da aba fica
            var cabelo = new[] { new Vector3(0, 2.0f, 0), new Vector3(0, 1.5f, 0.2f) };
            var apertados = Cabelo.ApertarSobChapeu(cabelo, 2, Acessorios.ChapeuMontado(Avatar).Value, new StringBuilder(), 0.002f, "pontos", float.MaxValue);
            Assert.Equal(new[] { true, false }, apertados);
            Assert.InRange(cabelo[0].y, 1.9f, 1.91f);
        }
        finally
        {
            d.OutfitHatIndex = 0;
            Avatar.SetAppearanceData(d);
        }
    }

    [Fact]
    public void CabeloLongeDoCouroAndaComoOChapeu()
    {
        var campo = new Acessorios.Campo
        {
            Pontos = new[] { new Vector3(0, 1.9f, 0), new Vector3(0.1f, 1.8f, 0) },
            Desl = new[] { new Vector3(0, 0.01f, 0), new Vector3(0, 0.01f, 0) }, Distancia = 0.02f,
        };
        var antes = new[] { new Vector3(0, 1.85f, 0), new Vector3(0.05f, 1.85f, 0) };
        var depois = new[] { new Vector3(0, 1.86f, 0.005f), new Vector3(0.05f, 1.86f, 0.005f) };
        var v = (Vector3[])depois.Clone();
        Acessorios.AplicarCampo(v, antes, depois, new[] { 0f, 0f, 0.02f, 0f, 0f, 0f }, campo);
        Assert.True((v[0] - new Vector3(0, 1.86f, 0)).magnitude < 1e-5f, v[0].ToString());   // longe: como o chapeu
        Assert.Equal(depois[1], v[1]);                                                      // no couro: como o rosto
    }

    /// <summary>A UV sphere of radius r (16 x 6 quads).</summary>
    private static (Vector3[] v, int[] tri) Esfera(float r)
    {
        var v = new List<Vector3>(); var tri = new List<int>();
        for (int a = 0; a <= 6; a++)
            for (int g = 0; g <= 16; g++)
            {
                float lat = MathF.PI * a / 6, lon = 2 * MathF.PI * g / 16;
                v.Add(new Vector3(MathF.Sin(lat) * MathF.Cos(lon), MathF.Cos(lat), MathF.Sin(lat) * MathF.Sin(lon)) * r);
            }
        for (int a = 0; a < 6; a++)
            for (int g = 0; g < 16; g++) { int i = a * 17 + g, j = i + 17; tri.AddRange(new[] { i, i + 1, j, i + 1, j + 1, j }); }
        return (v.ToArray(), tri.ToArray());
    }

    [Fact]
    public void CabeloSaiDaCabecaDoMyHeadEOCartaoVaiJunto()
    {
        _ = guarda.Value;
        var osso = Avatar.GetComponentsInChildren<Transform>().First(t => t.name == "Character_Head");
        var (v, tri) = Esfera(0.1f);
        var go = new GameObject("MH_Head_teste");
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = v, triangles = tri };
        go.AddComponent<MeshRenderer>();
        go.transform.SetParent(osso, false);
        go.transform.localPosition = new Vector3(0, 0.15f, 0);
        try
        {
            var torso = Avatar.GetComponentInChildren<AppearanceOutfitObject>().transform;
            var cabeca = Acessorios.CabecaMyHead(torso);
            Assert.Single(cabeca);
            // um cartao: um ponto dentro da cabeca (topo em 1.90), dois longe dela
            var cabelo = new[] { new Vector3(0, 1.85f, 0), new Vector3(0, 2.5f, 0), new Vector3(0.5f, 2.5f, 0) };
            Assert.StartsWith("1 de 3 pontos", Acessorios.ForaDaRoupa(cabelo, new[] { 0, 1, 2 }, torso, 0.002f, cabeca));
            Assert.InRange(cabelo[0].y, 1.9f, 1.91f);
            Assert.True(cabelo[1].y > 2.5f && cabelo[2].y > 2.5f);
        }
        finally { UnityEngine.Object.Destroy(go); }
    }

    [Fact]
    public void LerMalhaLeSemLeituraPelaGpu()
    {
        var (v, tri) = Esfera(1f);
        var m = new Mesh { vertices = v, triangles = tri };
        m.UploadMeshData(true);
        var (pos, t) = Acessorios.LerMalha(m, new StringBuilder());
        Assert.Equal(v, pos);
        Assert.Equal(tri, t);
    }
}

// Dressing the user's avatar through the stand-in world's editor: the torso, hair and beard from
// packages made by Pacotes, the body weight, the portrait rig and the clean-up, and the rules they
// rest on (rebuild on change, restore on removal, a malformed package refused with its reason).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FM.Graphics.CharacterBuilder.AppearanceController;
using GameStubs;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace ManagerSuite.Tests;

public class VestirTests
{
    private static string Corpo => Path.Combine(Jogo.Pasta, "wardrobe", "body.fmcloth");
    private static AppearanceController Avatar => Mundo.Avatar;

    private static void Escolher(string pagina, int linha)
    {
        _ = Jogo.Pasta;
        if (!Mundo.Editor.m_panelOpen) Mundo.AbrirEditor();
        Mundo.Abrir(pagina);
        Mundo.Escolher(linha);
    }

    // frames until feito holds (the textures decode on worker threads, so real time counts too)
    internal static void Ate(Func<bool> feito)
    {
        var t = Stopwatch.StartNew();
        while (!feito() && t.Elapsed.TotalSeconds < 10) Quadros.Rodar(1);
        Assert.True(feito());
    }

    internal static Renderer[] Todos(Component ac, string nome) => ac.GetComponentsInChildren<Renderer>(true).Where(r => r.name == nome).ToArray();
    internal static Renderer R(Component ac, string nome) => Todos(ac, nome).Single();
    private static Renderer[] Tronco => Todos(Avatar, "FMManagerSuite_Tronco");
    private static string[] Desde(int i, string trecho) { lock (Jogo.Log) return Jogo.Log.Skip(i).Where(l => l.Contains(trecho)).ToArray(); }

    [Fact]
    public void OTroncoDoPacoteTomaOLugarDaCamisaDoJogo()
    {
        File.WriteAllText(Path.Combine(Jogo.Pasta, "wardrobe", "body.ini"), "dy=0.05");
        Pacotes.Tronco(Corpo, "camisa_teste");
        Escolher("Tops", 4);
        Ate(() => Tronco.Length == 1);
        Assert.False(R(Avatar, "Top_TShirt_01_LOD0").isVisible);
        Assert.True(R(Avatar, "Top_TShirt_01_Skin_LOD0").isVisible);
        Assert.Single(Todos(Avatar, "FMManagerSuite_Maos"));
        // body.ini moved the package's boxes (centre 1.27) up by 5 cm
        Assert.InRange(((SkinnedMeshRenderer)Tronco[0]).sharedMesh.bounds.center.y, 1.31f, 1.33f);
        Escolher("Tops", 1);
        Ate(() => Tronco.Length == 0);
        Assert.True(R(Avatar, "Top_TShirt_01_LOD0").isVisible);
    }

    [Fact]
    public void CabeloEBarbaDoPacoteComACorDoEditor()
    {
        Escolher("Hair", 5);
        Escolher("Facial Hair", 4);
        Ate(() => Todos(Avatar, "FMManagerSuite_Cabelo").Length == 2);
        Assert.False(R(Avatar, "Long_03_LOD0").isVisible);
        Assert.False(R(Avatar, "Beard_01_LOD0").isVisible);
        Assert.Contains(Todos(Avatar, "FMManagerSuite_Cabelo"), r => r.GetComponent<MagicaCloth>() != null);
        bool Vermelho() => Todos(Avatar, "FMManagerSuite_Cabelo").Any(r => r.sharedMaterial.GetColor("_BaseColor") is var c && c.r > 3 * c.g);
        Assert.False(Vermelho());
        Mundo.Cor(false, 0, 80, 80);
        Ate(Vermelho);
        Assert.Contains("cabelo=", File.ReadAllText(Path.Combine(Jogo.Pasta, "wardrobe", "free_colours.txt")));
        Escolher("Hair", 2);
        Escolher("Facial Hair", 1);
        Ate(() => Todos(Avatar, "FMManagerSuite_Cabelo").Length == 0);
        Assert.True(R(Avatar, "Short_01_LOD0").isVisible);
    }

    [Fact]
    public void OTroncoSegueOPesoDoCorpoDoJogo()
    {
        Pacotes.Tronco(Corpo, "camisa_peso");
        Escolher("Tops", 4);
        Ate(() => Tronco.Length == 1);
        // the game's endo shapes at 60; the torso, built again on the change, follows
        Mundo.Peso(.8f);
        Ate(() => Tronco.Length == 1 && (SkinnedMeshRenderer)Tronco[0] is var nosso
            && Math.Abs(nosso.GetBlendShapeWeight(nosso.sharedMesh.GetBlendShapeIndex("FMManagerSuite_endo")) - 60f) < .01f);
        Mundo.Peso(.5f);
        Escolher("Tops", 1);
    }

    [Fact]
    public void ORetratoDoJogoVesteAsPecasEAsTiraEAFotoDoConfirmEsperaPorElas()
    {
        Pacotes.Tronco(Corpo, "camisa_retrato");
        Escolher("Tops", 4);
        Escolher("Hair", 5);
        // Confirm tells the suite the user's id; without a photo on disk the game then makes the
        // user's portrait with its rig (the Confirm's photo is written on a worker thread)
        var foto = Saves.Arquivo("retrato.png");
        File.Delete(foto);
        Mundo.Confirmar();
        Ate(() => File.Exists(foto) && !File.Exists(foto + ".tmp"));
        File.Delete(foto);
        var feitos = FM.UI.NewGenPortraitManager.Instance.m_cache;
        foreach (var k in feitos.Keys.ToList()) feitos.Remove(k); // a portrait the game has not made yet
        int i = Jogo.Log.Count;
        Mundo.Retrato();
        Assert.Single(Desde(i, "vigia: boneco de retrato 'PortraitRig' vestido com 2 peca(s)"));
        Assert.Single(Desde(i, "vigia: boneco de retrato 'PortraitRig' sem as pecas"));
        var rig = UnityEngine.Object.FindObjectsOfType<AppearanceController>().Single(a => a.name == "PortraitRig");
        Assert.DoesNotContain(rig.GetComponentsInChildren<Renderer>(true), r => r.name.StartsWith("FMManagerSuite"));
        Assert.True(R(rig, "Top_TShirt_01_LOD0").isVisible);

        // a click on Confirm: the photo waits for the confirmed pieces, and its look is kept
        Escolher("Hair", 5);
        Quadros.Rodar(70); // PainelMyHead looks for the Confirm button every 2 s
        i = Jogo.Log.Count;
        Mundo.Clicar("Confirm");
        Ate(() => Desde(i, "tirando a foto do perfil (Confirm no editor)").Length == 1);
        lock (Jogo.Log)
        {
            var linhas = Jogo.Log.Skip(i).ToList();
            Assert.InRange(linhas.FindIndex(l => l.Contains("vigia: cabelo 'teste_cabelo' montado em 'ManagerAvatar'")), 0, linhas.FindIndex(l => l.Contains("(Confirm no editor)")));
        }
        Assert.Matches("^tronco=tronco.fmcloth.*\ncabelo=", File.ReadAllText(Saves.Arquivo("portrait_signature.txt")));
        Escolher("Tops", 1);
        Escolher("Hair", 2);
    }

    // In a save whose portrait request has not been seen yet, Vigia knows the user's rig whatever
    // suite clothes are worn, and leaves another manager's rig alone.
    [Fact]
    public void NumSaveNovoORetratoDoUsuarioEReconhecidoComAsRoupasDaSuite()
    {
        Pacotes.Tronco(Corpo, "camisa_save_novo");
        try
        {
            Escolher("Tops", 4);
            Escolher("Bottoms", 3);
            Mundo.Confirmar();   // the game keeps the appearance worn
            Mundo.Carregar("1801", "18", "Clube 18");
            Ate(() => Saves.Pasta == "1801_18");
            Quadros.Rodar(2);    // Vigia keeps the user's appearance in the new save's folder
            int i = Jogo.Log.Count;
            Mundo.Retrato();
            Assert.Single(Desde(i, "vigia: boneco de retrato 'PortraitRig' vestido com 2 peca(s)"));
            i = Jogo.Log.Count;
            var outro = new FM.Graphics.NewgenResourceGenerationData { m_newgenAppearanceDescription = "SkinTone=5;HairStyle=3;" };
            Texture feita = null;
            FM.UI.NewGenPortraitManager.Instance.GetNewgenFromResourceIDAsync("1802", outro, (Action<Texture>)(t => feita = t));
            Quadros.Rodar(2);
            Assert.NotNull(feita);
            Assert.Empty(Desde(i, "vigia: boneco de retrato"));
        }
        finally { Escolher("Tops", 1); Escolher("Bottoms", 1); Mundo.Confirmar(); Mundo.Carregar("1", "", "Clube "); }
    }

    [Fact]
    public void MalhaEMaterialDaPecaTiradaSaoDestruidos()
    {
        Pacotes.Tronco(Corpo, "camisa_limpeza");
        Escolher("Tops", 4);
        Ate(() => Tronco.Length == 1);
        var smr = (SkinnedMeshRenderer)Tronco[0];
        var (malha, material) = (smr.sharedMesh, smr.sharedMaterial);
        Escolher("Tops", 1);
        Quadros.Rodar(61); // Posses.Varrer runs every 60 frames
        Assert.True(malha == null && material == null);
    }

    [Fact]
    public void UmPacoteMudadoNoDiscoRemontaAPeca()
    {
        Pacotes.Tronco(Corpo, "camisa_a");
        Escolher("Tops", 4);
        Ate(() => Tronco.Length == 1);
        var velha = Tronco[0].gameObject;
        Pacotes.Tronco(Corpo, "camisa_b");
        Ate(() => velha == null && Tronco.Length == 1);
        Assert.NotEmpty(Jogo.Linhas("vigia: tronco 'camisa_b' montado em 'ManagerAvatar'"));
        Escolher("Tops", 1);
    }

    [Fact]
    public void UmPacoteMalFeitoERecusadoComOMotivoEACamisaDoJogoVolta()
    {
        Pacotes.Tronco(Corpo, "camisa_boa");
        Escolher("Tops", 4);
        Ate(() => Tronco.Length == 1);
        Pacotes.Gravar(Corpo, "peca=tronco\nespaco=fm", new byte[16]);
        Ate(() => Tronco.Length == 0);
        Assert.NotEmpty(Jogo.Linhas($"vigia: tronco: pacote {Corpo} recusado: bin invalido"));
        Assert.True(R(Avatar, "Top_TShirt_01_LOD0").isVisible);
        Escolher("Tops", 1);
    }
}

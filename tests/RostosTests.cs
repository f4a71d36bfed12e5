using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FM.Graphics.CharacterBuilder.AppearanceController;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GameStubs;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ManagerSuite.Tests;

public class RostosTests
{
    static string Arq(params string[] p) { var a = Path.Combine(Jogo.Pasta, "wardrobe", Path.Combine(p)); Directory.CreateDirectory(Path.GetDirectoryName(a)); return a; }
    static byte[] Png(int lado) { var t = new Texture2D(lado, lado, TextureFormat.RGBA32, false); t.SetPixels32(Enumerable.Repeat(new Color32(90, 60, 40, 255), lado * lado).ToArray()); return t.EncodeToPNG(); }
    static byte[] Bin(Action<BinaryWriter> escrever) { var ms = new MemoryStream(); using (var w = new BinaryWriter(ms)) escrever(w); return ms.ToArray(); }
    static void V(BinaryWriter w, params float[] f) { foreach (var x in f) w.Write(x); }

    // A face on three points: the neutral head of the package, its bones (one only the FC rig has).
    static readonly Vector3[] Base = { new(0, 1.7f, .1f), new(.05f, 1.65f, .1f), new(0, 1.6f, .1f) };
    /// <summary>
    /// Bind references for the two bones: plain translations, so the jaw's reference puts its bone
    /// at (0, 1.6, .05).
    /// </summary>
    static readonly Matrix4x4 RefCabeca = Matrix4x4.Translate(new Vector3(0, -1.65f, 0)), RefQueixo = Matrix4x4.Translate(new Vector3(0, -1.6f, -.05f));

    /// <summary>The cranium set (two one-sided morphs: point 0 forward, point 1 sideways), face_1.fmcloth and tattoo_1.png.</summary>
    static void Dados(bool morfosRuins = false)
    {
        File.WriteAllBytes(Arq("faces", "cranium", "morphs.bin"), Bin(w =>
        {
            // Header as in the cranium tests: version 1 (9 when morfosRuins), 3 vertices, 2
            // entries, then two more ints.
            w.Write(Encoding.ASCII.GetBytes("MORF")); w.Write(morfosRuins ? 9 : 1); w.Write(3); w.Write(2); w.Write(2); w.Write(2);
            // Morph m0 moves point 0 by (0, 0, .01); m1 moves point 1 by (.01, 0, 0).
            w.Write(1); w.Write((ushort)0); V(w, 0, 0, .01f);
            w.Write(1); w.Write((ushort)1); V(w, .01f, 0, 0);
        }));
        File.WriteAllLines(Arq("faces", "cranium", "names.txt"), new[] { "m0", "m1" });
        // face_1 puts m0 at 0.5, so point 0 moves .005 forward; jaw_1 puts m1 at 1, so point 1
        // moves .01 sideways.
        File.WriteAllLines(Arq("faces", "cranium", "presets.txt"), new[] { "face_1=0:0.5", "nose_1=0:0.2", "jaw_1=1:1", "chin_1=1:0.5" });
        File.WriteAllText(Arq("faces", "cranium", "sliders.txt"), "WeightMorph_01=m0:1");
        File.WriteAllText(Arq("faces", "cranium", "grid_nose.txt"), "nose_1");
        // jaw_1 is shown with the picture queixo_largo instead of its own name.
        File.WriteAllText(Arq("faces", "cranium", "grid_jaw.txt"), "jaw_1|queixo_largo");
        File.WriteAllText(Arq("faces", "cranium", "grid_chin.txt"), "chin_1");
        foreach (var f in new[] { "queixo_largo", "chin_1", "nose_1" }) File.WriteAllBytes(Arq("faces", "cranium", f + ".png"), Png(2));
        File.WriteAllBytes(Arq("tattoos", "tattoo_1.png"), Png(3));
        Pacotes.Gravar(Arq("faces", "face_1.fmcloth"), "peca=rosto\norigem=rosto_teste\nespaco=fm\ncabeca=fc", Bin(w =>
        {
            // 3 vertices, 1 triangle and 2 bones.
            w.Write(Encoding.ASCII.GetBytes("FMCL")); w.Write(3); w.Write(1); w.Write(2);
            foreach (var o in new[] { "Character_Head", "FACIAL_Jaw" }) { w.Write((byte)o.Length); w.Write(Encoding.ASCII.GetBytes(o)); }
            foreach (var p in Base) V(w, p.x, p.y, p.z);
            for (int i = 0; i < 3; i++) V(w, 0, 0, 1);
            V(w, 0, 0, 1, 0, 0, 1);
            w.Write(0); w.Write(1); w.Write(2);
            // Vertices 0 and 1 are bound to bone 0 and vertex 2 to bone 1, FACIAL_Jaw, each with
            // full weight on its first index below.
            w.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 });
            for (int i = 0; i < 3; i++) V(w, 1, 0, 0, 0);
        }));
        // Adds an 8x8 thumbnail, the neutral head as cabeca_base.bin and both reference matrices,
        // written row by row.
        Juntar(Arq("faces", "face_1.fmcloth"), ("miniatura.png", Png(8)),
            ("cabeca_base.bin", Bin(w => { w.Write(Encoding.ASCII.GetBytes("CBAS")); w.Write(3); foreach (var p in Base) V(w, p.x, p.y, p.z); })),
            ("bind_ref.bin", Bin(w => { w.Write(2); foreach (var m in new[] { RefCabeca, RefQueixo }) for (int l = 0; l < 4; l++) for (int c = 0; c < 4; c++) w.Write(m[l, c]); })));
    }

    /// <summary>
    /// Replaces or adds entries in an existing package.
    /// </summary>
    static void Juntar(string pacote, params (string nome, byte[] dados)[] entradas)
    {
        using var zip = ZipFile.Open(pacote, ZipArchiveMode.Update);
        foreach (var (nome, dados) in entradas) { zip.GetEntry(nome)?.Delete(); using var s = zip.CreateEntry(nome).Open(); s.Write(dados); }
    }

    // The position (from 1) of the grid row showing that picture, in the text the world prints.
    static int Posicao(string grades, string chave)
    {
        // Matches a row number, ". " and then, on the same line, the quoted picture name with its
        // prefix.
        var m = Regex.Match(grades, @"(\d+)\. [^\n]*'" + Rostos.PrefixoImagem + chave + "'");
        Assert.True(m.Success, $"{chave} fora da grade:\n{grades}");
        return int.Parse(m.Groups[1].Value);
    }
    static void Escolher(string botao, string chave) => Mundo.Escolher(Posicao(Mundo.Abrir(botao), chave));

    static void Perto(Vector3[] esperado, Vector3[] v)
    {
        Assert.Equal(esperado.Length, v.Length);
        // Compares point by point within 1e-5, naming the first index that differs.
        for (int i = 0; i < v.Length; i++) Assert.True((v[i] - esperado[i]).magnitude < 1e-5f, $"{i}: {v[i]} != {esperado[i]}");
    }

    /// <summary>
    /// The world's editor open on our data; afterwards the save's face choices are dropped, so Vigia
    /// takes the face off.
    /// </summary>
    static void NoEditor(Action<AppearanceController> teste, bool morfosRuins = false)
    {
        Dados(morfosRuins);
        var ac = Mundo.Avatar;
        try
        {
            Mundo.AbrirEditor();
            teste(ac);
        }
        finally
        {
            // Dropping both pick files makes the face unwanted; Chutar and two frames let Vigia
            // act on that.
            File.Delete(Saves.Arquivo("escolha.txt")); File.Delete(Saves.Arquivo("escolha_regioes.txt"));
            // Writes valid data back after a test that used a bad morphs.bin.
            if (morfosRuins) Dados();
            Vigia.Chutar();
            Quadros.Rodar(2);
        }
    }

    /// <summary>
    /// Searches inactive children too, matching the renderer by name.
    /// </summary>
    static SkinnedMeshRenderer R(Component ac, string nome) => ac.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == nome);
    /// <summary>
    /// Null when no suite face is worn.
    /// </summary>
    static Vector3[] Rosto(Component ac) => R(ac, "FMManagerSuite_Rosto")?.sharedMesh.vertices.ToArray();
    // frames until feito holds (the textures decode on worker threads, so real time counts too)
    static void Ate(Func<bool> feito)
    {
        var t = Stopwatch.StartNew();
        while (!feito() && t.Elapsed.TotalSeconds < 10) Quadros.Rodar(1);
        Assert.True(feito());
    }
    /// <summary>
    /// True when the face has three vertices and each equals Base plus its delta within 1e-5.
    /// </summary>
    static bool Em(Component ac, params Vector3[] delta) =>
        Rosto(ac) is { } v && v.Length == 3 && Enumerable.Range(0, 3).All(i => (v[i] - Base[i] - delta[i]).magnitude < 1e-5f);

    [Fact]
    public void MenuLinhasMiniaturasETatuagem()
    {
        NoEditor(ac =>
        {
            var menu = Mundo.Menu();
            foreach (var b in new[] { "Face Regions (FC)", "Jaw (FC)", "Chin (FC)", "Tattoos (FC)" }) Assert.Contains(b, menu);
            var g = Mundo.Abrir("Head/Face Regions (FC)");
            // The face thumbnail comes from the package's 8x8 miniatura.png, the jaw and chin ones
            // from 2x2 cranium pictures.
            foreach (var (k, lado) in new[] { ("face_1", 8), ("jaw_1", 2), ("chin_1", 2) }) Assert.Contains($"'{Rostos.PrefixoImagem}{k}' {lado}x{lado}", g);
            // nose_1 belongs only to the game's Nose page.
            Assert.DoesNotContain("nose_1", g);
            Assert.Contains("nose_1", Mundo.Abrir("Head/Nose"));

            Assert.Contains($"'{Rostos.PrefixoImagem}tat_1' 3x3", Mundo.Abrir("Head/Tattoos (FC)"));
            Escolher("Head/Tattoos (FC)", "tat_1");
            // The pick is kept as the tattoo number; row 1 clears it.
            Assert.Equal("1", Rostos.EscolhaTat());
            Mundo.Escolher(1);
            Assert.Null(Rostos.EscolhaTat());
        });
    }

    // a Head menu that already opens the paint page (no Face Paint to add) still gets Face Regions
    [Fact]
    public void UmMenuQueJaAbreAPinturaGanhaAsRegioes()
    {
        NoEditor(ac =>
        {
            // The single Head menu found in any UI document.
            var cabeca = UnityEngine.Object.FindObjectsOfType<UIDocument>().SelectMany(d => d.rootVisualElement.Query<SIMenu>().ToList()).Single(m => m.name == "Head");
            // Dropping the regions item imitates a menu that already opens Face Paint.
            var sem = cabeca.m_items.Where(i => i != null && Categorias.ChaveDe(i.m_label.GameID) != "fc_regions").ToArray();
            Assert.Contains(sem, i => i.m_label.GetTranslatedString() == "Face Paint");
            // Rebuilding from those items must add Face Regions again.
            cabeca.BuildChoices(sem);
            Assert.Contains(cabeca.m_choices, c => c.choice.text == "Face Regions (FC)");
        });
    }

    [Fact]
    public void CliquesDeRegiaoERostoFicamNoSave()
    {
        NoEditor(ac =>
        {
            // A coach and club give a save folder for the pick files.
            Saves.Treinador("rostos"); Saves.Clube("1");
            try
            {
                string Regioes() => File.ReadAllText(Path.Combine(Saves.Dir, "region_choices.txt")).Replace(Environment.NewLine, " ").Trim();
                Escolher("Head/Face Regions (FC)/Chin (FC)", "chin_1");
                Escolher("Head/Face Regions (FC)", "jaw_1");
                Assert.Equal("jaw=jaw_1", Regioes());          // o queixo viria depois e desfaria a mandibula
                Escolher("Head/Face Regions (FC)/Chin (FC)", "chin_1");
                Assert.Equal("jaw=jaw_1 chin=chin_1", Regioes());
                Mundo.Escolher(1);                               // a linha do jogo: sem queixo do FC
                Assert.Equal("jaw=jaw_1", Regioes());

                Escolher("Head/Face Regions (FC)", "face_1");
                // choice.txt keeps the face number.
                Assert.Equal("1", File.ReadAllText(Path.Combine(Saves.Dir, "choice.txt")));
                Assert.Equal(Path.Combine("rostos", "rosto_1.fmcloth"), Rostos.Arquivo(ac));
                Saves.Treinador("outro");
                // Another coach has no pick, so no face file.
                Assert.Null(Rostos.Arquivo(ac));
                Saves.Treinador("rostos");
                Assert.NotNull(Rostos.Arquivo(ac));
                Mundo.Abrir("Head/Face Regions (FC)");
                Mundo.Escolher(1);                               // o rosto do jogo de volta
                Assert.Null(Rostos.Arquivo(ac));
                // Going back to the game's face also clears the region picks.
                Assert.Equal("", Regioes());
            }
            finally { File.Delete(Saves.Arquivo("escolha.txt")); Saves.Treinador(null); Saves.Clube(null); }
        });
    }

    [Fact]
    public void RostoVestidoMorfadoPorPresetRegiaoNarizEControleComOCabeloEncaixado()
    {
        NoEditor(ac =>
        {
            // The game's own face mesh, hidden while the suite's face is worn.
            var jogo = R(ac, "Face_LOD0");
            Escolher("Head/Face Regions (FC)", "face_1");
            Ate(() => Em(ac, new(0, 0, .005f), default, default));   // m0 = 0.5, o preset do rosto
            Assert.True(Vigia.RostoAtivo);
            Assert.True(jogo.forceRenderingOff);
            int montados = Jogo.Linhas("vigia: rosto 'rosto_teste' montado").Length;
            // The game rebuilding the head must lead to the face being mounted again and the game
            // face hidden again.
            ac.AppearanceObject.SetPart(PartID.Head, ac.AppearanceObject.GetPart(PartID.Head));   // o jogo refaz a cabeca
            Ate(() => Jogo.Linhas("vigia: rosto 'rosto_teste' montado").Length > montados && jogo.forceRenderingOff);
            Escolher("Head/Face Regions (FC)/Jaw (FC)", "jaw_1");
            // The jaw adds m1 = 1 while the face preset stays.
            Ate(() => Em(ac, new(0, 0, .005f), new(.01f, 0, 0), default));
            Escolher("Head/Nose", "nose_1");                     // m0 = 0.2 do nariz, mais 0.5 do controle a 50
            int forma = jogo.sharedMesh.GetBlendShapeIndex("WeightMorph_01");
            float peso = jogo.GetBlendShapeWeight(forma);
            jogo.SetBlendShapeWeight(forma, 50);
            try
            {
                // m0 at 0.7 moves point 0 by .007.
                Ate(() => Em(ac, new(0, 0, .007f), new(.01f, 0, 0), default));
                // CabecaBase reports the same morphed points as the worn face.
                Perto(Rosto(ac), Rostos.CabecaBase());
            }
            finally { jogo.SetBlendShapeWeight(forma, peso); Mundo.Abrir("Head/Nose"); Mundo.Escolher(1); }

            // um cabelo feito sobre a cabeca do FC (encaixe.bin) assenta neste rosto, e o osso so do
            // FC vai para a sombra do rosto, onde o bind_ref o poe
            var fio = Arq("faces", "teste_fio.fmcloth");
            Pacotes.Gravar(fio, "peca=cabelo\nespaco=fm", ("Character_Head", 0, 1.8f, 0, .2f, .05f, .2f), ("FACIAL_Jaw", 0, 1.6f, .08f, .1f, .05f, .05f));
            // encaixe.bin with 16 points, each written as three indices 0, 1, 2, then the floats
            // (1, 0, 0), then (0, 0, .01).
            Juntar(fio, ("encaixe.bin", Bin(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("ENCX")); w.Write(16);
                for (int i = 0; i < 16; i++) { w.Write(0); w.Write(1); w.Write(2); }
                for (int i = 0; i < 16; i++) V(w, 1, 0, 0);
                for (int i = 0; i < 16; i++) V(w, 0, 0, .01f);
            })));
            // Applies the hair to the first Top_ outfit object with the adjustment read from "-".
            var res = Cabelo.Aplicar(ac.GetComponentsInChildren<AppearanceOutfitObject>(true).First(o => o.name.StartsWith("Top_")), Pacote.Ler(fio), Ajuste.Ler("-"));
            UnityEngine.Object.Destroy(res.Raiz);
            Assert.Contains("encaixe: 16 pontos montados sobre o rosto escolhido", res.Texto);
            Assert.Contains("1 ossos nas sombras do rosto", res.Texto);
            var sombra = ac.GetComponentsInChildren<Transform>(true).Single(t => t.name == "FMManagerSuite_Sombra_FACIAL_Jaw");
            // The jaw bone's shadow sits where its bind reference puts it, undoing the translation
            // (0, -1.6, -.05).
            Perto(new[] { new Vector3(0, 1.6f, .05f) }, new[] { sombra.position });

            Mundo.Abrir("Head/Face Regions (FC)");
            Mundo.Escolher(1);                                   // o rosto do jogo de volta
            // Waits until the suite face is gone and the game face shows again.
            Ate(() => Rosto(ac) == null && !jogo.forceRenderingOff);
            Assert.False(Vigia.RostoAtivo);
        });
    }

    [Fact]
    public void MorfosBinRuimDeixaORostoComoOPacote()
    {
        NoEditor(ac =>
        {
            // With invalid data there is no regions menu, so the pick is written straight to the
            // save.
            File.WriteAllText(Saves.Arquivo("escolha.txt"), "1");   // sem dados validos nao ha o menu das regioes
            // The face is worn as packaged, with no morph applied.
            Ate(() => Em(ac, default, default, default));
            Assert.NotEmpty(Jogo.Linhas("cranium: dados invalidos: morfos.bin inesperado (versao 9"));
            Assert.NotEmpty(Jogo.Linhas("rosto do FC 'face_1': sem morphs (cranium ausente ou invalido)"));
        }, morfosRuins: true);
    }
}

// The jobs whose code was all in the first commit, each run through the plug-in as Plugin.Load
// joins it, on the stand-in world: diagnostics, the live stream, the editor's menus, filtering and
// thumbnails, the custom shaders, the close-up, the per-save folders, the hair kept in matches and
// the hair diagnostics log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using GameStubs;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ManagerSuite.Tests;

public class TarefasTests
{
    /// <summary>
    /// Joins the parts under the game folder and creates the parent directory, so the caller can
    /// write at once; Em("dump", "live", "enabled") creates dump/live and returns the path of
    /// enabled inside it.
    /// </summary>
    private static string Em(params string[] p) { var a = Path.Combine(Jogo.Pasta, Path.Combine(p)); Directory.CreateDirectory(Path.GetDirectoryName(a)); return a; }
    /// <summary>
    /// A fresh square texture encoded to PNG bytes, used as package images and as photo files.
    /// </summary>
    private static byte[] Png(int lado) => new Texture2D(lado, lado).EncodeToPNG();
    // The career save the game's bindings name; Save("1", "") is the user's manager between saves.
    private static void Save(string treinador, string clube) => Mundo.Carregar(treinador, clube, "Clube " + clube);

    [Fact]
    public void OMaterialCopiadoVaiParaODespejoEApagarOArquivoDesliga()
    {
        // An empty diagnostics.txt in the game folder switches diagnostics on; the 2.1 s of frames
        // let the plug-in see the file before the material is made.
        var marca = Path.Combine(Jogo.Pasta, "diagnostics.txt");
        File.WriteAllText(marca, "");
        Quadros.Segundos(2.1f);
        try
        {
            var jogo = Mundo.Avatar.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Top_TShirt_01_LOD0").sharedMaterial;
            // The copy's name is what the dump folder below is named from, and a 4x4 PNG is the
            // package's base map.
            var mat = Tenis.CriarMaterial(new Material(jogo) { name = "Diag teste (Clone)" }, new Pacote { Png = Png(4) }, Ajuste.Ler("-"), "FMManagerSuite_Diag", Tenis.Tecido, new StringBuilder(), out _);
            Assert.NotNull(mat);
            var d = Path.Combine(Jogo.Pasta, "dump", "material_Diag_teste_");
            Assert.Contains("shader='FM/Character/FMUber'", File.ReadAllText(Path.Combine(d, "material.txt")));
            // The base map is dumped as raw linear RGBA, 4 bytes per pixel: 4 * 4 * 4 = 64 bytes.
            Assert.Equal(4 * 4 * 4, new FileInfo(Path.Combine(d, "_BaseMap_4x4_lin.rgba")).Length);
        }
        finally { File.Delete(marca); }
        // After the marker is deleted, another 2.1 s lets the plug-in see it gone, and Diagnostico
        // must then read false.
        Quadros.Segundos(2.1f);
        Assert.False(Plugin.Diagnostico);
    }

    [Fact]
    public void APoseSaiADezPorSegundoEParaComOAvisoVelho()
    {
        // The stream writes only while this flag file exists and its write time is recent.
        var vivo = Em("dump", "live", "enabled");
        File.WriteAllText(vivo, "");
        try
        {
            // Reads the frame counter kept as a 32-bit int at bytes 4 to 7 of pose.bin, right
            // after the 4-byte "FMPV" tag.
            int Quadro() { var b = File.ReadAllBytes(Path.Combine(Jogo.Pasta, "dump", "live", "pose.bin")); return BitConverter.ToInt32(b, 4); }
            Quadros.Segundos(1.2f);
            var pose = File.ReadAllBytes(Path.Combine(Jogo.Pasta, "dump", "live", "pose.bin"));
            Assert.Equal("FMPV", Encoding.ASCII.GetString(pose, 0, 4));
            // A 16-byte header, then 64 bytes for each of count + 1 entries, where count is the
            // int at byte 12; a count of 20 gives 16 + 64 * 21 = 1360 bytes.
            Assert.Equal(16 + 64 * (BitConverter.ToInt32(pose, 12) + 1), pose.Length);
            Assert.Contains(File.ReadAllLines(Path.Combine(Jogo.Pasta, "dump", "live", "scene.txt")), l => l.EndsWith("|1"));
            int antes = Quadro();
            Quadros.Segundos(1f);
            // Over one second of frames the counter may rise by 6 to 10, a ceiling of 10 writes a
            // second with room for frame timing.
            Assert.InRange(Quadro() - antes, 6, 10);          // 10 Hz at most
            // Back-dating the flag by 11 s makes it stale; after 1.1 s for the plug-in to notice,
            // the counter must not move over the next second.
            File.SetLastWriteTimeUtc(vivo, DateTime.UtcNow.AddSeconds(-11));
            Quadros.Segundos(1.1f);
            antes = Quadro();
            Quadros.Segundos(1f);
            Assert.Equal(antes, Quadro());
        }
        finally { File.Delete(vivo); }
    }

    [Fact]
    public void OsMenusDoEditorGanhamOsBotoesDaSuite()
    {
        _ = Jogo.Pasta;
        Mundo.AbrirEditor();
        // Carriage returns are stripped so the checks hold with either line ending; items sit two
        // spaces under their section name.
        var menu = Mundo.Menu().Replace("\r", "");
        Assert.Contains("  Mouth\n  Face Paint\n  Tattoos (FC)\n", menu);
        Assert.Contains("  Lapel Badges\n  Arm Sleeves (FC)\nLogos\n  Club Crest\n  Kit Supplier\n  Sponsor", menu);
        // The Face Paint button opens the game's own page.
        Assert.Contains("page ManagerCreationFacePaintPage", Mundo.Abrir("Head/Face Paint"));
    }

    // categories.txt wins over the logo rule ('#' comments, spaces trimmed); Lapel Badges shows the
    // game's rows again after a logo button, and its clicks keep the game's row.
    [Fact]
    public void CadaBotaoMostraAsLinhasDaSuaChave()
    {
        var categorias = Em("wardrobe", "categories.txt");
        // The '#' line and the leading space must both be ignored; the entry moves the crest row
        // whose image is FMManagerSuite_Logo_b to the sponsor button, while Logo_a stays under
        // Club Crest.
        File.WriteAllText(categorias, "# crest b fica no patrocinador\n FMManagerSuite_Logo_crest_1 = logo_sponsor\n");
        try
        {
            var escudo = LogosTests.Abrir("Club Crest");
            Assert.Contains("'FMManagerSuite_Logo_a'", escudo);
            Assert.DoesNotContain("'FMManagerSuite_Logo_b'", escudo);
            Assert.Contains("'FMManagerSuite_Logo_b'", Mundo.Abrir("Logos/Sponsor"));
            var lapela = Mundo.Abrir("Accessories/Lapel Badges");
            Assert.Contains("grid manager.attirelapelbadge: 4 rows", lapela);
            Assert.DoesNotContain("FMManagerSuite_Logo", lapela);
            // Picking row 3 of Lapel Badges yields binding 2, the game's value for that row, with
            // no logo standing in.
            Assert.Contains("binding = 2", Mundo.Escolher(3));
        }
        finally { File.Delete(categorias); }
    }

    [Fact]
    public void ALinhaDoTroncoMostraAMiniaturaDoPacoteComOSelo()
    {
        var corpo = Em("wardrobe", "body.fmcloth");
        Pacotes.Tronco(corpo, "camisa_miniatura");                // its miniatura.png is 4x4
        try
        {
            Mundo.AbrirEditor();
            var tops = Mundo.Abrir("Tops");
            // The package's torso is row 4 of Tops and shows the package's 4x4 thumbnail under
            // Catalogo.NomeImagem.
            Assert.Contains($"4. - -> '{Catalogo.NomeImagem}' 4x4", tops);
            // Only an image attached to a panel counts, so elements left over from pages that were
            // closed are skipped.
            var img = UnityEngine.Object.FindObjectsOfType<UIDocument>().SelectMany(d => d.rootVisualElement.Query<SI.UI.Image>().ToList())
                .First(i => i.image?.name == Catalogo.NomeImagem && i.panel != null);
            Assert.False(((Texture2D)img.image).isReadable);   // SeloEA.Aplicar uploaded it
        }
        finally { File.Delete(corpo); }
    }

    // The game started with fmms_shaders.bundle beside the DLL (the placeholder the plug-in ships): ShaderEA loads it anew.
    private static void EstadoShaderEA(bool tentou, bool falhou, int proximo)
    {
        // GetField and GetProperty are looked up by name, so these strings must match ShaderEA's
        // private static members, or the null result makes SetValue throw.
        void Pôr(string campo, object v) => typeof(ShaderEA).GetField(campo, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        Pôr("tentou", tentou); Pôr("falhou", falhou); Pôr("proximo", proximo);
        // Clearing the four shaders as well makes ShaderEA load the bundle again instead of
        // keeping shaders from an earlier test.
        foreach (var p in new[] { "Cabelo", "Tecido", "Pele", "Vidro" }) typeof(ShaderEA).GetProperty(p, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    [Fact]
    public void OsShadersDoBundleVestemOsMateriaisDaSuiteEShiftF7Alterna()
    {
        var arq = Path.Combine(Jogo.Pasta, "fmms_shaders.bundle");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "plugin", "fmms_shaders.bundle"), arq, true);
        var tons = Path.Combine(Jogo.Pasta, "wardrobe", "skin", "skin.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(tons));
        File.WriteAllLines(tons, new[] { "", "", "0.8 0.4 0.28" });   // the avatar's tone 2: twice a package's skin colour
        // Starting from (false, false, 0) has the loader read the copied bundle; the finally puts
        // back (true, true, 4).
        EstadoShaderEA(false, false, 0);
        try
        {
            // Twelve frames give the loader time to fetch all four shaders.
            Quadros.Rodar(12);
            Assert.Equal(new[] { "CabeloEA", "TecidoEA", "PeleEA", "VidroEA" }, new[] { ShaderEA.Cabelo, ShaderEA.Tecido, ShaderEA.Pele, ShaderEA.Vidro }.Select(s => s?.name));
            Assert.NotEmpty(Jogo.Linhas("shaders do EA: 'VidroEA' carregado"));
            var fm = Mundo.Avatar.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Top_TShirt_01_LOD0").sharedMaterial;
            Material roupa = new(fm), lente = new(fm);
            ShaderEA.Vestir(roupa, ShaderEA.Tipo.Tecido, null);
            var pele = Tronco.MaterialPele(fm, new Pacote(), Mundo.Avatar.transform, new StringBuilder());
            ShaderEA.Lente(lente);
            // the skin on the EA shader still takes the tone gain (2, linear) in its colour
            Assert.Equal(Mathf.LinearToGammaSpace(2), pele.GetColor("_BaseColor").r, 3);
            Assert.Equal("CabeloEA", ShaderEA.Material("fios", Png(4), null, Color.white, 2, 2450).shader.name);
            Assert.Equal(new[] { "TecidoEA", "PeleEA", "VidroEA" }, new[] { roupa, pele, lente }.Select(m => m.shader.name));
            // The first press puts clothing and skin back on the game's shader and gives the lens
            // TecidoEA; the second press restores all three.
            Mundo.Tecla("shift+F7");
            Assert.Equal(new[] { fm.shader.name, fm.shader.name, "TecidoEA" }, new[] { roupa, pele, lente }.Select(m => m.shader.name));
            Mundo.Tecla("shift+F7");
            Assert.Equal(new[] { "TecidoEA", "PeleEA", "VidroEA" }, new[] { roupa, pele, lente }.Select(m => m.shader.name));
        }
        finally { File.Delete(arq); File.Delete(tons); EstadoShaderEA(true, true, 4); }
    }

    [Fact]
    public void OCloseupDoUsuarioEAFotoDaSuiteSenaoADoManagerPhoto()
    {
        _ = Jogo.Pasta;
        // Loads career save 2001 of club 20, so the photo and closeup_id.txt go to that save's
        // folder.
        Save("2001", "20");
        try
        {
            Mundo.AbrirEditor();
            // Confirm makes the suite write retrato.png into the save folder.
            Mundo.Confirmar();
            // the photo waits for the look to be built, and textures decode on worker threads
            VestirTests.Ate(() => File.Exists(Saves.Arquivo("retrato.png")));
            // A 2001.png under FMManagerPhoto/managers, next to the game folder, makes the
            // close-up show 'ManagerCloseup_2001'; once it is deleted,
            // 'FMManagerSuite_RetratoJogo' shows.
            var photo = Path.Combine(Path.GetDirectoryName(Jogo.Pasta), "FMManagerPhoto", "managers", "2001.png");
            Directory.CreateDirectory(Path.GetDirectoryName(photo));
            File.WriteAllBytes(photo, Png(4));
            Assert.Contains("'ManagerCloseup_2001'", Mundo.Closeup());
            File.Delete(photo);
            Assert.Contains("'FMManagerSuite_RetratoJogo'", Mundo.Closeup());
            Assert.Equal("2001", File.ReadAllText(Saves.Arquivo("closeup_id.txt")));
        }
        finally { Save("1", ""); }
    }

    /// <summary>
    /// The selected index of the one live grid with that name; Single throws when none or several
    /// are attached to a panel.
    /// </summary>
    private static int Marcada(string grade) => UnityEngine.Object.FindObjectsOfType<UIDocument>()
        .SelectMany(d => d.rootVisualElement.Query<GridSelector>().ToList()).Single(g => g.name == grade && g.panel != null).SelectedIndex;

    [Fact]
    public void CadaSaveTemSuaPastaEAGradeDeLogosSegueOSave()
    {
        var raiz = Path.Combine(Jogo.Pasta, "wardrobe", "saves");
        // With no career loaded, myhead_fit.txt is written loose at the wardrobe root.
        Save("", "");
        var solto = Em("wardrobe", "myhead_fit.txt");
        File.WriteAllText(solto, "_cabelo|1|0|100|0|0|100|0|0");
        try
        {
            // Loading 2101/21 names the folder "2101_21", adds "2101_21;2101;21" to index.txt,
            // records it in last.txt and moves the loose file into it.
            Save("2101", "21");
            Assert.Equal("2101_21", Saves.Pasta);
            Assert.Contains("2101_21;2101;21", File.ReadAllLines(Path.Combine(raiz, "index.txt")));
            Assert.Equal("2101_21", File.ReadAllText(Path.Combine(raiz, "last.txt")));
            Assert.False(File.Exists(solto));
            var movido = Path.Combine(raiz, "2101_21", "myhead_fit.txt");
            Assert.True(File.Exists(movido));
            File.Delete(movido);                                   // out of the menu's copy below

            // Row 3 of Club Crest, kept on leaving, becomes a "camisa|crest|b.png|..." line in
            // logos.txt of the Saves.SemSave folder.
            LogosTests.Abrir("Club Crest");
            Mundo.Escolher(3);
            Mundo.Sair();
            Assert.Contains("camisa|crest|b.png|100|0|0|auto", File.ReadAllLines(Path.Combine(raiz, Saves.SemSave, "logos.txt")));
            // The lapel badge grid follows the save: nothing picked in 2102 (index 0), and index 2
            // again back in 2101.
            Save("2102", "22");
            Assert.Equal(0, Marcada("manager.attirelapelbadge"));
            Save("2101", "21");
            Assert.Equal(2, Marcada("manager.attirelapelbadge"));
        }
        finally { Save("1", ""); }
    }

    [Fact]
    public void APartidaRecebeOCabeloDoConfirm()
    {
        _ = Jogo.Pasta;
        Save("2201", "22");
        try
        {
            Mundo.AbrirEditor();
            Mundo.Abrir("Hair");
            // Row 3 of Hair is index 2, which Confirm stores in the save's escolha_cabelo.txt.
            Mundo.Escolher(3);
            Mundo.Confirmar();
            Assert.Contains("hair=2", File.ReadAllLines(Saves.Arquivo("escolha_cabelo.txt")));
            Mundo.Partida();
            var partida = Mundo.AvatarPartida;
            // The match avatar arrives with hair 0 and colour 9,9,9; within one second the plug-in
            // must give it index 2 and the editor avatar's colour.
            partida.SetHairIndex(0);
            partida.SetHairColour(9, 9, 9);
            partida.ApplyUpdates(null);
            Quadros.Segundos(1f);
            var a = Mundo.Avatar;
            Assert.Equal((2, a.HairColourH, a.HairColourS, a.HairColourB), (partida.HairIndex, partida.HairColourH, partida.HairColourS, partida.HairColourB));
            Assert.NotEmpty(Jogo.Linhas("cabelo do save: partida com cabelo 0"));
        }
        finally
        {
            // Destroys the match avatar, puts row 2 back and confirms, then returns to the manager
            // between saves.
            UnityEngine.Object.Destroy(Mundo.AvatarPartida.gameObject);
            Mundo.AvatarPartida = null;
            Mundo.AbrirEditor();
            Mundo.Abrir("Hair");
            Mundo.Escolher(2);
            Mundo.Confirmar();
            Save("1", "");
            Quadros.Segundos(0.6f);    // the editor's avatar is the user's again
        }
    }

    [Fact]
    public void AsTrocasDeCabeloEAsChamadasDoEditorVaoParaOLog()
    {
        _ = Jogo.Pasta;
        Mundo.AbrirEditor();
        Mundo.Abrir("Hair");
        // Row 3 and then row 2: the editor is called with index 1, and the avatar's hair goes from
        // 2 to 1.
        Mundo.Escolher(3);
        Mundo.Escolher(2);
        Assert.NotEmpty(Jogo.Linhas("diag cabelo: editor: OnHairSelectionChanged(1); usuario Default/Editor 'ManagerAvatar'"));
        Assert.NotEmpty(Jogo.Linhas("diag cabelo: boneco mudou: cabelo 2 -> 1"));
    }
}

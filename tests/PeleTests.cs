using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GameStubs;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;

namespace ManagerSuite.Tests;

public class PeleTests
{
    /// <summary>
    /// Cinza is the atlas background and Tinta the tattoo colour; the pixel checks compare against
    /// these exact values.
    /// </summary>
    static readonly Color32 Cinza = new(100, 100, 100, 255), Tinta = new(200, 10, 10, 255);

    /// <summary>
    /// Builds an RGBA32 texture with mipmaps where pixel i, counted row by row from index 0, gets
    /// cor(i); Apply(true) fills the lower levels so GetRawTextureData holds the whole chain.
    /// </summary>
    static Texture2D Textura(int w, int h, Func<int, Color32> cor)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
        t.SetPixels32(Enumerable.Range(0, w * h).Select(cor).ToArray());
        t.Apply(true);
        return t;
    }

    /// <summary>
    /// Path under the game folder's wardrobe; the parent directory is created so callers can write
    /// the file at once.
    /// </summary>
    static string Arquivo(params string[] p) { var a = Path.Combine(Jogo.Pasta, "wardrobe", Path.Combine(p)); Directory.CreateDirectory(Path.GetDirectoryName(a)); return a; }

    /// <summary>
    /// Odd, non-square and one-pixel-high sizes; in Unity a 5x3 texture has the levels 5x3, 2x1 and
    /// 1x1, so 15 + 2 + 1 pixels, or 72 RGBA32 bytes.
    /// </summary>
    [Theory]
    [InlineData(1, 1)] [InlineData(5, 3)] [InlineData(7, 1)] [InlineData(256, 64)]
    public void NiveisETamanhoSaoOsDoUnity(int w, int h)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
        Assert.Equal(t.mipmapCount, Pele.Niveis(w, h));
        Assert.Equal(t.GetRawTextureData().Length, Pele.TamanhoComMipmaps(w, h));
    }

    [Fact]
    public void MipmapsSaoOsDoApply()
    {
        // Each channel follows its own formula so a wrong average on any channel shows in the
        // lower levels.
        var t = Textura(5, 3, i => new Color32((byte)(i * 37), (byte)(i * 11), (byte)(255 - i * 13), (byte)(i * 50)));
        // The first 5 * 3 * 4 = 60 bytes are level 0 only; ComMipmaps must rebuild the other
        // levels byte for byte as Apply did.
        byte[] nivel0 = t.GetRawTextureData().ToArray().Take(5 * 3 * 4).ToArray();
        Assert.Equal(t.GetRawTextureData().ToArray(), Pele.ComMipmaps(nivel0, 5, 3));
    }

    [Fact]
    public void DecodificacaoEmSegundoPlanoEUsada()
    {
        // Read only for its side effects, before Tenis is used.
        _ = Jogo.Pasta;
        var orig = Textura(6, 5, i => new Color32((byte)(i * 8), 50, (byte)i, 255));
        byte[] png = orig.EncodeToPNG();
        // PreCarregar starts decoding these bytes; Decodificada for the same bytes must then log
        // that it used the background result, with pixels equal to the original.
        Tenis.PreCarregar(new Pacote { Png = png });
        var t = Tenis.Decodificada(png, false, "teste", TextureWrapMode.Clamp);
        Assert.NotEmpty(Jogo.Linhas("texturas: decodificadas em segundo plano"));
        Assert.Equal(orig.GetRawTextureData().ToArray(), t.GetRawTextureData().ToArray());
    }

    [Fact]
    public void InicioApontaOElementoZero()
    {
        var a = new Il2CppStructArray<byte>(new byte[] { 7, 8 });
        // Reading offset 1 from Inicio gives 8, the second element, so the pointer lands on
        // element 0.
        Assert.Equal(8, Marshal.ReadByte(Pele.Inicio(a.Pointer), 1));
    }

    [Fact]
    public void PintaACelulaDaPeleEDeixaORestoDoAtlas()
    {
        // The file is named tattoo_1.png on disk, while the atlas asks for tat_1.png; Caminhos
        // maps tat_ to tattoo_.
        File.WriteAllBytes(Arquivo("tattoos", "tattoo_1.png"), Textura(3, 3, _ => Tinta).EncodeToPNG());
        var atlas = Textura(8, 8, _ => Cinza);
        // A tattoo number with no file gives null instead of a texture.
        Assert.Null(Pele.PintarAtlas(atlas, "tat_9.png", false, new StringBuilder()));
        var p = Pele.PintarAtlas(atlas, "tat_1.png", false, new StringBuilder());
        var px = p.GetPixels32().ToArray();
        // grade 4x4 de 2x2: a celula (0,0) e a de cima a esquerda
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                Assert.Equal(x < 2 && y >= 6 ? Tinta : Cinza, px[y * 8 + x]);
        // The painted texture is kept, and asking again with just "1" and no log returns that same
        // object.
        Assert.True(Pele.Guardada(p));
        Assert.Same(p, Pele.PintarAtlas(atlas, "1", false, null));
        // The source atlas keeps its grey, so painting works on a copy.
        Assert.Equal(Cinza, (Color32)atlas.GetPixel(0, 7));
    }

    [Fact]
    public void PeleSoltaComTomESegundaPele()
    {
        File.WriteAllBytes(Arquivo("tattoos", "tattoo_2.png"), Textura(2, 2, _ => Tinta).EncodeToPNG());
        var atlas = Textura(8, 8, _ => Cinza);
        // celula (1,0) em x 2..3, y 6..7; a segunda pele (4,-4) num atlas reduzido 2x: x 4..5, y 4..5
        var px = Pele.PintarSolta(atlas, "2", 1, 0, new Vector3(2, 2, 2), null, new Vector2Int(4, -4), 2).GetPixels32().ToArray();
        // The expected tone is grey 100 taken to linear space, doubled by the scale's x of 2 and
        // brought back to gamma.
        byte tom = (byte)Math.Round(Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(100 / 255f) * 2) * 255);
        Assert.Equal(Tinta, px[4 * 8 + 4]);
        Assert.Equal(Tinta, px[5 * 8 + 5]);
        // Pixel (2,7) lies outside the second skin's area, so it shows only the toned grey, while
        // (4,4) and (5,5) inside it get the tattoo colour.
        Assert.Equal(new Color32(tom, tom, tom, 255), px[7 * 8 + 2]);
    }

    // Each tattoo picked under Tattoos (FC) rebuilds the worn loose top with it painted into its skin
    // part; row 1 (no tattoo) rebuilds it unpainted.
    [Fact]
    public void CadaTatuagemEscolhidaRemontaATopSolta()
    {
        File.WriteAllBytes(Arquivo("tattoos", "tattoo_1.png"), Textura(3, 3, _ => Tinta).EncodeToPNG());
        var top = Arquivo("pieces", "camisa_solta.fmcloth");
        var original = File.ReadAllBytes(top);
        // Rewrites the loose top with pele_tri=12 and a second box; the original bytes are
        // restored in finally so later tests see the usual top.
        Pacotes.Gravar(top, "solta=top\norigem=top_tatuado\nespaco=fm\npele_tri=12",
            ("Character_Spine1", 0, 1.27f, 0, .42f, .5f, .26f), ("Character_Spine2", 0, 1.5f, 0, .1f, .1f, .1f));
        // Each rebuild of this top adds one log line, so the checks wait for that count to grow by
        // exactly one.
        string[] Montados() => Jogo.Linhas("vigia: top 'top_tatuado' montado");
        try
        {
            Mundo.AbrirEditor();   // its grids take the tattoo
            SoltasTests.Escolher("Tops", "FMManagerSuite_Solta_camisa_solta");
            // a game beard: with none, each editor pick puts the empty slot again and re-dresses all
            Mundo.Abrir("Facial Hair");
            Mundo.Escolher(2);
            VestirTests.Ate(() => Montados().Length > 0);
            Quadros.Segundos(3f);   // past the start's own re-dressing (the save's bindings come at 3 s)
            // Baseline count taken once the start's own rebuilds are over.
            int n = Montados().Length;
            SoltasTests.Escolher("Head/Tattoos (FC)", "FMManagerSuite_Rosto_tat_1");
            VestirTests.Ate(() => Montados().Length == n + 1);
            Assert.Contains("tatuagem tattoo_1.png pintada", Montados()[n]);
            // Row 1 is the no-tattoo row; the rebuild it causes must not mention a tattoo.
            Mundo.Escolher(1);
            VestirTests.Ate(() => Montados().Length == n + 2);
            Assert.DoesNotContain("tatuagem", Montados()[n + 1]);
        }
        finally
        {
            // Resets Tops and Facial Hair to row 1 before the package is restored.
            Mundo.Abrir("Tops");
            Mundo.Escolher(1);
            Mundo.Abrir("Facial Hair");
            Mundo.Escolher(1);
            File.WriteAllBytes(top, original);
        }
    }

    [Fact]
    public void TabelaDeTons()
    {
        var arq = Arquivo("skin", "skin.txt");
        File.WriteAllLines(arq, new[] { "0.5 0.4 0.3", "0.2,0.1,0.05", "0.5 x 0.3", "", "1 2" });
        try
        {
            Assert.Equal(new[] { 0.5f, 0.4f, 0.3f }, Pele.AlvoTom(0));
            Assert.Equal(new[] { 0.2f, 0.1f, 0.05f }, Pele.AlvoTom(1));
            Assert.Null(Pele.AlvoTom(2));
            Assert.Null(Pele.AlvoTom(3));
            Assert.Null(Pele.AlvoTom(4));
            Assert.Null(Pele.AlvoTom(9));
            // Only the non-number line is logged as malformed.
            Assert.Single(Jogo.Linhas("linha 3 malformada"));
        }
        finally { File.Delete(arq); }
        // With the file gone, row 0 gives null again, so the table is not kept from the earlier
        // read.
        Assert.Null(Pele.AlvoTom(0));
    }
}

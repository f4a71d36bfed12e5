// The rules the jobs rest on: the save index and the moving in of loose files (Saves), the names on
// disk (Caminhos), the cranium files' checks, the packages Pacote.Ler refuses and the PNG formats
// Png.Ler reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace ManagerSuite.Tests;

/// <summary>
/// Each test writes its own files under Jogo.Pasta and deletes or restores them in finally.
/// </summary>
public class RegrasTests
{
    /// <summary>
    /// Path under the game folder's wardrobe, with its parent directory created.
    /// </summary>
    private static string Roupas(params string[] p) { var a = Path.Combine(Jogo.Pasta, "wardrobe", Path.Combine(p)); Directory.CreateDirectory(Path.GetDirectoryName(a)); return a; }

    [Fact]
    public void Saves_OIndiceAchaAPastaPeloTreinadorEOSoltoQueOSaveJaTemViraOld()
    {
        var indice = Roupas("saves", "index.txt");
        var solto = Roupas("closeup_id.txt");
        // Starts from no club so the first Clube call below builds the folder afresh.
        Saves.Clube(null);
        try
        {
            Saves.Treinador("Ana Ré"); Saves.Clube("F.C. Porto");
            // The folder name joins coach and club with spaces and dots turned into underscores,
            // keeping the accent: "F.C. Porto" gives "F_C__Porto".
            Assert.Equal("Ana_Ré_F_C__Porto", Saves.Pasta);
            Saves.Clube("Benfica");                              // the coach's only line: same folder, new club
            Assert.Equal("Ana_Ré_F_C__Porto", Saves.Pasta);
            // The index line keeps its folder and coach but now names the new club.
            Assert.Contains("Ana_Ré_F_C__Porto;Ana Ré;Benfica", File.ReadAllLines(indice));
            // Appends a second folder for Sporting, a line with an empty folder field and a line
            // with only two fields.
            File.AppendAllLines(indice, new[] { "ana2;Ana Ré;Sporting", ";Ana Ré;Braga", "curta;Ana Ré" });
            Saves.Clube("Braga");                                // two lines of hers and none for Braga: a new folder
            Assert.Equal("Ana_Ré_Braga", Saves.Pasta);
            // The two-field line is dropped when the index is written back.
            Assert.DoesNotContain("curta;Ana Ré", File.ReadAllLines(indice));
            // ana2 already holds its own closeup_id.txt, so the loose one in wardrobe is not moved
            // in; it is renamed with .old.
            File.WriteAllText(Roupas("saves", "ana2", "closeup_id.txt"), "5");
            File.WriteAllText(solto, "9");
            Saves.Clube("Sporting");
            Assert.Equal("ana2", Saves.Pasta);
            Assert.Equal("5", File.ReadAllText(Saves.Arquivo("closeup_id.txt")));
            Assert.Equal("9", File.ReadAllText(solto + ".old"));
        }
        finally { Saves.Treinador(null); Saves.Clube(null); File.Delete(solto + ".old"); }
    }

    [Fact]
    public void Caminhos_TraduzOsNomesSoDentroDaPastaDaSuite()
    {
        // Only whole known prefixes and names in lowercase are translated: calca_12 becomes
        // bottom_12 and grade_jaw becomes grid_jaw, while Calca_1 and grade_Jaw stay as they are
        // and top.ini has no other name.
        foreach (var (pt, disco) in new[] { ("roupas", "wardrobe"), ("cabelo.ini", "hair.ini"), ("top_aplicacao.txt", "top_application.txt"),
            ("top.ini", "top.ini"), ("calca_12.fmcloth", "bottom_12.fmcloth"), ("cabelo_7", "hair_7"), ("grade_jaw.txt", "grid_jaw.txt"),
            ("Calca_1.fmcloth", "Calca_1.fmcloth"), ("grade_Jaw.txt", "grade_Jaw.txt"), ("tat_2.png", "tattoo_2.png") })
            Assert.Equal(disco, Caminhos.Traduzir(pt));
        // C combines the parts and translates each segment under the suite folder:
        // roupas/rostos/cranium/rosto_3.fmcloth becomes wardrobe/faces/cranium/face_3.fmcloth.
        Assert.Equal(Path.Combine(Jogo.Pasta, "wardrobe", "faces", "cranium", "face_3.fmcloth"), Caminhos.C(Jogo.Pasta, "roupas/rostos", "cranium", "rosto_3.fmcloth"));
        // Under another root folder no segment is translated.
        Assert.Equal(Path.Combine(Jogo.Pasta + "X", "roupas"), Caminhos.C(Jogo.Pasta + "X", "roupas"));
    }

    // A valid cranium set: three vertices, one one-sided morph, a nose preset on its grid; then the fault.
    private static void Cranium(string defeito)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Header after "MORF": version 1, 3 vertices, the entry count (2 for the "entradas" fault)
        // and two more ints, all echoed by the expected warning text.
        w.Write(Encoding.ASCII.GetBytes("MORF")); w.Write(1); w.Write(3); w.Write(defeito == "entradas" ? 2 : 1); w.Write(1); w.Write(1);
        // The single entry: an int, the vertex index as a ushort (3 for "vertice", past the three
        // vertices) and a delta whose z is NaN for "delta".
        w.Write(1); w.Write((ushort)(defeito == "vertice" ? 3 : 0)); w.Write(0f); w.Write(0f); w.Write(defeito == "delta" ? float.NaN : .01f);
        // One trailing byte after the last entry.
        if (defeito == "sobra") w.Write((byte)0);
        File.WriteAllBytes(Roupas("faces", "cranium", "morphs.bin"), ms.ToArray());
        if (defeito != "nomes") File.WriteAllText(Roupas("faces", "cranium", "names.txt"), "m0");
        // The valid preset sets morph 0 to 0.5; the faulty one names morph 5, which the set does
        // not have.
        File.WriteAllText(Roupas("faces", "cranium", "presets.txt"), defeito == "preset" ? "nose_1=5:1" : "nose_1=0:0.5");
        // Only nose_1 has a preset, so the grid read back holds it alone and sem_preset is left
        // out.
        File.WriteAllText(Roupas("faces", "cranium", "grid_nose.txt"), "nose_1\nsem_preset");
    }

    [Theory]
    [InlineData("sobra", "morfos.bin com sobra")]
    [InlineData("entradas", "morfos.bin inesperado (versao 1, nv 3, entradas 2, 1/1)")]
    [InlineData("vertice", "entrada 0: vertice 3")]
    [InlineData("delta", "entrada 0: delta nao finito")]
    [InlineData("preset", "preset nose_1 invalido")]
    [InlineData("nomes", "names.txt")]
    public void Cranium_UmArquivoRuimDeixaOsDadosVaziosAteMudar(string defeito, string aviso)
    {
        var pasta = Path.GetDirectoryName(Roupas("faces", "cranium", "x"));
        // Roupas created the cranium folder; deleting it clears files left by other tests.
        Directory.Delete(pasta, true);
        try
        {
            Cranium("");
            Assert.True(ManagerSuite.Cranium.Carregar());
            int geracao = ManagerSuite.Cranium.Geracao;
            // A second load of unchanged files succeeds without raising Geracao.
            Assert.True(ManagerSuite.Cranium.Carregar());
            Assert.Equal(geracao, ManagerSuite.Cranium.Geracao);
            Assert.Equal(new[] { ("nose_1", "nose_1") }, ManagerSuite.Cranium.Grade("nose"));

            Directory.Delete(pasta, true);
            Cranium(defeito);
            // One bad file makes the load fail, log the reason and empty the grids; Geracao still
            // rises by one because the data changed.
            Assert.False(ManagerSuite.Cranium.Carregar());
            Assert.Contains(Jogo.Linhas("cranium: dados invalidos: "), l => l.Contains(aviso));
            Assert.Empty(ManagerSuite.Cranium.Grade("nose"));
            Assert.Equal(geracao + 1, ManagerSuite.Cranium.Geracao);
        }
        finally { Directory.Delete(pasta, true); ManagerSuite.Cranium.Carregar(); }
    }

    /// <summary>
    /// Replaces an entry: any existing one is deleted before the new bytes are written.
    /// </summary>
    private static void Trocar(ZipArchive z, string nome, byte[] b) { z.GetEntry(nome)?.Delete(); using var s = z.CreateEntry(nome).Open(); s.Write(b); }

    /// <summary>
    /// Each fault maps to the exception Pacote.Ler lets through; null means the package must still
    /// read.
    /// </summary>
    [Theory]
    [InlineData("sem cor.png", typeof(NullReferenceException))]
    [InlineData("sem partes", typeof(KeyNotFoundException))]
    [InlineData("numero", typeof(FormatException))]
    [InlineData("ossos", typeof(InvalidDataException))]
    [InlineData("curto", typeof(InvalidDataException))]
    [InlineData("bloco opcional ruim", null)]
    public void Pacote_LerRecusaOQueFaltaOuNaoLe(string defeito, Type erro)
    {
        var arq = Path.Combine(Jogo.Pasta, "cache", "regras.fmcloth");
        // A valid one-box package, patched below in place.
        Pacotes.Gravar(arq, "peca=top", ("Character_Spine", 0, 1.1f, 0, .3f, .2f, .2f));
        using (var z = ZipFile.Open(arq, ZipArchiveMode.Update))
        {
            var ms = new MemoryStream();
            // parte_0.bin is copied out so single bytes can be changed.
            using (var s = z.GetEntry("parte_0.bin").Open()) s.CopyTo(ms);
            var bin = ms.ToArray();
            if (defeito == "sem cor.png") z.GetEntry("cor.png").Delete();
            if (defeito == "sem partes") Trocar(z, "info.txt", Encoding.UTF8.GetBytes("peca=top\nespaco=fm"));
            if (defeito == "numero") Trocar(z, "info.txt", Encoding.UTF8.GetBytes("peca=top\npartes=1\nparte_0=ancora:0,0,0\ntouca_tri=x"));
            // Offset 12 is the bone count, after "FMCL", the vertex count and the index count;
            // 1000 far exceeds the one bone written.
            if (defeito == "ossos") { BitConverter.GetBytes(1000).CopyTo(bin, 12); Trocar(z, "parte_0.bin", bin); }
            if (defeito == "curto") Trocar(z, "parte_0.bin", bin[..(bin.Length - 1)]);
            // encaixe.bin holds its magic and a count of 1 with no data, and cabeca_base.bin is 12
            // zero bytes; both are ignored while the part still reads.
            if (defeito == "bloco opcional ruim") { Trocar(z, "encaixe.bin", Encoding.ASCII.GetBytes("ENCX\u0001\0\0\0")); Trocar(z, "cabeca_base.bin", new byte[12]); }
        }
        if (erro != null) { Assert.Throws(erro, () => Pacote.Ler(arq)); return; }
        var p = Pacote.Ler(arq);
        // The one box gives 8 vertices, and neither optional block is kept.
        Assert.Equal((8, (int[])null, (Vector3[])null), (p.Partes[0].Pos.Length, p.EncTri, p.CabecaBase));
    }

    // A PNG made by hand: IHDR (8 bits unless said), an optional extra chunk, the rows in one IDAT.
    private static byte[] Imagem(int w, int h, int tipo, byte[] linhas, int bits = 8, int entrelace = 0, string extra = null)
    {
        var ms = new MemoryStream();
        // The eight-byte PNG signature.
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Length big-endian, then type and data, then four zero bytes in the CRC's place.
        void Bloco(string t, byte[] d) { var n = BitConverter.GetBytes(d.Length); Array.Reverse(n); ms.Write(n); ms.Write(Encoding.ASCII.GetBytes(t)); ms.Write(d); ms.Write(new byte[4]); }
        var ihdr = new byte[13];
        // Only the low byte of width and height is set, so sizes stay below 256; 8 is the bit
        // depth, 9 the colour type, 12 the interlace flag.
        ihdr[3] = (byte)w; ihdr[7] = (byte)h; ihdr[8] = (byte)bits; ihdr[9] = (byte)tipo; ihdr[12] = (byte)entrelace;
        Bloco("IHDR", ihdr);
        if (extra != null) Bloco(extra, new byte[3]);
        var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, which flushes the compressed
        // data into it.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(linhas);
        Bloco("IDAT", z.ToArray());
        Bloco("IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    // Two rows of two pixels, unfiltered: each channel value is 10 * (pixel + 1) + channel.
    [Theory]
    [InlineData(0, 1)]
    [InlineData(4, 2)]
    [InlineData(2, 3)]
    [InlineData(6, 4)]
    public void Png_CinzaEAlfaViramRgbaDeBaixoParaCima(int tipo, int canais)
    {
        var linhas = new List<byte>();
        // Each row begins with filter byte 0; for RGB the first pixel of row 2 (pixel 3) gets 30,
        // 31, 32.
        for (int y = 0; y < 2; y++) { linhas.Add(0); for (int p = 0; p < 2; p++) for (int c = 0; c < canais; c++) linhas.Add((byte)(10 * (y * 2 + p + 1) + c)); }
        Assert.True(Png.Ler(Imagem(2, 2, tipo, linhas.ToArray()), out var rgba, out int w, out int h));
        byte[] Pixel(int p) => canais switch
        {
            1 => new[] { (byte)(10 * p), (byte)(10 * p), (byte)(10 * p), (byte)255 },
            2 => new[] { (byte)(10 * p), (byte)(10 * p), (byte)(10 * p), (byte)(10 * p + 1) },
            3 => new[] { (byte)(10 * p), (byte)(10 * p + 1), (byte)(10 * p + 2), (byte)255 },
            _ => new[] { (byte)(10 * p), (byte)(10 * p + 1), (byte)(10 * p + 2), (byte)(10 * p + 3) },
        };
        Assert.Equal((2, 2), (w, h));
        // Expected order 3, 4, 1, 2: the bottom row comes first; grey fills r, g and b and missing
        // alpha becomes 255.
        Assert.Equal(new[] { 3, 4, 1, 2 }.SelectMany(Pixel), rgba);
    }

    // Rows filtered with None, Sub, Up, Average and Paeth in turn read as the stand-in's own decoder
    // (StbImageSharp) reads them.
    [Fact]
    public void Png_OsFiltrosDasLinhasSaoDesfeitos()
    {
        // Fixed seed so the random rows are the same on every run.
        var r = new System.Random(7);
        var px = new byte[5][];
        var linhas = new List<byte>();
        for (int y = 0; y < 5; y++)
        {
            px[y] = new byte[16];
            r.NextBytes(px[y]);
            // The filter type equals the row index, so rows 0 to 4 use None, Sub, Up, Average and
            // Paeth.
            linhas.Add((byte)y);
            for (int i = 0; i < 16; i++)
            {
                // a is the same channel one pixel (4 bytes) left, b the byte above, c above-left;
                // each is 0 past the left or top edge.
                int a = i < 4 ? 0 : px[y][i - 4], b = y == 0 ? 0 : px[y - 1][i], c = i < 4 || y == 0 ? 0 : px[y - 1][i - 4];
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                int previsto = y switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, _ => pa <= pb && pa <= pc ? a : pb <= pc ? b : c };
                // The stored byte is the pixel minus the prediction, wrapped modulo 256.
                linhas.Add((byte)(px[y][i] - previsto));
            }
        }
        var png = Imagem(4, 5, 6, linhas.ToArray());
        Assert.True(Png.Ler(png, out var rgba, out _, out _));
        var lida = new Texture2D(2, 2);
        Assert.True(ImageConversion.LoadImage(lida, png));
        Assert.Equal(lida.GetPixels32().SelectMany(c => new[] { c.r, c.g, c.b, c.a }), rgba);
    }

    [Theory]
    [InlineData("paleta")]
    [InlineData("tRNS")]
    [InlineData("16 bits")]
    [InlineData("entrelacada")]
    [InlineData("filtro 5")]
    [InlineData("curta")]
    [InlineData("nao e png")]
    public void Png_RecusaOQueNaoLe(string defeito)
    {
        // A 1x2 grey-alpha image, two rows of filter byte plus 3 bytes; "filtro 5" puts a filter
        // type above 4 on the first row.
        var linhas = new byte[] { (byte)(defeito == "filtro 5" ? 5 : 0), 1, 2, 3, 0, 4, 5, 6 };
        var png = defeito switch
        {
            "paleta" => Imagem(1, 2, 3, linhas, extra: "PLTE"),
            "tRNS" => Imagem(1, 2, 2, linhas, extra: "tRNS"),
            "16 bits" => Imagem(1, 2, 2, linhas, bits: 16),
            "entrelacada" => Imagem(1, 2, 2, linhas, entrelace: 1),
            "curta" => Imagem(1, 2, 2, linhas[..6]),
            "nao e png" => Encoding.ASCII.GetBytes(new string('x', 64)),
            _ => Imagem(1, 2, 2, linhas),
        };
        // The same image without the fault reads, so each failure comes only from its fault.
        Assert.True(Png.Ler(Imagem(1, 2, 2, new byte[] { 0, 1, 2, 3, 0, 4, 5, 6 }), out _, out _, out _));
        Assert.False(Png.Ler(png, out var rgba, out _, out _));
        // On failure the output pixels are null.
        Assert.Null(rgba);
    }
}

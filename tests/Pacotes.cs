// Packages (.fmcloth) made by code for the tests: info.txt, cor.png (also as miniatura.png) and
// parte_0.bin in the layout Pacote.Ler reads, boxes each skinned to one bone, already in the
// avatar's space (espaco=fm).
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ManagerSuite.Tests;

internal static class Pacotes
{
    private static readonly int[] Faces = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

    /// <summary>A shirt over the stand-in avatar's spine boxes, a little larger.</summary>
    internal static void Tronco(string arquivo, string origem) => Gravar(arquivo, $"peca=tronco\norigem={origem}\nespaco=fm",
        ("Character_Spine", 0, 1.12f, 0, .36f, .18f, .22f), ("Character_Spine1", 0, 1.27f, 0, .38f, .18f, .24f), ("Character_Spine2", 0, 1.42f, 0, .42f, .18f, .24f));

    /// <summary>Hair or beard: a box of cards, then a cap box (touca_tri=12), tinted by the editor's colour.</summary>
    internal static void Fio(string arquivo, string peca, float y) => Gravar(arquivo, $"peca={peca}\norigem=teste_{peca}\nespaco=fm\ntingir=1\ntouca_tri=12",
        ("Character_Head", 0, y, 0, .22f, .08f, .24f), ("Character_Head", 0, y - .01f, 0, .2f, .04f, .22f));

    /// <summary>The hair and beard list of wardrobe/hair/, read once when the registries are first prepared.</summary>
    internal static void Fios(string roupas)
    {
        Fio(Path.Combine(roupas, "hair", "teste_cabelo.fmcloth"), "cabelo", 1.84f);
        Fio(Path.Combine(roupas, "hair", "teste_barba.fmcloth"), "barba", 1.63f);
        File.WriteAllText(Path.Combine(roupas, "hair", "list.txt"), "cabelo|teste_cabelo.fmcloth|Teste\nbarba|teste_barba.fmcloth|Teste\n");
    }

    /// <summary>
    /// The loose pieces of wardrobe/pieces/, read when the registry is first prepared: a top, a bottom
    /// and shoes, and two left out (a hat; a package without info.txt).
    /// </summary>
    internal static void Soltas(string roupas)
    {
        var pasta = Path.Combine(roupas, "pieces");
        Gravar(Path.Combine(pasta, "camisa_solta.fmcloth"), "solta=top\norigem=teste_top\nespaco=fm", ("Character_Spine1", 0, 1.27f, 0, .42f, .5f, .26f));
        Gravar(Path.Combine(pasta, "bottom_1.fmcloth"), "solta=calca\norigem=teste_calca\nespaco=fm",
            ("Character_LeftUpLeg", -.1f, .73f, 0, .16f, .46f, .16f), ("Character_RightUpLeg", .1f, .73f, 0, .16f, .46f, .16f));
        Gravar(Path.Combine(pasta, "shoe_1.fmcloth"), "solta=sapato\norigem=teste_sapato\nespaco=fm",
            ("Character_LeftFoot", -.1f, .04f, .05f, .12f, .1f, .28f), ("Character_RightFoot", .1f, .04f, .05f, .12f, .1f, .28f));
        Gravar(Path.Combine(pasta, "boina.fmcloth"), "solta=chapeu", ("Character_Head", 0, 1.8f, 0, .2f, .1f, .2f));
        using (ZipFile.Open(Path.Combine(pasta, "sem_info.fmcloth"), ZipArchiveMode.Create)) { }
    }

    internal static void Gravar(string arquivo, string info, params (string osso, float x, float y, float z, float w, float h, float d)[] caixas) =>
        Gravar(arquivo, info, Bin(caixas));

    internal static void Gravar(string arquivo, string info, byte[] bin)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
        File.Delete(arquivo);
        using var zip = ZipFile.Open(arquivo, ZipArchiveMode.Create);
        void Entrada(string nome, byte[] dados) { using var s = zip.CreateEntry(nome).Open(); s.Write(dados); }
        Entrada("info.txt", Encoding.UTF8.GetBytes(info + "\npartes=1\nparte_0=ancora:0,0,0\n"));
        var png = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WritePng(Enumerable.Repeat((byte)160, 4 * 4 * 4).ToArray(), 4, 4, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
        Entrada("cor.png", png.ToArray());
        Entrada("miniatura.png", png.ToArray());
        Entrada("parte_0.bin", bin);
    }

    // FMCL, counts, bone names, then per vertex position, normal, uv, four bone indices and weights.
    private static byte[] Bin((string osso, float x, float y, float z, float w, float h, float d)[] caixas)
    {
        var ossos = caixas.Select(c => c.osso).Distinct().ToList();
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int n = caixas.Length * 8;
        w.Write(Encoding.ASCII.GetBytes("FMCL")); w.Write(n); w.Write(caixas.Length * 12); w.Write(ossos.Count);
        foreach (var o in ossos) { w.Write((byte)o.Length); w.Write(Encoding.ASCII.GetBytes(o)); }
        foreach (var c in caixas)
            for (int i = 0; i < 8; i++) { w.Write(c.x + ((i & 1) - .5f) * c.w); w.Write(c.y + ((i >> 1 & 1) - .5f) * c.h); w.Write(c.z + ((i >> 2 & 1) - .5f) * c.d); }
        for (int i = 0; i < n; i++) { w.Write(0f); w.Write(0f); w.Write(1f); }
        for (int i = 0; i < n; i++) { w.Write(.5f); w.Write(.5f); }
        for (int k = 0; k < caixas.Length; k++) foreach (var f in Faces) w.Write(k * 8 + f);
        foreach (var c in caixas) for (int i = 0; i < 8; i++) w.Write(new byte[] { (byte)ossos.IndexOf(c.osso), 0, 0, 0 });
        for (int i = 0; i < n; i++) { w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f); }
        return ms.ToArray();
    }
}

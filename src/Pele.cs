/*
 * Skin tones, tattoos and mip chains. AlvoTom reads the linear RGB target of a game skin tone from
 * wardrobe/skin/skin.txt, one line per tone index (line 1 is tone 0): three numbers, "r g b" or
 * "r,g,b", invariant culture; a missing file, line or a malformed line gives null. PintarAtlas and
 * PintarSolta paint a copy of a readable cloth atlas: the atlas is a grid of Grade x Grade cells
 * (row 0 on top, as the game counts), and the chosen tattoo image is stretched over the skin cell
 * and laid over it by its alpha; PintarSolta first multiplies the whole copy by the tone gain in
 * linear space, since the copy serves only the skin material. Painted copies are kept in a small
 * cache (Guardada) and handed back to Tronco's list when they leave it. ComMipmaps builds, off the
 * frame thread, the RGBA32 chain Unity expects: every level down to 1x1, each a 2x2 box of the
 * one above. Inicio skips the IL2CPP array header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ManagerSuite;

// A pele do treinador: o tom do FM (pele.txt), as tatuagens pintadas no atlas e os mipmaps da
// decodificacao em segundo plano.
internal static class Pele
{
    /// <summary>
    /// The cloth atlas is cut into Grade columns by Grade rows. A 2048 atlas has 512-pixel cells;
    /// cell (1, 0) spans x 512..1023 and the top 512 rows.
    /// </summary>
    private const int Grade = 4;
    // Celula da pele nos pacotes de corpo inteiro; com a cabeca do FC, a cabeca fica na linha de
    // cima e a pele do corpo desce uma linha.
    private static readonly Vector2Int CelulaCorpo = new(0, 0), CelulaCorpoCabecaFc = new(0, 1);
    /// <summary>
    /// Painted copies Pele keeps, oldest first, with the atlas each came from; past MaxGuardadas
    /// the oldest leaves the cache.
    /// </summary>
    private static readonly List<(string Chave, Texture2D Atlas, Texture2D Pintada)> guardadas = new();
    private const int MaxGuardadas = 8;

    internal static bool Guardada(Texture2D t)
    {
        if (t == null) return false;
        foreach (var g in guardadas) if (g.Pintada == t) return true;
        return false;
    }

    // Tatuagem do corpo inteiro: a celula da pele depende de o pacote trazer a cabeca do FC.
    internal static Texture2D PintarAtlas(Texture2D atlas, string tatuagem, bool cabecaFc, StringBuilder log)
    {
        var c = cabecaFc ? CelulaCorpoCabecaFc : CelulaCorpo;
        return Pintar(atlas, tatuagem, c.x, c.y, null, null, 1, log);
    }

    /// <summary>
    /// Painting for a loose piece's skin material. pele2 is the second-skin offset in pixels of the
    /// full-size atlas, x right and y up like Pele2Uv; the package's colour texture is corReducao
    /// times smaller, so (600, 0) with corReducao 2 moves the cell 300 pixels right.
    /// </summary>
    internal static Texture2D PintarSolta(Texture2D atlas, string tatuagem, int col, int lin, Vector3? ganho, StringBuilder log, Vector2Int? pele2, int corReducao)
        => Pintar(atlas, tatuagem, col, lin, ganho, pele2, corReducao, log);

    private static Texture2D Pintar(Texture2D atlas, string tatuagem, int col, int lin, Vector3? ganho, Vector2Int? pele2, int reducao, StringBuilder log)
    {
        if (atlas == null || string.IsNullOrEmpty(tatuagem)) return null;
        string arq = ArquivoTat(tatuagem);
        if (!File.Exists(arq)) { log?.AppendLine($"  tatuagem: {arq} nao existe"); return null; }
        int w = atlas.width, h = atlas.height, cw = w / Grade, ch = h / Grade;
        reducao = Math.Max(1, reducao);
        int x0 = col * cw + (pele2?.x ?? 0) / reducao;
        int y0 = h - (lin + 1) * ch + (pele2?.y ?? 0) / reducao;   // linhas da textura de baixo para cima
        if (cw < 1 || ch < 1 || col < 0 || lin < 0 || x0 < 0 || y0 < 0 || x0 + cw > w || y0 + ch > h)
        { log?.AppendLine($"  tatuagem: celula ({col},{lin}) fora do atlas {w}x{h}"); return null; }
        if (!atlas.isReadable) { log?.AppendLine($"  tatuagem: atlas '{atlas.name}' nao legivel"); return null; }

        // The key names everything that shapes the result, the file's date included, so an edited
        // tattoo is painted again.
        string chave = string.Create(CultureInfo.InvariantCulture,
            $"{atlas.GetInstanceID()}|{arq}|{File.GetLastWriteTimeUtc(arq).Ticks}|{x0},{y0},{cw},{ch}|{ganho?.x:0.000},{ganho?.y:0.000},{ganho?.z:0.000}");
        Limpar();
        foreach (var g in guardadas)
            if (g.Chave == chave) { log?.AppendLine($"  tatuagem {Path.GetFileName(arq)}: pintura guardada"); return g.Pintada; }

        Color32[] tat = LerTat(arq, out int tw, out int th);
        if (tat == null) { log?.AppendLine($"  tatuagem: {arq} nao abriu"); return null; }
        var px = (Color32[])atlas.GetPixels32();
        if (ganho is Vector3 k) Tingir(px, k, atlas.isDataSRGB);
        Compor(px, w, x0, y0, cw, ch, tat, tw, th);

        var nova = new Texture2D(w, h, TextureFormat.RGBA32, atlas.mipmapCount > 1, !atlas.isDataSRGB)
        {
            name = "FMManagerSuite_tatuagem", wrapModeU = atlas.wrapModeU, wrapModeV = atlas.wrapModeV,
            filterMode = atlas.filterMode, anisoLevel = atlas.anisoLevel,
        };
        nova.SetPixels32(px);
        nova.Apply(true, false);
        guardadas.Add((chave, atlas, nova));
        while (guardadas.Count > MaxGuardadas) { Soltar(guardadas[0].Pintada); guardadas.RemoveAt(0); }
        log?.AppendLine($"  tatuagem {Path.GetFileName(arq)} pintada na celula ({col},{lin}) do atlas {w}x{h}" +
            (pele2 != null ? $", segunda pele ({x0},{y0})" : "") + (ganho != null ? ", com o tom" : ""));
        return nova;
    }

    /// <summary>
    /// Rostos.EscolhaTat names the tattoo by its file in roupas/tatuagens ("tat_3.png", on disk
    /// tattoo_3.png), by its number alone ("3") or by a full path.
    /// </summary>
    private static string ArquivoTat(string tat)
    {
        bool numero = true;
        foreach (char c in tat) numero &= c >= '0' && c <= '9';
        return Caminhos.C(Plugin.Pasta, "roupas", "tatuagens", numero ? "tat_" + tat + ".png" : tat);
    }

    // Pixels da tatuagem (linhas de baixo para cima), ou null se a imagem nao abrir.
    private static Color32[] LerTat(string arq, out int w, out int h)
    {
        w = h = 0;
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(arq))) return null;
            w = t.width; h = t.height;
            return t.GetPixels32();
        }
        finally { UnityEngine.Object.Destroy(t); }
    }

    /// <summary>
    /// Drops entries whose atlas or painting was destroyed; a painting whose atlas is gone can
    /// never be asked for again.
    /// </summary>
    private static void Limpar()
    {
        for (int i = guardadas.Count - 1; i >= 0; i--)
            if (guardadas[i].Atlas == null || guardadas[i].Pintada == null)
            {
                Soltar(guardadas[i].Pintada);
                guardadas.RemoveAt(i);
            }
    }

    // Textura que sai do cache: destruida se nenhum material vivo a usa; senao fica com a lista do
    // Tronco, que a destroi quando o material sumir (ja nao e Guardada).
    private static void Soltar(Texture2D t)
    {
        if (t != null && !Tronco.UsaTatuagem(t)) UnityEngine.Object.Destroy(t);
    }

    /// <summary>
    /// Multiplies every pixel by the linear gain through one table per channel. On an sRGB atlas
    /// the byte goes to linear, is scaled and comes back: 100 with gain 2 gives about 137.
    /// </summary>
    private static void Tingir(Color32[] px, Vector3 k, bool srgb)
    {
        var tab = new byte[3][];
        float[] ks = { k.x, k.y, k.z };
        for (int c = 0; c < 3; c++)
        {
            tab[c] = new byte[256];
            for (int b = 0; b < 256; b++)
            {
                float v = srgb ? Mathf.GammaToLinearSpace(b / 255f) * ks[c] : b / 255f * ks[c];
                tab[c][b] = (byte)Rapido.Arred(Rapido.Sat(srgb ? Mathf.LinearToGammaSpace(Math.Min(1f, v)) : v) * 255f);
            }
        }
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32(tab[0][px[i].r], tab[1][px[i].g], tab[2][px[i].b], px[i].a);
    }

    /// <summary>
    /// Stretches the tattoo over the cell (x0, y0, cw, ch) by bilinear sampling and lays it over
    /// the pixels by its alpha; the atlas alpha stays as it was.
    /// </summary>
    private static void Compor(Color32[] px, int w, int x0, int y0, int cw, int ch, Color32[] tat, int tw, int th)
    {
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < cw; x++)
            {
                float fx = (x + 0.5f) * tw / cw - 0.5f, fy = (y + 0.5f) * th / ch - 0.5f;
                int ax = Rapido.Clamp(Rapido.Piso(fx), 0, tw - 1), ay = Rapido.Clamp(Rapido.Piso(fy), 0, th - 1);
                int bx = Math.Min(ax + 1, tw - 1), by = Math.Min(ay + 1, th - 1);
                float tx = Rapido.Sat(fx - ax), ty = Rapido.Sat(fy - ay);
                Color c = Color.Lerp(Color.Lerp(tat[ay * tw + ax], tat[ay * tw + bx], tx),
                                     Color.Lerp(tat[by * tw + ax], tat[by * tw + bx], tx), ty);
                if (c.a <= 0.002f) continue;
                int i = (y0 + y) * w + x0 + x;
                Color f = px[i];
                px[i] = new Color(c.r * c.a + f.r * (1f - c.a), c.g * c.a + f.g * (1f - c.a), c.b * c.a + f.b * (1f - c.a), f.a);
            }
    }

    /// <summary>
    /// Linear RGB target of the game's skin tone tom, from line tom + 1 of pele.txt. An empty or
    /// absent line is a missing tone; anything but three finite non-negative numbers is logged as
    /// malformed. Both give null, and so does a missing file.
    /// </summary>
    internal static float[] AlvoTom(int tom)
    {
        string arq = Caminhos.C(Plugin.Pasta, "roupas", "pele", "pele.txt");
        if (tom < 0 || !File.Exists(arq)) return null;
        string[] linhas = File.ReadAllLines(arq);
        if (tom >= linhas.Length || string.IsNullOrWhiteSpace(linhas[tom])) return null;
        string[] p = linhas[tom].Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var alvo = new float[3];
        bool ok = p.Length == 3;
        for (int i = 0; ok && i < 3; i++)
            ok = float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out alvo[i]) && float.IsFinite(alvo[i]) && alvo[i] >= 0f;
        if (ok) return alvo;
        Plugin.Registro.LogWarning($"pele: {arq} linha {tom + 1} malformada: '{linhas[tom]}' (esperado: r g b lineares)");
        return null;
    }

    /// <summary>
    /// Level 0 as given (rows bottom-up, as Png.Ler returns them), then each level at half size,
    /// floored and at least 1, averaging 2x2 texels with rounding; an odd last row or column is
    /// dropped and a side of 1 repeats its texel. Uses no Unity call: it runs on a worker thread.
    /// </summary>
    internal static byte[] ComMipmaps(byte[] rgba, int w, int h)
    {
        if (rgba == null || w <= 0 || h <= 0 || rgba.Length < (long)w * h * 4)
            throw new ArgumentException($"mipmaps: {rgba?.Length ?? 0} bytes para {w}x{h}");
        var tudo = new byte[TamanhoComMipmaps(w, h)];
        Buffer.BlockCopy(rgba, 0, tudo, 0, w * h * 4);
        int de = 0, para = w * h * 4, lw = w, lh = h;
        for (int n = 1; n < Niveis(w, h); n++)
        {
            int nw = Math.Max(1, lw >> 1), nh = Math.Max(1, lh >> 1);
            for (int y = 0; y < nh; y++)
            {
                int l0 = de + Math.Min(lh - 1, y * 2) * lw * 4, l1 = de + Math.Min(lh - 1, y * 2 + 1) * lw * 4;
                for (int x = 0; x < nw; x++)
                {
                    int c0 = Math.Min(lw - 1, x * 2) * 4, c1 = Math.Min(lw - 1, x * 2 + 1) * 4, o = para + (y * nw + x) * 4;
                    for (int c = 0; c < 4; c++)
                        tudo[o + c] = (byte)((tudo[l0 + c0 + c] + tudo[l0 + c1 + c] + tudo[l1 + c0 + c] + tudo[l1 + c1 + c] + 2) >> 2);
                }
            }
            de = para; para += nw * nh * 4; lw = nw; lh = nh;
        }
        return tudo;
    }

    // Niveis de uma textura com mipmaps no Unity: 1 + log2 do maior lado, arredondado para baixo.
    internal static int Niveis(int w, int h) => System.Numerics.BitOperations.Log2((uint)Math.Max(1, Math.Max(w, h))) + 1;

    /// <summary>
    /// Bytes of the RGBA32 chain: 5x3 has levels 5x3, 2x1 and 1x1, (15 + 2 + 1) * 4 = 72.
    /// </summary>
    internal static int TamanhoComMipmaps(int w, int h)
    {
        long total = 0;
        for (int n = 0; n < Niveis(w, h); n++) total += (long)Math.Max(1, w >> n) * Math.Max(1, h >> n) * 4;
        return checked((int)total);
    }

    // Elemento 0 de um array do Il2Cpp: depois do cabecalho de 4 palavras (classe, monitor,
    // limites, tamanho), 32 bytes em 64 bits.
    internal static IntPtr Inicio(IntPtr array) => array == IntPtr.Zero ? IntPtr.Zero : array + 4 * IntPtr.Size;
}

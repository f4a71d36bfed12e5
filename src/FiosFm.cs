/*
 * Turns a strand image into the textures a hair shader expects and builds that material from a
 * model's existing hair material. Texturas decodes the image and picks transparency thresholds
 * from its alpha spread. It remaps grey levels through quantile tables and writes a grey texture,
 * a colour/coverage texture whose mip levels keep level-0 coverage, and optionally a soft texture.
 * Results are cached per image array and options, and every call overwrites the shared summaries
 * UltimoCorte and UltimaCobertura. Criar combines Texturas, Relevo and Fluxo into the cloned
 * material.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;
namespace ManagerSuite;
internal static class FiosFm
{
    internal static Texture2D[] Texturas(byte[] png, bool srgbA = false, bool srgbB = false,
        bool semPontilhado = false, float neutra = 0f)
    {
        if (png == null) return null;
        // Tuple equality compares the array by reference, so equal bytes in another array miss the
        // cache. The float packs both options, e.g. semPontilhado with neutra 0.5 gives 6.
        var chave = (png, srgbA, srgbB, (semPontilhado ? 1f : 0f) + neutra * 10f);
        // An entry whose first texture was destroyed is rebuilt. A hit restores the matching
        // summary.
        if (prontas.TryGetValue(chave, out var pronta) && pronta != null && pronta[0] != null)
        {
            UltimoCorte = cortes.TryGetValue(chave, out var c) ? c : "";
            return pronta;
        }
        // 2x2 is a placeholder that LoadImage resizes. The decoded texture is destroyed once its
        // pixels are copied.
        var s = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
        if (!ImageConversion.LoadImage(s, png)) { Object.Destroy(s); return null; }
        var px = s.GetPixels32();
        int w = s.width, h = s.height;
        Object.Destroy(s);
        var hist = new int[256]; int n = 0;
        // Only clearly opaque pixels feed the grey histogram. Fewer than 100 of them later gives
        // identity curves.
        for (int i = 0; i < px.Length; i++) if (px[i].a > 128) { hist[px[i].r]++; n++; }
        var histAlpha = new int[256]; int nAlpha = 0;
        for (int i = 0; i < px.Length; i++) if (px[i].a > 8) { histAlpha[px[i].a]++; nAlpha++; }
        float lo = 0.35f, hi = 0.6f;
        // porVinte and porMeio are the alpha levels where the running count of pixels above alpha
        // 8 reaches 25% and 50%. E.g. 51 and 128 give lo 0.20 and hi about 0.50. With 100 or fewer
        // such pixels, 0.35 and 0.6 stay.
        if (nAlpha > 100)
        {
            int acc = 0, porVinte = -1, porMeio = -1;
            for (int i = 0; i < 256; i++)
            {
                acc += histAlpha[i];
                if (porVinte < 0 && acc >= nAlpha * 0.25f) porVinte = i;
                if (porMeio < 0 && acc >= nAlpha * 0.50f) porMeio = i;
            }
            lo = Rapido.Clamp(porVinte / 255f, 0.08f, 0.35f);
            // hi stays at least 0.10 above lo, so the dotted band never collapses to zero width in
            // Cobertura.
            hi = Rapido.Clamp(porMeio / 255f, lo + 0.10f, 0.60f);
        }
        UltimoCorte = $"transparencia: some abaixo de {lo:0.00}, pontilhada ate {hi:0.00}, solida acima";
        var fiel = new byte[256];
        var colR = new byte[256]; var colG = new byte[256];
        if (n < 100) for (int v = 0; v < 256; v++) fiel[v] = colR[v] = colG[v] = (byte)v;
        else
        {
            int acc = 0;
            for (int v = 0; v < 256; v++)
            {
                acc += hist[v];
                // q is the level's mid-rank among opaque pixels scaled to 0..20. A level spanning
                // 45%..50% gets q 9.5, halfway between entries 9 and 10. Clamping f to 19 keeps
                // f+1 inside the 21 entries.
                float q = (acc - hist[v] * 0.5f) / n * 20f;
                int f = Rapido.Clamp((int)q, 0, 19);
                float t = Rapido.Sat(q - f);
                fiel[v] = (byte)Rapido.Clamp(Rapido.Arred(Rapido.Lerp(QuantisFm[f], QuantisFm[f + 1], t)), 0, 255);
                colR[v] = (byte)Rapido.Clamp(Rapido.Arred(Rapido.Lerp(QuantisColR[f], QuantisColR[f + 1], t)), 0, 255);
                colG[v] = (byte)Rapido.Clamp(Rapido.Arred(Rapido.Lerp(QuantisColG[f], QuantisColG[f + 1], t)), 0, 255);
            }
        }
        // With neutra set, Fiel's ramp replaces the red curve and green is fixed at 255.
        if (neutra > 0f)
            for (int v = 0; v < 256; v++) { colR[v] = Fiel(v, neutra); colG[v] = 255; }
        var pxCraop = new Color32[px.Length];
        var pxCol = new Color32[px.Length];
        var pxSuave = neutra > 0f ? new Color32[px.Length] : null;
        byte corteAlto = (byte)Rapido.Clamp(Rapido.Arred(hi * 255f), 0, 255);
        for (int i = 0; i < px.Length; i++)
        {
            byte cinza = fiel[px[i].r];
            // Red holds the remapped grey and green is constant. Blue rises with grey from 91 at 0
            // to 190 at 255, and the source alpha is kept.
            pxCraop[i] = new Color32(cinza, 121, (byte)Rapido.Clamp(Rapido.Arred(0.390f * cinza + 91f), 0, 255), px[i].a);
            // Coverage goes in blue and alpha is always opaque. With semPontilhado, coverage
            // switches at the band midpoint, e.g. alpha 89.25 for lo 0.2 and hi 0.5.
            pxCol[i] = new Color32(colR[px[i].r], colG[px[i].r], semPontilhado
                ? (px[i].a >= (lo + hi) * 0.5f * 255 ? (byte)255 : (byte)0)
                : Cobertura(px[i].a, lo, hi), 255);
            // Alpha survives only below the upper threshold; solid pixels get 0.
            if (pxSuave != null) pxSuave[i] = new Color32(colR[px[i].r], 255, px[i].a < corteAlto ? px[i].a : (byte)0, 255);
        }
        // The last constructor argument means linear, so the default false flags make the textures
        // linear.
        var craop = new Texture2D(w, h, TextureFormat.RGBA32, true, !srgbA) { name = "FMManagerSuite_fios_craop" };
        craop.wrapMode = TextureWrapMode.Clamp;
        // Apply(true) derives these mips with Unity's own filter, unlike the colour texture.
        craop.SetPixels32(pxCraop); craop.Apply(true);

        var col = new Texture2D(w, h, TextureFormat.RGBA32, true, !srgbB) { name = "FMManagerSuite_fios_col" };
        col.wrapMode = TextureWrapMode.Clamp;
        MipsComCobertura(col, pxCol, w, h);

        var vias = new Texture2D[3];
        vias[0] = craop; vias[1] = col;
        // Slot 2 stays null when neutra is 0.
        if (pxSuave != null)
        {
            var suave = new Texture2D(w, h, TextureFormat.RGBA32, true, !srgbB) { name = "FMManagerSuite_fios_suave" };
            suave.wrapMode = TextureWrapMode.Clamp;
            suave.SetPixels32(pxSuave); suave.Apply(true);
            vias[2] = suave;
        }
        prontas[chave] = vias;
        UltimoCorte += "; versoes reduzidas com a " + UltimaCobertura;
        cortes[chave] = UltimoCorte;
        return vias;
    }
    /// <summary>
    /// Gamma 1/2.2 ramp saturating at grey 2*max(8, neutra). With neutra 64, grey 128 gives 255 and
    /// grey 32 about 136.
    /// </summary>
    internal static byte Fiel(int cinza, float neutra)
        => (byte)Rapido.Clamp(Rapido.Arred(MathF.Pow(Rapido.Sat(cinza / (2f * Math.Max(8f, neutra))), 1f / 2.2f) * 255f), 0, 255);
    const float FaixaPontilhado = 0.2f;
    private static float Cobertura(Color32[] px, float esc)
    {
        // At esc 1, blue 51 (the top of the dotted band) counts as fully covered, so solid pixels
        // count 1 and dotted pixels a fraction. The result is mean coverage in 0..1.
        var soma = 0d; float k = esc / 51f;
        for (int v = 0; v < px.Length; v++) { float c = px[v].b * k; soma += c >= 1 ? 1 : c; }
        return (float)(soma / px.Length);
    }
    private static void MipsComCobertura(Texture2D t, Color32[] nivel0, int w, int h)
    {
        t.SetPixels32(nivel0, 0);
        // Cada nivel tem de ter a cobertura do nivel 0: o canal de cobertura sobe por escala unica.
        var frac0 = Cobertura(nivel0, 1f);
        var atual = nivel0; int aw = w, ah = h;
        var det = new System.Text.StringBuilder($"cobertura {frac0:0.000}");
        for (int n = 1; n < t.mipmapCount; n++)
        {
            // Rounded 2x2 box average of the previous unscaled level. On a side of length 1 the
            // clamped indices repeat the same texel.
            int nw = Math.Max(1, aw / 2), nh = Math.Max(1, ah / 2);
            var dst = new Color32[nw * nh];
            for (int y = 0; y < nh; y++) for (int x = 0; x < nw; x++)
            {
                int x0 = Math.Min(2 * x, aw - 1), x1 = Math.Min(2 * x + 1, aw - 1);
                int y0 = Math.Min(2 * y, ah - 1), y1 = Math.Min(2 * y + 1, ah - 1);
                var p00 = atual[y0 * aw + x0]; var p10 = atual[y0 * aw + x1];
                var p01 = atual[y1 * aw + x0]; var p11 = atual[y1 * aw + x1];
                dst[y * nw + x] = new Color32(
                    (byte)((p00.r + p10.r + p01.r + p11.r + 2) / 4),
                    (byte)((p00.g + p10.g + p01.g + p11.g + 2) / 4),
                    (byte)((p00.b + p10.b + p01.b + p11.b + 2) / 4),
                    (byte)((p00.a + p10.a + p01.a + p11.a + 2) / 4));
            }
            float esc = 1f;
            // A fully transparent level 0 has nothing to preserve, so levels stay unscaled.
            if (frac0 > 0f)
            {
                var bruta = Cobertura(dst, 1f);
                if (bruta < frac0)
                {
                    // Averaging thins coverage, so blue is scaled up. 14 bisection steps narrow
                    // 1..8 to about 0.0004. The upper end is kept so coverage reaches frac0,
                    // unless even 8 falls short.
                    float a = 1f, b = 8f;
                    for (int k = 0; k < 14; k++)
                    {
                        float m = (a + b) * 0.5f;
                        if (Cobertura(dst, m) < frac0) a = m; else b = m;
                    }
                    esc = b;
                    var escalada = new Color32[dst.Length];
                    for (int k = 0; k < dst.Length; k++)
                    {
                        var c = dst[k];
                        c.b = (byte)Math.Min(255, (int)(c.b * esc + 0.5f));
                        escalada[k] = c;
                    }
                    t.SetPixels32(escalada, n);
                }
                else t.SetPixels32(dst, n);
            }
            else t.SetPixels32(dst, n);
            if (n <= 3) det.Append($", nivel {n} x{esc:0.00}");
            // The next level averages the unscaled dst, so scales never compound.
            atual = dst; aw = nw; ah = nh;
        }
        // false stops Unity regenerating mips over the levels written above.
        t.Apply(false);
        UltimaCobertura = det.ToString();
    }
    /// <summary>
    /// Coverage is zero below lo, ramps 0..0.2 across the dotted band, then 0.2..1 above hi. Alpha
    /// at hi gives 51 and alpha 255 gives 255.
    /// </summary>
    private static byte Cobertura(byte alfa, float lo, float hi)
    {
        float v = alfa / 255f;
        float c;
        if (v < lo) c = 0f;
        else if (v < hi) c = (v - lo) / (hi - lo) * FaixaPontilhado;
        else c = FaixaPontilhado + (v - hi) / Math.Max(0.01f, 1f - hi) * 0.8f;
        return (byte)Rapido.Clamp(Rapido.Arred(c * 255f), 0, 255);
    }
    internal static string UltimoCorte = "", UltimaCobertura = "";
    static readonly Dictionary<ValueTuple<byte[], bool, bool, float>, string> cortes = new();
    static readonly float[] QuantisFm = { 0f, 71f, 82f, 99f, 123f, 148f, 162f, 170f, 175f, 181f, 189f, 197f, 203f, 206f, 206f, 208f, 211f, 214f, 214f, 222f, 239f };
    static readonly float[] QuantisColR = { 0f, 107f, 117f, 132f, 140f, 159f, 173f, 181f, 194f, 203f, 208f, 214f, 222f, 225f, 231f, 231f, 233f, 238f, 239f, 239f, 255f };
    static readonly float[] QuantisColG = { 0f, 21f, 28f, 36f, 44f, 66f, 81f, 97f, 113f, 130f, 143f, 154f, 166f, 179f, 190f, 195f, 200f, 203f, 207f, 211f, 255f };
    static readonly Dictionary<ValueTuple<byte[], bool, bool, float>, Texture2D[]> prontas = new();

    static Texture2D fluxo;
    /// <summary>
    /// Built once and reused. Unity's null check rebuilds it if destroyed.
    /// </summary>
    internal static Texture2D Fluxo() => fluxo != null ? fluxo : (fluxo = Medias.Lisa(new Color(0.5f, 0f, 0.5f, 1f), "FMManagerSuite_fluxo_fio"));
    internal static Texture Relevo(Pacote pac)
    {
        // Without a normal map in the package, or if decoding yields null, a flat constant texture
        // is used.
        var t = pac.NrmCartoes != null
            ? Tenis.Decodificada(pac.NrmCartoes, true, "FMManagerSuite_fios_nrm", TextureWrapMode.Clamp, true)
            : null;
        return t != null ? t : Medias.Lisa(new Color(1f, 0.5f, 0.5f, 0.5f), "FMManagerSuite_nrm_lisa"); // plano
    }
    /// <summary>
    /// Every failure, including exceptions, logs a reason and returns null.
    /// </summary>
    internal static Material Criar(Transform raizBoneco, Pacote pac, StringBuilder log)
    {
        try
        {
            if (!pac.Tingir)
            {
                log.AppendLine("  cabelo: fios do FM so para cabelo/barba com cor do FM (este tem cor propria)");
                return null;
            }
            bool ehModelo(Material m) => m != null && m.shader != null && m.shader.name == "FM/Character/Hair/HairLit";
            // The model-wide lookup comes first; the search under raizBoneco is the fallback.
            var hairLit = Fisica.MaterialDoModelo(ehModelo)
                ?? Cabelo.Achar(raizBoneco, ehModelo);
            if (hairLit == null) { log.AppendLine("  cabelo: material HairLit do FM nao encontrado"); return null; }
            var p = LutCabelo.DoFio(pac.Peca, out var det);
            if (p == null) { log.AppendLine($"  cabelo: LUT dos fios nao lida ({det})"); return null; }
            // Default options fill only slots 0 and 1, and the stretched image is preferred.
            var st = Texturas(pac.Esticada ?? pac.Png);
            if (st == null) { log.AppendLine("  cabelo: textura dos fios nao abriu"); return null; }
            // The clone keeps every property of the found material except those set below.
            var nm = new Material(hairLit) { name = "FMManagerSuite_Cabelo_fm" };
            nm.SetTexture("_BaseMap", st[0]);
            nm.SetTexture("_ColorizedMap", st[1]);
            nm.SetTexture("_LUT", p.LutF);
            nm.SetFloat("_LUTAssetPicker", p.AssetF);
            nm.SetFloat("_LUTSlicePicker", p.SliceF);
            nm.SetFloat("_LUTSaturation", p.SatF);
            nm.SetFloat("_LUTBrightness", p.BriF);
            nm.SetFloat("_UseColorizerMap", 1f);
            nm.EnableKeyword("FM_USE_COLORIZER");
            nm.SetFloat("FM_USE_DITHER", 1f);
            nm.EnableKeyword("FM_USE_DITHER");
            nm.SetTexture("_BumpMap", Relevo(pac));
            nm.SetTexture("_TangentMap", Fluxo());
            nm.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            // 2450 is Unity's AlphaTest queue.
            nm.renderQueue = 2450;
            log.AppendLine($"  cabelo: fios com o shader de cabelo do FM (a partir de '{hairLit.name}'; LUT '{p.LutF.name}' asset {p.AssetF:0.00} fatia {p.SliceF:0.00})");
            return nm;
        }
        catch (Exception e) { log.AppendLine($"  cabelo: fios do FM falharam ({e.Message})"); return null; }
    }
    /// <summary>
    /// n must have v's length.
    /// </summary>
    internal static Vector4[] Tangentes(Vector3[] v, Vector3[] n, Vector3 coroa)
    {
        var t = new Vector4[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            var normal = n[i];
            var d = v[i] - coroa;
            // Dropping the normal component leaves the radial direction in the surface plane.
            // Normal up and offset (1,1,0) give d (1,0,0) and tangent (0,0,-1), running around
            // coroa.
            d -= normal * Vector3.Dot(d, normal);
            // A vertex lying along its normal from coroa has no radial direction, so projected
            // world-down is used.
            if (d.sqrMagnitude < 1e-10f) d = Vector3.down - normal * Vector3.Dot(Vector3.down, normal);
            d = Cabelo.Unitario(d);
            var b = Cabelo.Unitario(Vector3.Cross(normal, d));
            t[i] = new Vector4(b.x, b.y, b.z, 1f);
        }
        return t;
    }
}

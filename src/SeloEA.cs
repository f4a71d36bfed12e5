/*
 * Stamps a badge image into the lower right corner of a Texture2D and then uploads the texture to
 * the GPU. Carregar decodes the PNG embedded in the assembly once and caches its pixels in selo,
 * recording a failure in falhou so it is not retried. Aplicar, on the main thread, runs Desenhar,
 * which scales the badge bilinearly and alpha-composites it into a copy of the texture's pixels.
 * Apply always follows, whether the drawing worked or not.
 */
using System;
using System.IO;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;

namespace ManagerSuite;

// Selo da EA no canto de baixo a direita de cada textura que passa pelo Aplicar.
internal static class SeloEA
{
    /// <summary>
    /// Both fractions apply to the shorter texture side; e.g. a 1024x512 texture gives 512 * 0.26 =
    /// 133.12 and 512 * 0.03 = 15.36 before Rapido.Arred makes them integers.
    /// </summary>
    private const float Tamanho = 0.26f;   // lado do selo como fracao do menor lado da textura
    private const float Margem = 0.03f;

    // Pixels do selo, carregados uma vez.
    private static Color32[] selo;
    /// <summary>
    /// Taken from the badge width and also used below as its row stride, so the badge image must be
    /// square.
    /// </summary>
    private static int ladoSelo;
    /// <summary>
    /// Once set, every later call skips the badge without reading the resource again.
    /// </summary>
    private static bool falhou;

    private static bool Carregar()
    {
        if (selo != null)
        {
            return true;
        }
        if (falhou)
        {
            return false;
        }
        try
        {
            using var stream = typeof(SeloEA).Assembly.GetManifestResourceStream("ManagerSuite.ea_badge.png");
            if (stream == null)
            {
                throw new Exception("recurso ea_badge.png nao encontrado na DLL");
            }
            using var ms = new MemoryStream();
            stream.CopyTo(ms);

            // LoadImage replaces the 2x2 size with the decoded image's own dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, ms.ToArray()))
            {
                throw new Exception("ea_badge.png invalido");
            }
            selo = tex.GetPixels32();
            ladoSelo = tex.width;
            // Only the pixel array is kept, so the temporary texture is destroyed to release its
            // native memory.
            UnityEngine.Object.Destroy(tex);
            return true;
        }
        catch (Exception e)
        {
            falhou = true;
            Plugin.Registro.LogWarning($"selo EA: {e.Message}");
            return false;
        }
    }

    // Encosta o selo no canto da textura. Chamador na thread principal. Nunca quebra o
    // mod: se o selo der erro, a textura sai sem ele e o chamador segue. Apply no fim:
    // sem ele a textura nova nao sobe pra GPU.
    internal static void Aplicar(Texture2D tex)
    {
        if (tex == null)
        {
            return;
        }
        try
        {
            Desenhar(tex);
        }
        finally
        {
            try
            {
                // Runs in finally so the texture reaches the GPU whether or not the badge was
                // drawn; makeNoLongerReadable releases the CPU-side copy after the upload.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            catch
            {
                // Falha no Apply e ignorada: a textura segue como esta.
            }
        }
    }

    private static void Desenhar(Texture2D tex)
    {
        if (!Carregar())
        {
            return;
        }
        try
        {
            int w = tex.width;
            int h = tex.height;
            // At least 12 pixels, so a tiny texture gets either a visible badge or, if that does
            // not fit, none.
            int lado = Math.Max(12, Rapido.Arred(Math.Min(w, h) * Tamanho));
            int margem = Rapido.Arred(Math.Min(w, h) * Margem);
            // Continuing the 1024x512 example, if Arred yields 133 and 15, then ox = 1024 - 133 -
            // 15 = 876 and oy = 15.
            int ox = w - lado - margem; // canto da esquerda do selo
            int oy = margem;            // canto de baixo: Unity le a textura de baixo pra cima

            // The badge is skipped rather than clipped; e.g. a 10x10 texture gets side 12, so ox =
            // 10 - 12 - margem is negative.
            if (ox < 0 || oy + lado > h)
            {
                return;
            }

            // Works on a full copy written back once by SetPixels32; an unreadable texture throws
            // here and is only logged below.
            var pix = tex.GetPixels32();

            // Selo reamostrado pro tamanho final com interpolacao bilinear.
            for (int sy = 0; sy < lado; sy++)
            {
                for (int sx = 0; sx < lado; sx++)
                {
                    // Maps the centre of destination pixel sx into badge coordinates; e.g. a
                    // 256-pixel badge drawn at 128 gives fx = 0.5 * 2 - 0.5 = 0.5 for sx 0,
                    // blending badge columns 0 and 1 equally.
                    float fx = (sx + 0.5f) * ladoSelo / lado - 0.5f;
                    float fy = (sy + 0.5f) * ladoSelo / lado - 0.5f;
                    int ax = Rapido.Clamp((int)fx, 0, ladoSelo - 1);
                    int ay = Rapido.Clamp((int)fy, 0, ladoSelo - 1);
                    // Neighbours clamp to the last column and row, so the edge pixels repeat
                    // instead of reading past the array.
                    int bx = Math.Min(ax + 1, ladoSelo - 1);
                    int by = Math.Min(ay + 1, ladoSelo - 1);
                    float tx = Rapido.Sat(fx - ax);
                    float ty = Rapido.Sat(fy - ay);
                    Color c = Color.Lerp(Color.Lerp(selo[ay * ladoSelo + ax], selo[ay * ladoSelo + bx], tx),
                                         Color.Lerp(selo[by * ladoSelo + ax], selo[by * ladoSelo + bx], tx), ty);
                    // Nearly transparent samples leave the texture pixel untouched.
                    if (c.a <= 0.002f)
                    {
                        continue;
                    }
                    int i = (oy + sy) * w + ox + sx;
                    // Composicao alfa do selo por cima do pixel da textura.
                    Color fundo = pix[i];
                    // Over operator on non-premultiplied colours; e.g. badge alpha 0.5 over an
                    // opaque pixel gives aOut 1 and a colour halfway between badge and background.
                    float aOut = c.a + fundo.a * (1f - c.a);
                    Color saida = aOut <= 0f
                        ? Color.clear
                        : new Color(
                            (c.r * c.a + fundo.r * fundo.a * (1f - c.a)) / aOut,
                            (c.g * c.a + fundo.g * fundo.a * (1f - c.a)) / aOut,
                            (c.b * c.a + fundo.b * fundo.a * (1f - c.a)) / aOut,
                            aOut);
                    pix[i] = saida;
                }
            }
            // The pixels reach the GPU only when Aplicar calls Apply afterwards.
            tex.SetPixels32(pix);
        }
        catch (Exception e)
        {
            // The error is logged with the texture name and swallowed; since SetPixels32 is the
            // last step, a failure leaves the texture's pixels as they were.
            Plugin.Registro.LogWarning($"selo EA: {tex.name}: {e.Message}");
        }
    }
}

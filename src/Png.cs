/*
 * Decodes a PNG byte array into an RGBA buffer in three passes. The first walks the chunks,
 * reading header fields, concatenating all IDAT data and refusing palette and transparency chunks.
 * The second inflates that data with a zlib stream into one buffer of rows, each prefixed by a
 * filter byte. The third undoes each row's filter in place and expands every pixel to four bytes.
 * Any unsupported format, short data or exception makes Ler return false with rgba null.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ManagerSuite;

// Minimal PNG reader: 8-bit, non-interlaced gray, gray+alpha, RGB or RGBA without palette.
//  The RGBA result has its rows bottom-up, as Unity textures expect.
internal static class Png
{
    internal static bool Ler(byte[] png, out byte[] rgba, out int w, out int h)
    {
        rgba = null;
        w = h = 0;
        try
        {
            // 33 bytes is the smallest input that can hold the 8-byte signature plus a full IHDR
            // chunk (13 data bytes inside 12 bytes of length, type and CRC); only the first four
            // signature bytes are compared.
            if (png == null || png.Length < 33 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71)
            {
                return false;
            }
            int pos = 8;
            int profundidade = 0;
            int tipoCor = -1;
            int entrelace = 0;
            using (var idat = new MemoryStream())
            {
                // Every chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte
                // CRC, hence the 12 bytes of framing in each bound check.
                while (pos + 12 <= png.Length)
                {
                    int tam = png[pos] << 24 | png[pos + 1] << 16 | png[pos + 2] << 8 | png[pos + 3];
                    // A length with its top bit set comes out negative after the shifts; that, or
                    // a chunk running past the end, aborts the decode.
                    if (tam < 0 || pos + 12 + tam > png.Length)
                    {
                        return false;
                    }
                    int t = pos + 4;
                    var tipo = new string(new[] { (char)png[t], (char)png[t + 1], (char)png[t + 2], (char)png[t + 3] });
                    int ini = pos + 8;
                    if (tipo == "IHDR")
                    {
                        w = png[ini] << 24 | png[ini + 1] << 16 | png[ini + 2] << 8 | png[ini + 3];
                        h = png[ini + 4] << 24 | png[ini + 5] << 16 | png[ini + 6] << 8 | png[ini + 7];
                        profundidade = png[ini + 8];
                        tipoCor = png[ini + 9];
                        // Header bytes 10 and 11 (compression and filter method) are not read;
                        // byte 12 is the interlace method.
                        entrelace = png[ini + 12];
                    }
                    else if (tipo == "IDAT")
                    {
                        // IDAT chunks are appended in file order because the compressed stream may
                        // be split across several of them.
                        idat.Write(png, ini, tam);
                    }
                    else if (tipo == "tRNS" || tipo == "PLTE")
                    {
                        // Palette and transparency chunks are refused outright, so an RGB image
                        // carrying a tRNS colour key fails rather than losing its transparency.
                        return false;
                    }
                    else if (tipo == "IEND")
                    {
                        // Bytes after IEND are ignored; a file without IEND ends once no complete
                        // chunk framing remains.
                        break;
                    }
                    pos += 12 + tam;
                }
                // A file with no IHDR leaves w at 0 and fails here. The 8192 cap bounds the
                // buffers: the largest raw buffer, 8192 RGBA rows of 32769 bytes, is about 268 MB.
                if (w <= 0 || h <= 0 || w > 8192 || h > 8192 || profundidade != 8 || entrelace != 0)
                {
                    return false;
                }
                // At depth 8, colour types 0, 2, 4 and 6 map to 1, 3, 2 and 4 bytes per pixel;
                // type 3 (palette) and any other value give 0 and are rejected.
                int canais = tipoCor switch
                {
                    0 => 1,
                    2 => 3,
                    4 => 2,
                    6 => 4,
                    _ => 0,
                };
                if (canais == 0)
                {
                    return false;
                }
                int linha = w * canais;
                // Each scanline carries one leading filter-type byte, so a 10-pixel-wide RGB image
                // needs (30 + 1) × h bytes.
                var bruto = new byte[(linha + 1) * h];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int lidos = 0;
                    int n;
                    // Reading loops because a single Read may return fewer bytes than asked. Fewer
                    // bytes than the header promises fail the decode, and any extra decompressed
                    // data is left unread.
                    while (lidos < bruto.Length && (n = z.Read(bruto, lidos, bruto.Length - lidos)) > 0)
                    {
                        lidos += n;
                    }
                    if (lidos != bruto.Length)
                    {
                        return false;
                    }
                }
                // Filters are undone in place from the top down, so the row above is already
                // decoded when the current row refers to it.
                for (int y = 0; y < h; y++)
                {
                    int atual = y * (linha + 1);
                    int filtro = bruto[atual];
                    atual++;
                    // For y = 0 this index is negative; every filter below reads it only when y >
                    // 0.
                    int acima = atual - (linha + 1);
                    switch (filtro)
                    {
                        case 0:
                            break;
                        case 1:
                            // The byte cast wraps each sum modulo 256, as every PNG filter
                            // requires. For Sub, the first pixel's bytes have no left neighbour
                            // and stay as they are, which is why the loop starts at canais.
                            for (int i = canais; i < linha; i++)
                            {
                                bruto[atual + i] = (byte)(bruto[atual + i] + bruto[atual + i - canais]);
                            }
                            break;
                        case 2:
                            // On the first row, Up would add zero, so the row is left unchanged.
                            if (y > 0)
                            {
                                for (int i = 0; i < linha; i++)
                                {
                                    bruto[atual + i] = (byte)(bruto[atual + i] + bruto[acima + i]);
                                }
                            }
                            break;
                        case 3:
                            for (int i = 0; i < linha; i++)
                            {
                                int esq = i < canais ? 0 : bruto[atual + i - canais];
                                int cima = y <= 0 ? 0 : bruto[acima + i];
                                // Average adds the floor of (left + above) / 2, counting missing
                                // neighbours as 0; left 100 and above 51 add 75.
                                bruto[atual + i] = (byte)(bruto[atual + i] + (esq + cima >> 1));
                            }
                            break;
                        case 4:
                            for (int i = 0; i < linha; i++)
                            {
                                int esq = i < canais ? 0 : bruto[atual + i - canais];
                                int cima = y <= 0 ? 0 : bruto[acima + i];
                                int diag = i < canais || y <= 0 ? 0 : bruto[acima + i - canais];
                                // Paeth adds whichever of left, above and upper-left is closest to
                                // p, preferring left and then above on ties. With left 10, above
                                // 20 and diag 15, p is 15 and the distances are 5, 5 and 0, so
                                // diag is added.
                                int p = esq + cima - diag;
                                int pa = Math.Abs(p - esq);
                                int pb = Math.Abs(p - cima);
                                int pc = Math.Abs(p - diag);
                                bruto[atual + i] = (byte)(bruto[atual + i] + (pa <= pb && pa <= pc ? esq : pb <= pc ? cima : diag));
                            }
                            break;
                        default:
                            // Filter types above 4 are invalid and reject the image.
                            return false;
                    }
                }
                rgba = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                {
                    int src = y * (linha + 1) + 1;
                    // Source row y lands at destination row h − 1 − y; in a 4-row image, source
                    // row 0 becomes row 3.
                    int dst = (h - 1 - y) * w * 4;
                    for (int x = 0; x < w; x++, dst += 4)
                    {
                        switch (canais)
                        {
                            case 4:
                                rgba[dst] = bruto[src];
                                rgba[dst + 1] = bruto[src + 1];
                                rgba[dst + 2] = bruto[src + 2];
                                rgba[dst + 3] = bruto[src + 3];
                                src += 4;
                                break;
                            case 3:
                                rgba[dst] = bruto[src];
                                rgba[dst + 1] = bruto[src + 1];
                                rgba[dst + 2] = bruto[src + 2];
                                rgba[dst + 3] = 255;
                                src += 3;
                                break;
                            case 2:
                                // Gray is copied into all three colour channels; input without
                                // alpha gets an opaque 255.
                                rgba[dst] = rgba[dst + 1] = rgba[dst + 2] = bruto[src];
                                rgba[dst + 3] = bruto[src + 1];
                                src += 2;
                                break;
                            default:
                                rgba[dst] = rgba[dst + 1] = rgba[dst + 2] = bruto[src];
                                rgba[dst + 3] = 255;
                                src++;
                                break;
                        }
                    }
                }
                return true;
            }
        }
        catch (Exception)
        {
            // Any exception, such as ZLibStream throwing on corrupt data, becomes a plain false
            // result.
            rgba = null;
            return false;
        }
    }
}

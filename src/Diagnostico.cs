/*
 * Writes a material's report to a folder of its own and saves its 2D textures beside it. Material
 * builds the report in one StringBuilder: name, shader, render queue, enabled keywords, then one
 * line per shader property with its value read according to its type. For each non-null texture
 * property it calls Textura, which writes the pixel file itself and adds only skip or error notes
 * to the same builder. The text file is written after every property has been visited, and Limpar
 * makes material and property names usable in paths.
 */
using System;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ManagerSuite;

internal static class Diagnostico
{
    // Despeja o material em disco para eu ler em arquivo, com tratamento, e nao
    // por uma parede de linhas no console
    internal static void Material(Material mat, string nome)
    {
        try
        {
            // Limpar runs first so that characters Path rejects in file names do not reach the
            // folder name. CreateDirectory does nothing if the folder already exists.
            string d = Caminhos.C(Plugin.Pasta, "dump", "material_" + Limpar(nome));
            Directory.CreateDirectory(d);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"material='{mat.name}' shader='{mat.shader.name}' renderQueue={mat.renderQueue}");
            Il2CppStringArray? kw = mat.shaderKeywords;
            // A null keyword array and an empty one both print "(nenhuma)". The cast gives
            // string.Join a managed array.
            sb.AppendLine("keywords ligadas: " + (kw == null || kw.Length == 0 ? "(nenhuma)" : string.Join(" ", (string[])kw)));

            Shader s = mat.shader;
            int n = s.GetPropertyCount();
            sb.AppendLine($"propriedades do shader: {n}");
            for (int i = 0; i < n; i++)
            {
                string pn = s.GetPropertyName(i);
                ShaderPropertyType tp = s.GetPropertyType(i);
                string v = "";
                // Each property has its own try, so a getter that throws only marks that property
                // as "erro ..." and the loop goes on to the next one.
                try
                {
                    // Property types with no case here leave v as the empty string, so their line
                    // still appears, with nothing after the equals sign.
                    switch (tp)
                    {
                        case ShaderPropertyType.Color:
                        {
                            Color c = mat.GetColor(pn);
                            v = $"({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})";
                            break;
                        }
                        case ShaderPropertyType.Vector:
                        {
                            Vector4 c = mat.GetVector(pn);
                            v = $"({c.x:0.###}, {c.y:0.###}, {c.z:0.###}, {c.w:0.###})";
                            break;
                        }
                        case ShaderPropertyType.Float:
                        // Range properties hold a float, so they share the Float read.
                        case ShaderPropertyType.Range:
                        {
                            float f = mat.GetFloat(pn);
                            v = f.ToString("0.####");
                            break;
                        }
                        case ShaderPropertyType.Int:
                        {
                            int inteiro = mat.GetInt(pn);
                            v = inteiro.ToString();
                            break;
                        }
                        case ShaderPropertyType.Texture:
                        {
                            Texture? t = mat.GetTexture(pn);
                            v = t == null ? "(nula)" : $"'{t.name}' {t.width}x{t.height} dim={t.dimension} fmt={t.graphicsFormat} mips={t.mipmapCount}";
                            if (t != null)
                            {
                                // Any note Textura adds lands in the report above this property's
                                // own line, because that line is appended only after the switch.
                                Textura(t, pn, d, sb);
                            }
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    v = "erro " + e.Message;
                }
                // The type name is left-aligned and padded to 8 columns, for example "Float   ",
                // so the property names line up.
                sb.AppendLine($"  {tp,-8} {pn} = {v}");
            }

            // UTF8Encoding(false) writes no byte order mark. A failure outside the per-property
            // try leaves no file and only the warning below.
            File.WriteAllText(Path.Combine(d, "material.txt"), sb.ToString(), new UTF8Encoding(false));
            Plugin.Registro.LogInfo($"material despejado em {d}");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"diagnostico do material: {e.Message}");
        }
    }

    private static void Textura(Texture t, string prop, string pasta, StringBuilder sb)
    {
        // Blit para uma RenderTexture e depois ReadPixels para uma Texture2D, de
        // modo que tambem uma textura sem leitura direta possa ser gravada
        RenderTexture? rt = null;
        RenderTexture? anterior = RenderTexture.active;
        try
        {
            // Each side is clamped to 1..512 on its own, with no regard to aspect ratio. For
            // example, 2048x1024 becomes 512x512 and a width of 0 becomes 1, and the Blit scales
            // the source to fit.
            int w = Math.Min(512, Math.Max(1, t.width));
            int h = Math.Min(512, Math.Max(1, t.height));
            // Each entry produces one export pass, where true means a linear target. With this
            // single entry the texture is read once, without sRGB conversion.
            bool[] caminhos = { true };
            foreach (bool linear in caminhos)
            {
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
                if (t.dimension == TextureDimension.Tex2D)
                {
                    Graphics.Blit(t, rt);
                }
                else
                {
                    // Cubemap e Texture2DArray/Volume nao cabem no Blit plano, que
                    // exigiria o shader auxiliar de cada dimensao
                    sb.AppendLine($"    (textura {prop} e {t.dimension}; ignorada no Blit)");
                    // No file is written for this property. The temporary target stays in rt and
                    // is released in the finally block.
                    continue;
                }

                // ReadPixels copies from the active render texture, so rt must be active first.
                // The previous one is restored in finally.
                RenderTexture.active = rt;
                Texture2D leitura = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                leitura.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                leitura.Apply();

                Il2CppStructArray<Color32> px = leitura.GetPixels32();
                // Pixels are stored as 4 bytes each (r, g, b, a) in the order GetPixels32 returns
                // them, starting from the bottom row. A 512x512 read gives 1,048,576 bytes.
                byte[] raw = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++)
                {
                    raw[i * 4] = px[i].r;
                    raw[i * 4 + 1] = px[i].g;
                    raw[i * 4 + 2] = px[i].b;
                    raw[i * 4 + 3] = px[i].a;
                }

                // O nome leva as dimensoes e o espaco de cor, que o .rgba nao guarda
                string sufixo = $"_{w}x{h}_{(linear ? "lin" : "srgb")}";
                // For example, property "_MainTex" at 512x512 becomes "_MainTex_512x512_lin.rgba".
                File.WriteAllBytes(Path.Combine(pasta, Limpar(prop) + sufixo + ".rgba"), raw);
                UnityEngine.Object.Destroy(leitura);
                RenderTexture.ReleaseTemporary(rt);
                // Setting rt to null after the release keeps the finally block from releasing it a
                // second time.
                rt = null;
            }
        }
        catch (Exception e)
        {
            sb.AppendLine($"    (erro ao exportar {prop}: {e.Message})");
        }
        finally
        {
            // This runs even after an exception, so the active render texture is always put back.
            RenderTexture.active = anterior;
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }

    /// <summary>
    /// Every invalid file-name character becomes '_'. After that, "(Clone)" is removed, "::"
    /// becomes '_' and spaces become '_'. For example, "Skin (Clone)" becomes "Skin " and then
    /// "Skin_".
    /// </summary>
    private static string Limpar(string s)
    {
        foreach (char invalido in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(invalido, '_');
        }
        return s.Replace("(Clone)", "").Replace("::", "_").Replace(' ', '_');
    }
}

/*
 * Reads a key=value settings file into a set of vertex adjustments and reshapes mesh vertices with
 * them. Ler builds an Ajuste from the file and bounds each numeric value through Rapido.Clamp.
 * Moldar then scales the vertex array about its bounding-box centre, shifts it, and pushes each
 * vertex along its normal. Colour, tint and relief are carried as data only, because Moldar reads
 * just scale, offset and thickness.
 */
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;
namespace ManagerSuite;
internal class Ajuste
{
    /// <summary>
    /// Moldar returns at once when this holds. Cor is part of the test even though Moldar never
    /// reads it.
    /// </summary>
    public bool Neutro => Cor == null && Mathf.Approximately(Escala, 1f) && Desloc == Vector3.zero && Mathf.Approximately(Espessura, 0f);
    public Color? Cor;
    public Color? Tinta;
    public float Escala = 1f;
    public float Espessura;
    public Vector3 Desloc;
    public bool Relevo = true;
    public static Ajuste Ler(string caminho)
    {
        var a = new Ajuste();
        if (!File.Exists(caminho))
            return a;
        // A missing file gives defaults. Later lines overwrite earlier ones with the same key, and
        // unknown keys are ignored.
        foreach (var bruta in File.ReadAllLines(caminho))
        {
            var l = bruta.Trim();
            if (l.Length == 0 || l[0] == '#' || l[0] == ';')
                continue;
            int igual = l.IndexOf('=');
            // Skips lines with no '=' and lines with an empty key such as "=1".
            if (igual <= 0) continue;
            var chave = l.Substring(0, igual).Trim().ToLowerInvariant();
            var valor = l.Substring(igual + 1).Trim();
            try
            {
                switch (chave)
                {
                    case "cor": a.Cor = Hex(valor); break;
                    case "escala": a.Escala = Rapido.Clamp(F(valor), 0.5f, 1.8f); break;
                    case "dx": a.Desloc.x = Rapido.Clamp(F(valor), -0.2f, 0.2f); break;
                    case "dy": a.Desloc.y = Rapido.Clamp(F(valor), -0.3f, 0.3f); break;
                    case "dz": a.Desloc.z = Rapido.Clamp(F(valor), -0.2f, 0.2f); break;
                    case "espessura": a.Espessura = Rapido.Clamp(F(valor), -0.03f, 0.05f); break;
                    // Only "0" or "nao", in any case, turns relief off; any other text, even
                    // empty, leaves it on.
                    case "relevo": a.Relevo = valor != "0" && !valor.Equals("nao", System.StringComparison.OrdinalIgnoreCase); break;
                }
            }
            catch (System.Exception e)
            {
                // A bad value skips just that line, and fields already read keep their values.
                Plugin.Registro.LogWarning($"ajuste: '{l}' ignorado ({e.Message})");
            }
        }
        return a;
    }
    /// <summary>
    /// Accepts a comma as the decimal separator, so "1,25" reads as 1.25. Invalid text throws, and
    /// Ler's catch handles it.
    /// </summary>
    private static float F(string s) => float.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
    private static Color Hex(string s)
    {
        s = s.TrimStart('#');
        // "#FF8000" gives (1, 0.502, 0, 1); alpha is always opaque.
        if (s.Length != 6) throw new System.FormatException("cor deve ser #RRGGBB");
        return new Color(Convert.ToInt32(s.Substring(0, 2), 16) / 255f, Convert.ToInt32(s.Substring(2, 2), 16) / 255f, Convert.ToInt32(s.Substring(4, 2), 16) / 255f, 1f);
    }
    public void Moldar(Vector3[] v, Vector3[] normais)
    {
        if (Neutro) return;
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = -min;
        foreach (var p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        var centro = (min + max) * 0.5f;
        for (int i = 0; i < v.Length; i++)
        {
            // Scales about the centre, then offsets: with x from 0 to 2 and Escala 1.5 the centre
            // is 1, so 2 becomes 2.5 before Desloc is added.
            var p = centro + (v[i] - centro) * Escala + Desloc;
            // Thickness moves each vertex along its unit normal. Vertices without a matching
            // normal are only scaled and shifted.
            if (Espessura != 0f && normais != null && i < normais.Length)
                p += normais[i].normalized * Espessura;
            v[i] = p;
        }
    }
}

/*
 * The kit logos the user chose, per save, and their placement on a garment mesh. For the shirt and
 * for the shorts, each of the three logos (LogosLugar.Escudo, Marca, Patro) has an image file, a
 * size in %, a height and a side in mm and a colour ("auto" or "#RRGGBB"). Calca says which garment
 * the editor works on; Atuais and Gravar read and write that garment's choice. Both garments live
 * in the save's logos.txt (Saves.Arquivo), read again when the save folder changes, and Gravar
 * has the avatar dressed again (Vigia.Chutar). Aplicar writes each worn logo's coordinates from
 * LogosLugar.Coordenadas into UV channels 2 to 4 of the mesh, and its texture, colour and an on
 * flag into the material (_Logo0.._Logo2, _Logo<i>Cor, _Logo<i>Ligada).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ManagerSuite;

internal static class Logos
{
    internal class Escolhas
    {
        public float[] Tamanho, Altura, Lado;
        public string[] Cor;
        // o arquivo de cada logo na pasta dela (null: nenhuma)
        public string[] Imagem;
        /// <summary>
        /// Size 100 %, centred on the garment's default spot, colour "auto", no image; both garments
        /// start the same, LogosLugar places them per garment.
        /// </summary>
        internal static Escolhas Padrao(bool calca) => new()
        {
            Tamanho = new[] { 100f, 100f, 100f },
            Altura = new float[3],
            Lado = new float[3],
            Cor = new[] { "auto", "auto", "auto" },
            Imagem = new string[3],
        };
    }

    /// <summary>
    /// First UV channel of the logo coordinates; channel 1 (uv2) is the skin recess mark.
    /// </summary>
    internal const int Canal = 2;
    // a peca que o editor mexe: false camisa, true calcao
    internal static bool Calca { get; set; }
    internal static string[] Nomes => LogosLugar.Nomes;
    // as escolhas da camisa [0] e da calca [1], do save 'lidas'
    private static readonly Escolhas[] partes = new Escolhas[2];
    private static string lidas;

    internal static Escolhas Atuais() => De(Calca);

    private static Escolhas De(bool calca)
    {
        Ler();
        return partes[calca ? 1 : 0];
    }

    // logos.txt: uma linha por peca e logo, "camisa|crest|arquivo.png|100|0|0|auto"
    private static void Ler()
    {
        if (partes[0] != null && lidas == Saves.Pasta) return;
        lidas = Saves.Pasta;
        partes[0] = Escolhas.Padrao(false);
        partes[1] = Escolhas.Padrao(true);
        var arq = Saves.Arquivo("logos.txt");
        try
        {
            if (!File.Exists(arq)) return;
            foreach (var linha in File.ReadAllLines(arq))
            {
                var c = linha.Split('|');
                int i = c.Length < 7 ? -1 : Array.IndexOf(Nomes, c[1]);
                if (i < 0 || (c[0] != "camisa" && c[0] != "calca")) continue;
                // a line whose size, height or side is not a number is skipped whole
                if (!float.TryParse(c[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tamanho)
                    || !float.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var altura)
                    || !float.TryParse(c[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var lado))
                { Plugin.Registro.LogWarning($"logos: {arq}: linha ignorada '{linha}'"); continue; }
                var e = partes[c[0] == "calca" ? 1 : 0];
                e.Imagem[i] = c[2].Length > 0 ? c[2] : null;
                e.Tamanho[i] = tamanho;
                e.Altura[i] = altura;
                e.Lado[i] = lado;
                e.Cor[i] = c[6];
            }
            Plugin.Registro.LogInfo($"logos: escolhas de {arq}");
        }
        catch (Exception e) { Plugin.Registro.LogWarning($"logos: {arq}: {e.Message}"); }
    }

    internal static void Gravar(Escolhas e)
    {
        Ler();
        partes[Calca ? 1 : 0] = e;
        var linhas = new List<string>();
        for (int p = 0; p < 2; p++)
            for (int i = 0; i < Nomes.Length; i++)
            {
                var x = partes[p];
                linhas.Add(string.Join("|", p == 1 ? "calca" : "camisa", Nomes[i], x.Imagem[i] ?? "",
                    x.Tamanho[i].ToString(CultureInfo.InvariantCulture), x.Altura[i].ToString(CultureInfo.InvariantCulture),
                    x.Lado[i].ToString(CultureInfo.InvariantCulture), x.Cor[i] ?? "auto"));
            }
        var arq = Saves.Arquivo("logos.txt");
        try { File.WriteAllLines(arq, linhas); }
        catch (Exception ex) { Plugin.Registro.LogWarning($"logos: {arq}: {ex.Message}"); }
        Vigia.Chutar();
    }

    /// <summary>
    /// Rest position of each bone by name, in the space of the character's meshes (from the bind
    /// poses of the game's own meshes); null for a bone no mesh has.
    /// </summary>
    internal static Func<string, Vector3?> Ossos(Transform raiz)
    {
        var (_, binds) = Tronco.BindsPorNome(raiz);
        return nome => binds.TryGetValue(nome, out var m) ? m.inverse.MultiplyPoint3x4(Vector3.zero) : null;
    }

    internal static void Aplicar(Mesh malha, Material mat, Vector3[] v, Vector3[] n, int proprios, Func<string, Vector3?> ossos, Pacote pac, bool calca, StringBuilder log)
    {
        var e = De(calca);
        var tex = new Texture2D[Nomes.Length];
        var usar = new bool[Nomes.Length];
        for (int i = 0; i < Nomes.Length; i++)
        {
            tex[i] = LogosGrade.Textura(i, e.Imagem[i]);
            usar[i] = tex[i] != null;
        }
        var idFc = LogosLugar.IdFc(Clube.Id);
        var coords = LogosLugar.Coordenadas(v, n, proprios, ossos, idFc, calca, usar, e.Tamanho, e.Altura, e.Lado, log);
        var postas = new List<string>();
        for (int i = 0; i < Nomes.Length; i++)
        {
            bool ok = coords != null && coords[i] != null;
            mat.SetFloat($"_Logo{i}Ligada", ok ? 1f : 0f);
            if (!ok) continue;
            malha.SetUVs(Canal + i, coords[i]);
            mat.SetTexture($"_Logo{i}", tex[i]);
            mat.SetColor($"_Logo{i}Cor", Cor(e.Cor[i], i, pac));
            postas.Add($"{Nomes[i]} {e.Imagem[i]}");
        }
        log?.AppendLine($"  logos ({(calca ? "calca" : "camisa")}, clube {idFc ?? "-"}): {(postas.Count > 0 ? string.Join(", ", postas) : "nenhuma")}");
    }

    // O escudo fica com as cores dele. "auto": quase preto numa peca clara, quase branco numa
    // escura, pela cor media do pacote (as duas metades da amostra "auto" do painel).
    private static Color Cor(string cor, int i, Pacote pac)
    {
        if (i == LogosLugar.Escudo) return Color.white;
        if (cor != null && cor.StartsWith("#") && ColorUtility.TryParseHtmlString(cor, out var c)) return c;
        var m = pac?.CorMedia ?? new Vector3(0.5f, 0.5f, 0.5f);
        return m.x * 0.299f + m.y * 0.587f + m.z * 0.114f > 0.5f ? new Color(0.08f, 0.08f, 0.09f) : new Color(0.95f, 0.95f, 0.95f);
    }
}

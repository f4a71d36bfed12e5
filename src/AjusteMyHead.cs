/*
 * Keeps per-piece position and size fits for hair, beard and glasses, plus two neck values, in a
 * pipe-separated text file cached in memory, and applies them to vertex arrays. Tabela loads the
 * file once per save folder (again after a read that failed). De looks up a fit, and Gravar
 * stores one and rewrites the whole file.
 * The neck properties read and write a reserved record through the same pair. AplicarTamanho and
 * AplicarPosicao transform vertices about their bounding-box centre and return a text label of
 * what was applied.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
namespace ManagerSuite;
internal static class AjusteMyHead
{
    private static Dictionary<string, Valores> tabela;
    private static string pastaLida;
    internal static string Cabelo;
    internal static string Barba;
    internal static string Oculos;
    internal static float DistanciaPadrao(string peca) => peca switch
    {
        "barba" => 1.0f,
        "oculos" => 1.5f,
        _ => 2.0f
    };
    private static string Arquivo => Saves.Arquivo("myhead_fit.txt");
    internal const float GolaForcaPadrao = 100f;
    internal const float GolaFaixaPadrao = 20f;
    /// <summary>
    /// Without a stored record the neck defaults to 100 and 20, and nothing is written until a
    /// setter runs.
    /// </summary>
    private static Valores Pescoco() => Tabela().TryGetValue("_pescoco", out var p)
        ? p
        : new Valores { Tamanho = GolaForcaPadrao, Altura = GolaFaixaPadrao };
    internal static float GolaForca
    {
        get => Pescoco().Tamanho;
        // Each setter reads the current record and writes a new one that keeps the other neck
        // value; strength is bounded to 0–100 here.
        set
        {
            var p = Pescoco();
            Gravar("_pescoco", new Valores { Tamanho = Math.Clamp(value, 0f, GolaForcaPadrao), Altura = p.Altura });
        }
    }
    internal static float GolaFaixa
    {
        get => Pescoco().Altura;
        set
        {
            var p = Pescoco();
            // Band width is bounded to 4–80.
            Gravar("_pescoco", new Valores { Tamanho = p.Tamanho, Altura = Math.Clamp(value, 4f, 80f) });
        }
    }
    private static Dictionary<string, Valores> Tabela()
    {
        // The cache is tied to the save folder, so switching folders reloads the file.
        if (tabela != null && pastaLida == Saves.Pasta)
            return tabela;
        pastaLida = Saves.Pasta;
        tabela = new Dictionary<string, Valores>();
        try
        {
            if (File.Exists(Arquivo))
                foreach (var linha in File.ReadAllLines(Arquivo))
                {
                    // Each line is
                    // key|Altura|Frente|Tamanho|Distancia|Lado|Largura|Inclinacao|Giro, the order
                    // Valores.Texto writes. At least five fields are needed, and trailing fields
                    // take defaults.
                    var p = linha.Split('|');
                    if (p.Length < 5 || p[0].Length == 0)
                        continue;
                    float Campo(int i, float padrao = 0f)
                    {
                        // Missing, unparsable, infinite or NaN fields fall back to the default.
                        if (i >= p.Length || !float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !float.IsFinite(v))
                            return padrao;
                        return v;
                    }
                    // Tamanho is bounded to 50–200 except in the neck record, where it holds the
                    // neck strength unbounded. Largura is always bounded to 50–200. A repeated key
                    // keeps its last line.
                    tabela[p[0]] = new Valores
                    {
                        Altura = Campo(1), Frente = Campo(2),
                        Tamanho = p[0] == "_pescoco" ? Campo(3, GolaForcaPadrao) : Math.Clamp(Campo(3, 100f), 50f, 200f),
                        Distancia = Campo(4), Lado = Campo(5),
                        Largura = Math.Clamp(Campo(6, 100f), 50f, 200f),
                        Inclinacao = Campo(7), Giro = Campo(8)
                    };
                }
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("myhead_fit: " + e.Message); pastaLida = null; }
        // After a read error the entries parsed so far are returned, but not kept as the folder's
        // table: the next call reads the file again.
        return tabela;
    }
    internal static string Chave(string peca) => "_" + peca;
    internal static Valores De(string origem, string peca)
    {
        if (origem == null || peca == null)
            return null;
        var t = Tabela();
        // The piece's own key wins over the origin key.
        if (t.TryGetValue(Chave(peca), out var v))
            return v;
        if (t.TryGetValue(origem, out var vOrigem))
        {
            // Primeira importação: copia o ajuste da chave de origem para a chave da peça.
            Gravar(Chave(peca), vOrigem);
            return vOrigem;
        }
        // Defaults are returned but not saved.
        return new Valores { Distancia = DistanciaPadrao(peca) };
    }
    internal static void Gravar(string origem, Valores v)
    {
        if (origem == null || v == null)
            return;
        // The in-memory table is updated even if writing fails. The whole table is rewritten on
        // every call from the field that Tabela has just filled, unless Tabela could not read the
        // file whole: then the file keeps the fits that were not read.
        Tabela()[origem] = v;
        if (pastaLida == null)
            return;
        try
        {
            var l = new List<string>();
            foreach (var kv in tabela)
                l.Add(kv.Key + "|" + kv.Value.Texto());
            File.WriteAllLines(Arquivo, l);
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("myhead_fit: " + e.Message); }
    }
    internal static bool Ajustavel(string peca) => peca == "cabelo" || peca == "barba" || peca == "oculos";
    /// <summary>Chave que muda quando a posição/tamanho do acessório muda.</summary>
    internal static string Assinatura(Pacote pac) => Vigia.CabecaExterna && pac != null && Ajustavel(pac.Peca)
        ? De(pac.Origem, pac.Peca)?.Texto() ?? "-"
        : "-";
    private static Vector3 Centro(Vector3[] v)
    {
        // Needs a non-empty array, and both callers check the length first.
        var min = v[0]; var max = v[0];
        foreach (var p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        return (min + max) * 0.5f;
    }
    /// <summary>Encolhe/engrossa a peça em torno do próprio centro.</summary>
    internal static string AplicarTamanho(Vector3[] v, Valores a)
    {
        // Skipped when both percentages are within 0.01 of 100.
        if (a == null || v.Length == 0 || (Math.Abs(a.Tamanho - 100f) < 0.01f && Math.Abs(a.Largura - 100f) < 0.01f))
            return "tamanho 100%";
        var f = a.Tamanho / 100f;
        // Tamanho 120 and Largura 90 give f = 1.2 and s = (1.08, 1.2, 1.2): width scales x by both
        // factors, while height and depth use size only.
        var s = new Vector3(f * a.Largura / 100f, f, f);
        var c = Centro(v);
        for (int i = 0; i < v.Length; i++)
            v[i] = c + Vector3.Scale(v[i] - c, s);
        return $"tamanho {a.Tamanho:0.#}%, largura {a.Largura:0.#}%";
    }
    internal static string AplicarPosicao(Vector3[] v, Valores a)
    {
        if (a == null || v.Length == 0 || (a.Altura == 0f && a.Frente == 0f && a.Lado == 0f && a.Inclinacao == 0f && a.Giro == 0f))
            return "posicao 0";
        // Offsets are stored in millimetres and divided by 1000, so Altura 5 raises the piece by
        // 0.005 units.
        var d = new Vector3(a.Lado / 1000f, a.Altura / 1000f, a.Frente / 1000f);
        // Inclinacao turns about x and Giro about z. The rotation is about the centre and comes
        // before the offset, so it does not move the centre.
        var r = Quaternion.Euler(a.Inclinacao, 0f, a.Giro);
        var c = Centro(v);
        for (int i = 0; i < v.Length; i++)
            v[i] = c + r * (v[i] - c) + d;
        return $"altura {a.Altura:0.#} mm, frente {a.Frente:0.#} mm, lado {a.Lado:0.#} mm, inclinacao {a.Inclinacao:0.#}, giro {a.Giro:0.#}";
    }
    internal class Valores
    {
        /// <summary>
        /// Tamanho and Largura are percentages, with 100 meaning unchanged.
        /// </summary>
        public float Altura, Frente, Tamanho = 100f, Distancia, Lado, Largura = 100f, Inclinacao, Giro;
        /// <summary>
        /// Writes the eight fields in the order Tabela parses, rounded to two decimals in invariant
        /// culture, so a save and reload can lose precision.
        /// </summary>
        public string Texto() => string.Join("|", new[] { Altura, Frente, Tamanho, Distancia, Lado, Largura, Inclinacao, Giro }.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
    }
}

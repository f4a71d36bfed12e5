/*
 * Loads the head-morph data set from the cranium folder and keeps it in static state that the
 * other parts of Cranium share. Carregar builds a signature from the write time and length of
 * every expected file. It reparses everything only when that signature changes, and it bumps
 * Geracao when it does. Any parse failure clears all tables, so the other methods see valido as
 * false. morfos.bin gives the per-entry vertex deltas, nomes.txt maps names to morph indices for
 * sliders.txt, and presets.txt plus the grade files define preset weight lists. uvmorfos.bin is
 * optional, and the region helpers answer which presets each region offers and which regions share
 * morphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ManagerSuite
{
    internal static partial class Cranium
    {
        // morfos.bin: "MORF" versao(u32) nv(u32) entradas(u32) umlado(u32) nmorf(u32),
        //   depois cada entrada: n(u32) verts[n](u16) deltas[n](float32 x,y,z)
        // nomes.txt: um morph por linha; presets.txt: "rosto=indice:peso,..."; sliders.txt: "chave=nome:peso,..." e "escala[_chave]=n";
        // grade_<regiao>.txt: "preset|destino" por linha; uvmorfos.bin: "UVMF" versao(u32) nv(u32) morphs(u32), depois morph(u32) e duas entradas de UV
        private const int Versao = 1;
        private static string Pasta => Caminhos.C(Plugin.Pasta, "roupas", "rostos", "cranium");
        // geracao do conjunto de arquivos carregado
        internal static int Geracao { get; private set; }
        /// <summary>
        /// Null at start, so the first call to Carregar always loads.
        /// </summary>
        private static string lido = null;
        /// <summary>
        /// True only after every step of the last load succeeded; Pesos, Deformar and Uv return
        /// null while it is false.
        /// </summary>
        private static bool valido;
        /// <summary>
        /// The order matters: Pesos applies region presets in this order, so a later region
        /// overwrites morph indices shared with an earlier one, and Sobrepostas only reports
        /// regions later in this list.
        /// </summary>
        internal static readonly string[] Regioes = { "face", "forehead", "brows", "ears", "cheeks", "jaw", "chin", "neck", "nose", "eyes", "mouth", "teeth" };
        /// <summary>
        /// The same regions minus eyes and mouth, with nose first; ChavesNariz and TemRegioesExtras
        /// walk this list.
        /// </summary>
        internal static readonly string[] RegioesNariz = { "nose", "face", "forehead", "brows", "ears", "cheeks", "jaw", "chin", "neck", "teeth" };
        /// <summary>
        /// Declared after Regioes because static initializers run in text order and BuildArquivos
        /// reads Regioes; the list includes one grade file per region.
        /// </summary>
        private static readonly string[] Arquivos = BuildArquivos();
        private static string[] BuildArquivos()
        {
            var lista = new List<string> { "morfos.bin", "nomes.txt", "presets.txt", "sliders.txt", "uvmorfos.bin" };
            foreach (string regiao in Regioes) lista.Add("grade_" + regiao + ".txt");
            return lista.ToArray();
        }

        // entradas: uma por morph de um lado so (m < umLado), duas (negativa, positiva) por morph de dois lados
        internal static int Nv { get; private set; } // vertices por rosto
        /// <summary>
        /// Morphs with index below umLado use one entry and the rest use two each; for example
        /// umLado 3 and nmorf 5 give 3 + 2*2 = 7 entries.
        /// </summary>
        private static int umLado, nmorf;
        /// <summary>
        /// Per entry, the vertex indices and the deltas at the same positions; both arrays always
        /// have the same length.
        /// </summary>
        private static int[][] entV; private static Vector3[][] entD;

        /// <summary>
        /// Preset name mapped to morph indices and weights; a name repeated in presets.txt keeps
        /// the last line.
        /// </summary>
        private static readonly Dictionary<string, (int[] idx, float[] pes)> presets = new Dictionary<string, (int[], float[])>();
        /// <summary>
        /// One row per valid sliders.txt line; the same key can appear more than once, for example
        /// as separate + and - lines, and sinal 0 means the line acts on both signs.
        /// </summary>
        private static readonly List<(string rosto, int sinal, int[] idx, float[] pes)> sliders = new List<(string, int, int[], float[])>();
        internal static bool TemPreset(string chave) => chave != null && presets.ContainsKey(chave);
        internal static IEnumerable<string> Controles()
        {
            // Yields each distinct slider key once, in the order it first appears.
            var vistos = new HashSet<string>();
            foreach (var s in sliders) if (vistos.Add(s.rosto)) yield return s.rosto;
        }

        /// <summary>
        /// Default divisor for raw slider values; escalas holds per-key overrides.
        /// </summary>
        private static float escala = 100f;
        private static readonly Dictionary<string, float> escalas = new Dictionary<string, float>();
        /// <summary>
        /// Region mapped to its allowed (preset key, destination) pairs; only presets that exist
        /// get in.
        /// </summary>
        internal static readonly Dictionary<string, List<(string chave, string destino)>> Grades = new Dictionary<string, List<(string, string)>>();
        /// <summary>
        /// Morph index, the vertex list and UV deltas used for negative weights, then the list and
        /// deltas used for positive weights.
        /// </summary>
        private static readonly List<(int morf, int[] viz, Vector2[] uv, int[] cls, Vector2[] cluv)> uvMorfos = new List<(int, int[], Vector2[], int[], Vector2[])>();

        internal static List<(string chave, string destino)> Grade(string regiao)
        {
            // An unknown region gets a new empty list, so callers can loop without a null check;
            // otherwise the stored list itself is returned.
            if (!Grades.TryGetValue(regiao, out var grade)) return new List<(string, string)>();
            return grade;
        }

        // recarrega so quando data ou tamanho de algum arquivo mudou
        internal static bool Carregar()
        {
            string bin = Caminhos.C(Pasta, "morfos.bin");
            string assinatura;
            try
            {
                // Each file contributes "ticks:length", or "-" when missing, in Arquivos order, so
                // adding, deleting or rewriting any of them changes the signature.
                var sb = new StringBuilder();
                foreach (string f in Arquivos)
                {
                    var fi = new FileInfo(Caminhos.C(Pasta, f));
                    sb.Append(fi.Exists ? $"{fi.LastWriteTimeUtc.Ticks}:{fi.Length}" : "-").Append('|');
                }
                assinatura = sb.ToString();
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"cranium: {e.Message}"); return valido; }
            if (assinatura == lido) return valido;
            // The signature is recorded before parsing, so a broken file set is not retried until
            // some file changes again.
            lido = assinatura; valido = false; Geracao++;
            Limpar();
            // Without morfos.bin the tables stay cleared and valido stays false.
            if (!File.Exists(bin)) return false;
            try
            {
                byte[] m = File.ReadAllBytes(bin);
                // The header is 24 bytes: the magic plus five 32-bit integers.
                if (m.Length < 24 || m[0] != (byte)'M' || m[1] != (byte)'O' || m[2] != (byte)'R' || m[3] != (byte)'F') throw new Exception("morfos.bin sem MORF");
                int versao = BitConverter.ToInt32(m, 4), nv = BitConverter.ToInt32(m, 8), entradas = BitConverter.ToInt32(m, 12);
                umLado = BitConverter.ToInt32(m, 16); nmorf = BitConverter.ToInt32(m, 20);
                // nv is capped at 65535 because vertex indices are stored as u16; the entry count
                // must match the layout, e.g. umLado 10 and nmorf 12 require 10 + 2*2 = 14
                // entries.
                if (versao != Versao || nv <= 0 || nv > 65535 || umLado < 0 || umLado > nmorf || entradas != umLado + 2 * (nmorf - umLado))
                    throw new Exception($"morfos.bin inesperado (versao {versao}, nv {nv}, entradas {entradas}, {umLado}/{nmorf})");
                entV = new int[entradas][]; entD = new Vector3[entradas][];
                // Read offset, starting right after the header.
                int q = 24;
                for (int entrada = 0; entrada < entradas; entrada++)
                {
                    if (q + 4 > m.Length) throw new Exception($"entrada {entrada} fora do arquivo");
                    int n = BitConverter.ToInt32(m, q); q += 4;
                    // Each vertex takes 14 bytes, 2 for the index and 12 for the delta; the
                    // product is computed as long so a huge count cannot overflow the bounds
                    // check.
                    if (n < 0 || n > nv || q + n * 14L > m.Length) throw new Exception($"entrada {entrada} fora do arquivo");
                    var vv = new int[n]; var dd = new Vector3[n];
                    for (int t = 0; t < n; t++)
                    {
                        vv[t] = BitConverter.ToUInt16(m, q + 2 * t);
                        // Indices outside the mesh are rejected here, so Deformar can index its
                        // arrays without checks.
                        if (vv[t] >= nv) throw new Exception($"entrada {entrada}: vertice {vv[t]}");
                    }
                    q += 2 * n;
                    for (int t = 0; t < n; t++)
                    {
                        var d = Rapido.V(BitConverter.ToSingle(m, q), BitConverter.ToSingle(m, q + 4), BitConverter.ToSingle(m, q + 8));
                        if (!Finito(d)) throw new Exception($"entrada {entrada}: delta nao finito");
                        dd[t] = d; q += 12;
                    }
                    entV[entrada] = vv; entD[entrada] = dd;
                }
                // Trailing bytes count as an error, so the declared counts must account for the
                // file size exactly.
                if (q != m.Length) throw new Exception("morfos.bin com sobra");
                // Nv is set only after the whole binary has parsed.
                Nv = nv;

                // nomes.txt is required, since ReadAllLines throws on a missing file and the catch
                // below aborts the load; lines past nmorf are ignored, and a repeated trimmed name
                // keeps its last index.
                string[] nomes = File.ReadAllLines(Caminhos.C(Pasta, "nomes.txt"));
                var indice = new Dictionary<string, int>();
                for (int i = 0; i < nomes.Length && i < nmorf; i++) indice[nomes[i].Trim()] = i;

                // presets.txt is also required; lines with no '=' or with '=' first are skipped,
                // but a malformed "index:weight" pair throws and rejects the whole load.
                foreach (string linha in File.ReadAllLines(Caminhos.C(Pasta, "presets.txt")))
                {
                    int eq = linha.IndexOf('=');
                    if (eq <= 0) continue;
                    string[] partes = linha.Substring(eq + 1).Split(',', StringSplitOptions.RemoveEmptyEntries);
                    var idx = new int[partes.Length]; var pes = new float[partes.Length];
                    for (int k = 0; k < partes.Length; k++)
                    {
                        string[] par = partes[k].Split(':');
                        idx[k] = int.Parse(par[0], CultureInfo.InvariantCulture);
                        pes[k] = float.Parse(par[1], CultureInfo.InvariantCulture);
                        // The index range and a finite weight are checked here, so Pesos can write
                        // w[idx] directly.
                        if (idx[k] < 0 || idx[k] >= nmorf || !float.IsFinite(pes[k])) throw new Exception("preset " + linha.Substring(0, eq) + " invalido");
                    }
                    presets[linha.Substring(0, eq).Trim()] = (idx, pes);
                }

                foreach (string regiao in Regioes)
                {
                    var grade = new List<(string chave, string destino)>();
                    string arq = Caminhos.C(Pasta, "grade_" + regiao + ".txt");
                    if (File.Exists(arq))
                        foreach (string linha in File.ReadAllLines(arq))
                        {
                            // Each line is "preset|destination", and the destination defaults to
                            // the preset key; lines naming an unknown preset are dropped without a
                            // warning.
                            string[] c = linha.Trim().Split('|');
                            if (c.Length >= 1 && presets.ContainsKey(c[0])) grade.Add((c[0], c.Length > 1 ? c[1] : c[0]));
                        }
                    Grades[regiao] = grade;
                    // Only the morph indices of the region's first grid preset are recorded;
                    // Sobrepostas compares these sets.
                    if (grade.Count > 0) conjuntos[regiao] = new HashSet<int>(presets[grade[0].chave].idx);
                }

                // Sliders and UV morphs are read last because they need indice, Nv and nmorf from
                // the steps above.
                LerSliders(indice);
                LerUv();
                // Reached only if nothing threw; LerUv catches its own errors, so a bad UV file
                // does not make the load invalid.
                valido = true;
                var resumo = new StringBuilder();
                foreach (string regiao in Regioes) resumo.Append(regiao).Append('=').Append(Grade(regiao).Count).Append(' ');
                Plugin.Registro.LogInfo($"cranium: {nmorf} morphs ({entradas} entradas, {nv} vertices), {presets.Count} presets, grades {resumo}, {sliders.Count} listas de controle do FM ({escalas.Count} com escala propria; escala {escala}), {uvMorfos.Count} morphs de UV");
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"cranium: dados invalidos: {e.Message}");
                // valido is already false from the reset above, so after a failure everything
                // stays empty.
                Limpar();
            }
            return valido;
        }

        private static void Limpar()
        {
            // Nv, umLado and nmorf are not reset here; Pesos, Deformar and Uv check valido before
            // using them.
            presets.Clear(); sliders.Clear(); escalas.Clear(); Grades.Clear(); uvMorfos.Clear(); conjuntos.Clear();
            entV = null; entD = null;
            escala = 100f;
        }

        // sliders.txt: "chave=nome:peso,..."; chave terminada em "+" ou "-" so vale com o mestre desse lado
        private static void LerSliders(Dictionary<string, int> indice)
        {
            string arq = Caminhos.C(Pasta, "sliders.txt");
            if (!File.Exists(arq)) return;
            foreach (string linha in File.ReadAllLines(arq))
            {
                int eq = linha.IndexOf('=');
                if (eq <= 0) continue;
                string chave = linha.Substring(0, eq).Trim(), resto = linha.Substring(eq + 1);
                // "escala=n" sets the default divisor and "escala_key=n" sets one for key (the
                // text after the 7-character prefix); zero, negative or unparsable values are
                // logged and skipped.
                if (chave == "escala" || chave.StartsWith("escala_"))
                {
                    if (float.TryParse(resto, NumberStyles.Float, CultureInfo.InvariantCulture, out float e) && float.IsFinite(e) && e > 0f)
                    {
                        if (chave == "escala") escala = e; else escalas[chave.Substring(7)] = e;
                    }
                    else Plugin.Registro.LogWarning($"cranium: sliders.txt: '{linha}' ignorado");
                    continue;
                }
                int sinal = 0;
                // A trailing + or - is stripped and kept as sinal, so two lines for one key can
                // drive different morphs for positive and negative slider values.
                if (chave.EndsWith("+")) { sinal = 1; chave = chave.Substring(0, chave.Length - 1); }
                else if (chave.EndsWith("-")) { sinal = -1; chave = chave.Substring(0, chave.Length - 1); }
                var idx = new List<int>(); var pes = new List<float>();
                foreach (string par in resto.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] c = par.Split(':');
                    // Names are resolved through indice; an unknown name or a bad weight skips
                    // only that pair, with a warning.
                    if (c.Length == 2 && indice.TryGetValue(c[0].Trim(), out int i)
                        && float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float p) && float.IsFinite(p))
                    { idx.Add(i); pes.Add(p); }
                    else Plugin.Registro.LogWarning($"cranium: sliders.txt: '{par}' ignorado");
                }
                // A line whose pairs all failed adds nothing.
                if (idx.Count > 0) sliders.Add((chave, sinal, idx.ToArray(), pes.ToArray()));
            }
        }

        private static void LerUv()
        {
            string arq = Caminhos.C(Pasta, "uvmorfos.bin");
            if (!File.Exists(arq)) return;
            try
            {
                byte[] b = File.ReadAllBytes(arq);
                // The header is 16 bytes; nv must equal Nv from morfos.bin, and there can be at
                // most nmorf UV morphs.
                if (b.Length < 16 || b[0] != (byte)'U' || b[1] != (byte)'V' || b[2] != (byte)'M' || b[3] != (byte)'F') throw new Exception("sem UVMF");
                int versao = BitConverter.ToInt32(b, 4), nv = BitConverter.ToInt32(b, 8), total = BitConverter.ToInt32(b, 12);
                if (versao != 1 || nv != Nv || total < 0 || total > nmorf) throw new Exception($"inesperado (versao {versao}, nv {nv}, {total} morphs)");
                int o = 16;
                (int[] vv, Vector2[] dd) Entrada()
                {
                    // Each list is a count, u16 indices and then float pairs, 10 bytes per vertex;
                    // it shares o with the loop below, so reads continue in sequence, and a
                    // truncated count makes BitConverter throw into the same catch.
                    int n = BitConverter.ToInt32(b, o); o += 4;
                    if (n < 0 || n > nv || o + n * 10L > b.Length) throw new Exception("entrada fora do arquivo");
                    var vs = new int[n]; var ds = new Vector2[n];
                    for (int k = 0; k < n; k++)
                    {
                        vs[k] = BitConverter.ToUInt16(b, o + 2 * k);
                        if (vs[k] >= nv) throw new Exception($"vertice {vs[k]}");
                    }
                    o += 2 * n;
                    for (int k = 0; k < n; k++)
                    {
                        var d = new Vector2(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4)); o += 8;
                        if (!float.IsFinite(d.x) || !float.IsFinite(d.y)) throw new Exception("delta nao finito");
                        ds[k] = d;
                    }
                    return (vs, ds);
                }
                for (int f = 0; f < total; f++)
                {
                    if (o + 4 > b.Length) throw new Exception("fora do arquivo");
                    int morf = BitConverter.ToInt32(b, o); o += 4;
                    if (morf < 0 || morf >= nmorf) throw new Exception($"morph {morf}");
                    // The first list is applied by Uv for negative weights and the second for
                    // positive ones.
                    var (viz, uv) = Entrada();
                    var (cls, cluv) = Entrada();
                    uvMorfos.Add((morf, viz, uv, cls, cluv));
                }
                if (o != b.Length) throw new Exception("com sobra");
            }
            catch (Exception e)
            {
                // Any error drops all UV morphs, while the geometry data loaded earlier stays
                // valid.
                uvMorfos.Clear();
                Plugin.Registro.LogWarning($"cranium: uvmorfos.bin: {e.Message} (palpebras sem acompanhar o UV)");
            }
        }

        private static bool Finito(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        // regiao = parte da chave antes do ultimo '_'
        internal static string RegiaoDe(string chave)
        {
            if (chave == null) return null;
            // Example: "nose_03" gives "nose" and "a_b_c" gives "a_b"; a key with no '_' or with
            // '_' first gives null.
            int i = chave.LastIndexOf('_');
            if (i <= 0) return null;
            return chave.Substring(0, i);
        }

        internal static List<string> ChavesNariz()
        {
            // Concatenates the grid preset keys in RegioesNariz order, nose first; a key that
            // appears in several regions is listed each time.
            var lista = new List<string>();
            foreach (string regiao in RegioesNariz)
                foreach (var g in Grade(regiao)) lista.Add(g.chave);
            return lista;
        }

        internal static bool TemRegioesExtras()
        {
            // True when any region other than nose has a non-empty grid.
            foreach (string regiao in RegioesNariz)
                if (regiao != "nose" && Grade(regiao).Count > 0) return true;
            return false;
        }

        internal static List<string> Sobrepostas(string regiao)
        {
            var lista = new List<string>();
            // Only regions after this one in Regioes are checked: if the first presets of jaw and
            // chin share a morph, Sobrepostas("jaw") lists chin but Sobrepostas("chin") does not
            // list jaw.
            int i = Array.IndexOf(Regioes, regiao);
            if (i < 0 || !conjuntos.TryGetValue(regiao, out var conjunto)) return lista;
            for (int k = i + 1; k < Regioes.Length; k++)
                if (conjuntos.TryGetValue(Regioes[k], out var outro) && outro.Overlaps(conjunto)) lista.Add(Regioes[k]);
            return lista;
        }
        /// <summary>
        /// Region mapped to the morph index set of its first grid preset; filled by Carregar and
        /// cleared by Limpar.
        /// </summary>
        private static readonly Dictionary<string, HashSet<int>> conjuntos = new Dictionary<string, HashSet<int>>();

    }
}

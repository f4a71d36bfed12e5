/*
 * Saves the manager's hair and beard index, each with its three colour components, to a small
 * key=value text file when the appearance editor's save callback runs. In a match it writes that
 * choice back onto an appearance controller whose hair or beard differs. Aplicar installs a
 * Harmony prefix on the callback. The prefix writes the file and also fills the cache fields that
 * Ler checks, so the next read skips parsing. Corrigir acts only in the "Match" context and at
 * most MaxTrocas times per controller instance. Caminhos separately rewrites paths under the
 * plugin folder by translating each segment and caching the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.UI;
using HarmonyLib;
using UnityEngine;

namespace ManagerSuite
{
    internal static class CabeloSave
    {
        // O Confirm do editor grava a escolha do cabelo e da barba, e a partida
        // a reaplica no boneco do Manager. So o cabelo e a barba sao gravados.
        private const string NomeArquivo = "escolha_cabelo.txt";

        /// <summary>
        /// lidoDe, lidoEm and lido form one cache: the path, its UTC write time and the parsed
        /// choice. Ler returns lido unread only while both the path and the time still match.
        /// </summary>
        private static string lidoDe;
        private static DateTime lidoEm;
        private static Escolha? lido;

        /// <summary>
        /// Cap on corrections per controller instance, counted in trocas.
        /// </summary>
        private const int MaxTrocas = 6;

        /// <summary>
        /// If the callback isn't found by name, or patching throws, this only logs. The file is
        /// then never written, so Corrigir never finds a choice to apply.
        /// </summary>
        internal static void Aplicar(Harmony h)
        {
            try
            {
                MethodInfo alvo = AccessTools.Method(typeof(EditManagerAppearanceModule), "SaveCharacterSettingsCallback");
                if (alvo == null)
                {
                    Plugin.Registro.LogWarning("cabelo do save: SaveCharacterSettingsCallback nao encontrado");
                    return;
                }
                h.Patch(alvo, prefix: new HarmonyMethod(typeof(CabeloSave), nameof(SalvarPrefix)));
                Plugin.Registro.LogInfo("patch em EditManagerAppearanceModule.SaveCharacterSettingsCallback (cabelo da partida)");
            }
            catch (Exception e)
            {
                Plugin.Registro.LogError($"cabelo do save: patch: {e}");
            }
        }

        // PREFIX do Confirm do editor: le o boneco antes de o original rodar.
        private static void SalvarPrefix(EditManagerAppearanceModule __instance)
        {
            try
            {
                // Falls back to Vigia.UltimoUsuario when the instance or its controller is null.
                AppearanceController boneco = __instance?.m_appearanceController ?? Vigia.UltimoUsuario;
                if (boneco == null)
                {
                    Plugin.Registro.LogWarning("cabelo do save: Confirm sem boneco do editor");
                    return;
                }
                // Values are taken from the controller before the original callback runs, since
                // this is a prefix.
                Escolha escolha = new Escolha
                {
                    Cabelo = boneco.HairIndex,
                    Barba = boneco.FacialHairIndex,
                    CH = boneco.HairColourH,
                    CS = boneco.HairColourS,
                    CB = boneco.HairColourB,
                    BH = boneco.FacialHairColourH,
                    BS = boneco.FacialHairColourS,
                    BB = boneco.FacialHairColourB
                };
                string caminho = Saves.Arquivo(NomeArquivo);
                // Writes exactly the four keys Ler requires, for example "hair=3", "beard=0",
                // "hair_colour=10,20,30" and "beard_colour=5,6,7", one per line.
                File.WriteAllText(caminho,
                    $"hair={escolha.Cabelo}\nbeard={escolha.Barba}\nhair_colour={escolha.CH},{escolha.CS},{escolha.CB}\nbeard_colour={escolha.BH},{escolha.BS},{escolha.BB}\n");
                // Fills the cache with the file's own write time right after writing, so the next
                // Ler matches path and time and returns this choice without reading. If the write
                // throws, the cache is left as it was.
                lido = escolha;
                lidoDe = caminho;
                lidoEm = File.GetLastWriteTimeUtc(caminho);
                Plugin.Registro.LogInfo($"cabelo do save: Confirm gravou cabelo {escolha.Cabelo}, barba {escolha.Barba} em {caminho}");
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"cabelo do save: gravar: {e.Message}");
            }
        }

        // Le o que o Confirm gravou. Cache por caminho e data: nao ha motivo para
        // abrir o arquivo mais de uma vez quando nada mudou.
        private static Escolha? Ler()
        {
            try
            {
                string caminho = Saves.Arquivo(NomeArquivo);
                // A missing file clears the choice but records the path. Each later call checks
                // existence again and returns null.
                if (!File.Exists(caminho))
                {
                    lido = null;
                    lidoDe = caminho;
                    return null;
                }
                DateTime data = File.GetLastWriteTimeUtc(caminho);
                // The cache hit needs the same path and the same UTC write time. Any rewrite of
                // the file that changes its timestamp forces a fresh parse.
                if (caminho == lidoDe && data == lidoEm) return lido;

                // Arquivo que nao le direito ou com campos faltando conta como inexistente.
                Dictionary<string, string> campos = new Dictionary<string, string>();
                // Splits a value on commas and returns three ints, or null when the key is absent
                // or the count isn't three. For example "10,20,30" gives [10,20,30], while "10,20"
                // gives null. A non-number makes int.Parse throw, which the catch below handles.
                int[] Tres(string chave)
                {
                    string[] s = campos.TryGetValue(chave, out string v) ? v.Split(',') : new string[0];
                    return s.Length == 3
                        ? new[] { int.Parse(s[0]), int.Parse(s[1]), int.Parse(s[2]) }
                        : null;
                }
                // Lines with no '=' or starting with '=' are skipped. Keys and values are trimmed,
                // so "hair = 3" works, and a repeated key keeps its last value.
                foreach (string linha in File.ReadAllLines(caminho))
                {
                    int igual = linha.IndexOf('=');
                    if (igual > 0) campos[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
                }
                int[] ch = Tres("hair_colour"), bc = Tres("beard_colour");
                // Throwing sends incomplete files through the same catch as unreadable ones.
                if (!campos.ContainsKey("hair") || !campos.ContainsKey("beard") || ch == null || bc == null)
                    throw new Exception("arquivo incompleto");

                lido = new Escolha
                {
                    Cabelo = int.Parse(campos["hair"]),
                    Barba = int.Parse(campos["beard"]),
                    CH = ch[0], CS = ch[1], CB = ch[2],
                    BH = bc[0], BS = bc[1], BB = bc[2]
                };
                lidoDe = caminho;
                lidoEm = data;
                return lido;
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"cabelo do save: ler: {e.Message}");
                // Clearing lidoDe as well makes the next call reread the file instead of serving
                // the failed result.
                lido = null; lidoDe = null;
                return null;
            }
        }

        // Na partida, reaplica o cabelo e a barba gravados pelo Confirm quando o
        // boneco esta com outros. No maximo MaxTrocas vezes por boneco.
        internal static void Corrigir(AppearanceController ac, string ctx)
        {
            // Any other context, or a null controller, returns before the file is read.
            if (ctx != "Match" || ac == null) return;
            try
            {
                Escolha? salva = Ler();
                if (!salva.HasValue) return;
                Escolha escolha = salva.Value;

                // A colour difference alone, with the same index, is enough to trigger a
                // correction.
                bool cabeloIgual = ac.HairIndex == escolha.Cabelo && ac.HairColourH == escolha.CH
                    && ac.HairColourS == escolha.CS && ac.HairColourB == escolha.CB;
                bool barbaIgual = ac.FacialHairIndex == escolha.Barba && ac.FacialHairColourH == escolha.BH
                    && ac.FacialHairColourS == escolha.BS && ac.FacialHairColourB == escolha.BB;
                // Both flags are already computed, so & gives the same result as &&.
                if (cabeloIgual & barbaIgual) return;

                // The counter is keyed by Unity instance ID and raised before anything is applied,
                // so a failed apply still uses up a try. For example, the sixth mismatch sets vez
                // to 6 and applies; the seventh sees 6 >= 6 and returns.
                int id = ac.GetInstanceID();
                trocas.TryGetValue(id, out int vez);
                if (vez >= MaxTrocas) return;
                trocas[id] = vez = vez + 1;

                // A registry length stays -1 when it can't be read, and -1 skips the upper bound
                // check below. Each read has its own try, so one failure doesn't block the other.
                int totalCabelos = -1, totalBarbas = -1;
                try { totalCabelos = ac.ManagerHairRegistry?.m_headHairs?.m_assets?.Length ?? -1; } catch { }
                try { totalBarbas = ac.ManagerHairRegistry?.m_facialHairs?.m_assets?.Length ?? -1; } catch { }

                string antes = $"cabelo {ac.HairIndex}, barba {ac.FacialHairIndex}";
                // Sets hair only when it differs, the index isn't negative and it is below a known
                // registry size. With 40 hairs, index 39 is set and 40 is skipped. The colour is
                // only ever set together with the index.
                if (!cabeloIgual && escolha.Cabelo >= 0 && (totalCabelos < 0 || escolha.Cabelo < totalCabelos))
                {
                    ac.SetHairIndex(escolha.Cabelo);
                    ac.SetHairColour(escolha.CH, escolha.CS, escolha.CB);
                }
                if (!barbaIgual && escolha.Barba >= 0 && (totalBarbas < 0 || escolha.Barba < totalBarbas))
                {
                    ac.SetFacialHairIndex(escolha.Barba);
                    ac.SetFacialHairColour(escolha.BH, escolha.BS, escolha.BB);
                }
                // Runs, and the attempt is counted, even when both indexes were out of range and
                // nothing was set.
                ac.ApplyUpdates(null);
                Plugin.Registro.LogInfo($"cabelo do save: partida com {antes}; trocado pelo do Confirm (cabelo {escolha.Cabelo}, barba {escolha.Barba}; registro {totalCabelos}/{totalBarbas}; vez {vez})");
                Vigia.Chutar();
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"cabelo do save: corrigir: {e.Message}");
            }
        }

        /// <summary>
        /// Nothing in this class removes entries, so the cap holds per instance ID for as long as
        /// the process runs.
        /// </summary>
        private static readonly Dictionary<int, int> trocas = new Dictionary<int, int>();

        /// <summary>
        /// CH, CS and CB hold the hair colour components in the order SetHairColour takes them; BH,
        /// BS and BB do the same for the beard.
        /// </summary>
        private struct Escolha
        {
            public int Cabelo;
            public int Barba;
            public int CH;
            public int CS;
            public int CB;
            public int BH;
            public int BS;
            public int BB;
        }
    }

    /// <summary>
    /// Maps localized path segments to on-disk names: exact names first, then prefix rules that
    /// keep the numeric or lettered tail.
    /// </summary>
    internal static class Caminhos
    {
        // Mapa de traducao dos segmentos de caminho. A esquerda e o nome no pacote;
        // a direita e o nome no disco.
        private static readonly Dictionary<string, string> exatos;
        // Cada tipo de peca do editor tem um arquivo de aplicacao e, fora o top,
        // um .ini, ambos com o nome da peca.
        private static readonly Dictionary<string, string> pecas;
        // Casa arquivos cujo nome e um prefixo seguido de numero ou sufixo, como
        // `calca_1.fmcloth` e `sapato_14.fmcloth`.
        private static readonly (Regex padrao, string troca)[] regras;

        /// <summary>
        /// Keyed by the combined input path. It holds results for paths both inside and outside the
        /// plugin folder.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        static Caminhos()
        {
            exatos = new Dictionary<string, string>
            {
                ["roupas"] = "wardrobe",
                ["soltas"] = "pieces",
                ["rostos"] = "faces",
                ["fios"] = "hair",
                ["acessorios"] = "accessories",
                ["chapeu_cabelos"] = "hat_hair",
                ["pele"] = "skin",
                ["olhos"] = "eyes",
                ["tatuagens"] = "tattoos",
                ["lista.txt"] = "list.txt",
                ["categorias.txt"] = "categories.txt",
                ["cores_livres.txt"] = "free_colours.txt",
                ["retrato.png"] = "portrait.png",
                ["retrato_id.txt"] = "portrait_id.txt",
                ["escolha.txt"] = "choice.txt",
                ["escolha_regioes.txt"] = "region_choices.txt",
                ["tronco.fmcloth"] = "body.fmcloth",
                ["cabelo.fmcloth"] = "hair.fmcloth",
                ["pele.txt"] = "skin.txt",
                ["nomes.txt"] = "names.txt",
                ["morfos.bin"] = "morphs.bin",
                ["uvmorfos.bin"] = "uv_morphs.bin",
                ["camadas.json"] = "layers.json",
                ["cabelo_cabeca.fmcloth"] = "head_hair.fmcloth",
                ["oculos.txt"] = "glasses.txt",
                ["mascara.txt"] = "masks.txt",
                ["cachecol.txt"] = "scarves.txt",
                ["luvas.txt"] = "gloves.txt",
                ["pulso_e.txt"] = "left_wrist.txt",
                ["pulso_d.txt"] = "right_wrist.txt",
                ["ouvido_e.txt"] = "left_ear.txt",
                ["ouvido_d.txt"] = "right_ear.txt",
                ["chapeu.txt"] = "hats.txt",
                ["diagnostico.txt"] = "diagnostics.txt",
                ["aparencia_usuario.txt"] = "user_appearance.txt",
                ["escolha_cabelo.txt"] = "hair_choice.txt",
                ["variantes.txt"] = "variants.txt"
            };
            pecas = new Dictionary<string, string>
            {
                ["rosto"] = "face",
                ["cabelo"] = "hair",
                ["barba"] = "beard",
                ["oculos"] = "glasses",
                ["mascara"] = "mask",
                ["cachecol"] = "scarf",
                ["luvas"] = "gloves",
                ["pulso_e"] = "left_wrist",
                ["pulso_d"] = "right_wrist",
                ["ouvido_e"] = "left_ear",
                ["ouvido_d"] = "right_ear",
                ["chapeu"] = "hat",
                ["calca"] = "bottom",
                ["sapato"] = "shoe",
                ["tronco"] = "body",
                ["top"] = "top"
            };
            // Derives two names per piece. For example "cabelo" adds "cabelo_aplicacao.txt" →
            // "hair_application.txt" and "cabelo.ini" → "hair.ini", while "top" gets only its
            // application file. The indexer overwrites any literal entry with the same key.
            foreach (KeyValuePair<string, string> peca in pecas)
            {
                exatos[peca.Key + "_aplicacao.txt"] = peca.Value + "_application.txt";
                if (peca.Key != "top")
                    exatos[peca.Key + ".ini"] = peca.Value + ".ini";
            }

            (string prefixo, string troca, string resto)[] fontes =
            {
                ("calca_", "bottom_", @"\d+\.fmcloth"),
                ("sapato_", "shoe_", @"\d+\.fmcloth"),
                ("cabelo_", "hair_", @"\d+\.fmcloth"),
                ("barba_", "beard_", @"\d+\.fmcloth"),
                ("rosto_", "face_", @"\d+\.fmcloth"),
                ("cabelo_", "hair_", @"\d+"),
                ("grade_", "grid_", @"[a-z]+\.txt"),
                ("olho_", "eye_", @"\d+\.png"),
                ("tat_", "tattoo_", @"\d+\.png")
            };
            // Each rule is anchored to the whole segment as ^prefix(rest)$. The captured rest is
            // appended to the replacement, so "calca_1.fmcloth" becomes "bottom_1.fmcloth" and
            // "grade_abc.txt" becomes "grid_abc.txt". Matching is case-sensitive.
            regras = new (Regex, string)[fontes.Length];
            for (int i = 0; i < fontes.Length; i++)
            {
                regras[i] = (new Regex("^" + Regex.Escape(fontes[i].prefixo) + "(" + fontes[i].resto + ")$",
                    RegexOptions.Compiled | RegexOptions.CultureInvariant), fontes[i].troca);
            }
        }

        /// <summary>
        /// Exact names win, then the first matching rule in array order, else the segment comes
        /// back unchanged. "cabelo_7.fmcloth" matches the .fmcloth rule first, giving
        /// "hair_7.fmcloth", while "cabelo_7" matches only the later digits-only rule, giving
        /// "hair_7".
        /// </summary>
        internal static string Traduzir(string seg)
        {
            if (string.IsNullOrEmpty(seg)) return seg;
            if (exatos.TryGetValue(seg, out string exato)) return exato;
            foreach ((Regex padrao, string troca) in regras)
            {
                Match m = padrao.Match(seg);
                if (m.Success) return troca + m.Groups[1].Value;
            }
            return seg;
        }

        /// <summary>
        /// Translates only the part after Plugin.Pasta. With Pasta "C:\p", the parts ("C:\p",
        /// "roupas", "calca_2.fmcloth") give "C:\p\wardrobe\bottom_2.fmcloth". Paths outside the
        /// folder are returned as combined.
        /// </summary>
        internal static string C(params string[] partes)
        {
            string original = Path.Combine(partes);
            if (cache.TryGetValue(original, out string pronto)) return pronto;

            string pasta = Plugin.Pasta;
            string resultado = original;
            // The length check keeps the index below valid. The prefix test ignores case, and the
            // separator check stops a sibling folder such as "C:\pX" from matching.
            if (!string.IsNullOrEmpty(pasta) && original.Length > pasta.Length
                && original.StartsWith(pasta, StringComparison.OrdinalIgnoreCase))
            {
                if (original[pasta.Length] == '\\' || original[pasta.Length] == '/')
                {
                    // Both separator kinds are split on. An empty segment from a doubled or
                    // trailing separator passes through Traduzir unchanged.
                    string[] segmentos = original.Substring(pasta.Length + 1).Split(new[] { '\\', '/' });
                    for (int i = 0; i < segmentos.Length; i++)
                        segmentos[i] = Traduzir(segmentos[i]);
                    // The folder prefix keeps Plugin.Pasta's own casing, and the segments are
                    // rejoined with the platform separator.
                    resultado = Path.Combine(pasta, string.Join(Path.DirectorySeparatorChar.ToString(), segmentos));
                }
            }
            // Once over 4096 entries the whole cache is dropped before this insert, which keeps
            // its size bounded.
            if (cache.Count > 4096) cache.Clear();
            cache[original] = resultado;
            return resultado;
        }
    }
}

/*
 * Adds extra hair and beard styles to the game's hair registries, then fills in matching rows in
 * the style data tables, without moving any of the game's own entries. The list file is read once
 * into two lists. The main registry is extended first, and that fixes BaseCabelo and BaseBarba,
 * the index where added items start. The match registry takes the same items only if its size
 * lines up, and the data-table rows go in at that same index. At runtime an appearance index minus
 * the base picks the style's file. Colours come from a preset table unless a picker change marked
 * them as free, and thumbnails are read from each style file.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx.Logging;
using SI.Core;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ManagerSuite;

/// <summary>
/// Cabelos e barbas do EA FC: copia do FM, sem tocar nos do FM.
/// HairRegistry."ManagerMale_HairRegistry" ganha os itens depois dos do FM
/// (cabelos ao fim de m_headHairs, barbas ao fim de m_facialHairs), e as
/// grades HairStyleMaleDataCollection e FacialHairStyleMaleDataCollection
/// ganham as linhas correspondentes. Cada item usa o prefab de um item do FM
/// (o anfitriao) e tem chance 0.
///
/// O Preparar sai antes de entrar no jogo: o jogo le os registros na primeira
/// montagem e so junta novos sem aviso. O registro ManagerMale_MatchHairRegistry
/// recebe os mesmos itens, nas mesmas posicoes.
///
/// Lista: plugins/FMManagerSuite/roupas/fios/lista.txt, uma linha por fio:
/// "cabelo|arquivo.fmcloth|Nome aparente". "barba|..." tambem.
/// </summary>
internal static class Fios
{
    /// <summary>
    /// Only registries with exactly these two names are ever changed; every other HairRegistry
    /// passes through untouched.
    /// </summary>
    private const string NomeRegistro = "ManagerMale_HairRegistry";
    private const string NomeRegistroPartida = "ManagerMale_MatchHairRegistry";
    /// <summary>
    /// Marks added rows in the Images columns and names their thumbnails; Miniatura reads the key
    /// after it, and Inserir uses it to spot a table it already extended.
    /// </summary>
    internal const string PrefixoImagem = "FMManagerSuite_Fio_";
    /// <summary>
    /// Index of the first added hair in the main registry; -1 until that registry has been extended
    /// or an earlier extension found, and Pronto and ArquivoCabelo test this.
    /// </summary>
    internal static int BaseCabelo = -1;
    internal static int BaseBarba = -1;
    private static List<Item> cabelos; // null = lista ainda nao lida
    private static List<Item> barbas;
    /// <summary>
    /// Chave is the file name without its extension, so "cabelo|a.fmcloth" gives Chave "a", item
    /// name "FMManagerSuite a" and image id PrefixoImagem + "a".
    /// </summary>
    private class Item { public string Tipo; public string Arquivo; public string Nome; public string Chave; }
    /// <summary>
    /// Order matters: an exact "Long_03" is tried over the whole registry before any name that
    /// merely starts with "Long".
    /// </summary>
    private static readonly string[] Anfitrioes = { "Long_03", "Long" }; // cabelo que vira base
    internal static string NomeAnfitriao;                               // o de verdade (editor)
    internal static string NomeAnfitriaoBarba = null;
    /// <summary>
    /// Each prefix is matched as a case-insensitive substring, and the prefixes are tried in this
    /// order.
    /// </summary>
    private static readonly string[] AnfitrioesBarba = { "Beard_01", "Beard 01", "Beard" };
    /// <summary>
    /// Number of the game's own entries in the main registry, which is also the row where Inserir
    /// puts the added rows.
    /// </summary>
    private static int nCabelosFm;                                      // itens do FM no registro
    private static int nBarbasFm;
    private static bool livresLidas;

    /// <summary>
    /// Keyed by the native object pointer, so a second call for the same registry or table returns
    /// at once.
    /// </summary>
    private static readonly HashSet<IntPtr> registrosFeitos = new();
    private static readonly HashSet<IntPtr> colecoesFeitas = new();

    private static string Pasta => Caminhos.C(Plugin.Pasta, "roupas", "fios");

    /// <summary>
    /// Reads the list only once; a missing list file leaves both lists empty, which makes every
    /// later step return early.
    /// </summary>
    private static void LerLista()
    {
        if (cabelos != null) return;
        cabelos = new List<Item>();
        barbas = new List<Item>();
        string lista = Caminhos.C(Pasta, "lista.txt");
        if (!File.Exists(lista)) return;
        foreach (string linha in File.ReadAllLines(lista))
        {
            string[] campos = linha.Trim().Split('|');
            // Lines with fewer than two fields are skipped; a line without a third field falls
            // back to the file name as its display name.
            if (campos.Length < 2) continue;
            if (!File.Exists(Caminhos.C(Pasta, campos[1])))
                Plugin.Registro.LogWarning($"fios: {campos[1]} nao existe: a linha fica no lugar, sem peca");
            Item it = new()
            {
                Tipo = campos[0], Arquivo = campos[1], Nome = campos.Length > 2 ? campos[2] : campos[1],
                Chave = Path.GetFileNameWithoutExtension(campos[1]),
            };
            // Hairs past 80 and beards past 100 are dropped, and entries whose type is neither
            // word are ignored.
            if (it.Tipo == "cabelo" && cabelos.Count < 80) cabelos.Add(it);
            else if (it.Tipo == "barba" && barbas.Count < 100) barbas.Add(it);
        }
        Plugin.Registro.LogInfo($"fios: {cabelos.Count} cabelo(s) e {barbas.Count} barba(s) do EA FC em {lista}");
    }

    /// <summary>Ha itens do EA FC em algum registro.</summary>
    internal static bool Pronto => BaseCabelo >= 0 || BaseBarba >= 0;

    /// <summary>Prepara os registros antes de entrar no jogo: o jogo le cada
    /// registro na primeira montagem e so junta itens novos sem aviso.</summary>
    internal static void Preparar()
    {
        try
        {
            // The outer loop runs over the names, so the main registry is always extended before
            // the match registry, which needs the bases it sets.
            LerLista();
            if (cabelos.Count + barbas.Count == 0) return;
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, which is
            // how registries are found before any character is built.
            var regs = Resources.FindObjectsOfTypeAll<HairRegistry>();
            foreach (string nome in new[] { NomeRegistro, NomeRegistroPartida })
                foreach (var reg in regs)
                    if (reg != null && reg.name == nome) PrepararRegistro(reg);
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"fios: {ex.Message}"); }
    }

    // ----------------------------------------------------------------------
    // Registro: itens de chance 0 no fim das tabelas de cabelo e de barba.
    // ----------------------------------------------------------------------

    internal static void PrepararRegistro(HairRegistry reg)
    {
        try
        {
            // A registry already handled, or one with another name, is left as it is.
            if (reg == null || registrosFeitos.Contains(reg.Pointer)) return;
            if (reg.name != NomeRegistro && reg.name != NomeRegistroPartida) return;
            LerLista();
            if (cabelos.Count + barbas.Count == 0) return;
            bool principal = reg.name == NomeRegistro;
            // Because && binds tighter than ||, this returns when any non-empty list still lacks
            // its base in the main registry, for example when there are hairs and BaseCabelo is
            // still -1.
            if (!principal && (cabelos.Count > 0 && BaseCabelo < 0 || barbas.Count > 0 && BaseBarba < 0))
                return; // o principal ainda nao foi estendido
            Estender(reg, principal);
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"fios: registro {reg?.name}: {ex.Message}"); }
    }

    // Anfitrioes que ficam no registro e viram base dos itens do EA FC.
    private static void Estender(HairRegistry reg, bool principal)
    {
        // Hairs, then beards, follow the same steps. First the registry is searched for the first
        // list item's name, to see whether it was extended before.
        var ch = reg.m_headHairs;
        var orig = ch.m_assets;
        int n = orig.Length;
        int jaTem = -1;
        for (int i = 0; i < n; i++)
            if (orig[i] != null && orig[i].m_name == NomeItem(cabelos.Count > 0 ? cabelos[0] : null)) { jaTem = i; break; }
        // A non-main registry takes hairs only if its size equals the main registry's count of
        // game hairs, so the same index means the same item; for example, 58 against 60 logs this
        // and adds nothing.
        if (!principal && BaseCabelo >= 0 && jaTem < 0 && n != BaseCabelo)
            Plugin.Registro.LogWarning($"fios: registro {reg.name} tem {n} cabelos e o do editor {BaseCabelo}: cabelos do FC nao entram nele");
        else if (cabelos.Count > 0 && jaTem < 0)
        {
            // Bald is required and gives the ethnicity; the first entry starting with "Short"
            // gives the hair length.
            HeadHairItem bald = null, curto = null, longo = null;
            for (int i = 0; i < n; i++)
            {
                if (orig[i] != null && orig[i].m_name == "Bald") bald = orig[i];
                if (orig[i] != null && curto == null && orig[i].m_name.StartsWith("Short")) curto = orig[i];
            }
            if (principal)
            {
                // Anfitriao: primeiro cabelo do FM que bate com a lista Anfitrioes,
                // na ordem da lista ("Long" aceita qualquer nome que comece assim).
                foreach (string pref in Anfitrioes)
                    for (int i = 0; i < n && longo == null; i++)
                        if (orig[i] != null && orig[i].m_name != null
                            && !orig[i].m_name.StartsWith("FMManagerSuite")
                            && (orig[i].m_name == pref || (pref == "Long" && orig[i].m_name.StartsWith(pref))))
                            longo = orig[i];
                // Recorded so other registries pick the same host by exact name; it stays null
                // when no name matches.
                NomeAnfitriao = longo?.m_name;
            }
            else
            {
                // Outros registros: o mesmo anfitriao do registro principal.
                if (NomeAnfitriao != null)
                    for (int i = 0; i < n && longo == null; i++)
                        if (orig[i] != null && orig[i].m_name == NomeAnfitriao) longo = orig[i];
            }
            // Sem Bald no registro, ou acima de 127 itens, nada entra.
            if (bald is null || n + cabelos.Count > 127)
            {
                Plugin.Registro.LogWarning($"fios: cabelos nao entraram (base {bald != null}, {n}+{cabelos.Count})");
            }
            else
            {
                // The array has a fixed size, so a larger one is built. The game's entries are
                // copied to the same indices and the added ones follow.
                var maior = new Il2CppReferenceArray<HeadHairItem>(n + cabelos.Count);
                for (int i = 0; i < n; i++) maior[i] = orig[i];
                for (int i = 0; i < cabelos.Count; i++)
                    maior[n + i] = new HeadHairItem {
                        // Chave do fmcloth no nome.
                        m_name = NomeItem(cabelos[i]),
                        // Prefab do anfitriao; sem anfitriao, o do Bald.
                        m_assetReference = (longo ?? bald).m_assetReference,
                        // Chance 0: fica fora dos sorteios.
                        m_overrideChanceWeight = true, m_chanceWeight = 0,
                        // Etnia do Bald; comprimento do primeiro Short (ou do Bald).
                        m_ethnicitiesAllowed = bald.m_ethnicitiesAllowed,
                        m_hairLength = (curto ?? bald).m_hairLength,
                    };
                ch.m_assets = maior;
                // Only the main registry sets the base; the match registry passed the size check,
                // so it gets the same indices.
                if (principal) { nCabelosFm = n; BaseCabelo = n; }
                Plugin.Registro.LogInfo($"fios: {cabelos.Count} cabelo(s) no registro {reg.name} a partir do indice {n} (carrega '{(longo ?? bald).m_name}' do FM)");
            }
        }
        else if (jaTem >= 0 && principal) { BaseCabelo = jaTem; nCabelosFm = jaTem; }

        // Beards follow the hair steps, with the "None" entry in place of Bald as the required
        // base and as the source of length.
        var beard = reg.m_facialHairs;
        var origBarbas = beard.m_assets;
        n = origBarbas.Length;
        jaTem = -1;
        for (int i = 0; i < n; i++)
            if (origBarbas[i] != null && origBarbas[i].m_name == NomeItem(barbas.Count > 0 ? barbas[0] : null)) { jaTem = i; break; }
        if (!principal && BaseBarba >= 0 && jaTem < 0 && n != BaseBarba)
            Plugin.Registro.LogWarning($"fios: registro {reg.name} tem {n} barbas e o do editor {BaseBarba}: barbas do FC nao entram nele");
        else if (barbas.Count > 0 && jaTem < 0)
        {
            FacialHairItem nenhuma = null, anf = null;
            for (int i = 0; i < n; i++)
                if (origBarbas[i] != null && origBarbas[i].m_name == "None") { nenhuma = origBarbas[i]; break; }
            if (principal)
            {
                // Lists every game beard name in the log, because the host is found by substring
                // matching.
                var nomesB = new List<string>();
                for (int i = 0; i < n; i++) if (origBarbas[i] != null && origBarbas[i].m_name != null) nomesB.Add(origBarbas[i].m_name);
                Plugin.Registro.LogInfo($"fios: barbas do FM no registro: {string.Join(", ", nomesB)}");
                foreach (string pref in AnfitrioesBarba)
                    for (int i = 0; i < n && anf == null; i++)
                        if (origBarbas[i] != null && origBarbas[i].m_name != null
                            && !origBarbas[i].m_name.StartsWith("FMManagerSuite")
                            && origBarbas[i].m_name.IndexOf(pref, StringComparison.OrdinalIgnoreCase) >= 0)
                            anf = origBarbas[i];
                NomeAnfitriaoBarba = anf?.m_name;
            }
            else if (NomeAnfitriaoBarba != null)
                for (int i = 0; i < n && anf == null; i++)
                    if (origBarbas[i] != null && origBarbas[i].m_name == NomeAnfitriaoBarba) anf = origBarbas[i];
            // With no "None" entry, or more than 127 beards in total, no beards are added.
            if (nenhuma is null || n + barbas.Count > 127)
                Plugin.Registro.LogWarning($"fios: barbas nao entraram (base {nenhuma != null}, {n}+{barbas.Count})");
            else
            {
                var maior = new Il2CppReferenceArray<FacialHairItem>(n + barbas.Count);
                for (int i = 0; i < n; i++) maior[i] = origBarbas[i];
                for (int i = 0; i < barbas.Count; i++)
                    maior[n + i] = new FacialHairItem {
                        m_name = NomeItem(barbas[i]),
                        // Prefab da barba anfitria; sem ela, o do "None".
                        m_assetReference = (anf ?? nenhuma).m_assetReference,
                        m_overrideChanceWeight = true, m_chanceWeight = 0,
                        m_length = nenhuma.m_length,
                    };
                beard.m_assets = maior;
                if (principal) { nBarbasFm = n; BaseBarba = n; }
                Plugin.Registro.LogInfo($"fios: {barbas.Count} barba(s) no registro {reg.name} a partir do indice {n} (carrega '{(anf ?? nenhuma).m_name}' do FM)");
            }
        }
        else if (jaTem >= 0 && principal) { BaseBarba = jaTem; nBarbasFm = jaTem; }
        // Marked as done even when nothing was added, so a registry that was refused is not tried
        // again.
        registrosFeitos.Add(reg.Pointer);
    }

    /// <summary>
    /// With an empty list, the name searched for is a fixed one-character string rather than one
    /// built from a list entry.
    /// </summary>
    private static string NomeItem(Item it) => it == null ? "\0" : "FMManagerSuite " + it.Chave;

    // ----------------------------------------------------------------------
    // DataCollection: a grade indexada pelo indice de fio que o jogo guarda
    // no appearance (cabelos em HairStyleMaleDataCollection, barbas em
    // FacialHairStyleMaleDataCollection).
    // ----------------------------------------------------------------------

    internal static void PrepararColecoes()
    {
        // Needs at least one base; each table gets rows only for a kind whose base is set.
        if (!Pronto) return;
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || colecoesFeitas.Contains(dc.Pointer)) continue;
            string nome = dc.name;
            bool ok;
            if (nome == "HairStyleMaleDataCollection" && BaseCabelo >= 0) ok = Inserir(dc, nCabelosFm, cabelos);
            else if (nome == "FacialHairStyleMaleDataCollection" && BaseBarba >= 0) ok = Inserir(dc, nBarbasFm, barbas);
            else continue;
            // Inserir returns false only when it throws, so that table is tried again on the next
            // call; skipped tables count as done.
            if (ok) colecoesFeitas.Add(dc.Pointer);
        }
    }

    /// <summary>
    /// Sorts the grid's columns by type and checks that all of them have the same row count before
    /// anything changes: the row count, or -1 (logged under quem) for a column of unknown type or
    /// columns of different lengths. Soltas, Acessorios, Rostos and LogosGrade extend grids with it too.
    /// </summary>
    internal static int Colunas(DataCollection dc, string quem, List<IntDataSet> ints, List<StringDataSet> strs, List<BoolDataSet> bools)
    {
        var cols = dc.ColumnData;
        int n = -1;
        for (int i = 0; i < cols.Count; i++)
        {
            var ds = cols[i];
            if (ds == null) continue;
            var di = ds.TryCast<IntDataSet>(); var dstr = di == null ? ds.TryCast<StringDataSet>() : null;
            var db = di == null && dstr == null ? ds.TryCast<BoolDataSet>() : null;
            int l = di != null ? di.m_rows.Count : dstr != null ? dstr.m_rows.Count : db != null ? db.m_rows.Count : -1;
            if (l < 0) { Plugin.Registro.LogWarning($"{quem}: {dc.name}: coluna '{ds.Name}' de tipo desconhecido; grade nao alterada"); return -1; }
            if (n >= 0 && l != n) { Plugin.Registro.LogWarning($"{quem}: {dc.name}: colunas com tamanhos diferentes; grade nao alterada"); return -1; }
            n = l;
            if (di != null) ints.Add(di); else if (dstr != null) strs.Add(dstr); else bools.Add(db);
        }
        return n;
    }

    // Grade: uma lista por coluna, mesmo comprimento em todas. As linhas novas
    // entram na posicao dos itens do registro, copiando a linha anterior; as
    // posicoes do FM continuam as mesmas. Devolve false so em erro.
    private static bool Inserir(DataCollection dc, int pos, List<Item> itens)
    {
        try
        {
            var ints = new List<IntDataSet>(); var strs = new List<StringDataSet>(); var bools = new List<BoolDataSet>();
            // Returning true here means the table is left unchanged for good, not retried.
            int n = Colunas(dc, "fios", ints, strs, bools);
            if (n < 0) return true;
            // The table must have at least one row per game item, or the added rows could not line
            // up with the registry indices.
            if (n < pos) { Plugin.Registro.LogWarning($"fios: {dc.name}: {n} linhas, menos que os {pos} itens do FM; grade nao alterada"); return true; }
            foreach (var st in strs)
                if (st.Name.StartsWith("Images") && pos < st.m_rows.Count && st.m_rows[pos] != null && st.m_rows[pos].StartsWith(PrefixoImagem)) return true;
            // Inserir os itens em pos em todas as colunas, copiando a linha pos - 1.
            int copiar = Math.Max(0, pos - 1);
            foreach (var col in ints)
            {
                // The value is read before inserting, so every added row gets the same copy.
                int v = col.m_rows[copiar];
                for (int i = 0; i < itens.Count; i++) col.m_rows.Insert(pos + i, v);
                // The Key column is renumbered from its first value; keys 5,6,7 with two rows
                // inserted at 3 become 5 through 9.
                if (col.Name == "Key") { int b0 = col.m_rows[0]; for (int k = 0; k < col.m_rows.Count; k++) col.m_rows[k] = b0 + k; }
            }
            foreach (var col in strs)
            {
                for (int i = 0; i < itens.Count; i++)
                    col.m_rows.Insert(pos + i, col.Name.StartsWith("Images") ? PrefixoImagem + itens[i].Chave : col.m_rows[copiar]);
                // Button text is renumbered 1, 2, 3 and so on over every row, added ones included.
                if (col.Name == "PhoneButtonText")
                    for (int k = 0; k < col.m_rows.Count; k++) col.m_rows[k] = (k + 1).ToString();
            }
            foreach (var col in bools) {
                bool v = col.m_rows[copiar];
                for (int i = 0; i < itens.Count; i++) col.m_rows.Insert(pos + i, v);
            }
            Plugin.Registro.LogInfo($"fios: {dc.name}: {itens.Count} linha(s) inseridas na posicao {pos}; Rows={dc.Rows}");
            return true;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"fios: {dc.name}: {ex.Message}"); return false; }
    }

    // Arquivo .fmcloth do fio vestido, ou null se o fio e do FM.
    internal static string ArquivoCabelo(AppearanceController ac)
    {
        // With base 60 and HairIndex 62, k is 2 and the third listed file is returned; indices
        // below the base, or past the list, are game styles and give null.
        if (BaseCabelo < 0 || cabelos == null) return null;
        int k = ac.HairIndex - BaseCabelo;
        return k < 0 || k >= cabelos.Count ? null : Path.Combine("fios", cabelos[k].Arquivo);
    }
    internal static string ArquivoBarba(AppearanceController ac)
    {
        if (BaseBarba < 0 || barbas == null) return null;
        int k = ac.FacialHairIndex - BaseBarba;
        return k < 0 || k >= barbas.Count ? null : Path.Combine("fios", barbas[k].Arquivo);
    }

    // Cor do fio: os presets do editor do FM; fora deles, cor livre do seletor.
    internal static Color CorCabelo(AppearanceController ac)
    { return CorFm("cabelo", ac.HairColourH, ac.HairColourS, ac.HairColourB); }
    /// <summary>
    /// Same as CorCabelo, using the facial hair colour fields.
    /// </summary>
    internal static Color CorBarba(AppearanceController ac)
    { return CorFm("barba", ac.FacialHairColourH, ac.FacialHairColourS, ac.FacialHairColourB); }

    // Cor do fio: h e a posicao nos presets do FM; fora deles, cor livre
    // do seletor: h / 127, s / 127 e b / 127, saturados em 1.
    // Por FIO: cor desmarcada em um nao pode vazar para o outro.
    internal static Color CorFm(string qual, int h, int s, int b)
    {
        // With 9 buttons, h from 0 to 8 picks a preset from CoresFm unless EhLivre reports that
        // kind as free; any other h is always free.
        Color cor;
        if (!EhLivre(qual, h, s, b, 9))
            ColorUtility.TryParseHtmlString("#" + CoresFm[h], out cor);
        else
            cor = CorLivre(h, s, b);

        // Log so quando a cor do fio muda.
        string chaveCor = $"{h},{s},{b}";
        LutCabelo.Lembrar(qual, h, s, b);
        if (!ultimaCor.TryGetValue(qual, out var ultima) || ultima != chaveCor)
        {
            ultimaCor[qual] = chaveCor;
            Plugin.Registro.LogInfo($"fios: cor de {qual} do FM h={h} s={s} b={b} -> #{ColorUtility.ToHtmlStringRGB(cor)}");
        }
        return cor;
    }
    // Cores livres por fio, guardadas entre sessoes.
    private static string ArqLivres => Caminhos.C(Plugin.Pasta, "roupas", "cores_livres.txt");

    internal static void Aplicar(Harmony h)
    {
        // The picker's conversion method is looked up by name; when it is not found, free colours
        // are never detected and h below 9 always counts as a preset.
        var alvo = AccessTools.Method(typeof(EditManagerAppearanceModule), "ConvertRGBToLUTIndex");
        if (alvo == null)
        {
            Plugin.Registro.LogWarning("fios: ConvertRGBToLUTIndex nao encontrado (cor livre com h < 9 vira botao)");
            return;
        }
        h.Patch(alvo, postfix: new HarmonyMethod(typeof(Fios), nameof(SeletorPostfix)));
        Plugin.Registro.LogInfo("patch em EditManagerAppearanceModule.ConvertRGBToLUTIndex (cor livre)");
    }
    /// <summary>
    /// Deadline in unscaled seconds; the picker postfix opens it, and -1 means closed.
    /// </summary>
    private static float livreAte = -1f;
    /// <summary>
    /// livres holds the triples saved as free for each kind; vistas holds the last triple seen for
    /// each kind.
    /// </summary>
    private static readonly Dictionary<string, string> livres = new();  // "cabelo"/"barba"=h,s,b
    private static readonly Dictionary<string, string> vistas = new();
    /// <summary>
    /// Opens a three-second window in which the next colour change is read as coming from the
    /// picker.
    /// </summary>
    private static void SeletorPostfix() { livreAte = Time.unscaledTime + 3f; }

    internal static bool EhLivre(string qual, int h, int s, int b, int nBotoes)
    {
        // The saved file is read once. Each line splits at its first '=', and lines without a key
        // before '=' are ignored.
        if (!livresLidas)
        {
            livresLidas = true;
            try
            {
                if (File.Exists(ArqLivres))
                    foreach (string ln in File.ReadAllLines(ArqLivres))
                    {
                        int i = ln.IndexOf('=');
                        if (i > 0) livres[ln.Substring(0, i)] = ln.Substring(i + 1);
                    }
            }
            catch (Exception ex) { Plugin.Registro.LogWarning($"fios: {ArqLivres}: {ex.Message}"); }
        }
        string novo = $"{h},{s},{b}";
        // The first sighting of a kind is not a change, so it neither marks nor clears the free
        // state.
        bool mudou = vistas.TryGetValue(qual, out var visto) && visto != novo;
        vistas[qual] = novo;
        if (mudou)
        {
            // A change inside the window is stored as free and closes the window. Any other change
            // removes that kind's free mark, and the whole map is written back to the file.
            bool pelaJanela = Time.unscaledTime <= livreAte;
            if (pelaJanela) { livreAte = -1f; livres[qual] = novo; }
            else livres.Remove(qual);
            try
            {
                var ls = new List<string>();
                foreach (var kv in livres) ls.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(ArqLivres, ls);
            }
            catch (Exception ex) { Plugin.Registro.LogWarning($"fios: {ArqLivres}: {ex.Message}"); }
            Plugin.Registro.LogInfo($"fios: cor de {qual} mudou para {novo} ({(pelaJanela ? "seletor: cor livre" : "botao")})");
        }
        // Free when h is outside the buttons, or when the stored free triple equals the current
        // one; saved "3,60,90" with current "3,60,90" is free, while any edit clears it.
        return h < 0 || h >= nBotoes || (livres.TryGetValue(qual, out var l) && l == novo);
    }

    /// <summary>
    /// Hue is clamped to 0 to 127 and divided by 127; Repeat turns h = 127 into 0, the same hue as
    /// h = 0.
    /// </summary>
    internal static Color CorLivre(int h, int s, int b)
        => Color.HSVToRGB(Mathf.Repeat(Rapido.Clamp(h, 0, 127) / 127f, 1f),
                          Rapido.Sat(s / 127f), Rapido.Sat(b / 127f));

    /// <summary>
    /// Both collections are keyed by item key; a failed key is never retried during the session.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> miniaturas = new();
    private static readonly HashSet<string> miniaturasFalhas = new();

    /// <summary>
    /// Indexed directly by h when a preset is chosen.
    /// </summary>
    private static readonly string[] CoresFm = { "2c2d2f", "e7dd82", "33251b", "b0adae", "f0d9ae", "bd9870", "D36023", "954535", "EEEEEE", "999999" };
    private static readonly Dictionary<string, string> ultimaCor = new();  // ultima cor logada por fio

    /// <summary>Miniatura do .fmcloth como Texture2D cacheada - a Texture2D nao
    /// e descarregada na troca de cena.</summary>
    internal static Texture2D Miniatura(string addressableID) => MiniaturaDe(PrefixoImagem, Pasta, addressableID, miniaturas, miniaturasFalhas, "fios");

    /// <summary>
    /// miniatura.png do .fmcloth que a imagem nomeia (prefixo + chave, em pasta),
    /// com o selo e guardada entre cenas; uma chave que falhou nao e tentada de novo. As soltas e os
    /// acessorios usam a mesma.
    /// </summary>
    internal static Texture2D MiniaturaDe(string prefixo, string pasta, string addressableID, Dictionary<string, Texture2D> miniaturas, HashSet<string> falhas, string quem)
    {
        int i = addressableID.IndexOf(prefixo, StringComparison.Ordinal);
        if (i < 0) return null;
        string chave = addressableID.Substring(i + prefixo.Length);
        if (miniaturas.TryGetValue(chave, out var cache) && cache != null) return cache;
        if (falhas.Contains(chave)) return null;
        try
        {
            using var zip = ZipFile.OpenRead(Caminhos.C(pasta, chave + ".fmcloth"));
            var ent = zip.GetEntry("miniatura.png");
            if (ent == null) { falhas.Add(chave); return null; }
            using var ms = new MemoryStream();
            using (var fluxo = ent.Open()) fluxo.CopyTo(ms);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = prefixo + chave };
            if (!ImageConversion.LoadImage(tex, ms.ToArray()))
            {
                UnityEngine.Object.Destroy(tex);
                falhas.Add(chave);
                return null;
            }
            SeloEA.Aplicar(tex);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return miniaturas[chave] = tex;
        }
        catch (Exception ex) { falhas.Add(chave); Plugin.Registro.LogWarning($"{quem}: miniatura {chave}: {ex.Message}"); return null; }
    }
}

/*
 * Accessories from wardrobe/accessories/: hats, glasses, masks, earpieces, scarves, gloves and
 * wristwear. Each kind has a list there (hats.txt, glasses.txt, ...: one .fmcloth per line), read
 * into the kinds table, which also says which grids the kind's rows join, which appearance index
 * picks it, which game part it stands in for and which bone it falls back to. Hats go into the
 * outfit registry's hat table (chance 0) and show in the hair grid ("Accessorised Hair"): a hat
 * row picked there sets the hat index and keeps the hair, a hair row takes our hat off again. The
 * other kinds append rows to their own grids, and the first of those rows is their base index.
 * Montar builds a worn accessory as a skinned mesh bound by bone names, fitted to an FC face (or
 * to the MyHead panel's fits, for glasses), with glass on the lens triangles. For Cabelo: the worn
 * hat mounted in the hair's space, the field the hat got from the face fit, the hair the hat
 * brings (wardrobe/hat_hair/<hat>.fmcloth), and the MyHead head the hair keeps out of. LerMalha
 * reads any mesh's positions, through Exportar's GPU path when it is not readable.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.AssetRegistry.Data;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ManagerSuite;

internal static class Acessorios
{
    /// <summary>
    /// Images columns of added rows hold this plus the file's key, and Miniatura, Categorias and the
    /// hair-grid prefix read the key after it.
    /// </summary>
    internal const string PrefixoImagem = "FMManagerSuite_Acess_";
    private const string NomeRegistro = "ManagerMale_OutfitsRegistry";
    private const string GradeChapeu = "HairStyleMaleDataCollection";

    /// <summary>
    /// O campo do encaixe do chapeu no rosto: pontos do chapeu antes do encaixe (uma amostra), quanto
    /// cada um andou, e a distancia media do chapeu ao couro (deslocamento normal do encaixe dele).
    /// </summary>
    internal struct Campo { public Vector3[] Pontos, Desl; public float Distancia; }

    /// <summary>
    /// One kind: Peca names its list (Caminhos: chapeu.txt -> hats.txt) and its .ini; Base is the
    /// appearance index of its first item (-1 until the registry or a grid gives it).
    /// </summary>
    private class Tipo
    {
        public string Peca, Osso;
        public string[] Grades;
        public PartID Parte;
        public Func<AppearanceData, int> Indice;
        public readonly List<string> Arquivos = new();
        public int Base = -1;
    }

    private static readonly Tipo[] tipos =
    {
        new() { Peca = "chapeu", Grades = new[] { GradeChapeu }, Parte = PartID.OutfitHat, Osso = "Character_Head", Indice = d => d.OutfitHatIndex },
        new() { Peca = "oculos", Grades = new[] { "GlassesDataCollection" }, Parte = PartID.AccessoriesEyesLens, Osso = "Character_Head", Indice = d => d.GlassesIndex },
        new() { Peca = "mascara", Grades = new[] { "EyePatchesLeftStyleDataCollection", "EyePatchesRightStyleDataCollection" }, Parte = PartID.AccessoriesEyesEyepatch, Osso = "Character_Head", Indice = d => d.EyePatchIndex },
        new() { Peca = "ouvido_e", Grades = new[] { "HearingDevicesLeftStyleDataCollection" }, Parte = PartID.AccessoriesHeadEarpiece, Osso = "Character_Head", Indice = d => d.LeftHearingDeviceIndex },
        new() { Peca = "ouvido_d", Grades = new[] { "HearingDevicesRightStyleDataCollection" }, Parte = PartID.AccessoriesHeadEarpiece, Osso = "Character_Head", Indice = d => d.RightHearingDeviceIndex },
        new() { Peca = "cachecol", Grades = new[] { "ScarvesStyleDataCollection" }, Parte = PartID.AccessoriesNeck, Osso = "Character_Neck", Indice = d => d.ScarfIndex },
        new() { Peca = "luvas", Grades = new[] { "GlovesStyleDataCollection" }, Parte = PartID.None, Osso = "Character_Hips", Indice = d => d.GlovesIndex },
        new() { Peca = "pulso_e", Grades = new[] { "LeftWristwearStyleMaleDataCollection" }, Parte = PartID.AccessoriesWrist, Osso = "Character_LeftHand", Indice = d => d.LeftWristwearIndex },
        new() { Peca = "pulso_d", Grades = new[] { "RightWristwearStyleMaleDataCollection" }, Parte = PartID.AccessoriesWrist, Osso = "Character_RightHand", Indice = d => d.RightWristwearIndex },
    };
    private static Tipo Chapeu => tipos[0];
    /// <summary>The kinds in table order; the wearing builds one piece of each.</summary>
    internal static readonly string[] Pecas = Array.ConvertAll(tipos, t => t.Peca);

    private static bool lidas;
    private static readonly HashSet<IntPtr> registrosFeitos = new();
    private static readonly HashSet<IntPtr> colecoesFeitas = new();
    /// <summary>
    /// Hat index the avatar had before one of ours (by instance id), given back when a hair row is
    /// picked.
    /// </summary>
    private static readonly Dictionary<int, int> chapeuDoJogo = new();

    private static string Pasta => Caminhos.C(Plugin.Pasta, "roupas", "acessorios");
    private static string Chave(string arquivo) => Path.GetFileNameWithoutExtension(arquivo);

    // As listas de cada tipo, uma vez; sem nenhuma lista, olha de novo na proxima chamada.
    private static void LerListas()
    {
        if (lidas) return;
        foreach (var t in tipos)
        {
            string lista = Caminhos.C(Pasta, t.Peca + ".txt");
            if (!File.Exists(lista)) continue;
            lidas = true;
            foreach (string linha in File.ReadAllLines(lista))
            {
                // "arquivo.fmcloth", com um nome depois de '|' que a grade nao usa.
                string arq = linha.Split('|')[0].Trim();
                if (arq.Length == 0) continue;
                if (!File.Exists(Caminhos.C(Pasta, arq)))
                    Plugin.Registro.LogWarning($"acessorios: {arq} nao existe: a linha fica no lugar, sem peca");
                t.Arquivos.Add(arq);
            }
            Plugin.Registro.LogInfo($"acessorios: {t.Arquivos.Count} {t.Peca} em {lista}");
        }
    }

    internal static void Aplicar(Harmony harmony)
    {
        // A linha de chapeu na grade de cabelo escolhe o chapeu, nao um cabelo.
        Patch(harmony, AccessTools.Method(typeof(EditManagerAppearanceModule), nameof(EditManagerAppearanceModule.OnHairSelectionChanged)),
              nameof(CabeloEscolhidoPrefix), null);
        // A peca do jogo que ocupa o lugar de um acessorio nosso (o anfitriao do chapeu) fica escondida.
        Patch(harmony, AccessTools.Method(typeof(AppearanceObject), nameof(AppearanceObject.SetPart), new[] { typeof(PartID), typeof(GameObject) }),
              null, nameof(SetPartPostfix));
    }

    private static void Patch(Harmony harmony, System.Reflection.MethodInfo alvo, string prefixo, string sufixo)
    {
        try
        {
            if (alvo == null) { Plugin.Registro.LogWarning($"acessorios: metodo do jogo nao encontrado para {prefixo ?? sufixo}"); return; }
            harmony.Patch(alvo, prefixo == null ? null : new HarmonyMethod(typeof(Acessorios), prefixo),
                                sufixo == null ? null : new HarmonyMethod(typeof(Acessorios), sufixo));
            Plugin.Registro.LogInfo($"patch em {alvo.DeclaringType?.Name}.{alvo.Name} (acessorios)");
        }
        catch (Exception ex) { Plugin.Registro.LogError($"acessorios: patch de {alvo?.Name}: {ex}"); }
    }

    // ----------------------------------------------------------------------
    // Registro: os chapeus no fim da tabela de chapeus, com chance 0.
    // ----------------------------------------------------------------------

    internal static void PrepararRegistro(OutfitsRegistry reg)
    {
        try
        {
            if (reg == null || registrosFeitos.Contains(reg.Pointer) || reg.name != NomeRegistro) return;
            LerListas();
            var t = Chapeu;
            if (t.Arquivos.Count == 0) return;
            var tabela = reg.OutfitsHat;
            var orig = tabela.m_assets;
            int n = orig.Length;
            registrosFeitos.Add(reg.Pointer);
            // Ja esta no registro desta sessao?
            for (int i = 0; i < n; i++)
                if (orig[i] != null && orig[i].m_name == NomeItem(t.Arquivos[0])) { t.Base = i; return; }
            if (n + t.Arquivos.Count > 127) { Plugin.Registro.LogWarning($"acessorios: chapeus nao entraram ({n}+{t.Arquivos.Count})"); return; }
            // O primeiro chapeu do jogo empresta o prefab (escondido por SetPartPostfix). Sem chapeu no jogo, nenhum, e
            // o indice 0 (o de todo boneco, e o do sanitise fora da tabela) ganha um item sem prefab: sem chapeu.
            OutfitItem anfitriao = null;
            for (int i = 0; i < n && anfitriao == null; i++) anfitriao = orig[i];
            if (n == 0) { orig = new[] { new OutfitItem { m_name = "None", m_overrideChanceWeight = true, m_chanceWeight = 0f } }; n = 1; }
            var maior = new Il2CppReferenceArray<OutfitItem>(n + t.Arquivos.Count);
            for (int i = 0; i < n; i++) maior[i] = orig[i];
            for (int i = 0; i < t.Arquivos.Count; i++)
                maior[n + i] = new OutfitItem
                {
                    m_name = NomeItem(t.Arquivos[i]), m_assetReference = anfitriao?.m_assetReference,
                    m_overrideChanceWeight = true, m_chanceWeight = 0f,
                };
            tabela.m_assets = maior;
            t.Base = n;
            Plugin.Registro.LogInfo($"acessorios: {t.Arquivos.Count} chapeu(s) no registro {reg.name} a partir do indice {n} (prefab de '{anfitriao?.m_name ?? "nenhum"}')");
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios: registro {reg?.name}: {ex.Message}"); }
    }

    private static string NomeItem(string arquivo) => "FMManagerSuite Acess " + Chave(arquivo);

    // ----------------------------------------------------------------------
    // Grades: uma linha por acessorio no fim de cada grade do tipo.
    // ----------------------------------------------------------------------

    internal static void PrepararColecoes()
    {
        LerListas();
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || colecoesFeitas.Contains(dc.Pointer)) continue;
            foreach (var t in tipos)
            {
                int g = Array.IndexOf(t.Grades, dc.name);
                if (g < 0 || t.Arquivos.Count == 0) continue;
                int primeira = Acrescentar(dc, t);
                // -2: erro no meio; a grade e tentada de novo na proxima chamada.
                if (primeira == -2) continue;
                colecoesFeitas.Add(dc.Pointer);
                // A linha da grade e o indice da aparencia, fora o chapeu (indice do registro).
                if (g == 0 && primeira >= 0 && t != Chapeu) t.Base = primeira;
            }
        }
    }

    /// <summary>
    /// Appends one row per item, copying the last row; Key goes on from the last key, Images get the
    /// item's image and PhoneButtonText its number. Returns the first of our rows (also when they are
    /// already there), -1 when the grid is left as it is, -2 on an error.
    /// </summary>
    private static int Acrescentar(DataCollection dc, Tipo t)
    {
        try
        {
            var ints = new List<IntDataSet>(); var strs = new List<StringDataSet>(); var bools = new List<BoolDataSet>();
            int n = Fios.Colunas(dc, "acessorios", ints, strs, bools);
            if (n < 0) return -1;
            if (n == 0) { Plugin.Registro.LogWarning($"acessorios: {dc.name}: grade vazia; nao alterada"); return -1; }
            foreach (var st in strs)
                if (st.Name.StartsWith("Images"))
                    for (int r = 0; r < n; r++)
                        if (st.m_rows[r] != null && st.m_rows[r].StartsWith(PrefixoImagem, StringComparison.Ordinal)) return r;
            int ultima = n - 1;
            foreach (var col in ints)
            {
                int v = col.m_rows[ultima];
                for (int i = 0; i < t.Arquivos.Count; i++) col.m_rows.Add(col.Name == "Key" ? v + 1 + i : v);
            }
            foreach (var col in strs)
            {
                string v = col.m_rows[ultima];
                for (int i = 0; i < t.Arquivos.Count; i++)
                    col.m_rows.Add(col.Name.StartsWith("Images") ? PrefixoImagem + Chave(t.Arquivos[i]) : col.Name == "PhoneButtonText" ? (n + i + 1).ToString() : v);
            }
            foreach (var col in bools)
            {
                bool v = col.m_rows[ultima];
                for (int i = 0; i < t.Arquivos.Count; i++) col.m_rows.Add(v);
            }
            Plugin.Registro.LogInfo($"acessorios: {dc.name}: {t.Arquivos.Count} linha(s) de {t.Peca} a partir da {n}; Rows={dc.Rows}");
            return n;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios: {dc.name}: {ex.Message}"); return -2; }
    }

    /// <summary>
    /// Images value of a row of the named grid (the first Images column), or null.
    /// </summary>
    private static string Imagem(string colecao, int linha)
    {
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || dc.name != colecao) continue;
            for (int i = 0; i < dc.ColumnData.Count; i++)
            {
                var st = dc.ColumnData[i]?.TryCast<StringDataSet>();
                if (st?.Name != null && st.Name.StartsWith("Images") && linha >= 0 && linha < st.m_rows.Count) return st.m_rows[linha];
            }
        }
        return null;
    }

    // Linha de chapeu na grade de cabelo: o indice do chapeu muda e o cabelo fica. Linha de cabelo com um chapeu
    // nosso na cabeca: volta o chapeu de antes, e o jogo troca o cabelo.
    private static bool CabeloEscolhidoPrefix(EditManagerAppearanceModule __instance, int __0)
    {
        try
        {
            var ac = __instance?.m_appearanceController;
            var t = Chapeu;
            if (ac == null || t.Base < 0) return true;
            string img = Imagem(GradeChapeu, __0);
            int k = img == null ? -1 : t.Arquivos.FindIndex(a => PrefixoImagem + Chave(a) == img);
            bool comNosso = Arquivo(ac, t) != null;
            if (k < 0 && !comNosso) return true;
            var d = ac.m_currentAppearanceData;
            int id = ac.GetInstanceID();
            if (k >= 0 && !comNosso) chapeuDoJogo[id] = d.OutfitHatIndex;
            d.OutfitHatIndex = k >= 0 ? t.Base + k : chapeuDoJogo.TryGetValue(id, out int antes) ? antes : 0;
            ac.SetAppearanceData(d);
            Plugin.Registro.LogInfo(k >= 0 ? $"acessorios: chapeu '{t.Arquivos[k]}' (linha {__0} da grade de cabelo); o cabelo fica"
                                           : $"acessorios: cabelo da linha {__0}; chapeu do FC tirado");
            Vigia.Chutar();
            if (k < 0) return true;
            ac.ApplyUpdates(null);
            return false;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios (cabelo escolhido): {ex.Message}"); return true; }
    }

    private static void SetPartPostfix(AppearanceObject __instance, PartID partID, GameObject __1)
    {
        if (__1 == null || partID == PartID.None) return;
        try
        {
            var ac = __instance?.GetComponentInParent<AppearanceController>();
            if (ac == null || !Array.Exists(tipos, t => t.Parte == partID && Arquivo(ac, t) != null)) return;
            foreach (Renderer r in __1.GetComponentsInChildren<Renderer>(true))
                if (r != null) r.forceRenderingOff = true;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios: esconder a peca do jogo: {ex.Message}"); }
    }

    // ----------------------------------------------------------------------
    // O que o boneco veste.
    // ----------------------------------------------------------------------

    // Arquivo do acessorio vestido (relativo a roupas/), ou null se o do tipo e do jogo.
    private static string Arquivo(AppearanceController ac, Tipo t)
    {
        if (ac == null || t.Base < 0) return null;
        int k = t.Indice(ac.m_currentAppearanceData) - t.Base;
        return k < 0 || k >= t.Arquivos.Count ? null : Path.Combine("acessorios", t.Arquivos[k]);
    }

    internal static string ArquivoChapeu(AppearanceController ac) => Arquivo(ac, Chapeu);

    internal static string Arquivo(AppearanceController ac, string peca) => Arquivo(ac, Array.Find(tipos, t => t.Peca == peca));

    // O cabelo que vem com o chapeu (chapeu_cabelos/<chave do chapeu>.fmcloth): vestido no lugar do cabelo escolhido.
    internal static string CabeloDoChapeu(AppearanceController ac)
    {
        var arq = ArquivoChapeu(ac);
        if (arq == null) return null;
        var rel = Path.Combine("chapeu_cabelos", Path.GetFileName(arq));
        return File.Exists(Caminhos.C(Plugin.Pasta, "roupas", rel)) ? rel : null;
    }

    // O mesmo cabelo curto, feito para ficar debaixo do chapeu: o Cabelo nao o aperta.
    internal static string CabeloCurtoChapeu(AppearanceController ac) => CabeloDoChapeu(ac);

    /// <summary>
    /// Packages read for the hat, by path; read again when the file's time changes.
    /// </summary>
    private static readonly Dictionary<string, (DateTime quando, Pacote pac)> pacotes = new();

    private static Pacote Ler(string arquivo)
    {
        var caminho = Caminhos.C(Plugin.Pasta, "roupas", arquivo);
        if (!File.Exists(caminho)) return null;
        var quando = File.GetLastWriteTimeUtc(caminho);
        if (pacotes.TryGetValue(caminho, out var lido) && lido.quando == quando) return lido.pac;
        Pacote pac = null;
        try { pac = Pacote.Ler(caminho); }
        catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios: {arquivo}: {ex.Message}"); }
        pacotes[caminho] = (quando, pac);
        return pac;
    }

    // O chapeu vestido montado como seria no boneco, no espaco da malha do cabelo.
    private static (Vector3[] v, int[] tri, Campo? campo)? Montado(AppearanceController ac)
    {
        var arq = ArquivoChapeu(ac);
        var pac = arq == null ? null : Ler(arq);
        if (pac == null) return null;
        var m = Posicoes(ac.transform, pac, Ajuste.Ler(Caminhos.C(Plugin.Pasta, "roupas", "chapeu.ini")), Chapeu, new StringBuilder());
        return m.Erro != null ? null : (m.V, pac.Partes[0].Tri, m.Campo);
    }

    internal static Campo? CampoChapeu(AppearanceController ac) => Montado(ac)?.campo;

    /// <summary>
    /// The hat's points and triangles, and the centre ApertarSobChapeu looks out from: the middle of
    /// its bounds in x and z, a quarter of its height above the rim.
    /// </summary>
    internal static (Vector3[] verts, int[] tri, Vector3 c)? ChapeuMontado(AppearanceController ac)
    {
        var m = Montado(ac);
        if (m == null || m.Value.v.Length == 0) return null;
        var v = m.Value.v;
        Vector3 min = v[0], max = v[0];
        foreach (var p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        return (v, m.Value.tri, new Vector3((min.x + max.x) * 0.5f, min.y + (max.y - min.y) * 0.25f, (min.z + max.z) * 0.5f));
    }

    /// <summary>
    /// Samples up to about 256 hat points with how far the face fit moved them; Distancia is the
    /// mean size of the fit's normal offsets, how far the hat sits off the scalp.
    /// </summary>
    private static Campo NovoCampo(Vector3[] antes, Vector3[] depois, float[] encDesl)
    {
        int passo = Math.Max(1, antes.Length / 256);
        var pontos = new List<Vector3>(); var desl = new List<Vector3>();
        for (int i = 0; i < antes.Length; i += passo) { pontos.Add(antes[i]); desl.Add(depois[i] - antes[i]); }
        float soma = 0f;
        for (int i = 2; i < encDesl.Length; i += 3) soma += Math.Abs(encDesl[i]);
        return new Campo { Pontos = pontos.ToArray(), Desl = desl.ToArray(), Distancia = soma / Math.Max(1, encDesl.Length / 3) };
    }

    // Cabelo debaixo do chapeu no rosto do FC: quanto mais longe do couro (ate a distancia do chapeu), mais o ponto
    // anda como o chapeu andou, em vez de como o rosto o levou.
    internal static void AplicarCampo(Vector3[] v, Vector3[] antes, Vector3[] depois, float[] encDesl, Campo campo)
    {
        if (campo.Pontos == null || campo.Pontos.Length == 0) return;
        // Sem o deslocamento normal de cada ponto, o cabelo todo segue o chapeu.
        bool comDist = encDesl != null && encDesl.Length == v.Length * 3 && campo.Distancia > 1e-4f;
        for (int i = 0; i < v.Length; i++)
        {
            // Media dos deslocamentos do chapeu, pesada pelo inverso da distancia a quarta.
            Vector3 soma = Vector3.zero; float pesos = 0f;
            for (int j = 0; j < campo.Pontos.Length; j++)
            {
                float d2 = Rapido.D2(antes[i], campo.Pontos[j]);
                float w = 1f / (d2 * d2 + 1e-12f);
                soma += campo.Desl[j] * w; pesos += w;
            }
            var comChapeu = antes[i] + soma / pesos;
            float t = comDist ? Rapido.Sat(Math.Abs(encDesl[i * 3 + 2]) / campo.Distancia) : 1f;
            v[i] = Rapido.Mistura(depois[i], comChapeu, t);
        }
    }

    // ----------------------------------------------------------------------
    // Montagem de um acessorio no boneco.
    // ----------------------------------------------------------------------

    /// <summary>
    /// Bones and bind poses in package bone order, the final points and normals, the fallback bone
    /// (also the root bone), the character root and, on an FC face, the field of the fit.
    /// </summary>
    private class Montagem
    {
        public Vector3[] V, N;
        public Il2CppReferenceArray<Transform> Ossos;
        public Il2CppStructArray<Matrix4x4> Bind;
        public Transform Osso, Raiz;
        public Campo? Campo;
        public string Erro;
    }

    // Ossos pelo nome (o que falta vai para o osso do tipo), encaixe no rosto do FC, corpo deste treinador,
    // ajustes do MyHead (oculos) e o .ini da peca.
    private static Montagem Posicoes(Transform dentro, Pacote pac, Ajuste aj, Tipo t, StringBuilder log)
    {
        if (!pac.EspacoFm || pac.Partes.Count == 0) return new Montagem { Erro = "pacote de acessorio invalido (sem espaco=fm)" };
        var (raiz, binds) = Tronco.BindsPorNome(dentro);
        var porNome = new Dictionary<string, Transform>();
        foreach (var tr in raiz.GetComponentsInChildren<Transform>(true))
            if (tr != null && tr.name.StartsWith("Character_") && !porNome.ContainsKey(tr.name)) porNome[tr.name] = tr;
        if (!porNome.TryGetValue(t.Osso, out var reserva)) return new Montagem { Erro = $"osso {t.Osso} nao encontrado" };
        var parte = pac.Partes[0];
        int nOssos = parte.Ossos.Length;
        var m = new Montagem { Osso = reserva, Raiz = raiz, Ossos = new Il2CppReferenceArray<Transform>(nOssos), Bind = new Il2CppStructArray<Matrix4x4>(nOssos) };
        for (int i = 0; i < nOssos; i++)
        {
            if (!porNome.TryGetValue(parte.Ossos[i], out var osso))
            {
                osso = reserva;
                log.AppendLine($"  AVISO: osso {parte.Ossos[i]} nao existe neste boneco -> {t.Osso}");
            }
            m.Ossos[i] = osso;
            if (binds.TryGetValue(osso.name, out var bp)) m.Bind[i] = bp;
            else if (pac.BindRef != null && i < pac.BindRef.Length && Tronco.Valida(pac.BindRef[i])) m.Bind[i] = pac.BindRef[i];
            else return new Montagem { Erro = $"sem bindpose do osso {osso.name} neste boneco" };
        }
        m.V = Rapido.Somar(parte.Pos, parte.Ancora);
        m.N = parte.Normal;
        var cab = Vigia.RostoAtivo ? Rostos.CabecaBase() : null;
        if (cab != null)
        {
            var antes = (Vector3[])m.V.Clone();
            log.AppendLine("  " + Cabelo.Encaixar(m.V, pac, cab, out var normais, out bool ok));
            if (ok) { m.N = normais ?? m.N; m.Campo = NovoCampo(antes, m.V, pac.EncDesl); }
        }
        var usada = m.N == parte.Normal ? parte
            : new Pacote.Parte { Nome = parte.Nome, Pos = parte.Pos, Normal = m.N, Uv = parte.Uv, Tri = parte.Tri, Ossos = parte.Ossos, Idx = parte.Idx, Peso = parte.Peso, Ancora = parte.Ancora };
        var mapa = new int[nOssos];
        for (int i = 0; i < nOssos; i++) mapa[i] = i;
        m.N = Tronco.AdaptarAoCorpo(m.V, usada, pac.BindRef, mapa, m.Bind, log) ?? m.N;
        if (cab == null && Vigia.CabecaExterna && AjusteMyHead.Ajustavel(t.Peca))
        {
            var valores = AjusteMyHead.De(pac.Origem, t.Peca);
            AjusteMyHead.Oculos = pac.Origem;
            log.AppendLine("  MyHead: " + AjusteMyHead.AplicarTamanho(m.V, valores));
            log.AppendLine("  MyHead: " + AjusteMyHead.AplicarPosicao(m.V, valores));
        }
        aj.Moldar(m.V, m.N);
        return m;
    }

    /// <summary>
    /// Builds the accessory of kind peca under torso, like Cabelo.Aplicar builds the hair: Raiz set
    /// only on success, Texto the log or the reason. Triangles from TranspTri on are the lenses, in a
    /// second submesh with the glass shader (ShaderEA.Lente).
    /// </summary>
    internal static Tenis.Resultado Montar(AppearanceOutfitObject torso, Pacote pac, Ajuste aj, string peca)
    {
        var log = new StringBuilder();
        var t = Array.Find(tipos, x => x.Peca == peca);
        if (t == null) return new Tenis.Resultado { Texto = $"acessorio de tipo desconhecido '{peca}'" };
        var m = Posicoes(torso.transform, pac, aj, t, log);
        if (m.Erro != null) return new Tenis.Resultado { Texto = m.Erro + " " + log };
        // O material opaco de uma roupa do jogo (Attire), senao qualquer opaco do FM, como o recorte do cabelo.
        Func<Material, bool> opaco = x => x.shader != null && x.shader.name.Contains("FMUber") && x.renderQueue < 2500 && !x.name.StartsWith("FMManagerSuite");
        var fonte = Cabelo.Achar(m.Raiz, x => opaco(x) && x.name.Contains("Attire")) ?? Cabelo.Achar(m.Raiz, opaco);
        if (fonte == null) return new Tenis.Resultado { Texto = "material do FM nao encontrado " + log };
        var mat = Tenis.CriarMaterial(fonte, pac, aj, "FMManagerSuite_Acess_" + peca, Tenis.Tecido, log, out string erro);
        if (mat == null) return new Tenis.Resultado { Texto = erro + " " + log };
        var parte = pac.Partes[0];
        int nTri = parte.Tri.Length / 3;
        bool comLente = pac.TranspTri > 0 && pac.TranspTri < nTri;
        Material lente = null;
        if (comLente)
        {
            // Copia do material do acessorio, transparente e depois do opaco; o vidro do EA quando carregado.
            lente = new Material(mat) { name = "FMManagerSuite_Lente" };
            foreach (var (p, v) in new[] { ("_Surface", 1f), ("_SrcBlend", 5f), ("_DstBlend", 10f), ("_ZWrite", 0f) })
                if (lente.HasProperty(p)) lente.SetFloat(p, v);
            lente.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            lente.renderQueue = 3000;
            ShaderEA.Lente(lente);
        }
        ShaderEA.Vestir(mat, ShaderEA.Tipo.Tecido, log);

        var malha = new Mesh { name = "FMManagerSuite_Acess_" + peca };
        malha.indexFormat = IndexFormat.UInt32;
        malha.vertices = m.V;
        malha.normals = m.N;
        malha.uv = parte.Uv;
        if (comLente)
        {
            var armacao = new int[pac.TranspTri * 3];
            var vidro = new int[parte.Tri.Length - armacao.Length];
            Array.Copy(parte.Tri, armacao, armacao.Length);
            Array.Copy(parte.Tri, armacao.Length, vidro, 0, vidro.Length);
            malha.subMeshCount = 2;
            malha.SetTriangles(armacao, 0);
            malha.SetTriangles(vidro, 1);
        }
        else malha.triangles = parte.Tri;
        malha.boneWeights = Rapido.Pesos(parte.Idx, parte.Peso, parte.Pos.Length);
        malha.bindposes = m.Bind;
        malha.RecalculateBounds();
        malha.RecalculateTangents();

        var obj = new GameObject("FMManagerSuite_Acess_" + peca);
        obj.transform.SetParent(torso.transform, false);
        obj.layer = torso.gameObject.layer;
        var smr = obj.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = malha;
        smr.bones = m.Ossos;
        smr.rootBone = m.Osso;
        smr.sharedMaterials = new Il2CppReferenceArray<Material>(comLente ? new[] { mat, lente } : new[] { mat });
        smr.updateWhenOffscreen = true;
        Tenis.QuatroOssos(smr);
        smr.shadowCastingMode = ShadowCastingMode.On;
        smr.receiveShadows = true;
        Posses.Guardar(obj, malha); Posses.Guardar(obj, mat); Posses.Guardar(obj, lente);
        // Chapeu com cabelo dele: o cabelo do jogo some junto (quem veste o mostra de novo quando o chapeu sai).
        var ac = torso.GetComponentInParent<AppearanceController>();
        if (t == Chapeu && CabeloDoChapeu(ac) != null)
            foreach (var h in ac.GetComponentsInChildren<AppearanceHairObject>(true))
                foreach (var r in h.GetComponentsInChildren<Renderer>(true)) if (r != null) r.forceRenderingOff = true;
        log.AppendLine($"{peca}: {parte.Pos.Length} vertices, {nTri} triangulos{(comLente ? $" ({nTri - pac.TranspTri} de lente, no vidro)" : "")}, ossos pelo nome (reserva {t.Osso})");
        return new Tenis.Resultado { Raiz = obj, Texto = log.ToString() };
    }

    // ----------------------------------------------------------------------
    // A cabeca do MyHead: o cabelo fica fora dela.
    // ----------------------------------------------------------------------

    // Os renderizadores da cabeca do MyHead (MH_Head_*, MH_Eye*) no boneco de raiz.
    internal static List<Renderer> CabecaMyHead(Transform raiz)
    {
        var t = raiz;
        while (t.parent != null && t.GetComponent<AppearanceController>() == null) t = t.parent;
        var lista = new List<Renderer>();
        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            if (r != null && Tronco.DoMyHead(r.transform)) lista.Add(r);
        return lista;
    }

    /// <summary>
    /// Cell of p seen from c, as in Cabelo.ApertarSobChapeu: 72 azimuth columns by 36 elevation
    /// rows; -1 at the centre itself.
    /// </summary>
    private static int Celula(Vector3 p, Vector3 c, out float dist)
    {
        float dx = p.x - c.x, dy = p.y - c.y, dz = p.z - c.z;
        dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (dist < 1e-6f) return -1;
        int coluna = Rapido.Clamp((int)((MathF.Atan2(dx, dz) + MathF.PI) / (2f * MathF.PI) * 72), 0, 71);
        return Rapido.Clamp((int)((MathF.Asin(Math.Clamp(dy / dist, -1f, 1f)) + MathF.PI / 2f) / MathF.PI * 36), 0, 35) * 72 + coluna;
    }

    // Pontos do cabelo dentro da cabeca do MyHead (ou a menos de 'distancia' dela) vao para fora, na direcao do centro
    // dela; os outros cantos dos mesmos triangulos andam metade disso, para os cartoes nao rasgarem.
    internal static string ForaDaRoupa(Vector3[] v, int[] tri, Transform torso, float distancia, List<Renderer> cabeca)
    {
        // Do mundo para o espaco da malha do cabelo: pelo osso da cabeca e a bindpose dele.
        var (raiz, binds) = Tronco.BindsPorNome(torso);
        Transform osso = null;
        foreach (var tr in raiz.GetComponentsInChildren<Transform>(true))
            if (tr != null && tr.name == "Character_Head") { osso = tr; break; }
        var paraMalha = osso != null && binds.TryGetValue("Character_Head", out var bp) ? bp.inverse * osso.worldToLocalMatrix : torso.worldToLocalMatrix;
        var pts = new List<Vector3>(); var tris = new List<int>();
        var log = new StringBuilder();
        foreach (var r in cabeca)
        {
            if (r == null) continue;
            var smr = r.TryCast<SkinnedMeshRenderer>();
            Mesh malha = smr != null ? new Mesh() : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (malha == null) continue;
            if (smr != null) smr.BakeMesh(malha);
            var (mv, mt) = LerMalha(malha, log);
            if (smr != null) UnityEngine.Object.Destroy(malha);
            var m = paraMalha * r.transform.localToWorldMatrix;
            int o = pts.Count;
            foreach (var p in mv) pts.Add(m.MultiplyPoint3x4(p));
            foreach (int i in mt) tris.Add(o + i);
        }
        if (pts.Count == 0) return "cabeca do MyHead sem pontos";
        // Centro: o meio da caixa da cabeca.
        Vector3 min = pts[0], max = pts[0];
        foreach (var p in pts) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        var c = (min + max) * 0.5f;
        // Raio da cabeca por celula: o maior, dos cantos e de pontos espalhados em cada triangulo.
        var raio = new float[72 * 36];
        for (int i = 0; i < raio.Length; i++) raio[i] = float.NegativeInfinity;
        void Empilhar(Vector3 p) { int k = Celula(p, c, out float d); if (k >= 0 && d > raio[k]) raio[k] = d; }
        foreach (var p in pts) Empilhar(p);
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            Vector3 a = pts[tris[t]], b = pts[tris[t + 1]], d = pts[tris[t + 2]];
            int passos = Rapido.Clamp(Rapido.Teto(Math.Max(Rapido.Tam(b - a), Math.Max(Rapido.Tam(d - b), Rapido.Tam(a - d))) / 0.004f), 1, 12);
            for (int i = 0; i <= passos; i++)
                for (int j = 0; i + j <= passos; j++)
                    Empilhar(a + (b - a) * ((float)i / passos) + (d - a) * ((float)j / passos));
        }
        var desl = new Vector3[v.Length]; var movido = new bool[v.Length];
        int fora = 0; float maior = 0f;
        for (int i = 0; i < v.Length; i++)
        {
            int k = Celula(v[i], c, out float r);
            if (k < 0 || float.IsNegativeInfinity(raio[k]) || r >= raio[k] + distancia) continue;
            desl[i] = (v[i] - c) * ((raio[k] + distancia) / r - 1f);
            movido[i] = true; fora++; maior = Math.Max(maior, desl[i].magnitude);
        }
        var extra = new Vector3[v.Length]; var comExtra = new bool[v.Length];
        for (int t = 0; t + 2 < tri.Length; t += 3)
        {
            Vector3 soma = Vector3.zero; int n = 0;
            for (int q = 0; q < 3; q++) if (movido[tri[t + q]]) { soma += desl[tri[t + q]]; n++; }
            if (n == 0 || n == 3) continue;
            for (int q = 0; q < 3; q++)
                if (!movido[tri[t + q]] && !comExtra[tri[t + q]]) { extra[tri[t + q]] = soma * (0.5f / n); comExtra[tri[t + q]] = true; }
        }
        for (int i = 0; i < v.Length; i++) v[i] += desl[i] + extra[i];
        return $"{fora} de {v.Length} pontos do cabelo postos fora da cabeca ({cabeca.Count} malha(s), distancia {distancia * 1000f:0.#} mm, maior {maior * 100f:0.0} cm)";
    }

    // Pontos e triangulos (todas as submalhas) de uma malha; sem leitura pela CPU, pela GPU.
    internal static (Vector3[], int[]) LerMalha(Mesh m, StringBuilder log)
    {
        if (m.isReadable) return (m.vertices, m.triangles);
        Exportar.LerGpu(m, out var pos, out _, out var tris, out _, log);
        var todos = new List<int>();
        foreach (var t in tris) todos.AddRange(t);
        return (pos, todos.ToArray());
    }

    // ----------------------------------------------------------------------
    // Miniaturas: miniatura.png de cada .fmcloth, com o selo.
    // ----------------------------------------------------------------------

    private static readonly Dictionary<string, Texture2D> miniaturas = new();
    private static readonly HashSet<string> miniaturasFalhas = new();

    internal static Texture2D Miniatura(string addressableID) => Fios.MiniaturaDe(PrefixoImagem, Pasta, addressableID, miniaturas, miniaturasFalhas, "acessorios");
}

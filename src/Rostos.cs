/*
 * FC faces, their regions and the tattoos. PrepararColecoes appends rows to two of the editor's
 * grids, copying the game's first row: the nose grid gets one row per region preset of the
 * cranium grids (Cranium.ChavesNariz, nose first) and one per face package faces/face_N.fmcloth,
 * the face-paint grid one per tattoos/tattoo_N.png. Each row's image is
 * "FMManagerSuite_Rosto_<key>": a preset key ("jaw_2"), "face_N" (region face: the faces show under
 * Face Regions and Face Shape (FC)) or "tat_N"; a row is read back through that image. A click under Face
 * Regions (FC) (CliqueRegiaoFc) keeps the face in the save's escolha.txt and the region presets
 * in escolha_regioes.txt, outside the game's save; the nose preset is the avatar's nose row and
 * the tattoo its face-paint row. Montar builds the chosen face on an avatar: the package's base
 * head (cabeca_base.bin) morphed by Cranium with the face's preset, the chosen region presets and
 * the editor's sliders (the game face's blend shapes), skinned to the avatar's bones; bones only
 * the FC rig has become shadows under the head, where the package's bind_ref puts them, and hair
 * fitted to this face (CabecaBase) moves onto them (TrocarPorSombras). The game head is hidden.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FM.Graphics.CharacterBuilder.AppearanceController;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using UnityEngine;

namespace ManagerSuite;

internal static class Rostos
{
    internal const string PrefixoImagem = "FMManagerSuite_Rosto_";
    private const string PrefixoSombra = "FMManagerSuite_Sombra_";
    private const string GradeNariz = "NoseStylesDataCollection", GradePintura = "FacePaintDataCollection";
    /// <summary>
    /// The Cranium region whose rows are the faces: "face_3" is faces/face_3.fmcloth when that
    /// file exists, and Categorias shows it under Face Shape (FC).
    /// </summary>
    private const string RegiaoRosto = "face";
    private static string Pasta => Caminhos.C(Plugin.Pasta, "roupas", "rostos");
    private static string PastaTat => Caminhos.C(Plugin.Pasta, "roupas", "tatuagens");
    private static string ArqEscolha => Saves.Arquivo("escolha.txt");
    private static string ArqRegioes => Saves.Arquivo("escolha_regioes.txt");
    private static string ArquivoRosto(string n) => Caminhos.C(Pasta, "rosto_" + n + ".fmcloth");

    /// <summary>Keyed by native pointer: a grid is extended once.</summary>
    private static readonly HashSet<IntPtr> colecoesFeitas = new();
    private static readonly Dictionary<string, Texture2D> miniaturas = new();
    private static readonly HashSet<string> miniaturasFalhas = new();
    /// <summary>The head of the face last built, in the package's space plus its anchor.</summary>
    private static Vector3[] cabeca;

    internal static void Aplicar(Harmony harmony)
    {
        try
        {
            var alvo = AccessTools.Method(typeof(AppearanceObject), nameof(AppearanceObject.SetPart), new[] { typeof(PartID), typeof(GameObject) });
            if (alvo == null) { Plugin.Registro.LogWarning("rostos: AppearanceObject.SetPart nao encontrado"); return; }
            harmony.Patch(alvo, postfix: new HarmonyMethod(typeof(Rostos), nameof(SetPartPostfix)));
            Plugin.Registro.LogInfo("rostos: patch em AppearanceObject.SetPart (cabeca do jogo sob o rosto do FC)");
        }
        catch (Exception e) { Plugin.Registro.LogError($"rostos: patch: {e}"); }
    }

    // Uma cabeca nova do jogo sob o rosto do FC apareceria junto dele: o Vigia veste de novo, e o
    // rosto montado a esconde.
    private static void SetPartPostfix(PartID __0)
    {
        if (__0 == PartID.Head && Vigia.RostoAtivo) Vigia.Chutar();
    }

    // ---------------- linhas das grades ----------------

    internal static void PrepararColecoes()
    {
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || colecoesFeitas.Contains(dc.Pointer)) continue;
            var chaves = dc.name == GradeNariz ? ChavesNariz() : dc.name == GradePintura ? Numeros(PastaTat, "tat_", ".png").Select(n => "tat_" + n).ToList() : null;
            // Sem nada a acrescentar, a grade fica para a proxima vez (os arquivos podem chegar).
            if (chaves != null && chaves.Count > 0 && Inserir(dc, chaves)) colecoesFeitas.Add(dc.Pointer);
        }
    }

    // Os presets das regioes (nariz primeiro) e depois os rostos que nao sao tambem um preset.
    private static List<string> ChavesNariz()
    {
        Cranium.Carregar();
        var l = Cranium.ChavesNariz();
        foreach (var n in Numeros(Pasta, "rosto_", ".fmcloth"))
            if (!l.Contains(RegiaoRosto + "_" + n)) l.Add(RegiaoRosto + "_" + n);
        return l;
    }

    /// <summary>
    /// The numbers N of the files in the folder named, after Caminhos, like prefixo + N + ext
    /// ("tat_3.png" is tattoo_3.png on disk), in numeric order.
    /// </summary>
    private static List<string> Numeros(string pasta, string prefixo, string ext)
    {
        var l = new List<string>();
        if (!Directory.Exists(pasta)) return l;
        foreach (var f in Directory.GetFiles(pasta, "*" + ext))
        {
            string nome = Path.GetFileNameWithoutExtension(f), n = nome.Substring(nome.LastIndexOf('_') + 1);
            if (n.Length > 0 && n.All(c => c >= '0' && c <= '9') && Path.GetFileName(Caminhos.C(pasta, prefixo + n + ext)) == Path.GetFileName(f)) l.Add(n);
        }
        l.Sort((a, b) => a.Length != b.Length ? a.Length - b.Length : string.CompareOrdinal(a, b));
        return l;
    }

    // Uma linha por chave no fim de cada coluna, copiando a primeira linha do jogo: Key e o indice,
    // PhoneButtonText o numero do botao, Images a imagem. Devolve false so em erro.
    private static bool Inserir(DataCollection dc, List<string> chaves)
    {
        try
        {
            var ints = new List<IntDataSet>(); var strs = new List<StringDataSet>(); var bools = new List<BoolDataSet>();
            int n = Fios.Colunas(dc, "rostos", ints, strs, bools);
            if (n < 0) return true;
            if (n == 0) { Plugin.Registro.LogWarning($"rostos: {dc.name}: colunas vazias; grade nao alterada"); return true; }
            // Ja estendida (o jogo recarregou a mesma grade): nada entra duas vezes.
            foreach (var col in strs)
                for (int i = 0; col.Name.StartsWith("Images") && i < n; i++)
                    if (col.m_rows[i] != null && col.m_rows[i].StartsWith(PrefixoImagem)) return true;
            foreach (var col in ints) for (int i = 0; i < chaves.Count; i++) col.m_rows.Add(col.Name == "Key" ? n + i : col.m_rows[0]);
            foreach (var col in strs)
                for (int i = 0; i < chaves.Count; i++)
                    col.m_rows.Add(col.Name.StartsWith("Images") ? PrefixoImagem + chaves[i] : col.Name == "PhoneButtonText" ? (n + i + 1).ToString() : col.m_rows[0]);
            foreach (var col in bools) for (int i = 0; i < chaves.Count; i++) col.m_rows.Add(col.m_rows[0]);
            Plugin.Registro.LogInfo($"rostos: {dc.name}: {chaves.Count} linha(s) a partir da {n}; Rows={dc.Rows}");
            return true;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"rostos: {dc.name}: {ex.Message}"); return false; }
    }

    // A chave da nossa linha numa grade (a imagem sem o prefixo), ou null para uma linha do jogo.
    private static string Chave(string colecao, int linha)
    {
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || dc.name != colecao) continue;
            for (int i = 0; i < dc.ColumnData.Count; i++)
            {
                var col = dc.ColumnData[i]?.TryCast<StringDataSet>();
                if (col == null || !col.Name.StartsWith("Images") || linha < 0 || linha >= col.m_rows.Count) continue;
                var img = col.m_rows[linha];
                return img != null && img.StartsWith(PrefixoImagem) ? img.Substring(PrefixoImagem.Length) : null;
            }
        }
        return null;
    }

    // "face_3" com faces/face_3.fmcloth presente da "3"; outra chave, null.
    private static string NumeroRosto(string chave)
    {
        if (chave == null || Cranium.RegiaoDe(chave) != RegiaoRosto) return null;
        string n = chave.Substring(RegiaoRosto.Length + 1);
        return File.Exists(ArquivoRosto(n)) ? n : null;
    }

    internal static Texture2D Miniatura(string id)
    {
        int i = id.IndexOf(PrefixoImagem, StringComparison.Ordinal);
        if (i < 0) return null;
        string chave = id.Substring(i + PrefixoImagem.Length);
        if (miniaturas.TryGetValue(chave, out var cache) && cache != null) return cache;
        if (miniaturasFalhas.Contains(chave)) return null;
        try
        {
            // A tatuagem e a propria imagem; o rosto, a miniatura.png do pacote; o preset, a imagem
            // que a linha da grade nomeia (preset|destino) na pasta do cranium.
            string arq = chave.StartsWith("tat_") ? Caminhos.C(PastaTat, chave + ".png")
                : NumeroRosto(chave) is string n ? ArquivoRosto(n) : Caminhos.C(Pasta, "cranium", Destino(chave) + ".png");
            if (!File.Exists(arq)) { miniaturasFalhas.Add(chave); return null; }
            byte[] dados;
            if (arq.EndsWith(".fmcloth"))
            {
                using var zip = ZipFile.OpenRead(arq);
                var ent = zip.GetEntry("miniatura.png");
                if (ent == null) { miniaturasFalhas.Add(chave); return null; }
                using var ms = new MemoryStream();
                using (var s = ent.Open()) s.CopyTo(ms);
                dados = ms.ToArray();
            }
            else dados = File.ReadAllBytes(arq);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = PrefixoImagem + chave };
            if (!ImageConversion.LoadImage(tex, dados)) { UnityEngine.Object.Destroy(tex); miniaturasFalhas.Add(chave); return null; }
            SeloEA.Aplicar(tex);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return miniaturas[chave] = tex;
        }
        catch (Exception ex) { miniaturasFalhas.Add(chave); Plugin.Registro.LogWarning($"rostos: miniatura {chave}: {ex.Message}"); return null; }
    }

    private static string Destino(string chave)
    {
        foreach (var grade in Cranium.Grades.Values)
            foreach (var (c, d) in grade) if (c == chave) return d;
        return chave;
    }

    // ---------------- escolhas ----------------

    /// <summary>
    /// A click on the nose grid under Face Regions (FC) or one of its regions. A face row is kept
    /// in escolha.txt; a preset row in escolha_regioes.txt, dropping the later regions that share
    /// its morphs (they would overwrite it). The game's row shown first takes the region's choice
    /// off; under Face Regions (FC) every region, and there and under Face Shape (FC) the face.
    /// </summary>
    internal static void CliqueRegiaoFc(string regiao, int linhaReal)
    {
        string chave = Chave(GradeNariz, linhaReal), n = NumeroRosto(chave);
        var regioes = Regioes();
        if (n != null)
        {
            File.WriteAllText(ArqEscolha, n);
            Plugin.Registro.LogInfo($"rostos: rosto {n} do FC escolhido ({ArqEscolha})");
        }
        else
        {
            if (chave != null)
            {
                string r = Cranium.RegiaoDe(chave);
                regioes[r] = chave;
                foreach (var s in Cranium.Sobrepostas(r)) regioes.Remove(s);
            }
            else if (regiao == "regions") regioes.Clear();
            else regioes.Remove(regiao);
            if (chave == null && (regiao == RegiaoRosto || regiao == "regions") && File.Exists(ArqEscolha))
            {
                File.Delete(ArqEscolha);
                Plugin.Registro.LogInfo("rostos: rosto do FC tirado");
            }
            File.WriteAllLines(ArqRegioes, regioes.Select(kv => kv.Key + "=" + kv.Value));
            Plugin.Registro.LogInfo($"rostos: regioes do FC: {string.Join(" ", regioes.Select(kv => kv.Key + "=" + kv.Value))} ({ArqRegioes})");
        }
        Vigia.Chutar();
    }

    // As regioes escolhidas no save; com o boneco, tambem o nariz que a linha dele no jogo aponta.
    private static Dictionary<string, string> Regioes(AppearanceController ac = null)
    {
        var d = new Dictionary<string, string>();
        if (File.Exists(ArqRegioes))
            foreach (var linha in File.ReadAllLines(ArqRegioes))
            {
                int i = linha.IndexOf('=');
                if (i > 0) d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
            }
        var nariz = ac == null ? null : Chave(GradeNariz, ac.m_currentAppearanceData.NoseIndex);
        if (Cranium.RegiaoDe(nariz) == "nose") d["nose"] = nariz;
        return d;
    }

    private static string Escolha() => File.Exists(ArqEscolha) ? File.ReadAllText(ArqEscolha).Trim() : null;

    // A tatuagem (o numero de tattoo_N.png) na linha de pintura do rosto do boneco do usuario.
    internal static string EscolhaTat()
    {
        var ac = Vigia.UltimoUsuario;
        var chave = ac == null ? null : Chave(GradePintura, ac.m_currentAppearanceData.FacePaintIndex);
        return chave != null && chave.StartsWith("tat_") ? chave.Substring(4) : null;
    }

    // ---------------- o rosto no boneco ----------------

    /// <summary>The chosen face's file under wardrobe/, or null, like Fios.ArquivoCabelo.</summary>
    internal static string Arquivo(AppearanceController ac)
    {
        string n = Escolha();
        return !string.IsNullOrEmpty(n) && File.Exists(ArquivoRosto(n)) ? Path.Combine("rostos", "rosto_" + n + ".fmcloth") : null;
    }

    /// <summary>What the build depends on besides the file: the cranium data, the regions and the sliders.</summary>
    internal static string Assinatura(AppearanceController ac, Pacote pac)
    {
        Cranium.Carregar();
        return Cranium.Geracao + "|" + string.Join(" ", Regioes(ac).Select(kv => kv.Key + "=" + kv.Value))
            + "|" + string.Join(" ", Controles(ac).Select(kv => kv.Key + "=" + kv.Value));
    }

    // Os controles do FM que o cranium liga a morphs: o peso da forma de mesmo nome no rosto do jogo.
    private static Dictionary<string, float> Controles(Component ac)
    {
        var d = new Dictionary<string, float>();
        var rosto = ac == null ? null : RostoDoJogo(ac.transform);
        var m = rosto?.sharedMesh;
        if (m != null)
            foreach (var c in Cranium.Controles())
            {
                int i = m.GetBlendShapeIndex(c);
                if (i >= 0) d[c] = rosto.GetBlendShapeWeight(i);
            }
        return d;
    }

    private static SkinnedMeshRenderer RostoDoJogo(Transform raiz)
    {
        foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name == "FmFaceGrp" && t.GetComponentInChildren<SkinnedMeshRenderer>(true) is { } r) return r;
        return null;
    }

    internal static Vector3[] CabecaBase() => cabeca;

    /// <summary>
    /// Builds the chosen face under the avatar's head, like Cabelo.Aplicar builds hair: bones by
    /// name (a bone only the FC rig has becomes a shadow, or the head without bind_ref), the mesh
    /// morphed when the cranium data, the face's preset and a cabeca_base.bin of one point per
    /// vertex allow, the skin material in the coach's tone with the package's colour map.
    /// </summary>
    internal static Tenis.Resultado Montar(AppearanceOutfitObject torso, Pacote pac, Ajuste aj)
    {
        var log = new StringBuilder();
        if (!pac.EspacoFm || pac.Partes.Count == 0) return new Tenis.Resultado { Texto = "pacote de rosto invalido (sem espaco=fm)" };
        var ac = torso.GetComponentInParent<AppearanceController>();
        var (raiz, binds) = Tronco.BindsPorNome(torso.transform);
        var ossosPorNome = new Dictionary<string, Transform>();
        foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name.StartsWith("Character_")) ossosPorNome.TryAdd(t.name, t);
        if (!ossosPorNome.TryGetValue("Character_Head", out var cab) || !binds.TryGetValue("Character_Head", out var bCab))
            return new Tenis.Resultado { Texto = "osso Character_Head (ou o bindpose dele) nao encontrado" };
        var modelo = RostoDoJogo(raiz);
        if (modelo?.sharedMaterial == null) return new Tenis.Resultado { Texto = "rosto do jogo (FmFaceGrp) nao encontrado" };
        var parte = pac.Partes[0];

        // pesos: preset do rosto, regioes e controles do FM
        string chave = RegiaoRosto + "_" + Escolha();
        float[] w = null;
        if (Cranium.Carregar() && Cranium.TemPreset(chave))
        {
            var valores = Controles(ac);
            var texto = new StringBuilder();
            var regioes = Regioes(ac);
            w = Cranium.Pesos(chave, regioes, c => valores.TryGetValue(c, out var v) ? v : float.NaN, texto);
            log.AppendLine($"rosto do FC '{chave}': regioes {string.Join(" ", regioes.Values)}; controles {texto}");
        }
        else log.AppendLine($"rosto do FC '{chave}': sem morphs (cranium {(Cranium.Carregar() ? "sem o preset" : "ausente ou invalido")})");
        var cabecaBase = pac.CabecaBase;
        var cabecaMorfada = w == null || cabecaBase == null ? null : Cranium.Deformar(cabecaBase, w);
        if (w != null && cabecaMorfada == null) log.AppendLine($"  AVISO: cabeca_base.bin com {cabecaBase?.Length ?? 0} pontos e o cranium {Cranium.Nv}: sem morphs");
        bool morfado = cabecaMorfada != null && cabecaMorfada.Length == parte.Pos.Length;
        var pos = morfado ? cabecaMorfada : parte.Pos;
        var normais = morfado ? Cranium.Normais(parte.Pos, pos, parte.Tri, parte.Normal) : parte.Normal;
        var uv = morfado ? Cranium.Uv(parte.Uv, w) ?? parte.Uv : parte.Uv;

        var obj = new GameObject("FMManagerSuite_Rosto");
        obj.transform.SetParent(cab, false);
        obj.layer = torso.gameObject.layer;
        int nOssos = parte.Ossos.Length, sombras = 0;
        var ossos = new Il2CppReferenceArray<Transform>(nOssos);
        var bind = new Il2CppStructArray<Matrix4x4>(nOssos);
        for (int i = 0; i < nOssos; i++)
        {
            string nome = parte.Ossos[i];
            bool comRef = pac.BindRef != null && i < pac.BindRef.Length && Tronco.Valida(pac.BindRef[i]);
            if (ossosPorNome.TryGetValue(nome, out var o)) { ossos[i] = o; bind[i] = binds.TryGetValue(nome, out var bp) ? bp : comRef ? pac.BindRef[i] : bCab; }
            else if (comRef)
            {
                // osso so do rig do FC: a sombra fica sob a cabeca onde o bind_ref o poe
                var s = new GameObject(PrefixoSombra + nome).transform;
                s.SetParent(obj.transform, false);
                var l = bCab * pac.BindRef[i].inverse;
                s.localPosition = l.GetColumn(3);
                s.localRotation = l.rotation;
                ossos[i] = s; bind[i] = BindSombra(s, bCab); sombras++;
            }
            else { ossos[i] = cab; bind[i] = bCab; log.AppendLine($"  AVISO: osso {nome} nao existe neste boneco -> cabeca"); }
        }
        var mapa = Enumerable.Range(0, nOssos).ToArray();
        var verts = Rapido.Somar(pos, parte.Ancora);
        var usada = new Pacote.Parte { Ossos = parte.Ossos, Normal = normais, Idx = parte.Idx, Peso = parte.Peso };
        normais = Tronco.AdaptarAoCorpo(verts, usada, pac.BindRef, mapa, bind, log) ?? normais;
        cabeca = cabecaBase == null ? null : Rapido.Somar(cabecaMorfada ?? cabecaBase, parte.Ancora);

        var malha = new Mesh { name = "FMManagerSuite_Rosto" };
        malha.vertices = verts;
        malha.normals = normais;
        malha.uv = uv;
        malha.triangles = parte.Tri;
        malha.boneWeights = Rapido.Pesos(parte.Idx, parte.Peso, verts.Length);
        malha.bindposes = bind;
        malha.RecalculateBounds();
        var mat = Tronco.MaterialPele(modelo.sharedMaterial, pac, torso.transform, log);
        var cor = Tenis.Decodificada(pac.Png, false, "FMManagerSuite_cor", TextureWrapMode.Clamp);
        foreach (var prop in new[] { "_BaseMap", "_BaseColorMap", "_MainTex", "_Albedo" })
            if (mat.HasProperty(prop)) { mat.SetTexture(prop, cor); break; }
        var smr = obj.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = malha;
        smr.bones = ossos;
        smr.rootBone = cab;
        smr.sharedMaterial = mat;
        smr.updateWhenOffscreen = true;
        Tenis.QuatroOssos(smr);
        Posses.Guardar(obj, malha);
        Posses.Guardar(obj, mat);
        int escondidos = Tronco.EsconderCabeca(raiz, new List<Renderer>());
        log.AppendLine($"rosto do FC: {verts.Length} vertices ({(morfado ? "com morphs" : "como o pacote")}), {nOssos} ossos ({sombras} sombras), {escondidos} renderizador(es) da cabeca do jogo escondidos");
        return new Tenis.Resultado { Raiz = obj, Texto = log.ToString() };
    }

    // O bindpose de uma sombra: o do osso pai desfeito pela pose local dela.
    private static Matrix4x4 BindSombra(Transform s, Matrix4x4 bindPai) => Matrix4x4.TRS(s.localPosition, s.localRotation, Vector3.one).inverse * bindPai;

    /// <summary>
    /// Hair fitted to the worn face: each of its bones that the face has a shadow of goes onto
    /// that shadow, with the bindpose that keeps it in place, so hair and face share the bone.
    /// </summary>
    internal static int TrocarPorSombras(Transform raiz, string[] nomes, Il2CppReferenceArray<Transform> ossos,
        Il2CppStructArray<Matrix4x4> bind, Dictionary<string, Matrix4x4> binds)
    {
        var sombras = new Dictionary<string, Transform>();
        foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name.StartsWith(PrefixoSombra) && t.parent?.parent != null) sombras.TryAdd(t.name.Substring(PrefixoSombra.Length), t);
        int n = 0;
        for (int i = 0; i < nomes.Length; i++)
            if (sombras.TryGetValue(nomes[i], out var s) && binds.TryGetValue(s.parent.parent.name, out var bPai))
            { ossos[i] = s; bind[i] = BindSombra(s, bPai); n++; }
        return n;
    }
}

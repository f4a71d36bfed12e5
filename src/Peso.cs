/*
 * Adds the game's two body-weight blend shapes to a custom skinned mesh and keeps their weights in
 * step with the game character. Preparar finds the character root and asks Referencias for game
 * meshes that carry the endo/ecto pair. If the custom mesh lacks its own named shapes,
 * Deslocamentos builds them from the nearest game vertices, cloth is made to follow skin, and
 * normal deltas are derived before both frames are added at weight 100. Each link goes into a
 * shared list that Passo walks every frame, re-binding when the game mesh in use disappears and
 * copying the game's weights through Copiar. Read game shapes and finished displacement sets sit
 * in two static dictionaries that are emptied once they pass a size limit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ManagerSuite;

/// <summary>O peso e do FM, nao nosso: o jogo tem as duas formas "endo"/"ecto" de cada malha e so mexe no peso delas.
///
/// Os nossos deltas sao calculados por comparacao de pontos (nao por indice): para cada vertice nosso,
/// a forma do FM nos vertices que caem perto dele, ponderada pelo inverso da distancia. O resultado
/// fica em memoria, para nao refazer a conta.
///
/// No jogo o peso entra pelo mesmo caminho (SetBlendShapeWeight): a cada passo copiamos o do FM.</summary>
internal static class Peso
{
    /// <summary>A ligacao de cada peca nossa.
    /// Nosso = a SMR da peça com as formas; Ref = a SMR do FM que dita; Boneco, para procurar
    /// outra se esta sumir (troca de peça).</summary>
    private sealed class Ligacao
    {
        public SkinnedMeshRenderer Nosso, Ref;
        public Mesh RefMalha;   // com que ligamos: se o boneco muda de peça, esta muda a malha
        public Transform Boneco;
        /// <summary>
        /// Endo and Ecto index the shapes on our mesh; RefEndo and RefEcto index the matching pair
        /// on the game mesh, which for a face may be its WeightMorph pair rather than names ending
        /// in endo/ecto.
        /// </summary>
        public int Endo, Ecto, RefEndo, RefEcto;
        /// <summary>
        /// Multipliers applied to the game weight in Copiar; Ligar resets both to 1 every time a
        /// link is bound or re-bound.
        /// </summary>
        public float EscEndo = 1f, EscEcto = 1f;
        /// <summary>
        /// Unscaled time before which Passo will not search for a replacement game mesh; it starts
        /// at zero, so the first loss triggers a search at once.
        /// </summary>
        public float ProcurarEm;
        /// <summary>
        /// NaN compares unequal to every float, so the first Copiar after creation or re-binding
        /// always writes both weights.
        /// </summary>
        public float UltEndo = float.NaN, UltEcto = float.NaN;  // o ultimo peso copiado
    }

    /// <summary>
    /// Every live link; Preparar adds to it and Passo removes entries whose objects are gone or
    /// whose copy threw.
    /// </summary>
    private static readonly List<Ligacao> ligacoes = new();

    /// <summary>As formas de cada malha so se leem uma vez.</summary>
    private static readonly Dictionary<int, (Vector3[] v, Vector3[] en, Vector3[] ec, float pEn, float pEc)> lidas = new();

    /// <summary>
    /// Both names start with the prefix that Forma and Referencias skip, so our own shapes are
    /// never taken as a game source.
    /// </summary>
    private const string NomeEndo = "FMManagerSuite_endo";
    private const string NomeEcto = "FMManagerSuite_ecto";

    private const float Perto = 0.030f;      // ate aqui a forma do FM vale inteira
    private const float Longe = 0.080f;      // daqui em diante nada
    /// <summary>
    /// With Longe at 0.08 the neighbour search needs ceil(0.08 / 0.03) = 3 rings of cells, and
    /// cloth following needs ceil(0.14 / 0.03) = 5.
    /// </summary>
    private const float Celula = 0.03f;      // lado da celula da busca
    private const float AcompPerto = 0.08f, AcompLonge = 0.14f;

    /// <summary>A forma de peso de uma malha do FM: a primeira com o sufixo (sem olhar maiusculas),
    /// fora as nossas.</summary>
    private static int Forma(Mesh m, string fim)
    {
        for (int k = 0; k < m.blendShapeCount; k++)
        {
            string nome = m.GetBlendShapeName(k);
            // The suffix test ignores case, so "Body_Endo" and "body_endo" both match "endo".
            if (nome != null && nome.EndsWith(fim, StringComparison.OrdinalIgnoreCase) && !nome.StartsWith("FMManagerSuite")) return k;
        }
        return -1;
    }

    /// <summary>Todas as malhas do boneco do FM com as formas endo e ecto, nos LOD0 (no rosto,
    /// WeightMorph_02/WeightMorph_01), as ativas primeiro.</summary>
    private static List<(SkinnedMeshRenderer smr, int endo, int ecto)> Referencias(Transform boneco)
    {
        var refs = new List<(SkinnedMeshRenderer smr, int endo, int ecto)>();
        // Passing true includes inactive children, so a hidden game mesh can still be chosen; the
        // later sort puts active ones first.
        foreach (var smr in boneco.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null || smr.sharedMesh == null) continue;
            string nome = smr.gameObject.name;
            if (nome.StartsWith("FMManagerSuite") || smr.sharedMesh.name.StartsWith("FMManagerSuite")) continue;  // as nossas: nao ecoam peso
            // Only the first level of detail is kept: a name with _LOD1 is skipped, while _LOD0 or
            // no LOD tag at all passes.
            if (nome.Contains("_LOD") && !nome.Contains("_LOD0")) continue;
            Mesh m = smr.sharedMesh;
            if (m.blendShapeCount == 0) continue;
            int endo = Forma(m, "endo"), ecto = Forma(m, "ecto");
            // A mesh qualifies only when both suffixes are found; otherwise the face test looks at
            // the object and mesh names together, ignoring case, and uses WeightMorph_02 in the
            // endo slot and WeightMorph_01 in the ecto slot.
            if (endo >= 0 && ecto >= 0) refs.Add((smr, endo, ecto));
            else
            {
                string id = nome + "/" + m.name;
                if (id.IndexOf("Face", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int o2 = Forma(m, "WeightMorph_02"), o1 = Forma(m, "WeightMorph_01");
                    if (o2 >= 0 && o1 >= 0) refs.Add((smr, o2, o1));
                }
            }
        }
        // as ativas primeiro, e entre elas as que falam "endo"
        refs.Sort((a, b) => Prioridade(b.smr, b.endo) - Prioridade(a.smr, a.endo));
        return refs;
    }

    /// <summary>
    /// Scores a candidate as 2 if it is active in the hierarchy plus 1 if the chosen shape's name
    /// ends in endo. An active body mesh scores 3 and an inactive face using WeightMorph_02 scores
    /// 0. Referencias sorts descending by this score, so index 0, which Preparar and Passo bind to,
    /// is the best candidate.
    /// </summary>
    internal static int Prioridade(SkinnedMeshRenderer smr, int forma)
    {
        return (smr.gameObject.activeInHierarchy ? 2 : 0) + (smr.sharedMesh.GetBlendShapeName(forma).EndsWith("endo", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
    }

    /// <summary>Chave dos pontos + refs, para nao repetir a conta pesada: o numero de pontos, um hash
    /// de 64 bits das posicoes e as formas de cada malha do FM.</summary>
    private static string ChavePontos(Vector3[] v, List<(SkinnedMeshRenderer smr, int endo, int ecto)> refs)
    {
        var s = new System.Text.StringBuilder();
        s.Append(v.Length).Append('|');
        // Each coordinate's raw bit pattern is folded in with an xor and a multiply, so any change
        // in any position, or in their order, changes the key.
        ulong h = 1469598103934665603;
        foreach (var p in v)
        {
            h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.x)) * 1099511628211;
            h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.y)) * 1099511628211;
            h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.z)) * 1099511628211;
        }
        s.Append(h.ToString("x16"));
        // The game meshes and shape indices are part of the key, so the same points checked
        // against a different set of game meshes are computed afresh.
        foreach (var r in refs) s.Append('|').Append(r.smr.sharedMesh.GetInstanceID()).Append(':').Append(r.endo).Append(':').Append(r.ecto);
        return s.ToString();
    }

    /// <summary>
    /// Exact element-by-element comparison that Deslocamentos runs after a key match, so two point
    /// sets that share a hash never share a result.
    /// </summary>
    private static bool Iguais(Vector3[] a, Vector3[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].x != b[i].x || a[i].y != b[i].y || a[i].z != b[i].z) return false;
        return true;
    }

    /// <summary>Os pontos e as formas endo/ecto de uma malha do FM, lidos uma vez e levados a
    /// escala de uma moldura de 100%.</summary>
    private static (Vector3[] v, Vector3[] en, Vector3[] ec, float pEn, float pEc) Ler(Mesh m, int en, int ec, System.Text.StringBuilder log)
    {
        // Keyed by instance id only: the first reading of a mesh is returned for every later call
        // on it, whatever shape indices are passed.
        int id = m.GetInstanceID();
        if (lidas.TryGetValue(id, out var lida)) return lida;
        // Only the first item of the LerMalha result, the positions, is used.
        var v = Acessorios.LerMalha(m, log).Item1;
        var dEn = Deltas(m, en, out float pEn);
        var dEc = Deltas(m, ec, out float pEc);
        // Rescales the last frame to a weight of 100: deltas from a frame stored at weight 50 are
        // doubled, so at weight 50 the linear blend still gives the original displacement. The
        // 0.001 floor keeps a zero frame weight from dividing by zero.
        for (int i = 0; i < dEn.Length; i++) dEn[i] *= 100f / Math.Max(0.001f, pEn);
        for (int i = 0; i < dEc.Length; i++) dEc[i] *= 100f / Math.Max(0.001f, pEc);
        // Once more than 64 meshes are stored, the whole cache is emptied rather than trimmed.
        if (lidas.Count > 64) lidas.Clear();
        lidas[id] = (v, dEn, dEc, pEn, pEc);
        return lidas[id];
    }

    /// <summary>Os deltas da ultima moldura de uma forma e o peso dela: da malha, se legivel,
    /// senao do buffer de formas da GPU (40 bytes por ponto: indice, posicao, normal, tangente).</summary>
    private static Vector3[] Deltas(Mesh m, int forma, out float peso)
    {
        int molduras = m.GetBlendShapeFrameCount(forma);
        // Only the last frame is used; with no frames the weight is taken as 100.
        peso = molduras > 0 ? m.GetBlendShapeFrameWeight(forma, molduras - 1) : 100f;
        int n = m.vertexCount;
        var d = new Vector3[n];
        // Readable meshes give their deltas from the CPU copy; only position deltas are kept, and
        // the normal and tangent arrays are discarded.
        if (m.isReadable)
        {
            var dv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
            m.GetBlendShapeFrameVertices(forma, molduras - 1, dv, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n), new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n));
            for (int i = 0; i < n; i++) d[i] = dv[i];
            return d;
        }
        // Unreadable meshes are read back from the GPU blend-shape buffer in per-shape layout,
        // where each shape occupies one contiguous index range.
        var buffer = m.GetBlendShapeBuffer(UnityEngine.Rendering.BlendShapeBufferLayout.PerShape);
        if (buffer == null) throw new InvalidOperationException("GetBlendShapeBuffer nulo");
        byte[] bytes;
        // The buffer is disposed even if copying its bytes throws.
        try { bytes = Exportar.Bytes(buffer); }
        finally { buffer.Dispose(); }
        var faixa = m.GetBlendShapeBufferRange(forma);
        // Only single-frame shapes are accepted here, since the range is read as one frame's
        // entries.
        if (molduras != 1) throw new InvalidOperationException($"forma com {molduras} molduras (so 1 e lida pela GPU)");
        // The last entry of the range must fit before any read: an endIndex of 99 needs at least
        // 4000 bytes.
        if ((long)((faixa.endIndex + 1u) * 40ul) > bytes.Length)
            throw new InvalidOperationException($"buffer de formas menor que o esperado ({bytes.Length} bytes, ate {faixa.endIndex})");
        for (long k = faixa.startIndex; k <= faixa.endIndex; k++)
        {
            long o = k * 40L;
            // Each 40-byte entry starts with the vertex index. Entries naming a vertex outside the
            // mesh are ignored, and vertices with no entry keep a zero delta.
            int idx = (int)BitConverter.ToUInt32(bytes, (int)o);
            if (idx >= 0 && idx < n)
                d[idx] = new Vector3(BitConverter.ToSingle(bytes, (int)o + 4), BitConverter.ToSingle(bytes, (int)o + 8), BitConverter.ToSingle(bytes, (int)o + 12));
        }
        return d;
    }

    /// <summary>Os deslocamentos endo/ecto de cada ponto nosso: a media dos 4 pontos do FM mais perto,
    /// pelo inverso da distancia, inteira ate Perto e sumindo ate Longe.</summary>
    internal static string Deslocamentos(Vector3[] v, Transform boneco, out Vector3[] oEn, out Vector3[] oEc, out bool ok)
    {
        var log = new System.Text.StringBuilder();
        oEn = new Vector3[v.Length];
        oEc = new Vector3[v.Length];
        ok = false;
        var refs = Referencias(boneco);
        if (refs.Count == 0) return "peso: nenhuma malha do FM com as formas endo/ecto neste boneco";

        string chave = ChavePontos(v, refs);
        if (feitos.TryGetValue(chave, out var f) && Iguais(f.V, v))
        {
            Array.Copy(f.En, oEn, v.Length);
            Array.Copy(f.Ec, oEc, v.Length);
            ok = true;
            return f.Resumo + " (do cache)";
        }
        float t0 = Time.realtimeSinceStartup;

        // so os pontos do FM perto da peca
        var pFm = new List<Vector3>();
        var dEn = new List<Vector3>();
        var dEc = new List<Vector3>();
        // The bounding box of our points is widened by Longe on every side. A game point outside
        // it is more than Longe from all our points along some axis, so it could never contribute.
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        foreach (var p in v)
        {
            if (p.x < minX) minX = p.x;
            if (p.y < minY) minY = p.y;
            if (p.z < minZ) minZ = p.z;
            if (p.x > maxX) maxX = p.x;
            if (p.y > maxY) maxY = p.y;
            if (p.z > maxZ) maxZ = p.z;
        }
        const float Margem = Longe;
        minX -= Margem; minY -= Margem; minZ -= Margem;
        maxX += Margem; maxY += Margem; maxZ += Margem;
        int malhas = 0;
        foreach (var (smr, endoI, ectoI) in refs)
        {
            (Vector3[] v, Vector3[] en, Vector3[] ec, float pEn, float pEc) fm;
            // A mesh that fails to read is noted in the log and skipped; the remaining meshes
            // still count.
            try { fm = Ler(smr.sharedMesh, endoI, ectoI, log); }
            catch (Exception e) { log.Append($" ({smr.sharedMesh.name}: {e.Message})"); continue; }
            // Skipped when the position and delta counts differ, since index i must address both
            // arrays.
            if (fm.v.Length != fm.en.Length) continue;
            malhas++;
            for (int i = 0; i < fm.v.Length; i++)
            {
                var p = fm.v[i];
                if (p.x < minX || p.y < minY || p.z < minZ || p.x > maxX || p.y > maxY || p.z > maxZ) continue;
                pFm.Add(p);
                dEn.Add(fm.en[i]);
                dEc.Add(fm.ec[i]);
            }
        }
        if (pFm.Count == 0) return $"peso: nenhum ponto do FM perto da peca ({malhas} malha(s)){log}";

        // grade fixa por celula (um inteiro por chave: as contas rodam milhoes de vezes)
        static long Chave(int x, int y, int z) => ((long)(x + 1000000) << 42) | ((long)(y + 1000000) << 21) | (z + 1000000);
        // Chave packs three cell indices into 21 bits each after adding 1000000, so indices from
        // -1000000 to 1097151 stay apart; at 3 cm cells that reaches tens of kilometres.
        var cel = new Dictionary<long, List<int>>();
        var aFm = pFm.ToArray();
        for (int i = 0; i < aFm.Length; i++)
        {
            long k = Chave(Rapido.Piso(aFm[i].x / Celula), Rapido.Piso(aFm[i].y / Celula), Rapido.Piso(aFm[i].z / Celula));
            if (!cel.TryGetValue(k, out var l)) cel[k] = l = new List<int>();
            l.Add(i);
        }
        // top holds the indices of the four nearest game points so far and d2Top their squared
        // distances. Both are kept sorted nearest first, with -1 and MaxValue marking empty slots.
        int[] top = new int[4];
        float[] d2Top = new float[4];
        // inseridos counts accepted insertions, not points seen; after four insertions d2Top[3]
        // holds a real distance.
        int inseridos = 0;
        int comForma = 0;
        float maior = 0f;
        int camadas = (int)MathF.Ceiling(Longe / Celula);
        var aEn = dEn.ToArray();
        var aEc = dEc.ToArray();
        for (int vi = 0; vi < v.Length; vi++)
        {
            Vector3 p = v[vi];
            int cx = Rapido.Piso(p.x / Celula), cy = Rapido.Piso(p.y / Celula), cz = Rapido.Piso(p.z / Celula);
            inseridos = 0;
            for (int k = 0; k < 4; k++) { top[k] = -1; d2Top[k] = float.MaxValue; }
            // Searches shell by shell: ring 1 is the 3x3x3 block around the point's own cell, and
            // each later ring visits only its outer shell.
            for (int camada = 1; camada <= camadas; camada++)
            {
                for (int dx = -camada; dx <= camada; dx++)
                    for (int dy = -camada; dy <= camada; dy++)
                        for (int dz = -camada; dz <= camada; dz++)
                        {
                            if (camada > 1 && Math.Abs(dx) != camada && Math.Abs(dy) != camada && Math.Abs(dz) != camada) continue;
                            if (!cel.TryGetValue(Chave(cx + dx, cy + dy, cz + dz), out var lista)) continue;
                            foreach (int idx in lista)
                            {
                                float d2 = Rapido.D2(aFm[idx], p);
                                // A point no closer than the current fourth is dropped; otherwise
                                // farther entries shift down one slot and it is inserted, an
                                // insertion sort over four items.
                                if (d2 >= d2Top[3]) continue;
                                int j = 3;
                                while (j > 0 && d2Top[j - 1] > d2) { d2Top[j] = d2Top[j - 1]; top[j] = top[j - 1]; j--; }
                                d2Top[j] = d2;
                                top[j] = idx;
                                inseridos++;
                            }
                        }
                // Stops once four points are held and the fourth lies within camada * Celula. Any
                // point in an unvisited cell is at least that far away because p lies inside the
                // centre cell, so the four cannot improve. Otherwise the search ends after 3
                // rings, which is 9 cm and beyond Longe.
                if (inseridos >= 4 && MathF.Sqrt(d2Top[3]) <= camada * Celula) break;
            }
            // A vertex with no game point within reach keeps a zero displacement.
            if (top[0] < 0) continue;
            float d = MathF.Sqrt(d2Top[0]);
            // Strength depends only on the nearest distance: at d = 0.055 the value before Sat is
            // 1 - 0.025 / 0.05 = 0.5, and from 8 cm on it is zero or less, so the vertex is
            // skipped.
            float forca = Rapido.Sat(1f - (d - Perto) / (Longe - Perto));
            if (forca <= 0f) continue;
            float bx = 0f, by = 0f, bz = 0f, bex = 0f, bey = 0f, bez = 0f, soma = 0f;
            // Inverse-distance weights over up to four neighbours: at 1 cm and 3 cm the weights
            // are about 66.7 and 28.6, so the nearer point counts about 2.3 times as much.
            for (int k = 0; k < 4; k++)
            {
                if (top[k] < 0) continue;
                float w = 1f / (MathF.Sqrt(d2Top[k]) + 0.005f);  // 5 mm: so a media do lado mais perto do FM
                var de = aEn[top[k]]; bx += de.x * w; by += de.y * w; bz += de.z * w;
                var dc = aEc[top[k]]; bex += dc.x * w; bey += dc.y * w; bez += dc.z * w;
                soma += w;
            }
            // Dividing by the weight sum turns the sums into an average, and multiplying by forca
            // fades that average out with distance.
            float esc = forca / soma;
            oEn[vi] = Rapido.V(bx * esc, by * esc, bz * esc);
            oEc[vi] = Rapido.V(bex * esc, bey * esc, bez * esc);
            comForma++;
            // maior tracks the longest displacement for the summary, where it is shown in
            // centimetres.
            float tam = MathF.Max(Rapido.Tam(oEn[vi]), Rapido.Tam(oEc[vi]));
            if (tam > maior) maior = tam;
        }
        ok = true;
        string resumo = $"peso: {comForma}/{v.Length} vertices com as formas do FM (ate {maior * 100f:0.0} cm), {aFm.Length} pontos de {malhas} malha(s), {(Time.realtimeSinceStartup - t0) * 1000f:0} ms{log}";
        // The cache stores copies of both the points and the results, so callers may change their
        // arrays without affecting it; above 48 entries it is emptied.
        if (feitos.Count > 48) feitos.Clear();
        feitos[chave] = new Feito { V = (Vector3[])v.Clone(), En = (Vector3[])oEn.Clone(), Ec = (Vector3[])oEc.Clone(), Resumo = resumo };
        return resumo;
    }

    /// <summary>Uma entrada do cache: copias dos pontos (para conferir a chave) e dos deslocamentos.</summary>
    private sealed class Feito
    {
        public Vector3[] V, En, Ec;
        public string Resumo;
    }

    private static readonly Dictionary<string, Feito> feitos = new();

    /// <summary>Da a nossa peca as formas endo/ecto do FM (se ainda nao tem) e a liga ao boneco
    /// para copiar o peso.</summary>
    internal static string Preparar(SkinnedMeshRenderer nosso, Transform dentro)
    {
        var log = new System.Text.StringBuilder();

        if (nosso == null || nosso.sharedMesh == null) return "peso: sem malha";

        // Climbs from dentro to the nearest ancestor with an AppearanceController, or to the root
        // if none has one, and treats that node as the character.
        Transform boneco = dentro;
        while (boneco.parent != null && boneco.GetComponent<FM.Graphics.CharacterBuilder.AppearanceController.AppearanceController>() == null) boneco = boneco.parent;

        var refs = Referencias(boneco);
        if (refs.Count == 0) return "peso: nenhuma malha do FM com as formas endo/ecto neste boneco";

        var malha = nosso.sharedMesh;
        int en = malha.GetBlendShapeIndex(NomeEndo), ec = malha.GetBlendShapeIndex(NomeEcto);
        // Shapes are built only when either named shape is missing; a mesh that already has both
        // keeps its shapes and only gets a new link.
        if (en < 0 || ec < 0)
        {
            // Deslocamentos and AcompanharPele need vertex positions and triangles, which only a
            // readable mesh gives.
            if (!malha.isReadable) return "peso: a nossa malha nao e legivel";
            var pontos = malha.vertices;
            var o = Deslocamentos(pontos, boneco, out var oEn, out var oEc, out var okPeso);
            if (!okPeso) return o;
            // Cloth following changes oEn and oEc in place, so it must run first; the normal
            // deltas then describe the final displacements.
            o += AcompanharPele(malha, pontos, oEn, oEc);   // antes das normais
            Vector3[] nEn = null, nEc = null;
            // If the normals fail, nEn and nEc stay null and the frames are added with position
            // deltas only.
            try { DeltasNormais(malha, pontos, oEn, oEc, out nEn, out nEc); }
            catch (Exception e) { o += "; normais das formas: " + e.Message; }
            // Frames are added at weight 100 to match the 100% scale of the game deltas, so
            // copying the game's weight value directly gives the same amount of change.
            malha.AddBlendShapeFrame(NomeEndo, 100f, oEn, nEn, null);
            malha.AddBlendShapeFrame(NomeEcto, 100f, oEc, nEc, null);
            nosso.sharedMesh = malha;
            // The indices are looked up again because the shapes did not exist before.
            en = malha.GetBlendShapeIndex(NomeEndo);
            ec = malha.GetBlendShapeIndex(NomeEcto);
            log.Append(o);
        }
        else log.Append("peso: formas ja na malha");

        // Drops any earlier link for this renderer and any link whose renderer is gone, so each
        // renderer has at most one link.
        ligacoes.RemoveAll(l => l.Nosso == null || l.Nosso == nosso);
        var lig = new Ligacao { Nosso = nosso, Boneco = boneco, Endo = en, Ecto = ec };
        // Binds to the highest-priority game mesh and copies at once, so the weight is right
        // before the next Passo.
        Ligar(lig, refs[0]);
        ligacoes.Add(lig);
        Copiar(lig);
        return log.ToString();
    }

    /// <summary>Nas nossas malhas com pele (submalhas 1 em diante), o tecido da submalha 0 segue os
    /// deslocamentos do ponto de pele mais perto: inteiro ate AcompPerto, nada a partir de AcompLonge.</summary>
    private static string AcompanharPele(Mesh malha, Vector3[] v, Vector3[] en, Vector3[] ec)
    {
        static long Chave(int x, int y, int z) => ((long)(x + 1000000) << 42) | ((long)(y + 1000000) << 21) | (z + 1000000);
        // Runs only on our own meshes (name prefix) that are readable and have a skin submesh
        // after submesh 0; otherwise it changes nothing and returns an empty string.
        if (!malha.name.StartsWith("FMManagerSuite") || !malha.isReadable || malha.subMeshCount < 2) return "";

        var pele = new bool[v.Length];
        // A vertex used by any submesh from 1 on counts as skin; cloth is what submesh 0 uses
        // without sharing it with skin.
        for (int s = 1; s < malha.subMeshCount; s++)
            foreach (int i in malha.GetTriangles(s))
                if (i >= 0 && i < v.Length) pele[i] = true;
        var tecido = new bool[v.Length];
        foreach (int i in malha.GetTriangles(0))
            if (i >= 0 && i < v.Length && !pele[i]) tecido[i] = true;

        var cel = new Dictionary<long, List<int>>();
        int nPele = 0;
        for (int i = 0; i < v.Length; i++)
        {
            if (!pele[i]) continue;
            nPele++;
            long k = Chave(Rapido.Piso(v[i].x / Celula), Rapido.Piso(v[i].y / Celula), Rapido.Piso(v[i].z / Celula));
            if (!cel.TryGetValue(k, out var l)) cel[k] = l = new List<int>();
            l.Add(i);
        }
        if (nPele == 0) return "";

        int camadas = (int)MathF.Ceiling(AcompLonge / Celula);
        int movidos = 0;
        // Results are written to copies and copied back into en and ec at the end, so the caller's
        // arrays change in place.
        var nEn = (Vector3[])en.Clone();
        var nEc = (Vector3[])ec.Clone();
        for (int vi = 0; vi < v.Length; vi++)
        {
            if (!tecido[vi]) continue;
            Vector3 p = v[vi];
            int cx = Rapido.Piso(p.x / Celula), cy = Rapido.Piso(p.y / Celula), cz = Rapido.Piso(p.z / Celula);
            int perto = -1;
            float d2Min = float.MaxValue;
            // Starts at ring 0, the point's own cell, and runs up to 5 rings, stopping early by
            // the same rule as Deslocamentos but for the single nearest skin point.
            for (int camada = 0; camada <= camadas; camada++)
            {
                for (int dx = -camada; dx <= camada; dx++)
                    for (int dy = -camada; dy <= camada; dy++)
                        for (int dz = -camada; dz <= camada; dz++)
                        {
                            if (camada > 0 && Math.Abs(dx) != camada && Math.Abs(dy) != camada && Math.Abs(dz) != camada) continue;
                            if (!cel.TryGetValue(Chave(cx + dx, cy + dy, cz + dz), out var lista)) continue;
                            foreach (int idx in lista)
                            {
                                float d2 = Rapido.D2(v[idx], p);
                                if (d2 < d2Min) { d2Min = d2; perto = idx; }
                            }
                        }
                if (perto >= 0 && MathF.Sqrt(d2Min) <= camada * Celula) break;
            }
            if (perto < 0) continue;
            // At 11 cm from the nearest skin point the value before Sat is 1 - (0.11 - 0.08) /
            // (0.14 - 0.08) = 0.5; t is the blend factor passed to Mistura.
            float t = Rapido.Sat(1f - (MathF.Sqrt(d2Min) - AcompPerto) / (AcompLonge - AcompPerto));
            if (t <= 0f) continue;
            nEn[vi] = Rapido.Mistura(en[vi], en[perto], t);
            nEc[vi] = Rapido.Mistura(ec[vi], ec[perto], t);
            movidos++;
        }
        Array.Copy(nEn, en, v.Length);
        Array.Copy(nEc, ec, v.Length);
        return $"; tecido acompanha a pele: {movidos} pontos ({nPele} de pele)";
    }

    /// <summary>As formas endo/ecto de uma SMR: as nossas, se ja estao na malha, senao as do FM.</summary>
    internal static bool FormasDe(SkinnedMeshRenderer smr, out Vector3[] en, out Vector3[] ec)
    {
        en = ec = null;
        Mesh malha = smr.sharedMesh;
        if (malha == null || malha.blendShapeCount == 0) return false;
        int ie = malha.GetBlendShapeIndex(NomeEndo), ic = malha.GetBlendShapeIndex(NomeEcto);
        int fe, fc;
        // Our own shapes are read only from a readable mesh and only from frame 0, the single
        // frame Preparar adds.
        if (ie >= 0 && ic >= 0 && malha.isReadable)
        {
            int n = malha.vertexCount;
            var dEn = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
            var dEc = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n);
            malha.GetBlendShapeFrameVertices(ie, 0, dEn, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n), new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n));
            malha.GetBlendShapeFrameVertices(ic, 0, dEc, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n), new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(n));
            en = new Vector3[n];
            ec = new Vector3[n];
            for (int i = 0; i < n; i++) { en[i] = dEn[i]; ec[i] = dEc[i]; }
            return true;
        }
        // Otherwise the game shapes come through Ler, scaled to 100%; the arrays returned are the
        // cached ones, so callers must not modify them.
        fe = Forma(malha, "endo");
        fc = Forma(malha, "ecto");
        if (fe < 0 || fc < 0) return false;
        var fm = Ler(malha, fe, fc, new System.Text.StringBuilder());
        en = fm.en;
        ec = fm.ec;
        return true;
    }

    /// <summary>As normais das formas: recalcula as normais da malha sem e com cada delta e guarda
    /// a diferenca nos pontos que se movem.</summary>
    private static void DeltasNormais(Mesh malha, Vector3[] pontos, Vector3[] dEn, Vector3[] dEc, out Vector3[] nEn, out Vector3[] nEc)
    {
        var tmp = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };  // = a nossa: muitos vertices
        try
        {
            tmp.vertices = pontos;
            tmp.triangles = malha.triangles;
            // n0 holds the rest-pose normals and must be read before Mudanca overwrites the
            // vertices of tmp.
            tmp.RecalculateNormals();
            var n0 = tmp.normals;
            nEn = Mudanca(tmp, pontos, dEn, n0);
            nEc = Mudanca(tmp, pontos, dEc, n0);
        }
        finally { UnityEngine.Object.Destroy(tmp); }
    }

    /// <summary>
    /// Displaces every point by its delta, recalculates normals on the shared temporary mesh and
    /// returns the change per vertex. Vertices with a zero delta get zero, even when a moving
    /// neighbour changed their recalculated normal.
    /// </summary>
    private static Vector3[] Mudanca(Mesh tmp, Vector3[] pontos, Vector3[] d, Vector3[] n0)
    {
        var v = new Vector3[pontos.Length];
        for (int i = 0; i < v.Length; i++)
        {
            var p = pontos[i];
            var de = d[i];
            p.x += de.x; p.y += de.y; p.z += de.z;
            v[i] = p;
        }
        tmp.vertices = v;
        tmp.RecalculateNormals();
        var n1 = tmp.normals;
        var nc = new Vector3[v.Length];
        for (int i = 0; i < nc.Length; i++)
        {
            var de = d[i];
            if (de.x != 0f || de.y != 0f || de.z != 0f) nc[i] = Rapido.V(n1[i].x - n0[i].x, n1[i].y - n0[i].y, n1[i].z - n0[i].z);
        }
        return nc;
    }

    /// <summary>
    /// RefMalha is recorded so Passo can notice when the bound renderer's mesh is swapped.
    /// </summary>
    private static void Ligar(Ligacao l, (SkinnedMeshRenderer smr, int endo, int ecto) r)
    {
        l.Ref = r.smr;
        l.RefMalha = r.smr.sharedMesh;
        l.RefEndo = r.endo;
        l.RefEcto = r.ecto;

        int fe = l.RefMalha.GetBlendShapeFrameCount(r.endo), fc = l.RefMalha.GetBlendShapeFrameCount(r.ecto);
        float pe = fe > 0 ? l.RefMalha.GetBlendShapeFrameWeight(r.endo, fe - 1) : 100f;
        float pc = fc > 0 ? l.RefMalha.GetBlendShapeFrameWeight(r.ecto, fc - 1) : 100f;
        // A frame weight other than 100 is only reported, at most three times across all links.
        // The scales stay 1 because Ler already rescaled the deltas to a 100 frame: game frame 50
        // with delta d gives d*w/50, and our frame 100 with 2d gives the same.
        if (Math.Abs(pe - 100f) > 0.01f || Math.Abs(pc - 100f) > 0.01f)
        {
            if (avisosMoldura++ < 3) Plugin.Registro.LogInfo($"peso: moldura das formas do FM em {pe:0.##}/{pc:0.##} (nao 100; agora conta certo)");
        }

        l.EscEndo = 1f;
        l.EscEcto = 1f;
    }

    private static int avisosMoldura;


    /// <summary>Copia o peso do FM para as nossas formas (so quando muda).</summary>
    private static void Copiar(Ligacao l)
    {
        // o nosso peso e o do FM
        float we = l.Ref.GetBlendShapeWeight(l.RefEndo) * l.EscEndo;
        float wc = l.Ref.GetBlendShapeWeight(l.RefEcto) * l.EscEcto;
        // Weights are written only when they differ from the last written value, so an unchanged
        // weight costs just two reads per frame.
        if (we != l.UltEndo) { l.Nosso.SetBlendShapeWeight(l.Endo, we); l.UltEndo = we; }
        if (wc != l.UltEcto) { l.Nosso.SetBlendShapeWeight(l.Ecto, wc); l.UltEcto = wc; }
    }

    /// <summary>A cada quadro: copia o peso de cada ligacao. Se a malha do FM sumir ou mudar
    /// (troca de peça), procura outra no boneco, uma vez por segundo.</summary>
    internal static void Passo()
    {
        // Walks backwards so RemoveAt does not skip the next link.
        for (int i = ligacoes.Count - 1; i >= 0; i--)
        {
            var l = ligacoes[i];
            try
            {
                // a peca ou o boneco sumiu
                if (l.Nosso == null || l.Boneco == null) { ligacoes.RemoveAt(i); continue; }
                // A new game mesh is sought when the bound renderer is gone, shows a different
                // mesh than at binding, or is inactive.
                if (l.Ref == null || l.Ref.sharedMesh == null || l.Ref.sharedMesh != l.RefMalha
                    || !l.Ref.gameObject.activeInHierarchy)
                {
                    // basta olhar uma vez por segundo
                    if (Time.unscaledTime < l.ProcurarEm) continue;
                    l.ProcurarEm = Time.unscaledTime + 1f;
                    var refs = Referencias(l.Boneco);
                    // With no candidate found, the link is kept and copying is skipped this frame;
                    // the next search comes a second later.
                    if (refs.Count == 0) continue;
                    Ligar(l, refs[0]);
                    // Forces the next Copiar to write both weights from the new binding.
                    l.UltEndo = l.UltEcto = float.NaN;
                }
                Copiar(l);
            }
            catch (Exception e)
            {
                // Any exception removes the link for good; warnings are capped at five for the
                // whole run.
                ligacoes.RemoveAt(i);
                if (avisos++ < 5) Plugin.Registro.LogWarning($"peso: {e.Message}");
            }
        }
    }

    private static int avisos;
}

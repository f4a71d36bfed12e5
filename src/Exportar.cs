/*
 * Saves every skin mesh under a root object to disk, at most a few per call: an .obj of the stored
 * geometry, an .obj of the live pose, a bones text file and a weights text file for each. When a
 * mesh is not CPU-readable, LerGpu rebuilds positions, normals, weights and triangles by reading
 * the vertex and index buffers back from the GPU through Atributo and Bytes. SoMaos uses the same
 * GPU path to build a mesh that keeps only the triangles around the hand bones. GuardarMaos writes
 * that mesh to a cache file, and LerMaos reads it back, remapping bone indices by bone name onto
 * the skeleton it is given. The two static sets and the pendente flag carry progress from one call
 * of Treinador to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace ManagerSuite;

/// <summary>
/// exporta as malhas de pele do personagem em .obj, com a pose viva,
/// os ossos e os pesos de cada uma
/// </summary>
internal static class Exportar
{
    /// <summary>
    /// file names already exported, or abandoned after two failures; a name in this set is skipped
    /// on every later pass until a forced pass clears it
    /// </summary>
    private static readonly HashSet<string> feitos = new();
    /// <summary>
    /// file names that failed once; a second failure moves the name into feitos so the mesh is not
    /// tried again
    /// </summary>
    private static readonly HashSet<string> erros = new();

    /// <summary>
    /// set to true only when a pass stops early with meshes left over, so the caller knows another
    /// pass is needed
    /// </summary>
    internal static bool pendente;

    /// <summary>
    /// malhas por passe
    /// </summary>
    private const int POR_PASSE = 4;

    /// <summary>
    /// Exports up to POR_PASSE new meshes per call and records which ones are done, so repeated
    /// calls work through the whole character a few meshes at a time. With forcar set, both sets
    /// are cleared and every mesh is exported again.
    /// </summary>
    internal static void Treinador(GameObject raiz, bool forcar)
    {
        // cleared first so that a pass which reaches the end of the list reports nothing pending
        pendente = false;
        if (forcar)
        {
            feitos.Clear();
            erros.Clear();
        }

        var pasta = Caminhos.C(Plugin.Pasta, "dump", "meshes");
        Directory.CreateDirectory(pasta);

        var log = new StringBuilder();
        var novas = 0;
        // the true argument also picks up renderers on inactive objects, so hidden parts of the
        // outfit are exported too
        foreach (var smr in raiz.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null) continue;
            var m = smr.sharedMesh;
            if (m == null) continue;

            var nome = NomeArquivo(smr, m);
            // a null name means a lower LOD renderer; a name already in feitos was exported or
            // abandoned on an earlier pass
            if (nome == null || feitos.Contains(nome)) continue;

            // only successful exports count toward the limit, so meshes that fail do not use up a
            // slot in the pass
            if (novas >= POR_PASSE)
            {
                /* o resto fica para o passe seguinte */
                pendente = true;
                break;
            }

            try
            {
                // the file name has no extension here; Uma adds the .obj, _posed.obj, _bones.txt
                // and _weights.txt suffixes to this base path
                Uma(smr, m, Path.Combine(pasta, nome), log);
                feitos.Add(nome);
                novas++;
            }
            catch (Exception e)
            {
                // the first failure is only logged and the mesh is retried on the next pass;
                // erros.Add returns false on the second failure, and the mesh is then marked done
                log.AppendLine($"{nome}: ERRO {e.Message}");
                /* na segunda falha da mesma malha ela deixa de ser tentada */
                if (!erros.Add(nome)) feitos.Add(nome);
            }
        }

        // nothing is written when the pass exported nothing and logged no error, so the log file
        // only grows on passes that did something
        if (novas == 0 && log.Length == 0) return;
        File.AppendAllText(Path.Combine(pasta, "_export_log.txt"),
            $"{DateTime.Now:HH:mm:ss} {novas} malha(s){Environment.NewLine}{log}",
            new UTF8Encoding(false));
        Plugin.Registro.LogInfo($"malhas exportadas: {novas} -> {pasta}");
    }

    /// <summary>
    /// nome do arquivo da malha; null para as de LOD que nao sao o _LOD0
    /// </summary>
    internal static string NomeArquivo(SkinnedMeshRenderer smr, Mesh m)
    {
        var renderer = smr.gameObject.name;
        // meshes whose name starts with the mod's own prefix (SoMaos names its mesh
        // FMManagerSuite_Maos) skip the LOD filter and are named mesh_parent_renderer, because
        // several renderers can share that one mesh name
        var desenho = m.name.StartsWith("FMManagerSuite");
        if (!desenho && renderer.Contains("_LOD") && !renderer.EndsWith("_LOD0"))
            return null;

        // for example, renderer Body_LOD1 returns null, while renderer Body_LOD0 with mesh Body
        // gives Body_LOD0__Body
        return Limpo(desenho
            ? $"{m.name}_{Limpo(smr.transform.parent != null ? smr.transform.parent.name : "")}_{renderer}"
            : $"{renderer}__{m.name}");
    }

    /// <summary>
    /// replaces every character that is not a letter, digit, underscore or hyphen with an
    /// underscore, so "Hair (1)" becomes Hair__1_; applying it twice gives the same result
    /// </summary>
    private static string Limpo(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
            sb.Append(char.IsLetterOrDigit(ch) || ch is '_' or '-' ? ch : '_');
        return sb.ToString();
    }

    /// <summary>
    /// invariant culture keeps the dot as the decimal separator on every system locale; up to six
    /// decimals and no trailing zeros, so 2f gives "2" and 0.1234567f gives "0.123457"
    /// </summary>
    private static string F(float f) => f.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// uma matriz por linha
    /// </summary>
    private static string M(Matrix4x4 m)
    {
        var sb = new StringBuilder();
        // m[i, j] is row i, column j, so the 16 values come out row by row
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                sb.Append(F(m[i, j])).Append(' ');
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Writes four files for one renderer: the .obj from the shared mesh (CPU arrays when readable,
    /// GPU readback otherwise), the baked pose, the bone table and the per-vertex weights. An
    /// exception from the first file stops the whole method, and Treinador counts the mesh as
    /// failed.
    /// </summary>
    private static void Uma(SkinnedMeshRenderer smr, Mesh m, string @base, StringBuilder log)
    {
        string origem;
        Vector3[] pos, nrm;
        List<int[]> tris;
        BoneWeight[] bw;
        if (m.isReadable)
        {
            origem = "cpu";
            pos = m.vertices;
            nrm = m.normals;
            bw = m.boneWeights;
            tris = new List<int[]>();
            for (var i = 0; i < m.subMeshCount; i++)
                tris.Add(m.GetTriangles(i));
        }
        else
        {
            origem = "gpu";
            // on this path normals and weights may come back null, and submeshes that are not
            // triangle lists come back as empty arrays
            LerGpu(m, out pos, out nrm, out tris, out bw, log);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"# {smr.gameObject.name} malha='{m.name}' vertices={m.vertexCount} leitura={origem}");
        foreach (var v in pos)
            sb.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).AppendLine();
        // normals are written only when there is exactly one per vertex, which lets each face
        // reuse the vertex index as its normal index
        if (nrm != null && nrm.Length == pos.Length)
            foreach (var n in nrm)
                sb.Append("vn ").Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).AppendLine();

        var temNormal = nrm != null && nrm.Length == pos.Length;
        for (var s = 0; s < tris.Count; s++)
        {
            sb.AppendLine($"g sub{s}");
            var t = tris[s];
            // OBJ indices start at 1, hence the +1; the i + 2 test drops a trailing incomplete
            // triangle instead of reading past the end of the array
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                var a = t[i] + 1;
                var b = t[i + 1] + 1;
                var c = t[i + 2] + 1;
                if (temNormal) sb.AppendLine($"f {a}//{a} {b}//{b} {c}//{c}");
                else sb.AppendLine($"f {a} {b} {c}");
            }
        }
        File.WriteAllText(@base + ".obj", sb.ToString(), new UTF8Encoding(false));

        var posed = "nao";
        try
        {
            /* BakeMesh: a malha com a pose atual */
            var pose = new Mesh();
            // the true argument applies the renderer's scale to the baked vertices; the faces
            // below reuse the index lists of the shared mesh
            smr.BakeMesh(pose, true);
            // a bake with no vertices leaves posed as "nao" and writes no posed file
            if (pose.vertices is { Length: > 0 } pv)
            {
                var sp = new StringBuilder();
                sp.AppendLine($"# pose atual (BakeMesh) de {smr.gameObject.name}, espaco do renderer (renderer_localToWorld no _bones.txt)");
                foreach (var v in pv)
                    sp.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).AppendLine();
                foreach (var t in tris)
                    for (var i = 0; i + 2 < t.Length; i += 3)
                        sp.AppendLine($"f {t[i] + 1} {t[i + 1] + 1} {t[i + 2] + 1}");
                File.WriteAllText(@base + "_posed.obj", sp.ToString(), new UTF8Encoding(false));
                posed = "sim";
            }
            // reached only when BakeMesh and the file writing succeed, because an exception jumps
            // straight to the catch
            UnityEngine.Object.Destroy(pose);
        }
        catch (Exception e)
        {
            posed = "erro: " + e.Message;
        }

        sb.Clear();
        var ossos = smr.bones;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bind = null;
        // an exception while reading the bindposes leaves bind null, and the bone table then shows
        // zero bindposes and zero matrices
        try { bind = m.bindposes; } catch { }
        sb.AppendLine($"renderer={smr.gameObject.name} malha={m.name} vertices={m.vertexCount} leitura={origem} rootBone={(smr.rootBone == null ? "-" : smr.rootBone.name)} visivel={!smr.forceRenderingOff && smr.enabled && smr.gameObject.activeInHierarchy}");
        // the baked pose is in this renderer's space, so this matrix is what places _posed.obj in
        // the world
        sb.AppendLine($"renderer_localToWorld {M(smr.transform.localToWorldMatrix)}");
        sb.AppendLine($"ossos={(ossos == null ? 0 : ossos.Length)} bindposes={(bind == null ? 0 : bind.Length)}");
        sb.AppendLine("# indice | nome | valida | repouso x y z | bindpose (16, linha a linha) | localToWorld atual (16)");
        if (ossos != null)
            for (var i = 0; i < ossos.Length; i++)
            {
                var o = ossos[i];
                // a bone with no matching bindpose gets Matrix4x4.zero, which is also printed in
                // the table
                var bp = bind != null && i < bind.Length ? bind[i] : Matrix4x4.zero;
                var valida = Tronco.Valida(bp);
                // the inverse bindpose maps the bone's origin back into mesh space, which gives
                // the bone's rest position in the same space as the .obj vertices; any bindpose
                // that Tronco.Valida rejects reports 0 0 0 and flag 0
                var jun = valida ? bp.inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
                sb.AppendLine($"{i} | {(o == null ? "-" : o.name)} | {(valida ? 1 : 0)} | {F(jun.x)} {F(jun.y)} {F(jun.z)} " +
                              $"| {M(bp)} | {(o == null ? "-" : M(o.localToWorldMatrix))}");
            }
        File.WriteAllText(@base + "_bones.txt", sb.ToString(), new UTF8Encoding(false));

        sb.Clear();
        // one line per vertex with four index/weight pairs in the order of the .obj vertices; the
        // file is written empty when there are no weights
        if (bw != null)
            foreach (var w in bw)
                sb.Append(w.boneIndex0).Append(' ').Append(F(w.weight0)).Append(' ')
                  .Append(w.boneIndex1).Append(' ').Append(F(w.weight1)).Append(' ')
                  .Append(w.boneIndex2).Append(' ').Append(F(w.weight2)).Append(' ')
                  .Append(w.boneIndex3).Append(' ').Append(F(w.weight3)).AppendLine();
        File.WriteAllText(@base + "_weights.txt", sb.ToString(), new UTF8Encoding(false));

        log.AppendLine($"{Path.GetFileName(@base)}: {origem} posado={posed} v={pos.Length} n={(nrm == null ? 0 : nrm.Length)} sub={tris.Count} pesos={(bw == null ? 0 : bw.Length)} ossos={(ossos == null ? 0 : ossos.Length)}");
    }

    /// <summary>
    /// os bytes de um GraphicsBuffer: primeiro pelo readback da GPU, e se
    /// ele falhar pelo InternalGetData
    /// </summary>
    internal static byte[] Bytes(GraphicsBuffer gb)
    {
        // byte size of the whole buffer; for example, 1000 vertices with a 32-byte stride give
        // 32000
        var total = gb.count * gb.stride;
        if (total <= 0)
            throw new InvalidOperationException($"buffer vazio count={gb.count} stride={gb.stride}");

        try
        {
            // the readback is tried first; if it throws, InternalGetData fills an Il2Cpp byte
            // array that is then copied element by element into a managed array
            return LerAssincrono(gb, total);
        }
        catch (Exception erro)
        {
            try
            {
                var bufer = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(total);
                gb.InternalGetData(new Il2CppSystem.Array(bufer.Pointer), 0, 0, total, 1);
                var dados = new byte[total];
                for (var i = 0; i < total; i++) dados[i] = bufer[i];
                return dados;
            }
            catch (Exception segundo)
            {
                // when both methods fail, the exception carries both messages so the log shows why
                // each one failed
                throw new InvalidOperationException(
                    $"readback: {erro.Message} | InternalGetData: {segundo.Message}");
            }
        }
    }

    private static byte[] LerAssincrono(GraphicsBuffer gb, int tam)
    {
        // WaitForCompletion blocks the calling thread until the GPU copy is finished
        var req = AsyncGPUReadback.Request(gb);
        req.WaitForCompletion();
        if (req.hasError || !req.done)
            throw new InvalidOperationException(req.hasError ? "AsyncGPUReadback com erro" : "AsyncGPUReadback nao terminou");
        var ptr = req.GetDataRaw(0);
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("AsyncGPUReadback sem dados");

        // copies no more than the readback actually returned; any bytes past that stay zero in the
        // returned array of full size
        var vivo = Math.Min(tam, req.layerDataSize);
        var d = new byte[tam];
        System.Runtime.InteropServices.Marshal.Copy(ptr, d, 0, vivo);
        return d;
    }

    /// <summary>
    /// uma componente de um atributo, pelo formato dele
    /// </summary>
    private static float Comp(byte[] d, int o, VertexAttributeFormat f)
    {
        switch (f)
        {
            case VertexAttributeFormat.Float32: return BitConverter.ToSingle(d, o);
            case VertexAttributeFormat.Float16: return (float)BitConverter.ToHalf(d, o);
            // normalized formats are scaled into 0..1 or -1..1; integer formats return the raw
            // value as a float, which is how bone indices are read
            case VertexAttributeFormat.UNorm8: return d[o] / 255f;
            // the signed minimum does not divide evenly: -128 / 127 is about -1.008, so the result
            // is clamped to -1
            case VertexAttributeFormat.SNorm8: return Math.Max(-1f, (sbyte)d[o] / 127f);
            case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(d, o) / 65535f;
            case VertexAttributeFormat.SNorm16: return Math.Max(-1f, BitConverter.ToInt16(d, o) / 32767f);
            case VertexAttributeFormat.UInt8: return d[o];
            case VertexAttributeFormat.SInt8: return (sbyte)d[o];
            case VertexAttributeFormat.UInt16: return BitConverter.ToUInt16(d, o);
            case VertexAttributeFormat.SInt16: return BitConverter.ToInt16(d, o);
            case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(d, o);
            case VertexAttributeFormat.SInt32: return BitConverter.ToInt32(d, o);
            default: throw new InvalidOperationException($"formato de atributo nao tratado: {f}");
        }
    }

    private static int Tam(VertexAttributeFormat f)
    {
        // size in bytes of one component; every format not listed falls to 1, which covers the
        // 8-bit ones
        return f switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16
                or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// baixa uma vez por stream, nao por atributo
    /// </summary>
    private static float[][] Atributo(Mesh m, VertexAttribute a, Dictionary<int, byte[]> cache, StringBuilder log)
    {
        // Decodes one vertex attribute into a padded float[4] for each vertex and returns null
        // when the mesh lacks the attribute. Attributes that share a stream reuse the bytes cached
        // under that stream number, so each buffer is read back only once per cache.
        if (!m.HasVertexAttribute(a)) return null;
        var stream = m.GetVertexAttributeStream(a);
        var offset = m.GetVertexAttributeOffset(a);
        var dim = m.GetVertexAttributeDimension(a);
        var formato = m.GetVertexAttributeFormat(a);
        var stride = m.GetVertexBufferStride(stream);

        if (!cache.TryGetValue(stream, out var dados))
        {
            var gb = m.GetVertexBuffer(stream)
                ?? throw new InvalidOperationException($"GetVertexBuffer({stream}) nulo");
            try
            {
                dados = Bytes(gb);
            }
            finally
            {
                // the GraphicsBuffer returned by GetVertexBuffer is released even when the read
                // throws
                gb.Dispose();
            }
            cache[stream] = dados;
        }

        log.AppendLine($"    {a}: stream={stream} offset={offset} dim={dim} formato={formato} stride={stride} bytes={dados.Length}");

        var n = m.vertexCount;
        var tam = Tam(formato);
        // checks that the last vertex's components fit in the data; for example, n = 1000, stride
        // 32, offset 12 and three Float32 components need 999*32 + 12 + 12 = 31992 bytes of a
        // 32000-byte buffer
        if ((long)(n - 1) * stride + offset + dim * tam > dados.Length)
            throw new InvalidOperationException($"{a}: buffer menor que o esperado");

        var saida = new float[n][];
        for (var i = 0; i < n; i++)
        {
            var v = new float[4];
            // components beyond dim stay 0, so callers can always index [0]..[3]
            for (var c = 0; c < dim && c < 4; c++)
                v[c] = Comp(dados, i * stride + offset + c * tam, formato);
            saida[i] = v;
        }
        return saida;
    }

    /// <summary>
    /// malha inteira pela GPU: posicoes, normais, pesos e triangulos
    /// </summary>
    internal static void LerGpu(Mesh m,
        out Vector3[] pos, out Vector3[] nrm,
        out List<int[]> tris,
        out BoneWeight[] bw, StringBuilder log)
    {
        // one cache shared by all attributes read here, so position, normal and weights in the
        // same stream cost one readback
        var cache = new Dictionary<int, byte[]>();
        log.AppendLine($"  {m.name}: leitura pela GPU, {m.vertexCount} vertices, {m.vertexBufferCount} stream(s), indices {m.indexFormat}");

        /* sem posicao nao tem malha; a normal pode faltar */
        var n = m.vertexCount;
        // a missing position throws, but a failing normal only logs and leaves normals null
        var posLida = Atributo(m, VertexAttribute.Position, cache, log)
            ?? throw new InvalidOperationException("malha sem posicao");
        float[][] nrmLida = null;
        try { nrmLida = Atributo(m, VertexAttribute.Normal, cache, log); }
        catch (Exception e) { log.AppendLine($"    normal ignorada: {e.Message}"); }

        var weight = Atributo(m, VertexAttribute.BlendWeight, cache, log);
        var bone = Atributo(m, VertexAttribute.BlendIndices, cache, log);

        pos = new Vector3[n];
        for (var i = 0; i < n; i++) pos[i] = new Vector3(posLida[i][0], posLida[i][1], posLida[i][2]);
        nrm = null;
        if (nrmLida != null)
        {
            nrm = new Vector3[n];
            for (var i = 0; i < n; i++) nrm[i] = new Vector3(nrmLida[i][0], nrmLida[i][1], nrmLida[i][2]);
        }

        bw = null;
        // the range test relies on Unity's enum order, where UInt8 through SInt32 are the integer
        // formats; Float32 is accepted as well because Comp returns floats either way
        var formato = bone == null
            ? VertexAttributeFormat.UInt8
            : m.GetVertexAttributeFormat(VertexAttribute.BlendIndices);
        var inteiro = formato == VertexAttributeFormat.Float32
            || (formato >= VertexAttributeFormat.UInt8 && formato <= VertexAttributeFormat.SInt32);
        if (bone != null && !inteiro)
            log.AppendLine($"    indices de osso em formato {formato}: pesos ignorados");

        /* indices sem pesos: o peso todo vai para o primeiro osso */
        if (bone != null && weight == null && inteiro)
        {
            // with indices but no weight attribute, every vertex follows its first bone fully
            weight = new float[n][];
            for (var i = 0; i < n; i++) weight[i] = new[] { 1f, 0f, 0f, 0f };
        }

        if (bone != null && weight != null && inteiro)
        {
            // when the weights were filled in above there is no BlendWeight attribute, so
            // weightDim is 1 and only the 1f in slot 0 is used
            var weightDim = m.HasVertexAttribute(VertexAttribute.BlendWeight)
                ? m.GetVertexAttributeDimension(VertexAttribute.BlendWeight) : 1;
            var boneDim = m.GetVertexAttributeDimension(VertexAttribute.BlendIndices);
            log.AppendLine($"    pesos: dim peso={weightDim} dim indice={boneDim}");
            bw = new BoneWeight[n];
            for (var i = 0; i < n; i++)
            {
                var ws = new float[4];
                for (var c = 0; c < Math.Min(weightDim, 4); c++) ws[c] = weight[i][c];
                /* com mais indices que pesos, o peso que falta para 1 vai
                   no primeiro lugar sem peso */
                if (boneDim > weightDim && weightDim < 4)
                {
                    // the missing weight is 1 minus the ones present; for example, weightDim 3
                    // with weights 0.5, 0.3 and 0.1 puts 0.1 into slot 3, and weightDim 1 with 0.7
                    // puts 0.3 into slot 1
                    var resto = ws[0] + ws[1] + ws[2] + ws[3];
                    ws[weightDim] = Math.Max(0f, 1f - resto);
                }
                // slots past the number of indices get weight 0, because their bone index is the
                // padded 0 from Atributo
                for (var c = Math.Min(boneDim, 4); c < 4; c++) ws[c] = 0;
                bw[i] = new BoneWeight
                {
                    boneIndex0 = (int)bone[i][0], weight0 = ws[0],
                    boneIndex1 = (int)bone[i][1], weight1 = ws[1],
                    boneIndex2 = (int)bone[i][2], weight2 = ws[2],
                    boneIndex3 = (int)bone[i][3], weight3 = ws[3],
                };
            }
        }

        tris = new();
        // the index buffer is read back whole, and each submesh then slices its own range out of
        // it
        var ib = m.GetIndexBuffer();
        byte[] indices;
        try
        {
            indices = Bytes(ib);
        }
        finally
        {
            ib.Dispose();
        }
        // element size follows the mesh's index format; UInt16 index 300 sits at byte 600, UInt32
        // index 300 at byte 1200
        var n32 = m.indexFormat == IndexFormat.UInt32;
        for (var s = 0; s < m.subMeshCount; s++)
        {
            /* so submalha de triangulos entra */
            var sub = m.GetSubMesh(s);
            if (sub.topology != MeshTopology.Triangles)
            {
                log.AppendLine($"    sub{s}: topologia {sub.topology}, ignorada");
                // an empty entry keeps the list positions equal to submesh numbers, so submesh s
                // still writes group sub{s}
                tris.Add(new int[0]);
                continue;
            }
            var t = new int[sub.indexCount];
            for (var i = 0; i < sub.indexCount; i++)
            {
                var elemento = sub.indexStart + i;
                // baseVertex is added to turn the stored index into an index into the full vertex
                // array
                t[i] = (int)(n32 ? BitConverter.ToUInt32(indices, elemento * 4)
                                 : BitConverter.ToUInt16(indices, elemento * 2)) + sub.baseVertex;
            }
            log.AppendLine($"    sub{s}: {sub.topology} inicio={sub.indexStart} indices={sub.indexCount} baseVertex={sub.baseVertex}");
            tris.Add(t);
        }
    }

    /// <summary>
    /// so as maos da pele: ficam os triangulos cujos tres vertices tem o
    /// peso dominante num osso de mao ou de dedo, ou estao perto do pulso
    /// </summary>
    internal static Mesh SoMaos(SkinnedMeshRenderer pele, StringBuilder log, bool tudo = false)
    {
        // Builds a new mesh with all of the skin's vertices but only the triangles whose three
        // vertices are all kept, so the vertex indices, weights and bindposes match the source
        // skin unchanged. With tudo set, every triangle is kept. Returns null when the skin has no
        // readable weights or when no triangle survives.
        var m = pele.sharedMesh;
        var buffers = new StringBuilder();
        // always reads from the GPU, even for a readable mesh; the buffer details go into a
        // separate builder that is never added to log
        LerGpu(m, out var pos, out var nrm, out var tris, out var bw, buffers);
        if (bw == null)
        {
            log.AppendLine("  maos: pele sem pesos legiveis");
            return null;
        }
        // a fresh cache here, so texcoord and tangent streams are read back again
        var cache = new Dictionary<int, byte[]>();
        var uv = Atributo(m, VertexAttribute.TexCoord0, cache, buffers);
        float[][] tan = null;
        try { tan = Atributo(m, VertexAttribute.Tangent, cache, buffers); } catch { }

        /* um osso e de mao ou de dedo se o nome casa, tanto faz o lado */
        var ossos = pele.bones;
        var maos = new bool[ossos.Length];
        for (var i = 0; i < ossos.Length; i++)
        {
            var nome = (ossos[i] == null ? "" : ossos[i].name);
            // plain substring matching, so any bone whose name contains Hand, Index, Ring or
            // another of these words counts, whatever its side
            maos[i] = nome.Contains("Hand") || nome.Contains("Thumb") || nome.Contains("Index")
                || nome.Contains("Middle") || nome.Contains("Ring") || nome.Contains("Pinky");
        }

        var bind = m.bindposes;
        /* a posicao de repouso das duas maos, pela bindpose invertida */
        var juntasMao = new List<Vector3>();
        // rest positions of the two hand joints, found by exact name; a bindpose that
        // Tronco.Valida rejects adds nothing
        for (var i = 0; i < ossos.Length && i < bind.Length; i++)
            if (ossos[i] != null && (ossos[i].name == "Character_LeftHand" || ossos[i].name == "Character_RightHand"))
                if (Tronco.Valida(bind[i])) juntasMao.Add(bind[i].inverse.MultiplyPoint3x4(Vector3.zero));

        /* vertice de mao: o peso dominante num osso de mao ou de dedo;
           os de fora a menos de 7 cm de uma junta de mao tambem ficam */
        var manter = new bool[pos.Length];
        var pulso = 0;
        for (var i = 0; i < pos.Length; i++)
        {
            // the dominant bone is the first one with the largest weight; for example, 0.4 on bone
            // 5 and 0.6 on bone 12 gives bone 12
            var w = bw[i];
            var peso = w.weight0;
            var dono = w.boneIndex0;
            if (w.weight1 > peso) { peso = w.weight1; dono = w.boneIndex1; }
            if (w.weight2 > peso) { peso = w.weight2; dono = w.boneIndex2; }
            if (w.weight3 > peso) { peso = w.weight3; dono = w.boneIndex3; }
            // a vertex not owned by a hand bone is still kept when its squared distance to a hand
            // joint is under 0.0049, which is 0.07 squared, and pulso counts these vertices
            manter[i] = tudo || dono >= 0 && dono < maos.Length && maos[dono];

            if (!manter[i])
                foreach (var mv in juntasMao)
                    if ((pos[i] - mv).sqrMagnitude < 0.0049f) { manter[i] = true; pulso++; break; }
        }
        log.AppendLine($"  maos: {juntasMao.Count} juntas de mao; {pulso} vertices do pulso mantidos");

        /* malha nova: todos os vertices, so os triangulos mantidos */
        var nova = new Mesh { name = "FMManagerSuite_Maos", indexFormat = IndexFormat.UInt32 };
        nova.vertices = pos;
        if (nrm != null)
            nova.normals = nrm;
        if (uv != null)
        {
            var uv0 = new Vector2[pos.Length];
            for (var i = 0; i < uv0.Length; i++)
                uv0[i] = new Vector2(uv[i][0], uv[i][1]);
            nova.uv = uv0;
        }
        if (tan != null)
        {
            // a tangent w of 0 is replaced by 1, so every tangent keeps a handedness sign
            var tv = new Vector4[pos.Length];
            for (var i = 0; i < pos.Length; i++)
                tv[i] = new Vector4(tan[i][0], tan[i][1], tan[i][2], tan[i][3] == 0 ? 1 : tan[i][3]);
            nova.tangents = tv;
        }
        nova.boneWeights = bw;

        // the source bindposes apply as they are because the vertex order and the bone indices are
        // unchanged
        nova.bindposes = bind;
        nova.subMeshCount = tris.Count;
        var mantidos = 0; var vistos = 0;
        for (var s = 0; s < tris.Count; s++)
        {
            var t = tris[s];
            var lista = new List<int>();
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                vistos++;
                // one vertex outside the kept set drops the whole triangle; vistos counts every
                // triangle looked at, kept or not
                if (!manter[t[i]] || !manter[t[i + 1]] || !manter[t[i + 2]]) continue;
                {
                    lista.Add(t[i]); lista.Add(t[i + 1]); lista.Add(t[i + 2]); mantidos++;
                }
            }
            // every submesh is set, even an empty one, so the submesh numbering still matches the
            // skin's materials
            nova.SetTriangles(lista.ToArray(), s);
        }
        nova.RecalculateBounds();
        log.AppendLine($"  maos: {mantidos}/{vistos} triangulos da pele '{m.name}' ficaram (so maos)");
        return mantidos > 0 ? nova : null;
    }

    /// <summary>
    /// the hands mesh and the arms mesh use separate cache files in the same folder
    /// </summary>
    private static string Arquivo(bool bracos)
        => Path.Combine(Plugin.Pasta, "cache", bracos ? "arms.bin" : "hands.bin");

    /// <summary>
    /// first int32 of the cache file; LerMaos rejects a file that starts with any other value
    /// </summary>
    private const int Assinatura = 1129138246;

    /// <summary>
    /// grava a malha de maos (ou de bracos) em disco, com os nomes dos
    /// ossos para remapear os pesos na leitura
    /// </summary>
    internal static void GuardarMaos(Mesh m, Transform[] ossos, StringBuilder log, bool bracos = false)
    {
        // Writes the mesh to a temporary file and then moves it over the real one, so an
        // interrupted write never replaces a good cache file. The bone names are stored with it so
        // LerMaos can map the indices onto another skeleton. Any failure is only logged.
        var arq = Arquivo(bracos);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arq));
            var ver = m.vertices;
            var normais = m.normals;
            var uv = m.uv;
            var tan = m.tangents;
            var bw = m.boneWeights;
            // the per-vertex loop below reads bw[i] for every vertex, so the mesh needs one bone
            // weight per vertex or the write throws and is logged
            using var escritor = new BinaryWriter(File.Create(arq + ".tmp"));

            escritor.Write(Assinatura);
            /* versao do formato */
            escritor.Write(1);
            escritor.Write(ossos.Length);
            // a null bone is stored as an empty name; on reading it matches only a bone whose name
            // is empty
            foreach (var o in ossos) escritor.Write(o == null ? "" : o.name);
            escritor.Write(ver.Length);
            // each optional array is written only when it has one entry per vertex, and the three
            // flags tell the reader which ones follow
            var normalok = normais != null && normais.Length == ver.Length;
            var uvok = uv != null && uv.Length == ver.Length;
            var tanok = tan != null && tan.Length == ver.Length;
            escritor.Write(normalok);
            escritor.Write(uvok);
            escritor.Write(tanok);
            for (var i = 0; i < ver.Length; i++)
            {
                escritor.Write(ver[i].x); escritor.Write(ver[i].y); escritor.Write(ver[i].z);
                if (normalok) { escritor.Write(normais[i].x); escritor.Write(normais[i].y); escritor.Write(normais[i].z); }
                if (uvok) { escritor.Write(uv[i].x); escritor.Write(uv[i].y); }
                if (tanok) { escritor.Write(tan[i].x); escritor.Write(tan[i].y); escritor.Write(tan[i].z); escritor.Write(tan[i].w); }
                // records are interleaved per vertex (position, optional normal, uv and tangent,
                // then four index/weight pairs), and LerMaos reads them in this same order
                var w = bw[i];
                escritor.Write(w.boneIndex0); escritor.Write(w.weight0);
                escritor.Write(w.boneIndex1); escritor.Write(w.weight1);
                escritor.Write(w.boneIndex2); escritor.Write(w.weight2);
                escritor.Write(w.boneIndex3); escritor.Write(w.weight3);
            }
            escritor.Write(m.subMeshCount);
            for (var s = 0; s < m.subMeshCount; s++)
            {
                var t = m.GetTriangles(s);
                escritor.Write(t.Length);
                foreach (var i in t) escritor.Write(i);
            }
            // closed explicitly because the using declaration would close the file only at the end
            // of the method, after the Move that needs the file closed
            escritor.Close();
            // true overwrites an existing cache file
            File.Move(arq + ".tmp", arq, true);
            log.AppendLine($"  maos guardadas em {arq} ({ver.Length} vertices)");
        }
        catch (Exception e)
        {
            log.AppendLine($"  maos: nao guardou a copia ({e.Message})");
        }
    }

    /// <summary>
    /// le a copia guardada por GuardarMaos, com os indices de osso
    /// remapeados pelos nomes no esqueleto dado
    /// </summary>
    internal static Mesh LerMaos(Transform[] ossos, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bind, StringBuilder log, bool bracos = false)
    {
        // Rebuilds the cached mesh by reading fields in exactly the order GuardarMaos wrote them.
        // Bone indices are remapped by name onto ossos, and the bindposes come from the caller,
        // since the file does not store them, so bind must line up with ossos. A missing, unknown
        // or truncated file gives null with a log line.
        var arq = Arquivo(bracos);
        if (!File.Exists(arq))
        {
            log.AppendLine("  maos: sem copia guardada (vista uma roupa do jogo com pele de braco, como a camiseta)");
            return null;
        }
        try
        {
            using var br = new BinaryReader(File.OpenRead(arq));
            var magia = br.ReadInt32();
            var versao = br.ReadInt32();
            if (magia != Assinatura || versao != 1)
            {
                log.AppendLine("  maos: copia em formato desconhecido");
                return null;
            }
            var nomes = br.ReadInt32();
            var mapa = new int[nomes];
            // maps a saved bone index to its position in the current skeleton; for example, saved
            // index 3 named Character_LeftHand found at ossos[17] becomes 17
            int Mapear(int old)
            {
                /* osso que nao existe no esqueleto atual vai para o 0 */
                if (old < 0 || old >= mapa.Length || mapa[old] < 0) return 0;
                return mapa[old];
            }
            // the first bone with a matching name wins; a name with no match stays -1, and Mapear
            // sends it to bone 0
            for (var i = 0; i < nomes; i++)
            {
                var nome = br.ReadString();
                mapa[i] = -1;
                for (var j = 0; j < ossos.Length; j++)
                    if (ossos[j] != null && ossos[j].name == nome) { mapa[i] = j; break; }
            }
            var n = br.ReadInt32();
            var comNormal = br.ReadBoolean();
            var comUv = br.ReadBoolean();
            var comTan = br.ReadBoolean();
            var pos = new Vector3[n];
            var nrm = comNormal ? new Vector3[n] : null;
            var uv = comUv ? new Vector2[n] : null;
            var tan = comTan ? new Vector4[n] : null;
            var bw = new BoneWeight[n];
            for (var i = 0; i < n; i++)
            {
                pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                if (comNormal) nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                if (comUv) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                if (comTan) tan[i] = new Vector4(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                bw[i] = new BoneWeight
                {
                    boneIndex0 = Mapear(br.ReadInt32()), weight0 = br.ReadSingle(),
                    boneIndex1 = Mapear(br.ReadInt32()), weight1 = br.ReadSingle(),
                    boneIndex2 = Mapear(br.ReadInt32()), weight2 = br.ReadSingle(),
                    boneIndex3 = Mapear(br.ReadInt32()), weight3 = br.ReadSingle(),
                };
            }
            var m = new Mesh { name = "FMManagerSuite_Maos", indexFormat = IndexFormat.UInt32 };
            m.vertices = pos;
            if (nrm != null)
            {
                m.normals = nrm;
            }
            if(uv != null)
            {
                m.uv = uv;
            }
            if (tan != null)
            { 
                m.tangents = tan;
            }
            m.boneWeights = bw;
            m.bindposes = bind;
            // submesh count and index lists come last in the file, after all the vertex records
            var subs = br.ReadInt32();
            m.subMeshCount = subs;
            for (var s = 0; s < subs; s++)
            {
                var len = br.ReadInt32();
                var t = new int[len];
                for (var i = 0; i < len; i++) t[i] = br.ReadInt32();
                m.SetTriangles(t, s);
            }
            m.RecalculateBounds();
            log.AppendLine($"  maos: copia guardada carregada ({n} vertices)");
            return m;
        }
        catch (Exception e)
        {
            // a short or damaged file throws while reading, and the method returns null instead of
            // a partial mesh
            log.AppendLine($"  maos: copia guardada ilegivel ({e.Message})");
            return null;
        }
    }
}

/*
 * Builds a skinned hair or beard mesh from a package and hangs it under the player's torso,
 * binding each package bone by name to the character's bones and falling back to Character_Head.
 * Aplicar drives the whole path: bone and bindpose lookup, the optional fit onto the active face
 * through Encaixar, pulling strands inside a worn hat through ApertarSobChapeu, choosing materials
 * by Modo (custom shader, host hair materials or the older card materials picked by Variante),
 * then splitting the triangles into root, cap and card submeshes. Static state is shared across
 * calls: the mode, variant and tone switches flipped by keys, the list of live renderers that
 * Proxima repaints, and cached cap and strand materials kept for the match.
 */
using BepInEx.Core.Logging.Interpolation;
using FM.Graphics.CharacterBuilder.AppearanceController;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ManagerSuite;

// Cabelo do FC na cabeça do boneco, preso pelos ossos do FM pelo nome (osso que falta vai para a cabeça).
// Modo 0: shader do EA; Modo 1: materiais do cabelo do FM (hospedeiro); Modo 2: jeito antigo. F7 troca o modo.
internal static class Cabelo
{
    /// <summary>
    /// Base multiplier for hair in CorEA, which divides it by the mean strand brightness.
    /// </summary>
    private const float FatorFmCabelo = 0.47f;
    private const float FatorFmBarba = 0.28f;
    /// <summary>
    /// Cell counts of the hat radius map in ApertarSobChapeu: 72 azimuth columns by 36 elevation
    /// rows, so each cell spans 5 degrees both ways (360/72 and 180/36).
    /// </summary>
    private const int Az = 72, El = 36;
    /// <summary>
    /// Default inward margin under the hat, and also the floor for the mean brightness divisor in
    /// CorEA, so a nearly black texture cannot blow the factor up.
    /// </summary>
    private const float FOLGA_CHAPEU = 0.01f;
    /// <summary>
    /// Also used as the cutout threshold when Variante 1 builds its single cutout material.
    /// </summary>
    internal const float BrilhoCabelo = 0.3f;   // fosco
    private static Material guardadoCapa;   // touca do FM guardada para a partida
    /// <summary>
    /// Filled only through AcharGuardado on the Variante 3 path of MaterialCartoes.
    /// </summary>
    private static Material guardadoFio;    // o HairLit do FM guardado (Variante 3)
    /// <summary>
    /// Order matches the checks in MaterialCartoes: 0 cutout plus transparent pair, 1 cutout alone,
    /// 2 transparent alone, 3 the game's strand shader.
    /// </summary>
    internal static readonly string[] Nomes = { "duas passadas", "recorte", "transparente", "fm" };
    internal static int Variante = 0;           // índice em Nomes
    /// <summary>
    /// Index into NomesModo. Mode 0 only takes effect when ShaderEA.Cabelo is loaded; otherwise
    /// Aplicar falls through to the host materials or the older cards.
    /// </summary>
    internal static int Modo = 0;
    internal static readonly string[] NomesModo = { "shader do EA", "materiais do FM (hospedeiro)", "jeito antigo" };
    /// <summary>
    /// Two-UV materials are used only when this is on and the package carries Uv0, Uv1 and SombraV
    /// with one entry per vertex.
    /// </summary>
    internal static bool DoisUv = true;

    internal static void ProximoModo()
    {
        // Wraps around, so after the last mode it returns to 0.
        Modo = (Modo + 1) % NomesModo.Length;
        Plugin.Registro.LogInfo($"cabelo do FC: {NomesModo[Modo]}{(Modo == 0 && ShaderEA.Cabelo == null ? " (shader ainda nao carregado: jeito antigo)" : "")} (F7 troca)");
    }
    /// <summary>
    /// Compact key of every setting that changes the built materials: Modo 0 with the shader
    /// loaded, Tom 1 and DoisUv on give "0s1d".
    /// </summary>
    internal static string AssinaturaModo() => Modo.ToString() + (ShaderEA.Cabelo != null ? "s" : "-") + Tom.ToString() + (DoisUv ? "d" : "c");
    internal static void AlternarDoisUv()
    {
        DoisUv = !DoisUv;
        Plugin.Registro.LogInfo($"cabelo do FC: {(DoisUv ? "dois UVs (cor no 1o, transparencia da coeff no 2o, como no FC)" : "textura cozida no 2o UV (ate a 130)")} (Shift+F6 troca)");
    }
    internal static void ProximoTom()
    {
        // Cycles through the three entries of Tons; the chosen one scales the colour factor in
        // CorEA.
        Tom = (Tom + 1) % Tons.Length;
        Plugin.Registro.LogInfo($"cabelo do FC: tom do shader do EA {Tons[Tom] * 100f:0}% (F6 troca)");
    }

    // Tom do shader do EA (F6).
    internal static int Tom = 0;
    private static readonly float[] Tons = { 1.0f, 0.6f, 1.6f }; // 100%, 60%, 160%
    /// <summary>
    /// Remembers, per built renderer, what Proxima needs to rebuild its card materials: the
    /// package, the adjustment, the materials placed before the cards (root and cap) and the
    /// character root. Hosp marks renderers whose materials came from the host or the custom
    /// shader, which Proxima leaves alone.
    /// </summary>
    private class Vivo { public SkinnedMeshRenderer Smr; public Pacote Pac; public Ajuste Aj; public Material[] Antes; public Transform Raiz; public bool Hosp; }
    /// <summary>
    /// Entries are pruned whenever their renderer has been destroyed, since Unity compares
    /// destroyed objects equal to null.
    /// </summary>
    private static readonly List<Vivo> vivos = new();

    // Cor do shader do EA: a tinta do FM pelo fator da peça (cabelo ou barba) e pelo tom, dividida
    // pela média linear dos fios.
    private static Color CorEA(Pacote pac, Ajuste aj, StringBuilder log)
    {
        // Untinted packages, or a player without a game colour, keep the texture's own colour
        // (white multiplier).
        if (!pac.Tingir || !aj.Tinta.HasValue) return Color.white;
        // A precomputed mean from the package is preferred; otherwise it is measured from the
        // stretched card texture, or from the plain texture when there is none.
        float media = pac.MediaFios > 0 ? pac.MediaFios : ShaderEA.MediaLinear(pac.Esticada ?? pac.Png);
        // Last fallback: the package's neutral tint as a gamma byte, floored at 8, turned into
        // linear.
        if (media <= 0) media = Mathf.GammaToLinearSpace(Math.Max(8f, pac.TintaNeutra) / 255f);
        // Example: hair, Tom 0 and a mean of 0.2 give 0.47 * 1.0 / 0.2 = 2.35; a mean below 0.01
        // is treated as 0.01.
        float fator = (pac.Peca == "barba" ? FatorFmBarba : FatorFmCabelo) * Tons[Tom] / Math.Max(FOLGA_CHAPEU, media);
        var tinta = aj.Tinta.Value.linear;
        // The tint is scaled in linear space and then converted back to gamma for the material.
        var multi = new Color(tinta.r * fator, tinta.g * fator, tinta.b * fator, 1f).gamma;
        log?.AppendLine($"  shader do EA: media dos fios {media:0.000} (linear), fator {fator:0.00} ({(pac.Peca == "barba" ? "barba" : "cabelo")} do FM, tom {Tons[Tom] * 100:0}%)");
        // Each channel is capped at 4 so very dark strand textures cannot produce extreme colours.
        return new Color(Math.Min(4f, multi.r), Math.Min(4f, multi.g), Math.Min(4f, multi.b), 1f);
    }

    // F5: percorre os jeitos dos cartoes no jeito antigo (os bonecos hospedados ficam como estao).
    internal static void Proxima()
    {
        // Advances the variant first, so every rebuild below uses the new one.
        Variante = (Variante + 1) % Nomes.Length;
        // Destroyed renderers are dropped before any of them is touched.
        vivos.RemoveAll(x => x.Smr == null);
        foreach (var vivo in vivos)
        {
            // Host and custom-shader renderers keep their materials; only old-path cards change.
            if (vivo.Hosp) continue;
            var log = new StringBuilder();
            var mats = MaterialCartoes(vivo.Raiz, vivo.Pac, vivo.Aj, log);
            // A null result means the materials could not be built; that renderer keeps what it
            // had.
            if (mats == null) continue;
            // Same paint, matte and LUT steps Aplicar uses for old-path cards; the LUT uses the
            // stretched texture when there is one.
            foreach (var m in mats) { Pintar(m, vivo.Pac, vivo.Aj); Fosco(m); if (vivo.Pac.Tingir) LutCabelo.Aplicar(m, vivo.Pac.Peca, vivo.Pac.Esticada ?? vivo.Pac.Png, out _); }
            // Antes goes first so root and cap keep their submesh slots and the new cards fill the
            // slots after them; the cards they replace are destroyed.
            var velhos = vivo.Smr.sharedMaterials;
            vivo.Smr.sharedMaterials = Juntar(vivo.Antes, mats);
            for (int i = vivo.Antes.Length; i < velhos.Length; i++) if (velhos[i] != null) UnityEngine.Object.Destroy(velhos[i]);
            Plugin.Registro.LogInfo(log.ToString().TrimEnd());
        }
        Plugin.Registro.LogInfo($"cabelo do FC: jeito {Variante} '{Nomes[Variante]}' ({vivos.Count} boneco(s))");
    }

    /// <summary>
    /// Returns the zero vector rather than dividing by a near-zero length.
    /// </summary>
    internal static Vector3 Unitario(Vector3 x) { float m = x.magnitude; return m > 1e-12f ? x / m : Vector3.zero; }

    // Encaixe do cabelo do FC no rosto do boneco: cada ponto fica sobre um triângulo da cabeça
    // (pesos nos três cantos e deslocamento no referencial do triângulo); as normais, se o pacote
    // as traz, acompanham o mesmo referencial.
    internal static string Encaixar(Vector3[] v, Pacote pac, Vector3[] cab, out Vector3[] normais) => Encaixar(v, pac, cab, out normais, out _);
    /// <summary>
    /// Each point i uses three head vertex indices from EncTri, three weights from EncPeso and
    /// three offsets from EncDesl along a frame built on that triangle. Any failure returns a
    /// message with v unchanged and ok false; only full success rewrites v and may return normals.
    /// </summary>
    internal static string Encaixar(Vector3[] v, Pacote pac, Vector3[] cab, out Vector3[] normais, out bool ok)
    {
        normais = null; ok = false;
        // No fitting data: the package keeps its own shape.
        if (pac.EncTri is null) return "encaixe: pacote sem encaixe.bin (cabelo fica como foi feito)";
        int n = pac.EncTri.Length / 3;
        // Point counts must match the mesh exactly, and weights and offsets must hold three floats
        // per point.
        if (n != v.Length || pac.EncPeso == null || pac.EncPeso.Length != n * 3 || pac.EncDesl == null || pac.EncDesl.Length != n * 3)
            return $"encaixe: {n} pontos no encaixe e {v.Length} na malha; ignorado";
        // Normals are optional and are used only when their length is exact.
        bool comNormal = pac.EncNormal != null && pac.EncNormal.Length == n * 3;
        var novo = new Vector3[n];
        var novaNorm = comNormal ? new Vector3[n] : null;
        float maior = 0f;
        for (int i = 0; i < n; i++)
        {
            int i0 = pac.EncTri[i * 3], i1 = pac.EncTri[i * 3 + 1], i2 = pac.EncTri[i * 3 + 2];
            // The unsigned cast also rejects negative indices.
            if ((uint)i0 >= cab.Length || (uint)i1 >= cab.Length || (uint)i2 >= cab.Length)
                return $"encaixe: vertice {Math.Max(i0, Math.Max(i1, i2))} fora da cabeca ({cab.Length}); ignorado";
            var p0 = cab[i0]; var p1 = cab[i1]; var p2 = cab[i2];
            var cross = Vector3.Cross(p1 - p0, p2 - p0);
            // A zero-area triangle has no normal, so no frame can be built.
            if (cross.magnitude <= 1e-10f) return $"encaixe: triangulo degenerado no rosto (ponto {i}); ignorado";
            // Frame: X along the first edge, Z along the triangle normal, Y = Z × X, perpendicular
            // to both and lying in the triangle plane.
            var axisX = Unitario(p1 - p0);
            var axisZ = cross / cross.magnitude;
            var axisY = Vector3.Cross(axisZ, axisX);
            // Example: weights (1,0,0) and offsets (0,0,0.01) put the point at p0 plus 0.01 along
            // the triangle normal, which the log reports as 1 cm.
            var pt = p0 * pac.EncPeso[i * 3] + p1 * pac.EncPeso[i * 3 + 1] + p2 * pac.EncPeso[i * 3 + 2]
                   + axisX * pac.EncDesl[i * 3] + axisY * pac.EncDesl[i * 3 + 1] + axisZ * pac.EncDesl[i * 3 + 2];
            // A single NaN or infinite point aborts the whole fit.
            if (float.IsNaN(pt.x) || float.IsNaN(pt.y) || float.IsNaN(pt.z) || float.IsInfinity(pt.x) || float.IsInfinity(pt.y) || float.IsInfinity(pt.z))
                return $"encaixe: ponto {i} invalido; ignorado";
            novo[i] = pt;
            if (comNormal)
                novaNorm[i] = Unitario(axisX * pac.EncNormal[i * 3] + axisY * pac.EncNormal[i * 3 + 1] + axisZ * pac.EncNormal[i * 3 + 2]);
            // Largest distance between the fitted and the original position, reported in cm.
            maior = Math.Max(maior, (pt - v[i]).magnitude);
        }
        // The result is copied only after every point has passed, so an early return leaves the
        // caller's vertices intact.
        Array.Copy(novo, v, n);
        normais = novaNorm; ok = true;
        return $"encaixe: {n} pontos montados sobre o rosto escolhido (maior deslocamento {maior * 100:0.0} cm; normais {(comNormal ? "acompanham" : "do pacote")})";
    }

    // Cabelo debaixo do chapéu: o casco do chapéu, visto do centro dele, vira um mapa de raios em
    // células de azimute e elevação; os pontos do cabelo que passam desse raio são puxados para dentro.
    internal static bool[] ApertarSobChapeu(Vector3[] v, int nPontos, (Vector3[] verts, int[] tri, Vector3 c) ch, StringBuilder log, float folga = FOLGA_CHAPEU, string oque = "pontos do cabelo", float maximo = float.MaxValue)
    {
        // Seen from centre c, the hat shell becomes a radius per cell; cells with no hat stay
        // infinite.
        var c = ch.c;
        var raio = new float[Az * El];

        // Maps a point to cell row * Az + column. Example: a point straight along +z at the
        // centre's height has azimuth 0, so column (0 + π) / 2π * 72 = 36, and elevation 0, so row
        // 18; cell 18 * 72 + 36 = 1332. A point at the centre itself returns -1.
        int Celula(Vector3 p, out float dist)
        {
            float dx = p.x - c.x, dy = p.y - c.y, dz = p.z - c.z;
            dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist < 1e-6f) return -1;
            float azimute = MathF.Atan2(dx, dz);
            float elevacao = MathF.Asin(Math.Clamp(dy / dist, -1f, 1f));
            int coluna = Rapido.Clamp((int)((azimute + MathF.PI) / (2f * MathF.PI) * Az), 0, Az - 1);
            return Rapido.Clamp((int)((elevacao + MathF.PI / 2f) / MathF.PI * El), 0, El - 1) * Az + coluna;
        }
        // Keeps the smallest distance per cell, so the map follows the inner side of the shell.
        void Empilhar(Vector3 p)
        {
            int k = Celula(p, out float dist);
            if (k >= 0 && dist < raio[k]) raio[k] = dist;
        }

        for (int i = 0; i < raio.Length; i++) raio[i] = float.PositiveInfinity;
        // Samples each triangle's corners, edge midpoints and centroid, so large triangles still
        // cover the cells between their corners.
        for (int t = 0; t + 2 < ch.tri.Length; t += 3)
        {
            var a = ch.verts[ch.tri[t]]; var b = ch.verts[ch.tri[t + 1]]; var d = ch.verts[ch.tri[t + 2]];
            Empilhar(a); Empilhar(b); Empilhar(d);
            Empilhar((a + b) * 0.5f); Empilhar((b + d) * 0.5f); Empilhar((d + a) * 0.5f); Empilhar((a + b + d) / 3f);
        }
        // Holes are filled into a copy, so a cell filled in this pass does not feed its neighbours
        // in the same pass.
        var cheio = (float[])raio.Clone();
        for (int el = 0; el < El; el++)
            for (int az = 0; az < Az; az++)
            {
                // An empty cell with at least 5 of its 8 neighbours covered takes the smallest
                // neighbour radius. Azimuth wraps around and elevation does not, so a cell in the
                // top or bottom row has only 5 neighbours and needs all of them.
                if (!float.IsPositiveInfinity(raio[el * Az + az])) continue;
                int viz = 0; float menor = float.PositiveInfinity;
                for (int de = -1; de <= 1; de++)
                    for (int da = -1; da <= 1; da++)
                    {
                        int e = el + de;
                        if (de == 0 && da == 0 || e < 0 || e >= El) continue;
                        float r = raio[e * Az + (az + da + Az) % Az];
                        if (!float.IsPositiveInfinity(r)) { viz++; menor = Math.Min(menor, r); }
                    }
                if (viz >= 5) cheio[el * Az + az] = menor;
            }
        raio = cheio;
        int apert = 0; float maiorBaixa = 0f;
        var soApert = new bool[v.Length];
        // Only the first nPontos points are considered.
        for (int i = 0; i < Math.Min(nPontos, v.Length); i++)
        {
            int k = Celula(v[i], out float r);
            // Points in cells the hat does not reach are left where they are.
            if (k < 0 || float.IsPositiveInfinity(raio[k]))
                continue;
            // Target is the hat radius minus the margin, never below 0.02 from the centre.
            float alvo = Math.Max(0.02f, raio[k] - folga);
            if (r <= alvo) continue;
            // Points farther outside the shell than maximo are left alone.
            if (r - alvo > maximo) continue;
            // Scales along the ray from the centre. Example: radius 0.12 and margin 0.01 give a
            // target of 0.11; a point at 0.15 moves to 0.11 in the same direction, a 4 cm move.
            v[i] = c + (v[i] - c) * (alvo / r);
            soApert[i] = true;
            apert++; maiorBaixa = Math.Max(maiorBaixa, r - alvo);
        }
        int cels = 0; foreach (var r in raio) if (!float.IsPositiveInfinity(r)) cels++;
        log.AppendLine($"  debaixo do chapeu: {apert} de {nPontos} {oque} apertados para dentro dele (maior {maiorBaixa * 100:0.0} cm; {cels} celulas com chapeu)");
        // One flag per vertex, true only for the points that were moved.
        return soApert;
    }

    // Tira os triângulos de fio com algum ponto apertado pelo chapéu.
    private static int[] SemCobertos(int[] tri, bool[] mov, StringBuilder log)
    {
        var lista = new List<int>(tri.Length);
        // A triangle is kept only if none of its three vertices was moved, so mov must cover every
        // index the triangles use.
        for (int t = 0; t + 2 < tri.Length; t += 3)
            if (!mov[tri[t]] && !mov[tri[t + 1]] && !mov[tri[t + 2]])
            { lista.Add(tri[t]); lista.Add(tri[t + 1]); lista.Add(tri[t + 2]); }
        log.AppendLine($"  debaixo do chapeu: {(tri.Length - lista.Count) / 3} de {tri.Length / 3} triangulos de fio cobertos sairam");
        return lista.ToArray();
    }

    // Monta o cabelo (ou a barba) do pacote no boneco: ossos pelo nome, encaixe no rosto, chapéu,
    // materiais conforme o modo e a malha com cartões, touca e raiz em submalhas separadas.
    internal static Tenis.Resultado Aplicar(AppearanceOutfitObject torso, Pacote pac, Ajuste aj)
    {
        var log = new StringBuilder();
        // Needs a package built in the game's space with at least one part; only the first part is
        // used below.
        if (!pac.EspacoFm || pac.Partes.Count == 0) return new Tenis.Resultado { Texto = "pacote de cabelo invalido (sem espaco=fm)" };
        var (raiz, binds) = Tronco.BindsPorNome(torso.transform);
        var ossosPorNome = new Dictionary<string, Transform>();
        // Inactive children are included; for duplicated names the first one found wins.
        foreach (var t in raiz.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name.StartsWith("Character_") && !ossosPorNome.ContainsKey(t.name)) ossosPorNome[t.name] = t;
        // The head is needed both as the fallback bone and as the root bone.
        if (!ossosPorNome.TryGetValue("Character_Head", out var cabeca)) return new Tenis.Resultado { Texto = "osso Character_Head nao encontrado" };

        var parte = pac.Partes[0];
        int nOssos = parte.Ossos.Length, nVerts = parte.Pos.Length;
        var ossos = new Il2CppReferenceArray<Transform>(nOssos);
        var bindposes = new Il2CppStructArray<Matrix4x4>(nOssos);
        int semOsso = 0, doProvador = 0;
        // Each package bone takes the character bone with its name, or the head. Bindpose order:
        // the character's own for that bone, then the package's BindRef if Tronco.Valida accepts
        // it, then the head's; with none of these the build fails.
        for (int i = 0; i < nOssos; i++)
        {
            string nome = parte.Ossos[i];
            if (!ossosPorNome.TryGetValue(nome, out var osso))
            {
                osso = cabeca; semOsso++;
                log.AppendLine($"  AVISO: osso {nome} nao existe neste boneco -> cabeca");
            }
            ossos[i] = osso;
            if (binds.TryGetValue(osso.name, out var bp)) bindposes[i] = bp;
            else if (pac.BindRef != null && i < pac.BindRef.Length && Tronco.Valida(pac.BindRef[i])) { bindposes[i] = pac.BindRef[i]; doProvador++; }
            else if (binds.TryGetValue("Character_Head", out var bpCabeca)) { bindposes[i] = bpCabeca; doProvador++; }
            else return new Tenis.Resultado { Texto = "sem bindpose da cabeca neste boneco" };
        }

        // Positions are offset by the part's anchor through Rapido.Somar; the weights come from
        // the index and weight arrays of each vertex.
        var verts = Rapido.Somar(parte.Pos, parte.Ancora);
        var pesos = Rapido.Pesos(parte.Idx, parte.Peso, nVerts);
        // Face fitting happens only while a face is active.
        var cab = Vigia.RostoAtivo ? Rostos.CabecaBase() : null;
        Vector3[] normaisEnc = null;
        var controle = pac.Peca == "cabelo" ? torso.GetComponentInParent<AppearanceController>() : null;
        // The hat path needs hair (not beard), an appearance controller, the face and a hat file.
        bool comChapeu = controle != null && cab != null && Acessorios.ArquivoChapeu(controle) != null;
        // Snapshot taken before the fit, passed together with the fitted vertices to
        // Acessorios.AplicarCampo.
        var antesEnc = comChapeu ? (Vector3[])verts.Clone() : null;
        if (cab != null) log.AppendLine(Encaixar(verts, pac, cab, out normaisEnc));
        if (comChapeu)
        {
            // A failure here is logged and the build goes on without it.
            try
            {
                var campo = Acessorios.CampoChapeu(controle);
                if (campo.HasValue)
                {
                    Acessorios.AplicarCampo(verts, antesEnc, (Vector3[])verts.Clone(), pac.EncDesl, campo.Value);
                    log.AppendLine("  debaixo do chapeu: cabelo no mesmo campo do chapeu");
                }
            }
            catch (Exception e) { log.AppendLine($"  AVISO: campo do chapeu: {e.Message}"); }
        }
        // When the fit produced normals, a copy of the part carrying them replaces the original
        // for AdaptarAoCorpo.
        var usada = normaisEnc != null
            ? new Pacote.Parte { Nome = parte.Nome, Pos = parte.Pos, Normal = normaisEnc, Uv = parte.Uv, Tri = parte.Tri, Ossos = parte.Ossos, Idx = parte.Idx, Peso = parte.Peso, Ancora = parte.Ancora, Tamanho = parte.Tamanho, Frente = parte.Frente }
            : parte;
        // Identity map: package bone i uses slot i of the bone and bindpose arrays.
        var mapa = new int[nOssos];
        for (int i = 0; i < nOssos; i++) mapa[i] = i;
        // Falls back to the part's normals when AdaptarAoCorpo returns null.
        var normais = Tronco.AdaptarAoCorpo(verts, usada, pac.BindRef, mapa, bindposes, log) ?? usada.Normal;
        log.AppendLine($"cabelo: {nVerts} vertices, {nOssos} ossos pelo nome ({semOsso} sem osso, {doProvador} com bindpose do Provador)");

        // The external-head adjustments run only when there was no face fit.
        if (cab == null && Vigia.CabecaExterna)
        {
            try
            {
                var valores = AjusteMyHead.De(pac.Origem, pac.Peca);
                if (pac.Peca == "barba") AjusteMyHead.Barba = pac.Origem;
                else if (pac.Peca == "cabelo") AjusteMyHead.Cabelo = pac.Origem;
                log.AppendLine("  MyHead: " + AjusteMyHead.AplicarTamanho(verts, valores));
                var cabecaDele = Acessorios.CabecaMyHead(torso.transform);
                // The distance is divided by 1000 and floored at 0: 5 becomes 0.005.
                float distancia = Math.Max(0f, (valores != null ? valores.Distancia : AjusteMyHead.DistanciaPadrao(pac.Peca)) / 1000f);
                if (cabecaDele.Count > 0) log.AppendLine("  MyHead: " + Acessorios.ForaDaRoupa(verts, parte.Tri, torso.transform, distancia, cabecaDele));
                else log.AppendLine("  MyHead: cabeca dele ainda nao esta no boneco");
                log.AppendLine("  MyHead: " + AjusteMyHead.AplicarPosicao(verts, valores));
            }
            catch (Exception e) { log.AppendLine($"  AVISO: fora da cabeca do MyHead: {e.Message}"); }
        }
        // Shadow bones are swapped in only when the face fit ran; a failure is logged.
        if (cab != null)
        {
            try { log.AppendLine($"  {Rostos.TrocarPorSombras(raiz, parte.Ossos, ossos, bindposes, binds)} ossos nas sombras do rosto"); }
            catch (Exception e) { log.AppendLine($"  AVISO: ossos sombra: {e.Message}"); }
        }

        int nTri = parte.Tri.Length / 3;
        // The custom shader is used only in mode 0 with the shader loaded.
        bool ea = Modo == 0 && ShaderEA.Cabelo != null;
        Anfitriao.Achado achado = null;
        var controleHosp = pac.Peca == "cabelo" || pac.Peca == "barba" ? torso.GetComponentInParent<AppearanceController>() : null;
        var hosp = Anfitriao.Hospedeiro(controleHosp, pac.Peca);
        // Host materials are tried only for tinted packages whose cap range starts strictly inside
        // the triangle list; if Preparar fails the build continues without them.
        if (hosp != null && pac.Tingir && pac.ToucaTri > 0 && pac.ToucaTri < nTri)
        {
            achado = Anfitriao.Achar(controleHosp, pac.Peca);
            if (achado != null && !Anfitriao.Preparar(achado, pac, log)) achado = null;
        }
        var capa = AcharCapa(raiz);
        // Every mode returns early without a cap material.
        if (capa == null) return new Tenis.Resultado { Texto = "material de touca de cabelo do FM nao encontrado " + log };

        var cor = ea ? CorEA(pac, aj, log) : Color.white;
        // Two UVs need all three per-vertex arrays at full length and a shader bundle that
        // supports them.
        bool doisUv = ea && DoisUv && pac.Uv0 != null && pac.Uv0.Length == nVerts && pac.Uv1 != null && pac.Uv1.Length == nVerts
                      && pac.SombraV != null && pac.SombraV.Length == nVerts && ShaderEA.TemDoisUv;
        Material toucaEa = null, fiosEa = null;
        if (doisUv)
        {
            // Cap at queue 2449, strands at 2450, so the cap draws first.
            toucaEa = ShaderEA.MaterialDoisUv("FMManagerSuite_Touca_ea2", pac.FiosCor, pac.FiosNrm, pac.FiosCoeff, new Vector4(1f, 0f, 0f, 0f), Vector3.zero, cor, 2f, 2449, true);
            fiosEa = ShaderEA.MaterialDoisUv("FMManagerSuite_Cabelo_ea2", pac.FiosCor, pac.FiosNrm, pac.FiosCoeff, new Vector4(0f, 1f, 0f, 0f), pac.VariaFio, cor, 0f, 2450, false);
            // If either two-UV material is missing, the baked-texture materials below are tried
            // instead.
            if (toucaEa == null || fiosEa == null)
            {
                doisUv = false;
                log.AppendLine("  cabelo: dois UVs sem textura; textura cozida");
            }
        }
        else if (ea && pac.Uv0 != null)
            log.AppendLine($"  cabelo: dois UVs no pacote, mas {(!DoisUv ? "desligados (Shift+F6)" : !ShaderEA.TemDoisUv ? "o fmms_shaders.bundle e anterior a 131" : "com tamanho errado")}: textura cozida");
        // Baked path: cards use the stretched texture with its card normal map when present, else
        // the plain texture and normal map.
        if (ea && !doisUv)
        {
            toucaEa = ShaderEA.Material("FMManagerSuite_Touca_ea", pac.Png, pac.Nrm, cor, 2f, 2449, true, TextureWrapMode.Clamp);
            fiosEa = ShaderEA.Material("FMManagerSuite_Cabelo_ea", pac.Esticada ?? pac.Png, pac.Esticada != null ? pac.NrmCartoes : pac.Nrm, cor, 0f, 2450, false, TextureWrapMode.Clamp);
        }
        // Any missing custom material drops the whole build to the host or old path.
        if (ea && (toucaEa == null || fiosEa == null))
        {
            ea = false; doisUv = false;
            log.AppendLine("  cabelo: shader do EA sem textura; jeito antigo");
        }

        Material touca;
        Material[] cartoes;
        if (ea) { touca = toucaEa; cartoes = new[] { fiosEa }; }
        else if (achado != null)
        {
            touca = achado.Capa;
            // With a BlocoSuave the host cap is also appended as a second card material.
            cartoes = achado.BlocoSuave is not null ? new[] { achado.Fio, achado.Capa } : new[] { achado.Fio };
        }
        else
        {
            touca = Tenis.CriarMaterial(capa, pac, aj, "FMManagerSuite_Touca", Tenis.Tecido, log, out string erro);
            if (touca == null) return new Tenis.Resultado { Texto = erro + " " + log };
            // Old cap: back faces culled, drawn in the transparent range at queue 3000.
            if (touca.HasProperty("_Cull")) touca.SetFloat("_Cull", (float)CullMode.Back);
            touca.renderQueue = 3000;
            cartoes = MaterialCartoes(raiz, pac, aj, log);
            if (cartoes == null) return new Tenis.Resultado { Texto = "material dos cartoes de cabelo nao montado " + log };
        }

        Material raizMat = null;
        // Triangle order in the package: cards [0, ToucaTri), cap [ToucaTri, RaizTri), root
        // [RaizTri, nTri); the root range must start after the cap starts and before the end.
        bool comRaiz = pac.Raiz != null && pac.RaizTri > pac.ToucaTri && pac.RaizTri < nTri;
        if (comRaiz)
        {
            if (ea)
            {
                // Root at queue 2448, so it draws before the cap (2449) and the strands (2450).
                raizMat = ShaderEA.Material("FMManagerSuite_Raiz_ea", pac.Raiz, null, cor, 2f, 2448, true, TextureWrapMode.Clamp);
                if (raizMat == null) comRaiz = false;
            }
            else if (achado != null && achado.BlocoRaiz is not null) raizMat = achado.Capa;
            else
            {
                // Root built from a package holding only the root texture and mean colour, at
                // queue 2990, just before the old cap at 3000.
                raizMat = Tenis.CriarMaterial(capa, new Pacote { Png = pac.Raiz, CorMedia = pac.CorMedia }, aj, "FMManagerSuite_Raiz", Tenis.Tecido, log, out _);
                if (raizMat != null) raizMat.renderQueue = 2990;
                else comRaiz = false;
            }
        }
        // A root that shares the host cap material is not repainted.
        bool raizDoHosp = achado != null && raizMat == achado.Capa;
        if (raizMat != null && !raizDoHosp && !ea) { Pintar(raizMat, pac, aj); Fosco(raizMat); }
        // Tinting and matte settings apply only to old-path materials; host and custom ones keep
        // theirs.
        if (achado == null && !ea)
        {
            Pintar(touca, pac, aj);
            foreach (var m in cartoes) Pintar(m, pac, aj);
            Fosco(touca);
            foreach (var m in cartoes) Fosco(m);
        }
        if (pac.Tingir && achado == null && !ea)
        {
            int comLut = 0;
            string motivo = null;
            // motivo keeps the reason from the last failed attempt, for the log.
            if (LutCabelo.Aplicar(touca, pac.Peca, pac.Png, out motivo)) comLut++;
            foreach (var m in cartoes) if (LutCabelo.Aplicar(m, pac.Peca, pac.Esticada ?? pac.Png, out motivo)) comLut++;
            log.AppendLine(comLut > 0 ? $"cabelo: cor pela tabela do FM (LUT) em {comLut} material(is) (F8 volta para a tinta)" : "cabelo: cor pela tinta (" + (motivo ?? "?") + "; F8 liga a LUT do FM para teste)");
        }
        if (ea)
            log.AppendLine($"cabelo: shader do EA ({(doisUv ? "dois UVs: cor no 1o, transparencia da coeff no 2o, como no FC; Shift+F6 troca" : "textura cozida no 2o UV")}; cor {(pac.Tingir && aj.Tinta.HasValue ? "do FM " + aj.Tinta.Value.ToString() : "propria")}; F7 troca)");
        if (pac.Tingir && achado == null && !ea)
            log.AppendLine(aj.Tinta.HasValue ? $"cabelo: pintado com a cor do FM {aj.Tinta.Value}" : "cabelo: generico sem cor do FM (tom neutro)");

        var malha = new Mesh { name = "FMManagerSuite_Cabelo" + (Vigia.CabecaExterna ? "_mhfit" : "") };
        // 32-bit indices let the mesh exceed 65535 vertices.
        malha.indexFormat = IndexFormat.UInt32;
        // Cards and cap are split only when the cap range lies strictly inside the triangles.
        bool comTouca = pac.ToucaTri > 0 && pac.ToucaTri < nTri;
        int fimTouca = comRaiz ? pac.RaizTri : nTri;
        // On the two-UV path the first UV channel comes from Uv0 instead of the part's UVs.
        var uv = doisUv ? pac.Uv0 : parte.Uv;
        var triCartoes = comTouca ? Faixa(parte.Tri, 0, pac.ToucaTri) : null;
        var triTudo = parte.Tri;
        // Strands are pushed under the hat only when a hat file exists and CabeloCurtoChapeu
        // returns null.
        if (pac.Peca == "cabelo" && controleHosp != null && Acessorios.ArquivoChapeu(controleHosp) != null && Acessorios.CabeloCurtoChapeu(controleHosp) == null)
        {
            try
            {
                var chapeu = Acessorios.ChapeuMontado(controleHosp);
                if (chapeu.HasValue)
                {
                    // 2 mm margin and no distance limit, so every point outside the shell is
                    // pulled in.
                    var apertados = ApertarSobChapeu(verts, verts.Length, chapeu.Value, log, 0.002f, "pontos do cabelo", float.MaxValue);
                    // Covered triangles are removed from the cards when the cap is split,
                    // otherwise from the whole list.
                    if (comTouca) triCartoes = SemCobertos(triCartoes, apertados, log);
                    else triTudo = SemCobertos(parte.Tri, apertados, log);
                }
            }
            catch (Exception e) { log.AppendLine($"  AVISO: cabelo debaixo do chapeu: {e.Message}"); }
        }
        // Marks every vertex used by cap or root triangles (everything from ToucaTri on).
        var ehTouca = new bool[verts.Length];
        if (comTouca)
            for (int i = pac.ToucaTri * 3; i < parte.Tri.Length; i++) ehTouca[parte.Tri[i]] = true;
        // The game's own strand shader, the host materials or the custom shader need no added back
        // faces.
        bool shaderProprio = ea || achado != null
            || cartoes.Length == 1 && cartoes[0] != null && cartoes[0].name.EndsWith("_fm") && cartoes[0].shader.name.Contains("Hair/HairLit");
        // Old materials get back faces added to the cards; the arrays go by ref because
        // LadoDeDentro can append vertices. This runs only when shaderProprio is false, so in the
        // flow-tangent block below verts still matches ehTouca in length.
        if (comTouca && !shaderProprio)
            triCartoes = Tenis.Juntar(triCartoes, Tenis.LadoDeDentro(ref verts, ref normais, ref uv, ref pesos, triCartoes));
        // the back faces LadoDeDentro appended are card vertices: ehTouca grows with verts, false
        Array.Resize(ref ehTouca, verts.Length);

        malha.vertices = verts;
        malha.normals = normais;
        malha.uv = uv;
        // Second UV from Uv1; the third carries SombraV per vertex in x, with 1 for vertices past
        // its end.
        if (doisUv)
        {
            var sombra = new Vector2[verts.Length];
            for (int i = 0; i < sombra.Length; i++) sombra[i] = new Vector2(i < pac.SombraV.Length ? pac.SombraV[i] : 1f, 0f);
            malha.uv2 = pac.Uv1;
            malha.uv3 = sombra;
        }
        // Submesh order (root, cap, cards) matches the material order built from antes and
        // cartoes.
        if (comTouca)
        {
            var triTouca = Faixa(parte.Tri, pac.ToucaTri, fimTouca);
            if (comRaiz)
            {
                malha.subMeshCount = 3;
                malha.SetTriangles(Faixa(parte.Tri, pac.RaizTri, nTri), 0);
                malha.SetTriangles(triTouca, 1);
                malha.SetTriangles(triCartoes, 2);
            }
            else
            {
                malha.subMeshCount = 2;
                malha.SetTriangles(triTouca, 0);
                malha.SetTriangles(triCartoes, 1);
            }
        }
        else malha.triangles = triTudo;
        malha.boneWeights = pesos;
        malha.bindposes = bindposes;
        // Bounds and tangents are computed on the final vertices; the blocks below may overwrite
        // the tangents.
        malha.RecalculateBounds();
        malha.RecalculateTangents();

        // fios no shader do FM: tangentes saindo do alto da touca
        if (shaderProprio && comTouca)
        {
            // Flow centre: mean x and z of the cap vertices, at the height of the highest one.
            var soma = Vector3.zero; float topo = float.MinValue; int n = 0;
            for (int i = 0; i < ehTouca.Length; i++)
                if (ehTouca[i]) { soma += verts[i]; topo = Math.Max(topo, verts[i].y); n++; }
            if (n > 0)
            {
                var centro = new Vector3(soma.x / n, topo, soma.z / n);
                var tangentes = malha.tangents;
                var fluxo = FiosFm.Tangentes(verts, normais, centro);
                // Cap vertices keep the computed tangents; only strands take the flow.
                for (int i = 0; i < verts.Length; i++)
                    if (!ehTouca[i]) tangentes[i] = fluxo[i];
                malha.tangents = tangentes;
            }
        }
        // shader do EA: tangentes do alto da cabeça para fora (barba: para baixo)
        if (ea)
        {
            // Same centre, taken from the whole mesh when there is no cap.
            var soma = Vector3.zero; float topo = float.MinValue; int n = 0;
            for (int i = 0; i < ehTouca.Length; i++)
                if (ehTouca[i]) { soma += verts[i]; topo = Math.Max(topo, verts[i].y); n++; }
            if (n == 0)
            {
                foreach (var p in verts) { soma += p; topo = Math.Max(topo, p.y); }
                n = verts.Length;
            }
            var centro = new Vector3(soma.x / n, topo, soma.z / n);
            var normaisMalha = malha.normals;
            var tangentes = new Vector4[verts.Length];
            bool barba = pac.Peca == "barba";
            for (int i = 0; i < verts.Length; i++)
            {
                var nrm = normaisMalha is not null && i < normaisMalha.Length ? normaisMalha[i] : Vector3.up;
                var dir = barba ? Vector3.down : verts[i] - centro;
                // The direction is projected onto the surface; if nothing is left it falls back to
                // down, then to forward.
                dir -= nrm * Vector3.Dot(dir, nrm);
                if (dir.sqrMagnitude < 1e-10f)
                {
                    dir = Vector3.down - nrm * Vector3.Dot(Vector3.down, nrm);
                    if (dir.sqrMagnitude < 1e-10f) dir = Vector3.forward;
                }
                dir = Unitario(dir);
                // w = 1 sets the bitangent sign.
                tangentes[i] = new Vector4(dir.x, dir.y, dir.z, 1f);
            }
            malha.tangents = tangentes;
        }

        var obj = new GameObject("FMManagerSuite_Cabelo" + (Vigia.CabecaExterna ? "_Hair" : ""));
        // Keeps local values, so the object sits at the torso's origin and shares its layer.
        obj.transform.SetParent(torso.transform, false);
        obj.layer = torso.gameObject.layer;
        var smr = obj.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = malha;
        smr.bones = ossos;
        smr.rootBone = cabeca;
        // Length of antes (0, 1 or 2) sets the submesh indices below: cap at antes.Length - 1,
        // first card at antes.Length, second at antes.Length + 1.
        var antes = !comTouca ? new Material[0] : comRaiz ? new[] { raizMat, touca } : new[] { touca };
        smr.sharedMaterials = Juntar(antes, cartoes);
        // Bounds are recomputed every frame, including while offscreen.
        smr.updateWhenOffscreen = true;
        Tenis.QuatroOssos(smr);
        smr.shadowCastingMode = ShadowCastingMode.On;
        smr.receiveShadows = true;
        log.AppendLine(ea ? "cabelo: fios, touca e raiz no shader do EA (FMManagerSuite/CabeloEA; F7 troca)"
                     : achado != null ? "cabelo: fios e touca nos materiais do cabelo do FM (hospedeiro; F7 troca)"
                     : shaderProprio ? "cabelo: fios com o shader de cabelo do FM (opaco, pontilhado, com sombra)"
                     : "cabelo: fios no material antigo (sem reflexo, com sombra)");
        smr.allowOcclusionWhenDynamic = false;
        // Root index 0 is passed only when the root shares the host material; -1 marks absent
        // slots.
        if (achado != null)
            Anfitriao.Ligar(smr, achado, comRaiz && raizDoHosp ? 0 : -1, antes.Length - 1, antes.Length, cartoes.Length > 1 ? antes.Length + 1 : -1, log);
        else if (hosp != null)
            Anfitriao.Esconder(smr, hosp, log);
        log.AppendLine(Fisica.Aplicar(obj, smr, verts, pesos, ParaArray(ossos), ParaArray(bindposes), ehTouca, raiz));
        // The mesh, and on the custom path each material, are registered with the created object.
        Posses.Guardar(obj, malha);
        if (ea)
            foreach (var m in smr.sharedMaterials) Posses.Guardar(obj, m);
        vivos.RemoveAll(x => x.Smr == null);
        // Registered so Proxima can repaint it later; host and custom ones are marked to be
        // skipped.
        vivos.Add(new Vivo { Smr = smr, Pac = pac, Aj = aj, Antes = antes, Raiz = raiz, Hosp = achado != null || ea });
        log.AppendLine($"cabelo: {(comTouca ? $"cartoes ({pac.ToucaTri} triangulos, mais o verso) + touca ({nTri - pac.ToucaTri})" : "uma malha so")}; touca '{touca.name}' fila {touca.renderQueue}; cartoes {(achado != null ? "hospedeiro" : $"jeito {Variante} '{Nomes[Variante]}'")} ({cartoes.Length} material(is)) (F5 troca o jeito antigo)");
        return new Tenis.Resultado { Raiz = obj, Texto = log.ToString() };
    }

    // Materiais dos cartões no jeito antigo, pela Variante.
    private static Material[] MaterialCartoes(Transform raizBoneco, Pacote pac, Ajuste aj, StringBuilder log)
    {
        // Any exception is logged and turns into null, which callers treat as unbuilt.
        try
        {
            // Variante 3 tries in order: FiosFm.Criar, then a cutout plus transparent pair, then a
            // copy of the HairLit material fed the package textures, then a cutout alone.
            if (Variante == 3)
            {
                var fios = FiosFm.Criar(raizBoneco, pac, log);
                if (fios != null) return new[] { fios };
                var recorteFio = Recorte(raizBoneco, pac, aj, 0.6f, log);
                var transparenteFio = Transparente(raizBoneco, pac, aj, log);
                if (recorteFio != null && transparenteFio != null) return new[] { recorteFio, transparenteFio };
                var fonte = AcharGuardado(raizBoneco, m => m.shader != null && m.shader.name == "FM/Character/Hair/HairLit", ref guardadoFio);
                if (fonte == null)
                {
                    log.AppendLine("  cabelo: shader de cabelo do FM nao encontrado; usando o recorte");
                    return Um(Recorte(raizBoneco, pac, aj, BrilhoCabelo, log));
                }
                var mat = new Material(fonte) { name = "FMManagerSuite_Cabelo_fm" };
                // The crao texture loads as linear data, the colorised one as colour.
                var crao = Carregar(pac.Crao, "FMManagerSuite_crao", true);
                var colorizada = Carregar(pac.Colorizada, "FMManagerSuite_colorizada", false);
                if (crao == null || colorizada == null)
                {
                    log.AppendLine("  cabelo: pacote sem crao/colorizada (reconverter)");
                    return Um(Recorte(raizBoneco, pac, aj, BrilhoCabelo, log));
                }
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", crao);
                if (mat.HasProperty("_ColorizedMap")) mat.SetTexture("_ColorizedMap", colorizada);
                // Flat colours stand in for the normal and tangent maps.
                if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", Medias.Lisa(new Color(0.5f, 0.5f, 1f, 1f), "FMManagerSuite_normal_lisa"));
                if (mat.HasProperty("_TangentMap")) mat.SetTexture("_TangentMap", Medias.Lisa(new Color(0.5f, 1f, 0.5f, 1f), "FMManagerSuite_fluxo"));
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Back);
                log.AppendLine($"  cabelo: shader do FM a partir de '{fonte.name}' (palavras: {string.Join(",", (string[])mat.shaderKeywords)})");
                return new[] { mat };
            }
            if (Variante == 2) return Um(Transparente(raizBoneco, pac, aj, log));
            if (Variante == 1) return Um(Recorte(raizBoneco, pac, aj, BrilhoCabelo, log));
            var recorte = Recorte(raizBoneco, pac, aj, 0.6f, log);
            var transparente = Transparente(raizBoneco, pac, aj, log);
            // If one of the pair fails the other is returned alone; if both fail, null.
            if (recorte == null || transparente == null) return Um(recorte ?? transparente);
            return new[] { recorte, transparente };
        }
        catch (Exception e)
        {
            log.AppendLine($"  cabelo: erro no material ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// Copies an IL2CPP array into a managed one element by element.
    /// </summary>
    private static Transform[] ParaArray(Il2CppReferenceArray<Transform> a)
    {
        var lista = new Transform[a.Length];
        for (int i = 0; i < lista.Length; i++) lista[i] = a[i];
        return lista;
    }

    private static Matrix4x4[] ParaArray(Il2CppStructArray<Matrix4x4> a)
    {
        var lista = new Matrix4x4[a.Length];
        for (int i = 0; i < lista.Length; i++) lista[i] = a[i];
        return lista;
    }

    /// <summary>
    /// Keeps null as null rather than wrapping it in an array.
    /// </summary>
    private static Material[] Um(Material m) => m == null ? null : new[] { m };

    /// <summary>
    /// Places antes first, then the cards, wrapped as an IL2CPP array for sharedMaterials.
    /// </summary>
    private static Il2CppReferenceArray<Material> Juntar(Material[] antes, Material[] cartoes)
    {
        var todos = new Material[antes.Length + cartoes.Length];
        Array.Copy(antes, 0, todos, 0, antes.Length);
        Array.Copy(cartoes, 0, todos, antes.Length, cartoes.Length);
        return new Il2CppReferenceArray<Material>(todos);
    }

    /// <summary>
    /// Copies triangles [de, ate), counted in triangles: de 10 and ate 12 copy indices 30 to 35.
    /// </summary>
    private static int[] Faixa(int[] tri, int de, int ate)
    {
        var faixa = new int[(ate - de) * 3];
        Array.Copy(tri, de * 3, faixa, 0, faixa.Length);
        return faixa;
    }

    // Tinta do FM no material, corrigida pela tinta neutra do pacote.
    private static void Pintar(Material m, Pacote pac, Ajuste aj)
    {
        // Materials named _fm keep their own colour.
        if (m == null || !pac.Tingir || !aj.Tinta.HasValue || m.name.EndsWith("_fm")) return;
        // Example: a neutral tint of 128 gives a scale of 255/128 ≈ 1.99, so a red of 0.5 becomes
        // 0.996; the floor of 8 and the cap of 4 per channel bound the result.
        float escala = 255f / Math.Max(8f, pac.TintaNeutra);
        var tinta = aj.Tinta.Value;
        var cor = new Color(Math.Min(4f, tinta.r * escala), Math.Min(4f, tinta.g * escala), Math.Min(4f, tinta.b * escala), 1f);
        foreach (var p in new[] { "_BaseColor", "_Color" })
            if (m.HasProperty(p)) m.SetColor(p, cor);
    }

    // Cabelo fosco: sem reflexo nem brilho especular, recebendo sombra.
    private static void Fosco(Material m)
    {
        // Skipped for null materials and for those named _fm.
        if (m == null || m.name.EndsWith("_fm")) return;
        if (m.HasProperty("_SmoothnessMultiplier")) m.SetFloat("_SmoothnessMultiplier", BrilhoCabelo);
        if (m.HasProperty("_SmoothnessNonPOMS")) m.SetFloat("_SmoothnessNonPOMS", 0.05f);
        foreach (var (p, v) in new[] { ("_EnvironmentReflections", 0f), ("_SpecularHighlights", 0f), ("_GlossyReflections", 0f), ("_ReceiveShadows", 1f) })
            if (m.HasProperty(p)) m.SetFloat(p, v);
        m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
        m.DisableKeyword("_RECEIVE_SHADOWS_OFF");
        // Materials in the transparent range (queue 2900 and above) stop casting shadows.
        if (m.renderQueue >= 2900) m.SetShaderPassEnabled("ShadowCaster", false);
    }

    /// <summary>
    /// Reports which of four keywords the shader's keyword space declares, not which are enabled on
    /// the material.
    /// </summary>
    internal static string Palavras(Material m)
    {
        if (m == null) return "-";
        try
        {
            var nomes = new HashSet<string>();
            string Tem(string k) => nomes.Contains(k) ? "sim" : "nao";
            foreach (var nome in m.shader.keywordSpace.keywordNames) nomes.Add(nome);
            return $"reflexo_off {Tem("_ENVIRONMENTREFLECTIONS_OFF")}, brilho_off {Tem("_SPECULARHIGHLIGHTS_OFF")}, sombra_off {Tem("_RECEIVE_SHADOWS_OFF")}, recorte {Tem("_ALPHATEST_ON")}";
        }
        catch (Exception e) { return "?" + e.Message; }
    }

    /// <summary>
    /// Built from the cap material and drawn at 3010, after the old cap at 3000.
    /// </summary>
    private static Material Transparente(Transform raizBoneco, Pacote pac, Ajuste aj, StringBuilder log)
    {
        var fonte = AcharCapa(raizBoneco);
        if (fonte == null) return null;
        var m = Tenis.CriarMaterial(fonte, ComTextura(pac, pac.Esticada), aj, "FMManagerSuite_Cabelo_transparente", Tenis.Tecido, log, out _);
        if (m == null) return null;
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)CullMode.Back);
        m.renderQueue = 3010;
        return m;
    }

    /// <summary>
    /// Source preference: an opaque uber material from the outfit, then any opaque uber material,
    /// then the cap material.
    /// </summary>
    private static Material Recorte(Transform raizBoneco, Pacote pac, Ajuste aj, float limiar, StringBuilder log)
    {
        Func<Material, bool> opaco = m => m.shader != null && m.shader.name.Contains("FMUber")
            && m.renderQueue < 2500 && !m.name.StartsWith("FMManagerSuite");
        var fonte = Achar(raizBoneco, m => opaco(m) && (m.name.Contains("Attire") || m.name.Contains("Suit") || m.name.Contains("Track") || m.name.Contains("Foot")))
                   ?? Achar(raizBoneco, opaco)
                   ?? AcharCapa(raizBoneco);
        if (fonte == null) return null;
        var m = Tenis.CriarMaterial(fonte, ComTextura(pac, pac.Esticada), aj, "FMManagerSuite_Cabelo_recorte", Tenis.Tecido, log, out _);
        if (m == null) return null;
        // Turned into alpha-tested opaque: no blending, depth writes on, clipped at limiar, drawn
        // at queue 2450.
        m.SetOverrideTag("RenderType", "TransparentCutout");
        foreach (var (p, v) in new[] { ("_Surface", 0f), ("_Blend", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f), ("_SrcBlendAlpha", 1f), ("_DstBlendAlpha", 0f),
                                       ("_ZWrite", 1f), ("_AlphaClip", 1f), ("_AlphaClipThreshold", limiar), ("_Cutoff", limiar), ("_Cull", (float)CullMode.Back) })
            if (m.HasProperty(p)) m.SetFloat(p, v);
        m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.EnableKeyword("_ALPHATEST_ON");
        m.renderQueue = 2450;
        log.AppendLine($"  cabelo: recorte {limiar:0.00} a partir de '{fonte.name}'");
        return m;
    }

    /// <summary>
    /// With a texture, a new package carries the card textures and mean colour; a null texture
    /// keeps the package as is.
    /// </summary>
    private static Pacote ComTextura(Pacote pac, byte[] png) =>
        png == null ? pac : new Pacote { Png = png, Mos = pac.MosCartoes, Nrm = pac.NrmCartoes, CorMedia = pac.CorMedia };

    /// <summary>
    /// The 2x2 texture is replaced by the decoded image with mipmaps; a decode failure returns
    /// null.
    /// </summary>
    private static Texture2D Carregar(byte[] png, string nome, bool linear)
    {
        if (png == null) return null;
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = nome };
        if (!ImageConversion.LoadImage(t, png, false)) return null;
        t.wrapMode = TextureWrapMode.Clamp;
        return t;
    }

    // Material de touca de cabelo do FM: o do boneco (ou o guardado), senão o do cabelo do FM
    // carregado, e por último o da sobrancelha.
    internal static Material AcharCapa(Transform raizBoneco)
    {
        // Order: the character's own cap material (or the stored copy), then one from the loaded
        // game hair, then the eyebrow material.
        Func<Material, bool> capa = x => x.name.StartsWith("CapHair") && x.shader != null && x.shader.name.Contains("FMUber");
        var daCasa = AcharGuardado(raizBoneco, capa, ref guardadoCapa);
        if (daCasa != null) return daCasa;
        var deFora = Fisica.MaterialDoModelo(capa);
        if (deFora != null)
        {
            // The copy is kept as a stored cap across unloads, so later characters without a cap
            // still find it.
            guardadoCapa = new Material(deFora) { name = deFora.name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            Plugin.Registro.LogInfo($"cabelo: touca '{deFora.name}' tirada do cabelo do FM carregado");
            return guardadoCapa;
        }
        var sob = Achar(raizBoneco, x => x.name.StartsWith("HairEyebrow") && x.shader != null && x.shader.name.Contains("FMUber"));
        if (sob != null) Plugin.Registro.LogInfo($"cabelo: sem material de touca do FM; usando o da sobrancelha '{sob.name}'");
        return sob;
    }

    // O material do boneco, guardando uma cópia para a partida; sem ele, a cópia guardada.
    private static Material AcharGuardado(Transform raizBoneco, Func<Material, bool> teste, ref Material guardado)
    {
        // A copy is made only the first time a live material is found; the live one is returned,
        // and the copy only when none is found.
        var deCasa = Achar(raizBoneco, teste);
        if (deCasa != null)
        {
            if (guardado == null) { guardado = new Material(deCasa) { name = deCasa.name, hideFlags = HideFlags.DontUnloadUnusedAsset }; Plugin.Registro.LogInfo($"cabelo: material '{deCasa.name}' guardado para a partida"); }
            return deCasa;
        }
        if (guardado != null) Plugin.Registro.LogInfo($"cabelo: usando o material guardado '{guardado.name}'");
        return guardado;
    }

    // Primeiro material que passa no teste: no boneco (fora do que é nosso), depois em todos os carregados.
    internal static Material Achar(Transform raizBoneco, Func<Material, bool> teste)
    {
        // Our own renderers (named FMManagerSuite) are skipped, then every loaded material is
        // searched, with no set order.
        foreach (var r in raizBoneco.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r.gameObject.name.StartsWith("FMManagerSuite")) continue;
            foreach (var m in r.sharedMaterials) if (m != null && teste(m)) return m;
        }
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>()) if (m != null && teste(m)) return m;
        return null;
    }
}

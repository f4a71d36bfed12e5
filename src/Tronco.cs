/*
 * Builds a replacement torso for a coach from a converted garment package and binds it to the
 * coach's skeleton. Aplicar first locates the game's reference shirt and legs under the torso. It
 * reads bone rest positions from bind poses, filling zeroed ones from other meshes of the same
 * coach. Then it places the package vertices, either binding them by bone name or remapping
 * package bones and bending the sleeves onto the coach's arm bones. Cloth, tattoo and skin
 * materials follow, and it assembles a skinned mesh under a new child object, hides the game's
 * renderers and hides or rebuilds the hand skin. The static tattoo list pairs painted textures
 * with their owner materials, and both builders purge it when an owner is destroyed.
 */
using FM.Graphics.CharacterBuilder;
using FM.Graphics.CharacterBuilder.AppearanceController;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ManagerSuite;

// Peça dada é transplantada na ROUPA deste treinador, numa malha só e
// no esqueleto dele. O tamanho vem do ombro e do chão do treinador (ou, sem
// ombro no pacote, da calça do jogo); o braço da peça segue os ossos do braço
// do FM. A parte de pele da peça ganha um material próprio no tom do
// treinador.
internal static class Tronco
{
    /// <summary>
    /// Instance IDs of arm skin meshes that already went through the full export (GuardarMaos with
    /// the true flag), so that export runs once per mesh instance and not on every call.
    /// </summary>
    private static readonly HashSet<int> bracosGravados = new();
    // Texturas pintadas com tatuagens (material dono, textura): apagadas quando
    // o material some.
    private static readonly List<(Material, Texture2D)> texTatuagens = new();
    /// <summary>
    /// True only when t is registered with an owner material that still exists; entries whose
    /// material was destroyed compare equal to null under Unity's object equality and are ignored.
    /// </summary>
    internal static bool UsaTatuagem(Texture2D t)
    {
        foreach (var (mat, tex) in texTatuagens) if (mat != null && tex == t) return true;
        return false;
    }
    /// <summary>
    /// Exact transform names; EsconderCabeca hides every renderer in the subtree of a transform
    /// with one of these names.
    /// </summary>
    internal static readonly string[] GruposCabeca = { "FmFaceGrp", "Hair", "Facial Hair" };

    /// <summary>
    /// Returns a Resultado whose Texto carries the log or a short failure reason; Raiz is set only
    /// on success, and every early return happens before any object is created. The order of work
    /// is: reference meshes and bind poses, bone indices, scale, vertices and weights, materials,
    /// skin partition, mesh, renderer, hiding the originals, then the hands.
    /// </summary>
    internal static Tenis.Resultado Aplicar(AppearanceOutfitObject torso, Pacote pac, Ajuste aj)
    {
        var log = new System.Text.StringBuilder();
        var cron = System.Diagnostics.Stopwatch.StartNew();
        // Milestone timestamps taken after the body, material and skin phases; Tempo reports each
        // phase as the difference between consecutive milestones, and the last phase runs up to
        // the moment it is called.
        long msCorpo = 0, msMat = 0, msPele = 0;
        // A package that neither has the legs reference nor is already in FM space has nothing to
        // measure against, so it is rejected before any scene lookup.
        if (!pac.TemRefCalca && !pac.EspacoFm)
            return new Tenis.Resultado { Texto = "pacote sem ref_calca (reconverter)" };

        // camisa de referência do jogo: ossos e esqueleto
        SkinnedMeshRenderer corpo = null;
        // The reference shirt is the first LOD0 skinned renderer under the torso whose name lacks
        // "Skin" (case-insensitive); its bones, bind poses, material, layer, shadow settings and
        // root bone are reused for the new renderer.
        foreach (var s in torso.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (s != null && s.gameObject.name.EndsWith("_LOD0") &&
                s.gameObject.name.IndexOf("Skin", StringComparison.OrdinalIgnoreCase) < 0) { corpo = s; break; }
        if (corpo == null || corpo.sharedMesh == null) return new Tenis.Resultado { Texto = "sem camisa de referencia no tronco do jogo" };
        var ossos = corpo.bones;
        var malha = corpo.sharedMesh;
        Il2CppStructArray<Matrix4x4> bind;
        float escX, centroX, esc, pisoY, centroZ;
        // Reading bindposes across the interop layer can throw; the exception is turned into a
        // failure result instead of escaping.
        try { bind = malha.bindposes; }
        catch (Exception e) { return new Tenis.Resultado { Texto = "bindposes inacessiveis: " + e.Message }; }
        // Bone index i and bind pose index i must describe the same bone, so the lengths must
        // match before any index is trusted.
        if (ossos == null || bind == null || bind.Length != ossos.Length)
            return new Tenis.Resultado { Texto = "bindposes != ossos" };
        // poses zeradas na malha da camisa: pega de outra malha do mesmo treinador por nome
        bind = Completar(torso.transform, ossos, bind, log);

        // pernas desta roupa: a calça do jogo serve de medida quando falta o ombro
        AppearanceOutfitObject pernas = null;
        // The search runs over the torso's parent subtree, so sibling outfit objects are seen; the
        // first one whose name contains "_Legs" wins, and its LOD0 mesh bounds (prb) become the
        // fallback measure and floor.
        var tronPar = torso.transform.parent;
        if (tronPar != null)
            foreach (var o in tronPar.GetComponentsInChildren<AppearanceOutfitObject>(true))
                if (o != null && o.gameObject.name.Contains("_Legs")) { pernas = o; break; }
        if (pernas == null) return new Tenis.Resultado { Texto = "roupa de pernas do jogo nao encontrada" };
        SkinnedMeshRenderer pr = null;
        foreach (var s in pernas.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (s != null && s.gameObject.name.EndsWith("_LOD0")) { pr = s; break; }
        if (pr == null || pr.sharedMesh == null) return new Tenis.Resultado { Texto = "pernas sem renderizador de referencia" };
        var prb = pr.sharedMesh.bounds;
        // candidatos de bindpose: (ossos, bindposes) de outras malhas do mesmo treinador, por nome
        var candidatos = new List<(Transform[] ossos, Il2CppStructArray<Matrix4x4> bind)>();

        // Local functions capture ossos, bind and the scale fields as variables, so they see any
        // later reassignment of them, such as the swap of ossos and bind in FM-space mode.
        string Tempo() => $"  tempo (ms): ossos e corpo {msCorpo}, material e tatuagens {msMat - msCorpo}, " +
            $"pele {msPele - msMat}, malha e maos {cron.ElapsedMilliseconds - msPele}";

        // Linear search by exact bone name over the current ossos array; returns -1 when no bone
        // matches, and callers treat -1 as a missing bone.
        int Achar(string nome)
        {
            for (int i = 0; i < ossos.Length; i++)
                if (ossos[i] != null && ossos[i].name == nome) return i;
            return -1;
        }
        // repouso de um osso do esqueleto: legível da bindpose ou, se ela veio
        // zerada, da mesma bindpose em qualquer outra malha do treinador
        Vector3 Rep(int i)
        {
            var nome = ossos[i].name;
            // The inverse bind pose maps the bone's local origin into mesh space, which gives the
            // bone's rest position at bind time.
            if (Valida(bind[i])) return bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // Fallback through candidatos, which is filled by the loop below; Rep must therefore
            // not be called before that loop has run, or this fallback finds nothing.
            foreach (var (ossosC, bindC) in candidatos)
                for (int c = 0; c < ossosC.Length; c++)
                    if (ossosC[c] != null && ossosC[c].name == nome && Valida(bindC[c]))
                        return bindC[c].inverse.MultiplyPoint3x4(Vector3.zero);
            log.AppendLine($"  AVISO: osso {nome} sem bindpose valida em nenhum renderizador do prefab");
            // A zero vector marks "no rest position"; the sleeve code treats a zero hand position
            // as missing and extends the forearm instead.
            return Vector3.zero;
        }
        // Collects (bones, bindposes) pairs from every LOD0 skinned renderer under the torso, the
        // reference shirt included; renderers whose arrays throw or differ in length are skipped.
        foreach (var s in torso.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (s == null || s.sharedMesh == null || !s.gameObject.name.EndsWith("_LOD0")) continue;
            try
            {
                var bindsCand = s.sharedMesh.bindposes;
                var ossosCand = s.bones;
                if (bindsCand != null && ossosCand != null && bindsCand.Length == ossosCand.Length)
                    candidatos.Add((ossosCand, bindsCand));
            }
            catch { }
        }
        // ossos: tronco do FM (Character_Spine/1/2/Neck, ombros, braços...)
        int hips = Achar("Character_Hips"), spine = Achar("Character_Spine"), spine1 = Achar("Character_Spine1"),
            spine2 = Achar("Character_Spine2"), neck = Achar("Character_Neck");
        // Side arrays follow one convention used throughout: index 0 is Left and index 1 is Right,
        // the same values that LadoFm, bracoLado and the sleeve dictionary keys use.
        int[] sh = { Achar("Character_LeftShoulder"), Achar("Character_RightShoulder") };
        int[] upArm = { Achar("Character_LeftArm"), Achar("Character_RightArm") };
        int[] foreArm = { Achar("Character_LeftForeArm"), Achar("Character_RightForeArm") };
        int[] handFm = { Achar("Character_LeftHand"), Achar("Character_RightHand") };
        int[] upLeg = { Achar("Character_LeftUpLeg"), Achar("Character_RightUpLeg") };
        int[] shank = { Achar("Character_LeftLeg"), Achar("Character_RightLeg") };
        // Hips, Spine, Spine2 and all four arm bone pairs are required; Spine1 and Neck are
        // optional and fall back to Spine2 below, and leg bones are checked where they are used.
        if (hips < 0 || spine < 0 || spine2 < 0 || sh.Any(i => i < 0) || upArm.Any(i => i < 0) ||
            foreArm.Any(i => i < 0) || handFm.Any(i => i < 0))
            return new Tenis.Resultado { Texto = "ossos do tronco/braco do FM nao encontrados" };

        // Package space to coach mesh space: x is scaled by escX around centroX (always 0); y is
        // shifted so the package bar BarraY lands on the floor pisoY; z is recentred from
        // pac.CentroZ to centroZ. Example: esc 1.1, BarraY 0, pisoY 0.02, y 1.5 gives 1.67.
        Vector3 Afim(Vector3 w) => new Vector3(w.x * escX + centroX,
            (w.y - pac.BarraY) * esc + pisoY, (w.z - pac.CentroZ) * esc + centroZ);

        // lado do FM que vive deste lado do pacote (distância em x do repouso)
        int LadoFm(string pesNome, int fmEsq, int fmDir)
        {
            if (pac.Lados.TryGetValue(pesNome, out var x))
                return Math.Abs(x - Rep(fmEsq).x) <= Math.Abs(x - Rep(fmDir).x) ? 0 : 1;
            return pesNome.EndsWith("_l") ? 0 : 1;
        }

        // Missing Spine1 or Neck are folded onto Spine2 so the bone mapping and the fallback chain
        // always hold a valid index.
        if (spine1 < 0) spine1 = spine2;
        if (neck < 0) neck = spine2;
        log.AppendLine($"FM bracos x: esq={Rep(upArm[0]).x:0.000} dir={Rep(upArm[1]).x:0.000}");

        // escala: altura do ombro do pacote contra o ombro deste treinador, do
        // chão (pé) para cima; sem ombro no pacote, pela calça do jogo
        float ombroPac = 0f; int bn = 0;
        // The package shoulder height is the mean of the first point's y over all arm entries; bn
        // counts those entries for the division below.
        foreach (var kv in pac.Bracos) { ombroPac += kv.Value[0].y; bn++; }
        int footFM = Achar("Character_LeftFoot");
        // The coach's shoulder height is the mean rest height of both upper arms minus a fixed
        // offset; the floor comes from the left foot's rest height when its bind pose is valid,
        // and otherwise from the bottom of the legs mesh.
        float ombroFM = (Rep(upArm[0]).y + Rep(upArm[1]).y) * 0.5f - 0.018f;
        pisoY = footFM >= 0 && Valida(bind[footFM])
            ? Rep(footFM).y - 0.038f : prb.min.y;
        centroZ = Rep(hips).z + 0.026f;
        // Shoulder scaling is used only when the package has arm entries and the coach's shoulder
        // sits above 1 unit. Example: ombroFM 1.45, pisoY 0, ombroPac 1.40, BarraY 0.05 gives 1.45
        // / 1.35 ≈ 1.074, inside the [0.7, 1.4] clamp, and x uses the same factor.
        if (bn > 0 && ombroFM > 1.0f)
        {
            ombroPac /= bn;
            esc = Rapido.Clamp((ombroFM - pisoY) / Math.Max(0.1f, ombroPac - pac.BarraY), 0.7f, 1.4f);
            escX = esc;
        }
        else
        {
            // Fallback scale: legs mesh height over the package's waist-to-bar height, with x from
            // the width ratio held within 15% of it. Example: height 1.0 over 0.9 gives 1.111, so
            // escX is clamped to [0.944, 1.278].
            esc = Rapido.Clamp(prb.size.y / Math.Max(0.01f, pac.CinturaY - pac.BarraY), 0.7f, 1.4f);
            escX = Rapido.Clamp(prb.size.x / Math.Max(0.01f, pac.LarguraX), esc * 0.85f, esc * 1.15f);
            // The fallback also overrides the foot-based floor and the hips-based z centre with
            // the legs mesh bounds.
            pisoY = prb.min.y;
            centroZ = prb.center.z;
            log.AppendLine("  AVISO: sem ombro no pacote; escala pela calca do jogo");
        }
        centroX = 0f;
        log.AppendLine($"tronco: escala Y/Z={esc:0.000} X={escX:0.000}; chao={pisoY:0.000} centroZ={centroZ:0.000} ombro FM={ombroFM:0.000} (pernas do jogo: centro={prb.center} tamanho={prb.size})");

        // Only the first part of the package is turned into the torso.
        var part = pac.Partes[0];
        int n = part.Pos.Length;
        var v = new Vector3[n];
        var wt = new BoneWeight[n];
        Vector3[] normGrad = null;
        if (pac.EspacoFm)
        {
            // Modo prancheta: a peça já vem no espaço do FM; cada osso dela é
            // ligado pelo nome ao esqueleto deste treinador (Character_*).
            var (raizProv, bindProv) = BindsPorNome(torso.transform);
            var porNome = new Dictionary<string, Transform>();
            // First transform per Character_ name under the coach root; later duplicates are
            // ignored.
            foreach (var t in raizProv.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name.StartsWith("Character_") && !porNome.ContainsKey(t.name))
                    porNome[t.name] = t;
            int nO = part.Ossos.Length;
            var ossosCrus = new Il2CppReferenceArray<Transform>(nO);
            var bindCru = new Il2CppStructArray<Matrix4x4>(nO);
            // Package bones that are missing on this coach attach to the coach's own
            // Character_Hips, or to the reference shirt's hips when the coach root has none.
            var hipsPai = porNome.TryGetValue("Character_Hips", out var hp) ? hp : ossos[hips];
            int faltou = 0, sbind = 0;
            // Each package bone takes the coach's bind pose for the transform it resolved to.
            // Without one, it takes the package's BindRef at the same index if valid, and
            // otherwise the hips bind pose. sbind counts the bones that did not get the coach's
            // own pose.
            for (int i = 0; i < nO; i++)
            {
                var nm = part.Ossos[i];
                Transform no;
                if (!porNome.TryGetValue(nm, out no)) { no = hipsPai; faltou++;
                    log.AppendLine($"  AVISO: osso {nm} nao existe neste boneco -> quadril"); }
                ossosCrus[i] = no;
                if (bindProv.TryGetValue(no.name, out var bm)) bindCru[i] = bm;
                else if (pac.BindRef != null && i < pac.BindRef.Length && Valida(pac.BindRef[i]))
                { bindCru[i] = pac.BindRef[i]; sbind++; }                    else { bindCru[i] = bindProv.TryGetValue(hipsPai.name, out var bh) ? bh : bind[hips]; sbind++; }
            }
            // Identity map: the renderer's bones are the package bones in package order, so
            // weights need no remapping here.
            var mapaNovo = new int[nO];
            for (int i = 0; i < nO; i++) mapaNovo[i] = i;   // ossos JÁ no renderizador
            // In this mode the positions are not passed through Afim; the package is already in
            // the coach's space.
            v = Rapido.Somar(part.Pos, part.Ancora);
            wt = Rapido.Pesos(part.Idx, part.Peso, n);
            // From here on the renderer uses the package bone order, so bind poses, bone weights
            // and the bone array all index the same list.
            ossos = ossosCrus; bind = bindCru;
            log.AppendLine($"tronco pronto do Provador (espaco do FM): {n} vertices, {nO} ossos ligados pelo nome ({faltou} sem osso, {sbind} com bindpose do Provador)");
            // Moves v in place toward the coach's skeleton and returns matching normals, or null
            // when the package has no usable BindRef, in which case the package normals are used
            // below.
            normGrad = AdaptarAoCorpo(v, part, pac.BindRef, mapaNovo, bind, log);
        }
        else
        {
            int nOssos = part.Ossos.Length;
            // osso do pacote -> osso do FM; os do braço também marcam o lado
            var ossoFm = new int[nOssos];
            var bracoPeso = new bool[nOssos];
            var bracoLado = new int[nOssos];
            for (int i = 0; i < nOssos; i++)
            {
                var nm = part.Ossos[i];
                bracoLado[i] = -1;
                // Every arm bone, hands included, decides its side from the upper-arm rest x;
                // thigh and shin bones map only when the coach has upper-leg bones and use their
                // x; anything unrecognised maps to hips.
                if (nm.StartsWith("sk_shoulder_"))
                {
                    int l = LadoFm(nm, upArm[0], upArm[1]); ossoFm[i] = sh[l]; bracoPeso[i] = true; bracoLado[i] = l;
                }
                else if (nm.StartsWith("sk_upperarm_"))
                {
                    int l = LadoFm(nm, upArm[0], upArm[1]);
                    ossoFm[i] = upArm[l]; bracoPeso[i] = true; bracoLado[i] = l;
                }
                else if (nm.StartsWith("sk_forearm_"))
                {
                    int l = LadoFm(nm, upArm[0], upArm[1]);
                    ossoFm[i] = foreArm[l]; bracoPeso[i] = true; bracoLado[i] = l;
                }
                else if (nm.StartsWith("sk_hand_"))
                {
                    int l = LadoFm(nm, upArm[0], upArm[1]);
                    ossoFm[i] = handFm[l]; bracoPeso[i] = true; bracoLado[i] = l;
                }
                else if (nm == "sk_chest") ossoFm[i] = spine2;
                else if (nm == "sk_belly") ossoFm[i] = spine;
                else if (nm == "sk_neck") ossoFm[i] = neck;
                else if (nm.StartsWith("sk_thigh_") && upLeg[0] >= 0)
                    ossoFm[i] = upLeg[LadoFm(nm, upLeg[0], upLeg[1])];
                else if (nm.StartsWith("sk_leg_") && shank[0] >= 0)
                    ossoFm[i] = shank[LadoFm(nm, upLeg[0], upLeg[1])];
                else ossoFm[i] = hips;
                // osso sem bind pose valida: sobe na cadeia de parentesco
                // (mao->braco->peito) ou cai no quadril — senão o braco
                // estica pro osso padrao na origem do personagem
                var origem = ossoFm[i];
                // While the target's bind pose is invalid, the target climbs the chain hand,
                // forearm, upper arm, shoulder, Spine2, Spine1, Spine, hips, keeping the side;
                // bones outside those lists, such as the neck, go straight to hips.
                while (!Valida(bind[ossoFm[i]]) && ossoFm[i] != hips)
                {
                    int b = ossoFm[i];
                    int lado = Array.IndexOf(handFm, b) >= 0 ? Array.IndexOf(handFm, b)
                        : Array.IndexOf(foreArm, b) >= 0 ? Array.IndexOf(foreArm, b)
                        : Array.IndexOf(upArm, b) >= 0 ? Array.IndexOf(upArm, b)
                        : Array.IndexOf(sh, b);
                    ossoFm[i] = Array.IndexOf(handFm, b) >= 0 ? foreArm[lado]
                        : Array.IndexOf(foreArm, b) >= 0 ? upArm[lado]
                        : Array.IndexOf(upArm, b) >= 0 ? sh[lado]
                        : Array.IndexOf(sh, b) >= 0 ? spine2
                        : b == spine2 ? spine1 : b == spine1 ? spine : hips;
                }
                if (ossoFm[i] != origem)
                    log.AppendLine($"  {nm}: {ossos[origem].name} sem bindpose valida -> {ossos[ossoFm[i]].name}");
            }

            // Manga: trilho ombro→punho da peça levado ao braço do FM em dois
            // segmentos (braço e antebraço), cada um com a sua rotação.
            var cv = new Dictionary<int, (Vector3 om, Vector3 ds, float c,
                Vector3[] pt, Quaternion[] q)>();
            // Each arm entry holds the shoulder at [0] and the wrist at [1] in package space; when
            // two entries resolve to the same side, the later one overwrites the earlier in cv.
            foreach (var kv in pac.Bracos)
            {
                float mx = kv.Value[0].x + kv.Value[1].x;
                int l = Math.Abs(mx - Rep(upArm[0]).x * 2f) <= Math.Abs(mx - Rep(upArm[1]).x * 2f) ? 0 : 1;
                // The side used is decided by sign: a shoulder x with the same sign as the left
                // upper arm's rest x maps to 0, anything else to 1.
                l = UnityEngine.Mathf.Sign(kv.Value[0].x) == UnityEngine.Mathf.Sign(Rep(upArm[0]).x) ? 0 : 1;
                Vector3 om = Afim(kv.Value[0]), pu = Afim(kv.Value[1]);
                // The length has a floor before the division, so a zero-length sleeve yields a
                // finite direction.
                var ds = pu - om; float comp = ds.magnitude; ds /= Math.Max(0.0001f, comp);
                // If the hand rest is zero or within 0.05 of the forearm, the wrist is placed one
                // upper-arm length past the forearm along the same line. Example: upper arm at x
                // 0.2, forearm at 0.45 gives a wrist at 0.7.
                Vector3 coFm = Rep(upArm[l]),
                    foFm = Rep(foreArm[l]),
                    puFm = Rep(handFm[l]);   // mao de repouso: alvo do punho
                    // mão zerada ou colada no antebraço: prolonga o antebraço
                    if (puFm == Vector3.zero || (puFm - foFm).magnitude < 0.05f)
                        puFm = foFm + (foFm - coFm) * 1.0f;
                Vector3 ab = foFm - coFm, bc = puFm - foFm;
                Vector3[] pt = { coFm, foFm, puFm };
                // Each rotation turns the package sleeve direction onto one FM segment, and the
                // radial offset of sleeve vertices is carried through it.
                Quaternion[] q = { Quaternion.FromToRotation(ds, ab.normalized),
                    Quaternion.FromToRotation(ds, bc.normalized) };
                cv[l] = (om, ds, comp, pt, q);
                log.AppendLine($"  manga {kv.Key}->FM lado {(l == 0 ? "Left" : "Right")}: PES ombro={om} punho={pu} comp={comp:0.000}; FM ombro={coFm} cotovelo={foFm} punho={puFm}");
            }

            // vértices + pesos (mangas substituem os ossos do braço)
            for (int i = 0; i < n; i++)
            {
                // Every vertex is first placed by the package-to-coach transform; only
                // arm-weighted vertices are moved further.
                Vector3 q = Afim(part.Pos[i] + part.Ancora);
                float pb = 0f;
                var bl = new float[2];   // peso de manga por lado
                // pb sums the vertex's weight on arm bones and bl splits it by side; bone indices
                // above the last package bone are clamped to it.
                for (int k = 0; k < 4; k++)
                {
                    float pk = part.Peso[i * 4 + k];
                    if (pk <= 0) continue;
                    int ii = Math.Min((int)part.Idx[i * 4 + k], nOssos - 1);
                    if (!bracoPeso[ii]) continue;
                    pb += pk; bl[bracoLado[ii]] += pk;
                }
                // Vertices with more than 0.001 arm weight bend toward the side holding more of
                // that weight, with a tie going to Left; if that side has no sleeve entry the
                // vertex stays as placed.
                if (pb > 0.001f)
                {
                    int l = bl[0] >= bl[1] ? 0 : 1;
                    if (cv.TryGetValue(l, out var s))
                    {
                        // u is the vertex's position along the sleeve (0 at the shoulder, 1 at the
                        // wrist, and it may fall outside that range); vRad is the offset
                        // perpendicular to the sleeve line.
                        Vector3 rel = q - s.om;
                        float u = Vector3.Dot(rel, s.ds) / Math.Max(0.0001f, s.c);
                        Vector3 vRad = rel - s.ds * (u * s.c);
                        // dois segmentos no cotovelo: posição + orientação
                        // acompanham o osso do braço FM
                        Vector3 eixo; Quaternion qRot;
                        // The first half of u follows shoulder to elbow and the second half elbow
                        // to wrist. Example: u 0.75 lands halfway between elbow and wrist, with
                        // the radial offset turned by the forearm rotation; u above 1 extrapolates
                        // past the wrist.
                        if (u <= 0.5f) { eixo = s.pt[0] + (s.pt[1] - s.pt[0]) * (u / 0.5f); qRot = s.q[0]; }
                        else { eixo = s.pt[1] + (s.pt[2] - s.pt[1]) * ((u - 0.5f) / 0.5f); qRot = s.q[1]; }
                        Vector3 alvo = eixo + qRot * vRad;
                        // The blend toward the bent position is driven by the arm weight, so
                        // vertices shared with chest bones move only partly.
                        q = Vector3.Lerp(q, alvo, Rapido.Sat(pb));
                    }
                }
                v[i] = q;

                // Package influences are merged by their FM target, so several package bones can
                // add up on one FM bone. Example: chest 0.5, belly 0.3 and a neck folded to Spine2
                // at 0.2 give Spine2 0.7 and Spine 0.3.
                var peso = new Dictionary<int, float>();
                for (int k = 0; k < 4; k++)
                {
                    float pk = part.Peso[i * 4 + k];
                    if (pk <= 0) continue;
                    int ii = Math.Min((int)part.Idx[i * 4 + k], nOssos - 1);
                    int oFm = ossoFm[ii];
                    peso[oFm] = peso.TryGetValue(oFm, out var ex) ? ex + pk : pk;
                }
                // A vertex with no positive weight is bound fully to hips.
                if (peso.Count == 0) peso[hips] = 1f;
                // The four largest merged weights are kept and renormalised to sum to 1; lower
                // influences are dropped.
                var top = peso.OrderByDescending(kv => kv.Value).Take(4).ToArray();
                float s0 = top.Sum(kv => kv.Value);
                var w = new BoneWeight();
                if (top.Length > 0) { w.boneIndex0 = top[0].Key; w.weight0 = top[0].Value / s0; }
                if (top.Length > 1) { w.boneIndex1 = top[1].Key; w.weight1 = top[1].Value / s0; }
                if (top.Length > 2) { w.boneIndex2 = top[2].Key; w.weight2 = top[2].Value / s0; }
                if (top.Length > 3) { w.boneIndex3 = top[3].Key; w.weight3 = top[3].Value / s0; }
                wt[i] = w;
            }
        }

        var ngrad = normGrad ?? part.Normal;
        // Ajuste receives the arrays themselves, so any change it makes to positions or normals
        // carries into the mesh built below.
        aj.Moldar(v, ngrad);
        // The shirt's material is the template for the cloth material; without it the method stops
        // before creating anything.
        var matModelo = corpo.sharedMaterial;
        if (matModelo == null) return new Tenis.Resultado { Texto = "camisa de referencia sem material" };
        msCorpo = cron.ElapsedMilliseconds;

        // On failure the returned text starts with the reason given through the out parameter,
        // followed by the log so far.
        var m = Tenis.CriarMaterial(matModelo, pac, aj, "FMManagerSuite_Tronco", Tenis.Tecido, log, out var migueTec);
        if (m == null) return new Tenis.Resultado { Texto = migueTec + " " + log };
        ShaderEA.Vestir(m, ShaderEA.Tipo.Tecido, log, null);

        // tatuagens no corpo inteiro: a pintura escolhida entra no mapa do tecido
        if (pac.CorpoInteiro)
        {
            try
            {
                // Entries whose owner material was destroyed are purged, and their texture is
                // destroyed unless Pele.Guardada reports it as kept; iterating backwards lets
                // RemoveAt run without skipping entries.
                for (int ti = texTatuagens.Count - 1; ti >= 0; ti--)
                    if (texTatuagens[ti].Item1 == null)
                    {
                        if (texTatuagens[ti].Item2 != null && !Pele.Guardada(texTatuagens[ti].Item2))
                            Object.Destroy(texTatuagens[ti].Item2);
                        texTatuagens.RemoveAt(ti);
                    }
                // The first texture property that actually holds a Texture2D is painted; a
                // property that is present but empty moves on to the next name, and the loop stops
                // after the first texture whether or not painting succeeded.
                foreach (var prop in new[] { "_BaseMap", "_BaseColorMap", "_MainTex", "_Albedo" })
                    if (m.HasProperty(prop))
                    {
                        var orig = m.GetTexture(prop)?.TryCast<Texture2D>();
                        if (orig == null) continue;
                        var pintado = Pele.PintarAtlas(orig, Rostos.EscolhaTat(), pac.CabecaFc, log);
                        if (pintado != null)
                        {
                            texTatuagens.Add((m, pintado));
                            m.SetTexture(prop, pintado);
                        }
                        break;
                    }
            }
            catch (Exception e) { log.AppendLine($"  AVISO: tatuagens: {e.Message}"); }
        }

        // partição desenho/pele pelos triângulos do pacote
        var tri = part.Tri;
        // ec holds the skin triangles; it stays null when there is no partition, and the mesh then
        // has one submesh.
        int[] ec = null;
        // The package lists garment triangles first and skin triangles after them. Example: 1000
        // triangles with PeleTri 800 give 800 garment and 200 skin; a PeleTri at or beyond the
        // total leaves no skin submesh.
        if (pac.PeleTri >= 0 && !pac.CorpoInteiro)
        {
            int nTriTot = part.Tri.Length / 3;
            int nPele = Rapido.Clamp(pac.PeleTri, 0, nTriTot);
            tri = Faixa(part.Tri, 0, nPele);  // [0,n) DESENHO · [n,fim) PELE
            if (nPele < nTriTot) ec = Faixa(part.Tri, nPele, nTriTot);
        }
        msMat = cron.ElapsedMilliseconds;
        // material de pele: sem ele, a parte de pele não é desenhada à parte
        Material mp = null;
        bool pele2 = false;
        // Without a skin material the skin triangles are dropped altogether rather than drawn with
        // the cloth material.
        if (ec != null)
        {
            mp = MaterialPele(m, pac, torso.transform, log, out pele2);
            if (mp == null) ec = null;   // sem material de pele: sem duplicar o tronco
        }            msPele = cron.ElapsedMilliseconds;
        // Second-skin UV shifting applies only to vertices used by the skin triangles.
        var uvM = part.Uv;
        var normM = ngrad;
        if (pele2 && ec != null)
            uvM = UvPele2(uvM, ec, pac);
        // nTronco keeps the vertex count from before LadoDeDentro, which may replace all four
        // arrays and returns extra triangles that are appended to the garment triangles only.
        int nTronco = v.Length;
        tri = Tenis.Juntar(tri, Tenis.LadoDeDentro(ref v, ref normM, ref uvM, ref wt, tri));

        var malhaT = new Mesh { name = "FMManagerSuite_Tronco" };
        // 32-bit indices let the mesh hold more than 65535 vertices.
        malhaT.indexFormat = IndexFormat.UInt32;
        malhaT.vertices = v;
        malhaT.normals = normM;
        malhaT.uv = uvM;
        // Submesh 0 is the cloth and submesh 1 the skin, the same order as the materials assigned
        // to the renderer below.
        if (ec == null) malhaT.triangles = tri;
        else
        {
            malhaT.subMeshCount = 2;
            malhaT.SetTriangles(tri, 0);
            malhaT.SetTriangles(ec, 1);
        }
        ShaderEA.MarcarRecuo(malhaT, v.Length, ec, null, nTronco, pac.RecuoPele);
        if (pac.RecuoPele < 1f)
            log.AppendLine($"  recuo da pele no shader: {pac.RecuoPele * 100f:0}% (peca sem manga)");

        // Bone weight indices and bind poses both refer to the ossos order set earlier, the
        // reference shirt's bones or the package bones in FM-space mode.
        malhaT.boneWeights = wt;
        malhaT.bindposes = bind;
        malhaT.RecalculateBounds();
        // Tangents are computed after normals and UVs are set.
        malhaT.RecalculateTangents();

        // A failure while adding logos is only logged; the torso is still built.
        try { Logos.Aplicar(malhaT, m, v, normM, nTronco, Logos.Ossos(torso.transform), pac, pac.Solta == "calca", log); }
        catch (Exception e) { log.AppendLine($"  AVISO: logos: {e.Message}"); }

        // The new root is parented to the torso keeping its local transform and takes the shirt's
        // layer, so it renders under the same camera settings.
        var novaRaiz = new GameObject("FMManagerSuite_Tronco");
        novaRaiz.transform.SetParent(torso.transform, false);
        novaRaiz.layer = corpo.gameObject.layer;
        var smr = novaRaiz.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = malhaT;
        smr.bones = ossos;
        smr.rootBone = corpo.rootBone;
        if (ec == null) smr.sharedMaterial = m;
        else
        {
            smr.sharedMaterials = new Il2CppReferenceArray<Material>(new[] { m, mp });
        }
        // Bounds are recomputed every frame from the skinned pose rather than kept from the bind
        // pose.
        smr.updateWhenOffscreen = true;
        Tenis.QuatroOssos(smr);
        smr.shadowCastingMode = corpo.shadowCastingMode;
        smr.receiveShadows = corpo.receiveShadows;
        smr.allowOcclusionWhenDynamic = false;

        Posses.Guardar(novaRaiz, malhaT); Posses.Guardar(novaRaiz, m); Posses.Guardar(novaRaiz, mp);

        // original do jogo: escondida; renderizadores de pele continuam visíveis
        int escondidos = 0, mantidos = 0;
        // Every renderer under the torso is hidden except the mod's own and those with "Skin"
        // somewhere in their name chain up to the torso; forceRenderingOff hides them without
        // disabling their objects.
        foreach (var rk in torso.GetComponentsInChildren<Renderer>(true))
        {
            if (rk == null) continue;
            if (rk.transform.IsChildOf(novaRaiz.transform) || rk.gameObject.name.StartsWith("FMManagerSuite")) continue;
            if (NomeNaCadeia(rk.transform, torso.transform, "Skin")) { mantidos++; continue; }
            rk.forceRenderingOff = true; escondidos++;
        }
        log.AppendLine($"tronco: {n} vertices; renderizadores do jogo escondidos: {escondidos}, mantidos (pele): {mantidos}");
        if (pac.CorpoInteiro)
            log.AppendLine("  corpo inteiro do PES: calca e sapatos do jogo ficam escondidos (Vigia)");

        // When the package brings its own hands or a skin submesh, the game's skin is hidden too
        // and the method returns without rebuilding hands.
        bool maosDaPeca = pac.MaosPeca || ec != null;
        if (maosDaPeca)
        {
            int mEsc = 0;
            foreach (var rk in torso.GetComponentsInChildren<Renderer>(true))
                if (rk != null && !rk.transform.IsChildOf(novaRaiz.transform) &&
                    !rk.gameObject.name.StartsWith("FMManagerSuite") &&
                    NomeNaCadeia(rk.transform, torso.transform, "Skin"))
                { rk.forceRenderingOff = true; mEsc++; }
            log.AppendLine($"  maos e bracos da peca (EA FC); pele do jogo escondida ({mEsc} renderizadores)");
            log.AppendLine(Tempo());
            return new Tenis.Resultado { Raiz = novaRaiz, Texto = log.ToString() };
        }
        // maos e bracos: copiados da pele do braço do jogo (SkinArms) ou, sem
        // ela, da cópia guardada, ligados ao esqueleto do treinador
        SkinnedMeshRenderer srcA = null, srcL = null;
        // The first LOD0 renderer named with "SkinArms" wins and ends the search; until then srcL
        // keeps the first skin renderer seen as a fallback source.
        foreach (var s in torso.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (s == null || s.sharedMesh == null) continue;
            if (s.transform.IsChildOf(novaRaiz.transform)) continue;
            if (!s.gameObject.name.EndsWith("_LOD0")) continue;
            if (s.gameObject.name.Contains("SkinArms")) { srcA = s; break; }
            if (srcL == null && NomeNaCadeia(s.transform, torso.transform, "Skin")) srcL = s;
        }
        try
        {
            Mesh malhaMaos = null; Transform[] ossosMaos = null;
            Material[] matsMaos = null; Transform rootMaos = null; SkinnedMeshRenderer origem = null;
            bool mBrac = pac.BracosPele;   // braços curtos vão inteiros, sem mãos
            if (srcA != null)
            {
                // The full export for a SkinArms mesh runs once per instance ID; its temporary
                // mesh is destroyed, and if it throws the ID is not recorded, so the next call
                // tries again.
                if (!bracosGravados.Contains(srcA.sharedMesh.GetInstanceID()))
                {
                    try
                    {
                        var todas = Exportar.SoMaos(srcA, new System.Text.StringBuilder(), true);
                        if (todas != null) { Exportar.GuardarMaos(todas, srcA.bones, log, true); Object.Destroy(todas); bracosGravados.Add(srcA.sharedMesh.GetInstanceID()); }
                    }
                    catch { }
                }
                // With short sleeves no hand mesh is built, malhaMaos stays null, and the game's
                // arm skin is left visible.
                if (mBrac)
                {
                    log.AppendLine("  manga curta: pele do braco do jogo fica inteira");
                }
                else
                {
                    // Hands-only copy of the game's arm skin, bound to that renderer's own bones,
                    // materials and root bone.
                    malhaMaos = Exportar.SoMaos(srcA, log, false);   // copia da pele do jogo
                    if (malhaMaos != null)
                        Exportar.GuardarMaos(malhaMaos, srcA.bones, log, false);
                    ossosMaos = srcA.bones;
                    matsMaos = srcA.sharedMaterials;
                    rootMaos = srcA.rootBone;
                    origem = srcA;
                }
            }
            else if (srcL != null)
            {
                // The stored copy is bound to the torso renderer's bones and bind poses, and every
                // submesh gets the fallback skin renderer's single material.
                malhaMaos = Exportar.LerMaos(ossos, bind, log, mBrac);
                if (malhaMaos != null)
                {
                    var mM = new Material[malhaMaos.subMeshCount];
                    for (int i = 0; i < mM.Length; i++) mM[i] = srcL.sharedMaterial;
                    ossosMaos = ossos;
                    matsMaos = mM; rootMaos = corpo.rootBone; origem = srcL;
                }
            }
            else
                log.AppendLine("  maos: esta roupa do jogo nao tem pele (maos ficam como estao)");

            if (malhaMaos != null)
            {
                // The hands live under the torso's new root, so removing that root removes them as
                // well.
                var novaRaizM = new GameObject("FMManagerSuite_Maos");
                novaRaizM.transform.SetParent(novaRaiz.transform, false);
                novaRaizM.layer = origem.gameObject.layer;
                var smrM = novaRaizM.AddComponent<SkinnedMeshRenderer>();
                smrM.sharedMesh = malhaMaos;
                Posses.Guardar(novaRaiz, malhaMaos);
                smrM.bones = ossosMaos;
                smrM.rootBone = rootMaos;
                smrM.sharedMaterials = new Il2CppReferenceArray<Material>(matsMaos);
                // property block da pele de origem (tom e ajustes do jogo)
                try
                {
                    // The source skin's property block is copied so the hands keep the tone and
                    // tweaks the game set on that renderer.
                    var mpb = new MaterialPropertyBlock();
                    origem.GetPropertyBlock(mpb);
                    smrM.SetPropertyBlock(mpb);
                }
                catch { }
                smrM.updateWhenOffscreen = true;
                smrM.shadowCastingMode = origem.shadowCastingMode;
                smrM.receiveShadows = origem.receiveShadows;
                // With a SkinArms source only renderers named "SkinArms" are hidden; otherwise
                // every skin renderer under the torso is hidden.
                int mEsc = 0;
                foreach (var rk in torso.GetComponentsInChildren<Renderer>(true))
                {
                    if (rk == null || rk.transform.IsChildOf(novaRaiz.transform) || rk.gameObject.name.StartsWith("FMManagerSuite")) continue;
                    bool isSkin = srcA != null ? rk.gameObject.name.Contains("SkinArms") : NomeNaCadeia(rk.transform, torso.transform, "Skin");
                    if (!isSkin) continue;
                    rk.forceRenderingOff = true; mEsc++;
                }
                log.AppendLine($"  pele do jogo escondida ({mEsc} renderizadores); {(mBrac ? "bracos" : "maos")} {(srcA != null ? "copiadas da pele do braco" : "da copia guardada")}");
            }
        }
        catch (Exception e) { log.AppendLine($"  maos: ERRO {e.Message} (pele do jogo continua visivel)"); }
        log.AppendLine(Tempo());

        return new Tenis.Resultado { Raiz = novaRaiz, Texto = log.ToString() };
    }

    /// <summary>
    /// Copies triangles [de, ate) as index triples; equal bounds give an empty array.
    /// </summary>
    private static int[] Faixa(int[] tri, int de, int ate)
    {
        var r = new int[(ate - de) * 3]; Array.Copy(tri, de * 3, r, 0, r.Length); return r;
    }

    // Slot de pele 2 no atlas: desloca uma vez cada vértice dos triângulos de pele
    internal static Vector2[] UvPele2(Vector2[] uv, int[] triPele, Pacote pac)
    {
        // Works on a copy; each vertex is shifted once even when many skin triangles share it, and
        // out-of-range indices are skipped. Example: UV (0.3, 0.6) with Pele2Uv (0.5, 0) becomes
        // (0.8, 0.6).
        var u = (Vector2[])uv.Clone();
        var feito = new bool[u.Length];
        float dx = pac.Pele2Uv.x, dy = pac.Pele2Uv.y;
        for (int i = 0; i < triPele.Length; i++)
        {
            int vi = triPele[i];
            if ((uint)vi >= (uint)u.Length || feito[vi]) continue;
            feito[vi] = true;
            var w = u[vi]; w.x += dx; w.y += dy; u[vi] = w;
        }
        return u;
    }
    // material da pele: cópia do material dado, tingida pro tom de pele deste
    // treinador (ou no tom do pacote, sem tabela de tons)
    internal static Material MaterialPele(Material mat, Pacote pac, Transform dentro, System.Text.StringBuilder log)
        => MaterialPele(mat, pac, dentro, log, out _);
    /// <summary>
    /// Copies the given material with culling off and skin shader settings, then tints it by the
    /// coach's skin tone taken from the nearest AppearanceController above, or index 0 without one.
    /// The gain per channel is the target tone over the package skin colour. Example: target (0.5,
    /// 0.4, 0.3) over (0.6, 0.5, 0.4) gives (0.83, 0.80, 0.75). Without a tone table the copy keeps
    /// the package tone.
    /// </summary>
    internal static Material MaterialPele(Material mat, Pacote pac, Transform dentro, System.Text.StringBuilder log, out bool pele2)
    {
        pele2 = false;
        var t = dentro; AppearanceController appCtl = null;
        for (; t != null && appCtl == null; t = t.parent) appCtl = t.GetComponent<AppearanceController>();
        int tIdx = appCtl != null ? appCtl.SkinToneIndex : 0;
        var alvo = Pele.AlvoTom(tIdx);
        var novo = new Material(mat) { name = mat.name + "_Pele" };
        if (novo.HasProperty("_Cull")) novo.SetFloat("_Cull", 0);   // sem culling: desenha as duas faces
        ShaderEA.Vestir(novo, ShaderEA.Tipo.Pele, log, mat);
        System.Nullable<Vector3> ganho = null;
        if (alvo != null)
        {
            // segunda pele: luma do tom alvo abaixo do limiar do pacote
            pele2 = pac.TemPele2 && (0.2126f * alvo[0] + 0.7152f * alvo[1] + 0.0722f * alvo[2] < pac.Pele2Limiar);
            var cor = pele2 ? pac.CorPele2 : pac.CorPele;
            var k = new Color(alvo[0] / Math.Max(0.0001f, cor.x), alvo[1] / Math.Max(0.0001f, cor.y),
                              alvo[2] / Math.Max(0.0001f, cor.z), 1f);
            // Each channel gain is capped at 4 so a near-zero package colour cannot blow the tint
            // up.
            k = new Color(Math.Min(k.r, 4f), Math.Min(k.g, 4f), Math.Min(k.b, 4f), 1f);
            // The gain is converted to gamma space before being set as the colour, while the
            // linear gain is what goes to the tattoo painter.
            var kg = new Color(Mathf.LinearToGammaSpace(k.r), Mathf.LinearToGammaSpace(k.g), Mathf.LinearToGammaSpace(k.b), 1f);
            foreach (var prop in new[] { "_BaseColor", "_Color" })
                if (novo.HasProperty(prop)) novo.SetColor(prop, kg);
            ganho = new Vector3(k.r, k.g, k.b);
            log.AppendLine($"  pele do FC com o tom {tIdx} do FM ({(pele2 ? "segunda pele (tom escuro do FC), " : "")}ganho {k.r:0.00}/{k.g:0.00}/{k.b:0.00})");
        }
        else log.AppendLine("  pele do FC com o tom do FC (sem pele.txt)");
        // tatuagens na pele solta (top/calça): a pintura escolhida entra no mapa da pele
        if (pac.Solta == "top" || pac.Solta == "calca")
        try
        {
            // Same purge as in the torso builder: entries with a destroyed owner drop out, and
            // their texture is destroyed unless Pele kept it.
            for (int ti = texTatuagens.Count - 1; ti >= 0; ti--)
                if (texTatuagens[ti].Item1 == null)
                {
                    if (texTatuagens[ti].Item2 != null && !Pele.Guardada(texTatuagens[ti].Item2))
                        Object.Destroy(texTatuagens[ti].Item2);
                    texTatuagens.RemoveAt(ti);
                }
            // Atlas cell defaults when the package gives none: column 1 for trousers and 0
            // otherwise, and row 0.
            int col = pac.AtlasCol0 >= 0 ? pac.AtlasCol0 : (pac.Solta == "calca" ? 1 : 0);
            int lin = pac.AtlasLin0 >= 0 ? pac.AtlasLin0 : 0;   // 0 = linha 1 no jogo
            var tat = Rostos.EscolhaTat();
            // Painting happens only when a tattoo has been chosen; otherwise the tinted copy is
            // returned as is.
            if (!string.IsNullOrEmpty(tat))
                foreach (var prop in new[] { "_BaseMap", "_BaseColorMap", "_MainTex", "_Albedo" })
                    if (novo.HasProperty(prop))
                    {
                        var orig = novo.GetTexture(prop)?.TryCast<Texture2D>();
                        if (orig == null) continue;
                        var pintado = Pele.PintarSolta(orig, tat, col, lin, ganho, log,
                            pele2 ? new Vector2Int(pac.Pele2Dx, pac.Pele2Dy) : null, pac.CorReducao);
                        if (pintado != null)
                        {
                            texTatuagens.Add((novo, pintado));
                            novo.SetTexture(prop, pintado);
                            // The painted texture already carries the tone gain, so the colour
                            // multiplier is reset to white to avoid tinting twice.
                            if (ganho != null)   // a pintura já tem o tom, o multiplicador fica neutro
                                foreach (var prop2 in new[] { "_BaseColor", "_Color" })
                                    if (novo.HasProperty(prop2)) novo.SetColor(prop2, Color.white);
                        }
                        break;
                    }
        }
        catch (Exception e) { log.AppendLine($"  AVISO: tatuagens: {e.Message}"); }
        return novo;
    }

    // Repõe nas mãos copiadas o property block e os materiais da pele do braço
    // que o jogo desenha agora (SkinArms de preferência).
    internal static void SincronizarMaos(GameObject raiz, Transform torso)
    {
        // Looks up the hands child by name, picks the skin renderer the game currently draws
        // (SkinArms first, else the first LOD0 skin renderer with a material), copies its property
        // block and replaces the hand materials only when they differ.
        if (raiz == null) return;
        var mo = raiz.transform.Find("FMManagerSuite_Maos");
        var rendM = mo != null ? mo.GetComponent<SkinnedMeshRenderer>() : null;
        if (rendM == null) return;
        SkinnedMeshRenderer novo = null;
        foreach (var s in torso.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (s == null || s.sharedMaterial == null) continue;
            if (s.gameObject.name.StartsWith("FMManagerSuite")) continue;
            if (!s.gameObject.name.EndsWith("_LOD0")) continue;
            if (!NomeNaCadeia(s.transform, torso, "Skin")) continue;
            if (s.gameObject.name.Contains("SkinArms")) { novo = s; break; }
            if (novo == null) novo = s;
        }
        if (novo == null) return;
        try
        {
            var mpb = new MaterialPropertyBlock();
            novo.GetPropertyBlock(mpb);
            rendM.SetPropertyBlock(mpb);
        }
        catch { }
        var rendMats = rendM.sharedMaterials;
        var novoMats = novo.sharedMaterials;
        // Materials match only when there is one per submesh and each equals the source material
        // at the same index, clamped to the source's last; the source always has at least one
        // material because renderers without one were skipped.
        bool bate = rendMats != null && rendMats.Length == rendM.sharedMesh.subMeshCount;
        for (int i = 0; bate && i < rendMats.Length; i++)
            if (rendMats[i] == null || rendMats[i] != novoMats[Math.Min(i, novoMats.Length - 1)]) bate = false;
        if (bate) return;   // já com os materiais da pele atual
        var mats = new Material[rendM.sharedMesh.subMeshCount];
        // Example: a source with one material and hands with three submeshes gives all three that
        // material.
        for (int i = 0; i < mats.Length; i++) mats[i] = novoMats[Math.Min(i, novoMats.Length - 1)];
        rendM.sharedMaterials = new Il2CppReferenceArray<Material>(mats);
        Plugin.Registro.LogInfo($"maos: material da pele do FM renovado ({mats[0]?.name})");
    }

    // Adapta a peça ao esqueleto deste treinador: cada vértice (e normal) vai
    // pela mistura dos pesos de M = bind_destino^-1 · bind_ref.
    internal static Vector3[] AdaptarAoCorpo(Vector3[] v, Pacote.Parte parte, Matrix4x4[] bindRef,
        int[] mapa, Il2CppStructArray<Matrix4x4> bind, System.Text.StringBuilder log)
    {
        // Without a BindRef of one entry per package bone, nothing is changed and null is
        // returned, so the caller keeps the package normals.
        if (bindRef == null || bindRef.Length != parte.Ossos.Length)
        {
            log.AppendLine("  corpo: pacote sem bind_ref (sem adaptacao)");
            return null;
        }
        var matrizes = new Matrix4x4[bindRef.Length];
        for (int i = 0; i < matrizes.Length; i++)
        {
            // Per bone, M takes a point from reference mesh space into bone space through bindRef,
            // then into this coach's mesh space through the inverse target bind; if either matrix
            // is invalid, M is identity and that bone leaves the vertex in place.
            var md = bind[mapa[i]];
            matrizes[i] = (Valida(md) && Valida(bindRef[i])) ? md.inverse * bindRef[i] : Matrix4x4.identity;
        }
        // normais pelo mesmo M
        float desloc = 0f;
        var normF = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            var p0 = v[i];
            var n0 = parte.Normal[i];
            float a = 0, b = 0, c = 0, na = 0, nb = 0, nc = 0;
            // Linear blend: each weighted M is applied with translation to the position and
            // without it to the normal, and the results are summed by weight.
            for (int k = 0; k < 4; k++)
            {
                float pk = parte.Peso[i * 4 + k];
                if (pk <= 0) continue;
                var M = matrizes[parte.Idx[i * 4 + k]];
                a += pk * (M.m00 * p0.x + M.m01 * p0.y + M.m02 * p0.z + M.m03);
                b += pk * (M.m10 * p0.x + M.m11 * p0.y + M.m12 * p0.z + M.m13);
                c += pk * (M.m20 * p0.x + M.m21 * p0.y + M.m22 * p0.z + M.m23);
                na += pk * (M.m00 * n0.x + M.m01 * n0.y + M.m02 * n0.z);
                nb += pk * (M.m10 * n0.x + M.m11 * n0.y + M.m12 * n0.z);
                nc += pk * (M.m20 * n0.x + M.m21 * n0.y + M.m22 * n0.z);
            }
            var novo = Rapido.V(a, b, c);
            desloc = Math.Max(desloc, MathF.Sqrt(Rapido.D2(novo, p0)));
            v[i] = novo;
            float rn = na * na + nb * nb + nc * nc;
            // The blended normal is renormalised; a near-zero result keeps the original normal.
            if (rn > 1e-12f)
            {
                float ri = 1f / MathF.Sqrt(rn);
                normF[i] = Rapido.V(na * ri, nb * ri, nc * ri);
            }
            else normF[i] = n0;
        }
        // The largest displacement is reported ×100 as centimetres.
        log.AppendLine($"  corpo: adaptado ao esqueleto deste treinador (maior deslocamento {desloc * 100f:0.0} cm)");
        return normF;
    }

    /// <summary>
    /// A bind pose is valid when its bottom-right entry is 1, its diagonal is not all near zero,
    /// and it is not the identity. An all-zero matrix fails the first test, and a bone whose true
    /// bind is the identity is treated as missing.
    /// </summary>
    internal static bool Valida(Matrix4x4 m) =>
        Math.Abs(m.m33 - 1f) < 0.001f &&                     // última linha é [0 0 0 1] em todo bind válido
        (Math.Abs(m.m00) + Math.Abs(m.m11) + Math.Abs(m.m22)) > 0.001f &&
        !Identidade(m);
    /// <summary>
    /// Identity within 1e-5 on every one of the 16 entries.
    /// </summary>
    private static bool Identidade(Matrix4x4 m)
    {
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                if (Math.Abs(m[i, j] - (i == j ? 1f : 0f)) > 1e-5f) return false;
        return true;
    }

    // ossos + bindposes válidas do treinador (sobe até o AppearanceController),
    // por nome de osso, de todas as malhas que não são deste mod
    internal static (Transform raiz, Dictionary<string, Matrix4x4> binds) BindsPorNome(Transform deDentro)
    {
        // Walks up to the first transform with an AppearanceController, or to the top of the
        // hierarchy when none exists; the first valid bind pose per bone name wins, in
        // child-search order, and meshes named FMManagerSuite are skipped.
        var t = deDentro;
        while (t.parent != null && t.GetComponent<AppearanceController>() == null) t = t.parent;
        var m = new Dictionary<string, Matrix4x4>();
        foreach (var r in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r == null || r.sharedMesh == null || r.sharedMesh.name.StartsWith("FMManagerSuite")) continue;
            try
            {
                var bp = r.sharedMesh.bindposes;
                var bs = r.bones;
                if (bp == null || bs == null || bp.Length != bs.Length) continue;
                for (int i = 0; i < bs.Length; i++)
                    if (bs[i] != null && Valida(bp[i]) && !m.ContainsKey(bs[i].name))
                        m[bs[i].name] = bp[i];
            }
            catch { }
        }
        return (t, m);
    }

    // bindposes inválidas são completadas com as de outras malhas do treinador, pelo nome do osso
    internal static Il2CppStructArray<Matrix4x4> Completar(Transform deDentro, Transform[] ossos,
        Il2CppStructArray<Matrix4x4> bind, System.Text.StringBuilder log)
    {
        // Null bones keep their original, possibly invalid, entry; missing names are listed only
        // when one of them is a hand, arm, foot, toe or spine bone, leaving out eye and _END
        // names.
        var (raiz, m) = BindsPorNome(deDentro);
        var saida = new Il2CppStructArray<Matrix4x4>(bind.Length);
        int feitos = 0;
        var faltam = new List<string>();
        for (int i = 0; i < bind.Length; i++)
        {
            saida[i] = bind[i];
            if (Valida(bind[i]) || ossos[i] == null) continue;
            if (m.TryGetValue(ossos[i].name, out var bm)) { saida[i] = bm; feitos++; }
            else faltam.Add(ossos[i].name);
        }
        log.AppendLine($"bindposes: {feitos} completada(s) com outras malhas do treinador ('{raiz.name}'); sem nenhuma: {faltam.Count}" +
            (faltam.Any(x => x.Contains("Hand") || x.Contains("Arm") || x.Contains("Foot") || x.Contains("Toe") || x.Contains("Spine"))
                ? " -> " + string.Join(",", faltam.Where(x => !x.Contains("Eye") && !x.Contains("_END"))) : ""));
        return saida;
    }

    /// <summary>
    /// Hides every renderer inside outfit objects whose name contains "_Legs" or "_Feet", records
    /// them in the given list, and returns how many were newly hidden.
    /// </summary>
    internal static int EsconderPernasEPes(Transform treinador, List<Renderer> escondidos)
    {
        int n = 0;
        foreach (var o in treinador.GetComponentsInChildren<AppearanceOutfitObject>(true))
        {
            if (o == null) continue;
            var nm = o.gameObject.name;
            if (!(nm.Contains("_Legs") || nm.Contains("_Feet"))) continue;
            foreach (var r in o.GetComponentsInChildren<Renderer>(true))
                if (Esconder(r, escondidos)) n++;
        }
        return n;
    }
    /// <summary>
    /// Returns true only when the renderer is newly hidden; already hidden renderers and the mod's
    /// own are left alone, destroyed entries are pruned from the list, and a renderer is never
    /// added twice.
    /// </summary>
    private static bool Esconder(Renderer r, List<Renderer> escondidos)
    {
        if (r == null || r.forceRenderingOff || r.gameObject.name.StartsWith("FMManagerSuite")) return false;
        escondidos.RemoveAll(x => x == null); r.forceRenderingOff = true;   // renderer destruído não acumula
        if (!escondidos.Contains(r)) escondidos.Add(r);
        return true;
    }
    /// <summary>
    /// Hides the head groups by exact name and, when Vigia.CabecaExterna is set, also renderers
    /// under MH_Eye or MH_Head_ transforms; returns the count of newly hidden renderers.
    /// </summary>
    internal static int EsconderCabeca(Transform treinador, List<Renderer> escondidos)
    {
        int n = 0;
        foreach (var t in treinador.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || Array.IndexOf(GruposCabeca, t.name) < 0) continue;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                if (Esconder(r, escondidos)) n++;
        }
        if (Vigia.CabecaExterna)
            foreach (var r in treinador.GetComponentsInChildren<Renderer>(true))
                if (r != null && DoMyHead(r.transform) && Esconder(r, escondidos)) n++;
        return n;
    }
    // rosto externo: malhas soltas entre os ossos (MH_Eye_*, MH_Head_*), até três níveis acima
    internal static bool DoMyHead(Transform t)
    {
        // k = 0 is the transform itself, so the transform, its parent and its grandparent are
        // checked.
        for (int k = 0; t != null && k < 3; k++, t = t.parent)
            if (t.name.StartsWith("MH_Eye") || t.name.StartsWith("MH_Head_")) return true;
        return false;
    }

    /// <summary>
    /// Checks t and its ancestors up to and including ate, case-insensitively; when ate has no
    /// parent the walk continues to the top of the hierarchy.
    /// </summary>
    private static bool NomeNaCadeia(Transform t, Transform ate, string texto)
    {
        for (var p = t; p != null && p != ate.parent; p = p.parent)
            if (p.name.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}

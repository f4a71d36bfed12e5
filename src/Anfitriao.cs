/*
 * Replaces the game's own hair or beard look with custom strand, cap, root and smooth-pass
 * textures. It finds the game's hair or beard owner under an appearance controller, loads those
 * textures into material property blocks for the slots of a custom skinned mesh, and hides the
 * game's own renderers. Calls must run in the order Achar, then Preparar, then Ligar. Ligar relies
 * on Esconder appending the new Vivo entry that it then fills in. The shared vivos list lets the
 * F4 and F6 hotkeys re-apply the strand block live, and Passo, run every frame, keeps the game
 * renderers hidden and brings them back once their custom mesh is destroyed.
 */
using System.Text;
using BepInEx.Logging;
using FM.Graphics.CharacterBuilder.AppearanceController;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using ManagerSuite;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ManagerSuite;

internal static class Anfitriao
{
    /// <summary>
    /// Labels indexed by diag; AplicarDiagnostico reads the index so that 1 flattens relief, 2
    /// turns strand flow sideways, 3 makes the base map matte, 4 drops stipple, and 5 combines 1, 3
    /// and 4.
    /// </summary>
    private static readonly string[] Diagnosticos =
        { "normal", "sem relevo", "fio de lado", "fosco (aspereza 1, oclusao maxima)", "sem pontilhado", "tudo junto (sem relevo + fosco + sem pontilhado)" };

    /// <summary>
    /// Starts at 3, so the matte mode is in effect from the first Preparar; F4 then goes 4, 5, 0, 1
    /// and so on, wrapping at six.
    /// </summary>
    private static int diag = 3;

    /// <summary>
    /// Multipliers on the game's own light weights, picked by brilho; starting at index 0 gives
    /// 0.5, and F6 cycles to 0.25, then 1, then back to 0.5.
    /// </summary>
    private static readonly float[] Brilhos = { 0.5f, 0.25f, 1f };
    private static int brilho;

    /// <summary>
    /// Strand shader weights scaled by the current Brilhos entry; ones the material lacks are
    /// skipped.
    /// </summary>
    private static readonly string[] PesosLuz =
        { "_R_Weight", "_TT_Weight", "_TRT_Weight", "_BacklitStrength", "_ScatterStrength" };

    /// <summary>
    /// One entry per custom mesh that hid game renderers; the hotkeys re-apply blocks through it
    /// and Passo prunes entries whose mesh is gone.
    /// </summary>
    private static readonly System.Collections.Generic.List<Vivo> vivos = new();

    // toucas já feitas, por png e sRGB
    private static readonly System.Collections.Generic.Dictionary<(byte[], bool), Texture2D> toucas = new();

    /// <summary>
    /// The game's hair or beard owner with the first strand and cap materials that match; Listas
    /// holds the strand and cap renderer lists that Esconder switches off.
    /// </summary>
    internal class Hosp
    {
        public MonoBehaviour Dono; // o AppearanceHairObject do cabelo / o AppearanceFacialHairObject da barba
        public Material Fio;
        public Material Capa;
        public System.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<Renderer>> Listas = new();
    }

    /// <summary>
    /// Built by Achar only when both materials exist; Preparar fills the textures and blocks, and
    /// BlocoRaiz and BlocoSuave may stay null.
    /// </summary>
    internal class Achado
    {
        public Hosp H;
        public Material Fio;
        public Material Capa;
        public MaterialPropertyBlock BlocoFio;
        public MaterialPropertyBlock BlocoCapa;
        public MaterialPropertyBlock BlocoRaiz;
        public MaterialPropertyBlock BlocoSuave; // a textura da passada suave
        public Texture Craop;
        public Texture Col;
        public Texture ColSemPont;
        public Texture Relevo;
    }

    /// <summary>
    /// IFio stays -1 when only Esconder created the entry, so the hotkeys skip it; Ligar sets A and
    /// IFio.
    /// </summary>
    private class Vivo
    {
        public SkinnedMeshRenderer Smr;
        public Achado A;
        public System.Collections.Generic.List<Renderer> Escondidos = new();
        public int IFio = -1;
    }

    internal static bool Ligado => Cabelo.Modo == 1;

    // F4 (dono do cabelo): troca o diagnóstico ao vivo, sem sair do jogo
    internal static void ProximoDiagnostico()
    {
        diag = (diag + 1) % Diagnosticos.Length;
        var n = 0;
        // The shared BlocoFio is changed in place, then set again on the strand slot so the
        // renderer picks up the new values.
        foreach (var v in vivos)
            if (v.Smr != null && v.A != null && v.IFio >= 0)
            {
                AplicarDiagnostico(v.A);
                v.Smr.SetPropertyBlock(v.A.BlocoFio, v.IFio);
                n++;
            }

        Plugin.Registro.LogInfo($"cabelo do FC: diagnostico {diag} '{Diagnosticos[diag]}' ({n} cabelo(s); F4 troca)");
    }

    private static void AplicarDiagnostico(Achado a)
    {
        // For example diag 5 turns on relief, matte and colour at once, while flow only changes on
        // diag 2.
        bool seRelevo = diag is 1 or 5, seFluxo = diag == 2, seFosco = diag is 3 or 5, seColor = diag is 4 or 5;
        a.BlocoFio.SetTexture("_BumpMap", seRelevo
            ? Medias.Lisa(new Color(1f, 0.5f, 0.5f, 0.5f), "FMManagerSuite_nrm_lisa")
            : a.Relevo);
        a.BlocoFio.SetTexture("_TangentMap", seFluxo
            ? Medias.Lisa(new Color(1f, 0.5f, 0.5f, 1f), "FMManagerSuite_fluxo_lado")
            : FiosFm.Fluxo());
        a.BlocoFio.SetTexture("_BaseMap", seFosco
            ? Medias.Lisa(new Color(0f, 1f, 0f, 1f), "FMManagerSuite_craop_fosco")
            : a.Craop);
        // Falls back to the normal colour map when the stipple-free version could not be built.
        a.BlocoFio.SetTexture("_ColorizedMap", seColor && a.ColSemPont != null ? a.ColSemPont : a.Col);
        // Reads the material's own value every time, so repeated calls keep doubling the original
        // value and never compound.
        a.BlocoFio.SetFloat("_LUTBrightness", a.Fio.GetFloat("_LUTBrightness") * 2f);
    }

    // F6 (dono do cabelo): o brilho dos fios relativo ao do FM, ao vivo
    internal static void ProximoBrilho()
    {
        brilho = (brilho + 1) % Brilhos.Length;
        var n = 0;
        foreach (var v in vivos)
            if (v.Smr != null && v.A != null && v.IFio >= 0)
            {
                AplicarBrilho(v.A);
                v.Smr.SetPropertyBlock(v.A.BlocoFio, v.IFio);
                n++;
            }

        Plugin.Registro.LogInfo($"cabelo do FC: brilho dos fios {Brilhos[brilho] * 100f:0}% do FM ({n} cabelo(s); F6 troca)");
    }

    private static void AplicarBrilho(Achado a)
    {
        // Each weight is the material's value times the current multiplier, e.g. _R_Weight 0.8 at
        // 0.25 gives 0.2; reading from the material keeps cycling from compounding.
        foreach (var nome in PesosLuz)
            if (a.Fio.HasProperty(nome))
                a.BlocoFio.SetFloat(nome, a.Fio.GetFloat(nome) * Brilhos[brilho]);
    }

    // troca o modo do cabelo
    internal static void Alternar() => Cabelo.ProximoModo();

    // os fios: HairLit com LUT; a touca: qualquer material com LUT
    private static bool EFio(Material m)
        => m != null && m.shader != null && m.shader.name.Contains("Hair/HairLit") && m.HasProperty("_LUT");

    private static bool ECapa(Material m)
        => m != null && m.HasProperty("_LUT");

    // o dono do cabelo (ou da barba) com os materiais dos fios e da touca
    internal static Hosp Hospedeiro(AppearanceController ac, string qual)
    {
        // Returns the first owner, inactive ones included, whose renderer list is non-empty; Fio
        // or Capa may be left null, and only "cabelo" and "barba" are recognised.
        if (ac == null) return null;
        if (qual == "cabelo")
        {
            if (Fios.ArquivoCabelo(ac) == null) return null;
            foreach (var dono in ac.GetComponentsInChildren<AppearanceHairObject>(true))
            {
                if (dono == null || dono.m_hairRenderers == null || dono.m_hairRenderers.Count == 0) continue;
                var h = new Hosp { Dono = dono };
                h.Listas.Add(dono.m_hairRenderers);
                h.Listas.Add(dono.m_hairCapRenderers);
                // os fios (HairLit com LUT) e a touca (LUT)
                if (dono.m_hairMaterialInstances != null)
                    for (var i = 0; i < dono.m_hairMaterialInstances.Count && h.Fio == null; i++)
                        if (EFio(dono.m_hairMaterialInstances[i])) h.Fio = dono.m_hairMaterialInstances[i];
                // Cap: the first hair-cap material that has a LUT.
                var mcap = dono.m_hairCapMaterialInstances;
                if (mcap != null)
                    for (var i = 0; i < mcap.Count && h.Capa == null; i++)
                        if (ECapa(mcap[i])) h.Capa = mcap[i];
                // Later hair owners are never looked at once one qualifies.
                return h;
            }
        }
        else if (qual == "barba" && Fios.ArquivoBarba(ac) != null)
        {
            foreach (var dono in ac.GetComponentsInChildren<AppearanceFacialHairObject>(true))
            {
                if (dono == null || dono.m_beardRenderers == null || dono.m_beardRenderers.Count == 0) continue;
                var h = new Hosp { Dono = dono };
                h.Listas.Add(dono.m_beardRenderers);
                h.Listas.Add(dono.m_beardCapRenderers);
                if (EFio(dono.m_beardMaterialInstance)) h.Fio = dono.m_beardMaterialInstance;
                if (ECapa(dono.m_beardCapMaterialInstance)) h.Capa = dono.m_beardCapMaterialInstance;
                return h;
            }
        }
        return null;
    }

    // o hospedeiro com fio e touca, se o cabelo do FM estiver ligado
    internal static Achado Achar(AppearanceController ac, string qual)
    {
        // Null when the game hair mode is off, when a hat supplies the hair, or when either
        // material is missing.
        if (!Ligado) return null;
        if (qual == "cabelo" && Acessorios.CabeloDoChapeu(ac) != null) return null; // com chapéu vale o jeito antigo
        var h = Hospedeiro(ac, qual);
        return h != null && h.Fio != null && h.Capa != null
            ? new Achado { H = h, Fio = h.Fio, Capa = h.Capa }
            : null;
    }

    /// <summary>
    /// A text key for the current host: owner and material instance ids when Achar succeeds,
    /// otherwise the owner id, or "-" with no owner, prefixed "off:" when the mode is off; any
    /// exception gives "?". A change in this key signals that the host changed.
    /// </summary>
    internal static string Assinatura(AppearanceController ac, string qual)
    {
        try
        {
            var a = Achar(ac, qual);
            if (a != null) return $"{a.H.Dono.GetInstanceID()}:{a.Fio.GetInstanceID()}:{a.Capa.GetInstanceID()}";
            var h = Hospedeiro(ac, qual);
            return (Ligado ? "" : "off:") + (h != null ? h.Dono.GetInstanceID().ToString() : "-");
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// False for a missing property, a null texture or any exception.
    /// </summary>
    private static bool Srgb(Material m, string prop)
    {
        try
        {
            var t = m.HasProperty(prop) ? m.GetTexture(prop) : null;
            return t != null && t.isDataSRGB;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Log text only; an exception yields its message instead.
    /// </summary>
    private static string Lut(Material m)
    {
        try { return $"asset {m.GetFloat("_LUTAssetPicker"):0.00} fatia {m.GetFloat("_LUTSlicePicker"):0.00} sat {m.GetFloat("_LUTSaturation"):0.00} brilho {m.GetFloat("_LUTBrightness"):0.00}"; }
        catch (System.Exception e) { return e.Message; }
    }

    // a textura dos fios com a cor do FM; false cai no jeito antigo
    internal static bool Preparar(Achado a, Pacote pac, StringBuilder log)
    {
        try
        {
            // Each flag is true when the game's texture in that slot is sRGB.
            var srgb = Srgb(a.Fio, "_BaseMap");
            var srgbColorizada = Srgb(a.Fio, "_ColorizedMap");
            var srgbCapa = Srgb(a.Capa, "_BaseMap");
            log.AppendLine($"{pac.Peca}: hospedeiro do FM '{a.H.Dono.gameObject.name}': fio '{a.Fio.name}' ({Lut(a.Fio)}), touca '{a.Capa.name}' ({Lut(a.Capa)})");
            log.AppendLine($"  sRGB no jogo: fio _BaseMap {(srgb ? "sim" : "nao")}, _ColorizedMap {(srgbColorizada ? "sim" : "nao")}, touca _BaseMap {(srgbCapa ? "sim" : "nao")}");
            // Prefers the stretched image; the false argument asks for the stippled colour map,
            // while the second call below passes true.
            var texs = FiosFm.Texturas(pac.Esticada ?? pac.Png, srgb, srgbColorizada, false, pac.TintaNeutra);
            if (texs == null)
            {
                log.AppendLine("  hospedeiro: textura dos fios nao abriu");
                return false;
            }
            log.AppendLine("  hospedeiro: " + FiosFm.UltimoCorte);
            // The cap is built from the unstretched image.
            var touca = Touca(pac.Png, srgbCapa, pac.TintaNeutra);
            if (touca == null)
            {
                log.AppendLine("  hospedeiro: textura da touca nao abriu");
                return false;
            }
            a.Craop = texs[0];
            a.Col = texs[1];
            a.Relevo = FiosFm.Relevo(pac);
            // Only the colour texture of this second pass is kept; if it fails, ColSemPont stays
            // null and AplicarDiagnostico uses Col.
            a.ColSemPont = FiosFm.Texturas(pac.Esticada ?? pac.Png, srgb, srgbColorizada, true, pac.TintaNeutra)?[1];
            a.BlocoFio = new MaterialPropertyBlock();
            // Both write different properties of the same new BlocoFio, so their order does not
            // matter; both need Craop, Col and Relevo set above.
            AplicarDiagnostico(a);
            AplicarBrilho(a);
            // The cap's own LUT brightness, doubled, is shared by the cap, smooth and root blocks.
            var brMaterial = a.Capa.GetFloat("_LUTBrightness");
            // a touca
            a.BlocoCapa = new MaterialPropertyBlock();
            a.BlocoCapa.SetTexture("_BaseMap", touca);
            a.BlocoCapa.SetFloat("_LUTBrightness", brMaterial * 2f);
            // A smooth pass exists only when Texturas returned a third texture.
            if (texs.Length > 2 && texs[2] != null)
            {
                a.BlocoSuave = new MaterialPropertyBlock();
                a.BlocoSuave.SetTexture("_BaseMap", texs[2]);
                a.BlocoSuave.SetFloat("_LUTBrightness", brMaterial * 2f);
            }
            var rz = pac.Raiz != null ? Touca(pac.Raiz, srgbCapa, pac.TintaNeutra) : null;
            if (rz != null)
            {
                a.BlocoRaiz = new MaterialPropertyBlock();
                a.BlocoRaiz.SetTexture("_BaseMap", rz);
                a.BlocoRaiz.SetFloat("_LUTBrightness", brMaterial * 2f);
            }
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure returns false so the caller falls back to the old method, possibly
            // leaving a partly filled Achado.
            log.AppendLine($"  hospedeiro falhou ({e.Message}); jeito antigo");
            return false;
        }
    }

    // aplica os blocos nos slots do SMR (raiz, suave, touca e fio) e esconde os renderizadores do hospedeiro
    internal static void Ligar(SkinnedMeshRenderer smr, Achado a, int iRaiz, int iCapa, int iFio, int iSuave, StringBuilder log)
    {
        // Root and smooth slots are optional (negative index or no block skips them); cap and
        // strand slots are always set, so iCapa and iFio must be valid.
        if (iRaiz >= 0 && a.BlocoRaiz != null) smr.SetPropertyBlock(a.BlocoRaiz, iRaiz);
        if (iSuave >= 0 && a.BlocoSuave != null) smr.SetPropertyBlock(a.BlocoSuave, iSuave);
        smr.SetPropertyBlock(a.BlocoCapa, iCapa);
        smr.SetPropertyBlock(a.BlocoFio, iFio);
        // Esconder appends the new Vivo, so vivos[^1] below is that entry; these lines must come
        // after the call.
        Esconder(smr, a.H, log);
        vivos[^1].A = a;
        vivos[^1].IFio = iFio;
        log.AppendLine($"  hospedeiro: brilho dos fios {Brilhos[brilho] * 100f:0}% do FM (F6 troca); diagnostico {diag} '{Diagnosticos[diag]}' (F4 troca)");
        log.AppendLine($"  hospedeiro: tom do EA 1:1 (cor do FM x cinza / neutro); passada suave {(iSuave >= 0 ? "sim" : "nao")}");
    }

    // esconde os renderizadores do hospedeiro; vivos segue até o SMR morrer
    internal static void Esconder(SkinnedMeshRenderer smr, Hosp h, StringBuilder log)
    {
        // Nothing is recorded without both a mesh and a host.
        if (smr == null || h == null) return;
        var v = new Vivo { Smr = smr };
        foreach (var lista in h.Listas)
            if (lista != null)
                for (var i = 0; i < lista.Count; i++)
                    if (lista[i] != null)
                    {
                        lista[i].forceRenderingOff = true;
                        v.Escondidos.Add(lista[i]);
                    }

        // Added even when no renderer was hidden, so Passo still tracks the mesh.
        vivos.Add(v);
        log.AppendLine($"  '{h.Dono.gameObject.name}' do FM escondido ({v.Escondidos.Count} renderizador(es))");
    }

    // quadro a quadro: mantém escondido o que está vivo e devolve os de SMR morto
    internal static void Passo()
    {
        // Walks backwards so RemoveAt does not skip the next entry; a destroyed mesh compares
        // equal to null.
        if (vivos.Count == 0) return;
        System.Collections.Generic.HashSet<nint> vivosAgora = null; // ponteiros dos renderers escondidos pelos vivos
        for (var i = vivos.Count - 1; i >= 0; i--)
        {
            var v = vivos[i];
            if (v.Smr != null) // SMR vivo: reafirma o escondido
            {
                // Anything that clears the flag on a live entry's renderer is undone on the next
                // call.
                foreach (var r in v.Escondidos)
                    if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true;
            }
            else
            {
                // Built lazily, once per call, only when a dead entry is found; native pointers
                // let separate wrappers of one renderer match.
                if (vivosAgora == null)
                {
                    vivosAgora = new System.Collections.Generic.HashSet<nint>();
                    foreach (var v2 in vivos)
                        if (v2.Smr != null)
                            foreach (var r2 in v2.Escondidos)
                                if (r2 != null) vivosAgora.Add(r2.Pointer);
                }

                // sem SMR o cabelo volta, salvo o que outro vivo ainda esconde
                foreach (var r in v.Escondidos)
                    if (r != null && !vivosAgora.Contains(r.Pointer)) r.forceRenderingOff = false;
                vivos.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Cached by the byte array reference and sRGB flag, so equal content in a different array is
    /// built again; a destroyed cached texture is rebuilt.
    /// </summary>
    private static Texture2D Touca(byte[] png, bool srgb, float neutra)
    {
        if (png == null) return null;
        if (toucas.TryGetValue((png, srgb), out var t) && t != null) return t;
        // Placeholder size; LoadImage resizes it to the image.
        var src = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
        if (!ImageConversion.LoadImage(src, png))
        {
            Object.Destroy(src);
            return null;
        }
        var cor = src.GetPixels32();
        var (w, h) = (src.width, src.height);
        Object.Destroy(src);
        for (var i = 0; i < cor.Length; i++)
            cor[i] = new Color32(FiosFm.Fiel(cor[i].r, neutra), 255, cor[i].a, 255);
        // Mipmapped; the linear flag is the opposite of srgb, so the cap matches the game's colour
        // space.
        var dst = new Texture2D(w, h, TextureFormat.RGBA32, true, !srgb) { name = "FMManagerSuite_touca_fm" };
        dst.wrapMode = TextureWrapMode.Clamp;
        dst.SetPixels32(cor);
        // Builds the mipmaps and keeps the pixels readable.
        dst.Apply(true, false);
        toucas[(png, srgb)] = dst;
        return dst;
    }
}

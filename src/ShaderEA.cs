/*
 * Loads four custom shaders from an asset bundle beside the plugin, one asynchronous step per call
 * to Passo, and swaps them into the game's materials that Vestir and Lente register. Passo runs a
 * small state machine: tentou starts the bundle request, pedido waits for it, then pedidoShader
 * loads Caminhos in order while proximo counts them, and falhou stops everything for good. Vestir
 * records each material's original shader and keywords in trocados so AlternarRoupa can put them
 * back, and lentes holds the glass materials. Hair materials are built new by Material and
 * MaterialDoisUv from PNG bytes, and only once Cabelo has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ManagerSuite
{
    // Shaders proprios (cabelo, tecido, pele, vidro) vindos de um AssetBundle. O bundle e cada shader entram de forma
    // assincrona, um passo por quadro. Quando um shader chega, ele toma o lugar do shader do FM nos materiais ja registrados.
    // Se o arquivo faltar ou falhar, fica o jeito antigo. Shift+F7 alterna entre os shaders do EA e o do FM (RoupaLigada).
    internal static class ShaderEA
    {
        private const string Arquivo = "fmms_shaders.bundle";
        /// <summary>
        /// Order matters: Passo maps index 0 to Cabelo, 1 to Tecido, 2 to Pele and any other index
        /// to Vidro, so reordering this array reassigns the shaders.
        /// </summary>
        private static readonly string[] Caminhos =
        {
            "Assets/Shaders/CabeloEA.shader",
            "Assets/Shaders/TecidoEA.shader",
            "Assets/Shaders/PeleEA.shader",
            "Assets/Shaders/VidroEA.shader"
        };

        /// <summary>
        /// Written as a grey RGB colour into _Spec1 and _Spec2 of every hair material that Material
        /// builds.
        /// </summary>
        internal const float Spec1 = 0.04f;
        internal const float Spec2 = 0.25f;

        internal static Shader Cabelo { get; private set; }
        internal static Shader Tecido { get; private set; }
        internal static Shader Pele { get; private set; }
        internal static Shader Vidro { get; private set; }
        /// <summary>
        /// Shared switch read by Passo, Vestir and TrocarLente. Only AlternarRoupa flips it, and it
        /// starts on, so shaders are swapped in as soon as they arrive.
        /// </summary>
        internal static bool RoupaLigada = true;

        private static AssetBundleCreateRequest pedido;
        private static AssetBundleRequest pedidoShader;
        /// <summary>
        /// Index into Caminhos of the next shader to load. Once it reaches Caminhos.Length, Passo
        /// does nothing more, even if some shaders were skipped.
        /// </summary>
        private static int proximo;
        private static AssetBundle pacote;
        /// <summary>
        /// tentou marks that the bundle load has started, so it is only tried once. falhou is set
        /// on a missing file, a bundle that will not open or any exception, and it is never
        /// cleared, which also makes Vestir return early.
        /// </summary>
        private static bool tentou, falhou;

        /// <summary>
        /// Record of one swapped material: Fm and Palavras hold its shader and keywords from before
        /// the first swap, and T decides which custom shader Nosso returns, with Pele and Rosto
        /// both resolving to Pele.
        /// </summary>
        private class Trocado
        {
            public Material M; public Shader Fm;
            public Shader Nosso => T == Tipo.Tecido ? Tecido : Pele;
            public Tipo T; public string[] Palavras;
        }

        internal enum Tipo { Tecido, Pele, Rosto }

        private static readonly List<Trocado> trocados = new List<Trocado>();
        private static readonly List<Material> lentes = new List<Material>();

        /// <summary>
        /// Meant to be called over and over; each call moves at most one stage forward and returns.
        /// Example: call 1 starts the bundle, later calls wait until isDone, the next stores pacote
        /// and requests Caminhos[0], and each request that finishes after that yields one shader
        /// and advances proximo.
        /// </summary>
        internal static void Passo()
        {
            if (proximo >= Caminhos.Length || falhou) return;
            try
            {
                if (!tentou)
                {
                    tentou = true;
                    string caminho = Path.Combine(Plugin.Pasta, Arquivo);
                    if (!File.Exists(caminho))
                    {
                        falhou = true;
                        Plugin.Registro.LogInfo($"cabelo: sem {caminho} (cabelo no jeito antigo)");
                        return;
                    }
                    pedido = AssetBundle.LoadFromFileAsync(caminho);
                    return;
                }
                // On the call that sees the bundle finished, control falls through and requests
                // the first shader in that same call.
                if (pedido != null)
                {
                    if (!pedido.isDone) return;
                    pacote = pedido.assetBundle;
                    pedido = null;
                    if (pacote == null)
                    {
                        falhou = true;
                        Plugin.Registro.LogWarning($"cabelo: nao abriu o {Arquivo}");
                        return;
                    }
                }
                if (pedidoShader == null)
                {
                    pedidoShader = pacote.LoadAssetAsync<Shader>(Caminhos[proximo]);
                    return;
                }
                if (!pedidoShader.isDone) return;
                Shader sh = pedidoShader.asset?.TryCast<Shader>();
                pedidoShader = null;
                // proximo advances before the checks below, so a missing or unsupported shader is
                // skipped and loading moves to the next path instead of retrying.
                int indice = proximo++;
                if (sh == null)
                {
                    Plugin.Registro.LogWarning($"shaders do EA: {Arquivo} sem {Caminhos[indice]}");
                    return;
                }
                if (!sh.isSupported)
                {
                    Plugin.Registro.LogWarning($"shaders do EA: {sh.name} nao suportado nesta placa (fica o do FM)");
                    return;
                }
                // Stops the shader from being unloaded as unused while no material references it
                // yet.
                sh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (indice == 0) { Cabelo = sh; }
                else if (indice == 1) { Tecido = sh; }
                else if (indice == 2) { Pele = sh; }
                else { Vidro = sh; TrocarLentes(); }
                // Only the arrival of Tecido or Pele triggers this sweep: materials that Vestir
                // registered before their shader loaded are swapped now, and their keywords are
                // left unchanged.
                if (indice > 0 && indice < 3 && RoupaLigada)
                {
                    trocados.RemoveAll(x => x.M == null);
                    foreach (Trocado x in trocados) Trocar(x.M, x.Nosso, null);
                }
                Plugin.Registro.LogInfo($"shaders do EA: '{sh.name}' carregado ({sh.passCount} passadas)");
            }
            catch (Exception e)
            {
                // Any exception ends loading for good; shaders that already loaded stay usable.
                falhou = true;
                Plugin.Registro.LogWarning($"cabelo: {Arquivo}: {e.Message}");
            }
        }

        // ----------------------------------------------------------------------------------------
        // Materiais de cabelo com o shader do EA.
        // ----------------------------------------------------------------------------------------
        private static readonly ConditionalWeakTable<byte[], StrongBox<float>> medias = new ConditionalWeakTable<byte[], StrongBox<float>>();

        /// <summary>
        /// Returns null until Cabelo has loaded or when the colour image fails to decode, so
        /// callers need their own fallback. Without a normal map, a shared texture from Medias.Lisa
        /// fills _BumpMap. With soSuave, the four named passes are turned off on this material and
        /// _SoSuave is set to 1.
        /// </summary>
        internal static Material Material(string nome, byte[] png, byte[] nrm, Color cor, float cull, int fila, bool soSuave = false,
            TextureWrapMode modo = TextureWrapMode.Clamp)
        {
            if (Cabelo == null || png == null) return null;
            Texture2D texCor = Tenis.Decodificada(png, false, nome + "_cor", modo, true);
            if (texCor == null) return null;
            Material m = new Material(Cabelo) { name = nome };
            m.SetTexture("_BaseMap", texCor);
            m.SetColor("_BaseColor", cor);
            Texture2D rev = nrm != null ? Tenis.Decodificada(nrm, true, nome + "_relevo", modo, true) : null;
            m.SetTexture("_BumpMap", rev != null ? rev : Medias.Lisa(new Color(1f, 0.5f, 0.5f, 0.5f), "FMManagerSuite_nrm_lisa"));
            m.SetFloat("_BumpScale", 1f);
            m.SetFloat("_Cull", cull);
            m.SetColor("_Spec1", new Color(Spec1, Spec1, Spec1, 1));
            m.SetColor("_Spec2", new Color(Spec2, Spec2, Spec2, 1));
            m.SetFloat("_SoSuave", soSuave ? 1 : 0);
            if (soSuave)
                foreach (string passada in new[] { "UniversalForward", "ShadowCaster", "DepthOnly", "DepthNormals" })
                    m.SetShaderPassEnabled(passada, false);
            m.renderQueue = fila;
            return m;
        }

        // Caseado com _DoisUV: coeficientes por canal numa textura separada.
        internal static bool TemDoisUv
        {
            // Returns false before Cabelo loads and also if the property lookup throws, so
            // MaterialDoisUv returns null whenever the shader lacks _DoisUV.
            get
            {
                if (Cabelo == null) return false;
                try { return Cabelo.FindPropertyIndex("_DoisUV") >= 0; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// The coefficient image is decoded first, so a bad one returns null before any material is
        /// made. The colour map then goes through Material with repeat wrap, and the coefficients
        /// become _AlfaMap with clamp wrap.
        /// </summary>
        internal static Material MaterialDoisUv(string nome, byte[] cor, byte[] nrm, byte[] coeff, Vector4 canal, Vector3 varia,
            Color tinta, float cull, int fila, bool soSuave = false)
        {
            if (!TemDoisUv || cor == null || coeff == null) return null;
            Texture2D alfa = Tenis.Decodificada(coeff, true, nome + "_coeff", TextureWrapMode.Clamp, false);
            if (alfa == null) return null;
            Material mat = Material(nome, cor, nrm, tinta, cull, fila, soSuave, TextureWrapMode.Repeat);
            if (mat == null) return null;
            // Without nrm, the fallback normal that Material set is replaced by a different shared
            // texture.
            if (nrm == null)
                mat.SetTexture("_BumpMap", Medias.Lisa(new Color(0.5f, 0.5f, 1f, 1f), "FMManagerSuite_nrm_lisa_rg"));
            mat.SetFloat("_DoisUV", 1);
            mat.SetTexture("_AlfaMap", alfa);
            mat.SetVector("_AlfaCanal", canal);
            // z is kept at 0.004 or more, so a zero or negative varia.z becomes 0.004.
            mat.SetVector("_Varia", new Vector4(varia.x, varia.y, Math.Max(0.004f, varia.z), 0));
            return mat;
        }

        // Media linear do cinza dos pixels opacos, num mipmap de ate 512 de largura.
        internal static float MediaLinear(byte[] png)
        {
            if (png == null) return 0;
            // Results are cached per array instance, not per content, and the entry goes away once
            // the array is collected. A failed decode caches 0 as well.
            if (medias.TryGetValue(png, out StrongBox<float> caixa)) return caixa.Value;
            float media = 0;
            try
            {
                Texture2D pixels = Tenis.Decodificada(png, false, "FMManagerSuite_Cabelo_ea_cor", TextureWrapMode.Clamp, true);
                if (pixels != null)
                {
                    int nivel = 0;
                    while (nivel < pixels.mipmapCount - 1 && (pixels.width >> nivel) > 512) nivel++;
                    var cs = pixels.GetPixels32(nivel);
                    float[] tb = new float[256];
                    // The table converts each channel value 0 to 255 from gamma to linear once,
                    // not once per pixel.
                    for (int x = 0; x < 256; x++) tb[x] = Mathf.GammaToLinearSpace(x / 255f);
                    double s = 0; long n = 0;
                    int m = cs.Length;
                    for (int i = 0; i < m; i++)
                    {
                        // Pixels with alpha below 128 are ignored; if no pixel is opaque, the
                        // result stays 0.
                        if (cs[i].a < 128) continue;
                        s += (tb[cs[i].r] + tb[cs[i].g] + tb[cs[i].b]) / 3f;
                        n++;
                    }
                    if (n > 0) media = (float)(s / n);
                }
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"cabelo: media do cinza: {e.Message}"); }
            medias.AddOrUpdate(png, new StrongBox<float>(media));
            return media;
        }

        // ----------------------------------------------------------------------------------------
        // Marca em UV2.x os vertices que recuam: os pesos de w, os de indice a partir de 'dentro' e os de tri recebem 'valor'.
        // ----------------------------------------------------------------------------------------
        internal static void MarcarRecuo(Mesh m, int nv, int[] tri, float[] w = null, int dentro = int.MaxValue, float valor = 1)
        {
            // Later steps overwrite earlier ones: w sets the base, then every index from dentro
            // upward, then every index listed in tri gets valor. Out-of-range tri entries are
            // skipped, and the default dentro of int.MaxValue marks nothing. The mesh's uv2 is
            // replaced entirely, with y always 0.
            Vector2[] marca = new Vector2[nv];
            if (w != null) for (int i = 0; i < nv && i < w.Length; i++) marca[i].x = w[i];
            for (int i = Math.Max(0, dentro); i < nv; i++) marca[i].x = valor;
            if (tri != null) foreach (int i in tri) if (i >= 0 && i < nv) marca[i].x = valor;
            m.uv2 = marca;
        }

        // ----------------------------------------------------------------------------------------
        // Aplicacao nos materiais do FM. O shader original e as palavras-chave ficam guardados sob a chave do material
        // (ou de 'de'): aplicado de novo por cima, o original guardado se mantem.
        // ----------------------------------------------------------------------------------------
        private static void Trocar(Material m, Shader sh, string[] palavras)
        {
            // The material's render queue is saved and written back across the shader change. A
            // null palavras leaves the keywords as they are.
            if (sh == null || m.shader == sh) return;
            int fila = m.renderQueue;
            m.shader = sh;
            m.renderQueue = fila;
            if (palavras != null) m.shaderKeywords = palavras;
        }

        /// <summary>
        /// Materials with a render queue of 2500 or more are neither registered nor changed. A
        /// material is registered even while its shader is still loading, so Passo can swap it
        /// later; only falhou stops registration.
        /// </summary>
        internal static void Vestir(Material mat, Tipo tipo, System.Text.StringBuilder log, Material de = null)
        {
            if (mat == null || mat.renderQueue >= 2500) return;
            Shader sh = tipo == Tipo.Tecido ? Tecido : Pele;
            if (falhou) return;
            Shader original = null; string[] palavras = null;
            Material chave = de ?? mat;
            trocados.RemoveAll(x => x.M == null);
            // When mat is a copy made from de, it takes the original shader and keywords recorded
            // for de, so switching off restores the real original and not a custom shader that was
            // already applied.
            foreach (Trocado x in trocados) if (x.M == chave) { original = x.Fm; palavras = x.Palavras; break; }
            if (original == null) { original = mat.shader; palavras = mat.shaderKeywords; }
            // Any earlier record for mat is dropped, so each material keeps a single entry.
            trocados.RemoveAll(x => x.M == mat);
            trocados.Add(new Trocado { M = mat, Fm = original, T = tipo, Palavras = palavras });
            if (tipo != Tipo.Tecido)
            {
                // Face and skin get different _OlhoU and _Pelo values, and these are set even
                // while the switch is off.
                mat.SetFloat("_OlhoU", tipo == Tipo.Rosto ? 0.5f : 9);
                mat.SetFloat("_Pelo", tipo == Tipo.Rosto ? 1 : 0);
            }
            if (RoupaLigada && sh != null) Trocar(mat, sh, null);
            log?.AppendLine($"  shader do EA: {(sh != null ? sh.name : (tipo == Tipo.Tecido ? "TecidoEA" : "PeleEA") + " (carregando; troca quando chegar)")}{(RoupaLigada ? "" : " (desligado: Shift+F7 liga)")}");
        }

        internal static void Lente(Material m)
        {
            if (m == null) return;
            lentes.RemoveAll(x => x == null);
            if (!lentes.Contains(m)) lentes.Add(m);
            TrocarLente(m);
        }

        private static void TrocarLente(Material m)
        {
            // With the switch on and Vidro loaded, lenses use Vidro; otherwise they use Tecido
            // rather than their original shader, and if Tecido is missing too they stay unchanged.
            Shader alvo = RoupaLigada && Vidro != null ? Vidro : Tecido;
            if (alvo == null || m.shader == alvo) return;
            int fila = m.renderQueue;
            m.shader = alvo;
            m.renderQueue = fila;
        }

        private static void TrocarLentes()
        {
            lentes.RemoveAll(x => x == null);
            foreach (Material x in lentes) TrocarLente(x);
        }

        internal static void AlternarRoupa()
        {
            // Lenses and registered materials are both swept again. Turning off restores each
            // stored shader and its keywords; turning on reapplies the custom shaders without
            // touching keywords.
            RoupaLigada = !RoupaLigada;
            TrocarLentes();
            trocados.RemoveAll(x => x.M == null);
            foreach (Trocado x in trocados)
            {
                if (RoupaLigada) Trocar(x.M, x.Nosso, null); else Trocar(x.M, x.Fm, x.Palavras);
            }
            Plugin.Registro.LogInfo($"roupa e pele do FC: {(RoupaLigada ? "shaders do EA (TecidoEA, PeleEA)" : "shader do FM (FMUber)")} em {trocados.Count} material(is) (Shift+F7 troca)");
        }
    }
}

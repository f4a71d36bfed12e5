/*
 * Builds boot materials and tests gloss variants on them. CriarMaterial clones a game material,
 * binds the pack's colour texture to the first base-map property the shader has and tints it when
 * recolouring. It registers the pack relief in NormalDe, adds the clone to a variant group and
 * applies that group's current variant, so Definir and Proxima can later restyle every live clone
 * at once. Images are decoded to raw mipmapped bytes on worker threads (PreCarregar, Pedir),
 * uploaded on the frame thread by Decodificada through DoBruto, and cached per byte array. Varrer
 * must run periodically to destroy textures whose source array was collected and to drop destroyed
 * materials.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ManagerSuite
{
    static class Tenis
    {
        /// <summary>
        /// The game's own normal and MOS textures, overwritten from each clone in CriarMaterial
        /// when the shader has the property, and used by Variar only for variants with Original
        /// set.
        /// </summary>
        private static Texture texNorJogo;
        private static Texture texMosJogo;

        internal static List<Var> Variantes { get { return Atual.Lista; } }
        internal static int Variante { get { return Atual.Indice; } }
        /// <summary>
        /// Produces names such as "tecido_03_G1.00_A0.10" for index 3 of the fabric list; the
        /// number formatting follows the current culture.
        /// </summary>
        internal static string DescricaoAtual { get { return Atual.Tipo + "_" + Atual.Indice.ToString("00") + "_" + Atual.Lista[Atual.Indice].Nome; } }
        internal class Resultado
        {
            public GameObject Raiz;
            public string Texto;
        }

        // ----------------------------- ENSAIO INTERNO: TENIS -----------------------------

        // Uma variante de brilho: grupo (couro/tecido), parametros, e se e original do PES.
        internal class Var
        {
            public string Nome;
            /// <summary>
            /// G and A become the green and alpha of the solid MOS texture in Variar. Mos false
            /// leaves _MOS empty and turns its keyword off, Normal drives _NORMALMAP, and NormalPes
            /// picks the pack relief over a solid normal. Mult, Ao and NonPoms go straight to
            /// shader floats.
            /// </summary>
            public float G, A;
            public bool Original, Mos = true, Normal = true, NormalPes = true;
            public float Mult = 1f, Ao = 1f;
            public float NonPoms = 0.2f;
        }

        /// <summary>
        /// A variant group: its variant list, the selected index (kept in range by Definir), and
        /// the clones that follow that index.
        /// </summary>
        internal class Conjunto
        {
            public string Tipo;
            public int Indice;
            public readonly List<Var> Lista = new List<Var>();
            // materiais clonados e ainda vivos deste grupo (para variar ao vivo)
            public readonly List<Material> Vivos = new List<Material>();
        }

        /// <summary>
        /// Static initializers run in textual order, so Couro and Tecido exist before Atual is set
        /// from Tecido; moving Atual above them would leave it null.
        /// </summary>
        internal static readonly Conjunto Couro = MontarCouro();
        internal static readonly Conjunto Tecido = MontarTecido();
        internal static Conjunto Atual = Tecido; // o tecido e o alvo natural dos nossos
        // normal de relevo do pacote por material clonado (usado pelas variantes com NormalPes)
        internal static readonly Dictionary<Material, Texture> NormalDe = new Dictionary<Material, Texture>();
        /// <summary>
        /// Material names already dumped by Diagnostico; HashSet.Add returns false for repeats, so
        /// each name is dumped only once.
        /// </summary>
        private static readonly HashSet<string> despejados = new HashSet<string>();

        /// <summary>
        /// Yields 12 leather variants: two at G 0.30, A 0.80 (pack relief and solid normal), a 3×3
        /// grid of G and A, and one reference at A 1.00.
        /// </summary>
        private static Conjunto MontarCouro()
        {
            Conjunto c = new Conjunto { Tipo = "couro" };
            c.Lista.Add(new Var { Nome = "padrao_G0.30_A0.80", G = 0.3f, A = 0.8f });
            c.Lista.Add(new Var { Nome = "normal_reta_G0.30_A0.80", G = 0.3f, A = 0.8f, NormalPes = false });
            foreach (float G in new float[] { 0.15f, 0.30f, 0.50f })
                foreach (float A in new float[] { 0.7f, 0.8f, 0.9f })
                    c.Lista.Add(new Var { Nome = "alta_G" + G.ToString("0.00") + "_A" + A.ToString("0.00"), G = G, A = A });
            c.Lista.Add(new Var { Nome = "referencia_G0.30_A1.00", G = 0.3f, A = 1f });
            return c;
        }
        /// <summary>
        /// Yields 13 fabric variants: two defaults, a 2×4 grid of G and A, and three with MOS off
        /// that only change _SmoothnessNonPOMS.
        /// </summary>
        private static Conjunto MontarTecido()
        {
            Conjunto t = new Conjunto { Tipo = "tecido" };
            t.Lista.Add(new Var { Nome = "padrao_G0.80_A0.15", G = 0.8f, A = 0.15f });
            t.Lista.Add(new Var { Nome = "normal_reta_G0.80_A0.15", G = 0.8f, A = 0.15f, NormalPes = false });
            foreach (float G in new float[] { 1.0f, 0.6f })
                foreach (float A in new float[] { 0f, 0.1f, 0.2f, 0.3f })
                    t.Lista.Add(new Var { Nome = "G" + G.ToString("0.00") + "_A" + A.ToString("0.00"), G = G, A = A });
            foreach (float NP in new float[] { 0f, 0.1f, 0.2f })
                t.Lista.Add(new Var { Nome = "MOSoff_nonpoms" + NP.ToString("0.00"), Mos = false, NonPoms = NP });
            return t;
        }

        internal static void Definir(int v)
        {
            Conjunto c = Atual;
            // Wraps any integer, negative ones included, into range: with 13 variants, v = -1
            // gives -1 % 13 = -1, then (-1 + 13) % 13 = 12. Neither list is ever empty, so the
            // modulo never divides by zero.
            c.Indice = ((v % c.Lista.Count) + c.Lista.Count) % c.Lista.Count;
            // Destroyed Unity materials compare equal to null and would throw inside Variar, so
            // they are pruned before the loop.
            c.Vivos.RemoveAll(m => m == null);
            foreach (Material m in c.Vivos)
                Variar(c.Lista[c.Indice], m);
        }

        internal static void Proxima(int passo)
        {
            Definir(Atual.Indice + passo);
            Registrar("variante " + DescricaoAtual + " (materiais ao vivo do grupo: " + Atual.Vivos.Count + ")");
        }

        // alterna o grupo de teste (comeca em tecido)
        internal static void TrocarGrupo()
        {
            Atual = (Atual == Couro) ? Tecido : Couro;
            Registrar("grupo de teste agora: " + Atual.Tipo + " (variante " + DescricaoAtual + ", " + Atual.Vivos.Count + " material(is) ao vivo)");
        }

        private static void Registrar(string linha)
        {
            Plugin.Registro.LogInfo(linha);
            // Any write failure, such as a missing dump folder, is swallowed so that logging never
            // interrupts variant switching.
            try { File.AppendAllText(Caminhos.C(Plugin.Pasta, "dump", "variantes.txt"), DateTime.Now.ToString("HH:mm:ss") + " " + linha + Environment.NewLine); } catch { }
        }

        // _MOS (liso com v.G/v.A, ou o do jogo na variante original) e _Normals
        // (relevo do pacote, liso, ou o do jogo), mais keywords e parametros de brilho.
        internal static void Variar(Var v, Material m)
        {
            // Normal slot: the game's texture for Original, otherwise the relief registered for
            // this material when NormalPes is set and one exists, otherwise a solid texture from
            // Medias.Lisa.
            Texture normP = v.Original
                ? texNorJogo
                : (v.NormalPes && NormalDe.TryGetValue(m, out Texture na) && na != null ? na : Medias.Lisa(new Color(1f, 0.5f, 0.5f, 0.5f), "FMManagerSuite_normal"));
            // MOS slot: the game's texture for Original, otherwise a solid colour carrying G in
            // green and A in alpha, or null when Mos is off, which clears the slot.
            Texture mosP = !v.Original
                ? (v.Mos ? Medias.Lisa(new Color(0f, v.G, 0f, v.A), "FMManagerSuite_mos") : null)
                : texMosJogo;

            // Each write is guarded by HasProperty because the cloned shader may not declare the
            // property.
            if (m.HasProperty("_MOS")) m.SetTexture("_MOS", mosP);
            if (m.HasProperty("_Normals")) m.SetTexture("_Normals", normP);

            // keywords que ligam cada canal
            if (v.Mos) m.EnableKeyword("_ENABLE_MOS_ON"); else m.DisableKeyword("_ENABLE_MOS_ON");
            // Both the keyword and the matching float are set, so the channel switches whichever
            // of the two the shader reads.
            if (m.HasProperty("_ENABLE_MOS")) m.SetFloat("_ENABLE_MOS", v.Mos ? 1f : 0f);
            if (v.Normal) m.EnableKeyword("_NORMALMAP"); else m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_SmoothnessMultiplier")) m.SetFloat("_SmoothnessMultiplier", v.Mult);
            if (m.HasProperty("_AOBlend")) m.SetFloat("_AOBlend", v.Ao);
            if (m.HasProperty("_SmoothnessNonPOMS")) m.SetFloat("_SmoothnessNonPOMS", v.NonPoms);
        }
        // ----------------------------- FIM ENSAIO INTERNO -----------------------------

        internal static int[] LadoDeDentro(ref Vector3[] v, ref Vector3[] n, ref Vector2[] uv, ref BoneWeight[] w, int[] tri)
        {
            Dictionary<int, int> mapa = new Dictionary<int, int>();
            int comeco = v.Length;
            // Count is read before the insert, so new indices are consecutive from comeco and a
            // repeated index keeps its first slot.
            foreach (int i in tri) if (!mapa.ContainsKey(i)) mapa[i] = comeco + mapa.Count;
            int totalVert = comeco + mapa.Count;

            Vector3[] v2 = new Vector3[totalVert], n2 = new Vector3[totalVert];
            Vector2[] uv2 = new Vector2[totalVert];
            BoneWeight[] w2 = new BoneWeight[totalVert];
            // n, uv and w must each be at least as long as v, or Array.Copy throws.
            Array.Copy(v, v2, comeco); Array.Copy(n, n2, comeco); Array.Copy(uv, uv2, comeco); Array.Copy(w, w2, comeco);
            foreach (KeyValuePair<int, int> par in mapa)
            {
                v2[par.Value] = v[par.Key];
                Vector3 nn = n[par.Key];
                n2[par.Value] = Rapido.V(-nn.x, -nn.y, -nn.z);
                uv2[par.Value] = uv[par.Key]; w2[par.Value] = w[par.Key];
            }

            int[] tri2 = new int[tri.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                tri2[i] = mapa[tri[i]];
                tri2[i + 1] = mapa[tri[i + 2]];
                tri2[i + 2] = mapa[tri[i + 1]];
            }
            v = v2; n = n2; uv = uv2; w = w2;
            return tri2;
        }

        /// <summary>
        /// Concatenates the two arrays, a first and then b.
        /// </summary>
        internal static int[] Juntar(int[] a, int[] b)
        {
            int[] c = new int[a.Length + b.Length];
            Array.Copy(a, c, a.Length);
            Array.Copy(b, 0, c, a.Length, b.Length);
            return c;
        }

        // Clona o material do jogo com a cor, o relevo e o brilho do pacote.
        internal static Material CriarMaterial(Material matOrig, Pacote pac, Ajuste aj, string nome, Conjunto grupo, StringBuilder log, out string erro)
        {
            erro = null;
            if (Plugin.Diagnostico && despejados.Add(matOrig.name)) Diagnostico.Material(matOrig, matOrig.name);

            // The copy carries the original's shader and properties, so every later change touches
            // only the clone.
            Material m = new Material(matOrig) { name = nome };
            // Recolouring needs both a chosen colour and the pack's grey texture; otherwise the
            // plain PNG is used with a white tint.
            bool recolor = aj.Cor.HasValue && pac.Cinza != null;
            Texture2D cor = Decodificada(recolor ? pac.Cinza : pac.Png, false, "FMManagerSuite_cor", TextureWrapMode.Clamp, true);
            // On failure the clone is destroyed and null returned, with the reason in erro for the
            // caller.
            if (cor == null) { erro = "textura nao carregou"; UnityEngine.Object.Destroy(m); return null; }

            // acha de fato onde o jogo guarda a textura deste shader
            string prop = null;
            // The first name present in this order wins and receives the colour texture.
            foreach (string k in new string[] { "_BaseMap", "_BaseColorMap", "_MainTex", "_Albedo" })
                if (m.HasProperty(k)) { prop = k; break; }
            log.AppendLine("material '" + matOrig.name + "' shader='" + matOrig.shader.name + "' propriedade de cor: " + (prop ?? "NENHUMA"));
            if (prop == null) { erro = "sem propriedade de textura base"; UnityEngine.Object.Destroy(m); return null; }
            m.SetTexture(prop, cor);

            // recolorindo: a cor multiplica a textura cinza; sem cor: branco puro.
            Color tint = recolor ? new Color(Math.Min(2f, aj.Cor.Value.r / 0.5f), Math.Min(2f, aj.Cor.Value.g / 0.5f), Math.Min(2f, aj.Cor.Value.b / 0.5f), 1f) : UnityEngine.Color.white;
            foreach (string cp in new string[] { "_BaseColor", "_Color" })
                if (m.HasProperty(cp)) m.SetColor(cp, tint);
            log.AppendLine(recolor ? "recolorido: cor " + aj.Cor.Value + " (tinta " + tint + ")" : "cor original do PES");
            // The game textures are read before Variar replaces them at the end of this method;
            // the last clone made sets the shared value.
            texNorJogo = m.HasProperty("_Normals") ? m.GetTexture("_Normals") : texNorJogo;
            texMosJogo = m.HasProperty("_MOS") ? m.GetTexture("_MOS") : texMosJogo;
            // desliga o Colorizer do jogo
            m.DisableKeyword("_ENABLE_COLORIZER_ON");
            if (m.HasProperty("_ENABLE_COLORIZER")) m.SetFloat("_ENABLE_COLORIZER", 0f);
            // The relief is decoded linear, repeating and not readable. It is only registered
            // here, and Variar assigns it below, so this step must come first.
            if (pac.Nrm != null && aj.Relevo)
            {
                Texture2D nrm = Decodificada(pac.Nrm, true, "FMManagerSuite_relevo", TextureWrapMode.Repeat, false);
                if (nrm != null)
                {
                    NormalDe[m] = nrm;
                }
            }

            // ensaio de variantes: o material criado entra no grupo e recebe a variante atual
            grupo.Vivos.RemoveAll(m2 => m2 == null);
            grupo.Vivos.Add(m);
            Variar(grupo.Lista[grupo.Indice], m);
            log.AppendLine("colorizer desligado; grupo " + grupo.Tipo + ", variante " + grupo.Indice.ToString("00") + " " + grupo.Lista[grupo.Indice].Nome);

            // mos.png do pacote, quando existe, substitui o brilho da variante
            if (pac.Mos != null && m.HasProperty("_MOS"))
            {
                Texture2D mos = Decodificada(pac.Mos, true, "FMManagerSuite_mos", TextureWrapMode.Clamp, false);
                if (mos != null)
                {
                    m.SetTexture("_MOS", mos);
                    m.EnableKeyword("_ENABLE_MOS_ON");
                    if (m.HasProperty("_ENABLE_MOS")) m.SetFloat("_ENABLE_MOS", 1f);
                    // liga o brilho por pixel
                    if (m.HasProperty("_SmoothnessMultiplier")) m.SetFloat("_SmoothnessMultiplier", 1f);
                    log.AppendLine("brilho: mos.png do pacote (suavidade por pixel)");
                }
            }

            return m;
        }

        // Decodifica o png numa textura, com cache por byte[] (sRGB e linear separados).
        internal static Texture2D Decodificada(byte[] png, bool linear, string nome, TextureWrapMode modo, bool legivel = true)
        {
            if (png == null) return null;
            // sRGB and linear results are kept apart because the same bytes give different
            // textures. Keys compare by array identity, and an entry vanishes once its array is
            // collected.
            ConditionalWeakTable<byte[], Texture2D> cache = linear ? decLinear : decSrgb;
            // A destroyed texture compares equal to null, so it is decoded again rather than
            // returned.
            if (cache.TryGetValue(png, out Texture2D t) && t != null) return t;

            // primeiro o que ja foi decodificado em segundo plano
            t = DoBruto(png, linear, legivel);
            if (t == null)
            {
                // sem decodificacao pronta (ou se algo saiu errado nela): o caminho antigo no quadro
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                if (!ImageConversion.LoadImage(t, png, markNonReadable: !legivel))
                {
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
            }
            t.wrapMode = modo; t.name = nome;
            // AddOrUpdate replaces a stale entry whose texture was destroyed.
            cache.AddOrUpdate(png, t);
            // Recorded so that Varrer can destroy the texture after its source array is collected.
            decodificadas.Add((new WeakReference<byte[]>(png), t));
            return t;
        }

        // ja existe textura subida para este png
        private static bool JaSubida(byte[] png)
        {
            return (decSrgb.TryGetValue(png, out Texture2D t) && t != null)
                || (decLinear.TryGetValue(png, out Texture2D u) && u != null);
        }

        private static readonly ConditionalWeakTable<byte[], Task<Bruto>> brutos = new ConditionalWeakTable<byte[], Task<Bruto>>();
        private class Bruto { public byte[] Tudo; public int W, H; }

        // pede a decodificacao em segundo plano das texturas que o pacote usa
        internal static void PreCarregar(Pacote pac)
        {
            if (pac == null) return;
            byte[][] usadas = Usadas(pac);
            for (int i = 0; i < usadas.Length; i++) Pedir(usadas[i]);
        }

        private static byte[][] Usadas(Pacote pac)
        {
            // com Uv0 e cor dos fios, as texturas dos fios; senao cor, relevo e brilho
            if (pac.Uv0 != null && pac.FiosCor != null) return new byte[][] { pac.FiosCor, pac.FiosCoeff, pac.FiosNrm };
            return new byte[][] { pac.Png, pac.Nrm, pac.Mos };
        }

        // falso enquanto alguma textura usada ainda esta sendo decodificada
        internal static bool Pronto(Pacote pac)
        {
            // A null pack, or an array never requested, counts as ready; only an unfinished
            // background task blocks.
            if (pac == null) return true;
            byte[][] usadas = Usadas(pac);
            for (int k = 0; k < usadas.Length; k++)
            {
                byte[] png = usadas[k];
                if (png != null && !JaSubida(png) && brutos.TryGetValue(png, out Task<Bruto> tarefa) && !tarefa.IsCompleted) return false;
            }
            return true;
        }

        private static void Pedir(byte[] png)
        {
            // Allows at most one task per array and none for arrays already uploaded.
            if (png == null || JaSubida(png) || brutos.TryGetValue(png, out Task<Bruto> ja)) return;
            brutos.Add(png, Task.Run(() =>
            {
                byte[] tudo;
                int w, h;
                // Png.Ler decodes the image and Pele.ComMipmaps appends the mip chain. A failed
                // read yields null, which sends Decodificada to LoadImage.
                return Png.Ler(png, out tudo, out w, out h) ? new Bruto { Tudo = Pele.ComMipmaps(tudo, w, h), W = w, H = h } : null;
            }));
        }

        // sobe para a GPU o resultado da decodificacao em segundo plano; null cai no caminho antigo
        private static Texture2D DoBruto(byte[] png, bool linear, bool legivel)
        {
            if (!brutos.TryGetValue(png, out Task<Bruto> tarefa)) return null;
            // The task is consumed once; later requests are served from the caches.
            brutos.Remove(png);
            Bruto bruto;
            // Result blocks the frame thread until the task ends, so calling this before Pronto
            // returns true can stall. Task failures arrive wrapped in an AggregateException.
            try { bruto = tarefa.Result; }
            catch (Exception e) { if (avisosBruto++ < 5) Plugin.Registro.LogWarning("texturas: decodificacao: " + e.Message); return null; }
            if (bruto == null) return null;

            Texture2D t = new Texture2D(bruto.W, bruto.H, TextureFormat.RGBA32, true, linear);
            try
            {
                // o contrato da decodificacao de fora: os niveis que foram para a GPU
                // tem que ser os que o Unity espera para essa resolucao
                if (t.mipmapCount != Pele.Niveis(bruto.W, bruto.H) || bruto.Tudo.Length != Pele.TamanhoComMipmaps(bruto.W, bruto.H))
                { UnityEngine.Object.Destroy(t); return null; }

                // The managed bytes are copied into an Il2Cpp array at the address Pele.Inicio
                // derives from its pointer, and KeepAlive holds the wrapper until the upload is
                // done.
                Il2CppStructArray<byte> nativo = new Il2CppStructArray<byte>(bruto.Tudo.LongLength);
                Marshal.Copy(bruto.Tudo, 0, Pele.Inicio(nativo.Pointer), bruto.Tudo.Length);
                t.LoadRawTextureData(nativo);
                GC.KeepAlive(nativo);
                // No mip regeneration, since the chain is already supplied; non-readable textures
                // drop their CPU copy.
                t.Apply(false, !legivel);
                if (subidas++ == 0) Plugin.Registro.LogInfo("texturas: decodificadas em segundo plano (so a subida fica no quadro)");
                return t;
            }
            catch (Exception e)
            {
                UnityEngine.Object.Destroy(t);
                if (avisosBruto++ < 5) Plugin.Registro.LogWarning("texturas: subida: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// subidas makes the first upload log once; avisosBruto caps decode and upload warnings at
        /// five; avisosDec caps sweep messages at five.
        /// </summary>
        private static int subidas, avisosBruto, avisosDec;
        private static readonly ConditionalWeakTable<byte[], Texture2D> decSrgb = new ConditionalWeakTable<byte[], Texture2D>();
        private static readonly ConditionalWeakTable<byte[], Texture2D> decLinear = new ConditionalWeakTable<byte[], Texture2D>();
        // texturas decodificadas e o png que as originou: o Varrer destroi as cujo png
        // ja foi coletado e limpa o relevo de materiais que sairam de cena.
        private static readonly List<(WeakReference<byte[]> png, Texture2D tex)> decodificadas = new List<(WeakReference<byte[]>, Texture2D)>();

        /// <summary>
        /// Prints each channel with two decimals, or "?" when there is no colour.
        /// </summary>
        private static string Fmt(Color? c) { return c.HasValue ? "(" + c.Value.r.ToString("0.00") + ", " + c.Value.g.ToString("0.00") + ", " + c.Value.b.ToString("0.00") + ", " + c.Value.a.ToString("0.00") + ")" : "?"; }

        internal static void Varrer()
        {
            int v = 0;
            // Walks backwards so RemoveAt does not skip the element after a removal.
            for (int i = decodificadas.Count - 1; i >= 0; i--)
                if (!decodificadas[i].png.TryGetTarget(out _))
                {
                    if (decodificadas[i].tex != null) { UnityEngine.Object.Destroy(decodificadas[i].tex); v++; }
                    decodificadas.RemoveAt(i);
                }
            if (v > 0 && avisosDec++ < 5)
                Plugin.Registro.LogInfo("texturas: " + v + " de pacotes que sairam destruidas (" + decodificadas.Count + " vivas)");
            if (NormalDe.Count > 0)
            {
                List<Material> mortos = null;
                // Destroyed keys are collected first, because removing from a dictionary while
                // enumerating it throws; the list is only allocated when needed.
                foreach (Material m in NormalDe.Keys) if (m == null) (mortos ?? (mortos = new List<Material>())).Add(m);
                if (mortos != null) foreach (Material m in mortos) NormalDe.Remove(m);
            }
            // materiais de teste destruidos saem dos vivos
            Couro.Vivos.RemoveAll(m => m == null);
            Tecido.Vivos.RemoveAll(m => m == null);
        }
        // 4 ossos por vertice nas pecas do FC
        internal static void QuatroOssos(SkinnedMeshRenderer smr)
        {
            try
            {
                smr.quality = SkinQuality.Bone4;
                if (!qualidadeLogada)
                {
                    qualidadeLogada = true;
                    Plugin.Registro.LogInfo("pesos: qualidade do jogo " + QualitySettings.skinWeights + "; as pecas do FC usam 4 ossos por ponto");
                }
            }
            catch (Exception e)
            {
                if (!qualidadeLogada) { qualidadeLogada = true; Plugin.Registro.LogWarning("pesos: 4 ossos: " + e.Message); }
            }
        }
        private static bool qualidadeLogada;
    }
}

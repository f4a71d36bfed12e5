/*
 * Reads a zip package into a Pacote. info.txt supplies key=value settings, cor.png and the
 * parte_N.bin meshes are required, and every other image or binary block is optional and stays
 * null when absent. Ler parses info first and then fills fields in a fixed sequence, passing
 * binary blocks to LerAncoras, LerDoisUv and LerBin, which each check a four-byte tag and the
 * lengths before copying. An optional block with a wrong tag or size is ignored, while a bad mesh
 * part, a missing required entry or an unparsable number throws out of Ler.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ManagerSuite
{
    internal class Pacote
    {
        public string Peca, Origem;
        public byte[] Png;
        public byte[] Cinza;
        public byte[] Nrm;
        public byte[] Mos;
        public bool TemRefCalca;
        public bool EspacoFm;
        public bool CorpoInteiro;
        public float BarraY, CinturaY, CentroZ, LarguraX;
        public byte[] Esticada;
        public byte[] Crao;
        public byte[] Colorizada;
        public byte[] NrmCartoes, MosCartoes;
        public bool Tingir;
        public byte[] Raiz;
        /// <summary>
        /// -1 marks the value as absent and stays -1 when touca_tri is missing; RaizTri, TranspTri,
        /// PeleTri and the atlas origin use the same convention.
        /// </summary>
        public int ToucaTri = -1;
        public byte[] Miniatura;
        public Vector2[] Uv0, Uv1;
        public float[] SombraV;
        public byte[] FiosCor, FiosCoeff, FiosNrm;
        public Vector3 VariaFio;
        public bool CabecaFc;
        public bool MaosPeca;
        public bool BracosPele;
        public int[] EncTri;
        public float[] EncPeso, EncDesl, EncNormal;
        public Vector3[] CabecaBase;
        public string Solta;
        public bool TemPele2;
        public Vector2 Pele2Uv;
        public int Pele2Dx, Pele2Dy;
        public Vector3 CorPele2;
        public float Pele2Limiar;
        public float ForaDoTronco;
        public int AncK;
        public int[] AncTri;
        public float[] AncEncPeso, AncDesl, AncPeso;
        public Vector3[] AncRef;
        public Matrix4x4[] BindRef;
        public float MediaFios = -1f;
        public float TintaNeutra = 128f;
        /// <summary>
        /// Ler clamps cor_reducao to at least 1, so this field is never below 1.
        /// </summary>
        public int CorReducao = 1;
        public int PeleTri = -1;
        /// <summary>
        /// Ler clamps recuo_pele into 0..1.
        /// </summary>
        public float RecuoPele = 1f;
        public Vector3 CorPele = new Vector3(0.4f, 0.2f, 0.14f);
        public Vector3 CorMedia = new Vector3(0.5f, 0.5f, 0.5f);
        public readonly Dictionary<string, float> Lados = new Dictionary<string, float>();
        public readonly Dictionary<string, Vector3[]> Bracos = new Dictionary<string, Vector3[]>();
        public readonly List<Parte> Partes = new List<Parte>();
        public int RaizTri = -1;
        public int TranspTri = -1;
        public int AtlasCol0 = -1, AtlasLin0 = -1;

        /// <summary>
        /// Holds one mesh part read from parte_N.bin; Idx and Peso hold four bone slots per vertex,
        /// so each array is four times the vertex count.
        /// </summary>
        internal class Parte
        {
            public string Nome;
            public Vector3[] Pos, Normal;
            public Vector2[] Uv;
            public int[] Tri;
            public string[] Ossos;
            public byte[] Idx;
            public float[] Peso;
            public Vector3 Ancora, Tamanho;
            public int Frente;
        }

        /// <summary>
        /// Every entry is copied into byte arrays before the archive is disposed, so the returned
        /// Pacote does not depend on the open zip.
        /// </summary>
        internal static Pacote Ler(string caminho)
        {
            Pacote p = new Pacote();
            using (ZipArchive zip = ZipFile.OpenRead(caminho))
            {
                Dictionary<string, string> info = new Dictionary<string, string>();
                using (StreamReader r = new StreamReader(zip.GetEntry("info.txt").Open(), Encoding.UTF8))
                {
                    string ln;
                    while ((ln = r.ReadLine()) != null)
                    {
                        // Only the first '=' splits the line, so "a = b=c" gives key "a" and value
                        // "b=c". Lines with no '=' or a leading '=' are skipped, and a repeated
                        // key keeps its last value.
                        int i = ln.IndexOf('=');
                        if (i > 0) info[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                    }
                }
                // TryGetValue leaves the field null when the key is missing.
                info.TryGetValue("peca", out p.Peca);
                info.TryGetValue("origem", out p.Origem);
                p.EspacoFm = info.TryGetValue("espaco", out string esp) && esp == "fm";
                // CorpoInteiro and CabecaFc can only be true when espaco is fm.
                p.CorpoInteiro = p.EspacoFm && info.TryGetValue("corpo", out string cpe) && cpe == "inteiro";
                p.BracosPele = info.TryGetValue("bracos", out string brp) && brp == "pele";
                p.MaosPeca = info.TryGetValue("maos", out string mao) && mao == "peca";
                p.CabecaFc = p.EspacoFm && info.TryGetValue("cabeca", out string cab) && cab == "fc";
                if (info.TryGetValue("lados", out string lstr))
                    foreach (string pr in lstr.Split(';'))
                    {
                        string[] p2 = pr.Split(':');
                        // Entries not of the form name:value are skipped, but a non-numeric value
                        // throws out of Ler.
                        if (p2.Length == 2) p.Lados[p2[0]] = F(p2[1]);
                    }
                {
                    using MemoryStream ms = new MemoryStream();
                    // GetEntry returns null for a missing cor.png and Open then throws, so this
                    // entry is required, unlike those read through LerEntrada.
                    using (Stream s = zip.GetEntry("cor.png").Open()) s.CopyTo(ms);
                    p.Png = ms.ToArray();
                }
                byte[] br = LerEntrada(zip, "bind_ref.bin");
                // The block is a 32-bit count followed by count×64 bytes, 16 floats per matrix.
                // The long product keeps a huge count from overflowing the check. For example,
                // nm=2 needs at least 132 bytes, and trailing bytes are allowed.
                if (br != null && br.Length >= 4 &&
                    BitConverter.ToInt32(br, 0) is int nm && nm >= 0 && br.Length >= 4 + (long)nm * 64)
                {
                    // matrizes 4x4 de referencia dos ossos, linha a linha
                    p.BindRef = new Matrix4x4[nm];
                    for (int k = 0; k < nm; k++)
                    {
                        Matrix4x4 m = default;
                        for (int lin = 0; lin < 4; lin++)
                            for (int col = 0; col < 4; col++)
                                m[lin, col] = BitConverter.ToSingle(br, 4 + (k * 16 + lin * 4 + col) * 4);
                        p.BindRef[k] = m;
                    }
                }
                p.Cinza = LerEntrada(zip, "cinza.png");
                p.Nrm = LerEntrada(zip, "nrm.png");
                p.Mos = LerEntrada(zip, "mos.png");
                p.Esticada = LerEntrada(zip, "esticada.png");
                p.Crao = LerEntrada(zip, "crao.png");
                p.Colorizada = LerEntrada(zip, "colorizada.png");
                p.NrmCartoes = LerEntrada(zip, "cartoes_nrm.png");
                p.MosCartoes = LerEntrada(zip, "cartoes_mos.png");
                info.TryGetValue("touca_tri", out string tt);
                // int.Parse throws on a non-integer value, which aborts the whole read.
                if (tt != null) p.ToucaTri = int.Parse(tt, CultureInfo.InvariantCulture);
                info.TryGetValue("raiz_tri", out string rt);
                if (rt != null) p.RaizTri = int.Parse(rt, CultureInfo.InvariantCulture);
                p.Tingir = info.TryGetValue("tingir", out string tg) && tg == "1";
                if (info.TryGetValue("tinta_neutra", out string tn)) p.TintaNeutra = F(tn);
                if (info.TryGetValue("media_fios", out string mf)) p.MediaFios = F(mf);
                byte[] enc = LerEntrada(zip, "encaixe.bin");
                // The block is "ENC", a variant byte, a 32-bit count n, then arrays of n×3 ints or
                // floats of 12·n bytes each.
                if (enc != null && enc.Length >= 8 && enc[0] == 'E' && enc[1] == 'N' && enc[2] == 'C')
                {
                    if (enc[3] == 'X' || enc[3] == '2')   // 2: com normal
                    {
                        int n = BitConverter.ToInt32(enc, 4);
                        bool wn = enc[3] == '2';
                        // The size must match exactly: 8 + n·36 bytes, or 8 + n·48 when variant
                        // '2' adds normals. For example, n=10 with normals needs 488 bytes. On any
                        // mismatch the Enc fields stay null.
                        if (n >= 0 && enc.Length == 8 + (long)n * (wn ? 48 : 36))
                        {
                            p.EncTri = new int[n * 3]; p.EncPeso = new float[n * 3]; p.EncDesl = new float[n * 3];
                            // The arrays lie back to back: indices at 8, weights at 8+n·12,
                            // offsets at 8+n·24 and normals at 8+n·36.
                            Buffer.BlockCopy(enc, 8, p.EncTri, 0, n * 12);
                            Buffer.BlockCopy(enc, 8 + n * 12, p.EncPeso, 0, n * 12);
                            Buffer.BlockCopy(enc, 8 + n * 24, p.EncDesl, 0, n * 12);
                            if (wn) { p.EncNormal = new float[n * 3]; Buffer.BlockCopy(enc, 8 + n * 36, p.EncNormal, 0, n * 12); }
                        }
                    }
                }
                byte[] cb = LerEntrada(zip, "cabeca_base.bin");
                if (cb != null && cb.Length >= 8 && cb[0] == 'C' && cb[1] == 'B' && cb[2] == 'A' && cb[3] == 'S')
                {
                    int nB = BitConverter.ToInt32(cb, 4);
                    // The length must be exactly 8 + nB·12, one Vector3 per entry.
                    if (nB >= 0 && cb.Length == 8 + (long)nB * 12) p.CabecaBase = Rapido.Vetores3(cb, 8, nB);
                }
                info.TryGetValue("transp_tri", out string ttp);
                if (ttp != null) p.TranspTri = int.Parse(ttp, CultureInfo.InvariantCulture);
                info.TryGetValue("solta", out p.Solta);
                if (info.TryGetValue("atlas_origem", out string ao))
                {
                    string[] a = ao.Split(',');
                    // Both parts must parse, or neither atlas field is set and both stay -1.
                    if (a.Length == 2 && int.TryParse(a[0], out int ac) && int.TryParse(a[1], out int al))
                    { p.AtlasCol0 = ac; p.AtlasLin0 = al; }
                }
                if (info.TryGetValue("cor_reducao", out string crd) &&
                    int.TryParse(crd, NumberStyles.Integer, CultureInfo.InvariantCulture, out int red))
                    p.CorReducao = Math.Max(1, red);
                if (info.TryGetValue("pele_tri", out string pt)) p.PeleTri = int.Parse(pt, CultureInfo.InvariantCulture);
                // F throws on invalid text; valid values are clamped into 0..1.
                if (info.TryGetValue("recuo_pele", out string rpp)) p.RecuoPele = Math.Clamp(F(rpp), 0f, 1f);
                if (info.TryGetValue("cor_pele", out string cp))
                {
                    string[] a = cp.Split(',');
                    // Fewer than three comma-separated parts throws IndexOutOfRangeException and
                    // aborts the read.
                    p.CorPele = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                }
                if (info.TryGetValue("pele2_uv", out string pu) && info.TryGetValue("pele2_px", out string pp) &&
                    info.TryGetValue("cor_pele2", out string cp2) && info.TryGetValue("pele2_limiar", out string pl))
                {
                    // Unlike the other keys, a malformed pele2 group is caught here. TemPele2
                    // becomes true only after all four values parse, so earlier fields may keep
                    // partial values while TemPele2 is false.
                    try
                    {
                        string[] a = pu.Split(','), b = pp.Split(','), c = cp2.Split(',');
                        p.Pele2Uv = new Vector2(F(a[0]), F(a[1]));
                        p.Pele2Dx = int.Parse(b[0], CultureInfo.InvariantCulture);
                        p.Pele2Dy = int.Parse(b[1], CultureInfo.InvariantCulture);
                        p.CorPele2 = new Vector3(F(c[0]), F(c[1]), F(c[2]));
                        p.Pele2Limiar = F(pl);
                        p.TemPele2 = true;
                    }
                    catch (Exception) { p.TemPele2 = false; }
                }
                // The value is clamped into 0..30.
                if (info.TryGetValue("fora_do_tronco", out string fdt)) p.ForaDoTronco = Rapido.Clamp(F(fdt), 0f, 30f);
                // When ancoras.bin is absent, LerAncoras receives null and returns without
                // changing anything.
                LerAncoras(LerEntrada(zip, "ancoras.bin"), p);
                p.Raiz = LerEntrada(zip, "raiz.png");
                LerDoisUv(zip, info, p);

                p.Miniatura = LerEntrada(zip, "miniatura.png");
                if (info.TryGetValue("cor_media", out string cm))
                {
                    string[] c = cm.Split(',');
                    p.CorMedia = new Vector3(F(c[0]), F(c[1]), F(c[2]));
                }
                if (info.TryGetValue("ref_calca", out string rc))
                    foreach (string pr in rc.Split(';'))
                    {
                        string[] p2 = pr.Split(':');
                        switch (p2[0])
                        {
                            case "barra_y": p.BarraY = F(p2[1]); break;
                            case "cintura_y": p.CinturaY = F(p2[1]); break;
                            case "centro_z": p.CentroZ = F(p2[1]); break;
                            case "largura_x": p.LarguraX = F(p2[1]); break;
                        }
                        // TemRefCalca is set for any entry, even one with an unknown name. A known
                        // name without ':' throws at p2[1].
                        p.TemRefCalca = true;
                    }
                foreach (string lado in new[] { "pos", "neg" })
                    if (info.TryGetValue("braco_" + lado, out string bl))
                    {
                        string[] t = bl.Split(';');
                        // The value expects two ';'-separated items; from each, the text after the
                        // first ':' is parsed as a comma-separated Vector3.
                        p.Bracos[lado] = new[] { V3(t[0].Split(':')[1]), V3(t[1].Split(':')[1]) };
                    }
                // A missing "partes" key throws KeyNotFoundException, and every index below it
                // needs both a parte_i.bin entry and a parte_i info key.
                int np = int.Parse(info["partes"], CultureInfo.InvariantCulture);
                for (int i = 0; i < np; i++)
                {
                    Parte part = new Parte { Nome = "parte_" + i };
                    byte[] bin;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (Stream s = zip.GetEntry($"parte_{i}.bin").Open()) s.CopyTo(ms);
                        bin = ms.ToArray();
                    }
                    LerBin(bin, part);
                    // parte_i holds ';'-separated name:value settings, and unknown names are
                    // ignored.
                    foreach (string pr in info[$"parte_{i}"].Split(';'))
                    {
                        string[] p2 = pr.Split(':');
                        switch (p2[0])
                        {
                            case "ancora": part.Ancora = V3(p2[1]); break;
                            case "tamanho": part.Tamanho = V3(p2[1]); break;
                            case "frente": part.Frente = int.Parse(p2[1], CultureInfo.InvariantCulture); break;
                        }
                    }
                    p.Partes.Add(part);
                }
            }
            return p;
        }

        // ancoras por triangulo: bloco de encaixe, referencias e pesos por canal
        static void LerAncoras(byte[] b, Pacote p)
        {
            // The layout is "ANC1", k, n, an embedded block of n bytes, k reference Vector3s, a
            // 32-bit q, then q·k floats. Any mismatch returns and leaves the Anc fields untouched.
            if (b == null || b.Length < 12 || b[0] != 'A' || b[1] != 'N' || b[2] != 'C' || b[3] != '1') return;
            int k = BitConverter.ToInt32(b, 4), n = BitConverter.ToInt32(b, 8);
            // k must be in 1..16 and n must equal 8 + k·48, the shape of an encaixe '2' block with
            // k entries. For example, k=2 gives n=104, and the buffer must hold at least
            // 12+104+24+4 = 144 bytes.
            if (k <= 0 || k > 16 || n != 8 + k * 48 || b.Length < 12 + n + k * 12 + 4) return;
            int o = 12;
            // Only the first and fourth tag bytes of the embedded block are checked, along with
            // its count, which must equal k.
            if (b[o] != 'E' || b[o + 3] != '2' || BitConverter.ToInt32(b, o + 4) != k) return;
            int[] tri = new int[k * 3]; float[] enc = new float[k * 3], des = new float[k * 3];
            Buffer.BlockCopy(b, o + 8, tri, 0, k * 12); Buffer.BlockCopy(b, o + 8 + k * 12, enc, 0, k * 12);
            // Only three of the embedded block's arrays are copied; advancing o by n skips the
            // fourth array, which starts at o+8+k·36.
            Buffer.BlockCopy(b, o + 8 + k * 24, des, 0, k * 12); o += n;
            Vector3[] rf = new Vector3[k];
            for (int i = 0; i < k; i++)
            {
                rf[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8));
                o += 12;
            }
            int q = BitConverter.ToInt32(b, o); o += 4;
            // The length must end exactly after q·k floats. For example, k=2 and q=3 gives 24
            // bytes of weights; q=0 yields an empty AncPeso.
            if (q < 0 || b.Length != o + (long)q * k * 4) return;
            float[] pw = new float[q * k];
            Buffer.BlockCopy(b, o, pw, 0, pw.Length * 4);
            // All fields are assigned together only after every check passes, so AncK > 0 implies
            // the arrays are set.
            p.AncK = k; p.AncTri = tri; p.AncEncPeso = enc; p.AncDesl = des; p.AncRef = rf; p.AncPeso = pw;
        }

        /// <summary>
        /// Returns null for an absent entry; this is how every optional part of the package is
        /// read.
        /// </summary>
        static byte[] LerEntrada(ZipArchive zip, string nome)
        {
            ZipArchiveEntry e = zip.GetEntry(nome);
            if (e == null) return null;
            using MemoryStream ms = new MemoryStream();
            using (Stream s = e.Open()) s.CopyTo(ms);
            return ms.ToArray();
        }

        // mapa duplo de coordenadas + fios tratados
        static void LerDoisUv(ZipArchive zip, Dictionary<string, string> info, Pacote p)
        {
            // Runs only when dois_uv=1. fios_uv.bin, fios_cor.jpg and fios_coeff.png must all
            // exist, while fios_nrm.jpg may be null.
            if (!info.TryGetValue("dois_uv", out string du) || du != "1") return;
            try
            {
                byte[] uvb = LerEntrada(zip, "fios_uv.bin");
                byte[] fc = LerEntrada(zip, "fios_cor.jpg");
                byte[] fk = LerEntrada(zip, "fios_coeff.png");
                if (uvb == null || fc == null || fk == null || uvb.Length < 8 || uvb[0] != 'F' || uvb[1] != 'U' || uvb[2] != 'V' || uvb[3] != '1') return;
                int n = BitConverter.ToInt32(uvb, 4);
                // Each vertex takes 20 bytes: a Vector2 in the first map, a Vector2 in the second
                // map, and one float, stored as three consecutive arrays. For example, n=100 needs
                // exactly 2008 bytes.
                if (n <= 0 || uvb.Length != 8 + (long)n * 20) return;
                float[] sombra = new float[n];
                int o = 8;
                Vector2[] u0 = Rapido.Vetores2(uvb, o, n); o += n * 8;
                Vector2[] u1 = Rapido.Vetores2(uvb, o, n); o += n * 8;
                Buffer.BlockCopy(uvb, o, sombra, 0, n * 4);
                // This default is kept when varia_fio is absent or does not have exactly three
                // parts.
                Vector3 vf = new Vector3(0f, 0.5f, 0.2f);
                if (info.TryGetValue("varia_fio", out string vr))
                {
                    string[] a = vr.Split(',');
                    if (a.Length == 3) vf = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                }
                // Fields are assigned only after all parsing succeeds, and the catch clears them,
                // so the fios data is either complete or null.
                p.Uv0 = u0; p.Uv1 = u1; p.SombraV = sombra;
                p.FiosCor = fc; p.FiosCoeff = fk;
                p.FiosNrm = LerEntrada(zip, "fios_nrm.jpg");
                p.VariaFio = vf;
            }
            catch (Exception) { p.Uv0 = null; p.Uv1 = null; p.SombraV = null; p.FiosCor = null; p.FiosCoeff = null; p.FiosNrm = null; }
        }

        /// <summary>
        /// Parses "x,y,z" with the invariant culture; fewer than three parts throws.
        /// </summary>
        static Vector3 V3(string s)
        {
            string[] a = s.Split(',');
            return new Vector3(F(a[0]), F(a[1]), F(a[2]));
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same on every system locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static void LerBin(byte[] d, Parte p)
        {
            // Unlike the optional blocks, a malformed mesh throws, and the exception propagates
            // out of Ler.
            if (d.Length < 16 || d[0] != 'F' || d[1] != 'M' || d[2] != 'C' || d[3] != 'L')
                throw new InvalidDataException("bin invalido");
            int o = 4;
            int n = BitConverter.ToInt32(d, o); o += 4;
            int t = BitConverter.ToInt32(d, o); o += 4;
            int nb = BitConverter.ToInt32(d, o); o += 4;
            // The bone count is checked before allocating. Each name is one length byte followed
            // by that many ASCII bytes, and a name running past the end throws from GetString.
            if (nb < 0 || nb > d.Length - o) throw new InvalidDataException($"bin com {nb} ossos em {d.Length} bytes");
            p.Ossos = new string[nb];
            for (int i = 0; i < nb; i++)
            {
                int len = d[o++];
                p.Ossos[i] = Encoding.ASCII.GetString(d, o, len);
                o += len;
            }
            // Each vertex takes 52 bytes: position 12, normal 12, uv 8, four index bytes and four
            // weight floats 16. Each triangle takes 12 bytes. For example, n=100 and t=50 with
            // o=40 needs 40+5200+600 = 5840 bytes.
            long esp = (long)o + (long)n * 52 + (long)t * 12;
            if (n < 0 || t < 0 || esp > d.Length) throw new InvalidDataException($"bin curto ({d.Length} de {esp} bytes)");
            p.Pos = Rapido.Vetores3(d, o, n); o += n * 12;
            p.Normal = Rapido.Vetores3(d, o, n); o += n * 12;
            p.Uv = Rapido.Vetores2(d, o, n); o += n * 8;
            p.Tri = new int[t * 3];
            // Triangles are raw int32 values, three per triangle.
            Buffer.BlockCopy(d, o, p.Tri, 0, p.Tri.Length * 4); o += p.Tri.Length * 4;
            p.Idx = new byte[n * 4];
            Buffer.BlockCopy(d, o, p.Idx, 0, p.Idx.Length); o += p.Idx.Length;
            p.Peso = new float[n * 4];
            Buffer.BlockCopy(d, o, p.Peso, 0, p.Peso.Length * 4); o += p.Peso.Length * 4;
        }
    }
}

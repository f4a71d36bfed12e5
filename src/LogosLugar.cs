/*
 * Projects a mesh's vertices and normals into per-vertex coordinates for up to three kit logos,
 * using bone positions from a lookup callback. Coordenadas builds a ground-plane frame from two
 * side bones and uses a sample of normals to choose which perpendicular is the front. It then
 * takes a placement from the per-club table or a shirt or shorts default, adjusts each logo's
 * rectangle by the caller's size, height and side arrays, and maps every vertex into that
 * rectangle. IdFc supplies the club key for the table lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ManagerSuite
{
    // Onde cada logo do uniforme fica no corpo: o escudo e a marca em lados opostos do peito, o patrocinador no meio, mais abaixo (ou no calção). As posições vêm dos ossos do próprio personagem, e o que o jogador escolhe no editor de logos é ajustado em cima delas.
    internal static class LogosLugar
    {
        /// <summary>
        /// These indices are shared by the usar, tamanho, altura and lado arrays, by the returned
        /// arrays and by Nomes, so each of those needs at least three entries.
        /// </summary>
        internal const int Escudo = 0, Marca = 1, Patro = 2;

        // Escala do logo quando o tamanho escolhido é 100
        internal const float Maior = 1.3f;
        // A marca é menor que o escudo
        internal const float MarcaFator = 0.65f;

        // O patrocinador da camisa: largura em fração do corpo, proporção largura/altura e quanto fica abaixo do escudo
        internal const float PatroLargura = 0.62f, PatroProporcao = 2.5f, PatroAbaixo = 0.17f;
        // O do calção: largura em fração do corpo e quanto fica acima da posição padrão
        internal const float PatroCalcaLargura = 0.42f, PatroCalcaAcima = 0.28f;
        internal const float Longe = -4f;

        private static Vector3 V3(float x, float y, float z) => new() { x = x, y = y, z = z };

        // Uma linha pode ser ID·Nome: devolve o ID numérico depois do último '·', ou null se não for só dígitos
        internal static string IdFc(string texto)
        {
            if (texto == null) return null;
            int p = texto.LastIndexOf('·');
            // Without a '·' the whole trimmed text is checked, so "Club·200021" gives "200021" and
            // "Club·12a" gives null.
            string id = (p >= 0 ? texto.Substring(p + 1) : texto).Trim();
            return id.All(char.IsDigit) ? id : null;
        }

        // As três coordenadas (escudo, marca, patrocinador) de cada vértice: x e y dentro do logo, z = 1 quando o vértice está na frente. usar diz quais logos entram; null quando nenhum entra ou faltam os ossos
        internal static Vector3[][] Coordenadas(Vector3[] v, Vector3[] n, int proprios, Func<string, Vector3?> osso, string idFc, bool calca, bool[] usar, float[] tamanho, float[] altura, float[] lado, StringBuilder log)
        {
            if (!usar.Any(x => x)) return null;
            var bracoEsq = osso("Character_LeftArm"); var bracoDir = osso("Character_RightArm"); var pescoco = osso("Character_Neck");
            var l = osso("Character_LeftUpLeg"); var r = osso("Character_RightUpLeg");
            var lb = osso("Character_LeftLeg"); var rb = osso("Character_RightLeg");
            if (l == null || r == null || (calca ? lb == null || rb == null : bracoEsq == null || bracoDir == null || pescoco == null)) { log?.AppendLine("  logos: ossos do FM nao encontrados"); return null; }
            Vector3 ladoEsq, ladoDir; float cy, yalvo;
            // Heights run from cy to yalvo: from the lower legs to the hips for shorts, and from
            // the hips to the neck for the shirt.
            if (calca) { ladoEsq = l.Value; ladoDir = r.Value; cy = (lb.Value.y + rb.Value.y) * 0.5f; yalvo = (l.Value.y + r.Value.y) * 0.5f; }
            else { ladoEsq = bracoEsq.Value; ladoDir = bracoDir.Value; cy = (l.Value.y + r.Value.y) * 0.5f; yalvo = pescoco.Value.y; }
            float dx = ladoEsq.x - ladoDir.x, dz = ladoEsq.z - ladoDir.z, largura = MathF.Sqrt(dx * dx + dz * dz);
            if (largura < 0.05f) { log?.AppendLine("  logos: largura do corpo invalida"); return null; }
            // (dx, dz) is now the unit side-to-side direction and (px, pz) the perpendicular that
            // serves as the facing direction. The 0.05 check above keeps this division away from a
            // near-zero width.
            dx /= largura; dz /= largura; float px = dz, pz = -dx;
            float cx = (ladoEsq.x + ladoDir.x) * 0.5f, cz = (ladoEsq.z + ladoDir.z) * 0.5f;
            // Qual dos lados é o da frente muda de modelo para modelo: decide pelas normais de uma amostra dos vértices
            double contatras = 0;
            // Each seventh vertex adds its side along p, as a sign, times its normal's component
            // along p. A negative total flips p.
            // Only the first proprios vote: the inner copies with flipped normals that
            // Tenis.LadoDeDentro appends after them would cancel them.
            for (int t = 0; t < proprios; t += 7) contatras += Math.Sign((v[t].x - cx) * px + (v[t].z - cz) * pz) * (n[t].x * px + n[t].z * pz);
            if (contatras < 0) { px = -px; pz = -pz; }
            // Clubes com posição própria; os IDs que começam com 4 ficam no padrão
            var pad = calca ? PadraoCalca : idFc != null && Fc.TryGetValue(idFc, out var fc) && !idFc.StartsWith("4") ? fc : PadraoCima;
            var coords = new Vector3[3][];
            for (int i = 0; i < 3; i++)
            {
                if (!usar[i]) continue;
                float a, top, lx, ly;
                // a is measured in half-widths from the centre: 1 lands on ladoEsq's bone and
                // negative values move toward ladoDir, so the mark mirrors the crest.
                if (i == Escudo) { a = pad.Item1; top = pad.Item2; ly = lx = pad.Item3 * largura; }
                else if (i == Marca) { a = -pad.Item1; top = pad.Item2; ly = lx = pad.Item3 * MarcaFator * largura; }
                else if (calca) { a = pad.Item1; top = pad.Item2 + PatroCalcaAcima; lx = PatroCalcaLargura * largura; ly = lx / PatroProporcao; }
                else { a = 0; top = pad.Item2 - PatroAbaixo; lx = PatroLargura * largura; ly = lx / PatroProporcao; }
                // At size 100 on a 0.40 m body, the default crest is 0.22 × 0.40 = 0.088, times
                // 1.3, about 0.114 m.
                float fator = tamanho[i] / 100f * Maior;
                lx *= fator; ly *= fator;
                // lado and altura are divided by 1000, which matches the log's conversion between
                // metres and millimetres.
                float off = a * largura * 0.5f + lado[i] / 1000f;
                float ox = cx + dx * off, oz = cz + dz * off;
                // The shirt default top of 0.80 places the logo 80% of the way from the hips to
                // the neck.
                float oy = cy + top * (yalvo - cy) + altura[i] / 1000f;
                var uv = new Vector3[v.Length]; int inside = 0;
                for (int k = 0; k < v.Length; k++)
                {
                    float ux = v[k].x - ox, yy = v[k].y - oy, zz = v[k].z - oz;
                    // Values from 0 to 1 fall inside the rectangle centred on (ox, oy, oz). x
                    // follows the side-to-side axis and y is world height.
                    float xLogo = (ux * dx + zz * dz) / lx + 0.5f, yLogo = yy / ly + 0.5f;
                    // A vertex needs a normal that points no more than slightly backward and must
                    // lie on the front half. A back vertex gets z = 0 even when it falls inside
                    // the rectangle.
                    bool front = (n[k].x * px + n[k].z * pz > -0.15f) && ((v[k].x - cx) * px + (v[k].z - cz) * pz) > 0f;
                    uv[k] = V3(xLogo, yLogo, front ? 1f : 0f);
                    if (front && xLogo >= 0 && xLogo <= 1 && yLogo >= 0 && yLogo <= 1) inside++;
                }
                coords[i] = uv;
                log?.AppendLine($"  logos: {Nomes[i]} em ({a:+0.00;-0.00}, {top:0.00}) {lx * 1000:0}x{ly * 1000:0} mm, {inside} pontos dentro");
            }
            // Entries for logos that are switched off stay null.
            return coords;
        }

        /// <summary>
        /// Log names, in the order of the Escudo, Marca and Patro indices.
        /// </summary>
        internal static readonly string[] Nomes = { "crest", "supplier", "sponsor" };
        private static readonly Dictionary<string, (float, float, float)> Fc = new()
        {   // Posição do escudo por clube: deslocamento lateral, altura e largura, em fração do corpo
            ["200021"] = (0.684f, 0.762f, 0.228f),
            ["200068"] = (0.701f, 0.758f, 0.220f),
            ["200071"] = (0.744f, 0.689f, 0.217f),
            ["200087"] = (0.620f, 0.819f, 0.231f),
            ["200091"] = (0.489f, 0.831f, 0.220f),
            ["200098"] = (0.565f, 0.865f, 0.236f),
            ["122080"] = (0.478f, 0.797f, 0.198f),
            ["122081"] = (0.535f, 0.814f, 0.217f),
            ["122082"] = (0.589f, 0.802f, 0.216f),
            ["122083"] = (0.596f, 0.844f, 0.195f),
            ["122084"] = (0.526f, 0.873f, 0.213f),
            ["400073"] = (1.000f, 0.915f, 0.309f),
            ["422080"] = (-1.165f, 0.740f, 0.364f),
        };
        // Posições padrão da camisa e do calção
        private static readonly (float, float, float) PadraoCima = (0.58f, 0.80f, 0.22f);
        /// <summary>
        /// For shorts, a = 1.35 places the logo past the upper-leg bone on ladoEsq's side.
        /// </summary>
        private static readonly (float, float, float) PadraoCalca = (1.35f, 0.60f, 0.31f);
    }
}

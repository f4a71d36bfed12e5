/*
 * Turns the loaded data into per-morph weights and applies them to vertex positions and UVs. Pesos
 * comes first and builds a weight array of length nmorf. Deformar and Uv take that array along
 * with base positions or UV0 of exactly Nv vertices and return new arrays. They return null when
 * no data is loaded or the sizes don't match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ManagerSuite
{
    internal static partial class Cranium
    {
        // pesos finais do rosto: preset do rosto, presets escolhidos por regiao (grade_<regiao>.txt) e sliders somados;
        // cada peso limitado a -1..1
        internal static float[] Pesos(string rosto, IDictionary<string, string> regioes, Func<string, float> valor, StringBuilder texto, StringBuilder brutos = null)
        {
            // An unknown face or unloaded data gives null; otherwise weights start at zero and the
            // face preset writes its values.
            if (!valido || !presets.TryGetValue(rosto, out var pr)) return null;
            var w = new float[nmorf];
            for (int k = 0; k < pr.idx.Length; k++) w[pr.idx[k]] = pr.pes[k];
            // Region presets assign rather than add, in Regioes order, so later regions win on
            // shared indices; the chosen key must be in that region's grid.
            foreach (string regiao in Regioes)
            {
                if (regioes == null || !regioes.TryGetValue(regiao, out string chave) || chave == null
                    || !Grade(regiao).Exists(b => b.chave == chave) || !presets.TryGetValue(chave, out var outro)) continue;
                for (int k = 0; k < outro.idx.Length; k++) w[outro.idx[k]] = outro.pes[k]; // as pecas sobrepostas mandam onde a regiao as escolheu
            }
            var conhecidos = new Dictionary<string, float>();
            foreach ((string chave, int sinal, int[] idx, float[] pes) in sliders)
            {
                // Each key's normalized value is cached, so valor is called only once even when
                // several lines share the key.
                if (!conhecidos.TryGetValue(chave, out float n))
                {
                    float bruto = float.NaN;
                    // An exception from valor is treated like NaN, so that key contributes
                    // nothing.
                    try { bruto = valor(chave); } catch (Exception) { }
                    if (!float.IsFinite(bruto)) { brutos?.Append(chave).Append("=NaN "); conhecidos[chave] = n = 0f; continue; }
                    if (bruto != 0f) brutos?.Append(chave).Append('=').Append(bruto.ToString("R", CultureInfo.InvariantCulture)).Append(' ');
                    float e = escalas.TryGetValue(chave, out float ce) ? ce : escala;
                    // Example: raw 37 with scale 100 gives 0.37, and raw 250 clamps to 1; the
                    // result is rounded to three decimals.
                    n = MathF.Round(Rapido.Clamp(bruto / e, -1f, 1f) * 1000f) / 1000f;
                    if (Math.Abs(n) < 0.0001f) n = 0f; else texto?.Append(chave).Append('=').Append(n.ToString("0.###", CultureInfo.InvariantCulture)).Append(' ');
                    conhecidos[chave] = n;
                }
                if (n == 0f) continue;
                float peso;
                if (sinal == 0) peso = n;
                else { if ((sinal > 0) != (n > 0f)) continue; peso = Math.Abs(n); } // chave ativa rege com abs(n)
                for (int k = 0; k < idx.Length; k++) w[idx[k]] += pes[k] * peso; // aditivo
            }
            int saturados = 0;
            // Presets plus sliders can exceed the range, so each weight is clamped at the end and
            // the clamped ones are counted.
            for (int i = 0; i < nmorf; i++) { if (Math.Abs(w[i]) > 1f) saturados++; w[i] = Rapido.Clamp(w[i], -1f, 1f); }
            if (saturados > 0) texto?.Append("saturados=").Append(saturados).Append(' ');
            return w;
        }

        // Deforma o mesh: P + soma dos morphs ativos
        internal static Vector3[] Deformar(Vector3[] P, float[] w)
        {
            if (!valido || P == null || w == null || P.Length != Nv || w.Length != nmorf) return null;
            // Sums in separate float arrays that start as a copy of P; P itself is not changed.
            int n = P.Length; float[] x = new float[n], y = new float[n], z = new float[n];
            for (int i = 0; i < n; i++) { var v = P[i]; x[i] = v.x; y[i] = v.y; z[i] = v.z; }
            for (int m = 0; m < nmorf; m++)
            {
                float peso = w[m];
                if (peso == 0f) continue;
                int e; float escala;
                // With umLado 10: morph 3 uses entry 3 scaled by its signed weight, while morph 12
                // uses entry 10 + 2*2 = 14 for weight -0.5 and entry 15 for 0.5, each scaled by
                // 0.5.
                if (m < umLado) { e = m; escala = peso; } else { e = umLado + 2 * (m - umLado) + (peso < 0f ? 0 : 1); escala = Math.Abs(peso); }
                int[] vv = entV[e]; Vector3[] dd = entD[e];
                for (int t = 0; t < vv.Length; t++) { int k = vv[t]; var d = dd[t]; x[k] += escala * d.x; y[k] += escala * d.y; z[k] += escala * d.z; }
            }
            var R = new Vector3[n];
            for (int i = 0; i < n; i++) R[i] = Rapido.V(x[i], y[i], z[i]);
            return R;
        }

        // UV dos morphs: deltas aplicados ao UV0; sem morph de UV ativo devolve null
        internal static Vector2[] Uv(Vector2[] uv0, float[] w)
        {
            if (!valido || uvMorfos.Count == 0 || uv0 == null || w == null || uv0.Length != Nv || w.Length != nmorf) return null;
            int n = uv0.Length; var x = new float[n]; var y = new float[n];
            for (int i = 0; i < n; i++) { x[i] = uv0[i].x; y[i] = uv0[i].y; }
            int mexeu = 0;
            foreach (var m in uvMorfos)
            {
                float peso = w[m.morf]; if (peso == 0f) continue;
                mexeu++;
                // A negative weight uses the first vertex list and its deltas and a positive one
                // uses the second, both scaled by the weight's magnitude.
                var vc = peso < 0f ? m.viz : m.cls; var cc = peso < 0f ? m.uv : m.cluv; float escala = Math.Abs(peso);
                for (int t = 0; t < vc.Length; t++) { int i = vc[t]; var d = cc[t]; x[i] += escala * d.x; y[i] += escala * d.y; }
            }
            // Null when no UV morph has a nonzero weight, so the caller can keep its original UVs.
            if (mexeu == 0) return null;
            var R = new Vector2[n]; for (int i = 0; i < n; i++) R[i] = new Vector2(x[i], y[i]);
            return R;
        }
    }
}

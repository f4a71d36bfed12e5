/*
 * Corrects normals after a morph by rotating each original normal rather than rebuilding it.
 * Vertices at the same position are grouped, and each group's summed face normal is taken before
 * and after the morph. Each original normal is then rotated by the change between those two
 * directions. The grouping map is cached and rebuilt only when a different P0 array instance is
 * passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ManagerSuite
{
    internal static partial class Cranium
    {
        // normais depois do morph: vertices na mesma posicao sao soldados; a normal original gira pela mudanca
        // da normal geometrica (soma dos triangulos) da posicao soldada, antes e depois do morph
        private static int[] solda; private static Vector3[] soldaRef;
        internal static Vector3[] Normais(Vector3[] P0, Vector3[] P1, int[] tri, Vector3[] N0)
        {
            // The cache is keyed on the array reference, so P0's contents must not be edited in
            // place between calls.
            if (solda == null || soldaRef != P0)
            { solda = new int[P0.Length]; soldaRef = P0;
              var mapa = new Dictionary<(int, int, int), int>();
              for (int i = 0; i < P0.Length; i++)
              {
                  // Positions scaled by 100000 and passed through Rapido.Arred form the key, so
                  // duplicated vertices at one position share a group and one direction change.
                  var chave = (Rapido.Arred(P0[i].x * 100000f), Rapido.Arred(P0[i].y * 100000f), Rapido.Arred(P0[i].z * 100000f));
                  if (!mapa.TryGetValue(chave, out int g)) { g = mapa.Count; mapa[chave] = g; }
                  solda[i] = g;
              }
            }
            // Group count, found as the highest group index plus one.
            int n = 0; foreach (int g in solda) n = Math.Max(n, g + 1);
            var A0 = new Vector3[n]; var A1 = new Vector3[n];
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                int a = tri[t], b = tri[t + 1], c = tri[t + 2];
                // Cross products are left unnormalized, so larger triangles weigh more in each
                // group's sum.
                var n0 = Vector3.Cross(P0[b] - P0[a], P0[c] - P0[a]); var n1 = Vector3.Cross(P1[b] - P1[a], P1[c] - P1[a]);
                A0[solda[a]] += n0; A1[solda[a]] += n1; A0[solda[b]] += n0; A1[solda[b]] += n1; A0[solda[c]] += n0; A1[solda[c]] += n1;
            }
            var R = new Vector3[P0.Length];
            for (int i = 0; i < P0.Length; i++)
            {
                var g = Cabelo.Unitario(A0[solda[i]]); var h = Cabelo.Unitario(A1[solda[i]]);
                // If either direction comes back as zero, the original normal is kept.
                if (g == Vector3.zero || h == Vector3.zero) { R[i] = N0[i]; continue; }
                var r = Cabelo.Unitario(Quaternion.FromToRotation(g, h) * N0[i]);
                R[i] = r == Vector3.zero ? N0[i] : r;
            }
            return R;
        }
    }
}

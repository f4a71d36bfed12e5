/*
 * Provides small float and vector helpers and converters from raw data into Vector3, Vector2 and
 * BoneWeight arrays. The converters share one lazily run layout probe: the first call writes known
 * values into each struct, views them as bytes and checks the offsets, caching the answer in
 * formato. After that, every call either reinterprets the bytes as whole struct spans or builds
 * each element field by field. Both paths yield the same arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using UnityEngine;

namespace ManagerSuite;

// ManagerSuite — aritmética sem o atrito do Unity: os cálculos de Vector3/BoneWeight/Vector2
//  vêm embrulhados pela fronteira IL2CPP; aqui as contas e as cópias em bloco são feitas
//  direto nos campos. Nada aqui liga ao jogo.
internal static class Rapido
{
    internal static Vector3 V(float x, float y, float z) { return new Vector3 { x = x, y = y, z = z }; }

    /// <summary>
    /// Squared distance, which avoids a square root; (0,0,0) to (1,2,2) gives 9.
    /// </summary>
    internal static float D2(Vector3 a, Vector3 b)
    {
        var x = a.x - b.x;
        var y = a.y - b.y;
        var z = a.z - b.z;
        return x * x + y * y + z * z;
    }

    internal static float Tam(Vector3 a) { return MathF.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z); }

    /// <summary>
    /// Floors before the cast, so Piso(-1.5) is -2, where a plain cast would give -1; Teto rounds
    /// the other way.
    /// </summary>
    internal static int Piso(float x) { return (int)MathF.Floor(x); }
    internal static float Sat(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }
    internal static int Teto(float x) { return (int)MathF.Ceiling(x); }
    /// <summary>
    /// MathF.Round sends halves to the even neighbour: Arred(2.5) is 2 and Arred(3.5) is 4.
    /// </summary>
    internal static int Arred(float x) { return (int)MathF.Round(x); }
    internal static float Clamp(float x, float a, float b) { return x < a ? a : x > b ? b : x; }
    internal static int Clamp(int x, int a, int b) { return x < a ? a : x > b ? b : x; }
    /// <summary>
    /// t is clamped to [0, 1] first, so the result stays between a and b; Mistura below does not
    /// clamp and extrapolates when t is outside that range.
    /// </summary>
    internal static float Lerp(float a, float b, float t) { return a + (b - a) * Sat(t); }

    internal static Vector3 Mistura(Vector3 a, Vector3 b, float t) =>
        V(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

    internal static Vector2 V2(float x, float y) { return new Vector2 { x = x, y = y }; }

    // Probe: confere uma vez se Vector3, BoneWeight e Vector2 têm no interop o layout esperado;
    //  se não, as cópias seguem ponto a ponto.
    static int formato = -1;

    static bool FormatoOk()
    {
        // formato is -1 until the probe runs, then 1 for block copies or 0 for per-element copies;
        // once set, it is never changed.
        if (formato >= 0) return formato == 1;
        try
        {
            var v = new Vector3[] { V(1.5f, -2.25f, 3.125f) };
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<Vector3>(v));
            var bw = new BoneWeight[]
            {
                new BoneWeight { weight0 = 0.5f, weight1 = 0.25f, weight2 = 0.125f, weight3 = 0.0625f,
                                 boneIndex0 = 7, boneIndex1 = 11, boneIndex2 = 13, boneIndex3 = 17 },
            };
            var bbytes = MemoryMarshal.AsBytes(new ReadOnlySpan<BoneWeight>(bw));
            // The expected layout is Vector3 as three consecutive 4-byte floats, BoneWeight as
            // four float weights at bytes 0–15 followed by four int indices at bytes 16–31, and
            // Vector2 as 8 bytes. The distinct test values make swapped or padded fields fail the
            // check.
            var ok = bytes.Length == 12
                     && BitConverter.ToSingle(bytes.Slice(0, 4)) == 1.5f
                     && BitConverter.ToSingle(bytes.Slice(8, 4)) == 3.125f
                     && bbytes.Length == 32
                     && BitConverter.ToSingle(bbytes.Slice(0, 4)) == 0.5f
                     && BitConverter.ToSingle(bbytes.Slice(12, 4)) == 0.0625f
                     && BitConverter.ToInt32(bbytes.Slice(16, 4)) == 7
                     && BitConverter.ToInt32(bbytes.Slice(28, 4)) == 17
                     && Unsafe.SizeOf<Vector2>() == 8;
            formato = ok ? 1 : 0;
            Plugin.Registro.LogInfo(ok
                ? "rapido: vetores e pesos copiados em bloco"
                : "rapido: formato do interop diferente; copia ponto a ponto");
        }
        catch (Exception e)
        {
            // A failed probe is cached as well, so later calls go straight to the field-by-field
            // path.
            formato = 0;
            Plugin.Registro.LogWarning($"rapido: {e.Message}; copia ponto a ponto");
        }
        return formato == 1;
    }

    // n vetores de 12 bytes a partir de o.
    internal static Vector3[] Vetores3(byte[] d, int o, int n)
    {
        if (FormatoOk())
        {
            // Reinterprets n × 12 bytes starting at o and copies them into a new array; o = 24
            // with n = 2 reads bytes 24–47.
            return MemoryMarshal.Cast<byte, Vector3>(new ReadOnlySpan<byte>(d, o, n * 12)).ToArray();
        }
        var r = new Vector3[n];
        for (int i = 0; i < n; i++, o += 12)
        {
            // BitConverter reads in machine byte order, the same order the block path relies on.
            r[i] = V(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
        }
        return r;
    }

    // n vetores de 8 bytes a partir de o.
    internal static Vector2[] Vetores2(byte[] d, int o, int n)
    {
        if (FormatoOk())
        {
            return MemoryMarshal.Cast<byte, Vector2>(new ReadOnlySpan<byte>(d, o, n * 8)).ToArray();
        }
        var r = new Vector2[n];
        for (int i = 0; i < n; i++, o += 8)
        {
            r[i] = V2(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4));
        }
        return r;
    }

    // Quatro ossos e quatro pesos por vértice.
    internal static BoneWeight[] Pesos(byte[] idx, float[] peso, int nv)
    {
        if (FormatoOk())
        {
            // Each BoneWeight occupies eight 4-byte slots. The float and int views alias one
            // buffer, so slots 0–3 receive the weights and slots 4–7 the indices, matching the
            // layout the probe confirmed.
            var bytes = new byte[nv * 32];
            var pesos = MemoryMarshal.Cast<byte, float>(new Span<byte>(bytes));
            var indices = MemoryMarshal.Cast<byte, int>(new Span<byte>(bytes));
            for (int v = 0; v < nv; v++)
            {
                // o counts 4-byte slots and i counts entries in idx and peso; for v = 2, o starts
                // at slot 16 (byte 64) and i at entry 8.
                int o = v * 8;
                int i = v * 4;
                pesos[o] = peso[i];
                pesos[o + 1] = peso[i + 1];
                pesos[o + 2] = peso[i + 2];
                pesos[o + 3] = peso[i + 3];
                // Bone indices come from a byte array, so each vertex can name only bones 0–255;
                // they are widened to int here.
                indices[o + 4] = idx[i];
                indices[o + 5] = idx[i + 1];
                indices[o + 6] = idx[i + 2];
                indices[o + 7] = idx[i + 3];
            }
            return MemoryMarshal.Cast<byte, BoneWeight>(new ReadOnlySpan<byte>(bytes)).ToArray();
        }
        var r = new BoneWeight[nv];
        for (int v = 0; v < nv; v++)
        {
            int i = v * 4;
            r[v] = new BoneWeight
            {
                boneIndex0 = idx[i], weight0 = peso[i],
                boneIndex1 = idx[i + 1], weight1 = peso[i + 1],
                boneIndex2 = idx[i + 2], weight2 = peso[i + 2],
                boneIndex3 = idx[i + 3], weight3 = peso[i + 3],
            };
        }
        return r;
    }

    // Cópia de p deslocada por a.
    internal static Vector3[] Somar(Vector3[] p, Vector3 a)
    {
        // v is a struct copy, so adding to it leaves p[i] unchanged; the caller gets a new array
        // and p is left untouched.
        var r = new Vector3[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            var v = p[i];
            v.x += a.x;
            v.y += a.y;
            v.z += a.z;
            r[i] = v;
        }
        return r;
    }
}

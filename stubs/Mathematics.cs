// Stand-in for Unity.Mathematics: the small vector and quaternion structs (blittable, so they fit
// Il2CppStructArray) and the math functions on them, with the conversions to and from
// UnityEngine's vectors.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = y = v; }
        public static float2 zero => default;
        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new(-a.x, -a.y);
        public static float2 operator *(float2 a, float2 b) => new(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
        public static float2 operator *(float b, float2 a) => new(a.x * b, a.y * b);
        public static float2 operator /(float2 a, float b) => new(a.x / b, a.y / b);
        public static implicit operator float2(Vector2 v) => new(v.x, v.y);
        public static implicit operator Vector2(float2 v) => new(v.x, v.y);
        public static implicit operator float2(float v) => new(v);
        public bool Equals(float2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is float2 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }
        public static float3 zero => default;
        public float2 xy => new(x, y);
        public float this[int i]
        {
            get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
            set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
        }
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float b, float3 a) => new(a.x * b, a.y * b, a.z * b);
        public static float3 operator /(float3 a, float3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new(a.x / b, a.y / b, a.z / b);
        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
        public static implicit operator float3(float v) => new(v);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float v) { x = y = z = w = v; }
        public static float4 zero => default;
        public float3 xyz => new(x, y, z);
        public static float4 operator +(float4 a, float4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float b) => new(a.x * b, a.y * b, a.z * b, a.w * b);
        public static implicit operator float4(Vector4 v) => new(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new(v.x, v.y, v.z, v.w);
        public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is float4 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(int3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is int3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 v) { value = v; }
        public static readonly quaternion identity = new(0, 0, 0, 1);
        public static implicit operator quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new(q.value.x, q.value.y, q.value.z, q.value.w);
        public static quaternion AxisAngle(float3 axis, float angle) { var s = MathF.Sin(angle / 2); return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(angle / 2)); }
        public static quaternion EulerZXY(float3 xyz) => Quaternion.Euler(xyz.x * Mathf.Rad2Deg, xyz.y * Mathf.Rad2Deg, xyz.z * Mathf.Rad2Deg);
        public bool Equals(quaternion o) => value.Equals(o.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }

    public static class math
    {
        public const float PI = MathF.PI;
        public const float EPSILON = 1.1920929e-7f;
        public static float3 float3(float x, float y, float z) => new(x, y, z);
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float3 cross(float3 a, float3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float length(float2 v) => MathF.Sqrt(dot(v, v));
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float distancesq(float3 a, float3 b) => lengthsq(a - b);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 normalizesafe(float3 v, float3 d = default) { var l = lengthsq(v); return l > 1.175494e-38f ? v / MathF.Sqrt(l) : d; }
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static float clamp(float v, float a, float b) => Math.Max(a, Math.Min(b, v));
        public static int clamp(int v, int a, int b) => Math.Max(a, Math.Min(b, v));
        public static float saturate(float v) => clamp(v, 0, 1);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static int min(int a, int b) => Math.Min(a, b);
        public static int max(int a, int b) => Math.Max(a, b);
        public static float3 min(float3 a, float3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static float abs(float v) => MathF.Abs(v);
        public static float3 abs(float3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        public static float sqrt(float v) => MathF.Sqrt(v);
        public static float sin(float v) => MathF.Sin(v);
        public static float cos(float v) => MathF.Cos(v);
        public static float radians(float d) => d * (PI / 180f);
        public static float degrees(float r) => r * (180f / PI);
        public static quaternion mul(quaternion a, quaternion b) => (Quaternion)a * (Quaternion)b;
        public static float3 mul(quaternion q, float3 v) => (Quaternion)q * (Vector3)v;
        public static float3 rotate(quaternion q, float3 v) => mul(q, v);
        public static quaternion inverse(quaternion q) => Quaternion.Inverse(q);
        public static quaternion normalize(quaternion q) => Quaternion.Normalize(q);
    }
}

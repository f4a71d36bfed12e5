// Stand-in for Unity.Mathematics: the float3 struct (blittable, so it fits Il2CppStructArray).
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// A three-float struct with exact per-component equality; unlike Unity.Mathematics, this stub
    /// defines no arithmetic operators or swizzles.
    /// </summary>
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }
}

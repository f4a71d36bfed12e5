// Stand-in for UnityEngine.Rendering: the vertex layout types of a mesh, index formats, submesh
// descriptors, shader property types, shadow and ambient settings, and AsyncGPUReadback, which
// here copies a GraphicsBuffer's bytes into unmanaged memory at once.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3,
        TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    // Unity's order: the integer formats UInt8..SInt32 come last and together.
    public enum VertexAttributeFormat
    {
        Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public enum IndexFormat { UInt16, UInt32 }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0;
        }
    }

    public enum BlendShapeBufferLayout { PerShape, PerVertex }

    public struct BlendShapeBufferRange
    {
        public uint startIndex, endIndex;
    }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }
    public enum CullMode { Off, Front, Back }

    /// <summary>The local keywords a shader declares.</summary>
    public struct LocalKeywordSpace
    {
        private readonly string[] nomes;
        internal LocalKeywordSpace(string[] nomes) { this.nomes = nomes; }
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray keywordNames => nomes ?? Array.Empty<string>();
    }

    /// <summary>The result of a readback: the bytes live in unmanaged memory owned by a holder
    /// object, freed when the last request copy is collected.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class Dados
        {
            public IntPtr Ptr; public int Tamanho; public bool Erro;
            ~Dados() { if (Ptr != IntPtr.Zero) Marshal.FreeHGlobal(Ptr); }
        }
        internal Dados dados;
        public bool done => dados != null;
        public bool hasError => dados == null || dados.Erro;
        public int layerDataSize => dados?.Tamanho ?? 0;
        public void WaitForCompletion() { }
        public IntPtr GetDataRaw(int layer) => layer == 0 && dados != null ? dados.Ptr : IntPtr.Zero;
    }

    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The buffer's bytes are copied at once, so the returned request is already done and
        /// WaitForCompletion has nothing to wait for. In Unity the request completes some frames
        /// later. A null or invalid buffer gives a request with hasError set.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            var d = new AsyncGPUReadbackRequest.Dados();
            var bytes = src?.Conteudo;
            if (bytes == null || !src.IsValid()) { d.Erro = true; return new AsyncGPUReadbackRequest { dados = d }; }
            d.Tamanho = bytes.Length;
            d.Ptr = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, d.Ptr, bytes.Length);
            return new AsyncGPUReadbackRequest { dados = d };
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        /// <summary>
        /// Only some formats are listed, numbered in sequence, so their integer values differ from
        /// Unity's. In Unity, for example, R8G8_SRGB lies between R8_SRGB and R8G8B8_SRGB.
        /// </summary>
        None, R8_SRGB, R8G8B8_SRGB, R8G8B8A8_SRGB, R8_UNorm, R8G8B8_UNorm, R8G8B8A8_UNorm, B8G8R8A8_SRGB, B8G8R8A8_UNorm,
        R16G16B16A16_SFloat, R32G32B32A32_SFloat, RGBA_DXT1_SRGB, RGBA_DXT1_UNorm, RGBA_DXT5_SRGB, RGBA_DXT5_UNorm, RGBA_BC7_SRGB, RGBA_BC7_UNorm
    }
}

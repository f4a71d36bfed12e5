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

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    /// <summary>The local keywords a shader declares.</summary>
    public struct LocalKeywordSpace
    {
        private readonly string[] nomes;
        internal LocalKeywordSpace(string[] nomes) { this.nomes = nomes; }
        public uint keywordCount => (uint)(nomes?.Length ?? 0);
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray keywordNames => nomes ?? Array.Empty<string>();
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<LocalKeyword> keywords
        {
            get { var s = this; return (nomes ?? Array.Empty<string>()).Select(n => new LocalKeyword(s, n)).ToArray(); }
        }
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(this, name);
    }

    /// <summary>A keyword of a shader's space (blittable: it keeps a number for its name).</summary>
    public struct LocalKeyword
    {
        private static readonly System.Collections.Generic.List<string> nomes = new();
        private readonly int id;
        private readonly bool valido;
        public LocalKeyword(LocalKeywordSpace espaco, string name)
        {
            valido = Array.IndexOf((string[])espaco.keywordNames, name) >= 0;
            lock (nomes) { id = nomes.IndexOf(name); if (id < 0) { id = nomes.Count; nomes.Add(name); } }
        }
        public string name { get { lock (nomes) return id < nomes.Count ? nomes[id] : ""; } }
        public bool isValid => valido;
        public override string ToString() => name;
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
        public int layerCount => 1;
        public int layerDataSize => dados?.Tamanho ?? 0;
        public int width => layerDataSize;
        public int height => 1;
        public int depth => 1;
        public void Update() { }
        public void WaitForCompletion() { }
        public IntPtr GetDataRaw(int layer) => layer == 0 && dados != null ? dados.Ptr : IntPtr.Zero;
    }

    public static class AsyncGPUReadback
    {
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
        public static void WaitAllRequests() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None, R8_SRGB, R8G8B8_SRGB, R8G8B8A8_SRGB, R8_UNorm, R8G8B8_UNorm, R8G8B8A8_UNorm, B8G8R8A8_SRGB, B8G8R8A8_UNorm,
        R16G16B16A16_SFloat, R32G32B32A32_SFloat, RGBA_DXT1_SRGB, RGBA_DXT1_UNorm, RGBA_DXT5_SRGB, RGBA_DXT5_UNorm, RGBA_BC7_SRGB, RGBA_BC7_UNorm
    }
}

// Stand-in for the MagicaCloth2 cloth-physics library as the game ships it: the MagicaCloth
// component with its serialized settings kept as plain data, the selection data of a mesh cloth,
// the collider components, and a process that records what BuildAndRun built. Nothing is
// simulated: BuildAndRun checks the setup as the library would and marks the cloth running, and
// AddForce records the forces it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothForceMode { None = 0, VelocityAdd = 1, VelocityChange = 2, VelocityAddWithoutDepth = 10, VelocityChangeWithoutDepth = 11 }
    public enum ClothUpdateMode { Normal = 0, UnityPhysics = 1, Unscaled = 2, AnimatorLinkage = 3 }

    public enum ResultCode
    {
        None = 0, Success = 1, Cancel = 2, Error = 100,
        Error_NoSourceRenderer = 200, Error_NullSourceRenderer = 201, Error_InvalidSelectionData = 202, Error_AlreadyBuilt = 203, Error_Inactive = 204,
    }

    /// <summary>A build result: a code and whether it is a success.</summary>
    public struct ResultCodeData
    {
        public ResultCode Result { get; private set; }
        public void SetResult(ResultCode code) => Result = code;
        public override string ToString() => Result.ToString();
    }

    /// <summary>A vertex's role in the simulation (a byte of flags in the library).</summary>
    public struct VertexAttribute : IEquatable<VertexAttribute>
    {
        public byte Value;
        public VertexAttribute(byte value) { Value = value; }
        public static readonly VertexAttribute Fixed = new(0x01);
        public static readonly VertexAttribute Move = new(0x02);
        public bool IsFixed() => (Value & 0x01) != 0;
        public bool IsMove() => (Value & 0x02) != 0;
        public bool IsInvalid() => Value == 0;
        public bool Equals(VertexAttribute o) => Value == o.Value;
        public override bool Equals(object o) => o is VertexAttribute a && Equals(a);
        public override int GetHashCode() => Value;
        public override string ToString() => IsFixed() ? "Fixed" : IsMove() ? "Move" : IsInvalid() ? "Invalid" : $"0x{Value:x2}";
    }

    /// <summary>Hand-painted selection of a mesh cloth: a position and an attribute per point.</summary>
    public class SelectionData : Il2CppSystem.Object
    {
        public Il2CppStructArray<float3> positions;
        public Il2CppStructArray<VertexAttribute> attributes;
        public float maxConnectionDistance;
        public bool userEdit;

        public SelectionData(int cnt)
        {
            positions = new Il2CppStructArray<float3>(cnt);
            attributes = new Il2CppStructArray<VertexAttribute>(cnt);
        }
        public bool IsValid() => positions != null && attributes != null && positions.Length > 0 && positions.Length == attributes.Length;
    }

    public class CurveSerializeData : Il2CppSystem.Object
    {
        public float value;
        public bool useCurve;
        public CurveSerializeData(float value) { this.value = value; }
        public override string ToString() => $"{value}{(useCurve ? " (curva)" : "")}";
    }

    public class ReductionSettings : Il2CppSystem.Object
    {
        public float simpleDistance = 0.0f;
        public float shapeDistance = 0.0f;
    }

    public class InertiaConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class TetherConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class DistanceConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class TriangleBendingConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class AngleRestorationConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class AngleLimitConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class MotionConstraint { public class SerializeData : Il2CppSystem.Object { } }
    public class WindParams : Il2CppSystem.Object { }

    public class ColliderCollisionConstraint
    {
        public enum Mode { None = 0, Point = 1, Edge = 2 }
        public class SerializeData : Il2CppSystem.Object
        {
            public Mode mode = Mode.Point;
            public float friction = 0.05f;
            public Il2CppSystem.Collections.Generic.List<ColliderComponent> colliderList = new();
        }
    }

    /// <summary>The serialized settings of a cloth component, as plain data.</summary>
    public class ClothSerializeData : Il2CppSystem.Object
    {
        public enum PaintMode { Manual = 0, Texture_Fixed_Move = 1, Texture_Fixed_Move_Limit = 2 }

        public ClothProcess.ClothType clothType = ClothProcess.ClothType.BoneCloth;
        public Il2CppSystem.Collections.Generic.List<Renderer> sourceRenderers = new();
        public PaintMode paintMode = PaintMode.Manual;
        public Il2CppSystem.Collections.Generic.List<Texture2D> paintMaps = new();
        public Il2CppSystem.Collections.Generic.List<Transform> rootBones = new();
        public ClothUpdateMode updateMode = ClothUpdateMode.Normal;
        public float animationPoseRatio = 0f;
        public ReductionSettings reductionSetting = new();
        public float gravity = 5f;
        public float3 gravityDirection = new(0, -1, 0);
        public float gravityFalloff = 0f;
        public float stablizationTimeAfterReset = 0.1f;
        public float blendWeight = 1f;
        public CurveSerializeData damping = new(0.05f);
        public CurveSerializeData radius = new(0.02f);
        public InertiaConstraint.SerializeData inertiaConstraint = new();
        public TetherConstraint.SerializeData tetherConstraint = new();
        public DistanceConstraint.SerializeData distanceConstraint = new();
        public TriangleBendingConstraint.SerializeData triangleBendingConstraint = new();
        public AngleRestorationConstraint.SerializeData angleRestorationConstraint = new();
        public AngleLimitConstraint.SerializeData angleLimitConstraint = new();
        public MotionConstraint.SerializeData motionConstraint = new();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new();
        public WindParams wind = new();

        /// <summary>A copy with its own renderer list (the sub-settings objects are shared).</summary>
        internal ClothSerializeData Copia()
        {
            var c = new ClothSerializeData();
            foreach (var f in typeof(ClothSerializeData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) f.SetValue(c, f.GetValue(this));
            c.sourceRenderers = new(); foreach (var r in sourceRenderers) c.sourceRenderers.Add(r);
            return c;
        }
    }

    /// <summary>Data kept beside the settings: the painted selection among other things.</summary>
    public class ClothSerializeData2 : Il2CppSystem.Object
    {
        public SelectionData selectionData;
    }

    public class VirtualMesh : Il2CppSystem.Object
    {
        public string name;
        public int VertexCount { get; internal set; }
    }

    public class VirtualMeshContainer : Il2CppSystem.Object
    {
        public VirtualMesh shareVirtualMesh;
    }

    /// <summary>What a build made: its result, whether it runs, and the proxy mesh.</summary>
    public class ClothProcess : Il2CppSystem.Object
    {
        public enum ClothType { MeshCloth = 0, BoneCloth = 1, BoneSpring = 2 }

        public ResultCodeData result;
        public VirtualMeshContainer ProxyMeshContainer;
        internal bool rodando;
        public bool IsRunning() => rodando;
    }

    public class ColliderComponent : MonoBehaviour
    {
        public ColliderComponent() { }
    }

    public class MagicaCloth : MonoBehaviour
    {
        internal ClothSerializeData serializeData = new();
        internal ClothSerializeData2 serializeData2 = new();
        private ClothProcess process = new();
        /// <summary>Forces given to AddForce, in order (for tests).</summary>
        public List<(Vector3 forca, float intensidade, ClothForceMode modo)> Forcas = new();

        public MagicaCloth() { }

        internal protected override void AoClonar(Component original)
        {
            // A copied cloth is not built; its settings are its own (shared sub-settings stay shared, as references do).
            var o = (MagicaCloth)original;
            serializeData = o.serializeData.Copia();
            serializeData2 = new ClothSerializeData2 { selectionData = o.serializeData2.selectionData };
            process = new ClothProcess();
            Forcas = new();
        }

        public ClothSerializeData SerializeData => serializeData;
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
        public ClothProcess Process => process;

        /// <summary>Checks the setup and starts the cloth; false (with the reason in
        /// Process.result) when built before, inactive, without renderers, or, for a hand-painted
        /// mesh cloth, without a valid selection.</summary>
        public bool BuildAndRun()
        {
            ResultCode Falha()
            {
                if (process.result.Result != ResultCode.None) return ResultCode.Error_AlreadyBuilt;
                if (!isActiveAndEnabled) return ResultCode.Error_Inactive;
                if (serializeData.clothType == ClothProcess.ClothType.MeshCloth)
                {
                    if (serializeData.sourceRenderers.Count == 0) return ResultCode.Error_NoSourceRenderer;
                    foreach (var r in serializeData.sourceRenderers) if (r == null) return ResultCode.Error_NullSourceRenderer;
                    if (serializeData.paintMode == ClothSerializeData.PaintMode.Manual && (serializeData2.selectionData == null || !serializeData2.selectionData.IsValid()))
                        return ResultCode.Error_InvalidSelectionData;
                }
                return ResultCode.Success;
            }
            var codigo = Falha();
            if (codigo == ResultCode.Error_AlreadyBuilt) return false;
            process.result.SetResult(codigo);
            if (codigo != ResultCode.Success) return false;
            int pontos = 0;
            foreach (var r in serializeData.sourceRenderers)
                pontos += (r as SkinnedMeshRenderer)?.sharedMesh?.vertexCount ?? r.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount ?? 0;
            process.ProxyMeshContainer = new VirtualMeshContainer { shareVirtualMesh = new VirtualMesh { name = name, VertexCount = pontos } };
            process.rodando = true;
            return true;
        }

        public void AddForce(Vector3 forceDirection, float forceMagnitude, ClothForceMode mode = ClothForceMode.VelocityAdd)
        {
            if (!process.rodando) return;
            Forcas.Add((forceDirection, forceMagnitude, mode));
        }

        protected override void AoDestruir() { process.rodando = false; }
    }

}

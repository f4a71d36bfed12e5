// Stand-in for the game's generated-person portraits (FM.Graphics, FM.Graphics.Portraits and the
// FM.UI portrait manager): the appearance of a generated person and its text description, the
// renderer that dresses a rig avatar per request and photographs its head, and the manager that
// answers portrait requests by resource id from its cache or through the renderer. Also the
// plain camera shot of an avatar's head that portraits and close-ups use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.Portraits;
using UnityEngine;

namespace FM.Graphics
{
    /// <summary>How a generated person looks (what a portrait is made from).</summary>
    public struct NewgenAppearance
    {
        public int SkinTone;
        public int FaceShape;
        public int EyeColour;
        public int HairStyle;
        public int HairColourH, HairColourS, HairColourB;
        public int FacialHairStyle;
        public int FacialHairColourH, FacialHairColourS, FacialHairColourB;
        public bool IsFemale;
        public float Height;
        public float Weight;

        public AppearanceData ToAppearanceData() => new AppearanceData
        {
            SkinToneIndex = SkinTone, FaceShapeIndex = FaceShape, EyeColourIndex = EyeColour,
            HairIndex = HairStyle, HairColourH = HairColourH, HairColourS = HairColourS, HairColourB = HairColourB,
            FacialHairIndex = FacialHairStyle, FacialHairColourH = FacialHairColourH, FacialHairColourS = FacialHairColourS,
            FacialHairColourB = FacialHairColourB, IsFemale = IsFemale, Height = Height, Weight = Weight,
        };
    }

    /// <summary>What a portrait request carries: the person's appearance as text.</summary>
    public class NewgenResourceGenerationData : Il2CppSystem.Object
    {
        public string m_newgenAppearanceDescription;
        public int m_size = 256;
        public NewgenResourceGenerationData() { }
    }

    /// <summary>A camera shot of an avatar's head (bone "Character_Head"), on the avatar's layer,
    /// with a transparent background.</summary>
    public static class CharacterPhotographer
    {
        public const float FieldOfView = 22f;

        public static Texture2D Photograph(AppearanceController rig, int size, string name)
        {
            if (rig == null || rig.gameObject == null || size <= 0) return null;
            var cabeca = Achar(rig.transform, "Character_Head");
            Vector3 centro = cabeca != null ? cabeca.position + Vector3.up * 0.06f : rig.transform.position + Vector3.up * 1.7f;
            Vector3 frente = rig.transform.forward;
            var camGo = new GameObject("CharacterPhotographer_Camera");
            RenderTexture alvo = null;
            var ativo = RenderTexture.active;
            try
            {
                var cam = camGo.AddComponent<Camera>();
                cam.enabled = false;
                cam.fieldOfView = FieldOfView;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 10f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << rig.gameObject.layer;
                camGo.transform.position = centro + frente * (0.185f / MathF.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad));
                camGo.transform.LookAt(centro);
                alvo = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                cam.targetTexture = alvo;
                cam.Render();
                RenderTexture.active = alvo;
                var foto = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
                foto.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                foto.Apply(false);
                return foto;
            }
            finally
            {
                RenderTexture.active = ativo;
                if (alvo != null) RenderTexture.ReleaseTemporary(alvo);
                UnityEngine.Object.Destroy(camGo);
            }
        }

        private static Transform Achar(Transform t, string nome)
        {
            if (t == null) return null;
            if (t.name == nome) return t;
            for (int i = 0; i < t.childCount; i++) { var r = Achar(t.GetChild(i), nome); if (r != null) return r; }
            return null;
        }
    }
}

namespace FM.Graphics.Portraits
{
    /// <summary>Dresses a free rig avatar with each request's appearance, photographs it and
    /// reports the request complete (or failed), one request per frame.</summary>
    public class NewgenPortraitRenderer : MonoBehaviour
    {
        public class Rig : Il2CppSystem.Object
        {
            public AppearanceController Controller;
            public bool InUse;
            public int RequestId = -1;
            public Rig() { }
        }

        public class PortraitRequest : Il2CppSystem.Object
        {
            public int Id;
            public NewgenAppearance Appearance;
            public int Size = 256;
            public Il2CppSystem.Action<Texture2D> OnComplete;
            public PortraitRequest() { }
        }

        public Il2CppSystem.Collections.Generic.List<Rig> m_rigs = new();
        public Il2CppSystem.Collections.Generic.Queue<PortraitRequest> m_requests = new();
        private readonly Dictionary<int, (PortraitRequest Pedido, Rig Rig)> emCurso = new();
        private int proximoId;

        public NewgenPortraitRenderer() { }

        public Rig AddRig(AppearanceController controller)
        {
            var r = new Rig { Controller = controller };
            m_rigs.Add(r);
            return r;
        }

        /// <summary>Queues a portrait; returns the request id.</summary>
        public int RequestPortrait(NewgenAppearance appearance, int size, Il2CppSystem.Action<Texture2D> onComplete)
        {
            var p = new PortraitRequest { Id = ++proximoId, Appearance = appearance, Size = size, OnComplete = onComplete };
            m_requests.Enqueue(p);
            return p.Id;
        }

        private void Update()
        {
            if (m_requests.Count == 0) return;
            int livre = -1;
            for (int i = 0; i < m_rigs.Count && livre < 0; i++) if (m_rigs[i] != null && !m_rigs[i].InUse && m_rigs[i].Controller != null) livre = i;
            var pedido = m_requests.Dequeue();
            if (livre < 0) { emCurso[pedido.Id] = (pedido, null); FailHead(null, pedido.Id); return; }
            var rig = m_rigs[livre];
            rig.InUse = true;
            emCurso[pedido.Id] = (pedido, rig);
            rig.Controller.SetAppearanceData(pedido.Appearance.ToAppearanceData());
            rig.Controller.ApplyUpdates(null);
            OnDressed(livre, rig, pedido);
            var foto = CharacterPhotographer.Photograph(rig.Controller, pedido.Size, "NewgenPortrait_" + pedido.Id);
            if (foto != null) Complete(pedido.Id, foto);
            else FailHead(rig, pedido.Id);
        }

        /// <summary>The rig wears the request's appearance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDressed(int rigIndex, Rig rig, PortraitRequest request)
        {
            if (rig != null && request != null) rig.RequestId = request.Id;
        }

        /// <summary>The request's portrait is done: the rig is freed and the texture handed over.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Complete(int requestId, Texture2D texture)
        {
            if (!emCurso.Remove(requestId, out var e)) return;
            Soltar(e.Rig);
            e.Pedido.OnComplete?.Invoke(texture);
        }

        /// <summary>The head could not be made: the rig is freed and the request answered with null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FailHead(Rig rig, int requestId)
        {
            if (!emCurso.Remove(requestId, out var e)) return;
            Soltar(e.Rig ?? rig);
            e.Pedido.OnComplete?.Invoke(null);
        }

        private static void Soltar(Rig rig) { if (rig != null) { rig.InUse = false; rig.RequestId = -1; } }
    }
}

namespace FM.UI
{
    /// <summary>Answers portrait requests by resource id: from its cache, else decoded from the
    /// request's description and made by the renderer.</summary>
    public class NewGenPortraitManager : MonoBehaviour
    {
        public static NewGenPortraitManager Instance { get; private set; }
        public NewgenPortraitRenderer m_renderer;
        /// <summary>Portraits made, by resource id and description.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<string, Texture> m_cache = new();

        public NewGenPortraitManager() { }

        private void Awake() => Instance = this;
        protected override void AoDestruir() { if (ReferenceEquals(Instance, this)) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetNewgenFromResourceIDAsync(string resourceID, NewgenResourceGenerationData data, Il2CppSystem.Action<Texture> onComplete)
        {
            string chave = resourceID + "|" + data?.m_newgenAppearanceDescription;
            if (m_cache.TryGetValue(chave, out var pronta) && pronta != null) { onComplete?.Invoke(pronta); return; }
            NewgenAppearance ap = default;
            if (m_renderer == null || !TryDecodeAppearance(data?.m_newgenAppearanceDescription, ref ap)) { onComplete?.Invoke(null); return; }
            m_renderer.RequestPortrait(ap, data.m_size, new Il2CppSystem.Action<Texture2D>(t =>
            {
                if (t != null) m_cache[chave] = t;
                onComplete?.Invoke(t);
            }));
        }

        private static readonly FieldInfo[] Campos = typeof(NewgenAppearance).GetFields(BindingFlags.Instance | BindingFlags.Public);

        /// <summary>The text form of an appearance: "Field=value;" for each field.</summary>
        public static string EncodeAppearance(NewgenAppearance appearance)
        {
            var sb = new StringBuilder();
            object caixa = appearance;
            foreach (var f in Campos) sb.Append(f.Name).Append('=').Append(Convert.ToString(f.GetValue(caixa), CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }

        /// <summary>Reads the text form; false (appearance unchanged) when it is empty, names an
        /// unknown field or has a value that does not parse.</summary>
        public static bool TryDecodeAppearance(string description, ref NewgenAppearance appearance)
        {
            if (string.IsNullOrWhiteSpace(description)) return false;
            object caixa = appearance;
            foreach (var par in description.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int i = par.IndexOf('=');
                if (i <= 0) return false;
                var f = Array.Find(Campos, c => c.Name == par.Substring(0, i).Trim());
                if (f == null) return false;
                try { f.SetValue(caixa, Convert.ChangeType(par.Substring(i + 1).Trim(), f.FieldType, CultureInfo.InvariantCulture)); }
                catch (Exception) { return false; }
            }
            appearance = (NewgenAppearance)caixa;
            return true;
        }
    }
}

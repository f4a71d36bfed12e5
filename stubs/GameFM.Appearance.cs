// Stand-in for the game's character builder (FM.Graphics.CharacterBuilder.*): the appearance
// controller of an avatar and its appearance data, the part holder (AppearanceObject) and the part
// components of hair, beard and outfits, and the asset registries (chance tables of hair, beard and
// outfit items) the indices of the appearance data point into. Plain behaviour: the controller keeps
// the data, clamps it to its registries, loads each chosen item's prefab through Addressables, puts
// the copy under the avatar (its skinned renderers moved onto the avatar's bones), colours hair
// and beard through their LUT material properties and sets the body weight on the parts' endo/ecto
// blend shapes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.AssetRegistry.Data;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace FM.Graphics.CharacterBuilder
{
}

namespace FM.Graphics.CharacterBuilder.Builder
{
    /// <summary>Queue of avatars waiting to be (re)built (kept for its namespace, which a using of the plug-in names).</summary>
    public class AppearanceBuilder : MonoBehaviour { }
}

namespace FM.Graphics.CharacterBuilder.AppearanceController
{
    public enum CharacterRole { Default, SelfPlayer, Player, Staff, Official, Fan }
    public enum CharacterUsageContext { Default, Editor, Match, Portrait, Closeup }
    public enum HairLength { Bald, Short, Medium, Long }
    public enum FacialHairLength { None, Stubble, Short, Long }

    public enum PartID
    {
        None, Head, Body, Hair, FaceHair, OutfitTop, OutfitBottom, OutfitShoes, OutfitHat,
        AccessoriesHead, AccessoriesHeadExtra, AccessoriesHeadEarpiece, AccessoriesEyesLens, AccessoriesEyesEyepatch,
        AccessoriesNeck, AccessoriesWrist, BeautyMarkAccessory, FaceShapeAccessory, MakeupAccessory
    }

    /// <summary>Everything that describes how an avatar looks: indices into the registries, the
    /// hair and beard colours (hue, saturation, brightness on 0..127; hue 0..8 are the editor's
    /// preset buttons) and the body measures.</summary>
    public struct AppearanceData
    {
        public int SkinToneIndex;
        public int FaceShapeIndex;
        public int EyeShapeIndex;
        public int EyeColourIndex;
        public int EyebrowIndex;
        public int NoseIndex;
        public int MouthIndex;
        public int EarIndex;
        public int HairIndex;
        public HairLength HairLength;
        public int HairColourH, HairColourS, HairColourB;
        public int FacialHairIndex;
        public FacialHairLength FacialHairLength;
        public int FacialHairColourH, FacialHairColourS, FacialHairColourB;
        public int OutfitTorsoIndex;
        public int OutfitLegsIndex;
        public int OutfitFeetIndex;
        public int OutfitHatIndex;
        public int GlassesIndex;
        public int EyePatchIndex, LeftHearingDeviceIndex, RightHearingDeviceIndex, ScarfIndex, GlovesIndex, LeftWristwearIndex, RightWristwearIndex;
        public int MakeupIndex;
        public int FacePaintIndex;
        public int BeautyMarkIndex;
        public bool IsFemale;
        public float Height;
        public float Weight;
    }

    /// <summary>Marks a GameObject put under an avatar by <see cref="AppearanceObject.SetPart"/> with its slot
    /// and the part's own skinned renderers as it was set.</summary>
    public class AppearancePart : MonoBehaviour
    {
        public PartID m_partID;
        public SkinnedMeshRenderer[] m_renderers;
        public AppearancePart() { }
    }

    /// <summary>Holds the avatar's parts: one GameObject per slot, as a child of this transform.</summary>
    public class AppearanceObject : MonoBehaviour
    {
        public AppearanceObject() { }

        /// <summary>The GameObject in the slot, or null.</summary>
        public GameObject GetPart(PartID partID)
        {
            if (transform == null) return null;
            for (int i = 0; i < transform.childCount; i++)
            {
                var p = transform.GetChild(i).GetComponent<AppearancePart>();
                if (p != null && p.m_partID == partID) return p.gameObject;
            }
            return null;
        }

        /// <summary>Puts part in the slot, under this transform; the slot's previous part is destroyed.
        /// A null part empties the slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPart(PartID partID, GameObject part)
        {
            var antiga = GetPart(partID);
            if (antiga != null && antiga != part) Destroy(antiga);
            if (part == null) return;
            part.transform.SetParent(transform, false);
            var marca = part.GetComponent<AppearancePart>() ?? part.AddComponent<AppearancePart>();
            marca.m_partID = partID;
            marca.m_renderers = part.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }
    }

    /// <summary>An outfit part (top, legs, feet, hat...) of an avatar.</summary>
    public class AppearanceOutfitObject : MonoBehaviour
    {
        public PartID m_partID = PartID.OutfitTop;
        public AppearanceOutfitObject() { }
    }

    /// <summary>Colouring shared by hair and beard: the LUT texture the materials read, and how the
    /// colour (h, s, b on 0..127) and the sub-part slot become the LUT properties.</summary>
    public static class HairColouring
    {
        public static void Apply(Material m, Texture lut, int h, int s, int b, SubPartSlot slot)
        {
            if (m == null || !m.HasProperty("_LUT")) return;
            if (lut != null) m.SetTexture("_LUT", lut);
            m.SetFloat("_LUTAssetPicker", Mathf.Clamp01(h / 127f));
            m.SetFloat("_LUTSlicePicker", (int)slot / (float)(SubPartSlotCount - 1));
            m.SetFloat("_LUTSaturation", Mathf.Clamp01(s / 127f));
            m.SetFloat("_LUTBrightness", Mathf.Clamp01(b / 127f));
        }

        public const int SubPartSlotCount = 4;

        /// <summary>Renderers under root, split into caps (a material named "Cap...") and the rest; each
        /// renderer gets its own instances of its materials.</summary>
        public static void Collect(Transform root, Il2CppSystem.Collections.Generic.List<Renderer> strands, Il2CppSystem.Collections.Generic.List<Renderer> caps,
                                   List<Material> strandMats, List<Material> capMats)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                if (mats == null) continue;
                bool cap = false;
                var novas = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    if (mats[i].name.StartsWith("Cap")) cap = true;
                    novas[i] = new Material(mats[i]) { name = mats[i].name };
                }
                r.sharedMaterials = new Il2CppReferenceArray<Material>(novas);
                (cap ? caps : strands).Add(r);
                foreach (var m in novas) if (m != null) (cap ? capMats : strandMats).Add(m);
            }
        }
    }

    /// <summary>The hair part: its strand and cap renderers and their material instances.</summary>
    public class AppearanceHairObject : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Renderer> m_hairRenderers = new();
        public Il2CppSystem.Collections.Generic.List<Renderer> m_hairCapRenderers = new();
        public Il2CppSystem.Collections.Generic.List<Material> m_hairMaterialInstances = new();
        public Il2CppSystem.Collections.Generic.List<Material> m_hairCapMaterialInstances = new();
        /// <summary>The colour table the hair materials read (_LUT).</summary>
        public Texture m_colourLUT;
        public bool m_initialised;

        public AppearanceHairObject() { }

        // A copy must not share the original's lists: it collects its own renderers.
        protected internal override void AoClonar(Component original)
        {
            m_hairRenderers = new(); m_hairCapRenderers = new();
            m_hairMaterialInstances = new(); m_hairCapMaterialInstances = new();
            m_initialised = false;
        }

        private void Awake() => Initialise();

        public void Initialise()
        {
            if (m_initialised) return;
            m_initialised = true;
            var fios = new List<Material>(); var capas = new List<Material>();
            HairColouring.Collect(transform, m_hairRenderers, m_hairCapRenderers, fios, capas);
            foreach (var m in fios) m_hairMaterialInstances.Add(m);
            foreach (var m in capas) m_hairCapMaterialInstances.Add(m);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Colourise(int h, int s, int b, SubPartSlot slot)
        {
            Initialise();
            foreach (var m in m_hairMaterialInstances) HairColouring.Apply(m, m_colourLUT, h, s, b, slot);
            foreach (var m in m_hairCapMaterialInstances) HairColouring.Apply(m, m_colourLUT, h, s, b, slot);
        }
    }

    /// <summary>The beard part: strand and cap renderers, one material instance each.</summary>
    public class AppearanceFacialHairObject : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Renderer> m_beardRenderers = new();
        public Il2CppSystem.Collections.Generic.List<Renderer> m_beardCapRenderers = new();
        public Material m_beardMaterialInstance;
        public Material m_beardCapMaterialInstance;
        public Texture m_colourLUT;
        public bool m_initialised;

        public AppearanceFacialHairObject() { }

        protected internal override void AoClonar(Component original)
        {
            m_beardRenderers = new(); m_beardCapRenderers = new();
            m_beardMaterialInstance = null; m_beardCapMaterialInstance = null;
            m_initialised = false;
        }

        private void Awake() => Initialise();

        public void Initialise()
        {
            if (m_initialised) return;
            m_initialised = true;
            var fios = new List<Material>(); var capas = new List<Material>();
            HairColouring.Collect(transform, m_beardRenderers, m_beardCapRenderers, fios, capas);
            m_beardMaterialInstance = fios.Count > 0 ? fios[0] : null;
            m_beardCapMaterialInstance = capas.Count > 0 ? capas[0] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Colourise(int h, int s, int b, SubPartSlot slot)
        {
            Initialise();
            HairColouring.Apply(m_beardMaterialInstance, m_colourLUT, h, s, b, slot);
            HairColouring.Apply(m_beardCapMaterialInstance, m_colourLUT, h, s, b, slot);
        }
    }

    /// <summary>Drives one avatar: its appearance data, the registries it picks from, and the parts
    /// built from them under its <see cref="AppearanceObject"/>.</summary>
    public class AppearanceController : MonoBehaviour
    {
        public CharacterRole Role = CharacterRole.Default;
        public CharacterUsageContext UsageContext = CharacterUsageContext.Default;
        public HairRegistry ManagerHairRegistry;
        public OutfitsRegistry OutfitsRegistry;
        public AppearanceData m_currentAppearanceData;
        /// <summary>What <see cref="ResetAppearance"/> goes back to.</summary>
        public AppearanceData m_defaultAppearanceData;
        /// <summary>Item index each slot was last built with (-1: empty).</summary>
        private Dictionary<PartID, int> construidos = new();

        public AppearanceController() { }

        protected internal override void AoClonar(Component original)
            => construidos = new Dictionary<PartID, int>(((AppearanceController)original).construidos);

        public int SkinToneIndex => m_currentAppearanceData.SkinToneIndex;
        public int HairIndex => m_currentAppearanceData.HairIndex;
        public int FacialHairIndex => m_currentAppearanceData.FacialHairIndex;
        public int OutfitTorsoIndex => m_currentAppearanceData.OutfitTorsoIndex;
        public int HairColourH => m_currentAppearanceData.HairColourH;
        public int HairColourS => m_currentAppearanceData.HairColourS;
        public int HairColourB => m_currentAppearanceData.HairColourB;
        public int FacialHairColourH => m_currentAppearanceData.FacialHairColourH;
        public int FacialHairColourS => m_currentAppearanceData.FacialHairColourS;
        public int FacialHairColourB => m_currentAppearanceData.FacialHairColourB;

        /// <summary>The avatar's part holder (made on this GameObject when missing).</summary>
        public AppearanceObject AppearanceObject =>
            GetComponentInChildren<AppearanceObject>(true) ?? gameObject.AddComponent<AppearanceObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHairIndex(int index) => m_currentAppearanceData.HairIndex = index;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFacialHairIndex(int index) => m_currentAppearanceData.FacialHairIndex = index;

        public void SetHairColour(int h, int s, int b)
        { m_currentAppearanceData.HairColourH = h; m_currentAppearanceData.HairColourS = s; m_currentAppearanceData.HairColourB = b; }

        public void SetFacialHairColour(int h, int s, int b)
        { m_currentAppearanceData.FacialHairColourH = h; m_currentAppearanceData.FacialHairColourS = s; m_currentAppearanceData.FacialHairColourB = b; }

        /// <summary>Picks a hair of that length from the registry by chance weight, seeded.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHairIndexFromHairLength(int seed, HairLength length)
        {
            var tabela = ManagerHairRegistry?.m_headHairs;
            if (tabela == null) return;
            int i = tabela.PickIndex(new System.Random(seed), it => it.m_hairLength == length);
            if (i >= 0) { m_currentAppearanceData.HairIndex = i; m_currentAppearanceData.HairLength = length; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAppearanceData(AppearanceData data) => m_currentAppearanceData = data;

        /// <summary>Brings the data inside the registries: an index with no item becomes 0, colours go
        /// to 0..127, and the hair and beard lengths follow the chosen items.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SanitiseAppearanceData(ref AppearanceData data)
        {
            var cab = ManagerHairRegistry?.m_headHairs;
            if (cab != null)
            {
                data.HairIndex = Dentro(data.HairIndex, cab.Count);
                var it = cab.Get(data.HairIndex);
                if (it != null) data.HairLength = it.m_hairLength;
            }
            var bar = ManagerHairRegistry?.m_facialHairs;
            if (bar != null)
            {
                data.FacialHairIndex = Dentro(data.FacialHairIndex, bar.Count);
                var it = bar.Get(data.FacialHairIndex);
                if (it != null) data.FacialHairLength = it.m_length;
            }
            if (OutfitsRegistry != null)
            {
                data.OutfitTorsoIndex = Dentro(data.OutfitTorsoIndex, OutfitsRegistry.OutfitsTorso?.Count ?? 0);
                data.OutfitLegsIndex = Dentro(data.OutfitLegsIndex, OutfitsRegistry.OutfitsLegs?.Count ?? 0);
                data.OutfitFeetIndex = Dentro(data.OutfitFeetIndex, OutfitsRegistry.OutfitsFeet?.Count ?? 0);
                data.OutfitHatIndex = Dentro(data.OutfitHatIndex, OutfitsRegistry.OutfitsHat?.Count ?? 0);
            }
            data.HairColourH = Cor(data.HairColourH); data.HairColourS = Cor(data.HairColourS); data.HairColourB = Cor(data.HairColourB);
            data.FacialHairColourH = Cor(data.FacialHairColourH); data.FacialHairColourS = Cor(data.FacialHairColourS); data.FacialHairColourB = Cor(data.FacialHairColourB);
        }

        private static int Dentro(int i, int n) => i >= 0 && i < n ? i : 0;
        private static int Cor(int v) => Math.Clamp(v, 0, 127);

        /// <summary>Sanitises the data, builds every slot whose item changed, and colours hair and beard.</summary>
        public void SetPartsFromAppearanceData()
        {
            var d = m_currentAppearanceData;
            SanitiseAppearanceData(ref d);
            m_currentAppearanceData = d;
            var ao = AppearanceObject;
            Construir(ao, PartID.Hair, ManagerHairRegistry?.m_headHairs, d.HairIndex);
            Construir(ao, PartID.FaceHair, ManagerHairRegistry?.m_facialHairs, d.FacialHairIndex);
            Construir(ao, PartID.OutfitTop, OutfitsRegistry?.OutfitsTorso, d.OutfitTorsoIndex);
            Construir(ao, PartID.OutfitBottom, OutfitsRegistry?.OutfitsLegs, d.OutfitLegsIndex);
            Construir(ao, PartID.OutfitShoes, OutfitsRegistry?.OutfitsFeet, d.OutfitFeetIndex);
            Construir(ao, PartID.OutfitHat, OutfitsRegistry?.OutfitsHat, d.OutfitHatIndex);
            ao.GetPart(PartID.Hair)?.GetComponentInChildren<AppearanceHairObject>(true)
              ?.Colourise(d.HairColourH, d.HairColourS, d.HairColourB, SubPartSlot.Generic);
            ao.GetPart(PartID.FaceHair)?.GetComponentInChildren<AppearanceFacialHairObject>(true)
              ?.Colourise(d.FacialHairColourH, d.FacialHairColourS, d.FacialHairColourB, SubPartSlot.Generic);
            Pesar(ao, d.Weight);
        }

        /// <summary>The body weight (0..1, 0.5 the middle) on the parts' own meshes: above the middle
        /// their endo shapes (the face's WeightMorph_02) up to 100, below it the ecto ones (WeightMorph_01).</summary>
        private static void Pesar(AppearanceObject ao, float peso)
        {
            float endo = Mathf.Clamp01(peso * 2f - 1f) * 100f, ecto = Mathf.Clamp01(1f - peso * 2f) * 100f;
            foreach (var p in ao.GetComponentsInChildren<AppearancePart>(true))
                foreach (var r in p.m_renderers ?? Array.Empty<SkinnedMeshRenderer>())
                    for (int k = 0; r != null && r.sharedMesh != null && k < r.sharedMesh.blendShapeCount; k++)
                    {
                        string n = r.sharedMesh.GetBlendShapeName(k);
                        if (n.EndsWith("_endo") || n == "WeightMorph_02") r.SetBlendShapeWeight(k, endo);
                        else if (n.EndsWith("_ecto") || n == "WeightMorph_01") r.SetBlendShapeWeight(k, ecto);
                    }
        }

        private void Construir<T>(AppearanceObject ao, PartID slot, ChanceTable<T> tabela, int indice) where T : RegistryItem
        {
            if (tabela == null) return;
            var item = tabela.Get(indice);
            if (construidos.TryGetValue(slot, out var feito) && feito == indice && (ao.GetPart(slot) != null || item?.m_assetReference == null)) return;
            construidos[slot] = indice;
            GameObject copia = null;
            if (item?.m_assetReference != null)
            {
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(item.m_assetReference.RuntimeKey).WaitForCompletion();
                if (prefab != null) { copia = Instantiate(prefab, ao.transform); copia.name = prefab.name; Religar(ao, copia); }
            }
            ao.SetPart(slot, copia);
        }

        /// <summary>A part's skinned renderers move onto the avatar's own bones (same names); the
        /// skeleton the part was authored on is dropped.</summary>
        private void Religar(AppearanceObject ao, GameObject copia)
        {
            var ossos = new Dictionary<string, Transform>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Character_") && !t.IsChildOf(ao.transform)) ossos.TryAdd(t.name, t);
            foreach (var smr in copia.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] b = smr.bones;
                for (int i = 0; i < b.Length; i++) if (b[i] != null && ossos.TryGetValue(b[i].name, out var o)) b[i] = o;
                smr.bones = b;
                if (smr.rootBone != null && ossos.TryGetValue(smr.rootBone.name, out var r)) smr.rootBone = r;
            }
            foreach (Transform f in copia.transform) if (f.name.StartsWith("Character_")) Destroy(f.gameObject);
        }

        /// <summary>Applies the current data to the avatar, then calls onDone.</summary>
        public void ApplyUpdates(Il2CppSystem.Action onDone)
        {
            SetPartsFromAppearanceData();
            onDone?.Invoke();
        }
    }
}

namespace FM.Graphics.CharacterBuilder.AssetRegistry.Data
{
    public enum SubPartSlot { Generic, Root, Tip, Cap }

    [Flags]
    public enum EthnicityFlags { None = 0, European = 1, African = 2, Asian = 4, LatinAmerican = 8, MiddleEastern = 16, All = 31 }

    /// <summary>The items of one kind in a registry; an item's index in m_assets is the index the
    /// appearance data stores. Random picks follow the items' chance weights.</summary>
    public class ChanceTable<T> : Il2CppSystem.Object where T : RegistryItem
    {
        public Il2CppReferenceArray<T> m_assets = new(0);
        public ChanceTable() { }

        public int Count => m_assets?.Length ?? 0;
        public T Get(int index) => index >= 0 && index < Count ? m_assets[index] : null;

        /// <summary>Index of a random item among those that pass filter, by chance weight; -1 if none has weight.</summary>
        public int PickIndex(System.Random rng, Func<T, bool> filter)
        {
            float total = 0f;
            for (int i = 0; i < Count; i++) if (m_assets[i] != null && (filter == null || filter(m_assets[i]))) total += m_assets[i].ChanceWeight;
            if (total <= 0f) return -1;
            float alvo = (float)rng.NextDouble() * total;
            for (int i = 0; i < Count; i++)
            {
                var it = m_assets[i];
                if (it == null || (filter != null && !filter(it)) || it.ChanceWeight <= 0f) continue;
                alvo -= it.ChanceWeight;
                if (alvo < 0f) return i;
            }
            for (int i = Count - 1; i >= 0; i--)
                if (m_assets[i] != null && (filter == null || filter(m_assets[i])) && m_assets[i].ChanceWeight > 0f) return i;
            return -1;
        }
    }
}

namespace FM.Graphics.CharacterBuilder.AssetRegistry
{
    using FM.Graphics.CharacterBuilder.AppearanceController;

    /// <summary>An entry of a registry: a name and the addressable prefab it builds.</summary>
    public class RegistryItem : Il2CppSystem.Object
    {
        public string m_name;
        public AssetReference m_assetReference;
        public bool m_overrideChanceWeight;
        public float m_chanceWeight = 1f;
        public RegistryItem() { }
        /// <summary>The weight random picks use: the overridden one, or 1.</summary>
        public float ChanceWeight => m_overrideChanceWeight ? m_chanceWeight : 1f;
    }

    public class HeadHairItem : RegistryItem
    {
        public HairLength m_hairLength;
        public EthnicityFlags m_ethnicitiesAllowed = EthnicityFlags.All;
    }

    public class FacialHairItem : RegistryItem
    {
        public FacialHairLength m_length;
    }

    public class OutfitItem : RegistryItem
    {
        public PartID m_partID = PartID.OutfitTop;
    }

    public class HairRegistry : ScriptableObject
    {
        public ChanceTable<HeadHairItem> m_headHairs = new();
        public ChanceTable<FacialHairItem> m_facialHairs = new();
        public HairRegistry() { }
    }

    public class OutfitsRegistry : ScriptableObject
    {
        public ChanceTable<OutfitItem> OutfitsTorso = new();
        public ChanceTable<OutfitItem> OutfitsLegs = new();
        public ChanceTable<OutfitItem> OutfitsFeet = new();
        public ChanceTable<OutfitItem> OutfitsHat = new();
        public OutfitsRegistry() { }
    }
}

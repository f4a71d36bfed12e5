// Stand-in for MyHead (GUID com.fmconsole.myhead), another BepInEx plug-in that puts the user's own
// head model on the manager avatar. The suite reaches it only by reflection: its ConfigFile through
// the chainloader, and ManagerHeads.ManagerHeadsBehaviour (static Inst; RestoreAll, ScanProfile,
// Scan(bool)). Plain behaviour: the "head" is a sphere MH_Head_<profile> with two eye spheres
// MH_EyeL / MH_EyeR, hung under the Character_Head bone of the user's avatar, sized and moved by
// the config (Overlay/Scale, OffX, OffY, OffZ, NeckRake; Eyes/EyeSize, EyeRecess; Manager/Enabled).
// The host loads it with IL2CPPChainloader.Instance.Carregar(typeof(ManagerHeads.MyHeadPlugin)).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.UI;
using SI.Match;
using UnityEngine;

namespace ManagerHeads
{
    [BepInPlugin(Guid, "MyHead", "1.0.0")]
    public class MyHeadPlugin : BasePlugin
    {
        public const string Guid = "com.fmconsole.myhead";
        internal static MyHeadPlugin Instancia;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<string> Profile;
        internal ConfigEntry<float> Scale, OffX, OffY, OffZ, NeckRake, EyeSize, EyeRecess;

        public override void Load()
        {
            Instancia = this;
            Enabled = Config.Bind("Manager", "Enabled", true, "Put the profile's head on the user's manager.");
            Profile = Config.Bind("Manager", "Profile", "default", "Profile folder under MyHead/profiles.");
            Scale = Config.Bind("Overlay", "Scale", 1f, "Head scale (1 = 100 %).");
            OffX = Config.Bind("Overlay", "OffX", 0f, "Sideways offset, metres.");
            OffY = Config.Bind("Overlay", "OffY", 0f, "Height offset, metres.");
            OffZ = Config.Bind("Overlay", "OffZ", 0f, "Forward offset, metres.");
            NeckRake = Config.Bind("Overlay", "NeckRake", 0.01f, "How far the head sits back over the neck, metres.");
            EyeSize = Config.Bind("Eyes", "EyeSize", 1f, "Eye scale (1 = 100 %).");
            EyeRecess = Config.Bind("Eyes", "EyeRecess", 0.002f, "How far the eyes sit inside the head, metres.");
            AddComponent<ManagerHeadsBehaviour>();
            Log.LogInfo("MyHead loaded");
        }
    }

    public class ManagerHeadsBehaviour : MonoBehaviour
    {
        public static ManagerHeadsBehaviour Inst;
        private const string Prefixo = "MH_Head_";
        private const float Raio = 0.1f, RaioOlho = 0.012f;
        private const float Intervalo = 1f;
        private string perfil;
        private float proxima;

        public ManagerHeadsBehaviour() { }

        private static MyHeadPlugin P => MyHeadPlugin.Instancia;

        private void Awake() { Inst = this; }

        /// <summary>Scans on its own once a second, so a new avatar gets the head.</summary>
        private void Update()
        {
            if (Time.time < proxima) return;
            proxima = Time.time + Intervalo;
            if (P != null && P.Enabled.Value) Scan(false);
        }

        /// <summary>The profile folder: MyHead/profiles/&lt;Profile&gt; under the plug-ins folder.</summary>
        public static string PastaPerfil => Path.Combine(Paths.PluginPath, "MyHead", "profiles", P?.Profile.Value ?? "default");

        /// <summary>Reads the profile from disk: its name is the folder's, or the first line of head.txt in it.</summary>
        public void ScanProfile()
        {
            var nome = P?.Profile.Value ?? "default";
            try
            {
                var arq = Path.Combine(PastaPerfil, "head.txt");
                if (File.Exists(arq))
                {
                    var l = File.ReadLines(arq).FirstOrDefault()?.Trim();
                    if (!string.IsNullOrEmpty(l)) nome = l;
                }
            }
            catch (Exception e) { P?.Log.LogWarning($"profile: {e.Message}"); }
            perfil = string.Concat(nome.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_'));
            P?.Log.LogInfo($"profile '{perfil}'");
        }

        /// <summary>Puts the head on every avatar of the user (SelfPlayer, or the editor's) that lacks one (all of them when force is set).</summary>
        public void Scan(bool force)
        {
            if (perfil == null) ScanProfile();
            int n = 0;
            foreach (var ac in UnityEngine.Object.FindObjectsOfType<AppearanceController>())
            {
                if (ac == null || (ac.Role != CharacterRole.SelfPlayer && ac.UsageContext != CharacterUsageContext.Editor)) continue;
                var osso = Achar(ac.transform, "Character_Head");
                if (osso == null) continue;
                var ja = Cabecas(ac.transform).ToList();
                if (ja.Count > 0 && !force) continue;
                foreach (var c in ja) Tirar(c);
                Montar(osso);
                n++;
            }
            if (n > 0) P?.Log.LogInfo($"head '{perfil}' put on {n} avatar(s)");
        }

        /// <summary>Takes every head off the avatars.</summary>
        public void RestoreAll()
        {
            int n = 0;
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t != null && t.name.StartsWith(Prefixo)).ToList())
            {
                Tirar(t);
                n++;
            }
            if (n > 0) P?.Log.LogInfo($"restored {n} head(s)");
        }

        private static void Tirar(Transform cabeca)
        {
            cabeca.SetParent(null, false);
            UnityEngine.Object.Destroy(cabeca.gameObject);
        }

        private static IEnumerable<Transform> Cabecas(Transform raiz)
        {
            foreach (Transform f in raiz)
            {
                if (f.name.StartsWith(Prefixo)) yield return f;
                foreach (var g in Cabecas(f)) yield return g;
            }
        }

        private static Transform Achar(Transform t, string nome)
        {
            if (t.name == nome) return t;
            foreach (Transform f in t) { var a = Achar(f, nome); if (a != null) return a; }
            return null;
        }

        /// <summary>Head centre sits above the bone, moved back by NeckRake and by the offsets; eyes on its front.</summary>
        private void Montar(Transform osso)
        {
            float escala = P?.Scale.Value ?? 1f;
            var cabeca = Esfera(Prefixo + perfil, Raio, 16, 12);
            cabeca.transform.SetParent(osso, false);
            cabeca.transform.localPosition = new Vector3(P?.OffX.Value ?? 0f, 0.09f + (P?.OffY.Value ?? 0f), 0.01f + (P?.OffZ.Value ?? 0f) - (P?.NeckRake.Value ?? 0f));
            cabeca.transform.localScale = new Vector3(escala, escala, escala);
            float olho = RaioOlho * (P?.EyeSize.Value ?? 1f);
            float frente = Raio - olho * 0.5f - (P?.EyeRecess.Value ?? 0f);
            foreach (var (nome, lado) in new[] { ("MH_EyeL", -1f), ("MH_EyeR", 1f) })
            {
                var e = Esfera(nome, olho, 8, 6);
                e.transform.SetParent(cabeca.transform, false);
                e.transform.localPosition = new Vector3(lado * 0.032f, 0.01f, frente);
            }
        }

        /// <summary>A UV sphere of the given radius as a GameObject with MeshFilter and MeshRenderer.</summary>
        private static GameObject Esfera(string nome, float raio, int gomos, int aneis)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            for (int a = 0; a <= aneis; a++)
            {
                float lat = Mathf.PI * a / aneis;
                for (int g = 0; g <= gomos; g++)
                {
                    float lon = 2f * Mathf.PI * g / gomos;
                    v.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * raio);
                }
            }
            for (int a = 0; a < aneis; a++)
                for (int g = 0; g < gomos; g++)
                {
                    int i = a * (gomos + 1) + g, j = i + gomos + 1;
                    tri.AddRange(new[] { i, i + 1, j, i + 1, j + 1, j });
                }
            var malha = new Mesh { name = nome };
            malha.vertices = v.ToArray();
            malha.triangles = tri.ToArray();
            malha.RecalculateNormals();
            malha.RecalculateBounds();
            var go = new GameObject(nome);
            go.AddComponent<MeshFilter>().sharedMesh = malha;
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}

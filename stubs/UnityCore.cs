// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour, ScriptableObject), its lookups, Instantiate/Destroy with Unity's null for
// destroyed objects, Time, Resources and Screen. The frame loop (Quadros.Rodar) moves
// time a fixed step and calls Start/Update/LateUpdate on live MonoBehaviours, as the player loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>
    /// Every Object adds itself to a shared live list when built and leaves it in Destruir, and the
    /// finds, Resources lookups and the frame loop all read a copy of that list that skips
    /// destroyed entries. A GameObject keeps its Transform as its first component, and the
    /// parent-child tree lives on Transforms. Roots recorded in Quadros.Prefabs are left out of
    /// scene lookups and get no Awake or Update. Instantiate deep-copies a GameObject tree, points
    /// references at the clones, then sends Awake through Quadros.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        private static int proximoId;
        internal static readonly List<Object> Vivos = new();
        private readonly int id;
        internal bool destruido;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer)
        {
            id = -(++proximoId);
            lock (Vivos) Vivos.Add(this);
        }

        private string nome = "";
        public virtual string name { get => nome; set => nome = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Unity's null: a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destruido, bn = b is null || b.destruido;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destruido;
        public override int GetHashCode() => id;

        protected virtual void AoDestruir() { }

        /// <summary>
        /// Destruction takes effect at once here, components and children included; Unity defers
        /// Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (!(o is null) && !o.destruido) o.Destruir(); }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing in this stub; Unity moves the object's root into a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal void Destruir()
        {
            switch (this)
            {
                case GameObject go:
                    destruido = true;   // before its components: the Transform's Destruir below must not destroy go again
                    foreach (Transform filho in go.transform.Filhos.ToArray()) Destroy(filho.gameObject);
                    foreach (var c in go.Componentes.ToArray()) c.Destruir();
                    go.transform.SetParent(null);
                    break;
                case Transform t:
                    // Destroying a Transform here destroys its whole GameObject; Unity refuses to
                    // destroy a Transform and logs an error.
                    if (t.gameObject != null && !t.gameObject.destruido) { Destroy(t.gameObject); return; }
                    break;
                case Component c:
                    c.gameObject?.Componentes.Remove(c);
                    break;
            }
            destruido = true;
            AoDestruir();
            lock (Vivos) Vivos.Remove(this);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clonar(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Clonar(original, null);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return (T)c;
        }

        private static Object Clonar(Object original, Transform pai)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                var go = (GameObject)Clonar(comp.gameObject, pai);
                var indice = comp.gameObject.Componentes.IndexOf(comp);
                return go.Componentes[indice];
            }
            if (original is not GameObject orig)
            {
                var copia = (Object)original.CopiaRasa();
                copia.NovoId();
                copia.AoCopiar(original);
                copia.name = original.name + "(Clone)";
                return copia;
            }
            var mapa = new Dictionary<Object, Object>();
            var raiz = ClonarArvore(orig, mapa);
            raiz.name = orig.name + "(Clone)";
            foreach (var novo in mapa.Values) if (novo is Component c) Remapear(c, mapa);
            raiz.transform.SetParent(pai, false);
            foreach (var novo in mapa.Values) if (novo is MonoBehaviour mb) Quadros.Acordar(mb);
            return raiz;
        }

        internal object CopiaRasa() => MemberwiseClone();
        /// <summary>Called on an asset copy made by Instantiate (Mesh, Material, Texture...), to copy what a shallow copy would share.</summary>
        protected virtual void AoCopiar(Object original) { }

        internal void NovoId()
        {
            typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, -(++proximoId));
            typeof(Il2CppObjectBase).GetField("ponteiro", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, IntPtr.Zero);
            lock (Vivos) Vivos.Add(this);
        }

        private static GameObject ClonarArvore(GameObject orig, Dictionary<Object, Object> mapa)
        {
            var go = new GameObject(orig.name, true);
            go.layer = orig.layer; go.hideFlags = orig.hideFlags; go.ativoProprio = orig.ativoProprio; go.tag = orig.tag;
            mapa[orig] = go;
            foreach (var c in orig.Componentes)
            {
                Component novo;
                if (c is Transform t)
                {
                    novo = go.transform;
                    go.transform.localPosition = t.localPosition; go.transform.localRotation = t.localRotation; go.transform.localScale = t.localScale;
                }
                else
                {
                    // A shallow copy carries every field into the clone, private and unserialized
                    // ones included; Unity's Instantiate copies only serialized data.
                    novo = (Component)c.CopiaRasa();
                    novo.NovoId();
                    novo.gameObject = go;
                    go.Componentes.Add(novo);
                    novo.AoClonar(c);
                }
                mapa[c] = novo;
            }
            foreach (Transform filho in orig.transform.Filhos)
            {
                var f = ClonarArvore(filho.gameObject, mapa);
                f.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void Remapear(Component c, Dictionary<Object, Object> mapa)
        {
            for (var tipo = c.GetType(); tipo != null && tipo != typeof(Component); tipo = tipo.BaseType)
                foreach (var f in tipo.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && mapa.TryGetValue(o, out var n)) f.SetValue(c, n);
                    else if (v is Object[] arr && arr.Any(x => x is not null && mapa.ContainsKey(x)))
                    {
                        var novo = (Object[])arr.Clone();
                        for (int i = 0; i < novo.Length; i++) if (novo[i] is not null && mapa.TryGetValue(novo[i], out var m)) novo[i] = m;
                        f.SetValue(c, novo);
                    }
                    else if (v is System.Collections.IList lista && !(v is Array) && f.FieldType.IsGenericType)
                    {
                        var arg = f.FieldType.GetGenericArguments()[0];
                        if (!typeof(Object).IsAssignableFrom(arg)) continue;
                        var nova = (System.Collections.IList)Activator.CreateInstance(f.FieldType);
                        foreach (var x in lista) nova.Add(x is Object xo && mapa.TryGetValue(xo, out var m) ? m : x);
                        f.SetValue(c, nova);
                    }
                }
        }

        internal static IEnumerable<T> Todos<T>() where T : Object
        {
            Object[] copia;
            lock (Vivos) copia = Vivos.ToArray();
            return copia.OfType<T>().Where(o => !o.destruido);
        }

        internal static bool NaCena(Object o, bool inativos) => o switch
        {
            GameObject g => g.transform.NaCena && (inativos || g.activeInHierarchy),
            Component c => c.gameObject != null && c.gameObject.transform.NaCena && (inativos || c.gameObject.activeInHierarchy),
            _ => false
        };

        public static T[] FindObjectsOfType<T>() where T : Object => Todos<T>().Where(o => NaCena(o, false)).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Todos<T>().Where(o => NaCena(o, includeInactive)).ToArray();
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type tipo) =>
            Todos<Object>().Where(o => tipo.Gerenciado.IsInstanceOfType(o) && NaCena(o, false)).ToArray();
        /// <summary>
        /// The sort mode is ignored here; Unity sorts by instance ID when asked.
        /// </summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type tipo, FindObjectsSortMode modo) =>
            FindObjectsOfType(tipo);
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        /// <summary>Called on a copy made by Instantiate, to copy what a shallow copy would share.</summary>
        internal protected virtual void AoClonar(Component original) { }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inativos) where T : class => gameObject.GetComponentInChildren<T>(inativos);
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class => gameObject.GetComponentsInChildren<T>(inativos);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        internal bool iniciado;
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Componentes = new();
        internal bool ativoProprio = true;

        internal GameObject(string name, bool comTransform)
        {
            this.name = name;
            Componentes.Add(new Transform { gameObject = this });
        }
        public GameObject(string name) : this(name, true) { }

        public Transform transform => (Transform)Componentes[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => ativoProprio;
        public bool activeInHierarchy => ativoProprio && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any string is compared here; Unity logs an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// On activation, Awake goes only to behaviours not yet awoken, and nothing else is sent.
        /// Unity also calls OnEnable when an object is activated and OnDisable when it is
        /// deactivated.
        /// </summary>
        public void SetActive(bool v)
        {
            if (ativoProprio == v) return;
            ativoProprio = v;
            if (v) foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) Quadros.Acordar(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var ctor = t.GetConstructor(Type.EmptyTypes);
            var c = ctor != null ? (Component)ctor.Invoke(null) : (Component)Activator.CreateInstance(t, IntPtr.Zero);
            c.gameObject = this;
            Componentes.Add(c);
            // Only Awake is called here; Unity also calls OnEnable on an enabled component of an
            // active object.
            if (c is MonoBehaviour mb) Quadros.Acordar(mb);
            return c;
        }

        private IEnumerable<T> Meus<T>() where T : class => Componentes.Where(c => !c.destruido).OfType<T>();
        public T GetComponent<T>() where T : class => Meus<T>().FirstOrDefault();

        private IEnumerable<GameObject> Descendentes(bool inativos)
        {
            if (!inativos && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform f in transform.Filhos.ToArray())
                foreach (var d in f.gameObject.Descendentes(inativos)) yield return d;
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inativos) where T : class => Descendentes(inativos).SelectMany(g => g.Meus<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inativos) where T : class => Descendentes(inativos).SelectMany(g => g.Meus<T>()).ToArray();
        private IEnumerable<GameObject> Ascendentes()
        {
            for (var t = transform; t != null; t = t.parent) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool inativos) where T : class => Ascendentes().Where(g => inativos || g.activeInHierarchy).SelectMany(g => g.Meus<T>()).FirstOrDefault();
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> Filhos = new();
        private Transform pai;
        private Vector3 posLocal, escalaLocal = Vector3.one;
        private Quaternion rotLocal = Quaternion.identity;

        public Transform() { }

        /// <summary>Prefabs are kept out of the scene: a root under Quadros.Prefabs is not looked up.</summary>
        internal bool NaCena => !Quadros.Prefabs.Contains(root.gameObject);

        public Transform parent { get => pai; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.pai != null) t = t.pai; return t; } }
        public int childCount => Filhos.Count;
        public Transform GetChild(int i) => Filhos[i];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool manterMundo)
        {
            var m = localToWorldMatrix;
            pai?.Filhos.Remove(this);
            pai = p;
            p?.Filhos.Add(this);
            if (manterMundo)
            {
                var local = (p == null ? Matrix4x4.identity : p.worldToLocalMatrix) * m;
                posLocal = local.GetColumn(3);
                rotLocal = local.rotation;
                escalaLocal = local.lossyScale;
            }
        }
        public bool IsChildOf(Transform t) { for (var x = this; x != null; x = x.pai) if (x == t) return true; return false; }
        public Transform Find(string caminho)
        {
            var t = this;
            foreach (var parte in caminho.Split('/'))
            {
                t = t.Filhos.FirstOrDefault(f => f.gameObject.name == parte);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => posLocal; set => posLocal = value; }
        public Quaternion localRotation { get => rotLocal; set => rotLocal = value; }
        public Vector3 localScale { get => escalaLocal; set => escalaLocal = value; }
        public Matrix4x4 localMatrix => Matrix4x4.TRS(posLocal, rotLocal, escalaLocal);
        public Matrix4x4 localToWorldMatrix => pai == null ? localMatrix : pai.localToWorldMatrix * localMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn(3);
            set => posLocal = pai == null ? value : pai.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => pai == null ? rotLocal : pai.rotation * rotLocal;
            set => rotLocal = pai == null ? value : Quaternion.Inverse(pai.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void LookAt(Vector3 alvo) => LookAt(alvo, Vector3.up);
        public void LookAt(Vector3 alvo, Vector3 cima) => rotation = Quaternion.LookRotation(alvo - position, cima);
        public IEnumerator<Transform> GetEnumerator() => Filhos.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Both follow the scaled time here, so timeScale changes them; in Unity neither depends on
        /// timeScale.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>The stand-in's player loop: each frame moves time a fixed step and runs the live MonoBehaviours.</summary>
    public static class Quadros
    {
        public const float Passo = 1f / 30f;
        internal static readonly HashSet<GameObject> Prefabs = new();
        internal static readonly List<System.Collections.IEnumerator> Rotinas = new();
        private static readonly List<MonoBehaviour> acordados = new();
        /// <summary>Errors thrown by Update methods, as Unity logs them.</summary>
        public static event Action<string> Erro;
        /// <summary>Runs before the MonoBehaviours of a frame (the game's own per-frame work).</summary>
        public static event Action AntesDoQuadro;
        /// <summary>Runs after the LateUpdates of a frame (rendering, end of frame).</summary>
        public static event Action FimDoQuadro;

        /// <summary>Keeps a GameObject out of the scene, like a prefab asset.</summary>
        public static void MarcarPrefab(GameObject go) { Prefabs.Add(go); go.hideFlags = HideFlags.HideInHierarchy; }

        internal static void Acordar(MonoBehaviour mb)
        {
            if (acordados.Contains(mb)) return;
            acordados.Add(mb);
            if (mb.gameObject == null || !mb.gameObject.activeInHierarchy || Prefabs.Contains(mb.transform.root.gameObject)) { acordados.Remove(mb); return; }
            Chamar(mb, "Awake");
        }

        private static void Chamar(MonoBehaviour mb, string metodo)
        {
            var m = mb.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Erro?.Invoke($"{mb.GetType().Name}.{metodo}: {e.InnerException}"); }
        }

        public static void Rodar(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Time.frameCount++;
                Time.time += Passo * Time.timeScale;
                AntesDoQuadro?.Invoke();
                var vivos = Object.Todos<MonoBehaviour>().Where(m => m.enabled && m.gameObject != null && m.gameObject.activeInHierarchy
                                                                && !Prefabs.Contains(m.transform.root.gameObject)).ToList();
                foreach (var mb in vivos) if (!mb.iniciado) { mb.iniciado = true; if (!acordados.Contains(mb)) Chamar(mb, "Awake"); Chamar(mb, "Start"); }
                foreach (var mb in vivos) if (!mb.destruido) Chamar(mb, "Update");
                foreach (var r in Rotinas.ToArray()) if (!r.MoveNext()) Rotinas.Remove(r);
                foreach (var mb in vivos) if (!mb.destruido) Chamar(mb, "LateUpdate");
                FimDoQuadro?.Invoke();
            }
        }

        public static void Segundos(float s) => Rodar(Math.Max(1, (int)Math.Ceiling(s / Passo)));
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, settable defaults here; in Unity they are read-only and report the
        /// actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Todos<T>().ToArray();
    }

    public class AsyncOperation : Il2CppSystem.Object
    {
        /// <summary>
        /// Reports done from the start; Unity's flag turns true only when the operation finishes.
        /// </summary>
        public bool isDone { get; protected set; } = true;
    }

    public static class Debug
    {
        public static event Action<string> Mensagem;
        /// <summary>
        /// Only raises Mensagem here; Unity also writes the message to its log.
        /// </summary>
        public static void LogError(object m) => Mensagem?.Invoke(m?.ToString());
    }
}

// Stand-in for the game's SI.Bindable layer: the binding store (paths -> typed values with change
// callbacks, reached by the plug-in through a native Bind pointer), the bound UI elements (grid
// selector, text, image, menu) and the menu template data the menus are built from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable.Events;
using SI.Translation;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    /// <summary>A value held by a binding: null, int, long, float, bool, string or an object.</summary>
    public class TypedValue : Il2CppSystem.Object
    {
        public object Valor { get; private set; }

        public TypedValue() { }

        public bool IsNull => Valor == null;
        public static TypedValue Create(int v) => new TypedValue { Valor = v };
        public static TypedValue Create(string v) => new TypedValue { Valor = v };
        public static TypedValue Null => new TypedValue();

        public string AsString() => Valor switch
        {
            null => null,
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Valor.ToString(),
        };

        public int AsInt() => Valor switch
        {
            null => 0,
            int i => i,
            long l => (int)l,
            float f => (int)f,
            bool b => b ? 1 : 0,
            string s => int.Parse(s, CultureInfo.InvariantCulture),
            _ => throw new InvalidCastException($"TypedValue {Valor.GetType().Name} nao e int"),
        };

        public override string ToString() => AsString() ?? "null";
    }

    /// <summary>
    /// A set of binding paths with values. Each distinct path gets a Key; callbacks bound to a path
    /// are called on every change event of that path.
    /// </summary>
    public class Bindings : Il2CppSystem.Object
    {
        public struct Key : IEquatable<Key>
        {
            public ulong Value;
            public Key(ulong value) { Value = value; }
            public bool Equals(Key o) => Value == o.Value;
            public override bool Equals(object o) => o is Key k && Equals(k);
            public override int GetHashCode() => Value.GetHashCode();
            public override string ToString() => Value.ToString();
        }

        /// <summary>IL2CPP delegate type of the change callbacks (key, new value).</summary>
        public sealed class ValueChangedCallback : Il2CppSystem.MulticastDelegate
        {
            public ValueChangedCallback(System.Action<Key, TypedValue> a) : base(a) { }
            public void Invoke(Key key, TypedValue value) => ((System.Action<Key, TypedValue>)Alvo)?.Invoke(key, value);
            public static implicit operator ValueChangedCallback(System.Action<Key, TypedValue> a) => a == null ? null : new ValueChangedCallback(a);
        }

        [Flags]
        public enum SetFlags { None = 0, ChangeEvent = 1, Force = 2 }

        /// <summary>One subscription: who asked (may be null) and the callback.</summary>
        public sealed class Inscricao
        {
            public Il2CppSystem.Object Dono;
            public ValueChangedCallback Callback;
        }

        private static ulong proximaChave;
        private static readonly Dictionary<string, Key> chaves = new(StringComparer.Ordinal);
        private static readonly Dictionary<ulong, string> caminhos = new();

        private readonly Dictionary<ulong, TypedValue> valores = new();
        private readonly Dictionary<ulong, List<Inscricao>> inscritos = new();

        public Bindings() { }

        /// <summary>The key of a path (the same for every Bindings); a new path gets the next key.</summary>
        public static Key GetKey(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            lock (chaves)
            {
                if (!chaves.TryGetValue(path, out var k))
                {
                    k = new Key(++proximaChave);
                    chaves[path] = k;
                    caminhos[k.Value] = path;
                }
                return k;
            }
        }

        public static string GetPath(Key key) { lock (chaves) return caminhos.TryGetValue(key.Value, out var p) ? p : null; }

        /// <summary>
        /// Subscribes the callback to the path and returns the path's key. When the path already
        /// holds a value the callback is called with it at once.
        /// </summary>
        public Key Bind(string path, Il2CppSystem.Object owner, ValueChangedCallback callback)
        {
            var k = GetKey(path);
            if (callback != null)
            {
                if (!inscritos.TryGetValue(k.Value, out var l)) inscritos[k.Value] = l = new List<Inscricao>();
                l.Add(new Inscricao { Dono = owner, Callback = callback });
                if (valores.TryGetValue(k.Value, out var v) && v != null && !v.IsNull) Chamar(callback, k, v);
            }
            return k;
        }

        public TypedValue Get(Key key) => valores.TryGetValue(key.Value, out var v) ? v : TypedValue.Null;
        public TypedValue Get(string path) => Get(GetKey(path));

        /// <summary>Stores the value; with ChangeEvent every callback bound to the key is called.</summary>
        public void Set(ref Key key, TypedValue value, SetFlags flags)
        {
            valores[key.Value] = value ?? TypedValue.Null;
            if ((flags & SetFlags.ChangeEvent) == 0) return;
            if (!inscritos.TryGetValue(key.Value, out var l)) return;
            foreach (var i in l.ToArray()) Chamar(i.Callback, key, valores[key.Value]);
        }

        public void Set(string path, TypedValue value, SetFlags flags = SetFlags.ChangeEvent)
        {
            var k = GetKey(path);
            Set(ref k, value, flags);
        }

        private static void Chamar(ValueChangedCallback cb, Key k, TypedValue v)
        {
            try { cb?.Invoke(k, v); }
            catch (Exception e) { Debug.LogError($"Bindings: callback de {GetPath(k)}: {e}"); }
        }

        // The "native" Bind(in ReadOnlySpan<char> path, Object owner, ValueChangedCallback callback):
        // args[0] points at the span header (char pointer, then int length), args[1] and args[2] are
        // object pointers. Returns the Key boxed.
        private static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0 =
            NativeMethods.Register(BindNativo);

        private static unsafe IntPtr BindNativo(Il2CppObjectBase obj, IntPtr param)
        {
            var self = obj as Bindings ?? throw new NullReferenceException("Bind: objeto nao e Bindings");
            void** args = (void**)param;
            byte* span = (byte*)args[0];
            var texto = *(IntPtr*)span;
            int tamanho = *(int*)(span + 8);
            string path = tamanho == 0 ? "" : new string((char*)texto, 0, tamanho);
            var owner = Il2CppObjectBase.FromPointer((IntPtr)args[1]) as Il2CppSystem.Object;
            var callback = Il2CppObjectBase.FromPointer((IntPtr)args[2]) as ValueChangedCallback;
            var k = self.Bind(path, owner, callback);
            return NativeMethods.Box((long)k.Value);
        }
    }

    /// <summary>Path of a binding as stored on a bound element.</summary>
    public class BindingPath : Il2CppSystem.Object
    {
        public string m_path;
        public BindingPath() { }
        public BindingPath(string path) { m_path = path; }
        public override string ToString() => m_path;
    }

    /// <summary>A grid of choices whose selected index is bound to a binding path.</summary>
    public class GridSelector : VisualElement
    {
        public Bindings m_bindings;
        public Bindings.Key m_selectionIndexKey;
        public BindingPath SelectionIndexBinding { get; set; } = new BindingPath();
        /// <summary>The list last given to SetList.</summary>
        public Il2CppSystem.Collections.IList m_items;
        public int m_selectedIndex = -1;
        public Bindings.ValueChangedCallback m_callback;

        public GridSelector() { }

        public int ItemCount => m_items?.Count ?? 0;
        public int SelectedIndex => m_selectedIndex;

        /// <summary>Binds the selected index to a path of the given bindings.</summary>
        public void BindSelectionIndex(Bindings bindings, string path)
        {
            m_bindings = bindings;
            SelectionIndexBinding = new BindingPath(path);
            m_callback = new Bindings.ValueChangedCallback(OnBoundSelectionIndexChanged);
            m_selectionIndexKey = bindings.Bind(path, this, m_callback);
        }

        /// <summary>The table the cells take their images from (row value = row of the table).</summary>
        public SI.Core.DataCollection m_dataCollection;

        /// <summary>Shows one cell per item (its image from the table's first Images column); a
        /// click on a cell selects it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetList(Il2CppSystem.Collections.IList list)
        {
            m_items = list;
            if (m_selectedIndex >= ItemCount) m_selectedIndex = -1;
            Clear();
            SI.Core.StringDataSet imagens = null;
            for (int i = 0; m_dataCollection?.ColumnData != null && i < m_dataCollection.ColumnData.Count && imagens == null; i++)
                if (m_dataCollection.ColumnData[i] is SI.Core.StringDataSet s && s.Name.StartsWith("Images")) imagens = s;
            for (int i = 0; i < ItemCount; i++)
            {
                int linha = (list[i] as TypedValue)?.AsInt() ?? i, pos = i;
                var celula = new VisualElement { name = "grid-cell" };
                var imagem = new SI.UI.Image();
                celula.Add(imagem);
                Add(celula);
                celula.RegisterCallback<ClickEvent>((System.Action<ClickEvent>)(_ => OnSelectionChanged(pos, celula, true, true)));
                imagem.SetImage(imagens != null && linha >= 0 && linha < imagens.Count ? imagens.m_rows[linha] : null, null);
            }
        }

        /// <summary>A cell was chosen: marks it, and with updateBinding writes the index to the binding.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSelectionChanged(int index, VisualElement item, bool updateBinding, bool notify)
        {
            m_selectedIndex = index;
            if (updateBinding && m_bindings != null)
            {
                var key = m_selectionIndexKey;
                m_bindings.Set(ref key, TypedValue.Create(index), notify ? Bindings.SetFlags.ChangeEvent : Bindings.SetFlags.None);
            }
        }

        /// <summary>The bound index changed: marks that cell (-1 or a null value marks none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBoundSelectionIndexChanged(Bindings.Key key, TypedValue value)
        {
            int i = -1;
            if (value != null && !value.IsNull && int.TryParse(value.AsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) i = v;
            m_selectedIndex = i;
        }
    }

    /// <summary>The game's text element.</summary>
    public class SIText : TextElement
    {
        public SIText() { }
    }

    /// <summary>The game's bindable image element.</summary>
    public class SIImage : SI.UI.Image
    {
        public SIImage() { }
    }

    /// <summary>A menu asset: the tree of items (label, style, icon, events, children).</summary>
    public class MenuTemplate : ScriptableObject
    {
        public enum MenuItemType { Button, Tab, Toggle, Group }

        public class MenuData : Il2CppSystem.Object
        {
            public MenuItemType m_type;
            public string m_style;
            public string m_icon;
            public TranslationID m_label;
            public Il2CppReferenceArray<MenuData> m_children;
            public string m_dataBinding;
            public string m_labelProperty;
            public EventList m_events;
            public string m_eventsData;
            /// <summary>The page (UXML) this item shows.</summary>
            public UnityEngine.AddressableAssets.AssetReferenceT<VisualTreeAsset> m_template;

            public MenuData() { }
        }
    }

    /// <summary>A menu that shows one choice per item of a menu template.</summary>
    public class SIMenu : VisualElement
    {
        /// <summary>The items the choices were last built from.</summary>
        public Il2CppReferenceArray<MenuTemplate.MenuData> m_items;
        /// <summary>One element per non-null item, in order, with its item.</summary>
        public readonly List<(MenuTemplate.MenuData item, SIText choice)> m_choices = new();
        /// <summary>Called with the item of a clicked choice (the menu's owner raises its events).</summary>
        public System.Action<MenuTemplate.MenuData> m_onChoice;

        public SIMenu() { }

        /// <summary>Replaces the menu's children with one labelled choice per item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildChoices(Il2CppReferenceArray<MenuTemplate.MenuData> data)
        {
            m_items = data;
            foreach (var (_, el) in m_choices) el.RemoveFromHierarchy();
            m_choices.Clear();
            for (int i = 0; data != null && i < data.Length; i++)
            {
                var item = data[i];
                if (item == null) continue;
                var el = new SIText { name = item.m_style ?? "", text = item.m_label.GetTranslatedString() };
                el.RegisterCallback<ClickEvent>((System.Action<ClickEvent>)(_ => m_onChoice?.Invoke(item)));
                Add(el);
                m_choices.Add((item, el));
            }
        }
    }
}

namespace SI.Bindable.Mutable
{
    /// <summary>The game-wide bindings (registered in GameSubsystems).</summary>
    public class BindingSubsystem : SI.Bindable.Bindings
    {
        public BindingSubsystem() { }

        /// <summary>Host side: sets a text value on the registered subsystem, with a change event.</summary>
        public static void Definir(string path, string valor)
        {
            var s = SI.Core.GameSubsystems.Get<BindingSubsystem>() ?? throw new InvalidOperationException("BindingSubsystem nao registrado");
            s.Set(path, SI.Bindable.TypedValue.Create(valor));
        }
    }
}

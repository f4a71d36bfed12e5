// Stand-in for UnityEngine.UIElements (UI Toolkit) as the game uses it: a real tree of visual
// elements (logical and physical children, contentContainer), inline styles with a resolved view,
// USS class lists, a small block layout (sizes and positions good enough for worldBound and
// picking), event callbacks with trickle-down / bubble-up dispatch, the controls the plug-in makes
// or finds (Button, Slider, TextField, ScrollView, Image, Label), UIDocument,
// VisualTreeAsset templates (deep copies of a registered tree) and the UQuery lookups.
// The host drives it with VisualElement.Enviar/Clicar, Slider.value, IPanel.Pick and
// VisualTreeAsset.Registrar. Also TextAnchor and FontStyle (UnityEngine), which the styles use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    // ---------------- style values ----------------

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public override string ToString() => unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }

    /// <summary>keyword Undefined means "value is set"; Null (the default of an inline style) means "not set".</summary>
    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
    }

    public struct StyleBackground
    {
        public Background value; public StyleKeyword keyword;
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new(k);
    }

    /// <summary>The inline style of an element.</summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
    }

    internal sealed class EstiloInline : IStyle
    {
        private const StyleKeyword N = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = N;
        public StyleEnum<Visibility> visibility { get; set; } = N;
        public StyleEnum<Position> position { get; set; } = N;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = N;
        public StyleEnum<Wrap> flexWrap { get; set; } = N;
        public StyleEnum<Align> alignItems { get; set; } = N;
        public StyleEnum<Align> alignSelf { get; set; } = N;
        public StyleEnum<Justify> justifyContent { get; set; } = N;
        public StyleFloat flexGrow { get; set; } = N;
        public StyleFloat flexShrink { get; set; } = N;
        public StyleLength left { get; set; } = N;
        public StyleLength top { get; set; } = N;
        public StyleLength right { get; set; } = N;
        public StyleLength bottom { get; set; } = N;
        public StyleLength width { get; set; } = N;
        public StyleLength height { get; set; } = N;
        public StyleLength minWidth { get; set; } = N;
        public StyleLength minHeight { get; set; } = N;
        public StyleLength maxWidth { get; set; } = N;
        public StyleLength maxHeight { get; set; } = N;
        public StyleLength marginLeft { get; set; } = N;
        public StyleLength marginRight { get; set; } = N;
        public StyleLength marginTop { get; set; } = N;
        public StyleLength marginBottom { get; set; } = N;
        public StyleLength paddingLeft { get; set; } = N;
        public StyleLength paddingRight { get; set; } = N;
        public StyleLength paddingTop { get; set; } = N;
        public StyleLength paddingBottom { get; set; } = N;
        public StyleFloat borderLeftWidth { get; set; } = N;
        public StyleFloat borderRightWidth { get; set; } = N;
        public StyleFloat borderTopWidth { get; set; } = N;
        public StyleFloat borderBottomWidth { get; set; } = N;
        public StyleColor borderLeftColor { get; set; } = N;
        public StyleColor borderRightColor { get; set; } = N;
        public StyleColor borderTopColor { get; set; } = N;
        public StyleColor borderBottomColor { get; set; } = N;
        public StyleLength borderTopLeftRadius { get; set; } = N;
        public StyleLength borderTopRightRadius { get; set; } = N;
        public StyleLength borderBottomLeftRadius { get; set; } = N;
        public StyleLength borderBottomRightRadius { get; set; } = N;
        public StyleColor backgroundColor { get; set; } = N;
        public StyleColor color { get; set; } = N;
        public StyleBackground backgroundImage { get; set; } = N;
        public StyleFloat opacity { get; set; } = N;
        public StyleLength fontSize { get; set; } = N;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = N;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = N;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = N;
        internal EstiloInline Copia() => (EstiloInline)MemberwiseClone();
    }

    /// <summary>The computed style: the inline style over the defaults (visibility is inherited).</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        FlexDirection flexDirection { get; }
        float opacity { get; }
        float top { get; }
        Color color { get; }
        Background backgroundImage { get; }
    }

    internal sealed class EstiloResolvido : IResolvedStyle
    {
        private readonly VisualElement e;
        internal EstiloResolvido(VisualElement e) { this.e = e; }
        private IStyle s => e.style;
        private static bool D(StyleKeyword k) => k == StyleKeyword.Undefined;
        public DisplayStyle display => D(s.display.keyword) ? s.display.value : DisplayStyle.Flex;
        public Visibility visibility => D(s.visibility.keyword) ? s.visibility.value : e.hierarchy.parent?.resolvedStyle.visibility ?? Visibility.Visible;
        public FlexDirection flexDirection => D(s.flexDirection.keyword) ? s.flexDirection.value : FlexDirection.Column;
        public float opacity => D(s.opacity.keyword) ? s.opacity.value : 1f;
        public float top => e.layout.y;
        public Color color => D(s.color.keyword) ? s.color.value : e.hierarchy.parent?.resolvedStyle.color ?? Color.black;
        public Background backgroundImage => D(s.backgroundImage.keyword) ? s.backgroundImage.value : default;
    }

    // ---------------- events ----------------

    /// <summary>An IL2CPP delegate for an event handler; made from a System.Action&lt;T&gt;.</summary>
    public sealed class EventCallback<TEventType> : Il2CppSystem.MulticastDelegate
    {
        public EventCallback(System.Action<TEventType> a) : base(a) { }
        public void Invoke(TEventType evt) => ((System.Action<TEventType>)Alvo)?.Invoke(evt);
        public static implicit operator EventCallback<TEventType>(System.Action<TEventType> a) => a == null ? null : new EventCallback<TEventType>(a);
    }

    public abstract class EventBase : Il2CppSystem.Object, IDisposable
    {
        private static long relogio;
        /// <summary>
        /// timestamp here is a counter that grows by one for each event created, not a time in
        /// milliseconds as in Unity, so it only tells which event was made first.
        /// </summary>
        protected EventBase() { timestamp = ++relogio; }
        public long timestamp { get; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public VisualElement target { get; set; }
        public VisualElement currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        /// <summary>
        /// No member here ever sets isPropagationStopped, isImmediatePropagationStopped or
        /// isDefaultPrevented, so the checks on them in Enviar and Chamar never end a dispatch
        /// early or skip AoEvento; Unity's EventBase sets them through StopPropagation,
        /// StopImmediatePropagation and PreventDefault.
        /// </summary>
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        /// <summary>Pointer and mouse events are not delivered to disabled elements.</summary>
        internal virtual bool DePonteiro => false;
        /// <summary>
        /// Dispose does nothing in this stub, and GetPooled always makes a new event; in Unity,
        /// disposing returns a pooled event to its pool, so an event can be reused once it has been
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int button { get; set; }
        internal override bool DePonteiro => true;
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        protected MouseEventBase() { bubbles = true; tricklesDown = true; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition { get; set; }
        public int button { get; set; }
        internal override bool DePonteiro => true;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new() { previousValue = previousValue, newValue = newValue };
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel destinationPanel { get; set; }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public IPanel originPanel { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
    }

    // ---------------- panels ----------------

    public interface IPanel
    {
        VisualElement visualTree { get; }
        /// <summary>The topmost pickable element under a point in panel coordinates (y down).</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The panel of one UIDocument; alive while the document is active and enabled.</summary>
    internal sealed class Painel : Il2CppSystem.Object, IPanel
    {
        internal readonly UIDocument Documento;
        public VisualElement visualTree { get; }
        internal Painel(UIDocument doc)
        {
            Documento = doc;
            visualTree = new VisualElement { name = "unity-panel-root", pickingMode = PickingMode.Ignore };
            visualTree.painelProprio = this;
        }
        /// <summary>Unity null (destroyed) or inactive documents have no live panel.</summary>
        internal bool Vivo => Documento != null && Documento.isActiveAndEnabled;
        public VisualElement Pick(Vector2 ponto) => Escolher(visualTree, ponto);

        private static VisualElement Escolher(VisualElement e, Vector2 p)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                var r = Escolher(e.hierarchy[i], p);
                if (r != null) return r;
            }
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible && e.worldBound.Contains(p) ? e : null;
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panels are drawn at scale 1 from the top-left corner, so the point is unchanged.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    // ---------------- the element ----------------

    public class VisualElement : Il2CppSystem.Object
    {
        private static readonly FieldInfo campoPonteiro = typeof(Il2CppObjectBase).GetField("ponteiro", BindingFlags.NonPublic | BindingFlags.Instance);

        private List<VisualElement> filhos = new();
        private VisualElement paiReal, paiLogico;
        /// <summary>Set when children added with Add go into an inner element (ScrollView).</summary>
        protected VisualElement conteudo;
        private List<string> classes = new();
        private EstiloInline estilo = new();
        private List<Registro> chamadas = new();
        internal Painel painelProprio;
        private bool habilitado = true;

        private sealed class Registro
        {
            public System.Type Tipo; public System.Delegate Original; public bool Desce; public Action<EventBase> Chamar;
        }

        public VisualElement() { }

        public string name { get; set; } = "";
        public string tooltip { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }

        // --- tree ---
        public virtual VisualElement contentContainer => conteudo ?? this;
        public VisualElement parent => paiLogico ?? paiReal;
        public Hierarchy hierarchy => new(this);
        public IPanel panel
        {
            get
            {
                var r = this;
                while (r.paiReal != null) r = r.paiReal;
                return r.painelProprio != null && r.painelProprio.Vivo ? r.painelProprio : null;
            }
        }
        public int childCount => contentContainer == this ? filhos.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? filhos[key] : contentContainer[key];
        public int IndexOf(VisualElement element) => contentContainer == this ? filhos.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child);
            child.paiLogico = this;
        }
        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer.Insert(index, element);
            element.paiLogico = this;
        }
        public void Clear() { if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear(); }
        public void RemoveFromHierarchy() => paiReal?.hierarchy.Remove(this);
        public bool Contains(VisualElement child) { for (var p = child?.paiReal; p != null; p = p.paiReal) if (p == this) return true; return false; }

        /// <summary>The physical children, including the internal ones of controls.</summary>
        public readonly struct Hierarchy
        {
            private readonly VisualElement dono;
            internal Hierarchy(VisualElement dono) { this.dono = dono; }
            public VisualElement parent => dono.paiReal;
            public int childCount => dono.filhos.Count;
            public VisualElement this[int key] => dono.filhos[key];
            public int IndexOf(VisualElement e) => dono.filhos.IndexOf(e);
            public IEnumerable<VisualElement> Children() => dono.filhos.ToList();
            public void Add(VisualElement child) => Insert(dono.filhos.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == dono || child.Contains(dono)) throw new InvalidOperationException("Cannot insert an element into itself or its own child");
                child.RemoveFromHierarchy();
                if (index < 0 || index > dono.filhos.Count) throw new ArgumentOutOfRangeException(nameof(index));
                dono.filhos.Insert(index, child);
                child.paiReal = dono;
                child.paiLogico = dono;
                var p = child.panel;
                if (p != null) child.AvisarArvore(() => new AttachToPanelEvent { destinationPanel = p });
            }
            public void Remove(VisualElement child)
            {
                if (child == null || child.paiReal != dono) throw new ArgumentException("This VisualElement is not my child");
                var p = child.panel;
                if (p != null) child.AvisarArvore(() => new DetachFromPanelEvent { originPanel = p });
                dono.filhos.Remove(child);
                child.paiReal = null;
                child.paiLogico = null;
            }
            public void Clear() { foreach (var f in dono.filhos.ToArray()) Remove(f); }
        }

        private void AvisarArvore(Func<EventBase> fazer)
        {
            Enviar(fazer());
            foreach (var f in filhos.ToArray()) f.AvisarArvore(fazer);
        }

        // --- classes ---
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToList();

        // --- style and state ---
        public IStyle style => estilo;
        public IResolvedStyle resolvedStyle => new EstiloResolvido(this);
        public bool enabledInHierarchy => habilitado && (paiReal == null || paiReal.enabledInHierarchy);
        public void SetEnabled(bool value) { habilitado = value; EnableInClassList("unity-disabled", !value); }

        // --- layout: a block layout without a flex solver. Columns stack children top to bottom and
        // stretch them to their width; rows put them side by side at their content width. Absolute
        // elements use left/top/right/bottom. Text is measured at 0.55 x font size per character.
        // Margins, padding and flex grow are not laid out. ---
        public Rect layout
        {
            get
            {
                float w = Largura(), h = Altura();
                if (paiReal == null) return new Rect(0, 0, w, h);
                var s = estilo;
                float x = 0, y = 0;
                if (Absoluto)
                {
                    float pw = paiReal.Largura(), ph = paiReal.Altura();
                    x = Def(s.left) ? Px(s.left, pw) : Def(s.right) ? pw - Px(s.right, pw) - w : 0;
                    y = Def(s.top) ? Px(s.top, ph) : Def(s.bottom) ? ph - Px(s.bottom, ph) - h : 0;
                }
                else
                {
                    bool linha = paiReal.Linha;
                    foreach (var irmao in paiReal.filhos)
                    {
                        if (irmao == this) break;
                        if (irmao.Absoluto || irmao.Oculto) continue;
                        if (linha) x += irmao.Largura(); else y += irmao.Altura();
                    }
                }
                return new Rect(x, y, w, h);
            }
        }
        public Rect worldBound
        {
            get
            {
                var r = layout;
                for (var p = paiReal; p != null; p = p.paiReal) { var l = p.layout; r.x += l.x; r.y += l.y; }
                return r;
            }
        }

        private static bool Def(StyleLength l) => l.keyword == StyleKeyword.Undefined;
        private static float Px(StyleLength l, float baseValor) => l.value.unit == LengthUnit.Percent ? baseValor * l.value.value / 100f : l.value.value;
        private bool Oculto => estilo.display.keyword == StyleKeyword.Undefined && estilo.display.value == DisplayStyle.None;
        private bool Absoluto => estilo.position.keyword == StyleKeyword.Undefined && estilo.position.value == Position.Absolute;
        private bool Linha => estilo.flexDirection.keyword == StyleKeyword.Undefined && estilo.flexDirection.value >= FlexDirection.Row;
        private bool RaizDePainel => paiReal == null && painelProprio != null;

        internal static float TamanhoFonte(VisualElement e)
        {
            for (; e != null; e = e.paiReal)
                if (Def(e.estilo.fontSize) && e.estilo.fontSize.value.unit == LengthUnit.Pixel) return e.estilo.fontSize.value.value;
            return 14f;
        }
        /// <summary>The size of the element's own text, if it shows any.</summary>
        protected virtual Vector2 TamanhoProprio() => Vector2.zero;
        internal Vector2 MedirTexto(string t)
        {
            if (string.IsNullOrEmpty(t)) return Vector2.zero;
            float f = TamanhoFonte(this);
            var linhas = t.Split('\n');
            return new Vector2(linhas.Max(l => l.Length) * f * 0.55f, linhas.Length * f * 1.3f);
        }

        private float Limitar(float v, StyleLength min, StyleLength max, float baseValor)
        {
            if (Def(max)) v = Math.Min(v, Px(max, baseValor));
            if (Def(min)) v = Math.Max(v, Px(min, baseValor));
            return Math.Max(0, v);
        }

        private float Largura()
        {
            if (Oculto) return 0;
            if (RaizDePainel) return Screen.width;
            var s = estilo;
            float pw = paiReal?.Largura() ?? 0, w;
            if (Def(s.width)) w = Px(s.width, pw);
            else if (Absoluto && Def(s.left) && Def(s.right)) w = pw - Px(s.left, pw) - Px(s.right, pw);
            else if (paiReal != null && !Absoluto && !paiReal.Linha) w = pw;
            else w = LarguraIntrinseca();
            return Limitar(w, s.minWidth, s.maxWidth, pw);
        }

        private float LarguraIntrinseca()
        {
            if (Oculto) return 0;
            if (Def(estilo.width) && estilo.width.value.unit == LengthUnit.Pixel) return estilo.width.value.value;
            float filhosW = 0;
            foreach (var f in filhos)
            {
                if (f.Absoluto) continue;
                filhosW = Linha ? filhosW + f.LarguraIntrinseca() : Math.Max(filhosW, f.LarguraIntrinseca());
            }
            return Math.Max(filhosW, TamanhoProprio().x);
        }

        private float? AlturaFixa()
        {
            if (Oculto) return 0;
            if (RaizDePainel) return Screen.height;
            var s = estilo;
            if (Def(s.height))
            {
                if (s.height.value.unit == LengthUnit.Pixel) return s.height.value.value;
                var ph = paiReal?.AlturaFixa();
                return ph.HasValue ? Px(s.height, ph.Value) : null;
            }
            if (Absoluto && Def(s.top) && Def(s.bottom))
            {
                var ph = paiReal?.AlturaFixa();
                if (ph.HasValue) return ph.Value - Px(s.top, ph.Value) - Px(s.bottom, ph.Value);
            }
            return null;
        }

        private float Altura()
        {
            var fixa = AlturaFixa();
            if (fixa.HasValue) return Limitar(fixa.Value, estilo.minHeight, estilo.maxHeight, paiReal?.AlturaFixa() ?? 0);
            float h = 0;
            foreach (var f in filhos)
            {
                if (f.Absoluto || f.Oculto) continue;
                h = Linha ? Math.Max(h, f.Altura()) : h + f.Altura();
            }
            return Limitar(Math.Max(h, TamanhoProprio().y), estilo.minHeight, estilo.maxHeight, paiReal?.AlturaFixa() ?? 0);
        }

        // --- events ---
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            bool desce = useTrickleDown == TrickleDown.TrickleDown;
            if (chamadas.Any(r => r.Tipo == typeof(TEventType) && r.Desce == desce && Equals(r.Original, callback.Alvo))) return;
            chamadas.Add(new Registro { Tipo = typeof(TEventType), Original = callback.Alvo, Desce = desce, Chamar = e => callback.Invoke((TEventType)e) });
        }

        /// <summary>Dispatches an event with this element as target: trickle-down from the root, the
        /// target, then bubble-up for bubbling events. Pointer events skip disabled elements.</summary>
        public T Enviar<T>(T evt) where T : EventBase
        {
            if (evt == null) return evt;
            evt.target = this;
            if (evt.DePonteiro && !enabledInHierarchy) return evt;
            var caminho = new List<VisualElement>();
            for (var p = paiReal; p != null; p = p.paiReal) caminho.Add(p);
            if (evt.tricklesDown)
                for (int i = caminho.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) caminho[i].Chamar(evt, PropagationPhase.TrickleDown);
            if (!evt.isPropagationStopped) Chamar(evt, PropagationPhase.AtTarget);
            if (evt.bubbles)
                foreach (var p in caminho) { if (evt.isPropagationStopped) break; p.Chamar(evt, PropagationPhase.BubbleUp); }
            evt.currentTarget = null;
            evt.propagationPhase = PropagationPhase.None;
            return evt;
        }

        private void Chamar(EventBase e, PropagationPhase fase)
        {
            e.currentTarget = this;
            e.propagationPhase = fase;
            foreach (var r in chamadas.ToArray())
            {
                if (r.Tipo != e.GetType()) continue;
                if (fase != PropagationPhase.AtTarget && r.Desce != (fase == PropagationPhase.TrickleDown)) continue;
                r.Chamar(e);
                if (e.isImmediatePropagationStopped) return;
            }
            if (fase != PropagationPhase.TrickleDown && !e.isDefaultPrevented) AoEvento(e);
        }

        /// <summary>The element's own handling of an event reaching it (target or bubble-up),
        /// after its callbacks; e.g. Button raises clicked on a ClickEvent.</summary>
        protected virtual void AoEvento(EventBase e) { }

        /// <summary>A pointer press and release on this element: PointerDown, MouseDown, PointerUp,
        /// MouseUp and Click, at the given panel point or the element's centre. False if disabled.</summary>
        public bool Clicar(Vector2? ponto = null, int botao = 0)
        {
            if (!enabledInHierarchy) return false;
            var p = ponto ?? worldBound.center;
            var local = p - worldBound.position;
            Enviar(new PointerDownEvent { position = p, localPosition = local, button = botao });
            Enviar(new MouseDownEvent { mousePosition = p, localMousePosition = local, button = botao });
            Enviar(new PointerUpEvent { position = p, localPosition = local, button = botao });
            Enviar(new MouseUpEvent { mousePosition = p, localMousePosition = local, button = botao });
            if (botao == 0) Enviar(new ClickEvent { position = p, localPosition = local, button = botao });
            return true;
        }

        // --- copies (VisualTreeAsset) ---
        /// <summary>A deep copy of this element and its physical subtree: styles, classes, names and
        /// values are copied, references inside the subtree are remapped, callbacks are not copied.</summary>
        public VisualElement Clonar()
        {
            var mapa = new Dictionary<VisualElement, VisualElement>();
            var raiz = CopiarArvore(mapa);
            foreach (var novo in mapa.Values) Remapear(novo, mapa);
            raiz.paiLogico = null;
            return raiz;
        }

        private VisualElement CopiarArvore(Dictionary<VisualElement, VisualElement> mapa)
        {
            var c = (VisualElement)MemberwiseClone();
            campoPonteiro?.SetValue(c, IntPtr.Zero);
            mapa[this] = c;
            c.filhos = new List<VisualElement>();
            c.paiReal = null;
            c.classes = new List<string>(classes);
            c.estilo = estilo.Copia();
            c.chamadas = new List<Registro>();
            c.painelProprio = null;
            c.AoClonar();
            foreach (var f in filhos)
            {
                var fc = f.CopiarArvore(mapa);
                fc.paiReal = c;
                c.filhos.Add(fc);
            }
            return c;
        }

        private static void Remapear(VisualElement novo, Dictionary<VisualElement, VisualElement> mapa)
        {
            for (var t = novo.GetType(); t != null && t != typeof(Il2CppSystem.Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(VisualElement).IsAssignableFrom(f.FieldType) || f.Name == nameof(paiReal)) continue;
                    if (f.GetValue(novo) is VisualElement v && mapa.TryGetValue(v, out var n) && f.FieldType.IsInstanceOfType(n)) f.SetValue(novo, n);
                }
        }

        /// <summary>Called on a fresh copy made by Clonar, to drop what a copy must not share.</summary>
        protected virtual void AoClonar() { }

        public override string ToString() => $"{GetType().Name} {name}";
    }

    public static class UQueryExtensions
    {
        internal static IEnumerable<VisualElement> Arvore(VisualElement e)
        {
            if (e == null) yield break;
            var pilha = new Stack<VisualElement>();
            pilha.Push(e);
            while (pilha.Count > 0)
            {
                var x = pilha.Pop();
                yield return x;
                for (int i = x.hierarchy.childCount - 1; i >= 0; i--) pilha.Push(x.hierarchy[i]);
            }
        }

        internal static bool Casa(VisualElement x, string name, string className) =>
            (string.IsNullOrEmpty(name) || x.name == name) && (string.IsNullOrEmpty(className) || x.ClassListContains(className));

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Arvore(e).OfType<T>().FirstOrDefault(x => Casa(x, name, className));
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new(e, name, className);
    }

    /// <summary>A query over an element and its whole subtree, in depth-first order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement raiz;
        private readonly List<(string nome, string classe)> filtros;
        public UQueryBuilder(VisualElement raiz, string name = null, string className = null)
        {
            this.raiz = raiz;
            filtros = new List<(string, string)> { (name, className) };
        }
        private IEnumerable<T> Itens()
        {
            var f = filtros;
            return UQueryExtensions.Arvore(raiz).OfType<T>().Where(x => f.All(c => UQueryExtensions.Casa(x, c.nome, c.classe)));
        }
        public List<T> ToList() => Itens().ToList();
    }

    // ---------------- controls ----------------

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; set; }
    }

    public class TextElement : VisualElement
    {
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get; set; } = "";
        protected override Vector2 TamanhoProprio() => MedirTexto(text);
    }

    public class Label : TextElement
    {
        public Label() { AddToClassList("unity-label"); }
    }

    public class Button : TextElement
    {
        public Button() { AddToClassList("unity-button"); focusable = true; }
        /// <summary>Raised when the button is clicked (a ClickEvent reaching it while enabled).</summary>
        public Il2CppSystem.Action clicked { get; set; }
        /// <summary>
        /// Here clicked fires only when a ClickEvent reaches the button, so a PointerDown and
        /// PointerUp sent without a ClickEvent never raise it, and neither does Clicar with a
        /// button other than 0; in Unity the button's Clickable manipulator raises clicked on the
        /// pointer release over the button.
        /// </summary>
        protected override void AoEvento(EventBase e)
        {
            if (e is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
        protected override void AoClonar() { clicked = null; }
    }

    public class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get; set; }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType valor;
        private string rotulo;
        protected BaseField(string label)
        {
            AddToClassList("unity-base-field");
            labelElement = new Label { name = "unity-label" };
            labelElement.AddToClassList("unity-base-field__label");
            this.label = label;
        }
        public Label labelElement { get; private set; }
        public string label
        {
            get => rotulo;
            set
            {
                rotulo = value;
                labelElement.text = value ?? "";
                if (string.IsNullOrEmpty(value)) { if (labelElement.hierarchy.parent == this) hierarchy.Remove(labelElement); }
                else if (labelElement.hierarchy.parent != this) hierarchy.Insert(0, labelElement);
            }
        }
        protected TValueType rawValue { get => valor; set => valor = value; }
        /// <summary>Setting the value sends a ChangeEvent when it changes and the field is on a panel.</summary>
        public virtual TValueType value
        {
            get => valor;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(valor, value)) return;
                var antes = valor;
                SetValueWithoutNotify(value);
                if (panel != null && !EqualityComparer<TValueType>.Default.Equals(antes, valor))
                    Enviar(ChangeEvent<TValueType>.GetPooled(antes, valor));
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => valor = newValue;
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType baixo, alto;
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label)
        {
            baixo = start; alto = end; this.direction = direction; this.pageSize = pageSize;
            AddToClassList("unity-base-slider");
            var entrada = new VisualElement { name = "unity-drag-container" };
            var caixa = new VisualElement();
            caixa.AddToClassList("unity-base-field__input");
            caixa.AddToClassList("unity-base-slider__input");
            hierarchy.Add(caixa);
            entrada.AddToClassList("unity-base-slider__drag-container");
            caixa.hierarchy.Add(entrada);
            var trilho = new VisualElement { name = "unity-tracker" };
            trilho.AddToClassList("unity-base-slider__tracker");
            entrada.hierarchy.Add(trilho);
            var pegador = new VisualElement { name = "unity-dragger" };
            pegador.AddToClassList("unity-base-slider__dragger");
            entrada.hierarchy.Add(pegador);
            SetValueWithoutNotify(start);
        }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public TValueType lowValue { get => baixo; set { baixo = value; Reajustar(); } }
        public TValueType highValue { get => alto; set { alto = value; Reajustar(); } }
        private void Reajustar() => this.value = rawValue;
        private TValueType Prender(TValueType v)
        {
            var min = baixo.CompareTo(alto) <= 0 ? baixo : alto;
            var max = baixo.CompareTo(alto) <= 0 ? alto : baixo;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
        public override TValueType value { get => base.value; set => base.value = Prender(value); }
        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Prender(newValue));
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider"); }
    }

    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label)
        {
            AddToClassList("unity-base-text-field");
            AddToClassList("unity-text-field");
            SetValueWithoutNotify("");
        }
        public int maxLength { get; set; } = -1;
        public override void SetValueWithoutNotify(string newValue)
        {
            if (newValue != null && maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            base.SetValueWithoutNotify(newValue);
        }
    }

    public class ScrollView : VisualElement
    {
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            hierarchy.Add(contentViewport);
            conteudo = new VisualElement { name = "unity-content-container" };
            conteudo.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(conteudo);
        }
        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; private set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
    }

    // ---------------- assets and the document ----------------

    public class PanelSettings : ScriptableObject
    {
        public int sortingOrder { get; set; }
    }

    /// <summary>A UXML tree: Instantiate and CloneTree deep-copy the children of its template.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        public VisualTreeAsset() { }
        /// <summary>The template; its physical children are the tree's top-level elements.</summary>
        public VisualElement Modelo { get; set; }

        /// <summary>Makes a loaded asset with this name whose tree is the children of modelo.</summary>
        public static VisualTreeAsset Registrar(string nome, VisualElement modelo) => new() { name = nome, Modelo = modelo };

        public TemplateContainer Instantiate()
        {
            var t = new TemplateContainer(name);
            CloneTree(t);
            return t;
        }
        public void CloneTree(VisualElement target)
        {
            if (Modelo == null || target == null) return;
            foreach (var f in Modelo.hierarchy.Children()) target.Add(f.Clonar());
        }
    }

    /// <summary>Shows a tree on its own panel covering the screen while active and enabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement raiz;
        private Painel painel;
        public UIDocument() { }
        public VisualTreeAsset visualTreeAsset { get; set; }
        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (raiz == null)
                {
                    painel = new Painel(this);
                    raiz = new TemplateContainer { name = (gameObject?.name ?? "UIDocument") + "-container", pickingMode = PickingMode.Ignore };
                    raiz.style.position = Position.Absolute;
                    raiz.style.left = 0; raiz.style.top = 0; raiz.style.right = 0; raiz.style.bottom = 0;
                    painel.visualTree.hierarchy.Add(raiz);
                    visualTreeAsset?.CloneTree(raiz);
                }
                return raiz;
            }
        }

        /// <summary>A copy made by Instantiate builds its own tree from the asset.</summary>
        protected internal override void AoClonar(Component original) { raiz = null; painel = null; }

        /// <summary>Delivers a left click at a screen point (y up) to the topmost element under it in
        /// the active documents, highest sortingOrder first. Returns the element clicked, or null.</summary>
        public static VisualElement ClicarNaTela(Vector2 posicaoTela)
        {
            var ponto = new Vector2(posicaoTela.x, Screen.height - posicaoTela.y);
            foreach (var doc in FindObjectsOfType<UIDocument>().OrderByDescending(d => d.sortingOrder + (d.panelSettings?.sortingOrder ?? 0)))
            {
                if (!doc.isActiveAndEnabled) continue;
                var alvo = doc.rootVisualElement.panel?.Pick(ponto);
                if (alvo == null) continue;
                alvo.Clicar(ponto);
                return alvo;
            }
            return null;
        }
    }
}

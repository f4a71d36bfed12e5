// Stand-in for UnityEngine.InputSystem (the new Input System): Keyboard.current and Mouse.current
// with their key and button controls (isPressed, wasPressedThisFrame, wasReleasedThisFrame) and
// the mouse position and scroll. Input is frame-based: the host queues presses (Keyboard.Pressionar,
// Mouse.Clicar) and they take effect at the start of the next frame of the
// loop (Quadros.Rodar), so wasPressedThisFrame is true during exactly that frame. A left click
// queued with a position is also delivered to the UI Toolkit documents under the pointer.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    /// <summary>The frame clock of the input: queued changes are applied before each frame's scripts.</summary>
    internal static class Entrada
    {
        private static readonly List<(int quadro, Action acao)> fila = new();
        private static bool ligado;

        internal static void Ligar()
        {
            if (ligado) return;
            ligado = true;
            Quadros.AntesDoQuadro += Aplicar;
        }

        /// <summary>Runs acao at the start of the frame 'adiante' frames after the current one.</summary>
        internal static void Agendar(int adiante, Action acao)
        {
            Ligar();
            lock (fila) fila.Add((Time.frameCount + adiante, acao));
        }

        private static void Aplicar()
        {
            List<(int quadro, Action acao)> agora;
            lock (fila)
            {
                agora = fila.FindAll(x => x.quadro <= Time.frameCount);
                fila.RemoveAll(x => x.quadro <= Time.frameCount);
            }
            foreach (var (_, acao) in agora) acao();
            Keyboard.current.AtualizarCompostos();
            Mouse.current.NovoQuadro();
        }
    }

    public abstract class InputControl : Il2CppSystem.Object
    {
        protected InputControl(string nome) { name = nome; }
        public string name { get; }
        public InputDevice device { get; internal set; }
        public override string ToString() => $"{device?.GetType().Name}/{name}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string nome) : base(nome) { }
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float Valor;
        public AxisControl(string nome) : base(nome) { }
        public override float ReadValue() => Valor;
    }

    public class ButtonControl : AxisControl
    {
        private bool apertado;
        private int apertouEm = -1, soltouEm = -1;
        public ButtonControl(string nome) : base(nome) { }
        public bool isPressed => apertado;
        public bool wasPressedThisFrame => apertouEm == Time.frameCount;
        internal void Definir(bool baixo)
        {
            if (baixo == apertado) return;
            apertado = baixo;
            Valor = baixo ? 1f : 0f;
            if (baixo) apertouEm = Time.frameCount; else soltouEm = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string nome, Key key) : base(nome) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Valor;
        public Vector2Control(string nome) : base(nome) { }
        public override Vector2 ReadValue() => Valor;
        public float x => Valor.x;
    }

    public abstract class InputDevice : Il2CppSystem.Object
    {
        public bool enabled => true;
    }

    public class Keyboard : InputDevice
    {
        private static Keyboard atual;
        public static Keyboard current { get { if (atual == null) { atual = new Keyboard(); Entrada.Ligar(); } return atual; } }

        private readonly Dictionary<Key, KeyControl> teclas = new();
        private readonly (KeyControl composto, Key a, Key b)[] compostos;

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) teclas[k] = new KeyControl(k.ToString(), k) { device = this };
            shiftKey = new KeyControl("shift", Key.None) { device = this };
            ctrlKey = new KeyControl("ctrl", Key.None) { device = this };
            altKey = new KeyControl("alt", Key.None) { device = this };
            anyKey = new ButtonControl("anyKey") { device = this };
            compostos = new[] { (shiftKey, Key.LeftShift, Key.RightShift), (ctrlKey, Key.LeftCtrl, Key.RightCtrl), (altKey, Key.LeftAlt, Key.RightAlt) };
        }

        public KeyControl this[Key key] => teclas.TryGetValue(key, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(key));

        /// <summary>Either shift (ctrl, alt) key.</summary>
        public KeyControl shiftKey { get; }
        public KeyControl ctrlKey { get; }
        public KeyControl altKey { get; }
        public ButtonControl anyKey { get; }
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        /// <summary>Taps a key (with modifiers held around it) for one frame: it goes down at the start
        /// of the next frame and comes up at the start of the one after.</summary>
        public void Pressionar(Key tecla, bool shift = false, bool ctrl = false, bool alt = false)
        {
            var todas = new List<Key> { tecla };
            if (shift) todas.Add(Key.LeftShift);
            if (ctrl) todas.Add(Key.LeftCtrl);
            if (alt) todas.Add(Key.LeftAlt);
            Entrada.Agendar(1, () => { foreach (var k in todas) this[k].Definir(true); });
            Entrada.Agendar(2, () => { foreach (var k in todas) this[k].Definir(false); });
        }

        internal void AtualizarCompostos()
        {
            foreach (var (c, a, b) in compostos) c.Definir(this[a].isPressed || this[b].isPressed);
            bool algum = false;
            foreach (var t in teclas.Values) if (t.isPressed) { algum = true; break; }
            anyKey.Definir(algum);
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new("position");
        public Vector2Control delta { get; } = new("delta");
        public ButtonControl press { get; } = new("press");
    }

    public class Mouse : Pointer
    {
        private static Mouse atual;
        public static Mouse current { get { if (atual == null) { atual = new Mouse(); Entrada.Ligar(); } return atual; } }

        public ButtonControl leftButton { get; } = new("leftButton");
        public ButtonControl rightButton { get; } = new("rightButton");
        public ButtonControl middleButton { get; } = new("middleButton");
        public Vector2Control scroll { get; } = new("scroll");
        private int rolouEm = -1, moveuEm = -1;

        public Mouse()
        {
            foreach (var c in new InputControl[] { position, delta, press, leftButton, rightButton, middleButton, scroll }) c.device = this;
        }

        private ButtonControl Botao(int b) => b == 1 ? rightButton : b == 2 ? middleButton : leftButton;

        /// <summary>Moves the pointer to a screen point (pixels, origin bottom-left) now; delta shows the
        /// move during the next frame.</summary>
        public void Mover(Vector2 posicaoTela)
        {
            delta.Valor = posicaoTela - position.Valor;
            position.Valor = posicaoTela;
            moveuEm = Time.frameCount + 1;
        }

        /// <summary>A one-frame click: the button goes down at the start of the next frame (where a
        /// left click is also delivered to the UI element under the pointer) and up a frame later.
        /// With a position, the pointer moves there first.</summary>
        public void Clicar(Vector2? posicaoTela = null, int botao = 0)
        {
            if (posicaoTela.HasValue) Mover(posicaoTela.Value);
            var c = Botao(botao);
            Entrada.Agendar(1, () =>
            {
                c.Definir(true);
                if (botao == 0) { press.Definir(true); UnityEngine.UIElements.UIDocument.ClicarNaTela(position.Valor); }
            });
            Entrada.Agendar(2, () => { c.Definir(false); if (botao == 0) press.Definir(false); });
        }

        /// <summary>Scroll and delta last one frame.</summary>
        internal void NovoQuadro()
        {
            if (rolouEm != Time.frameCount) scroll.Valor = Vector2.zero;
            if (moveuEm != Time.frameCount) delta.Valor = Vector2.zero;
        }
    }
}

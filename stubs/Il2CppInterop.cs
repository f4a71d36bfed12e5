// Stand-in for Il2CppInterop (the runtime layer BepInEx uses to reach IL2CPP objects) and the
// Il2CppSystem base types. Every wrapped object gets a fake native pointer that maps back to it;
// arrays keep the IL2CPP memory layout (a 32-byte header, then the elements) in unmanaged memory,
// because the plug-in writes through Pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> porPonteiro = new();
        private static long proximo = 0x10000;
        private IntPtr ponteiro;

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { ponteiro = pointer; }

        public virtual IntPtr Pointer
        {
            get
            {
                if (ponteiro == IntPtr.Zero)
                {
                    lock (porPonteiro)
                    {
                        proximo += 16;
                        ponteiro = new IntPtr(proximo);
                        porPonteiro[ponteiro] = new WeakReference<Il2CppObjectBase>(this);
                    }
                }
                return ponteiro;
            }
        }

        public static Il2CppObjectBase FromPointer(IntPtr p)
        {
            lock (porPonteiro)
                return p != IntPtr.Zero && porPonteiro.TryGetValue(p, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} nao e {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            // a view (an IL2CPP interface type, below) casts back to the object it views
            var real = FromPointer(Pointer) ?? this;
            if (real is T r) return r;
            // Il2CppInterop turns IL2CPP interfaces into classes: casting to one makes a view over the same pointer
            if (typeof(IIl2CppInterfaceView).IsAssignableFrom(typeof(T)))
            {
                var v = (T)Activator.CreateInstance(typeof(T), Pointer);
                return ((IIl2CppInterfaceView)v).Aceita(real) ? v : null;
            }
            return null;
        }
    }

    /// <summary>A wrapper class for an IL2CPP interface type (e.g. Il2CppSystem.Collections.IList): made by
    /// TryCast/Cast over an object's pointer, it accepts the objects that implement the interface.</summary>
    public interface IIl2CppInterfaceView
    {
        bool Aceita(Il2CppObjectBase alvo);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        public const int Cabecalho = 32;
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public T[] ToArray() { var a = new T[Length]; for (int i = 0; i < a.Length; i++) a[i] = this[i]; return a; }
    }

    /// <summary>Elements of a blittable type, in unmanaged memory after a 32-byte header.</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private readonly IntPtr memoria;
        private readonly int tamanho;

        public Il2CppStructArray(long size)
        {
            tamanho = checked((int)size);
            long bytes = Cabecalho + (long)tamanho * Unsafe.SizeOf<T>();
            memoria = Marshal.AllocHGlobal(new IntPtr(bytes));
            unsafe { new Span<byte>((void*)memoria, (int)bytes).Clear(); }
            Marshal.WriteInt64(memoria, 24, tamanho);
        }

        public Il2CppStructArray(T[] arr) : this(arr.Length)
        {
            unsafe { arr.AsSpan().CopyTo(new Span<T>((void*)(memoria + Cabecalho), tamanho)); }
        }

        ~Il2CppStructArray() { Marshal.FreeHGlobal(memoria); }

        public override IntPtr Pointer => memoria;
        public override int Length => tamanho;

        public override unsafe T this[int index]
        {
            get { if ((uint)index >= (uint)tamanho) throw new IndexOutOfRangeException(); return ((T*)(memoria + Cabecalho))[index]; }
            set { if ((uint)index >= (uint)tamanho) throw new IndexOutOfRangeException(); ((T*)(memoria + Cabecalho))[index] = value; }
        }

        public unsafe Span<T> Span => new Span<T>((void*)(memoria + Cabecalho), tamanho);

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?.ToArray();
    }

    /// <summary>References, kept as the objects' pointers after the header.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        private readonly T[] itens;
        public Il2CppReferenceArray(long size) { itens = new T[size]; }
        public Il2CppReferenceArray(T[] arr) { itens = (T[])arr.Clone(); }
        public override int Length => itens.Length;
        public override T this[int index] { get => itens[index]; set => itens[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a?.ToArray();
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        private readonly string[] itens;
        public Il2CppStringArray(string[] arr) { itens = (string[])arr.Clone(); }
        public override int Length => itens.Length;
        public override string this[int index] { get => itens[index]; set => itens[index] = value; }
        public static implicit operator Il2CppStringArray(string[] arr) => arr == null ? null : new Il2CppStringArray(arr);
        public static implicit operator string[](Il2CppStringArray a) => a?.ToArray();
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class IL2CPP
    {
        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) =>
            obj?.Pointer ?? throw new NullReferenceException();

        /// <summary>Native methods are stand-ins: a method pointer names a delegate registered by
        /// NativeMethods.Register; it is called with the object and the raw argument array.</summary>
        public static unsafe IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            if (!NativeMethods.Metodos.TryGetValue(method, out var m)) throw new InvalidOperationException("metodo nativo desconhecido");
            try { return m(Il2CppObjectBase.FromPointer(obj), (IntPtr)param); }
            catch (Exception e) { exc = new Il2CppSystem.Exception(e.Message).Pointer; return IntPtr.Zero; }
        }

        /// <summary>A boxed value is an unmanaged block holding the value after a 16-byte object header.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + 16;
    }

    /// <summary>The stand-in's table of "native" method pointers (see IL2CPP.il2cpp_runtime_invoke).</summary>
    public static class NativeMethods
    {
        internal static readonly Dictionary<IntPtr, Func<Il2CppObjectBase, IntPtr, IntPtr>> Metodos = new();
        private static long proximo = 0x7000_0000;
        public static IntPtr Register(Func<Il2CppObjectBase, IntPtr, IntPtr> corpo)
        {
            var p = new IntPtr(System.Threading.Interlocked.Add(ref proximo, 16));
            Metodos[p] = corpo;
            return p;
        }
        public static IntPtr Box(long valor)
        {
            var p = Marshal.AllocHGlobal(24);
            Marshal.WriteInt64(p, 16, valor);
            return p;
        }
    }

    public class Il2CppException : Exception
    {
        public Il2CppException(string m) : base(m) { }
        public static void RaiseExceptionIfNecessary(IntPtr returnedException)
        {
            if (returnedException == IntPtr.Zero) return;
            var e = Il2CppObjectBase.FromPointer(returnedException) as Il2CppSystem.Exception;
            throw new Il2CppException(e?.Message ?? "excecao nativa");
        }
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.De(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static readonly HashSet<Type> Registrados = new();
        public static void RegisterTypeInIl2Cpp(Type t) => Registrados.Add(t);
        public static bool IsTypeRegisteredInIl2Cpp(Type t) => Registrados.Contains(t);
    }
}

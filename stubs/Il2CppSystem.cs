// Stand-in for Il2CppSystem, the IL2CPP copy of the .NET base library as Il2CppInterop exposes it:
// Object, Type, Exception, the delegate types the plug-in makes, and the collections it walks.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>
    /// Plain managed classes stand in for the IL2CPP base library: wrappers take their pointers
    /// from Il2CppObjectBase, delegates keep the managed delegate they were made from, collections
    /// hold a System.Collections.Generic collection, and only List&lt;T&gt; answers the ICollection
    /// and IList views that TryCast makes.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.De(GetType());
    }

    public class Type : Object
    {
        public System.Type Gerenciado { get; private set; }
        public static Type De(System.Type t) => new Type { Gerenciado = t };
        public string Name => Gerenciado?.Name;
    }

    public class Exception : Object
    {
        public string Message { get; }
        public Exception(string message) { Message = message; }
    }

    public class String : Object
    {
        public readonly string Valor;
        public String(string v) { Valor = v; }
        public override string ToString() => Valor;
    }

    public class Array : Object
    {
        public IntPtr Dados { get; }
        /// <summary>
        /// The pointer is kept in Dados only, so Pointer gives a new fake pointer, unlike
        /// Il2CppInterop, where the pointer a wrapper is built on is its Pointer.
        /// </summary>
        public Array(IntPtr pointer) { Dados = pointer; }
    }

    /// <summary>An IL2CPP delegate: holds the managed delegate it was made from.</summary>
    public class Delegate : Object
    {
        public System.Delegate Alvo { get; protected set; }
        public Delegate() { }
        public Delegate(System.Delegate alvo) { Alvo = alvo; }
        protected static T Juntar<T>(T a, T b) where T : Delegate, new()
        {
            if (a == null) return b;
            if (b == null) return a;
            return new T { Alvo = System.Delegate.Combine(a.Alvo, b.Alvo) };
        }
    }

    public class MulticastDelegate : Delegate
    {
        public MulticastDelegate() { }
        public MulticastDelegate(System.Delegate alvo) : base(alvo) { }
    }

    public class Action : MulticastDelegate
    {
        public Action() { }
        public Action(System.Action a) : base(a) { }
        public void Invoke() => ((System.Action)Alvo)?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
        public static Action operator +(Action a, Action b) => Juntar(a, b);
    }

    public class Action<T> : MulticastDelegate
    {
        public Action() { }
        public Action(System.Action<T> a) : base(a) { }
        public void Invoke(T v) => ((System.Action<T>)Alvo)?.Invoke(v);
        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
        public static Action<T> operator +(Action<T> a, Action<T> b) => Juntar(a, b);
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>What an IL2CPP collection object offers to the interface views below.</summary>
    public interface IColecaoIl2Cpp
    {
        int Count { get; }
        Il2CppSystem.Object Item(int index);
    }

    /// <summary>Il2CppInterop's class for the IL2CPP interface: a view over a collection's pointer (see TryCast).</summary>
    public class ICollection : Il2CppSystem.Object, IIl2CppInterfaceView
    {
        public ICollection(IntPtr pointer) : base(pointer) { }
        protected IColecaoIl2Cpp Alvo => (IColecaoIl2Cpp)FromPointer(Pointer);
        public virtual bool Aceita(Il2CppObjectBase alvo) => alvo is IColecaoIl2Cpp;
        public int Count => Alvo.Count;
    }

    public class IList : ICollection
    {
        public IList(IntPtr pointer) : base(pointer) { }
        public Il2CppSystem.Object this[int index] => Alvo.Item(index);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>, Il2CppSystem.Collections.IColecaoIl2Cpp
    {
        private readonly System.Collections.Generic.List<T> itens = new();
        public List() { }
        public List(IEnumerable<T> collection) { if (collection != null) itens.AddRange(collection); }
        public int Count => itens.Count;
        public T this[int index] { get => itens[index]; set => itens[index] = value; }
        Il2CppSystem.Object Il2CppSystem.Collections.IColecaoIl2Cpp.Item(int index) => itens[index] as Il2CppSystem.Object;
        public void Add(T item) => itens.Add(item);
        public void Insert(int index, T item) => itens.Insert(index, item);
        public void RemoveAt(int index) => itens.RemoveAt(index);
        public int IndexOf(T item) => itens.IndexOf(item);
        public IEnumerator<T> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => itens.GetEnumerator();
    }

    public class Queue<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.Queue<T> itens = new();
        public int Count => itens.Count;
        public void Enqueue(T item) => itens.Enqueue(item);
        public T Dequeue() => itens.Dequeue();
        public T[] ToArray() => itens.ToArray();
        public IEnumerator<T> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => itens.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> itens = new();
        public TValue this[TKey key] { get => itens[key]; set => itens[key] = value; }
        public bool ContainsKey(TKey key) => itens.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => itens.TryGetValue(key, out value);
        public bool Remove(TKey key) => itens.Remove(key);
        /// <summary>
        /// Keys gives the System.Collections.Generic key collection, not an Il2CppSystem one as in
        /// Il2CppInterop.
        /// </summary>
        public System.Collections.Generic.Dictionary<TKey, TValue>.KeyCollection Keys => itens.Keys;
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => itens.GetEnumerator();
    }
}

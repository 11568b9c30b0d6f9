// Stand-in for Il2CppInterop: object wrappers with stable pointers, casts, arrays, type lookup and injection that the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long next = 0x10000;
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref next, 16));
        public IntPtr Pointer { get; }
        /// <summary>
        /// Always false in this stub; in Il2CppInterop it turns true once the Il2Cpp object behind
        /// the wrapper has been garbage collected.
        /// </summary>
        public bool WasCollected => false;
        protected Il2CppObjectBase() => Pointer = NewPointer();
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IList<T>, IReadOnlyList<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] a) => items = a;
        public int Length => items.Length;
        public int Count => items.Length;
        public bool IsReadOnly => false;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public int IndexOf(T x) => Array.IndexOf(items, x);
        public bool Contains(T x) => IndexOf(x) >= 0;
        public void CopyTo(T[] a, int i) => items.CopyTo(a, i);
        public void Add(T x) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int i, T x) => throw new NotSupportedException();
        public bool Remove(T x) => throw new NotSupportedException();
        public void RemoveAt(int i) => throw new NotSupportedException();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] a) : base((T[])a.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long n) : base(new T[n]) { }
        /// <summary>
        /// The given array is kept and shared with the caller, unlike the struct and string arrays
        /// above, which clone it, and unlike Il2CppInterop, which copies the elements into a newly
        /// allocated Il2Cpp array.
        /// </summary>
        public Il2CppReferenceArray(T[] a) : base(a) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long n) : base(new string[n]) { }
        public Il2CppStringArray(string[] a) : base((string[])a.Clone()) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
        public static Il2CppSystem.Type From(Type t) => Il2CppSystem.Type.From(t);
    }
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => d == null ? null : (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));
        /// <summary>
        /// Registering only records the type in a set; Il2CppInterop builds an Il2Cpp class for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type t) { lock (registered) registered.Add(t); }
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type t) { lock (registered) return registered.Contains(t); }
    }
}

// The plug-in only imports this namespace.
namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppObjectPool { }
}

// Stand-in for Il2CppSystem (mscorlib as seen through Il2CppInterop): Object, Type and the generic collections that the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using SG = System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// The type handed back wraps the managed type of this object, not a type looked up in an
        /// Il2Cpp runtime.
        /// </summary>
        public Type GetIl2CppType() => Type.From(GetType());
    }
    public class Type : Object
    {
        static readonly SG.Dictionary<System.Type, Type> cache = new();
        public System.Type Managed { get; }
        Type(System.Type t) => Managed = t;
        public static Type From(System.Type t) { lock (cache) { if (!cache.TryGetValue(t, out var r)) cache[t] = r = new Type(t); return r; } }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
        public string Namespace => Managed.Namespace;
        public bool IsAssignableFrom(Type o) => o != null && Managed.IsAssignableFrom(o.Managed);
        public override string ToString() => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        internal readonly SG.List<T> l;
        public List() => l = new SG.List<T>();
        public List(int capacity) => l = new SG.List<T>(capacity);
        /// <summary>
        /// The pointer is only kept as this wrapper's Pointer and the list starts empty, whereas an
        /// Il2CppInterop wrapper built from a pointer shows the contents of the object already at
        /// that address; the Dictionary and HashSet pointer constructors behave the same way.
        /// </summary>
        public List(IntPtr pointer) : base(pointer) => l = new SG.List<T>();
        public int Count => l.Count;
        public int Capacity { get => l.Capacity; set => l.Capacity = value; }
        public T this[int i] { get => l[i]; set => l[i] = value; }
        public void Add(T x) => l.Add(x);
        public void AddRange(IEnumerable<T> xs) => l.AddRange(xs);
        public void Insert(int i, T x) => l.Insert(i, x);
        public bool Remove(T x) => l.Remove(x);
        public void RemoveAt(int i) => l.RemoveAt(i);
        public void RemoveRange(int i, int n) => l.RemoveRange(i, n);
        public int RemoveAll(Predicate<T> p) => l.RemoveAll(p);
        public void Clear() => l.Clear();
        public bool Contains(T x) => l.Contains(x);
        public int IndexOf(T x) => l.IndexOf(x);
        public T Find(Predicate<T> p) => l.Find(p);
        public int FindIndex(Predicate<T> p) => l.FindIndex(p);
        public bool Exists(Predicate<T> p) => l.Exists(p);
        public void Sort(Comparison<T> c) => l.Sort(c);
        public void Reverse() => l.Reverse();
        public T[] ToArray() => l.ToArray();
        public SG.List<T>.Enumerator GetEnumerator() => l.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => l.GetEnumerator();
    }

    public class KeyValuePair<TKey, TValue> : Il2CppSystem.Object
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        internal readonly SG.Dictionary<TKey, TValue> d = new();
        public Dictionary() { }
        public Dictionary(IntPtr pointer) : base(pointer) { }
        public int Count => d.Count;
        public TValue this[TKey k] { get => d[k]; set => d[k] = value; }
        public SG.Dictionary<TKey, TValue>.KeyCollection Keys => d.Keys;
        public SG.Dictionary<TKey, TValue>.ValueCollection Values => d.Values;
        public void Add(TKey k, TValue v) => d.Add(k, v);
        public bool Remove(TKey k) => d.Remove(k);
        public void Clear() => d.Clear();
        public bool ContainsKey(TKey k) => d.ContainsKey(k);
        public bool ContainsValue(TValue v) => d.ContainsValue(v);
        public bool TryGetValue(TKey k, out TValue v) => d.TryGetValue(k, out v);
        public bool TryAdd(TKey k, TValue v) => d.TryAdd(k, v);
        public Enumerator GetEnumerator() => new(this);
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() { foreach (var p in d) yield return new(p.Key, p.Value); }
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<KeyValuePair<TKey, TValue>>)this).GetEnumerator();
        public class Enumerator : Il2CppSystem.Object
        {
            SG.Dictionary<TKey, TValue>.Enumerator e;
            internal Enumerator(Dictionary<TKey, TValue> o) => e = o.d.GetEnumerator();
            public bool MoveNext() => e.MoveNext();
            public KeyValuePair<TKey, TValue> Current => new(e.Current.Key, e.Current.Value);
        }
    }

    public class HashSet<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        internal readonly SG.HashSet<T> s = new();
        public HashSet() { }
        public HashSet(IntPtr pointer) : base(pointer) { }
        public int Count => s.Count;
        public bool Add(T x) => s.Add(x);
        public bool Remove(T x) => s.Remove(x);
        public bool Contains(T x) => s.Contains(x);
        public void Clear() => s.Clear();
        public SG.HashSet<T>.Enumerator GetEnumerator() => s.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => s.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => s.GetEnumerator();
    }
}

// The plug-in only imports this namespace.
namespace Il2CppSystem.Reflection
{
    public class MemberInfo : Il2CppSystem.Object
    {
        /// <summary>
        /// Name is always empty in this stub, where the Il2Cpp MemberInfo gives the name of the
        /// member.
        /// </summary>
        public virtual string Name => "";
    }
}

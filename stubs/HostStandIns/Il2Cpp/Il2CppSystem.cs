// Stand-in for Il2CppSystem (the game's IL2CPP copy of the .NET base library as Il2CppInterop
// exposes it): Object, Nullable<T>, Func<T> and the generic List/Dictionary, wrapping the BCL ones.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public partial class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public partial struct Nullable<T>
    {
        private readonly bool hasValue;
        private readonly T value;
        public Nullable(T value) { this.value = value; hasValue = true; }
        public bool HasValue => hasValue;
        public T Value => hasValue ? value : throw new InvalidOperationException("Nullable object must have a value.");
        public T GetValueOrDefault() => value;
        public override string ToString() => hasValue ? value?.ToString() ?? "" : "";
        public static implicit operator Nullable<T>(T value) => new Nullable<T>(value);
    }

    public partial class Func<TResult> : Object
    {
        private readonly System.Func<TResult> m_Func;
        public Func(System.Func<TResult> func) { m_Func = func ?? throw new ArgumentNullException(nameof(func)); }
        public TResult Invoke() => m_Func();
        public static implicit operator Func<TResult>(System.Func<TResult> func) => func == null ? null : new Func<TResult>(func);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly global::System.Collections.Generic.List<T> m_List;
        public List() { m_List = new(); }
        public List(int capacity) { m_List = new(capacity); }
        public List(IEnumerable<T> items) { m_List = new(items); }
        public int Count => m_List.Count;
        public T this[int index] { get => m_List[index]; set => m_List[index] = value; }
        public void Add(T item) => m_List.Add(item);
        public void AddRange(IEnumerable<T> items) => m_List.AddRange(items);
        public void Insert(int index, T item) => m_List.Insert(index, item);
        public bool Remove(T item) => m_List.Remove(item);
        public void RemoveAt(int index) => m_List.RemoveAt(index);
        public void Clear() => m_List.Clear();
        public bool Contains(T item) => m_List.Contains(item);
        public int IndexOf(T item) => m_List.IndexOf(item);
        public T[] ToArray() => m_List.ToArray();
        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_List.GetEnumerator();
    }

    public partial class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly global::System.Collections.Generic.Dictionary<TKey, TValue> m_Dict = new();
        public int Count => m_Dict.Count;
        public TValue this[TKey key] { get => m_Dict[key]; set => m_Dict[key] = value; }
        public ICollection<TKey> Keys => m_Dict.Keys;
        public ICollection<TValue> Values => m_Dict.Values;
        public void Add(TKey key, TValue value) => m_Dict.Add(key, value);
        public bool Remove(TKey key) => m_Dict.Remove(key);
        public void Clear() => m_Dict.Clear();
        public bool ContainsKey(TKey key) => m_Dict.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => m_Dict.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_Dict.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Dict.GetEnumerator();
    }
}

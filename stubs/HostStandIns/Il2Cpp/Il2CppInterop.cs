// Stand-in for Il2CppInterop (the IL2CPP interop runtime BepInEx uses), so the mod's code runs
// without a native IL2CPP domain: every "native" object is a plain managed object with a fake,
// unique pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static long s_NextPointer = 0x10000;
        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref s_NextPointer, 16);

        private IntPtr m_Pointer;
        public Il2CppObjectBase() { m_Pointer = NewPointer(); }
        public Il2CppObjectBase(IntPtr pointer) { m_Pointer = pointer != IntPtr.Zero ? pointer : NewPointer(); }

        [Newtonsoft.Json.JsonIgnore] public IntPtr Pointer => m_Pointer;
        internal void SetPointer(IntPtr p) => m_Pointer = p;

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public partial class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] m_Items;
        public Il2CppArrayBase(long length) { m_Items = new T[length]; }
        public Il2CppArrayBase(T[] items) { m_Items = items ?? Array.Empty<T>(); }
        public int Length => m_Items.Length;
        public int Count => m_Items.Length;
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_Items.GetEnumerator();
        /// <summary>
        /// In this stub the result is the backing array itself, so writes to it change this array,
        /// whereas Il2CppInterop copies the elements into a new managed array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.m_Items;
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long length) : base(length) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long length) : base(length) { }
        public Il2CppStringArray(string[] items) : base(items) { }
        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // The mod only imports this namespace; the real one holds the object pool and class helpers.
    public static partial class Il2CppObjectPool
    {
        public static T Get<T>(T obj) where T : class => obj;
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        /// <summary>
        /// In this stub the managed System.Type comes back unchanged, whereas Il2CppInterop returns
        /// an Il2CppSystem.Type for the IL2CPP class.
        /// </summary>
        public static Type Of<T>() => typeof(T);
        public static Type From(Type type) => type;
    }

    public static partial class DelegateSupport
    {
        // Builds the "native" delegate: a managed delegate type gets a re-typed delegate, a wrapper
        // class (such as Il2CppSystem.Func<T>) gets built through its delegate-taking constructor.
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            if (@delegate == null) return null;
            if (@delegate is T same) return same;
            var target = typeof(T);
            if (typeof(Delegate).IsAssignableFrom(target))
                return (T)(object)Delegate.CreateDelegate(target, @delegate.Target, @delegate.Method);
            foreach (var ctor in target.GetConstructors())
            {
                var ps = ctor.GetParameters();
                if (ps.Length != 1 || !typeof(Delegate).IsAssignableFrom(ps[0].ParameterType)) continue;
                var arg = ps[0].ParameterType.IsInstanceOfType(@delegate) ? @delegate
                    : Delegate.CreateDelegate(ps[0].ParameterType, @delegate.Target, @delegate.Method);
                return (T)ctor.Invoke(new object[] { arg });
            }
            throw new NotSupportedException($"Cannot convert {@delegate.GetType().Name} to {target.Name}");
        }
    }

    public static partial class Il2CppObjectExtensions
    {
        // On any object (e.g. what Newtonsoft.Json returns); Il2CppObjectBase.TryCast wins on those.
        public static T TryCast<T>(this object obj) where T : class => obj as T;
    }
}

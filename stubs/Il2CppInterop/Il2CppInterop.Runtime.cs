// Stand-in for Il2CppInterop.Runtime (the runtime half of Il2CppInterop): the wrapper base class, the array
// wrappers, the class injector's registry, delegate conversion and Il2CppType.Of. There is no native IL2CPP
// runtime here: a "pointer" is a distinct non-zero number handed out per object, and arrays are managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

// The engine stand-in reads the managed side of delegates, types and the injector's registry.
[assembly: InternalsVisibleTo("UnityEngine")]
// The game stand-in reads and writes its pages' bytes in the managed arrays under the wrappers.
[assembly: InternalsVisibleTo("MoonCleaners")]

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped IL2CPP object.</summary>
    public class Il2CppObjectBase
    {
        // Fake addresses: 16-byte aligned, process-wide, never reused.
        private static long s_nextAddress = 0x10000;

        internal static IntPtr NewAddress()
        {
            return new IntPtr(Interlocked.Add(ref s_nextAddress, 0x10));
        }

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>IntPtr.Zero stands for "a new object": it gets a fresh address. A non-zero pointer wraps
        /// the object at that address, so two wrappers can share one.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer == IntPtr.Zero ? NewAddress() : pointer;
        }

        public IntPtr Pointer { get; }

        /// <summary>The class pointer of this object's type (one per type).</summary>
        public IntPtr ObjectClass => Il2CppInterop.Runtime.Injection.ClassInjector.ClassPointerOf(GetType());

        /// <summary>Nothing is ever collected under a live wrapper here: the managed wrapper keeps it.</summary>
        public bool WasCollected => false;

        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T t) return t;
            throw new InvalidCastException("Can't cast object of type " + GetType().FullName + " to type " + typeof(T).FullName);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>An IL2CPP array: fixed length, its own address, elements read and written in place.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;

        private protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero)
        {
            _items = items;
        }

        public int Length => _items.Length;

        /// <summary>The managed array the elements live in: reading or writing it is reading or writing this array.</summary>
        internal T[] ManagedArray => _items;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)_items.Length) throw new IndexOutOfRangeException("Index " + index + " is outside the array (length " + _items.Length + ")");
                return _items[index];
            }
            set
            {
                if ((uint)index >= (uint)_items.Length) throw new IndexOutOfRangeException("Index " + index + " is outside the array (length " + _items.Length + ")");
                _items[index] = value;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _items.Length; i++) yield return _items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private protected static T[] Allocate(long length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Array length must not be negative");
            return new T[length];
        }

        private protected static T[] CopyOf(T[] arr)
        {
            if (arr == null) throw new ArgumentNullException(nameof(arr));
            return (T[])arr.Clone();
        }
    }

    /// <summary>An array of value types. (No public IntPtr constructor: an int length binds to (long).)</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        /// <summary>A new zero-filled array.</summary>
        public Il2CppStructArray(long length) : base(Allocate(length)) { }

        /// <summary>A new array holding a copy of the elements.</summary>
        public Il2CppStructArray(T[] arr) : base(CopyOf(arr)) { }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    /// <summary>An array of object references.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        /// <summary>A new array of nulls.</summary>
        public Il2CppReferenceArray(long length) : base(Allocate(length)) { }

        /// <summary>A new array holding the same references.</summary>
        public Il2CppReferenceArray(T[] arr) : base(CopyOf(arr)) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Managed types made known to the IL2CPP side. A type defined by a plug-in must be registered
    /// before the engine can create it (the engine asks <see cref="IsRegistered"/>).</summary>
    public static class ClassInjector
    {
        private static readonly object s_gate = new object();
        private static readonly HashSet<Type> s_registered = new HashSet<Type>();
        private static readonly Dictionary<Type, IntPtr> s_classPointers = new Dictionary<Type, IntPtr>();

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            return IsRegistered(typeof(T));
        }

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            Type t = typeof(T);
            if (!typeof(Il2CppObjectBase).IsAssignableFrom(t))
                throw new ArgumentException("Type " + t.FullName + " does not derive from Il2CppObjectBase and cannot be injected");
            if (t.IsAbstract || t.IsGenericTypeDefinition)
                throw new ArgumentException("Type " + t.FullName + " is abstract or an open generic and cannot be injected");
            // The runtime creates injected objects through their (IntPtr) constructor.
            if (t.GetConstructor(new[] { typeof(IntPtr) }) == null)
                throw new ArgumentException("Type " + t.FullName + " has no public (IntPtr) constructor and cannot be injected");
            lock (s_gate)
            {
                // Registering twice changes nothing.
                if (s_registered.Add(t)) ClassPointerOf(t);
            }
        }

        internal static bool IsRegistered(Type t)
        {
            lock (s_gate) return s_registered.Contains(t);
        }

        internal static IntPtr ClassPointerOf(Type t)
        {
            lock (s_gate)
            {
                if (!s_classPointers.TryGetValue(t, out IntPtr p))
                {
                    p = Il2CppObjectBase.NewAddress();
                    s_classPointers.Add(t, p);
                }
                return p;
            }
        }
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the IL2CPP delegate type <typeparamref name="TIl2Cpp"/>. The
        /// signatures must match (the wrapper's Invoke parameters against the delegate's).</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            if (@delegate == null) return null;
            Type target = typeof(TIl2Cpp);
            if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(target) || target.IsAbstract)
                throw new ArgumentException("Type " + target.FullName + " is not an IL2CPP delegate type");
            MethodInfo invoke = target.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance);
            if (invoke == null || invoke.ReturnType != typeof(void))
                throw new ArgumentException("Type " + target.FullName + " has no void Invoke method");
            ParameterInfo[] want = invoke.GetParameters();
            MethodInfo source = @delegate.GetType().GetMethod("Invoke");
            ParameterInfo[] have = source.GetParameters();
            bool same = have.Length == want.Length && source.ReturnType == typeof(void);
            for (int i = 0; same && i < want.Length; i++)
                same = have[i].ParameterType.IsAssignableFrom(want[i].ParameterType);
            if (!same)
                throw new ArgumentException("Delegate signature " + Describe(source) + " does not match " + target.FullName + ".Invoke" + Describe(invoke));
            return (TIl2Cpp)(object)Il2CppSystem.Delegate.FromManaged(target, @delegate, want);
        }

        private static string Describe(MethodInfo m)
        {
            var parts = new List<string>();
            foreach (ParameterInfo p in m.GetParameters()) parts.Add(p.ParameterType.Name);
            return "(" + string.Join(", ", parts) + ")";
        }
    }

    public static class Il2CppType
    {
        /// <summary>The runtime type object for <typeparamref name="T"/> (the same wrapper on every call).</summary>
        public static Il2CppSystem.Type Of<T>()
        {
            return Il2CppSystem.Type.For(typeof(T));
        }
    }
}

// Stand-in for Il2CppInterop (the loader's IL2CPP bridge, not rebuilt here): plain managed objects, each with a
// small block of zeroed native memory as its native pointer, plain managed arrays, and no-op type registration.
using System.Collections;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    // Each object owns a zeroed block of real native memory as its "native object", so Pointer is unique and
    // readable with Marshal.Read*; game stand-ins mirror registered fields into it (NativeField/NativeOffset).
    public unsafe class Il2CppObjectBase
    {
        public const int NativeSize = 512;
        private const int FirstFieldOffset = 16;
        private static readonly Dictionary<nint, WeakReference<Il2CppObjectBase>> Live = new();
        private static readonly Dictionary<(Type, string), int> Fields = new();
        private static int _nextField = FirstFieldOffset;

        private readonly bool _ownsMemory;

        public IntPtr Pointer { get; }
        // True once the object is gone on the native side (a destroyed Unity object counts as collected).
        public bool WasCollected { get; set; }

        public Il2CppObjectBase()
        {
            Pointer = (nint)NativeMemory.AllocZeroed(NativeSize);
            _ownsMemory = true;
            lock (Live) Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        ~Il2CppObjectBase()
        {
            if (!_ownsMemory) return;
            lock (Live)
            {
                if (Live.TryGetValue(Pointer, out var weak) && !weak.TryGetTarget(out _)) Live.Remove(Pointer);
                NativeMemory.Free((void*)Pointer);
            }
        }

        // The object that owns a native pointer, or null when there is none (or it was collected).
        public static Il2CppObjectBase? FromPointer(nint pointer)
        {
            lock (Live)
                return Live.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var o) && !o.WasCollected ? o : null;
        }

        // Registers a native field of a type (once) and returns its byte offset in every object's native block.
        public static int NativeField(Type owner, string field)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue((owner, field), out int offset)) return offset;
                if (_nextField + 8 > NativeSize) throw new InvalidOperationException("Il2CppObjectBase: native block full");
                Fields[(owner, field)] = offset = _nextField;
                _nextField += 8;
                return offset;
            }
        }

        // The offset of a registered native field on the type or one of its base types.
        public static int NativeOffset(Type type, string field)
        {
            lock (Fields)
                for (Type? t = type; t != null; t = t.BaseType)
                    if (Fields.TryGetValue((t, field), out int offset)) return offset;
            throw new MissingFieldException(type.FullName, field);
        }

        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");

        public T? TryCast<T>() where T : class => this as T;

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }

}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items) { Items = items; }
        public Il2CppArrayBase(long size) { Items = new T[size]; }

        public int Length => Items.Length;
        public int Count => Items.Length;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public int IndexOf(T item) => Array.IndexOf(Items, item);
        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        public void Add(T item) => throw new NotSupportedException();
        public bool Remove(T item) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, T item) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            if (array == null) return null!;
            var copy = new T[array.Items.Length];
            array.Items.CopyTo(copy, 0);
            return copy;
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(size) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null! : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(size) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null! : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
        public Il2CppStringArray(long size) : base(size) { }
        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null! : new Il2CppStringArray(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type type) => Registered.Add(type);
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => Registered.Contains(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public class HideFromIl2CppAttribute : Attribute { }
}

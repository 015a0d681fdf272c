// Stand-in for the game's Il2CppSystem namespace (the IL2CPP copy of the .NET base library, host not rebuilt
// here): plain managed objects: a list, delegates that wrap a managed delegate, and a type name holder.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// This creates no object in the IL2CPP runtime and lives only in managed memory, unlike
        /// the types Il2CppInterop generates, whose constructors allocate their IL2CPP object.
        /// </summary>
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type : Object
    {
        public System.Type ManagedType { get; }
        public Type(System.Type type) { ManagedType = type; }
        public string Name => ManagedType.Name;
        public string FullName => ManagedType.FullName ?? ManagedType.Name;
        public string Namespace => ManagedType.Namespace ?? "";
        public override string ToString() => FullName;
    }

    public class Delegate : Object
    {
        public System.Delegate? Managed { get; protected set; }
    }

    public class Action : Delegate
    {
        public Action(System.Action action) { Managed = action; }
        public void Invoke() => ((System.Action?)Managed)?.Invoke();
        public static implicit operator Action(System.Action action) => action == null ? null! : new Action(action);
    }

    public class Action<T> : Delegate
    {
        public Action(System.Action<T> action) { Managed = action; }
        public void Invoke(T arg) => ((System.Action<T>?)Managed)?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null! : new Action<T>(action);
    }

    public class Action<T1, T2> : Delegate
    {
        public Action(System.Action<T1, T2> action) { Managed = action; }
        public void Invoke(T1 a, T2 b) => ((System.Action<T1, T2>?)Managed)?.Invoke(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => action == null ? null! : new Action<T1, T2>(action);
    }

    public class Func<TResult> : Delegate
    {
        public Func(System.Func<TResult> func) { Managed = func; }
        public TResult Invoke() => ((System.Func<TResult>)Managed!)();
        public static implicit operator Func<TResult>(System.Func<TResult> func) => func == null ? null! : new Func<TResult>(func);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        /// <summary>
        /// The items are kept in an ordinary .NET list in managed memory, whereas the real
        /// Il2CppSystem list wraps a list held by the IL2CPP runtime.
        /// </summary>
        private readonly System.Collections.Generic.List<T> _items;

        public List() { _items = new(); }
        public List(int capacity) { _items = new(capacity); }
        public List(System.Collections.Generic.IEnumerable<T> items) { _items = new(items); }

        public int Count => _items.Count;
        public int Capacity { get => _items.Capacity; set => _items.Capacity = value; }

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
        public void AddRange(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public T[] ToArray() => _items.ToArray();

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
        where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;
        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);
        public System.Collections.Generic.IEnumerable<TKey> Keys => _items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => _items.Values;

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

// Stand-in for UnityEngine's object model (the engine is the host, not rebuilt here): Object, GameObject,
// Component, Behaviour, MonoBehaviour, Transform, Coroutine as plain managed objects that keep their
// hierarchy and state.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        // Scene objects (GameObjects and Components) that are alive, in creation order, for FindObjectsOfType.
        internal static readonly Dictionary<int, Object> SceneObjects = new();

        private readonly int _id;
        private string? _name;
        public HideFlags hideFlags { get; set; }
        private bool _destroyed;
        // Destroyed through Destroy, or marked collected by the host.
        public bool IsDestroyed => _destroyed || WasCollected;

        public Object()
        {
            _id = Interlocked.Increment(ref _nextId) * 2;
            if (this is GameObject || this is Component) lock (SceneObjects) SceneObjects[_id] = this;
        }

        public int GetInstanceID() => _id;

        public virtual string name
        {
            get => _name ?? "";
            set => _name = value;
        }

        public override string ToString() => $"{name} ({GetType().Name})";

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            WasCollected = true;
            lock (SceneObjects) SceneObjects.Remove(_id);
        }

        public static void Destroy(Object? obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            // Destruction takes effect at once in this stub, so the object compares equal to null
            // right after the call, unlike Unity, which finishes the destroy after the current
            // Update loop.
            obj.OnDestroyed();
        }

        /// <summary>
        /// The delay is ignored and the object is destroyed at once, unlike Unity, which destroys
        /// it after that many seconds.
        /// </summary>
        public static void Destroy(Object? obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object? obj) => Destroy(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, and it never throws for assets.
        /// </summary>
        public static void DestroyImmediate(Object? obj, bool allowDestroyingAssets) => Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null!);

        /// <summary>
        /// The copy keeps the original's name here, unlike Unity, which appends "(Clone)" to the
        /// clone's name.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)go.CloneInto(parent);
                case Component c:
                    var copy = (Component)c.gameObject.CloneInto(parent).GetComponent(c.GetType())!;
                    return (T)(Object)copy;
                default:
                    // Objects other than GameObjects and Components get a new instance with only
                    // the name copied, unlike Unity, which copies the object's serialized data.
                    var clone = (Object)Activator.CreateInstance(original.GetType())!;
                    clone.name = original.name;
                    return (T)clone;
            }
        }

        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps its local placement under the
        /// parent, unlike Unity, which keeps the world placement when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Instantiate(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null!);
            (copy as GameObject)?.transform.SetPositionAndRotation(position, rotation);
            (copy as Component)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        // Live scene objects of the type; like Unity, only those on active GameObjects unless includeInactive.
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> all;
            lock (SceneObjects) all = SceneObjects.Values.ToList();
            var found = new List<T>();
            foreach (var o in all)
            {
                if (o is not T t || o.IsDestroyed) continue;
                if (!includeInactive)
                {
                    if (o is GameObject go && !go.activeInHierarchy) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                }
                found.Add(t);
            }
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public static T? FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.IsDestroyed, bNull = b is null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => !(o is null || o.IsDestroyed);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && IsDestroyed;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, (Component?)null) { }

        public GameObject(string name, params System.Type[] components) : this(name, (Component?)null)
        {
            foreach (var type in components) AddComponent(type);
        }

        // The object that a standalone Component (or Transform) gets when it is first asked for its gameObject.
        internal GameObject(string name, Component? first)
        {
            this.name = name;
            if (first is Transform t) { transform = t; t.Attach(this); }
            else transform = (Transform)AttachNew(new Transform());
            if (first != null && first is not Transform) AttachNew(first);
        }

        private Component AttachNew(Component c)
        {
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !_activeSelf) return false;
                var parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs on the components, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type)!;
            return AttachNew(c);
        }

        public Component? GetComponent(System.Type type)
        {
            foreach (var c in Components)
                if (!c.IsDestroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component? GetComponent(string type)
        {
            foreach (var c in Components)
                if (!c.IsDestroyed && c.GetType().Name == type) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (!c.IsDestroyed && c is T t) return t;
            return default!;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() => Wrap(Components.Where(c => !c.IsDestroyed).OfType<T>());

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var go in SelfAndDescendants(includeInactive))
            {
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default!;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
            => Wrap(SelfAndDescendants(includeInactive).SelectMany(go => go.Components.Where(c => !c.IsDestroyed).OfType<T>()));

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var go in SelfAndAncestors(includeInactive))
            {
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default!;
        }

        public Il2CppArrayBase<T> GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive)
            => Wrap(SelfAndAncestors(includeInactive).SelectMany(go => go.Components.Where(c => !c.IsDestroyed).OfType<T>()));

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (IsDestroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return go;
        }

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        internal static Il2CppArrayBase<T> Wrap<T>(IEnumerable<T> items) => new(items.ToArray());

        public static GameObject? Find(string name)
        {
            List<Object> all;
            lock (SceneObjects) all = SceneObjects.Values.ToList();
            return all.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var c in Components.ToArray()) if (!c.IsDestroyed) c.OnDestroyed();
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.DetachFromParent();
        }

        // A copy of this object and its children (components copied by their parameterless constructors,
        // with transforms' local placement kept), put under the parent.
        internal GameObject CloneInto(Transform? parent)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copy._activeSelf = _activeSelf;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in Components)
            {
                if (c is Transform || c.IsDestroyed) continue;
                var made = copy.AddComponent(c.GetType());
                CopyFields(c, made);
            }
            foreach (var child in transform.Children.ToArray())
                child.gameObject.CloneInto(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            return copy;
        }

        // The component's own state: fields declared below the engine's base classes.
        private static void CopyFields(Component from, Component to)
        {
            // Every instance field, private ones included, is copied by reference through
            // reflection, unlike Unity, which copies only serialized fields and remaps references
            // that point inside the cloned hierarchy to their clones.
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            for (var type = from.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                 && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                                                 | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }
    }

    public class Component : Object
    {
        private GameObject? _gameObject;

        /// <summary>
        /// A Component made with new gets a GameObject of its own on first use of gameObject here,
        /// unlike Unity, where such a component is not attached to any GameObject.
        /// </summary>
        public Component() { }

        internal void Attach(GameObject go) => _gameObject = go;

        // A Component made on its own (new PlayerAgent()) gets a GameObject of its own on first use.
        public GameObject gameObject => _gameObject ??= new GameObject(GetType().Name, this);

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component? GetComponent(System.Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.tag == tag;

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the value; no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is ignored in this stub.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);
        /// <summary>
        /// Empty body: the named method is never called, unlike Unity, which calls it after time
        /// seconds.
        /// </summary>
        public void Invoke(string methodName, float time) { }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        public float Seconds { get; }
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    // A started coroutine. The host example's frame loop calls StepAll once a frame: each running routine moves
    // one step (a WaitForSeconds waits that long in game time).
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new();
        private readonly IEnumerator _routine;
        private float _waitUntil;

        public MonoBehaviour? Owner { get; }
        public bool Done { get; private set; }

        private Coroutine(MonoBehaviour? owner, IEnumerator routine)
        {
            Owner = owner;
            _routine = routine;
        }

        internal static Coroutine Start(MonoBehaviour? owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Step();
            return c;
        }

        internal static void Stop(Coroutine? c)
        {
            if (c == null) return;
            c.Done = true;
            Running.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Running.Where(c => c.Owner == owner).ToArray()) Stop(c);
        }

        private void Step()
        {
            if (Done || Time.time < _waitUntil) return;
            // A routine stops only when its owner is destroyed, and only at its next step; unlike
            // Unity, deactivating the owner's GameObject does not stop it.
            if (Owner is not null && Owner.IsDestroyed) { Stop(this); return; }
            if (!_routine.MoveNext()) { Stop(this); return; }
            // Only WaitForSeconds delays the routine; any other yielded value, including a
            // Coroutine, resumes it at the next StepAll, unlike Unity, which waits for a yielded
            // Coroutine to finish.
            if (_routine.Current is WaitForSeconds w) _waitUntil = Time.time + w.Seconds;
        }

        public static void StepAll()
        {
            foreach (var c in Running.ToArray()) c.Step();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent!;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform? p) => SetParent(p, true);

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            DetachFromParent();
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p?.lossyScale ?? Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        internal void DetachFromParent()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (var t = _parent; t != null; t = t._parent) s = Vector3.Scale(s, t.localScale);
                return s;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform? p)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        public Transform? Find(string path)
        {
            Transform? t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part && !c.IsDestroyed);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }
}

// Stand-in for UnityEngine's engine components (the engine is the host, not rebuilt here): Camera, Animator,
// Renderer, Light, Collider, Rigidbody, Joint, LODGroup, ParticleSystem, Texture2D, Sprite and Physics, as plain
// objects that keep what is set on them. Physics casts hit nothing: the stand-in has no colliders' geometry.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Read-only here and taken from the screen size alone. Unity's aspect can be set, and it
        /// follows the camera's own pixel rectangle.
        /// </summary>
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        // The enabled camera on an active object tagged "MainCamera", as in Unity.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"))!;
        /// <summary>
        /// Gives the main camera here. Unity's Camera.current is the camera rendering at that
        /// moment, which is null outside rendering.
        /// </summary>
        public static Camera current => main;

        // Viewport: (0,0) bottom left, (1,1) top right, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
            return new Vector3(0.5f + local.x / (z * tan * aspect) * 0.5f, 0.5f + local.y / (z * tan) * 0.5f, local.z);
        }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13,
        RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19,
        RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55,
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; set; }
        public int fullPathHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public float speed { get; set; }
        public float speedMultiplier { get; set; }
        public bool loop { get; set; }
    }

    // Per layer: the current state, and while a cross-fade runs, the next one. Time moves in Update(dt).
    public class Animator : Behaviour
    {
        private sealed class Layer
        {
            public AnimatorStateInfo Current = new() { length = 1f, speed = 1f, speedMultiplier = 1f, loop = true };
            public AnimatorStateInfo Next;
            public bool InTransition;
            public float FadeLeft, FadeTotal;
            public float Weight;
        }

        private readonly Dictionary<int, Layer> _layers = new();
        private readonly Dictionary<int, float> _floats = new();
        private readonly Dictionary<HumanBodyBones, Transform> _bones = new();

        public bool isHuman { get; set; } = true;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public float speed { get; set; } = 1f;
        public int layerCount { get; set; } = 1;
        // The length in seconds the stand-in gives a state that starts playing (set per state with SetStateLength).
        public Dictionary<int, (float Length, bool Loop)> StateLengths { get; } = new();

        private Layer L(int layer)
        {
            if (!_layers.TryGetValue(layer, out var l)) _layers[layer] = l = new Layer { Weight = layer == 0 ? 1f : 0f };
            return l;
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetStateLength(int stateHash, float length, bool loop) => StateLengths[stateHash] = (length, loop);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => L(layerIndex).Current;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => L(layerIndex).InTransition ? L(layerIndex).Next : default;

        public bool IsInTransition(int layerIndex) => L(layerIndex).InTransition;
        public float GetLayerWeight(int layerIndex) => L(layerIndex).Weight;
        public void SetLayerWeight(int layerIndex, float weight) => L(layerIndex).Weight = weight;

        private AnimatorStateInfo State(int hash, float normalizedTime)
        {
            var (length, loop) = StateLengths.TryGetValue(hash, out var s) ? s : (1f, true);
            return new AnimatorStateInfo { shortNameHash = hash, fullPathHash = hash, normalizedTime = normalizedTime, length = length, loop = loop, speed = 1f, speedMultiplier = 1f };
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var l = L(Math.Max(0, layer));
            l.Current = State(stateNameHash, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
            l.InTransition = false;
        }

        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
        public void Play(int stateNameHash) => Play(stateNameHash, 0, 0f);
        public void Play(string stateName, int layer = 0, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            var l = L(Math.Max(0, layer));
            var next = State(stateHashName, 0f);
            next.normalizedTime = next.length > 0f ? fixedTimeOffset / next.length : 0f;
            if (fixedTransitionDuration <= 0f)
            {
                l.Current = next;
                l.InTransition = false;
                return;
            }
            l.Next = next;
            l.InTransition = true;
            l.FadeLeft = l.FadeTotal = fixedTransitionDuration;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
            => CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, layer, 0f);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
            => CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, 0, 0f);

        // Moves every layer's states dt seconds on (times speed) and finishes cross-fades that are due.
        public void Update(float deltaTime)
        {
            float dt = deltaTime * speed;
            foreach (var l in _layers.Values)
            {
                Step(ref l.Current, dt);
                if (!l.InTransition) continue;
                Step(ref l.Next, dt);
                l.FadeLeft -= dt;
                if (l.FadeLeft <= 0f)
                {
                    l.Current = l.Next;
                    l.Next = default;
                    l.InTransition = false;
                }
            }
        }

        private static void Step(ref AnimatorStateInfo s, float dt)
        {
            if (s.length > 0f) s.normalizedTime += dt / s.length;
        }

        public void Rebind() => _layers.Clear();

        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        /// <summary>
        /// The damping arguments are ignored, and the value is stored at once. Unity instead moves
        /// the parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);

        // A humanoid's bone: the one set with SetBoneTransform, or a child named after the bone made on first ask.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null!;
            if (_bones.TryGetValue(humanBoneId, out var bone) && bone != null) return bone;
            // Unity never creates bones here: GetBoneTransform gives the avatar's mapped bone or
            // null. This stub instead adds a new child object for any bone not yet set.
            bone = new GameObject(humanBoneId.ToString()).transform;
            bone.SetParent(transform, false);
            return _bones[humanBoneId] = bone;
        }

        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone) => _bones[humanBoneId] = bone;
    }

    public class Renderer : Component
    {
        private Bounds? _bounds;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        // Around the object's position, one unit in size unless set.
        public Bounds bounds
        {
            // Unity derives a renderer's bounds from the mesh it draws. Nothing here looks at a
            // mesh, so the size is a fixed one-unit box until set.
            get => _bounds is { } b ? new Bounds(transform.position + b.center, b.size) : new Bounds(transform.position, Vector3.one);
            set => _bounds = new Bounds(value.center - transform.position, value.size);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity gives the world box around the collider's shape. Here it is always a point at the
        /// object's position, whatever the size, radius or height set on a subclass.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class MeshCollider : Collider
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { }
    }

    public class Joint : Component
    {
    }

    public class CharacterJoint : Joint
    {
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        // The level forced with ForceLOD, or -1 for none.
        public int ForcedLOD { get; private set; } = -1;
        public void ForceLOD(int index) => ForcedLOD = index;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public int particleCount { get; set; }
        public float time { get; set; }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            isPlaying = true;
            isPaused = false;
            if (withChildren) foreach (var p in Children()) p.Play(false);
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            isPlaying = false;
            isPaused = false;
            if (withChildren) foreach (var p in Children()) p.Stop(false);
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            if (isPlaying) { isPlaying = false; isPaused = true; }
            if (withChildren) foreach (var p in Children()) p.Pause(false);
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            particleCount = 0;
            time = 0f;
            if (withChildren) foreach (var p in Children()) p.Clear(false);
        }

        public void Emit(int count) => particleCount += count;

        private IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RFloat = 18,
        RGBAFloat = 20,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Keeps its pixels; Apply counts uploads so the host example can tell a texture was sent to the GPU.
    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public TextureFormat format { get; }
        public bool mipChain { get; }
        public bool isReadable { get; private set; } = true;
        public int AppliedCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
            _pixels = new Color32[Math.Max(0, width) * Math.Max(0, height)];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data the texture holds.");
            colors.CopyTo(_pixels, 0);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data the texture holds.");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = colors[i];
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            AppliedCount++;
            if (makeNoLongerReadable) isReadable = false;
        }

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply() => Apply(true, false);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The pivot is ignored, so the box is always centred on the origin. Unity offsets the
        /// centre by the pivot: for example, a pivot at the rect's bottom-left corner puts the
        /// centre half the size up and right.
        /// </summary>
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null!;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    // The stand-in world has no collision geometry: every cast misses and every overlap is empty.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { hitInfo = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Array.Empty<Collider>();
        public static Collider[] OverlapSphere(Vector3 position, float radius) => Array.Empty<Collider>();
    }
}

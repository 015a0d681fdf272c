// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Helpers around the game's native objects (the Il2CppInterop stand-in's Pointer and its field registry),
// lazily applied Harmony patches, and small puppet arithmetic.
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ForgeCore
{
    public static class Patches
    {
        public static LazyPatches Lazy(string harmonyId, Action<Harmony> patch) => new(harmonyId, patch);
    }

    // Creates its Harmony and runs the patch action on the first Ensure only.
    public sealed class LazyPatches
    {
        private readonly string _id;
        private readonly Action<Harmony> _patch;
        public Harmony? Harmony { get; private set; }

        public LazyPatches(string harmonyId, Action<Harmony> patch)
        {
            _id = harmonyId;
            _patch = patch;
        }

        public bool Applied => Harmony != null;

        public void Ensure()
        {
            if (Harmony != null) return;
            Harmony = new Harmony(_id);
            _patch(Harmony);
        }
    }

    public static class NativeObjects
    {
        // Zero, or no live object behind the pointer any more.
        public static bool GoneAt(nint pointer) => pointer == IntPtr.Zero || Gone(Il2CppObjectBase.FromPointer(pointer));

        // Null, collected, or a destroyed Unity object.
        public static bool Gone(Il2CppObjectBase? o) =>
            o is null || o.WasCollected || (o is UnityEngine.Object unity && unity == null);

        // The offset of a game field in the native memory behind Pointer.
        public static int FieldOffset<T>(string field) => Il2CppObjectBase.NativeOffset(typeof(T), field);
    }

    public static class EngineCalls
    {
        public static bool Prepare(out string reason)
        {
            reason = "";
            return true;
        }

        // The world rotation of the transform behind a native pointer.
        public static Quaternion Rotation(nint transform) =>
            Il2CppObjectBase.FromPointer(transform) is Transform t ? t.rotation : Quaternion.identity;
    }

    public static class PuppetMotion
    {
        // Ground velocity from one place to the next over the seconds between them; zero for no time.
        public static (float x, float z) Velocity(float x, float z, float nextX, float nextZ, float seconds) =>
            seconds > 0f ? ((nextX - x) / seconds, (nextZ - z) / seconds) : (0f, 0f);
    }

    public static class Il2CppArrays
    {
        // Copies the colours into the texture's pixels.
        public static void Upload(Texture2D texture, Color32[] colours) => texture.SetPixels32(colours);
    }
}

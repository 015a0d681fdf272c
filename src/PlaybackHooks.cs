using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// The hooks that act only while a playback runs — where the game makes the sound from,
/// and what a replayed shot should not do.
///
/// <para>Each hook does nothing while no playback runs. See <see cref="Listening"/> and
/// <see cref="Replayer"/>.</para>
/// </summary>
internal static class PlaybackHooks
{
    /// <summary>Puts the hooks on once; a second call changes nothing.</summary>
    internal static void Begin()
    {
        // Patching happens on the first Begin, not at load.
        Hooks.Ensure();
    }

    /// <summary>
    /// A Harmony id of its own keeps these patches apart from the add-on's others.
    /// </summary>
    private static readonly LazyPatches Hooks = ForgeCore.Patches.Lazy(Plugin.Id + ".playback", Patch);

    /// <summary>
    /// Each kind of hook on its own: a hook that fails does not take the rest with it.
    /// </summary>
    private static void Patch(Harmony harmony)
    {
        foreach (System.Type type in new[]
                     { typeof(Listening.RoomTone), typeof(Listening.EnemyReach), typeof(FoamAsRecorded) })
        {
            try
            {
                // Patches only the attributes on this one class, so a failure here leaves the
                // other classes to be tried.
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.Error($"The replay's {type.Name} hook could not be put on, " +
                                   $"so that part is as the game does it: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// The foam stream as it was recorded: while the replay runs, a foam shot neither
    /// lands nor touches anything.
    /// </summary>
    [HarmonyPatch]
    private static class FoamAsRecorded
    {
        [HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.CollisionCheck))]
        [HarmonyPrefix]
        private static bool NoLanding(ref bool __result)
        {
            if (!Replayer.Active)
            {
                return true;
            }

            // No collision is reported and the game's check is skipped, so a foam shot never
            // lands.
            __result = false;
            return false;
        }

        /// <summary>
        /// While the replay runs, the game's own handling of a touch is skipped.
        /// </summary>
        [HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.OnTriggerEnter))]
        [HarmonyPrefix]
        private static bool NoTouch()
        {
            // Returning false skips the original, so the touch has no effect.
            return !Replayer.Active;
        }
    }
}

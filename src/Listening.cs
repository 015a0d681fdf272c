using AIGraph;
using ForgeCore;
using Il2CppInterop.Runtime;
using LevelGeneration;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Keeps the level speaking from the view, while the replay owns the voices.
///
/// <para>The game raises the level's standing ambience for the area the player enters,
/// through <c>DramaManager.OnPlayerEnterArea</c>. While the replay runs the game's own calls
/// to it are held back, and the area under the view is entered instead whenever it
/// changes.</para>
///
/// <para>An enemy's sound reach is measured from the view as well, after the game has
/// set its own.</para>
/// </summary>
internal static class Listening
{
    /// <summary>True while <see cref="Frame"/> is restarting the room tone itself.</summary>
    private static bool _entering;

    /// <summary>
    /// The area last entered. Reset sets it to null, so the next Frame enters the view's area even
    /// if it is unchanged.
    /// </summary>
    private static LG_Area _area;

    /// <summary>When the section under the view is looked at again.</summary>
    private static float _next;

    internal static void Reset()
    {
        _area = null;
    }

    /// <summary>
    /// Where the listener stands now — the view is where the game makes the sound.
    /// False when there is no view.
    /// </summary>
    internal static bool View(out Vector3 at)
    {
        FPSCamera view = Players.Local?.FPSCamera;
        at = view != null && !view.WasCollected ? view.transform.position : default;
        return view != null && !view.WasCollected;
    }

    /// <summary>
    /// Every quarter second, notices the area the view is in and, when it is a different
    /// area than the one last entered, has the game enter it.
    /// </summary>
    internal static void Frame()
    {
        // Unscaled time keeps the quarter-second check going when the game's time scale is changed
        // or paused.
        if (ForgeCore.Frame.UnscaledTime < _next)
        {
            return;
        }

        _next = ForgeCore.Frame.UnscaledTime + 0.25f;
        // With no view, no course node there, or a node without an area, the last area stays
        // entered.
        if (!View(out Vector3 at) || !Level.CourseNodeAt(at, 1f, out AIG_CourseNode node, out _) ||
            node?.m_area is not { } area || area == null)
        {
            return;
        }

        // Pointers are compared, because two wrappers of one native area are not the same managed
        // object.
        if (_area != null && !_area.WasCollected && _area.Pointer == area.Pointer)
        {
            return;
        }

        _area = area;
        // This lets RoomTone pass this one call through while the replay holds the game's own
        // calls back.
        _entering = true;
        try
        {
            DramaManager.OnPlayerEnterArea(area);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.ErrorOnce($"The room tone at the view could not be started: {ex.Message}");
        }
        finally
        {
            // In finally, so a throwing enter does not leave the game's later calls let through.
            _entering = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(DramaManager), nameof(DramaManager.OnPlayerEnterArea))]
    internal static class RoomTone
    {
        private static bool Prefix()
        {
            // With no replay running every call passes. During a replay only the one Frame makes
            // passes.
            return !Replayer.Active || _entering;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Enemies.EnemyAgent), nameof(Enemies.EnemyAgent.UpdateSfxLOD))]
    internal static class EnemyReach
    {
        /// <summary>
        /// The enemy's own sound reach, computed from where it is and where the view is.
        /// </summary>
        private static void Postfix(Enemies.EnemyAgent __instance)
        {
            if (!Replayer.Active || !View(out Vector3 at))
            {
                return;
            }

            try
            {
                // The fourth root of the squared distance is the square root of the distance: 100
                // units gives 10. It is capped at 99, which is reached from 9801 units. As a
                // postfix, this overwrites the value the game just set.
                __instance.SfxLOD = (uint)Mathf.Min(99, Mathf.Pow(Vec.SqrLength(__instance.Position - at), 0.25f));
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.ErrorOnce($"An enemy's sound reach could not be set from the view: {ex.Message}");
            }
        }
    }
}

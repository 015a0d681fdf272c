using System.Collections.Generic;
using LevelGeneration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeReplay;

/// <summary>
/// Finds the level's components, also those a world-wide find leaves out.
///
/// <para><c>FindObjectsOfType</c> returns only active objects, so the objects under the
/// level's current floor that are not active are not among them. A find therefore looks
/// under the current floor as well, and adds to the answer what the world-wide find
/// left out.</para>
/// </summary>
internal static class LevelFind
{
    /// <summary>
    /// Every live object of the type: those the world-wide find returns and those under the
    /// current floor, each once.
    /// </summary>
    internal static T[] All<T>() where T : Component
    {
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> all = Object.FindObjectsOfType<T>();

        LG_LevelBuilder builder = LG_LevelBuilder.Current;
        LG_Floor floor = builder == null || builder.WasCollected ? null : builder.m_currentFloor;
        if (floor == null || floor.WasCollected)
        {
            // With no level built, or its floor gone, the world-wide find is the whole answer.
            return all;
        }

        // True includes the inactive children the world-wide find leaves out.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> under
            = floor.transform.GetComponentsInChildren<T>(true);
        // Nothing under the floor means nothing to add, so the world-wide array is returned
        // without a copy.
        if (under.Length == 0)
        {
            return all;
        }

        // An object both finds return is added once.
        var found = new List<T>(under.Length + all.Length);
        // Keyed by the native pointer, so one object found through two wrappers is still counted
        // once.
        var seen = new HashSet<System.IntPtr>(under.Length + all.Length);
        // The floor's objects go in first and come first in the answer.
        foreach (T thing in under)
        {
            if (thing != null && !thing.WasCollected && seen.Add(thing.Pointer))
            {
                found.Add(thing);
            }
        }

        foreach (T thing in all)
        {
            if (thing != null && !thing.WasCollected && seen.Add(thing.Pointer))
            {
                found.Add(thing);
            }
        }

        return found.ToArray();
    }
}

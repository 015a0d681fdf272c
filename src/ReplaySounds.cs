using System.Collections.Generic;
using ForgeAudio;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Posts a sound where a recording says it was said, by the name the game gave it.
///
/// <para>The name is looked up as the game's own event id, so no table of ids comes from
/// outside the game. A name the game does not know posts nothing, and the caller is told
/// so.</para>
/// </summary>
internal static class ReplaySounds
{
    /// <summary>
    /// Every voice posted — by this add-on, and by the game as <see cref="GameVoices"/> hears
    /// it — kept only while a list is set here; <c>null</c> otherwise.
    /// </summary>
    internal static List<(float Seconds, uint Id, bool Replaying)> Trace;

    internal static bool Post(string name, Vector3 at)
    {
        // Trimmed so a name recorded with spaces or a line end still finds its id.
        if (!AudioKit.TryGameEventId(name.Trim(), out uint id))
        {
            return false;
        }

        // The post is traced before it is played, so a post that returns no handle still shows in
        // the trace.
        Trace?.Add((Time.realtimeSinceStartup, id, Replaying: true));
        GameSoundHandle handle = AudioKit.PlayGameEvent(id, at);
        // No handle means nothing to stop later, so nothing is kept.
        if (handle == null)
        {
            return false;
        }

        // Ended voices are removed only once the list reaches 64. After that a prune runs on each
        // post until fewer than 64 remain.
        if (Playing.Count >= PruneAt)
        {
            Playing.RemoveAll(static played => !played.IsPlaying);
        }

        Playing.Add(handle);
        return true;
    }

    /// <summary>Stops every voice this add-on started — between recordings, nothing is still spoken.</summary>
    internal static void StopAll()
    {
        foreach (GameSoundHandle played in Playing)
        {
            // Only this add-on's handles are stopped; the game's voices keep playing.
            played.Stop();
        }

        Playing.Clear();
    }

    /// <summary>
    /// What this add-on has been asked to play, held so that it can be stopped.
    /// The game's own voices are the game's to end.
    /// </summary>
    private static readonly List<GameSoundHandle> Playing = new();

    /// <summary>
    /// The count at which the ended ones are taken away. A prune on every post would walk
    /// the whole list each time.
    /// </summary>
    private const int PruneAt = 64;
}

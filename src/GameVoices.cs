using System.Collections.Generic;
using ForgeAudio;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Tells the replayer where the game itself has just played a voice.
///
/// <para>A replayed round starts the same voice again — the cue is for that — and where the
/// game has spoken first it would say the thing twice, a beat apart. So the game's own posts
/// are listened for, and a voice the game posted a moment ago is left to the game.</para>
///
/// <para>The watch is on only while the replay runs. What it hears and where it hears from
/// are in <see cref="AudioKit.ObserveGameEvents"/>.</para>
/// </summary>
internal static class GameVoices
{
    /// <summary>The frame each voice was last posted on.</summary>
    private static readonly Dictionary<uint, int> LastFrame = new();

    /// <summary>
    /// The handle ObserveGameEvents gave back; disposing it stops the listening.
    /// </summary>
    private static System.IDisposable _watch;

    /// <summary>
    /// Where what is heard is copied to, while something is listening.
    ///
    /// <para>The game's voices come from the game rather than from this add-on;
    /// <see cref="ReplaySounds.Trace"/> holds the ones this add-on posts as well, and this
    /// list holds only the game's. <c>null</c> when nothing listens.</para>
    /// </summary>
    private static List<uint> _caught;

    internal static void Begin()
    {
        LastFrame.Clear();
        // End first, so a second Begin never leaves two watches counting.
        End();
        _watch = AudioKit.ObserveGameEvents(Count);
        // With no watch LastFrame stays empty, so PostedWithin is always false and every replayed
        // voice is posted.
        if (_watch == null)
        {
            Plugin.Logger.Error("The game's own sound posts cannot be watched, " +
                "so a voice may play twice.");
        }
    }

    internal static void End()
    {
        _watch?.Dispose();
        _watch = null;
        LastFrame.Clear();
    }

    /// <summary>
    /// Whether the game itself has posted this voice within the last
    /// <paramref name="frames"/> frames.
    /// </summary>
    internal static bool PostedWithin(uint id, int frames)
    {
        // Posted on frame 100 and asked on frame 102 with 2 frames gives true; on frame 103 it
        // gives false. An id never heard gives false.
        return LastFrame.TryGetValue(id, out int frame)
               && Time.frameCount - frame <= frames;
    }

    /// <summary>Copy what is heard into a list, or to no list — see the field. <c>null</c> stops it.</summary>
    internal static void Catch(List<uint> into)
    {
        _caught = into;
    }

    private static void Count(uint id)
    {
        LastFrame[id] = Time.frameCount;
        // Replaying false marks the game's own post in the shared trace.
        ReplaySounds.Trace?.Add((Time.realtimeSinceStartup, id, Replaying: false));
        _caught?.Add(id);
    }
}

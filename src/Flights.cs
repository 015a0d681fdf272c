using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeReplay;

/// <summary>
/// The enemy's own shots, flying where they flew, coming from nothing.
///
/// <para>Each one is copied once, when its first sample arrives, off the round that was
/// fired. After that a sample only moves the copy, and the speed the recording made gives
/// where it has got to between samples — so a fast shot does not arrive in steps. A shot
/// whose samples stop is carried on for a moment, and one with no sample for too long is
/// taken away.</para>
///
/// <para>A sample that names no kind of its own takes the kind last named by
/// <see cref="Fired"/>.</para>
/// </summary>
internal static class Flights
{
    /// <summary>
    /// One followed shot. At and TimeMs are the last sample, and Velocity comes from the last two
    /// samples.
    /// </summary>
    private sealed class Flight
    {
        /// <summary>The drawn copy, if one could be drawn; the shot is followed either way.</summary>
        internal GameObject Body;

        internal Vector3 At;
        internal Vector3 Velocity;

        /// <summary>The recording time of the last sample, milliseconds.</summary>
        internal uint TimeMs;
    }

    /// <summary>How long a shot is carried on from its last movement before it is let go.</summary>
    private const float CarrySeconds = 0.15f;

    /// <summary>A shot with no sample for this long goes — see class summary.</summary>
    private const float GoneAfterSeconds = 1f;

    private static readonly Dictionary<ulong, Flight> Live = new();

    /// <summary>Reused to take a pass's leavings away — see the class summary.</summary>
    private static readonly List<ulong> Gone = new();

    /// <summary>
    /// The kind last named by <see cref="Fired"/>, or <c>-1</c>.
    /// A sample that arrives without a kind of its own takes this one.
    /// </summary>
    private static int _firedType = -1;

    internal static void Fired(int type)
    {
        _firedType = type;
    }

    /// <summary>
    /// Where a recorded shot is now. <paramref name="type"/> is the projectile kind plus one,
    /// or <c>0</c> for "nothing has named one" — <see cref="Fired"/> is consulted then.
    /// </summary>
    internal static void Sample(ulong id, uint timeMs, Vector3 at, ulong type, Vector3 heading)
    {
        if (!Live.TryGetValue(id, out Flight flight))
        {
            // The first sample only makes the copy, at the sampled place. Velocity stays zero
            // until a second sample gives a speed.
            Live[id] = flight = new Flight { At = at, TimeMs = timeMs };

            // A type of 3 reads as kind 2, and 0 falls back to _firedType. A kind of -1 draws
            // nothing, but the shot is still followed so later samples have a Flight to move.
            int kind = type > 0 ? (int)(type - 1) : _firedType;
            if (kind >= 0)
            {
                try
                {
                    // A zero or near-zero heading falls back to forward, so LookRotation is never
                    // handed a zero vector.
                    flight.Body = ProjectileLooks.Copy((ProjectileType)(byte)kind, at,
                        Quaternion.LookRotation(Vec.SqrLength(heading) > 1e-6f ? heading : Vec.Forward),
                        forChild: false, out _, out string why);
                    if (flight.Body == null)
                    {
                        Skipped.Note("a recorded enemy projectile could not be drawn", why);
                    }
                }
                catch (System.Exception ex)
                {
                    Skipped.Note("a recorded enemy projectile could not be drawn", ex.Message);
                }
            }

            return;
        }

        // Samples 50 ms apart that moved 2 units give dt 0.05 and a velocity of 40 units a second.
        float dt = (timeMs - flight.TimeMs) / 1000f;
        // Two samples with the same stamp give zero velocity rather than a division by zero.
        flight.Velocity = dt > 0f ? (at - flight.At) / dt : Vec.Zero;
        flight.At = at;
        flight.TimeMs = timeMs;
        // Zero seconds puts the copy exactly on the sample; Frame does the carrying on between
        // samples.
        Place(flight, 0f);
    }

    internal static void Ended(ulong id)
    {
        if (!Live.TryGetValue(id, out Flight flight))
        {
            return;
        }

        if (flight.Body != null)
        {
            Object.Destroy(flight.Body);
        }

        Live.Remove(id);
    }

    /// <summary>
    /// Where every shot is, at the frame being drawn. <paramref name="nowMs"/> is the
    /// recording's clock — the same one a sample is stamped with — not the wall clock.
    /// A shot whose last sample is more than <see cref="GoneAfterSeconds"/> old is let go,
    /// rather than carried on by a velocity from before the stall.
    /// </summary>
    internal static void Frame(uint nowMs)
    {
        if (Live.Count == 0)
        {
            return;
        }

        Gone.Clear();
        foreach ((ulong id, Flight flight) in Live)
        {
            // A clock behind the last sample counts as no wait, so a shot is never carried
            // backwards.
            float waiting = nowMs >= flight.TimeMs ? (nowMs - flight.TimeMs) / 1000f : 0f;

            if (waiting > GoneAfterSeconds)
            {
                Gone.Add(id);
                continue;
            }

            // The clip is carried on from the last thing the recording said, no further.
            Place(flight, Mathf.Min(waiting, CarrySeconds));
        }

        // After the loop: a dictionary cannot be taken away from while it is being walked.
        foreach (ulong id in Gone)
        {
            // Ended destroys the copy and removes the entry, the same as a recorded end.
            Ended(id);
        }
    }

    private static void Place(Flight flight, float seconds)
    {
        // Body is null when drawing failed. WasCollected covers a copy the game has destroyed
        // under it.
        if (flight.Body == null || flight.Body.WasCollected)
        {
            return;
        }

        Transform t = flight.Body.transform;
        t.position = flight.At + flight.Velocity * seconds;
        // Below 0.01 units a second the last facing is kept, so a still shot does not turn to a
        // near-zero vector.
        if (Vec.SqrLength(flight.Velocity) > 1e-4f)
        {
            t.rotation = Quaternion.LookRotation(flight.Velocity);
        }
    }

    /// <summary>Take every shot away — between rounds, so nothing flies from two. See <c>Replayer</c>.</summary>
    internal static void Clear()
    {
        foreach (Flight flight in Live.Values)
        {
            if (flight.Body != null)
            {
                Object.Destroy(flight.Body);
            }
        }

        Live.Clear();
        // The next round must name its own kind rather than inherit this one.
        _firedType = -1;
    }
}

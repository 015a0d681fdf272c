using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeReplay;

/// <summary>Things the replay could not restore and said so rather than leaving out. Each kind of thing is said once, when it
/// first happens, and all that are still pending are counted when the replay ends.</summary>
internal static class Skipped
{
    /// <summary>
    /// Keyed by reason and example joined with a newline, so the same pair noted twice counts once.
    /// </summary>
    private static readonly Dictionary<string, (string Reason, string Example)> Pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Per reason, how many distinct examples are still pending; kept in step with Pending by Note
    /// and Resolve.
    /// </summary>
    private static readonly Dictionary<string, int> Reasons = new(StringComparer.Ordinal);

    /// <summary>How many things the replay could not restore and are still pending.</summary>
    internal static int Count => Pending.Count;

    /// <summary>A thing the level has that the replay could not restore.</summary>
    internal static void Note(string reason, string example)
    {
        // A repeated pair returns here, before the count is raised or anything is logged.
        if (!Pending.TryAdd(reason + "\n" + example, (reason, example))) return;
        Reasons.TryGetValue(reason, out var n);
        Reasons[reason] = n + 1;
        // Logged only when a reason goes from none pending to one; after all its examples are
        // resolved, a new one logs again.
        if (n == 0) Plugin.Logger.Error("Replay skipped what it could not restore: " + reason + " (first: " + example + ").");
    }

    /// <summary>The restoring of a thing worked after the replay had given it up; it no longer counts as skipped.</summary>
    internal static void Resolve(string reason, string example)
    {
        if (!Pending.Remove(reason + "\n" + example)) return;
        if (!Reasons.TryGetValue(reason, out var n)) return;
        // Dropping the reason at its last example lets the next Note of it log again.
        if (n <= 1) Reasons.Remove(reason);
        else Reasons[reason] = n - 1;
    }

    /// <summary>The replay has stopped; whatever is still pending was not restored.</summary>
    internal static void End()
    {
        // Reasons is empty exactly when Pending is, so nothing is logged for a replay that skipped
        // nothing.
        if (Reasons.Count > 0)
            Plugin.Logger.Error("The replay skipped " + Pending.Count + " things it could not restore: "
                + string.Join("; ", Reasons.Select(r => r.Key + " x" + r.Value)) + ".");
        // Cleared so the next replay starts with no pending things.
        Pending.Clear(); Reasons.Clear();
    }
}

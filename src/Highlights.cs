namespace ForgeReplay;

/// A moment of the match worth being taken to.
internal readonly record struct Highlight(
    uint TimeMs,
    HighlightKind Kind,
    int Slot,
    int Count,
    float Score,
    int Entity = -1,
    ulong EnemyDataId = 0,
    uint SpawnMs = 0)
{
    /// Where a jump to it lands; a boss kill never before the boss was there.
    internal uint JumpMs => Highlights.Before(TimeMs, Kind == HighlightKind.BossKill ? SpawnMs : 0);
}

internal enum HighlightKind { MultiKill, BossKill, Rescue, Wipe }

internal static class Highlights
{
    /// How far ahead of a moment a jump lands, so the build-up is seen.
    internal const uint LeadMs = 5_000;

    /// How close kills follow one another to count as one run of them.
    internal const uint StreakGapMs = 3_000;

    /// How long after a landing a jump back still counts from that landing.
    internal const uint BackGraceMs = 2_000;

    /// <summary>
    /// Kills in one run needed to make a multi-kill. A run scores 3 per kill, so 4 kills score 12,
    /// and it is placed at its first kill.
    /// </summary>
    internal const int StreakLeast = 3;

    /// The most highlights kept.
    internal const int Most = 20;

    /// A revive is routine until the one being brought back is nearly gone.
    internal const float LowHealth = 0.25f;

    /// Where to land for a moment at `timeMs`: `LeadMs` ahead of it, never
    /// earlier than `notBefore`.
    internal static uint Before(uint timeMs, uint notBefore = 0) => Math.Max(notBefore, timeMs > LeadMs ? timeMs - LeadMs : 0);

    /// The best moments of the match, by score, in the order they happened.
    internal static List<Highlight> Pick(
        Analysis analysis,
        Func<ulong, bool>? boss
    )
    {
        List<Highlight> found = [];
        (uint from, uint last, int count)[] streaks = new (uint, uint, int)[4];

        void Flush(int slot)
        {
            (uint from, uint last, int count) = streaks[slot];
            if (count >= StreakLeast)
                found.Add(new Highlight(from, HighlightKind.MultiKill, slot, count, 3f * count));
            streaks[slot] = default;
        }

        foreach (KillLine kill in analysis.Kills)
        {
            // Four streak slots: the killer is folded into 0..3.
            int killer = kill.Killer & 3;
            if (streaks[killer].count > 0 && kill.TimeMs - streaks[killer].last <= StreakGapMs)
            {
                streaks[killer].count++;
                streaks[killer].last = kill.TimeMs;
            }
            else
            {
                Flush(killer);
                streaks[killer] = (kill.TimeMs, kill.TimeMs, 1);
            }

            if (boss != null && boss(kill.EnemyDataId))
                found.Add(new Highlight(kill.TimeMs, HighlightKind.BossKill, killer, 1, 10f, kill.Entity, kill.EnemyDataId, kill.SpawnMs));
        }
        for (int slot = 0; slot < 4; slot++)
            Flush(slot);

        foreach (RescueLine rescue in analysis.Rescues)
        {
            if (rescue.Reviver >= 0 && rescue.Health <= LowHealth)
                found.Add(new Highlight(rescue.TimeMs, HighlightKind.Rescue, rescue.Reviver, rescue.Revived, 8f));
        }

        foreach (uint at in analysis.Wipes)
            found.Add(new Highlight(at, HighlightKind.Wipe, -1, 0, 12f));

        for (int i = 0; i < found.Count; i++)
        {
            Highlight h = found[i];
            float weight = h.Score;
            // The window runs from 4 s before the moment to 1 s after it. The 4 s is added on the
            // marker side so the unsigned subtraction cannot wrap for moments in the first 4 s.
            foreach (Marker marker in analysis.Markers)
            {
                // Markers shortly before the moment, or just after it, add their weight.
                if (marker.TimeMs + 4_000 >= h.TimeMs && marker.TimeMs <= h.TimeMs + 1_000)
                    weight += Director.Weight(marker.Kind);
            }
            found[i] = h with { Score = weight };
        }

        // Sorted by score first so the cut keeps the best `Most`, then put back into time order.
        found.Sort((a, b) => b.Score.CompareTo(a.Score));
        if (found.Count > Most)
            found.RemoveRange(Most, found.Count - Most);
        found.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
        return found;
    }

    /// Where playback jumps from `nowMs`, and the time it jumped to the last
    /// time at or past it -- holding the landing while playback sits on it so
    /// holding the button does not stall.
    internal static long MarkLanding(Analysis analysis, uint nowMs, bool next, long lastLanding)
    {
        // A back press within `BackGraceMs` of a landing counts from the landing itself. A second
        // press then reaches the marker before it, rather than the same one again.
        uint at = !next && lastLanding >= 0 && nowMs >= lastLanding && nowMs < lastLanding + BackGraceMs
            ? (uint)lastLanding
            : nowMs;
        long landing = -1;
        foreach (Marker m in analysis.Markers)
        {
            uint t = Before(m.TimeMs);
            // Forward skips landings within 100 ms ahead, so one under the playhead is passed
            // over. Back takes the latest landing before `at`. -1 means there is none.
            if (next ? t > at + 100 && (landing < 0 || t < landing) : t < at && t > landing)
                landing = t;
        }
        return landing;
    }

    /// The slot downed at `timeMs`, or -1 when no one was.
    internal static int DownAt(Analysis analysis, uint timeMs)
    {
        foreach (Marker marker in analysis.Markers)
        {
            if (marker.Kind == MarkerKind.Down && marker.TimeMs == timeMs)
                return marker.Slot;
        }
        return -1;
    }
}

namespace ForgeReplay;

/// A stretch of quiet, in the replay's own time.
internal readonly record struct IdleSpan(uint FromMs, uint ToMs);

internal static class Pacing
{
    /// Quiet stretches shorter than this are left at speed.
    internal const uint IdleLeastMs = 10_000;

    /// Speeding up stops this long before the quiet ends, so the action is not skipped.
    internal const uint LeadMs = 2_000;

    /// The playback speed through a quiet stretch.
    internal const float Fast = 8f;

    /// The stretches where nothing was going on, with the lead before the
    /// next event taken back off their end.
    internal static List<IdleSpan> IdleSpans(IReadOnlyList<bool> busy, uint durationMs)
    {
        List<IdleSpan> spans = [];
        // Whole seconds, rounded up: 25_500 ms makes 26, and seconds past the end of `busy` count
        // as quiet.
        int seconds = (int)((durationMs + 999) / 1000);
        int from = -1;

        // The extra pass at `seconds` closes a stretch still open at the end, so 25_500 quiet ms
        // give (0, 23_500).
        for (int i = 0; i <= seconds; i++)
        {
            if (i < seconds && (i >= busy.Count || !busy[i]))
            {
                from = from < 0 ? i : from;
                continue;
            }
            if (from < 0)
                continue;

            uint start = (uint)(from * 1000);
            uint end = Math.Min(durationMs, (uint)(i * 1000));

            // A quiet stretch only pays for the speed it costs if it is long
            // enough to feel it, and is still there to lose after the lead.
            if (end - start >= IdleLeastMs && end - LeadMs > start)
                spans.Add(new IdleSpan(start, end - LeadMs));

            from = -1;
        }

        return spans;
    }

    internal static bool Idle(List<IdleSpan> spans, uint nowMs)
    {
        foreach ((uint from, uint to) in spans)
        {
            // Half-open, so playback is back at speed from `to` onward.
            if (nowMs >= from && nowMs < to)
                return true;
        }
        return false;
    }
}

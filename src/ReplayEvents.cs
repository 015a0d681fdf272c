using System.Collections.Generic;

namespace ForgeReplay;

internal readonly record struct ScanSpan(
    ulong Key,
    uint FromMs,
    long DoneMs,
    int Slots,
    int MaxPercent,
    uint LastMs)
{
    internal uint StartMs => FromMs;
    // Done, or else the last progress seen.
    internal uint EndMs => DoneMs >= 0 ? (uint)DoneMs : LastMs;
    // The players seen inside, a bit per slot.
    internal uint PlayersInside => (uint)Slots;
    internal int Completions => DoneMs >= 0 ? 1 : 0;
}

internal readonly record struct TerminalSpan(
    ulong Key,
    int Slot,
    uint FromMs,
    uint ToMs,
    int Uses)
{
    // The terminal, and how long this use of it (its Uses-th) lasted.
    internal ulong Item => Key;
    internal float SecondsHeld => (ToMs - FromMs) / 1000f;
}

internal readonly record struct ObjectiveSpan(
    int Layer,
    uint FromMs,
    uint ToMs);

internal sealed class WaveStat
{
    internal uint StartMs;
    internal uint EndMs;
    internal ulong WaveId;
    internal ulong SettingsId;
    internal ulong PopulationId;
    internal bool Ended;
    internal int Spawned;
    internal int Killed;
    internal int Downs;
    internal float DamageTaken;
}

/// <summary>
/// A step plot. Two readings that land within MinGapMs of each other collapse into one: the later value
/// replaces the earlier one.
/// </summary>
internal sealed class Series
{
    internal readonly List<uint> Times = new();
    internal readonly List<short> Values = new();

    internal uint MinGapMs = 1000;

    internal void Add(uint ms, int value)
    {
        // The subtraction is unsigned, so a reading earlier than the last one wraps to a huge gap
        // and gets appended, not merged.
        if (Times.Count > 0 && ms - Times[^1] < MinGapMs)
        {
            Values[^1] = (short)value;
            return;
        }

        Times.Add(ms);
        Values.Add((short)value);
    }

    internal int At(uint ms)
    {
        // Stays -1 when the plot is empty or ms precedes the first reading.
        int current = -1;

        // Stops at the first later time, relying on Times ascending.
        for (int i = 0; i < Times.Count && Times[i] <= ms; i++)
            current = Values[i];

        return current;
    }
}
